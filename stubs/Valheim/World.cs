// Stand-in for the game's world data: its name and whether cheats were used in it; and the global
// keys, the world modifiers that ZoneSystem holds. Also the world's identity (uid, seed), its
// generator, and the locations placed in it: the stand-in world is flat ground at the ground height.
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

public enum GlobalKeys { NoMap, PlayerDamage, EnemyDamage, ResourceRate, NoPortals, NoBossPortals, NoWorkbench = 24, NoBuildCost = 25 }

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
    public Heightmap.Biome GetBiome(float wx, float wz) => Heightmap.FindBiome(new Vector3(wx, 0f, wz));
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
