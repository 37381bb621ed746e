// Stand-in for the game's chat: the texts shown in the world (talk, shouts, map pings), each for
// m_worldTextTTL seconds; a player's new ping replaces their previous one.
using System.Collections.Generic;
using UnityEngine;

public class Talker
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

public class Chat : MonoBehaviour
{
    public class WorldTextInstance
    {
        public long m_talkerID;
        public string m_name;
        public Talker.Type m_type;
        public Vector3 m_position;
        public string m_text;
        public float m_timer;
    }

    public static Chat instance;
    public float m_worldTextTTL = 10f;
    public List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    private void Awake() => instance = this;

    private void Update()
    {
        foreach (WorldTextInstance text in m_worldTexts) text.m_timer += Time.deltaTime;
        m_worldTexts.RemoveAll(t => t.m_timer > m_worldTextTTL);
    }

    /// <summary>The local player pings a point on the map for everyone.</summary>
    public void SendPing(Vector3 position)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        m_worldTexts.RemoveAll(t => t.m_talkerID == player.GetPlayerID() && t.m_type == Talker.Type.Ping);
        m_worldTexts.Add(new WorldTextInstance { m_talkerID = player.GetPlayerID(), m_name = player.GetPlayerName(), m_type = Talker.Type.Ping, m_position = position, m_text = "" });
        System.Console.WriteLine($"[Ping] {player.GetPlayerName()} at {position}");
    }
}
