// Stand-in for the game's world data: its name and whether cheats were used in it; and the global
// keys, the world modifiers that ZoneSystem holds. Also the world's identity (uid, seed), its
// generator, the terrain heightmaps and the locations placed in it: the stand-in world is flat
// meadow at the ground height.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class World
{
    public string m_name;
    public bool m_cheated;
    public World(string name) { m_name = name; }
    public string m_seedName = "StandInSeed";
    public int m_seed = "StandInSeed".GetStableHashCode();
    public long m_uid = 20240101L;
    public int m_worldGenVersion = 2;
}

public enum GlobalKeys { NoMap, PlayerDamage, EnemyDamage, ResourceRate }

public class WorldGenerator
{
    private static WorldGenerator s_instance;
    private readonly World m_world;

    private WorldGenerator(World world) { m_world = world; }

    /// <summary>The generator of the loaded world.</summary>
    public static WorldGenerator instance
    {
        get
        {
            World world = ZNet.instance ? ZNet.instance.GetWorld() : null;
            if (world == null) return null;
            if (s_instance == null || s_instance.m_world != world) s_instance = new WorldGenerator(world);
            return s_instance;
        }
    }

    public float GetHeight(float wx, float wz) => ZoneSystem.instance.GetGroundHeight(new Vector3(wx, 0f, wz));
    public Heightmap.Biome GetBiome(float wx, float wz) => Heightmap.Biome.Meadows;
}

public class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public MeshCollider m_collider;

    private void Awake()
    {
        m_collider = GetComponent<MeshCollider>();
        s_heightmaps.Add(this);
    }

    private void OnDestroy() => s_heightmaps.Remove(this);

    private bool Covers(Vector3 p)
    {
        Bounds b = m_collider.bounds;
        return p.x >= b.min.x && p.x <= b.max.x && p.z >= b.min.z && p.z <= b.max.z;
    }

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.FirstOrDefault(h => h && h.m_collider && h.Covers(point));

    public bool GetHeight(Vector3 worldPos, out float height)
    {
        height = m_collider.bounds.max.y;
        return Covers(worldPos);
    }
}

public class ZoneLocation
{
    public string m_name = "";
}

public struct LocationInstance
{
    public ZoneLocation m_location;
    public Vector3 m_position;
    public bool m_placed;
}
