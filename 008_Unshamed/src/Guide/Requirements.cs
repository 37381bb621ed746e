using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Unshamed.Guide
{
    // What an achievement checks, read the way vanilla reads it: each stat at the achievement's
    // difficulty against its amount, and each achievement it depends on.
    internal static class Requirements
    {
        // A game token ("$achievement_boss1") is localized; a stat name ("DaysInRowMax") becomes
        // words ("Days in row max").
        internal static string Label(string key)
        {
            if (key.StartsWith("$")) return Fmt.Loc(key, key.Substring(1));
            string words = Regex.Replace(key, "(?<=[a-z])(?=[A-Z0-9])", " ");
            return words.Length == 0 ? words : words.Substring(0, 1) + words.Substring(1).ToLowerInvariant();
        }

        // Whole numbers plain, others to two places: 2350, 11.5.
        internal static string Number(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        // Unmet first, each group in the achievement's order.
        internal static List<Requirement> Sorted(Achievement a)
        {
            PlayerProfile profile = Game.instance ? Game.instance.GetPlayerProfile() : null;
            return a.m_statTrigger
                .Select(r => (r, have: profile?.GetStat(r.m_stat, a.m_difficultyRequirement) ?? 0f))
                .Select(x => new Requirement(x.r.m_stat.ToString(), x.have, x.r.m_amountAboveEquals, x.have >= x.r.m_amountAboveEquals))
                .Concat(a.m_otherAchievementTriggers.Where(o => o != null)
                    .Select(o => new Requirement(o.m_name, o.m_unlocked ? 1f : 0f, 1f, o.m_unlocked)))
                .OrderBy(r => r.Met)
                .ToList();
        }

        internal static (int met, int total) Count(Achievement a)
        {
            List<Requirement> all = Sorted(a);
            return (all.Count(r => r.Met), all.Count);
        }

        // The lenient score: each stat counts up to 115% of its amount, and the sum must be more than
        // the amounts added up.
        internal static (float have, float need) Lenient(Achievement a)
        {
            List<Requirement> stats = Sorted(a).Where(r => !r.Key.StartsWith("$")).ToList();
            return (stats.Sum(r => Mathf.Min(r.Have, r.Need * 1.15f)), stats.Sum(r => r.Need));
        }

        internal static string DifficultyText(Achievement a) => a.m_difficultyRequirement == DifficultyRequirement.Pure
            ? "Pure, only counts on a world with no modifier making it easier"
            : "Any, counts on every world";

        internal static DifficultyRequirement CurrentDifficulty() =>
            Achievements.IsPureWorld() ? DifficultyRequirement.Pure : DifficultyRequirement.Any;
    }
}
