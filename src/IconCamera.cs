/*
 * Renders a model into a transparent icon sprite. The model is moved onto a spare layer, and a
 * disabled camera and two directional lights that see only that layer are placed around the
 * model's combined renderer bounds. One manual render is then read back into a texture. Global
 * render state (the active render texture and the ambient mode and colour) is changed for the
 * render and restored in a finally block, along with the temporary texture and the stage objects.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace TordaVik
{
    // Renders a model into an icon sprite on a throwaway camera and light
    // stage, built and torn down per call.  Layer picked once and cached.
    internal static class IconCamera
    {
        /// <summary>
        /// Cached layer index, where -1 means not chosen yet; the first call to Layer sets it and
        /// later calls reuse it.
        /// </summary>
        private static int _layer = -1;

        private static int Layer()
        {
            if (_layer >= 0) return _layer;
            // Scans down from 31 to 8 for a layer with no name. If 31 and 30 are named, for
            // example, layer 29 is taken. When every layer in that range is named, it falls back
            // to 31.
            for (int i = 31; i >= 8; i--)
                if (string.IsNullOrEmpty(LayerMask.LayerToName(i)))
                    return _layer = i;
            return _layer = 31;
        }

        /// <summary>
        /// Recurses through every descendant so the single-layer culling masks catch the whole
        /// model; the model keeps this layer after Render returns.
        /// </summary>
        private static void SetLayer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            for (int i = 0; i < t.childCount; i++)
                SetLayer(t.GetChild(i), layer);
        }

        // Narrow field of view, distance chosen so the model's bounds fill
        // the frame; shadows off on both lights.
        internal static Sprite Render(GameObject model, Quaternion view, int size = 128)
        {
            int layer = Layer();
            SetLayer(model.transform, layer);
            Renderer[] rs = model.GetComponentsInChildren<Renderer>();
            // With no renderers there are no bounds to frame, so this returns null before any
            // stage object exists and nothing needs cleanup.
            if (rs.Length == 0) return null;
            // Seeding with the first renderer's bounds keeps the union from also taking in the
            // world origin, as a default Bounds would.
            Bounds b = rs[0].bounds;
            foreach (Renderer r in rs) b.Encapsulate(r.bounds);

                        GameObject cgo = new GameObject("lv_iconcam");
            GameObject lgo = new GameObject("lv_iconlight");
            GameObject lgo2 = new GameObject("lv_iconfill");

            RenderTexture rt = null;
            RenderTexture prevActive = RenderTexture.active;
            Color prevAmbient = RenderSettings.ambientLight;
            AmbientMode prevAmbientMode = RenderSettings.ambientMode;
            try
            {
                Camera cam = cgo.AddComponent<Camera>();
                // Disabled so it draws only on the explicit Render call below, not every frame.
                cam.enabled = false;
                cam.renderingPath = RenderingPath.Forward;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                cam.cullingMask = 1 << layer;
                cam.allowHDR = false;
                cam.allowMSAA = false;
                cam.fieldOfView = 20f;
                float rad = Mathf.Max(0.1f, b.extents.magnitude);
                // This is the distance at which a sphere of the bounds' half-diagonal just fits
                // the 20° field of view, plus a 2% margin. Radius 1 gives 1 / sin 10° ≈ 5.76,
                // times 1.02 ≈ 5.87.
                float dist = rad / Mathf.Sin(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.02f;
                cam.transform.rotation = view;
                cam.transform.position = b.center - view * Vector3.forward * dist;
                // Clip planes sit 1.5 radii either side of the distance: with the numbers above,
                // near ≈ 4.37 and far ≈ 7.37, and near is never below 0.01.
                cam.nearClipPlane = Mathf.Max(0.01f, dist - rad * 1.5f);
                cam.farClipPlane = dist + rad * 1.5f;

                // Two lights: a warm key from above and aside, a soft cool
                // fill from the other side.
                Light key = lgo.AddComponent<Light>();
                key.type = LightType.Directional;
                key.color = new Color(1f, 0.96f, 0.90f);
                key.intensity = 1.3f;
                key.cullingMask = 1 << layer;
                key.shadows = LightShadows.None;
                // Both lights are set relative to the view rotation, so the lighting looks the
                // same from any chosen angle.
                lgo.transform.rotation = view * Quaternion.Euler(25f, -35f, 0f);
                Light fill = lgo2.AddComponent<Light>();
                fill.type = LightType.Directional;
                fill.color = new Color(0.75f, 0.80f, 0.90f);
                fill.intensity = 0.5f;
                fill.cullingMask = 1 << layer;
                fill.shadows = LightShadows.None;
                lgo2.transform.rotation = view * Quaternion.Euler(-20f, 140f, 0f);
                // Flat grey ambient for the render, restored afterwards.
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.45f, 0.45f, 0.48f);

                rt = RenderTexture.GetTemporary(size, size, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                cam.targetTexture = rt;
                cam.Render();
                // ReadPixels copies from the active render texture, so rt has to be made active
                // first.
                RenderTexture.active = rt;
                Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                // Anything above a small floor is the model and goes fully
                // opaque; the rest stays fully clear.
                Color32[] px = tex.GetPixels32();
                // A pixel whose four channels sum above 6 becomes opaque. For example, (2,2,2,1)
                // sums to 7 and is kept, while the cleared background (0,0,0,0) stays transparent.
                // Partial alpha at the model's edges is lost.
                for (int i = 0; i < px.Length; i++)
                    px[i].a = (byte)(
                        (px[i].r + px[i].g + px[i].b + px[i].a
                         > 6) ? 255 : 0);
                tex.SetPixels32(px);
                tex.Apply();
                cam.targetTexture = null;

                // The texture goes to the sprite and is not destroyed here.
                return Sprite.Create(tex,
                    new Rect(0, 0, size, size),
                    new Vector2(0.5f, 0.5f));
            }
            finally
            {
                RenderTexture.active = prevActive;
                RenderSettings.ambientLight = prevAmbient;
                RenderSettings.ambientMode = prevAmbientMode;
                if (rt != null)
                    RenderTexture.ReleaseTemporary(rt);
                UnityEngine.Object.DestroyImmediate(cgo);
                UnityEngine.Object.DestroyImmediate(lgo);
                UnityEngine.Object.DestroyImmediate(lgo2);
            }
        }
    }
}
