/*
 * Keeps the server-side state of caravan pockets: interior rooms far from play that belong to a
 * wagon, plus the trailers that add rooms or carry passengers and repair stations. Tick drives
 * everything. Every few seconds Scan rebuilds the Pockets dictionary from shell, wagon, room and
 * trailer ZDOs, with a full prefab query every 30 s and a cheaper re-resolve of cached ids in
 * between. It then links rooms and trailers, sets doorway keys, counts contents and broadcasts a
 * packed-caravan list; intake moving and repair-station checks run on their own timers once a
 * first scan has finished. The RPC handlers for linking, packing, unpacking, recovering,
 * replacing, exiting, goto and the admin lists read and change the same Pockets and cached lists,
 * so they act only when Ready holds. Lasting state lives in the ZDO keys prefixed lv_; every
 * static collection is a cache that Stop clears and the scans refill.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace TordaVik
{
    internal static class PocketServer
    {
        /// <summary>
        /// A snapshot of one pocket that Scan builds anew each cycle from its shell ZDO; only
        /// OrphanEmptyScans is carried over from the previous snapshot, which Scan keeps in its
        /// previous dictionary.
        /// </summary>
        internal sealed class Pocket
        {
            /// <summary>
            /// Positive id read from lv_pid; the shell, wagon, rooms and trailers of one caravan
            /// are joined only by this number, and 0 means not assigned.
            /// </summary>
            internal int Pid;
            internal ZDO Shell;
            /// <summary>
            /// The shell's position; the standard rooms' extent, zones and doorway faces are all
            /// derived from it together with RoomSize.
            /// </summary>
            internal Vector3 Center;
            /// <summary>
            /// Even size from Layout.EvenRoomSize of the shell's lv_rs, which defaults to 24 when
            /// the key is missing.
            /// </summary>
            internal float RoomSize;
            /// <summary>
            /// Persisted on the shell as lv_wagon, and used to pick the real wagon when several
            /// wagons claim the same pid.
            /// </summary>
            internal ZDOID WagonId;
            /// <summary>
            /// Cached wagon; WagonFor accepts it only while it is valid, has the wagon prefab and
            /// still carries this pid.
            /// </summary>
            internal ZDO WagonZdo;
            /// <summary>
            /// Set by Count: persistent objects inside the main rooms, leaving out the shell and
            /// players; Pieces is the part of them with a nonzero creator.
            /// </summary>
            internal int Stuff;
            internal int Pieces;
            internal int Players;        // the varcis's own rooms only
            /// <summary>
            /// Consecutive full scans that found no wagon and an empty pocket; at 2 the pocket is
            /// removed.
            /// </summary>
            internal int OrphanEmptyScans;
            /// <summary>
            /// Players of the main rooms plus each room's last counted Players, so CountRoom must
            /// run before Count for this to be current.
            /// </summary>
            internal int AllPlayers;
            /// <summary>
            /// Read live from the shell, so it changes as soon as pack or unpack sets lv_packed,
            /// without waiting for a rescan.
            /// </summary>
            internal bool Packed {
                get { return Shell != null && Shell.GetBool("lv_packed", false); }
            }
            /// <summary>
            /// Zones covering the main rooms with a margin; ScanRooms and RPC_LinkReq append the
            /// rooms' zones, so object searches over this list cover the whole caravan.
            /// </summary>
            internal readonly List<Vector2s> Zones = new List<Vector2s>();
            internal readonly List<Room> Rooms = new List<Room>();
        }

        /// <summary>
        /// One trailer room, rebuilt each scan from a room ZDO and joined to its trailer by lv_pid
        /// and lv_room.
        /// </summary>
        internal sealed class Room
        {
            internal ZDO Zdo;
            /// <summary>
            /// lv_room of the room ZDO; ids start at 1, 0 means no room, and a new room gets the
            /// highest id plus 1.
            /// </summary>
            internal int RoomId;
            internal Vector3 Center;
            internal float Size;
            /// <summary>
            /// Width of the corridor west of the room that ApplyLayout fills in when the room
            /// doesn't touch the one before it; RoomZones and RoomLayout.Contains extend west by
            /// it.
            /// </summary>
            internal float Corridor;
            /// <summary>
            /// RPC_LinkReq sets Large and Side from the same flag, so a large room sits beside the
            /// standard row rather than in it.
            /// </summary>
            internal bool Large;
            internal bool Side;
            /// <summary>
            /// The linked trailer's ZDO; null after a scan means no trailer claims this room any
            /// more.
            /// </summary>
            internal ZDO Trailer;
            internal int Stuff;
            internal int Pieces;
            internal int Players;
            internal int OrphanEmptyScans;
            /// <summary>
            /// West includes the 0.5 m wall but East doesn't: Center.x 100 and Size 24 give West
            /// 87.5 and East 112, so a next room centred at 124.5 has West 112 and abuts exactly.
            /// </summary>
            internal float West { get { return Center.x - Size * 0.5f - 0.5f; } }
            internal float East { get { return Center.x + Size * 0.5f; } }
        }

        /// <summary>
        /// Time of the last ownership request per ZDO, so Own asks a given owner at most once every
        /// 2 s.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> _asked = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Shared scratch lists: ZoneObjects and CollectPrefab clear them, so a caller must finish
        /// iterating before anything it calls reuses the same list (LoxFor, RemoveGroundCrates and
        /// ScanCrates all use _scratch).
        /// </summary>
        static readonly List<ZDO> _intakeTmp = new List<ZDO>();
        static readonly List<ZDO> _scratch = new List<ZDO>();
        /// <summary>
        /// Collects every intake destination inside the pocket: drawers and plates that
        /// IntakeMover.Kind reports as locked to a non-empty item, and plain persistent Container
        /// pieces. The seen set keeps an object from being listed twice.
        /// </summary>
        static List<Dest> Destinations(Pocket p)
        {
            var list = new List<Dest>();
            var seen = new HashSet<ZDOID>();
            foreach (var zone in p.Zones)
            {
                ZoneObjects(zone, _intakeTmp);
                foreach (var z in _intakeTmp)
                {
                    // Non-persistent objects are skipped, since only saved objects can keep what
                    // is put into them.
                    if (z == null || !z.IsValid() || !z.Persistent || !seen.Add(z.m_uid)) continue;
                    var pos = z.GetPosition();
                    if (!K.InPocketBand(pos) || !InPocket(p, pos)) continue;
                    var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                    if (prefab == null) continue;
                    // A drawer or plate that isn't locked to an item is dropped here, not treated
                    // as an ordinary chest further down.
                    if (IntakeMover.Kind(z, prefab, out var plate, out var item))
                    {
                        if (!string.IsNullOrEmpty(item)) list.Add(new Dest { Z = z, Drawer = !plate, Plate = plate, Item = item });
                        continue;
                    }
                    var c = prefab.GetComponent<Container>();
                    // The exact type test excludes Container subclasses. Tombstones, carts,
                    // non-pieces, private chests and containers of zero size never receive intake.
                    if (c == null || c.GetType() != typeof(Container) || prefab.GetComponent<Piece>() == null || prefab.GetComponent<TombStone>() != null || prefab.GetComponent<Vagon>() != null || c.m_privacy == Container.PrivacySetting.Private || c.m_width * c.m_height <= 0) continue;
                    // When the object is loaded, its live component is used: drawer objects the
                    // prefab test missed are skipped, and the live width and height win over the
                    // prefab's.
                    var inst = ZNetScene.instance.FindInstance(z);
                    if (inst != null && IntakeMover.IsDrawerObject(inst.gameObject)) continue;
                    var ic = inst != null ? inst.GetComponent<Container>() : null;
                    list.Add(new Dest { Z = z, W = ic != null ? ic.m_width : c.m_width, H = ic != null ? ic.m_height : c.m_height, Target = z.GetBool("lv_intake_target", false) });
                }
            }
            return list;
        }
        /// <summary>
        /// Finds every lox ZDO whose lv_loxserial equals serial; serial 0 returns an empty list, so
        /// lox without a serial never match a caravan.
        /// </summary>
        static List<ZDO> LoxFor(int serial)
        {
            var list = new List<ZDO>();
            if (serial == 0) return list;
            CollectPrefab(Prefabs.LoxName, _scratch);
            foreach (var z in _scratch) if (z != null && z.IsValid() && z.GetInt("lv_loxserial", 0) == serial) list.Add(z);
            return list;
        }
        /// <summary>
        /// Reads the cached _trailers, so it sees the last scan plus any links and deploys since
        /// then; the result is in lv_train order, which is the order of the cars behind the wagon.
        /// </summary>
        static List<ZDO> LinkedTrailers(int pid)
        {
            var list = new List<ZDO>();
            foreach (var t in _trailers)
                if (t != null && t.IsValid() && t.GetInt("lv_pid", 0) == pid && t.GetBool("lv_linked", false)) list.Add(t);
            list.Sort((a, b) => a.GetInt("lv_train", 0).CompareTo(b.GetInt("lv_train", 0)));
            return list;
        }
        /// <summary>
        /// Cached ids and resolved ZDOs per prefab. A full scan refills both; a partial scan
        /// re-resolves the ids. CreateRoom, CreateShell's callers, Deploy and RPC_LinkReq append to
        /// them directly so new objects are found before the next full scan.
        /// </summary>
        static readonly List<ZDOID> _wagonIds = new List<ZDOID>();
        static readonly List<ZDOID> _shellIds = new List<ZDOID>();
        static readonly List<ZDO> _tmp = new List<ZDO>();
        static readonly List<ZDO> _wagons = new List<ZDO>();
        static readonly List<ZDO> _shells = new List<ZDO>();
        static readonly List<ZDOID> _roomIds = new List<ZDOID>();
        static readonly List<ZDOID> _trailerIds = new List<ZDOID>();
        static readonly List<ZDO> _rooms = new List<ZDO>();
        static readonly List<ZDO> _trailers = new List<ZDO>();
        static readonly List<ZDO> _passengerTmp = new List<ZDO>();
        static readonly List<Vector2s> _roomZones = new List<Vector2s>();
        static readonly List<ZDO> _repairTmp = new List<ZDO>();
        /// <summary>
        /// Lists repair-capable crafting stations inside the pocket. Each station's level is 1 plus
        /// the extensions of the same station name within their m_maxStationDistance, and a
        /// non-stacking extension counts once per name. A station with two identical non-stacking
        /// extensions and one other gets level 3. An extension is not used up by one station: it
        /// can count for every station of that name in range.
        /// </summary>
        internal static List<FoundStation> FindStations(Pocket p)
        {
            var bases = new List<(ZDO Z, CraftingStation C)>();
            var exts = new List<(ZDO Z, StationExtension E, string Name)>();
            var seen = new HashSet<ZDOID>();
            foreach (var zone in p.Zones)
            {
                ZoneObjects(zone, _repairTmp);
                foreach (var z in _repairTmp)
                {
                    if (z == null || !z.IsValid() || !seen.Add(z.m_uid)) continue;
                    var pos = z.GetPosition();
                    if (!K.InPocketBand(pos) || !InPocket(p, pos)) continue;
                    var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                    if (prefab == null) continue;
                    var c = prefab.GetComponent<CraftingStation>();
                    if (c != null && c.m_canRepair) bases.Add((z, c));
                    var e = prefab.GetComponent<StationExtension>();
                    if (e != null && e.m_craftingStation != null)
                    { var pc = prefab.GetComponent<Piece>(); exts.Add((z, e, pc != null ? pc.m_name : prefab.name)); }
                }
            }
            var found = new List<FoundStation>();
            foreach (var b in bases)
            {
                var f = new FoundStation { Name = b.C.m_name, Pos = b.Z.GetPosition() };
                var seenExt = new List<string>();
                foreach (var x in exts)
                {
                    // Extensions match stations by m_name, not by the specific station object.
                    if (x.E.m_craftingStation.m_name != b.C.m_name) continue;
                    if (Vector3.Distance(x.Z.GetPosition(), f.Pos) >= x.E.m_maxStationDistance) continue;
                    // seenExt still gets a stacking extension's name a second time, so stacking
                    // ones raise the level once per copy.
                    if (!x.E.m_stack && seenExt.Contains(x.Name)) continue;
                    seenExt.Add(x.Name);
                }
                f.Level = 1 + seenExt.Count;
                f.Extensions.AddRange(seenExt);
                found.Add(f);
            }
            return found;
        }
        /// <summary>
        /// Direct access to the inventory's private item list, so Put can append clones without
        /// going through Inventory's own add path.
        /// </summary>
        private static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> _invList =
            AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");
        /// <summary>
        /// Delegate to Inventory.FindEmptySlot(bool), resolved once by reflection; Put reads a
        /// negative x as no free slot.
        /// </summary>
        private static readonly System.Func<Inventory, bool, Vector2i> _findEmpty =
            AccessTools.MethodDelegate<System.Func<Inventory, bool, Vector2i>>(
                AccessTools.Method(typeof(Inventory), "FindEmptySlot", new[] { typeof(bool) }));
        // pocket -> (intake hash, retry time): an intake that didn't fit is retried rarely
        private static readonly Dictionary<int, (int, float)> _stuck =
            new Dictionary<int, (int, float)>();
        /// <summary>
        /// Earliest time of the next intake pass; Own pulls it forward to half a second after
        /// asking for ownership, so the retry follows soon.
        /// </summary>
        private static float _nextIntake;

        /// <summary>
        /// Stable hash of the lox prefab name, used as the prefab id when Deploy creates a lox ZDO.
        /// </summary>
        internal static readonly int LoxHash = Prefabs.LoxName.GetStableHashCode();
        /// <summary>
        /// Returns true when this peer owns z, or takes ownership when the owner is 0 or is neither
        /// a connected peer nor this session. Otherwise, with ask set, it sends RPC_RequestOpen to
        /// the owner at most once per 2 s and returns false, so the caller retries on a later pass.
        /// </summary>
        private static bool Own(ZDO z, bool ask)
        {
            if (z.IsOwner()) { return true; }
            long owner = z.GetOwner();
            if (owner == 0L || (ZNet.instance.GetPeer(owner) == null && owner != ZDOMan.GetSessionID()))
            {
                z.SetOwner(ZDOMan.GetSessionID()); return true;
            }
            if (ask)
            {
                float last;
                if (!_asked.TryGetValue(z.m_uid, out last) || Time.time - last > 2f)
                {
                    _asked[z.m_uid] = Time.time;
                    ZRoutedRpc.instance.InvokeRoutedRPC(owner, z.m_uid, "RPC_RequestOpen", 0L);
                    _nextIntake = Mathf.Min(_nextIntake, Time.time + 0.5f);
                }
            }
            return false;
        }

        /// <summary>
        /// Pushes the changed ZDO to peers at once; exceptions are swallowed so one failed send
        /// doesn't stop the rest of the intake batch.
        /// </summary>
        private static void Publish(ZDO z)
        {
            try { ZDOMan.instance.ForceSendZDO(z.m_uid); } catch { }
        }

        /// <summary>
        /// Name used to match locked drawers: the drop prefab's name, otherwise the ObjectDB prefab
        /// looked up by the shared name, otherwise the shared name itself.
        /// </summary>
        private static string ItemName(ItemDrop.ItemData it)
        {
            if (it.m_dropPrefab != null) { return it.m_dropPrefab.name; }
            ObjectDB od = ObjectDB.instance;
            GameObject p = od != null ? od.GetItemPrefab(it.m_shared.m_name) : null;
            return p != null ? p.name : it.m_shared.m_name;
        }

        /// <summary>
        /// Custom data is equal when it has the same count and every key of a maps to the same
        /// value in b; with equal counts, the one-way check covers both directions. Null and empty
        /// count as equal.
        /// </summary>
        private static bool SameData(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            int n = a.m_customData != null ? a.m_customData.Count : 0;
            int o = b.m_customData != null ? b.m_customData.Count : 0;
            if (n != o) { return false; }
            if (n == 0) { return true; }
            foreach (KeyValuePair<string, string> kv in a.m_customData)
            {
                string other;
                if (!b.m_customData.TryGetValue(kv.Key, out other) || other != kv.Value) { return false; }
            }
            return true;
        }

        // Items do not know who put them in which container, so the department a
        // container belongs to is decided by what it already holds.
        private static int Put(Inventory inv, ItemDrop.ItemData src, int want)
        {
            // Returns how much of want it placed; src is not changed, so the caller lowers its
            // stack. A matching stack needs the same name, quality, world level, variant and
            // custom data. With cap 50, want 70 and a stack of 40 present, 10 top it up, then a
            // new stack of 50 and one of 10 go into free slots.
            int done = 0;
            // A max stack size of 0 would give each clone 0 items, and the while loop below would
            // never advance.
            int cap = Mathf.Max(1, src.m_shared.m_maxStackSize);
            if (cap > 1)
            {
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                {
                    if (done >= want) { break; }
                    if (it.m_shared.m_name != src.m_shared.m_name || it.m_quality != src.m_quality
                        || it.m_worldLevel != src.m_worldLevel || it.m_variant != src.m_variant
                        || !SameData(it, src)) { continue; }
                    int add = Mathf.Min(cap - it.m_stack, want - done);
                    if (add > 0) { it.m_stack += add; done += add; }
                }
            }
            while (done < want)
            {
                Vector2i e = _findEmpty(inv, true);
                // No free slot: return the partial amount, and the rest stays in the intake.
                if (e.x < 0) { break; }
                ItemDrop.ItemData c = src.Clone();
                c.m_stack = Mathf.Min(cap, want - done);
                c.m_gridPos = e;
                // The clone is appended to the raw list; the caller saves the inventory with
                // Intake.SaveInv afterwards.
                _invList(inv).Add(c);
                done += c.m_stack;
            }
            return done;
        }

        /// <summary>
        /// Matches by shared name only, so a chest holding any quality or variant of an item counts
        /// as that item's department.
        /// </summary>
        private static bool Holds(Inventory inv, ItemDrop.ItemData src)
        {
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (it.m_shared.m_name == src.m_shared.m_name) { return true; }
            }
            return false;
        }

        // ---- receiving ------------------------------------------------------

        // +2 m: a player who just stepped over the line still counts as inside
        private static bool InPocket(Pocket p, Vector3 pos)
        {
            // Both the main rooms and every trailer room use the same 2 m margin.
            if (Layout.Contains(p.Center, p.RoomSize, pos, 2f)) { return true; }
            foreach (Room r in p.Rooms)
            {
                if (RoomLayout.Contains(r.Center, r.Size, r.Corridor, pos, 2f)) { return true; }
            }
            return false;
        }

        /// <summary>
        /// One place intake can go, built by Destinations; Inv is loaded lazily the first time a
        /// chest is tried, and Changed marks it for saving.
        /// </summary>
        private sealed class Dest
        {
            internal ZDO Z;
            internal bool Drawer;   // an item drawer locked to one item
            internal bool Plate;    // holds one fixed item
            internal bool Target;   // the owner's own intake chest: receives anything
            internal string Item;
            internal int W;         // container size at the time this was read
            internal int H;
            internal Inventory Inv;
            internal bool Changed;
        }

        // Every plain chest inside the pocket, and every drawer or plate locked
        // to one item.
        private static void IntakeTick(float t)
        {
            // The next run time is set before the loop, so a pocket that throws still waits a full
            // interval; Tick also pushes it 30 s out when the exception escapes.
            if (!Cfg.IntakeOn.Value || t < _nextIntake) { return; }
            _nextIntake = t + Cfg.IntakeInterval.Value;

            foreach (Pocket p in Pockets.Values)
            {
                // Packed pockets and pockets whose wagon is missing or has an empty intake are
                // skipped.
                if (p.Packed) { continue; }
                ZDO w = WagonFor(p);
                if (w == null || !Intake.HasItems(w)) { continue;   }
                // nothing is moved while someone drives the caravan
                bool driven = false;
                foreach (ZDO lox in LoxFor(w.GetInt("lv_loxserial", 0)))
                {
                    if (Ridden(lox)) { driven = true; break; }
                }
                if (driven) { continue; }

                // The intake's raw bytes identify its contents. If they are unchanged since a pass
                // that couldn't empty them and the retry time hasn't come, the pocket is skipped;
                // any change to the intake retries at once.
                int hash = Hash(w.GetByteArray(ZDOVars.s_items, null));
                (int, float) stuck;
                if (_stuck.TryGetValue(p.Pid, out stuck) && stuck.Item1 == hash && t < stuck.Item2) { continue; }
                // The wagon's intake can only be rewritten by its owner; if another peer owns it,
                // ownership is requested and this pass skips the pocket.
                if (!Own(w, true)) { continue; }
                try
                {
                    // A true result clears the stuck entry; false parks the same contents for 60
                    // s.
                    if (Empty(p, w)) { _stuck.Remove(p.Pid); }
                    else { _stuck[p.Pid] = (hash, t + 60f); }
                }
                catch (System.Exception e) { Plugin.Warn("varcis intake of caravan " + p.Pid + ": " + e.Message); }
            }
        }

        /// <summary>
        /// 32-bit FNV-1a over the bytes, wrapping on overflow; a null array hashes to 0.
        /// </summary>
        private static int Hash(byte[] b)
        {
            if (b == null) { return 0; }
            int h = unchecked((int)2166136261);
            foreach (byte x in b) { h = unchecked((h ^ x) * 16777619); }
            return h;
        }

        // true: nothing is left behind because it wouldn't fit
        private static bool Empty(Pocket p, ZDO w)
        {
            Inventory iv = Intake.LoadInv(w, Intake.Width, Intake.Height);
            if (iv.NrOfItems() == 0) { return true; }
            bool full = false;
            List<Dest> dest = Destinations(p);
            List<string> done = new List<string>();
            int moved = 0;
            bool any = false;

            // The list is copied because RemoveItem below changes the inventory during the loop.
            foreach (ItemDrop.ItemData src in new List<ItemDrop.ItemData>(iv.GetAllItems()))
            {
                // Crates are left in the intake and never placed anywhere.
                if (Crate.Is(src)) { continue; }                    // never a crate inside the caravan
                string name = ItemName(src);
                int left = src.m_stack;
                int start = left;
                bool blocked = false;

                // 1) locked sorting drawers and plates: exact item, wherever they are
                foreach (Dest d in dest)
                {
                    if (left <= 0) { break; }
                    if (!d.Drawer && !d.Plate) { continue; }
                    if (d.Item != name) { continue; }
                    // A drawer owned elsewhere is not requested here; it only marks the item as
                    // blocked, and the remaining drawers are still tried.
                    if (!d.Z.IsOwner() && !Own(d.Z, false)) { blocked = true; continue; }
                    // Deposit returns how many it took, which may be fewer than left.
                    left -= IntakeMover.Deposit(d.Z, d.Plate, name, src, left);
                }

                // 2) chests that already hold this item, then the intake target
                if (left > 0 && !blocked)
                {
                foreach (int pass in new int[] { 0, 1 })
                {
                    foreach (Dest d in dest)
                    {
                        if (left <= 0) { break; }
                        if (d.Drawer || d.Plate) { continue; }
                        if (pass == 1 && !d.Target) { continue; }
                        // Loaded with the size Destinations read, so a chest's live size is
                        // honoured.
                        if (d.Inv == null) { d.Inv = Intake.LoadInv(d.Z, d.W, d.H); }
                        if (pass == 0 && !Holds(d.Inv, src)) { continue; }
                        // Ownership is checked only after Holds, so requests go only to chests
                        // that would receive something.
                        if (!Own(d.Z, true)) { blocked = true; continue; }
                        int put = Put(d.Inv, src, left);
                        if (put > 0) { left -= put; d.Changed = true; }
                    }
                    if (left <= 0 || blocked) { break; }
                }
                }
                if (blocked) { full = true; }
                // Nothing of this item moved: no log entry, and the intake stack is left as it
                // was.
                if (left == start) { continue; }
                any = true;
                moved += start - left;
                done.Add((start - left) + " " + name);
                // A fully moved item is removed; a partial move shrinks the stack in place.
                if (left <= 0) { iv.RemoveItem(src); } else { src.m_stack = left; }
            }

            // With no moves, no chest or intake is saved, so blocked-only passes write nothing.
            if (!any) { return full; }
            foreach (Dest d in dest)
            {
                if (!d.Changed) { continue; }
                Intake.SaveInv(d.Z, d.Inv);
                Publish(d.Z);
            }
            Intake.SaveInv(w, iv);
            Publish(w);
            LogBatch(p, moved, done, iv);
            return true;
        }

        /// <summary>
        /// One diagnostic line per batch: the total, each item's count, and how many stacks stayed
        /// behind.
        /// </summary>
        private static void LogBatch(Pocket p, int total, List<string> summary, Inventory intake)
        {
            Plugin.Diag("varcis intake " + p.Pid + ": moved " + total + " item(s) into the varcis ("
                + string.Join(", ", summary.ToArray()) + ")"
                + (intake.NrOfItems() > 0 ? "; " + intake.NrOfItems() + " stack(s) stay in the intake" : ""));
        }

        // ---- the owner's own intake chest ------------------------------------

        internal static void RPC_IntakeTarget(long sender, ZDOID id)
        {
            // Toggles lv_intake_target on a chest. The pocket is the first whose area (2 m margin)
            // holds the chest. Turning the flag on first clears it on every other chest that
            // Destinations reports as a target, so a pocket keeps one target among its listed
            // chests.
            void Say(string m) { ZRoutedRpc.instance.InvokeRoutedRPC(sender, Intake.RpcTargetResp, m); }
            if (!Ready) { return; }
            ZDO z = ZDOMan.instance.GetZDO(id);
            // The chest must be loaded on the server, since its position and flag are read from
            // the ZDO.
            if (z == null) { Say("That chest isn't loaded on the server yet"); return; }

            Pocket p = null;
            foreach (Pocket c in Pockets.Values)
            {
                if (InPocket(c, z.GetPosition())) { p = c; break; }
            }
            if (p == null) { Say("Only a chest inside a Varcis can be the intake target"); return; }

            bool on = !z.GetBool("lv_intake_target", false);
            if (on)
            {
                foreach (Dest d in Destinations(p))
                {
                    if (d.Target && d.Z != z) { d.Z.Set("lv_intake_target", false); }
                }
            }
            z.Set("lv_intake_target", on);
            Publish(z);
            Say(on ? "Intake target set" : "Intake target cleared");
            Plugin.Diag("caravan " + p.Pid + ": intake target " + (on ? "set to " : "cleared on ") + id + " by " + PlayerName(sender));
        }

        // ---- dismantle ------------------------------------------------------

        internal static void DestroyNow(ZDO z)
        {
            // Takes ownership first, since the destroy is done by this session; null or invalid
            // ZDOs are ignored.
            if (z == null || !z.IsValid()) { return; }
            if (!z.IsOwner()) { z.SetOwner(ZDOMan.GetSessionID()); }
            ZDOMan.instance.DestroyZDO(z);
        }

        // on a hosted world the sender can be the server's own player, who has no peer
        private static ZNetPeer Peer(long sender)
        {
            // Null when there is no ZNet or the sender is not a connected peer.
            return ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
        }
        /// <summary>
        /// Uses the peer's player id. For the host's own session it falls back to the local player,
        /// and otherwise to 0, which never equals a real packer id.
        /// </summary>
        private static long PlayerId(long sender)
        {
            ZNetPeer p = Peer(sender);
            if (p != null) { return p.m_playerID; }
            return sender == ZDOMan.GetSessionID() && Player.m_localPlayer != null
                ? Player.m_localPlayer.GetPlayerID() : 0L;
        }
        /// <summary>
        /// Same lookup as PlayerId, for logs and holder texts; it ends at "someone" when no name is
        /// found.
        /// </summary>
        private static string PlayerName(long sender)
        {
            ZNetPeer p = Peer(sender);
            if (p != null && !string.IsNullOrEmpty(p.m_playerName)) { return p.m_playerName; }
            return sender == ZDOMan.GetSessionID() && Player.m_localPlayer != null
                ? Player.m_localPlayer.GetPlayerName() : "someone";
        }
        /// <summary>
        /// Recounts every room before Count(p), because Count adds the rooms' Players into
        /// AllPlayers.
        /// </summary>
        internal static int PlayersInside(Pocket p)
        {
            foreach (Room r in p.Rooms) { CountRoom(r); }
            Count(p);
            return p.AllPlayers;
        }

        // the draft lox of a caravan carry the same lox serial as its varcis

        private static bool Ridden(ZDO lox)
        {
            // A lox counts as ridden only while some character ZDO's user id equals its s_user
            // value, so a user id left behind by a player who is gone doesn't block.
            long user = lox.GetLong(ZDOVars.s_user, 0L);
            if (user == 0L) { return false; }
            foreach (ZDO c in ZNet.instance.GetAllCharacterZDOS())
            {
                if (c != null && c.m_uid.UserID == user) { return true; }
            }
            return false;
        }

        internal static void RPC_PackReq(long sender, ZDOID leadId)
        {
            void No(string why)
            {
                Plugin.Diag("packing refused: " + why);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, Packing.RpcPackResp, 0, why, "", 0);
            }
            // Refusals come first: packing off, the lead not the wagon, no pocket, someone inside,
            // the lox driven, or someone on a passenger trailer. Only then is the payload built,
            // the shell marked packed, effects sent and the wagon, trailers and lox destroyed.
            if (!Ready) return;
            if (!Cfg.Packing.Value) { No("Packing a Varcis is turned off on this server."); return; }
            var lead = ZDOMan.instance.GetZDO(leadId);
            if (lead == null || lead.GetPrefab() != Prefabs.WagonHash) { No("Not ready yet — try again in a moment."); return; }
            int pid = lead.GetInt("lv_pid", 0);
            if (pid <= 0 || !Pockets.TryGetValue(pid, out var p)) { No("This varcis's interior isn't ready yet."); return; }
            // PlayersInside recounts the rooms right now rather than trusting the last scan.
            if (PlayersInside(p) > 0) { No("Someone is inside the Varcis"); return; }
            int serial = lead.GetInt("lv_loxserial", 0);
            var draft = LoxFor(serial);
            foreach (var z in draft) if (Ridden(z)) { No("Someone is driving the Varcis."); return; }
            var cars = LinkedTrailers(pid);
            // Only passenger trailers are checked. A character within 3 m horizontally and between
            // 1 and 5 m above the trailer counts as seated: with the trailer at y 30, a character
            // 2 m away at y 32 refuses packing.
            foreach (var z in cars)
            {
                if (z.GetPrefab() != Prefabs.PassengerHash) continue;
                var tp = z.GetPosition();
                foreach (var c in ZNet.instance.GetAllCharacterZDOS())
                {
                    if (c == null) continue;
                    var cp = c.GetPosition();
                    var dx = cp - tp;
                    if (new Vector2(dx.x, dx.z).magnitude < 3f && cp.y > tp.y + 1f && cp.y < tp.y + 5f)
                    { No("Someone is riding a passenger trailer"); return; }
                }
            }

            // The payload holds what is destroyed: pid, name, creator and lox serial, then the lox
            // details and one entry per car.
            var pl = new Payload { Pid = pid, Name = lead.GetString("lv_name", ""), Creator = lead.GetLong(ZDOVars.s_creator, 0L), LoxSerial = serial };
            if (draft.Count > 0)
            {
                // Only the first draft lox's name and level are stored; Deploy creates a single
                // lox from them.
                var d0 = draft[0];
                pl.LoxName = d0.GetString(ZDOVars.s_tamedName, "");
                pl.LoxLevel = Mathf.Max(1, d0.GetInt(ZDOVars.s_level, 1));
                pl.LoxTamed = true; pl.LoxSaddle = true;
            }
            // Cars follow LinkedTrailers, i.e. lv_train order, which is the order unpack poses are
            // matched in. Room size and position come from the room, or from the trailer's own
            // copy when no room has that id.
            foreach (var z in cars)
            {
                int rid = z.GetInt("lv_room", 0);
                Room room = null; foreach (var r in p.Rooms) if (r.RoomId == rid) room = r;
                pl.Cars.Add(new Payload.Car
                {
                    Kind = Prefabs.KindOf(z.GetPrefab()), RoomId = rid, Name = z.GetString("lv_name", ""),
                    Large = z.GetBool("lv_large", false), Side = z.GetBool("lv_side", false),
                    RoomSize = room != null ? room.Size : z.GetFloat("lv_rs", Cfg.StandardRoom.Value),
                    RoomPos = room != null ? room.Center : (z.GetVec3("lv_ppos", out var cp) ? cp : Vector3.zero),
                });
            }

            // A new crate number makes every crate item carrying an older number stale, since
            // unpack compares it to lv_crate.
            int crate = p.Shell.GetInt("lv_crate", 0) + 1;
            string data = pl.ToBase64();
            string who = PlayerName(sender);
            p.Shell.Set("lv_packed", true);
            p.Shell.Set("lv_crate", crate);
            p.Shell.Set("lv_packdata", data);
            p.Shell.Set("lv_packedby", PlayerId(sender));
            p.Shell.Set("lv_packedbyname", who);
            p.Shell.Set("lv_holder", "in " + who + "'s inventory");
            // The wagon's intake contents are moved onto the shell because the wagon is destroyed
            // below; Deploy puts them back.
            byte[] intake = lead.GetByteArray(ZDOVars.s_items, null);
            if (intake != null && intake.Length > 0) p.Shell.Set("lv_packintake", intake);

            // Effect spots are read before the ZDOs are destroyed.
            var spots = new List<Vector3> { lead.GetPosition() };
            foreach (var z in cars) spots.Add(z.GetPosition());
            foreach (var z in draft) spots.Add(z.GetPosition());
            SendFx(spots);

            DestroyNow(lead);
            foreach (var z in cars) DestroyNow(z);
            foreach (var z in draft) DestroyNow(z);

            Plugin.Info("caravan " + pid + " ('" + (pl.Name.Length > 0 ? pl.Name : "Varcis") + "') packed by " + who + ": the varcis, " + cars.Count + " trailer(s) and " + (draft.Count > 0 ? "its draft lox" : "no lox") + "; crate " + crate + ". The interior stays as it is" + (Cfg.PackedKeepRunning.Value ? " and keeps running." : " (not kept loaded while packed)."));

            // Clearing the cache makes the next BroadcastPacked send the new packed state.
            _lastPacked = null;
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, Packing.RpcPackResp, 1, "Packed the caravan into a crate.", data, crate);
        }

        /// <summary>
        /// Resp code 2 means the crate is gone or stale, 0 means the poses couldn't be read, and 1
        /// means success. Only the crate whose serial equals the shell's lv_crate can unpack.
        /// </summary>
        internal static void RPC_UnpackReq(long sender, int pid, int serial, ZPackage poses)
        {
            void Resp(int code, string m) { ZRoutedRpc.instance.InvokeRoutedRPC(sender, Packing.RpcUnpackResp, code, m, pid, serial); }
            if (!Ready) { return; }
            Pocket p;
            if (!Pockets.TryGetValue(pid, out p)) { Resp(2, "This crate's caravan no longer exists."); return; }
            if (!p.Packed || p.Shell.GetInt("lv_crate", 0) != serial) { Resp(2, p.Packed ? "This crate was replaced by a newer one." : "This caravan has already been set up somewhere else."); return; }
            // When FromBase64 yields null, the payload is rebuilt from the rooms the pocket still
            // has.
            Payload data = Payload.FromBase64(p.Shell.GetString("lv_packdata", "")) ?? FromRooms(p);

            if (!ReadPoses(poses, data.Cars.Count, out (Vector3, Quaternion) lead, out (Vector3, Quaternion) lox, out List<(Vector3, Quaternion)> cars))
            { Resp(0, "Couldn't read where to set the caravan up."); return; }
            Deploy(p, data, lead, lox, cars);
            // The shell is marked unpacked only after Deploy has created the wagon and cars.
            p.Shell.Set("lv_packed", false);
            p.Shell.Set("lv_holder", "");
            _lastPacked = null;
            Plugin.Info("caravan " + pid + " unpacked by " + PlayerName(sender) + " at " + K.V(lead.Item1)
                + " with " + data.Cars.Count + " trailer(s)");
            Resp(1, "The caravan is set up again.");
        }

        /// <summary>
        /// Reads the lead pose, the lox pose, a count, then that many car poses. Any read error
        /// returns false. When fewer poses come than count, the missing cars are placed behind the
        /// last pose: with 2 poses for 4 cars, car 3 follows car 2 and car 4 follows car 3.
        /// </summary>
        private static bool ReadPoses(ZPackage z, int count, out (Vector3, Quaternion) lead, out (Vector3, Quaternion) lox, out List<(Vector3, Quaternion)> cars)
        {
            lead = default((Vector3, Quaternion)); lox = default((Vector3, Quaternion)); cars = new List<(Vector3, Quaternion)>();
            try
            {
                lead = (z.ReadVector3(), z.ReadQuaternion());
                lox = (z.ReadVector3(), z.ReadQuaternion());
                int n = z.ReadInt();
                for (int i = 0; i < n; i++) { cars.Add((z.ReadVector3(), z.ReadQuaternion())); }
                // fewer poses than cars: the missing cars hang off the last one already placed
                while (cars.Count < count)
                {
                    (Vector3 hp, Quaternion hr) = cars.Count > 0 ? cars[cars.Count - 1] : lead;
                    // The offset is along the previous pose's local z, spanning one trailer length
                    // plus the configured gap, and the rotation is kept.
                    cars.Add((hp + hr * new Vector3(0f, 0f, Prefabs.TrailerRearZ - Prefabs.TrailerFrontZ + Cfg.TrailerGap.Value), hr));
                }
                return true;
            }
            catch { return false; }
        }

        // a crate without usable data: rebuild it from what the interior still has
        private static Payload FromRooms(Pocket p)
        {
            Payload d = new Payload { Pid = p.Pid, Name = p.Shell.GetString("lv_wname", "") };
            List<Room> rs = new List<Room>(p.Rooms); rs.Sort((a, b) => a.RoomId.CompareTo(b.RoomId));
            foreach (Room r in rs)
            {
                d.Cars.Add(new Payload.Car { RoomId = r.RoomId, Name = r.Zdo.GetString("lv_wname", ""), Large = r.Large, Side = r.Side, RoomSize = r.Size, RoomPos = r.Center });
            }
            return d;
        }

        /// <summary>
        /// New server-owned persistent ZDO with the given prefab, position and rotation.
        /// </summary>
        private static ZDO NewZdo(int prefab, Vector3 pos, Quaternion rot)
        {
            ZDO z = ZDOMan.instance.CreateNewZDO(pos, prefab);
            z.SetPrefab(prefab);
            z.Persistent = true;
            z.Type = ZDO.ObjectType.Default;
            z.Distant = false;
            z.SetRotation(rot);
            z.SetOwner(ZDOMan.GetSessionID());
            return z;
        }

        // the pocket shell keeps its id and data: the caravan comes back to the
        // same rooms, with everything left in them
        static void Deploy(Pocket p, Payload pl, (Vector3 Pos, Quaternion Rot) lead, (Vector3 Pos, Quaternion Rot) lox, List<(Vector3 Pos, Quaternion Rot)> cars)
        {
            // The packed lox serial is reused; otherwise a random one from 1 up is picked, so it
            // is never 0, which LoxFor treats as none.
            int serial = pl.LoxSerial != 0 ? pl.LoxSerial : UnityEngine.Random.Range(1, int.MaxValue);
            var w = NewZdo(Prefabs.WagonHash, lead.Pos, lead.Rot);
            w.Set("lv_pid", p.Pid);
            w.Set("lv_ppos", p.Center);
            w.Set("lv_arrive", p.Center + Layout.ArriveLocal(p.RoomSize));
            w.Set("lv_name", pl.Name ?? "");
            w.Set("lv_loxserial", serial);
            // The last counts are copied onto the new wagon, so its lv_stuff and lv_pieces are
            // right before the next scan.
            w.Set("lv_stuff", p.Stuff);
            w.Set("lv_pieces", p.Pieces);
            if (pl.Creator != 0L) w.Set(ZDOVars.s_creator, pl.Creator);
            byte[] carried = p.Shell.GetByteArray("lv_packintake", null);
            // The carried intake is restored once and the shell's copy set to an empty array, so a
            // later deploy doesn't restore it twice.
            if (carried != null && carried.Length > 0) { w.Set(ZDOVars.s_items, carried); p.Shell.Set("lv_packintake", new byte[0]); }
            // Appended to the caches so WagonFor and partial scans find the new wagon at once.
            _wagons.Add(w); _wagonIds.Add(w.m_uid);
            p.WagonZdo = w; p.WagonId = w.m_uid;
            p.Shell.Set("lv_wagon", w.m_uid);
            for (int i = 0; i < pl.Cars.Count; i++)
            {
                var car = pl.Cars[i];
                Room room = null;
                foreach (var r in p.Rooms) if (r.RoomId == car.RoomId) room = r;
                // Roomless cars get lv_room 0 and the train number of their place in the payload.
                if (car.Kind != TrailerKind.Room)
                {
                    var f = NewZdo(Prefabs.HashOf(car.Kind), cars[i].Pos, cars[i].Rot);
                    f.Set("lv_pid", p.Pid);
                    f.Set("lv_room", 0);
                    f.Set("lv_name", car.Name ?? "");
                    f.Set("lv_linked", true);
                    // Train numbers follow the payload order from 1, so the linked order after
                    // unpack matches the order packed.
                    f.Set("lv_train", i + 1);
                    _trailers.Add(f); _trailerIds.Add(f.m_uid);
                    continue;
                }
                var t = NewZdo(Prefabs.TrailerHash, cars[i].Pos, cars[i].Rot);
                // A room that no longer exists is rebuilt from the recorded position; with no
                // recorded position the trailer still gets the room id and no room is created.
                if (room == null && car.RoomPos != Vector3.zero)
                { room = CreateRoom(p, car.RoomId, car.RoomPos, Mathf.RoundToInt(car.RoomSize), car.Large, car.Side, t); p.Rooms.Add(room); }
                t.Set("lv_pid", p.Pid);
                t.Set("lv_room", car.RoomId);
                t.Set("lv_name", car.Name ?? "");
                t.Set("lv_large", car.Large);
                t.Set("lv_side", car.Side);
                t.Set("lv_rs", room != null ? room.Size : car.RoomSize);
                var at = room != null ? room.Center : car.RoomPos;
                t.Set("lv_ppos", at);
                t.Set("lv_arrive", at + RoomLayout.ArriveLocal(room != null ? room.Size : car.RoomSize, car.Side));
                t.Set("lv_linked", true);
                t.Set("lv_train", i + 1);
                // A room found or rebuilt names this trailer and passes its counts to it.
                if (room != null) { room.Trailer = t; t.Set("lv_stuff", room.Stuff); t.Set("lv_pieces", room.Pieces); }
                _trailers.Add(t); _trailerIds.Add(t.m_uid);
            }
            // A lox is created only when its prefab is known and draft lox are enabled; the
            // trailers and wagon don't depend on it.
            if (Prefabs.DraftLox != null && Cfg.DraftLox.Value)
            {
                var l = NewZdo(LoxHash, lox.Pos, lox.Rot);
                l.Set("lv_loxserial", serial);
                l.Set(ZDOVars.s_tamed, true);
                l.Set(ZDOVars.s_haveSaddleHash, true);
                if (!string.IsNullOrEmpty(pl.LoxName)) l.Set(ZDOVars.s_tamedName, pl.LoxName);
                // The level is written only above 1, so a level-1 lox keeps the prefab default.
                if (pl.LoxLevel > 1) l.Set(ZDOVars.s_level, pl.LoxLevel, false);
            }
            // Doorways and corridors are recomputed because rooms may have been added.
            ApplyLayout(p);
            // The lox position is included even when no lox was created.
            var sp = new List<Vector3> { lead.Pos, lox.Pos };
            for (int i = 0; i < pl.Cars.Count && i < cars.Count; i++) sp.Add(cars[i].Pos);
            SendFx(sp);
        }

        /// <summary>
        /// Writes the count and then each position, and sends them to everybody (target 0).
        /// </summary>
        private static void SendFx(List<Vector3> spots)
        {
            ZPackage z = new ZPackage();
            z.Write(spots.Count);
            foreach (Vector3 v in spots) { z.Write(v); }
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Packing.RpcFx, z);
        }

        /// <summary>
        /// Admin-only. It acts only when the pocket has no wagon. The payload's cars are trimmed to
        /// rooms with no trailer left, and rooms that no car covers are added. After deploying, the
        /// crate number goes up and every ground crate of this caravan is destroyed, so any crate
        /// still held is stale. With rooms 1, 2 and 3, a trailer still present for room 2 and
        /// packed cars for rooms 1 and 2, cars for rooms 1 and 3 are deployed.
        /// </summary>
        internal static void RPC_RecoverReq(long sender, int pid, ZPackage poses)
        {
            void Say(string m) { ZRoutedRpc.instance.InvokeRoutedRPC(sender, VarcisClient.RpcListResp, m); }
            if (!Ready) return;
            if (!IsAdmin(sender)) { Say("caravan_recover: admins only."); return; }
            if (!Pockets.TryGetValue(pid, out var p)) { Say("caravan_recover: there's no pocket " + pid + " (see caravan_list)."); return; }
            var w = WagonFor(p);
            if (w != null) { Say("caravan_recover: caravan " + pid + "'s varcis is set up at " + K.V(w.GetPosition()) + "; nothing to recover."); return; }
            var pl = Payload.FromBase64(p.Shell.GetString("lv_packdata", "")) ?? FromRooms(p);
            // Packed data with no cars while the pocket has rooms is replaced by the rooms, so
            // recover never brings back a wagon without its rooms.
            if (pl.Cars.Count == 0 && p.Rooms.Count > 0) pl = FromRooms(p);
            var have = new HashSet<int>();
            // A roomless trailer still in the world adds 0 to have, which removes every roomless
            // car from the payload.
            foreach (var t in _trailers) if (t != null && t.IsValid() && t.GetInt("lv_pid", 0) == pid) have.Add(t.GetInt("lv_room", 0));
            pl.Cars.RemoveAll(c => have.Contains(c.RoomId));
            var placed = new HashSet<int>(); foreach (var c in pl.Cars) placed.Add(c.RoomId);
            foreach (var r in p.Rooms) if (!have.Contains(r.RoomId) && !placed.Contains(r.RoomId))
                    pl.Cars.Add(new Payload.Car { RoomId = r.RoomId, Name = r.Zdo.GetString("lv_wname", ""), Large = r.Large, Side = r.Side, RoomSize = r.Size, RoomPos = r.Center });
            if (!ReadPoses(poses, pl.Cars.Count, out var lead, out var lox, out var cars))
            { Say("caravan_recover: couldn't read where to put it."); return; }
            Deploy(p, pl, lead, lox, cars);
            p.Shell.Set("lv_packed", false);
            p.Shell.Set("lv_crate", p.Shell.GetInt("lv_crate", 0) + 1);
            p.Shell.Set("lv_holder", "");
            // int.MaxValue as the keep serial removes every crate of this pid, the current one
            // included.
            RemoveGroundCrates(pid, int.MaxValue);
            _lastPacked = null;
            string msg = "caravan_recover: caravan " + pid + " set up next to you with " + pl.Cars.Count + " trailer(s). Any crate of it still around is now useless.";
            // The log names the requesting player where the message says "next to you".
            Plugin.Info(msg.Replace("next to you", "next to " + PlayerName(sender)));
            Say(msg);
        }

        /// <summary>
        /// Only for a packed caravan, and only for whoever packed it or an admin. The crate number
        /// goes up, ground crates with lower numbers are destroyed, and the stored payload (or one
        /// rebuilt from the rooms) is sent back with the new number.
        /// </summary>
        internal static void RPC_ReplaceReq(long sender, int pid)
        {
            void Resp(int ok, string m, string data, int serial) { ZRoutedRpc.instance.InvokeRoutedRPC(sender, Packing.RpcReplaceResp, ok, m, data, serial, pid); }
            if (!Ready) { return; }
            Pocket p;
            if (!Pockets.TryGetValue(pid, out p) || !p.Packed) { Resp(0, "That caravan isn't packed any more", "", 0); return; }
            if (p.Shell.GetLong("lv_packedby", 0L) != PlayerId(sender) && !IsAdmin(sender))
            { Resp(0, "Only whoever packed it can replace its crate", "", 0); return; }
            int serial = p.Shell.GetInt("lv_crate", 0) + 1;
            p.Shell.Set("lv_crate", serial);
            string pname = PlayerName(sender);
            p.Shell.Set("lv_holder", "in " + pname + "'s inventory");
            int removed = RemoveGroundCrates(pid, serial);   // the old ones no longer hold anything
            _lastPacked = null;
            Plugin.Info("caravan " + pid + ": replacement crate bought by " + pname + " (crate " + serial + ")"
                + (removed > 0 ? "; " + removed + " old crate(s) lying in the world removed" : ""));
            string s = p.Shell.GetString("lv_packdata", "");
            if (string.IsNullOrEmpty(s)) { s = FromRooms(p).ToBase64(); }
            Resp(1, "Haldor hands you a crate with your caravan in it.", s, serial);
        }

        // ---- crates still lying in the world --------------------------------
        // (stale copies are recognised by their crate number)

        private static bool ReadCrate(ZDO z, out int pid, out int serial)
        {
            pid = serial = 0;
            try
            {
                // The reflected method is looked up on first use and cached in _loadFromZdo.
                if (_loadFromZdo == null) { _loadFromZdo = AccessTools.Method(typeof(ItemDrop), "LoadFromZDO", new[] { typeof(ItemDrop.ItemData), typeof(ZDO), typeof(int) }); }
                if (_loadFromZdo == null || Crate.Prefab == null) { return false; }
                ItemDrop.ItemData it = Crate.Prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                it.m_customData = new Dictionary<string, string>();
                _loadFromZdo.Invoke(null, new object[] { it, z, 0 });
                pid = Crate.Pid(it);
                serial = Crate.Serial(it);
                return pid > 0;
            }
            catch { return false; }
        }
        private static MethodInfo _loadFromZdo;

        // copies below keepSerial; int.MaxValue removes them all (used by recover)
        private static int RemoveGroundCrates(int pid, int keepSerial)
        {
            int removed = 0;
            CollectPrefab(Crate.PrefabName, _scratch);
            foreach (ZDO z in _scratch)
            {
                if (z == null || !z.IsValid()) { continue; }
                int p, s;
                // Crates of other caravans and those with a serial at or above keepSerial stay:
                // replacing with serial 5 removes crates 1 to 4.
                if (!ReadCrate(z, out p, out s) || p != pid || s >= keepSerial) { continue; }
                DestroyNow(z);
                removed++;
            }
            return removed;
        }

        // where each packed caravan's current crate lies on the ground
        private static readonly Dictionary<int, string> _groundCrates = new Dictionary<int, string>();
        /// <summary>
        /// Last packed-list string sent; null forces the next BroadcastPacked to send even if
        /// unchanged.
        /// </summary>
        private static string _lastPacked = null;
        private static float _nextPackedSend = 0f;
        /// <summary>
        /// Rebuilds _groundCrates on full scans and marks the current crate of each packed pocket
        /// as lying at its position; stale copies and crates of unknown or unpacked pockets are
        /// skipped.
        /// </summary>
        private static void ScanCrates()
        {
            _groundCrates.Clear();
            if (Crate.Prefab == null) { return; }
            CollectPrefab(Crate.PrefabName, _scratch);
            foreach (ZDO z in _scratch)
            {
                if (z == null || !z.IsValid()) { continue; }
                int p, s;
                if (!ReadCrate(z, out p, out s)) { continue; }
                Pocket pk;
                if (!Pockets.TryGetValue(p, out pk) || !pk.Packed || pk.Shell.GetInt("lv_crate", 0) != s) { continue; }   // stale copies go at recover time
                Vector3 pos = z.GetPosition();
                string lying = "on the ground at " + K.V(pos);
                _groundCrates[p] = lying;
                // Written only when the text differs, so an unchanged crate doesn't create a new
                // ZDO revision each scan.
                if (pk.Shell.GetString("lv_holder", "") != lying) { pk.Shell.Set("lv_holder", lying); }
            }
        }

        // the crates a client still carries, as "pid:serial" pairs
        internal static void RPC_Holder(long sender, string pids)
        {
            // Input like "12:3,15:1". Malformed pairs are skipped, and only a pair whose serial
            // equals the current lv_crate of a packed pocket changes its holder text.
            if (!Ready || string.IsNullOrEmpty(pids)) { return; }
            string h = "in " + PlayerName(sender) + "'s inventory";
            foreach (string part in pids.Split(','))
            {
                string[] kv = part.Split(':');
                if (kv.Length != 2) { continue; }
                int p, s;
                if (!int.TryParse(kv[0], out p) || !int.TryParse(kv[1], out s)) { continue; }
                Pocket pk;
                if (Pockets.TryGetValue(p, out pk) && pk.Packed && pk.Shell.GetInt("lv_crate", 0) == s && pk.Shell.GetString("lv_holder", "") != h)
                {
                    pk.Shell.Set("lv_holder", h);
                }
            }
        }
        private static float _nextScan = 0f;
        // the full rediscovery of every caravan object runs rarely
        private static float _nextFullScan = 0f;
        private static bool _scannedOnce = false;
        private static bool _warnedNoSlot = false;
        /// <summary>
        /// Rebuilt from scratch by every Scan, so Pocket objects held across scans go out of date.
        /// </summary>
        internal static readonly Dictionary<int, Pocket> Pockets = new Dictionary<int, Pocket>();      // pid -> pocket
        // every zone of every pocket that is kept loaded
        internal static readonly HashSet<Vector2s> PocketZones = new HashSet<Vector2s>();
        private static readonly HashSet<string> _warnedRooms = new HashSet<string>();
        private static readonly HashSet<int> _warnedOrphans = new HashSet<int>();
        /// <summary>
        /// The ZNet instance the current state belongs to; a different instance means a new session
        /// and triggers Stop.
        /// </summary>
        private static ZNet _boundNet;
        internal static bool Running { get { return _boundNet != null; } }

        /// <summary>
        /// True only on the server with all game singletons in place; every RPC handler bails out
        /// otherwise.
        /// </summary>
        private static bool Ready
        {
            get
            {
                return ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null
                    && ZNetScene.instance != null && ZoneSystem.instance != null && WorldGenerator.instance != null;
            }
        }

        internal static void Tick()
        {
            // ItemRescue.Tick runs every frame, even when Ready is false.
            ItemRescue.Tick();
            if (!Ready) { if (_boundNet != null) Stop(); return; }
            // A new session clears all caches; the first scan waits 5 s and is a full one, since
            // _nextFullScan is 0.
            if (_boundNet != ZNet.instance)
            {
                Stop();
                _boundNet = ZNet.instance;
                _nextScan = Time.time + 5f;
                _nextFullScan = 0f;
                Plugin.Info("pocket server started (" + (ZNet.instance.IsDedicated() ? "dedicated server" : "local/host world") + ")");
            }
            float t = Time.time;
            // Scans run every 3 s and are full every 30 s. A failing scan is logged, and the next
            // one comes on schedule.
            if (t >= _nextScan)
            {
                _nextScan = t + 3f;
                bool full = t >= _nextFullScan;
                if (full) _nextFullScan = t + 30f;
                try { Scan(full); } catch (Exception e) { Plugin.Error("pocket scan failed: " + e); }
            }
            if (Systems.KeepLoaded && _scannedOnce) KeepLoaded.Tick(t);
            // Intake and repair checks need a finished scan; a thrown error pushes their own timer
            // 30 s out.
            if (_scannedOnce) { try { IntakeTick(t); } catch (Exception e) { Plugin.Error("varcis intake failed: " + e); _nextIntake = t + 30f; } }
            if (_scannedOnce) { try { RepairTick(t); } catch (Exception e) { Plugin.Error("repair trailer station check failed: " + e); _nextRepair = t + 30f; } }
        }
        private static void Stop()
        {
            // Clearing the id lists matters: partial scans would otherwise resolve ids from the
            // previous session.
            _boundNet = null;
            _scannedOnce = false;
            _repairSent.Clear();
            Pockets.Clear();
            PocketZones.Clear();
            _warnedOrphans.Clear();
            _wagonIds.Clear(); _shellIds.Clear(); _roomIds.Clear(); _trailerIds.Clear();
            _warnedRooms.Clear();
            KeepLoaded.Reset();
        }

        // ---- scanning ---------------------------------------------------------

        // one complete query per prefab into a cleared list
        private static void CollectPrefab(string name, List<ZDO> into)
        {
            // GetAllZDOsWithPrefabIterative returns true when the query is complete, and next
            // carries the resume point between calls; the guard stops the loop after a million
            // calls.
            into.Clear();
            int next = 0, guard = 0;
            do
            {
                if (ZDOMan.instance.GetAllZDOsWithPrefabIterative(name, into, ref next)) { break; }
                if (guard++ >= 1000000) { break; }
            } while (true);
        }

        // called by the wagon spawner when it builds one: pick its data up on
        // the next scan cycle instead of waiting out the full interval
        internal static void RPC_WagonPlaced(long sender)
        {
            // Both timers are only pulled forward, never pushed back, so a burst of placements
            // still scans within half a second.
            if (!Running) { return; }
            _nextFullScan = Mathf.Min(_nextFullScan, Time.time + 0.5f);
            _nextScan = Mathf.Min(_nextScan, Time.time + 0.5f);
        }

        // ids whose object is gone or changed prefab drop off the list
        private static void Resolve(List<ZDOID> ids, int prefab, List<ZDO> into, int alsoPrefab = 0)
        {
            into.Clear();
            // Iterates backwards so RemoveAt leaves the unvisited indices valid, which puts into
            // in reverse id order; alsoPrefab 0 means no second prefab.
            for (int i = ids.Count - 1; i >= 0; i--)
            {
                ZDO z = ZDOMan.instance.GetZDO(ids[i]);
                if (z == null || (z.GetPrefab() != prefab && (alsoPrefab == 0 || z.GetPrefab() != alsoPrefab))) { ids.RemoveAt(i); continue; }
                into.Add(z);
            }
        }

        /// <summary>
        /// Order matters: shells make pockets, wagons attach to or create pockets, rooms and
        /// trailers attach to pockets, then counting, zones, removal of empty orphans, crates and
        /// the broadcast follow.
        /// </summary>
        static void Scan(bool full)
        {
            if (full)
            {
                CollectPrefab(Prefabs.WagonName, _wagons); CollectPrefab(Prefabs.ShellName, _shells);
                CollectPrefab(Prefabs.RoomName, _rooms);
                CollectPrefab(Prefabs.TrailerName, _trailers);
                CollectPrefab(Prefabs.PassengerName, _passengerTmp); _trailers.AddRange(_passengerTmp);
                CollectPrefab(Prefabs.RepairName, _passengerTmp); _trailers.AddRange(_passengerTmp);
                _wagonIds.Clear(); foreach (var z in _wagons) _wagonIds.Add(z.m_uid);
                _shellIds.Clear(); foreach (var z in _shells) _shellIds.Add(z.m_uid);
                _roomIds.Clear(); foreach (var z in _rooms) _roomIds.Add(z.m_uid);
                _trailerIds.Clear(); foreach (var z in _trailers) _trailerIds.Add(z.m_uid);
            }
            else
            {
                Resolve(_wagonIds, Prefabs.WagonHash, _wagons);
                Resolve(_shellIds, Prefabs.ShellHash, _shells);
                Resolve(_roomIds, Prefabs.RoomHash, _rooms);
                ResolveTrailers();
            }

            // The previous snapshot is kept only to carry the orphan counters over.
            var previous = new Dictionary<int, Pocket>(Pockets);
            Pockets.Clear();
            foreach (var z in _shells)
            {
                int pid = z.GetInt("lv_pid", 0);
                if (pid <= 0) continue;
                // A second shell with the same pid loses to the first in query order and stays in
                // the world.
                if (Pockets.ContainsKey(pid)) { Plugin.Warn("two pocket shells share id " + pid + " (" + z.m_uid + "); the second is ignored, not deleted"); continue; }
                var p = new Pocket { Pid = pid, Shell = z, Center = z.GetPosition(), RoomSize = Layout.EvenRoomSize(Mathf.RoundToInt(z.GetFloat("lv_rs", 24f))), WagonId = z.GetZDOID("lv_wagon") };
                if (previous.TryGetValue(pid, out var was)) p.OrphanEmptyScans = was.OrphanEmptyScans;
                FillZones(p);
                Pockets[pid] = p;
            }

            var byPid = new Dictionary<int, List<ZDO>>();
            foreach (var z in _wagons)
            {
                int pid = z.GetInt("lv_pid", 0);
                // A wagon without a pid gets a pocket right away; CreatePocketFor may defer or
                // fail, and the wagon is then tried again next scan.
                if (pid <= 0) { CreatePocketFor(z); continue; }
                if (!byPid.TryGetValue(pid, out var l)) byPid[pid] = l = new List<ZDO>();
                l.Add(z);
            }
            foreach (var kv in byPid)
            {
                int pid = kv.Key;
                var list = kv.Value;
                ZDO wagon = list[0];
                // Of several wagons with one pid, the one named in the shell's lv_wagon is kept,
                // otherwise the first; the others get pid 0 and a new pocket on a later scan.
                if (list.Count > 1)
                {
                    Pockets.TryGetValue(pid, out var claimant);
                    foreach (var z in list) if (claimant != null && z.m_uid == claimant.WagonId) { wagon = z; break; }
                    foreach (var z in list)
                    {
                        if (z == wagon) continue;
                        Plugin.Warn("wagon " + z.m_uid + " shares pocket id " + pid + " with wagon " + wagon.m_uid + " (copied by a blueprint mod?); giving the copy a new pocket");
                        z.Set("lv_pid", 0);
                    }
                }
                // A wagon whose shell is missing gets a new shell at its recorded lv_ppos; without
                // that position it is unassigned.
                if (!Pockets.TryGetValue(pid, out var p))
                {
                    if (wagon.GetVec3("lv_ppos", out var loc))
                    { Plugin.Warn("wagon " + wagon.m_uid + " points at pocket " + pid + " but its shell is missing; regenerating the shell at " + K.V(loc)); p = CreateShell(pid, loc, wagon); Pockets[pid] = p; _shells.Add(p.Shell); _shellIds.Add(p.Shell.m_uid); }
                    else { wagon.Set("lv_pid", 0); continue; }
                }
                if (p.WagonId != wagon.m_uid) { p.Shell.Set("lv_wagon", wagon.m_uid); p.WagonId = wagon.m_uid; }
                p.WagonZdo = wagon;
                string wname = wagon.GetString("lv_name", "");
                if (p.Shell.GetString("lv_wname", "") != wname) p.Shell.Set("lv_wname", wname);
                var wsaved = p.Shell.GetVec3("lv_wpos", Vector3.zero);
                var wnow = wagon.GetPosition();
                // lv_wpos is rewritten only when the wagon moved more than 0.5 m (0.25 squared),
                // to avoid writing on every small shift.
                if ((wsaved - wnow).sqrMagnitude > 0.25f) p.Shell.Set("lv_wpos", wnow);
            }
            // Rooms must come after wagons are attached and before counting, because Count adds
            // room players.
            ScanRooms(full, previous);

            PocketZones.Clear();
            var empty = new List<Pocket>();
            foreach (var p in Pockets.Values)
            {
                Count(p);
                if (!p.Packed || Cfg.PackedKeepRunning.Value) foreach (var z in p.Zones) PocketZones.Add(z);
                // With a wagon, the orphan counter resets and the counts are mirrored onto the
                // wagon when they differ.
                if (p.WagonZdo != null)
                {
                    p.OrphanEmptyScans = 0;
                    if (p.WagonZdo.GetInt("lv_stuff", -1) != p.Stuff) p.WagonZdo.Set("lv_stuff", p.Stuff);
                    if (p.WagonZdo.GetInt("lv_pieces", -1) != p.Pieces) p.WagonZdo.Set("lv_pieces", p.Pieces);
                }
                else if (full)
                {
                    if (p.Packed)
                    {
                        p.OrphanEmptyScans = 0;
                        if (_warnedOrphans.Add(p.Pid)) Plugin.Info("pocket " + p.Pid + " is packed into a crate (" + p.Shell.GetString("lv_holder", "whereabouts unknown") + "); kept as it is");
                    }
                    else if (p.Rooms.Count > 0)
                    {
                        if (_warnedOrphans.Add(p.Pid)) Plugin.Info("pocket " + p.Pid + " kept: its wagon is gone, but " + p.Rooms.Count + " trailer room(s) are part of it");
                    }
                    else if (p.Stuff == 0 && p.AllPlayers == 0 && Cfg.DeleteEmptyPocketWithWagon.Value)
                    {
                        if (++p.OrphanEmptyScans >= 2) empty.Add(p);
                    }
                    else
                    {
                        p.OrphanEmptyScans = 0;
                        if (_warnedOrphans.Add(p.Pid)) Plugin.Info("pocket " + p.Pid + " kept: its wagon is gone but it " + (p.Stuff > 0 ? "contains " + p.Stuff + " object(s) (" + p.Pieces + " player-built piece(s))" : p.Players > 0 ? "has a player inside" : "is set to be kept") + ". Admins can reach it with varcis_goto " + p.Pid + ".");
                    }
                }
            }
            // Counted again just before destroying, since Count only checks the main rooms' own
            // players; a pocket that has rooms is kept.
            foreach (var p in empty)
            {
                Count(p);
                if (p.Stuff == 0 && p.Players == 0 && p.Rooms.Count <= 0)
                { Plugin.Info("pocket " + p.Pid + " removed: its wagon was deconstructed and the pocket was empty"); DestroyNow(p.Shell); Pockets.Remove(p.Pid); }
            }
            // Zones are rebuilt after any removal attempt, so a destroyed pocket's zones stop
            // being listed.
            if (empty.Count > 0)
            {
                PocketZones.Clear();
                foreach (var p in Pockets.Values)
                    if (!p.Packed || Cfg.PackedKeepRunning.Value) foreach (var z in p.Zones) PocketZones.Add(z);
            }
            if (full) { ScanCrates(); }
            BroadcastPacked(full);
            _scannedOnce = true;
        }
        /// <summary>
        /// One record per pocket: pid, packed, crate, packer, the x and z bounds, wagon present,
        /// the wagon x and z rounded to even metres, creator and name, ending with ';'. It sends
        /// when the string changed, or on a full scan once 60 s have passed since the last send.
        /// Center x 1000, z 2000 and RoomSize 24 give x 975 to 1025 and z 1987 to 2013 before rooms
        /// widen it.
        /// </summary>
        private static void BroadcastPacked(bool periodic)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Pocket p in Pockets.Values)
            {
                float minX = p.Center.x - p.RoomSize - 1f, maxX = p.Center.x + p.RoomSize + 1f;
                float minZ = p.Center.z - p.RoomSize * 0.5f - 1f, maxZ = p.Center.z + p.RoomSize * 0.5f + 1f;
                foreach (Room r in p.Rooms)
                {
                    // Rooms widen the box by half their size plus 1 m, and to the west also by
                    // their corridor.
                    float h = r.Size * 0.5f + 1f;
                    minX = Mathf.Min(minX, r.Center.x - h - r.Corridor); maxX = Mathf.Max(maxX, r.Center.x + h);
                    minZ = Mathf.Min(minZ, r.Center.z - h); maxZ = Mathf.Max(maxZ, r.Center.z + h);
                }
                // the wagon's position is rounded to even metres
                ZDO wz = p.Packed ? null : WagonFor(p);
                Vector3 wpos = wz != null ? wz.GetPosition() : Vector3.zero;
                string wname = wz != null ? wz.GetString("lv_name", "") : p.Shell.GetString("lv_wname", "");
                sb.Append(p.Pid).Append(',').Append(p.Packed ? 1 : 0).Append(',').Append(p.Shell.GetInt("lv_crate", 0)).Append(',')
                  .Append(p.Shell.GetLong("lv_packedby", 0L)).Append(',')
                  .Append(minX.ToString("0", K.Inv)).Append(',').Append(maxX.ToString("0", K.Inv)).Append(',')
                  .Append(minZ.ToString("0", K.Inv)).Append(',').Append(maxZ.ToString("0", K.Inv)).Append(',')
                  .Append(wz != null ? "1" : "0").Append(',')
                  .Append((Mathf.Round(wpos.x / 2f) * 2f).ToString("0", K.Inv)).Append(',')
                  .Append((Mathf.Round(wpos.z / 2f) * 2f).ToString("0", K.Inv)).Append(',')
                  // the placed wagon's creator
                  .Append(wz != null ? wz.GetLong(ZDOVars.s_creator, 0L) : 0L).Append(',')
                  .Append((wname ?? "").Replace(";", ",").Replace("\n", " ")).Append(';');
            }
            string s = sb.ToString();
            // Unchanged data is skipped unless this is a periodic call and the 60 s resend is due.
            if (s == _lastPacked && !(periodic && Time.time >= _nextPackedSend)) { return; }
            _lastPacked = s;
            _nextPackedSend = Time.time + 60f;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Packing.RpcPackedList, s);
        }

        internal static void RPC_PackedListReq(long sender)
        {
            if (!Ready) { return; }
            // The broadcast follows from the scan pulled forward here, at most half a second
            // later.
            _lastPacked = null;        // answer even if nothing changed
            _nextScan = Mathf.Min(_nextScan, Time.time + 0.5f);
        }

        /// <summary>
        /// Admin-only; each caravan is listed as placed with its linked trailers, packed with its
        /// holder, or orphaned, followed by room and object counts.
        /// </summary>
        internal static void RPC_CaravanListReq(long sender)
        {
            if (!Ready) { return; }
            if (!IsAdmin(sender)) { ZRoutedRpc.instance.InvokeRoutedRPC(sender, VarcisClient.RpcListResp, "caravan_list: admins only."); return; }
            StringBuilder sb = new StringBuilder();
            sb.Append("caravan_list: ").Append(Pockets.Count).Append(" caravan(s)");
            foreach (Pocket p in Pockets.Values)
            {
                ZDO w = WagonFor(p);
                bool available = w != null;
                string name = available ? w.GetString("lv_name", "") : p.Shell.GetString("lv_wname", "");
                if (string.IsNullOrEmpty(name)) { name = "Varcis"; }
                sb.Append("\n  #").Append(p.Pid).Append("  \"").Append(name).Append('"').Append("  ");
                if (available)
                {
                    int linked = LinkedTrailers(p.Pid).Count;
                    sb.Append("PLACED at " + K.V(w.GetPosition()) + ", " + linked + " linked trailer(s)");
                }
                else if (p.Packed)
                {
                    string h = p.Shell.GetString("lv_holder", "");
                    sb.Append("PACKED by " + p.Shell.GetString("lv_packedbyname", "?") + ", crate " + p.Shell.GetInt("lv_crate", 0)
                        + ", " + (string.IsNullOrEmpty(h) ? "whereabouts unknown" : "last seen " + h));
                }
                else { sb.Append("ORPHANED (no varcis, not packed): caravan_recover " + p.Pid + " sets it up next to you"); }
                sb.Append(", " + p.Rooms.Count + " trailer room(s), " + p.Stuff + " object(s) in the varcis's own rooms");
            }
            string msg = sb.ToString();
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, VarcisClient.RpcListResp, msg);
        }

        // ---- pocket zones ---------------------------------------------------

        private static void FillZones(Pocket p)
        {
            p.Zones.Clear();
            float half = p.RoomSize + 0.5f + 3f;      // +3 m margin
            float halfZ = p.RoomSize * 0.5f + 0.5f + 3f;
            Vector2s a = ZoneSystem.GetZone(p.Center + new Vector3(-half, 0f, -halfZ));
            Vector2s b = ZoneSystem.GetZone(p.Center + new Vector3(half, 0f, halfZ));
            for (int x = a.x; x <= b.x; x++)
            {
                for (int y = a.y; y <= b.y; y++)
                {
                    p.Zones.Add(new Vector2s(x, y));
                }
            }
        }

        /// <summary>
        /// Clears into first; the zero distances limit the search to the given zone.
        /// </summary>
        internal static void ZoneObjects(Vector2s zone, List<ZDO> into)
        {
            into.Clear();
            // 0/0 = this zone only
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(0, 0, false), into, null);
        }

        // ---- counting -------------------------------------------------------

        private static void Count(Pocket p)
        {
            int stuff = 0, pieces = 0, players = 0;
            foreach (Vector2s z in p.Zones)
            {
                ZoneObjects(z, _tmp);
                foreach (ZDO obj in _tmp)
                {
                    if (obj == null || !obj.IsValid() || !Layout.Contains(p.Center, p.RoomSize, obj.GetPosition(), 2f)) { continue; }
                    int pr = obj.GetPrefab();
                    if (pr == Prefabs.ShellHash) { continue; }
                    if (pr == Prefabs.PlayerHash) { players++; continue; }
                    if (!obj.Persistent) { continue; }
                    stuff++;
                    if (obj.GetLong(ZDOVars.s_creator, 0L) != 0L) { pieces++; }
                }
            }
            p.Stuff = stuff;
            p.Pieces = pieces;
            p.Players = players;
            p.AllPlayers = players;
            foreach (Room r in p.Rooms) { p.AllPlayers += r.Players; }
        }

        // rooms are attached to their pockets, trailers to their rooms; rooms whose
        // trailer is gone are removed once they are the last of their row and empty
        static void ScanRooms(bool full, Dictionary<int, Pocket> previous)
        {
            foreach (var z in _rooms)
            {
                // Room ZDOs without a pid or a room id are not part of any caravan and are
                // skipped.
                int pid = z.GetInt("lv_pid", 0), index = z.GetInt("lv_room", 0); if (pid <= 0 || index <= 0) continue;
                // Rooms of a pid with no shell are kept and warned about once per pid.
                if (!Pockets.TryGetValue(pid, out var p)) { if (_warnedRooms.Add("nopocket" + pid)) Plugin.Warn("trailer room(s) of caravan " + pid + " have no pocket shell any more; they're kept as they are (varcis_list shows them)"); continue; }
                bool dup = false;
                foreach (var r in p.Rooms) if (r.RoomId == index) dup = true;
                if (dup) { if (_warnedRooms.Add("dup" + pid + ":" + index)) Plugin.Warn("two rooms share id " + index + " in caravan " + pid + " (" + z.m_uid + "); the second is ignored, not deleted"); continue; }
                // Size is normalised to an even value and a negative stored corridor is clamped to
                // 0.
                var room = new Room { Zdo = z, RoomId = index, Center = z.GetPosition(), Size = RoomLayout.EvenSize(Mathf.RoundToInt(z.GetFloat("lv_rs", 24f))), Corridor = Mathf.Max(0f, z.GetFloat("lv_corr", 0f)), Large = z.GetBool("lv_large", false), Side = z.GetBool("lv_side", false) };
                // The room's orphan counter survives the rebuild when the previous snapshot had
                // the same room id.
                if (previous.TryGetValue(pid, out var was)) foreach (var rr in was.Rooms) if (rr.RoomId == index) room.OrphanEmptyScans = rr.OrphanEmptyScans;
                p.Rooms.Add(room);
            }
            foreach (var z in _trailers)
            {
                int pid = z.GetInt("lv_pid", 0), index = z.GetInt("lv_room", 0);
                // Roomless trailers have lv_room 0 and are skipped here.
                if (pid <= 0 || index <= 0) continue;
                if (!Pockets.TryGetValue(pid, out var p)) continue;
                Room room = null;
                foreach (var r in p.Rooms) if (r.RoomId == index) room = r;
                if (room == null)
                {
                    // A trailer whose room is gone rebuilds it from its own lv_ppos; without it,
                    // the trailer is unlinked.
                    if (z.GetVec3("lv_ppos", out var loc))
                    { Plugin.Warn("trailer " + z.m_uid + " points at room " + index + " of caravan " + pid + " but the room is missing; rebuilding it at " + K.V(loc)); room = CreateRoom(p, index, loc, Mathf.RoundToInt(z.GetFloat("lv_rs", Cfg.StandardRoom.Value)), z.GetBool("lv_large", false), z.GetBool("lv_side", false), z); p.Rooms.Add(room); }
                    else { z.Set("lv_room", 0); z.Set("lv_linked", false); continue; }
                }
                // A second trailer naming the same room is fully cleared, so it can later link and
                // get a room of its own.
                if (room.Trailer != null && room.Trailer != z)
                {
                    Plugin.Warn("trailer " + z.m_uid + " shares room " + index + " of caravan " + pid + " with trailer " + room.Trailer.m_uid + " (copied?); the copy is unlinked and can link for a room of its own");
                    z.Set("lv_pid", 0); z.Set("lv_room", 0); z.Set("lv_linked", false);
                    continue;
                }
                room.Trailer = z;
                var tname = z.GetString("lv_name", "");
                // The room's lv_wname mirrors the trailer's name, so FromRooms can restore it.
                if (room.Zdo.GetString("lv_wname", "") != tname) room.Zdo.Set("lv_wname", tname);
            }
            foreach (var p in Pockets.Values)
            {
                // Layout first, because it sets the corridors that RoomZones and CountRoom use;
                // every room's zones are then added to the pocket's list.
                ApplyLayout(p);
                foreach (var r in p.Rooms)
                {
                    RoomZones(r, p.Zones);
                    CountRoom(r);
                    if (r.Trailer != null)
                    {
                        r.OrphanEmptyScans = 0;
                        if (r.Trailer.GetInt("lv_stuff", -1) != r.Stuff) r.Trailer.Set("lv_stuff", r.Stuff);
                        if (r.Trailer.GetInt("lv_pieces", -1) != r.Pieces) r.Trailer.Set("lv_pieces", r.Pieces);
                    }
                }
                // Only on full scans of unpacked pockets. After ApplyLayout's sort, south is the
                // easternmost standard room and side the easternmost side room, so only a row's
                // last room can be removed and no gap opens mid-row.
                if (full && !p.Packed)
                {
                    Room south = null, side = null;
                    foreach (var r in p.Rooms) { if (r.Side) side = r; else south = r; }
                    foreach (var r in p.Rooms)
                    {
                        if (r.Trailer != null) continue;
                        bool end = (r == south || r == side);
                        if (end && (r.Stuff > 0 || r.Players > 0))
                        {
                            if (_warnedRooms.Add("waiting" + p.Pid + ":" + r.RoomId))
                                Plugin.Info("caravan " + p.Pid + ": room " + r.RoomId + "'s trailer is gone; the room is removed once it's empty and nobody is in it (" + r.Stuff + " object(s), " + r.Players + " player(s) now)");
                        }
                        // Removed after two full scans in a row found it empty, with one more
                        // recount just before destroying.
                        if (end && r.Stuff == 0 && r.Players == 0 && Cfg.DeleteEmptyPocketWithWagon.Value)
                        {
                            if (++r.OrphanEmptyScans >= 2 && r.Players == 0)
                            {
                                CountRoom(r);
                                if (r.Stuff == 0 && r.Players == 0)
                                { Plugin.Info("caravan " + p.Pid + ": room " + r.RoomId + " removed (its trailer was deconstructed and the room was empty)"); DestroyNow(r.Zdo); }
                            }
                        }
                        else if (r.Stuff > 0 && _warnedRooms.Add("kept" + p.Pid + ":" + r.RoomId))
                            Plugin.Info("caravan " + p.Pid + ": room " + r.RoomId + " kept: its trailer is gone but it contains " + r.Stuff + " object(s); the next trailer that links gets an empty room, and admins can reach this one with varcis_goto " + p.Pid);
                    }
                }
            }
        }
        /// <summary>
        /// Rooms are sorted standard first, then side, each by x. The standard row starts at the
        /// main east edge, Center.x + RoomSize. A room touching the one before (within 0.05 m)
        /// gives that one lv_east 1; otherwise lv_east is 2 and a corridor fills the gap. A
        /// previous east of 1024 and a West of 1030.5 give a 6.5 m gap and a 6 m corridor.
        /// </summary>
        private static void ApplyLayout(Pocket p)
        {
            p.Rooms.Sort((a, b) => a.Side != b.Side ? (a.Side ? 1 : -1) : a.Center.x.CompareTo(b.Center.x));
            float prevEast = p.Center.x + p.RoomSize;
            ZDO prevZdo = p.Shell;
            Room prevEastRoom = null;      // the previous room of the large row
            foreach (Room r in p.Rooms)
            {
                if (r.Side)
                {
                    // Side rooms open west only onto a touching side room (2), and the previous
                    // side room opens east (1) only then; they never get corridors.
                    bool abuts = prevEastRoom != null && Mathf.Abs(r.West - prevEastRoom.East) < 0.05f;
                    SetInt(r.Zdo, "lv_west", abuts ? 2 : 0);
                    if (prevEastRoom != null) { SetInt(prevEastRoom.Zdo, "lv_east", abuts ? 1 : 0); }
                    SetFloat(r.Zdo, "lv_corr", 0f);
                    prevEastRoom = r;
                    continue;
                }
                float gap = r.West - prevEast;
                bool abuts2 = Mathf.Abs(gap) < 0.05f;
                SetInt(prevZdo, "lv_east", abuts2 ? 1 : 2);
                // The 0.5 m taken off the gap is the new room's own wall.
                float corridor = abuts2 ? 0f : Mathf.Max(0f, gap - 0.5f);   // own wall once there's daylight between
                if (gap < -0.05f && _warnedRooms.Add("overlap" + p.Pid + ":" + r.RoomId))
                { Plugin.Warn("caravan " + p.Pid + ": room " + r.RoomId + " overlaps the room before it by " + (-gap).ToString("0.0") + " m"); }
                SetFloat(r.Zdo, "lv_corr", corridor);
                r.Corridor = corridor;
                prevEast = r.East;
                prevZdo = r.Zdo;
            }
            // The easternmost standard room, or the shell if there is none, and the last side room
            // get no east opening.
            SetInt(prevZdo, "lv_east", 0);
            if (prevEastRoom != null) { SetInt(prevEastRoom.Zdo, "lv_east", 0); }
            // ---- north/south: large rooms only, one doorway per standard cell
            Dictionary<ZDO, float> northLinked = new Dictionary<ZDO, float>();   // standard cell -> door x offset
            float northFace = p.Center.z + p.RoomSize * 0.5f + 0.5f;             // standard rows are centred
            foreach (Room r in p.Rooms)
            {
                if (!r.Side) { continue; }
                float southFace = r.Center.z - r.Size * 0.5f - 0.5f;
                // Size 32 and RoomSize 24 give half 13.6, so a cell centre more than 13.6 m from
                // the room's centre is out of reach.
                float half = r.Size * 0.5f - p.RoomSize * 0.1f;        // keep the doorway off the corners
                ZDO best = null; float bestX = 0f, bestD = float.MaxValue, cellCx = 0f;
                System.Action<ZDO, float, float, float> tryCell = (z, cellX, cellFace, cx) =>
                {
                    if (Mathf.Abs(cellFace - southFace) > 0.05f) { return; }
                    if (Mathf.Abs(cellX - r.Center.x) > half) { return; }
                    // a cell already linked only accepts a doorway at the same offset
                    if (northLinked.ContainsKey(z) && Mathf.Abs(northLinked[z] - (cellX - cx)) > 0.01f) { return; }
                    float hw = Mathf.Abs(cellX - r.Center.x);
                    if (hw < bestD) { bestD = hw; best = z; bestX = cellX; cellCx = cx; }
                };
                // the varcis's own two cells count too
                tryCell(p.Shell, p.Center.x - p.RoomSize * 0.5f, northFace, p.Center.x);
                tryCell(p.Shell, p.Center.x + p.RoomSize * 0.5f, northFace, p.Center.x);
                foreach (Room q in p.Rooms)
                {
                    if (!q.Side && !northLinked.ContainsKey(q.Zdo)) { tryCell(q.Zdo, q.Center.x, q.Center.z + q.Size * 0.5f + 0.5f, q.Center.x); }
                }
                // Storing the offset from the cell's centre lets the shell place its door under
                // either of its two cells.
                if (best != null && !northLinked.ContainsKey(best))
                {
                    northLinked[best] = bestX - cellCx;
                    SetInt(r.Zdo, "lv_south", 2);
                    SetFloat(r.Zdo, "lv_southx", bestX - r.Center.x);
                }
                else { SetInt(r.Zdo, "lv_south", 0); }
            }
            // the varcis and the standard rooms open north where a large room links
            foreach (ZDO z in new ZDO[] { p.Shell })
            {
                float ox;
                if (northLinked.TryGetValue(z, out ox)) { SetInt(z, "lv_north", 2); SetFloat(z, "lv_northx", ox); }
                else { SetInt(z, "lv_north", 0); }
            }
            foreach (Room r in p.Rooms)
            {
                if (r.Side) { continue; }
                float ox;
                if (northLinked.TryGetValue(r.Zdo, out ox)) { SetInt(r.Zdo, "lv_north", 2); SetFloat(r.Zdo, "lv_northx", ox); }
                else { SetInt(r.Zdo, "lv_north", 0); }
            }
        }

        /// <summary>
        /// Writes only on a real change, so scans don't add ZDO revisions; since the default is 0,
        /// setting 0 on an unset key writes nothing.
        /// </summary>
        private static void SetFloat(ZDO z, string key, float v)
        {
            if (Mathf.Abs(z.GetFloat(key, 0f) - v) > 0.01f) { z.Set(key, v); }
        }
        private static void SetInt(ZDO z, string key, int v)
        {
            if (z.GetInt(key, 0) != v) { z.Set(key, v); }
        }

        // a room's zones, with the same margin as a pocket's own zones
        private static void RoomZones(Room r, List<Vector2s> into)
        {
            float half = r.Size * 0.5f + 0.5f + 3f;
            float halfZ = r.Size * 0.5f + 0.5f + 3f;
            Vector2s a = ZoneSystem.GetZone(r.Center + new Vector3(-half - r.Corridor, 0f, -halfZ));
            Vector2s b = ZoneSystem.GetZone(r.Center + new Vector3(half, 0f, halfZ));
            for (int x = a.x; x <= b.x; x++)
            {
                for (int y = a.y; y <= b.y; y++)
                {
                    Vector2s z = new Vector2s(x, y);
                    if (!into.Contains(z)) { into.Add(z); }
                }
            }
        }

        /// <summary>
        /// Uses a 0.5 m margin, tighter than the main rooms' 2 m, and skips room and shell ZDOs as
        /// well as non-persistent objects.
        /// </summary>
        private static void CountRoom(Room r)
        {
            int stuff = 0, pieces = 0, players = 0;
            _roomZones.Clear();
            RoomZones(r, _roomZones);
            foreach (Vector2s z in _roomZones)
            {
                ZoneObjects(z, _tmp);
                foreach (ZDO obj in _tmp)
                {
                    if (obj == null || !obj.IsValid() || !RoomLayout.Contains(r.Center, r.Size, r.Corridor, obj.GetPosition(), 0.5f)) { continue; }
                    int pr = obj.GetPrefab();
                    if (pr == Prefabs.RoomHash || pr == Prefabs.ShellHash) { continue; }
                    if (pr == Prefabs.PlayerHash) { players++; continue; }
                    if (!obj.Persistent) { continue; }
                    stuff++;
                    if (obj.GetLong(ZDOVars.s_creator, 0L) != 0L) { pieces++; }
                }
            }
            r.Stuff = stuff; r.Pieces = pieces; r.Players = players;
        }

        /// <summary>
        /// Creates the room ZDO with an even size and a doorway capped at size minus 2: size 10
        /// with a configured 12 stores 8. It is appended to the caches and returned with its
        /// trailer already set.
        /// </summary>
        private static Room CreateRoom(Pocket p, int id, Vector3 center, int size, bool large, bool side, ZDO trailer)
        {
            int s = RoomLayout.EvenSize(size);
            ZDO z = ZDOMan.instance.CreateNewZDO(center, Prefabs.RoomHash);
            z.SetPrefab(Prefabs.RoomHash);
            z.Persistent = true;
            z.Type = ZDO.ObjectType.Solid;
            z.Distant = false;
            z.SetRotation(Quaternion.identity);
            z.SetOwner(ZDOMan.GetSessionID());
            z.Set("lv_pid", p.Pid);
            z.Set("lv_room", id);
            z.Set("lv_rs", (float)s);
            z.Set("lv_wh", (float)Cfg.RoomHeight.Value);
            z.Set("lv_dw", (float)Mathf.Min(Cfg.DoorwayWidth.Value, s - 2));
            z.Set("lv_large", large);
            z.Set("lv_side", side);
            z.Set("lv_wname", trailer != null ? trailer.GetString("lv_name", "") : "");
            _rooms.Add(z); _roomIds.Add(z.m_uid);
            return new Room { Zdo = z, RoomId = id, Center = center, Size = s, Large = large, Side = side, Trailer = trailer };
        }

        // ---- link RPC -------------------------------------------------------

        private static void LinkResp(long to, ZDOID trailer, bool ok, string msg)
        {
            // Refusals are logged as diagnostics; the client always gets the trailer id, 1 or 0,
            // and the message.
            if (!ok) { Plugin.Diag("trailer link refused: " + msg); }
            ZRoutedRpc.instance.InvokeRoutedRPC(to, VarcisClient.RpcLinkResp, trailer, ok ? 1 : 0, msg);
        }

        // a room trailer gets an empty room left by an earlier trailer, or a new
        // one at the end of its row
        internal static void RPC_LinkReq(long sender, ZDOID trailerId, int pid, int large)
        {
            if (!Ready) return;
            var t = ZDOMan.instance.GetZDO(trailerId);
            if (t == null || !Prefabs.IsTrailerPrefab(t.GetPrefab())) { LinkResp(sender, trailerId, false, "That trailer isn't loaded on the server — try again in a moment."); return; }
            if (!Cfg.Trailers.Value || !Systems.Caravan) { LinkResp(sender, trailerId, false, "Varcis trailers are turned off on this server."); return; }
            // A trailer placed since the last full scan is added to the cache here, so counts and
            // LinkedTrailers see it.
            if (!_trailerIds.Contains(t.m_uid)) { _trailerIds.Add(t.m_uid); _trailers.Add(t); }
            if (Prefabs.IsRoomlessPrefab(t.GetPrefab())) { LinkRoomless(sender, t, pid); return; }
            // A trailer that already holds a pid and room is refused rather than moved to another
            // caravan.
            if (t.GetInt("lv_pid", 0) > 0 && t.GetInt("lv_room", 0) > 0) { LinkResp(sender, trailerId, false, "This trailer already has a room."); return; }
            if (!Pockets.TryGetValue(pid, out var p) || WagonFor(p) == null) { LinkResp(sender, trailerId, false, "That varcis's interior isn't ready yet — try again in a moment."); return; }
            bool isLarge = large != 0;
            int existing = 0, existingTrains = 0, highestId = 0;
            // The limit counts only rooms with a trailer, while train numbers continue from the
            // highest lv_train of any linked trailer of this caravan.
            foreach (var r in p.Rooms) { if (r.Trailer != null) existing++; highestId = Math.Max(highestId, r.RoomId); }
            foreach (var z in _trailers) if (z.GetInt("lv_pid", 0) == pid && z.GetBool("lv_linked", false)) existingTrains = Math.Max(existingTrains, z.GetInt("lv_train", 0));
            int max = Cfg.MaxTrailers.Value;
            if (existing >= max) { LinkResp(sender, trailerId, false, "This Varcis already has " + existing + " trailer(s), the most allowed."); return; }
            Room room = null;
            // An earlier room of the same size class that has no trailer and was empty at the last
            // count is reused before a new one is made.
            foreach (var r in p.Rooms) if (r.Trailer == null && r.Large == isLarge && r.Stuff == 0 && r.Players == 0) { room = r; break; }
            string how;
            if (room != null)
            {
                room.Trailer = t;
                room.Zdo.Set("lv_wname", t.GetString("lv_name", ""));
                how = "an empty room left by an earlier trailer";
            }
            else
            {
                // A standard room goes east of the easternmost standard room, or of the main east
                // edge: Center.x 1000 and RoomSize 24 put a 24 m room at x 1036.5, whose West is
                // 1024 and abuts. It is refused if it would reach past any non-side large room's
                // west wall.
                int b = RoomLayout.EvenSize(isLarge ? Cfg.LargeRoom.Value : Cfg.StandardRoom.Value);
                float edge = p.Center.x + p.RoomSize;
                float x = 0f;
                if (!isLarge)
                {
                    float c = edge;
                    foreach (var r in p.Rooms) if (!r.Side && !r.Large) c = Mathf.Max(c, r.East);
                    x = c + 0.5f + b * 0.5f;
                    foreach (var r in p.Rooms) if (!r.Side && r.Large && x + b * 0.5f > r.West + 0.01f)
                        { LinkResp(sender, trailerId, false, "No space left for another Standard room before this Varcis's Large rooms."); return; }
                }
                var z = p.Center.z;
                // A large room goes north of the main rooms, east of the last side room or from
                // the main west outer edge. RoomSize 24, Center z 2000 and size 32 give z 2029, so
                // its south face 2012.5 meets the main north face.
                if (isLarge)
                {
                    float c = p.Center.x - p.RoomSize - 0.5f;
                    bool any = false;
                    foreach (var r in p.Rooms) if (r.Side) { c = any ? Mathf.Max(c, r.East) : r.East; any = true; }
                    x = c + 0.5f + b * 0.5f;
                    z = p.Center.z + p.RoomSize * 0.5f + 1f + b * 0.5f;
                }
                var pos = new Vector3(x, p.Center.y, z);
                // The id is the highest room id plus one, and the large flag is passed as both
                // Large and Side.
                room = CreateRoom(p, highestId + 1, pos, b, isLarge, isLarge, t);
                p.Rooms.Add(room);
                how = "a new room";
            }
            t.Set("lv_pid", pid);
            t.Set("lv_room", room.RoomId);
            t.Set("lv_rs", room.Size);
            t.Set("lv_large", isLarge);
            t.Set("lv_ppos", room.Center);
            t.Set("lv_side", room.Side);
            t.Set("lv_arrive", room.Center + RoomLayout.ArriveLocal(room.Size, room.Side));
            t.Set("lv_linked", true);
            t.Set("lv_train", existingTrains + 1);
            // The counts start at 0, whether the room is new or an empty reused one.
            t.Set("lv_stuff", 0);
            t.Set("lv_pieces", 0);
            // Doorways, zones and kept-loaded zones are updated now rather than on the next scan.
            ApplyLayout(p);
            RoomZones(room, p.Zones);
            foreach (var z in p.Zones) PocketZones.Add(z);
            // Only a warning; the room is linked even over land or shallow water.
            if (!DeepOceanAt(WorldGenerator.instance, room.Center, ZoneSystem.instance.m_waterLevel - Cfg.OceanDepthMargin.Value))
                Plugin.Warn("caravan " + pid + ": room " + room.RoomId + " is above land or shallow water; that ground's zone loads with the room (it's far below, so nothing reaches the room)");
            var wagon = WagonFor(p);
            string wname = wagon != null ? wagon.GetString("lv_name", "") : "";
            if (string.IsNullOrEmpty(wname)) wname = "Varcis";
            string which = (isLarge ? "Large" : "Standard") + " room (" + room.Size + " x " + room.Size + " m)";
            Plugin.Info("caravan " + pid + ": trailer " + t.m_uid + " linked as car " + (existingTrains + 1) + ", " + how + ": room " + room.RoomId + ", " + which + " at " + K.V(room.Center) + (room.Side ? "; beside the row of Standard rooms, through a doorway in a double " + 1f.ToString("0.0", K.Inv) + " m wall" : room.Corridor > 0.01f ? "; a " + room.Corridor.ToString("0.0") + " m corridor joins it to the room before it" : "; it shares a " + 0.5f.ToString("0.0", K.Inv) + " m wall with the room before it (no gap, so crafting from nearby containers and drawer pickup reach across)"));
            LinkResp(sender, trailerId, true, "Linked to '" + wname + "': this trailer has its own " + which + " inside.");
        }
        /// <summary>
        /// Links a passenger or repair trailer, each behind its own config switch. Every other
        /// linked trailer of the caravan counts toward MaxTrailers plus 2, a caravan may pull one
        /// repair trailer only, and the new car's number is the highest plus one.
        /// </summary>
        static void LinkRoomless(long sender, ZDO t, int pid)
        {
            bool repair = Prefabs.KindOf(t.GetPrefab()) == TrailerKind.Repair;
            if (!repair && !Cfg.Passengers.Value) { LinkResp(sender, t.m_uid, false, "Passenger trailers are turned off on this server."); return; }
            if (repair && !Cfg.RepairTrailers.Value) { LinkResp(sender, t.m_uid, false, "Repair trailers are turned off on this server."); return; }
            if (!Pockets.TryGetValue(pid, out var p) || WagonFor(p) == null) { LinkResp(sender, t.m_uid, false, "That varcis isn't ready yet — try again in a moment."); return; }
            if (p.Packed) { LinkResp(sender, t.m_uid, false, "That Varcis is packed."); return; }
            int cars = 0, highestTrain = 0;
            foreach (var z in _trailers)
            {
                if (z == t || z.GetInt("lv_pid", 0) != pid || !z.GetBool("lv_linked", false)) continue;
                cars++;
                highestTrain = Math.Max(highestTrain, z.GetInt("lv_train", 0));
            }
            int most = Cfg.MaxTrailers.Value + 2;
            if (cars >= most)
            { LinkResp(sender, t.m_uid, false, "This Varcis already pulls " + cars + " trailer(s), the most allowed."); return; }
            if (repair)
            {
                foreach (var z in _trailers)
                {
                    if (z == t || z.GetPrefab() != Prefabs.RepairHash || z.GetInt("lv_pid", 0) != pid || !z.GetBool("lv_linked", false)) continue;
                    LinkResp(sender, t.m_uid, false, "This Varcis already has a repair trailer.");
                    return;
                }
            }
            t.Set("lv_pid", pid);
            t.Set("lv_room", 0);
            t.Set("lv_linked", true);
            t.Set("lv_train", highestTrain + 1);
            var wagon = WagonFor(p);
            string wname = wagon != null ? wagon.GetString("lv_name", "") : "";
            if (string.IsNullOrEmpty(wname)) wname = "Varcis";
            Plugin.Info("caravan " + pid + ": " + (repair ? "repair" : "passenger") + " trailer " + t.m_uid + " linked as car " + (highestTrain + 1));
            LinkResp(sender, t.m_uid, true, "Linked to '" + wname + "'. " + (repair ? "It repairs with the stations inside." : "Use it to take a seat."));
        }
        /// <summary>
        /// Exact bounds with no margin; the first room found wins.
        /// </summary>
        internal static Room RoomAt(Vector3 pos, out Pocket pocket)
        {
            pocket = null;
            foreach (Pocket p in Pockets.Values)
            {
                foreach (Room r in p.Rooms)
                {
                    if (RoomLayout.Contains(r.Center, r.Size, r.Corridor, pos, 0f)) { pocket = p; return r; }
                }
            }
            return null;
        }

        /// <summary>
        /// Takes the highest pid of both shells and wagons, so a wagon pointing at a missing shell
        /// still reserves its number.
        /// </summary>
        private static int NextPid()
        {
            int max = 0;
            foreach (ZDO s in _shells) { max = Mathf.Max(max, s.GetInt("lv_pid", 0)); }
            foreach (ZDO w in _wagons) { max = Mathf.Max(max, w.GetInt("lv_pid", 0)); }
            return max + 1;
        }

        private static void CreatePocketFor(ZDO wagon)
        {
            // wait for the world's locations to exist, or the search zones overlap them
            if (!ZoneSystem.instance.LocationsGenerated) { return; }
            Vector2s zone;
            if (!FindSlot(out zone))
            {
                // The error is logged once per session; the wagon stays unassigned and is tried
                // again each scan.
                if (!_warnedNoSlot) { Plugin.Error("no open-ocean slot found for a new pocket (try a different 'Search start' in the config)"); }
                _warnedNoSlot = true;
                return;
            }
            int pid = NextPid();
            Vector3 center = ZoneSystem.GetZonePos(zone);
            center.y = K.PocketY;
            Pocket p = CreateShell(pid, center, wagon);
            Pockets[pid] = p;
            _shells.Add(p.Shell);
            _shellIds.Add(p.Shell.m_uid);
            Plugin.Info("pocket " + pid + " created for wagon " + wagon.m_uid + " at " + K.V(center) + " (zone " + zone.x + "," + zone.y + ", rooms " + p.RoomSize + " m)");
        }

        /// <summary>
        /// Creates the shell and also writes the wagon's pid, pocket position, arrival point and
        /// zero counts, so both sides point at each other at once.
        /// </summary>
        private static Pocket CreateShell(int pid, Vector3 center, ZDO wagon)
        {
            int size = Layout.EvenRoomSize(Cfg.RoomSize.Value);
            int height = Cfg.RoomHeight.Value;
            int door = Mathf.Min(Cfg.DoorwayWidth.Value, size - 2);
            ZDO s = ZDOMan.instance.CreateNewZDO(center, Prefabs.ShellHash);
            s.SetPrefab(Prefabs.ShellHash);
            s.Persistent = true;
            s.Type = ZDO.ObjectType.Solid;
            s.Distant = false;
            s.SetRotation(Quaternion.identity);
            s.SetOwner(ZDOMan.GetSessionID());
            s.Set("lv_pid", pid);
            s.Set("lv_rs", (float)size);
            s.Set("lv_wh", (float)height);
            s.Set("lv_dw", (float)door);
            s.Set("lv_wagon", wagon.m_uid);
            s.Set("lv_wname", wagon.GetString("lv_name", ""));
            s.Set("lv_wpos", wagon.GetPosition());
            wagon.Set("lv_pid", pid);
            wagon.Set("lv_ppos", center);
            wagon.Set("lv_arrive", center + Layout.ArriveLocal(size));
            wagon.Set("lv_stuff", 0);
            wagon.Set("lv_pieces", 0);
            Pocket p = new Pocket { Pid = pid, Shell = s, Center = center, RoomSize = size, WagonId = wagon.m_uid, WagonZdo = wagon };
            FillZones(p);
            return p;
        }

        // an open-ocean zone with no location, clear of every known pocket,
        // searched in growing rings around the configured start
        private static bool FindSlot(out Vector2s found)
        {
            List<Vector2s> taken = new List<Vector2s>();
            // rooms never take a slot: they sit inside their caravan's own pocket area
            foreach (ZDO s in _shells) { taken.Add(ZoneSystem.GetZone(s.GetPosition())); }
            foreach (ZDO w in _wagons)
            {
                Vector3 p;
                if (w.GetVec3("lv_ppos", out p)) { taken.Add(ZoneSystem.GetZone(p)); }
            }

            Vector2s start = ZoneSystem.GetZone(new Vector3(Cfg.SearchStartX.Value, 0f, Cfg.SearchStartZ.Value));
            int pitch = Cfg.PocketSpacingZones.Value;
            int radius = Cfg.OceanCheckRadiusZones.Value;
            float band = 9200f;
            // Ring r holds the candidates at Chebyshev distance r from start, from ring 0 up to
            // 160, so nearer slots are found first.
            for (int ring = 0; ring <= 160; ring++)
            {
                for (int dx = -ring; dx <= ring; dx++)
                {
                    for (int dy = -ring; dy <= ring; dy++)
                    {
                        if (System.Math.Max(System.Math.Abs(dx), System.Math.Abs(dy)) != ring) { continue; }
                        Vector2s cand = new Vector2s(start.x + dx, start.y + dy);
                        Vector3 cp = ZoneSystem.GetZonePos(cand);
                        // Zone centres more than 9200 m from the world origin are never used.
                        if (new Vector2(cp.x, cp.z).magnitude > band) { continue; }
                        bool free = true;
                        foreach (Vector2s z in taken)
                        {
                            // A slot must be at least pitch zones from every taken zone on both
                            // axes: with pitch 3, a pocket at (10,10) blocks (12,12) but not
                            // (13,10).
                            if (System.Math.Max(System.Math.Abs(z.x - cand.x), System.Math.Abs(z.y - cand.y)) < pitch) { free = false; break; }
                        }
                        if (!free) { continue; }
                        if (!OpenOcean(cand, radius)) { continue; }
                        found = cand;
                        return true;
                    }
                }
            }
            found = default(Vector2s);
            return false;
        }

        /// <summary>
        /// The centre, then every zone in the square of the given radius, must have no location
        /// instance and be deep ocean at its centre and at four points 30 m off diagonally; radius
        /// 1 checks 9 zones with 5 samples each.
        /// </summary>
        private static bool OpenOcean(Vector2s zone, int radius)
        {
            WorldGenerator wg = WorldGenerator.instance;
            float maxGround = ZoneSystem.instance.m_waterLevel - Cfg.OceanDepthMargin.Value;
            if (!DeepOceanAt(wg, ZoneSystem.GetZonePos(zone), maxGround)) { return false; }
            for (int dx = -radius; dx <= radius; dx++)
            {
                for (int dy = -radius; dy <= radius; dy++)
                {
                    Vector2s c = new Vector2s(zone.x + dx, zone.y + dy);
                    if (ZoneSystem.instance.m_locationInstances.ContainsKey(c)) { return false; }
                    Vector3 p = ZoneSystem.GetZonePos(c);
                    if (!DeepOceanAt(wg, p, maxGround)) { return false; }
                    // a shoal off the zone centre must not qualify either
                    for (int q = 0; q < 4; q++)
                    {
                        Vector3 o = new Vector3((q & 1) == 0 ? -30f : 30f, 0f, (q & 2) == 0 ? -30f : 30f);
                        if (!DeepOceanAt(wg, p + o, maxGround)) { return false; }
                    }
                }
            }
            return true;
        }

        private static bool DeepOceanAt(WorldGenerator wg, Vector3 p, float maxGround)
        {
            // ocean biome with the ground well below the water
            if (wg.GetBiome(p.x, p.z, 0.02f, false) != Heightmap.Biome.Ocean) { return false; }
            return wg.GetHeight(p.x, p.z) < maxGround;
        }

        // the pocket that contains the position (2 m margin), otherwise the
        // nearest one for a position inside the pocket band
        internal static Pocket FindPocketAt(Vector3 pos)
        {
            Pocket best = null;
            // The squared distance starts at 90000, so only pockets within 300 m horizontally
            // count as nearest.
            float bestD = 90000f;
            foreach (Pocket p in Pockets.Values)
            {
                if (Layout.Contains(p.Center, p.RoomSize, pos, 2f)) { return p; }
                float d = (new Vector2(p.Center.x, p.Center.z) - new Vector2(pos.x, pos.z)).sqrMagnitude;
                if (K.InPocketBand(pos) && d < bestD) { bestD = d; best = p; }
            }
            return best;
        }

        // ---- exit RPC --------------------------------------------------------

        private static bool IsAdmin(long sender)
        {
            // A host's own session is always admin; other senders need a peer with a socket whose
            // host name ZNet lists as admin.
            if (sender == ZDOMan.GetSessionID()) { return true; }   // server's own world
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null || peer.m_socket == null) { return false; }
            return ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
        }

        /// <summary>
        /// Status 1 carries an exit pose, 2 means a pocket was found but has no wagon, and 0 means
        /// no pocket. From a room, the exit is through its trailer, if that is still a room
        /// trailer; otherwise through the wagon.
        /// </summary>
        internal static void RPC_ExitReq(long sender, Vector3 pos)
        {
            if (!Ready || !ZNet.instance.IsServer()) { return; }
            int status = 0;
            Vector3 exitPos = Vector3.zero;
            Quaternion exitRot = Quaternion.identity;

            // a room names its own trailer: stepping out leaves through that
            // trailer, wherever it has driven to
            Pocket owner;
            Room room = RoomAt(pos, out owner);
            ZDO rt = room != null ? room.Trailer : null;
            if (rt != null && rt.IsValid() && rt.GetPrefab() == Prefabs.TrailerHash)
            {
                ExitPoint(rt, out exitPos, out exitRot);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, VarcisClient.RpcExitResp, 1, exitPos, exitRot);
                return;
            }

            Pocket home = room != null ? owner : FindPocketAt(pos);
            if (home != null)
            {
                ZDO wagon = WagonFor(home);
                if (wagon != null) { status = 1; ExitPoint(wagon, out exitPos, out exitRot); }
                else { status = 2; }
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, VarcisClient.RpcExitResp, status, exitPos, exitRot);
        }

        // the pocket keeps a cache of its wagon, but the real association is the
        // wagon's own lv_pid
        internal static ZDO WagonFor(Pocket p)
        {
            // The cached wagon is used only while it still passes every check; otherwise the first
            // matching wagon in _wagons is returned, and the cache is left as it was.
            if (p.WagonZdo != null && p.WagonZdo.IsValid() && p.WagonZdo.GetPrefab() == Prefabs.WagonHash && p.WagonZdo.GetInt("lv_pid", 0) == p.Pid)
            {
                return p.WagonZdo;
            }
            foreach (ZDO z in _wagons)
            {
                if (z != null && z.IsValid() && z.GetPrefab() == Prefabs.WagonHash && z.GetInt("lv_pid", 0) == p.Pid)
                {
                    return z;
                }
            }
            return null;
        }

        internal static void ExitPoint(ZDO wagon, out Vector3 pos, out Quaternion rot)
        {
            Vector3 wp = wagon.GetPosition();
            Quaternion wr = wagon.GetRotation();

            // step out 1.5 m past the wagon's narrower side, facing the wagon
            Vector3 e = Prefabs.WagonHalfExtents;
            Vector3 c = Prefabs.WagonCenterLocal;
            // The exit goes beside the narrower side: half extents 1 in x and 3 in z give local x
            // = c.x + 2.5, then rotated by the wagon and raised 1.5 m, facing the wagon
            // horizontally.
            Vector3 local = e.x <= e.z
                ? new Vector3(c.x + e.x + 1.5f, 0f, c.z)
                : new Vector3(c.x, 0f, c.z + e.z + 1.5f);
            pos = wp + wr * local + Vector3.up * 1.5f;
            Vector3 d = wp - pos;
            d.y = 0f;
            rot = d.sqrMagnitude > 0.01f ? Quaternion.LookRotation(d.normalized) : wr;
        }

        /// <summary>
        /// Admin-only: each pocket with its wagon (or the last saved position marked GONE), centre
        /// and counts, then each room with its trailer, counts and corridor.
        /// </summary>
        internal static void RPC_ListReq(long sender)
        {
            if (!Ready) { return; }
            if (!IsAdmin(sender)) { ZRoutedRpc.instance.InvokeRoutedRPC(sender, VarcisClient.RpcListResp, "varcis_list: admins only."); return; }
            StringBuilder sb = new StringBuilder();
            sb.Append("varcis_list: ").Append(Pockets.Count).Append(" pocket(s)");
            if (Systems.KeepLoaded) { sb.Append(", kept loaded: ").Append(KeepLoaded.Summary()); }
            foreach (Pocket p in Pockets.Values)
            {
                ZDO w = WagonFor(p);
                bool avail = w != null;
                string nm = avail ? w.GetString("lv_name", "") : p.Shell.GetString("lv_wname", "");
                if (string.IsNullOrEmpty(nm)) { nm = "Varcis"; }
                Vector3 wp = avail ? w.GetPosition() : p.Shell.GetVec3("lv_wpos", Vector3.zero);
                sb.Append("\n  #").Append(p.Pid).Append("  \"").Append(nm).Append('"')
                  .Append("  wagon ").Append(K.V(wp)).Append(avail ? "" : " (GONE)")
                  .Append("  pocket ").Append(K.V(p.Center))
                  .Append("  pieces ").Append(p.Pieces).Append("  objects ").Append(p.Stuff).Append("  players ").Append(p.Players)
                  .Append("  wagon exists: ").Append(avail ? "yes" : "no");
                foreach (Room r in p.Rooms)
                {
                    string rn = r.Trailer != null ? r.Trailer.GetString("lv_name", "") : "";
                    if (r.Trailer != null && string.IsNullOrEmpty(rn)) { rn = "Varcis Trailer"; }
                    sb.Append("\n      room ").Append(r.RoomId).Append(r.Large ? " (Large " : " (Standard ").Append(r.Size).Append(" m)")
                      .Append(r.Trailer != null ? "  trailer \"" + rn + "\" " + K.V(r.Trailer.GetPosition()) + (r.Trailer.GetBool("lv_linked", false) ? " linked" : " not linked") : "  NO TRAILER")
                      .Append("  pieces ").Append(r.Pieces).Append("  objects ").Append(r.Stuff).Append("  players ").Append(r.Players)
                      .Append(r.Corridor > 0.01f ? "  corridor " + r.Corridor.ToString("0") + " m" : "");
                }
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, VarcisClient.RpcListResp, sb.ToString());
        }

        internal static void RPC_GotoReq(long sender, int pid)
        {
            if (!Ready) { return; }
            int status = 0;
            Vector3 pos = Vector3.zero;
            Pocket p;
            // The arrival point is sent only to admins and only for an existing pid; otherwise
            // status 0 and a zero position.
            if (IsAdmin(sender) && Pockets.TryGetValue(pid, out p)) { status = 1; pos = p.Center + Layout.ArriveLocal(p.RoomSize); }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, VarcisClient.RpcGotoResp, status, pos);
        }

        /// <summary>
        /// Last stations line per pid, so RepairTick broadcasts only changes and RPC_RepairReq can
        /// answer from it.
        /// </summary>
        static readonly Dictionary<int, string> _repairSent = new Dictionary<int, string>();
        const float RepairInterval = 5f;

        static float _nextRepair;

        /// <summary>
        /// Every 5 s, for each unpacked caravan with a linked repair trailer, recomputes its
        /// stations and broadcasts the line to everybody only when it differs from the last one
        /// sent.
        /// </summary>
        static void RepairTick(float t)
        {
            if (t < _nextRepair) return;
            _nextRepair = t + RepairInterval;
            var carrying = new HashSet<int>();
            foreach (var z in _trailers)
                if (z != null && z.IsValid() && z.GetPrefab() == Prefabs.RepairHash && z.GetBool("lv_linked", false))
                { int bp = z.GetInt("lv_pid", 0); if (bp > 0) carrying.Add(bp); }
            foreach (var bpid in carrying)
            {
                Pocket bp;
                if (!Pockets.TryGetValue(bpid, out bp) || bp.Packed) continue;
                string cur = StationsLine(FindStations(bp));
                if (_repairSent.TryGetValue(bpid, out var prev) && prev == cur) continue;
                _repairSent[bpid] = cur;
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, "TordaVik_RepairInfo", bpid, cur);
                Plugin.Diag("caravan " + bpid + ": repair stations now [" + cur + "]");
            }
        }

        internal static void RPC_RepairReq(long sender, int pid)
        {
            if (!Ready) return;
            string val;
            // No cached line: one is computed and stored; a missing or packed caravan gets no
            // reply at all.
            if (!_repairSent.TryGetValue(pid, out val))
            {
                Pocket bp;
                if (!Pockets.TryGetValue(pid, out bp) || bp.Packed) return;
                val = StationsLine(FindStations(bp));
                _repairSent[pid] = val;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "TordaVik_RepairInfo", pid, val);
        }

        /// <summary>
        /// Admin-only; lists each repair station with its level, position and extensions, plus the
        /// line the trailer uses.
        /// </summary>
        internal static void RPC_RepairInfoReq(long sender, int pid)
        {
            if (!Ready) return;
            string msg;
            if (!IsAdmin(sender)) msg = "varcis_repairinfo: admins only.";
            else if (!Pockets.TryGetValue(pid, out Pocket bp)) msg = "varcis_repairinfo: no Varcis with id " + pid + " (see varcis_list).";
            else if (bp.Packed) msg = "varcis_repairinfo: Varcis " + pid + " is packed.";
            else
            {
                var found = FindStations(bp);
                msg = "varcis_repairinfo: Varcis " + pid + ": " + (found.Count == 0 ? "no repair stations inside."
                    : found.Count + " repair station(s) inside; the trailer uses the best of each kind: " + StationsLine(found));
                foreach (var f in found)
                    msg += "\n  " + f.Name + " level " + f.Level + " at " + K.V(f.Pos) + (f.Extensions.Count > 0 ? ", extensions: " + string.Join(", ", f.Extensions) : ", no extensions");
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, VarcisClient.RpcListResp, msg);
        }

        /// <summary>
        /// Like Resolve, but keeps any trailer prefab, since room, passenger and repair trailers
        /// share one list.
        /// </summary>
        static void ResolveTrailers()
        {
            _trailers.Clear();
            for (int i = _trailerIds.Count - 1; i >= 0; i--)
            {
                var z = ZDOMan.instance.GetZDO(_trailerIds[i]);
                if (z == null || !Prefabs.IsTrailerPrefab(z.GetPrefab())) { _trailerIds.RemoveAt(i); continue; }
                _trailers.Add(z);
            }
        }

        internal sealed class FoundStation { internal int Level; internal string Name = ""; internal Vector3 Pos; internal readonly List<string> Extensions = new List<string>(); }

        /// <summary>
        /// Keeps the highest level per station name, sorted by ordinal name, as "name:level" joined
        /// by ';'. Colons and semicolons are stripped from names first. Stations named B at levels
        /// 2 and 3 plus one A at level 1 give "A:1;B:3".
        /// </summary>
        internal static string StationsLine(List<FoundStation> found)
        {
            var best = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (var f in found)
            {
                string n = (f.Name ?? "").Replace(":", "").Replace(";", "");
                if (n.Length == 0) continue;
                if (!best.TryGetValue(n, out int l) || f.Level > l) best[n] = f.Level;
            }
            var parts = new List<string>();
            foreach (var kv in best) parts.Add(kv.Key + ":" + kv.Value);
            return string.Join(";", parts);
        }
    }
}
