/*
 * Checks the caravan pins on the minimap, taken to be every pin of type Icon3. There is one per
 * wagon at its current spot, and it goes when the wagon is packed. Inside a pocket the pins there
 * are hidden and the player pin shows at the caravan. Settings turn both of these off.
 */
using System.Linq;
using TordaVik.Example;
using UnityEngine;
using Xunit;

public class MapPinsTests
{
    /// <summary>A second caravan at (60, 32, 5) beside the first at (5, 32, 5).</summary>
    static Host TwoCaravans(params string[] lines) => WagonTests.WithWagon(new[] { "walk 60 32 5", "place LV_VarcisWagon 60 32 5", "walk 5 32 0",
        "frames 400" }.Concat(lines).ToArray());

    static Minimap.PinData[] Caravans => Minimap.instance.m_pins.Where(p => p.m_type == Minimap.PinType.Icon3).ToArray();

    [Fact]
    public void EachCaravanIsPinnedAtItsWagonFollowsItAndGoesWhenPacked()
    {
        var host = TwoCaravans("use saddle", "hold Forward 100", "dismount", "frames 60");
        // After riding the first wagon away, the nearest wagon is the moved one, and its pin must
        // sit exactly at its new position.
        var wagon = host.Nearest<Transform>("LV_VarcisWagon");
        Assert.NotEqual(new Vector3(5, 32, 5), wagon.position);
        Assert.Contains(Caravans, p => p.m_pos == wagon.position);
        Assert.Contains(Caravans, p => p.m_pos == new Vector3(60, 32, 5));
        host.Run("walk 60 32 0");
        host.Run("frames 300");
        // Crouch-using the wagon at (60, 32, 5) packs it, leaving one caravan pin, the one at the
        // moved wagon.
        host.Run("use LV_VarcisWagon crouch");
        host.Run("frames 300");
        Assert.Equal(wagon.position, Caravans.Single().m_pos);
        host.Quit();
    }

    [Fact]
    public void InsideAPocketItsPinsAreHiddenAndThePlayerShowsAtTheCaravanUnlessTurnedOff()
    {
        var host = WagonTests.WithWagon("frames 240", "use LV_VarcisWagon", "frames 100", "pin -1350 2000 -1340 inside", "frames 60");
        Assert.False(Minimap.instance.m_pins.Single(p => p.m_name == "inside").Shown);
        // The player shows at the caravan outside, below y 100, not at the pocket height near
        // 2000.
        Assert.True(Minimap.instance.m_playerPins.Single().m_pos.y < 100f);
        host.Run("set Caravan map pins Off");
        host.Run("set Hide pins of things inside false");
        host.Run("frames 60");
        Assert.Empty(Caravans);
        Assert.True(Minimap.instance.m_pins.Single(p => p.m_name == "inside").Shown);
        Assert.Equal(2000.6f, Minimap.instance.m_playerPins.Single().m_pos.y, 0.01f);
        host.Quit();
    }
}
