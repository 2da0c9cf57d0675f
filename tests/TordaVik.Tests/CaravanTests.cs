/*
 * Tests for Varcis caravan trailers, run through the example host's command lines and checked
 * through VarcisTrailer.All, PocketServer, the player's messages and ManualLogSource.Lines. They
 * cover the trailer recipe and on/off setting, linking trailers of each kind into numbered train
 * positions, entering a goods trailer's room, unlinking, relinking, renaming, the per-caravan
 * limit, and the admin commands that list, visit and recover caravans. Every test ends with
 * host.Quit.
 */
using System.Linq;
using BepInEx.Logging;
using TordaVik;
using UnityEngine;
using Xunit;

public class CaravanTests
{
    /// <summary>
    /// Returns the last entry in VarcisTrailer.All whose name starts with the prefab. The limit
    /// test relies on this to reach the trailer it has just placed.
    /// </summary>
    static VarcisTrailer Trailer(string prefab) => VarcisTrailer.All.Last(t => t.name.StartsWith(prefab));

    [Fact]
    public void TrailerRecipesAndTogglesApplyRightAway()
    {
        var host = new TordaVik.Example.Host();
        host.Run("give Wood 10");
        host.Run("set Trailer recipe Wood:5");
        host.Place("LV_CaravanTrailer", new Vector3(5, 32, 20));
        // With 10 Wood and a recipe of Wood:5 the placement goes through. Placed is then cleared
        // so that the next assert judges only the second attempt.
        Assert.NotNull(host.Player.Placed);
        host.Player.Placed = null;
        host.Run("set Caravan trailers false");
        host.Place("LV_CaravanTrailer", new Vector3(5, 32, 30));
        Assert.Null(host.Player.Placed);
        host.Quit();
    }

    [Fact]
    public void TrailersOfEachKindLinkAndAGoodsTrailerOpensItsRoom()
    {
        var host = WagonTests.WithWagon("walk 5 32 20", "place LV_CaravanTrailer 5 32 20", "use LV_CaravanTrailer",
            "walk 5 32 30", "place LV_PassengerTrailer 5 32 30", "use LV_PassengerTrailer crouch",
            "walk 5 32 40", "place LV_CaravanTrailer 5 32 40", "use LV_CaravanTrailer crouch", "frames 100");
        // Three trailers of two kinds get train positions 1 to 3. The numbers are sorted first, so
        // the order of All does not matter.
        Assert.All(VarcisTrailer.All, t => Assert.True(t.Linked));
        Assert.Equal(new[] { 1, 2, 3 }, VarcisTrailer.All.Select(t => t.Train).OrderBy(n => n));
        Assert.True(Trailer("LV_CaravanTrailer").Large);
        Assert.Contains("Passengers · following 'Varcis'", Trailer("LV_PassengerTrailer").GetHoverText());

        // The first entry is taken to be the goods trailer placed at z 20. Using it from its own x
        // and z moves the player into a pocket room, and varcis_exit is expected to return them
        // within 6 units of it.
        var goods = VarcisTrailer.All.First();
        host.Run("walk " + goods.transform.position.x + " 32 " + goods.transform.position.z);
        host.Run("use LV_CaravanTrailer");
        Assert.NotNull(PocketServer.RoomAt(host.Player.transform.position, out _));
        host.Run("varcis_exit");
        Assert.True(Vector3.Distance(host.Player.transform.position, goods.transform.position) < 6f);
        host.Quit();
    }

    [Fact]
    public void TrailersUnlinkRelinkRenameAndStopAtTheLimit()
    {
        var host = WagonTests.WithWagon("walk 5 32 20", "place LV_CaravanTrailer 5 32 20", "use LV_CaravanTrailer", "frames 100");
        var trailer = Trailer("LV_CaravanTrailer");
        // Each crouch use toggles the link. An alt use followed by text renames the trailer, and
        // the new name leads the hover text in bold.
        host.Run("use LV_CaravanTrailer crouch");
        Assert.False(trailer.Linked);
        Assert.Contains("'Varcis Trailer' unlinked. It stays here and still opens its room.", host.Player.Messages);
        host.Run("use LV_CaravanTrailer crouch");
        Assert.True(trailer.Linked);
        host.Run("use LV_CaravanTrailer alt");
        host.Run("text Big Store");
        Assert.StartsWith("<b>Big Store</b>", trailer.GetHoverText());

        // With a limit of 1 and one trailer already linked, linking the second is refused, and
        // that trailer keeps pocket id 0.
        host.Run("set Max trailers per caravan 1");
        host.Run("walk 5 32 30");
        host.Run("place LV_CaravanTrailer 5 32 30");
        host.Run("use LV_CaravanTrailer");
        Assert.Contains("This Varcis already has 1 trailer(s), the most allowed.", host.Player.Messages);
        Assert.Equal(0, Trailer("LV_CaravanTrailer").Pid);
        host.Quit();
    }

    [Fact]
    public void AdminCommandsListGoToAndRecoverCaravans()
    {
        var host = WagonTests.WithWagon("walk 100 32 5", "place LV_VarcisWagon 100 32 5", "frames 200",
            "remove LV_VarcisWagon", "frames 200", "varcis_list", "caravan_list", "varcis_goto", "varcis_goto x");
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("#2  \"Varcis\"  wagon (100, 32, 5) (GONE)"));
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("#1  \"Varcis\"  PLACED at (5, 32, 5), 0 linked trailer(s)"));
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("#2  \"Varcis\"  ORPHANED (no varcis, not packed)"));
        // varcis_goto with no argument and with a non-number both print the usage, hence the count
        // of 2.
        Assert.Equal(2, ManualLogSource.Lines.Count(l => l.Contains("usage: varcis_goto <pocket id> (see varcis_list)")));

        host.Run("varcis_goto 2");
        Assert.Equal(2, PocketServer.FindPocketAt(host.Player.transform.position).Pid);
        // Recovery is refused while the player stands inside a pocket. After leaving, a missing id
        // prints the usage. After 10 frames, a wagon carrying lv_pid 2 exists again.
        host.Run("caravan_recover 2");
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("caravan_recover: step outside first"));
        host.Run("varcis_exit");
        host.Run("caravan_recover");
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("usage: caravan_recover <caravan id> (see caravan_list)"));
        host.Run("caravan_recover 2");
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("caravan_recover: caravan 2 set up next to you"));
        host.Run("frames 10");
        Assert.Contains(WagonTests.Wagons, w => w.GetInt("lv_pid") == 2);
        host.Quit();
    }
}
