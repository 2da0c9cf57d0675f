using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace TordaVik.Patches;

/// <summary>
/// The game hooks: the prefabs are registered with the scene, the hammer with the object database,
/// and the RPCs when the game starts.
/// </summary>
internal static class Core
{
    /// <summary>
    /// As a prefix, the prefabs are in place before the scene's own Awake reads its list.
    /// </summary>
    public static void ZNetSceneAwakePrefix(ZNetScene __instance) => Prefabs.RegisterPrefabs(__instance);

    public static void ZNetSceneAwakePostfix() => Prefabs.RegisterHammer(ObjectDB.instance);

    public static void ObjectDBPostfix(ObjectDB __instance) => Prefabs.RegisterHammer(__instance);

    public static void GameStartPostfix()
    {
        VarcisClient.RegisterRpcs();
        // A new world: the last one's repair stations and caravan pins are forgotten.
        RepairTrailer.Reset();
        MapPins.Clear();
    }
}

/// <summary>
/// Game internals the mod cannot reach on its own: the placement ghost, its status, and the ray under the
/// cursor.  Each is found once by name, and the callers fall back to what they had if a future build of the
/// game takes one away.
/// </summary>
internal static class Access
{
    /// <summary>
    /// The ghost of what is being placed, kept in a private field.
    /// </summary>
    private static FieldInfo _ghost;

    /// <summary>
    /// The placement status field, and the method that makes the ghost draw as valid or invalid.  They go
    /// together, so they are read and written as one.
    /// </summary>
    private static FieldInfo _status;
    private static MethodInfo _setValid;

    /// <summary>
    /// Player's own ray onto the world and the pieces under the cursor.
    /// </summary>
    private static MethodInfo _rayTest;

    /// <summary>
    /// This build's placement ghost, or null.
    /// </summary>
    internal static GameObject Ghost(Player p)
    {
        // A missing field leaves the cache null, so the lookup is tried again on every call.
        if (_ghost == null) _ghost = AccessTools.Field(typeof(Player), "m_placementGhost");
        return _ghost?.GetValue(p) as GameObject;
    }

    internal static int Status(Player p)
    {
        if (_status == null) _status = AccessTools.Field(typeof(Player), "m_placementStatus");
        // The field is an enum, so Convert reads it as an int. It gives 0 when the field is
        // missing.
        return _status == null ? 0 : Convert.ToInt32(_status.GetValue(p));
    }

    /// <summary>
    /// Says the ghost cannot be placed where the cursor is, so it draws as it does when it cannot.
    /// </summary>
    internal static void SetInvalid(Player p)
    {
        if (_status == null) _status = AccessTools.Field(typeof(Player), "m_placementStatus");
        if (_setValid == null) _setValid = AccessTools.Method(typeof(Player), "SetPlacementGhostValid");
        if (_status == null) return;
        // SetValue needs the value boxed as the field's own enum type, not as an int.
        _status.SetValue(p, Enum.ToObject(_status.FieldType, 1));
        _setValid?.Invoke(p, [false]);
    }

    /// <summary>
    /// Player's ray onto the world and the pieces: the point under the cursor and the collider there.  The
    /// collider is found by casting down through the point on the game's piece layers; failing that, the
    /// first collider of the piece the ray test reported is used.
    /// </summary>
    internal static bool PieceRay(Player p, out Vector3 point, out Collider hitCollider)
    {
        point = Vector3.zero; hitCollider = null;
        if (_rayTest == null) _rayTest = AccessTools.Method(typeof(Player), "PieceRayTest");
        if (_rayTest == null) return false;
        // The arguments are built to fit whatever signature this build has. Bools are false and
        // the rest null, and out values are read back from the array after the call.
        var pars = _rayTest.GetParameters();
        var args = new object[pars.Length];
        for (int i = 0; i < pars.Length; i++) if (pars[i].ParameterType == typeof(bool)) args[i] = false;
        if (!(bool)_rayTest.Invoke(p, args)) return false;
        // The first parameter is taken to be the hit point.
        point = (Vector3)args[0];
        // A short cast down through the point finds the collider the cursor rests on.
        var hit = Physics.Raycast(point + Vector3.up * 0.3f, Vector3.down, out RaycastHit rayHit, 0.6f, LayerMask.GetMask("piece", "piece_nonsolid"))
            ? rayHit.collider : null;
        if (hit != null)
            hitCollider = hit;
        else if (args.Length > 2 && args[2] is Piece piece && piece != null)
            hitCollider = piece.GetComponentInChildren<Collider>();
        return true;
    }
}

