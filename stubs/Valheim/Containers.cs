// Stand-in for the game's storage: Container (a chest whose inventory lives in its ZDO, opened by
// one player at a time, with quick stacking), wards (PrivateArea), carts and tombstones, and the
// inventory and item calls that storage and stations use.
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
public class TombStone : MonoBehaviour { }

/// <summary>A ward: inside its radius only its builder and the players it permits may use things.</summary>
public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public bool m_enabledByDefault = true;
    public List<long> m_permitted = new List<long>();
    public Piece m_piece;

    private void Awake() { m_piece = GetComponent<Piece>(); m_allAreas.Add(this); }
    private void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_enabledByDefault;
    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;
    public bool IsPermitted(long playerID) => m_permitted.Contains(playerID);

    /// <summary>Whether the local player may act at the point: no enabled ward there, or one that lets them.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        Player player = Player.m_localPlayer;
        long id = player ? player.GetPlayerID() : 0L;
        bool inside = false;
        foreach (PrivateArea area in m_allAreas.Where(a => a && a.IsEnabled() && a.IsInside(point, radius)))
        {
            inside = true;
            if (area.m_piece && area.m_piece.GetCreator() == id || area.IsPermitted(id)) return true;
        }
        if (inside && flash && player) player.Message(MessageHud.MessageType.Center, "$msg_privatezone");
        return !inside;
    }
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
    private void Start() => InvokeRepeating(nameof(SlowUpdate), 1f, 1f);

    /// <summary>The drop's once-a-second upkeep: a drop that another peer owns reloads its data.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SlowUpdate()
    {
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) Load();
    }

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
        public bool m_cheated;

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
        public Skills.SkillType m_skillType;

        public SharedData Clone() => (SharedData)MemberwiseClone();
    }
    }
}
