// The host of the start and the tests: does what the game and BepInEx do for the mod — makes
// the stand-in world (one process as server and client, one local player, the game's prefabs the
// mod builds from), adds Plugin so Awake and Start run, runs frames and takes typed lines.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TordaVik.Example
{
    public sealed class Host
    {
        public readonly Plugin Plugin;
        public readonly Player Player;
        public readonly Terminal Terminal;

        /// <summary>A fresh world; the settings file from an earlier run is read when its folder is given, and the
        /// stand-ins of the other mods are loaded when asked.</summary>
        public Host(string configDirectory = null, bool otherMods = false)
        {
            Runtime.Reset();
            BepInEx.Bootstrap.Chainloader.PluginInfos.Clear();
            if (otherMods) LoadOtherMods();
            Heightmap.Cultivated.Clear();
            TerrainOp.Done.Clear();
            BaseUnityPlugin.ConfigDirectory = configDirectory ?? Directory.CreateTempSubdirectory("TordaVik").FullName;
            // BepInEx loads the plug-in before the game's scene wakes up.
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            new ZDOMan(1L);
            new ZRoutedRpc();
            WorldGenerator.instance = new WorldGenerator();
            // The game's main object wakes once its lists are filled, as a loaded scene does.
            var game = new GameObject("_GameMain");
            game.SetActive(false);
            game.AddComponent<ZNet>();
            game.AddComponent<ZoneSystem>();
            game.AddComponent<EnvMan>();
            var odb = game.AddComponent<ObjectDB>();
            var zs = game.AddComponent<ZNetScene>();
            Terminal = game.AddComponent<Terminal>();
            game.AddComponent<StoreGui>();
            game.AddComponent<GameCamera>();
            game.AddComponent<Minimap>();
            game.AddComponent<Game>();
            Templates(zs, odb);
            game.SetActive(true);
            Terminal.InitTerminal();
            Player = ZNetScene.instance.CreateObject(ZDOMan.instance.CreateNewZDO(new Vector3(0, 32, 0), "Player".GetStableHashCode())).GetComponent<Player>();
            Runtime.Frame();
        }

        /// <summary>The game's own prefabs that the mod builds from, as plain boxes of their size.</summary>
        static void Templates(ZNetScene zs, ObjectDB odb)
        {
            var holder = new GameObject("prefabs");
            holder.SetActive(false);
            GameObject Make(string name, Vector3 size, params Type[] parts)
            {
                // Parts are added under the inactive holder, so no template wakes as a live object.
                var go = new GameObject(name);
                go.transform.SetParent(holder.transform, false);
                foreach (var part in parts) go.AddComponent(part);
                if (go.GetComponent<ZNetView>() is ZNetView view) view.m_persistent = true;
                if (size != Vector3.zero)
                {
                    var visual = new GameObject("visual");
                    visual.transform.SetParent(go.transform, false);
                    visual.transform.localPosition = new Vector3(0, size.y / 2, 0);
                    var mesh = new Mesh { name = name, vertices = new[] { -size / 2, size / 2 } };
                    mesh.RecalculateBounds();
                    visual.AddComponent<MeshFilter>().sharedMesh = mesh;
                    visual.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
                    visual.AddComponent<BoxCollider>().size = size;
                }
                zs.m_prefabs.Add(go);
                return go;
            }
            GameObject Item(string name, int stack)
            {
                var go = Make(name, Vector3.zero, typeof(ZNetView), typeof(ItemDrop));
                var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_name = "$item_" + name.ToLowerInvariant(); shared.m_maxStackSize = stack;
                go.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = go;
                odb.m_items.Add(go);
                return go;
            }
            foreach (var name in new[] { "Wood", "Stone", "Resin", "LeatherScraps", "DeerHide", "Bronze" }) Item(name, 50);
            Item("Coins", 999);
            var hammer = Item("Hammer", 1);
            var table = hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammer.AddComponent<PieceTable>();
            // The trader's wagon model: a body on four wheels, the front ones at -z.
            var model = Make("trader_wagon_destructable", new Vector3(3, 3, 6), typeof(ZNetView), typeof(Piece), typeof(WearNTear)).GetComponentInChildren<MeshFilter>();
            model.transform.localPosition = Vector3.zero;
            model.GetComponent<BoxCollider>().center = new Vector3(0, 1.5f, 0);
            var points = new System.Collections.Generic.List<Vector3>();
            var triangles = new System.Collections.Generic.List<int>();
            foreach (var (center, size) in new[] { (new Vector3(0, 2, 0), new Vector3(3, 2, 6)), (new Vector3(-1.4f, 0.6f, -1.8f), new Vector3(0.2f, 1.2f, 1.2f)),
                (new Vector3(1.4f, 0.6f, -1.8f), new Vector3(0.2f, 1.2f, 1.2f)), (new Vector3(-1.4f, 0.6f, 1.8f), new Vector3(0.2f, 1.2f, 1.2f)), (new Vector3(1.4f, 0.6f, 1.8f), new Vector3(0.2f, 1.2f, 1.2f)) })
            {
                int first = points.Count;
                for (int corner = 0; corner < 8; corner++) points.Add(center + Vector3.Scale(size / 2, new Vector3((corner & 1) * 2 - 1, (corner >> 1 & 1) * 2 - 1, (corner >> 2) * 2 - 1)));
                foreach (int corner in new[] { 0, 1, 3, 0, 3, 2, 4, 6, 7, 4, 7, 5, 0, 4, 5, 0, 5, 1, 2, 3, 7, 2, 7, 6, 0, 2, 6, 0, 6, 4, 1, 5, 7, 1, 7, 3 }) triangles.Add(first + corner);
            }
            model.sharedMesh.vertices = points.ToArray();
            model.sharedMesh.triangles = triangles.ToArray();
            model.sharedMesh.RecalculateBounds();
            // Wild brush a lox can trample, a weak and a sturdy one.
            foreach (var (name, health) in new[] { ("Bush01", 20f), ("Bush02_en", 200f) })
            {
                var brush = Make(name, new Vector3(1, 1.5f, 1), typeof(ZNetView), typeof(Destructible)).GetComponent<Destructible>();
                brush.m_destructibleType = DestructibleType.Tree;
                brush.m_health = health;
            }
            Make("Cart", new Vector3(2, 1.5f, 3), typeof(ZNetView), typeof(Piece), typeof(Vagon));
            foreach (var (name, size) in new[] { ("stone_floor_2x2", new Vector3(2, 0.5f, 2)), ("stone_wall_4x2", new Vector3(4, 2, 0.5f)),
                ("wood_door", new Vector3(1.5f, 2, 0.2f)), ("wood_floor", new Vector3(2, 0.2f, 2)),
                ("piece_chest_wood", new Vector3(1.5f, 1, 1)), ("sign", new Vector3(1, 0.6f, 0.1f)), ("piece_beehive", new Vector3(1, 1.5f, 1)), ("piece_windmill", new Vector3(2, 3, 2)) })
            {
                var piece = Make(name, size, typeof(ZNetView), typeof(Piece), typeof(WearNTear));
                piece.GetComponent<Piece>().m_name = name.Replace('_', ' ');
                piece.transform.Find("visual").gameObject.layer = LayerMask.NameToLayer("piece");
                table.m_pieces.Add(piece);
            }
            // The cultivator tills the ground and plants seeds, which grow into crops, and saplings, which grow into trees.
            var cultivator = Item("Cultivator", 1);
            var seeds = cultivator.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = cultivator.AddComponent<PieceTable>();
            seeds.m_pieces.Add(Make("cultivate", Vector3.zero, typeof(Piece), typeof(TerrainOp)));
            foreach (var (seed, grown, crop) in new[] { ("sapling_carrot", "Pickable_Carrot", "Carrot"), ("sapling_turnip", "Pickable_Turnip", "Turnip"), ("Beech_Sapling", "Beech1", null) })
            {
                var plant = Make(seed, new Vector3(0.4f, 0.4f, 0.4f), typeof(ZNetView), typeof(Piece), typeof(Plant));
                // A sapling's collider sits on its root, where the grow-space test looks for the plant.
                Object.DestroyImmediate(plant.GetComponentInChildren<BoxCollider>());
                plant.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.4f, 0.4f);
                plant.layer = LayerMask.NameToLayer("piece_nonsolid");
                plant.GetComponent<Piece>().m_cultivatedGroundOnly = plant.GetComponent<Plant>().m_needCultivatedGround = crop != null;
                plant.GetComponent<Plant>().m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.Plains;
                plant.GetComponent<Plant>().m_growRadius = 0.5f;
                plant.GetComponent<Plant>().m_destroyIfCantGrow = true;
                plant.GetComponent<Plant>().m_grownPrefabs = new[] { crop != null ? Make(grown, new Vector3(0.5f, 0.6f, 0.5f), typeof(ZNetView), typeof(Pickable), typeof(StaticPhysics)) : Make(grown, new Vector3(1, 8, 1), typeof(ZNetView), typeof(TreeBase)) };
                if (crop != null) zs.GetPrefab(grown).GetComponent<Pickable>().m_itemPrefab = Item(crop, 50);
                seeds.m_pieces.Add(plant);
            }
            // Crafting stations, and two tools made (and so repaired) at the forge and at the black forge.
            foreach (var (name, station) in new[] { ("forge", "$piece_forge"), ("piece_workbench", "$piece_workbench"), ("blackforge", "$piece_blackforge"), ("piece_magetable", "$piece_magetable") })
            {
                var piece = Make(name, new Vector3(2, 1.5f, 1), typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(CraftingStation));
                piece.GetComponent<CraftingStation>().m_name = station;
                table.m_pieces.Add(piece);
            }
            foreach (var (tool, station) in new[] { ("AxeBronze", "forge"), ("KnifeBlackMetal", "blackforge") })
                odb.m_recipes.Add(new Recipe { m_item = Item(tool, 1).GetComponent<ItemDrop>(), m_craftingStation = zs.GetPrefab(station).GetComponent<CraftingStation>() });
            zs.GetPrefab("piece_chest_wood").AddComponent<Container>().m_privacy = Container.PrivacySetting.Public;
            // Other mods' item drawer and pantry plate, which the intake fills first.
            foreach (var (name, store) in new[] { ("piece_drawer", typeof(ItemDrawers.Game.DrawerComponent)), ("piece_pantry", typeof(TigerPlates.PantryCrate)) })
                table.m_pieces.Add(Make(name, new Vector3(1, 1, 0.5f), typeof(ZNetView), typeof(Piece), store));
            zs.GetPrefab("sign").AddComponent<Sign>();
            // The hive looks for cover from the top of its box, the windmill from its propeller's.
            Transform Top(Component part, string name, float height)
            {
                var point = new GameObject(name).transform;
                point.SetParent(part.transform, false);
                point.localPosition = new Vector3(0, height, 0);
                return point;
            }
            var hive = zs.GetPrefab("piece_beehive").AddComponent<Beehive>();
            hive.m_coverPoint = Top(hive, "coverPoint", 1.5f);
            var mill = zs.GetPrefab("piece_windmill").AddComponent<Windmill>();
            mill.m_propeller = Top(mill, "propeller", 3f);
            var lox = Make("Lox", new Vector3(2, 2.5f, 4), typeof(ZNetView), typeof(ZSyncTransform), typeof(Character), typeof(MonsterAI), typeof(Tameable), typeof(Procreation), typeof(CharacterDrop));
            lox.transform.Find("visual").gameObject.layer = LayerMask.NameToLayer("character");
            lox.GetComponent<Tameable>().m_saddle = new GameObject("saddle", typeof(Sadle)).GetComponent<Sadle>();
            lox.GetComponent<Tameable>().m_saddle.transform.SetParent(lox.transform, false);
            lox.GetComponent<Tameable>().m_saddle.m_character = lox.GetComponent<Character>();
            Make("Haldor", new Vector3(1, 2, 1), typeof(Trader));
            Make("Player", Vector3.zero, typeof(ZNetView), typeof(ZSyncTransform), typeof(Player));
        }

        /// <summary>Runs one typed line; false on quit.</summary>
        public bool Run(string line)
        {
            var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return true;
            switch (a[0])
            {
                case "quit": return false;
                case "frames": Frames(a.Length > 1 ? int.Parse(a[1]) : 1); break;
                case "set": Set(line.Substring(line.IndexOf("set") + 4).Trim()); break;
                case "sync": SynchronizationManager.RaiseSynchronized(true, null); break;
                case "walk": Player.transform.position = At(a, 1); break;
                case "where": Say(a.Length == 1 ? "at " + Player.transform.position : Nearest<Transform>(a[1]) is { } thing ? a[1] + " at " + thing.transform.position + ", facing " + thing.transform.eulerAngles.y.ToString("0", CultureInfo.InvariantCulture) + "°" : "nothing here called " + a[1]); break;
                case "give": Give(a[1], a.Length > 2 ? int.Parse(a[2]) : 1); break;
                case "place": Holding("AltPlace", a.Contains("alt"), () => Place(a[1], At(a, 2))); break;
                case "use": Use(a[1], a.Contains("alt"), a.Contains("crouch")); break;
                case "hover": Say(Nearest<Hoverable>(a[1])?.GetHoverText() ?? "nothing here called " + a[1]); break;
                case "text": TextInput.instance.Pending?.SetText(string.Join(" ", a.Skip(1))); break;
                case "remove": Remove(a[1]); break;
                case "drop": Drop(a[1], At(a, 2)); break;
                case "items": Say(string.Join(", ", Player.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name + " " + i.m_stack))); break;
                case "useitem": UseItem(a[1]); break;
                case "teleport": Say(Player.TeleportTo(At(a, 1), Player.transform.rotation, true) ? "at " + Player.transform.position : "still at " + Player.transform.position); break;
                case "buy": Buy(a[1]); break;
                case "hold": Holding(a[1], true, () => Frames(int.Parse(a[2]))); break;
                case "wear": if (Carried(a[1]) is { } worn) worn.m_durability = float.Parse(a[2], CultureInfo.InvariantCulture); break;
                case "dismount": Player.StopDoodadControl(); break;
                case "spawn": ZNetScene.instance.CreateObject(ZDOMan.instance.CreateNewZDO(At(a, 2), a[1].GetStableHashCode())); break;
                case "camera": Say("camera " + GameCamera.instance.m_distance.ToString("0.0", CultureInfo.InvariantCulture) + " m, " + GameCamera.instance.Behind.ToString("0.0", CultureInfo.InvariantCulture) + " m clear behind the player"); break;
                case "pin": Minimap.instance.AddPin(At(a, 1), Minimap.PinType.Icon0, a.Length > 4 ? a[4] : "", true, false, 0L, default); break;
                case "pins": foreach (var pin in Minimap.instance.m_pins.Concat(Minimap.instance.m_playerPins)) Say(pin.m_name + " at " + pin.m_pos + (pin.Shown ? "" : " (hidden)")); break;
                case "call": Call(a[1], a[2], At(a, 3), a.Skip(6).Select(n => float.Parse(n, CultureInfo.InvariantCulture)).ToArray()); break;
                case "put": Put(a[1], int.Parse(a[2]), a[3]); break;
                case "contents": Contents(a[1]); break;
                case "cover": Cover(a.Length > 1 ? a[1] : null); break;
                default:
                    if (!Terminal.TryRunCommand(line)) System.Console.WriteLine("unknown: " + a[0]);
                    break;
            }
            return true;
        }

        /// <summary>Does something with a key held down, when asked to.</summary>
        static void Holding(string key, bool held, Action act)
        {
            if (held) ZInput.Held.Add(key);
            try { act(); }
            finally { ZInput.Held.Remove(key); }
        }

        static void Say(string text) => System.Console.WriteLine(text);
        static Vector3 At(string[] a, int i) => new Vector3(float.Parse(a[i], CultureInfo.InvariantCulture), float.Parse(a[i + 1], CultureInfo.InvariantCulture), float.Parse(a[i + 2], CultureInfo.InvariantCulture));

        /// <summary>The nearest live object called by this (prefab) name that has the part.</summary>
        public T Nearest<T>(string name) where T : class => Object.FindObjectsByType<Component>(FindObjectsSortMode.None)
            .Where(b => b is T && Utils.GetPrefabName(b.gameObject) == name)
            .OrderBy(b => Vector3.Distance(b.transform.position, Player.transform.position)).FirstOrDefault() as T;

        public void Give(string item, int count)
        {
            var data = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.Clone();
            data.m_stack = count;
            Player.GetInventory().AddItem(data);
        }

        /// <summary>Builds a piece of the hammer's table where the player looks, as a click in build mode does.</summary>
        public void Place(string name, Vector3 point)
        {
            var tables = new[] { "Hammer", "Cultivator" }.Select(tool => ObjectDB.instance.GetItemPrefab(tool).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces);
            Player.Selected = tables.SelectMany(t => t.m_pieces).FirstOrDefault(p => p.name == name)?.GetComponent<Piece>();
            if (Player.Selected == null) { Say("neither the hammer nor the cultivator has " + name); return; }
            Player.PlaceMode = true;
            Player.LookPoint = point;
            Player.Placed = null;
            // A terrain tool's piece does its work when placed: what it changed is said.
            bool terrain = Player.Selected.GetComponent<TerrainOp>() != null;
            int done = TerrainOp.Done.Count;
            Player.UpdatePlacement(true, Time.deltaTime);
            // The hammer is put away: build mode ends and the ghost goes.
            Player.PlaceMode = false;
            Player.Selected = null;
            Player.UpdatePlacementGhost(false);
            if (Player.Placed is not null && terrain) Say(TerrainOp.Done.Count > done ? name + " changed the ground at " + point : name + " left the ground at " + point + " as it was");
            else Say(Player.Placed is not null ? "placed " + name + " at " + point : "can't place " + name + " there");
        }

        /// <summary>Presses use (alt: with the alternative key held; crouch: while crouching) on the nearest object of that name.</summary>
        public void Use(string name, bool alt, bool crouch = false)
        {
            var target = Nearest<Interactable>(name);
            if (target == null) { Say("nothing here called " + name); return; }
            Holding("Crouch", crouch, () => target.Interact(Player, false, alt));
        }

        /// <summary>Takes a piece down with the hammer, when the game allows it.</summary>
        public void Remove(string name)
        {
            var piece = Nearest<Piece>(name);
            if (piece == null) { Say("nothing here called " + name); return; }
            if (!Player.CheckCanRemovePiece(piece)) { Say("can't remove " + name); return; }
            ZNetScene.instance.Destroy(piece.gameObject);
            Say("removed " + name);
        }

        ItemDrop.ItemData Carried(string name)
        {
            var item = Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == name);
            if (item == null) Say("no " + name + " in the inventory");
            return item;
        }

        /// <summary>Uses the first inventory item of that prefab name, as a click in the inventory does.</summary>
        public void UseItem(string name)
        {
            if (Carried(name) is { } item) Player.UseItem(Player.GetInventory(), item, true);
        }

        /// <summary>Drops one of that item from the inventory at a point.</summary>
        public void Drop(string name, Vector3 at)
        {
            if (Carried(name) is not { } item) return;
            ItemDrop.DropItem(item, 1, at, Quaternion.identity);
            if (--item.m_stack <= 0) Player.GetInventory().RemoveItem(item);
        }

        /// <summary>Buys an item from Haldor's stock at the trader's window.</summary>
        public void Buy(string name)
        {
            var trader = ZNetScene.instance.GetPrefab("Haldor").GetComponent<Trader>();
            var trade = trader.m_items.FirstOrDefault(t => t.m_prefab.name == name);
            if (trade == null) { Say("Haldor sells no " + name); return; }
            StoreGui.instance.m_trader = trader;
            StoreGui.instance.Select(trade);
            StoreGui.instance.Buy();
        }

        /// <summary>Moves n of an item from the inventory into the nearest container, drawer or plate of that name.</summary>
        public void Put(string item, int n, string into)
        {
            if (Carried(item) is not { } carried) return;
            var store = Nearest<Stubs.LockedStore>(into);
            var container = Nearest<Container>(into);
            if (store == null && container == null) { Say("nothing here called " + into); return; }
            int put = Math.Min(n, carried.m_stack);
            if (store != null) put = store.Take(item, put);
            else { var part = carried.Clone(); part.m_stack = put; if (!container.GetInventory().AddItem(part)) put = 0; }
            if ((carried.m_stack -= put) <= 0) Player.GetInventory().RemoveItem(carried);
            Say("put " + put + " " + item + " into " + into);
        }

        /// <summary>What the nearest container, drawer or plate of that name holds.</summary>
        public void Contents(string name)
        {
            if (Nearest<Stubs.LockedStore>(name) is { } store) { Say(name + ": " + (store.Count > 0 ? store.Item + " " + store.Count : "empty")); return; }
            var items = Nearest<Container>(name)?.GetInventory().GetAllItems();
            Say(items == null ? "nothing here called " + name : name + ": " + (items.Count > 0 ? string.Join(", ", items.Select(i => i.m_dropPrefab.name + " " + i.m_stack)) : "empty"));
        }

        /// <summary>The shelter, roof and weather where the player stands, or whether a piece has a roof against rain wear.</summary>
        public void Cover(string piece)
        {
            if (piece != null) { Say(Nearest<WearNTear>(piece) is { } wear ? piece + (wear.HaveRoof() ? " has a roof" : " has no roof") : "nothing here called " + piece); return; }
            global::Cover.GetCoverForPoint(Player.transform.position, out float cover, out bool roof);
            Say("cover " + (cover * 100).ToString("0") + " %, " + (roof ? "under a roof" : "no roof") + ", weather " + (EnvMan.instance.Forced == "" ? "the world's" : EnvMan.instance.Forced));
        }

        /// <summary>Loads the other mods' stand-ins (their assembly loads only here) and registers them.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void LoadOtherMods() => OtherMods.Loader.Install();

        /// <summary>Calls a static method of another mod as it would, with the point, the numbers in turn (else 1), or the plant nearest the point.</summary>
        public void Call(string type, string method, Vector3 at, float[] numbers)
        {
            int next = 0;
            var m = HarmonyLib.AccessTools.TypeByName(type)?.GetMethod(method);
            var field = HarmonyLib.AccessTools.TypeByName(type)?.GetField(method);
            if (m == null && field != null) { Say(type + "." + method + " = " + (field.GetValue(null) is Array list ? list.Length + " item(s)" : field.GetValue(null))); return; }
            if (m == null) { Say("no " + type + "." + method + " loaded"); return; }
            var plant = Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).OrderBy(p => Vector3.Distance(p.transform.position, at)).FirstOrDefault();
            var args = m.GetParameters().Select(p => p.ParameterType == typeof(Vector3) ? at : p.ParameterType == typeof(float) ? (next < numbers.Length ? numbers[next++] : 1f) : (object)plant).ToArray();
            Say(type + "." + method + " = " + m.Invoke(null, args));
        }

        public void Frames(int n) { for (int i = 0; i < n; i++) Runtime.Frame(); }

        /// <summary>Changes a setting by its key, in whatever section it stands; the value is the rest of the line.</summary>
        public void Set(string keyAndValue)
        {
            var entry = Plugin.Config.Entries.FirstOrDefault(e => keyAndValue.StartsWith(e.Key + " "));
            if (entry == null) { Say("no setting called " + keyAndValue); return; }
            entry.SetSerializedValue(keyAndValue.Substring(entry.Key.Length + 1));
        }

        /// <summary>The game closes: the plug-in's OnDestroy runs.</summary>
        public void Quit() => Object.DestroyImmediate(Plugin.gameObject);
    }
}