// --- a built wagon is a permanent part of the varcis: you cannot
//     remove it while the server says there is anything inside (lv_stuff) -----------------
internal static class WagonGuard
{
    // the hammer / RPC_RemovePiece both go through Player.CheckCanRemovePiece
    public static void CheckCanRemovePostfix(Piece piece, ref bool __result)
    {
        // A removal the game already refused stays refused, and with the guard switched off
        // the game's answer stands.
        if (!__result || piece == null || !Cfg.WagonRemovalGuard.Value)
        {
            return;
        }
        // only wagons and trailers are guarded
        if (piece.GetComponent<VarcisWagon>() == null && piece.GetComponent<VarcisTrailer>() == null)
        {
            return;
        }

        ZNetView view = piece.GetComponent<ZNetView>();
        if (view == null || !view.IsValid())
        {
            // Without a valid network object the state of the interior can't be read, so
            // removal is refused.
            __result = false;                                             // no valid network object: off limits
            return;
        }
        ZDO zdo = view.GetZDO();
        if (zdo.GetInt("lv_pid", 0) <= 0)
        {
            return;                                                       // not built yet: unrestricted
        }
        // a trailer without a room may be taken apart at any time
        if (piece.GetComponent<VarcisTrailer>() != null && zdo.GetInt("lv_room", 0) <= 0)
        {
            return;
        }

        // a non-empty Intake blocks removal regardless of lv_stuff
        if (Intake.HasItems(zdo))
        {
            __result = false;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                "Empty the Varcis Intake first");
            return;
        }
        // The default of -1 separates "not yet written" from an interior counted as empty (0).
        int stuff = zdo.GetInt("lv_stuff", -1);
        if (stuff == 0)
        {
            return;                                                       // empty: deconstruct freely
        }

        // Any value other than 0 refuses removal. Without a local player the refusal still
        // stands, only with no message.
        __result = false;
        Player p = Player.m_localPlayer;
        if (p == null)
        {
            return;
        }
        if (stuff < 0)
        {
            // not checked yet — never let a yes through on a guess
            p.Message(MessageHud.MessageType.Center,
                "The server hasn't checked this varcis's interior yet — try again in a few seconds.");
            return;
        }
        int pieces = zdo.GetInt("lv_pieces", 0);
        // With lv_stuff 3 and lv_pieces 2 this shows "(3 object(s), 2 built piece(s))".
        p.Message(MessageHud.MessageType.Center,
            "Can't deconstruct: this varcis's interior isn't empty (" + stuff + " object(s), " + pieces + " built piece(s)).");
    }

    internal static bool IsTree(Piece piece)
    {
        Plant pl = piece != null ? piece.GetComponent<Plant>() : null;
        if (pl == null || pl.m_grownPrefabs == null) return false;
        // A plant counts as a tree when any grown prefab has a TreeBase on its root or on a
        // child. A null list means it is not a tree.
        foreach (GameObject go in pl.m_grownPrefabs)
        {
            if (go != null && (go.GetComponent<TreeBase>() != null || go.GetComponentInChildren<TreeBase>() != null))
                return true;
        }
        return false;
    }

    // "InPocket" counts the ghost's own spot too, not only the player's position
    private static bool TreeInPocket(Player p)
    {
        // Only the local player's placement is checked, and only while the tree rule is
        // switched on.
        if (p == null || p != Player.m_localPlayer || !Cfg.NoTrees.Value)
        {
            return false;
        }
        GameObject ghost = Access.Ghost(p);
        return (K.InPocketBand(p.transform.position)
                || (ghost != null && K.InPocketBand(ghost.transform.position)))
               && IsTree(p.GetSelectedPiece());
    }

    // marks the placement ghost invalid while a tree is aimed into the pocket
    public static void TreeGhostPostfix(Player __instance)
    {
        if (!TreeInPocket(__instance))
        {
            return;
        }
        GameObject ghost = Access.Ghost(__instance);
        // A hidden ghost is left alone, so an inactive preview is never marked invalid.
        if (ghost != null && ghost.activeSelf)
        {
            Access.SetInvalid(__instance);
        }
    }
    public static bool TreeTryPlacePrefix(Player __instance, ref bool __result)
    {
        if (!TreeInPocket(__instance))
        {
            return true;
        }
        __instance.Message(MessageHud.MessageType.Center, "No trees allowed in a Varcis");
        // Returning false skips TryPlacePiece, so the failed result set here is what the
        // caller gets.
        __result = false;
        return false;
    }

    public static void PlacementGhostPostfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer || !Cfg.PlacementGuard.Value)
        {
            return;
        }
        Piece sel = __instance.GetSelectedPiece();
        if (sel == null || (sel.GetComponent<VarcisWagon>() == null
            && sel.GetComponent<VarcisTrailer>() == null))
        {
            return;
        }
        GameObject ghost = Access.Ghost(__instance);
        if (ghost == null || !ghost.activeSelf)
        {
            return;
        }
        // a wagon or trailer can't be placed inside a pocket, nor from inside one
        if (K.InPocketBand(ghost.transform.position) || K.InPocketBand(__instance.transform.position))
        {
            Access.SetInvalid(__instance);
        }
    }
}

