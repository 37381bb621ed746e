// Stand-in for the game's creatures and players: Character, Humanoid (carries an Inventory and
// picks items up) and Player (the local player, its frame and auto pickup).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public ZNetView m_nview;
    public Rigidbody m_body;
    public float m_health = 10f;
    public int m_level = 1;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        s_characters.Add(this);
        if (m_nview && m_nview.GetZDO() != null) RegisterRPCs();
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public void SetHealth(float health) { if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health); }
    public float GetMaxHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health) : m_health;
    public virtual bool IsDead() => GetHealth() <= 0f;
    public float GetRadius() => GetComponent<CapsuleCollider>() is CapsuleCollider c ? c.radius : 0.5f;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public int GetLevel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, m_level) : m_level;
    public string GetHoverName() => m_name;
    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false) { }
}

public partial class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public override void Awake()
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

    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_rightItem;

    public ItemDrop.ItemData GetLeftItem() => m_leftItem;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (m_leftItem == item || m_rightItem == item);
    public virtual GameObject GetHoverObject() => null;

    /// <summary>A shield goes to the left hand, other equipment to the right. The left item's prefab
    /// hash is kept in the ZDO, where every peer sees what the character holds.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (!item.IsEquipable()) return false;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) { UnequipItem(m_leftItem); m_leftItem = item; }
        else { UnequipItem(m_rightItem); m_rightItem = item; }
        item.m_equipped = true;
        ShowLeftItem();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_leftItem == item) m_leftItem = null;
        if (m_rightItem == item) m_rightItem = null;
        item.m_equipped = false;
        ShowLeftItem();
    }

    private void ShowLeftItem()
    {
        if (m_nview && m_nview.IsValid())
            m_nview.GetZDO().Set(ZDOVars.s_leftItem, m_leftItem?.m_dropPrefab ? Utils.GetPrefabName(m_leftItem.m_dropPrefab).GetStableHashCode() : 0);
    }

    /// <summary>Uses an item from the hotbar on the object looked at; if that takes no item, equips or
    /// unequips it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        GameObject hover = GetHoverObject();
        Interactable target = hover && !fromInventoryGui ? hover.GetComponentInParent<Interactable>() : null;
        if (target != null && target.UseItem(this, item)) return;
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public float m_autoPickupRange = 2f;
    public int m_autoPickupMask = ~0;
    public string m_playerName = "Stranger";
    public long m_playerID;

    public override void Awake()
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

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_localPlayer != this || IsDead()) return;
        AutoPickup(Time.deltaTime);
        UpdateFood(Time.deltaTime, false);
        UpdateStats(Time.deltaTime);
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

    /// <summary>What the player looks at; the host or a test points it.</summary>
    public GameObject m_hovering;
    public float m_teleportDuration = 1f;
    public bool m_teleporting;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot;

    public override GameObject GetHoverObject() => m_hovering;

    /// <summary>Uses the object: the first Interactable on it or its parents.</summary>
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go ? go.GetComponentInParent<Interactable>() : null;
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon, priority);
    }

    /// <summary>Dungeon interiors lie far above the world.</summary>
    public bool InInterior() => transform.position.y > 3000f;
    public bool IsTeleporting() => m_teleporting;

    /// <summary>Starts a teleport: the player arrives at pos, facing rot, once the fade is over.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || IsDead() || m_teleportCooldown < 0.5f) return false;
        m_teleporting = true;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        m_teleportTimer = 0f;
        m_teleportFromPos = transform.position;
        m_teleportFromRot = transform.rotation;
        return true;
    }

    private void ArriveFromTeleport()
    {
        transform.SetPositionAndRotation(m_teleportTargetPos, m_teleportTargetRot);
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().SetPosition(m_teleportTargetPos);
        m_teleporting = false;
    }
}
