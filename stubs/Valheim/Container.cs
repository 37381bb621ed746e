// Stand-in for the game's containers: an inventory that a player opens (the ZDO marks it in use),
// unless it is private and the player is not the one who built it.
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

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;
    public bool CheckAccess(long playerID) => m_privacy != PrivacySetting.Private || m_piece && m_piece.GetCreator() == playerID;
    public bool IsInUse() => m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_inUse);
    public void SetInUse(bool inUse) { if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse); }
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
}
