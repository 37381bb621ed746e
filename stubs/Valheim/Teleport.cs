// Stand-in for the game's portals and dungeon doors. TeleportWorld is a portal: it is linked to
// another portal with the same tag and sends a player there. TeleportWorldTrigger is the portal's
// entry volume. Teleport is a dungeon entrance or exit that sends the player to its target point.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TeleportWorld : MonoBehaviour
{
    public static readonly List<TeleportWorld> s_portals = new List<TeleportWorld>();
    public ZNetView m_nview;
    public bool m_allowAllItems;
    public float m_exitDistance = 1f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_portals.Add(this);
    }

    private void OnDestroy() => s_portals.Remove(this);

    public string GetText() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString("tag") : "";
    public void SetText(string tag) { if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set("tag", tag); }

    private TeleportWorld Target() => s_portals.FirstOrDefault(p => p && p != this && p.GetText() == GetText());

    public bool TargetFound() => Target() != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => "Portal \"" + GetText() + "\"" + (TargetFound() ? "" : " (no destination)");

    /// <summary>Sends the player out of the linked portal, unless it carries items that may not pass.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        TeleportWorld target = Target();
        if (target == null || !m_allowAllItems && !player.GetInventory().IsTeleportable(false)) return;
        Transform exit = target.transform;
        player.TeleportTo(exit.position + exit.forward * m_exitDistance, exit.rotation, true);
    }

    /// <summary>Linked: its ZDO points at a live portal, as the game links portals of the same tag.</summary>
    public bool HaveTarget() => m_nview && m_nview.IsValid()
        && ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)) != null;

    private void Update()
    {
        if (!m_nview || !m_nview.IsOwner()) return;
        TeleportWorld target = Target();
        ZDOID link = target ? target.m_nview.GetZDO().m_uid : ZDOID.None;
        if (m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != link) m_nview.GetZDO().SetConnection(ZDOExtraData.ConnectionType.Portal, link);
    }
}

public class TeleportWorldTrigger : MonoBehaviour { }

public class Teleport : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "$location_enter";
    public GameObject m_targetPoint;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_hoverText;
    public string GetHoverName() => "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPoint == null || !(character is Player player)) return false;
        return player.TeleportTo(m_targetPoint.transform.position, m_targetPoint.transform.rotation, false);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
