// Stand-in for the game engine's rendering types (meshes, renderers, materials, lights, cameras,
// textures). Nothing is drawn here: these hold the values the mod sets and reads back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum AmbientMode { Skybox, Trilight, Flat = 3, Custom }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Vulkan = 21 }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public class Mesh : Object
    {
        List<int[]> _subs = new List<int[]> { new int[0] };
        /// <summary>A copy made by Instantiate gets its own list of sub meshes.</summary>
        internal void Unshare() => _subs = new List<int[]>(_subs);
        public Bounds bounds;
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public bool isReadable = true;
        public IndexFormat indexFormat;
        /// <summary>
        /// The array overloads keep the caller's array, and the vertices field hands out that same
        /// array. Writing into either therefore changes the mesh. Unity's vertices getter returns a
        /// copy.
        /// </summary>
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetVertices(Vector3[] v) => vertices = v;
        /// <summary>
        /// The channel is ignored and uv is always replaced. Unity writes the UVs to the given
        /// channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> v) => uv = v.ToArray();
        public void SetUVs(int channel, Vector2[] v) => uv = v;
        public int vertexCount => vertices.Length;
        public int subMeshCount { get => _subs.Count; set { while (_subs.Count < value) _subs.Add(new int[0]); while (_subs.Count > value) _subs.RemoveAt(_subs.Count - 1); } }
        /// <summary>
        /// Neither this setter nor SetTriangles updates bounds. Unity recalculates the bounds when
        /// triangles are assigned, and SetTriangles does so by default, so here RecalculateBounds
        /// must be called before reading bounds or collider boxes.
        /// </summary>
        public int[] triangles { get => GetTriangles(0); set { subMeshCount = 1; _subs[0] = value; } }
        public int[] GetTriangles(int sub) => (int[])_subs[sub].Clone();
        public void SetTriangles(int[] tris, int sub) => _subs[sub] = tris;
        public void SetTriangles(List<int> tris, int sub) => _subs[sub] = tris.ToArray();
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>Each vertex's normal is the sum of its triangles' face normals, normalised.</summary>
        public void RecalculateNormals()
        {
            normals = new Vector3[vertices.Length];
            foreach (var t in _subs)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var face = Vector3.Cross(vertices[t[i + 1]] - vertices[t[i]], vertices[t[i + 2]] - vertices[t[i]]);
                    normals[t[i]] += face; normals[t[i + 1]] += face; normals[t[i + 2]] += face;
                }
            for (int i = 0; i < normals.Length; i++) normals[i] = normals[i].normalized;
        }
    }

    public class Shader : Object
    {
        /// <summary>The shaders there are: those the host's and the mod's materials use.</summary>
        static readonly Dictionary<string, Shader> Known = new[] { "Standard", "Legacy Shaders/Diffuse", "Sprites/Default" }.ToDictionary(n => n, n => new Shader { name = n });
        public static Shader Find(string name) => Known.TryGetValue(name, out var shader) ? shader : null;
        public bool isSupported => true;
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum RenderingPath { VertexLit, Forward, DeferredShading = 3 }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public static class SystemInfo { public static GraphicsDeviceType graphicsDeviceType = GraphicsDeviceType.Null; }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color32(Color c) => new Color32((byte)(Mathf.Clamp01(c.r) * 255), (byte)(Mathf.Clamp01(c.g) * 255), (byte)(Mathf.Clamp01(c.b) * 255), (byte)(Mathf.Clamp01(c.a) * 255));
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public class Texture : Object { public int width, height; public FilterMode filterMode; public TextureWrapMode wrapMode; }

    public class Texture2D : Texture
    {
        Color[] _px;
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true) { this.width = width; this.height = height; _px = new Color[width * height]; }
        public void SetPixel(int x, int y, Color c) => _px[y * width + x] = c;
        /// <summary>
        /// An x or y outside the texture throws here, or reads the wrong row. Unity clamps or
        /// repeats the coordinates according to the wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => _px[y * width + x];
        public void SetPixels(Color[] px) => Array.Copy(px, _px, Math.Min(px.Length, _px.Length));
        public Color32[] GetPixels32() => Array.ConvertAll(_px, c => (Color32)c);
        /// <summary>
        /// Empty. Unity copies pixels from RenderTexture.active here, so the texture's pixels stay
        /// as they were.
        /// </summary>
        public void ReadPixels(Rect source, int x, int y) { }
        public void SetPixels32(Color32[] px) => SetPixels(Array.ConvertAll(px, c => (Color)c));
        public void Apply(bool updateMipmaps = true) { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32, RenderTextureReadWrite rw = RenderTextureReadWrite.Default) => new RenderTexture { width = width, height = height };
        public static void ReleaseTemporary(RenderTexture rt) { }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        public Shader shader;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture;
        public Vector2 mainTextureOffset, mainTextureScale = Vector2.one;
        public string[] shaderKeywords = new string[0];
        public int renderQueue;
        public Material(Shader shader) { this.shader = shader; }
        /// <summary>
        /// mainTextureOffset, mainTextureScale and shaderKeywords are not copied, so the copy keeps
        /// their defaults. Unity's copy constructor takes every property of the source.
        /// </summary>
        public Material(Material source) { shader = source.shader; mainTexture = source.mainTexture; renderQueue = source.renderQueue; foreach (var kv in source._props) _props[kv.Key] = kv.Value; }
        /// <summary>
        /// True only for names already set on this material or on the material it was copied from.
        /// Unity answers from the shader's properties.
        /// </summary>
        public bool HasProperty(string name) => _props.ContainsKey(name);
        public void SetFloat(string name, float v) => _props[name] = v;
        public float GetFloat(string name) => _props.TryGetValue(name, out var v) ? (float)v : 0f;
        public void SetColor(string name, Color c) => _props[name] = c;
        public Color GetColor(string name) => _props.TryGetValue(name, out var v) ? (Color)v : Color.white;
        /// <summary>
        /// Does not touch shaderKeywords, unlike Unity, where enabled keywords show up in that
        /// array.
        /// </summary>
        public void EnableKeyword(string k) { }
        public void DisableKeyword(string k) { }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
        public Material[] sharedMaterials = new Material[0];
        /// <summary>
        /// Returns and sets the shared material itself. Unity's material getter first gives the
        /// renderer its own copy, so the two never differ here.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public virtual Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                var local = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                return transform.TransformBounds(local);
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh; }
    public class MeshFilter : Component { public Mesh sharedMesh; public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }

    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile }

    public class LineRenderer : Renderer
    {
        Vector3[] _points = new Vector3[0];
        public int positionCount { get => _points.Length; set => Array.Resize(ref _points, value); }
        public float startWidth, endWidth;
        public bool useWorldSpace = true;
        public LineAlignment alignment;
        public LineTextureMode textureMode;
        public void SetPosition(int i, Vector3 p) => _points[i] = p;
        public Vector3 GetPosition(int i) => _points[i];
        public void SetPositions(Vector3[] ps) { positionCount = ps.Length; Array.Copy(ps, _points, ps.Length); }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float intensity = 1f, range = 10f;
        public Color color = Color.white;
        public LightShadows shadows;
        public int cullingMask = -1;
        public LightRenderMode renderMode;
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public static Camera main;
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, orthographicSize = 5f;
        public bool orthographic, allowHDR = true, allowMSAA = true;
        public RenderingPath renderingPath;
        public int cullingMask = -1;
        public RenderTexture targetTexture;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;
        public void Render() { }
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode;
        public static Color ambientLight;
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        public float speed = 1f;
        AnimatorStateInfo _state;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => _state;
        public bool IsInTransition(int layer) => false;
        public void Play(int stateHash, int layer, float normalizedTime) => _state = new AnimatorStateInfo { fullPathHash = stateHash, normalizedTime = normalizedTime, length = _state.length };
        public void SetFloat(string name, float v) => _floats[name] = v;
        public float GetFloat(string name) => _floats.TryGetValue(name, out var v) ? v : 0f;
    }

    public struct AnimatorStateInfo { public int fullPathHash; public float normalizedTime, length; }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None);
    }
}

namespace UnityEngine.UI
{
    public class RawImage : Behaviour { public Texture texture; }
}

namespace UnityEngine
{
    public class RectTransform : Component { public Vector2 sizeDelta; }
}
