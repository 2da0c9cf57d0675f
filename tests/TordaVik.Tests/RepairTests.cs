/*
 * Checks the repair trailer linked to a wagon. It repairs carried items only where a matching
 * station stands inside, and it shows those stations as parts on itself. Two console commands
 * report the stations and move those parts. Linked puts a forge and a workbench inside, links a
 * repair trailer, and wears a bronze axe to 20 and a black-metal knife to 30.
 */
using System.Linq;
using BepInEx.Logging;
using TordaVik.Example;
using UnityEngine;
using Xunit;

public class RepairTests
{
    /// <summary>A forge and a workbench inside, a repair trailer linked behind, and a worn bronze axe and black-metal knife carried.</summary>
    static Host Linked(params string[] lines) => WagonTests.WithWagon(new[] { "give Bronze 4", "give AxeBronze", "give KnifeBlackMetal", "frames 240",
        "use LV_VarcisWagon", "frames 2", "place forge -1350 2000 -1340", "place piece_workbench -1350 2000 -1350", "frames 200", "use ExitDoor",
        "frames 2", "walk 5 32 20", "place LV_RepairTrailer 5 32 20", "use LV_RepairTrailer crouch", "frames 300", "wear AxeBronze 20",
        "wear KnifeBlackMetal 30" }.Concat(lines).ToArray());

    static float Durability(Host host, string item) => host.Player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == item).m_durability;

    [Fact]
    public void TheRepairTrailerRepairsWhatAStationInsideCanAndShowsThoseStations()
    {
        var host = Linked("use LV_RepairTrailer");
        // The forge inside covers the axe, which goes back to 100; the knife needs a station that
        // isn't inside, so it stays at 30.
        Assert.Contains("Repaired 1 item · 1 needs a station that isn't inside", host.Player.Messages);
        Assert.Equal((100f, 30f), (Durability(host, "AxeBronze"), Durability(host, "KnifeBlackMetal")));
        // Only stations found inside get a part on the trailer: a forge part, but no black forge
        // part.
        Assert.NotNull(host.Nearest<Transform>("part_forge"));
        Assert.Null(host.Nearest<Transform>("part_blackforge"));
        host.Quit();
    }

    [Fact]
    public void AfterTheWorldRestartsARepairTrailerShowsTheNewWorldsStationsNotTheOldOnes()
    {
        var host = Linked();
        Assert.Contains("$piece_forge", host.Nearest<Hoverable>("LV_RepairTrailer").GetHoverText());
        host.Quit();
        // A fresh world with no station inside; the trailer must not keep listing the forge from
        // the world just quit.
        host = WagonTests.WithWagon(new[] { "give Bronze 4", "frames 240", "walk 5 32 20", "place LV_RepairTrailer 5 32 20", "use LV_RepairTrailer crouch", "frames 2" });
        Assert.DoesNotContain("$piece_forge", host.Nearest<Hoverable>("LV_RepairTrailer").GetHoverText());
        host.Quit();
    }

    [Fact]
    public void VarcisRepairInfoListsTheStationsByIdOrNearbyAndRefusesAnUnknownId()
    {
        var host = Linked("varcis_repairinfo", "varcis_repairinfo 7", "varcis_repairinfo x");
        // With no argument, the nearby wagon, id 1, is reported with its two stations; id 7
        // matches no wagon, and x isn't an id, so the usage line is printed.
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("varcis_repairinfo: Varcis 1: 2 repair station(s) inside"));
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("varcis_repairinfo: no Varcis with id 7"));
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("usage: varcis_repairinfo [Varcis id]"));
        host.Quit();
    }

    [Fact]
    public void VarcisRepairDecoMovesAPartAndRefusesAnUnknownOne()
    {
        // Five numbers set the forge part's side 0.6, height 2.1, along -1, scale 1.1 and turn 45;
        // anvil isn't a known part and is refused.
        var host = Linked("varcis_repairdeco forge 0.6 2.1 -1 1.1 45", "varcis_repairdeco anvil 1 2 3");
        Assert.Equal(new Vector3(0.6f, 2.1f, -1f), host.Nearest<Transform>("part_forge").localPosition);
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("varcis_repairdeco: unknown part 'anvil'"));
        // With no argument the command reports the current values, with two decimals for lengths
        // and scale.
        host.Run("varcis_repairdeco");
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("varcis_repairdeco: now") && l.Contains("forge: side 0.60 m, height 2.10 m, along -1.00 m, scale 1.10, turn 45°"));
        host.Quit();
    }
}
