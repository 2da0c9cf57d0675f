using System;
using System.Globalization;
using UnityEngine;

namespace TordaVik
{
    /// <summary>
    /// The canvas cover that turns the supply wagon into a passenger hauler: a vault over the bed,
    /// a ring at each end, wooden hoops just outside the cloth and an optional tailgate.
    /// </summary>
    internal static class WagonCanopy
    {
        /// <summary>Name of the child the canvas sits under.</summary>
        internal const string ChildName = "LV_Canopy";

        internal struct Shape
        {
            public float Width;    // across the bed
            public float Length;   // end to end
            public float CenterZ;  // along the bed
            public float BaseY;    // height of the eaves
        }

        /// <summary>The shape last applied everywhere.</summary>
        internal static Shape Current;

        /// <summary>The built-in shape.</summary>
        internal static Shape AutoShape;

        /// <summary>
        /// Reads the cart's bed from its mesh: the part above 45% of its height (leaving out the
        /// wheels and shaft), with 0.85 of the half width as headroom under the top. Falls back to
        /// the mesh's bounds (or plain numbers if there is no mesh). The trader wagon gets a
        /// measured shape of its own.
        /// </summary>
        internal static Shape Auto(GameObject wagon, string modelName = null)
        {
            // This model gets fixed numbers instead of the measurement below.
            if (modelName == "trader_wagon_destructable")
            {
                var measured = new Shape { Width = 3.5f, Length = 5.4f, CenterZ = 0.6f, BaseY = 3f };
                Plugin.Diag($"wagon canopy: using the shape measured for {modelName}: {Describe(measured)}");
                return measured;
            }

            Shape s = new Shape();
            bool fromMesh = false;
            // Only the first mesh found is measured. A mesh not marked readable can't give up its
            // vertices, so it goes to the fallback.
            MeshFilter mf = wagon.GetComponentInChildren<MeshFilter>(true);
            if (mf != null && mf.sharedMesh != null && mf.sharedMesh.isReadable)
            {
                // Vertices are brought into wagon space so the numbers match the space the canopy
                // is parented in.
                Matrix4x4 wagonToBed = wagon.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                Vector3[] verts = mf.sharedMesh.vertices;
                float topAll = float.MinValue;
                foreach (Vector3 v in verts)
                    topAll = Mathf.Max(topAll, wagonToBed.MultiplyPoint3x4(v).y);
                float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
                int kept = 0;
                foreach (Vector3 v in verts)
                {
                    Vector3 w = wagonToBed.MultiplyPoint3x4(v);
                    if (w.y < topAll * 0.45f) continue;   // wheels and shaft
                    minX = Mathf.Min(minX, w.x);
                    maxX = Mathf.Max(maxX, w.x);
                    minZ = Mathf.Min(minZ, w.z);
                    maxZ = Mathf.Max(maxZ, w.z);
                    kept++;
                }
                // Needs more than 20 kept vertices and a footprint with both width and length.
                if (kept > 20 && maxX > minX && maxZ > minZ)
                {
                    s.Width = (maxX - minX) * 1.02f;
                    s.Length = (maxZ - minZ) * 0.95f;
                    s.CenterZ = (minZ + maxZ) / 2f;
                    // The eaves sit 0.85 of the half width below the top, never below 1 m.
                    // Example: a bed 3 m wide with its top at 2.5 m gives Width 3.06 and BaseY 2.5
                    // − 1.53·0.85 ≈ 1.2.
                    s.BaseY = Mathf.Max(1f, topAll - s.Width * 0.5f * 0.85f);
                    fromMesh = true;
                }
            }
            if (!fromMesh)
            {
                // Uses the mesh's bounds in its own space. Without a renderer or mesh, a 3 × 3.2 ×
                // 8 box is used instead, giving Width 2.55, Length 4.8, CenterZ 0 and BaseY ≈
                // 2.12.
                Bounds b = (wagon.GetComponentInChildren<MeshRenderer>(true) != null && mf != null && mf.sharedMesh != null)
                    ? mf.sharedMesh.bounds
                    : new Bounds(new Vector3(0f, 1.6f, 0f), new Vector3(3f, 3.2f, 8f));
                s.Width = b.size.x * 0.85f;
                s.Length = b.size.z * 0.6f;
                s.CenterZ = b.center.z;
                s.BaseY = Mathf.Max(1f, b.max.y - s.Width * 0.5f * 0.85f);
            }
            Plugin.Diag($"wagon canopy: {(fromMesh ? "fitted to the wagon bed" : "estimated from the model's size (its mesh can't be read)")}: {Describe(s)}");
            return s;
        }

        internal static string Describe(Shape s) =>
            $"{s.Width:0.0#} {s.Length:0.0#} {s.CenterZ:0.0#} {s.BaseY:0.0#}  (width, length, centre Z, base height)";

