/*
 * Unit checks, with no host running, of K.InPocketBand at several heights and of
 * Geometry.LocalColliderBounds.
 */
using TordaVik;
using UnityEngine;
using Xunit;

public class RulesTests
{
    [Fact]
    public void PocketBandHoldsPocketHeightAndExcludesItsBounds()
    {
        Assert.True(K.InPocketBand(new Vector3(0, K.PocketY, 0)));
        Assert.False(K.InPocketBand(new Vector3(0, 1940f, 0)));
        Assert.False(K.InPocketBand(new Vector3(0, 2950f, 0)));
        Assert.False(K.InPocketBand(new Vector3(0, 30f, 0)));
    }

    [Fact]
    public void ColliderBoundsAreLocalSkipTriggersAndRejectSlivers()
    {
        var root = new GameObject("root");
        root.transform.position = new Vector3(100, 5, -40);
        var child = new GameObject("box");
        child.transform.SetParent(root.transform, false);
        child.transform.localPosition = new Vector3(2, 0, 0);
        child.AddComponent<BoxCollider>().size = new Vector3(2, 2, 2);
        var trigger = new GameObject("trigger");
        trigger.transform.SetParent(root.transform, false);
        var t = trigger.AddComponent<BoxCollider>(); t.isTrigger = true; t.size = new Vector3(50, 50, 50);

        // Bounds come out in the root's local space. The 2-unit box centred at local x 2 spans 1
        // to 3 on x and -1 to 1 on the other axes. The root's world position (100, 5, -40) plays
        // no part, and the 50-unit trigger is left out.
        Assert.True(Geometry.LocalColliderBounds(root, out var b));
        Assert.Equal(new Vector3(1, -1, -1), b.min);
        Assert.Equal(new Vector3(3, 1, 1), b.max);

        var sliver = new GameObject("sliver");
        sliver.AddComponent<BoxCollider>().size = new Vector3(0.05f, 0.05f, 0.05f);
        // A 0.05 cube counts as too thin, so no bounds are returned.
        Assert.False(Geometry.LocalColliderBounds(sliver, out _));
    }
}
