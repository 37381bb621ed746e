// Stand-in for the game's random events: the boss event under way, if any, and random events such
// as raids, each running for its duration around a point.
using UnityEngine;

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public string m_bossEvent;

    private void Awake() => instance = this;

    public string GetBossEvent() => string.IsNullOrEmpty(m_bossEvent) ? null : m_bossEvent;

    public float m_eventRange = 96f;
    private RandomEvent m_randomEvent;

    private void Update()
    {
        if (m_randomEvent != null && (m_randomEvent.m_time += Time.deltaTime) > m_randomEvent.m_duration) m_randomEvent = null;
    }

    /// <summary>Starts an event at a point.</summary>
    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        m_randomEvent = ev;
        if (ev != null) { ev.m_pos = pos; ev.m_time = 0f; }
    }

    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;
    /// <summary>The running event, if the local player is inside its area.</summary>
    public RandomEvent GetActiveEvent() => m_randomEvent != null && Player.m_localPlayer && IsInsideRandomEventArea(m_randomEvent, Player.m_localPlayer.transform.position) ? m_randomEvent : null;
    public bool IsInsideRandomEventArea(RandomEvent re, Vector3 position) => Utils.DistanceXZ(re.m_pos, position) < m_eventRange;
}

public class RandomEvent
{
    public string m_name = "";
    public string m_startMessage = "";
    public float m_duration = 60f;
    public float m_time;
    public Vector3 m_pos;
}