// --- error diagnosis: wrap every finalizer we own in a log, and log the
//     click context, so a mod conflict can be identified instead of guessed at --------
internal static class ClickLog
{
    private static int _lines;
    private static int _reached;
    private static int _errors;
    private static bool _ownersLogged;
    private static readonly HashSet<string> _seenErrors = new HashSet<string>();

    // which mods patch a method, so a transpiler/finalizer conflict can be told apart
    internal static string Owners(MethodBase m)
    {
        HarmonyLib.Patches pi = m != null ? Harmony.GetPatchInfo(m) : null;
        // With no Harmony patches at all this gives "none". Otherwise it gives, for example,
        // "prefix: owner/Type; finalizer: owner/Type".
        if (pi == null) return "none";
        List<string> parts = new List<string>();
        Func<string, IEnumerable<Patch>, string> part = (kind, ps) => {
            List<string> names = new List<string>();
            foreach (Patch p in ps) names.Add(p.owner + (p.PatchMethod != null ? "/" + p.PatchMethod.DeclaringType?.Name : ""));
            return names.Count == 0 ? null : kind + ": " + string.Join(", ", names);
        };
        foreach (string s in new[] { part("prefix", pi.Prefixes), part("postfix", pi.Postfixes),
                                     part("transpiler", pi.Transpilers), part("finalizer", pi.Finalizers) })
            if (s != null) parts.Add(s);
        return string.Join("; ", parts);
    }

    internal static Exception LogError(string where, Exception e)
    {
        if (e != null && _errors < 20)
        {
            // the first occurrence per (site, exception) only: the same error firing
            // every frame otherwise buries the rest of the log
            string key = where + "|" + e.GetType().Name + "|" + e.Message;
            // The key includes the message, so the same exception type with a different
            // message is logged again. At most 20 distinct errors are logged in all.
            if (_seenErrors.Add(key))
            {
                _errors++;
                Plugin.Warn(where + " threw " + e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace);
            }
        }
        // Handing back the same exception keeps the finalizer from swallowing it; the log only
        // watches.
        return e;
    }
    public static void TryPlacePrefix(Player __instance)
    {
        // Each reach logs once, up to 20 in all, and only in debug mode inside the pocket
        // band.
        if (!Plugin.Debug || _reached >= 20 || __instance != Player.m_localPlayer
            || !K.InPocketBand(__instance.transform.position))
        {
            return;
        }
        _reached++;
        Plugin.Diag("pocket planting click: the game is trying to place '"
            + (__instance.GetSelectedPiece()?.name ?? "?") + "'");
    }
    public static Exception TryPlaceFinalizer(Exception __exception)
    {
        return LogError("Player.TryPlacePiece (placing in a Varcis)", __exception);
    }
    public static Exception UpdatePlacementFinalizer(Exception __exception)
    {
        return LogError("Player.UpdatePlacement", __exception);
    }
    public static Exception GhostFinalizer(Exception __exception)
    {
        return LogError("Player.UpdatePlacementGhost", __exception);
    }

    private static readonly MethodInfo _rightItem =
        AccessTools.Method(typeof(Humanoid), "GetRightItem");
    private static readonly FieldInfo _lastUse =
        AccessTools.Field(typeof(Player), "m_lastToolUseTime");
    private static readonly FieldInfo _delay =
        AccessTools.Field(typeof(Player), "m_placeDelay");
    private static readonly FieldInfo _noCost =
        AccessTools.Field(typeof(Player), "m_noPlacementCost");

