// Stand-in for the game's building parts: wear and health (WearNTear) and portals that pair with
// another portal of the same tag (TeleportWorld).
using System.Linq;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public float GetHealthPercentage() => m_nview && m_nview.IsValid() ? Mathf.Clamp01(m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health) : 1f;

    /// <summary>Takes a hit; at no health left the part breaks.</summary>
    public void Damage(HitData hit)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) m_nview.Destroy();
    }
}

public class TeleportWorld : MonoBehaviour
{
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public string GetText() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString("tag") : "";
    public void SetText(string text) { if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set("tag", text); }

    public bool HaveTarget() => m_nview && m_nview.IsValid()
        && ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)) != null;

    /// <summary>Pairs with another unpaired portal of the same tag.</summary>
    private void Update()
    {
        if (!m_nview || !m_nview.IsOwner() || HaveTarget() || GetText() == "") return;
        TeleportWorld other = FindObjectsOfType<TeleportWorld>().FirstOrDefault(p => p != this && !p.HaveTarget() && p.GetText() == GetText());
        if (!other) return;
        m_nview.GetZDO().SetConnection(ZDOExtraData.ConnectionType.Portal, other.m_nview.GetZDO().m_uid);
        other.m_nview.GetZDO().SetConnection(ZDOExtraData.ConnectionType.Portal, m_nview.GetZDO().m_uid);
    }
}
