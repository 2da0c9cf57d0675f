using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;

namespace TordaVik;

/// <summary>
/// The copied model carries its wheels as part of its mesh.  Instead of leaving them there, the wheels
/// are cut out.  Each wheel's share of the mesh is moved onto a child of its own that spins like a wheel.
/// The wheel layout (axles, track and radius) is then measured from what was cut.
///
/// A scale copied on a mesh is kept, so the cut reads the mesh in local space through the parent's
/// transform.  Everything then works in one space (the hull's), so the wheel line it measures is the
/// one the hull uses.
/// </summary>
internal static class WheelSplit
{
    /// <summary>
    /// Set only once a model has both axles measured; a split that gives up leaves any earlier
    /// value as it was.
    /// </summary>
    static internal Measured? Found;

    /// <summary>
    /// The wheels, remembered, so the drive uses the line the model actually has.  Null until a model is cut.
    /// </summary>
    internal struct Measured
    {
        internal float FrontZ, RearZ, HalfTrack, Radius;
        internal int Wheels;
    }

    /// <summary>
    /// The name of the steering pivot made by Split, found on the model's copy by name.
    /// </summary>
    internal const string SteerPivotName = "lv_steer";

    /// <summary>
    /// Cuts the copied model into its body and its wheels.  A wagon's model has its wheels at its
    /// corners; a trailer's may have fewer.  Both are cut out the same way, and both are rolled by
    /// the same WheelSpin.
    /// </summary>
    /// <param name="dropShafts">
    /// Also cut off the pieces that stick out ahead of the front wheels (the shafts), so the hull ends
    /// at its axle.  Only a trailer drops its shafts this way.
    /// </param>
    internal static void Split(GameObject wagonRoot, string visualChild, bool dropShafts = false)
    {
        Transform copy = wagonRoot.transform.Find(visualChild);
        if (copy == null) { Plugin.Diag("wheels: no copied model to split; wheels won't turn"); return; }
        int done = 0;
        // The copy can be more than one mesh-bearing object; the wheels of each are cut out and gathered.
        List<Wheel> measured = new();
        // Inactive children are searched too, so a copy that starts hidden is still cut.
        foreach (MeshFilter mf in copy.GetComponentsInChildren<MeshFilter>(true))
        {
            Mesh m = mf.sharedMesh; if (m == null) continue;
            // Reading vertices and triangles needs a readable mesh. The first unreadable mesh
            // stops the whole split, so Found is not set.
            if (!m.isReadable) { Plugin.Diag("wheels: the model's mesh '" + m.name + "' can't be read at runtime, so its wheels can't be cut out to turn; using the default wheel layout"); return; }
            done += SplitOne(wagonRoot.transform, mf, measured, dropShafts);
        }
        if (done == 0) { Plugin.Diag("wheels: none recognised in the model; they won't turn, and the default wheel layout is used"); return; }
        // The wheels ahead of the middle are the front axle, the rest the rear one.
        float center = 0f; foreach (var w in measured) center += w.C.z; center /= measured.Count;
        float frontZ = 0f, rearZ = 0f, halfTrack = 0f, radius = 0f; int fronts = 0, backs = 0;
        // HalfTrack and Radius are averaged over every wheel, whichever axle it is on.
        foreach (var w in measured) { if (w.C.z < center) { frontZ += w.C.z; fronts++; } else { rearZ += w.C.z; backs++; } halfTrack += Mathf.Abs(w.C.x); radius += w.R; }
        // A layout needs at least one wheel on each side of the middle. Otherwise the default is
        // kept.
        if (fronts == 0 || backs == 0) { Plugin.Diag("wheels: " + measured.Count + " wheel(s) cut out to turn, but not both axles; using the default wheel layout"); return; }
        Found = new Measured { FrontZ = frontZ / fronts, RearZ = rearZ / backs, HalfTrack = halfTrack / measured.Count, Radius = radius / measured.Count, Wheels = measured.Count };
        Measured m1 = Found.Value;
        Plugin.Diag("wheels: " + measured.Count + " cut out to turn (radius " + m1.Radius.ToString("0.00") + " m); measured layout " + m1.FrontZ.ToString("0.00", K.Inv) + "," + m1.RearZ.ToString("0.00", K.Inv) + "," + m1.HalfTrack.ToString("0.00", K.Inv) + " (front axle, rear axle, half track)");
    }

