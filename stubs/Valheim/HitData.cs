// Stand-in for the game's hits: the damage a hit deals, by type, and where it landed.
using UnityEngine;

public struct DamageTypes
{
    public float m_damage, m_pickaxe, m_chop;
    public float GetTotalDamage() => m_damage + m_pickaxe + m_chop;
}

public class HitData
{
    public DamageTypes m_damage;
    public Vector3 m_point;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}
