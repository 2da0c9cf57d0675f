/*
 * Moves the wagon each physics step so its front axle trails a ridden, locally owned draft lox.
 * The rear axle follows the front one, tractor-trailer style. Every pose passes through SettleAt,
 * which raises and tilts the body so all four wheel points meet the ground, and through Blocked,
 * which refuses poses that run into obstacles. Update turns the wheels by the distance moved and
 * keeps a smoothed speed. While the wagon stands unhitched and owned here, Update re-settles it
 * every two seconds. The axle geometry comes from WheelGeo.Current, which reads the config and the
 * wheel measurement and caches the result.
 */
using UnityEngine;
using TordaVik.Patches;

namespace TordaVik
{
    // Pulls the wagon along behind a ridden DraftLox so the rider needs neither wings nor
    // magic, and keeps it settled on its wheels while it stands.
    public class WagonDrive : MonoBehaviour
    {
        // Axle positions and half-track as they are on the built model, measured once from
        // its wheels by WheelSplit. While that measurement has not happened (nothing has been
        // fetched since the game started) these are the numbers that were right for the model
        // in use until then, so towing is never switched off over a missing measurement.
        internal struct WheelGeo
        {
            /// <summary>
            /// In local z, the front axle has the smaller value and the rear axle the larger, so
            /// local +z points toward the rear of the wagon.
            /// </summary>
            internal float FrontZ, RearZ, HalfTrack, BodyBottom;
            internal Vector3 BodyHalf;
            /// <summary>
            /// The config text and measurement state last seen, so Current recomputes only when
            /// either of them changes.
            /// </summary>
            static string _text;
            static bool _hadMeasured;
            /// <summary>
            /// Gives HalfTrack 1.4 and BodyHalf (1.26, 0.7, 2.8). The z value is the axle span 3.6
            /// * 0.5 + 1.
            /// </summary>
            internal static WheelGeo Defaults => Make(-1.3f, 2.3f, 1.4f);
            /// <summary>
            /// Half-track is never below 0.3 m. The body box is 90% of the track wide and covers
            /// half the axle span plus 1 m each way, but never less than 1 m.
            /// </summary>
            static WheelGeo Make(float f, float r, float h) =>
                new WheelGeo { FrontZ = f, RearZ = r, HalfTrack = Mathf.Max(0.3f, h),
                    BodyBottom = 0.9f, BodyHalf = new Vector3(Mathf.Max(0.3f, h) * 0.9f, 0.7f, Mathf.Max(1f, (r - f) * 0.5f + 1f)) };
            static WheelGeo _current = Defaults;
            internal static WheelGeo Current
            {
                get
                {
                    string text = (Cfg.WheelLayout.Value ?? "").Trim();
                    bool measured = WheelSplit.Found.HasValue;
                    // The config is read on every call, and a change to it or a new measurement
                    // takes effect at the next call.
                    if (text == _text && measured == _hadMeasured) return _current;
                    _text = text; _hadMeasured = measured;
                    if (text.Length == 0 || text.Equals("auto", System.StringComparison.OrdinalIgnoreCase))
                        _current = measured ? Make(WheelSplit.Found.Value.FrontZ, WheelSplit.Found.Value.RearZ, WheelSplit.Found.Value.HalfTrack) : Defaults;
                    else
                    {
                        string[] p = text.Split(',');
                        // A layout needs exactly three invariant-culture numbers with the rear
                        // axle greater than the front. Anything else falls back to the measurement
                        // or the defaults.
                        if (p.Length == 3 && F(p[0], out float f) && F(p[1], out float r) && F(p[2], out float h) && r > f) _current = Make(f, r, h);
                        else
                        {
                            // The warning shows only once per distinct text, because _text is
                            // already updated before it.
                            Plugin.Warn("wheel layout '" + text + "' isn't 'auto' or three numbers like -1.3,2.3,1.4 (front axle, rear axle, half track); using " + (measured ? "the measured layout" : "the defaults"));
                            _current = measured ? Make(WheelSplit.Found.Value.FrontZ, WheelSplit.Found.Value.RearZ, WheelSplit.Found.Value.HalfTrack) : Defaults;
                        }
                    }
                    return _current;
                }
            }
            static bool F(string s, out float v) => float.TryParse(s.Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v);
        }

