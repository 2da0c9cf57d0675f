/*
 * Builds the materials and meshes for the wagon cover. Materials come from a canvas texture that
 * is generated once and cached, and from wood textures borrowed from existing pieces and cached
 * per piece name, with a plain colour as fallback. Every mesh samples the same half-ellipse
 * through Arc at seg+1 evenly spaced angles. Each mesh builder fills vertex, UV and triangle lists
 * and passes them to Finish, which doubles every face so the surface shows from both sides. Box
 * and MeshObject wrap a material or mesh in a child GameObject.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TordaVik
{
    /// <summary>
    /// The materials, textures and meshes the wagon cover is built from.
    /// </summary>
    internal static class Shapes
    {
        // ---- materials and textures -------------------------------------------------------

        private static Texture2D _canvasTex;
        /// <summary>
        /// Evaluated on every access, so the shader lookup runs again for each new material;
        /// "Standard" is used only when the legacy shader can't be found.
        /// </summary>
        private static Shader Diffuse => Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Standard");

        /// <summary>One wood texture per piece, borrowed from an existing piece (see <c>PieceTexture</c>).</summary>
        private static readonly Dictionary<string, Texture> _woodTex = new Dictionary<string, Texture>();
        /// <summary>Warm tint laid over a borrowed wood texture.</summary>
        internal static readonly Color WoodTint = new Color(0.85f, 0.72f, 0.55f);
        /// <summary>The fallback tint when no texture is found.</summary>
        internal static readonly Color PlainWood = new Color(0.45f, 0.3f, 0.17f);

        /// <summary>
        /// A generated canvas: a fine 2-px weave, a faint 8-px grid and some random grain.
        /// </summary>
        internal static Texture2D CanvasTexture
        {
            get
            {
                // The texture is built once per run and kept across scene loads, so every canvas
                // material shares one texture.
                if (_canvasTex != null) return _canvasTex;
                // Mipmaps are on (last argument), and Repeat wrapping below lets the material
                // tiling repeat the pattern.
                Texture2D t = new Texture2D(128, 128, TextureFormat.RGBA32, true)
                {
                    name = "lv_canvas",
                };
                t.wrapMode = TextureWrapMode.Repeat;
                t.filterMode = FilterMode.Bilinear;

                const int n = 128;
                // The fixed seed gives the same grain every time the texture is generated.
                System.Random rng = new System.Random(1234);
                Color[] px = new Color[n * n];
                Color basic = new Color(0.84f, 0.78f, 0.64f);
                for (int y = 0; y < n; y++)
                {
                    for (int x = 0; x < n; x++)
                    {
                        // The factors multiply together. For example, at x=8, y=3 the weave is
                        // 1.02 because (0 xor 1) is 1, the grid line gives 0.93, and a noise of
                        // 0.98 gives k ≈ 0.93. Noise always lies in [0.94, 1.02), so k stays
                        // between about 0.82 and 1.04.
                        float weave = ((x & 1) ^ (y & 1)) == 0 ? 0.97f : 1.02f;
                        float patch = (x % 8 == 0 || y % 8 == 0) ? 0.93f : 1f;  // a softer 8-px grid
                        float noise = 0.94f + (float)rng.NextDouble() * 0.08f;  // fine grain
                        float k = weave * patch * noise;
                        px[y * n + x] = new Color(basic.r * k, basic.g * k, basic.b * k, 1f);
                    }
                }
                t.SetPixels(px);
                // Uploads the pixels and rebuilds the mip chain from them; without this the
                // SetPixels data never reaches the GPU.
                t.Apply(true);
                UnityEngine.Object.DontDestroyOnLoad(t);
                _canvasTex = t;
                return t;
            }
        }

        /// <summary>
        /// The main texture of the first textured renderer on a piece, remembered per piece name.
        /// </summary>
        internal static Texture PieceTexture(string prefabName)
        {
            // A cached null does not return early, so a name that found nothing is searched again
            // on every call.
            if (_woodTex.TryGetValue(prefabName, out Texture cached) && cached != null) return cached;
            Texture found = null;
            GameObject prefab = Prefabs.FindPrefab(prefabName);
            if (prefab != null)
            {
                // Inactive children are included. The first renderer, in hierarchy order, whose
                // shared material has a main texture wins.
                foreach (MeshRenderer mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
                {
                    Material m = mr.sharedMaterial;
                    if (m != null && m.HasProperty("_MainTex") && m.mainTexture != null)
                    { found = m.mainTexture; break; }
                }
            }
            // Logs the first lookup of a name and any later success; repeated misses for the same
            // name stay silent.
            if (!_woodTex.ContainsKey(prefabName) || found != null)
                Plugin.Diag("texture: " + (found != null
                    ? "'" + found.name + "' from " + prefabName
                    : "none found on " + prefabName + (prefab == null ? " (prefab not found)" : "")));
            // Misses are stored as null too, so the key exists and later misses skip the log.
            _woodTex[prefabName] = found;
            return found;
        }

        internal static Material Mat(string name, Texture tex, Color tint, Vector2 tiling)
        {
            // Each call makes a new Material instance; nothing here caches or shares them.
            Material m = new Material(Diffuse) { name = name };
            if (tex != null)
            {
                m.mainTexture = tex;
                // Tiling is set only with a texture; an untextured material is just the tint
                // colour.
                m.mainTextureScale = tiling;
            }
            m.color = tint;
            return m;
        }

        /// <summary>Wood from a vanilla piece, tinted; falls back to wood_floor, then to a plain colour.</summary>
        internal static Material Wood(string prefab, Vector2 tiling)
        {
            // Tries the named piece, then wood_floor. The warm tint goes over a found texture, and
            // the darker plain colour is used alone when neither piece yields one.
            Texture tex = PieceTexture(prefab) ?? PieceTexture("wood_floor");
            return Mat("lv_wood_" + prefab, tex, tex != null ? WoodTint : PlainWood, tiling);
        }

        /// <summary>
        /// A white tint leaves the generated canvas colours as they are.
        /// </summary>
        internal static Material Canvas(Vector2 tiling) => Mat("lv_canvas", CanvasTexture, Color.white, tiling);

        /// <summary>The canvas seen from outside, in a darker tint.</summary>
        internal static Material OutsideCanvas(Vector2 tiling) =>
            Mat("lv_canvas_out", CanvasTexture, new Color(0.72f, 0.66f, 0.55f), tiling);

        // ---- primitives -------------------------------------------------------------------

        internal static GameObject Box(Transform parent, string name, Vector3 center, Vector3 size, Material mat)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            // The cube's collider is removed at once, so a Box is visual only.
            UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = center;
            go.transform.localScale = size;
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        /// <summary>A mesh as a renderer, optionally casting two-sided shadows.</summary>
        internal static GameObject MeshObject(Transform parent, string name, Mesh mesh, Material mat, bool castShadows)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            // Two-sided shadow casting lets a single-layer surface such as the cover throw a
            // shadow whichever way the light hits it.
            r.shadowCastingMode = castShadows
                ? UnityEngine.Rendering.ShadowCastingMode.TwoSided
                : UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        // ---- meshes -----------------------------------------------------------------------

        /// <summary>
        /// A point on the arch: <c>t</c> runs from 0 at one eave over the crown to <c>pi</c> at the
        /// other.
        /// </summary>
        private static Vector3 Arc(float hw, float baseY, float rise, float t) =>
            new Vector3(0f, baseY + rise * Mathf.Sin(t), hw * Mathf.Cos(t));

        internal static Mesh Vault(float length, float hw, float baseY, float rise, int seg = 24)
        {
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> tri = new List<int>();
            // Cumulative arc length at each sample, used as the V coordinate so the texture is in
            // metres along the curve. For a semicircle with hw = rise = 1 and seg = 24, each step
            // is about 0.131 and at[24] is about 3.14.
            float[] at = new float[seg + 1];
            float acc = 0f;
            Vector3 prev = Arc(hw, baseY, rise, 0f);
            for (int i = 1; i <= seg; i++)
            {
                Vector3 a = Arc(hw, baseY, rise, Mathf.PI * i / seg);
                acc += Vector3.Distance(prev, a);
                at[i] = acc;
                prev = a;
            }
            for (int i = 0; i <= seg; i++)
            {
                Vector3 a = Arc(hw, baseY, rise, Mathf.PI * i / seg);
                // Two vertices per arc sample: even indices at -length/2 and odd indices at
                // +length/2. U is in metres along the length.
                v.Add(new Vector3(-length / 2f, a.y, a.z));
                uv.Add(new Vector2(0f, at[i]));
                v.Add(new Vector3(length / 2f, a.y, a.z));
                uv.Add(new Vector2(length, at[i]));
            }
            for (int i = 0; i < seg; i++)
            {
                // Joins sample i to sample i+1 with two triangles. For i = 0 these are 0,2,1 and
                // 1,2,3.
                int a = i * 2, b = a + 1, c = a + 2, d = a + 3;
                tri.AddRange(new[] { a, c, b, b, c, d });
            }
            return Finish("lv_vault", v, uv, tri);
        }

        /// <summary>A solid half-moon fanned out from the middle of its base.</summary>
        internal static Mesh EndCap(float hw, float baseY, float rise, int seg = 24)
        {
            // Vertex 0 is the middle of the base. The arc samples become vertices 1 to seg+1.
            List<Vector3> v = new List<Vector3> { new Vector3(0f, baseY, 0f) };
            List<Vector2> uv = new List<Vector2> { new Vector2(0f, 0f) };
            List<int> tri = new List<int>();
            for (int i = 0; i <= seg; i++)
            {
                Vector3 a = Arc(hw, baseY, rise, Mathf.PI * i / seg);
                v.Add(a);
                // Planar UVs in metres from the base line. With a negative rise, as for the
                // tailgate, the half-moon hangs below baseY instead.
                uv.Add(new Vector2(a.z, a.y - baseY));
            }
            for (int i = 1; i <= seg; i++)
                tri.AddRange(new[] { 0, i, i + 1 });
            return Finish("lv_endcap", v, uv, tri);
        }

        /// <summary>
        /// A band from the full arch to a smaller one, <paramref name="open"/> times its size,
        /// set <paramref name="depth"/> metres further along.
        /// </summary>
        internal static Mesh EndRing(float hw, float baseY, float rise, float open, float depth, int seg = 24)
        {
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> tri = new List<int>();
            // Width and rise shrink by the same factor about the same baseY, so the inner arch's
            // eaves stay on the base line. For example, hw 1.75 with open 0.55 gives ow ≈ 0.96.
            float ow = hw * open;
            float otop = rise * open;
            for (int i = 0; i <= seg; i++)
            {
                float t = Mathf.PI * i / seg;
                Vector3 a = Arc(hw, baseY, rise, t);
                Vector3 o = Arc(ow, baseY, otop, t);
                // The outer arch lies at x = 0 and the inner arch at x = depth. Even indices are
                // outer and odd indices inner, matching the quad indexing below.
                v.Add(new Vector3(0f, a.y, a.z));
                uv.Add(new Vector2(a.z, a.y));
                v.Add(new Vector3(depth, o.y, o.z));
                uv.Add(new Vector2(o.z, o.y + depth));
            }
            for (int i = 0; i < seg; i++)
            {
                int a = i * 2, b = a + 1, c = a + 2, d = a + 3;
                tri.AddRange(new[] { a, c, b, b, c, d });
            }
            return Finish("lv_endring", v, uv, tri);
        }

        /// <summary>A flat arched strip following the cover's own curve.</summary>
        internal static Mesh Hoop(float hw, float baseY, float rise, float width, int seg = 24)
        {
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> tri = new List<int>();
            for (int i = 0; i <= seg; i++)
            {
                Vector3 a = Arc(hw, baseY, rise, Mathf.PI * i / seg);
                v.Add(new Vector3(-width / 2f, a.y, a.z));
                // V runs from 0 to 4 around the arch whatever its size, and U from 0 to 0.25
                // across the strip, so the wood grain repeats four times per hoop.
                uv.Add(new Vector2(0f, i / (float)seg * 4f));
                v.Add(new Vector3(width / 2f, a.y, a.z));
                uv.Add(new Vector2(0.25f, i / (float)seg * 4f));
            }
            for (int i = 0; i < seg; i++)
            {
                int a = i * 2, b = a + 1, c = a + 2, d = a + 3;
                tri.AddRange(new[] { a, c, b, b, c, d });
            }
            return Finish("lv_hoop", v, uv, tri);
        }

        /// <summary>
        /// Builds the mesh with every face doubled, the copy wound the other way and its normals
        /// flipped, so the surface is seen from both sides.
        /// </summary>
        private static Mesh Finish(string name, List<Vector3> v, List<Vector2> uv, List<int> tri)
        {
            // The original counts are taken before doubling; the copies are indexed by offsetting
            // with n.
            int n = v.Count, m = tri.Count;
            for (int i = 0; i < n; i++)
            {
                v.Add(v[i]);
                uv.Add(uv[i]);
            }
            for (int i = 0; i < m; i += 3)
                tri.AddRange(new[] { tri[i] + n, tri[i + 2] + n, tri[i + 1] + n });
            Mesh mesh = new Mesh { name = name };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tri, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            Vector3[] nrm = mesh.normals;
            // Each copy's normal is set to the exact negation of its original, so both sides light
            // as mirror images.
            for (int i = 0; i < n && i + n < nrm.Length; i++)
                nrm[i + n] = -nrm[i];
            mesh.normals = nrm;
            return mesh;
        }
    }
}