        /// <summary>Parses "width length centreZ baseY".</summary>
        internal static bool TryParse(string text, out Shape s)
        {
            s = default;
            // Commas count as separators, so decimals need a dot; numbers are read in the
            // invariant culture.
            string[] parts = (text ?? "").Replace(",", " ").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 4) return false;
            float[] v = new float[4];
            for (int i = 0; i < 4; i++)
                if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            // Only width and length are range-checked; centre and base height take any number.
            if (v[0] < 0.5f || v[1] < 0.5f || v[0] > 20f || v[1] > 40f) return false;   // nonsense is a typo
            s = new Shape { Width = v[0], Length = v[1], CenterZ = v[2], BaseY = v[3] };
            return true;
        }

        internal static void Apply(GameObject wagon, Shape s)
        {
            Transform old = wagon.transform.Find(ChildName);
            // The old canopy is removed first, even when the canopy is switched off, so
            // re-applying never stacks two and switching it off takes it away.
            if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);

            // With the canopy off the cart keeps its plain floor.
            if (!Cfg.WagonCanopy.Value)
                return;

            GameObject root = new GameObject(ChildName);
            root.layer = wagon.layer;
            root.transform.SetParent(wagon.transform, false);
            root.transform.localPosition = new Vector3(0f, 0f, s.CenterZ);
            // The meshes run along X; turn them to run along the wagon.
            root.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);

            float hw = s.Width / 2f;
            // A little flatter than a half circle.
            float rise = hw * 0.95f;
            Mesh vaultM = Shapes.Vault(s.Length, hw, s.BaseY, rise, 24);
            Material canvasOut = Shapes.OutsideCanvas(new Vector2(0.5f, 0.5f));
            GameObject canvas = Shapes.MeshObject(root.transform, "canvas", vaultM, canvasOut, true);
            const float openFrac = 0.55f;   // size of the opening against the full arch
            const float openD = 0.35f;      // how far the ring runs inwards

            // A ring at each end, the front one turned round.
            Mesh ring = Shapes.EndRing(hw, s.BaseY, rise, openFrac, openD, 24);
            GameObject back = Shapes.MeshObject(root.transform, "canvas_end", ring, canvasOut, true);
            back.transform.localPosition = new Vector3(-s.Length / 2f, 0f, 0f);
            GameObject front = Shapes.MeshObject(root.transform, "canvas_end", ring, canvasOut, true);
            front.transform.localPosition = new Vector3(s.Length / 2f, 0f, 0f);
            front.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

            canvas.layer = wagon.layer;
            // Only the vault collides; the rings, hoops and tailgate are visual.
            canvas.AddComponent<MeshCollider>().sharedMesh = vaultM;

            // Wooden hoops along the length, a hair outside the shell.
            Material wood = Shapes.Wood("wood_pole2", new Vector2(1f, 1f));
            const float poleW = 0.14f;
            // About one hoop per 1.6 m and never fewer than two, which also keeps nHoops − 1 above
            // zero below. Length 5.4 gives 4.
            int nHoops = Mathf.Max(2, Mathf.RoundToInt(s.Length / 1.6f) + 1);
            Mesh hoop = Shapes.Hoop(hw + 0.03f, s.BaseY, rise + 0.03f, poleW, 24);
            for (int i = 0; i < nHoops; i++)
            {
                // The end hoops sit flush inside each end, with the rest spaced evenly between
                // them.
                float x = -s.Length / 2f + poleW / 2f + (s.Length - poleW) * i / (nHoops - 1);
                Shapes.MeshObject(root.transform, "hoop", hoop, wood, true).transform.localPosition =
                    new Vector3(x, 0f, 0f);
            }

            if (Cfg.Tailgate.Value)
            {
                // A wooden half-moon hanging down from the eaves at the back.
                Mesh flap = Shapes.EndCap(hw * 0.97f, s.BaseY, -hw * 0.72f, 24);
                GameObject tgate = Shapes.MeshObject(root.transform, "tailgate", flap,
                    Shapes.Wood("wood_floor", new Vector2(0.5f, 0.5f)), true);
                tgate.transform.localPosition = new Vector3(-s.Length / 2f + 0.08f, 0f, 0f);
            }

            // This also covers children created by the mesh helpers.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = wagon.layer;
        }

        internal static void ApplyEverywhere(Shape s)
        {
            Current = s;
            // The prefab is done here and skipped in the loop below, so it is built only once.
            if (Prefabs.Wagon != null) Apply(Prefabs.Wagon, s);
            // Carts already out in the world get it too.
            foreach (VarcisWagon wc in UnityEngine.Object.FindObjectsByType<VarcisWagon>(
                         FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (wc != null && wc.gameObject != Prefabs.Wagon)
                    Apply(wc.gameObject, s);
        }
    }
}
