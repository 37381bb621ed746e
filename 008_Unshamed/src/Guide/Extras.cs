/*
 * Builds extra detail text for a few achievements, chosen by achievement id in For. For hands each
 * known id to one builder and returns an empty string for any other id or when a builder throws.
 * The builders read live game state: prefabs through ZNetScene, build pieces, items and recipes
 * through ObjectDB, and the local player and profile. Each builder assembles lines with Fmt
 * helpers and the local Pair and Met, and one rich flag chooses between tagged panel text and
 * plain indented text all the way down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Unshamed.Guide
{
    // Detail the plain numbers do not show, such as what reaches a tag or what
    // reaches a pickup. The lists are read from the same live data the checks
    // read, so they cannot drift from what actually counts.
    internal static class Extras
    {
        /// <summary>
        /// Distance along one axis from the world origin that Explore compares the player's x and z
        /// position against.
        /// </summary>
        private const float ExploreLine = 10350f;

        /// <summary>
        /// Returns an empty string when the id has no builder or a builder throws. The exception is
        /// logged as a warning with the id and swallowed, so a failing builder leaves only a blank
        /// section.
        /// </summary>
        internal static string For(Achievement a, bool rich)
        {
            try
            {
                switch (a.m_id)
                {
                    case "GrindComfort":
                        return Comfort.Describe(rich);
                    case "BuildVillage":
                    case "BuildHouse":
                        // Both building achievements share one builder, which reads the tags to
                        // show from the achievement's own stat requirements.
                        return Tags(a, rich);
                    case "GrindForager":
                        return Pickables(rich, PlayerStatType.PickableMushroom, PlayerStatType.PickableItem);
                    case "GrindHarvest":
                        return Pickables(rich, PlayerStatType.PickableFlower);
                    case "DeathByTreeAll":
                        return Trees(rich);
                    case "GrindCook":
                        return Cookables(rich);
                    case "ExploreNSEW":
                        return Explore(rich, false);
                    case "ExploreNSEWNoMap":
                        return Explore(rich, true);
                    case "GrindDays":
                        return Days(rich);
                    case "GrindBuild":
                        return Debt(rich);
                }
            }
            catch (Exception e)
            {
                UnshamedPlugin.UnshamedLogger.LogWarning($"Guide extras for {a.m_id} fell over: {e.Message}");
            }
            return "";
        }

        // Every loaded prefab of one component type.
        private static IEnumerable<T> Prefabs<T>() where T : Component
        {
            // Yields nothing while there is no scene, so callers just see empty lists.
            if (!ZNetScene.instance) yield break;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (!prefab) continue;
                T found = prefab.GetComponent<T>();
                if (found != null) yield return found;
            }
        }

        // One line of a detail panel, the label pinned where the values start.
        private static string Pair(string label, string value, bool rich)
        {
            // Rich text pins the value to a tab stop at 48% of the line width. Plain text indents
            // two spaces and joins with a colon, as in "  North: past the line".
            return rich ? label + "<pos=48%>" + value : "  " + label + ": " + value;
        }

        // Grey until it is true.
        private static string Met(string text, bool met, bool rich)
        {
            // Green when met, the muted color otherwise. Plain text carries no hint of either.
            return rich ? "<color=" + (met ? "#74D966" : Fmt.Muted) + ">" + text + "</color>" : text;
        }

        private static string Tags(Achievement a, bool rich)
        {
            List<Piece> pieces = ObjectDB.instance
                ? ObjectDB.instance.GetAllBuildPieces(true).Where(p => p).ToList()
                : new List<Piece>();
            Piece.UsageTagFlags[] flags =
                (Piece.UsageTagFlags[])Enum.GetValues(typeof(Piece.UsageTagFlags));

            var tags = new List<(string name, Piece.UsageTagFlags flag, int stat, float need)>();
            foreach (Achievement.PlayerStatRequirement req in a.m_statTrigger)
            {
                // Tag stats are read as running in the usage tag enum's order from stat 171, so
                // stat 173 maps to index 2, the third enum value. Stats outside the enum's range
                // are skipped. The same index is the slot read from Piece.m_tagStats below.
                int i = (int)req.m_stat - 171;
                if (i < 0 || i >= flags.Length) continue;
                // Tries the game's tag token first, then falls back to the flag name, which Loc
                // splits into words at case changes and underscores.
                tags.Add((Fmt.Loc("$tag_" + flags[i].ToString().ToLowerInvariant(), flags[i].ToString()),
                    flags[i], i, req.m_amountAboveEquals));
            }

            var sb = new StringBuilder();

            // Live counts appear only once m_tagStats is filled. The piece lists below are written
            // either way.
            if (Piece.m_tagStats != null)
            {
                float lenient = 0f, needed = 0f;
                sb.AppendLine(Fmt.Heading("Right now", rich));
                sb.AppendLine(Fmt.Dim("Your pieces loaded around you, as of the last one you placed.", rich));
                foreach ((string name, _, int stat, float need) in tags)
                {
                    // An index past the array's end reads as zero pieces.
                    int have = stat < Piece.m_tagStats.Length ? Piece.m_tagStats[stat] : 0;
                    needed += need;
                    // Each tag adds its count capped at 1.15 times its need. With need 10, a count
                    // of 20 adds 11.5 and a count of 5 adds 5. The total must be strictly greater
                    // than the summed needs to show as met.
                    lenient += Mathf.Min(have, need * 1.15f);
                    sb.AppendLine(Pair(name,
                        Met($"{have} / {Requirements.Number(need)}", have >= need, rich), rich));
                }
                sb.AppendLine(Pair("Lenient score",
                    Met($"{Requirements.Number(lenient)}, needs over {Requirements.Number(needed)}",
                        lenient > needed, rich), rich));
                sb.AppendLine(Fmt.Gap(rich));
            }

            sb.AppendLine(Fmt.Heading("Pieces with each tag", rich));
            sb.AppendLine("One piece can carry several tags and counts toward all of them.");
            foreach ((string name, Piece.UsageTagFlags flag, _, float need) in tags)
            {
                // A piece matches when its usage flags share any bit with the tag. Names are
                // deduplicated after localizing, so pieces with the same display name count once
                // in the total.
                List<string> tagged = pieces
                    .Where(p => (p.m_usage & flag) != 0)
                    .Select(p => Fmt.Loc(p.m_name, p.name))
                    .Distinct()
                    .OrderBy(n => n)
                    .ToList();
                sb.AppendLine(Fmt.Gap(rich));
                sb.AppendLine(Fmt.Sub(name, $"{Requirements.Number(need)} needed, {tagged.Count} pieces", rich));
                sb.AppendLine(tagged.Count == 0 ? Fmt.Dim("  none loaded", rich) : Fmt.Columns(tagged, rich));
            }
            return sb.ToString().TrimEnd();
        }

        private static string Pickables(bool rich, params PlayerStatType[] stats)
        {
            var sb = new StringBuilder();
            sb.AppendLine(Fmt.Heading("What counts", rich));
            foreach (PlayerStatType stat in stats)
            {
                // Lists only pickables whose harvest stat matches and that yield an item prefab,
                // named by hover text with the prefab name as fallback.
                List<string> names = Prefabs<Pickable>()
                    .Where(p => p.m_harvestStat == stat && p.m_itemPrefab)
                    .Select(p => Fmt.Loc(p.GetHoverName(), p.name))
                    .Distinct()
                    .OrderBy(n => n)
                    .ToList();
                sb.AppendLine(Fmt.Gap(rich));
                sb.AppendLine(Fmt.Sub(Requirements.Label(stat.ToString()), $"{names.Count} kinds", rich));
                sb.AppendLine(names.Count == 0 ? Fmt.Dim("  nothing loaded counts", rich) : Fmt.Columns(names, rich));
            }
            return sb.ToString().TrimEnd();
        }

        private static string Trees(bool rich)
        {
            // Each kind of tree takes the tool tier its own prefab asks for,
            // and the axe named for it may be a mod's.
            List<ItemDrop> axes = ObjectDB.instance
                ? ObjectDB.instance.m_items
                    .Select(i => i ? i.GetComponent<ItemDrop>() : null)
                    .Where(i => i && i.m_itemData.m_shared.m_skillType == Skills.SkillType.Axes)
                    .ToList()
                : new List<ItemDrop>();
            // Picks the lowest-tier axe at or above the requested tier. With axes of tiers 1, 2
            // and 4, tier 2 gives the tier-2 axe "or better". A tier of zero or below reads "any
            // axe", and with no axe high enough only the number is shown.
            string Axe(int tier)
            {
                ItemDrop axe = axes.Where(x => x.m_itemData.m_shared.m_toolTier >= tier)
                    .OrderBy(x => x.m_itemData.m_shared.m_toolTier).FirstOrDefault();
                return tier <= 0 ? "any axe" : axe
                    ? Fmt.Loc(axe.m_itemData.m_shared.m_name, axe.name) + " or better"
                    : "tool tier " + tier;
            }

            var sb = new StringBuilder();
            sb.AppendLine(Fmt.Heading("Axe needed to fell each kind", rich));
            // Trees are grouped by the stat they feed, and a group needs only the lowest tier any
            // of its prefabs asks for. Plain text also names the group's prefabs.
            foreach (var group in Prefabs<TreeBase>()
                .GroupBy(t => t.m_treeStatType).OrderBy(g => g.Key))
            {
                string kind = Requirements.Label(group.Key.ToString()).Replace("Death by ", "");
                string tier = Axe(group.Min(t => t.m_minToolTier));
                sb.AppendLine(rich
                    ? Pair(kind, tier, true)
                    : "  " + kind + ": " + tier + " (" + string.Join(", ", group.Select(t => t.name).Distinct()) + ")");
            }
            return sb.ToString().TrimEnd();
        }

        private static string Cookables(bool rich)
        {
            if (!ObjectDB.instance) return "";
            // Keeps enabled recipes that make a consumable, leaving out any whose item name token
            // contains "bait" in any case.
            IEnumerable<Recipe> cooked = ObjectDB.instance.m_recipes
                .Where(r => r && r.m_item && r.m_enabled
                    && r.m_item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                    && !r.m_item.m_itemData.m_shared.m_name.ToLower().Contains("bait"));

            // Grouped by the station each recipe is made at.
            var sb = new StringBuilder();
            sb.AppendLine(Fmt.Heading("Recipes that count", rich));
            // Stations are keyed by localized name, so stations sharing a display name form one
            // group. Recipes with no station collect under "No station".
            foreach (var group in cooked.GroupBy(r => r.m_craftingStation
                    ? Fmt.Loc(r.m_craftingStation.m_name, r.m_craftingStation.name)
                    : "No station").OrderBy(g => g.Key))
            {
                List<string> dishes = group
                    .Select(r => Fmt.Loc(r.m_item.m_itemData.m_shared.m_name, r.m_item.name))
                    .Distinct()
                    .OrderBy(n => n)
                    .ToList();
                sb.AppendLine(Fmt.Gap(rich));
                sb.AppendLine(Fmt.Sub(group.Key, $"{dishes.Count} recipes", rich));
                sb.AppendLine(Fmt.Columns(dishes, rich));
            }
            return sb.ToString().TrimEnd();
        }

        // What the explore checks compare: how far along each way is now.
        private static string Explore(bool rich, bool noMap)
        {
            // At along 9000 this shows 1350 m to go. Standing exactly on the line still counts as
            // not past it.
            string Dir(string name, float along) =>
                Pair(name, along > ExploreLine ? Met("past the line", true, rich)
                    : Met(Requirements.Number(ExploreLine - along) + " m to go", false, rich), rich);

            Player player = Player.m_localPlayer;
            if (player == null) return "";
            Vector3 p = player.transform.position;

            var sb = new StringBuilder();
            sb.AppendLine(Fmt.Heading("Right now", rich));
            // South and west negate the coordinate. A player at z = -11000 is past the line
            // southward, but northward they have 21350 m to go.
            sb.AppendLine(Dir("North", p.z));
            sb.AppendLine(Dir("South", -p.z));
            sb.AppendLine(Dir("East", p.x));
            sb.AppendLine(Dir("West", -p.x));
            if (noMap)
                sb.AppendLine(Pair("No Map on this world",
                    Met(Achievements.IsCleanNoMap() ? "yes, it counts here" : "no, nothing counts here",
                        Achievements.IsCleanNoMap(), rich), rich));
            return sb.ToString().TrimEnd();
        }

        private static string Days(bool rich)
        {
            // Without a game or profile nothing is shown. Both streaks are read with the Any
            // difficulty filter.
            PlayerProfile profile = Game.instance ? Game.instance.GetPlayerProfile() : null;
            if (profile == null) return "";
            return Fmt.Heading("Right now", rich) + "\n"
                + Pair("Current streak", Requirements.Number(profile.GetStat(
                    PlayerStatType.DaysInRow, DifficultyRequirement.Any)) + " days", rich) + "\n"
                + Pair("Best streak", Requirements.Number(profile.GetStat(
                    PlayerStatType.DaysInRowMax, DifficultyRequirement.Any)) + " days", rich);
        }

        private static string Debt(bool rich)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return "";
            return Fmt.Heading("Right now", rich) + "\n"
                + Pair("Removal debt", Met(player.m_buildRemoveDebt > 0
                    ? $"next {player.m_buildRemoveDebt} placement(s) won't count"
                    : "none, every placement counts", player.m_buildRemoveDebt == 0, rich), rich);
        }
    }
}
