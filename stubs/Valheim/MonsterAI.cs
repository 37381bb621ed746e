// Stand-in for the game's creature brains: BaseAI runs on the owner of the creature's ZDO each
// frame; MonsterAI walks after its follow target, and a tamed creature that lost its target looks
// up the player whose name is saved in its ZDO.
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
        return true;
    }

    public void SetFollowTarget(GameObject go) => m_follow = go;
    public GameObject GetFollowTarget() => m_follow;
}
