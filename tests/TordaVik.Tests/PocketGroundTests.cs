/*
 * Checks the ground and rules inside a wagon's pocket. This covers crops on the soil tile, the
 * ridden camera, beehives and windmills, and placement limits under the ceiling and off the soil.
 * It also covers refused terrain tools and trees, shelter and weather, and items that fall below
 * the floor. InsideWithSoil enters the wagon and places one soil tile. Named returns the first
 * live component of a type whose prefab name matches, or null, so picked crops and destroyed
 * objects read as null.
 */
using System.Linq;
using BepInEx.Logging;
using TordaVik.Example;
using UnityEngine;
using Xunit;

public class PocketGroundTests
{
    /// <summary>Inside the wagon's pocket with a soil tile at (-1350, 2000, -1340), whose top is at 2000.5.</summary>
    static Host InsideWithSoil(params string[] lines) => WagonTests.WithWagon(new[] { "frames 240", "use LV_VarcisWagon", "frames 2",
        "place LV_VarcisSoil -1350 2000 -1340" }.Concat(lines).ToArray());

    /// <summary>
    /// Compares prefab names rather than object names; with several matches the first one found is
    /// returned.
    /// </summary>
    static T Named<T>(string name) where T : Component => Object.FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault(c => Utils.GetPrefabName(c.gameObject) == name);

