using HarmonyLib;
using UnityEngine;

namespace TordaVik;

// Vanilla's rules for a tame creature, adjusted for a draft Lox.
internal static class LoxPatches
{
    /// <summary>
    /// While no draft Lox exists, the GetComponent call is skipped.
    /// </summary>
    private static DraftLox Lox(Component c) =>
        c != null && DraftLox.All.Count > 0 ? c.GetComponent<DraftLox>() : null;

    public static bool UpdateAIPrefix(MonsterAI __instance, float __0, ref bool __result)
    {
        var lox = Lox(__instance);
        // Returning true lets vanilla UpdateAI run.
        if (lox == null) return true;
        // Only the owner moves it; elsewhere vanilla runs.
        var znv = __instance.GetComponent<ZNetView>();
        if (znv == null || !znv.IsValid() || !znv.IsOwner()) return true;
        var sadleUpdate = lox.Saddle != null && lox.Saddle.HaveValidUser();
        // Held Backward: it backs up, facing one way and moving the other.
        if (sadleUpdate && lox.ReverseHeld())
        {
            var w = lox.Wagon;
            // Backs away along the wagon's rear. Without a wagon it uses its own forward.
            var back = w != null ? -w.transform.forward : lox.transform.forward;
            back.y = 0; back.Normalize();
            lox.Character.SetLookDir(back, 0f);
            // Moves at 0.6 of full input, opposite to the look direction.
            lox.Character.SetMoveDir(-back * 0.6f);
            lox.Character.SetRun(false);
            // ReversingHere and Reversing read this time. Without it, the backwards animation and
            // the sign flip stop.
            lox.ReverseAt = Time.time;
            __result = true; return false;
        }

        if (lox.Saddle != null && lox.Saddle.UpdateRiding(__0))
        {
            // Stop short of deep water ahead.
            var mv = lox.Character.GetMoveDir(); mv.y = 0;
            // Probes 2.5 m ahead and stops when the water surface is more than 0.9 m above the
            // ground there.
            if (mv.sqrMagnitude > 0.01f && ZoneSystem.instance != null)
            { var ahead = lox.transform.position + mv.normalized * 2.5f; if (ZoneSystem.instance.m_waterLevel - ZoneSystem.instance.GetGroundHeight(ahead) > 0.9f) { __instance.StopMoving(); }}
            __result = true; return false;
        }
        // Mounted but not driving: stand still.
        if (sadleUpdate) { __instance.StopMoving(); __result = true; return false; }
        // Nobody up: walk back to the hitch, then stop and turn the hitch's way.
        if (lox.HaveHitch && !lox.InShaftsNow)
        {
            var to = lox.HitchPos - lox.transform.position; to.y = 0;
            // Within 0.6 m counts as arrived. It runs when more than 4 m away.
            if (to.magnitude > 0.6f)
            { __instance.MoveTowards(to.normalized, to.magnitude > 4f); __result = true; return false; }
            __instance.StopMoving();
            var want = lox.HitchRot * Vector3.forward; want.y = 0;
            // The 10° tolerance keeps it from turning endlessly.
            if (Vector3.Angle(lox.transform.forward, want) > 10f)
                lox.Character.SetLookDir(want.normalized, 0.5f);
        }
        else __instance.StopMoving();
        // Vanilla UpdateAI never runs on the owner of a draft Lox.
        __result = true; return false;
    }

    // While backing up here, a negative forward_speed is passed on positive;
    // the clip itself is run backwards in DraftLox.AnimateReverse.
    private static readonly int ForwardSpeed = ZSyncAnimation.GetHash("forward_speed");
    public static void AnimFloatPrefix(ZSyncAnimation __instance, int __0, ref float __1)
    {
        // Only negative forward_speed values are touched, so forward motion passes unchanged.
        if (__0 != ForwardSpeed || __1 >= 0f || DraftLox.All.Count == 0) return;
        var lox = __instance.GetComponent<DraftLox>() ?? __instance.GetComponentInParent<DraftLox>();
        // Uses ReversingHere, so only the machine holding Backward flips the sign.
        if (lox != null && lox.ReversingHere) __1 = -__1;
    }

    // A draft Lox is nobody's enemy, in either order.
    public static void IsEnemyStaticPostfix(Character __0, Character __1, ref bool __result)
    {
        if (__result && (Lox(__0) != null || Lox(__1) != null)) __result = false;
    }

    public static void IsEnemyPostfix(BaseAI __instance, Character __0, ref bool __result)
    {
        if (__result && (Lox(__instance) != null || Lox(__0) != null)) __result = false;
    }

    // Takes no damage when configured invulnerable.
    public static bool DamagePrefix(Character __instance) =>
        !Cfg.LoxInvulnerable.Value || Lox(__instance) == null;

    // No items can be used on it.
    public static bool TameUseItemPrefix(Tameable __instance, ref bool __result)
    {
        if (Lox(__instance) == null) return true;
        __result = false; return false;
    }

    // Never hungry.
    public static void IsHungryPostfix(Tameable __instance, ref bool __result)
    {
        if (__result && Lox(__instance) != null) __result = false;
    }

    // The hover text names the wagon it pulls.
    public static void TameHoverPostfix(Tameable __instance, ref string __result)
    {
        var lox = Lox(__instance);
        if (lox == null) return;
        var wagon = lox.Wagon;
        if (wagon != null)
            __result = __result + "\n<color=#a0a0a0>Pulls " + wagon.WagonName.Replace("<", "‹").Replace(">", "›") + "</color>";
    }

    // The alternate use of its saddle does nothing.
    public static bool SaddleInteractPrefix(Sadle __instance, bool __1, bool __2, ref bool __result)
    {
        // Only the alternate use (__2) is blocked. A plain use still goes to vanilla.
        if (!__2 || Lox(__instance.GetComponentInParent<Character>()) == null) return true;
        __result = true; return false;
    }

    // The saddle's hover keeps only its first two lines.
    public static void SaddleHoverPostfix(Sadle __instance, ref string __result)
    {
        if (Lox(__instance.GetComponentInParent<Character>()) == null || string.IsNullOrEmpty(__result)) return;
        var lines = new System.Collections.Generic.List<string>(__result.Split('\n'));
        if (lines.Count > 2) lines.RemoveRange(2, lines.Count - 2);
        __result = string.Join("\n", lines);
    }

    // Its saddle cannot be removed.
    public static bool RemoveSaddlePrefix(Sadle __instance) =>
        Lox(__instance.GetComponentInParent<Character>()) == null;

    // It never follows a player.
    public static bool SetFollowPrefix(MonsterAI __instance) =>
        Lox(__instance) == null;
}
