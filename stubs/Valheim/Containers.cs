// Stand-in for the game's storage: Container (a chest whose inventory lives in its ZDO, opened by
// one player at a time, with quick stacking), carts and tombstones, and the inventory and item
// calls that storage and stations use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A cart; the chest on it moves with it.</summary>
public class Vagon : MonoBehaviour
{
    public bool m_inUse;
    public bool InUse() => m_inUse;
}

/// <summary>The grave a dead player's items lie in.</summary>
public class TombStone : MonoBehaviour
{
    public ZNetView m_nview;
    /// <summary>The text shown over the grave: the name of the character who died there.</summary>
    public string m_text = "";

    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => m_text = GetOwnerName();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string ownerName, long owner)
    {
        m_nview.GetZDO().Set(ZDOVars.s_owner, owner);
        m_nview.GetZDO().Set("ownerName", ownerName);
        m_text = ownerName;
    }

    public long GetOwner() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner) : 0L;
    public string GetOwnerName() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString("ownerName") : "";
}

public partial class Inventory
{
    public bool ContainsItemByName(string name) => m_inventory.Any(i => i.m_shared.m_name == name);

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public void SetHeight(int height) => m_height = height;

    /// <summary>Puts amount of the item at slot (x, y): an empty slot or a stack of the same item with room.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool isSwap = false)
    {
        amount = Math.Min(amount, item.m_stack);
        if (amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at != null)
        {
            if (at.m_shared.m_name != item.m_shared.m_name || at.m_quality != item.m_quality || at.m_shared.m_maxStackSize - at.m_stack < amount) return false;
            at.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        Changed();
        return true;
    }

    /// <summary>Adds a saved item as it was stored; the stack is held to the item's stack limit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(int prefabHash, int stack, float durability, int x, int y, bool equipped, int quality, int variant,
        long crafterID, string crafterName, Dictionary<string, string> customData, int worldLevel, bool pickedUp, bool cheated)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabHash);
        if (!prefab) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, item.m_shared.m_maxStackSize);
        item.m_durability = durability;
        item.m_gridPos = new Vector2i(x, y);
        item.m_equipped = equipped;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_customData = new Dictionary<string, string>(customData);
        item.m_worldLevel = worldLevel;
        item.m_pickedUp = pickedUp;
        item.m_cheated = cheated;
        m_inventory.Add(item);
        return item;
    }

    /// <summary>Whether any stack that would pay for the requirements is marked as cheated.</summary>
    public bool ItemCheated(Piece.Requirement[] requirements, int qualityLevel, bool matchWorldLevel = true) =>
        requirements.Where(r => r != null && r.m_resItem).Any(r => m_inventory.Any(i => i.m_cheated && i.m_shared.m_name == r.m_resItem.m_itemData.m_shared.m_name));

    /// <summary>Moves the whole stack here from the other inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!fromInventory.ContainsItem(item) || !CanAddItem(item)) return;
        AddItem(item.Clone());
        fromInventory.RemoveItem(item);
    }
}

public partial class ItemDrop
{
    /// <summary>The stand-in world has no tar pits.</summary>
    public bool InTar() => false;

    /// <summary>Takes one item off the drop; the last one removes it from the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveOne()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || m_itemData.m_stack <= 0) return false;
        if (--m_itemData.m_stack <= 0) m_nview.Destroy();
        else Save();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetQuality(int quality)
    {
        m_itemData.m_quality = quality;
        Save();
    }

    public partial class ItemData
    {
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        public bool IsSameType(ItemData other) => other != null && m_shared.m_name == other.m_shared.m_name && m_worldLevel == other.m_worldLevel;

    public partial class SharedData
    {
        public float m_food;
        public float m_foodStamina;
        public float m_foodEitr;
        public float m_foodBurnTime = 1800f;
        public bool m_useDurability;
        public bool m_questItem;
        public string m_dlc = "";

        public SharedData Clone() => (SharedData)MemberwiseClone();
    }
    }
}