        ZNetView _view;
        VarcisWagon _wagon;
        Rigidbody _body;
        WheelSpin[] _wheels;
        Vector3 _lastPos, _rollPos;
        /// <summary>
        /// One counter caps both diagnostic messages. Once five messages of any kind have been
        /// logged, the past-the-shafts message stops, and the blocked message stops after ten.
        /// </summary>
        int _logs;
        internal float Speed => _speed;
        // smoothed over a quarter second so the creak of a wagon moving at a walking pace
        // stops the moment it stops, instead of trailing on for as long as the pause lasted
        float _speed, _lastSample, _nextSettle;

        // true when the wagon is rolling, which is what makes its wheels audible
        internal bool Moving => _speed > 0.35f;

        void Awake()
        {
            _view = GetComponent<ZNetView>();
            _wagon = GetComponent<VarcisWagon>();
            _body = GetComponent<Rigidbody>();
            _wheels = GetComponentsInChildren<WheelSpin>(true);
            _lastPos = _rollPos = transform.position;
            _lastSample = Time.time;
            // The first settle waits three seconds after the wagon appears.
            _nextSettle = Time.time + 3f;
            // The masks are static and filled once, here or in SettleAt, whichever runs first.
            if (_groundMask < 0) { _groundMask = LayerMask.GetMask("terrain", "piece", "Default", "static_solid"); _blockMask = LayerMask.GetMask("Default", "static_solid", "piece"); }
        }

        // Roll the wheels in exact proportion to the distance travelled, and every two seconds
        // settle the wagon onto the ground while nobody is driving it: a raft hauled alongside
        // shoves it over, and a rope caught on a corner or a root tips it about. Only while it
        // stands still - the settle itself moves the piece, so repeating it is harmless.
        void Update()
        {
            // the wheels turn by how far the wagon moved along its own length
            Vector3 d = transform.position - _rollPos;
            if (d.sqrMagnitude > 1e-6f && _wheels.Length > 0)
            {
                // Movement is measured along -forward, which is the wagon's front. Driving forward
                // gives a positive advance and reversing a negative one.
                float advance = Vector3.Dot(d, -transform.forward);
                foreach (WheelSpin w in _wheels) if (w) w.Roll(advance);
            }
            _rollPos = transform.position;
            float dt = Time.time - _lastSample;
            if (dt >= 0.25f)
            {
                Vector3 moved = transform.position - _lastPos; moved.y = 0;
                // Speed is sampled every 0.25 s and blended 60% toward the new value. For example,
                // 1 m in 0.25 s is 4 m/s, which takes a speed of 0 to 2.4 and then to 3.36.
                _speed = Mathf.Lerp(_speed, moved.magnitude / dt, 0.6f);
                _lastPos = transform.position; _lastSample = Time.time;
            }
            if (Time.time < _nextSettle) return;
            _nextSettle = Time.time + 2f;
            // Settling is only for the owner, when the wagon is not moving, outside the pocket
            // band and not hitched to a ridden lox.
            if (!_view || !_view.IsValid() || !_view.IsOwner() || Moving || K.InPocketBand(transform.position)) return;
            DraftLox lox = _wagon ? _wagon.FindLox() : null;
            if (lox && lox.Ridden) return;   // hooked up: the team decides where it points
            SettleInPlace(false);
        }