    [Fact]
    public void SeedsOnTheSoilGrowIntoCropsThatCanBePickedAndCropWatchLogsIt()
    {
        // The saplings sit half a unit either side of the tile centre on its 2000.5 top, and 600
        // frames let both grow.
        var host = InsideWithSoil("set Log crop removals true", "place sapling_carrot -1350.5 2000.5 -1340.5", "place sapling_turnip -1349.5 2000.5 -1339.5", "frames 600");
        Assert.NotNull(Named<Pickable>("Pickable_Carrot"));
        Assert.NotNull(Named<Pickable>("Pickable_Turnip"));
        // Picking must remove the pickable, drop a Carrot item and log the removal, since crop
        // logging was turned on above.
        host.Run("use Pickable_Carrot");
        Assert.Null(Named<Pickable>("Pickable_Carrot"));
        Assert.NotNull(Named<ItemDrop>("Carrot"));
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("crop watch: removed pickable Pickable_Carrot"));
        // A dedicated server has no local player, yet picks the crops it owns.
        Player.m_localPlayer = null;
        Named<Pickable>("Pickable_Turnip").Interact(host.Player, false, false);
        // The local player is put back right away so the rest of the test runs with one again.
        Player.m_localPlayer = host.Player;
        Assert.Null(Named<Pickable>("Pickable_Turnip"));
        host.Quit();
    }

    [Fact]
    public void TheRiddenCameraSeesPastTheWagonAHiveInsideIsContentUntilAFloorCoversItAndACropStaysOnTheSoil()
    {
        var host = WagonTests.WithWagon("walk 5 32 0", "frames 240", "use saddle", "frames 100");
        // Riding puts the camera 14 units behind, checked to one decimal place.
        Assert.Equal(14f, GameCamera.instance.Behind, 1);
        host.Run("dismount");
        host.Run("use LV_VarcisWagon");
        foreach (var line in new[] { "frames 2", "place LV_VarcisSoil -1350 2000 -1340", "place sapling_carrot -1350.5 2000.5 -1340.5", "place piece_beehive -1356 2000 -1344" }) host.Run(line);
        // With open space above, the hive reports itself content.
        Assert.EndsWith("content", host.Nearest<Hoverable>("piece_beehive").GetHoverText());
        // A floor 3 units over the hive, at y 2003, takes away its room, so its hover text now
        // ends with "free space".
        host.Run("place wood_floor -1356 2003 -1344");
        Assert.EndsWith("free space", host.Nearest<Hoverable>("piece_beehive").GetHoverText());
        host.Run("frames 600");
        // After 600 frames the grown carrot still stands on the soil top at 2000.5.
        Assert.Equal(2000.5f, Named<Pickable>("Pickable_Carrot").transform.position.y);
        host.Quit();
    }

    [Fact]
    public void AWindmillInsideRunsAtTheSetWindPowerUntilTheSettingIsOff()
    {
        var host = InsideWithSoil("place piece_windmill -1356 2000 -1344", "frames 2");
        var mill = host.Nearest<Windmill>("piece_windmill");
        // Inside, the windmill runs at the Windmill power setting, 0.6 as this host starts, and a
        // new value applies at once.
        Assert.Equal(0.6f, mill.GetPowerOutput(), 2);
        host.Run("set Windmill power 0.9");
        Assert.Equal(0.9f, mill.GetPowerOutput(), 2);
        host.Run("set Windmills turn false");
        // Turning windmills off takes effect within two frames.
        host.Run("frames 2");
        Assert.Equal(0f, mill.GetPowerOutput());
        host.Quit();
    }

    [Fact]
    public void TheBuildCursorOnTheSolidCeilingPlacesNothing()
    {
        // A floor at y 2008 counts as the solid ceiling and places nothing, while one at 2007,
        // just below, is placed.
        var host = InsideWithSoil("place wood_floor -1350 2008 -1344");
        Assert.Null(host.Player.Placed);
        host.Run("place wood_floor -1350 2007 -1344");
        Assert.NotNull(host.Player.Placed);
        host.Quit();
    }

    [Fact]
    public void OffTheSoilOrWithTheSoilRuleOffASeedCantBePlantedInside()
    {
        // x -1355 lies off the soil tile, so the seed is refused; then, with the soil rule off,
        // even a spot on the tile is refused.
        var host = InsideWithSoil("place sapling_carrot -1355 2000 -1340");
        Assert.Null(host.Player.Placed);
        host.Run("set Varcis Soil false");
        host.Run("place sapling_carrot -1350.5 2000.5 -1340.5");
        Assert.Null(host.Player.Placed);
        host.Quit();
    }

    [Fact]
    public void TerrainToolsAndTreesAreRefusedInsideUntilTheirSettingIsOff()
    {
        // The cultivate and the sapling are both refused with their messages, and no terrain
        // operation is recorded.
        var host = InsideWithSoil("place cultivate -1355 2000 -1344", "place Beech_Sapling -1356 2000 -1336");
        Assert.Empty(TerrainOp.Done);
        Assert.Contains("The varcis floor can't be reshaped.", host.Player.Messages);
        Assert.Contains("No trees allowed in a Varcis", host.Player.Messages);
        Assert.Null(host.Player.Placed);
        host.Run("set Block terrain changes inside pockets false");
        host.Run("set No trees in pockets false");
        host.Run("place cultivate -1355 2000 -1344");
        host.Run("place Beech_Sapling -1356 2000 -1336");
        Assert.NotNull(host.Player.Placed);
        // With both settings off, the same two placements succeed and one terrain operation is
        // recorded.
        Assert.Single(TerrainOp.Done);
        host.Run("set Block terrain changes inside pockets true");
        host.Run("set No trees in pockets true");
        // Outside the pocket the settings, back on, block nothing: the cultivate adds a second
        // operation, and both seeds grow within 600 frames.
        host.Run("walk 20 32 20");
        host.Run("place cultivate 20 32 20");
        host.Run("place sapling_carrot 20 32 20");
        host.Run("place Beech_Sapling 25 32 25");
        host.Run("frames 600");
        Assert.Equal(2, TerrainOp.Done.Count);
        Assert.NotNull(Named<Pickable>("Pickable_Carrot"));
        Assert.NotNull(Named<TreeBase>("Beech1"));
        host.Quit();
    }

    [Fact]
    public void InsideIsShelteredRoofedAndClearOutsideNot()
    {
        var host = InsideWithSoil("frames 2");
        // The probe is at pocket height but 140 units along z from the soil tile, and it still
        // gets full cover and a roof.
        Cover.GetCoverForPoint(new Vector3(-1350, 2001, -1200), out float cover, out bool roof);
        Assert.Equal((1f, true), (cover, roof));
        Assert.True(Named<WearNTear>("LV_VarcisSoil").HaveRoof());
        // Inside, the weather is forced to Clear; once outside, nothing is forced.
        Assert.Equal("Clear", EnvMan.instance.Forced);
        host.Run("use ExitDoor");
        host.Run("frames 2");
        Cover.GetCoverForPoint(host.Player.transform.position, out cover, out roof);
        Assert.Equal((0f, false), (cover, roof));
        Assert.Equal("", EnvMan.instance.Forced);
        // With the shelter setting off, the same inside point is no longer under a roof.
        host.Run("set Sheltered inside false");
        Assert.False(Cover.IsUnderRoof(new Vector3(-1350, 2001, -1200)));
        host.Quit();
    }

    [Fact]
    public void AnItemBelowTheFloorIsPutBackAndThePocketStaysLoadedWhenLeft()
    {
        var host = InsideWithSoil("drop Stone -1352 1990 -1344", "frames 20");
        // A stone dropped 10 units below the floor is back at y 2000.4 after 20 frames.
        Assert.Equal(new Vector3(-1352, 2000.4f, -1344), Named<ItemDrop>("Stone").transform.position);
        host.Run("use ExitDoor");
        host.Run("walk 600 32 600");
        host.Run("frames 5");
        // After the player leaves and walks far away the soil object still exists, so the pocket
        // stays loaded.
        Assert.NotNull(Named<TordaVik.VarcisSoil>("LV_VarcisSoil"));
        host.Quit();
    }
}
