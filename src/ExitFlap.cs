using System.Collections.Generic;
using UnityEngine;

namespace TordaVik;

/// The way out: wooden posts, lintel and sill, two cloth flap panels, a painted daylight strip behind
/// the opening, a warm spill light and an "Exit" sign above.
internal static class ExitFlap
{
    /// <summary>
    /// Opening width and height. The posts at ±0.88 are 0.16 thick, so their inner faces sit at
    /// ±0.80, which is W/2.
    /// </summary>
    private const float W = 1.6f;
    private const float H = 2.3f;

    private static Material _sky;

    /// <summary>
    /// Built once and shared by every exit. The texture is a 1×64 vertical gradient from warm at
    /// the bottom to cool at the top.
    /// </summary>
    private static Material Sky()
    {
        if (_sky != null)
        {
            return _sky;
        }
        Texture2D tex = new Texture2D(1, 64, TextureFormat.RGBA32, false) { name = "lv_exit_daylight" };
        // Clamp keeps the top and bottom rows from blending into each other.
        tex.wrapMode = TextureWrapMode.Clamp;
        for (int y = 0; y < 64; y++)
        {
            float v = y / 63f;
            tex.SetPixel(0, y, Color.Lerp(new Color(0.5f, 0.45f, 0.36f), new Color(0.4f, 0.47f, 0.56f), Mathf.SmoothStep(0f, 1f, v)));
        }
        tex.Apply();
        // Falls back through other shaders when one is missing.
        _sky = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Texture") ?? Shader.Find("Legacy Shaders/Diffuse"))
        {
            name = "lv_exit_daylight",
            mainTexture = tex,
            color = Color.white,
        };
        return _sky;
    }

    /// The cloth: a half-panel hanging from its hinge edge, its free edge swept along a curve and bowed
    /// outward along +X. The 2D x of the edge points becomes the local Z of the mesh.
    private static Mesh Flap(float side)
    {
        // The hinge sits 0.02 inside the half-width, at ±0.78.
        float hinge = side * (W / 2f - 0.02f);
        Vector2[] edge0 = { new Vector2(hinge, H), new Vector2(hinge, 1.15f), new Vector2(hinge, 0f) };
        // The free edge is 0.62 from the hinge at the top, 0.12 at the waist and 0.28 at the
        // bottom, so the cloth looks tied back at chest height.
        Vector2[] edge1 = { new Vector2(hinge - side * 0.62f, H), new Vector2(hinge - side * 0.12f, 1.15f), new Vector2(hinge - side * 0.28f, 0.05f) };
        List<Vector3> verts = new List<Vector3>();
        List<Vector2> uvs = new List<Vector2>();
        List<int> tris = new List<int>();
        int rows = 12;
        for (int r = 0; r <= rows; r++)
        {
            float v = r / (float)rows;
            // Rows in the lower half run from bottom to waist and rows in the upper half from
            // waist to top. SmoothStep eases the free edge around the waist.
            Vector2 a = v < 0.5f ? Vector2.Lerp(edge0[2], edge0[1], v * 2f) : Vector2.Lerp(edge0[1], edge0[0], (v - 0.5f) * 2f);
            Vector2 b = v < 0.5f ? Vector2.Lerp(edge1[2], edge1[1], Mathf.SmoothStep(0f, 1f, v * 2f)) : Vector2.Lerp(edge1[1], edge1[0], Mathf.SmoothStep(0f, 1f, (v - 0.5f) * 2f));
            // The bow is 0.05 at both ends and 0.11 at mid-height.
            float bow = 0.05f + 0.06f * Mathf.Sin(v * Mathf.PI);
            verts.Add(new Vector3(0.04f, a.y, a.x));
            // V runs from 0 to 2, so the canvas texture repeats twice over the height.
            uvs.Add(new Vector2(0f, v * 2f));
            verts.Add(new Vector3(0.04f + bow, b.y, b.x));
            uvs.Add(new Vector2(0.6f, v * 2f));
        }
        // The back face has its own copy of the vertices, from n on, so its normals don't cancel
        // the front's.
        int n = verts.Count;
        verts.AddRange(verts.ToArray());
        uvs.AddRange(uvs.ToArray());
        for (int r = 0; r < rows; r++)
        {
            int o = r * 2;
            // Row r uses vertices 2r to 2r+3. Each quad is added with both windings so the cloth
            // shows from either side: 12 quads give 48 triangles.
            tris.AddRange(new[] { o, o + 2, o + 1, o + 1, o + 2, o + 3 });
            tris.AddRange(new[] { n + o, n + o + 1, n + o + 2, n + o + 1, n + o + 3, n + o + 2 });
        }
        Mesh mesh = new Mesh { name = "lv_exit_flap" };
        mesh.SetVertices(verts);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    internal static void Build(Transform door)
    {
        Transform flap = new GameObject("exit_flap").transform;
        flap.SetParent(door, false);
        Material wood = Shapes.Wood("wood_pole2", new Vector2(1f, 1f));
        // The daylight strip fills the whole opening, W wide and H tall.
        Shapes.Box(flap, "daylight", new Vector3(0.015f, H / 2f, 0f), new Vector3(0.01f, H, W), Sky());
        Shapes.Box(flap, "post_l", new Vector3(0.09f, 1.225f, -0.88f), new Vector3(0.18f, 2.45f, 0.16f), wood);
        Shapes.Box(flap, "post_r", new Vector3(0.09f, 1.225f, 0.88f), new Vector3(0.18f, 2.45f, 0.16f), wood);
        // Centred at H+0.1 with a height of 0.2, so its underside meets the top of the opening.
        Shapes.Box(flap, "lintel", new Vector3(0.1f, H + 0.1f, 0f), new Vector3(0.2f, 0.2f, 2.1f), wood);
        Shapes.Box(flap, "sill", new Vector3(0.06f, 0.03f, 0f), new Vector3(0.12f, 0.06f, W + 0.3f), wood);

        Material canvas = Shapes.Canvas(new Vector2(0.6f, 1.2f));
        foreach (float side in new[] { -1f, 1f })
        {
            Shapes.MeshObject(flap, "flap", Flap(side), canvas, false);
            // Tie cords: short pole spurs at chest height, so a read of the sides isn't cloth edge alone.
            Shapes.Box(flap, "tie", new Vector3(0.12f, 1.15f, side * 0.68f), new Vector3(0.06f, 0.06f, 0.26f), Shapes.Wood("wood_pole2", new Vector2(0.3f, 0.3f)));
        }

        // A warm point light in front of the doorway.
        GameObject pool = new GameObject("daylight_spill");
        pool.transform.SetParent(flap, false);
        pool.transform.localPosition = new Vector3(0.6f, W, 0f);
        Light light = pool.AddComponent<Light>();
        light.type = LightType.Point;
        // Same colour as CanvasGlow.Warm, but at a fixed intensity that does not follow daylight.
        light.color = new Color(1f, 0.92f, 0.78f);
        light.range = 3.5f;
        light.intensity = 0.3f;
        light.shadows = LightShadows.None;

        // Placed at 2.9, above the lintel, whose top is at 2.5.
        RoomSign.Make(flap, new Vector3(0f, 2.9f, 0f), Vector3.right, "Exit");
    }
}
