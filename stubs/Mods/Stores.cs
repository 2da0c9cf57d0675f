// Stand-ins for two other mods' stores that the intake reaches by type name only: an item drawer
// and a pantry plate. Each takes one kind of item, the first one put in, up to its capacity, and
// keeps the kind and the count on its ZDO (the kind under the key its mod uses).
using UnityEngine;

namespace TordaVik.Stubs
{
    public abstract class LockedStore : MonoBehaviour
    {
        public int m_capacity = 100;
        protected abstract string ItemKey { get; }
        ZDO Zdo => GetComponent<ZNetView>()?.GetZDO();
        public string Item => Zdo?.GetString(ItemKey, "") ?? "";
        public int Count => Zdo?.GetInt("Amount") ?? 0;
        /// <summary>Takes as many of the item as fit; none of another kind.</summary>
        public int Take(string name, int amount)
        {
            if (Zdo == null || (Item != "" && Item != name)) return 0;
            int taken = Mathf.Min(amount, m_capacity - Count);
            if (taken <= 0) return 0;
            Zdo.Set(ItemKey, name);
            Zdo.Set("Amount", Count + taken);
            return taken;
        }
    }
}

namespace ItemDrawers.Game
{
    public class DrawerComponent : TordaVik.Stubs.LockedStore
    {
        protected override string ItemKey => "Prefab";
        public bool TryDepositExternally(string name, int amount, out int accepted) => (accepted = Take(name, amount)) > 0;
    }
}

namespace TigerPlates
{
    public class FoodMeta
    {
        public static FoodMeta From(ItemDrop.ItemData item) => new FoodMeta();
    }

    public class PantryCrate : TordaVik.Stubs.LockedStore
    {
        protected override string ItemKey => "lynx_pc_item";
        public int AcceptOwner(string name, int amount, FoodMeta meta) => Take(name, amount);
    }
}
