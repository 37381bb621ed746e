// Stand-in for the game's scene and world services: ZNetScene (prefabs and live networked
// objects), ObjectDB (item prefabs), ZoneSystem (zones and a flat ground), Utils, Piece, Game.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ZNetScene : MonoBehaviour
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

    /// <summary>Creates the objects of ZDOs that have none, as the game does in the loaded area.</summary>
    private void Update()
    {
        if (ZDOMan.instance == null) return;
        foreach (ZDO zdo in ZDOMan.instance.All())
            if (!m_instances.ContainsKey(zdo) && GetPrefab(zdo.GetPrefab()) != null) CreateObject(zdo);
    }
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    public void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i.name.GetStableHashCode() == hash);
    public ItemDrop GetItemByName(string sharedName) =>
        m_items.Select(i => i.GetComponent<ItemDrop>()).FirstOrDefault(d => d && d.m_itemData.m_shared.m_name == sharedName);

    public List<Recipe> m_recipes = new List<Recipe>();

    /// <summary>Every piece prefab the player can build (the stand-in hides none).</summary>
    public List<Piece> GetAllBuildPieces(bool includeHidden = false) =>
        ZNetScene.instance ? ZNetScene.instance.m_prefabs.Select(p => p.GetComponent<Piece>()).Where(p => p).ToList() : new List<Piece>();
}

public partial class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    public void Awake() { instance = this; }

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

    /// <summary>The ground under p: the top of a collider on the "terrain" layer there (a lake bed), else the flat ground.</summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = Physics.Raycast(new Vector3(p.x, 10000f, p.z), Vector3.down, out RaycastHit hit, 20000f, LayerMask.GetMask("terrain"))
            ? hit.point.y : GetGroundHeight(p);
        return true;
    }

    /// <summary>A global key by its name, in any case ("noportals").</summary>
    public bool GetGlobalKey(string name) => Enum.TryParse(name, true, out GlobalKeys key) && m_globalKeys.ContainsKey(key);
    public void SetGlobalKey(string name) { if (Enum.TryParse(name, true, out GlobalKeys key)) m_globalKeys[key] = ""; }
    public void RemoveGlobalKey(string name) { if (Enum.TryParse(name, true, out GlobalKeys key)) m_globalKeys.Remove(key); }
}

public static partial class Utils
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

public partial class Piece : MonoBehaviour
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
    public string m_description = "";
    public Requirement[] m_resources = Array.Empty<Requirement>();

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public int m_extraAmountOnlyOneIngredient;
        public bool m_upgraderResource;

        /// <summary>The amount for crafting at that quality (0 or 1: the base amount; higher: the upgrade amount).</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public partial class Game : MonoBehaviour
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
    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f, bool skipPlatform = false)
    {
        void Add(DifficultyRequirement d) => m_playerProfile.m_playerStats[(int)d].m_stats[stat] = m_playerProfile.GetStat(stat, d) + amount;
        Add(DifficultyRequirement.Any);
        if (Achievements.CanGetAchievements(false) && Achievements.IsPureWorld()) Add(DifficultyRequirement.Pure);
        if (Achievements.m_instance) Achievements.m_instance.CheckAchievements();
    }
}
