using HarmonyLib;
using System;
using UnityEngine;

namespace ValheimWayfinder
{
    /// <summary>
    /// Named high-level tracking policies.
    /// </summary>
    public enum TrackingPreset
    {
        PositionOnly,
        OreOnly,
        Creatures,
        Sailing,
        Building,
        Fishing,
        Exploration,
        /// <summary>Every category.</summary>
        All,
        Custom
    }

    /// <summary>Bitmask of presentation filters over real observations.</summary>
    [Flags]
    public enum TrackingGroup
    {
        /// <summary>No matching observations are shown.</summary>
        None = 0,
        Ore = 1 << 0,
        Creatures = 1 << 1,
        Buildings = 1 << 2,
        Boats = 1 << 3,
        Fish = 1 << 4,
        Graves = 1 << 5,
        Crew = 1 << 6,
        Locations = 1 << 7,
        Terrain = 1 << 8,
        Spawners = 1 << 9,
        /// <summary>All observation groups.</summary>
        All = (1 << 10) - 1
    }
}