    public static void UpdatePlacementPrefix(Player __instance, bool __0)
    {
        try
        {
            if (!Plugin.Debug || _lines >= 40 || __instance != Player.m_localPlayer
                || !K.InPocketBand(__instance.transform.position))
            {
                return;
            }
            // UpdatePlacement() runs every frame during build mode; the log is only about
            // the frame a place actually starts
            if (!ZInput.GetButtonDown("Attack") && !ZInput.GetButtonDown("JoyPlace"))
            {
                return;
            }
            Piece piece = __instance.GetSelectedPiece();
            if (piece == null || piece.GetComponent<Plant>() == null)
            {
                return;                       // non-plants log their own TryPlacePiece reach once
            }
            _lines++;
            if (!_ownersLogged)
            {
                _ownersLogged = true;
                Plugin.Diag("mods patching the click path: UpdatePlacement ["
                    + Owners(AccessTools.Method(typeof(Player), "UpdatePlacement"))
                    + "]; TryPlacePiece ["
                    + Owners(AccessTools.Method(typeof(Player), "TryPlacePiece")) + "]");
            }
            ItemDrop.ItemData right = _rightItem?.Invoke(__instance, null) as ItemDrop.ItemData;
            float need = right?.m_shared.m_attack != null ? right.m_shared.m_attack.m_attackStamina : 0f;
            // When a reflected field is missing, its value falls back to 0, so "since" becomes
            // the whole Time.time.
            float since = Time.time - (_lastUse != null ? (float)_lastUse.GetValue(__instance) : 0f);
            float delay = _delay != null ? (float)_delay.GetValue(__instance) : 0f;
            GameObject ghost = Access.Ghost(__instance);
            // With no placement cost the seeds are reported as fine whatever the inventory
            // holds.
            bool free = _noCost != null && (bool)_noCost.GetValue(__instance);
            Plugin.Diag("pocket planting click on '" + piece.name + "': takes input " + __0
                + ", build mode " + __instance.InPlaceMode()
                + ", build menu open " + Hud.IsPieceSelectionVisible()
                + ", in radial " + Hud.InRadial()
                + ", stamina ok " + __instance.HaveStamina(need) + " (needs " + need.ToString("0.#") + ")"
                + ", seeds ok " + (free || __instance.HaveRequirements(piece, Player.RequirementMode.CanBuild))
                + ", preview " + (ghost == null ? "NONE" : (ghost.activeSelf ? "shown" : "hidden"))
                + ", since last placement " + since.ToString("0.00") + " s (delay " + delay.ToString("0.00") + " s)"
                + ", tool " + (right != null ? right.m_shared.m_name : "none"));
        }
        catch (Exception e)
        {
            Plugin.Warn("pocket planting click log: " + e.Message);
            // After one failure the counter is pushed past the 40-line cap, which silences
            // this log from then on.
            _lines = 999;
        }
    }
}

// --- the pocket behaves like any interior: no rain/snow indoors, and the "blocked
//     from above" tooltip goes away for the pocket's ceiling --
internal static class Env
{
    private static readonly Collider[] _ceilingHits = new Collider[8];
    private static int _smallMask = -1;
    public static void CursorPostfix(Player __instance, ref bool __result, Vector3 __0)
    {
        // a non-trigger Default_small / vehicle collider named "ceiling" under the pocket
        // shell at the checked point turns the result off
        if (!__result || __instance != Player.m_localPlayer || !K.InPocketBand(__0) || !Cfg.RealCeiling.Value)
        {
            return;
        }
        // -1 marks a mask not yet computed. The layer lookup runs on the first call and is
        // then reused.
        if (_smallMask < 0)
        {
            _smallMask = LayerMask.GetMask("Default_small", "vehicle");
        }
        // Only 8 colliders within 0.06 of the checked point are looked at, and triggers are
        // ignored.
        int n = Physics.OverlapSphereNonAlloc(__0, 0.06f, _ceilingHits, _smallMask,
            QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            Collider c = _ceilingHits[i];
            if (c != null && c.gameObject.name == "ceiling"
                && c.GetComponentInParent<PocketShell>() != null)
            {
                __result = false;
                return;
            }
        }
    }

