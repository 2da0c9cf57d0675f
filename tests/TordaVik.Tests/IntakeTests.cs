/*
 * Drives a wagon host through scripted commands to check the intake. Items put into it move into
 * storage inside that already holds the same kind, anything with no match stays in the intake, and
 * a chest picked as intake target collects those leftovers. Filled builds the shared scene and
 * appends each test's own lines. Contents reads a named container as "prefab count" pairs. A third
 * test checks the console command that places the intake boxes.
 */
using System.Linq;
using BepInEx.Logging;
using TordaVik;
using TordaVik.Example;
using UnityEngine;
using Xunit;

public class IntakeTests
{
    /// <summary>Inside: a chest holding stone, an empty chest, a drawer for wood and a plate for carrots; then outside, four kinds put in the intake.</summary>
    static Host Filled(params string[] lines) => WagonTests.WithWagon(new[] { "give Carrot 5", "frames 240", "use LV_VarcisWagon", "frames 2",
        "place piece_chest_wood -1350 2000 -1340", "place piece_chest_wood -1350 2000 -1350", "place piece_drawer -1355 2000 -1340",
        "place piece_pantry -1355 2000 -1350", "frames 2", "walk -1350 2000 -1341", "put Stone 3 piece_chest_wood", "put Wood 2 piece_drawer",
        "put Carrot 1 piece_pantry", "frames 2", "use ExitDoor", "frames 2", "put Stone 4 intake", "put Wood 3 intake", "put Carrot 2 intake",
        "put Resin 2 intake" }.Concat(lines).ToArray());

    /// <summary>
    /// Stacks are joined with ", " in inventory order, so a single stack reads "Resin 2".
    /// </summary>
    static string Contents(Host host, string name) => string.Join(", ", host.Nearest<Container>(name).GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name + " " + i.m_stack));

    [Fact]
    public void TheIntakeFillsDrawersPlatesAndChestsHoldingTheItemAndKeepsTheRest()
    {
        var host = Filled("frames 600");
        Assert.Equal("Resin 2", Contents(host, "intake"));
        // Walking back inside first makes the Nearest lookups find the stores there rather than
        // the intake.
        host.Run("walk -1350 2000 -1341");
        host.Run("frames 2");
        // The chest already held 3 stones and gets 4 more, making 7; the drawer's 2 wood plus 3
        // make 5, and the plate's 1 carrot plus 2 make 3.
        Assert.Equal("Stone 7", Contents(host, "piece_chest_wood"));
        Assert.Equal(5, host.Nearest<ItemDrawers.Game.DrawerComponent>("piece_drawer").Count);
        Assert.Equal(3, host.Nearest<TigerPlates.PantryCrate>("piece_pantry").Count);
        host.Quit();
    }

    [Fact]
    public void TheIntakeTargetTakesWhatFitsNowhereElse()
    {
        // Standing at z -1349 makes the empty chest at -1350 the nearest one, so the alt-use marks
        // that chest; 3200 frames give the leftover resin time to reach it.
        var host = Filled("frames 600", "walk 5 32 5", "use LV_VarcisWagon", "frames 2", "walk -1350 2000 -1349", "use piece_chest_wood alt", "frames 3200");
        Assert.Contains("Intake target set", host.Player.Messages);
        Assert.Equal("Resin 2", Contents(host, "piece_chest_wood"));
        host.Run("use piece_chest_wood alt");
        Assert.Contains("Intake target cleared", host.Player.Messages);
        host.Quit();
    }

    [Fact]
    public void VarcisIntakeMovesTheBoxesAndRefusesABadShape()
    {
        // The first four numbers set the box position and its scale; the fifth, here 10, isn't
        // checked by this test.
        var host = WagonTests.WithWagon("varcis_intake 1.2 1 0.5 1.1 10");
        var box = host.Nearest<IntakeBox>("intake_right").transform;
        Assert.Equal((new Vector3(1.2f, 1f, 0.5f), 1.1f), (box.localPosition, box.localScale.x));
        host.Run("varcis_intake auto");
        Assert.Equal(new Vector3(1f, 1.25f, 0f), box.localPosition);
        // Only three values, one of them not a number, must be refused with a log line rather than
        // moving the box.
        host.Run("varcis_intake 1 2 x");
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("varcis_intake: need four or five numbers"));
        host.Quit();
    }
}
