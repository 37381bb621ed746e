// Stand-in for the game's creature brains: BaseAI runs on the owner of the creature's ZDO each
// frame; MonsterAI walks after its follow target, and a tamed creature that lost its target looks
// up the player whose name is saved in its ZDO. A hungry creature walks to food lying near and
// eats it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_runSpeed = 5f;
    public float m_randomMoveRange = 10f;
    public ZNetView m_nview;
    public Character m_character;
    public bool m_patrol;
    public Vector3 m_patrolPoint;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    private void Update()
    {
        if (m_nview && m_nview.IsOwner()) UpdateAI(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt) => true;

    public void SetPatrolPoint() => SetPatrolPoint(transform.position);

    public void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true;
        m_patrolPoint = point;
    }

    /// <summary>Runs towards the object until 3 m from it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Follow(GameObject go, float dt)
    {
        Vector3 to = go.transform.position - transform.position;
        float distance = to.magnitude;
        if (distance > 3f) transform.position += to / distance * Mathf.Min(m_runSpeed * dt, distance - 3f);
    }

    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public bool m_alerted;

    /// <summary>Creatures of other factions are enemies; animals and tamed creatures are nobody's.</summary>
    public bool IsEnemy(Character other) =>
        other && m_character && other.GetFaction() != m_character.GetFaction() && !m_character.IsTamed()
        && m_character.GetFaction() != Character.Faction.AnimalsVeg && other.GetFaction() != Character.Faction.AnimalsVeg;

    public bool IsAlerted() => m_alerted;
    public Character GetTargetCreature() => m_targetCreature;
    public StaticTarget GetStaticTarget() => m_targetStatic;
}

public class MonsterAI : BaseAI
{
    public GameObject m_follow;

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        string name = m_follow ? "" : m_nview.GetZDO().GetString(ZDOVars.s_follow);
        if (name.Length > 0) m_follow = Player.GetAllPlayers().Find(p => p.GetPlayerName() == name)?.gameObject;
        if (m_follow) Follow(m_follow, dt);
        UpdateConsumeItem(m_character as Humanoid, dt);
        return true;
    }

    public void SetFollowTarget(GameObject go) => m_follow = go;
    public GameObject GetFollowTarget() => m_follow;

    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeSearchRange = 5f;
    public float m_consumeRange = 1f;
    public bool m_alerted;
    public Action<ItemDrop> m_onConsumedItem;
    private ItemDrop m_consumeTarget;
    private float m_consumeSearchTimer;

    public bool IsAlerted() => m_alerted;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop FindClosestConsumableItem(float maxRange) =>
        ItemDrop.s_instances.Where(d => d && d.CanPickup() && m_consumeItems.Any(c => c && c.m_itemData.m_shared.m_name == d.m_itemData.m_shared.m_name)
                                        && Vector3.Distance(d.transform.position, transform.position) < maxRange)
            .OrderBy(d => Vector3.Distance(d.transform.position, transform.position)).FirstOrDefault();

    /// <summary>A hungry creature looks for food once a second, walks to it and eats one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateConsumeItem(Humanoid humanoid, float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0) return false;
        m_consumeSearchTimer += dt;
        if (m_consumeSearchTimer > 1f)
        {
            m_consumeSearchTimer = 0f;
            Tameable tameable = GetComponent<Tameable>();
            if (tameable && !tameable.IsHungry()) return false;
            m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange);
        }
        if (!m_consumeTarget) return false;
        if (Vector3.Distance(transform.position, m_consumeTarget.transform.position) > m_consumeRange)
        {
            transform.position = Vector3.MoveTowards(transform.position, m_consumeTarget.transform.position, m_runSpeed * dt);
            return true;
        }
        if (m_consumeTarget.RemoveOne()) m_onConsumedItem?.Invoke(m_consumeTarget);
        m_consumeTarget = null;
        return true;
    }
}
