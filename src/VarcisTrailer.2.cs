using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Jotunn.Managers;

namespace TordaVik
{
    /// A trailer attached to a varcis. Linked, it follows the caravan
    /// (CaravanTrain) and opens its own room behind its door.
    /// Unlinked, it's just a room. Passenger trailers have seats instead.
    ///
    /// lv_room is its room's number within the caravan, and lv_pid is the
    /// id of the caravan it was linked to.
    public class VarcisTrailer : MonoBehaviour, Interactable, Hoverable, TextReceiver
    {
        /// Every trailer that has a network view (ghosts stay out).
        internal static readonly List<VarcisTrailer> All = new List<VarcisTrailer>();

        internal const string DefaultName = "Varcis Trailer";
        internal const string PassengerDefaultName = "Varcis Passenger Trailer";

        /// How close a caravan (or its last trailer) has to be to link.
        internal const float LinkRange = 25f;

        const int RopePoints = 8;

        ZNetView _view;
        /// View prefab, for the craft ghost: no ZDO, no network.
        bool _ghost;

        void Awake()
        {
            _view = GetComponent<ZNetView>();
            _body = GetComponent<Rigidbody>();
            // A craft ghost has no valid ZDO, so the prefab hash is unavailable and the object
            // name identifies a passenger trailer.
            _ghost = _view == null || !_view.IsValid();
            Passenger = _ghost ? gameObject.name.StartsWith("LV_PassengerTrailer")
                : _view.GetZDO().GetPrefab() == Prefabs.PassengerHash;
            if (!_ghost) All.Add(this);
        }

        /// <summary>
        /// Ghosts were never added, so removing them does nothing.
        /// </summary>
        void OnDestroy() => All.Remove(this);

        internal ZDO Zdo => _view != null && _view.IsValid() ? _view.GetZDO() : null;
        internal ZNetView View => _view;
        internal int Pid => Zdo?.GetInt("lv_pid", 0) ?? 0;
        internal int RoomId => Zdo?.GetInt("lv_room", 0) ?? 0;
        internal bool Passenger { get; private set; }
        /// <summary>
        /// A passenger trailer needs only a caravan id. A room trailer also needs a room number.
        /// </summary>
        internal bool HasRoom => Pid > 0 && (RoomId > 0 || Passenger);
        internal bool Linked => HasRoom && (Zdo?.GetBool("lv_linked", false) ?? false);
        internal int Train => Zdo?.GetInt("lv_train", 0) ?? 0;
        internal bool Large => Zdo?.GetBool("lv_large", false) ?? false;
        internal string TrailerName => Zdo?.GetString("lv_name", "") is string s && s.Length > 0
            ? s : (Passenger ? PassengerDefaultName : DefaultName);

        /// <summary>
        /// Swaps angle brackets for look-alikes, so a player-chosen name cannot open rich-text tags
        /// in the hover markup.
        /// </summary>
        static string Safe(string s) => s.Replace("<", "‹").Replace(">", "›");

        /// A caravan's linked trailers, sorted into train order.
        /// Caller provides storage.
        static readonly List<VarcisTrailer> _tmp = new List<VarcisTrailer>();
        internal static void LinkedTo(int pid, List<VarcisTrailer> into)
        {
            into.Clear();
            if (pid <= 0) return;
            foreach (var t in All)
                if (t != null && t.Pid == pid && t.Linked) into.Add(t);
            // The uid tie-break gives every client the same order when two trailers share a train
            // number. Linked already implies a ZDO, so Zdo is never null here.
            into.Sort((a, b) => a.Train != b.Train ? a.Train.CompareTo(b.Train) : a.Zdo.m_uid.CompareTo(b.Zdo.m_uid));
        }

        /// The varcis wagon of this caravan (null if it's been left behind).
        internal static VarcisWagon LeadFor(int pid)
        {
            foreach (var w in VarcisWagon.All)
                if (w != null && w.ZdoPublic?.GetInt("lv_pid", 0) == pid) return w;
            return null;
        }

