/*
 * Computes an object's axis-aligned bounds in its own local space, from either its solid colliders
 * or its render meshes; both walk every child, inactive ones included, and feed each piece's box
 * corners through Encapsulate.
 */
using UnityEngine;

namespace TordaVik
{
    // Bounds helpers: local bounds of an object taken from its colliders or its meshes.
    internal static class Geometry
    {
        // Local, axis-aligned bounds of a GameObject's non-trigger colliders, in its own space.
        internal static bool LocalColliderBounds(GameObject root, out Bounds bounds)
        {
            bounds = new Bounds();
            bool any = false;
            // Each child's own box is carried into the root's space by worldToLocal times the
            // child's localToWorld, so the result doesn't depend on where the root sits in the
            // world.
            Matrix4x4 worldToLocal = root.transform.worldToLocalMatrix;
            foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
            {
                if (c.isTrigger)
                {
                    continue;
                }
                Bounds local;
                if (c is BoxCollider box)
                {
                    local = new Bounds(box.center, box.size);
                }
                else if (c is MeshCollider mc && mc.sharedMesh != null)
                {
                    local = mc.sharedMesh.bounds;
                }
                else if (c is SphereCollider sp)
                {
                    local = new Bounds(sp.center, Vector3.one * sp.radius * 2f);
                }
                else if (c is CapsuleCollider cap)
                {
                    // The height lies along the capsule's own direction: 0 is x, 1 is y, 2 is z.
                    Vector3 size = Vector3.one * cap.radius * 2f;
                    size[cap.direction] = cap.height;
                    local = new Bounds(cap.center, size);
                }
                else
                {
                    // Any other collider type adds nothing to the bounds.
                    continue;
                }
                Encapsulate(ref bounds, ref any, worldToLocal * c.transform.localToWorldMatrix, local);
            }
            // A box whose size has a squared length of 0.01 or less counts as no bounds; all sides
            // at 0.05 give 0.0075, so they fail.
            return any && bounds.size.sqrMagnitude > 0.01f;
        }

        // Local, axis-aligned bounds of a GameObject's render meshes, in its own space.
        internal static bool LocalRendererBounds(GameObject root, out Bounds bounds)
        {
            bounds = new Bounds();
            bool any = false;
            Matrix4x4 worldToLocal = root.transform.worldToLocalMatrix;
            foreach (MeshFilter f in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh != null)
                {
                    Encapsulate(ref bounds, ref any, worldToLocal * f.transform.localToWorldMatrix, f.sharedMesh.bounds);
                }
            }
            return any;
        }

        /// <summary>
        /// Grows into by all eight corners of b after transforming them by m, so a rotated box
        /// still ends up inside; the first corner seen replaces whatever into held, which is why
        /// callers start with any set to false.
        /// </summary>
        internal static void Encapsulate(ref Bounds into, ref bool any, Matrix4x4 m, Bounds b)
        {
            Vector3 lo = b.min;
            Vector3 hi = b.max;
            for (int i = 0; i < 8; i++)
            {
                // Bit 0 of i picks x, bit 1 picks y and bit 2 picks z; i = 5 (binary 101) takes
                // hi.x, lo.y and hi.z.
                Vector3 p = m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? lo.x : hi.x,
                                                           (i & 2) == 0 ? lo.y : hi.y,
                                                           (i & 4) == 0 ? lo.z : hi.z));
                if (!any)
                {
                    into = new Bounds(p, Vector3.zero);
                    any = true;
                }
                else
                {
                    into.Encapsulate(p);
                }
            }
        }
    }
}