    public static void HaveRoofPostfix(WearNTear __instance, ref bool __result)
    {
        // This only turns a missing roof into a roof; a roof the game already found is never
        // taken away.
        if (!__result && Cfg.ClearWeather.Value && K.InPocketBand(__instance.transform.position))
        {
            __result = true;
        }
    }
}

// --- the floor cannot be carved away by tools, and the pocket is not diggable
internal static class TerrainBlock
{
    private static float _lastMsg;
    public static bool TerrainOpAwakePrefix(TerrainOp __instance)
    {
        if (!Cfg.TerrainBlock.Value || !K.InPocketBand(__instance.transform.position))
        {
            return true;
        }
        // The operation object is destroyed before it can act, and returning false skips its
        // Awake.
        UnityEngine.Object.Destroy(__instance.gameObject);
        Player p = Player.m_localPlayer;
        // The message shows at most once every 2 seconds, and only to a player within 20 of
        // the blocked spot.
        if (p != null && Time.time - _lastMsg > 2f
            && Vector3.Distance(p.transform.position, __instance.transform.position) < 20f)
        {
            _lastMsg = Time.time;
            p.Message(MessageHud.MessageType.Center, "The varcis floor can't be reshaped.");
        }
        return false;
    }
    public static bool DoOperationPrefix(Vector3 pos)
    {
        // Returning false skips the terrain operation at that position.
        return !Cfg.TerrainBlock.Value || !K.InPocketBand(pos);
    }
}

// Pickable.RPC_Pick reads Player.m_localPlayer.GetZDOID(), which has no player on a
// dedicated server. The transpiler replaces that read with a server-aware one
// (no local player => ZDOID.None).
internal static class PickFix
{
    internal static int Replaced;
    // `Player.m_localPlayer.GetZDOID()` -> CALL PickFix.SafeLocalPlayerZDOID() (same stack
    // effect: pushes the player's ZDOID)
    public static ZDOID SafeLocalPlayerZDOID()
    {
        // Unity's boolean test also treats a destroyed player object as absent, so this
        // returns ZDOID.None instead of reading from it.
        return Player.m_localPlayer ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
    }

    public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = new List<CodeInstruction>(instructions);
        FieldInfo localPlayer = AccessTools.Field(typeof(Player), nameof(Player.m_localPlayer));
        MethodInfo getZdoid = AccessTools.Method(typeof(Character), nameof(Character.GetZDOID));
        MethodInfo safe = AccessTools.Method(typeof(PickFix), nameof(SafeLocalPlayerZDOID));
        // This is reset on every transpile, so the count and the warning below describe only
        // this patching of RPC_Pick.
        Replaced = 0;
        // This stops one short of the end because each match needs the instruction after it.
        for (int i = 0; i < code.Count - 1; i++)
        {
            if (code[i].opcode != OpCodes.Ldsfld || !Equals(code[i].operand, localPlayer))
            {
                continue;
            }
            if (code[i + 1].opcode != OpCodes.Callvirt && code[i + 1].opcode != OpCodes.Call
                || !Equals(code[i + 1].operand, getZdoid))
            {
                continue;
            }
            // A static call with no arguments leaves the same one ZDOID on the stack as the
            // load-and-call pair it replaces, so the code after it sees the same stack.
            CodeInstruction call = new CodeInstruction(OpCodes.Call, safe);
            // The second slot becomes a nop rather than being removed, so the instruction
            // count stays the same and any label or block marker on it still has an
            // instruction to sit on.
            CodeInstruction nothing = new CodeInstruction(OpCodes.Nop);
            // keep any labels / exception-block markers on both slots
            call.labels = code[i].labels;
            call.blocks = code[i].blocks;
            nothing.labels = code[i + 1].labels;
            nothing.blocks = code[i + 1].blocks;
            code[i] = call;
            code[i + 1] = nothing;
            Replaced++;
        }
        // With no match the method body goes back untouched, and picking falls back to the
        // game's own read.
        if (Replaced == 0)
        {
            Plugin.Warn("server-owned crop picking fix: the expected Player.m_localPlayer.GetZDOID()"
                + " read wasn't found in Pickable.RPC_Pick; left unchanged");
        }
        else
        {
            Plugin.Log.LogDebug("TordaVik: Pickable.RPC_Pick: replaced " + Replaced + " local-player read(s)");
        }
        return code;
    }
}

