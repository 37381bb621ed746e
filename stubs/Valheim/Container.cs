// Stand-in for the game's containers: an inventory that a player opens (the ZDO marks it in use),
// unless it is private and the player is not the one who built it. The inventory lives in the
// ZDO; the owner grants quick stacking into it.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public int m_width = 4;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public ZNetView m_nview;
    public Piece m_piece;
    public Inventory m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        if (m_rootObjectOverride) m_nview = m_rootObjectOverride;
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_inventory.m_onChanged = OnContainerChanged;
        m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
        Load();
    }

    public Inventory GetInventory() => m_inventory;
    public bool CheckAccess(long playerID) => m_privacy != PrivacySetting.Private || m_piece && m_piece.GetCreator() == playerID;
    public bool IsInUse() => m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) != 0;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse) { if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0); }
    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player)) return false;
        if (!CheckAccess(player.GetPlayerID()))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        SetInUse(true);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public bool m_checkGuardStone = true;
    public bool m_autoDestroyEmpty;
    public Vagon m_wagon;
    public ZNetView m_rootObjectOverride;
    private uint m_lastRevision = uint.MaxValue;
    private byte[] m_lastItems;
    private bool m_loading;

    private void Update()
    {
        if (m_nview && m_nview.IsValid()) CheckForChanges();
    }

    public bool IsOwner() => m_nview && m_nview.IsOwner();

    /// <summary>Reads the inventory from the ZDO when it changed and its stored items are not the ones last read or
    /// written (an in-use flag alone keeps the item objects); true when it read them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return false;
        m_lastRevision = zdo.DataRevision;
        byte[] items = zdo.GetByteArray(ZDOVars.s_items);
        if (items == m_lastItems) return false;
        m_loading = true;
        try { if (items != null) m_inventory.Load(new ZPackage(items)); }
        finally { m_loading = false; }
        m_lastItems = items;
        return true;
    }

    /// <summary>Writes the inventory into the ZDO.</summary>
    public void Save()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_lastItems = pkg.GetArray();
        m_nview.GetZDO().Set(ZDOVars.s_items, m_lastItems);
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    private void OnContainerChanged()
    {
        if (!m_loading && IsOwner()) Save();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckForChanges()
    {
        if (m_nview.IsValid()) Load();
    }

    /// <summary>Quick stack: the player asks the owner, who grants it when nobody has the chest open.</summary>
    public void StackAll(Player player) => m_nview.InvokeRPC("RPC_RequestStack", player.GetPlayerID());

    private void RPC_RequestStack(long uid, long playerID)
    {
        if (m_nview.IsOwner()) m_nview.InvokeRPC(uid, "RPC_StackResponse", !IsInUse() && CheckAccess(playerID));
    }

    /// <summary>Granted: the player's stacks of items the chest already holds move into it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_StackResponse(long uid, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (!granted || !player) return;
        Inventory from = player.GetInventory();
        foreach (ItemDrop.ItemData item in from.GetAllItems().ToList())
            if (!item.m_equipped && m_inventory.ContainsItemByName(item.m_shared.m_name) && m_inventory.CanAddItem(item))
            {
                m_inventory.AddItem(item.Clone());
                from.RemoveItem(item);
            }
    }
}
