// Stand-in for the game's zone loading: the zones loaded around the local player (within the
// simulation distance), the sector grid that ZDOMan.m_objectsBySector is indexed by, the solid
// height at a point, and the locations placed in the world (a start temple at the centre).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ZoneSystem
{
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
        GetGroundHeight(p, out float ground);
        int solid = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
        height = Physics.Raycast(new Vector3(p.x, 1000f, p.z), Vector3.down, out RaycastHit hit, 2000f, solid) ? Math.Max(hit.point.y, ground) : ground;
        return true;
    }

    public void RegisterLocation(string name, Vector3 position, bool placed)
    {
        m_locationInstances[GetZone(position)] = new LocationInstance { m_location = new ZoneLocation { m_name = name }, m_position = position, m_placed = placed };
    }

    private void Start() => RegisterLocation("StartTemple", Vector3.zero, true);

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
