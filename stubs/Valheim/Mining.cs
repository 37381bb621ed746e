// Stand-in for the game's rocks and other destructible objects: Destructible (one health, may
// leave another object behind), MineRock5 and MineRock (sections, each with its own health).
// The hit handlers keep the shapes that the game's own code has.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Destructible : MonoBehaviour
{
    public float m_health = 10f;
    public GameObject m_spawnWhenDestroyed;
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>A hit on the owner; at no health left the object is destroyed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy(hit);
    }

    /// <summary>Leaves what the object spawns when destroyed, pushed by the hit, and removes the object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hit)
    {
        if (m_spawnWhenDestroyed)
        {
            GameObject spawned = Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
            ZNetView view = spawned.GetComponent<ZNetView>();
            if (view && view.IsValid()) view.GetZDO().SetOwner(ZNet.GetUID());
            if (hit != null)
                foreach (Rigidbody body in spawned.GetComponentsInChildren<Rigidbody>()) body.AddForce((spawned.transform.position - hit.m_point).normalized, ForceMode.VelocityChange);
        }
        m_nview.Destroy();
    }
}

public class MineRock5 : MonoBehaviour
{
    public int m_areaCount = 3;
    public float m_health = 50f;
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public float GetAreaHealth(int index) => m_nview.GetZDO().GetFloat("Health" + index, m_health);

    /// <summary>A hit on one section; the rock goes once every section is mined out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DamageArea(int hitAreaIndex, HitData hit)
    {
        if (hitAreaIndex < 0 || hitAreaIndex >= m_areaCount || GetAreaHealth(hitAreaIndex) <= 0f) return false;
        float health = GetAreaHealth(hitAreaIndex) - hit.GetTotalDamage();
        m_nview.GetZDO().Set("Health" + hitAreaIndex, health);
        if (health > 0f) return false;
        if (AllDestroyed()) { m_nview.Destroy(); }
        return true;
    }

    public bool AllDestroyed()
    {
        for (int i = 0; i < m_areaCount; i++) if (GetAreaHealth(i) > 0f) return false;
        return true;
    }
}

public class MineRock : MonoBehaviour
{
    public int m_areaCount = 2;
    public float m_health = 30f;
    public bool m_removeWhenDestroyed = true;
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public float GetAreaHealth(int index) => m_nview.GetZDO().GetFloat("Health" + index, m_health);

    /// <summary>A hit on one section; the rock goes once every section is mined out, if it is one that goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        if (hitAreaIndex < 0 || hitAreaIndex >= m_areaCount) return;
        float health = GetAreaHealth(hitAreaIndex) - hit.GetTotalDamage();
        m_nview.GetZDO().Set("Health" + hitAreaIndex, health);
        if (health > 0f) return;
        if (m_removeWhenDestroyed && AllDestroyed()) m_nview.Destroy();
    }

    public bool AllDestroyed()
    {
        for (int i = 0; i < m_areaCount; i++) if (GetAreaHealth(i) > 0f) return false;
        return true;
    }
}
