// Stand-in for the game's achievements: each unlocks once its stat requirements (or the other
// achievements it depends on) are met, if the character can get achievements at all. Unlocks are
// kept in the game folder, as the platform keeps them for the account.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum DifficultyRequirement { Any, Pure }

public class Achievement
{
    public string m_id = "";
    public string m_name = "";
    public string m_description = "";
    public bool m_unlocked;
    public bool m_isSecret;
    public bool m_clickable = true;
    public bool m_lenientBuildAchievement;
    public DifficultyRequirement m_difficultyRequirement;
    public List<Achievement> m_otherAchievementTriggers = new List<Achievement>();
    public List<PlayerStatRequirement> m_statTrigger = new List<PlayerStatRequirement>();

    public class PlayerStatRequirement
    {
        public PlayerStatType m_stat;
        public float m_amountAboveEquals;
    }
}

public class Achievements : MonoBehaviour
{
    public static Achievements m_instance;
    public List<Achievement> m_achievements = new List<Achievement>();

    private static string UnlockedPath => Path.Combine(Application.persistentDataPath, "achievements.txt");

    private void Awake()
    {
        m_instance = this;
        var unlocked = new HashSet<string>(File.Exists(UnlockedPath) ? File.ReadAllLines(UnlockedPath) : new string[0]);
        foreach (Achievement a in m_achievements) a.m_unlocked |= unlocked.Contains(a.m_id);
    }

    /// <summary>False in a modded game, for a character that used cheats, in a cheated world or while a cheated
    /// item is carried. With showMessage the reason is shown on screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CanGetAchievements(bool showMessage)
    {
        PlayerProfile profile = Game.instance ? Game.instance.GetPlayerProfile() : null;
        string reason = profile != null && profile.m_usedCheats ? "$achievements_permanently_cheated_character"
            : ZNet.instance && ZNet.instance.GetWorld().m_cheated ? "$achievements_permanently_cheated_world"
            : Player.m_localPlayer && Player.m_localPlayer.GetInventory().GetAllItems().Any(i => i.m_cheated) ? "$achievements_temporarily_cheated"
            : null;
        if (reason != null && showMessage && MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, reason);
        return !Game.isModded && reason == null;
    }

    /// <summary>True when the world has No Map on.</summary>
    public static bool IsCleanNoMap() => ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoMap, out _);

    /// <summary>A pure world has no modifier easing it: no global key set besides No Map.</summary>
    public static bool IsPureWorld() => !ZoneSystem.instance || ZoneSystem.instance.m_globalKeys.Keys.All(k => k == GlobalKeys.NoMap);

    /// <summary>Unlocks every achievement whose requirements are met, if the character can get achievements;
    /// each unlock shows a popup unless showPopups is false.</summary>
    public void CheckAchievements(bool showPopups = true)
    {
        PlayerProfile profile = Game.instance ? Game.instance.GetPlayerProfile() : null;
        if (profile == null) return;
        List<Achievement> due = m_achievements.Where(a => !a.m_unlocked && IsMet(a, profile)).ToList();
        if (due.Count == 0 || !CanGetAchievements(true)) return;
        for (; due.Count > 0; due = m_achievements.Where(a => !a.m_unlocked && IsMet(a, profile)).ToList())
            foreach (Achievement a in due)
            {
                a.m_unlocked = true;
                File.AppendAllLines(UnlockedPath, new[] { a.m_id });
                if (showPopups && MessageHud.instance)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "$achievement_unlocked: " + a.m_name);
            }
    }

    /// <summary>Every other achievement unlocked and every stat at its amount; a lenient one needs the stats,
    /// each counted up to 115% of its amount, to add up to more than the amounts.</summary>
    private static bool IsMet(Achievement a, PlayerProfile profile)
    {
        if (a.m_otherAchievementTriggers.Any(o => o != null && !o.m_unlocked)) return false;
        float Have(Achievement.PlayerStatRequirement r) => profile.GetStat(r.m_stat, a.m_difficultyRequirement);
        if (a.m_lenientBuildAchievement)
            return a.m_statTrigger.Sum(r => Mathf.Min(Have(r), r.m_amountAboveEquals * 1.15f)) > a.m_statTrigger.Sum(r => r.m_amountAboveEquals);
        return a.m_statTrigger.All(r => Have(r) >= r.m_amountAboveEquals);
    }
}
