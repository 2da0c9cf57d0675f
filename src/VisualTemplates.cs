/*
 * Captures a prefab's finished-state meshes once, keeping the mesh, materials, root-relative
 * transform and shadow mode of each renderer plus their combined bounds, and rebuilds copies at
 * any size and heading. Get looks the prefab up in ZNetScene, calls Capture and caches the result
 * per name, including a null result when the prefab is missing or too small. Place then makes a
 * tile whose rotation and scale stretch the captured bounds to a requested box, with the parts
 * recreated under it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TordaVik;

internal sealed class VisualTemplates
{
    private readonly struct Part
    {
        internal readonly Mesh Mesh;
        internal readonly Material[] Materials;
        internal readonly Matrix4x4 Local;
        internal readonly ShadowCastingMode Shadows;

        internal Part(Mesh mesh, Material[] materials, Matrix4x4 local, ShadowCastingMode shadows)
        {
            Mesh = mesh;
            Materials = materials;
            Local = local;
            Shadows = shadows;
        }
    }

    /// <summary>
    /// Failures are stored as null too, so a missing prefab is only looked up and warned about once
    /// per name.
    /// </summary>
    private static readonly Dictionary<string, VisualTemplates> Cache = new Dictionary<string, VisualTemplates>();

    private readonly List<Part> _parts = new List<Part>();
    /// <summary>
    /// Root-space union of the kept meshes' bounds, grown in Capture; Height, Center and Size read
    /// it.
    /// </summary>
    private Bounds _bounds;

    internal float Height => _bounds.size.y;
    internal Vector3 Center => _bounds.center;
    internal Vector3 Size => _bounds.size;

    /// <summary>
    /// Returns the first non-null material in capture order, or null when no part has one.
    /// </summary>
    internal Material FirstMaterial
    {
        get
        {
            foreach (Part part in _parts)
            {
                foreach (Material mat in part.Materials)
                {
                    if (mat != null)
                    {
                        return mat;
                    }
                }
            }
            return null;
        }
    }

    internal static VisualTemplates Get(string prefabName)
    {
        if (Cache.TryGetValue(prefabName, out VisualTemplates cached))
        {
            return cached;
        }
        VisualTemplates made = null;
        ZNetScene scene = ZNetScene.instance;
        GameObject prefab = scene ? scene.GetPrefab(prefabName) : null;
        if (prefab != null)
        {
            made = new VisualTemplates();
            if (!made.Capture(prefab))
            {
                made = null;
            }
        }
        if (made == null)
        {
            Plugin.Warn("visual template '" + prefabName + "' unavailable; pocket colliders still work, that part just isn't drawn");
        }
        Cache[prefabName] = made;
        return made;
    }

    private bool Capture(GameObject prefab)
    {
        Transform root = prefab.transform;
        // "Finished" is the 100%-durability submesh group: the one that is the building. Without WearNTear
        // (it isn't one on every potential source) the whole prefab is the shape.
        WearNTear wear = prefab.GetComponent<WearNTear>();
        Transform shape = wear != null && wear.m_new != null ? wear.m_new.transform : root;

        // Renderers in LOD levels 1 and above are gathered so that only the most detailed level,
        // and renderers outside any LOD group, become parts.
        HashSet<Renderer> lods = new HashSet<Renderer>();
        foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true))
        {
            LOD[] all = group.GetLODs();
            for (int i = 1; i < all.Length; i++)
            {
                foreach (Renderer r in all[i].renderers)
                {
                    if (r)
                    {
                        lods.Add(r);
                    }
                }
            }
        }

        bool any = false;
        Matrix4x4 worldToRoot = root.worldToLocalMatrix;
        foreach (MeshRenderer rend in shape.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (lods.Contains(rend))
            {
                continue;
            }
            MeshFilter filter = rend.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null)
            {
                continue;
            }
            // Transforms are taken relative to the prefab root, not the shape child, so parts keep
            // their place in the whole model.
            Matrix4x4 local = worldToRoot * rend.transform.localToWorldMatrix;
            _parts.Add(new Part(filter.sharedMesh, rend.sharedMaterials, local, rend.shadowCastingMode));
            Geometry.Encapsulate(ref _bounds, ref any, local, filter.sharedMesh.bounds);
        }
        // A capture with no parts, or no more than 0.05 in X or Z or 0.01 in Y, counts as failed.
        return any && _bounds.size.x > 0.05f && _bounds.size.y > 0.01f && _bounds.size.z > 0.05f;
    }

    internal void Place(Transform parent, Vector3 center, Vector3 along, Vector3 size)
    {
        // The model's longer horizontal axis, X when it is at least as long as Z, is the one
        // turned onto along, flattened to the XZ plane.
        bool twisty = _bounds.size.x >= _bounds.size.z;
        GameObject tile = new GameObject("tile");
        tile.transform.SetParent(parent, false);
        tile.transform.localPosition = center;
        tile.transform.localRotation = Quaternion.FromToRotation(twisty ? Vector3.right : Vector3.forward, new Vector3(along.x, 0f, along.z).normalized);

        Vector3 native = _bounds.size;
        // size.x runs along the heading; when the model is long in Z, its X and Z swap roles.
        // Example: native 2 x 1 x 0.5 with size 4 x 2 x 1 gives scale 2, 2, 2.
        tile.transform.localScale = twisty
            ? new Vector3(size.x / native.x, size.y / native.y, size.z / native.z)
            : new Vector3(size.z / native.x, size.y / native.y, size.x / native.z);

        GameObject holder = new GameObject("v");
        holder.transform.SetParent(tile.transform, false);
        // Shifting the parts by minus the bounds center puts that center on the tile's origin,
        // which sits at center in parent space.
        holder.transform.localPosition = -_bounds.center;

        foreach (var part in _parts)
        {
            GameObject pg = new GameObject("m");
            pg.transform.SetParent(holder.transform, false);
            // Column 3 of the captured matrix is its translation; rotation and scale come from the
            // same matrix.
            pg.transform.localPosition = part.Local.GetColumn(3);
            pg.transform.localRotation = part.Local.rotation;
            pg.transform.localScale = part.Local.lossyScale;
            pg.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
            MeshRenderer mr = pg.AddComponent<MeshRenderer>();
            mr.sharedMaterials = part.Materials;
            mr.shadowCastingMode = part.Shadows;
        }
    }
}