        /// The last unit of a caravan: the wagon, or the last trailer
        /// (except the one being hitched). isLead is true if it has no trailers.
        static readonly List<VarcisTrailer> _ropeTrain = new List<VarcisTrailer>();
        internal static Transform TrainEnd(VarcisWagon lead, out bool isLead, VarcisTrailer except = null)
        {
            LinkedTo(lead.ZdoPublic?.GetInt("lv_pid", 0) ?? 0, _tmp);
            // Leaves out the trailer being hitched, so it never measures against or hitches behind
            // itself. isLead is true when it was the only one.
            _tmp.Remove(except);
            isLead = _tmp.Count == 0;
            return isLead ? lead.transform : _tmp[_tmp.Count - 1].transform;
        }

        /// The nearest varcis whose wagon or last trailer is within LinkRange.
        /// onlyPid restricts the match (0 = any).
        VarcisWagon FindCaravan(int onlyPid = 0)
        {
            VarcisWagon found = null;
            float best = LinkRange;
            foreach (var w in VarcisWagon.All)
            {
                var zdo = w != null ? w.ZdoPublic : null;
                if (zdo == null) continue;
                var pid = zdo.GetInt("lv_pid", 0);
                if (pid <= 0 || (onlyPid > 0 && pid != onlyPid)) continue;
                // Either end counts, so a trailer built beside the wagon links even behind a long
                // train. The comparison is strict, so exactly LinkRange does not link.
                float d = Mathf.Min(Vector3.Distance(TrainEnd(w, out _, this).position, transform.position),
                    Vector3.Distance(w.transform.position, transform.position));
                if (d < best) { best = d; found = w; }
            }
            return found;
        }

        // ------------------------------------------------------------ interact

        public string GetHoverName() => TrailerName;

        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            var zdo = Zdo;
            if (zdo == null) return "";

            var n = "<b>" + Safe(TrailerName) + "</b>";
            // Window after a link attempt: the server hasn't answered yet.
            bool pending = Time.time - _pendingSince < 5f;

            if (Passenger)
            {
                var lead = HasRoom ? LeadFor(Pid) : null;
                if (pending) n += "\n<color=#a0a0a0>Linking…</color>";
                else if (HasRoom)
                    n +=
                        "\n<color=#a0a0a0>Passengers · " +
                        (Linked
                            ? "following " + (lead != null ? "'" + Safe(lead.WagonName) + "'" : "its caravan")
                            : "not linked") +
                        "</color>";
                n += "\n[<color=yellow><b>$KEY_Use</b></color>] Sit";
                n += "\n[<color=yellow><b>$KEY_Crouch + $KEY_Use</b></color>] " + (Linked ? "Unlink" : "Link to caravan");
            }
            // Trailer without a room yet: plain Link.
            else if (!HasRoom)
            {
                if (pending) n += "\n<color=#a0a0a0>Linking…</color>";
                n += "\n[<color=yellow><b>$KEY_Use</b></color>] Link to caravan (Standard room)";
                n += "\n[<color=yellow><b>$KEY_Crouch + $KEY_Use</b></color>] Link to caravan (Large room)";
            }
            else
            {
                var lead = LeadFor(Pid);
                var where = lead != null ? "'" + Safe(lead.WagonName) + "'" : "its caravan";
                n += "\n<color=#a0a0a0>" + (Large ? "Large" : "Standard") + " room · " +
                     (Linked ? "following " + where : "not linked") + "</color>";
                n += "\n[<color=yellow><b>$KEY_Use</b></color>] Enter";
                n += "\n[<color=yellow><b>$KEY_Crouch + $KEY_Use</b></color>] " +
                     (Linked ? "Unlink" : "Link to caravan");
            }
            n += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Rename";
            // Localize expands the $KEY tokens into the bound keys.
            return Localization.instance.Localize(n);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;
            var player = user as Player;
            if (player == null || player != Player.m_localPlayer) return false;
            var zdo = Zdo;
            if (zdo == null) return false;

            if (alt)
            {
                // Renaming is gated to the private area.
                if (!PrivateArea.CheckAccess(transform.position)) return true;
                TextInput.instance.RequestText(this, "Trailer name", 40);
                return true;
            }

