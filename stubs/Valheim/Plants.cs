// Stand-in for the game's growing things and ground: Plant (grows into its grown prefab after its
// grow time, under open sky with room), Pickable (picked for items, may respawn), Sign, the
// ground (Heightmap: flat Meadows at the zone ground height, cultivated patches), terrain paint,
// locations and shields, and the platform's local user. Picking may train a skill; a pickable that
// never regrows is gone once picked.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public float m_size = 64f;
    public Biome m_biome = Biome.Meadows;
    public readonly List<Vector3> m_cultivated = new List<Vector3>();

    private void Awake() => s_heightmaps.Add(this);
    private void OnDestroy() => s_heightmaps.Remove(this);

    /// <summary>The ground patch under the point.</summary>
    public static Heightmap FindHeightmap(Vector3 point) =>
        s_heightmaps.FirstOrDefault(h => h && Mathf.Abs(point.x - h.transform.position.x) <= h.m_size / 2f && Mathf.Abs(point.z - h.transform.position.z) <= h.m_size / 2f);

    /// <summary>The biome at the point: its ground patch's, and Meadows where there is none.</summary>
    public static Biome FindBiome(Vector3 point)
    {
        Heightmap ground = FindHeightmap(point);
        return ground ? ground.m_biome : Biome.Meadows;
    }

    public static bool GetHeight(Vector3 point, out float height)
    {
        // Always reports success with the zone's ground height, even where no ground patch lies
        // under the point; the game's GetHeight gives false when no heightmap is found there.
        height = ZoneSystem.instance.GetGroundHeight(point);
        return true;
    }

    /// <summary>
    /// Ignores the point and both ocean arguments and gives the patch's single biome, while the
    /// game works the biome out from where the point lies.
    /// </summary>
    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => m_biome;
    public bool IsCultivated(Vector3 point) => m_cultivated.Any(c => Utils.DistanceXZ(c, point) < 1f);
    public TerrainComp GetAndCreateTerrainCompiler() => GetComponent<TerrainComp>() ?? gameObject.AddComponent<TerrainComp>();

    /// <summary>The collider of the patch's ground, for those that have one.</summary>
    public MeshCollider m_collider;
}

public static class TerrainModifier
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset }
}

/// <summary>A terrain tool: placed, it changes the ground around it.</summary>
public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public bool m_level, m_raise, m_smooth, m_paintCleared, m_halfOffset;
        public float m_paintRadius = 1f;
        public TerrainModifier.PaintType m_paintType;
    }

    public Settings m_settings = new Settings();

    private void Awake()
    {
        Heightmap ground = Heightmap.FindHeightmap(transform.position);
        if (ground) ground.GetAndCreateTerrainCompiler().DoOperation(transform.position, Vector3.zero, m_settings);
    }

    public float GetRadius() => m_settings.m_paintRadius;
}

/// <summary>The changes made to one ground patch.</summary>
public class TerrainComp : MonoBehaviour
{
    /// <summary>
    /// Always true in this stub, unlike the game, where ownership follows the patch's network
    /// object.
    /// </summary>
    public bool IsOwner() => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoOperation(Vector3 pos, Vector3 offset, TerrainOp.Settings modifier)
    {
        Heightmap ground = GetComponent<Heightmap>();
        // Only cultivate paint is kept, as a point that IsCultivated checks; the game's
        // DoOperation also levels, raises, smooths and paints the ground, which this stub never
        // does.
        if (ground && modifier.m_paintType == TerrainModifier.PaintType.Cultivate) ground.m_cultivated.Add(pos);
    }
}

public class Location : MonoBehaviour
{
    public static readonly List<Location> s_locations = new List<Location>();
    public float m_exteriorRadius = 20f;
    public bool m_noBuild = true;
    private void Awake() => s_locations.Add(this);
    private void OnDestroy() => s_locations.Remove(this);
    public static bool IsInsideNoBuildLocation(Vector3 point) => s_locations.Any(l => l && l.m_noBuild && Utils.DistanceXZ(l.transform.position, point) < l.m_exteriorRadius);
}

public class ShieldGenerator : MonoBehaviour
{
    public static readonly List<ShieldGenerator> s_generators = new List<ShieldGenerator>();
    public float m_radius = 10f;
    private void Awake() => s_generators.Add(this);
    private void OnDestroy() => s_generators.Remove(this);
    public static bool IsInsideShield(Vector3 point) => s_generators.Any(g => g && Vector3.Distance(g.transform.position, point) < g.m_radius);
}

public class Sign : MonoBehaviour, Hoverable
{
    public string m_name = "$piece_sign";
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.GetZDO() != null) InvokeRepeating(nameof(UpdateText), 2f, 2f);
    }

    public string GetText() => m_nview.GetZDO().GetString(ZDOVars.s_text);
    public void SetText(string text) { if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_text, text); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateText() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize("\"" + GetText() + "\"\n[$KEY_Use] $piece_sign_write");

    public string GetHoverName() => m_name;
}

