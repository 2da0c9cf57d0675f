/*
 * Tests for the mod's compatibility hooks with other mods. One test runs Example.dll in child
 * processes, once plain and once with othermods, and compares the printed status lines. The rest
 * build a wagon pocket in this process with the other mods loaded. They call those mods' own
 * methods on a crop, ground or soil inside the pocket, then repeat the calls after the Outside
 * steps have left the pocket and set up a farm at (20, 32, 20). SteadyFrame is tested in a child
 * process too, and it checks the printed lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using TordaVik.Example;
using UnityEngine;
using Xunit;

public class CompatTests
{
    /// <summary>Inside the pocket of a wagon built with the other mods loaded, a carrot sapling on a soil tile at (-1350.5, 2000.5, -1340.5).</summary>
    static Host Inside(params string[] lines)
    {
        // Clears the log first so that log asserts see only this test's lines.
        ManualLogSource.Lines.Clear();
        return WagonTests.WithWagon(new Host(null, true), new[] { "frames 240", "use LV_VarcisWagon", "frames 2", "place LV_VarcisSoil -1350 2000 -1340",
            "place sapling_carrot -1350.5 2000.5 -1340.5" }.Concat(lines).ToArray());
    }

    /// <summary>Outside, by a carrot sapling on cultivated ground at (20, 32, 20) and a stone floor at (24, 32, 20).</summary>
    static readonly string[] Outside = { "use ExitDoor", "frames 2", "walk 20 32 20", "frames 2", "place cultivate 20 32 20", "place sapling_carrot 20 32 20", "place stone_floor_2x2 24 32 20" };

    /// <summary>
    /// After the Outside steps the player stands by the outside carrot, and the tests expect that
    /// one instead of the pocket's.
    /// </summary>
    static Plant Carrot(Host host) => host.Nearest<Plant>("sapling_carrot");

    /// <summary>The example run in a fresh process (the stand-ins stay loaded in a process once loaded, and so do the mod's guards), its output.</summary>
    static string Example(string arguments, params string[] lines)
    {
        var start = new ProcessStartInfo("dotnet", "Example.dll " + arguments) { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true, RedirectStandardOutput = true };
        using var example = Process.Start(start);
        foreach (var line in lines.Append("quit")) example.StandardInput.WriteLine(line);
        // Output is read to the end before WaitForExit. A full output pipe would otherwise block
        // the child while this process waits for it to exit.
        string output = example.StandardOutput.ReadToEnd();
        example.WaitForExit();
        return output;
    }

    [Fact]
    public void WithoutTheOtherModsEachCompatIsAbsentAndWithThemEachApplies()
    {
        string without = Example(""), with = Example("othermods");
        foreach (var absent in new[] { "Vedr greenhouse: not needed (Vedr not installed)", "Kvist farming on Varcis Soil: not needed", "PoV dungeon map inside a Varcis: not needed",
            "mass planting on soil not needed", "SteadyFrame not installed.", "Quan's Chunk Loader not installed.", "BottleShips not installed.", "HD Additional Pieces not installed." })
            Assert.Contains(absent, without);
        foreach (var applied in new[] { "Vedr greenhouse: applied", "Kvist farming on Varcis Soil: applied", "PoV dungeon map inside a Varcis: applied", "PoV mass planting on soil: applied",
            "SteadyFrame zone unload guard: applied", "Quan's Chunk Loader detected", "BottleShips detected", "HD Additional Pieces detected" })
            Assert.Contains(applied, with);
    }

    [Fact]
    public void VedrSeesACropInsideAsWarmAndOneOutsideAsWinterBound()
    {
        var host = Inside();
        // Inside the pocket the crop is not winter-bound and 10 stays 10. Outside it is, and 10
        // with factor 0.5 gives 5.
        Assert.False(Vedr.World.SeasonalFarming.WinterBound(Carrot(host)));
        Assert.Equal(10f, Vedr.World.SeasonalFarming.ShiftPlantTime(Carrot(host), 10f, 0.5f));
        foreach (var line in Outside) host.Run(line);
        Assert.True(Vedr.World.SeasonalFarming.WinterBound(Carrot(host)));
        Assert.Equal(5f, Vedr.World.SeasonalFarming.ShiftPlantTime(Carrot(host), 10f, 0.5f));
        host.Quit();
    }

    [Fact]
    public void KvistFarmsOnTheSoilAtThePocketFloorAndElsewhereOnTheWorld()
    {
        var host = Inside();
        // Ground cast from y 2003 lands on the soil surface at 2000.5, and from 35 outside on 32.
        // An empty WhyNot string means farming is allowed there.
        Assert.Equal(2000.5f, GreydwarfSorter.Worker.Placement.Ground(new Vector3(-1350.5f, 2003f, -1340.5f)).y);
        Assert.Equal("", GreydwarfSorter.Farming.FarmIndex.WhyNot(new Vector3(-1350.5f, 2000.5f, -1340.5f)));
        Assert.True(GreydwarfSorter.Farming.FarmIndex.Cultivated(new Vector3(-1350.5f, 2000.5f, -1340.5f)));
        Assert.False(GreydwarfSorter.Farming.SoilScan.Paved(new Vector3(-1350.5f, 2000.5f, -1340.5f)));
        foreach (var line in Outside) host.Run(line);
        Assert.Equal(32f, GreydwarfSorter.Worker.Placement.Ground(new Vector3(20f, 35f, 20f)).y);
        Assert.Equal("", GreydwarfSorter.Farming.FarmIndex.WhyNot(new Vector3(20f, 32f, 20f)));
        Assert.True(GreydwarfSorter.Farming.SoilScan.Paved(new Vector3(24f, 32.5f, 20f)));
        host.Quit();
    }

    [Fact]
    public void MassPlantingSowsARowOnTheSoilInsideAndOnCultivatedGroundOutside()
    {
        // Debug logging is needed for the pocket sowing line to reach the log.
        var host = Inside("set Debug logging true");
        // The row runs along the player's right; a soil tile lies there on one side of the one at (-1350, 2000, -1340), none on the other.
        var soil = new Vector3(-1350f, 2000f, -1340f) + host.Player.transform.right * 2f;
        // Invariant formatting keeps the decimal point a dot, whatever the machine's culture.
        host.Run(FormattableString.Invariant($"place LV_VarcisSoil {soil.x} {soil.y} {soil.z}"));
        host.Run("place sapling_turnip -1350.5 2000.5 -1339.5 alt");
        // The row from the alt placement has 2 saplings on soil and 2 without soil, so only 2
        // turnips exist. Outside, the extra cultivated patch at x 23 lets all 4 grow.
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("pocket sowing: Planted: 2 ") && l.Contains("not on soil 2"));
        Assert.Equal(2, UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).Count(p => Utils.GetPrefabName(p.gameObject) == "sapling_turnip"));
        foreach (var line in Outside.Append("place cultivate 23 32 20").Append("place sapling_turnip 20 32 20 alt")) host.Run(line);
        Assert.Equal("Planted: 4", host.Player.Messages.Last());
        host.Quit();
    }

    [Fact]
    public void TheDungeonMapDrawsTheVarcisRoomsInsideOnly()
    {
        var host = Inside("frames 2");
        Assert.NotEmpty(PassiveTree.CraftDungeonMap.rooms);
        foreach (var line in Outside) host.Run(line);
        Assert.Empty(PassiveTree.CraftDungeonMap.rooms);
        host.Quit();
    }

    [Fact]
    public void SteadyFrameLeavesAPocketLoadedWhenThePlayerIsFarAway()
    {
        // Soil is placed inside the pocket, then the player leaves and walks to (600, 32, 600).
        // The test expects where to still find the soil, and no SteadyFrame unload line for a zone
        // at height 2000.
        string output = Example("othermods", "give Wood 60", "give Stone 20", "give LeatherScraps 12", "give DeerHide 4", "give Resin 6", "place LV_VarcisWagon 5 32 5",
            "frames 300", "use LV_VarcisWagon", "frames 2", "place LV_VarcisSoil -1350 2000 -1340", "use ExitDoor", "frames 2", "walk 600 32 600", "frames 20", "where LV_VarcisSoil");
        Assert.Contains("LV_VarcisSoil at (-1350.00, 2000.00, -1340.00)", output);
        Assert.DoesNotContain(output.Split('\n'), line => line.StartsWith("SteadyFrame: unloaded") && line.Contains(", 2000.00, "));
    }
}
