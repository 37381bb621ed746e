/*
 * Writes a Markdown report of all achievements to Unshamed_achievements.md in the BepInEx config
 * folder and returns the file's path. A header gives the mod version, profile name, game version,
 * time and unlocked count. Then each achievement, ordered by display name, gets a heading and its
 * plain-text panel. When it has requirements, it also gets a collapsible checklist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Unshamed.Guide
{
    // A Markdown report of every achievement and what counts toward it, written
    // to the BepInEx config folder.
    internal static class GuideDump
    {
        internal static string Write()
        {
            List<Achievement> achievements = StatSync.All().ToList();
            // Call this only while a game with a loaded profile is running, since Game.instance is
            // used without a check.
            PlayerProfile profile = Game.instance.GetPlayerProfile();

            var sb = new StringBuilder();
            sb.AppendLine("# Valheim achievements");
            sb.AppendLine();
            sb.AppendLine($"Written by Unshamed {UnshamedPlugin.ModVersion} for {profile.GetName()}, game " +
                          $"{Version.GetVersionString(false)}, {DateTime.Now:yyyy-MM-dd HH:mm}.");
            sb.AppendLine($"{achievements.Count(a => a.m_unlocked)} of {achievements.Count} unlocked. " +
                          "Every list below is what this game actually checks, mods included, and the " +
                          "numbers are this character's.");
            sb.AppendLine();

            foreach (Achievement a in achievements.OrderBy(StatSync.Name))
            {
                (int met, int total) = Requirements.Count(a);
                sb.AppendLine($"## {StatSync.Name(a)} (`{a.m_id}`)");
                sb.AppendLine();
                sb.AppendLine(AchievementsPanel.Compose(a, false));
                sb.AppendLine();

                // The requirements as a checklist.
                List<Requirement> needed = Requirements.Sorted(a);
                if (needed.Count > 0)
                {
                    // The checklist sits in an HTML details block, which Markdown viewers that
                    // accept it show collapsed. Each line uses task-list syntax, with x marking a
                    // met requirement.
                    sb.AppendLine($"<details><summary>{met} of {total} requirements met</summary>");
                    sb.AppendLine();
                    foreach (Requirement r in needed)
                        sb.AppendLine($"- [{(r.Met ? "x" : " ")}] {r.Label} ({r.Progress})");
                    sb.AppendLine();
                    sb.AppendLine("</details>");
                    sb.AppendLine();
                }
            }

            string path = Path.Combine(BepInEx.Paths.ConfigPath, "Unshamed_achievements.md");
            // Any earlier report at the same path is overwritten.
            File.WriteAllText(path, sb.ToString());
            return path;
        }
    }
}
