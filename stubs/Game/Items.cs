// Stand-in for the game's items: the item database, recipes and crafting stations, dropped items
// and the inventory.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    private readonly Dictionary<int, GameObject> m_itemByHash = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; UpdateRegisters(); }

    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items) if (item) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => m_itemByHash.GetValueOrDefault(name.GetStableHashCode());
}

public sealed class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public sealed class Piece : MonoBehaviour
{
    public sealed class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public sealed class CraftingStation : MonoBehaviour
{
    internal static readonly List<CraftingStation> all = new();
    public string m_name = "";
    private void Awake() => all.Add(this);
    private void OnDestroy() => all.Remove(this);
    public static bool Exists(string stationName) => all.Any(s => s && s.m_name == stationName);
}

public sealed class ItemDrop : MonoBehaviour
{
    internal static readonly List<ItemDrop> instances = new();
    public ItemData m_itemData = new();
    public bool m_autoPickup = true;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        instances.Add(this);
        if (m_nview && m_nview.IsOwner()) Save();
    }

    private void OnDestroy() => instances.Remove(this);
    internal override Object Clone() { var copy = (ItemDrop)base.Clone(); copy.m_itemData = m_itemData.Clone(); return copy; }

    public void Save() => m_nview.GetZDO().Set("stack", m_itemData.m_stack);
    public void Load() => m_itemData.m_stack = (int)m_nview.GetZDO().GetLong("stack", m_itemData.m_stack);
    /// <summary>
    /// The autoPickupDelay argument is ignored here, so a drop can be picked up as soon as it has a
    /// ZDO, while the game waits a moment after a drop spawns.
    /// </summary>
    public bool CanPickup(bool autoPickupDelay = true) => m_nview && m_nview.IsValid();
    public void RequestOwn() { if (!m_nview.IsOwner()) m_nview.ClaimOwnership(); }

    /// <summary>Takes one from the stack; the last one takes the drop away. Only the owner may.</summary>
    public bool RemoveOne()
    {
        if (!CanPickup() || !m_nview.IsOwner()) return false;
        if (--m_itemData.m_stack <= 0) Destroy(gameObject);
        else Save();
        return true;
    }

    /// <summary>Called when a player has dropped this item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerDrop() { }

    /// <summary>Merges this drop into another of the same item lying within 4 m.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoStackItems()
    {
        var other = instances.FirstOrDefault(d => d && d != this && d.m_itemData.m_shared == m_itemData.m_shared &&
            Vector3.Distance(d.transform.position, transform.position) <= 4 && d.m_itemData.m_stack + m_itemData.m_stack <= m_itemData.m_shared.m_maxStackSize);
        if (other == null) return;
        other.m_itemData.m_stack += m_itemData.m_stack;
        other.Save();
        Destroy(gameObject);
    }

    public sealed class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new();
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public enum ItemType { None, Material, Consumable, OneHandedWeapon, TwoHandedWeapon, Tool }

        public sealed class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public float m_weight = 1;
            public int m_maxQuality = 1;
            public bool m_autoStack = true;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_maxDurability = 100;
            public float m_useDurabilityDrain = 1;
            public float m_attackStamina = 10;
            public HitData.DamageTypes m_damages;
        }
    }
}

/// <summary>
/// This inventory has no grid and no size limit, so AddItem always takes the whole amount, unlike
/// the game's inventory, which fills a fixed grid.
/// </summary>
public sealed class Inventory
{
    private readonly List<ItemDrop.ItemData> items = new();
    public List<ItemDrop.ItemData> GetAllItems() => items;
    public bool ContainsItem(ItemDrop.ItemData item) => items.Contains(item);
    public int CountItems(string name) => items.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    /// <summary>Adds the amount of a prefab's item, topping up stacks of it before starting new ones.</summary>
    public void AddItem(GameObject prefab, int amount)
    {
        var template = prefab.GetComponent<ItemDrop>().m_itemData;
        while (amount > 0)
        {
            var stack = items.FirstOrDefault(i => i.m_shared == template.m_shared && i.m_stack < i.m_shared.m_maxStackSize);
            if (stack == null)
            {
                stack = template.Clone();
                stack.m_stack = 0;
                stack.m_dropPrefab = prefab;
                stack.m_durability = template.m_shared.m_maxDurability;
                items.Add(stack);
            }
            int added = System.Math.Min(amount, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += added;
            amount -= added;
        }
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!items.Contains(item) || item.m_stack < amount) return false;
        item.m_stack -= amount;
        if (item.m_stack == 0) items.Remove(item);
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in items.Where(i => i.m_shared.m_name == name).ToArray())
        {
            int taken = System.Math.Min(amount, item.m_stack);
            RemoveItem(item, taken);
            amount -= taken;
        }
    }
}