public class Plant : MonoBehaviour, Hoverable
{
    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public float m_growRadius = 1f;
    public float m_attachDistance;
    public bool m_needCultivatedGround;
    public bool m_tolerateCold;
    public bool m_tolerateHeat;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_plantTime) == 0L) m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
        InvokeRepeating(nameof(SUpdate), 10f, 10f);
    }

    private void SUpdate()
    {
        if (m_nview.IsValid() && m_nview.IsOwner()) UpdateHealth(TimeSincePlanted());
    }

    public double TimeSincePlanted() => (ZNet.instance.GetTime().Ticks - m_nview.GetZDO().GetLong(ZDOVars.s_plantTime)) / (double)TimeSpan.TicksPerSecond;

    /// <summary>Each plant's own grow time, between the two limits, fixed by its ZDO id.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetGrowTime()
    {
        var random = new System.Random((int)m_nview.GetZDO().m_uid.ID);
        return Mathf.Lerp(m_growTime, m_growTimeMax, (float)random.NextDouble());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name);

    /// <summary>A healthy plant whose time has come grows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHealth(double timeSincePlanted)
    {
        bool healthy = (Heightmap.FindBiome(transform.position) & m_biome) != 0 && !HaveRoof() && HaveGrowSpace()
            && (!m_needCultivatedGround || Heightmap.FindHeightmap(transform.position) is Heightmap ground && ground.IsCultivated(transform.position));
        if (healthy && timeSincePlanted > GetGrowTime()) Grow();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRoof() => Physics.Raycast(transform.position + Vector3.up * 2f, Vector3.up, out _, 30f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveGrowSpace() => !Physics.OverlapSphere(transform.position, m_growRadius).Any(c => c.GetComponentInParent<Plant>() is Plant p && p != this);

    /// <summary>The grown prefab takes the plant's place.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject Grow()
    {
        if (m_grownPrefabs.Length == 0) return null;
        GameObject grown = Instantiate(m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)], transform.position, transform.rotation);
        m_nview.Destroy();
        return grown;
    }

    public string GetHoverName() => m_name;
}

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_minAmountScaled = 1;
    public bool m_dontScale;
    public float m_respawnTimeMinutes;
    public DropTable m_extraDrops = new DropTable();
    public GameObject m_hideWhenPicked;
    public Skills.SkillType m_pickRaiseSkill;
    public float m_maxLevelBonusChance;
    public PlayerStatType m_harvestStat;
    public ZNetView m_nview;
    private long m_pickedTime;
    private bool m_picked;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register<int>("RPC_Pick", RPC_Pick);
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        m_picked = m_nview.GetZDO().GetBool(ZDOVars.s_picked);
        InvokeRepeating(nameof(UpdateRespawn), 10f, 10f);
    }

    /// <summary>1 while the pickable is in the world and may regrow.</summary>
    public int GetEnabled => m_nview && m_nview.IsValid() ? 1 : 0;

    public bool GetPicked() => m_picked;
    public bool CanBePicked() => !m_picked;
    public string GetHoverName() => m_itemPrefab ? m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_picked ? "" : Localization.instance.Localize(GetHoverName() + "\n[$KEY_Use] $inventory_pickup");

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_picked) return false;
        m_nview.InvokeRPC("RPC_Pick", 0);
        if (m_pickRaiseSkill != Skills.SkillType.None && user is Player player) player.RaiseSkill(m_pickRaiseSkill);
        return true;
    }

    private void UpdateRespawn()
    {
        if (m_nview.IsValid() && m_nview.IsOwner() && m_picked && ShouldRespawn()) SetPicked(false);
    }

    /// <summary>Whether m_respawnTimeMinutes have passed since it was picked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ShouldRespawn()
    {
        if (m_respawnTimeMinutes <= 0f) return false;
        long picked = m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime);
        return (ZNet.instance.GetTime().Ticks - picked) / (double)TimeSpan.TicksPerMinute > m_respawnTimeMinutes;
    }

    /// <summary>On the owner: drops the items, scaled by the world's resource rate, plus the bonus.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || m_picked) return;
        int amount = (m_dontScale ? m_amount : Mathf.Max(m_minAmountScaled, Game.instance.ScaleDrops(m_itemPrefab, m_amount))) + bonus;
        for (int i = 0; i < amount; i++) Instantiate(m_itemPrefab, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        DropTable.Drop(m_extraDrops.GetDropList(), transform.position);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
    }

    public void RPC_SetPicked(long sender, bool picked) => SetPicked(picked);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_hideWhenPicked) m_hideWhenPicked.SetActive(!picked);
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_picked, picked);
        if (picked) m_nview.GetZDO().Set(ZDOVars.s_pickedTime, m_pickedTime = ZNet.instance.GetTime().Ticks);
        if (picked && m_respawnTimeMinutes <= 0f) m_nview.Destroy();
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

namespace Splatform
{
    public interface IUser
    {
        string PlatformUserID { get; }
    }

    public interface IDistributionPlatform
    {
        IUser LocalUser { get; }
    }

    /// <summary>The platform the game runs on, with its signed-in user.</summary>
    public static class PlatformManager
    {
        private sealed class LocalPlatform : IDistributionPlatform, IUser
        {
            public IUser LocalUser => this;
            /// <summary>
            /// Built from the operating system's user name with a fixed prefix, not from a
            /// signed-in platform account as in the game.
            /// </summary>
            public string PlatformUserID => "Steam_" + Environment.UserName;
        }

        public static IDistributionPlatform DistributionPlatform { get; } = new LocalPlatform();
    }
}
