/*
 * Checks packing a caravan into a crate item and setting it up again. Packed builds a wagon with
 * two linked trailers, drops a stone inside, then leaves and crouch-uses the wagon from (5, 32,
 * 0). Each test then reads the world through ZDOMan and the player's inventory. They cover the
 * crate itself, its contents on setup, refusals when there is no room or the player is inside a
 * pocket, a refused teleport into the packed pocket, and buying a replacement crate.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using TordaVik;
using TordaVik.Example;
using UnityEngine;
using Xunit;

public class PackingTests
{
    /// <summary>A wagon with a goods and a passenger trailer and a stone dropped inside, packed from (5, 32, 0).</summary>
    static Host Packed(params string[] lines) => WagonTests.WithWagon(new[] { "walk 5 32 20", "place LV_CaravanTrailer 5 32 20", "use LV_CaravanTrailer",
        "walk 5 32 30", "place LV_PassengerTrailer 5 32 30", "use LV_PassengerTrailer crouch", "frames 200", "walk 5 32 0", "use LV_VarcisWagon",
        "frames 2", "drop Stone -1350 2000.5 -1344", "frames 200", "use ExitDoor", "frames 2", "use LV_VarcisWagon crouch", "frames 200" }.Concat(lines).ToArray());

    /// <summary>
    /// Reads the ZDOs of trailer prefabs, so the check covers stored world objects and not only
    /// loaded ones.
    /// </summary>
    static ZDO[] Trailers => ZDOMan.instance.All.Where(z => Prefabs.IsTrailerPrefab(z.GetPrefab())).ToArray();
    /// <summary>
    /// Null when the player holds no crate; SingleOrDefault throws if two are held.
    /// </summary>
    static ItemDrop.ItemData Crate(Host host) => host.Player.GetInventory().GetAllItems().SingleOrDefault(i => i.m_dropPrefab.name == "LV_PackedCaravan");

    [Fact]
    public void PackingPutsTheWholeCaravanIntoACrate()
    {
        var host = Packed("caravan_list");
        Assert.NotNull(Crate(host));
        Assert.Empty(WagonTests.Wagons);
        Assert.Empty(Trailers);
        // The listing shows the caravan as packed by the player and tied to crate serial 1.
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("#1  \"Varcis\"  PACKED by Player, crate 1"));
        host.Quit();
    }

    [Fact]
    public void UsingTheCrateSetsTheCaravanUpAgainWithItsContents()
    {
        var host = Packed("walk 100 32 100", "frames 2", "useitem LV_PackedCaravan", "frames 10");
        Assert.Null(Crate(host));
        // The wagon must appear between 3 and 10 m from where the player stands.
        Assert.InRange(Vector3.Distance(host.Player.transform.position, WagonTests.Wagons.Single().GetPosition()), 3f, 10f);
        // Both trailers come back with lv_pid 1, and the stone dropped before packing again passes
        // K.InPocketBand.
        Assert.Equal(2, Trailers.Count(t => t.GetInt("lv_pid") == 1));
        Assert.Contains(ZDOMan.instance.All, z => z.GetPrefab() == "Stone".GetStableHashCode() && K.InPocketBand(z.GetPosition()));
        host.Quit();
    }

    [Fact]
    public void TheCrateStaysWhereThereIsNoRoomOrInsideAVarcis()
    {
        var host = Packed("walk 100 32 100", "frames 2");
        // A wall 7 m straight ahead blocks the spot the setup would use, and the refusal names it.
        var wall = host.Player.transform.position + host.Player.transform.forward * 7f;
        host.Run(FormattableString.Invariant($"place stone_wall_4x2 {wall.x} {wall.y} {wall.z}"));
        host.Run("useitem LV_PackedCaravan");
        host.Run("frames 10");
        Assert.Contains("No room: The varcis would hit stone wall 4x2", host.Player.Messages);
        // These coordinates are inside a Varcis, where setup is refused no matter the room.
        host.Run("walk -1300 2000 -1344");
        host.Run("useitem LV_PackedCaravan");
        Assert.Contains("A caravan can't be set up inside a Varcis.", host.Player.Messages);
        Assert.NotNull(Crate(host));
        Assert.Empty(WagonTests.Wagons);
        host.Quit();
    }

    [Fact]
    public void ATeleportIntoAPackedCaravanIsRefused()
    {
        var host = Packed();
        var at = host.Player.transform.position;
        // The teleport must return false and leave the player exactly where it was.
        Assert.False(host.Player.TeleportTo(new Vector3(-1350, 2000, -1344), Quaternion.identity, true));
        Assert.Equal(at, host.Player.transform.position);
        Assert.Contains("Varcis is packed in a crate", host.Player.Messages);
        host.Quit();
    }

    [Fact]
    public void HaldorSellsAReplacementOnlyForALostCrateAndForItsPrice()
    {
        var host = Packed("buy LV_PackedCaravan");
        Assert.Contains("You haven't lost a caravan", host.Player.Messages);
        // After the crate is dropped, the player no longer holds one, and the buy is no longer
        // refused as a duplicate.
        host.Run("drop LV_PackedCaravan 5 32 2");
        host.Run("give Coins 99");
        host.Run("buy LV_PackedCaravan");
        // With 99 coins the purchase fails and no coins are taken, so the price is above 99; at
        // 100 it succeeds and leaves 0, a price of exactly 100.
        Assert.Null(Crate(host));
        Assert.Equal(99, host.Player.GetInventory().CountItems("$item_coins"));
        host.Run("give Coins 1");
        host.Run("buy LV_PackedCaravan");
        // The replacement carries serial 2, and the dropped crate must no longer lie in the world.
        Assert.Equal(2, TordaVik.Crate.Serial(Crate(host)));
        Assert.Equal(0, host.Player.GetInventory().CountItems("$item_coins"));
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.name.StartsWith("LV_PackedCaravan"));
        host.Quit();
    }
}