        // The wagon settles onto the ground and the wheels lean toward whichever side is
        // low. A settle that would barely move it is skipped unless forced; one that does
        // move it is logged with how far it moved and turned.
        internal bool SettleInPlace(bool force)
        {
            Vector3 o = transform.position;
            // Only the heading is kept, and SettleAt supplies a fresh tilt and height.
            Quaternion yaw = Quaternion.LookRotation(Flat(transform.forward), Vector3.up), rot;
            Settle(ref o, yaw, out rot);
            float dy = Mathf.Abs(o.y - transform.position.y);
            float dr = Quaternion.Angle(rot, transform.rotation);
            // A small correction, under 0.35 m and under 8°, is skipped, so a wagon resting
            // normally is not nudged every two seconds.
            if (!force && dy < 0.35f && dr < 8f) return false;
            Plugin.Diag("wagon '" + (_wagon ? _wagon.WagonName : "?") + "' settled back on its wheels (moved " + dy.ToString("0.0")
                + " m, turned " + dr.ToString("0") + "°)");
            // The rigidbody and the transform are both set, so the physics body and the visible
            // pose agree.
            if (_body) { _body.position = o; _body.rotation = rot; }
            transform.SetPositionAndRotation(o, rot);
            return true;
        }

        void FixedUpdate()
        {
            // Pulling happens only on the owner, for a wagon with a VarcisWagon, and with driving
            // turned on in the config.
            if (!_view || !_view.IsValid() || !_view.IsOwner() || !_wagon || !Cfg.Driving.Value) return;
            DraftLox lox = _wagon.FindLox();
            // Only a ridden lox owned here pulls the wagon.
            if (!lox || !lox.Ridden || !lox.IsOwnedHere) return;
            Pull(lox);
            // Caravan: the trailers behind this wagon follow it
            if (Systems.Caravan) CaravanTrain.Follow(_wagon, lox.ReversingHere);
        }

        void Pull(DraftLox lox)
        {
            // where the shafts are, in the wagon's own measurements: the shaft reaches forward
            // from the front axle to VarcisWagon.Hitch, so the front axle trails the lox by that
            // reach, and the rear axle follows the front by the axle span
            WheelGeo wg = WheelGeo.Current;
            float reach = wg.FrontZ - VarcisWagon.Hitch.z;
            // The defaults give a span of 2.3 - -1.3 = 3.6 m. A reach or span under 0.5 m leaves
            // the wagon where it is.
            float span = wg.RearZ - wg.FrontZ;
            if (reach < 0.5f || span < 0.5f) return;
            Vector3 lp = lox.transform.position;
            Vector3 lf = Flat(lox.transform.forward);
            // a lox far beyond the shafts does not pull
            Vector3 p2h = transform.TransformPoint(new Vector3(0, 0, wg.FrontZ));
            Vector3 lh = p2h - lp; lh.y = 0;
            // The distance is measured flat, from the lox to the wagon's current front-axle point.
            if (lh.magnitude > reach + 6f)
            {
                if (_logs++ < 5) Plugin.Diag("wagon: draft lox is " + (lh.magnitude - reach).ToString("0.0") + " m past the shafts; not pulling");
                return;
            }
            // The point one reach straight behind the lox, where the front axle should end up.
            Vector3 heelP = lp - lf * reach;
            Vector3 p3 = transform.TransformPoint(new Vector3(0, 0, wg.RearZ));
            // The rear axle swings toward that point, and the wagon takes that direction as its
            // new heading.
            Vector3 yawFwd = heelP - p3; yawFwd.y = 0;
            if (yawFwd.sqrMagnitude < 0.01f) return;
            yawFwd.Normalize();
            Vector3 want = heelP - yawFwd * span;
            Quaternion wantRot = Quaternion.LookRotation(-yawFwd, Vector3.up);
            // Places the origin so local RearZ lands on want. Then local FrontZ lands on want +
            // yawFwd * span, which is exactly heelP.
            Vector3 o = want - wantRot * new Vector3(0, 0, wg.RearZ);
            // The current height is kept only until SettleAt sets the real one.
            o.y = transform.position.y;
            // nothing to do when the wagon already stands where it should; when something in
            // the way stops it, the lox is held at the shafts instead
            if ((o - transform.position).sqrMagnitude < 1e-6f
                && Quaternion.Angle(wantRot, Quaternion.LookRotation(Flat(transform.forward))) < 0.05f) return;
            Settle(ref o, wantRot, out Quaternion rot);
            // When the pose is blocked, the wagon stays put and the lox is held one reach ahead of
            // the current front axle, in its own facing.
            if (Blocked(o, rot, lox)) { lox.HoldAt(p2h + lf * reach); return; }
            // A kinematic body is moved through MovePosition and MoveRotation. Otherwise the
            // transform is set directly.
            if (_body && _body.isKinematic) { _body.MovePosition(o); _body.MoveRotation(rot); }
            else transform.SetPositionAndRotation(o, rot);
        }