    /// <summary>
    /// One connected piece of the model: it can be a wheel, be on a wheel, swing with the front
    /// axle, or stay with the hull.
    /// </summary>
    private class Island
    {
        internal Bounds B = default;
        internal bool HasB;
        /// <summary>
        /// Each triangle of it, as the sub mesh it came from and its index, so it moves with its own
        /// wheel and the sub meshes are kept.
        /// </summary>
        internal readonly List<int> Tris = new();
        /// <summary>
        /// Which wheel it is, if any.
        /// </summary>
        internal int Wheel = -1;
        /// <summary>
        /// On the front axle, but beside rather than on a wheel: a beam or an arm.  It swings with the
        /// front wheels.
        /// </summary>
        internal bool Steer;
    }

    /// <summary>
    /// One mesh: its wheels are told apart (in the hull's space), each of its islands is decided,
    /// the wheels' pieces are moved onto children of the mesh that turn about the axle line, and the
    /// rest of the mesh is given back without them.
    /// </summary>
    /// <param name="dropShafts">
    /// As Split: the pieces ahead of the front wheels are taken off.
    /// </param>
    private static int SplitOne(Transform root, MeshFilter mf, List<Wheel> allWheels, bool dropShafts)
    {
        Mesh src = mf.sharedMesh;
        Vector3[] v = src.vertices; // in the mesh's own space
        // Maps the mesh's own space into the hull's (root) space, so every test below works in one
        // frame.
        Matrix4x4 toWheel = root.worldToLocalMatrix * mf.transform.localToWorldMatrix;
        List<Wheel> wheels;
        Vector3[] rv = new Vector3[v.Length];
        for (int i = 0; i < v.Length; i++) rv[i] = toWheel.MultiplyPoint3x4(v[i]);

        // Connectivity keyed by welded position: vertices at the same position join their triangles
        // into one island, even where the mesh does not share the vertex itself.
        int[] parent = new int[v.Length];
        // Path halving: each step links a node to its grandparent, which keeps later finds short.
        int Find(int i) { for (; parent[i] != i; i = parent[i]) parent[i] = parent[parent[i]]; return i; }
        void Union(int a, int b) { a = Find(a); b = Find(b); if (a != b) parent[a] = b; }
        int InDisc(int a, int b, int c)
        {
            for (int w = 0; w < wheels.Count; w++)
            {
                // The disc is 3% wider than the wheel. Its half width is at least 0.2 m. For R 0.5
                // and HalfW 0.05, halfD is 0.515 and halfW is max(0.2, 0.17) = 0.2.
                Vector3 d = wheels[w].C; float halfD = wheels[w].R * 1.03f, halfW = Mathf.Max(0.2f, wheels[w].HalfW + 0.12f); bool ok = true;
                foreach (int idx in new[] { a, b, c })
                {
                    Vector3 q = rv[idx] - d;
                    if (Mathf.Abs(q.x) > halfW) { ok = false; break; }
                    // The axle runs along x, so the radius is measured in the wheel's own plane
                    // only.
                    q.x = 0f;
                    if (q.magnitude > halfD) { ok = false; break; }
                }
                if (ok) return w;
            }
            return -1;
        }
        for (int i = 0; i < parent.Length; i++) parent[i] = i;
        var seen = new Dictionary<Vector3Int, int>();
        for (int i = 0; i < v.Length; i++)
        {
            // Positions are welded on a 1 mm grid in the mesh's own space: 1.2344 becomes 1234.
            // Two points that round to different cells stay apart, however close they are.
            Vector3Int key = Vector3Int.RoundToInt(v[i] * 1000f);
            if (seen.TryGetValue(key, out int j)) Union(i, j); else seen[key] = i;
        }
        int[][] tr = new int[src.subMeshCount][];
        for (int s = 0; s < src.subMeshCount; s++)
        {
            tr[s] = src.GetTriangles(s);
            int[] t = tr[s];
            // A short trailing index list that holds no full triangle is skipped.
            for (int i = 0; i + 2 < t.Length; i += 3) { Union(t[i], t[i + 1]); Union(t[i], t[i + 2]); }
        }

        Dictionary<int, Island> parts = new();
        for (int s = 0; s < tr.Length; s++)
        {
            int[] t = tr[s];
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                int root2 = Find(t[i]);
                if (!parts.TryGetValue(root2, out Island p)) parts[root2] = p = new Island();
                // Packs the sub mesh and the triangle's start index into one int, decoded again
                // further down. Sub mesh 2, index 30 gives 200000030. Indices must stay below
                // 100000000.
                p.Tris.Add(s * 100000000 + i);
                for (int k = 0; k < 3; k++) { Vector3 q = rv[t[i + k]]; if (!p.HasB) { p.B = new Bounds(q, Vector3.zero); p.HasB = true; } else p.B.Encapsulate(q); }
            }
        }

