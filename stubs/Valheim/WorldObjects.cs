// Stand-in for the game's world objects: drop tables, destructibles, rocks (MineRock and the
// sectioned MineRock5), trees and logs, impact damage, building health, ships and wind, the
// minimap's fog, and plants, pickables, signs, the ground (Heightmap, terrain paint) and
// platform users.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    public bool IsEmpty() => m_drops.Count == 0;

    /// <summary>The drops of one roll: each pick a random entry, each entry a random stack.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList() => GetDropList(UnityEngine.Random.Range(m_dropMin, m_dropMax + 1));

    /// <summary>
    /// Each pick takes an entry with equal chance, and m_weight is never read, whereas the game's
    /// DropTable weights every pick by it.
    /// </summary>
    public List<GameObject> GetDropList(int amount)
    {
        var list = new List<GameObject>();
        if (IsEmpty() || UnityEngine.Random.value > m_dropChance) return list;
        for (int i = 0; i < amount; i++)
        {
            DropData drop = m_drops[UnityEngine.Random.Range(0, m_drops.Count)];
            int stack = UnityEngine.Random.Range(drop.m_stackMin, drop.m_stackMax + 1);
            for (int n = 0; n < stack; n++) list.Add(drop.m_item);
        }
        return list;
    }

    public List<ItemDrop.ItemData> GetDropListItems() =>
        GetDropList().Where(g => g && g.GetComponent<ItemDrop>()).Select(g => g.GetComponent<ItemDrop>().m_itemData.Clone()).ToList();

    internal static void Drop(List<GameObject> drops, Vector3 at)
    {
        foreach (GameObject drop in drops) UnityEngine.Object.Instantiate(drop, at + Vector3.up * 0.5f, Quaternion.identity);
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 10f;
    public int m_minToolTier;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.GetZDO() != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || !hit.CheckToolTier(m_minToolTier, true)) return;
        // The total damage comes off health unchanged here, while the game's Destructible first
        // applies its damage modifiers.
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy(hit);
    }

    /// <summary>Breaks: its drops fall, what it leaves behind is spawned, pushed by the hit, and it leaves the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hit = null)
    {
        DropOnDestroyed drops = GetComponent<DropOnDestroyed>();
        if (drops) DropTable.Drop(drops.m_dropWhenDestroyed.GetDropList(), transform.position);
        if (m_spawnWhenDestroyed)
        {
            GameObject spawned = Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
            ZNetView view = spawned.GetComponent<ZNetView>();
            if (view && view.IsValid()) view.GetZDO().SetOwner(ZNet.GetUID());
            if (hit != null)
                foreach (Rigidbody body in spawned.GetComponentsInChildren<Rigidbody>()) body.AddForce((spawned.transform.position - hit.m_point).normalized, ForceMode.VelocityChange);
        }
        m_nview.Destroy();
    }

    public GameObject m_spawnWhenDestroyed;
}

public class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 30f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    public Collider[] m_hitAreas = new Collider[0];
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.GetZDO() != null) m_nview.Register<HitData, int>("Hit", RPC_Hit);
    }

    public float GetHealth() => m_health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        int area = Array.IndexOf(m_hitAreas, hit.m_hitCollider);
        if (m_nview && m_nview.IsValid() && area >= 0) m_nview.InvokeRPC("Hit", hit, area);
    }

    /// <summary>On the owner: the hit section loses health; a broken section drops its ore.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        if (!m_nview.IsOwner() || hitAreaIndex < 0 || hitAreaIndex >= m_hitAreas.Length || !hit.CheckToolTier(m_minToolTier)) return;
        string key = "Health" + hitAreaIndex;
        float health = m_nview.GetZDO().GetFloat(key, m_health);
        if (health <= 0f) return;
        // Damage is subtracted without the damage modifiers the game's MineRock applies.
        health -= hit.GetTotalDamage();
        m_nview.GetZDO().Set(key, health);
        if (health > 0f) return;
        DropTable.Drop(m_dropItems.GetDropList(), m_hitAreas[hitAreaIndex].bounds.center);
        m_hitAreas[hitAreaIndex].gameObject.SetActive(false);
        if (m_removeWhenDestroyed && AllDestroyed()) m_nview.Destroy();
    }

    public bool m_removeWhenDestroyed = true;

    public bool AllDestroyed()
    {
        for (int i = 0; i < m_hitAreas.Length; i++) if (m_nview.GetZDO().GetFloat("Health" + i, m_health) > 0f) return false;
        return true;
    }
}

public class MineRock5 : MonoBehaviour, IDestructible
{
    [Serializable]
    public class HitArea
    {
        public Collider m_collider;
        public float m_health;
    }

