using System;
using System.Collections.Generic;
using UnityEngine;

namespace TordaVik
{
    /// <summary>
    /// The benches run along the inside of the long sides of a passenger trailer. They are copies
    /// of an existing bench model (the first of <c>Sources</c> that is found), carrying a `Chair`
    /// component so the base game's sit-down animation does the work.
    /// </summary>
    internal static class Benches
    {
        /// <summary>A named object under the trailer to find and move it by.</summary>
        internal const string Root = "LV_Benches";

        /// <summary>
        /// Tried in this order; the first that exists is copied. If none exists, the benches still
        /// get seats but no mesh.
        /// </summary>
        private static readonly string[] Sources =
        {
            "piece_bench01",
            "piece_logbench01",
            "piece_chair02",
            "piece_chair",
        };
        /// <summary>
        /// Set only when a model is found, for the log line.
        /// </summary>
        internal static string SourceName = "";
        /// <summary>
        /// Width of one bench along its X axis, at least 0.6 m once measured. Apply spaces every
        /// trailer's benches by this one shared value.
        /// </summary>
        internal static float Length = 2f;

        /// <summary>Seat offsets in the model's own units; computed when benches are added.</summary>
        private static readonly List<(Vector3 pos, Quaternion rot, Vector3 detach, string anim)> _seats =
            new List<(Vector3, Quaternion, Vector3, string)>();

        internal struct Shape
        {
            internal float X;        // how far out, each side
            internal float Y;        // height above the floor
            internal float Z;        // where along the trailer
            internal float Scale;
            internal float Yaw;      // degrees, away from square-on
        }

        /// <summary>Where the benches sit now — the configured placement, or the built-in one when
        /// the configuration doesn't parse.</summary>
        internal static Shape Current
        {
            get
            {
                // Any text Intake can't parse falls back to the built-in placement.
                if (!Intake.TryParse(Cfg.BenchPlacement.Value, out var b)) return AutoShape;
                return new Shape { X = b.X, Y = b.Y, Z = b.Z, Scale = b.Scale, Yaw = b.Yaw };
            }
        }

        internal static string Line(Shape s) => Intake.Line(new Intake.BoxShape
        {
            X = s.X, Y = s.Y, Z = s.Z, Scale = s.Scale, Yaw = s.Yaw
        });

        internal static string Describe(Shape s) =>
            $"side {s.X:0.00} m, height {s.Y:0.00} m, along {s.Z:0.00} m, scale {s.Scale:0.00}, turn {s.Yaw:0}°";

        /// <summary>The built-in placement.</summary>
        internal static readonly Shape AutoShape = new Shape { X = 0.8f, Y = 2f, Z = 0.75f, Scale = 1f, Yaw = 0f };

        /// <summary>Adds a row of benches down each side of a trailer.</summary>
        internal static void AddTo(GameObject trailer)
        {
            GameObject src = null;
            foreach (string n in Sources)
            {
                src = Prefabs.FindPrefab(n);
                if (src != null) { SourceName = n; break; }
            }

            GameObject root = new GameObject(Root);
            root.layer = trailer.layer;
            root.transform.SetParent(trailer.transform, false);

            // Used when no model is found; its top at 0.25 m then becomes the height of the two
            // fallback seats.
            Bounds ext = new Bounds(Vector3.zero, new Vector3(2f, 0.5f, 0.6f));
            _seats.Clear();
            if (src != null)
            {
                // Measure the model once, and remember its seats (the ones the Chair component sits
                // on) in its own units, so every copy points the same way and seats you the same.
                GameObject probe = new GameObject("proto");
                Prefabs.CopyMeshes(src, probe.transform, out ext);
                Length = Mathf.Max(0.6f, ext.size.x);
                Matrix4x4 toLocal = src.transform.worldToLocalMatrix;
                foreach (Chair c in src.GetComponentsInChildren<Chair>(true))
                {
                    if (c.m_attachPoint == null) continue;
                    // Seat pose relative to the model's root; column 3 holds its position.
                    Matrix4x4 rel = toLocal * c.m_attachPoint.localToWorldMatrix;
                    _seats.Add((rel.GetColumn(3), rel.rotation, c.m_detachOffset,
                        string.IsNullOrEmpty(c.m_attachAnimation) ? "attach_chair" : c.m_attachAnimation));
                }
                UnityEngine.Object.DestroyImmediate(probe);
            }
            if (_seats.Count == 0)   // no seats found — give two plain ones
            {
                // A model whose top is under 0.2 m seats at 0.5 m. Seats go a quarter length
                // either side of centre, ±0.5 m for a 2 m bench.
                float topY = ext.max.y > 0.2f ? ext.max.y : 0.5f;
                _seats.Add((new Vector3(-Length * 0.25f, topY, 0f), Quaternion.identity,
                    new Vector3(0f, 0.5f, 0.7f), "attach_chair"));
                _seats.Add((new Vector3(Length * 0.25f, topY, 0f), Quaternion.identity,
                    new Vector3(0f, 0.5f, 0.7f), "attach_chair"));
            }

            int per = Mathf.Clamp(Cfg.BenchesPerSide.Value, 1, 3);
            int si = 0;
            // Right side first. The names bench_r0… and bench_l0… are read back by Apply, which
            // takes the index from the eighth character on, so the prefix must stay seven
            // characters long.
            foreach (float side in new[] { 1f, -1f })
                for (int i = 0; i < per; i++)
                {
                    GameObject bench = new GameObject("bench_" + (side > 0 ? "r" : "l") + i);
                    bench.layer = trailer.layer;
                    bench.transform.SetParent(root.transform, false);
                    if (src != null) Prefabs.CopyMeshes(src, bench.transform, out _);
                    foreach (Transform tr in bench.GetComponentsInChildren<Transform>(true))
                        tr.gameObject.layer = trailer.layer;
                    foreach (var seat in _seats)
                    {
                        // si runs across every bench, so seat names are unique within the trailer.
                        GameObject sit = new GameObject("seat" + si++);
                        sit.transform.SetParent(bench.transform, false);
                        sit.transform.localPosition = seat.pos;
                        sit.transform.localRotation = seat.rot;
                        Chair chair = sit.AddComponent<Chair>();
                        chair.m_name = "Bench";
                        chair.m_useDistance = 8f;
                        chair.m_attachPoint = sit.transform;
                        chair.m_detachOffset = seat.detach;
                        chair.m_attachAnimation = seat.anim;
                        chair.m_inShip = true;     // sitting on it while moving is allowed, as on the ship
                    }
                }

            Apply(trailer.transform, Current);
            Plugin.Diag($"passenger trailer: {per * 2} bench(es) from '{(src != null ? SourceName : "nothing (no bench model found)")}', " +
                        $"{_seats.Count * per * 2} seat(s); {Describe(Current)}" +
                        (Cfg.BenchPlacement.Value.Trim().ToLowerInvariant() == "auto" ? " (auto)" : " (from config)"));
        }