        // A wheel is an island that is large, roughly as high as it is long, narrow across, and
        // sits low enough to touch the ground.
        wheels = new();
        foreach (Island it in parts.Values)
        {
            // Example: size y 1.2, z 1.15, x 0.15, centre y 0.62. Here d is 1.2, |y - z| is 0.05 ≤
            // 0.24, and the bottom is 0.02 m off the ground, so it is a wheel of radius 0.6.
            Vector3 s = it.B.size; Vector3 c = it.B.center; float d = Mathf.Max(s.y, s.z);
            if (s.y < 0.6f || s.y > 2.4f) continue;
            if (Mathf.Abs(s.y - s.z) > 0.2f * d) continue;
            if (c.y < 0.25f || c.y > 1.4f || c.y - d * 0.5f > 0.35f) continue;
            if (s.x > 0.9f) continue;
            int dup = -1;
            // Islands within 0.3 m of each other, such as a tyre and its spokes, count as one
            // wheel. It keeps the larger radius and the wider width. With several matches, the
            // last one wins.
            for (int w = 0; w < wheels.Count; w++) { Vector3 o = wheels[w].C - c; if (o.magnitude < 0.3f) dup = w; }
            if (dup < 0) wheels.Add(new Wheel { C = c, R = d * 0.5f, HalfW = s.x * 0.5f });
            else if (d * 0.5f > wheels[dup].R) wheels[dup] = new Wheel { C = c, R = d * 0.5f, HalfW = Mathf.Max(wheels[dup].HalfW, s.x * 0.5f) };
        }
        // Outside 2–8 wheels the mesh is left untouched, because nothing has been changed yet.
        if (wheels.Count < 2 || wheels.Count > 8) return 0;

        // The trailer model's shafts are islands in front of the front axle; taken off, the hull
        // ends at its axle instead of overhanging it.
        int dropped = 0;
        if (dropShafts)
        {
            // The smallest z is the front. The frontmost wheel gives the depth and radius used for
            // the shafts.
            float az = float.MaxValue, ar = 0.5f;
            foreach (Wheel wc in wheels) if (wc.C.z < az) { az = wc.C.z; ar = wc.R; }
            var off = new List<int>();
            foreach (var kv in parts)
            {
                Bounds b = kv.Value.B;
                // && binds before ||. A piece is dropped if it ends more than half a radius ahead
                // of the axle and is over 1.2 m long, or if it ends more than a radius plus 1 m
                // ahead. With az 1.0 and ar 0.5, any piece ending before -0.5 goes.
                if (b.max.z < az - ar * 0.5f && b.size.z > 1.2f || b.max.z < az - ar - 1f) off.Add(kv.Key);
            }
            foreach (int k in off) { parts.Remove(k); dropped++; }
            Plugin.Diag("trailer: " + (dropped > 0 ? dropped + " piece(s) ahead of the front wheels (the shafts) cut off" : "no separate shaft pieces found ahead of the front wheels; the model keeps them"));
        }

        // The remaining pieces that sit squarely on a wheel are part of that wheel.
        int onWheel = 0;
        foreach (Island it in parts.Values)
        {
            for (int w = 0; w < wheels.Count; w++)
            {
                Bounds b = it.B; Vector3 wc = wheels[w].C; float rr = wheels[w].R * 1.08f;
                // A piece must sit within 0.45 m of the wheel sideways and be no wider than 0.9 m.
                if (Mathf.Abs(b.center.x - wc.x) > 0.45f || b.size.x > 0.9f) continue;
                bool ok = true;
                // All eight box corners must lie within 1.08 R in the wheel's plane. A piece goes
                // to the first wheel that holds it.
                foreach (Vector3 c in Corners(b)) { Vector3 o = c - wc; o.x = 0; if (o.magnitude > rr) { ok = false; break; } }
                if (ok) { it.Wheel = w; onWheel++; break; }
            }
        }