// --- CROPS: growing, fertility and planting on Varcis Soil inside the pocket.
//     While a plant or cultivated-only piece is placed on soil, its ground/biome
//     requirements (and those of the placement ghost's copy) are relaxed for that one
//     placement try; the original flags are put back in a finalizer either way.
internal static class SoilPatches
{
    private struct Saved
    {
        public Piece Piece;
        public bool Ground;
        public bool Cultivated;
        public bool GroundPiece;
        public bool Vegetation;
        public Heightmap.Biome Biome;
    }

    private static readonly List<Saved> _savedList = new List<Saved>();
    private static Saved? _saved;
    private static readonly HashSet<string> _logged = new HashSet<string>();
    private static readonly RaycastHit[] _rayHits = new RaycastHit[16];
    [ThreadStatic] private static Plant _growing;

    // --- the ghost test ----------------------------------------------------------
    private static readonly FieldInfo _statusField =
        AccessTools.Field(typeof(Player), "m_placementStatus");
    private static readonly MethodInfo _setGhostValid =
        AccessTools.Method(typeof(Player), "SetPlacementGhostValid");
    private static FieldInfo _spaceMask;

    private static void Relax(Piece piece)
    {
        if (piece == null)
        {
            return;
        }
        // The flags are saved before any of them change, so the finalizer can put back exactly
        // what was there.
        _savedList.Add(new Saved
        {
            Piece = piece,
            Ground = piece.m_groundOnly,
            Cultivated = piece.m_cultivatedGroundOnly,
            GroundPiece = piece.m_groundPiece,
            Vegetation = piece.m_vegetationGroundOnly,
            Biome = piece.m_onlyInBiome,
        });
        piece.m_groundOnly = false;
        piece.m_groundPiece = false;
        piece.m_cultivatedGroundOnly = false;
        piece.m_vegetationGroundOnly = false;
        // a biome requirement is only lifted when it includes the pocket's biome
        if (piece.m_onlyInBiome != Heightmap.Biome.None
            && (piece.m_onlyInBiome & Cfg.PocketBiome.Value) != 0)
        {
            piece.m_onlyInBiome = Heightmap.Biome.None;
        }
    }

    internal static bool IsSoil(Collider c)
    {
        return c != null && c.GetComponentInParent<VarcisSoil>() != null;
    }

    // Is there a soil tile just under this point?
    internal static bool OnSoil(Vector3 pos)
    {
        // The ray starts 0.5 above the point and runs 1.2 down. At y = 10 it covers 10.5 down
        // to 9.3, so it still finds soil up to 0.7 below the point.
        int n = Physics.RaycastNonAlloc(pos + Vector3.up * 0.5f, Vector3.down, _rayHits, 1.2f,
            LayerMask.GetMask("piece", "piece_nonsolid"));
        for (int i = 0; i < n; i++)
        {
            if (IsSoil(_rayHits[i].collider))
            {
                return true;
            }
        }
        return false;
    }

    // The game's placement status names the reason it declared the ghost red; only the
    // biome and cultivated/dirt reasons are overridden, and only while the ghost sits on
    // a soil tile.
    public static void PlacementPostfix(Player __instance)
    {
        if (!Cfg.Soil.Value || __instance != Player.m_localPlayer
            || _statusField == null || !K.InPocketBand(__instance.transform.position))
        {
            return;
        }
        Piece piece = __instance.GetSelectedPiece();
        if (piece == null || (piece.GetComponent<Plant>() == null && !piece.m_cultivatedGroundOnly))
        {
            return;
        }
        // a tree on soil is left to the tree guard
        if (WagonGuard.IsTree(piece) && Cfg.NoTrees.Value)
        {
            return;
        }
        GameObject ghost = Access.Ghost(__instance);
        if (ghost == null || !ghost.activeSelf)
        {
            return;
        }
        // 8 = WrongBiome, 9 = NeedCultivated, 10 = NeedDirt
        int status = Convert.ToInt32(_statusField.GetValue(__instance));
        // Any other reason for a red ghost, such as a blocked spot, still stands.
        if (status != 8 && status != 9 && status != 10)
        {
            return;
        }
        if (!OnSoil(ghost.transform.position))
        {
            return;
        }
        if (_logged.Add(piece.name))
        {
            Plugin.Diag("soil: " + piece.name + " on Varcis Soil is allowed (the game said "
                + _statusField.GetValue(__instance) + ")");
        }
        // 0 = Valid
        _statusField.SetValue(__instance, Enum.ToObject(_statusField.FieldType, 0));
        // This recolours the ghost to match the status that was just overridden. It is skipped
        // when the method can't be found.
        _setGhostValid?.Invoke(__instance, new object[] { true });
    }

