using BepInEx;
using HarmonyLib;
using BepInEx.Logging;
using Jotunn.Utils;
using Jotunn.Managers;
using System;

namespace TordaVik
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    // Versions must match between all peers when installed on the server — this is the clean
    // mismatch prompt instead of a deep desync.
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    // The server overrides settings like build limits on pocket maps and the growth tuning, so
    // every client must see its values — send them to each joining client. AdminOnly makes the
    // settings GUI writes forward to the server and snap back to the server's values with a message.
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "lynx.TordaVik";
        public const string NAME = "TordaVik";
        public const string VERSION = "1.0.17";

        internal static Plugin Instance;
        internal static ManualLogSource Log;
        internal static Harmony Harmony;

        void Awake()
        {
            Instance = this;
            // Set before anything else because Info, Warn, Error and Diag all write through it.
            Log = Logger;
            // Settings are bound before any system is applied, since the systems and handlers read
            // these entries.
            Cfg.Bind(Config);
            Harmony = new Harmony(GUID);
            try
            {
                // Kept in its own try so a failing system still lets the sync and setting handlers
                // below be subscribed.
                Systems.ApplyAll();
            }
            catch (Exception ex)
            {
                Error("startup stopped part-way (systems after this point are not active): " + ex);
            }

            // Server settings collection finished on this client (initial sync right after you join,
            // or an in-session config change from another client): rebuild the hammer UI with the
            // buildable flags and recipes the server actually has.
            SynchronizationManager.OnConfigurationSynchronized += (object sender,
                ConfigurationSynchronizationEventArgs args) =>
            {
                // A null list still rebuilds; only a list that names other plugins but not this
                // one skips the rebuild and the log line.
                if (args.UpdatedPluginGUIDs != null
                    && !args.UpdatedPluginGUIDs.Contains(GUID)) return;
                Prefabs.RegisterHammer(ObjectDB.instance);
                Info((args.InitialSynchronization ? "server settings received" : "server settings updated")
                    + ": growing biome " + Cfg.PocketBiome.Value
                    + ", wagon recipe " + Cfg.WagonRecipe.Value
                    + ", soil recipe " + Cfg.SoilRecipe.Value
                    + ", removal guard " + OnOff(Cfg.WagonRemovalGuard.Value)
                    + ", clear weather " + OnOff(Cfg.ClearWeather.Value)
                    + ", terrain block " + OnOff(Cfg.TerrainBlock.Value)
                    + ", soil " + OnOff(Cfg.Soil.Value));
            };

            // Build-menu treasures follow their toggles live in single-player (and for admins on a
            // server, whose forwarded change snaps back).
            Cfg.WagonRecipe.SettingChanged += (s, e) => Prefabs.RegisterHammer(ObjectDB.instance);
            // Every toggle rebuilds the whole hammer menu, so changing several settings at once
            // rebuilds it once per change.
            Cfg.SoilRecipe.SettingChanged += (s, e) => Prefabs.RegisterHammer(ObjectDB.instance);
            Cfg.WagonBuildable.SettingChanged += (s, e) => Prefabs.RegisterHammer(ObjectDB.instance);
            Cfg.Soil.SettingChanged += (s, e) => Prefabs.RegisterHammer(ObjectDB.instance);
            Cfg.BuildTab.SettingChanged += (s, e) => Prefabs.RegisterHammer(ObjectDB.instance);
            Cfg.TrailerRecipe.SettingChanged += (s, e) => Prefabs.RegisterHammer(ObjectDB.instance);
            Cfg.PassengerRecipe.SettingChanged += (s, e) => Prefabs.RegisterHammer(ObjectDB.instance);
            Cfg.RepairRecipe.SettingChanged += (s, e) => Prefabs.RegisterHammer(ObjectDB.instance);
            Cfg.Trailers.SettingChanged += (s, e) => Prefabs.RegisterHammer(ObjectDB.instance);
            Cfg.Passengers.SettingChanged += (s, e) => Prefabs.RegisterHammer(ObjectDB.instance);
            Cfg.RepairTrailers.SettingChanged += (s, e) => Prefabs.RegisterHammer(ObjectDB.instance);
        }

        internal static string OnOff(bool b) { return b ? "on" : "off"; }

        // Start runs after every mod's Awake.
        void Start()
        {
            Compat.Detect();
        }

        void Update()
        {
            // Each tick has its own try, so a server-side failure never skips the client tick in
            // the same frame.
            try { PocketServer.Tick(); }
            catch (Exception ex) { Error("pocket server tick failed: " + ex); }
            try { VarcisClient.Tick(); }
            catch (Exception ex) { Error("client tick failed: " + ex); }
        }

        void OnDestroy()
        {
            // Null only if Awake stopped before the Harmony instance was created.
            if (Harmony != null) Harmony.UnpatchSelf();
        }

        internal static void Info(string msg) { Log.LogInfo("TordaVik: " + msg); }
        internal static void Warn(string msg) { Log.LogWarning("TordaVik: " + msg); }
        internal static void Error(string msg) { Log.LogError("TordaVik: " + msg); }

        // Runtime diagnostics — shows up only with DebugLog on (F5 tag "[debug]").
        internal static void Diag(string msg)
        {
            // DebugLog may still be unset; then nothing is logged rather than throwing.
            if (Cfg.DebugLog != null && Cfg.DebugLog.Value) Log.LogInfo("TordaVik: [debug] " + msg);
        }

        internal static bool Debug { get { return Cfg.DebugLog != null && Cfg.DebugLog.Value; } }
    }
}
