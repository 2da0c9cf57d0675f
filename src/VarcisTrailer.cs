/*
 * Lets players couple trailers behind a caravan's wagon and keeps them in line. Each trailer reads
 * its kind, caravan id, room, order and name from its replicated ZDO. Every networked trailer sits
 * in a static list that the lookups scan. A player's use can enter, sit, repair, rename or link;
 * linking asks the server over a routed RPC, and a successful reply arms a ten-second window in
 * which Update hitches the trailer behind the train's current end. Unlinking and relinking write
 * straight into the ZDO after taking ownership. Each client frame, LateUpdate draws two sagging
 * ropes to the car ahead, found by sorting the caravan's linked trailers by train index.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace TordaVik
{
    // What a trailer carries. A goods trailer is the one with a room, so Room and Goods are one kind.
    internal enum TrailerKind { Room, Goods = Room, Passenger, Repair }

    /// <summary>
    /// A trailer that couples to the back of a varcis wagon's train. Goods trailers open a room of their own (standard or large),
    /// passenger trailers offer seats and repair trailers a workshop; the last two are roomless. Trailers can be linked, unlinked and renamed,
    /// and draw two tow ropes to the car ahead.
    /// </summary>
    public class VarcisTrailer : MonoBehaviour, Interactable, Hoverable, TextReceiver
    {
        internal const string DefaultName = "Varcis Trailer";
        internal const string PassengerDefaultName = "Varcis Passenger Trailer";
        /// <summary>
        /// Both the caravan search and the hint shown to players use this distance in metres, and a
        /// wagon must be strictly closer than it to be picked.
        /// </summary>
        internal const float LinkRange = 25f;
        /// <summary>
        /// Each rope is drawn through this many points along a parabola; the spacing divides by one
        /// less than this, so it must stay above one.
        /// </summary>
        private const int RopePoints = 8;

        private ZNetView _view;
        private bool _ghost;
        private Rigidbody _body;
        internal string RepairShown;
        internal float RepairNextCheck;
        internal static readonly List<VarcisTrailer> All = new List<VarcisTrailer>();
        /// <summary>
        /// Starting at -10 keeps Time.time minus this at ten seconds or more, so the five-second
        /// "Linking…" window starts closed.
        /// </summary>
        private float _pendingSince = -10f;
        /// <summary>
        /// Negative means no hitch is waiting; otherwise it is the Time.time after which a pending
        /// hitch is dropped.
        /// </summary>
        private float _hitchBy = -1f;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _body = GetComponent<Rigidbody>();
            // Without a valid net view there is no ZDO, so the kind comes from the object's name
            // prefix. Such a trailer stays out of All, so no lookup or rope code sees it.
            _ghost = _view == null || !_view.IsValid();
            Kind = _ghost ? (gameObject.name.StartsWith(Prefabs.PassengerName) ? TrailerKind.Passenger
                           : gameObject.name.StartsWith(Prefabs.RepairName) ? TrailerKind.Repair : TrailerKind.Goods)
                          : Prefabs.KindOf(_view.GetZDO().GetPrefab());
            if (!_ghost) All.Add(this);
        }
        /// <summary>
        /// Runs unconditionally; for a trailer that was never added it removes nothing.
        /// </summary>
        private void OnDestroy() { All.Remove(this); }

        /// <summary>
        /// Every ZDO-backed property below reads through this and falls back to 0, false or the
        /// default name when the view is gone.
        /// </summary>
        internal ZDO Zdo => _view != null && _view.IsValid() ? _view.GetZDO() : null;
        internal ZNetView View => _view;
        internal int Pid => Zdo?.GetInt("lv_pid", 0) ?? 0;
        internal int RoomId => Zdo?.GetInt("lv_room", 0) ?? 0;
        internal TrailerKind Kind { get; private set; }
        internal bool Passenger => Kind == TrailerKind.Passenger;
        internal bool Repair => Kind == TrailerKind.Repair;
        internal bool Roomless => Kind != TrailerKind.Goods;
        /// <summary>
        /// Goods trailers need both a caravan id and a room id, while passenger and repair trailers
        /// need only the caravan id. Linked is false whenever this is, whatever the stored flag
        /// says.
        /// </summary>
        internal bool HasRoom => Pid > 0 && (RoomId > 0 || Roomless);
        internal bool Linked => HasRoom && (Zdo?.GetBool("lv_linked", false) ?? false);
        internal int Train => Zdo?.GetInt("lv_train", 0) ?? 0;
        internal bool Large => Zdo?.GetBool("lv_large", false) ?? false;
        internal string TrailerName
        {
            // An empty stored name, including one cleared through SetText, falls back to the
            // default for the trailer's kind.
            get { string n = Zdo?.GetString("lv_name", ""); return !string.IsNullOrEmpty(n) ? n : (Passenger ? PassengerDefaultName : Repair ? "Varcis Repair Trailer" : DefaultName); }
        }
        /// <summary>
        /// Swaps angle brackets for look-alike characters so a player-chosen name can't open or
        /// close rich-text tags in the hover text.
        /// </summary>
        private static string Safe(string s) { return s.Replace("<", "‹").Replace(">", "›"); }

        /// <summary>A caravan's trailers, in train order (trailer 1 first). <paramref name="into"/> is reused.</summary>
        internal static void LinkedTo(int pid, List<VarcisTrailer> into)
        {
            into.Clear();
            // A zero or negative caravan id leaves the list empty instead of matching trailers
            // that carry no caravan.
            if (pid <= 0) return;
            foreach (var tr in All) if (tr != null && tr.Pid == pid && tr.Linked) into.Add(tr);
            // Trains 2, 1, 1 sort to 1, 1, 2, and the two 1s are ordered by ZDO id, so every
            // client gets the same order.
            into.Sort((a, b) => a.Train != b.Train ? a.Train.CompareTo(b.Train) : a.Zdo.m_uid.CompareTo(b.Zdo.m_uid));
        }

        /// <summary>The varcis wagon with this caravan id, if it's loaded here.</summary>
        internal static VarcisWagon LeadFor(int pid)
        {
            foreach (var wagon in VarcisWagon.All)
                if (wagon != null && wagon.ZdoPublic != null && wagon.ZdoPublic.GetInt("lv_pid", 0) == pid) return wagon;
            return null;
        }

        /// <summary>The back of a caravan's last linked trailer, or its wagon if it has none.</summary>
        internal static Transform TrainEnd(VarcisWagon lead, out bool isLead, VarcisTrailer except = null)
        {
            // This fills the shared _tmp list, so the returned transform must be used before the
            // next call. Passing except removes the asking trailer so it can't count as its own
            // train end.
            LinkedTo(lead.ZdoPublic?.GetInt("lv_pid", 0) ?? 0, _tmp);
            _tmp.Remove(except);
            isLead = _tmp.Count == 0;
            return isLead ? lead.transform : _tmp[_tmp.Count - 1].transform;
        }
        private static readonly List<VarcisTrailer> _tmp = new List<VarcisTrailer>();

        /// <summary>The caravan to link this trailer to: the nearest varcis wagon whose wagon or train end is within LinkRange (or onlyPid's specifically).</summary>
        private VarcisWagon FindCaravan(int onlyPid = 0)
        {
            VarcisWagon best = null; float bestD = LinkRange;
            foreach (var wagon in VarcisWagon.All)
            {
                ZDO z = wagon != null ? wagon.ZdoPublic : null;
                if (z == null) continue;
                int pid = z.GetInt("lv_pid", 0);
                // With onlyPid set, every other caravan is skipped, which is how relinking insists
                // on the trailer's own wagon.
                if (pid <= 0 || (onlyPid > 0 && pid != onlyPid)) continue;
                bool l;
                Transform end = TrainEnd(wagon, out l, this);
                // Takes the smaller gap, to the train end or to the wagon: a trailer 30 m from the
                // last trailer but 20 m from the wagon still qualifies at 20.
                float d = Mathf.Min(Vector3.Distance(end.position, transform.position), Vector3.Distance(wagon.transform.position, transform.position));
                if (d < bestD) { bestD = d; best = wagon; }
            }
            return best;
        }

        public string GetHoverName() { return TrailerName; }
        public float GetHoverOffset() { return 0f; }

        public string GetHoverText()
        {
            if (Zdo == null) return "";
            string s = "<b>" + Safe(TrailerName) + "</b>";
            // This stays true for five seconds after RequestLink; repair trailers get it as a
            // flag, and the other kinds show "Linking…".
            if (Repair) s += RepairTrailer.HoverLines(this, Time.time - _pendingSince < 5f);
            else if (Passenger)
            {
                VarcisWagon lp = HasRoom ? LeadFor(Pid) : null;
                if (Time.time - _pendingSince < 5f) s += "\n<color=#a0a0a0>Linking…</color>";
                else if (HasRoom) s += "\n<color=#a0a0a0>" + $"Passengers · {(Linked ? "following " + (lp != null ? "'" + Safe(lp.WagonName) + "'" : "its Varcis") : "not linked")}" + "</color>";
                s += "\n[<color=yellow><b>$KEY_Use</b></color>] Sit";
                s += $"\n[<color=yellow><b>$KEY_Crouch + $KEY_Use</b></color>] {(Linked ? "Unlink" : "Link to Varcis")}";
            }
            else if (!HasRoom)
            {
                if (Time.time - _pendingSince < 5f) s += "\n<color=#a0a0a0>Linking…</color>";
                // For a goods trailer without a room, plain use asks for a standard room and
                // crouch-use for a large one, as Interact does.
                s += "\n[<color=yellow><b>$KEY_Use</b></color>] Link to Varcis (Standard room)";
                s += "\n[<color=yellow><b>$KEY_Crouch + $KEY_Use</b></color>] Link to Varcis (Large room)";
            }
            else
            {
                VarcisWagon lend = LeadFor(Pid);
                s += "\n<color=#a0a0a0>" + $"{(Large ? "Large" : "Standard")} room · {(Linked ? "following " + (lend != null ? "'" + Safe(lend.WagonName) + "'" : "its Varcis") : "not linked")}" + "</color>";
                s += "\n[<color=yellow><b>$KEY_Use</b></color>] Enter";
                s += $"\n[<color=yellow><b>$KEY_Crouch + $KEY_Use</b></color>] {(Linked ? "Unlink" : "Link to Varcis")}";
            }
            s += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Rename";
            // Localize turns the $KEY_ tokens into display text before the string is returned.
            return Localization.instance.Localize(s);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held use is ignored and only the local player's own press acts, so one press is
            // handled once.
            if (hold) return false;
            Player p = user as Player;
            if (p == null || p != Player.m_localPlayer) return false;
            ZDO z = Zdo;
            if (z == null) return false;
            if (alt)
            {
                if (!PrivateArea.CheckAccess(transform.position, 0f, true))
                {
                    // A failed ward check still reports the press as handled.
                    return true;
                }
                // The 40-character limit matches the cut SetText applies.
                TextInput.instance.RequestText(this, "Trailer name", 40);
                return true;
            }
            // Keyboard and gamepad crouch both count as the modifier.
            bool crouch = ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch");
            if (Repair)
            {
                if (!crouch) return RepairTrailer.Use(this, p);
                // An unlinked roomless trailer goes through a fresh server request, because
                // unlinking cleared its caravan id and ToggleLink would find no wagon.
                if (Linked) ToggleLink(p);
                else RequestLink(p, false);
                return true;
            }
            if (Passenger)
            {
                if (!crouch) return Benches.Sit(this, p);
                if (Linked) ToggleLink(p); else RequestLink(p, false);
                return true;
            }
            if (!HasRoom)
            {
                // On a first link, crouch chooses the large room.
                RequestLink(p, crouch);
            }
            else
            {
                if (crouch) { ToggleLink(p); return true; }
                WagonDrive drive = GetComponent<WagonDrive>();
                if (drive != null && drive.Moving) { p.Message(MessageHud.MessageType.Center, "Wait for the wagon to stop."); return true; }
                Vector3 arrive;
                // lv_arrive is where the player is sent; until it is written the room is treated
                // as not ready.
                if (!z.GetVec3("lv_arrive", out arrive)) { p.Message(MessageHud.MessageType.Center, "This trailer's room is still being prepared — try again in a moment."); return true; }
                // The room key packs both ids: caravan 7, room 3 gives 7003. lv_side chooses
                // whether the player arrives facing back or forward.
                VarcisClient.Enter(p, arrive, Pid * 1000 + RoomId, z.GetBool("lv_side", false) ? Vector3.back : Vector3.forward);
            }
            return true;
        }

        private void RequestLink(Player player, bool large)
        {
            if (!Cfg.Trailers.Value || !Systems.Caravan) { player.Message(MessageHud.MessageType.Center, "Varcis trailers are turned off on this server."); return; }
            if (!PrivateArea.CheckAccess(transform.position, 0f, true)) return;
            VarcisWagon lead = FindCaravan();
            if (lead == null) { player.Message(MessageHud.MessageType.Center, $"Build this behind a varcis (within {LinkRange:0} m of it or its last trailer) to link it."); return; }
            // The debounce comes after the caravan search, so a repeat press with no wagon near
            // still shows the hint but a second request is never sent within five seconds.
            if (Time.time - _pendingSince < 5f) return;
            _pendingSince = Time.time;
            player.Message(MessageHud.MessageType.Center, $"Linking to '{lead.WagonName}'…");
            // Sends the trailer id, the caravan id and 1 for large or 0 for standard; the reply
            // arrives through RPC_LinkResp.
            ZRoutedRpc.instance.InvokeRoutedRPC(VarcisClient.Server, VarcisClient.RpcLinkReq, Zdo.m_uid, lead.ZdoPublic.GetInt("lv_pid", 0), large ? 1 : 0);
        }

        internal static void RPC_LinkResp(long sender, ZDOID trailer, int ok, string message)
        {
            Player lp = Player.m_localPlayer;
            // The message goes to the local player, then only the matching trailer's state is
            // touched.
            if (lp != null && !string.IsNullOrEmpty(message)) lp.Message(MessageHud.MessageType.Center, message);
            foreach (var tr in All)
            {
                if (tr == null || tr.Zdo == null || tr.Zdo.m_uid != trailer) continue;
                tr._pendingSince = -10f;
                // Success arms a ten-second window; Update hitches once the link flag arrives and
                // the wagon is loaded, or drops the hitch when the window ends.
                if (ok == 1) tr._hitchBy = Time.time + 10f;
                break;
            }
        }

        /// <summary>
        /// Unlink a linked trailer, or link it again behind its caravan's varcis when that is here and close enough. Unlinking a roomless trailer also drops its caravan id.
        /// </summary>
        /// <param name="player">The player.</param>
        private void ToggleLink(Player player)
        {
            if (!PrivateArea.CheckAccess(transform.position, 0f, true)) return;
            ZDO z = Zdo;
            if (Linked)
            {
                // Ownership is claimed first so this client's writes to the ZDO take effect.
                _view.ClaimOwnership();
                z.Set("lv_linked", false);
                // Logged before a roomless trailer's caravan id is dropped, so it names the caravan left.
                Plugin.Diag($"caravan {Pid}: trailer '{TrailerName}' (room {RoomId}) unlinked");
                if (Roomless) z.Set("lv_pid", 0);  // it's no longer "one of this wagon's trailers"
                // A goods trailer keeps its caravan and room ids, so it still opens its room and
                // can relink later through this method.
                player.Message(MessageHud.MessageType.Center, $"'{TrailerName}' unlinked.{(Roomless ? " It stays here." : " It stays here and still opens its room.")}");
            }
            else
            {
                if (!Cfg.Trailers.Value || !Systems.Caravan) { player.Message(MessageHud.MessageType.Center, "Varcis trailers are turned off on this server."); return; }
                VarcisWagon lead = LeadFor(Pid);
                if (lead == null) { player.Message(MessageHud.MessageType.Center, Roomless ? "Its Varcis isn't here." : "Its Varcis isn't here (its room still opens from this trailer)."); return; }
                if (FindCaravan(Pid) == null) { player.Message(MessageHud.MessageType.Center, $"Bring it back behind '{lead.WagonName}' (within {LinkRange:0} m) to link it again."); return; }
                // The new train index is one past the highest linked sibling: siblings at 1 and 3
                // put this trailer at 4, at the back of the line.
                int max = 0;
                foreach (var tr in All)
                    if (tr != null && tr != this && tr.Pid == Pid && tr.Linked) max = Mathf.Max(max, tr.Train);
                _view.ClaimOwnership();
                z.Set("lv_train", max + 1);
                z.Set("lv_linked", true);
                HitchUp();
                player.Message(MessageHud.MessageType.Center, $"'{TrailerName}' linked to '{lead.WagonName}' again.");
                Plugin.Diag($"caravan {Pid}: trailer '{TrailerName}' (room {RoomId}) linked again");
            }
        }

        /// <summary>Couple up to the back of the caravan's train. No-op while this trailer has no valid view or its caravan's wagon isn't here.</summary>
        internal void HitchUp()
        {
            VarcisWagon lead = LeadFor(Pid);
            if (lead == null || _view == null || !_view.IsValid()) return;
            _view.ClaimOwnership();
            bool leadEnd;
            // The trailer excludes itself so it is placed behind the car ahead of it, not behind
            // its own position.
            Transform end = TrainEnd(lead, out leadEnd, this);
            CaravanTrain.PlaceBehind(end, leadEnd, this);
            CaravanTrain.Forget(Pid);
        }

        private void Update()
        {
            // Repair ticks run for every networked repair trailer, whether or not a hitch is
            // waiting.
            if (Repair && !_ghost) RepairTrailer.Tick(this);
            if (_hitchBy < 0f) return;
            // An expired window is cleared without hitching.
            if (Time.time > _hitchBy) { _hitchBy = -1f; return; }
            if (!Linked || LeadFor(Pid) == null) return;
            // Cleared before HitchUp so a successful link hitches only once.
            _hitchBy = -1f;
            HitchUp();
        }

        private static Material _ropeMat;
        private static bool _ropeMatTried;
        internal static Material RopeMaterial()
        {
            // The search runs only once, even when it found nothing; later calls return the cached
            // result.
            if (_ropeMatTried) return _ropeMat;
            _ropeMatTried = true;
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                if (m != null && m.name == "cart_rope") { _ropeMat = m; break; }
            // When no loaded material is named cart_rope, a wood material is built instead.
            if (_ropeMat == null) _ropeMat = Shapes.Wood("wood_pole2", new Vector2(4f, 1f));
            Plugin.Diag($"tow ropes: material {(_ropeMat != null ? _ropeMat.name : "none")}");
            return _ropeMat;
        }

        /// <summary>
        /// Finds the car ahead by the same rules as LateUpdate: the wagon for the first trailer in
        /// order, the previous trailer otherwise, with tailZ the local z of that car's rear.
        /// Returns false when unlinked, when the wagon is absent, when this trailer isn't in the
        /// list, or when the car ahead is 20 m or more away.
        /// </summary>
        internal bool Ahead(out Transform prev, out float tailZ)
        {
            prev = null;
            tailZ = 0f;
            if (!Linked) return false;
            VarcisWagon lead = LeadFor(Pid);
            if (lead == null) return false;
            LinkedTo(Pid, _ropeTrain);
            int i = _ropeTrain.IndexOf(this);
            if (i == 0) { prev = lead.transform; tailZ = Prefabs.WagonRearZ; }
            else if (i > 0) { prev = _ropeTrain[i - 1].transform; tailZ = Prefabs.TrailerRearZ; }
            return prev != null && Vector3.Distance(prev.position, transform.position) < 20f;
        }
        private static readonly List<VarcisTrailer> _ropeTrain = new List<VarcisTrailer>();
        private LineRenderer[] _ropes; // two towing lines to the car ahead, per replica
        private void LateUpdate()
        {
            // tow ropes to whatever this trailer is hitched to: the wagon, or the previous trailer's tail
            if (_ghost || (ZNet.instance != null && ZNet.instance.IsDedicated())) return;
            Transform prev = null;
            float tz = 0f;
            if (Linked)
            {
                VarcisWagon lw = LeadFor(Pid);
                if (lw != null)
                {
                    LinkedTo(Pid, _ropeTrain);
                    int idx = _ropeTrain.IndexOf(this);
                    if (idx == 0) { prev = lw.transform; tz = Prefabs.WagonRearZ; }
                    else if (idx > 0) { prev = _ropeTrain[idx - 1].transform; tz = Prefabs.TrailerRearZ; }
                }
            }
            float fz = Prefabs.TrailerFrontZ;  // where our hitch stands: our own tow rings
            // Beyond 20 m the ropes hide instead of stretching across the map.
            if (prev != null && Vector3.Distance(prev.position, transform.position) > 20f) prev = null; // too far apart to be hitched
            if (prev == null)
            {
                // Ropes are disabled, not destroyed, so the same renderers are reused when the
                // trailer hitches again.
                if (_ropes != null) foreach (var r in _ropes) r.enabled = false;
                return;
            }
            // Built on the first frame with a car ahead and parented to the trailer so they go
            // with it, but drawn in world space because each end follows a different object.
            if (_ropes == null)
            {
                _ropes = new LineRenderer[2];
                for (int i = 0; i < 2; i++)
                {
                    GameObject go = new GameObject("tow_rope");
                    go.transform.SetParent(transform, false);
                    LineRenderer l = go.AddComponent<LineRenderer>();
                    l.useWorldSpace = true;
                    l.positionCount = RopePoints;
                    l.startWidth = l.endWidth = 0.07f;
                    l.textureMode = LineTextureMode.Tile;
                    l.sharedMaterial = RopeMaterial();
                    l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                    _ropes[i] = l;
                }
            }
            for (int i = 0; i < 2; i++)
            {
                float s = i == 0 ? -0.7f : 0.7f;
                // Each rope runs from 0.7 m left or right of centre and 1.15 m up, offset 0.45 m
                // along z from the car ahead's tail z, to the matching point offset 0.45 m from
                // this trailer's front z.
                Vector3 ws = prev.TransformPoint(new Vector3(s, 1.15f, tz - 0.45f));
                Vector3 rs = transform.TransformPoint(new Vector3(s, 1.15f, fz + 0.45f));
                // Sag shrinks as the gap grows: 2 m apart gives 0.35 - 0.1 = 0.25, 6 m or more
                // hits the 0.05 floor, and very short gaps cap at 0.3.
                float sag = Mathf.Clamp(0.35f - Vector3.Distance(ws, rs) * 0.05f, 0.05f, 0.3f);
                LineRenderer l = _ropes[i];
                l.enabled = true;
                for (int k = 0; k < RopePoints; k++)
                {
                    float a = k / (RopePoints - 1f);
                    // 4a(1-a) is 0 at both ends and 1 at the middle, so the ends stay fixed and
                    // the middle drops by about sag; with 8 points the two middle points sit at a
                    // = 3/7 and 4/7, each dropping 48/49 of sag.
                    l.SetPosition(k, Vector3.Lerp(ws, rs, a) + Vector3.down * (sag * 4f * a * (1f - a)));
                }
            }
        }

        /// <summary>The trailer's current rotation: the rigid body's when it has one, else the transform's.</summary>
        internal Quaternion Rotation => _body != null ? _body.rotation : transform.rotation;
        internal void MoveTo(Vector3 pos, Quaternion rot, bool now)
        {
            // A kinematic body not asked to move now goes through MovePosition and MoveRotation,
            // which take effect in the physics step; otherwise body and transform are both set at
            // once so they agree immediately.
            if (_body != null && _body.isKinematic && !now) { _body.MovePosition(pos); _body.MoveRotation(rot); return; }
            if (_body != null)
            {
                _body.position = pos;
                _body.rotation = rot;
            }
            transform.SetPositionAndRotation(pos, rot);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        public string GetText() { return TrailerName; }
        public void SetText(string text)
        {
            ZDO z = Zdo;
            if (z == null) return;
            // Null becomes empty, and an empty or all-whitespace name reverts to the default
            // through TrailerName.
            text = (text ?? "").Trim();
            if (text.Length > 40) text = text.Substring(0, 40);
            _view.ClaimOwnership();  // the renamer needn't own the replicated ZDO; without this the name only shows on their own client, reading as lost on reload
            z.Set("lv_name", text);
        }
    }

    /// Each caravan's trailer train: the car behind the varcis
    /// retraces its path, each one further back retraces the one in
    /// front. Only the car's owner moves it.
    internal static class CaravanTrain
    {
        /// The remembered path of each caravan, by its id.
        static readonly Dictionary<int, Trail> _trails = new Dictionary<int, Trail>();
        static readonly List<VarcisTrailer> _cars = new List<VarcisTrailer>(); // linked trailers, for this caravan (reused each call)
        static readonly StringBuilder _sb = new StringBuilder(64); // car-order signature (reused)

        /// Forgets a caravan's remembered path, so the next tick starts
        /// a fresh one through the cars' current places.
        internal static void Forget(int pid) => _trails.Remove(pid);

        /// Each caravan's last head position, to measure how far it moved per tick.
        static readonly Dictionary<int, Vector3> _lastHead = new Dictionary<int, Vector3>();

        static Vector3 FlatDir(Vector3 v)
        {
            v.y = 0f;
            // A vector with no ground component falls back to world forward.
            return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
        }

        sealed class Trail
        {
            internal Vector3 Head;
            internal readonly List<Vector3> Pts = new List<Vector3>();
            internal string Sig = ""; // car order the trail was made for

            static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

            /// <summary>
            /// Pts[0] is the newest point and Head is the live head position. Points the head has
            /// backed past, or that duplicate their neighbour, are dropped first, so reversing a
            /// little shortens the path instead of folding it.
            /// </summary>
            internal void Advance(Vector3 head)
            {
                var move = Flat(head - Head);
                Head = head;
                if (Pts.Count == 0) { Pts.Add(head); return; }
                while (Pts.Count >= 2)
                {
                    var toward = Flat(Pts[0] - Pts[1]);
                    if (toward.sqrMagnitude < 0.0001f) { Pts.RemoveAt(0); continue; }
                    if (Vector3.Dot(Flat(head - Pts[0]), toward) < 0f) Pts.RemoveAt(0);
                    else break;
                }
                var still = Flat(head - Pts[0]);
                // A new point is added only when the head moves forward along the path and is at
                // least 0.3 m from the newest point. Below that, small moves only update Head,
                // which keeps points from piling up.
                if (move.sqrMagnitude > 1e-8f
                    && (Pts.Count < 2 || Vector3.Dot(move, Flat(Pts[0] - Pts[1])) > 0f)
                    && still.magnitude >= 0.3f)
                {
                    // Before the new point goes in, the old newest point is eased 30% toward the
                    // midpoint of its neighbours, which softens sharp corners.
                    if (Pts.Count >= 2) Pts[0] = Vector3.Lerp(Pts[0], (head + Pts[1]) * 0.5f, 0.3f);
                    Pts.Insert(0, head);
                }
            }

            /// The point on the way that is s metres behind the head.
            internal Vector3 At(float s)
            {
                float walked = 0f;
                var at = Head;
                var last = Vector3.zero;
                foreach (var p in Pts)
                {
                    var seg = Flat(p - at);
                    float m = seg.magnitude;
                    if (m < 0.0001f) continue;
                    if (walked + m >= s)
                    {
                        return Vector3.Lerp(at, p, (s - walked) / m);
                    }
                    walked += m;
                    last = seg / m;
                    at = p;
                }
                return at + last * (s - walked);
            }

            Vector3 Node(int i) => i == 0 ? Head : Pts[i - 1];

            /// Walks on from seg and returns where the path first reaches
            /// ground distance d from origin; past the end of the path it
            /// continues straight along the last direction.
            internal Vector3 Find(Vector3 origin, float d, ref int seg)
            {
                int last = Pts.Count; // Node(last) is the oldest point of the path
                Vector3 dir = Vector3.zero;
                Vector3 o = Flat(origin);
                // seg is shared by every trailer in one Follow call, so each search resumes where
                // the last one stopped. That is valid only because each origin lies further back
                // along the path than the previous one.
                while (seg < last)
                {
                    var a = Node(seg);
                    var b = Node(seg + 1);
                    var ab = Flat(b - a);
                    float len = ab.magnitude;
                    if (len >= 0.0001f) // Advance can pile up duplicate points: skip them
                    {
                        dir = ab / len;
                        if ((Flat(b) - o).magnitude >= d)
                        {
                            var f = Flat(a) - o;
                            float aa = Vector3.Dot(ab, ab);
                            float bb = 2f * Vector3.Dot(f, ab);
                            float cc = Vector3.Dot(f, f) - d * d;
                            // Solves |f + u·ab| = d on the ground plane for the far root, where
                            // the segment leaves the circle of radius d around origin. Clamp01
                            // keeps rounding from landing just off the segment. For example, with
                            // a on origin and b 4 m straight back, d = 3 gives u = 0.75.
                            float u = Mathf.Clamp01((-bb + Mathf.Sqrt(Mathf.Max(0f, bb * bb - 4f * aa * cc))) / (2f * aa));
                            return Vector3.Lerp(a, b, u);
                        }
                    }
                    seg++;
                }
                // Off the end of the path: continue straight from the last point.
                var tail = Node(last);
                // Every segment was zero-length, so no heading is known; the point falls back to
                // world back from origin.
                if (dir == Vector3.zero) return origin - Vector3.forward * d;
                var f0 = Flat(tail) - o;
                float bb0 = 2f * Vector3.Dot(f0, dir);
                float cc0 = Vector3.Dot(f0, f0) - d * d;
                // Same circle equation with dir of unit length (aa = 1), so the divisor is 2. u0
                // is how far past the oldest point to extend.
                float u0 = (-bb0 + Mathf.Sqrt(Mathf.Max(0f, bb0 * bb0 - 4f * cc0))) / 2f;
                return tail + dir * u0;
            }

            /// <summary>
            /// Keeps points until the walked length first exceeds keep, plus one more point. The
            /// path then always reaches at least keep metres behind the head, so Find does not run
            /// off the end early.
            /// </summary>
            internal void Trim(float keep)
            {
                float walked = 0f;
                var at = Head;
                for (int i = 0; i < Pts.Count; i++)
                {
                    walked += Flat(Pts[i] - at).magnitude;
                    at = Pts[i];
                    // With fewer than three points nothing is cut.
                    if (walked <= keep || i + 2 >= Pts.Count) continue;
                    Pts.RemoveRange(i + 2, Pts.Count - i - 2);
                    return;
                }
            }
        }

        internal static void Follow(VarcisWagon lead, bool reversing)
        {
            // A line of trailers behind one varcis; each is moved by its owner.
            var zdo = lead.ZdoPublic;
            var pid = zdo != null ? zdo.GetInt("lv_pid", 0) : 0;
            if (pid <= 0) return;
            VarcisTrailer.LinkedTo(pid, _cars);
            if (_cars.Count == 0) { _trails.Remove(pid); return; }

            var geo = WagonDrive.WheelGeo.Current;
            var head = lead.transform.TransformPoint(new Vector3(0f, 0f, geo.RearZ));

            // Ground distance the head moved since this caravan's last tick.
            float per;
            if (_lastHead.TryGetValue(pid, out var prevH))
                per = Vector3.Distance(new Vector3(head.x, 0f, head.z), new Vector3(prevH.x, 0f, prevH.z));
            else per = 0f;
            _lastHead[pid] = head;

            // While reversing, no path is recorded, and forward driving then starts a fresh trail.
            if (reversing)
            {
                // No trail: push each car straight back, straightening it faster the faster it goes.
                _trails.Remove(pid);
                var gap = Cfg.TrailerGap.Value;
                var frontUp = geo.FrontZ - Prefabs.TrailerFrontZ; // negative
                var caseLen = geo.RearZ - geo.FrontZ;
                var at = lead.transform.TransformPoint(new Vector3(0f, 0f, Prefabs.WagonRearZ));
                var fwd = FlatDir(lead.transform.forward);
                // per / 6 clamped: a 3 m tick blends each car halfway toward the heading ahead of
                // it, and 6 m or more snaps it straight.
                float straightX = Mathf.Clamp01(per / 6f);
                foreach (var c in _cars)
                {
                    var cg = FlatDir(c.Rotation * Vector3.forward);
                    cg = FlatDir(Vector3.Lerp(cg, fwd, straightX));
                    var cf = at + cg * (gap + frontUp);
                    var cr = cf + cg * caseLen;
                    if (c.View != null && c.View.IsOwner()) Pose(c, cf, cr, geo, false);
                    // at moves to this car's rear coupling, which the next car hangs from.
                    at = cr + cg * (Prefabs.TrailerRearZ - geo.RearZ);
                    fwd = cg;
                }
                return;
            }

            // A change in car order starts a fresh trail through the cars' current places.
            _sb.Clear();
            foreach (var c in _cars) _sb.Append(c.Zdo.m_uid).Append(';');
            var sig = _sb.ToString();
            Trail trail;
            // The signature is the uid list in train order. Any link, unlink or reorder rebuilds
            // the trail, seeded with the head and each car's front and rear wheel points, so cars
            // start from where they stand instead of jumping.
            if (!_trails.TryGetValue(pid, out trail) || trail.Sig != sig)
            {
                trail = new Trail { Sig = sig };
                trail.Pts.Add(head);
                foreach (var c in _cars)
                {
                    trail.Pts.Add(c.transform.TransformPoint(new Vector3(0f, 0f, geo.FrontZ)));
                    trail.Pts.Add(c.transform.TransformPoint(new Vector3(0f, 0f, geo.RearZ)));
                }
                trail.Head = head;
                _trails[pid] = trail;
                Plugin.Diag("caravan " + pid + ": " + _cars.Count + " trailer(s) following '" + lead.WagonName + "'");
            }
            trail.Advance(head);

            float clen = geo.RearZ - geo.FrontZ;
            float gap2 = Cfg.TrailerGap.Value;
            // Wagon's back axle to its rear coupling.
            float rearGap = Prefabs.WagonRearZ - geo.RearZ;
            float frontUp2 = geo.FrontZ - Prefabs.TrailerFrontZ; // negative
            float placed = 0f;

            // Walk a cursor through the polyline instead of restarting it
            // at the head for every trailer.
            int seg = 0;
            var go = head;
            foreach (var c in _cars)
            {
                // The front axle sits rearGap + gap2 + frontUp2 of ground distance behind the
                // previous unit's rear axle. For example, rearGap 1.5, gap 1 and frontUp -0.5 put
                // it 2 m back. The rear axle is then clen further back.
                var f = trail.Find(go, rearGap + gap2 + frontUp2, ref seg);
                var r = trail.Find(f, clen, ref seg);
                // Only the owner moves a car. The others still advance the cursor so the following
                // cars line up.
                if (c.View != null && c.View.IsOwner()) Pose(c, f, r, geo, false);

                // The next car hangs from this trailer's rear.
                placed += rearGap + gap2 + frontUp2 + clen;
                go = r;
                rearGap = Prefabs.TrailerRearZ - geo.RearZ; // same behind every trailer
            }
            // The 20 m past the last car keeps enough path for the rear searches.
            trail.Trim(placed + 20f);
        }

        static void Pose(VarcisTrailer c, Vector3 front, Vector3 rear, WagonDrive.WheelGeo g, bool now)
        {
            // Heads the trailer from its rear wheels toward its front wheels.
            var seg = front - rear;
            seg.y = 0f;
            // With the wheels under 0.1 m apart, the heading is undefined, so the car is left as
            // it is.
            if (seg.sqrMagnitude < 0.01f) return;
            // Local z grows toward the rear (RearZ is beyond FrontZ, as the reversing branch
            // builds rear = front + heading · case length), so forward has to point from the front
            // wheels to the rear wheels.
            var rot = Quaternion.LookRotation(-seg.normalized, Vector3.up);
            // Places the body so its local RearZ lands on the rear wheel point. The height is kept
            // for SettleAt to adjust.
            var at = rear - rot * new Vector3(0f, 0f, g.RearZ);
            at.y = c.transform.position.y;
            // Settles it onto the ground.
            WagonDrive.SettleAt(c.transform, ref at, rot, out var resting);
            c.MoveTo(at, resting, now);
        }

        /// Puts a freshly hitched trailer straight behind its neighbour,
        /// spaced by the current wheel layout.
        internal static void PlaceBehind(Transform prev, bool prevIsLead, VarcisTrailer car)
        {
            var geo = WagonDrive.WheelGeo.Current;
            float rearGap = prevIsLead ? Prefabs.WagonRearZ : Prefabs.TrailerRearZ;
            var dir = prev.forward;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
            dir.Normalize();
            var front = prev.position + dir * (rearGap + Cfg.TrailerGap.Value + (geo.FrontZ - Prefabs.TrailerFrontZ));
            Pose(car, front, front + dir * (geo.RearZ - geo.FrontZ), geo, true);
        }
    }
}