        // Front and rear axles, by depth: the front wheels are the ones that steer.
        float fz = float.MaxValue, fr = 0.5f, fy = 0.5f;
        foreach (Wheel wc in wheels) if (wc.C.z < fz) { fz = wc.C.z; fr = wc.R; fy = wc.C.y; }
        float center = 0; foreach (Wheel wc in wheels) center += wc.C.z; center /= wheels.Count;
        bool[] isFront = new bool[wheels.Count];
        // A front wheel lies ahead of the middle and within 0.5 m of the frontmost wheel. For z
        // -1.0, -0.8, 1.5 and 1.6, the middle is 0.325 and the first two steer.
        for (int w = 0; w < wheels.Count; w++) isFront[w] = wheels[w].C.z < center && Mathf.Abs(wheels[w].C.z - fz) < 0.5f;
        bool haveFront = false;
        foreach (bool f in isFront) haveFront |= f;
        // The beam of the front axle, and (when the shafts are kept) the shafts ahead of it, are not on
        // a wheel but swing with the front wheels.
        int steered = 0;
        foreach (Island it in parts.Values)
        {
            if (it.Wheel >= 0) continue;
            Bounds b = it.B;
            bool isBeam = Mathf.Abs(b.center.z - fz) < fr * 0.6f && b.size.z < fr * 1.2f && b.size.x > 0.9f && b.center.y < fy + fr * 0.6f;
            // This is the same test as the shaft drop. With dropShafts those pieces are already
            // gone, so only beams steer.
            bool isArm = !dropShafts && (b.max.z < fz - fr * 0.5f && b.size.z > 1.2f || b.max.z < fz - fr - 1f);
            // With no front wheel there is no pivot for them, so they stay with the hull.
            if ((isBeam || isArm) && haveFront) { it.Steer = true; steered++; }
        }

        // What stays: everything that is not on a wheel or on the front axle.  A loose triangle that
        // lies inside a wheel's disc goes with that wheel.  The mesh is copied first (the prefab's
        // asset is not to be changed), and the pieces keep the original renderer's shared materials.
        var kept = new List<int>[src.subMeshCount];
        var byWheel = new List<int>[wheels.Count, src.subMeshCount];
        for (int s = 0; s < src.subMeshCount; s++) { kept[s] = new();
            for (int w = 0; w < wheels.Count; w++) byWheel[w, s] = new(); }
        int loose = 0; var front = new List<int>[src.subMeshCount];
        for (int s = 0; s < src.subMeshCount; s++) front[s] = new();
        foreach (Island it in parts.Values)
            foreach (int at in it.Tris)
            {
                int s = at / 100000000, i = at % 100000000;
                int a = tr[s][i], b = tr[s][i + 1], c = tr[s][i + 2];
                int w = it.Wheel;
                // Loose triangles are tested one by one, so a piece can be shared between hull and
                // wheel.
                if (w < 0 && !it.Steer) { w = InDisc(a, b, c); if (w >= 0) loose++; }
                var dst = w >= 0 ? byWheel[w, s] : (it.Steer ? front[s] : kept[s]);
                dst.Add(a); dst.Add(b); dst.Add(c);
            }

        // The copies keep every vertex; only the triangle lists change.
        Mesh stayed = Object.Instantiate(src); stayed.name = src.name + "_nowheels";
        for (int s = 0; s < src.subMeshCount; s++) stayed.SetTriangles(kept[s], s);
        stayed.RecalculateBounds(); mf.sharedMesh = stayed;
        var sharedMats = mf.GetComponent<MeshRenderer>().sharedMaterials;
        Matrix4x4 toLocal = toWheel.inverse; // back into the mesh's own space, for the parents' transforms
        Vector3 axis = mf.transform.InverseTransformDirection(root.right).normalized; // the wheel's turn line, in the mesh's space
        // The front axle's pieces, under one pivot at the front wheels' line, turn about the car's
        // vertical.
        Transform steer = null;
        if (haveFront && fz < float.MaxValue)
        {
            var sp = new GameObject(SteerPivotName); sp.layer = mf.gameObject.layer;
            // The pivot sits at the front line. The child's negative offset puts the mesh's
            // vertices back where they were, so nothing moves until it turns.
            sp.transform.SetParent(mf.transform, false); sp.transform.localPosition = toLocal.MultiplyPoint3x4(new Vector3(0f, fy, fz));
            steer = sp.transform;
            var swing = sp.AddComponent<SteerPivot>(); swing.Axis = mf.transform.InverseTransformDirection(root.up).normalized;
            if (steered > 0)
            {
                Mesh a = Object.Instantiate(src); a.name = src.name + "_frontaxle";
                for (int s = 0; s < src.subMeshCount; s++) a.SetTriangles(front[s], s);
                a.RecalculateBounds();
                var ag = new GameObject("mesh") { layer = mf.gameObject.layer };
                ag.transform.SetParent(sp.transform, false); ag.transform.localPosition = -toLocal.MultiplyPoint3x4(new Vector3(0f, fy, fz));
                ag.AddComponent<MeshFilter>().sharedMesh = a;
                ag.AddComponent<MeshRenderer>().sharedMaterials = mf.GetComponent<MeshRenderer>().sharedMaterials;
            }
        }