        /// <summary>
        /// A vertical or zero vector flattens to nothing, and world forward is returned instead.
        /// </summary>
        static Vector3 Flat(Vector3 v) { v.y = 0; return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward; }

        // Where the wagon body should actually sit: origin and yaw as handed in, then raised
        // and tilted so both axles meet the ground at once. Where no ground is hit under a
        // corner, the zone's ground height is used, else the height it came with.
        void Settle(ref Vector3 origin, Quaternion yaw, out Quaternion rot) { SettleAt(transform, ref origin, yaw, out rot); }
        /// <summary>
        /// The static form, usable for a pose that is not the transform's current one. Only the
        /// origin's height is changed.
        /// </summary>
        internal static void SettleAt(Transform self, ref Vector3 origin, Quaternion yaw, out Quaternion rot)
        {
            if (_groundMask < 0) { _groundMask = LayerMask.GetMask("terrain", "piece", "Default", "static_solid"); _blockMask = LayerMask.GetMask("Default", "static_solid", "piece"); }
            WheelGeo wg = WheelGeo.Current;
            // Ground heights at the four wheel points (front left, front right, rear left, rear
            // right), using the yaw alone.
            float fl = Ground(self, origin + yaw * new Vector3(-wg.HalfTrack, 0, wg.FrontZ), origin.y);
            float fr = Ground(self, origin + yaw * new Vector3(wg.HalfTrack, 0, wg.FrontZ), origin.y);
            float rl = Ground(self, origin + yaw * new Vector3(-wg.HalfTrack, 0, wg.RearZ), origin.y);
            float rr = Ground(self, origin + yaw * new Vector3(wg.HalfTrack, 0, wg.RearZ), origin.y);
            float front = (fl + fr) * 0.5f, rear = (rl + rr) * 0.5f, left = (fl + rl) * 0.5f, right = (fr + rr) * 0.5f;
            // The vector from the front axle to the rear axle, climbing by the height difference,
            // and the one from the left track to the right. Their cross product is the ground's
            // normal.
            Vector3 fwd = yaw * Vector3.forward * (wg.RearZ - wg.FrontZ) + Vector3.up * (rear - front);
            Vector3 rgt = yaw * Vector3.right * (2f * wg.HalfTrack) + Vector3.up * (right - left);
            Vector3 up = Vector3.Cross(fwd, rgt).normalized;
            if (up.y < 0) up = -up;
            // A normal with y below 0.5, which is a tilt of more than 60°, is treated as too
            // steep, and the wagon stays level.
            if (up.y < 0.5f) up = Vector3.up;  // too steep to sit on: keep it level
            rot = Quaternion.LookRotation(Vector3.ProjectOnPlane(fwd, up).normalized, up);
            // The share of the axle span at which local z = 0 lies. With the defaults, 1.3 / 3.6 ≈
            // 0.36, so a front at 10 m and a rear at 11 m put the origin at about 10.36 m.
            // With both axles on one side of z = 0 it lies outside 0..1, and the height is extrapolated.
            float gz = -wg.FrontZ / (wg.RearZ - wg.FrontZ);
            origin.y = Mathf.LerpUnclamped(front, rear, gz);
        }

        /// <summary>
        /// These buffers are shared by all wagons. A query sees at most 16 ray hits or 32 overlaps.
        /// </summary>
        static readonly RaycastHit[] _hits = new RaycastHit[16];
        static readonly Collider[] _overlap = new Collider[32];
        static readonly Collider[] _overlapNow = new Collider[32];
        static int _groundMask = -1, _blockMask = -1;