            // Crouch doubles as the modifier key: the large room on a first link, link or unlink
            // on an existing one.
            bool large = ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch");
            if (Passenger)
            {
                if (!large) return Benches.Sit(this, player);
                if (Linked) ToggleLink(player);
                else RequestLink(player, false);
                return true;
            }

            if (!HasRoom)
            {
                RequestLink(player, large);
                return true;
            }
            if (large)
            {
                ToggleLink(player);
                return true;
            }

            var drive = GetComponent<WagonDrive>();
            // Entering is refused while the trailer's wagon drive reports it is moving.
            if (drive != null && drive.Moving)
            {
                player.Message(MessageHud.MessageType.Center, "Wait for the wagon to stop.");
                return true;
            }
            if (!zdo.GetVec3("lv_arrive", out var door))
            {
                player.Message(MessageHud.MessageType.Center,
                    "This trailer's room is still being prepared — try again in a moment.");
                return true;
            }
            // The room key packs caravan and room. For example, caravan 3, room 2 gives 3002.
            // lv_side picks which way the player faces on arrival.
            VarcisClient.Enter(player, door, Pid * 1000 + RoomId, zdo.GetBool("lv_side", false) ? Vector3.back : Vector3.forward);
            return true;
        }

        /// Asks the server to link this trailer to the caravan ahead of
        /// it; it hitches, or does nothing, when the answer comes.
        void RequestLink(Player player, bool large)
        {
            if (!Cfg.Trailers.Value || !Systems.Caravan)
            {
                player.Message(MessageHud.MessageType.Center, "Caravan trailers are turned off on this server.");
                return;
            }
            // Access gate: linking a trailer changes the caravan's link state.
            if (!PrivateArea.CheckAccess(transform.position)) return;
            var lead = FindCaravan();
            if (lead == null)
            {
                player.Message(MessageHud.MessageType.Center,
                    "Build this behind a varcis (within " + LinkRange.ToString("0") + " m of it or its last trailer) to link it.");
                return;
            }
            // A second click within 5 s of the last request sends nothing.
            if (Time.time - _pendingSince < 5f) return; // window: retry later
            _pendingSince = Time.time;
            ZRoutedRpc.instance.InvokeRoutedRPC(VarcisClient.Server, "TordaVik_LinkReq",
                Zdo.m_uid, lead.ZdoPublic.GetInt("lv_pid", 0), large ? 1 : 0);
            player.Message(MessageHud.MessageType.Center, "Linking to '" + lead.WagonName + "'…");
        }

        /// Window (Time.time) in which this trailer may not send another link request:
        /// set on click, cleared by the server answer (ok or error) or after 5 s.
        float _pendingSince = -10f;
        /// Until this time, after a successful link, Update hitches the
        /// trailer up as soon as its varcis is here.
        float _hitchBy = -1f;

        /// <summary>
        /// Matches the trailer by uid and stops at the first match. An answer for a trailer not
        /// loaded here only shows the message.
        /// </summary>
        internal static void RPC_LinkResp(long sender, ZDOID trailer, int ok, string message)
        {
            // Any answer (ok or error) lands here, so this also clears the pending window.
            var local = Player.m_localPlayer;
            if (local != null && !string.IsNullOrEmpty(message))
                local.Message(MessageHud.MessageType.Center, message);
            foreach (var t in All)
            {
                if (t == null || t.Zdo == null || t.Zdo.m_uid != trailer) continue;
                t._pendingSince = -10f;
                // The server's ZDO change may arrive after this answer. Update retries the hitch
                // for up to 10 s until Linked is seen and the wagon is loaded.
                if (ok == 1) t._hitchBy = Time.time + 10f; // wait for the varcis
                return;
            }
        }

