using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TordaVik
{
    /// <summary>
    /// The vehicle itself: the hover card with its name and caravan size, entering the interior,
    /// renaming, packing, and the link to its Draft Lox (spawned, adopted or called back to the
    /// shafts), plus the harness ropes drawn while the Lox stands in the shafts.
    /// </summary>
    public class VarcisWagon : MonoBehaviour, Interactable, Hoverable, TextReceiver
    {
        internal const string DefaultName = "Varcis";

        /// <summary>
        /// Only networked wagons are listed, never placement previews; OnDestroy takes each one out
        /// again. ForSerial searches only this list.
        /// </summary>
        internal static readonly List<VarcisWagon> All = new List<VarcisWagon>();

        /// <summary>
        /// One buffer shared by every wagon and refilled each time hover text is built, so its
        /// contents hold only until the next fill.
        /// </summary>
        private static readonly List<VarcisTrailer> _train = new List<VarcisTrailer>();

        /// <summary>The name given on the sign, or "Varcis" until somebody gives it one.</summary>
        internal string WagonName => (Zdo?.GetString("lv_name", "") is { Length: > 0 } n) ? n : DefaultName;

        private void OnDestroy() { All.Remove(this); }

        private ZNetView _view;
        private float _createdAt;
        private bool _isGhost;
        private float _nextLoxCheck;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _createdAt = Time.time;
            // A placement preview has no valid network view; it stays out of All and is skipped by
            // Update.
            _isGhost = _view == null || !_view.IsValid();
            if (!_isGhost) All.Add(this);
            int drawing = 0;
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                if (r.enabled && r.gameObject.activeInHierarchy) drawing++;
            Plugin.Diag($"wagon {(_isGhost ? "placement preview" : "instance " + _view.GetZDO().m_uid)} created at {K.V(transform.position)}, " +
                        $"active {gameObject.activeInHierarchy}, {drawing} drawing renderer(s), parent {(transform.parent ? transform.parent.name : "none")}");
            // Only the owner asks, and only while no interior id is stored. Every Awake before the
            // server answers asks again, for example after a reload.
            if (_view != null && _view.IsValid() && _view.IsOwner() && _view.GetZDO().GetInt("lv_pid", 0) <= 0 && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(VarcisClient.Server, VarcisClient.RpcWagonPlaced);
        }

        private ZDO Zdo => _view != null && _view.IsValid() ? _view.GetZDO() : null;

        internal ZDO ZdoPublic => Zdo;

        /// <summary>The hitch-point Lox's serial (0: none spawned yet).</summary>
        internal int LoxSerial => Zdo?.GetInt("lv_loxserial", 0) ?? 0;

        /// <summary>The wagon with this serial registered on it, or null.</summary>
        internal static VarcisWagon ForSerial(int serial)
        {
            if (serial == 0) return null;
            foreach (VarcisWagon w in All) if (w != null && w.LoxSerial == serial) return w;
            return null;
        }

        private void OnDisable()
        {
            if (_isGhost || Time.time - _createdAt >= 30f) return;
            Plugin.Diag($"wagon {(_isGhost ? "placement preview" : "instance")} at {K.V(transform.position)} was disabled/destroyed " +
                        $"{(Time.time - _createdAt):0.00} s after it was created");
        }

        /// <summary>The parked spot and facing for the Lox at the hitch point: the hitch point from
        /// config, dropped onto the ground there, turned to face the wagon.</summary>
        internal void HitchPose(out Vector3 pos, out Quaternion rot)
        {
            Vector3 hitch = Hitch;
            pos = transform.TransformPoint(hitch);
            // Turned 180° so the Lox faces back toward the wagon.
            rot = transform.rotation * Quaternion.Euler(0f, 180f, 0f);
            // Casts from 3 m above the hitch down 10 m, so ground from 3 m above to 7 m below it
            // is found. If nothing counts, pos keeps the hitch height.
            RaycastHit[] terrain = Physics.RaycastAll(pos + Vector3.up * 3f, Vector3.down, 10f,
                LayerMask.GetMask("Default", "static_solid", "terrain", "piece"));
            float best = float.MaxValue;
            foreach (RaycastHit h in terrain)
            {
                // Skips the wagon's own colliders and any character, including the Lox itself.
                if (h.collider == null || h.collider.transform.IsChildOf(transform) ||
                    h.collider.GetComponentInParent<Character>() != null) continue;
                // The shortest hit is the highest surface under the hitch.
                if (h.distance < best) { best = h.distance; pos.y = h.point.y; }
            }
        }

        /// <summary>The hitch point, parsed from config as "x,y,z" in metres in the wagon's space.
        /// A value that won't parse keeps the last good one and says so in the log.</summary>
        internal static Vector3 Hitch => ParseHitch(Cfg.LoxHitch.Value);
        /// <summary>
        /// Used until config first parses. _hitchText starts null, so the first call always parses.
        /// </summary>
        private static Vector3 _hitch = new Vector3(0f, 0f, -6f);
        private static string _hitchText;

        private static Vector3 ParseHitch(string s)
        {
            if (s == _hitchText) return _hitch;
            // The text is stored before parsing, so a bad value warns once and then returns the
            // cached point until the text changes.
            _hitchText = s;
            string[] p = (s ?? "").Split(',');
            if (p.Length == 3 && float.TryParse(p[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float ex) &&
                float.TryParse(p[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float ey) &&
                float.TryParse(p[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float ez))
                _hitch = new Vector3(ex, ey, ez);
            else Plugin.Warn($"draft lox hitch point '{s}' isn't three numbers like 0,0,-5.2; keeping {_hitch}");
            return _hitch;
        }

        /// <summary>The linked Draft Lox, if one is loaded.</summary>
        internal DraftLox FindLox()
        {
            int serial = LoxSerial;
            if (serial == 0) return null;
            DraftLox best = null;
            foreach (DraftLox l in DraftLox.All)
                if (l != null && l.Serial == serial && (best == null || DraftLox.Before(l, best))) best = l;
            return best;
        }

        /// <summary>The harness, while the Lox stands in the shafts: two slightly drooping ropes from the
        /// Lox's sides to the wagon's front left and right.</summary>
        private LineRenderer[] _harness;
        private const int HarnessPoints = 8;

        /// <summary>The Lox the rope anchors were sized for.</summary>
        private DraftLox _loxSizeFor;
        private void LateUpdate()
        {
            // Dedicated servers draw nothing, so ropes are only built on clients.
            if (ZNet.instance != null && ZNet.instance.IsDedicated() || Zdo == null) return;
            DraftLox lox = FindLox();
            if (lox == null || Vector3.Distance(lox.transform.position, transform.position) >= 15f ||
                !InShafts(lox.transform.position, lox.transform.forward))
            {
                if (_harness != null) foreach (LineRenderer lr in _harness) lr.enabled = false;
                return;
            }
            if (_harness == null)
            {
                _harness = new LineRenderer[2];
                for (int i = 0; i < 2; i++)
                {
                    var go = new GameObject("harness_rope");
                    go.transform.SetParent(transform, false);
                    var lr = go.AddComponent<LineRenderer>();
                    lr.useWorldSpace = true;
                    lr.positionCount = HarnessPoints;
                    lr.startWidth = lr.endWidth = 0.06f;
                    lr.textureMode = LineTextureMode.Tile;
                    lr.sharedMaterial = VarcisTrailer.RopeMaterial();
                    lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                    _harness[i] = lr;
                }
            }
            Transform bt = lox.transform;
            if (_loxSizeFor != lox)
            {
                _loxSizeFor = lox;
                Character c = lox.GetComponent<Character>();
                // Radius is clamped to 0.4–2 m and height to 1–4 m. Both are measured again only
                // when a different Lox turns up.
                _loxRadius = c != null ? Mathf.Clamp(c.GetRadius(), 0.4f, 2f) : 1f;
                _loxHeight = c != null ? Mathf.Clamp(c.GetHeight(), 1f, 4f) : 2.4f;
            }
            // From the wagon's front corners, waist-high, to the Lox's sides, sized by its radius and height.
            float hitchZ = -Prefabs.WagonRearZ;
            for (int i = 0; i < 2; i++)
            {
                float s = i == 0 ? -0.7f : 0.7f;
                Vector3 a = transform.TransformPoint(new Vector3(s, 1.15f, hitchZ + 0.45f));   // wagon end: waistish, just forward of the wheels
                // The x sign is mirrored because the Lox faces the other way. Each rope then stays
                // on its own side instead of crossing.
                Vector3 b = bt.position + bt.rotation * new Vector3(-Mathf.Sign(s) * _loxRadius * 0.6f, _loxHeight * 0.62f, _loxRadius * 0.35f);
                // At 5 m the droop is 0.5 − 0.2 = 0.3 m. Under 2.5 m it caps at 0.4, and from 10.5
                // m on it floors at 0.08.
                float droop = Mathf.Clamp(0.5f - Vector3.Distance(a, b) * 0.04f, 0.08f, 0.4f);   // taut ropes hang straighter; slack ones droop
                LineRenderer lr = _harness[i];
                lr.enabled = true;
                for (int p = 0; p < HarnessPoints; p++)
                {
                    float t = p / (float)(HarnessPoints - 1);
                    // 4t(1−t) is 0 at both ends and 1 at t = 0.5, so the middle sags by exactly
                    // droop. Eight points give t steps of 1/7.
                    lr.SetPosition(p, Vector3.Lerp(a, b, t) + Vector3.down * (droop * 4f * t * (1f - t)));
                }
            }
        }

        private float _loxMissingSince = -1f;
        private float _loxRadius = 1f;
        private float _loxHeight = 2.4f;

        /// <summary>Whether the linked Lox is loaded and standing in the shafts.</summary>
        internal bool LoxHome()
        {
            DraftLox lox = FindLox();
            return lox != null && InShafts(lox.transform.position, lox.transform.forward);
        }

        /// <summary>Actually in the shafts: about a pole's length from the tongue's end, facing along
        /// it (within 35°), and behind the wagon's front (within 75° of straight back).</summary>
        internal bool InShafts(Vector3 loxPos, Vector3 loxForward)
        {
            WagonDrive.WheelGeo geo = WagonDrive.WheelGeo.Current;
            // With FrontZ 1.5 and hitch z −6, poleLen is 7.5 m, so the Lox must be 6.3–8.7 m from
            // the tongue's end.
            float poleLen = geo.FrontZ - Hitch.z;
            Vector3 tongueEnd = transform.TransformPoint(new Vector3(0f, 0f, geo.FrontZ));
            Vector3 to = loxPos - tongueEnd; to.y = 0f;
            Vector3 fwd = loxForward; fwd.y = 0f;
            Vector3 back = -transform.forward; back.y = 0f;
            // Near-zero flat vectors would give meaningless angles, so they count as not in the
            // shafts.
            if (to.sqrMagnitude < 0.01f || fwd.sqrMagnitude < 0.01f) return false;
            return Mathf.Abs(to.magnitude - poleLen) < 1.2f
                   && Vector3.Angle(to, fwd) < 35f
                   && Vector3.Angle(to, back) < 75f;
        }

        private void Update()
        {
            // Runs at most once a second per wagon.
            if (_isGhost || Time.time < _nextLoxCheck) return;
            _nextLoxCheck = Time.time + 1f;
            // Only the owner spawns or adopts, so one client acts. Wagons inside the interiors'
            // band never get a Lox.
            if (Zdo == null || !_view.IsOwner() || !Cfg.DraftLox.Value || Prefabs.DraftLox == null ||
                K.InPocketBand(transform.position)) return;

            if (LoxSerial == 0)
            {
                if (Time.time - _createdAt < 5f) return;   // let an old copy's properties arrive first
                DraftLox loose = AdoptableLox();
                if (loose != null) Adopt(loose);           // built before serials came along
                else SpawnLox("new wagon");
                return;
            }

            // Any sighting clears the timer. A Lox is spawned only after more than 10 s of
            // unbroken misses, about eleven checks.
            if (FindLox() != null) { _loxMissingSince = -1f; return; }
            if (_loxMissingSince < 0f) { _loxMissingSince = Time.time; return; }
            if (Time.time - _loxMissingSince > 10f)
                SpawnLox("its lox wasn't anywhere near it");
        }

        /// <summary>The closest Lox to the spot that's no one's (an upgrade from a pre-serials build).</summary>
        private DraftLox AdoptableLox()
        {
            HitchPose(out Vector3 pos, out _);
            DraftLox best = null;
            // Only unlinked Lox within 12 m of the hitch point qualify.
            float bestD = 12f;
            foreach (DraftLox l in DraftLox.All)
            {
                if (l == null || l.Serial != 0) continue;
                float d = Vector3.Distance(l.transform.position, pos);
                if (d < bestD) { bestD = d; best = l; }
            }
            return best;
        }

        /// <summary>A fresh serial no other varcis instance owns (this one hasn't got one yet).</summary>
        private int NewSerial()
        {
            int serial;
            // Random.Range's int max is exclusive, so serials run 1 to int.MaxValue − 1 and 0
            // keeps meaning "none". Uniqueness is checked only against wagons in All.
            do serial = Random.Range(1, int.MaxValue); while (ForSerial(serial) != null);
            return serial;
        }

        /// <summary>An unowned Lox adopted: link both ZDOs.</summary>
        private void Adopt(DraftLox lox)
        {
            var view = lox.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            // Both views are claimed first so this client owns both ZDOs it writes.
            view.ClaimOwnership();
            _view.ClaimOwnership();
            int serial = NewSerial();
            Zdo.Set("lv_loxserial", serial);
            view.GetZDO().Set("lv_loxserial", serial);
            Plugin.Diag($"draft lox at {K.V(lox.transform.position)} re-linked to '{WagonName}' (links from older builds didn't survive a restart)");
        }

        /// <summary>Instantiates a fresh Draft Lox parked at the hitch point, linked to this wagon (a serial
        /// on both ZDOs — the wagon's and the new piece's).</summary>
        private DraftLox SpawnLox(string why)
        {
            // Resetting here means a failed spawn waits out another full grace period before
            // retrying.
            _loxMissingSince = -1f;
            HitchPose(out Vector3 pos, out Quaternion rot);
            GameObject go = Object.Instantiate(Prefabs.DraftLox, pos, rot);
            var view = go.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) { Plugin.Warn("draft lox: spawning failed (no network view)"); return null; }
            _view.ClaimOwnership();
            int serial = LoxSerial;
            // An existing serial is kept, so a replacement Lox takes over the same link.
            if (serial == 0) { serial = NewSerial(); Zdo.Set("lv_loxserial", serial); }
            view.GetZDO().Set("lv_loxserial", serial);
            view.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);  // it's wearing a saddle
            var lox = go.GetComponent<DraftLox>();
            lox?.IgnoreCollisions(gameObject);      // parked close to the wagon's own colliders
            Plugin.Diag($"draft lox spawned for '{WagonName}' at {K.V(pos)} ({why})");
            return lox;
        }

        /// <summary>"Call draft lox" on the sign: brings the linked Lox back to the shafts, or spawns one.</summary>
        private void CallLox(Player player)
        {
            DraftLox lox = FindLox();
            if (lox != null)
            {
                // A ridden Lox is never snapped away from its driver.
                if (lox.Ridden) { player.Message(MessageHud.MessageType.Center, "Someone is driving the draft lox."); return; }
                HitchPose(out Vector3 pos, out Quaternion rot);
                lox.SnapTo(pos, rot);
                player.Message(MessageHud.MessageType.Center, "The draft lox returns to the shafts.");
                return;
            }
            if (!Cfg.DraftLox.Value || Prefabs.DraftLox == null) return;
            _view.ClaimOwnership();
            if (SpawnLox("called by " + player.GetPlayerName()) != null)
                player.Message(MessageHud.MessageType.Center, "A draft lox takes its place in the shafts.");
        }

        public string GetHoverName() => WagonName;
        public float GetHoverOffset() => 0f;
        public string GetHoverText()
        {
            ZDO zdo = Zdo;
            if (zdo == null) return "";
            // Angle brackets are swapped so a name can't open rich-text tags in the hover card.
            string name = WagonName.Replace("<", "‹").Replace(">", "›");
            string text = $"<b>{name}</b>";
            if (zdo.GetInt("lv_pid", 0) <= 0)
                text += "\n<color=#a0a0a0>Preparing the interior…</color>";
            else
            {
                VarcisTrailer.LinkedTo(zdo.GetInt("lv_pid", 0), _train);
                if (_train.Count > 0)
                    text += $"\n<color=#a0a0a0>Caravan: {_train.Count} trailer{(_train.Count == 1 ? "" : "s")}</color>";
                text += "\n[<color=yellow><b>$KEY_Use</b></color>] Enter";
            }
            bool loxAction = Cfg.DraftLox.Value && Prefabs.DraftLox != null && !LoxHome();
            // Alt + use does one thing only: call the Lox while it isn't home, otherwise rename.
            // Interact follows the same rule.
            text += $"\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] {(loxAction ? "Call draft lox" : "Rename")}";
            if (Cfg.Packing.Value && zdo.GetInt("lv_pid", 0) > 0)
                text += "\n[<color=yellow><b>$KEY_Crouch + $KEY_Use</b></color>] Pack caravan";
            return Localization.instance.Localize(text);
        }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding is ignored so one press acts once.
            if (hold) return false;
            // Only the local player's own press is handled.
            if (!(user is Player player) || player != Player.m_localPlayer) return false;
            ZDO zdo = Zdo;
            if (zdo == null) return false;
            if (alt)
            {
                // Returns true even when the ward refuses, so the press counts as handled.
                if (!PrivateArea.CheckAccess(transform.position)) return true;
                if (Cfg.DraftLox.Value && Prefabs.DraftLox != null && !LoxHome()) { CallLox(player); return true; }
                TextInput.instance.RequestText(this, "Wagon name", 40);
                return true;
            }
            // Crouch + use packs the caravan; gamepad crouch is checked too.
            if (Cfg.Packing.Value)
            {
                if (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch")) { Packing.RequestPack(player, this); return true; }
            }
            WagonDrive drive = GetComponent<WagonDrive>();
            if (drive != null && drive.Moving) { player.Message(MessageHud.MessageType.Center, "Wait for the wagon to stop."); return true; }
            int interiorId = zdo.GetInt("lv_pid", 0);
            // Entering needs both the interior id and the stored arrival point.
            if (interiorId <= 0 || !zdo.GetVec3("lv_arrive", out Vector3 arrive))
            { player.Message(MessageHud.MessageType.Center, "This varcis's interior is still being prepared — try again in a moment."); return true; }
            VarcisClient.Enter(player, arrive, interiorId);
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        public string GetText() => WagonName;
        public void SetText(string text)
        {
            ZDO zdo = Zdo;
            if (zdo == null) return;
            // A blank name is stored empty, which WagonName shows as DefaultName.
            text = (text ?? "").Trim();
            // Matches the 40-character limit given to RequestText.
            if (text.Length > 40) text = text.Substring(0, 40);
            _view.ClaimOwnership();
            zdo.Set("lv_name", text);
        }
    }
}
