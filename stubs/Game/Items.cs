// Stand-in for the game's items, pieces, crops and containers (global namespace): fields hold what
// the mod sets; inventories, trades and growth do the plain work the mod's patches hook.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy, Torch = 15, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft }
        public class SharedData
        {
            public string m_name = "", m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1, m_value;
            public float m_weight = 1f, m_maxDurability = 100f;
            public bool m_teleportable = true, m_canBeReparied = true;
            public PieceTable m_buildPieces;
            public Attack m_attack;
        }
        public SharedData m_shared = new SharedData();
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;
        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel;
        public float m_durability = 100f;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public ItemData Clone() { var c = (ItemData)MemberwiseClone(); c.m_customData = new Dictionary<string, string>(m_customData); return c; }
        public float GetMaxDurability() => m_shared.m_maxDurability;
    }
    public ItemData m_itemData = new ItemData();
    static List<ItemDrop> s_instances = new List<ItemDrop>();
    void Awake() => s_instances.Add(this);
    void OnDestroy() => s_instances.Remove(this);
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var go = item.m_dropPrefab != null ? Object.Instantiate(item.m_dropPrefab, position, rotation) : new GameObject(item.m_shared.m_name);
        var d = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        d.m_itemData = item.Clone(); d.m_itemData.m_stack = amount;
        go.transform.position = position;
        var z = go.GetComponent<ZNetView>()?.GetZDO();
        if (z != null) { z.Set("stack", amount); z.Set("dataCount", item.m_customData.Count); int n = 0; foreach (var kv in item.m_customData) { z.Set("data" + n, kv.Key); z.Set("data_" + n++, kv.Value); } }
        return d;
    }
    /// <summary>Reads back what DropItem saved on the dropped item's ZDO.</summary>
    public static void LoadFromZDO(ItemData item, ZDO z, int unused)
    {
        item.m_stack = z.GetInt("stack", item.m_stack);
        for (int n = 0; n < z.GetInt("dataCount"); n++) item.m_customData[z.GetString("data" + n)] = z.GetString("data_" + n);
    }
}

public class Attack { public float m_attackStamina = 10f; }

public class Inventory
{
    List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    readonly int m_width, m_height;
    /// <summary>
    /// The name and background are stored nowhere in this stub.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { m_width = w; m_height = h; }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    public void GetWornItems(List<ItemDrop.ItemData> into) => into.AddRange(m_inventory.Where(i => i.m_durability < i.GetMaxDurability()));
    /// <summary>
    /// topFirst is ignored here, and the search always runs row by row from the top-left slot.
    /// </summary>
    Vector2i FindEmptySlot(bool topFirst)
    {
        for (int y = 0; y < m_height; y++) for (int x = 0; x < m_width; x++)
            if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
    /// <summary>
    /// Never merges into an existing stack and checks no weight or stack size in this stub, while
    /// the game's inventory first fills matching stacks.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        var slot = FindEmptySlot(true);
        if (slot.x < 0) return false;
        item.m_gridPos = slot; m_inventory.Add(item); return true;
    }
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
    public void RemoveItem(string name, int amount)
    {
        foreach (var i in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = Math.Min(amount, i.m_stack); i.m_stack -= take; amount -= take;
            if (i.m_stack <= 0) m_inventory.Remove(i);
            if (amount <= 0) break;
        }
    }
    /// <summary>Writes each item as its prefab name, stack, slot, durability, quality and custom data.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab != null ? i.m_dropPrefab.name : ""); pkg.Write(i.m_stack); pkg.Write(i.m_gridPos.x); pkg.Write(i.m_gridPos.y);
            pkg.Write(i.m_durability); pkg.Write(i.m_quality); pkg.Write(i.m_variant); pkg.Write(i.m_worldLevel);
            pkg.Write(i.m_customData.Count); foreach (var kv in i.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
    }
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int n = pkg.ReadInt();
        for (int k = 0; k < n; k++)
        {
            var prefab = ObjectDB.instance?.GetItemPrefab(pkg.ReadString());
            var i = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemDrop.ItemData();
            i.m_dropPrefab = prefab; i.m_stack = pkg.ReadInt(); i.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            i.m_durability = pkg.ReadSingle(); i.m_quality = pkg.ReadInt(); i.m_variant = pkg.ReadInt(); i.m_worldLevel = pkg.ReadInt();
            int c = pkg.ReadInt(); for (int j = 0; j < c; j++) i.m_customData[pkg.ReadString()] = pkg.ReadString();
            m_inventory.Add(i);
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    void Awake() { instance = this; }
    public void CopyOtherDB(ObjectDB other) { m_items = new List<GameObject>(other.m_items); m_recipes = new List<Recipe>(other.m_recipes); }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class Recipe : Object
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation, m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public Skills.SkillType m_skill;
}

public class EffectList
{
    public class EffectData { public GameObject m_prefab; public bool m_enabled = true; }
    public EffectData[] m_effectPrefabs = new EffectData[0];
    /// <summary>
    /// Parent, scale and variant are ignored in this stub, and each enabled prefab is simply
    /// instantiated at the base position and rotation.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
        => m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab != null).Select(e => Object.Instantiate(e.m_prefab, basePos, baseRot)).ToArray();
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Max = 5, All = 100 }
    [Flags] public enum UsageTagFlags { None = 0 }
    [Serializable] public class Requirement { public ItemDrop m_resItem; public int m_amount = 1, m_amountPerLevel = 1; public bool m_recover = true; }
    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public EffectList m_placeEffect = new EffectList();
    public Heightmap.Biome m_onlyInBiome;
    public bool m_canBeRemoved = true, m_groundOnly, m_groundPiece, m_cultivatedGroundOnly, m_vegetationGroundOnly;
    public string FreeBuildKey() => "";
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_canRepair = true;
    public EffectList m_repairItemDoneEffects = new EffectList();
}