        void ToggleLink(Player player)
        {
            // Access gate: unlinking changes the caravan's link state.
            if (!PrivateArea.CheckAccess(transform.position)) return;
            var zdo = Zdo;
            if (Linked)
            {
                _view.ClaimOwnership();
                zdo.Set("lv_linked", false);
                // A passenger trailer has no room: it leaves its caravan entirely.
                if (Passenger) zdo.Set("lv_pid", 0);
                player.Message(MessageHud.MessageType.Center, "'" + TrailerName + "' unlinked." +
                    (Passenger ? " It stays here." : " It stays here and still opens its room."));
                Plugin.Diag("caravan " + Pid + ": trailer '" + TrailerName + "' (room " +
                    RoomId + ") unlinked");
                return;
            }
            if (!Cfg.Trailers.Value || !Systems.Caravan)
            {
                player.Message(MessageHud.MessageType.Center, "Caravan trailers are turned off on this server.");
                return;
            }
            var lead = LeadFor(Pid);
            if (lead == null)
            {
                player.Message(MessageHud.MessageType.Center, Passenger
                    ? "Its caravan's varcis isn't here."
                    : "Its caravan's varcis isn't here (its room still opens from this trailer).");
                return;
            }
            if (FindCaravan(Pid) == null)
            {
                player.Message(MessageHud.MessageType.Center,
                    "Bring it back behind '" + lead.WagonName + "' (within " + LinkRange.ToString("0") + " m) to link it again.");
                return;
            }
            // The relinked trailer takes the next train number after the highest linked one, which
            // puts it at the back.
            int back = 0;
            foreach (var t in All)
                if (t != null && t != this && t.Pid == Pid && t.Linked)
                    back = Mathf.Max(back, t.Train);
            // Ownership also makes this client the one Follow lets move it.
            _view.ClaimOwnership();
            zdo.Set("lv_train", back + 1);
            zdo.Set("lv_linked", true);
            HitchUp();
            player.Message(MessageHud.MessageType.Center, "'" + TrailerName + "' linked to '" + lead.WagonName + "' again.");
            Plugin.Diag("caravan " + Pid + ": trailer '" + TrailerName + "' (room " + RoomId + ") linked again");
        }

        /// Takes ownership of this trailer and puts it behind the end
        /// of its caravan's train.
        internal void HitchUp()
        {
            var lead = LeadFor(Pid);
            if (lead == null || _view == null || !_view.IsValid()) return;
            _view.ClaimOwnership();
            // Behind the last trailer if there are any, else the wagon.
            CaravanTrain.PlaceBehind(TrainEnd(lead, out bool isLead, this), isLead, this);
            // Deliberately placed: forget where it was.
            CaravanTrain.Forget(Pid);
        }

        void Update()
        {
            if (_hitchBy < 0f) return;
            if (Time.time > _hitchBy) { _hitchBy = -1f; return; }
            // The window stays open while waiting. It closes on success or timeout.
            if (!Linked || LeadFor(Pid) == null) return;
            _hitchBy = -1f;
            HitchUp();
        }

        // ----------------------------------------------------- tow ropes (cosmetic)

        /// Two ropes (left/right) tie each trailer to the unit ahead of it.
        /// The game's 'cart_rope' material if there is one,
        /// otherwise a wood pole.
        static Material _ropeMat;
        static bool _ropeMatTried;
        internal static Material RopeMaterial()
        {
            // The search runs once. If no material was found, the wood fallback is cached too.
            if (_ropeMatTried) return _ropeMat;
            _ropeMatTried = true;
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                if (m != null && m.name == "cart_rope") { _ropeMat = m; break; }
            if (_ropeMat == null) _ropeMat = Shapes.Wood("wood_pole2", new Vector2(4f, 1f));
            Plugin.Diag("tow ropes: material " + (_ropeMat != null ? _ropeMat.name : "none"));
            return _ropeMat;
        }

        /// The unit this trailer is linked to and its tail length, if in range.
        internal bool Ahead(out Transform prev, out float tailZ)
        {
            prev = null;
            tailZ = 0f;
            if (!Linked) return false;
            var lead = LeadFor(Pid);
            if (lead == null) return false;
            LinkedTo(Pid, _ropeTrain);
            int i = _ropeTrain.IndexOf(this);
            // Same choice of unit ahead as LateUpdate, with a strict 20 m limit.
            if (i == 0) { prev = lead.transform; tailZ = Prefabs.WagonRearZ; }
            else if (i > 0) { prev = _ropeTrain[i - 1].transform; tailZ = Prefabs.TrailerRearZ; }
            return prev != null && Vector3.Distance(prev.position, transform.position) < 20f;
        }

