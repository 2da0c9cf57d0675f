/*
 * Adds Harmony patches to the Kvist farming code at runtime, but only when that plugin is loaded
 * and the soil system is on. Prefixes on Cultivated, Occupied and Paved answer for points in the
 * pocket band and return false so Kvist's own body is skipped. Outside the band they return true
 * and the original runs. A transpiler on Step, MarkFree, WhyNot and Ground swaps terrain height
 * and biome calls for proxies that make the same inside test on every call. Ground height inside
 * comes from PovCompat first and then from the pocket shells.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using TordaVik.Patches;
using UnityEngine;

namespace TordaVik
{
    // Kvist (Greydwarf Sorter)'s farming planner reads terrain height and biome, and inside a pocket those belong to the hidden world below.  With the soil on,
    // its checks are answered from the pocket.  Cultivated and Paved come from the Varcis soil, and Occupied from a clutter search.  The ground height and biome
    // look-ups in its scans come from the pocket floor and the configured pocket biome.
    internal static class KvistCompat
    {
        internal const string Guid = "com.sorterworks.greydwarfsorter";

        /// <summary>
        /// Number of call sites rewritten while the transpiler runs at patch time, not calls made
        /// later; Apply reports them in its log line.
        /// </summary>
        private static int _ground, _biome;

        internal static void Apply()
        {
            if (!Chainloader.PluginInfos.ContainsKey(Guid)) { Plugin.Info("Kvist farming on Varcis Soil: not needed (Kvist not installed)"); return; }
            if (!Systems.Soil) { Plugin.Info("Kvist farming on Varcis Soil: not applied (soil tile is off)"); return; }
            Type fi = AccessTools.TypeByName("GreydwarfSorter.Farming.FarmIndex");
            Type ss = AccessTools.TypeByName("GreydwarfSorter.Farming.SoilScan");
            Type pl = AccessTools.TypeByName("GreydwarfSorter.Worker.Placement");
            List<string> parts = new List<string>();
            List<string> missing = new List<string>();
            Type self = typeof(KvistCompat);
            // Looks up only the single-Vector3 overload. A lookup or patch failure goes into
            // missing instead of throwing, so one absent method doesn't stop the others being
            // patched.
            void Prefix(Type t, string name, string patch)
            {
                MethodInfo m = t == null ? null : AccessTools.Method(t, name, new Type[] { typeof(Vector3) });
                if (m == null) { missing.Add(name); return; }
                try { Plugin.Harmony.CreateProcessor(m).AddPrefix(new HarmonyMethod(AccessTools.Method(self, patch))).Patch(); parts.Add(name); }
                catch (Exception e) { missing.Add(name + " (" + e.Message + ")"); }
            }
            void Swap(Type t, string name)
            {
                // Takes the first declared method with this name whatever its parameters; Find
                // gives null when there is none.
                MethodInfo m = t == null ? null : AccessTools.GetDeclaredMethods(t).Find(x => x.Name == name);
                if (m == null) { missing.Add(name); return; }
                try { Plugin.Harmony.CreateProcessor(m).AddTranspiler(new HarmonyMethod(AccessTools.Method(self, "Transpiler"))).Patch(); parts.Add(name); }
                catch (Exception e) { missing.Add(name + " (" + e.Message + ")"); }
            }
            Prefix(fi, "Cultivated", "CultivatedPrefix");
            {
                // Occupied takes (Vector3, float), so it is patched here rather than through the
                // Vector3-only helper.
                MethodInfo occ = fi == null ? null : AccessTools.Method(fi, "Occupied", new Type[] { typeof(Vector3), typeof(float) });
                if (occ == null) missing.Add("Occupied");
                else try { Plugin.Harmony.CreateProcessor(occ).AddPrefix(new HarmonyMethod(AccessTools.Method(self, "OccupiedPrefix"))).Patch(); parts.Add("Occupied"); }
                catch (Exception e) { missing.Add("Occupied (" + e.Message + ")"); }
            }
            Prefix(ss, "Paved", "PavedPrefix");
            Swap(ss, "Step");
            Swap(ss, "MarkFree");
            Swap(fi, "WhyNot");
            Swap(pl, "Ground");
            // Only a total failure is a warning; a partial match still logs as applied and lists
            // what was not found.
            if (parts.Count == 0) { Plugin.Warn("Kvist farming on Varcis Soil: not applied — this Kvist version doesn't have the expected farming code"); return; }
            Plugin.Info("Kvist farming on Varcis Soil: applied (" + string.Join(", ", parts.ToArray()) + "; " + _ground + " ground and " + _biome + " biome look-up(s) answered by the Varcis inside it)" + (missing.Count > 0 ? "; not found: " + string.Join(", ", missing.ToArray()) : ""));
        }

        // Calls to ZoneSystem.GetGroundHeight and Heightmap.FindBiome are routed through the proxies below, which fall back to the originals outside a pocket.
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            MethodInfo ground = AccessTools.Method(typeof(ZoneSystem), "GetGroundHeight", new Type[] { typeof(Vector3) });
            MethodInfo biome = AccessTools.Method(typeof(Heightmap), "FindBiome", new Type[] { typeof(Vector3) });
            foreach (CodeInstruction i in code)
            {
                if (ground != null && i.Calls(ground))
                {
                    // The proxy is static with a (ZoneSystem, Vector3) signature, so the instance
                    // already pushed for the original call becomes its first argument. The labels
                    // and blocks are copied so branches that targeted the old call still land on
                    // the new one.
                    _ground++; yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, AccessTools.Method(typeof(KvistCompat), "GroundProxy")) { labels = i.labels, blocks = i.blocks };
                }
                else if (biome != null && i.Calls(biome))
                {
                    _biome++; yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, AccessTools.Method(typeof(KvistCompat), "BiomeProxy")) { labels = i.labels, blocks = i.blocks };
                }
                else yield return i;
            }
        }

        /// <summary>
        /// Reads the config on every call, so turning soil off while playing sends the patched
        /// methods back to the originals even though the patches stay in place.
        /// </summary>
        private static bool Inside(Vector3 p) { return Cfg.Soil.Value && K.InPocketBand(p); }

        private static bool PocketGround(Vector3 p, out float y)
        {
            // On failure y keeps the point's own height.
            y = p.y;
            Vector3 g;
            // The probe starts 3 m above the point, so ground just above it is still found.
            if (PovCompat.PocketGround(new Vector3(p.x, p.y + 3f, p.z), out g)) { y = g.y; return true; }
            foreach (PocketShell sh in PocketShell.All)
            {
                if (sh == null) continue;
                // Each shell is tested 1 m above its own floor with no margin. The first shell
                // that matches gives the height, so the order of PocketShell.All decides between
                // overlapping shells.
                if (sh.Inside(new Vector3(p.x, sh.transform.position.y + 1f, p.z), 0f)) { y = sh.transform.position.y; return true; }
            }
            return false;
        }

        public static float GroundProxy(ZoneSystem zs, Vector3 p)
        {
            float g;
            if (Inside(p) && PocketGround(p, out g)) return g;
            return zs.GetGroundHeight(p);
        }

        public static Heightmap.Biome BiomeProxy(Vector3 p)
        {
            if (!Inside(p)) return Heightmap.FindBiome(p);
            return Cfg.PocketBiome.Value;
        }

        // On the Varcis soil at the pocket ground under the point; no ground means no soil.
        private static bool OnSoilNear(Vector3 p)
        {
            float y;
            return PocketGround(p, out y) && SoilPatches.OnSoil(new Vector3(p.x, y, p.z));
        }

        public static bool CultivatedPrefix(Vector3 __0, ref bool __result)
        {
            if (!Inside(__0)) return true;
            // Returning false skips Kvist's own test; the answer depends only on the Varcis soil
            // under the pocket ground.
            __result = OnSoilNear(__0);
            return false;
        }

        /// <summary>
        /// These are "not looked up yet" markers. NameToLayer returns -1 for a missing layer, so
        /// the ghost marker is -2; a missing layer then stays cached as -1 and is not looked up
        /// again.
        /// </summary>
        private static int _spaceMask = -1, _ghost = -2;
        /// <summary>
        /// Shared buffer, so only the first 32 overlaps are seen.
        /// </summary>
        private static readonly Collider[] _near = new Collider[32];

        // Any collider within the given radius counts as clutter, except ghosts, the Varcis soil and the pocket shell.
        public static bool OccupiedPrefix(Vector3 __0, float __1, ref bool __result)
        {
            if (!Inside(__0)) return true;
            if (_spaceMask < 0) _spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            if (_ghost == -2) _ghost = LayerMask.NameToLayer("ghost");
            // The sphere is raised 0.3 m so the ground under the point is less likely to be hit.
            int n = Physics.OverlapSphereNonAlloc(__0 + Vector3.up * 0.3f, __1, _near, _spaceMask);
            __result = false;
            for (int i = 0; i < n; i++)
            {
                Collider c = _near[i];
                if (c == null || c.gameObject.layer == _ghost) continue;
                if (c.GetComponentInParent<VarcisSoil>() != null) continue;
                if (c.GetComponentInParent<PocketShell>() != null) continue;
                __result = true;
                break;
            }
            return false;
        }

        // Varcis soil is never paved.
        public static bool PavedPrefix(Vector3 __0, ref bool __result)
        {
            if (!Inside(__0)) return true;
            // With no pocket ground found, OnSoilNear is false, so the spot counts as paved.
            __result = !OnSoilNear(__0);
            return false;
        }
    }
}
