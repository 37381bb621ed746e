/*
 * Builds a plain-text report from reflection and live game state, writes it to Unshamed_recon.txt
 * in the BepInEx config folder and returns that path. Run passes one StringBuilder through six
 * section writers in a fixed order, and each writer appends a "=== ... ===" header and then its
 * lines. Flags and Symbols both filter names through Matches, so the Interesting list decides what
 * both sections show. Sections that read live state fall back to zero stats, bare key names or a
 * short note when no game or world is loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;

namespace Unshamed;

/// <summary>
///     Writes a report of game versions, matching flags and symbols, stats, global keys, cheat commands and achievements to Unshamed_recon.txt
///     in the config folder.
/// </summary>
internal static class Recon
{
    /// <summary>
    /// Lowercase fragments that Matches looks for anywhere in a name, ignoring case, so "unlock"
    /// also matches a name like "IsUnlocked".
    /// </summary>
    private static readonly string[] Interesting = { "achiev", "trophy", "unlock", "cheat", "milestone" };

    // The game's own assemblies, not BepInEx or the runtime
    private static readonly string[] GameAssemblies = { "assembly_valheim", "assembly_utils", "assembly_guiutils", "Splatform", "Splatform.Steam", "SoftReferenceableAssets" };

    internal static string Run()
    {
        StringBuilder report = new();

        Versions(report);
        Flags(report);
        Symbols(report);
        Enums(report);
        CheatCommands(report);
        Achievements(report);

        string path = Path.Combine(Paths.ConfigPath, "Unshamed_recon.txt");
        // Overwrites any report from an earlier run.
        File.WriteAllText(path, report.ToString());
        return path;
    }

    private static void Versions(StringBuilder sb)
    {
        sb.AppendLine("=== versions ===");
        sb.AppendLine("game        " + Version.GetVersionString());
        sb.AppendLine("mod         " + MyPluginInfo.PLUGIN_VERSION);
        sb.AppendLine("network     " + Version.m_networkVersion);
        sb.AppendLine("player      " + Version.m_playerVersion);
        sb.AppendLine("world       " + Version.m_worldVersion);
        sb.AppendLine("item data   " + Version.m_itemDataVersion);
        sb.AppendLine("player data " + Version.m_playerDataVersion);
        sb.AppendLine("isModded    " + Game.isModded);
        sb.AppendLine();
    }

    private static void Flags(StringBuilder sb)
    {
        sb.AppendLine("=== bool fields worth a look ===");

        IEnumerable<Type> types = new[] { typeof(PlayerProfile), typeof(World), typeof(ItemDrop.ItemData), typeof(Terminal.ConsoleCommand) };

        foreach (Type type in types)
        {
            // Instance and static, public and private fields are all scanned, and a field is
            // listed only if it is typed bool and its name contains a keyword.
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(bool) && Matches(f.Name)))
            {
                sb.AppendLine(type.Name + "." + field.Name);
            }
        }

        sb.AppendLine();
    }

    private static void Symbols(StringBuilder sb)
    {
        sb.AppendLine("=== types and members matching " + string.Join("/", Interesting) + " ===");

        // Only assemblies already loaded into the domain are scanned, and only those whose simple
        // name exactly equals an entry in GameAssemblies.
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => GameAssemblies.Contains(a.GetName().Name)))
        {
            foreach (Type type in Types(assembly))
            {
                // Worked out once per type so that the member loop below can tell whether the type
                // line was already written.
                bool typeMatches = Matches(type.Name);

                if (typeMatches)
                {
                    sb.AppendLine("type   " + type.FullName);
                }

                foreach (MemberInfo member in type.GetMembers(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(m => Matches(m.Name)))
                {
                    // For a type that already matched, get_ accessor methods are dropped, because
                    // GetMembers also returns the property under its own name.
                    if (typeMatches && member.MemberType == MemberTypes.Method && member.Name.StartsWith("get_"))
                    {
                        continue;
                    }

                    sb.AppendLine("member " + type.FullName + "." + Signature(member));
                }
            }
        }

        sb.AppendLine();
    }

    // Parameter and return types are listed so overloads can be told apart
    private static string Signature(MemberInfo member)
    {
        if (member is not MethodInfo method)
        {
            return member.Name;
        }

        // For example, Foo(int, string) returning bool prints as "Foo(Int32, String) -> Boolean".
        return method.Name + "(" + string.Join(", ", method.GetParameters().Select(p => p.ParameterType.Name)) + ") -> " + method.ReturnType.Name;
    }

    private static void Enums(StringBuilder sb)
    {
        // Values come from the current player's profile
        Dictionary<PlayerStatType, float> stats = Game.instance != null ? Game.instance.GetPlayerProfile()?.m_playerStats[0].m_stats : null;

        sb.AppendLine("=== PlayerStatType (" + Enum.GetValues(typeof(PlayerStatType)).Length + " members) ===");

        foreach (PlayerStatType stat in Enum.GetValues(typeof(PlayerStatType)).Cast<PlayerStatType>())
        {
            float value = stats != null && stats.TryGetValue(stat, out float found) ? found : 0f;
            // Numeric value right-aligned in 4 columns, then the name padded to 28 columns, then
            // the stat value.
            sb.AppendLine(string.Format("{0,4}  {1,-28} {2}", (int)stat, stat, value));
        }

        sb.AppendLine();
        sb.AppendLine("=== GlobalKeys ===");

        foreach (GlobalKeys key in Enum.GetValues(typeof(GlobalKeys)).Cast<GlobalKeys>())
        {
            // Only a key that GetGlobalKey reports as set gets " = value" after it, and with no
            // ZoneSystem every key prints bare.
            string state = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key, out string value) ? " = " + value : "";
            sb.AppendLine(string.Format("{0,4}  {1}{2}", (int)key, key, state));
        }

        sb.AppendLine();
    }

    private static void CheatCommands(StringBuilder sb)
    {
        sb.AppendLine("=== commands that set the flag ===");

        // Only commands whose IsCheat is true are listed, sorted by their key.
        foreach (KeyValuePair<string, Terminal.ConsoleCommand> command in Terminal.commands.Where(c => c.Value.IsCheat).OrderBy(c => c.Key))
        {
            sb.AppendLine(command.Key);
        }

        sb.AppendLine();
    }

    private static void Achievements(StringBuilder sb)
    {
        sb.AppendLine("=== achievements ===");

        List<Achievement> all = StatSync.All().ToList();

        // An empty result ends the section with a note in place of the counts and the list.
        if (all.Count == 0)
        {
            sb.AppendLine("none loaded, get into a world first");
            return;
        }

        sb.AppendLine(all.Count + " defined, " + all.Count(a => a.m_unlocked) + " unlocked");

        foreach (Achievement achievement in all.OrderBy(a => a.m_id))
        {
            // Each row holds a checkbox for the unlocked state, then the id, the difficulty
            // requirement, the name and the StatSync name, in padded columns.
            sb.AppendLine(string.Format("{0} {1,-32} {2,-10} {3,-28} {4}", achievement.m_unlocked ? "[x]" : "[ ]",
                achievement.m_id, achievement.m_difficultyRequirement, achievement.m_name, StatSync.Name(achievement)));
        }
    }

    // GetTypes throws when some types fail to load; the ones that did load are still returned, with nulls in place of the rest
    private static IEnumerable<Type> Types(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // Keeps the types that loaded and drops the null slots, so the scan goes on over a
            // partly loadable assembly.
            return ex.Types.Where(t => t != null);
        }
    }

    private static bool Matches(string name)
    {
        // True if any keyword occurs as a substring of the name.
        return Interesting.Any(i => name.IndexOf(i, StringComparison.OrdinalIgnoreCase) >= 0);
    }
}
