using System;
using System.Collections.Generic;
using System.Linq;

namespace Unshamed;

/// <summary>
/// Vanilla counts every stat twice: under Any always, and under Pure only while the character can
/// earn achievements on a pure world. What a modded or cheated character did went into Any only, so
/// the Pure achievements never saw it. This copies those numbers forward from Any into Pure and then
/// lets vanilla look for unlocks.
/// </summary>
internal static class StatSync
{
  /// <summary>
  /// Every achievement the game defines, none before the achievements are loaded.
  /// </summary>
  internal static IEnumerable<Achievement> All() =>
    Achievements.m_instance ? Achievements.m_instance.m_achievements : Enumerable.Empty<Achievement>();

  /// <summary>
  /// The achievements a copy is limited to.
  /// </summary>
  internal class Wanted
  {
    private readonly HashSet<Achievement> _achievements;
    internal Wanted(IEnumerable<Achievement> achievements) { _achievements = new HashSet<Achievement>(achievements); }
    internal bool Has(Achievement a) => _achievements.Contains(a);
  }

  /// <summary>
  /// The stats a copy moved (or, informational, would move), as "name from -> to".
  /// </summary>
  internal class Result
  {
    internal readonly List<string> Stats = new();
    internal bool Any => Stats.Count > 0;
    public override string ToString() => $"{Stats.Count} stat(s) ({string.Join(", ", Stats)})";
  }

  /// <summary>
  /// Copies each stat a locked Pure achievement needs from Any into Pure where Any is higher. Limited
  /// to the wanted achievements if given. Informational only counts, nothing is written.
  /// </summary>
  internal static Result Apply(PlayerProfile profile, bool informational = false, Wanted wanted = null)
  {
    var result = new Result();
    if (profile == null) return result;
    var pure = profile.m_playerStats[(int)DifficultyRequirement.Pure].m_stats;
    var stats = All()
      .Where(a => !a.m_unlocked && a.m_difficultyRequirement == DifficultyRequirement.Pure && (wanted == null || wanted.Has(a)))
      .SelectMany(a => a.m_statTrigger).Select(r => r.m_stat).Distinct();
    foreach (var stat in stats)
    {
      float have = profile.GetStat(stat, DifficultyRequirement.Any);
      float counted = profile.GetStat(stat, DifficultyRequirement.Pure);
      if (have <= counted) continue;
      result.Stats.Add($"{Guide.Requirements.Label(stat.ToString())} {Guide.Requirements.Number(counted)} -> {Guide.Requirements.Number(have)}");
      if (!informational) pure[stat] = have;
    }
    return result;
  }

  /// <summary>
  /// The locked achievements that would unlock once the stats are copied: each met by the Any numbers,
  /// counting those it depends on as unlocked when they would unlock too.
  /// </summary>
  internal static List<Achievement> Preview(PlayerProfile profile)
  {
    var would = new List<Achievement>();
    if (profile == null) return would;
    var done = new HashSet<Achievement>(All().Where(a => a.m_unlocked));
    for (bool more = true; more;)
    {
      more = false;
      foreach (var a in All().Where(a => !done.Contains(a) && Met(a, profile, done)).ToList())
      {
        done.Add(a);
        would.Add(a);
        more = true;
      }
    }
    return would;
  }

  private static bool Met(Achievement a, PlayerProfile profile, HashSet<Achievement> done)
  {
    if (a.m_otherAchievementTriggers.Any(o => o != null && !done.Contains(o))) return false;
    float Have(Achievement.PlayerStatRequirement r) => profile.GetStat(r.m_stat, DifficultyRequirement.Any);
    if (a.m_lenientBuildAchievement)
      return a.m_statTrigger.Sum(r => Math.Min(Have(r), r.m_amountAboveEquals * 1.15f)) > a.m_statTrigger.Sum(r => r.m_amountAboveEquals);
    return a.m_statTrigger.All(r => Have(r) >= r.m_amountAboveEquals);
  }

  /// <summary>
  /// Vanilla's own check for unlocks, popups only if Show Popups is on. Returns what it unlocked.
  /// </summary>
  internal static List<Achievement> Sweep()
  {
    var locked = All().Where(a => !a.m_unlocked).ToList();
    if (Achievements.m_instance) Achievements.m_instance.CheckAchievements(UnshamedPlugin.On(UnshamedPlugin.ShowPopups));
    return locked.Where(a => a.m_unlocked).ToList();
  }

  internal static string Name(Achievement a) => Guide.Fmt.Loc(a.m_name, a.m_id);

  internal static Achievement Find(string id) =>
    All().FirstOrDefault(a => string.Equals(a.m_id, id, StringComparison.OrdinalIgnoreCase));
}
