/*
 * Breaks weak brush that a draft Lox walks through. DraftLox calls Run every 0.2 s while the local
 * player rides it. Run gives up unless trampling is enabled and the Lox moves at least 0.3 m/s
 * horizontally. It then collects colliders in a sphere ahead and in the wagon's box, and Sweep
 * hits each Destructible that Tramplable accepts. _done is cleared per Run, so an object seen by
 * both queries, or through several colliders, takes one hit per call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TordaVik;

// A moving Lox breaks small brush ahead of it and inside its wagon's box.
internal static class Trampler
{
    /// <summary>
    /// Overlaps beyond 64 per query are not seen.
    /// </summary>
    private static readonly Collider[] _hits = new Collider[64];
    private static readonly HashSet<Destructible> _done = new();
    /// <summary>
    /// Zero means the layer mask has not been built yet.
    /// </summary>
    private static int _mask;
    private static int _count;
    private static int _logged;

    internal static void Run(DraftLox lox, VarcisWagon wagon)
    {
        if (!Cfg.Trample.Value || lox == null || lox.Character == null) return;
        var vel = lox.Character.GetVelocity(); vel.y = 0;
        if (vel.magnitude < 0.3f) return;
        if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece_nonsolid", "vehicle");
        _done.Clear();
        var dir = vel.normalized;
        // The sphere is centered 1.8 m ahead along the movement and 1 m up, with radius 2.2, so it
        // reaches about 4 m ahead.
        Sweep(Physics.OverlapSphereNonAlloc(lox.transform.position + dir * 1.8f + Vector3.up, 2.2f, _hits, _mask, QueryTriggerInteraction.Ignore), dir, lox);
        if (wagon != null)
        {
            var t = wagon.transform;
            // Reuses _hits; the first query's results are already consumed by then.
            Sweep(Physics.OverlapBoxNonAlloc(t.TransformPoint(Prefabs.WagonCenterLocal), Prefabs.WagonHalfExtents, _hits, t.rotation, _mask, QueryTriggerInteraction.Ignore), dir, lox);
        }
    }

    private static void Sweep(int n, Vector3 dir, DraftLox lox)
    {
        for (int i = 0; i < n; i++)
        {
            var col = _hits[i];
            if (col == null) continue;
            var d = col.GetComponentInParent<Destructible>();
            if (d == null || _done.Contains(d) || !Tramplable(d)) continue;
            _done.Add(d);
            var hit = new HitData { m_point = col.bounds.center, m_dir = dir, m_toolTier = 0, m_hitType = HitData.HitType.Tree };
            // 1000 chop and blunt at tool tier 0 is far above any health Tramplable lets through,
            // given the configured limit stays below it.
            hit.m_damage.m_chop = 1000f;
            hit.m_damage.m_blunt = 1000f;
            d.Damage(hit);
            _count++;
            // _logged counts across the whole session, so only the first 20 tramples are logged.
            if (_logged++ < 20)
                Plugin.Diag("trample: " + Utils.GetPrefabName(d.gameObject) + " (health " + d.m_health.ToString("0") + "), " + _count + " so far");
        }
    }

    // Only weak, tool-free brush of the tree kind; never stubs, stumps, logs, building pieces,
    // crops, pickables, creatures, rocks, trees or containers.
    internal static bool Tramplable(Destructible d)
    {
        // Anything needing a tool, or with more health than the configured limit, is rejected
        // first.
        if (d.m_minToolTier > 0 || d.m_health > Cfg.TrampleMaxHealth.Value) return false;
        if ((d.m_destructibleType & DestructibleType.Tree) == 0) return false;
        var go = d.gameObject;
        var name = Utils.GetPrefabName(go).ToLowerInvariant();
        if (name.Contains("stub") || name.Contains("stump") || name.Contains("log")) return false;
        if (go.GetComponentInParent<WearNTear>() != null || go.GetComponentInParent<Plant>() != null
            || go.GetComponentInParent<Pickable>() != null || go.GetComponentInParent<Character>() != null
            || go.GetComponentInParent<MineRock>() != null || go.GetComponentInParent<MineRock5>() != null
            || go.GetComponentInParent<TreeBase>() != null || go.GetComponentInParent<Container>() != null)
            return false;
        // Only networked objects with a valid view are damaged.
        var view = go.GetComponentInParent<ZNetView>();
        return view != null && view.IsValid();
    }
}
