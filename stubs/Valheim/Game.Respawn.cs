// Stand-in for the game's respawn: after a death the game waits, then spawns the character of the
// player's profile again at its spawn point.
using UnityEngine;

public partial class Game
{
    public bool m_shuttingDown;
    private bool m_requestRespawn;
    private float m_respawnWait;

    public bool IsShuttingDown() => m_shuttingDown;
    public bool WaitingForRespawn() => m_requestRespawn;

    /// <summary>Spawns the profile's character again after the delay.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        if (Player.m_localPlayer) m_playerProfile.SetPlayerID(Player.m_localPlayer.GetPlayerID());
        m_requestRespawn = true;
        m_respawnWait = delay;
    }

    private void Update()
    {
        if (!m_requestRespawn || (m_respawnWait -= Time.deltaTime) > 0f) return;
        m_requestRespawn = false;
        Player player = Instantiate(ZNetScene.instance.GetPrefab("Player"), m_playerProfile.m_spawnPoint, Quaternion.identity).GetComponent<Player>();
        player.m_playerName = m_playerProfile.GetName();
        player.m_playerID = m_playerProfile.GetPlayerID();
        player.SetLocalPlayer();
        ZNet.instance.AddPeer(ZNet.GetUID(), player.m_playerName, player.GetZDOID());
    }
}
