/*
 * An empty MonoBehaviour that declares no fields or methods.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TordaVik
{
    public class VarcisSoil : MonoBehaviour
    {
    }

    // Only Prefabs uses it, through "using TordaVik.Util".
    namespace Util
    {
    /// Cuts colliders named collider_* off a wagon where they lie below cutZ in root space.
    internal static class ShaftTrim
    {
        /// Destroys box colliders lying wholly below cutZ and rebuilds MeshColliders without the
        /// triangles lying wholly below it. Returns how many colliders were changed.
        internal static int TrimColliders(GameObject wagon, float cutZ)
        {
            int changed = 0;
            Matrix4x4 root2local = wagon.transform.worldToLocalMatrix;
            Collider[] cols = wagon.GetComponentsInChildren<Collider>(true);
            foreach (Collider c in cols)
            {
                // Only colliders whose name starts with collider_ are touched. All others are left
                // as they are.
                if (!c.name.StartsWith("collider_")) continue;
                // The cut is tested in wagon root space, so cutZ does not depend on where the
                // wagon stands.
                Matrix4x4 local2root = root2local * c.transform.localToWorldMatrix;
                if (c is BoxCollider box)
                {
                    bool allForward = true;
                    for (int i = 0; i < 8 && allForward; i++)
                    {
                        Vector3 corner = box.center + Vector3.Scale(box.size * 0.5f,
                            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        // A box is removed only if all eight corners lie strictly below cutZ. One
                        // corner on or above the plane keeps it.
                        if (local2root.MultiplyPoint3x4(corner).z >= cutZ) allForward = false;
                    }
                    if (!allForward) continue;
                    // This removes the collider's whole GameObject, children included.
                    UnityEngine.Object.DestroyImmediate(c.gameObject);
                    changed++;
                }
                else if (c is MeshCollider mc && mc.sharedMesh != null && mc.sharedMesh.isReadable)
                {
                    Mesh m = mc.sharedMesh;
                    // Whole triangles only.
                    Vector3[] v = m.vertices;
                    List<int> kept = new List<int>();
                    int[] tri = m.triangles;
                    int dropped = 0;
                    // Triangles are read in groups of three, and any trailing indices that do not
                    // make a full triangle are ignored.
                    for (int i = 0; i + 2 < tri.Length; i += 3)
                    {
                        // A triangle is dropped only when all three vertices are below cutZ. With
                        // cutZ = 1 and vertex z values of 0.5, 0.8 and 1.0, it is kept, because
                        // 1.0 is not below 1.
                        if (local2root.MultiplyPoint3x4(v[tri[i]]).z < cutZ && local2root.MultiplyPoint3x4(v[tri[i + 1]]).z < cutZ && local2root.MultiplyPoint3x4(v[tri[i + 2]]).z < cutZ) dropped++;
                        else { kept.Add(tri[i]); kept.Add(tri[i + 1]); kept.Add(tri[i + 2]); }
                    }
                    // If nothing was dropped, the collider keeps its original mesh and is not
                    // counted.
                    if (dropped == 0) continue;
                    // The index format is copied before any triangles are set, so meshes with more
                    // than 65535 vertices keep their 32-bit indices.
                    Mesh cut = new Mesh { name = m.name + "_noshafts", indexFormat = m.indexFormat };
                    // The full vertex array is kept, so indices in the kept triangles stay valid
                    // without remapping.
                    cut.vertices = v;
                    cut.triangles = kept.ToArray();
                    cut.RecalculateBounds();
                    // A new mesh is assigned to this collider only. The original shared mesh is
                    // not modified.
                    mc.sharedMesh = cut;
                    changed++;
                }
            }
            return changed;
        }
    }
    }
    
    #region patching
    
    /// Installs a set of Harmony patches under a log-friendly name. Each target is resolved by
    /// type, method name and (optionally) argument types, each patch method by name on its host
    /// type; any miss is reported and then nothing is installed. If patching fails midway, the
    /// patches already made are removed again.
    internal sealed class PatchSet
    {
        private readonly string _system;
        private readonly List<(MethodBase target, string desc, HarmonyMethod prefix, HarmonyMethod postfix, HarmonyMethod transpiler, HarmonyMethod finalizer)> _items
            = new List<(MethodBase, string, HarmonyMethod, HarmonyMethod, HarmonyMethod, HarmonyMethod)>();
        /// <summary>
        /// Misses from every Add call collect here. A single entry is enough to stop Apply from
        /// installing anything.
        /// </summary>
        private readonly List<string> _missing = new List<string>();
        internal PatchSet(string system) { _system = system; }
        internal PatchSet Add(Type type, string method, Type[] args, Type host, string prefix = null, string postfix = null, string transpiler = null, string finalizer = null)
        {
            // An unresolved patch method is recorded and becomes null, so a misspelt name blocks
            // the whole set.
            HarmonyMethod H(string n)
            {
                if (n == null) return null;
                MethodInfo m = AccessTools.Method(host, n, null, null);
                if (m == null) { _missing.Add(host.Name + "." + n + " (patch method)"); return null; }
                return new HarmonyMethod(m);
            }
            string desc = type.Name + "." + method;
            MethodBase target;
            // Without argument types, the lookup is by name only. With them, by-ref parameters
            // must be given as by-ref types or the method is not found. A lookup that throws is
            // recorded under the exception's type name.
            try { target = args == null ? AccessTools.Method(type, method, null, null) : AccessTools.Method(type, method, args, null); }
            catch (Exception e) { _missing.Add(desc + " (" + e.GetType().Name + ")"); return this; }
            if (target == null) { _missing.Add(desc); return this; }
            _items.Add((target, desc, H(prefix), H(postfix), H(transpiler), H(finalizer)));
            return this;
        }
        /// Installs everything added so far, or nothing (with a warning). Returns whether anything was applied.
        internal bool Apply()
        {
            // This check comes before any patching, so a set that names a missing method never
            // ends up half installed.
            if (_missing.Count > 0)
            {
                Plugin.Warn(_system + ": not applied — method(s) not found in this game version: " + string.Join(", ", _missing));
                return false;
            }
            List<MethodBase> done = new List<MethodBase>();
            try
            {
                foreach ((MethodBase target, string desc, HarmonyMethod prefix, HarmonyMethod postfix, HarmonyMethod transpiler, HarmonyMethod finalizer) in _items)
                {
                    // An entry with no patch method installs nothing. It still had to resolve in
                    // Add, so it only gates the set on that game method existing.
                    if (prefix == null && postfix == null && transpiler == null && finalizer == null) continue;
                    PatchProcessor pp = Plugin.Harmony.CreateProcessor(target);
                    if (prefix != null) pp.AddPrefix(prefix);
                    if (postfix != null) pp.AddPostfix(postfix);
                    if (transpiler != null) pp.AddTranspiler(transpiler);
                    if (finalizer != null) pp.AddFinalizer(finalizer);
                    pp.Patch();
                    // A target is added only after its Patch succeeded.
                    done.Add(target);
                    Plugin.Log.LogDebug("TordaVik: " + _system + ": patched " + desc);
                }
            }
            catch (Exception e)
            {
                // Only this set's own patch methods come off, so other sets' patches on the same
                // method stay.
                foreach (var it in _items)
                    if (done.Contains(it.target))
                        foreach (HarmonyMethod h in new[] { it.prefix, it.postfix, it.transpiler, it.finalizer })
                            if (h != null) Plugin.Harmony.Unpatch(it.target, h.method);
                Plugin.Error(_system + ": not applied — patching failed: " + e.Message);
                return false;
            }
            List<string> names = new List<string>();
            // Every entry is listed, including those added only as existence checks.
            foreach ((MethodBase target, string desc, HarmonyMethod prefix, HarmonyMethod postfix, HarmonyMethod transpiler, HarmonyMethod finalizer) in _items) names.Add(desc);
            Plugin.Info(_system + ": applied (" + string.Join(", ", names) + ")");
            return true;
        }
    }
    #endregion
    
    /// Which systems ended up applied.
    internal static class Systems
    {
        internal static bool TreeGuard;
        internal static bool ClickLog;
        internal static bool Lox;
        internal static bool LoxCam;
        internal static bool Caravan;
        internal static bool Packing_;
        internal static bool Shelter;
        internal static bool Pins;
        internal static bool IntakeSet;
        internal static bool Bees;
        internal static bool Windmills;
        internal static bool CeilingCursor;
        internal static bool Core;
        internal static bool Wagon;
        internal static bool RemovalGuard;
        internal static bool PlacementGuard;
        internal static bool Environment;
        internal static bool Terrain;
        internal static bool KeepLoaded;
        internal static bool ActiveArea;
        internal static bool PickFix;
        internal static bool Soil;
        internal static bool Commands;
        internal static bool CropWatch_;
        /// Logs the current value of an admin-only setting for a system that was applied.
        private static void LiveState(string name, bool applied, bool on)
        {
            // Nothing is logged for a set that was not applied.
            if (!applied) return;
            Plugin.Info(name + ": currently " + (on ? "on" : "off") + " (admin-only setting; follows the server's value once connected)");
        }
        /// <summary>
        /// Each set stands alone: one that fails does not stop the sets after it. The config flags
        /// that decide whether a set is attempted at all are read only here, so changing them later
        /// adds or removes no patches.
        /// </summary>
        internal static void ApplyAll()
        {
            // Grouped failures: each PatchSet installs all of its methods or none, and says exactly which are missing.
            Core = new PatchSet("prefabs and RPCs (always on)")
                .Add(typeof(ZNetScene), "Awake", null, typeof(Patches.Core), "ZNetSceneAwakePrefix", "ZNetSceneAwakePostfix")
                .Add(typeof(ObjectDB), "Awake", null, typeof(Patches.Core), null, "ObjectDBPostfix")
                .Add(typeof(ObjectDB), "CopyOtherDB", null, typeof(Patches.Core), null, "ObjectDBPostfix")
                .Add(typeof(Game), "Start", null, typeof(Patches.Core), null, "GameStartPostfix")
                .Apply();
            // The wagon piece has no patches of its own. It stands or falls with the core set.
            Wagon = Core;
            Plugin.Info("wagon piece: " + (Core ? (Cfg.WagonBuildable.Value ? "applied (in Hammer menu)" : "applied (hidden from Hammer menu by config)") : "not applied (core failed)"));
            RemovalGuard = new PatchSet("wagon removal guard")
                .Add(typeof(Player), "CheckCanRemovePiece", new[] { typeof(Piece) }, typeof(Patches.WagonGuard), null, "CheckCanRemovePostfix")
                .Apply();
            LiveState("wagon removal guard", RemovalGuard, Cfg.WagonRemovalGuard.Value);
            PlacementGuard = new PatchSet("no wagons inside pockets")
                .Add(typeof(Player), "UpdatePlacementGhost", null, typeof(Patches.WagonGuard), null, "PlacementGhostPostfix")
                .Apply();
            LiveState("no wagons inside pockets", PlacementGuard, Cfg.PlacementGuard.Value);
            Type L = typeof(LoxPatches);
            // DamagePrefix serves both Damage and ApplyDamage, so its parameters must fit both
            // methods.
            Lox = new PatchSet("draft lox")
                .Add(typeof(MonsterAI), "UpdateAI", new[] { typeof(float) }, L, "UpdateAIPrefix")
                .Add(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) }, L, null, "IsEnemyStaticPostfix")
                .Add(typeof(BaseAI), "IsEnemy", new[] { typeof(Character) }, L, null, "IsEnemyPostfix")
                .Add(typeof(Character), "Damage", new[] { typeof(HitData) }, L, "DamagePrefix")
                .Add(typeof(Character), "ApplyDamage", null, L, "DamagePrefix")
                .Add(typeof(Tameable), "UseItem", null, L, "TameUseItemPrefix")
                .Add(typeof(Tameable), "IsHungry", null, L, null, "IsHungryPostfix")
                .Add(typeof(Tameable), "GetHoverText", null, L, null, "TameHoverPostfix")
                .Add(typeof(Sadle), "Interact", null, L, "SaddleInteractPrefix")
                .Add(typeof(Sadle), "RPC_RemoveSaddle", null, L, "RemoveSaddlePrefix")
                .Add(typeof(Sadle), "GetHoverText", null, L, null, "SaddleHoverPostfix")
                .Add(typeof(MonsterAI), "SetFollowTarget", null, L, "SetFollowPrefix")
                .Add(typeof(ZSyncAnimation), "SetFloat", new[] { typeof(int), typeof(float) }, L, "AnimFloatPrefix")
                .Apply();
            LiveState("draft lox", Lox, Cfg.DraftLox.Value);
            if (Lox) Plugin.Info("draft lox trampling: currently " + (Cfg.Trample.Value ? "on (wild growth up to " + Cfg.TrampleMaxHealth.Value.ToString("0") + " health)" : "off") + " (admin-only setting)");
            // Caravans also follow the core set and need no patches of their own.
            Caravan = Core;
            if (Caravan) Plugin.Info("caravan trailers: currently " + (Cfg.Trailers.Value ? "on" : "off") + " (max " + Cfg.MaxTrailers.Value + " per caravan, Standard rooms " + RoomLayout.EvenSize(Cfg.StandardRoom.Value) + " m, Large rooms " + RoomLayout.EvenSize(Cfg.LargeRoom.Value) + " m; neighbouring rooms share one " + Layout.WallThickness.ToString("0.0", K.Inv) + " m wall, Large rooms in a second row beside them; admin-only setting)");
            TreeGuard = new PatchSet("no trees in pockets")
                .Add(typeof(Player), "UpdatePlacementGhost", null, typeof(Patches.WagonGuard), null, "TreeGhostPostfix")
                .Add(typeof(Player), "TryPlacePiece", null, typeof(Patches.WagonGuard), "TreeTryPlacePrefix", null)
                .Apply();
            LiveState("no trees in pockets", TreeGuard, Cfg.NoTrees.Value);
            ClickLog = new PatchSet("pocket planting click log (diagnostics)")
                .Add(typeof(Player), "UpdatePlacement", null, typeof(Patches.ClickLog), "UpdatePlacementPrefix")
                .Apply();
            // The Player methods patched so far, each with its finalizer and prefix.
            var patched = new List<(MethodInfo orig, string fin, string pre)>();
            try
            {
                // These are installed directly rather than through a PatchSet. A missing Player
                // method is skipped, while a missing patch method throws and is logged by the
                // catch below, which takes off the ones already patched.
                void PatchClickPath(string method, string fin, string pre = null)
                {
                    MethodInfo orig = AccessTools.Method(typeof(Player), method);
                    if (orig == null) return;
                    PatchProcessor pp = Plugin.Harmony.CreateProcessor(orig);
                    // Priority.Last makes this finalizer run after the others on the method, and
                    // Priority.First makes the prefix run before them.
                    pp.AddFinalizer(new HarmonyMethod(AccessTools.Method(typeof(Patches.ClickLog), fin)) { priority = Priority.Last });
                    if (pre != null) pp.AddPrefix(new HarmonyMethod(AccessTools.Method(typeof(Patches.ClickLog), pre)) { priority = Priority.First });
                    pp.Patch();
                    patched.Add((orig, fin, pre));
                }
                PatchClickPath("UpdatePlacement", "UpdatePlacementFinalizer");
                PatchClickPath("TryPlacePiece", "TryPlaceFinalizer", "TryPlacePrefix");
                PatchClickPath("UpdatePlacementGhost", "GhostFinalizer");
                Plugin.Info("click-path error log: applied (Player." + string.Join(", ", patched.ConvertAll(p => p.orig.Name)) + ")");
            }
            catch (Exception e)
            {
                foreach (var (orig, fin, pre) in patched)
                    foreach (string name in new[] { fin, pre })
                        if (name != null) Plugin.Harmony.Unpatch(orig, AccessTools.Method(typeof(Patches.ClickLog), name));
                Plugin.Warn("click-path error log: not applied — " + e.Message);
            }
            Environment = new PatchSet("clear weather / no rain wear in pockets")
                .Add(typeof(WearNTear), "HaveRoof", null, typeof(Patches.Env), null, "HaveRoofPostfix")
                .Add(typeof(EnvMan), "SetForceEnvironment", new[] { typeof(string) }, typeof(Patches.Env))
                .Apply();
            LiveState("clear weather / no rain wear in pockets", Environment, Cfg.ClearWeather.Value);
            Terrain = new PatchSet("terrain block in pockets")
                .Add(typeof(TerrainOp), "Awake", null, typeof(Patches.TerrainBlock), "TerrainOpAwakePrefix")
                .Add(typeof(TerrainComp), "DoOperation", null, typeof(Patches.TerrainBlock), "DoOperationPrefix")
                .Apply();
            LiveState("terrain block in pockets", Terrain, Cfg.TerrainBlock.Value);
            if (Cfg.KeepLoaded.Value)
            {
                // Thanks to the && short-circuit, the patch set is never built when Resolve
                // returns false.
                KeepLoaded = TordaVik.KeepLoaded.Resolve() && new PatchSet("pockets kept loaded")
                    .Add(typeof(ZNetScene), "RemoveObjects", null, typeof(TordaVik.KeepLoaded), "RemoveObjectsPrefix")
                    .Apply();
                Plugin.Info("pockets kept loaded: " + (KeepLoaded ? "applied" : "not applied"));
                if (KeepLoaded)
                {
                    // Only considered once the keep-loaded patches are in.
                    if (Cfg.CountAsActiveArea.Value)
                        ActiveArea = new PatchSet("pockets count as active area")
                            .Add(typeof(ZNetScene), "OutsideActiveArea", new[] { typeof(Vector3) }, typeof(TordaVik.KeepLoaded), null, "OutsideActiveAreaPostfix")
                            .Apply();
                    else
                        Plugin.Info("pockets count as active area: off by config (vanilla's safe 'fully supported, no wear' state is kept for unattended pockets)");
                }
            }
            else Plugin.Info("pockets kept loaded: off by config");
            if (Cfg.ServerPickFix.Value)
            {
                // The transpiler runs during Apply, so Replaced is read afterwards. The fix counts
                // as applied only if at least one replacement was made.
                PickFix = new PatchSet("server-owned crop picking fix").Add(typeof(Pickable), "RPC_Pick", null, typeof(Patches.PickFix), null, null, "Transpiler").Apply() && Patches.PickFix.Replaced > 0;
            }
            else Plugin.Info("server-owned crop picking fix: off by config");
            Soil = new PatchSet("soil tile")
                .Add(typeof(Player), "UpdatePlacementGhost", null, typeof(Patches.SoilPatches), "PlacementPrefix", "PlacementPostfix", null, "PlacementFinalizer")
                .Add(typeof(Player), "PieceRayTest", null, typeof(Patches.SoilPatches))
                .Add(typeof(Plant), "UpdateHealth", new[] { typeof(double) }, typeof(Patches.SoilPatches), "UpdateHealthPrefix", null, null, "UpdateHealthFinalizer")
                .Add(typeof(Heightmap), "GetBiome", new[] { typeof(Vector3), typeof(float), typeof(bool) }, typeof(Patches.SoilPatches), null, "GetBiomePostfix")
                .Add(typeof(Heightmap), "IsCultivated", new[] { typeof(Vector3) }, typeof(Patches.SoilPatches), null, "IsCultivatedPostfix")
                .Add(typeof(Plant), "HaveGrowSpace", null, typeof(Patches.SoilPatches), "HaveGrowSpacePrefix")
                .Add(typeof(Plant), "Grow", null, typeof(Patches.SoilPatches), "GrowPrefix", null, null, "GrowFinalizer")
                .Add(typeof(StaticPhysics), "GetFallHeight", null, typeof(Patches.SoilPatches), "FallHeightPrefix")
                .Apply();
            LiveState("soil tile", Soil, Cfg.Soil.Value);
            CeilingCursor = new PatchSet("solid ceiling (the build cursor ignores it)")
                .Add(typeof(Player), "PieceRayTest", null, typeof(Patches.Env), null, "CursorPostfix")
                .Apply();
            Type CW = typeof(CropWatch);
            CropWatch_ = new PatchSet("crop watch (log crops that disappear inside a Varcis)")
                .Add(typeof(ZNetScene), "Destroy", new[] { typeof(GameObject) }, CW, "DestroyPrefix")
                .Add(typeof(ZNetScene), "OnZDODestroyed", new[] { typeof(ZDO) }, CW, "RemoteDestroyPrefix")
                .Add(typeof(Plant), "Grow", null, CW, null, "GrowPostfix")
                .Add(typeof(Pickable), "Awake", null, CW, null, "PickableAwakePostfix")
                .Add(typeof(ZNetView), "OnDestroy", null, CW, "PickableGonePrefix")
                .Apply();
            if (CropWatch_) Plugin.Info("crop watch: currently " + (Cfg.CropWatch.Value ? "on" : "off") + " (logs crops and harvestables that disappear inside a Varcis, and crops finishing growth)");
            Type P = typeof(Packing);
            Packing_ = new PatchSet("caravan packing (crate use, portals into packed caravans, Haldor's replacement crates)")
                .Add(typeof(Humanoid), "UseItem", new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) }, P, "UseItemPrefix")
                .Add(typeof(Player), "TeleportTo", new[] { typeof(Vector3), typeof(Quaternion), typeof(bool) }, P, "TeleportPrefix")
                .Add(typeof(StoreGui), "BuySelectedItem", null, P, "BuyPrefix", "BuyPostfix")
                .Apply();
            if (Packing_) Plugin.Info("caravan packing: currently " + (Cfg.Packing.Value ? "on" : "off") + "; crate weight " + Cfg.PackedWeight.Value.ToString("0") + ", " + (Cfg.PackedPortals.Value ? "goes through portals" : "can't go through portals") + ", interior " + (Cfg.PackedKeepRunning.Value ? "kept running" : "not kept loaded") + " while packed; Haldor sells lost-crate replacements for " + Cfg.ReplacementPrice.Value + " coins; teleports into a packed caravan are refused");
            Shelter = new PatchSet("sheltered and roofed inside the Varcis")
                .Add(typeof(Cover), "GetCoverForPoint", new[] { typeof(Vector3), typeof(float).MakeByRefType(), typeof(bool).MakeByRefType(), typeof(float) }, P, null, "CoverPostfix")
                .Add(typeof(Cover), "IsUnderRoof", new[] { typeof(Vector3) }, P, null, "RoofPostfix")
                .Apply();
            Bees = new PatchSet("beehives inside a Varcis (any biome; only a roof built straight overhead counts as cover)")
                .Add(typeof(Beehive), "CheckBiome", null, P, null, "BeeBiomePostfix")
                .Add(typeof(Beehive), "HaveFreeSpace", null, P, "BeeSpacePrefix")
                .Apply();
            Windmills = new PatchSet("windmills inside a Varcis (no cover, at least the set wind power)")
                .Add(typeof(Windmill), "CheckCover", null, P, null, "WindmillCoverPostfix")
                .Add(typeof(Windmill), "GetPowerOutput", null, P, null, "WindmillPowerPostfix")
                .Apply();
            LiveState("windmills inside a Varcis", Windmills, Cfg.Windmills.Value);
            LiveState("sheltered and roofed inside the Varcis", Shelter, Cfg.Sheltered.Value);
            Plugin.Info("solid ceiling collider: currently " + (Cfg.RealCeiling.Value ? "on" : "off") + " (admin-only setting; each Varcis interior logs the collider it got when it loads)");
            Type I = typeof(Intake);
            IntakeSet = new PatchSet("varcis intake (intake target on chests inside)")
                .Add(typeof(Container), "GetHoverText", null, I, null, "HoverPostfix")
                .Add(typeof(Container), "Interact", new[] { typeof(Humanoid), typeof(bool), typeof(bool) }, I, "InteractPrefix")
                .Apply();
            if (IntakeSet) Plugin.Info("varcis intake: currently " + (Cfg.IntakeOn.Value ? "on" : "off") + ", emptied every " + Cfg.IntakeInterval.Value.ToString("0") + " s into drawers, then chests holding the item, then the intake target; what fits nowhere stays in the intake");
            Type M = typeof(MapPins);
            Pins = new PatchSet("caravan map pins; pins inside a Varcis hidden")
                .Add(typeof(Minimap), "UpdatePlayerPins", new[] { typeof(float) }, M, null, "PlayerPinsPostfix")
                .Add(typeof(Minimap), "UpdatePins", null, M, "UpdatePinsPrefix", "UpdatePinsPostfix")
                .Add(typeof(Minimap), "IsPointVisible", new[] { typeof(Vector3), typeof(UnityEngine.UI.RawImage) }, M, "IsPointVisiblePrefix")
                .Apply();
            if (Pins) Plugin.Info("map pins: caravans shown (" + Cfg.CaravanPins.Value + "); pins of things inside a Varcis " + (Cfg.HideInsidePins.Value ? "hidden, players inside shown at their caravan" : "shown (setting off)") + " — your own settings");
            if (Cfg.Commands.Value) Commands = new PatchSet("console commands")
                .Add(typeof(Terminal), "InitTerminal", null, typeof(Patches.CommandPatches), null, "InitTerminalPostfix")
                .Apply();
            else Plugin.Info("console commands: off by config");
            // Two RayTestPoint overloads, each picked by signature.
            try
            {
                LoxCam = new PatchSet("draft lox camera")
                    .Add(typeof(GameCamera), "UpdateCamera", null, typeof(LoxCamera), "UpdateCameraPrefix", "UpdateCameraPostfix")
                    .Add(typeof(GameCamera), "RayTestPoint",
                        new[] { typeof(Vector3), typeof(Vector3), typeof(Vector3), typeof(float), typeof(float).MakeByRefType() }, typeof(LoxCamera), null, null, "RayTestTranspiler")
                    .Add(typeof(GameCamera), "RayTestPoint",
                        new[] { typeof(Vector3), typeof(Vector3), typeof(float), typeof(Vector3).MakeByRefType() }, typeof(LoxCamera), null, null, "RayTestTranspiler")
                    .Apply();
                // Swapped is read after Apply, once the transpiler has already run on both
                // overloads.
                if (LoxCam) Plugin.Info("draft lox camera: " + (Cfg.LoxCamera.Value > 0f ? Cfg.LoxCamera.Value.ToString("0") + " m while riding" : "off (vanilla)") + "; " + LoxCamera.Swapped + " camera collision cast(s) skip the driven wagon");
            }
            catch (Exception e) { Plugin.Error("draft lox camera: not applied — " + e); }
        }
    }
}
