/*
 * Logs, only while Cfg.CropWatch is on, what happens to Plant and Pickable objects inside the
 * pocket band: local removals, removals done by another machine, harvestables appearing or leaving
 * the scene, and plants finishing their growth. Removal lines go through Note, which groups them
 * into bursts using the shared _lastBurst and _inBurst fields, and the first line of each burst
 * carries the calling stack. Each harvestable that appears gets a Follow component, which logs its
 * state changes for about a minute. The private picked flag is read by reflection through _picked.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TordaVik
{
    // Who removes growing plants and crops that stand inside a pocket? Off unless
    // Cfg.CropWatch is on. Removals of a Plant or Pickable inside the pocket band
    // are logged, with the calling stack at the start of each burst.
    internal static class CropWatch
    {
        /// <summary>
        /// Starts at -100 so that the first removal after load always opens a new burst, since
        /// Time.time starts at 0 and the gap is then over 5 s.
        /// </summary>
        private static float _lastBurst = -100f;
        /// <summary>
        /// Removals in the current burst. The total is only reported when the next burst opens, and
        /// only if it is above one.
        /// </summary>
        private static int _inBurst;

        private static bool Wanted(GameObject go, out string kind)
        {
            kind = null;
            if (go == null || !K.InPocketBand(go.transform.position)) return false;
            // Plant is tested first, so an object with both components is reported as "plant".
            if (go.GetComponent<Plant>() != null) kind = "plant";
            else if (go.GetComponent<Pickable>() != null) kind = "pickable";
            return kind != null;
        }

        private static string Who()
        {
            try
            {
                // Skipping three frames drops Who, Note and the hook that called Note. Harmony and
                // patch-wrapper frames are then filtered out by name, and at most seven callers
                // are kept, joined innermost first as "Type.Method < Type.Method".
                var st = new StackTrace(3, false).GetFrames();
                if (st == null) return "?";
                return string.Join(" < ", st.Select(f => f.GetMethod())
                    .Where(m => m != null && m.DeclaringType != null && !m.DeclaringType.FullName.StartsWith("HarmonyLib")
                        && !m.Name.StartsWith("DMD<") && !m.Name.StartsWith("Prefix") && !m.Name.StartsWith("Postfix"))
                    .Take(7).Select(m => m.DeclaringType.Name + "." + m.Name));
            }
            catch { return "?"; }
        }

        private static void Note(string line, bool withWho)
        {
            // 5 s window: removals closer together than that are one burst
            if (Time.time - _lastBurst > 5f) { if (_inBurst > 1) Plugin.Info("crop watch: previous burst was " + _inBurst + " removals"); _inBurst = 0; withWho = true; }
            // The gap is measured from the last removal, not from the burst's start, so removals
            // every 4 s stay one burst indefinitely.
            _lastBurst = Time.time; _inBurst++;
            Plugin.Info("crop watch: " + line + (withWho ? " | asked by: " + Who() : ""));
        }

        public static void DestroyPrefix(GameObject go)
        {
            if (!Cfg.CropWatch.Value || !Wanted(go, out var kind)) return;
            var nv = go.GetComponent<ZNetView>();
            var plant = go.GetComponent<Plant>();
            // The owner tag is only added when the ZNetView is valid, and the plant status only
            // for plants.
            Note("removed " + kind + " " + go.name.Replace("(Clone)", "") + " at " + K.V(go.transform.position)
                + (plant != null ? " (status " + plant.GetStatus() + ")" : "")
                + (nv != null && nv.IsValid() ? (nv.IsOwner() ? " [owned here]" : " [not owned here]") : ""), false);
        }

        // A destruction authored by another machine is reported from its ZDO.
        public static void RemoteDestroyPrefix(ZDO zdo)
        {
            if (!Cfg.CropWatch.Value || zdo == null || !K.InPocketBand(zdo.GetPosition())) return;
            // Only a ZDO is available here, so the prefab found by its hash is what the component
            // test runs on.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            if (prefab == null || (prefab.GetComponent<Plant>() == null && prefab.GetComponent<Pickable>() == null)) return;
            Note("destroyed by another machine: " + prefab.name + " at " + K.V(zdo.GetPosition()), true);
        }

        // Harvestables that appear inside a pocket are logged and then followed
        // for about a minute (height, colliders, renderers, parent, owner).
        public static void PickableAwakePostfix(Pickable __instance)
        {
            if (!Cfg.CropWatch.Value || __instance == null || !K.InPocketBand(__instance.transform.position)) return;
            var nv = __instance.GetComponent<ZNetView>();
            int drawn = 0, any = 0;
            foreach (var r in __instance.GetComponentsInChildren<Renderer>(true))
            { any++; if (r.enabled && r.gameObject.activeInHierarchy) drawn++; }
            // The check means a Pickable gets only one Follow, however often this runs on it.
            if (__instance.GetComponent<Follow>() == null) __instance.gameObject.AddComponent<Follow>();
            Plugin.Info("crop watch: harvestable " + __instance.name.Replace("(Clone)", "") + " appeared at " + K.V(__instance.transform.position)
                + " | picked=" + (_picked != null ? _picked.GetValue(__instance) : "?")
                + ", scale " + __instance.transform.localScale.x.ToString("0.00")
                + ", drawn parts " + drawn + "/" + any + (nv != null && nv.IsValid() ? (nv.IsOwner() ? ", owned here" : ", owned elsewhere") : ", no zdo"));
        }

        public static void PickableGonePrefix(ZNetView __instance)
        {
            if (!Cfg.CropWatch.Value || __instance == null || __instance.GetComponent<Pickable>() == null || !K.InPocketBand(__instance.transform.position)) return;
            Plugin.Info("crop watch: harvestable " + __instance.name.Replace("(Clone)", "") + " at " + K.V(__instance.transform.position)
                + " is gone from the scene (zdo " + (__instance.IsValid() ? "still there" : "gone") + ")");
        }

        internal sealed class Follow : MonoBehaviour
        {
            private string _last = "";
            private Pickable _p;
            private ZNetView _nv;
            private float _t0;
            private float _nextLine;
            /// <summary>
            /// The first Tick runs 0.5 s after Start, then once a second.
            /// </summary>
            private void Start() { _p = GetComponent<Pickable>(); _nv = GetComponent<ZNetView>(); _t0 = Time.time; _nextLine = 0f; InvokeRepeating("Tick", 0.5f, 1f); }
            private void Tick()
            {
                float t = Time.time - _t0;
                // When the Pickable is gone this logs once and stops ticking, but the component is
                // left in place.
                if (_p == null) { Plugin.Info("crop watch: following " + name.Replace("(Clone)", "") + ": the Pickable component is gone after " + t.ToString("0") + " s"); CancelInvoke(); return; }
                // After 62 s the follower stops ticking and removes itself.
                if (t > 62f) { CancelInvoke(); Destroy(this); return; }
                int drawn = 0, any = 0, cols = 0;
                foreach (var r in GetComponentsInChildren<Renderer>(true)) { any++; if (r.enabled && r.gameObject.activeInHierarchy) drawn++; }
                foreach (var cl in GetComponentsInChildren<Collider>(true)) if (cl.enabled && cl.gameObject.activeInHierarchy) cols++;
                var p = transform.position;
                string zdoY = "-";
                if (_nv != null && _nv.IsValid()) zdoY = _nv.GetZDO().GetPosition().y.ToString("0.00");
                string now = "y " + p.y.ToString("0.00") + " (zdo " + zdoY + "), drawn " + drawn + "/" + any + ", colliders " + cols
                    + ", picked=" + (_picked != null ? _picked.GetValue(_p) : "?")
                    + ", active=" + gameObject.activeInHierarchy
                    + ", scale " + transform.lossyScale.x.ToString("0.00")
                    + ", parent " + (transform.parent != null ? transform.parent.name : "none")
                    + (_nv != null && _nv.IsValid() ? (_nv.IsOwner() ? ", owned here" : ", owned elsewhere") : ", no zdo");
                // _nextLine starts at 0, so the first tick always logs. After that a line is
                // forced every 20 s, and in between a line is only written when the summary text
                // changes.
                bool forced = t >= _nextLine;
                if (now != _last || forced)
                {
                    if (forced) _nextLine = t + 20f;
                    Plugin.Info("crop watch: following " + name.Replace("(Clone)", "") + " at " + K.V(p) + " +" + t.ToString("0") + " s: " + now);
                    _last = now;
                }
            }
        }

        /// <summary>
        /// If the field is not found this is null, and "?" is printed in place of the picked value.
        /// </summary>
        private static readonly FieldInfo _picked = AccessTools.Field(typeof(Pickable), "m_picked");

        /// <summary>
        /// __result is the object the plant grew into, and "nothing" is printed when it is null.
        /// </summary>
        public static void GrowPostfix(Plant __instance, GameObject __result)
        {
            if (!Cfg.CropWatch.Value || __instance == null || !K.InPocketBand(__instance.transform.position)) return;
            Plugin.Info("crop watch: " + __instance.name.Replace("(Clone)", "") + " finished growing at " + K.V(__instance.transform.position)
                + " -> " + (__result != null ? __result.name.Replace("(Clone)", "") : "nothing") + " (status " + __instance.GetStatus() + ")");
        }
    }
}
