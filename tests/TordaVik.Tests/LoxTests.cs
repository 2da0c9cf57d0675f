/*
 * Exercises the draft animal hitched to the wagon: its hover texts, mounting through the saddle,
 * and the camera distance while riding. It also covers driving the wagon with a linked trailer,
 * trampling brush, and how the animal behaves when nobody rides it. Hitched places a caravan
 * trailer 15 m behind the wagon, links it with a use, and moves the player to (5, 32, 0) near the
 * hitch before each test's own lines.
 */
using System.Linq;
using TordaVik;
using TordaVik.Example;
using UnityEngine;
using Xunit;

public class LoxTests
{
    /// <summary>The wagon at (5, 32, 5) with its lox at the hitch and a trailer linked behind.</summary>
    static Host Hitched(params string[] lines) => WagonTests.WithWagon(new[] { "walk 5 32 20", "place LV_CaravanTrailer 5 32 20", "use LV_CaravanTrailer",
        "walk 5 32 0", "frames 240" }.Concat(lines).ToArray());

    /// <summary>
    /// Any MonoBehaviour on the named object is enough to reach its transform.
    /// </summary>
    static Transform Thing(Host host, string name) => host.Nearest<MonoBehaviour>(name).transform;

    [Fact]
    public void TheLoxAndItsSaddleAnswerForTheWagonAndTheCameraBacksOffWhileRiding()
    {
        // An alt-use on the saddle only shows text; the null doodad controller below shows the
        // player didn't mount.
        var host = Hitched("use saddle alt");
        Assert.EndsWith("Pulls Varcis</color>", host.Nearest<Hoverable>("LV_DraftLox").GetHoverText());
        Assert.Equal(2, host.Nearest<Hoverable>("saddle").GetHoverText().Split('\n').Length);
        Assert.Null(host.Player.GetDoodadController());
        host.Run("use saddle");
        host.Run("frames 100");
        Assert.Equal(14f, GameCamera.instance.m_distance);
        host.Run("dismount");
        host.Run("frames 100");
        // After dismounting, the distance must come back within the normal maximum, with 0.05 of
        // slack.
        Assert.True(GameCamera.instance.m_distance <= GameCamera.instance.m_maxDistance + 0.05f);
        host.Quit();
    }

    [Fact]
    public void TheRiderDrivesTheWagonAndItsTrailerForwardAndBackAndTheFrontWheelsSteer()
    {
        var host = Hitched("use saddle");
        var (lox, wagon, trailer) = (Thing(host, "LV_DraftLox"), Thing(host, "LV_VarcisWagon"), Thing(host, "LV_CaravanTrailer"));
        var (l0, w0, t0) = (lox.position, wagon.position, trailer.position);
        host.Run("hold Forward 100");
        // Forward moves toward -z here, so the lox, the wagon and the trailer must each end more
        // than 5 units lower in z.
        Assert.True(lox.position.z < l0.z - 5f && wagon.position.z < w0.z - 5f && trailer.position.z < t0.z - 5f);
        var w1 = wagon.position;
        host.Run("hold Backward 50");
        Assert.True(wagon.position.z > w1.z + 1f);
        host.Run("hold Left 20");
        host.Run("hold Forward 20");
        // After steering left while moving, the yaw of lv_steer must differ from the wagon body's
        // yaw by more than 10 degrees.
        Assert.True(Mathf.Abs(Mathf.DeltaAngle(Thing(host, "lv_steer").eulerAngles.y, wagon.eulerAngles.y)) > 10f);
        host.Quit();
    }

    [Fact]
    public void ADrivenLoxTramplesOnlyWeakBrush()
    {
        var host = Hitched("spawn Bush01 5 32 -8", "spawn Bush02_en 6 32 -9", "use saddle", "hold Forward 100");
        // Bush01 sits on the path at z -8 and must be gone; Bush02_en just beside it must survive.
        Assert.Null(host.Nearest<Destructible>("Bush01"));
        Assert.NotNull(host.Nearest<Destructible>("Bush02_en"));
        host.Quit();
    }

    [Fact]
    public void AnUnriddenLoxWalksBackToTheHitchAndIsNobodysEnemyNorHungryNorHurt()
    {
        var host = Hitched();
        var lox = host.Nearest<DraftLox>("LV_DraftLox");
        var home = lox.transform.position;
        // Pushed 8 m sideways, the lox has 300 frames to walk back within 1 m of the hitch.
        lox.transform.position = home + new Vector3(8f, 0f, 0f);
        host.Run("frames 300");
        Assert.True(Vector3.Distance(home, lox.transform.position) < 1f);
        Assert.False(BaseAI.IsEnemy(lox.Character, host.Player));
        Assert.False(lox.Tame.IsHungry());
        lox.Character.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 50f } });
        // 50 blunt damage must leave health at 100.
        Assert.Equal(100f, lox.Character.Health);
        host.Quit();
    }
}
