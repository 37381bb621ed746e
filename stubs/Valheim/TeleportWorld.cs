// Stand-in for the game's portals: a player who enters a portal is sent to another portal with the
// same tag and lands in front of it. The opening is the trigger collider on a child.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TeleportWorld : MonoBehaviour
{
    public float m_exitDistance = 1f;
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public string GetText() => m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag) : "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        TeleportWorld target = FindObjectsOfType<TeleportWorld>().FirstOrDefault(p => p != this && p.GetText() == GetText());
        if (!target) return;
        Transform exit = target.transform;
        player.TeleportTo(exit.position + exit.forward * m_exitDistance + Vector3.up, exit.rotation, true);
    }
}

public class TeleportWorldTrigger : MonoBehaviour
{
}
