/*
 * While the local player rides a draft Lox, the prefix raises GameCamera's m_maxDistance to at
 * least the configured distance and nudges the private m_distance outward. The postfix then puts
 * the saved maximum back, so the raised limit only lasts through one camera update. After the ride
 * ends, the distance is eased back in. The prefix also publishes the ridden Lox's wagon in Ignore.
 * The transpiler swaps the patched method's Physics.SphereCast and Physics.Raycast calls for
 * wrappers that, while Ignore is set, skip any hit on that wagon.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TordaVik;

// While riding a draft Lox the camera may back off to the configured distance, easing out and
// back in, and its collision tests look through the Lox's own wagon.
internal static class LoxCamera
{
    /// <summary>
    /// m_distance is private and is found by reflection on first use; if it is not found, Dist
    /// reads 0 and SetDist does nothing.
    /// </summary>
    private static FieldInfo _distF;
    private static bool _wasRiding;
    /// <summary>
    /// Seconds left in the current easing window: 1.5 when easing out, 1 when easing back in.
    /// </summary>
    private static float _ease;
    /// <summary>
    /// A value of -1 means there is nothing for the postfix to restore.
    /// </summary>
    private static float _savedMax = -1f;
    internal static Transform Ignore;
    /// <summary>
    /// Counts the call sites replaced, summed over every method the transpiler runs on.
    /// </summary>
    internal static int Swapped;
    /// <summary>
    /// Shared 32-slot buffer for both wrappers; hits beyond 32 are not returned by the NonAlloc
    /// queries.
    /// </summary>
    private static RaycastHit[] _many;

    private static float Dist(GameCamera c)
    {
        if (_distF == null) _distF = AccessTools.Field(typeof(GameCamera), "m_distance");
        return _distF != null ? (float)_distF.GetValue(c) : 0f;
    }

    private static void SetDist(GameCamera c, float v)
    {
        if (_distF == null) _distF = AccessTools.Field(typeof(GameCamera), "m_distance");
        _distF?.SetValue(c, v);
    }

    // The draft Lox the local player rides, if any.
    private static DraftLox Riding()
    {
        var me = Player.m_localPlayer;
        if (me == null || DraftLox.All.Count == 0) return null;
        var comp = me.GetDoodadController() as Component;
        if (comp == null) return null;
        return comp.GetComponentInParent<DraftLox>();
    }

    public static void UpdateCameraPrefix(GameCamera __instance)
    {
        float want = Cfg.LoxCamera.Value;
        var lox = want > 0f ? Riding() : null;
        if (lox == null)
        {
            Ignore = null;
            if (_wasRiding)
            {
                _wasRiding = false;
                // The ease-in only starts if the camera was left out beyond the normal maximum.
                if (Dist(__instance) > __instance.m_maxDistance) _ease = 1f;
            }
            // Ease back in to the normal maximum.
            if (_ease > 0f)
            {
                _ease -= Time.deltaTime;
                float d = Dist(__instance);
                if (d > __instance.m_maxDistance + 0.05f)
                {
                    _savedMax = __instance.m_maxDistance;
                    // Each frame the distance covers deltaTime*4 of the gap to the normal maximum.
                    // For example, d=12, max=6 and dt=0.02 give 11.52. The maximum is lowered to
                    // that value only for this update, and the postfix restores it.
                    __instance.m_maxDistance = Mathf.Lerp(d, _savedMax, Time.deltaTime * 4f);
                    SetDist(__instance, __instance.m_maxDistance);
                    return;
                }
                // Once the camera is within 0.05 of the normal maximum, or the window runs out,
                // easing ends.
                _ease = 0f;
            }
            return;
        }
        var wagon = lox.Wagon;
        Ignore = wagon != null ? wagon.transform : null;
        // Saved every frame, so the postfix can undo this frame's raise.
        _savedMax = __instance.m_maxDistance;
        // Max keeps a configured distance smaller than the normal limit from shrinking it.
        __instance.m_maxDistance = Mathf.Max(_savedMax, want);
        if (!_wasRiding) { _wasRiding = true; _ease = 1.5f; }
        // Ease out to the wanted distance.
        if (_ease > 0f)
        {
            _ease -= Time.deltaTime;
            float d = Dist(__instance);
            if (d < want)
            {
                // The camera moves out at 10 m per second, so going from 6 to 12 takes 0.6 s,
                // inside the 1.5 s window. After the window ends the prefix stops pushing.
                SetDist(__instance, Mathf.MoveTowards(d, want, Time.deltaTime * 10f));
                return;
            }
            _ease = 0f;
        }
    }

    public static void UpdateCameraPostfix(GameCamera __instance)
    {
        if (_savedMax >= 0f)
        {
            __instance.m_maxDistance = _savedMax;
            _savedMax = -1f;
        }
    }

    // Routes the camera's SphereCast/Raycast calls through the versions below.
    public static IEnumerable<CodeInstruction> RayTestTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var sphere = AccessTools.Method(typeof(Physics), "SphereCast", new[] { typeof(Vector3), typeof(float), typeof(Vector3), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int) });
        var ray = AccessTools.Method(typeof(Physics), "Raycast", new[] { typeof(Vector3), typeof(Vector3), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int) });
        var sp = AccessTools.Method(typeof(LoxCamera), "SphereCast");
        var rp = AccessTools.Method(typeof(LoxCamera), "Raycast");
        foreach (var ins in instructions)
        {
            // Only these exact overloads are matched. The replacement keeps the original labels
            // and blocks, so branches and exception regions still land on it.
            if (ins.opcode == OpCodes.Call && ins.operand is MethodInfo m && (m == sphere || m == ray))
            {
                Swapped++;
                yield return new CodeInstruction(OpCodes.Call, m == sphere ? sp : rp) { labels = ins.labels, blocks = ins.blocks };
                continue;
            }
            yield return ins;
        }
    }

    public static bool SphereCast(Vector3 origin, float radius, Vector3 dir, out RaycastHit hit, float maxDist, int mask)
    {
        // With no wagon to ignore, the wrapper behaves exactly like the plain call.
        if (Ignore == null) return Physics.SphereCast(origin, radius, dir, out hit, maxDist, mask);
        if (_many == null) _many = new RaycastHit[32];
        return Nearest(Physics.SphereCastNonAlloc(origin, radius, dir, _many, maxDist, mask), out hit);
    }

    public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float maxDist, int mask)
    {
        if (Ignore == null) return Physics.Raycast(origin, dir, out hit, maxDist, mask);
        if (_many == null) _many = new RaycastHit[32];
        return Nearest(Physics.RaycastNonAlloc(origin, dir, _many, maxDist, mask), out hit);
    }

    // The nearest hit that is not part of the ignored wagon.
    private static bool Nearest(int n, out RaycastHit hit)
    {
        // If no hit qualifies, the result is false with a default hit.
        hit = default;
        float best = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            var col = _many[i].collider;
            // IsChildOf also matches the wagon's own transform, so colliders on the root are
            // skipped too.
            if (col == null || col.transform.IsChildOf(Ignore) || _many[i].distance >= best) continue;
            best = _many[i].distance;
            hit = _many[i];
        }
        return best < float.MaxValue;
    }
}