        for (int w = 0; w < wheels.Count; w++)
        {
            Mesh m = Object.Instantiate(src); m.name = src.name + "_wheel" + w;
            for (int s = 0; s < src.subMeshCount; s++) m.SetTriangles(byWheel[w, s], s);
            Vector3 local = toLocal.MultiplyPoint3x4(wheels[w].C);
            var go = new GameObject("wheel_" + w.ToString()) { layer = mf.gameObject.layer };
            // As with the pivot, the wheel turns about its centre while its vertices stay in
            // place.
            go.transform.SetParent(mf.transform, false); go.transform.localPosition = local;
            var child = new GameObject("mesh") { layer = mf.gameObject.layer };
            child.transform.SetParent(go.transform, false); child.transform.localPosition = -local;
            child.AddComponent<MeshFilter>().sharedMesh = m;
            child.AddComponent<MeshRenderer>().sharedMaterials = sharedMats;
            m.RecalculateBounds();
            // A front wheel also swings with the steering pivot.
            if (steer && isFront[w]) go.transform.SetParent(steer, true);
            // The radius floor of 0.2 m keeps the roll's division from blowing up on a tiny wheel.
            var spin = go.AddComponent<WheelSpin>(); spin.Axis = axis; spin.Radius = Mathf.Max(0.2f, wheels[w].R);
            allWheels.Add(wheels[w]);
        }
        Plugin.Diag("wheels: front axle steers with " + steered + " piece(s)" + (dropShafts ? "" : " (axle and shafts)") + "; ");
        Plugin.Diag("wheels: '" + src.name + "' had " + parts.Count + " pieces; " + wheels.Count + " wheel(s), " + onWheel + " piece(s) and " + loose + " loose triangle(s) turn with them");
        return wheels.Count;
    }

    /// <summary>
    /// All eight corners of the box, for its test against a wheel's disc.
    /// </summary>
    private static IEnumerable<Vector3> Corners(Bounds b)
    {
        Vector3 mn = b.min, mx = b.max;
        for (int i = 0; i < 8; i++)
            yield return new Vector3((i & 1) == 0 ? mn.x : mx.x, (i & 2) == 0 ? mn.y : mx.y, (i & 4) == 0 ? mn.z : mx.z);
    }

    private struct Wheel { internal Vector3 C; internal float R, HalfW; }
}

/// <summary>
/// Turns a cut-out wheel about its own line by the distance it is rolled, so it turns as far as a
/// wheel of its radius would, and not at all when it's not moving.
/// </summary>
public class WheelSpin : MonoBehaviour
{
    public Vector3 Axis = Vector3.right;
    public float Radius = 0.7f;
    private float _angle; // the movement accumulated (mod 360), added to the model's own pose
    private Quaternion _rest; // the model's own pose, taken on the first roll (Awake can't: the
    private bool _haveRest; // model is not in place until the split has run, which is after this Awake)

    internal void Roll(float metres)
    {
        // Later rolls turn from the pose taken at the first roll.
        if (!_haveRest) { _rest = transform.localRotation; _haveRest = true; }
        // Metres over radius gives radians, and 57.29578 turns them into degrees. Rolling 1 m on a
        // 0.5 m wheel turns it 2 rad, about 114.6°. Repeat keeps the angle in [0, 360).
        _angle = Mathf.Repeat(_angle - metres / Radius * 57.29578f, 360);
        transform.localRotation = _rest * Quaternion.AngleAxis(_angle, Axis);
    }
}

/// <summary>
/// The front axle's steering, as a pivot placed where the front wheels' line is, that the front
/// axle's pieces and wheels are parented to, turning about the car's vertical.
/// </summary>
public class SteerPivot : MonoBehaviour
{
    public Vector3 Axis = Vector3.up; // in this child's own space, so a scale copied on the mesh is kept
}
