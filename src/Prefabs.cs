/*
 * Builds the mod's networked prefabs (wagon, trailers, pocket shells, soil tile, draft lox) once
 * from vanilla ZNetScene prefabs, parents them under one hidden holder kept across scene loads,
 * and adds them to the scene's prefab list. Wagon and trailer models come from trying model
 * sources in turn: the visible meshes are copied, the copy's size and centre are checked, and a
 * valid copy is finished into a piece. While building, static fields record measurements (wagon
 * extents, trailer front, tailgate and roof) that other code reads. RegisterPrefabs must run
 * first; RegisterHammer returns early while Wagon is null and then fills recipes, icons and
 * hammer-table entries from the config.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using TordaVik.Util;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace TordaVik;

/// <summary>The mod's prefabs: the wagon, its trailers, the pocket shells behind their doors, the soil tile and the
/// draft lox. All of them are built once from vanilla prefabs under an inactive holder and added to ZNetScene.</summary>
internal static class Prefabs
{
    /// <summary>
    /// Prefab names; FinishWagon and the repair build in RegisterPrefabs give built objects these
    /// names.
    /// </summary>
    internal const string WagonName = "LV_VarcisWagon";
    internal const string ShellName = "LV_PocketShell";
    internal const string SoilName = "LV_VarcisSoil";
    internal const string TrailerName = "LV_CaravanTrailer";
    internal const string RoomName = "LV_CaravanRoom";
    internal const string PassengerName = "LV_PassengerTrailer";
    internal const string RepairName = "LV_RepairTrailer";
    /// <summary>
    /// Stable hashes of the names, computed once when the type initialises, so callers can compare
    /// an int hash with these instead of comparing names.
    /// </summary>
    internal static readonly int WagonHash = WagonName.GetStableHashCode();
    internal static readonly int ShellHash = ShellName.GetStableHashCode();
    internal static readonly int SoilHash = SoilName.GetStableHashCode();
    internal static readonly int TrailerHash = TrailerName.GetStableHashCode();
    internal static readonly int PassengerHash = PassengerName.GetStableHashCode();
    internal static readonly int RepairHash = RepairName.GetStableHashCode();
    internal static readonly int RoomHash = RoomName.GetStableHashCode();
    internal static readonly int PlayerHash = "Player".GetStableHashCode();

    /// <summary>True for either trailer flavour: the plain trailer and the passenger trailer.</summary>
    internal static bool IsTrailerPrefab(int hash) => hash == TrailerHash || hash == PassengerHash || hash == RepairHash;

    /// <summary>Passenger and repair trailers have no room of their own.</summary>
    internal static bool IsRoomlessPrefab(int hash) => hash == PassengerHash || hash == RepairHash;
    /// <summary>
    /// Any hash other than passenger or repair maps to Room, including the plain trailer and
    /// unrelated hashes such as WagonHash. HashOf maps Room back to TrailerHash, so
    /// HashOf(KindOf(TrailerHash)) gives TrailerHash again.
    /// </summary>
    internal static TrailerKind KindOf(int hash) => hash == PassengerHash ? TrailerKind.Passenger : hash == RepairHash ? TrailerKind.Repair : TrailerKind.Room;
    internal static int HashOf(TrailerKind kind) => kind == TrailerKind.Passenger ? PassengerHash : kind == TrailerKind.Repair ? RepairHash : TrailerHash;
    /// <summary>The scene the prefabs live in: the running one, else the one they were built in.</summary>
    internal static ZNetScene Scene => ZNetScene.instance != null ? ZNetScene.instance : _building;

    /// <summary>The passenger trailer: the trailer with benches.</summary>
    internal static GameObject Passenger;
    /// <summary>The repair trailer: the trailer with a workshop.</summary>
    internal static GameObject Repair;
    /// <summary>
    /// Set only around the passenger BuildWagon call in RegisterPrefabs and cleared in a finally
    /// block. FinishWagon reads it to choose the passenger name and text, skip the canopy and add
    /// benches.
    /// </summary>
    private static bool _buildingPassenger;
    /// <summary>Roof height of the measured trailer geometry (the last built trailer's).</summary>
    internal static float TrailerTopY = 3f;

    /// <summary>
    /// Names of vanilla prefabs, looked up by exact name in ZNetScene.m_prefabs through Find.
    /// </summary>
    internal const string WagonSource = "trader_wagon_destructable";
    internal const string WagonFallbackSource = "Cart";
    internal const string FloorSource = "stone_floor_2x2";
    internal const string WallSource = "stone_wall_4x2";
    internal const string DoorSource = "wood_door";
    internal const string CeilingSource = "wood_floor";
    internal const string SoilIconSource = "cultivate";
    internal const string LoxName = "LV_DraftLox";
    internal const string LoxSource = "Lox";
    /// <summary>The wagon's horizontal half-extents and centre, measured from its colliders at build time.</summary>
    internal static Vector3 WagonHalfExtents = new Vector3(1.5f, 1.5f, 3f);
    /// <summary>
    /// Defaults that stay in use until FinishWagon measures the built wagon's colliders.
    /// </summary>
    internal static Vector3 WagonCenterLocal = Vector3.zero;
    /// <summary>The rear end of the wagon's colliders, measured at build time.</summary>
    internal static float WagonRearZ = 3.3f;
    /// <summary>A trailer's front and tailgate, measured from its model without the shafts.</summary>
    internal static float TrailerFrontZ = -3.3f;
    /// <summary>
    /// Each trailer build that measures its bounds overwrites these; trailers are built in the
    /// order goods, passenger, repair, so the last successful measurement wins.
    /// </summary>
    internal static float TrailerRearZ = 3.3f;

    /// <summary>Component type names that are stripped from copies.</summary>
    private static readonly HashSet<string> StripTypes = new HashSet<string>
    {
        "Destructible", "DropOnDestroyed", "WearNTear", "ZSyncTransform", "Floating", "Vagon", "ImpactEffect",
        "Character", "Humanoid", "MonsterAI", "BaseAI", "Trader", "HoverText", "Container", "Interactable", "Ship", "ShipControlls",
        "Chair", "Sadle", "Tameable", "Procreation", "CharacterDrop", "Rope",
    };

    /// <summary>
    /// Keyed by the source material, so each source gets one opaque copy that every wagon and
    /// trailer built afterwards shares. When no fallback shader exists, the source is stored as its
    /// own value so later lookups return at once.
    /// </summary>
    private static readonly Dictionary<Material, Material> _safeMats = new Dictionary<Material, Material>();

    /// <summary>The name of the model the wagon was built from.</summary>
    internal static string WagonModelName = "";

    /// <summary>
    /// Created lazily by Holder.
    /// </summary>
    private static GameObject _holder;
    /// <summary>
    /// The scene handed to RegisterPrefabs; Scene falls back to it while ZNetScene.instance is
    /// null.
    /// </summary>
    private static ZNetScene _building;
    /// <summary>
    /// Cached by BuildFx after the first search that had a scene.
    /// </summary>
    private static EffectList _buildFx;
    /// <summary>
    /// Set before the first render attempt, so icons are tried only once.
    /// </summary>
    private static bool _iconsDone;
    /// <summary>
    /// Reflection handle for Player.UpdateAvailablePiecesList, looked up on first use.
    /// </summary>
    private static MethodInfo _updateAvailable;

    /// <summary>The inactive, dontdestroyonload parent of every locally built prefab.</summary>
    private static Transform Holder
    {
        get
        {
            // Created on first access. It is inactive so the templates under it don't run their
            // components, and it survives scene loads so the same templates stay valid.
            if (_holder == null)
            {
                _holder = new GameObject("TordaVik_Prefabs");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            return _holder.transform;
        }
    }

    /// <summary>
    /// Null until RegisterPrefabs builds them. RegisterPrefabs builds only those still null, so a
    /// later call reuses the same objects.
    /// </summary>
    internal static GameObject Wagon;
    internal static GameObject Shell;
    internal static GameObject Soil;
    internal static GameObject DraftLox;
    internal static GameObject Trailer;
    internal static GameObject Room;

    // ---- build effects ----

    /// <summary>The place effect the caravan pieces share, borrowed from the first vanilla piece that has one.</summary>
    internal static EffectList BuildFx(ZNetScene zs = null)
    {
        // The cached list is returned whether it came from a source or is the empty fallback.
        if (_buildFx != null)
            return _buildFx;
        zs = zs ?? ZNetScene.instance;
        // With no scene, a fresh empty list is returned without caching, so a later call that has
        // a scene can still find a real effect.
        if (zs == null)
            return new EffectList();
        // Sources are tried in order: cart, stone floor, wood wall. The first piece whose place
        // effect has at least one effect prefab wins.
        foreach (var source in new[] { WagonFallbackSource, FloorSource, "woodwall" })
        {
            var piece = Find(zs, source)?.GetComponent<Piece>();
            if (piece != null && piece.m_placeEffect != null && piece.m_placeEffect.m_effectPrefabs != null && piece.m_placeEffect.m_effectPrefabs.Length != 0)
            {
                _buildFx = piece.m_placeEffect;
                Plugin.Diag("build effects for caravan pieces: taken from '" + source + "' (" + _buildFx.m_effectPrefabs.Length + " effect(s))");
                return _buildFx;
            }
        }
        Plugin.Warn("build effects for caravan pieces: no source found; building, packing and unpacking will be silent");
        // The empty list is cached too, so the search and warning don't repeat on every call.
        return _buildFx = new EffectList();
    }

    /// <summary>Plays the build effect at every spot within 120 m of the local player.</summary>
    internal static void PlayBuildFx(IEnumerable<Vector3> spots)
    {
        // Without a local player (for example on a dedicated server) nothing plays.
        var player = Player.m_localPlayer;
        if (player == null)
            return;
        var fx = BuildFx();
        foreach (var spot in spots)
        {
            // Distance is measured from the player; a spot 119.9 m away plays, one at 120 m is
            // skipped.
            if (Vector3.Distance(spot, player.transform.position) >= 120f)
                continue;
            // Exceptions are swallowed per spot, so one failed effect doesn't stop the remaining
            // spots.
            try
            {
                fx.Create(spot, Quaternion.identity);
            }
            catch
            {
            }
        }
    }

    // ---- prefab lookup ----

    internal static GameObject FindPrefab(string name)
    {
        // Goes through Scene, so lookups work during RegisterPrefabs before ZNetScene.instance is
        // set.
        var zs = Scene;
        if (zs == null)
            return null;
        return Find(zs, name);
    }

    /// <summary>
    /// Linear scan of the scene's prefab list; returns the first exact, case-sensitive name match
    /// and skips null entries.
    /// </summary>
    private static GameObject Find(ZNetScene zs, string name)
    {
        foreach (var prefab in zs.m_prefabs)
            if (prefab != null && prefab.name == name)
                return prefab;
        return null;
    }

    // ---- entry points ----

    /// <summary>Builds the prefabs once and adds them to the ZNetScene's prefab list.</summary>
    internal static void RegisterPrefabs(ZNetScene zs)
    {
        // Recorded first so that Scene and FindPrefab resolve to this scene while the builders
        // run.
        _building = zs;
        // All builds share one try, so an exception stops the builds after it. Prefabs already
        // built are still added to the list below.
        try
        {
            if (Wagon == null) Wagon = BuildWagon(zs, WagonName, false);
            if (Shell == null) Shell = BuildShell(zs, ShellName, "Varcis room");
            if (Soil == null) Soil = BuildSoil(zs);
            if (DraftLox == null) DraftLox = BuildDraftLox(zs);
            if (Trailer == null) Trailer = BuildWagon(zs, TrailerName, true);
            if (Room == null) Room = BuildShell(zs, RoomName, "Caravan room");
            // The flag is reset in finally so a throwing build can't leave later FinishWagon calls
            // thinking they build a passenger trailer.
            if (Passenger == null) { _buildingPassenger = true; try { Passenger = BuildWagon(zs, PassengerName, true); } finally { _buildingPassenger = false; } }
            // The repair trailer is a goods trailer's model under its own name, with its looks-only stations.
            if (Repair == null && (Repair = BuildWagon(zs, TrailerName, true)) != null)
            {
                // BuildWagon was called with TrailerName and the passenger flag off, so
                // FinishWagon named it like the goods trailer. Renaming it here gives it
                // RepairHash.
                Repair.name = RepairName;
                Repair.GetComponent<Piece>().m_name = RepairTrailer.DefaultName;
                Repair.GetComponent<Piece>().m_description = "An open wagon of smithing tools, with no room inside. Build it behind a varcis and link it: it follows the caravan, and using it repairs your gear with the crafting stations inside that varcis, at their levels. One per varcis.";
                RepairDeco.AddTo(Repair);
            }
            // The crate is built once, but AddToHaldor runs on every registration.
            if (Crate.Prefab == null) Crate.Build(zs, Holder);
            Crate.AddToHaldor();
        }
        catch (Exception e) { Plugin.Error("building prefabs failed: " + e); }

        // Only non-null prefabs not already in the list are added, so repeated calls with the same
        // scene don't duplicate entries, and a new scene receives the same template objects.
        foreach (var p in new[] { Wagon, Shell, Soil, DraftLox, Trailer, Room, Crate.Prefab, Passenger, Repair })
            if (p != null && !zs.m_prefabs.Contains(p))
                zs.m_prefabs.Add(p);

        // The summary is logged only on the first registration of the run. The tests below use
        // Unity's object-to-bool conversion, which is false for null or destroyed objects.
        if (!_loggedPrefabs)
        {
            _loggedPrefabs = true;
            Plugin.Info("prefabs registered: " + (Wagon ? WagonName : "WAGON MISSING") + ", " + (Shell ? ShellName : "SHELL MISSING") + ", " + (Soil ? SoilName : "SOIL MISSING") + ", " + (DraftLox ? LoxName : "DRAFT LOX MISSING (no Lox prefab?)") + ", " + (Trailer ? TrailerName : "TRAILER MISSING") + ", " + (Room ? RoomName : "ROOM MISSING"));
        }
    }

    private static bool _loggedPrefabs;

    /// <summary>Fills the pieces' recipes, renders their icons and puts them into (or takes them out of) the hammer's
    /// piece table according to the config.</summary>
    internal static void RegisterHammer(ObjectDB odb)
    {
        // Needs a scene and a built wagon; otherwise nothing is registered and a later call can
        // try again.
        if (odb == null || ZNetScene.instance == null || Wagon == null)
            return;

        Crate.Register(odb);
        var hammer = odb.GetItemPrefab("Hammer");
        // Each step tolerates a missing component, so a hammer without a usable piece table ends
        // the method here, after Crate.Register has already run.
        PieceTable table = hammer ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
        if (table == null) return;

        // Resources are rebuilt from the current config on every call, so a changed recipe takes
        // effect on the next registration.
        SetupPiece(Wagon, odb, Cfg.WagonRecipe.Value);
        if (Soil != null) SetupPiece(Soil, odb, Cfg.SoilRecipe.Value);
        if (Trailer != null) SetupPiece(Trailer, odb, Cfg.TrailerRecipe.Value);
        if (Passenger != null) SetupPiece(Passenger, odb, Cfg.PassengerRecipe.Value);
        if (Repair != null) SetupPiece(Repair, odb, Cfg.RepairRecipe.Value);

        EnsureIcons();
        var category = ResolveCategory(Cfg.BuildTab.Value);

        // Sets the tab even when the piece is being removed. Adding and removing both check
        // membership first, so repeated calls leave one entry at most.
        void Toggle(GameObject go, bool want)
        {
            if (go == null)
                return;
            go.GetComponent<Piece>().m_category = category;
            bool have = table.m_pieces.Contains(go);
            if (want && !have) table.m_pieces.Add(go);
            if (!want && have) table.m_pieces.Remove(go);
        }
        Toggle(Wagon, Cfg.WagonBuildable.Value);
        // The soil tile is offered only when its config switch and the soil system are both on;
        // trailers also need the caravan system.
        Toggle(Soil, Cfg.Soil.Value && Systems.Soil);
        Toggle(Trailer, Cfg.Trailers.Value && Systems.Caravan);
        Toggle(Passenger, Cfg.Passengers.Value && Systems.Caravan);
        Toggle(Repair, Cfg.RepairTrailers.Value && Systems.Caravan);
        RefreshLocalBuildMenu();
    }

    private static string _loggedTab;

    /// <summary>Build-menu tab for the configured name: a vanilla category name picks that tab, anything else becomes
    /// a Jotunn custom tab; an empty name or a failure falls back to Misc. Logs once per distinct name.</summary>
    internal static Piece.PieceCategory ResolveCategory(string name)
    {
        // Null and whitespace-only names become empty and fall back to Misc.
        name = (name ?? "").Trim();
        if (name.Length == 0)
            return Piece.PieceCategory.Misc;
        // Enum.TryParse also accepts numeric strings, so names starting with a digit skip this
        // test and become custom tabs. Parsing ignores case: "misc" gives the vanilla Misc tab,
        // while "Caravan" doesn't parse and goes to Jotunn. Only parsed values below 9 count as
        // vanilla tabs.
        if (!char.IsDigit(name[0]) && Enum.TryParse(name, true, out Piece.PieceCategory vanilla) && (int)vanilla < 9)
            return vanilla;
        try
        {
            var cat = PieceManager.Instance.AddPieceCategory(name);
            // Only the last logged name is remembered, so switching between two names logs again
            // on each switch.
            if (_loggedTab != name)
            {
                _loggedTab = name;
                Plugin.Info($"build tab: {name} (Jotunn custom tab)");
            }
            return cat;
        }
        catch (Exception e)
        {
            Plugin.Warn($"Could not create build tab '{name}' via Jotunn ({e.Message}); using Misc");
            return Piece.PieceCategory.Misc;
        }
    }

    /// <summary>Renders the build icons once (never on a dedicated server or without a graphics device); a piece
    /// whose render fails keeps its borrowed icon.</summary>
    private static void EnsureIcons()
    {
        // Skipped on a dedicated server or without a graphics device, and not marked done then, so
        // a later call on a client can still render.
        if (_iconsDone || (ZNet.instance != null && ZNet.instance.IsDedicated()) || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            return;
        _iconsDone = true;

        // The repair trailer isn't in this list, so it keeps the icon FinishWagon borrowed from
        // the stone floor.
        foreach (var prefab in new[] { Wagon, Soil, Trailer, Passenger })
        {
            if (prefab == null)
                continue;
            try
            {
                var sprite = RenderIcon(prefab);
                if (sprite != null)
                {
                    prefab.GetComponent<Piece>().m_icon = sprite;
                    Plugin.Diag(prefab.name + " build icon rendered");
                }
                else
                    Plugin.Warn(prefab.name + " build icon: render returned nothing, keeping the borrowed icon");
            }
            catch (Exception e)
            {
                Plugin.Warn(prefab.name + " build icon: render failed (" + e.Message + "), keeping the borrowed icon");
            }
        }
    }

    // ---- mesh copies ----

    internal static int CopyMeshes(GameObject src, Transform parent, out Bounds bounds) => CopyMeshes(src, parent, out bounds, null);

    /// <summary>Copies the source's visible meshes (its built state if it has one, lower LOD levels left out) under
    /// <paramref name="parent"/>, skipping anything under <paramref name="skipUnder"/>; returns how many.</summary>
    internal static int CopyMeshes(GameObject src, Transform parent, out Bounds bounds, Transform skipUnder)
    {
        // Bounds are accumulated in the source's local space; when no mesh is copied they stay
        // default and the count is 0.
        bounds = default;
        bool any = false;
        var wnt = src.GetComponent<WearNTear>();
        // When the source has a WearNTear with a built-state object, only that subtree is copied,
        // so its other wear states are left out.
        Transform root = wnt != null && wnt.m_new != null ? wnt.m_new.transform : src.transform;

        // LOD level 0 is kept; renderers that appear in levels 1 and above are collected here and
        // skipped below.
        var lowerLods = new HashSet<Renderer>();
        foreach (var group in src.GetComponentsInChildren<LODGroup>(true))
        {
            var lods = group.GetLODs();
            for (int level = 1; level < lods.Length; level++)
                foreach (var r in lods[level].renderers)
                    if (r) lowerLods.Add(r);
        }

        int count = 0;
        // Each mesh's matrix is taken relative to the source root, so the copies sit under the
        // parent the same way the meshes sit under the source, wherever the source is.
        var toLocal = src.transform.worldToLocalMatrix;
        foreach (var mr in root.GetComponentsInChildren<MeshRenderer>(true))
        {
            // Unlike CopyVisuals, this doesn't skip disabled or inactive renderers or hidden
            // shaders, and it keeps the original materials.
            if (lowerLods.Contains(mr))
                continue;
            if (skipUnder != null && mr.transform.IsChildOf(skipUnder))
                continue;
            var filter = mr.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null)
                continue;
            // The relative matrix is split into position (column 3), rotation and lossy scale for
            // the copy's local transform.
            var m = toLocal * mr.transform.localToWorldMatrix;
            var copy = new GameObject("m") { layer = parent.gameObject.layer };
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = m.GetColumn(3);
            copy.transform.localRotation = m.rotation;
            copy.transform.localScale = m.lossyScale;
            copy.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            copy.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
            Geometry.Encapsulate(ref bounds, ref any, m, filter.sharedMesh.bounds);
            count++;
        }
        return count;
    }

    /// <summary>Renders a build icon from a temporary copy of the prefab's visible meshes.</summary>
    internal static Sprite RenderIcon(GameObject prefab)
    {
        // The stage is placed 10000 m below the origin, and the copies keep their offsets relative
        // to it.
        var stage = new GameObject(prefab.name + "_iconcopy");
        stage.transform.position = new Vector3(0f, -10000f, 0f);
        try
        {
            var toLocal = prefab.transform.worldToLocalMatrix;
            int count = 0;
            // Only enabled renderers whose objects are active up to the prefab root are copied;
            // hidden parts don't show in the icon.
            foreach (var mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                var filter = mr.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null || !mr.enabled || !ActiveWithin(mr.transform, prefab.transform))
                    continue;
                var m = toLocal * mr.transform.localToWorldMatrix;
                var copy = new GameObject("m") { layer = mr.gameObject.layer };
                copy.transform.SetParent(stage.transform, false);
                copy.transform.localPosition = m.GetColumn(3);
                copy.transform.localRotation = m.rotation;
                copy.transform.localScale = m.lossyScale;
                copy.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                copy.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
                count++;
            }
            // Nothing drawable means no sprite, and the caller keeps the borrowed icon.
            if (count == 0)
                return null;
            return IconCamera.Render(stage, Quaternion.Euler(20f, 210f, 0f), 128);
        }
        finally
        {
            // Runs on every path, including the early return and a throwing render, so no stage
            // object is left in the scene.
            UnityEngine.Object.DestroyImmediate(stage);
        }
    }

    /// <summary>Lets the local player's build menu pick up a changed piece table.</summary>
    private static void RefreshLocalBuildMenu()
    {
        var player = Player.m_localPlayer;
        if (player == null)
            return;
        // Looked up by name through reflection. If the method isn't found the handle stays null,
        // the invoke is skipped, and the lookup repeats on the next call.
        if (_updateAvailable == null)
            _updateAvailable = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");
        try
        {
            // Any exception from the invoked method is swallowed; the table change still holds,
            // only the menu refresh is lost.
            _updateAvailable?.Invoke(player, null);
        }
        catch
        {
        }
    }

    /// <summary>Fills a piece's requirements from an "Item:amount,Item:amount" recipe (10 Wood if nothing in it is usable).</summary>
    private static void SetupPiece(GameObject go, ObjectDB odb, string recipe)
    {
        var piece = go.GetComponent<Piece>();
        if (piece == null)
            return;
        var reqs = new List<Piece.Requirement>();
        // Entries are split on ',' then ':'. "Wood:10, Stone:4" gives two requirements. "Wood" and
        // "Wood:10:2" don't split into two parts and are skipped without a warning.
        foreach (var entry in (recipe ?? "").Split(','))
        {
            var parts = entry.Split(':');
            if (parts.Length != 2)
                continue;
            var item = odb.GetItemPrefab(parts[0].Trim());
            // Unknown items, non-numeric amounts and amounts of zero or less are warned about and
            // left out; "Wood:0" is dropped.
            if (item == null || !int.TryParse(parts[1].Trim(), out int amount) || amount <= 0)
                Plugin.Warn("recipe entry '" + entry + "' for " + go.name + " ignored (unknown item or bad amount)");
            else
                reqs.Add(new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = amount, m_amountPerLevel = 0, m_recover = true });
        }
        // If no entry survived, 10 Wood is used. If the Wood item itself is missing, the piece
        // ends up with an empty requirement list.
        if (reqs.Count == 0)
        {
            var wood = odb.GetItemPrefab("Wood");
            if (wood)
                reqs.Add(new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 10, m_recover = true });
        }
        // Every requirement is recoverable and none scales per level.
        piece.m_resources = reqs.ToArray();
    }

    // ---- wagon ----

    /// <summary>Builds a wagon or trailer prefab from the first usable model (the configured one, the trader wagon, the
    /// cart); if none is usable, an invisible box.</summary>
    private static GameObject BuildWagon(ZNetScene zs, string prefabName, bool trailer)
    {
        // Sources are tried in order: the configured model, the trader wagon, the cart. Empty
        // names and repeats are skipped, so a configured "Cart" is tried only once and listed once
        // in the final error.
        var tried = new List<string>();
        foreach (var source in new[] { (Cfg.WagonModel.Value ?? "").Trim(), WagonSource, WagonFallbackSource })
        {
            if (string.IsNullOrEmpty(source) || tried.Contains(source))
                continue;
            tried.Add(source);
            var src = Find(zs, source);
            if (src == null)
            {
                Plugin.Warn("wagon model '" + source + "': prefab not found");
                continue;
            }
            Plugin.Diag("wagon model '" + source + "' source:\n" + Describe(src));

            // Each attempt builds a fresh object under the holder; a rejected attempt is destroyed
            // before the next source is tried.
            var go = new GameObject(prefabName);
            go.transform.SetParent(Holder, false);
            go.layer = LayerMask.NameToLayer("piece");
            int meshes = CopyVisuals(src, go.transform, "HaldorWagonVisual");
            // Trailers don't copy the source colliders; they get one box fitted to their cut model
            // below.
            int colliders = trailer ? 0 : CopyColliders(src, go.transform);
            bool visible = VisibleBounds(go, out var bounds);
            // A copy is accepted only if something was copied and is visible, its largest side is
            // 2 to 25 m, its centre is within 10 m of the origin horizontally and less than 10 m
            // from it vertically. For example, bounds of 3 x 3 x 6 m centred at (0, 1.5, 0) pass;
            // a model centred 12 m away is skipped.
            float largest = visible ? Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)) : 0f;
            bool centred = visible && new Vector2(bounds.center.x, bounds.center.z).magnitude < 10f && Mathf.Abs(bounds.center.y) < 10f;

            if (meshes > 0 && visible && largest >= 2f && largest <= 25f && centred)
            {
                // Trailers go through their own branch and return from it, so the wagon's shaft
                // trim below never runs for them.
                if (trailer)
                {
                    try
                    {
                        WheelSplit.Split(go, "HaldorWagonVisual", true);
                    }
                    catch (Exception e)
                    {
                        Plugin.Warn("trailer: couldn't cut the wheels or shafts out of the model (" + e.Message + ")");
                    }
                    // The box keeps the roof and lifts its bottom by 0.3 m: used y from 0 to 3
                    // gives centre 1.65 and height 2.7, spanning 0.3 to 3.0. The height never
                    // drops below 0.5.
                    if (UsedBounds(go, out var used))
                    {
                        TrailerFrontZ = used.min.z;
                        TrailerRearZ = used.max.z;
                        TrailerTopY = used.max.y;
                        var box = go.AddComponent<BoxCollider>();
                        box.center = new Vector3(used.center.x, used.center.y + 0.15f, used.center.z);
                        box.size = new Vector3(used.size.x, Mathf.Max(0.5f, used.size.y - 0.3f), used.size.z);
                    }
                    // When UsedBounds finds nothing, used stays default with zero depth, so the
                    // log reports no size.
                    Plugin.Diag("trailer: " + (used.size.z > 0f
                        ? used.size.x.ToString("0.0") + " x " + used.size.z.ToString("0.0") + " m without the shafts (front " + TrailerFrontZ.ToString("0.0") + ", tailgate " + TrailerRearZ.ToString("0.0") + ")"
                        : "no size measured"));
                    FinishWagon(go, zs, source, true);
                    return go;
                }

                Plugin.Diag("wagon model '" + source + "' used: " + meshes + " mesh(es) copied, " + colliders + " collider(s) copied, "
                    + bounds.size.x.ToString("0.0") + " x " + bounds.size.y.ToString("0.0") + " x " + bounds.size.z.ToString("0.0") + " m");
                try
                {
                    // When a wheel is found, colliders are trimmed at the front wheel position
                    // minus half the wheel radius: FrontZ -1.2 and Radius 0.6 give a cut-off of
                    // -1.5.
                    WheelSplit.Split(go, "HaldorWagonVisual", true);
                    if (WheelSplit.Found.HasValue)
                    {
                        var wheels = WheelSplit.Found.Value;
                        int trimmed = ShaftTrim.TrimColliders(go, wheels.FrontZ - wheels.Radius * 0.5f);
                        Plugin.Diag("wagon: shafts cut off; " + trimmed + " collider(s) trimmed ahead of the front wheels");
                    }
                }
                catch (Exception e)
                {
                    Plugin.Warn("wheels: couldn't cut the wheels or shafts out of the model (" + e.Message + ")");
                }
                FinishWagon(go, zs, source, false);
                return go;
            }

            Plugin.Warn("wagon model '" + source + "' skipped (" + meshes + " mesh(es) copied"
                + (visible ? ", size " + bounds.size.ToString("F1") + ", centre " + bounds.center.ToString("F1") : ", nothing visible")
                + "); trying the next model. Its layout:\n" + DumpHierarchy(src));
            // Destroyed immediately so the rejected copy doesn't linger under the holder.
            UnityEngine.Object.DestroyImmediate(go);
        }

        Plugin.Error("no usable wagon model found (" + string.Join(", ", tried) + "); the wagon is an invisible box you can still use");
        // The fallback has no meshes or colliders, so FinishWagon gives it its default 2.5 x 2.5 x
        // 5 m box and placement slab.
        var fallback = new GameObject(prefabName);
        fallback.transform.SetParent(Holder, false);
        FinishWagon(fallback, zs, "box", trailer);
        return fallback;
    }

    /// <summary>Copies the source's drawable, visible meshes (lower LOD levels left out) under a new child; returns how many.</summary>
    private static int CopyVisuals(GameObject src, Transform parent, string childName)
    {
        // The visuals go under one named child, which WheelSplit.Split is given by name.
        var holder = new GameObject(childName);
        holder.layer = parent.gameObject.layer;
        holder.transform.SetParent(parent, false);

        var lowerLods = new HashSet<Renderer>();
        foreach (var group in src.GetComponentsInChildren<LODGroup>(true))
        {
            var lods = group.GetLODs();
            for (int level = 1; level < lods.Length; level++)
                foreach (var r in lods[level].renderers)
                    if (r) lowerLods.Add(r);
        }

        int count = 0;
        var toLocal = src.transform.worldToLocalMatrix;
        foreach (var mr in src.GetComponentsInChildren<MeshRenderer>(true))
        {
            // A renderer is copied only if it is level-0 LOD, enabled, active up to the source
            // root, uses at least one non-hidden shader and has a mesh with vertices.
            if (lowerLods.Contains(mr) || !mr.enabled || !ActiveWithin(mr.transform, src.transform) || !Drawable(mr))
                continue;
            var filter = mr.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null || filter.sharedMesh.vertexCount == 0)
                continue;
            var m = toLocal * mr.transform.localToWorldMatrix;
            var copy = new GameObject("visual_" + count) { layer = holder.layer };
            copy.transform.SetParent(holder.transform, false);
            copy.transform.localPosition = m.GetColumn(3);
            copy.transform.localRotation = m.rotation;
            copy.transform.localScale = m.lossyScale;
            copy.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            var renderer = copy.AddComponent<MeshRenderer>();
            // The sharedMaterials getter returns a new array, so replacing entries here doesn't
            // touch the source renderer.
            var mats = mr.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
                mats[i] = WorldSafe(mats[i]);
            renderer.sharedMaterials = mats;
            // Shadow settings are carried over, which CopyMeshes doesn't do.
            renderer.shadowCastingMode = mr.shadowCastingMode;
            renderer.receiveShadows = mr.receiveShadows;
            count++;
        }
        return count;
    }

    /// <summary>With the material fix on, swaps a non-"Custom/" material for a cached opaque diffuse copy.</summary>
    private static Material WorldSafe(Material m)
    {
        // With the fix off, materials pass through unchanged and nothing is cached.
        if (m == null || !Cfg.WagonMaterialFix.Value)
            return m;
        // Materials on "Custom/" shaders are kept as they are.
        if (m.shader != null && m.shader.name.StartsWith("Custom/"))
            return m;
        if (_safeMats.TryGetValue(m, out var cached))
            return cached;
        // Legacy diffuse is tried first, then Standard.
        var shader = Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Standard");
        if (shader == null)
        {
            // Caching the original avoids repeating the shader search for this material.
            _safeMats[m] = m;
            return m;
        }
        var copy = new Material(shader) { name = m.name + "_lvopaque" };
        if (m.HasProperty("_MainTex"))
        {
            copy.mainTexture = m.mainTexture;
            copy.mainTextureScale = m.mainTextureScale;
            copy.mainTextureOffset = m.mainTextureOffset;
        }
        // Alpha is forced to 1 so the copy renders opaque; a source without _Color gets white.
        var colour = m.HasProperty("_Color") ? m.color : Color.white;
        colour.a = 1f;
        copy.color = colour;
        // Glossiness is set only when the chosen shader has that property.
        if (copy.HasProperty("_Glossiness"))
            copy.SetFloat("_Glossiness", 0.1f);
        _safeMats[m] = copy;
        Plugin.Diag("wagon material '" + m.name + "': shader "
            + (m.shader ? m.shader.name + (m.shader.isSupported ? "" : " (NOT supported on this GPU/build)") : "none")
            + ", queue " + m.renderQueue
            + (m.HasProperty("_Mode") ? ", mode " + m.GetFloat("_Mode") : "")
            + (m.HasProperty("_Color") ? ", colour alpha " + m.color.a.ToString("0.00") : "")
            + ", texture " + (m.HasProperty("_MainTex") && m.mainTexture ? m.mainTexture.name : "none")
            + ", keywords [" + string.Join(",", m.shaderKeywords) + "] -> opaque copy on " + shader.name);
        return copy;
    }

    /// <summary>Copies the source's solid, enabled mesh and box colliders onto the piece layer; returns how many.</summary>
    private static int CopyColliders(GameObject src, Transform parent)
    {
        int count = 0;
        int layer = LayerMask.NameToLayer("piece");
        var toLocal = src.transform.worldToLocalMatrix;
        foreach (var col in src.GetComponentsInChildren<Collider>(true))
        {
            // Triggers, disabled colliders and colliders under inactive objects are skipped.
            if (col.isTrigger || !col.enabled || !ActiveWithin(col.transform, src.transform))
                continue;
            var m = toLocal * col.transform.localToWorldMatrix;
            var copy = new GameObject("collider_" + count);
            copy.layer = layer;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = m.GetColumn(3);
            copy.transform.localRotation = m.rotation;
            copy.transform.localScale = m.lossyScale;
            // Only mesh colliders that have a mesh and box colliders are copied. Any other shape
            // gets its placeholder destroyed, isn't counted, and doesn't advance the child
            // numbering. Every copy goes on the piece layer, and mesh copies keep their convex
            // flag.
            if (col is MeshCollider meshCol && meshCol.sharedMesh != null)
            {
                var mc = copy.AddComponent<MeshCollider>();
                mc.sharedMesh = meshCol.sharedMesh;
                mc.convex = meshCol.convex;
            }
            else if (col is BoxCollider boxCol)
            {
                var bc = copy.AddComponent<BoxCollider>();
                bc.center = boxCol.center;
                bc.size = boxCol.size;
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(copy);
                continue;
            }
            count++;
        }
        return count;
    }

    /// <summary>Turns a built model into the wagon/trailer piece: network view, colliders, canopy, piece data and the
    /// wagon's own components.</summary>
    private static void FinishWagon(GameObject go, ZNetScene zs, string modelName, bool trailer)
    {
        // The name is picked from the flags, not from the requested name, so the repair trailer
        // leaves here named as the goods trailer and is renamed by its caller.
        go.name = trailer ? (_buildingPassenger ? PassengerName : TrailerName) : WagonName;
        // The network view is persistent, of the Default type and not distant.
        var view = go.GetComponent<ZNetView>() ?? go.AddComponent<ZNetView>();
        view.m_persistent = true;
        view.m_type = ZDO.ObjectType.Default;
        view.m_distant = false;

        // Only the collider count is used. Trailers usually have one here, the box from
        // BuildWagon's trailer branch.
        Inspect(go, out _, out _, out int colliders, out _);
        // With no colliders at all, a 2.5 x 2.5 x 5 m box standing on the origin is added. The
        // rendered bounds replace it when they are wider than 0.5 m in both x and z.
        if (colliders == 0)
        {
            var box = new Bounds(new Vector3(0f, 1.25f, 0f), new Vector3(2.5f, 2.5f, 5f));
            if (Geometry.LocalRendererBounds(go, out var rendered) && rendered.size.x > 0.5f && rendered.size.z > 0.5f)
                box = rendered;
            var bc = go.AddComponent<BoxCollider>();
            bc.center = box.center;
            bc.size = box.size;
            go.layer = LayerMask.NameToLayer("piece");
            Plugin.Diag("wagon model: no colliders of its own, added a " + box.size.x.ToString("0.0") + " x " + box.size.y.ToString("0.0") + " x " + box.size.z.ToString("0.0") + " m box");
        }
        // When the only solid colliders are concave meshes, a 0.1 m thick slab is added at the
        // bottom of the visible bounds: a minimum y of 0 puts its centre at 0.05, so it spans 0 to
        // 0.1.
        if (!HasPlacementCollider(go))
        {
            var area = new Bounds(new Vector3(0f, 1.25f, 0f), new Vector3(2.5f, 2.5f, 5f));
            if (VisibleBounds(go, out var seen) && seen.size.x > 0.5f && seen.size.z > 0.5f)
                area = seen;
            var foot = new GameObject("placement_foot") { layer = LayerMask.NameToLayer("piece") };
            foot.transform.SetParent(go.transform, false);
            var slab = foot.AddComponent<BoxCollider>();
            slab.size = new Vector3(area.size.x, 0.1f, area.size.z);
            slab.center = new Vector3(area.center.x, area.min.y + 0.05f, area.center.z);
            Plugin.Diag("wagon model: added a " + area.size.x.ToString("0.0") + " x " + area.size.z.ToString("0.0") + " m placement slab under the wheels (its own collider is a detailed mesh the game can't place by)");
        }

        // The configured shape is used when it parses, else the one Auto picks for this model.
        // Both statics are overwritten by every wagon and trailer build; the passenger trailer
        // sets them but gets no canopy.
        var auto = WagonCanopy.Auto(go, modelName);
        WagonCanopy.Current = WagonCanopy.TryParse(Cfg.CanopyShape.Value, out var shape) ? shape : auto;
        WagonCanopy.AutoShape = auto;
        if (!_buildingPassenger)
            WagonCanopy.Apply(go, WagonCanopy.Current);

        // Name and description come from the two flags: passenger, plain trailer (also used for
        // the repair trailer until its caller overwrites them), or wagon.
        var piece = go.GetComponent<Piece>() ?? go.AddComponent<Piece>();
        piece.m_name = trailer ? (_buildingPassenger ? "Varcis Passenger Trailer" : "Varcis Trailer") : "Varcis";
        piece.m_description = trailer && _buildingPassenger
            ? "An open wagon with benches. Build it behind a varcis and link it: it follows the caravan, and anyone can ride along on its benches."
            : trailer
                ? "Build it behind a varcis and use it to link it to the caravan: it follows the wagon and gets a room of its own inside."
                : "A covered wagon pulled by its own draft lox, and bigger on the inside: its door opens into rooms you can build in. Link trailers behind it, and pack the whole caravan into one crate.";
        piece.m_category = Piece.PieceCategory.Misc;
        piece.m_usage = (Piece.UsageTagFlags)2049;
        piece.m_canBeRemoved = true;
        piece.m_craftingStation = null;
        piece.m_groundOnly = false;
        piece.m_cultivatedGroundOnly = false;
        piece.m_onlyInBiome = Heightmap.Biome.None;
        // The stone floor is used only as the icon source when the piece has none.
        var floor = Find(zs, FloorSource)?.GetComponent<Piece>();
        // A place effect with at least one effect prefab is kept; otherwise the shared build
        // effect is used.
        if (piece.m_placeEffect == null || piece.m_placeEffect.m_effectPrefabs == null || piece.m_placeEffect.m_effectPrefabs.Length == 0)
            piece.m_placeEffect = BuildFx(zs);
        // This borrowed icon stays until EnsureIcons renders a real one.
        if (piece.m_icon == null)
            piece.m_icon = floor ? floor.m_icon : null;

        // Trailers get VarcisTrailer, and passenger trailers also get benches; the wagon gets
        // VarcisWagon. Each is added only if missing.
        if (trailer)
        {
            if (go.GetComponent<VarcisTrailer>() == null)
                go.AddComponent<VarcisTrailer>();
            if (_buildingPassenger)
                Benches.AddTo(go);
        }
        else if (go.GetComponent<VarcisWagon>() == null)
            go.AddComponent<VarcisWagon>();

        // The body is kinematic and gravity-free, so physics doesn't move the piece.
        // ZSyncTransform syncs position and rotation but not body velocity.
        Rigidbody rb = go.GetComponent<Rigidbody>() ?? go.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        rb.useGravity = false;
        rb.interpolation = RigidbodyInterpolation.Interpolate;
        ZSyncTransform zst = go.GetComponent<ZSyncTransform>() ?? go.AddComponent<ZSyncTransform>();
        zst.m_syncPosition = true;
        zst.m_syncRotation = true;
        zst.m_syncBodyVelocity = false;
        zst.m_characterParentSync = false;
        // Wagons and trailers alike get WagonDrive and FrontSteer.
        if (go.GetComponent<WagonDrive>() == null) go.AddComponent<WagonDrive>();
        if (go.GetComponent<FrontSteer>() == null) go.AddComponent<FrontSteer>();

        // The measurements and intake below apply to the wagon only.
        if (trailer)
            return;
        // If no collider bounds are found, the previous extents, centre and rear stay in effect.
        if (Geometry.LocalColliderBounds(go, out var body))
        {
            WagonHalfExtents = body.extents;
            WagonCenterLocal = body.center;
            WagonRearZ = body.max.z;
        }
        Intake.AddTo(go, go.GetComponent<ZNetView>());
        WagonModelName = modelName;
    }

    // ---- model inspection ----

    /// <summary>True if the transform and all its parents up to <paramref name="root"/> are active.</summary>
    private static bool ActiveWithin(Transform t, Transform root)
    {
        // The walk stops after the root itself, so the root's own active flag counts. activeSelf
        // is used because everything under the inactive holder is inactive in the hierarchy. A
        // transform outside root is checked up to the scene root.
        for (var cur = t; cur != null && cur != root.parent; cur = cur.parent)
            if (!cur.gameObject.activeSelf)
                return false;
        return true;
    }

    private static void Inspect(GameObject go, out int renderers, out int inactiveRenderers, out int colliders, out int lazyParts)
    {
        // Renderers without a mesh are not counted either way. Only the collider count is used in
        // this class.
        renderers = inactiveRenderers = colliders = lazyParts = 0;
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            bool hasMesh = r is SkinnedMeshRenderer skinned
                ? skinned.sharedMesh != null
                : r is MeshRenderer && r.GetComponent<MeshFilter>()?.sharedMesh != null;
            if (!hasMesh)
                continue;
            if (r.enabled && ActiveWithin(r.transform, go.transform))
                renderers++;
            else
                inactiveRenderers++;
        }
        foreach (var col in go.GetComponentsInChildren<Collider>(true))
            if (!col.isTrigger && col.enabled && ActiveWithin(col.transform, go.transform))
                colliders++;
        // lazyParts counts SoftReferencePrefabSpawner components on active objects.
        foreach (var spawner in go.GetComponentsInChildren<SoftReferencePrefabSpawner>(true))
            if (ActiveWithin(spawner.transform, go.transform))
                lazyParts++;
    }

    /// <summary>True if there's a solid, enabled collider that isn't a concave mesh.</summary>
    private static bool HasPlacementCollider(GameObject go)
    {
        // Returns on the first solid, enabled collider that isn't a mesh collider or is a convex
        // one; activity of its object isn't checked.
        foreach (var col in go.GetComponentsInChildren<Collider>(true))
        {
            if (col.isTrigger || !col.enabled)
                continue;
            if (!(col is MeshCollider mc) || mc.convex)
                return true;
        }
        return false;
    }

    /// <summary>Local bounds of the vertices the meshes' triangles actually use; the visible bounds if no mesh is readable.</summary>
    private static bool UsedBounds(GameObject go, out Bounds bounds)
    {
        // Only vertices referenced by some triangle are counted, so vertices a mesh keeps but no
        // triangle uses don't widen the bounds. Unreadable meshes are skipped, and when none
        // contributes the visible bounds are used instead.
        bounds = default;
        bool any = false;
        var toLocal = go.transform.worldToLocalMatrix;
        // Includes mesh filters on inactive objects and on objects whose renderer is disabled.
        foreach (var filter in go.GetComponentsInChildren<MeshFilter>(true))
        {
            var mesh = filter.sharedMesh;
            if (mesh == null || !mesh.isReadable)
                continue;
            var m = toLocal * filter.transform.localToWorldMatrix;
            var verts = mesh.vertices;
            for (int sub = 0; sub < mesh.subMeshCount; sub++)
            {
                foreach (int index in mesh.GetTriangles(sub))
                {
                    var p = m.MultiplyPoint3x4(verts[index]);
                    if (!any)
                    {
                        bounds = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                    else
                        bounds.Encapsulate(p);
                }
            }
        }
        return any || VisibleBounds(go, out bounds);
    }

    /// <summary>Local bounds of the enabled, active, drawable renderers.</summary>
    private static bool VisibleBounds(GameObject go, out Bounds bounds)
    {
        // Counts only enabled renderers on objects active up to the root, with a non-empty mesh
        // and a non-hidden shader; returns false when none qualifies.
        bounds = default;
        bool any = false;
        var toLocal = go.transform.worldToLocalMatrix;
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            if (!r.enabled || !ActiveWithin(r.transform, go.transform))
                continue;
            var mesh = r is SkinnedMeshRenderer skinned ? skinned.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null || mesh.vertexCount == 0 || !Drawable(r))
                continue;
            Geometry.Encapsulate(ref bounds, ref any, toLocal * r.transform.localToWorldMatrix, mesh.bounds);
        }
        return any;
    }

    /// <summary>True if any material has a shader that isn't "Hidden/".</summary>
    private static bool Drawable(Renderer r)
    {
        // A renderer whose materials are all null or use "Hidden/" shaders counts as not drawable.
        foreach (var mat in r.sharedMaterials)
            if (mat != null && mat.shader != null && !mat.shader.name.StartsWith("Hidden/"))
                return true;
        return false;
    }

    /// <summary>
    /// Names from the transform up to, but not including, root, joined by "/": a child "wheel"
    /// under "body" gives "body/wheel". The root itself gives "(root)".
    /// </summary>
    private static string Path(Transform t, Transform root)
    {
        var names = new List<string>();
        for (var cur = t; cur != null && cur != root; cur = cur.parent)
            names.Insert(0, cur.name);
        return names.Count != 0 ? string.Join("/", names) : "(root)";
    }

    /// <summary>Diagnostic listing of a model's meshes, colliders and LOD groups.</summary>
    private static string Describe(GameObject go)
    {
        // Lists every renderer (marking hidden ones), every collider (marking triggers) and every
        // LOD group, with the trailing newline trimmed.
        var sb = new StringBuilder();
        var toLocal = go.transform.worldToLocalMatrix;
        sb.Append("  root scale ").Append(go.transform.localScale.ToString("F2")).Append(", layer ").Append(LayerMask.LayerToName(go.layer)).Append('\n');
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            var mesh = r is SkinnedMeshRenderer skinned ? skinned.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
            var meshBounds = default(Bounds);
            bool any = false;
            if (mesh != null)
                Geometry.Encapsulate(ref meshBounds, ref any, toLocal * r.transform.localToWorldMatrix, mesh.bounds);
            var mats = new List<string>();
            foreach (var mat in r.sharedMaterials)
                mats.Add(mat == null ? "null" : mat.name + "/" + (mat.shader ? mat.shader.name : "no shader"));
            sb.Append("  mesh ").Append(Path(r.transform, go.transform)).Append(" [").Append(r.GetType().Name)
                .Append(r.enabled && ActiveWithin(r.transform, go.transform) ? "" : ", hidden")
                .Append(", layer ").Append(LayerMask.LayerToName(r.gameObject.layer)).Append("] ")
                .Append(mesh != null ? mesh.name + " " + mesh.vertexCount + " verts" : "no mesh")
                .Append(any ? ", centre " + meshBounds.center.ToString("F1") + " size " + meshBounds.size.ToString("F1") : "")
                .Append(", materials ").Append(string.Join(", ", mats)).Append('\n');
        }
        foreach (var col in go.GetComponentsInChildren<Collider>(true))
            sb.Append("  collider ").Append(Path(col.transform, go.transform)).Append(" [").Append(col.GetType().Name)
                .Append(col.isTrigger ? ", trigger" : "").Append(", layer ").Append(LayerMask.LayerToName(col.gameObject.layer)).Append("]\n");
        foreach (var group in go.GetComponentsInChildren<LODGroup>(true))
            sb.Append("  LODGroup ").Append(Path(group.transform, go.transform)).Append(", ").Append(group.lodCount).Append(" levels\n");
        return sb.ToString().TrimEnd();
    }

    /// <summary>The model's hierarchy with its components (at most 81 lines, 5 levels deep).</summary>
    private static string DumpHierarchy(GameObject src)
    {
        var sb = new StringBuilder();
        int lines = 0;
        // Each visit counts as a line, even one skipped for depth, so at most 81 nodes are written
        // and nodes below depth 5 still use up the budget.
        void Walk(Transform t, int depth)
        {
            if (lines++ > 80 || depth > 5)
                return;
            var names = new List<string>();
            // Transforms and missing (null) components are left out of the component list.
            foreach (var c in t.GetComponents<Component>())
                if (c != null && !(c is Transform))
                    names.Add(c.GetType().Name);
            sb.Append(new string(' ', depth * 2)).Append(t.name).Append(t.gameObject.activeSelf ? "" : " [inactive]")
                .Append(" : ").Append(string.Join(", ", names)).Append('\n');
            for (int i = 0; i < t.childCount; i++)
                Walk(t.GetChild(i), depth + 1);
        }
        Walk(src.transform, 0);
        return sb.ToString();
    }

    // ---- shell, draft lox, soil ----

    /// <summary>A pocket shell: a persistent, unremovable piece marked with <see cref="PocketShell"/>.</summary>
    private static GameObject BuildShell(ZNetScene zs, string prefabName, string pieceName)
    {
        // Not built from a model: just a view, a piece and PocketShell. The view is Solid and
        // persistent, and the piece can't be removed.
        var go = new GameObject(prefabName);
        go.transform.SetParent(Holder, false);
        var view = go.AddComponent<ZNetView>();
        view.m_persistent = true;
        view.m_type = ZDO.ObjectType.Solid;
        view.m_distant = false;
        var piece = go.AddComponent<Piece>();
        piece.m_name = pieceName;
        piece.m_description = "Generated by TordaVik. Can't be removed.";
        piece.m_canBeRemoved = false;
        piece.m_category = Piece.PieceCategory.Misc;
        var floor = Find(zs, FloorSource)?.GetComponent<Piece>();
        // Place effect and icon come from the stone floor, or an empty effect and no icon if it is
        // missing.
        piece.m_placeEffect = floor ? floor.m_placeEffect : new EffectList();
        piece.m_icon = floor ? floor.m_icon : null;
        go.AddComponent<PocketShell>();
        return go;
    }

    /// <summary>A copy of the vanilla Lox that starts tamed, can't breed, drop loot or be commanded, and doesn't wander or hunt.</summary>
    private static GameObject BuildDraftLox(ZNetScene zs)
    {
        // Without the vanilla Lox no draft lox exists, and RegisterPrefabs logs it as missing.
        var src = Find(zs, LoxSource);
        if (src == null)
        {
            Plugin.Warn("draft lox: vanilla prefab 'Lox' not found; wagons will have no lox");
            return null;
        }
        // Instantiated under the inactive holder, so the clone's components don't start while it
        // is being altered.
        var go = UnityEngine.Object.Instantiate(src, Holder, false);
        go.name = LoxName;
        int removed = 0;
        // Breeding and drop components are removed from the whole clone, immediately, so the
        // template no longer carries them.
        foreach (var type in new[] { typeof(Procreation), typeof(CharacterDrop) })
        {
            foreach (var c in go.GetComponentsInChildren(type, true))
            {
                UnityEngine.Object.DestroyImmediate(c);
                removed++;
            }
        }
        var character = go.GetComponent<Character>();
        if (character != null)
            character.m_name = "Draft lox";
        var tame = go.GetComponent<Tameable>();
        if (tame != null)
        {
            // The lox starts tamed, can't be commanded, drops no saddle on death and clears its
            // random name list when it has one.
            tame.m_startsTamed = true;
            tame.m_commandable = false;
            tame.m_dropSaddleOnDeath = false;
            tame.m_randomStartingName?.Clear();
        }
        var ai = go.GetComponent<MonsterAI>();
        if (ai != null)
        {
            // With its food list cleared it has nothing to eat. A zero move range stops wandering,
            // and it doesn't hunt players or fear or avoid fire.
            ai.m_consumeItems?.Clear();
            ai.m_randomMoveRange = 0f;
            ai.m_enableHuntPlayer = false;
            ai.m_afraidOfFire = false;
            ai.m_avoidFire = false;
        }
        go.AddComponent<DraftLox>();
        Plugin.Diag("draft lox prefab: LV_DraftLox from Lox (" + removed + " breeding/drop component(s) removed; saddle " + (tame != null && tame.m_saddle != null ? "found" : "MISSING") + ")");
        return go;
    }

    /// <summary>Squashes a piece to <paramref name="thickness"/>, keeping its top where it is.</summary>
    private static void MakeThin(GameObject go, float thickness)
    {
        // Nothing changes when there are no visible bounds or the piece is already no taller than
        // the thickness.
        if (!VisibleBounds(go, out var bounds) || bounds.size.y <= thickness)
            return;
        // Heights scale about the top. A 0.5 m floor with its top at 0 and a thickness of 0.1
        // gives scale 0.2: a child at y -0.25 moves to -0.05 with its y scale times 0.2, and snap
        // points move to -0.1.
        float scale = thickness / bounds.size.y;
        float top = bounds.max.y;
        // Only direct children and box colliders on the root are adjusted; deeper objects move
        // with their parent.
        foreach (Transform child in go.transform)
        {
            var pos = child.localPosition;
            if (child.CompareTag("snappoint"))
                child.localPosition = new Vector3(pos.x, top - thickness, pos.z);
            else
            {
                child.localPosition = new Vector3(pos.x, top - (top - pos.y) * scale, pos.z);
                var s = child.localScale;
                child.localScale = new Vector3(s.x, s.y * scale, s.z);
            }
        }
        foreach (var box in go.GetComponents<BoxCollider>())
        {
            box.center = new Vector3(box.center.x, top - (top - box.center.y) * scale, box.center.z);
            box.size = new Vector3(box.size.x, box.size.y * scale, box.size.z);
        }
        Plugin.Diag("soil tile: flattened from " + bounds.size.y.ToString("0.00") + " m to " + thickness.ToString("0.00") + " m thick");
    }

    /// <summary>The soil tile: a thin, earth-tinted copy of the stone floor with <see cref="VarcisSoil"/>.</summary>
    private static GameObject BuildSoil(ZNetScene zs)
    {
        // The soil tile is a stone floor copy; without that prefab there is no soil piece.
        var src = Find(zs, FloorSource);
        if (src == null)
        {
            Plugin.Error("prefab 'stone_floor_2x2' not found; Varcis Soil not available");
            return null;
        }
        var go = UnityEngine.Object.Instantiate(src, Holder, false);
        go.name = SoilName;
        // A copy without a Piece is destroyed, and the soil tile is left null.
        var piece = go.GetComponent<Piece>();
        if (piece == null)
        {
            UnityEngine.Object.DestroyImmediate(go);
            return null;
        }
        piece.m_name = "Varcis Soil";
        piece.m_description = "2x2 m of tilled earth for growing crops and saplings inside a varcis.";
        piece.m_category = Piece.PieceCategory.Misc;
        piece.m_usage |= (Piece.UsageTagFlags)9;
        piece.m_craftingStation = null;
        // The cultivator's icon is used when that piece and its icon exist; otherwise the floor's
        // icon stays.
        var iconSource = Find(zs, SoilIconSource)?.GetComponent<Piece>();
        if (iconSource && iconSource.m_icon)
            piece.m_icon = iconSource.m_icon;
        go.AddComponent<VarcisSoil>();
        // VarcisSoil is added before thinning; MakeThin only moves children and resizes root box
        // colliders.
        MakeThin(go, 0.1f);

        // Each distinct material is copied once per build and shared by all renderers that use it.
        // Only copies with _Color get the earth tint, and the vanilla floor's own materials stay
        // untouched.
        var earth = new Color(0.36f, 0.24f, 0.14f, 1f);
        var tinted = new Dictionary<Material, Material>();
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            var mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                var mat = mats[i];
                if (mat == null)
                    continue;
                if (!tinted.TryGetValue(mat, out var copy))
                {
                    copy = new Material(mat) { name = mat.name + "_lvsoil" };
                    if (copy.HasProperty("_Color"))
                        copy.color = earth;
                    tinted[mat] = copy;
                }
                mats[i] = copy;
            }
            r.sharedMaterials = mats;
        }
        return go;
    }
}