        // Only terrain and built pieces count as ground. The wagon itself and any wagon or
        // trailer are skipped; when nothing is hit, the zone's ground height is used, else
        // the fallback.
        static float Ground(Transform self, Vector3 at, float fallback)
        {
            // The ray starts 3 m above the point and reaches 6 m below it.
            int n = Physics.RaycastNonAlloc(at + Vector3.up * 3f, Vector3.down, _hits, 9f, _groundMask,
                QueryTriggerInteraction.Ignore);
            float best = float.MaxValue, y = fallback;
            for (int i = 0; i < n; i++)
            {
                Collider c = _hits[i].collider;
                if (c == null || (self && c.transform.IsChildOf(self))) continue;
                if (c.GetComponentInParent<VarcisTrailer>() || c.GetComponentInParent<VarcisWagon>()) continue;
                // The nearest hit on terrain or on a WearNTear piece wins. Other colliders on the
                // mask are passed over.
                if ((c.GetComponentInParent<Heightmap>() || c.GetComponentInParent<WearNTear>()) && _hits[i].distance < best)
                { best = _hits[i].distance; y = _hits[i].point.y; }
            }
            // The zone height is used only when nothing counted was hit. When that also fails, the
            // fallback height is returned.
            if (best == float.MaxValue && ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(at, out float gh)) y = gh;
            return y;
        }

        // What counts as something that can stop the wagon, by the obstacles setting.
        static bool Stops(Collider c) => Cfg.Obstacles.Value switch
        {
            "Nothing" => false,
            // anything but creatures, dropped items, pickables, plants and terrain
            "Everything" => c.GetComponentInParent<Character>() == null
                && c.GetComponentInParent<ItemDrop>() == null && c.GetComponentInParent<Pickable>() == null
                && c.GetComponentInParent<Plant>() == null && c.GetComponentInParent<Heightmap>() == null,
            // only a piece a player built counts as a wall; vegetation never stops it
            _ => c.GetComponentInParent<WearNTear>() != null && c.GetComponentInParent<Plant>() == null,
        };

        // Whether the wagon body at the new pose would run into something that stops it.
        // The wagon's own parts and the lox are ignored, and so is whatever the body already
        // overlaps where it sits now, so a trunk lying against the wagon does not hold it
        // still; a body that moves freely does not stop it either.
        bool Blocked(Vector3 origin, Quaternion rot, DraftLox lox)
        {
            if (Cfg.Obstacles.Value == "Nothing") return false;
            WheelGeo wg = WheelGeo.Current;
            // The body box centre, between the axles and resting on BodyBottom. With the defaults
            // this is (0, 1.6, 0.5).
            Vector3 c = new Vector3(0, wg.BodyBottom + wg.BodyHalf.y, (wg.FrontZ + wg.RearZ) * 0.5f);
            int n = Physics.OverlapBoxNonAlloc(origin + rot * c, wg.BodyHalf, _overlap, rot, _blockMask, QueryTriggerInteraction.Ignore);
            if (n == 0) return false;
            // What the body overlaps at its current pose, so anything it already touches is
            // ignored.
            int k = Physics.OverlapBoxNonAlloc(transform.position + transform.rotation * c, wg.BodyHalf, _overlapNow, transform.rotation,
                _blockMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider h = _overlap[i];
                if (h == null || h.transform.IsChildOf(transform) || h.transform.IsChildOf(lox.transform)) continue;
                bool already = false;
                // A linear search, which is enough for at most 32 colliders.
                for (int j = 0; j < k && !already; j++) already = _overlapNow[j] == h;
                if (already) continue;
                // Only an obstacle of the configured kind with no rigidbody, or a kinematic one,
                // stops the wagon. A free rigidbody is left to be pushed.
                if (Stops(h) && (!h.attachedRigidbody || h.attachedRigidbody.isKinematic))
                {
                    if (_logs++ < 10) Plugin.Diag("wagon: blocked by '" + h.name + "' on '" + h.transform.root.name + "'");
                    return true;
                }
            }
            return false;
        }
    }
}
