// Stand-in for the game's creatures and players: Character, Humanoid (carries an Inventory and
// picks items up) and Player (the local player, its frame and auto pickup).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public ZNetView m_nview;
    public Rigidbody m_body;
    public float m_health = 10f;
    public int m_level = 1;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public void SetHealth(float health) { if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health); }
    public float GetMaxHealth() => m_health;
    public virtual bool IsDead() => GetHealth() <= 0f;
    public float GetRadius() => GetComponent<CapsuleCollider>() is CapsuleCollider c ? c.radius : 0.5f;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public int GetLevel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, m_level) : m_level;
    public string GetHoverName() => m_name;
    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }
    public Faction m_faction = Faction.ForestMonsters;
    public Faction GetFaction() => m_faction;
    public bool IsTamed() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Puts a dropped item into the inventory and removes the drop from the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || !drop.CanPickup(autoPickupDelay) || !m_inventory.CanAddItem(drop.m_itemData)) return false;
        drop.Load();
        drop.m_itemData.m_pickedUp = true;
        if (!m_inventory.AddItem(drop.m_itemData)) return false;
        if (drop.m_nview) drop.m_nview.Destroy(); else Destroy(go);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public float m_autoPickupRange = 2f;
    public int m_autoPickupMask = ~0;
    public string m_playerName = "Stranger";
    public long m_playerID;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    private void Update()
    {
        if (m_localPlayer != this || IsDead()) return;
        AutoPickup(Time.deltaTime);
    }

    public override bool IsPlayer() => true;
    public static List<Player> GetAllPlayers() => s_players;
    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public void SetLocalPlayer() => m_localPlayer = this;

    /// <summary>Pulls items within the pickup range towards the player at 15 m/s, never past it, and picks up
    /// those closer than 0.3 m.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoPickup(float dt)
    {
        Vector3 pos = transform.position + Vector3.up;
        foreach (Collider collider in Physics.OverlapSphere(pos, m_autoPickupRange, m_autoPickupMask))
        {
            ItemDrop item = collider.GetComponentInParent<ItemDrop>();
            if (item == null || !item.m_autoPickup || !item.CanPickup() || !m_inventory.CanAddItem(item.m_itemData)) continue;
            float num = Vector3.Distance(item.transform.position, pos);
            float arrivalSpeed = num / dt;
            if (num > m_autoPickupRange) continue;
            if (num < 0.3f) { Pickup(item.gameObject); continue; }
            item.transform.position = item.transform.position + Vector3.Normalize(pos - item.transform.position) * Math.Min(15f, arrivalSpeed) * dt;
        }
    }

    /// <summary>Placements that won't count for building, owed for pieces the player removed.</summary>
    public int m_buildRemoveDebt;

    /// <summary>Sheltered when something stands over the player's head.</summary>
    public bool InShelter() => Physics.Raycast(transform.position + Vector3.up * 2.5f, Vector3.up, out RaycastHit _, 30f);

    /// <summary>1, plus 1 in shelter, plus the comfort pieces within 10 m: the best of each group, each other kind once.</summary>
    public int GetComfortLevel()
    {
        if (!InShelter()) return 1;
        var pieces = new List<Piece>();
        Piece.GetAllComfortPiecesInRadius(transform.position, 10f, pieces);
        pieces.Sort(SE_Rested.PieceComfortSort);
        int comfort = 2;
        for (int i = 0; i < pieces.Count; i++)
            if (i == 0 || pieces[i].m_name != pieces[i - 1].m_name &&
                (pieces[i].m_comfortGroup == Piece.ComfortGroup.None || pieces[i].m_comfortGroup != pieces[i - 1].m_comfortGroup))
                comfort += pieces[i].GetComfort();
        return comfort;
    }

    public bool m_attached;
    public bool m_sleeping;
    private bool m_teleporting;
    private float m_teleportTimer;
    private float m_teleportCooldown = float.MaxValue;
    private Vector3 m_teleportFromPos;
    private Quaternion m_teleportFromRot;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;

    public Heightmap.Biome GetCurrentBiome() => WorldGenerator.instance.GetBiome(transform.position.x, transform.position.z);
    public bool IsTeleporting() => m_teleporting;
    public bool IsAttached() => m_attached;
    public bool IsSleeping() => m_sleeping;
    /// <summary>Dungeons and other interiors sit high above the world.</summary>
    public bool InInterior() => transform.position.y > 3000f;

    /// <summary>Shows a message on the player's HUD.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false)
    {
        if (m_localPlayer == this && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg);
    }

    /// <summary>Starts a teleport; refused while one runs or within 2 s of the last landing.</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting || m_teleportCooldown < 2f) return false;
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportFromPos = transform.position;
        m_teleportFromRot = transform.rotation;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    /// <summary>Lands the player at the target once 2 s have passed and the area there is loaded.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting) { m_teleportCooldown += dt; return; }
        if (m_teleportTimer >= 2f && ZNetScene.instance.IsAreaReady(m_teleportTargetPos))
        {
            transform.position = m_teleportTargetPos;
            transform.rotation = m_teleportTargetRot;
            m_teleporting = false;
            m_teleportCooldown = 0f;
            return;
        }
        m_teleportTimer += dt;
    }

    private void FixedUpdate() => UpdateTeleport(Time.fixedDeltaTime);

    /// <summary>The character died: a grave keeps its name, the game waits to respawn it, and the body goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        GameObject grave = ZNetScene.instance.GetPrefab("Player_tombstone");
        if (grave) Instantiate(grave, transform.position, transform.rotation).GetComponent<TombStone>().Setup(m_playerName, m_playerID);
        Game.instance.RequestRespawn(10f, true);
        m_nview.Destroy();
    }
}