    // relaxes the ground requirements of a plant or cultivated-only piece aimed at soil
    public static void PlacementPrefix(Player __instance)
    {
        _saved = null;
        if (!Cfg.Soil.Value || __instance != Player.m_localPlayer
            || !K.InPocketBand(__instance.transform.position))
        {
            return;
        }
        Piece piece = __instance.GetSelectedPiece();
        if (piece == null)
        {
            return;
        }
        if (piece.GetComponent<Plant>() == null && !piece.m_cultivatedGroundOnly)
        {
            return;
        }
        // A piece with none of these restrictions has nothing to relax, so nothing is saved
        // either.
        if (!piece.m_groundOnly && !piece.m_groundPiece && !piece.m_cultivatedGroundOnly
            && !piece.m_vegetationGroundOnly && piece.m_onlyInBiome == Heightmap.Biome.None)
        {
            return;
        }
        // relax only where the aim sits on soil
        if (!Access.PieceRay(__instance, out Vector3 at, out Collider hit))
        {
            return;
        }
        // Either the collider that was hit belongs to soil, or soil lies just under the hit
        // point.
        if (!IsSoil(hit) && !OnSoil(at))
        {
            return;
        }
        if (_logged.Add(piece.name))
        {
            Plugin.Diag("soil: planting " + piece.name + " on Varcis Soil (relaxing"
                + " groundOnly=" + piece.m_groundOnly + ", groundPiece=" + piece.m_groundPiece
                + ", cultivatedOnly=" + piece.m_cultivatedGroundOnly + ", vegetationOnly=" + piece.m_vegetationGroundOnly
                + ", biome=" + piece.m_onlyInBiome + "; on the prefab and on the placement"
                + " preview, which is the copy the game actually checks)");
        }
        _saved = new Saved();
        Relax(piece);
        // the visible placement preview is its own Piece copy: relax that copy too
        // (unless it is the prefab itself)
        GameObject ghost = Access.Ghost(__instance);
        Piece gPiece = ghost != null ? ghost.GetComponent<Piece>() : null;
        // The ghost is skipped when it is the prefab itself, so no Piece is relaxed and saved
        // twice.
        if (gPiece != null && gPiece != piece)
        {
            Relax(gPiece);
        }
    }

    /// <summary>
    /// Harmony runs this whether or not the placement threw, so relaxed flags never outlive one
    /// placement try. Returning the exception unchanged passes it on instead of swallowing it.
    /// </summary>
    public static Exception PlacementFinalizer(Exception __exception)
    {
        // Each entry holds the flags as they were before Relax changed them, so restoring in
        // any order gives back the originals, for the prefab and for the ghost copy alike.
        foreach (Saved s in _savedList)
        {
            if (s.Piece == null)
            {
                continue;
            }
            s.Piece.m_groundOnly = s.Ground;
            s.Piece.m_cultivatedGroundOnly = s.Cultivated;
            s.Piece.m_groundPiece = s.GroundPiece;
            s.Piece.m_vegetationGroundOnly = s.Vegetation;
            s.Piece.m_onlyInBiome = s.Biome;
        }
        _savedList.Clear();
        _saved = null;
        return __exception;
    }

    // while the health pass runs on a plant in the pocket, the ground reads below answer
    // for the varcis soil
    public static void UpdateHealthPrefix(Plant __instance)
    {
        // Every health pass sets this field, in or out of the pocket, so a pass outside the
        // pocket never inherits an earlier plant. The finalizer clears it even when the pass
        // throws.
        _growing = Cfg.Soil.Value && K.InPocketBand(__instance.transform.position)
            ? __instance : null;
    }
    public static Exception UpdateHealthFinalizer(Exception __exception)
    {
        _growing = null;
        return __exception;
    }

    // the pocket's biome while a pocket plant is checked
    public static void GetBiomePostfix(ref Heightmap.Biome __result)
    {
        if (_growing != null)
        {
            __result = Cfg.PocketBiome.Value;
        }
    }

