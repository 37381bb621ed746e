// Stand-in for the game's random events: the boss event under way, if any.
using UnityEngine;

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public string m_bossEvent;

    private void Awake() => instance = this;

    public string GetBossEvent() => string.IsNullOrEmpty(m_bossEvent) ? null : m_bossEvent;
}
