// Stand-in for the game's player profile: the character that the game spawns again after a death.
using UnityEngine;

public class PlayerProfile
{
    private long m_playerID;
    private string m_playerName = "";
    public Vector3 m_spawnPoint = new Vector3(0f, 32f, 0f);
    /// <summary>The pins the map saved into the profile.</summary>
    public string m_mapData = "";

    public long GetPlayerID() => m_playerID;
    public string GetName() => m_playerName;

    public void SetFrom(Player player)
    {
        m_playerID = player.GetPlayerID();
        m_playerName = player.GetPlayerName();
    }
}
