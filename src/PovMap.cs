/*
 * Patches a dungeon-map class from another plugin, looked up by name, so it also works inside
 * pocket shells. Apply runs once and looks up the map's minimap postfix, its RefreshRooms method
 * and its rooms field. It then rewrites that postfix so its interior check and zone lookup go
 * through InInterior and Zone here, and puts RefreshPrefix in front of RefreshRooms. All three
 * hooks use ShellAt to find the shell that holds a position, and they act only while the
 * PovDungeonMap setting is on. The static _rooms and _swapped are filled during Apply and read
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace TordaVik
{
    // Path of Valheiman's dungeon map only draws rooms while the player is in a stock interior. This
    // redirects its interior check and zone lookup so a Varcis counts too, and feeds it the rooms of
    // every shell that belongs to the same pocket.
    internal static class PovMap
    {
        /// <summary>
        /// True only after patching has succeeded and at least one InInterior call was rewritten;
        /// it stays false if the plugin is absent, a lookup failed or patching threw.
        /// </summary>
        internal static bool Applied;

        /// <summary>
        /// The map's rooms field, found by reflection; Apply checks that it is a Room[] so that
        /// RefreshPrefix can store an array in it.
        /// </summary>
        private static FieldInfo _rooms;

        /// <summary>
        /// Counts rewritten InInterior calls; Transpiler increments it while Harmony runs Patch, so
        /// it can only be read after patching.
        /// </summary>
        private static int _swapped;

        internal static void Apply()
        {
            if (!Chainloader.PluginInfos.ContainsKey(Compat.PovGuid))
            {
                Plugin.Info("PoV dungeon map inside a Varcis: not needed (Path of Valheiman not installed)");
                return;
            }

            Type mapType = AccessTools.TypeByName("PassiveTree.CraftDungeonMap");
            Type hookType = mapType != null ? AccessTools.Inner(mapType, "Minimap_Update") : null;
            MethodInfo postfix = hookType != null ? AccessTools.Method(hookType, "Postfix") : null;
            MethodInfo refresh = mapType != null ? AccessTools.Method(mapType, "RefreshRooms", new[] { typeof(Vector3) }) : null;
            _rooms = mapType != null ? AccessTools.Field(mapType, "rooms") : null;

            // All four lookups must succeed; the nested conditional in the warning names the first
            // one that failed.
            if (postfix == null || refresh == null || _rooms == null || _rooms.FieldType != typeof(Room[]))
            {
                Plugin.Warn("PoV dungeon map inside a Varcis: not applied — CraftDungeonMap "
                    + (mapType == null ? "not found"
                        : postfix == null ? "minimap hook not found"
                        : refresh == null ? "RefreshRooms not found"
                        : "rooms field not found")
                    + " in this PoV version");
                return;
            }

            try
            {
                Plugin.Harmony.CreateProcessor(postfix)
                    .AddTranspiler(new HarmonyMethod(AccessTools.Method(typeof(PovMap), nameof(Transpiler))))
                    .Patch();
                Plugin.Harmony.CreateProcessor(refresh)
                    .AddPrefix(new HarmonyMethod(AccessTools.Method(typeof(PovMap), nameof(RefreshPrefix))))
                    .Patch();
                // Only the interior redirect decides success: a postfix with no InInterior call
                // gives 0 and is reported as not applied, even though the prefix is already in
                // place.
                Applied = _swapped >= 1;
                Plugin.Info(Applied
                    ? "PoV dungeon map inside a Varcis: applied (" + _swapped + " call(s) redirected); with the Breadcrumbs node the minimap draws the rooms you've walked"
                        + (Cfg.PovDungeonMap.Value ? "" : " — currently off by your setting")
                    : "PoV dungeon map inside a Varcis: not applied — its interior check wasn't found in this PoV version");
            }
            catch (Exception e)
            {
                Plugin.Warn("PoV dungeon map inside a Varcis: not applied — " + e.Message);
            }
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            MethodInfo interior = AccessTools.Method(typeof(Character), nameof(Character.InInterior), Type.EmptyTypes);
            MethodInfo zone = AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.GetZone), new[] { typeof(Vector3) });
            foreach (CodeInstruction instruction in code)
            {
                // The instance call becomes a static call to InInterior(Character), which reads
                // the same receiver from the stack. Copying labels and blocks keeps branches and
                // exception blocks that target the old instruction pointing at its replacement.
                if (instruction.Calls(interior))
                {
                    _swapped++;
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(PovMap), nameof(InInterior)))
                    {
                        labels = instruction.labels,
                        blocks = instruction.blocks
                    };
                }
                else if (instruction.Calls(zone))
                {
                    // GetZone is already static with a Vector3 argument, so Zone takes the same
                    // stack and only the call target changes.
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(PovMap), nameof(Zone)))
                    {
                        labels = instruction.labels,
                        blocks = instruction.blocks
                    };
                }
                else
                {
                    yield return instruction;
                }
            }
        }

        /// <summary>
        /// Cheap band check first, then the first shell in PocketShell.All whose Inside test, with
        /// a 1.5 margin, contains the position; null if the position is outside the band or no
        /// shell matches.
        /// </summary>
        private static PocketShell ShellAt(Vector3 pos)
        {
            if (!K.InPocketBand(pos))
                return null;
            foreach (PocketShell shell in PocketShell.All)
            {
                if (shell != null && shell.Inside(pos, 1.5f))
                    return shell;
            }
            return null;
        }

        public static bool InInterior(Character c)
        {
            if (c.InInterior())
                return true;
            // A stock interior counts whatever the setting; a shell counts only for the local
            // player and only while the setting is on.
            return Cfg.PovDungeonMap.Value && c == Player.m_localPlayer && ShellAt(c.transform.position) != null;
        }

        public static Vector2s Zone(Vector3 pos)
        {
            // Inside a shell, returns the zone of the first non-Single shell with the same Pid, so
            // every shell of a pocket maps to one zone key; if there is no such shell, falls back
            // to the zone of pos itself.
            PocketShell shell = Cfg.PovDungeonMap.Value ? ShellAt(pos) : null;
            if (shell != null)
            {
                foreach (PocketShell other in PocketShell.All)
                {
                    if (other != null && !other.Single && other.Pid == shell.Pid)
                        return ZoneSystem.GetZone(other.transform.position);
                }
            }
            return ZoneSystem.GetZone(pos);
        }

        /// <summary>
        /// Harmony binds __0 to RefreshRooms' first argument by position. Returning true lets the
        /// original run outside shells; returning false skips it.
        /// </summary>
        public static bool RefreshPrefix(Vector3 __0)
        {
            PocketShell shell = Cfg.PovDungeonMap.Value ? ShellAt(__0) : null;
            if (shell == null)
                return true;
            List<Room> rooms = new List<Room>();
            foreach (PocketShell other in PocketShell.All)
            {
                // Single shells are included here, unlike in Zone, so the map gets the rooms of
                // every shell sharing the Pid, including the current one.
                if (other != null && other.Pid == shell.Pid)
                    rooms.AddRange(other.MapRooms());
            }
            // A null target works only because the field is static; this replaces the whole array
            // that the original would have built.
            _rooms.SetValue(null, rooms.ToArray());
            return false;
        }
    }
}
