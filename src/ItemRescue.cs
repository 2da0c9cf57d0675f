using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TordaVik
{
    // Safety net for items that slip through a pocket floor.  Scans ItemDrop.s_instances four times a second.  It only touches instances this client owns
    // that are at pocket depth and under a pocket floor by more than 0.3 m.  Those are put back on the floor with zero velocity.
    internal static class ItemRescue
    {
        private static float _next;
        private static int _saved;

        private static readonly AccessTools.FieldRef<List<ItemDrop>> _all = AccessTools.StaticFieldRefAccess<List<ItemDrop>>(AccessTools.Field(typeof(ItemDrop), "s_instances"));

        internal static void Tick()
        {
            if (Time.time < _next) return;
            _next = Time.time + 0.25f;
            List<ItemDrop> drops; try { drops = _all(); } catch { return; }
            if (drops == null || drops.Count == 0 || PocketShell.All.Count == 0) return;
            foreach (ItemDrop d in drops)
            {
                if (d == null) continue;
                Vector3 p = d.transform.position;
                // Cheap height filter ahead of any GetComponent call; items outside this band are
                // never moved.
                if (!K.InPocketBand(p)) continue;
                ZNetView z = d.GetComponent<ZNetView>();
                if (z == null || !z.IsValid() || !z.IsOwner()) continue;
                foreach (PocketShell sh in PocketShell.All)
                {
                    if (sh == null) continue;
                    float fy = sh.transform.position.y;
                    // A floor 0.3 m or less above the item is skipped, so an item resting at floor
                    // level is not pulled up again.
                    if (p.y > fy - 0.3f) continue;                        // close under a floor: not this one
                    // The footprint is tested 1 m above this floor with a 0.2 margin. For example,
                    // floor y 2000 gives test point y 2001.
                    if (!sh.Inside(new Vector3(p.x, fy + 1f, p.z), 0.2f)) continue;
                    // Placed 0.4 m up, above the 0.3 threshold. For example, floor 2000 and item
                    // at 1998 gives 2000.4.
                    Vector3 np = new Vector3(p.x, fy + 0.4f, p.z);
                    d.transform.position = np;
                    Rigidbody rb = d.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        // The body is moved as well, so the next physics step starts from the new
                        // spot.
                        rb.position = np;
                        rb.linearVelocity = Vector3.zero;
                        rb.angularVelocity = Vector3.zero;
                    }
                    _saved++;
                    Plugin.Diag("item rescue: '" + d.name + "' fell through a Varcis floor at " + K.V(p) + "; put back on the floor (" + _saved + " so far)");
                    // One rescue per item per pass; p no longer matches the moved item.
                    break;
                }
            }
        }
    }
}
