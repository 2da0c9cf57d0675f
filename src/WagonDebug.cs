/*
 * Runs a console diagnostic for the wagon. With no argument it prints two reports. The first
 * covers the player's position, the placement preview, every wagon object and every wagon network
 * record near the player. The second covers the nearest active wagon's renderers, materials and
 * colliders. With "test" it only spawns four comparison objects. Any other argument is read as a
 * shader name, and every wagon mesh renderer on the prefab and on loaded wagons is moved onto that
 * shader. Swapped materials are kept in a static cache, so repeated swaps reuse them for the rest
 * of the session.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using TordaVik.Patches;

namespace TordaVik
{
    // varcis_wagondebug: a dry run of the wagon's placement preview, with per-renderer detail
    // and the nearest built wagon, so a "the placement ghost is solid" report can be answered
    // without a DLL going out for every clue. Optional argument: a shader name (or "piece" for
    // the vanilla wood-floor shader) to swap onto the wagon prefab and every loaded wagon until
    // restart, since a shader that doesn't compile on this GPU draws as a solid white void. Also:
    //   ... test   spawns the same mesh four ways, 12 m apart: exactly the ghost, the same
    //              with the vanilla wood-floor shader, with the original trader-wagon material,
    //              and a normal wood floor tile
    static class WagonDebug
    {
        /// <summary>
        /// Places four objects side by side in front of the player and removes them after two
        /// minutes. A shows the wagon prefab's meshes as they are. B shows the trader wagon mesh
        /// with a copy of the floor material. C shows that mesh with its own materials. D shows a
        /// plain floor tile.
        /// </summary>
        static void SpawnTests(Player p)
        {
            // Adds one child holding the mesh and materials. A missing mesh adds nothing, so an
            // object whose prefab lookup failed stays as an empty, invisible marker.
            void AddMesh(GameObject x, Mesh mesh, Material[] mats)
            {
                if (!mesh) return;
                GameObject m = new GameObject("m"); m.transform.SetParent(x.transform, false);
                m.AddComponent<MeshFilter>().sharedMesh = mesh;
                m.AddComponent<MeshRenderer>().sharedMaterials = mats;
            }
            // The player's facing is flattened so the row stays level whether the player looks up
            // or down.
            Vector3 fwd = p.transform.forward; fwd.y = 0; fwd.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            Vector3 basePos = p.transform.position + fwd * 12f;
            GameObject Make(string label, int slot)
            {
                GameObject g = new GameObject("LV_test_" + label);
                // Slots 0 to 3 give offsets of (slot - 1.5) * 12, that is -18, -6, 6 and 18 m
                // along the player's right, centred on the point 12 m ahead.
                g.transform.position = basePos + right * (slot - 1.5f) * 12f;
                // Each object is turned to face back toward the player.
                g.transform.rotation = Quaternion.LookRotation(-fwd);
                Object.Destroy(g, 120f);
                return g;
            }
            ZNetScene s = ZNetScene.instance;
            // Takes the first mesh renderer of the trader wagon prefab, inactive ones included.
            // The mesh stays null when the prefab, the renderer or its MeshFilter is absent, and
            // that skips B and C.
            MeshRenderer wagonMr = s.GetPrefab("trader_wagon_destructable")?.GetComponentInChildren<MeshRenderer>(true);
            Mesh wagonMesh = wagonMr ? wagonMr.GetComponent<MeshFilter>()?.sharedMesh : null;
            MeshRenderer floorMr = s.GetPrefab("wood_floor")?.GetComponentInChildren<MeshRenderer>(true);
            // A: the wagon exactly as the placement ghost / buildable wagon builds it
            GameObject a = Make("A", 0);
            // Copies every mesh renderer of Prefabs.Wagon together with its current shared
            // materials, so A also shows whatever a shader swap has put on the prefab.
            if (Prefabs.Wagon) foreach (var mr in Prefabs.Wagon.GetComponentsInChildren<MeshRenderer>(true))
                    AddMesh(a, mr.GetComponent<MeshFilter>()?.sharedMesh, mr.sharedMaterials);
            // B: wagon mesh with the vanilla wood-floor material (the game's own pipeline)
            GameObject b = Make("B", 1);
            if (floorMr && wagonMesh)
            {
                // A copy of the floor material, so the floor prefab's shared material is left
                // untouched. The trader texture is carried over only when both materials have
                // _MainTex.
                Material m = new Material(floorMr.sharedMaterial);
                if (wagonMr.sharedMaterial && wagonMr.sharedMaterial.HasProperty("_MainTex") && m.HasProperty("_MainTex"))
                    m.mainTexture = wagonMr.sharedMaterial.mainTexture;
                // The one material is repeated for three material slots.
                AddMesh(b, wagonMesh, new[] { m, m, m });
            }
            // C: wagon mesh with its own trader material, unmodified
            GameObject c = Make("C", 2);
            if (wagonMr) AddMesh(c, wagonMesh, wagonMr.sharedMaterials);
            // D: a normal vanilla wood floor tile (control: this must always show)
            GameObject d = Make("D", 3);
            if (floorMr) AddMesh(d, floorMr.GetComponent<MeshFilter>()?.sharedMesh, floorMr.sharedMaterials);
            VarcisClient.Print("varcis_wagondebug test: four objects 12 m in front of you, left to right A B C D, for 2 minutes:\n  A = the wagon as TordaVik builds it\n  B = wagon mesh with a vanilla wood-floor material (game's own piece shader)\n  C = wagon mesh with the untouched trader-wagon material\n  D = a normal wood floor tile (control: this one should always show)\nTell me which ones you can see.");
        }
        /// <summary>
        /// Swapped materials, keyed by shader name and source material name. Two source materials
        /// with the same name therefore share one swapped material.
        /// </summary>
        static readonly Dictionary<string, Material> _cache = new Dictionary<string, Material>();

        /// <summary>
        /// args[1] onward are the user's words. "test" ends the call after spawning, so it never
        /// gets the reports or a shader swap.
        /// </summary>
        internal static void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (!p) { VarcisClient.Print("varcis_wagondebug: not in a world"); return; }
            if (args.Length > 1 && args[1] == "test") { SpawnTests(p); return; }
            StringBuilder sb = new StringBuilder("varcis_wagondebug: you are at " + K.V(p.transform.position));
            // The placement preview object, if any. The renderer count includes only active
            // renderers.
            GameObject op = Access.Ghost(p);
            sb.Append("\n  placement preview: ").Append(op ? op.name + " at " + K.V(op.transform.position) + ", active " + op.activeInHierarchy + ", " + op.GetComponentsInChildren<Renderer>(false).Length + " renderer(s)" : "none");
            // Lists every wagon object, inactive ones included, with its distance and whether its
            // ZNetView is valid.
            foreach (VarcisWagon w in Object.FindObjectsByType<VarcisWagon>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                sb.Append("\n  wagon object at ").Append(K.V(w.transform.position)).Append(", "
                    ).Append(Vector3.Distance(w.transform.position, p.transform.position).ToString("0.0")
                    ).Append(" m, active ").Append(w.gameObject.activeInHierarchy).Append(", networked ").Append(w.GetComponent<ZNetView>()?.IsValid() ?? false);
            if (ZDOMan.instance != null && ZNetScene.instance)
            {
                List<ZDO> z = new List<ZDO>();
                // Collects network records for the player's zone, keeps those whose prefab hash is
                // the wagon's, and shows whether each has a spawned instance and the int stored
                // under "lv_pid".
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(p.transform.position),
                    new SimulationDistance(1, 0, false), z, null);
                foreach (ZDO zd in z) if (zd.GetPrefab() == Prefabs.WagonHash)
                        sb.Append("\n  wagon record ").Append(zd.m_uid).Append(" at ").Append(K.V(zd.GetPosition())).Append(", "
                            ).Append(Vector3.Distance(zd.GetPosition(), p.transform.position).ToString("0.0")
                            ).Append(" m, has object: ").Append(ZNetScene.instance.FindInstance(zd) != null).Append(", pocket ").Append(zd.GetInt("lv_pid", 0));
            }
            // The first report is printed before the nearest-wagon search, so it appears even if
            // the second part finds nothing.
            VarcisClient.Print(sb.ToString());
            // nearest built wagon and its renderers
            VarcisWagon nearest = null; float nd = float.MaxValue;
            // This search passes no inactive flag, so only active wagons can be the nearest. That
            // differs from the listing above.
            foreach (VarcisWagon w in Object.FindObjectsByType<VarcisWagon>(FindObjectsSortMode.None))
            {
                float d = Vector3.Distance(w.transform.position, p.transform.position);
                if (d < nd) { nd = d; nearest = w; }
            }
            Camera cam = Camera.main;
            StringBuilder sb2 = new StringBuilder();
            sb2.Append("varcis_wagondebug: ");
            if (!nearest) sb2.Append("no wagon instance loaded");
            else
            {
                sb2.Append("nearest wagon ").Append(nd.ToString("0.0")).Append(" m away at ").Append(K.V(nearest.transform.position)
                    ).Append(", active ").Append(nearest.gameObject.activeInHierarchy).Append(", scale ").Append(nearest.transform.lossyScale.ToString("F2"));
                foreach (Renderer r in nearest.GetComponentsInChildren<Renderer>(true))
                {
                    // A renderer counts as culled when its layer's bit is missing from the camera
                    // mask. For example, layer 5 is tested against bit 32. Without a main camera
                    // nothing is marked.
                    bool cull = cam && ((cam.cullingMask & (1 << r.gameObject.layer)) == 0);
                    sb2.Append("\n  ").Append(r.name).Append(": enabled ").Append(r.enabled
                        ).Append(", active ").Append(r.gameObject.activeInHierarchy).Append(", visible ").Append(r.isVisible).Append(", layer ").Append(LayerMask.LayerToName(r.gameObject.layer)
                        ).Append(cull ? " (NOT drawn by the main camera)" : "").Append(", bounds ").Append(r.bounds.center.ToString("F1")).Append(" size ").Append(r.bounds.size.ToString("F1"));
                    // Null materials are reported as "null" rather than skipped, and a shader that
                    // does not compile here is flagged.
                    foreach (Material m in r.sharedMaterials)
                        sb2.Append("\n    material ").Append(m ? m.name : "null").Append(" / "
                            ).Append(m && m.shader ? m.shader.name + (m.shader.isSupported ? "" : " (NOT supported)") : "no shader"
                            ).Append(m ? ", queue " + m.renderQueue : "");
                }
                foreach (Collider c in nearest.GetComponentsInChildren<Collider>(true))
                    sb2.Append("\n  collider ").Append(c.name).Append(" ").Append(c.GetType().Name).Append(", enabled ").Append(c.enabled).Append(", layer ").Append(LayerMask.LayerToName(c.gameObject.layer));
            }
            if (args.Length > 1)
            {
                // Everything after the command name is joined with spaces, so a shader name that
                // contains spaces works.
                string name = string.Join(" ", args, 1, args.Length - 1);
                Shader sh = name == "piece" ? PieceShader() : Shader.Find(name);
                if (!sh) sb2.Append("\nshader '").Append(name).Append("' not found");
                else
                {
                    // The prefab is swapped first, so wagons spawned later also get the shader,
                    // and then every active wagon. The count is of renderers, not materials.
                    int done = Swap(sh, Prefabs.Wagon);
                    foreach (VarcisWagon w in Object.FindObjectsByType<VarcisWagon>(FindObjectsSortMode.None)) done += Swap(sh, w.gameObject);
                    sb2.Append("\nswapped ").Append(done).Append(" renderer(s) to '").Append(sh.name).Append("' (supported: ").Append(sh.isSupported).Append("). Lasts until restart; set the winner in the config and tell me which one worked.");
                }
            }
            VarcisClient.Print(sb2.ToString());
        }

        /// <summary>
        /// Returns the shader of the floor prefab's first mesh renderer, or null if the scene, the
        /// prefab, the renderer or its material is missing. A null result is then reported as not
        /// found.
        /// </summary>
        static Shader PieceShader()
        {
            GameObject floor = ZNetScene.instance ? ZNetScene.instance.GetPrefab("wood_floor") : null;
            MeshRenderer mr = floor ? floor.GetComponentInChildren<MeshRenderer>(true) : null;
            return mr && mr.sharedMaterial ? mr.sharedMaterial.shader : null;
        }
        // per renderer, a cached fresh material from `shader` keeping the texture,
        // so only the shader moves
        static int Swap(Shader shader, GameObject root)
        {
            // Null material slots are left as they are, but the renderer is still counted.
            if (!root) return 0;
            int n = 0;
            foreach (MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (!m) continue;
                    string key = shader.name + "|" + m.name;
                    if (!_cache.TryGetValue(key, out Material nm))
                    {
                        // A new material on the target shader, with only the main texture carried
                        // over. Its colour is reset to white, so only the shader and the texture
                        // decide how it looks.
                        nm = new Material(shader) { name = m.name + "_" + shader.name.Replace('/', '_') };
                        if (m.HasProperty("_MainTex") && nm.HasProperty("_MainTex")) nm.mainTexture = m.mainTexture;
                        if (nm.HasProperty("_Color")) nm.color = Color.white;
                        _cache[key] = nm;
                    }
                    mats[i] = nm;
                }
                // The edited array is assigned back to sharedMaterials, so the renderer takes the
                // new list.
                r.sharedMaterials = mats;
                n++;
            }
            return n;
        }
    }
}
