/*
 * Finds two optional storage mods by type and method name at runtime and deposits intake items
 * into them through reflection. Detect must run first: it fills the cached Type and MethodInfo
 * fields that the other members check, and logs what it found. Kind tells from a ZDO and its
 * prefab whether a target is a drawer or a plate and which item it holds. Deposit then finds the
 * loaded instance, calls the matching method and returns how many items were taken.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TordaVik
{
    // ItemDrawers and TigerPlates are reached by reflection only, by type
    // name, so neither is a hard reference.  FoodMeta.From builds from the
    // real ItemData.
    internal static class IntakeMover
    {
        static Type _drawer, _plate;
        static MethodInfo _deposit, _accept, _metaFrom;
        /// <summary>
        /// Usable only when the type and its methods all resolved; the type alone is enough for
        /// IsDrawerObject.
        /// </summary>
        internal static bool Drawers { get { return _drawer != null && _deposit != null; } }
        internal static bool Plates { get { return _plate != null && _accept != null && _metaFrom != null; } }

        internal static void Detect()
        {
            _drawer = AccessTools.TypeByName("ItemDrawers.Game.DrawerComponent");
            // The deposit signature is (string, int, ref int); its third parameter carries the
            // accepted count back.
            if (_drawer != null)
                _deposit = AccessTools.Method(_drawer, "TryDepositExternally",
                    new[] { typeof(string), typeof(int), typeof(int).MakeByRefType() });
            _plate = AccessTools.TypeByName("TigerPlates.PantryCrate");
            Type meta = AccessTools.TypeByName("TigerPlates.FoodMeta");
            if (_plate != null && meta != null)
            {
                _accept = AccessTools.Method(_plate, "AcceptOwner", new[] { typeof(string), typeof(int), meta });
                _metaFrom = AccessTools.Method(meta, "From", new[] { typeof(ItemDrop.ItemData) });
            }
            Plugin.Info(_drawer == null ? "varcis intake: ItemDrawers not installed"
                : (Drawers ? "varcis intake: ItemDrawers detected; intake items go into its drawers first"
                   : "varcis intake: ItemDrawers detected but its deposit method wasn't found in this version; its drawers are skipped (and never treated as chests)"));
            Plugin.Info(_plate == null ? "varcis intake: TigerPlates not installed"
                : (Plates ? "varcis intake: TigerPlates detected; food goes onto its plates first"
                   : "varcis intake: TigerPlates detected but its deposit method wasn't found in this version; its plates are skipped (and never treated as chests)"));
        }

        // Third-party container that is never a chest.
        internal static bool IsDrawerObject(GameObject go)
        {
            // Matches on the type alone, so an object whose deposit method wasn't found is still
            // kept out of chest handling.
            return go != null && ((_drawer != null && go.GetComponent(_drawer) != null)
                || (_plate != null && go.GetComponent(_plate) != null));
        }

        // What an ItemDrawers drawer or a TigerPlates crate holds, read from
        // its ZDO key ("Prefab" / "lynx_pc_item").
        internal static bool Kind(ZDO z, GameObject prefab, out bool plate, out string item)
        {
            plate = false; item = null;
            if (prefab == null) return false;
            // Checked on the prefab, not a live instance, so this works from the ZDO and its
            // prefab without the object being loaded.
            if (_drawer != null && prefab.GetComponent(_drawer) != null)
            {
                item = z.GetString("Prefab", "");
                return true;
            }
            if (_plate != null && prefab.GetComponent(_plate) != null)
            {
                plate = true;
                item = z.GetString("lynx_pc_item", "");
                return true;
            }
            return false;
        }

        internal static int Deposit(ZDO z, bool plate, string name, ItemDrop.ItemData item, int amount)
        {
            // Only a loaded instance can take items; an unloaded target yields 0.
            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
            if (view == null) return 0;
            // Reflection wraps a thrown exception, so the inner message is logged when present;
            // any failure returns 0.
            try
            {
                if (!plate && Drawers)
                {
                    Component comp = view.GetComponent(_drawer);
                    if (comp == null) return 0;
                    // Reflection writes the by-ref value back into args[2]. It is used only when
                    // the call returns true, and is clamped to 0..amount.
                    object[] args = { name, amount, 0 };
                    bool ok = (bool)_deposit.Invoke(comp, args);
                    return ok ? Mathf.Clamp((int)args[2], 0, amount) : 0;
                }
                if (plate && Plates)
                {
                    Component comp = view.GetComponent(_plate);
                    if (comp == null) return 0;
                    // FoodMeta.From is static, hence the null target; the plate's returned count
                    // is clamped to 0..amount.
                    object meta = _metaFrom.Invoke(null, new object[] { item });
                    return Mathf.Clamp((int)_accept.Invoke(comp, new object[] { name, amount, meta }), 0, amount);
                }
            }
            catch (Exception e) { Plugin.Diag("varcis intake: deposit into " + (plate ? "plate" : "drawer") + " " + z.m_uid + " failed: " + (e.InnerException ?? e).Message); }
            return 0;
        }
    }
}