        void LateUpdate()
        {
            // Ghost never ropes; dedicated doesn't draw it.
            if (_ghost || (ZNet.instance != null && ZNet.instance.IsDedicated())) return;
            var prev = (Transform)null;
            var tail = 0f;
            if (Linked)
            {
                var lead = LeadFor(Pid);
                if (lead != null)
                {
                    LinkedTo(Pid, _ropeTrain);
                    int i = _ropeTrain.IndexOf(this);
                    if (i == 0) { prev = lead.transform; tail = Prefabs.WagonRearZ; }
                    else if (i > 0) { prev = _ropeTrain[i - 1].transform; tail = Prefabs.TrailerRearZ; }
                }
            }
            var head = Prefabs.TrailerFrontZ;
            // Over 20 m apart means the car was moved away, so the ropes are hidden instead of
            // stretched.
            if (prev != null && Vector3.Distance(prev.position, transform.position) > 20f) prev = null; // hauled elsewhere: ropes snap

            if (prev == null)
            {
                if (_ropes != null) foreach (var l in _ropes) l.enabled = false;
                return;
            }
            if (_ropes == null)
            {
                _ropes = new LineRenderer[2];
                for (int s = 0; s < 2; s++)
                {
                    var go = new GameObject("tow_rope");
                    go.transform.SetParent(transform, false);
                    var l = go.AddComponent<LineRenderer>();
                    l.useWorldSpace = true;
                    l.positionCount = RopePoints;
                    l.startWidth = l.endWidth = 0.07f;
                    l.textureMode = LineTextureMode.Tile;
                    l.sharedMaterial = RopeMaterial();
                    l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                    _ropes[s] = l;
                }
            }
            for (int s = 0; s < 2; s++)
            {
                float x = s == 0 ? -0.7f : 0.7f;
                // Ropes run 0.7 m either side of centre, from 0.45 m behind the unit ahead to 0.45
                // m ahead of this trailer's front.
                var a = prev.TransformPoint(new Vector3(x, 1.15f, tail - 0.45f));
                var b = transform.TransformPoint(new Vector3(x, 1.15f, head + 0.45f));
                // Slack shrinks with span: 1 m gives 0.30, 4 m gives 0.15, and 6 m or more gives
                // 0.05.
                float sag = Mathf.Clamp(0.35f - Vector3.Distance(a, b) * 0.05f, 0.05f, 0.30f);
                var l = _ropes[s];
                l.enabled = true;
                for (int i = 0; i < RopePoints; i++)
                {
                    float t = i / (float)(RopePoints - 1);
                    // 4t(1 - t) is 0 at both ends and 1 at the middle, so the midpoint hangs
                    // exactly sag below the straight line.
                    l.SetPosition(i, Vector3.Lerp(a, b, t) + Vector3.down * (sag * 4f * t * (1f - t)));
                }
            }
        }

        Rigidbody _body;
        LineRenderer[] _ropes;

        internal Quaternion Rotation => _body != null ? _body.rotation : transform.rotation;

        /// Sets position and heading. Owner only. A kinematic body is moved
        /// through the rigidbody unless now is set; otherwise it's placed directly.
        internal void MoveTo(Vector3 pos, Quaternion rot, bool now)
        {
            // A kinematic body is moved through the physics step so it interpolates. PlaceBehind
            // passes now to jump it into place at once.
            if (_body != null && _body.isKinematic && !now)
            {
                _body.MovePosition(pos);
                _body.MoveRotation(rot);
                return;
            }
            // Set the rigidbody too, so it and the transform stay in step.
            if (_body != null) { _body.position = pos; _body.rotation = rot; }
            transform.SetPositionAndRotation(pos, rot);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public string GetText() => TrailerName;
        public void SetText(string text)
        {
            var zdo = Zdo;
            if (zdo == null) return;
            // Null becomes empty. The 40-character cap matches the input box, and an empty name
            // falls back to the default in TrailerName.
            text = (text ?? "").Trim();
            if (text.Length > 40) text = text.Substring(0, 40);
            _view.ClaimOwnership();
            zdo.Set("lv_name", text);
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