public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    public bool m_stack;
}

public class Plant : MonoBehaviour
{
    public enum Status { Healthy, NoSun, NotCultivated, WrongBiome, NoSpace, TooHot, TooCold }
    public string m_name = "";
    public float m_growRadius = 1f, m_growRadiusVines, m_growTime = 10f;
    public bool m_needCultivatedGround = true, m_destroyIfCantGrow;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    static int m_spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
    Status m_status;
    float m_planted = -1f, m_nextCheck;
    public Status GetStatus() => m_status;
    /// <summary>Once a second: the health pass, and once the grow time is up, growth.</summary>
    void Update()
    {
        var nv = GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid() || Time.time < m_nextCheck) return;
        m_nextCheck = Time.time + 1f;
        if (m_planted < 0f) m_planted = Time.time;
        UpdateHealth(Time.time - m_planted);
        if (Time.time - m_planted >= m_growTime) Grow();
    }
    /// <summary>Works out the status from the ground under the plant and the space around it.</summary>
    public void UpdateHealth(double timeSincePlanted)
    {
        var p = transform.position;
        var ground = Heightmap.FindHeightmap(p);
        m_status = m_needCultivatedGround && !ground.IsCultivated(p) ? Status.NotCultivated
            : (ground.GetBiome(p) & m_biome) == 0 ? Status.WrongBiome
            : !HaveGrowSpace() ? Status.NoSpace : Status.Healthy;
    }
    /// <summary>Nothing but the plant itself within its grow radius.</summary>
    bool HaveGrowSpace()
    {
        var hits = new Collider[8];
        int n = Physics.OverlapSphereNonAlloc(transform.position, m_growRadius, hits, m_spaceMask);
        for (int i = 0; i < n; i++) if (!hits[i].transform.IsChildOf(transform)) return false;
        return true;
    }
    /// <summary>Replaces the plant with its grown prefab; one that can't grow goes when m_destroyIfCantGrow says so.</summary>
    public GameObject Grow()
    {
        if (m_status != Status.Healthy)
        {
            if (m_destroyIfCantGrow) ZNetScene.instance.Destroy(gameObject);
            return null;
        }
        var grown = Object.Instantiate(m_grownPrefabs[0], transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
        return grown;
    }
}

public class Pickable : MonoBehaviour, Interactable, Hoverable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    bool m_picked;
    public ZDOID PickedBy;
    /// <summary>
    /// An empty Awake in this stub, while the game's pickable registers its pick RPC and reads its
    /// picked state from the ZDO here.
    /// </summary>
    void Awake() { }
    public bool Interact(Humanoid character, bool repeat, bool alt) { if (m_picked) return false; RPC_Pick(0, 0); return true; }
    /// <summary>The crop drops its item and is gone.</summary>
    void RPC_Pick(long sender, int bonus)
    {
        if (m_picked) return;
        m_picked = true;
        // Who picked it: the local player, which a dedicated server doesn't have.
        PickedBy = Player.m_localPlayer.GetZDOID();
        if (m_itemPrefab != null) ItemDrop.DropItem(m_itemPrefab.GetComponent<ItemDrop>().m_itemData, m_amount, transform.position + Vector3.up * 0.2f, Quaternion.identity);
        ZNetScene.instance.Destroy(gameObject);
    }
    public string GetHoverText() => m_itemPrefab != null ? m_itemPrefab.name : name;
    public string GetHoverName() => name;
}

public class DropTable { public List<DropData> m_drops = new List<DropData>(); public struct DropData { public GameObject m_item; public int m_stackMin, m_stackMax; } }

