// Stand-in for the game's scene and world services: ZNetScene (prefabs and live networked
// objects), ObjectDB (item prefabs), ZoneSystem (zones and a flat ground), Utils, Piece, Game.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public void AddPrefab(GameObject prefab)
    {
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public int GetPrefabHash(GameObject go) => Utils.GetPrefabName(go).GetStableHashCode();

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) { if (zdo != null) m_instances.Remove(zdo); }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = FindInstance(ZDOMan.instance.GetZDO(id));
        return view ? view.gameObject : null;
    }

    public bool IsAreaReady(Vector3 point) => true;
    public bool HaveInstance(ZDO zdo) => FindInstance(zdo) != null;

    /// <summary>Creates the scene object of a ZDO that has none, as when its zone loads.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.s_nextZDO = zdo;
        GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.s_nextZDO = null;
        return go;
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go ? go.GetComponent<ZNetView>() : null;
        if (view && view.GetZDO() != null) view.Destroy();
        else UnityEngine.Object.Destroy(go);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i.name.GetStableHashCode() == hash);
    public ItemDrop GetItemByName(string sharedName) =>
        m_items.Select(i => i.GetComponent<ItemDrop>()).FirstOrDefault(d => d && d.m_itemData.m_shared.m_name == sharedName);

    public List<Recipe> m_recipes = new List<Recipe>();

    /// <summary>Every piece prefab the player can build (the stand-in hides none).</summary>
    public List<Piece> GetAllBuildPieces(bool includeHidden = false) =>
        ZNetScene.instance ? ZNetScene.instance.m_prefabs.Select(p => p.GetComponent<Piece>()).Where(p => p).ToList() : new List<Piece>();
}

public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    private void Awake() { instance = this; }

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public static Vector3 GetZonePos(Vector2i id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    /// <summary>The world is flat ground at height 32, above the water; colliders standing on it raise the floor.</summary>
    public float GetGroundHeight(Vector3 p) => 32f;

    public bool FindFloor(Vector3 p, out float height)
    {
        height = Physics.Raycast(p + Vector3.up, Vector3.down, out RaycastHit hit, 1000f) ? Math.Max(hit.point.y, GetGroundHeight(p)) : GetGroundHeight(p);
        return true;
    }

    public bool IsZoneLoaded(Vector3 point) => true;

    /// <summary>The world's global keys (its modifiers), with their values.</summary>
    public Dictionary<GlobalKeys, string> m_globalKeys = new Dictionary<GlobalKeys, string>();
    public bool GetGlobalKey(GlobalKeys key, out string value) => m_globalKeys.TryGetValue(key, out value);

    /// <summary>The sector grid of the stand-in world: zones -32 to 32 on each axis.</summary>
    public const int c_SectorRadius = 32;
    public int m_zoneSize = 64;
    /// <summary>The loaded zones (the time each loaded) and those still loading their objects.</summary>
    public Dictionary<Vector2i, float> m_zones = new Dictionary<Vector2i, float>();
    public Dictionary<Vector2i, List<ZDO>> m_loadingObjectsInZones = new Dictionary<Vector2i, List<ZDO>>();
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();

    public struct SectorIndex { public uint Sector; }

    /// <summary>The sector of a zone in ZDOMan.m_objectsBySector; zones off the grid get one past the end.</summary>
    public static SectorIndex SectorToIndex(Vector2i zone)
    {
        int width = 2 * c_SectorRadius + 1;
        bool inside = Math.Abs(zone.x) <= c_SectorRadius && Math.Abs(zone.y) <= c_SectorRadius;
        return new SectorIndex { Sector = (uint)(inside ? (zone.y + c_SectorRadius) * width + zone.x + c_SectorRadius : width * width) };
    }

    /// <summary>The top of the ground or of anything solid standing on it.</summary>
    public bool GetSolidHeight(Vector3 p, out float height)
    {
        int solid = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
        height = Physics.Raycast(new Vector3(p.x, 1000f, p.z), Vector3.down, out RaycastHit hit, 2000f, solid) ? Math.Max(hit.point.y, GetGroundHeight(p)) : GetGroundHeight(p);
        return true;
    }

    public void RegisterLocation(string name, Vector3 position, bool placed)
    {
        m_locationInstances[GetZone(position)] = new LocationInstance { m_location = new ZoneLocation { m_name = name }, m_position = position, m_placed = placed };
    }

    /// <summary>The world's terrain (one heightmap at the ground height) and its start temple.</summary>
    private void Start()
    {
        var terrain = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        terrain.AddComponent<MeshCollider>().sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0f, GetGroundHeight(Vector3.zero), 0f), new Vector3(21000f, 0f, 21000f)) };
        terrain.AddComponent<Heightmap>();
        RegisterLocation("StartTemple", Vector3.zero, true);
    }

    /// <summary>Keeps the zones within the simulation distance of the local player loaded.</summary>
    private void Update()
    {
        if (!Player.m_localPlayer || !ZNet.instance) return;
        Vector2i center = GetZone(Player.m_localPlayer.transform.position);
        int range = ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance;
        foreach (Vector2i zone in m_zones.Keys.ToList())
            if (Math.Abs(zone.x - center.x) > range || Math.Abs(zone.y - center.y) > range) m_zones.Remove(zone);
        for (int y = center.y - range; y <= center.y + range; y++)
            for (int x = center.x - range; x <= center.x + range; x++)
                if (!m_zones.ContainsKey(new Vector2i(x, y))) m_zones[new Vector2i(x, y)] = Time.time;
    }
}

public static class Utils
{
    /// <summary>The prefab's name: an instance's name without "(Clone)".</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public static float DistanceXZ(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
}

public class Piece : MonoBehaviour
{
    public static readonly List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "";
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
    }

    private void OnDestroy() => s_allPieces.Remove(this);

    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator") : 0L;
    public void SetCreator(long uid) { if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set("creator", uid); }

    [Flags] public enum UsageTagFlags { Hearth = 1, Sleeping = 2 }
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }
    public UsageTagFlags m_usage;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    /// <summary>Pieces of each usage tag around the player, counted when a piece is placed; null until then.</summary>
    public static int[] m_tagStats;

    public int GetComfort() => m_comfort;

    public static void GetAllComfortPiecesInRadius(Vector3 p, float radius, List<Piece> pieces) =>
        pieces.AddRange(s_allPieces.Where(piece => piece && piece.m_comfort > 0 && Vector3.Distance(piece.transform.position, p) < radius));

    public bool IsPlacedByPlayer() => GetCreator() != 0L;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static bool isModded;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Awake() { instance = this; }

    public PlayerProfile m_playerProfile;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// <summary>The character is saved when it leaves the world.</summary>
    private void OnDestroy() => m_playerProfile?.Save();

    /// <summary>Counts a stat for the character: always under Any, and under Pure while the character can get
    /// achievements on a pure world. Then the achievements are checked.</summary>
    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f)
    {
        void Add(DifficultyRequirement d) => m_playerProfile.m_playerStats[(int)d].m_stats[stat] = m_playerProfile.GetStat(stat, d) + amount;
        Add(DifficultyRequirement.Any);
        if (Achievements.CanGetAchievements(false) && Achievements.IsPureWorld()) Add(DifficultyRequirement.Pure);
        if (Achievements.m_instance) Achievements.m_instance.CheckAchievements();
    }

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
