// Stand-in for the game's player on the move and at death: sitting or mounted (attached), asleep,
// the biome underfoot, the teleport's progress frame by frame, and death: a grave, then the wait
// for the respawn. Also a creature's faction and mind.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }
    public Faction m_faction = Faction.ForestMonsters;
    public Faction GetFaction() => m_faction;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
}

public partial class Player
{
    public bool m_attached;
    public bool m_sleeping;
    private float m_teleportTimer;
    /// <summary>Seconds since the last landing; a new teleport waits half a second.</summary>
    private float m_teleportCooldown = float.MaxValue;
    private Vector3 m_teleportFromPos;
    private Quaternion m_teleportFromRot;

    public bool IsAttached() => m_attached;
    public bool IsSleeping() => m_sleeping;
    public Heightmap.Biome GetCurrentBiome() => Heightmap.FindBiome(transform.position);

    /// <summary>The teleport's progress: the player arrives once m_teleportDuration has passed and the area there is loaded.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting) { m_teleportCooldown += dt; return; }
        m_teleportTimer += dt;
        if (m_teleportTimer < m_teleportDuration || !ZNetScene.instance.IsAreaReady(m_teleportTargetPos)) return;
        ArriveFromTeleport();
        m_teleportCooldown = 0f;
    }

    private void FixedUpdate() => UpdateTeleport(Time.fixedDeltaTime);

    /// <summary>The player dies: a grave keeps their name, the game waits to respawn them, and the body goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        GameObject grave = ZNetScene.instance.GetPrefab("Player_tombstone");
        if (grave) Instantiate(grave, transform.position, transform.rotation).GetComponent<TombStone>().Setup(m_playerName, m_playerID);
        Game.instance.RequestRespawn(10f, true);
        m_nview.Destroy();
    }
}
