using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TordaVik
{
    // Pocket zones stay resident while keep-loaded is on.  Each pocket zone is poked locally, and the persistent objects that were skipped are created.
    // Unattended objects are taken over by this side.  Proximity streaming and SteadyFrame's zone unload are kept from removing them.
    internal static class KeepLoaded
    {
        // Resolved reflection + buffers.
        private static Func<ZoneSystem, Vector2s, bool> _poke;
        private static Func<ZNetScene, ZDO, GameObject> _create;
        private static AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> _instances;

        // State.
        private static float _nextPoke, _nextCreate, _nextOwn, _nextSummary;
        private static int _serverOwned, _created, _attended;
        private static readonly List<ZDO> _tmp = new List<ZDO>();
        private static readonly Dictionary<int, bool> _loadable = new Dictionary<int, bool>();

        // ---- setup --------------------------------------------------------------------------------

        internal static bool Resolve()
        {
            MethodInfo m1 = AccessTools.Method(typeof(ZoneSystem), "PokeLocalZone", new Type[] { typeof(Vector2s) });
            MethodInfo m2 = AccessTools.Method(typeof(ZNetScene), "CreateObject", new Type[] { typeof(ZDO) });
            FieldInfo f1 = AccessTools.Field(typeof(ZNetScene), "m_instances");
            // Any missing member returns false with all three delegates left unset. Tick calls
            // _poke and _create without checking them.
            if (m1 == null || m2 == null || f1 == null || f1.FieldType != typeof(Dictionary<ZDO, ZNetView>))
            {
                Plugin.Warn("pockets kept loaded: not applied — missing " + (m1 == null ? "ZoneSystem.PokeLocalZone " : "")
                    + (m2 == null ? "ZNetScene.CreateObject " : "") + (f1 == null ? "ZNetScene.m_instances" : ""));
                return false;
            }
            // Both targets are instance methods, so these are open delegates that take the
            // instance as their first argument.
            _poke = (Func<ZoneSystem, Vector2s, bool>)Delegate.CreateDelegate(typeof(Func<ZoneSystem, Vector2s, bool>), m1);
            _create = (Func<ZNetScene, ZDO, GameObject>)Delegate.CreateDelegate(typeof(Func<ZNetScene, ZDO, GameObject>), m2);
            _instances = AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>(f1);
            return true;
        }

        internal static void Reset()
        {
            // The first summary comes 300 s after Reset.
            _nextSummary = Time.time + 300f;
            _serverOwned = _attended = _created = 0;
        }

        private static bool Active
        {
            // The patches below act only while all three hold. Tick itself only needs pocket
            // zones.
            get { return Systems.KeepLoaded && PocketServer.Running && PocketServer.PocketZones.Count > 0; }
        }

        internal static void Tick(float t)
        {
            // A zero means Reset has not run, so the first summary is pushed 300 s past the first
            // tick.
            if (_nextSummary <= 0f) _nextSummary = t + 300f;
            if (PocketServer.PocketZones.Count == 0) return;
            ZoneSystem zs = ZoneSystem.instance;
            ZNetScene scene = ZNetScene.instance;

            // Touch the local view of each pocket zone, once a second.
            if (t >= _nextPoke)
            {
                _nextPoke = t + 1f;
                foreach (Vector2s z in PocketServer.PocketZones) _poke(zs, z);
            }

            // Instantiate the persistent objects of loaded pocket zones that have not been created yet, at most 60 per pass.
            if (t >= _nextCreate)
            {
                _nextCreate = t + 0.25f;
                // The budget is shared across all zones, up to 240 creations a second. Zones
                // listed earlier in PocketZones are served first.
                int budget = 60;
                foreach (Vector2s z in PocketServer.PocketZones)
                {
                    if (budget <= 0) break;
                    if (!zs.IsZoneLoaded(z)) continue;
                    PocketServer.ZoneObjects(z, _tmp);
                    foreach (ZDO zdo in _tmp)
                    {
                        if (budget <= 0) break;
                        // Created ZDOs are skipped so nothing is instantiated twice.
                        if (zdo == null || zdo.Created || !zdo.Persistent) continue;
                        int hash = zdo.GetPrefab();
                        if (!Loadable(scene, hash)) continue;
                        // A ZDO whose zone is not ready for its type waits for a later pass and
                        // costs no budget.
                        if (!zs.IsZoneReadyForType(z, zdo.Type)) continue;
                        // The budget drops only when an object was made. A null result leaves the
                        // ZDO to be retried.
                        if (_create(scene, zdo) != null) { budget--; _created++; }
                    }
                }
            }

            // Own what is inside, every two seconds.
            if (t >= _nextOwn)
            {
                _nextOwn = t + 2f;
                OwnershipPass();
            }

            if (t >= _nextSummary)
            {
                _nextSummary = t + 300f;
                Plugin.Diag("keep-loaded summary: " + Summary());
            }
        }

        // Creatable: a known prefab that is neither a character nor the player.
        private static bool Loadable(ZNetScene scene, int hash)
        {
            bool r;
            // Results, negative ones included, are cached per prefab hash and never cleared.
            if (_loadable.TryGetValue(hash, out r)) return r;
            GameObject prefab = scene.GetPrefab(hash);
            r = prefab != null && prefab.GetComponent<Character>() == null && hash != Prefabs.PlayerHash;
            _loadable[hash] = r;
            return r;
        }

        private static void OwnershipPass()
        {
            // A persistent ZDO in a pocket zone is taken over when it has no owner, or its owner is gone or not near it, and no ready peer is near it.
            // Pockets with a ready peer nearby are counted as attended.
            long me = ZDOMan.GetSessionID();
            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            int owned = 0, attended = 0;
            foreach (PocketServer.Pocket p in PocketServer.Pockets.Values)
            {
                bool manned = false;
                // The attended count is only reported; it does not affect takeover.
                foreach (ZNetPeer pr in peers) if (pr.IsReady() && ZNetScene.InActiveArea(p.Center, pr.GetRefPos())) { manned = true; break; }
                if (manned) attended++;
            }
            foreach (Vector2s z in PocketServer.PocketZones)
            {
                PocketServer.ZoneObjects(z, _tmp);
                foreach (ZDO zdo in _tmp)
                {
                    if (zdo == null || !zdo.Persistent) continue;
                    long o = zdo.GetOwner();
                    if (o == me) { owned++; continue; }
                    bool mine = o == 0L;
                    if (!mine)
                    {
                        ZNetPeer pr = ZNet.instance.GetPeer(o);
                        // An owner that is gone, not ready or out of range counts as absent.
                        mine = pr == null || !pr.IsReady() || !ZNetScene.InActiveArea(zdo.GetPosition(), pr.GetRefPos());
                    }
                    if (mine)
                    {
                        bool contended = false;
                        // If any ready peer is in range, even one other than the owner, the ZDO is
                        // left for that peer.
                        foreach (ZNetPeer pr in peers) if (pr.IsReady() && ZNetScene.InActiveArea(zdo.GetPosition(), pr.GetRefPos())) { contended = true; break; }
                        // owned counts ZDOs already held plus ones taken this pass.
                        if (!contended) { zdo.SetOwner(me); owned++; }
                    }
                }
            }
            // These two are recomputed each pass, while _created keeps adding up.
            _serverOwned = owned;
            _attended = attended;
        }

        internal static string Summary()
        {
            int loaded = 0;
            foreach (Vector2s z in PocketServer.PocketZones) if (ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(z)) loaded++;
            return PocketServer.Pockets.Count + " pocket(s) loaded (" + loaded + "/" + PocketServer.PocketZones.Count + " zone(s)), "
                + _serverOwned + " object(s) owned by the server, " + _attended + " pocket(s) with a player inside, " + _created + " object(s) created server-side since start";
        }

        // ---- patches ------------------------------------------------------------------------------

        // Earmark the pocket zones' ZDOs with this frame's mark so the removal pass keeps them.
        public static void RemoveObjectsPrefix(ZNetScene __instance)
        {
            if (!Active) return;
            // Low byte of the frame count, for example frame 300 gives 44. It is written in the
            // same call, so it carries this frame's mark.
            byte mark = (byte)(Time.frameCount & 0xFF);
            Dictionary<ZDO, ZNetView> inst = _instances(__instance);
            // Only a field on each ZDO changes; the dictionary is not modified while it is
            // enumerated.
            foreach (ZDO zdo in inst.Keys) if (zdo != null && PocketServer.PocketZones.Contains(zdo.GetSector())) zdo.TempRemoveEarmark = mark;
        }

        // A point whose zone is a pocket zone is never outside the active area.
        public static void OutsideActiveAreaPostfix(Vector3 point, ref bool __result)
        {
            if (!__result || !Active) return;
            // This only turns true into false; it never moves a point outside.
            if (PocketServer.PocketZones.Contains(ZoneSystem.GetZone(point))) __result = false;
        }

        // SteadyFrame's zone unload collects objects of zones to remove into ZoneUnload.Removed; when that mod is present, a postfix on its Collect takes
        // the pocket zones' objects out of that list.
        internal static bool SteadyFrameGuarded;
        internal static string SteadyFrameState = "not tried";
        private static IList _sfRemoved; // SteadyFrame.SceneStreaming.ZoneUnload.Removed

        internal static void TryGuardSteadyFrame()
        {
            // Once applied, later calls do nothing. If a call fails it leaves the flag false, so a
            // later call tries again.
            if (SteadyFrameGuarded) return;
            if (!Systems.KeepLoaded) { SteadyFrameState = "not needed (pockets kept loaded is off)"; return; }
            Type t = AccessTools.TypeByName("SteadyFrame.SceneStreaming.ZoneUnload");
            if (t == null) { SteadyFrameState = "not applied (SteadyFrame type not found)"; Plugin.Warn("SteadyFrame zone unload guard: " + SteadyFrameState + "; if its 'Unload by zone' is on, turn it off on the server or Varcis interiors will keep being unloaded and reloaded"); return; }
            MethodInfo collect = AccessTools.Method(t, "Collect");
            FieldInfo removed = AccessTools.Field(t, "Removed");
            // Only a static list can be read here; an instance field leaves the guard unapplied.
            _sfRemoved = removed != null && removed.IsStatic ? removed.GetValue(null) as IList : null;
            if (collect == null || _sfRemoved == null) { SteadyFrameState = "not applied (ZoneUnload.Collect/Removed not found)"; Plugin.Warn("SteadyFrame zone unload has changed shape; if its 'Unload by zone' is on, turn it off on the server or pockets won't stay loaded"); return; }
            try
            {
                Plugin.Harmony.CreateProcessor(collect).AddPostfix(new HarmonyMethod(AccessTools.Method(typeof(KeepLoaded), "SteadyFrameCollectPostfix"))).Patch();
                SteadyFrameGuarded = true;
                SteadyFrameState = "guard applied";
                Plugin.Info("SteadyFrame zone unload guard: applied (ZoneUnload.Collect postfix; pocket zones are taken out of its unload list)");
            }
            catch (Exception e) { SteadyFrameState = "not applied (" + e.Message + ")"; Plugin.Warn("SteadyFrame zone unload guard: " + SteadyFrameState); }
        }

        // Entries may be ZDOs, ZNetViews or other components; the pocket zones' ones are dropped from the list.
        public static void SteadyFrameCollectPostfix()
        {
            if (_sfRemoved == null || _sfRemoved.Count == 0 || !Active) return;
            // The loop walks backwards so RemoveAt does not skip the entry that follows.
            for (int i = _sfRemoved.Count - 1; i >= 0; i--)
            {
                object o = _sfRemoved[i];
                // Entries of any other type resolve to null and stay in the list.
                ZDO zdo = (o as ZDO) ?? (o as ZNetView)?.GetZDO() ?? (o as Component)?.GetComponent<ZNetView>()?.GetZDO();
                if (zdo != null && PocketServer.PocketZones.Contains(zdo.GetSector())) _sfRemoved.RemoveAt(i);
            }
        }
    }
}