    public float m_health = 30f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    public List<HitArea> m_hitAreas = new List<HitArea>();
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // Section health lives only in these fields in this stub, so it is neither shared with
        // other peers nor kept across a reload, while the game's MineRock5 stores it in the ZDO.
        foreach (HitArea area in m_hitAreas) area.m_health = m_health;
        if (m_nview && m_nview.GetZDO() != null) m_nview.Register<HitData, int>("RPC_Damage", RPC_Damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        int area = m_hitAreas.FindIndex(a => a.m_collider == hit.m_hitCollider);
        if (m_nview && m_nview.IsValid() && area >= 0) m_nview.InvokeRPC("RPC_Damage", hit, area);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit, int hitAreaIndex)
    {
        if (m_nview.IsOwner()) DamageArea(hitAreaIndex, hit);
    }

    /// <summary>The section loses health; a broken section drops its ore. True when it broke.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DamageArea(int hitAreaIndex, HitData hit)
    {
        if (hitAreaIndex < 0 || hitAreaIndex >= m_hitAreas.Count || !hit.CheckToolTier(m_minToolTier)) return false;
        HitArea area = m_hitAreas[hitAreaIndex];
        if (area.m_health <= 0f) return false;
        area.m_health -= hit.GetTotalDamage();
        if (area.m_health > 0f) return false;
        DropTable.Drop(m_dropItems.GetDropList(), area.m_collider ? area.m_collider.bounds.center : transform.position);
        if (area.m_collider) area.m_collider.gameObject.SetActive(false);
        if (AllDestroyed()) { m_nview.Destroy(); }
        return true;
    }

    public bool AllDestroyed()
    {
        foreach (HitArea area in m_hitAreas) if (area.m_health > 0f) return false;
        return true;
    }
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 20f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;
    public GameObject m_stubPrefab;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.GetZDO() != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    /// <summary>On the owner: chop damage fells the tree: its drops fall, a log and a stump take its place.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || !hit.CheckToolTier(m_minToolTier, true)) return;
        // The total damage comes off health unchanged here, while the game's TreeBase first
        // applies its damage modifiers.
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health > 0f) return;
        DropTable.Drop(m_dropWhenDestroyed.GetDropList(), transform.position);
        SpawnLog(hit.m_dir);
        m_nview.Destroy();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnLog(Vector3 hitDir)
    {
        // hitDir is ignored, so the log appears one unit above the tree with no push, whereas the
        // game pushes the felled log along the hit direction.
        if (m_logPrefab)
            Instantiate(m_logPrefab, transform.position + Vector3.up, transform.rotation).GetComponent<ZNetView>().SetLocalScale(transform.localScale);
        if (m_stubPrefab)
            Instantiate(m_stubPrefab, transform.position, transform.rotation).GetComponent<ZNetView>().SetLocalScale(transform.localScale);
    }

    public PlayerStatType m_treeStatType = PlayerStatType.TreeChops;
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 20f;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.GetZDO() != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy()
    {
        DropTable.Drop(m_dropWhenDestroyed.GetDropList(), transform.position);
        m_nview.Destroy();
    }
}

public partial class ZNetView
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLocalScale(Vector3 scale)
    {
        transform.localScale = scale;
        if (IsValid()) m_zdo.Set(ZDOVars.s_scaleScalar, scale.x);
    }
}

/// <summary>Something heavy that hits what it falls on.</summary>
public class ImpactEffect : MonoBehaviour
{
    public HitData.DamageTypes m_damages;
    public float m_minVelocity = 2f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter(Collision collision)
    {
        if (collision.relativeVelocity.magnitude < m_minVelocity) return;
        IDestructible target = collision.collider ? collision.collider.GetComponentInParent<IDestructible>() : null;
        if (target == null) return;
        var hit = new HitData { m_damage = m_damages, m_point = collision.collider.bounds.center, m_hitType = HitData.HitType.Structural };
        hit.m_damage.Modify(collision.relativeVelocity.magnitude / m_minVelocity);
        target.Damage(hit);
    }
}

public class WearNTear : MonoBehaviour
{
    public GameObject m_new;
    public float m_health = 100f;
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public void RPC_HealthChanged(long peer, float health)
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
    }

    public float GetHealthPercentage() => m_nview && m_nview.IsValid() ? Mathf.Clamp01(m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health) : 1f;

    /// <summary>Takes a hit; at no health left the part breaks.</summary>
    public void Damage(HitData hit)
    {
        // The health is written directly on whichever peer calls this, with no owner RPC and no
        // damage modifiers, unlike the game's WearNTear.
        if (!m_nview || !m_nview.IsValid()) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) m_nview.Destroy();
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public Vector3 m_windDir = Vector3.forward;
    public float m_windIntensity = 0.5f;
    private void Awake() { instance = this; }
    public Vector3 GetWindDir() => m_windDir;
    public static Vector3 Wind() => instance ? instance.GetWindDir() : Vector3.forward;

    public EnvSetup m_currentEnv = new EnvSetup();
    public float GetWindIntensity() => m_windIntensity;
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
}

