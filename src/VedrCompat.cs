using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace TordaVik
{
    /// <summary>
    /// An optional soft-dep on Vedr: its seasonal farming lets crops perish and grow slower in the
    /// cold seasons. Crops inside a Varcis interior are made to count as warm: SeasonalFarming.WinterBound
    /// is answered "false" there, and ShiftPlantTime's rate is never below normal there.
    ///
    /// Reaches into Vedr's own assembly BY TYPE NAME, not a compile-time reference, so this resolves
    /// (and, if absent, does nothing) at runtime.
    /// </summary>
    internal static class VedrCompat
    {
        internal static void Apply()
        {
            // Looked up by name at runtime; null when Vedr isn't loaded.
            Type vedr = AccessTools.TypeByName("Vedr.World.SeasonalFarming");
            if (vedr == null)
            {
                // Tells "installed but this type is missing" apart from "not installed".
                Plugin.Info(Chainloader.PluginInfos.ContainsKey("Norger.Vedr")
                    ? "Vedr greenhouse: not applied (Vedr's seasonal farming wasn't found in this version)"
                    : "Vedr greenhouse: not needed (Vedr not installed)");
                return;
            }
            // Matched on name, bool return and a Plant first parameter only, so extra parameters
            // don't stop the match.
            MethodInfo winterBound = AccessTools.GetDeclaredMethods(vedr)
                .Find(x => x.Name == "WinterBound" && x.ReturnType == typeof(bool) &&
                           x.GetParameters().Length >= 1 && x.GetParameters()[0].ParameterType == typeof(Plant));
            if (winterBound == null)
            {
                Plugin.Warn("Vedr greenhouse: not applied (SeasonalFarming.WinterBound not found)");
                return;
            }
            // Patching failures are logged as a warning rather than thrown into plugin load.
            try
            {
                Plugin.Harmony.CreateProcessor(winterBound)
                    .AddPrefix(new HarmonyMethod(AccessTools.Method(typeof(VedrCompat), nameof(WinterBoundPrefix))))
                    .Patch();
                MethodInfo shift = AccessTools.GetDeclaredMethods(vedr)
                    .Find(x => x.Name == "ShiftPlantTime" && x.GetParameters().Length == 3 &&
                               x.GetParameters()[0].ParameterType == typeof(Plant) && x.GetParameters()[2].ParameterType == typeof(float));
                // ShiftPlantTime is optional: without it the WinterBound patch still stands.
                if (shift != null)
                    Plugin.Harmony.CreateProcessor(shift)
                        .AddPrefix(new HarmonyMethod(AccessTools.Method(typeof(VedrCompat), nameof(ShiftPrefix))))
                        .Patch();
                Plugin.Info("Vedr greenhouse: applied (crops inside a Varcis count as warm: they don't perish" +
                            (shift != null ? ", and never grow slower than normal in any season)" : "; growth speed: not applied, SeasonalFarming.ShiftPlantTime not found)"));
            }
            catch (Exception e)
            {
                Plugin.Warn($"Vedr greenhouse: not applied — {e.Message}");
            }
        }

        /// <summary>A plant inside the interiors' band is never winter-bound.</summary>
        public static bool WinterBoundPrefix(Plant __0, ref bool __result)
        {
            // Harmony passes the first argument as __0. Returning true runs the original unchanged
            // outside the band.
            if (__0 == null || !K.InPocketBand(__0.transform.position)) return true;
            // Forces "not winter-bound" and skips the original.
            __result = false;
            return false;
        }

        public static void ShiftPrefix(Plant __0, ref float __2)
        {
            // __2 is the third argument, the rate. Only rates below 1 are raised: 0.5 becomes 1,
            // 1.3 stays. The original still runs.
            if (__0 != null && __2 < 1f && K.InPocketBand(__0.transform.position)) __2 = 1f;
        }
    }
}
