/*
 * Checks that a placed wagon gets a pocket interior, that the player can move between the wagon
 * and the pocket, that hover text and renaming work, and that guards refuse some builds and
 * removals. Each test starts a fresh host through WithWagon and drives it with command lines. It
 * then checks the world's ZDOs, the player's position, messages and the log, and ends with Quit.
 */
using System.Linq;
using BepInEx.Logging;
using TordaVik;
using TordaVik.Example;
using UnityEngine;
using Xunit;

// Every test runs its own host over the one static game world, so they take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class WagonTests
{
    /// <summary>A host whose player has built a wagon at (5, 32, 5), waited for its pocket and then typed the lines.</summary>
    internal static Host WithWagon(params string[] lines)
    {
        // Clears the shared log buffer so the log assertions see only this test's lines; the
        // overload for an already started host keeps earlier lines.
        ManualLogSource.Lines.Clear();
        return WithWagon(new Host(), lines);
    }

    /// <summary>The same, on a host already started.</summary>
    internal static Host WithWagon(Host host, params string[] lines)
    {
        // The closing 60 frames let the placed wagon get its pocket before any of the caller's
        // lines run.
        foreach (var line in new[] { "give Wood 300", "give Stone 100", "give LeatherScraps 60", "give DeerHide 40", "give Resin 40", "place LV_VarcisWagon 5 32 5", "frames 60" }.Concat(lines))
            host.Run(line);
        return host;
    }

    /// <summary>
    /// Wagon throws unless exactly one wagon ZDO exists, so it also catches a stray second wagon.
    /// </summary>
    internal static ZDO[] Wagons => ZDOMan.instance.All.Where(z => z.GetPrefab() == Prefabs.WagonHash).ToArray();
    static ZDO Wagon => Wagons.Single();

    [Fact]
    public void PlacedWagonGetsAPocketItsDoorTakesThePlayerInAndTheExitBackOut()
    {
        var host = WithWagon();
        Assert.True(Wagon.GetInt("lv_pid") > 0);
        Assert.True(Wagon.GetVec3("lv_ppos", out var pocket) && K.InPocketBand(pocket));

        host.Run("use LV_VarcisWagon");
        Assert.True(K.InPocketBand(host.Player.transform.position));
        host.Run("frames 100");
        Assert.DoesNotContain(ManualLogSource.Lines, l => l.Contains("[Error"));
        Assert.Contains("It's bigger on the inside!", host.Player.Messages);
        // The exit's cloth flaps are lit from both sides: no normal cancels out.
        Assert.All(host.Nearest<MeshFilter>("flap").sharedMesh.normals, n => Assert.Equal(1f, n.magnitude, 0.01f));

        host.Run("use ExitDoor");
        // Exact equality shows the exit door put the player on the same point ExitPoint computes
        // beside the wagon.
        PocketServer.ExitPoint(Wagon, out var beside, out _);
        Assert.Equal(beside, host.Player.transform.position);
        host.Quit();
    }

    [Fact]
    public void VarcisExitLeavesFromInsideAndSaysSoOutside()
    {
        var host = WithWagon();
        host.Run("varcis_exit");
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("varcis_exit: you're not inside a varcis."));

        host.Run("use LV_VarcisWagon");
        host.Run("varcis_exit");
        Assert.False(K.InPocketBand(host.Player.transform.position));
        Assert.True(Vector3.Distance(host.Player.transform.position, Wagon.GetPosition()) < 5f);
        host.Quit();
    }

    [Fact]
    public void HoverShowsTheNameAndAltUseRenamesOnceTheLoxIsHome()
    {
        var host = WithWagon();
        var wagon = host.Nearest<Hoverable>("LV_VarcisWagon");
        Assert.Contains("<b>Varcis</b>", wagon.GetHoverText());
        Assert.Contains("Call draft lox", wagon.GetHoverText());

        host.Run("frames 300");
        host.Run("use LV_VarcisWagon alt");
        host.Run("text Home <Sweet>");
        Assert.Equal("Home <Sweet>", Wagon.GetString("lv_name"));
        // The stored name keeps the raw angle brackets, but the hover text shows them as ‹ › so
        // the name can't form rich-text tags.
        Assert.Contains("<b>Home ‹Sweet›</b>", wagon.GetHoverText());
        host.Quit();
    }

    [Fact]
    public void GuardsRefuseRemovingAWagonWithThingsInsideAndPlacingOneInAPocket()
    {
        var host = WithWagon();
        host.Run("use LV_VarcisWagon");
        var inside = host.Player.transform.position;
        // Placing a second wagon inside the pocket must be refused, so the wagon count stays at
        // one.
        host.Place("LV_VarcisWagon", inside);
        Assert.Single(Wagons);
        // This floor is the one built piece that the removal refusal below counts.
        host.Place("wood_floor", inside + new Vector3(4, -0.6f, 0));
        host.Run("frames 200");
        host.Run("varcis_exit");
        host.Run("frames 1");

        host.Run("remove LV_VarcisWagon");
        Assert.Contains(host.Player.Messages, m => m.StartsWith("Can't deconstruct: this varcis's interior isn't empty (1 object(s), 1 built piece(s))"));
        Assert.Single(Wagons);
        host.Quit();
    }
}
