// Stand-in for the game's creature minds: what a creature is after (BaseAI, MonsterAI, AnimalAI)
// and whether a tamed one is hungry (Tameable).
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public Character m_character;
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public bool m_alerted;

    protected virtual void Awake() => m_character = GetComponent<Character>();

    /// <summary>Creatures of other factions are enemies; animals and tamed creatures are nobody's.</summary>
    public bool IsEnemy(Character other) =>
        other && m_character && other.GetFaction() != m_character.GetFaction() && !m_character.IsTamed()
        && m_character.GetFaction() != Character.Faction.AnimalsVeg && other.GetFaction() != Character.Faction.AnimalsVeg;

    public bool IsAlerted() => m_alerted;
    public Character GetTargetCreature() => m_targetCreature;
    public StaticTarget GetStaticTarget() => m_targetStatic;
}

public class MonsterAI : BaseAI { }
public class AnimalAI : BaseAI { }

/// <summary>A structure that creatures can attack.</summary>
public class StaticTarget : MonoBehaviour { }

public class Tameable : MonoBehaviour
{
    public float m_fedDuration = 600f;
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public bool IsHungry() => m_nview && m_nview.IsValid()
        && (ZNet.instance.GetTime() - new System.DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding))).TotalSeconds > m_fedDuration;
}