public class ShipControlls : MonoBehaviour
{
    public long m_user;
    public long GetUser() => m_user;
}

public class Ship : MonoBehaviour
{
    public static readonly List<Ship> s_currentShips = new List<Ship>();
    public float m_sailForceFactor = 0.05f;
    public float m_backwardForce = 1f;
    public float m_rudderSpeed = 0.5f;
    public float m_sailSize = 1f;
    public ShipControlls m_shipControlls;
    public List<Player> m_players = new List<Player>();
    public ZNetView m_nview;
    public Rigidbody m_body;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_shipControlls = GetComponentInChildren<ShipControlls>();
        s_currentShips.Add(this);
    }

    private void OnDestroy() => s_currentShips.Remove(this);
    private void FixedUpdate()
    {
        UpdateDeck();
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    public bool IsPlayerInBoat(Player player) => m_players.Contains(player);
    public static Ship GetLocalShip() => s_currentShips.FirstOrDefault(s => s && Player.m_localPlayer && s.IsPlayerInBoat(Player.m_localPlayer));

    public void OnTriggerEnter(Collider collider) { if (collider.GetComponentInParent<Player>() is Player p && !m_players.Contains(p)) m_players.Add(p); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerExit(Collider collider) { if (collider.GetComponentInParent<Player>() is Player p) m_players.Remove(p); }

    /// <summary>The owner moves the ship with its sail in the wind.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        UpdateSail(fixedDeltaTime);
        if (m_body) m_body.linearVelocity += GetSailForce(m_sailSize, fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetSailForce(float sailSize, float dt)
    {
        Vector3 wind = EnvMan.instance.GetWindDir();
        return Vector3.Lerp(wind, transform.forward, 0.5f) * m_sailForceFactor * sailSize * GetWindAngleFactor() * dt;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetWindAngleFactor()
    {
        float angle = Vector3.Angle(EnvMan.instance.GetWindDir(), transform.forward);
        return Mathf.Lerp(0.7f, 1f, 1f - Mathf.Abs(angle - 90f) / 90f) * (angle > 140f ? 0.1f : 1f);
    }

    public float m_sailAngle;

    private static float Heading(Vector3 from, Vector3 to) => Mathf.DeltaAngle(Mathf.Atan2(from.x, from.z) * Mathf.Rad2Deg, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSail(float dt) => m_sailAngle = Mathf.MoveTowards(m_sailAngle, Heading(transform.forward, EnvMan.instance.GetWindDir()), 30f * dt);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetWindAngle() => -Heading(transform.forward, EnvMan.instance.GetWindDir());

    public GameObject m_rudderObject;

    /// <summary>The engine's trigger events of the deck (the ship's enabled trigger collider): players who step on or off it.</summary>
    private void UpdateDeck()
    {
        m_players.RemoveAll(p => !p);
        Collider deck = GetComponentsInChildren<Collider>().FirstOrDefault(c => c.isTrigger && c.enabled);
        foreach (Player player in Player.s_players.Where(p => p && p.GetComponent<Collider>()).ToList())
        {
            bool aboard = deck != null && deck.bounds.Contains(player.transform.position);
            if (aboard && !m_players.Contains(player)) OnTriggerEnter(player.GetComponent<Collider>());
            else if (!aboard && m_players.Contains(player)) OnTriggerExit(player.GetComponent<Collider>());
        }
    }

    public enum Speed { Stop, Back, Slow, Half, Full }
    public Speed m_speed = Speed.Stop;
    public Speed GetSpeedSetting() => m_speed;
    public float GetSpeed() => m_body ? Vector3.Dot(m_body.linearVelocity, transform.forward) : 0f;
}

public partial class ZNet
{
    public long m_worldUID = 42L;
    public long GetWorldUID() => m_worldUID;
    /// <summary>
    /// Only the server counts in this stub, while the game also grants this to players on its admin
    /// list.
    /// </summary>
    public bool LocalPlayerIsAdminOrHost() => IsServer();
}

public partial class ZRoutedRpc
{
    /// <summary>
    /// The server argument is ignored here, while the game's constructor keeps it to tell a server
    /// from a client.
    /// </summary>
    public ZRoutedRpc(bool server) : this() { }
}
