// Stand-in for the game's weather and world events: the wind and the current environment (EnvMan),
// and random events such as raids (RandEventSystem), each running for its duration around a point.
using UnityEngine;

public class EnvSetup
{
    public string m_name = "Clear";
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public Vector3 m_windDir = Vector3.forward;
    public float m_windIntensity = 0.5f;
    public EnvSetup m_currentEnv = new EnvSetup();

    private void Awake() => instance = this;

    public Vector3 GetWindDir() => m_windDir;
    public float GetWindIntensity() => m_windIntensity;
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
}

public class RandomEvent
{
    public string m_name = "";
    public string m_startMessage = "";
    public float m_duration = 60f;
    public float m_time;
    public Vector3 m_pos;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public float m_eventRange = 96f;
    private RandomEvent m_randomEvent;

    private void Awake() => instance = this;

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
