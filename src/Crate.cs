using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace TordaVik
{
    // The item that holds a whole packed caravan: the varcis, its trailers and
    // its lox, serialised in its custom data.
    //
    // Built from vanilla pieces: a wood chest's mesh for the visual (a plain
    // wood block when there is none), Wood's item settings cloned for the item
    // data, and a plain BoxCollider.
    internal static class Crate
    {
        internal const string PrefabName = "LV_PackedCaravan";
        internal const string DisplayName = "Packed Caravan";
        internal static readonly int Hash = PrefabName.GetStableHashCode();

        internal static GameObject Prefab;
        private static bool _iconDone;

        // What a pack keeps in the crate's custom data, so the inventory label
        // can show the spec and contents.
        internal const string DPid = "lv_pid";
        internal const string DSerial = "lv_serial";
        internal const string DName = "lv_name";
        internal const string DTrailers = "lv_trailers";
        internal const string DLox = "lv_lox";
        internal const string DData = "lv_data";

        // Matches by the drop prefab's name; without a drop prefab, by the
        // shared data the crate's prefab holds.
        internal static bool Is(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            if (item.m_dropPrefab != null) return item.m_dropPrefab.name == PrefabName;
            // Crate instances made from the prefab carry the prefab's SharedData object, so a
            // reference match identifies the crate even when no drop prefab is set.
            return Prefab != null && item.m_shared == Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        }
        internal static ItemDrop.ItemData.SharedData Shared => Prefab != null ? Prefab.GetComponent<ItemDrop>().m_itemData.m_shared : null;

        // Builds the prefab. Needs the Wood item (its item settings are cloned)
        // and, for the visual, a wood chest's mesh.
        internal static GameObject Build(ZNetScene zs, Transform holder)
        {
            // Build runs once. Later calls return the cached prefab.
            if (Prefab != null) return Prefab;
            var wood = Prefabs.FindPrefab("Wood")?.GetComponent<ItemDrop>();
            if (wood == null)
            {
                Plugin.Error("packed caravan item: the vanilla Wood item wasn't found to copy item settings from; packing is unavailable");
                // Prefab stays null here, so Is, Shared, ApplySettings, Register and AddToHaldor
                // all fall through without doing anything.
                return null;
            }
            var go = new GameObject(PrefabName);
            go.transform.SetParent(holder, false);
            go.layer = LayerMask.NameToLayer("item");
            var nv = go.AddComponent<ZNetView>();
            // A persistent ZDO keeps a dropped crate in the world across saves.
            nv.m_persistent = true;
            nv.m_type = ZDO.ObjectType.Default;
            var rb = go.AddComponent<Rigidbody>();
            rb.mass = 30f;
            var zsync = go.AddComponent<ZSyncTransform>();
            zsync.m_syncPosition = true; zsync.m_syncRotation = true; zsync.m_syncBodyVelocity = true;
            // The visual: a chest's mesh, scaled to 0.9 m across and set on
            // the ground.
            var visual = new GameObject("visual");
            visual.layer = go.layer;
            visual.transform.SetParent(go.transform, false);
            const string chestName = "piece_chest_wood";
            var chestPrefab = Prefabs.FindPrefab(chestName);
            var co = chestPrefab != null ? chestPrefab.GetComponent<Container>() : null;
            var open = (chestPrefab != null && co != null) ? co.m_open : null;
            var span = new Bounds(new Vector3(0f, 0.3f, 0f), new Vector3(0.9f, 0.6f, 0.6f));
            if (chestPrefab != null && Prefabs.CopyMeshes(chestPrefab, visual.transform, out var local, open != null ? open.transform : null) > 0)
            {
                // The larger horizontal side is scaled to 0.9 m. A chest 1.8 wide and 1.0 deep
                // gives s = 0.5. The 0.1 floor caps s at 9 for a degenerate mesh.
                var s = 0.9f / Mathf.Max(0.1f, Mathf.Max(local.size.x, local.size.z));
                visual.transform.localScale = Vector3.one * s;
                // The scaled mesh is centred on x and z, and its lowest point sits at y = 0.
                visual.transform.localPosition = new Vector3(-local.center.x * s, -local.min.y * s, -local.center.z * s);
                // The collider box follows the scaled mesh, centred at half its height.
                span = new Bounds(new Vector3(0f, local.size.y * s * 0.5f, 0f), local.size * s);
            }
            else
            {
                // No chest mesh to take: a plain wood block keeps the item
                // functional.
                var prim = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // DestroyImmediate removes the cube's own collider now, so the root BoxCollider is
                // the only one. Destroy would leave it until the end of the frame.
                UnityEngine.Object.DestroyImmediate(prim.GetComponent<Collider>());
                prim.transform.SetParent(visual.transform, false);
                prim.transform.localPosition = span.center;
                prim.transform.localScale = span.size;
                prim.GetComponent<MeshRenderer>().sharedMaterial = Shapes.Wood("wood_floor", Vector2.one);
            }
            var col = go.AddComponent<BoxCollider>();
            col.center = span.center;
            col.size = span.size;
            // The item. Shared data cloned off Wood.
            var idrop = go.AddComponent<ItemDrop>();
            // MemberwiseClone is a shallow copy. Scalar edits below leave Wood untouched, but
            // reference fields stay shared with Wood. That is why m_icons is given a new array
            // instead of being edited in place.
            var shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(wood.m_itemData.m_shared, null);
            shared.m_name = DisplayName;
            shared.m_description = "A whole caravan packed into one crate: the varcis, its trailers and its draft lox. Use it to set the caravan up again. Its rooms are untouched while it's packed.";
            // A stack of 1 keeps every crate's custom data on its own item.
            shared.m_maxStackSize = 1;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            shared.m_value = 0;
            var chestIcon = chestPrefab != null ? chestPrefab.GetComponent<Piece>()?.m_icon : null;
            if (chestIcon != null) shared.m_icons = new[] { chestIcon };
            // m_dropPrefab pointing at the prefab lets Is match this item by name.
            idrop.m_itemData = new ItemDrop.ItemData { m_shared = shared, m_stack = 1, m_quality = 1, m_dropPrefab = go };
            Prefab = go;
            ApplySettings();
            return go;
        }

        // Weight and portal flag: the item's own settings (config-driven so an
        // admin can make it heavier or keep it out of portals).
        internal static void ApplySettings()
        {
            var sd = Prefab != null ? Shared : null;
            if (sd == null) return;
            sd.m_weight = Cfg.PackedWeight.Value;
            sd.m_teleportable = Cfg.PackedPortals.Value;
        }

        // Registration, every load: append to the db list (UpdateRegisters rebuilds
        // the hash dictionaries) and refresh the settings every time, since the
        // config can change between sessions on the same prefab instance.
        internal static void Register(ObjectDB odb)
        {
            if (Prefab == null || odb == null) return;
            // Register runs on every load. The Contains check keeps the prefab from being listed
            // twice.
            if (!odb.m_items.Contains(Prefab))
            {
                odb.m_items.Add(Prefab);
                try { typeof(ObjectDB).GetMethod("UpdateRegisters", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.Invoke(odb, null); }
                catch (Exception e) { Plugin.Warn("packed caravan item: couldn't refresh the item list (" + e.Message + ")"); }
            }
            ApplySettings();
            RenderIcon();
        }

        // The crate's icon is its own mesh, rendered once per client. No-op on a
        // dedicated server or on the null renderer.
        private static void RenderIcon()
        {
            // _iconDone is set before the try, so a render that fails is not attempted again.
            if (_iconDone || (ZNet.instance != null && ZNet.instance.IsDedicated() || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)) return;
            _iconDone = true;
            try
            {
                var icon = Prefabs.RenderIcon(Prefab);
                if (icon != null) { Shared.m_icons = new[] { icon }; Plugin.Diag("packed caravan icon rendered"); }
            }
            catch (Exception e)
            {
                // The vanilla chest's icon is already on the item; keep it.
                Plugin.Warn("packed caravan icon: render failed (" + e.Message + "), keeping the chest's icon");
            }
        }

        // Haldor sells a replacement for when the crate is lost; an existing
        // listing only gets its price refreshed.
        private static readonly AccessTools.FieldRef<Trader, List<Trader.TradeItem>> _items = AccessTools.FieldRefAccess<Trader, List<Trader.TradeItem>>("m_items");
        internal static void AddToHaldor()
        {
            if (Prefab == null) return;
            var haldor = Prefabs.FindPrefab("Haldor")?.GetComponent<Trader>();
            if (haldor == null) { Plugin.Warn("replacement crates: Haldor wasn't found; he won't sell them"); return; }
            // The field ref returns the trader's live list, so Add and the price edit change what
            // Haldor sells.
            var stock = _items(haldor);
            foreach (var ti in stock)
                if (ti.m_prefab != null && ti.m_prefab.gameObject == Prefab)
                {
                    ti.m_price = Cfg.ReplacementPrice.Value;
                    return;
                }
            stock.Add(new Trader.TradeItem
            {
                m_prefab = Prefab.GetComponent<ItemDrop>(),
                m_stack = 1,
                m_price = Cfg.ReplacementPrice.Value,
                // No gate: no global key is required.
                m_requiredGlobalKey = "",
            });
            Plugin.Info("replacement crates: Haldor sells a Packed Caravan replacement for " + Cfg.ReplacementPrice.Value + " coins");
        }

        // --- the crate's contract ---
        internal static int Pid(ItemDrop.ItemData item) => item?.m_customData != null && item.m_customData.TryGetValue(DPid, out var s) && int.TryParse(s, out var v) ? v : 0;
        internal static int Serial(ItemDrop.ItemData item) => item?.m_customData != null && item.m_customData.TryGetValue(DSerial, out var s) && int.TryParse(s, out var v) ? v : 0;
        internal static string Name(ItemDrop.ItemData item) => item?.m_customData != null && item.m_customData.TryGetValue(DName, out var s) ? s : "";

        internal static void Fill(ItemDrop.ItemData item, Payload p, int serial)
        {
            item.m_customData ??= new Dictionary<string, string>();
            item.m_customData[DPid] = p.Pid.ToString(K.Inv);
            item.m_customData[DSerial] = serial.ToString(K.Inv);
            item.m_customData[DName] = p.Name;
            var trailers = new StringBuilder();
            foreach (var c in p.Cars)
                trailers.Append(trailers.Length > 0 ? ";" : "").Append(c.RoomId).Append(':').Append(c.Name.Replace(";", ",")).Append(c.Large ? " (Large)" : "");
            item.m_customData[DTrailers] = trailers.ToString();
            // Four '|'-separated parts, for example "Brown|level 2|tame|saddled".
            item.m_customData[DLox] = p.LoxName + "|level " + p.LoxLevel + "|" + (p.LoxTamed ? "tame" : "wild") + "|" + (p.LoxSaddle ? "saddled" : "no saddle");
            // This base64 record is what Payload.FromBase64 reads back. The entries above are
            // labels.
            item.m_customData[DData] = p.ToBase64();
        }
    }

    // Everything a caravan is, serialised into the packed crate.
    internal sealed class Payload
    {
        /// <summary>
        /// Defaults: a level-1, tamed, saddled lox.
        /// </summary>
        internal int Pid, LoxSerial, LoxLevel = 1;
        internal long Creator;
        internal string Name = "", LoxName = "";
        internal bool LoxTamed = true, LoxSaddle = true;
        internal sealed class Car
        {
            internal string Name = "";
            internal int RoomId;
            internal bool Large, Side, Passenger;
            internal TrailerKind Kind;
            internal float RoomSize;
            internal Vector3 RoomPos;
        }
        internal readonly List<Car> Cars = new List<Car>();

        // Format 2 added the passenger flag; format 1 crates read as "not a
        // passenger". Format 3 added the kind; older crates take it from the passenger flag.
        private const int Format = 3;
        internal string ToBase64()
        {
            var p = new ZPackage();
            // The write order must match FromBase64 field for field. A new car field goes at the
            // end of each car record, together with a Format bump and a version check on read.
            p.Write(Format);
            p.Write(Pid); p.Write(Name); p.Write(Creator);
            p.Write(LoxSerial); p.Write(LoxName); p.Write(LoxLevel); p.Write(LoxTamed); p.Write(LoxSaddle);
            p.Write(Cars.Count);
            foreach (var c in Cars)
            {
                p.Write(c.RoomId); p.Write(c.Name); p.Write(c.Large); p.Write(c.Side); p.Write(c.RoomSize); p.Write(c.RoomPos); p.Write(c.Kind == TrailerKind.Passenger); p.Write((int)c.Kind);
            }
            return p.GetBase64();
        }
        internal static Payload FromBase64(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            try
            {
                var p = new ZPackage(s);
                var format = p.ReadInt();
                // A format below 1 is not a payload.
                if (format < 1) return null;
                var r = new Payload { Pid = p.ReadInt(), Name = p.ReadString(), Creator = p.ReadLong(), LoxSerial = p.ReadInt(), LoxName = p.ReadString(), LoxLevel = p.ReadInt(), LoxTamed = p.ReadBool(), LoxSaddle = p.ReadBool() };
                // A count of zero or less adds no cars. Data cut short makes a read throw, and the
                // catch below turns that into null.
                var n = p.ReadInt();
                // The && short-circuits, so a format-1 record reads no passenger byte and gets
                // false.
                for (var i = 0; i < n; i++)
                {
                    var c = new Car { RoomId = p.ReadInt(), Name = p.ReadString(), Large = p.ReadBool(), Side = p.ReadBool(), RoomSize = p.ReadSingle(), RoomPos = p.ReadVector3(), Passenger = format >= 2 && p.ReadBool() };
                    c.Kind = format >= 3 ? (TrailerKind)p.ReadInt() : c.Passenger ? TrailerKind.Passenger : TrailerKind.Room;
                    r.Cars.Add(c);
                }
                return r;
            }
            catch (Exception e) { Plugin.Warn("packed caravan data unreadable: " + e.Message); return null; }
        }
    }
}