public class Container : MonoBehaviour, Interactable, Hoverable
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 4, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Private;
    public bool m_checkGuardStone, m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public ZNetView m_rootObjectOverride;
    public GameObject m_open, m_closed;
    public EffectList m_openEffects = new EffectList(), m_closeEffects = new EffectList();
    Inventory m_inventory;
    public bool Opened;
    byte[] m_saved = new byte[0];
    void Awake() { m_inventory = new Inventory(m_name, m_bkg, m_width, m_height); }
    public Inventory GetInventory() => m_inventory;
    /// <summary>Keeps the inventory and its ZDO (the root object's, when overridden) alike: new data there is loaded, a change here is saved.</summary>
    void Update()
    {
        var view = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        var stored = view.GetZDO().GetByteArray(ZDOVars.s_items) ?? new byte[0];
        if (!stored.SequenceEqual(m_saved)) { m_inventory = new Inventory(m_name, m_bkg, m_width, m_height); if (stored.Length > 0) m_inventory.Load(new ZPackage(stored)); m_saved = stored; return; }
        if (m_saved.Length == 0 && m_inventory.NrOfItems() == 0) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        var now = pkg.GetArray();
        if (!now.SequenceEqual(m_saved)) { view.GetZDO().Set(ZDOVars.s_items, now); m_saved = now; }
    }
    public string GetHoverText() => Localization.instance.Localize(m_name + (m_inventory != null && m_inventory.NrOfItems() == 0 ? " ( empty )" : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] Open");
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool hold, bool alt) { if (hold) return false; Opened = true; return true; }
}

public class Beehive : MonoBehaviour, Hoverable
{
    public Transform m_coverPoint;
    public float m_maxCover = 0.25f;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    bool CheckBiome() => (Heightmap.FindBiome(transform.position) & m_biome) != 0;
    bool HaveFreeSpace() { Cover.GetCoverForPoint(m_coverPoint != null ? m_coverPoint.position : transform.position, out float c, out bool roof); return c <= m_maxCover; }
    /// <summary>The hive's state from its two checks, as the game's hive shows it.</summary>
    public string GetHoverText() => "Beehive\n" + (!CheckBiome() ? "The bees don't like this biome" : !HaveFreeSpace() ? "The bees need more free space" : "The bees are content");
    public string GetHoverName() => "Beehive";
}

public class Windmill : MonoBehaviour, Hoverable
{
    public Transform m_propeller;
    float m_cover;
    void Update() => CheckCover();
    void CheckCover() => Cover.GetCoverForPoint(m_propeller != null ? m_propeller.position : transform.position, out m_cover, out bool roof);
    /// <summary>The wind's power, less the share the windmill's cover takes.</summary>
    public float GetPowerOutput() => EnvMan.instance.GetWindIntensity() * (1f - m_cover);
    public string GetHoverText() => "Windmill\npower " + GetPowerOutput().ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    public string GetHoverName() => "Windmill";
}

public class WearNTear : MonoBehaviour
{
    public GameObject m_new, m_worn, m_broken;
    public bool HaveRoof() => Cover.IsUnderRoof(transform.position);
}

public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }

public class Destructible : MonoBehaviour
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public int m_minToolTier;
    /// <summary>
    /// The total damage is taken off with no resistances and the object is destroyed with no drops,
    /// while the game's destructible applies resistances and spawns its drops and effects.
    /// </summary>
    public void Damage(HitData hit) { if (hit.m_toolTier < m_minToolTier) return; m_health -= hit.m_damage.GetTotalDamage(); if (m_health <= 0f) Object.Destroy(gameObject); }
}

public class TreeBase : Destructible { }
public class MineRock : Destructible { }
public class MineRock5 : Destructible { }
public class Vine : MonoBehaviour { }
public class SoftReferencePrefabSpawner : MonoBehaviour { }

public class Trader : MonoBehaviour
{
    public class TradeItem { public ItemDrop m_prefab; public int m_stack = 1, m_price = 1; public string m_requiredGlobalKey = ""; }
    public List<TradeItem> m_items = new List<TradeItem>();
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    Trader.TradeItem m_selectedItem;
    public Trader m_trader;
    void Awake() { instance = this; }
    public void Select(Trader.TradeItem item) => m_selectedItem = item;
    /// <summary>Puts the selected trade item into the local player's inventory for its price in coins.</summary>
    void BuySelectedItem()
    {
        var p = Player.m_localPlayer;
        if (m_selectedItem == null || p == null) return;
        string coins = ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        if (p.GetInventory().CountItems(coins) < m_selectedItem.m_price) { p.Message(MessageHud.MessageType.Center, "$msg_notenoughcoins"); return; }
        p.GetInventory().RemoveItem(coins, m_selectedItem.m_price);
        var item = m_selectedItem.m_prefab.m_itemData.Clone();
        item.m_dropPrefab = m_selectedItem.m_prefab.gameObject; item.m_stack = m_selectedItem.m_stack;
        p.GetInventory().AddItem(item);
    }
    public void Buy() => BuySelectedItem();
}

public class Room : MonoBehaviour { public Vector3Int m_size; public bool m_entrance; }
public class RoomConnection : MonoBehaviour { }
