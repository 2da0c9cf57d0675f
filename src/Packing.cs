/*
 * Client side of caravan packing: player actions (packing a wagon, using a crate, buying a
 * replacement from the trader) are checked locally and sent to the server as routed RPCs. The
 * server's answers then add, fill or remove crate items in the local inventory. The server's
 * caravan list arrives as one delimited string and fills _packed and Caravans, which drive
 * stale-crate removal, replacement eligibility, teleport refusal and map pins. Tick has to run
 * regularly: it fetches that list first, then times out unanswered unpacks, prunes stale crates
 * and reports which crates are held. The Prefix and Postfix methods, written as Harmony patches,
 * block crate use and teleports into packed caravans and treat positions in the pocket band as
 * sheltered for hives, windmills and cover checks.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace TordaVik;

// Packing a varcis away. A caravan (the varcis, its lox and its trailers) is packed by the server into a
// crate item, and using the crate asks the server to set the caravan up again in front of the player.
internal static class Packing
{
    /// <summary>
    /// Routed RPC names; a handler is found by matching these exact strings, so they have to be
    /// identical on server and clients.
    /// </summary>
    internal const string RpcPackReq      = "TordaVik_PackReq";
    internal const string RpcPackResp     = "TordaVik_PackResp";
    internal const string RpcUnpackReq    = "TordaVik_UnpackReq";
    internal const string RpcUnpackResp   = "TordaVik_UnpackResp";   // the server's word on what it did; the client removes the crate
    internal const string RpcReplaceReq   = "TordaVik_ReplaceReq";
    internal const string RpcReplaceResp  = "TordaVik_ReplaceResp";  // a replacement crate bound to the owner's lost caravan
    internal const string RpcRecoverReq   = "TordaVik_RecoverReq";
    internal const string RpcHolder        = "TordaVik_Holder";       // client -> server: the crates I'm carrying
    internal const string RpcPackedList    = "TordaVik_Caravans";
    internal const string RpcPackedListReq = "TordaVik_PackedListReq";
    internal const string RpcFx            = "TordaVik_Fx";           // packed Build effects
    internal const string RpcCaravanListReq = "TordaVik_CaravanListReq";

    /// <summary>
    /// Holds only records whose packed flag is set, so it is a subset of Caravans, and both are
    /// rebuilt together from each list.
    /// </summary>
    private static readonly Dictionary<int, Packed> _packed = [];   // packed caravans, by pid

    // Every caravan the server knows.
    internal static readonly Dictionary<int, Packed> Caravans = [];

    /// <summary>
    /// Time of the last pack request; RequestPack ignores clicks within 3 s of it, and RPC_PackResp
    /// sets it back to -100 so the next click goes through.
    /// </summary>
    private static float _packSentAt = -100f;

    /// <summary>
    /// RemoveStale leaves a crate alone for 20 s after this stamp, so a crate made before the next
    /// list shows its new serial is not taken for stale.
    /// </summary>
    private static readonly Dictionary<int, float> _fresh = [];   // pid -> Time when this client last made a crate for it
    private static int _unpackPid; // which crate we've asked the server about, while the answer is on its way
    private static int _unpackSerial;
    /// <summary>
    /// Time the pending unpack went out; UseCrate refuses repeats for 5 s, Tick reports no answer
    /// after 10 s, and -100 means nothing is pending.
    /// </summary>
    private static float _unpackSentAt = -100f;

    private const string SetupHint = "The caravan sets up 7 m in front of you: the varcis facing your right, the lox to its right and the trailers off to your left.";

    private static int _buyPid;                             // pid armed by BuyPrefix, consumed by BuyPostfix
    /// <summary>
    /// True once this server's caravan list has arrived; until then purchases are refused and blank
    /// crates can't find a lost caravan.
    /// </summary>
    private static bool _haveList;
    /// <summary>
    /// Earliest time AskList may send again.
    /// </summary>
    private static float _nextListAsk;

    private static int _replacePid;
    /// <summary>
    /// BindBlank refuses for 10 s after this; RPC_ReplaceResp sets it back to -100.
    /// </summary>
    private static float _replaceSentAt = -100f;

    /// <summary>
    /// Next times for the stale-crate check (every 5 s) and the holder report (every 30 s), both
    /// driven by Tick.
    /// </summary>
    private static float _nextStale;
    private static float _nextHolder;

    /// <summary>
    /// While set, TeleportPrefix lets every teleport through.
    /// </summary>
    internal static bool Bypass;
    /// <summary>
    /// While true, CoverPostfix and RoofPostfix leave the game's results untouched.
    /// </summary>
    private static bool _rawCover;

    /// <summary>
    /// Built lazily on first use in Clear; -1 means not built yet.
    /// </summary>
    private static int _blockMask = -1;
    /// <summary>
    /// Shared result buffer for the overlap queries in Clear, so at most 32 colliders are examined
    /// per footprint.
    /// </summary>
    private static readonly Collider[] _overlap = new Collider[32];
    /// <summary>
    /// Reads StoreGui's private selected trade item, which TradeItem compares against the crate
    /// prefab.
    /// </summary>
    private static readonly AccessTools.FieldRef<StoreGui, Trader.TradeItem> _selected = AccessTools.FieldRefAccess<StoreGui, Trader.TradeItem>("m_selectedItem");
    /// <summary>
    /// Consecutive stale sightings, keyed by pid*31+serial; keys not seen in the latest RemoveStale
    /// pass are dropped.
    /// </summary>
    private static readonly Dictionary<int, int> _staleSeen = [];
    /// <summary>
    /// At most 16 ray hits are examined per hive check; _beeMask is built lazily like _blockMask.
    /// </summary>
    private static readonly RaycastHit[] _beeHits = new RaycastHit[16];
    private static int _beeMask = -1;

    /// <summary>
    /// Binds every RPC name to its server-side or client-side handler, then drops any list held
    /// from before.
    /// </summary>
    internal static void RegisterRpcs(ZRoutedRpc r)
    {
        r.Register<ZDOID>(RpcPackReq, PocketServer.RPC_PackReq);
        r.Register<int, string, string, int>(RpcPackResp, RPC_PackResp);
        r.Register<int, int, ZPackage>(RpcUnpackReq, PocketServer.RPC_UnpackReq);
        r.Register<int, string, int, int>(RpcUnpackResp, RPC_UnpackResp);
        r.Register<int>(RpcReplaceReq, PocketServer.RPC_ReplaceReq);
        r.Register<int, string, string, int>(RpcReplaceResp, RPC_ReplaceResp);
        r.Register<int, ZPackage>(RpcRecoverReq, PocketServer.RPC_RecoverReq);
        r.Register<string>(RpcHolder, PocketServer.RPC_Holder);
        r.Register<string>(RpcPackedList, RPC_PackedList);
        r.Register(RpcPackedListReq, PocketServer.RPC_PackedListReq);
        r.Register(RpcCaravanListReq, PocketServer.RPC_CaravanListReq);
        r.Register<ZPackage>(RpcFx, RPC_Fx);
        r.Register<ZDOID>(Intake.RpcTarget, PocketServer.RPC_IntakeTarget);
        r.Register<string>(Intake.RpcTargetResp, Intake.RPC_TargetResp);

        _packed.Clear();   // a new server is a new list, and asking is free

        Caravans.Clear();
        _haveList = false;
        // A zero ask time lets the next Tick ask for the list at once.
        _nextListAsk = 0f;
    }

    private static void RPC_Fx(long sender, ZPackage z)
    {
        try
        {
            // Reads a point count and then at most 16 positions; any read failure is swallowed, so
            // a malformed package plays nothing.
            var pts = new System.Collections.Generic.List<Vector3>();
            int n = z.ReadInt();
            for (int i = 0; i < n && i < 16; i++) pts.Add(z.ReadVector3());
            Prefabs.PlayBuildFx(pts);
        }
        catch { }
    }

    /// <summary>
    /// Shows the main text at screen center and the optional detail at top left; does nothing
    /// without a local player.
    /// </summary>
    private static void Msg(string m, string detail = null)
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        p.Message(MessageHud.MessageType.Center, m);
        if (!string.IsNullOrEmpty(detail))
            p.Message(MessageHud.MessageType.TopLeft, detail);
    }

    /// <summary>
    /// Replaces both tables with the server's list and marks the list as received, even when the
    /// string is empty, which leaves no caravans.
    /// </summary>
    private static void RPC_PackedList(long sender, string s)
    {
        _packed.Clear();
        Caravans.Clear();
        _haveList = true;
        if (!string.IsNullOrEmpty(s))
            foreach (string part in s.Split(';'))
            {   // pid,packed,serial,by,minX,maxX,minZ,maxZ,placed,worldX,worldZ,creator,name
                // The limit of 13 keeps any commas inside the final name field; for example a
                // record ending in ",My, caravan" gives the Name "My, caravan". Records with fewer
                // fields or an unreadable pid are skipped, and other unreadable numbers stay 0.
                string[] f = part.Split(new[] { ',' }, 13);
                if (f.Length < 13) continue;
                if (!int.TryParse(f[0], out int pid)) continue;
                var g = new Packed { Pid = pid, IsPacked = f[1] == "1", Placed = f[8] == "1", Name = f[12] };
                int.TryParse(f[2], out g.Serial);
                long.TryParse(f[3], out g.By);
                float.TryParse(f[4], System.Globalization.NumberStyles.Float, K.Inv, out g.MinX);
                float.TryParse(f[5], System.Globalization.NumberStyles.Float, K.Inv, out g.MaxX);
                float.TryParse(f[6], System.Globalization.NumberStyles.Float, K.Inv, out g.MinZ);
                float.TryParse(f[7], System.Globalization.NumberStyles.Float, K.Inv, out g.MaxZ);
                float.TryParse(f[9], System.Globalization.NumberStyles.Float, K.Inv, out g.WX);
                float.TryParse(f[10], System.Globalization.NumberStyles.Float, K.Inv, out g.WZ);
                long.TryParse(f[11], out g.Creator);
                Caravans[pid] = g;
                if (g.IsPacked) _packed[pid] = g;
            }
        // Lets the map pins redraw from the new tables.
        MapPins.Changed();
    }

    // The caravan whose pocket covers this position, if any.
    internal static Packed CaravanAt(Vector3 pos)
    {
        // Positions outside the pocket band never match; inside it, the first caravan in
        // dictionary order whose X/Z rectangle contains the position is returned.
        if (!K.InPocketBand(pos)) return null;
        foreach (Packed q in Caravans.Values)
            if (q.Covers(pos, 0f)) return q;
        return null;
    }

    /// <summary>
    /// Like CaravanAt, but only packed caravans count, and their Label is handed back for messages.
    /// </summary>
    internal static bool InPackedCaravan(Vector3 pos, out string name)
    {
        name = null;
        if (!K.InPocketBand(pos)) return false;
        foreach (Packed q in _packed.Values)
            if (q.Covers(pos, 0f)) { name = q.Label; return true; }
        return false;
    }

    internal static void RequestPack(Player player, VarcisWagon wagon)
    {
        // The local checks run in order (server setting, interior id, ward access, wagon stopped,
        // lox not ridden, crate prefab) and stop at the first failure; only after all of them does
        // the wagon's ZDO id go to the server.
        if (!Cfg.Packing.Value)
        {
            Msg("Packing caravans is turned off on this server.");
            return;
        }
        ZDO zdo = wagon.ZdoPublic;
        // lv_pid stays 0 until the interior has been assigned, and no crate can be bound to a
        // caravan without it.
        if (zdo == null || zdo.GetInt("lv_pid", 0) <= 0)
        {
            Msg("The varcis isn't ready yet", "Its interior is still being prepared. Try again in a moment.");
            return;
        }
        if (!PrivateArea.CheckAccess(wagon.transform.position, 0f, true, false)) return;
        WagonDrive drive = wagon.GetComponent<WagonDrive>();
        if (drive != null && drive.Moving)
        {
            Msg("Wait for the wagon to stop.");
            return;
        }
        DraftLox lox = wagon.FindLox();
        if (lox != null && lox.Ridden)
        {
            Msg("Someone is driving the caravan.");
            return;
        }
        if (Crate.Prefab == null)
        {
            Msg("Packing is unavailable (the crate item couldn't be made; see the log).");
            return;
        }
        // A request less than 3 s old that has not been answered yet swallows the click silently.
        if (Time.time - _packSentAt < 3f) return;
        _packSentAt = Time.time;
        ZRoutedRpc.instance.InvokeRoutedRPC(VarcisClient.Server, RpcPackReq, zdo.m_uid);
    }

    private static ItemDrop.ItemData NewCrate(Payload pl, int serial)
    {
        // Copies the crate prefab's item data as a single item with fresh custom data, and
        // Crate.Fill then writes the payload and serial into it.
        ItemDrop.ItemData item = Crate.Prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = Crate.Prefab;
        item.m_stack = 1;
        item.m_customData = new Dictionary<string, string>();
        Crate.Fill(item, pl, serial);
        return item;
    }

    private static void GiveCrate(Player player, ItemDrop.ItemData item, string msg)
    {
        // Stamped before the crate enters the inventory so that the next RemoveStale pass already
        // sees it as fresh.
        _fresh[Crate.Pid(item)] = Time.time;
        if (player.GetInventory().AddItem(item))
        {
            Msg(msg);
            return;
        }
        Transform t = player.transform;
        // With a full inventory the crate is dropped 1 m in front of the player and 1 m up.
        ItemDrop.DropItem(item, 1, t.position + t.forward + Vector3.up, t.rotation);
        Msg(msg + " Your inventory is full, so the crate is on the ground at your feet.");
    }

    private static void RPC_PackResp(long sender, int ok, string msg, string data, int serial)
    {
        _packSentAt = -100f;                            // the server answered; a new pack request may go out
        Player p = Player.m_localPlayer;
        // Any other code is a refusal, and the server's text is shown as it stands.
        if (ok != 1) { Msg(msg); return; }
        Payload pl = Payload.FromBase64(data);
        if (p == null || pl == null)
        {
            // The server has already packed the caravan, so this crate is lost; the message points
            // to the replacement and recovery routes.
            Plugin.Warn("packed caravan: the server packed it but the crate couldn't be made here (" + (p == null ? "no player" : "bad data") + "); Haldor sells a replacement, or an admin can use caravan_recover");
            return;
        }
        GiveCrate(p, NewCrate(pl, serial), msg);
        Plugin.Diag("packed caravan " + pl.Pid + " ('" + pl.Name + "', " + pl.Cars.Count + " trailer(s)) into a crate (crate " + serial + ")");
    }

    // Using the item: a crate not yet bound to a caravan asks for a replacement; otherwise it sets the caravan up.
    internal static void UseCrate(Player player, ItemDrop.ItemData item)
    {
        int pid = Crate.Pid(item);
        // A pid of 0 or less marks a blank crate that isn't bound to a caravan yet.
        if (pid <= 0) { BindBlank(player, item); return; }
        if (K.InPocketBand(player.transform.position))
        {
            Msg("A caravan can't be set up inside a Varcis.");
            return;
        }

        // A request under 5 s old is still waiting for its answer.
        if (Time.time - _unpackSentAt < 5f) { Msg("Setting the caravan up…"); return; }
        if (player.IsAttached() || player.InPlaceMode() || player.IsSwimming() || !player.IsOnGround())
        {
            Msg("Stand on solid ground to set the caravan up.");
            return;
        }
        // Where it goes: 7 m out from you, the lox at the varcis's hitch and the trailers in a row behind it.
        // Every footprint has to clear before anything is asked of the server.
        Payload pl = Payload.FromBase64(item.m_customData != null && item.m_customData.TryGetValue("lv_data", out string data) ? data : "");
        int trailers = pl != null ? pl.Cars.Count : 0;
        if (!Layout(player, trailers, out List<(Vector3 pos, Quaternion rot)> poses, out string why))
        {
            Msg("No room: " + why, SetupHint);
            return;
        }
        // The ward check uses the varcis spot only.
        if (!PrivateArea.CheckAccess(poses[0].pos, 0f, true, false)) return;

        // Package order: varcis pose, lox pose, trailer count (poses minus the first two), then
        // one pose per trailer.
        var z = new ZPackage();
        z.Write(poses[0].pos);
        z.Write(poses[0].rot);
        z.Write(poses[1].pos);
        z.Write(poses[1].rot);
        z.Write(poses.Count - 2);
        for (int i = 2; i < poses.Count; i++) { z.Write(poses[i].pos); z.Write(poses[i].rot); }
        _unpackPid = pid;                               // removed locally when (and only when) the server says it got them
        _unpackSerial = Crate.Serial(item);
        _unpackSentAt = Time.time;
        ZRoutedRpc.instance.InvokeRoutedRPC(VarcisClient.Server, RpcUnpackReq, pid, _unpackSerial, z);

    }

    /// <summary>
    /// Fills poses with the varcis at index 0, the lox at 1 and then one entry per trailer, and
    /// returns Clear's verdict; poses stays filled even when the check fails.
    /// </summary>
    internal static bool Layout(Player player, int cars, out List<(Vector3 pos, Quaternion rot)> poses, out string why)
    {
        poses = [];
        why = null;
        Vector3 fwd = player.transform.forward;
        fwd.y = 0f;
        // Looking straight up or down leaves almost no horizontal facing, so world forward is used
        // instead.
        if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
        fwd.Normalize();
        // A horizontal direction at right angles to the facing; the varcis yaw looks along it, and
        // the trailers are stepped along it.
        Vector3 side = -Vector3.Cross(Vector3.up, fwd);
        Quaternion yaw = Quaternion.LookRotation(side);
        Vector3 origin = player.transform.position + fwd * 7f;
        (Vector3 pos, Quaternion rot) wagon = Settle(origin, yaw);
        poses.Add(wagon);
        // The hitch offset is turned by the wagon yaw, and the lox is then snapped to the ground
        // when a height is known.
        Vector3 lox = wagon.pos + yaw * VarcisWagon.Hitch;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(lox, out float ground))
            lox.y = ground;
        // The lox faces the opposite way to the varcis.
        poses.Add((lox, yaw * Quaternion.Euler(0f, 180f, 0f)));
        Vector3 at = wagon.pos;
        // Trailer spacing starts from the unsnapped origin height, and each trailer then settles
        // on its own.
        at.y = origin.y;
        // Distance along side from the varcis's rear to the first trailer's front plus the gap;
        // for example, a rear at -2.5, a gap of 1 and a front at 2 give -3.5, one row behind.
        float step = Prefabs.WagonRearZ + Cfg.TrailerGap.Value - Prefabs.TrailerFrontZ;
        for (int n = 0; n < cars; n++)
        {
            at += side * step;
            (Vector3 pos, Quaternion rot) pose = Settle(at, yaw);
            poses.Add(pose);
            // The next trailer is measured from where this one actually settled.
            at = pose.pos;
            // From the second trailer on, the trailer's own rear replaces the wagon's rear.
            step = Prefabs.TrailerRearZ + Cfg.TrailerGap.Value - Prefabs.TrailerFrontZ;
        }
        return Clear(poses, out why);
    }

    /// <summary>
    /// Snaps the height to the ground when the zone system can tell it, then lets
    /// WagonDrive.SettleAt adjust the position by ref and supply the tilted rotation.
    /// </summary>
    private static (Vector3 pos, Quaternion rot) Settle(Vector3 origin, Quaternion yaw)
    {
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(origin, out float ground))
            origin.y = ground;
        WagonDrive.SettleAt(null, ref origin, yaw, out Quaternion rot);
        return (origin, rot);
    }

    /// <summary>
    /// Tries the hover name, then the piece name, both localized; on an exception or no name it
    /// falls back to the object name without "(Clone)" and with underscores turned into spaces.
    /// </summary>
    private static string Hover(Collider c)
    {
        try
        {
            string name = c.GetComponentInParent<Hoverable>()?.GetHoverName();
            if (!string.IsNullOrEmpty(name)) return Localization.instance.Localize(name);
            Piece piece = c.GetComponentInParent<Piece>();
            if (piece != null) return Localization.instance.Localize(piece.m_name);
        }
        catch { }
        GameObject go = c.attachedRigidbody != null ? c.attachedRigidbody.gameObject : c.transform.root.gameObject;
        return go.name.Replace("(Clone)", "").Replace('_', ' ').Trim();
    }

    /// <summary>
    /// Checks each pose in list order for water, pocket band, slope and overlap, and stops at the
    /// first failure with a reason that names the part.
    /// </summary>
    private static bool Clear(List<(Vector3 pos, Quaternion rot)> poses, out string why)
    {
        why = null;
        if (_blockMask < 0)
            _blockMask = LayerMask.GetMask("Default", "static_solid", "piece", "vehicle");
        // 30 is used as the water level when no zone system exists.
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        Vector3 half = Prefabs.WagonHalfExtents;
        for (int i = 0; i < poses.Count; i++)
        {
            Vector3 pos = poses[i].pos;
            Quaternion rot = poses[i].rot;
            string what = i == 0 ? "The varcis" : i == 1 ? "The lox" : "Trailer " + (i - 1);
            // A pose more than 0.3 m below the water surface is refused.
            if (pos.y < water - 0.3f)
            {
                why = what + " would stand in water";
                return false;
            }
            if (K.InPocketBand(pos))
            {
                why = "Can't set up inside a Varcis";
                return false;
            }
            // The lox is skipped because its rotation is pure yaw and so never tilts.
            if (i != 1 && Vector3.Angle(rot * Vector3.up, Vector3.up) > 22f)
            {
                why = "Too steep for " + what.ToLowerInvariant();
                return false;
            }
            int hits;
            if (i == 1)
                hits = Physics.OverlapSphereNonAlloc(pos + Vector3.up * 1.3f, 0.9f, _overlap, _blockMask, QueryTriggerInteraction.Ignore);
            else
            {
                // Trailers are tested with the wagon's box too, shrunk to 90 % across and lowered
                // by 0.35 m in half-height (at least 0.3), with its bottom 0.5 m above the ground
                // so that small bumps don't count.
                var box = new Vector3(half.x * 0.9f, Mathf.Max(0.3f, half.y - 0.35f), half.z * 0.9f);
                hits = Physics.OverlapBoxNonAlloc(pos + rot * new Vector3(Prefabs.WagonCenterLocal.x, 0f, Prefabs.WagonCenterLocal.z) + rot * Vector3.up * (box.y + 0.5f),
                    box, _overlap, rot, _blockMask, QueryTriggerInteraction.Ignore);
            }
            for (int k = 0; k < hits; k++)
            {
                Collider col = _overlap[k];
                // Terrain, characters and loose dropped items never block.
                if (col == null || col.GetComponentInParent<Heightmap>() != null || col.GetComponentInParent<Character>() != null) continue;
                if (col.attachedRigidbody != null && col.GetComponentInParent<ItemDrop>() != null) continue;
                // The first blocking collider ends the check, and its readable name goes to the
                // player while the raw name and layer go to the log.
                why = what + " would hit " + Hover(col);
                Plugin.Diag("unpack blocked: " + what + " at " + K.V(pos) + " overlaps " + col.name + " (layer " + LayerMask.LayerToName(col.gameObject.layer) + ")");
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Code 0 means the server did nothing and the crate stays; any other code removes the crate
    /// with this pid and serial, and code 2 is also logged as out of date.
    /// </summary>
    private static void RPC_UnpackResp(long sender, int code, string msg, int pid, int serial)
    {
        _unpackSentAt = -100f;
        Player p = Player.m_localPlayer;
        Msg(msg);
        if (p == null || code == 0) return;
        RemoveCrate(p, pid, serial);
        if (code == 2)
            Plugin.Diag("packed caravan " + pid + ": crate " + serial + " is out of date (" + msg + "); removed it");
    }

    /// <summary>
    /// Removes only the first crate with this pid and serial.
    /// </summary>
    private static void RemoveCrate(Player player, int pid, int serial)
    {
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            if (Crate.Is(item) && Crate.Pid(item) == pid && Crate.Serial(item) == serial)
            {
                player.GetInventory().RemoveItem(item);
                return;
            }
    }

    private static bool Holding(Player player, int pid, int serial)
    {
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            if (Crate.Is(item) && Crate.Pid(item) == pid && Crate.Serial(item) == serial)
                return true;
        return false;
    }

    // A caravan this player packed whose crate they no longer carry.
    private static int LostCaravan(Player player)
    {
        // Returns the first match in dictionary order, or 0 when every caravan this player packed
        // has its current crate in the inventory.
        long me = player.GetPlayerID();
        foreach (KeyValuePair<int, Packed> kv in _packed)
            if (kv.Value.By == me && !Holding(player, kv.Key, kv.Value.Serial))
                return kv.Key;
        return 0;
    }

    /// <summary>
    /// Returning false cancels the purchase; items other than the crate buy normally. _buyPid is
    /// cleared first so that an earlier armed pid can't leak into this purchase.
    /// </summary>
    public static bool BuyPrefix(StoreGui __instance)
    {
        _buyPid = 0;
        TradeItem(__instance, out bool isCrate);
        if (!isCrate) return true;
        Player p = Player.m_localPlayer;
        if (p == null) return false;
        if (!_haveList)
        {
            AskList();
            Msg("Haldor is checking his records — try again in a moment.");
            return false;
        }
        int pid = LostCaravan(p);
        if (pid == 0)
        {
            Msg("You haven't lost a caravan", "Haldor only sells a replacement for a crate you packed and no longer have.");
            return false;
        }
        // Arming the pid lets the purchase go ahead and leaves the binding to BuyPostfix.
        _buyPid = pid;
        return true;
    }

    /// <summary>
    /// Runs only after an armed purchase; it finds a crate with pid 0 and asks the server to bind
    /// it, and with no such crate nothing is sent.
    /// </summary>
    public static void BuyPostfix(StoreGui __instance)
    {
        if (_buyPid == 0) return;
        int pid = _buyPid;
        _buyPid = 0;
        Player p = Player.m_localPlayer;
        if (p == null) return;
        foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            if (Crate.Is(item) && Crate.Pid(item) == 0)
            {
                SendReplace(pid);
                return;
            }
    }

    /// <summary>
    /// An exception while reading the selection leaves isCrate false, so the purchase is handled as
    /// an ordinary trade.
    /// </summary>
    private static void TradeItem(StoreGui gui, out bool isCrate)
    {
        isCrate = false;
        try
        {
            Trader.TradeItem t = _selected.Invoke(gui);
            isCrate = t != null && t.m_prefab != null && Crate.Prefab != null && t.m_prefab.gameObject.name == Crate.PrefabName;
        }
        catch { }
    }

    private static void SendReplace(int pid)
    {
        // The send time starts BindBlank's 10 s guard.
        _replacePid = pid;
        _replaceSentAt = Time.time;
        ZRoutedRpc.instance.InvokeRoutedRPC(VarcisClient.Server, RpcReplaceReq, pid);
    }

    /// <summary>
    /// Using a blank crate retries the binding for this player's lost caravan, which needs the
    /// list; otherwise the crate is simply called empty.
    /// </summary>
    private static void BindBlank(Player player, ItemDrop.ItemData item)
    {
        if (Time.time - _replaceSentAt < 10f)
        {
            Msg("Haldor is still packing your crate…");
            return;
        }
        int pid = _haveList ? LostCaravan(player) : 0;
        if (pid == 0)
        {
            Msg("This crate is empty.");
            return;
        }
        SendReplace(pid);
    }

    /// <summary>
    /// Success needs ok 1 and a readable payload: the first blank crate is then swapped for a
    /// filled one. On failure that blank is taken back and the configured price refunded in coins,
    /// dropped at the player if the inventory is full.
    /// </summary>
    private static void RPC_ReplaceResp(long sender, int ok, string msg, string data, int serial)
    {
        _replaceSentAt = -100f;
        Player p = Player.m_localPlayer;
        if (p == null) return;
        ItemDrop.ItemData blank = null;
        foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            if (Crate.Is(item) && Crate.Pid(item) == 0)
            {
                blank = item;
                break;
            }
        Payload pl = ok == 1 ? Payload.FromBase64(data) : null;
        if (pl == null)
        {
            Msg(msg);
            if (blank != null)
            {
                // The replacement fell through: take the blank crate back and refund its price.
                p.GetInventory().RemoveItem(blank);
                ItemDrop coins = ObjectDB.instance?.GetItemPrefab("Coins")?.GetComponent<ItemDrop>();
                // No refund is given when the price is 0 or no coin prefab is found.
                if (coins != null && Cfg.ReplacementPrice.Value > 0)
                {
                    ItemDrop.ItemData refund = coins.m_itemData.Clone();
                    refund.m_dropPrefab = coins.gameObject;
                    refund.m_stack = Cfg.ReplacementPrice.Value;
                    if (!p.GetInventory().AddItem(refund))
                        ItemDrop.DropItem(refund, refund.m_stack, p.transform.position + Vector3.up, Quaternion.identity);
                }
            }
            return;
        }
        if (blank != null) p.GetInventory().RemoveItem(blank);
        GiveCrate(p, NewCrate(pl, serial), msg);
        Plugin.Diag("replacement crate for caravan " + pl.Pid + " ('" + pl.Name + "'), crate " + serial);
    }

    private static void AskList()
    {
        // Sends at most one list request every 20 s.
        if (ZRoutedRpc.instance == null || Time.time < _nextListAsk) return;
        _nextListAsk = Time.time + 20f;
        ZRoutedRpc.instance.InvokeRoutedRPC(VarcisClient.Server, RpcPackedListReq);
    }

    /// <summary>
    /// Steps run in order: ask for the list and stop until it has arrived, time out an unanswered
    /// unpack after 10 s, check for stale crates every 5 s, and report held crates every 30 s.
    /// </summary>
    internal static void Tick()
    {
        Player p = Player.m_localPlayer;
        if (p == null || ZRoutedRpc.instance == null || ZNet.instance == null) return;
        if (!_haveList)
        {
            AskList();
            return;
        }
        float now = Time.time;
        if (_unpackSentAt > 0f && now - _unpackSentAt > 10f)
        {
            _unpackSentAt = -100f;
            Msg("No answer from the server", "The crate is still in your inventory. Try again.");
        }
        if (now >= _nextStale)
        {
            _nextStale = now + 5f;
            RemoveStale(p);
        }
        // Tell the server which crates this client holds.
        if (now >= _nextHolder)
        {
            _nextHolder = now + 30f;
            var sb = new System.Text.StringBuilder();
            // The report is "pid:serial" pairs joined by commas, for example "5:2,9:1"; blank
            // crates are left out.
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
                if (Crate.Is(item) && Crate.Pid(item) > 0)
                    sb.Append(sb.Length > 0 ? "," : "").Append(Crate.Pid(item)).Append(':').Append(Crate.Serial(item));
            // Nothing is sent when no bound crate is held.
            if (sb.Length > 0)
                ZRoutedRpc.instance.InvokeRoutedRPC(VarcisClient.Server, RpcHolder, sb.ToString());
        }
    }

    // A crate whose caravan is no longer packed, or was packed again into a newer crate, is removed once it
    // has been seen stale twice in a row.
    private static void RemoveStale(Player player)
    {
        Inventory inv = player.GetInventory();
        var seen = new HashSet<int>();
        // Iterates over a copy because items are removed inside the loop.
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
        {
            if (!Crate.Is(item)) continue;
            int pid = Crate.Pid(item);
            int serial = Crate.Serial(item);
            if (pid <= 0) continue;
            // Crates made in the last 20 s are skipped.
            if (_fresh.TryGetValue(pid, out float made) && Time.time - made < 20f) continue;
            bool listed = _packed.TryGetValue(pid, out Packed q);
            // A crate is current when its caravan is listed as packed with a serial no newer than
            // the crate's; anything else counts as stale.
            if (listed && q.Serial <= serial) continue;
            // For example, pid 5 with serial 2 gives the key 157.
            int key = pid * 31 + serial;
            seen.Add(key);
            _staleSeen.TryGetValue(key, out int count);
            // The first sighting only counts; the crate goes on the second consecutive pass, about
            // 5 s later at Tick's pace.
            if (count + 1 < 2)
            {
                _staleSeen[key] = count + 1;
                continue;
            }
            inv.RemoveItem(item);
            string name = Crate.Name(item);
            Msg("The crate for " + (string.IsNullOrEmpty(name) ? "Varcis" : name) + " is empty",
                q != null ? "It was replaced by a newer crate." : "The caravan was set up again.");
            Plugin.Diag("packed caravan " + pid + ": removed out-of-date crate " + serial + " from the inventory");
        }
        // Counts for crates that were not stale in this pass are dropped, so sightings have to be
        // consecutive.
        var gone = new List<int>();
        foreach (int key in _staleSeen.Keys)
            if (!seen.Contains(key)) gone.Add(key);
        foreach (int key in gone) _staleSeen.Remove(key);
    }

    public static bool UseItemPrefix(Humanoid __instance, ItemDrop.ItemData item)
    {
        // Only the local player's crates are handled here, and their normal use is always
        // suppressed, even when UseCrate throws.
        if (!Crate.Is(item) || __instance is not Player player || player != Player.m_localPlayer) return true;
        try
        {
            UseCrate(player, item);
        }
        catch (Exception e)
        {
            Plugin.Error("packed caravan: using the crate failed: " + e);
        }
        return false;
    }

    /// <summary>
    /// Refuses a local teleport whose target lies inside a packed caravan, setting the result to
    /// false and skipping the original method.
    /// </summary>
    public static bool TeleportPrefix(Player __instance, Vector3 pos, ref bool __result)
    {
        if (Bypass || __instance != Player.m_localPlayer || !Cfg.Packing.Value) return true;
        if (!InPackedCaravan(pos, out string name)) return true;
        Msg(name + " is packed in a crate", "That way leads into a packed caravan. It can't be reached until the caravan is set up again.");
        Plugin.Diag("teleport to " + K.V(pos) + " refused: it's inside packed caravan '" + name + "'");
        __result = false;
        return false;
    }

    // A hive inside a pocket has free space unless something other than itself or the shell is above it.
    public static bool BeeSpacePrefix(Beehive __instance, ref bool __result)
    {
        Vector3 from = __instance.m_coverPoint != null ? __instance.m_coverPoint.position : __instance.transform.position + Vector3.up;
        // Hives outside the band, or with no maximum cover, keep the game's own check.
        if (!K.InPocketBand(from) || __instance.m_maxCover <= 0f) return true;
        if (_beeMask < 0)
            _beeMask = LayerMask.GetMask("Default", "static_solid", "piece", "piece_nonsolid");
        // Casts up to 30 m straight up from 0.3 m above the cover point; hits on the hive's own
        // children or on a pocket shell are ignored, and any other hit means no free space.
        int hits = Physics.RaycastNonAlloc(from + Vector3.up * 0.3f, Vector3.up, _beeHits, 30f, _beeMask, QueryTriggerInteraction.Ignore);
        __result = true;
        for (int i = 0; i < hits; i++)
        {
            Collider col = _beeHits[i].collider;
            if (col == null || col.transform.IsChildOf(__instance.transform) || col.GetComponentInParent<PocketShell>() != null) continue;
            __result = false;
            break;
        }
        // The original check is always skipped once the hive is in the band.
        return false;
    }

    public static void BeeBiomePostfix(Beehive __instance, ref bool __result)
    {
        // Inside the band a failed biome check is turned into a pass.
        if (!__result && K.InPocketBand(__instance.transform.position))
            __result = true;
    }

    // A windmill inside a pocket gets no cover, so the pocket's shelter doesn't stop it...
    public static void WindmillCoverPostfix(Windmill __instance, ref float ___m_cover)
    {
        if (Cfg.Windmills.Value && K.InPocketBand(__instance.transform.position))
            ___m_cover = 0f;
    }

    // ...and runs at no less than the set share of full wind; a stronger real wind still counts.
    public static void WindmillPowerPostfix(Windmill __instance, ref float __result)
    {
        if (Cfg.Windmills.Value && K.InPocketBand(__instance.transform.position))
            __result = Mathf.Max(__result, Cfg.WindmillPower.Value);
    }

    /// <summary>
    /// Harmony fills __0, __1 and __2 with the patched method's first three arguments, used here as
    /// the position, the cover amount and the roof flag; in the band, with shelter on, they become
    /// full cover under a roof.
    /// </summary>
    public static void CoverPostfix(Vector3 __0, ref float __1, ref bool __2)
    {
        if (_rawCover || !Cfg.Sheltered.Value || !K.InPocketBand(__0)) return;
        __1 = 1f;
        __2 = true;
    }

    /// <summary>
    /// With shelter on, a position in the band always counts as roofed.
    /// </summary>
    public static void RoofPostfix(Vector3 __0, ref bool __result)
    {
        if (!_rawCover && Cfg.Sheltered.Value && K.InPocketBand(__0))
            __result = true;
    }

    /// <summary>
    /// One caravan record parsed from the server list; Pid is the key in both tables, and the
    /// min/max fields give the pocket's X/Z rectangle.
    /// </summary>
    internal sealed class Packed
    {
        internal int Pid;
        internal int Serial;
        internal bool IsPacked;
        internal bool Placed;
        internal long By;
        internal long Creator;
        internal float MinX;
        internal float MaxX;
        internal float MinZ;
        internal float MaxZ;
        internal float WX;
        internal float WZ;
        internal string Name;

        /// <summary>
        /// Falls back to "Varcis" when the name is empty.
        /// </summary>
        internal string Label => !string.IsNullOrEmpty(Name) ? Name : "Varcis";

        /// <summary>
        /// Inclusive X/Z bounds test that ignores height; margin widens every side, for example 1
        /// turns MinX 10 into 9.
        /// </summary>
        internal bool Covers(Vector3 p, float margin = 0f)
            => p.x >= MinX - margin && p.x <= MaxX + margin && p.z >= MinZ - margin && p.z <= MaxZ + margin;
    }
}
