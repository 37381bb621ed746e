// Stand-in for the game's items: ItemDrop (an item lying in the world, with its ItemData) and
// Inventory (a grid of item stacks).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public bool Equals(Vector2i other) => this == other;
    public override bool Equals(object obj) => obj is Vector2i v && this == v;
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => $"({x}, {y})";
}

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemData = m_itemData.Clone();
        m_itemData.m_dropPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        s_instances.Add(this);
        if (m_nview && m_nview.IsValid() && m_nview.GetZDO().DataRevision > 0) Load();
        else if (m_nview && m_nview.IsValid()) SaveToZDO(m_itemData, m_nview.GetZDO());
    }

    private void OnDestroy() => s_instances.Remove(this);

    public static void OnCreateNew(ItemDrop item, bool fromInventory = false) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        if (m_nview && m_nview.IsValid()) LoadFromZDO(m_itemData, m_nview.GetZDO());
    }

    public void Save()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) SaveToZDO(m_itemData, m_nview.GetZDO());
    }

    public bool IsPiece() => GetComponent<Piece>() != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanPickup(bool autoPickupDelay = true) => m_nview && m_nview.IsValid();

    /// <summary>version: the item data format; -1 writes the current one, the only one the stand-in has.</summary>
    public static void SaveToZDO(ItemData item, ZDO zdo, int version = -1)
    {
        zdo.Set("stack", item.m_stack);
        zdo.Set("durability", item.m_durability);
        zdo.Set("quality", item.m_quality);
        zdo.Set("variant", item.m_variant);
        zdo.Set("crafterID", item.m_crafterID);
        zdo.Set("crafterName", item.m_crafterName);
        zdo.Set("worldLevel", item.m_worldLevel);
        zdo.Set("pickedUp", item.m_pickedUp);
        zdo.Set("dataCount", item.m_customData.Count);
        int i = 0;
        foreach (var pair in item.m_customData)
        {
            zdo.Set("data_" + i, pair.Key);
            zdo.Set("data__" + i++, pair.Value);
        }
        var blob = new ZPackage();
        blob.Write(item.m_stack); blob.Write(item.m_durability); blob.Write(item.m_quality); blob.Write(item.m_variant); blob.Write(item.m_crafterID);
        blob.Write(item.m_crafterName); blob.Write(item.m_worldLevel); blob.Write(item.m_pickedUp); blob.Write(item.m_cheated);
        foreach (var pair in item.m_customData) { blob.Write(pair.Key); blob.Write(pair.Value); }
        zdo.Set("itemData", blob.GetArray());
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo)
    {
        item.m_stack = zdo.GetInt("stack", item.m_stack);
        item.m_durability = zdo.GetFloat("durability", item.m_durability);
        item.m_quality = zdo.GetInt("quality", item.m_quality);
        item.m_variant = zdo.GetInt("variant", item.m_variant);
        item.m_crafterID = zdo.GetLong("crafterID", item.m_crafterID);
        item.m_crafterName = zdo.GetString("crafterName", item.m_crafterName);
        item.m_worldLevel = zdo.GetInt("worldLevel", item.m_worldLevel);
        item.m_pickedUp = zdo.GetBool("pickedUp", item.m_pickedUp);
        item.m_customData.Clear();
        int count = zdo.GetInt("dataCount");
        for (int i = 0; i < count; i++) item.m_customData[zdo.GetString("data_" + i)] = zdo.GetString("data__" + i);
    }

    /// <summary>Drops a stack of the item into the world.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetWeight() => m_shared.m_weight * m_stack;
        public bool IsEquipable() => m_shared.m_itemType >= ItemType.OneHandedWeapon && m_shared.m_itemType != ItemType.Material
            && m_shared.m_itemType != ItemType.Consumable && m_shared.m_itemType != ItemType.Trophy;
        public override string ToString() => $"{m_shared.m_name} x{m_stack}";

        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16,
            Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24,
        }

        /// <summary>Set on an item that a cheat made; carrying one counts against achievements.</summary>
        public bool m_cheated;
    }

    public class SharedData
    {
        public string m_name = "";
        public string m_description = "";
        public ItemData.ItemType m_itemType = ItemData.ItemType.Material;
        public int m_maxStackSize = 1;
        public int m_maxQuality = 1;
        public float m_maxDurability = 100f;
        public float m_weight = 1f;
        public bool m_teleportable = true;
        public int m_value;
        public Sprite[] m_icons = Array.Empty<Sprite>();
        public Skills.SkillType m_skillType;
        public int m_toolTier;
    }

    private void Start()
    {
        InvokeRepeating(nameof(SlowUpdate), 1f, 1f);
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) AutoStackItems();
    }

    /// <summary>Once a second the owner records where the drop lies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SlowUpdate()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().SetPosition(transform.position);
    }

    /// <summary>When a drop lands, the drops of the same item lying within 2 m merge into it while its stack has room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AutoStackItems()
    {
        foreach (ItemDrop other in s_instances.ToList())
        {
            if (other == this || !other || !other.m_nview || !other.m_nview.IsOwner() || Utils.GetPrefabName(other.gameObject) != Utils.GetPrefabName(gameObject)
                || other.m_itemData.m_quality != m_itemData.m_quality || m_itemData.m_stack + other.m_itemData.m_stack > m_itemData.m_shared.m_maxStackSize
                || Vector3.Distance(other.transform.position, transform.position) > 2f) continue;
            m_itemData.m_stack += other.m_itemData.m_stack;
            other.m_nview.Destroy();
            Save();
        }
    }
}

public class Inventory
{
    public string m_name;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public string GetName() => m_name;
    public int NrOfItems() => m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int CountItems(string name, int quality = -1) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);
    public bool HaveItem(string name) => m_inventory.Any(i => i.m_shared.m_name == name);
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => GetEmptySlots() > 0;
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());

    public Vector2i FindEmptySlot(bool topFirst = true)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    /// <summary>Room for the stack: partial stacks of the same item first, then empty slots.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = m_inventory.Where(i => Stacks(i, item)).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);
        return room + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int remaining = item.m_stack;
        foreach (ItemDrop.ItemData existing in m_inventory.Where(i => Stacks(i, item)).ToList())
        {
            int moved = Math.Min(remaining, existing.m_shared.m_maxStackSize - existing.m_stack);
            existing.m_stack += moved;
            remaining -= moved;
        }
        while (remaining > 0)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = Math.Min(remaining, item.m_shared.m_maxStackSize);
            copy.m_gridPos = FindEmptySlot();
            m_inventory.Add(copy);
            remaining -= copy.m_stack;
        }
        Changed();
        return true;
    }

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item) ? m_inventory.LastOrDefault(i => i.m_shared.m_name == item.m_shared.m_name) : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack == 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    public void Changed() => Changed(true, true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed(bool updateWeight, bool updateSlots) => m_onChanged?.Invoke();

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_stack < a.m_shared.m_maxStackSize && a.m_shared.m_maxStackSize > 1;

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
            pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            item.m_worldLevel = pkg.ReadInt();
            item.m_pickedUp = pkg.ReadBool();
            int data = pkg.ReadInt();
            for (int d = 0; d < data; d++) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            m_inventory.Add(item);
        }
        Changed(false, false);
    }
}