    // cultivated ground in the pocket means: on a soil tile
    public static void IsCultivatedPostfix(Vector3 worldPos, ref bool __result)
    {
        if (!Cfg.Soil.Value)
        {
            return;
        }
        if (_growing != null)
        {
            // During a pocket plant's health pass, the plant's own position is tested, not the
            // position the game asked about.
            __result = OnSoil(_growing.transform.position);
        }
        else if (K.InPocketBand(worldPos))
        {
            // Outside a health pass, only points in the pocket band are redirected to the soil
            // test.
            __result = OnSoil(worldPos);
        }
    }

    // Plant.m_destroyIfCantGrow is switched off for pocket plants during the grow pass,
    // so they aren't destroyed when a growth condition fails
    private static readonly FieldInfo _destroyIfCant =
        AccessTools.Field(typeof(Plant), "m_destroyIfCantGrow");
    private static Plant _growGuard;
    private static bool _savedDestroy;
    /// <summary>
    /// This is reset first, so the finalizer never restores a plant from an earlier pass.
    /// </summary>
    public static void GrowPrefix(Plant __instance)
    {
        _growGuard = null;
        if (!Cfg.Soil.Value || _destroyIfCant == null || !K.InPocketBand(__instance.transform.position))
        {
            return;
        }
        // The original value is kept only when it was true. In that case the guard is set, and
        // only then does the finalizer write the value back.
        _savedDestroy = (bool)_destroyIfCant.GetValue(__instance);
        if (!_savedDestroy)
        {
            return;
        }
        _destroyIfCant.SetValue(__instance, false);
        _growGuard = __instance;
    }
    public static Exception GrowFinalizer(Exception __exception)
    {
        if (_growGuard != null)
        {
            _destroyIfCant.SetValue(_growGuard, _savedDestroy);
            _growGuard = null;
        }
        return __exception;
    }
    // StaticPhysics fall height inside the pocket band is the object's own height
    public static bool FallHeightPrefix(StaticPhysics __instance, ref float __result)
    {
        if (!Cfg.Soil.Value)
        {
            return true;
        }
        Vector3 p = __instance.transform.position;
        if (!K.InPocketBand(p))
        {
            return true; // not a pocket object — the game decides
        }
        // With the fall height equal to the object's own height, the object has no distance to
        // fall.
        __result = p.y; // stays where it is
        return false;
    }
    // Plant.HaveGrowSpace inside the pocket: soil and shell colliders and pickables don't
    // count, other plants only count once they are healthy; vines within the vine radius
    // still block.
    private static readonly Collider[] _hits = new Collider[64];
    public static bool HaveGrowSpacePrefix(Plant __instance, ref bool __result)
    {
        if (!Cfg.Soil.Value || !K.InPocketBand(__instance.transform.position))
        {
            return true;
        }
        if (_spaceMask == null)
        {
            _spaceMask = AccessTools.Field(typeof(Plant), "m_spaceMask");
        }
        // m_spaceMask is read with a null instance because it is a static field. A missing
        // field or a zero mask hands the check back to the game.
        int mask = _spaceMask != null ? (int)_spaceMask.GetValue(null) : 0;
        if (mask == 0)
        {
            return true;
        }
        Vector3 p = __instance.transform.position;
        // Only the first 64 colliders found are looked at.
        int n = Physics.OverlapSphereNonAlloc(p, __instance.m_growRadius, _hits, mask);
        for (int i = 0; i < n; i++)
        {
            if (_hits[i].GetComponentInParent<VarcisSoil>() != null
                || _hits[i].GetComponentInParent<PocketShell>() != null)
            {
                continue;
            }
            // A Plant counts only when it sits on the collider's own object, while a Pickable
            // is found on any parent.
            Plant other = _hits[i].GetComponent<Plant>();
            if (other == null)
            {
                if (_hits[i].GetComponentInParent<Pickable>() == null)
                {
                    __result = false;
                    return false;
                }
            }
            else if (other != __instance
                && other.GetStatus() == Plant.Status.Healthy)
            {
                __result = false;
                return false;
            }
        }
        // Vines within the vine radius block whatever their health. A zero or negative radius
        // skips this test.
        if (__instance.m_growRadiusVines > 0f)
        {
            n = Physics.OverlapSphereNonAlloc(p, __instance.m_growRadiusVines, _hits, mask);
            for (int i = 0; i < n; i++)
            {
                if (_hits[i].GetComponentInParent<Vine>() != null)
                {
                    __result = false;
                    return false;
                }
            }
        }
        // Returning false skips the game's own check, so __result must always be set before
        // it.
        __result = true;
        return false;
    }
}
