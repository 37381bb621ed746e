// Stand-in for the game's character profile: the character's stats, counted per difficulty
// (PlayerProfile.m_playerStats is indexed by DifficultyRequirement), the commands it used and its
// cheat marks, saved to and loaded from a text file under the game's data folder; and the items it
// crafted and picked, counted by name. Also the character's id and spawn point, which the game
// respawns it with, and the pins its map saved.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public enum PlayerStatType
{
    Null, Deaths, Jumps, Builds, EnemyKills, BossKills, TreeChops, PickableMushroom, PickableItem, PickableFlower,
    DaysInRow, DaysInRowMax, Crafts, Cooked,
}

public class PlayerProfile
{
    public PlayerStats[] m_playerStats = { new PlayerStats(), new PlayerStats() };
    public bool m_usedCheats;
    /// <summary>Set for a character whose cheats the game lets pass: what it spawns is not marked as cheated.</summary>
    public bool m_cheatBypass;
    private readonly string m_playerName;

    public PlayerProfile(string playerName) { m_playerName = playerName; }

    public class PlayerStats
    {
        public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
        public Dictionary<string, float> m_knownCommands = new Dictionary<string, float>();
    }

    public string GetName() => m_playerName;

    public float GetStat(PlayerStatType stat, DifficultyRequirement difficulty) =>
        m_playerStats[(int)difficulty].m_stats.TryGetValue(stat, out float value) ? value : 0f;

    public static string GetPath(string playerName) => Path.Combine(Application.persistentDataPath, "characters", playerName + ".fch");

    public void Save()
    {
        var lines = new List<string> { "usedCheats " + m_usedCheats, "cheatBypass " + m_cheatBypass };
        for (int d = 0; d < m_playerStats.Length; d++)
            lines.AddRange(m_playerStats[d].m_stats.Select(s => $"stat {(DifficultyRequirement)d} {s.Key} {s.Value.ToString(CultureInfo.InvariantCulture)}"));
        lines.AddRange(m_playerStats[0].m_knownCommands.Select(c => $"command {c.Key} {c.Value.ToString(CultureInfo.InvariantCulture)}"));
        Directory.CreateDirectory(Path.GetDirectoryName(GetPath(m_playerName)));
        File.WriteAllLines(GetPath(m_playerName), lines);
    }

    /// <summary>The saved character of that name, or a new one.</summary>
    public static PlayerProfile Load(string playerName)
    {
        var profile = new PlayerProfile(playerName);
        if (!File.Exists(GetPath(playerName))) return profile;
        foreach (string[] w in File.ReadAllLines(GetPath(playerName)).Select(l => l.Split(' ')))
            switch (w[0])
            {
                case "usedCheats": profile.m_usedCheats = bool.Parse(w[1]); break;
                case "cheatBypass": profile.m_cheatBypass = bool.Parse(w[1]); break;
                case "stat":
                    profile.m_playerStats[(int)Enum.Parse<DifficultyRequirement>(w[1])].m_stats[Enum.Parse<PlayerStatType>(w[2])] = float.Parse(w[3], CultureInfo.InvariantCulture);
                    break;
                case "command": profile.m_playerStats[0].m_knownCommands[w[1]] = float.Parse(w[2], CultureInfo.InvariantCulture); break;
            }
        return profile;
    }

    /// <summary>Set while the game lets cheats pass: what a player makes is then not marked as cheated.</summary>
    public static bool s_bypassCheatChecks;
    public readonly Dictionary<string, float> m_itemCraftStats = new Dictionary<string, float>();
    public readonly Dictionary<string, float> m_pickableStats = new Dictionary<string, float>();

    public void IncrementStatItemCraft(string item, float amount = 1f, bool skipPlatform = false) => m_itemCraftStats[item] = m_itemCraftStats.GetValueOrDefault(item) + amount;
    public void IncrementStatPickable(string item, float amount = 1f, bool skipPlatform = false) => m_pickableStats[item] = m_pickableStats.GetValueOrDefault(item) + amount;

    private long m_playerID;
    public Vector3 m_spawnPoint = new Vector3(0f, 32f, 0f);
    /// <summary>The pins the map saved, one "name|type|x|z" line each.</summary>
    public string m_mapData = "";
    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long id) => m_playerID = id;
}
