/*
 * Looks up known plugin GUIDs in the BepInEx chainloader's plugin table, stores what it finds in
 * static flags for later reads, and logs one line per plugin on how it interacts with TordaVik.
 * Detect also applies each optional compatibility patch. Most patches sit in their own try/catch,
 * so a throw only logs a warning and the later checks still run. Detect reads Cfg.PackedPortals
 * and PluginInfos, so it needs the config bound and the plugin table filled first.
 */
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace TordaVik
{
    internal static class Compat
    {
        internal const string QuanGuid = "quandru.QuanChunkLoader";
        internal const string SteadyFrameGuid = "ru.ivest.steadyframe";
        internal const string PovGuid = "treextr.pathofvalheiman";

        internal static bool Quan;
        internal static bool SteadyFrame;
        internal static bool BottleShips;

        internal static void Detect()
        {
            Quan = Chainloader.PluginInfos.ContainsKey(QuanGuid);
            SteadyFrame = Chainloader.PluginInfos.ContainsKey(SteadyFrameGuid);

            if (Quan)
            {
                Plugin.Info("Quan's Chunk Loader detected: both mods only create objects that aren't created yet (no double-loading), and both hand ownership of unattended objects to the server (no ownership fight). TordaVik only claims objects inside its own pockets.");
            }
            else
            {
                Plugin.Info("Quan's Chunk Loader not installed.");
            }

            // This call has no try/catch, so an exception from it skips every flag, patch and
            // message that follows in Detect.
            PovCompat.Apply();
            try { VedrCompat.Apply(); }
            catch (Exception ex) { Plugin.Warn("Vedr greenhouse: not applied — " + ex.Message); }
            try { KvistCompat.Apply(); }
            catch (Exception ex) { Plugin.Warn("Kvist farming on Varcis Soil: not applied — " + ex.Message); }
            try { IntakeMover.Detect(); }
            catch (Exception ex) { Plugin.Warn("varcis intake: drawer detection failed — " + ex.Message); }
            try { PovMap.Apply(); }
            catch (Exception ex) { Plugin.Warn("PoV dungeon map inside a Varcis: not applied — " + ex.Message); }
            var plugins = Chainloader.PluginInfos;
            BottleShips = plugins.ContainsKey("sighsorry.BottleShips");
            Plugin.Info(BottleShips
                ? "BottleShips detected: varcis wagons and trailers carry no cart (Vagon) or ship component, so its cart and ship bottling can't pick them up; a Packed Caravan crate is an ordinary item to it."
                : "BottleShips not installed.");
            // HD Additional Pieces gets no flag, only this log line, which shows the PackedPortals
            // value as read when Detect runs.
            Plugin.Info(plugins.ContainsKey("Norger.HDAdditionalPieces")
                ? "HD Additional Pieces detected: its portal rules decide what goes through its own portals, so a Packed Caravan crate is treated like metal there (an 'everything' or 'heavy' portal carries it; TordaVik's own setting: " + (Cfg.PackedPortals.Value ? "allowed" : "not allowed") + "). Its portals built inside a caravan are closed while the caravan is packed, like all others."
                : "HD Additional Pieces not installed.");

            // If the guard throws, the exception text goes into SteadyFrameState, so Detect keeps
            // running and the log line below reports the reason.
            if (SteadyFrame)
            {
                try
                {
                    KeepLoaded.TryGuardSteadyFrame();
                }
                catch (Exception ex)
                {
                    KeepLoaded.SteadyFrameState = "not applied (" + ex.Message + ")";
                }
            }

            // SteadyFrameState has to be set before this point, by TryGuardSteadyFrame or by the
            // catch above, because its text is added to this message.
            Plugin.Info(SteadyFrame
                ? "SteadyFrame detected: teleports go through Player.TeleportTo and respect its cooldown; its zone unloading is kept away from pocket zones: " + KeepLoaded.SteadyFrameState + "."
                : "SteadyFrame not installed.");
        }
    }
}