        /// <summary>Moves a trailer's benches into a shape.</summary>
        internal static void Apply(Transform trailer, Shape s)
        {
            Transform root = trailer.Find(Root);
            if (root == null) return;
            // Benches per side are counted from the right-hand ones, so this works on trailers
            // built under a different BenchesPerSide.
            int per = 0;
            foreach (Transform t in root)
                if (t.name.StartsWith("bench_r")) per++;
            // Centre-to-centre spacing is one scaled bench length plus a 0.15 m gap.
            float sp = Length * s.Scale + 0.15f;
            foreach (Transform t in root)
            {
                bool right = t.name.StartsWith("bench_r");
                int i = int.TryParse(t.name.Substring(7), out int id) ? id : 0;
                float side = right ? 1f : -1f;
                // The row is centred on s.Z. With Length 2, Scale 1 and three per side, sp is 2.15
                // and the benches sit at Z−2.15, Z and Z+2.15.
                float z = s.Z + (i - (per - 1) * 0.5f) * sp;
                t.localPosition = new Vector3(side * s.X, s.Y, z);
                // Each side faces inward, and Yaw is mirrored so both rows turn alike relative to
                // the aisle.
                t.localRotation = Quaternion.Euler(0f, (right ? -90f : 90f) + side * s.Yaw, 0f);
                t.localScale = Vector3.one * s.Scale;
            }
        }

        /// <summary>Every bench trailer, including ones already out in the world.</summary>
        internal static void ApplyEverywhere(Shape s)
        {
            if (Prefabs.Passenger != null) Apply(Prefabs.Passenger.transform, s);
            foreach (VarcisTrailer vt in VarcisTrailer.All)
                if (vt != null && vt.Passenger) Apply(vt.transform, s);
        }

        /// <summary>
        /// Sits the player down in the nearest seat no other player is in; if every seat is taken,
        /// says so.
        /// </summary>
        internal static bool Sit(VarcisTrailer t, Player player)
        {
            Transform root = t.transform.Find(Root);
            if (root == null) return false;
            // Inactive chairs are included.
            var chairs = new System.Collections.Generic.List<Chair>(root.GetComponentsInChildren<Chair>(true));
            chairs.Sort((a, b) =>
                Vector3.Distance(a.transform.position, player.transform.position).CompareTo(
                    Vector3.Distance(b.transform.position, player.transform.position)));
            var players = Player.GetAllPlayers();
            foreach (Chair c in chairs)
            {
                // A seat counts as taken when another player stands within 0.35 m of it.
                bool taken = false;
                foreach (Player p in players)
                    if (p != null && p != player && Vector3.Distance(p.transform.position, c.transform.position) < 0.35f)
                        taken = true;
                if (!taken)
                {
                    c.Interact(player, false, false);
                    return true;
                }
            }
            player.Message(MessageHud.MessageType.Center, "Every seat is taken");
            // Returns true whenever the trailer has benches, full or not; false only when it has
            // none.
            return true;
        }
    }
}
