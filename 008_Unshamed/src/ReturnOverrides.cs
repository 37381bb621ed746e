using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace Unshamed;

/// <summary>
///     Makes chosen bool-returning methods return a forced value.
/// </summary>
internal static class ReturnOverrides
{
    /// <summary>
    /// Both postfixes are built once and shared by every method they patch.
    /// </summary>
    private static readonly HarmonyMethod TruePostfix = new(AccessTools.Method(typeof(ReturnOverrides), nameof(ReturnTrue)));
    private static readonly HarmonyMethod FalsePostfix = new(AccessTools.Method(typeof(ReturnOverrides), nameof(ReturnFalse)));

    /// <summary>
    /// A method named in both lists gets both postfixes.
    /// </summary>
    internal static void Apply(Harmony harmony, string forceTrue, string forceFalse)
    {
        foreach (MethodInfo method in Resolve(forceTrue))
        {
            Patch(harmony, method, TruePostfix, "true");
        }

        foreach (MethodInfo method in Resolve(forceFalse))
        {
            Patch(harmony, method, FalsePostfix, "false");
        }
    }

    private static void Patch(Harmony harmony, MethodInfo method, HarmonyMethod postfix, string value)
    {
        try
        {
            // If this throws, only this method is skipped, because of the catch below.
            harmony.Patch(method, postfix: postfix);
            UnshamedPlugin.UnshamedLogger.LogInfo("Forcing " + method.DeclaringType?.Name + "." + method.Name + " to return " + value);
        }
        catch (Exception e) // One bad patch shouldn't call off the others or the mod's own work
        {
            UnshamedPlugin.UnshamedLogger.LogError("Couldn't patch " + method.DeclaringType?.Name + "." + method.Name + ": " + e.Message);
        }
    }

    // Entries are comma-separated Type::Member pairs; the member may be a method or a bool property
    private static IEnumerable<MethodInfo> Resolve(string entries)
    {
        if (string.IsNullOrWhiteSpace(entries))
        {
            yield break;
        }

        foreach (string entry in entries.Split(',').Select(e => e.Trim()).Where(e => e.Length > 0))
        {
            // RemoveEmptyEntries makes "Type::" give one part and "A::B::C" give three, and both
            // are rejected below.
            string[] parts = entry.Split(new[] { "::" }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length != 2)
            {
                UnshamedPlugin.UnshamedLogger.LogError("'" + entry + "' isn't a Type::Method entry, skipping it");
                continue;
            }

            Type type = AccessTools.TypeByName(parts[0]);

            if (type == null)
            {
                UnshamedPlugin.UnshamedLogger.LogError("No type named '" + parts[0] + "', skipping '" + entry + "'");
                continue;
            }

            // The candidates are collected first so that a name with no match can be logged before
            // anything is yielded.
            MethodInfo[] methods = Candidates(type, parts[1]).ToArray();

            if (methods.Length == 0)
            {
                UnshamedPlugin.UnshamedLogger.LogError(type.Name + " has no bool-returning '" + parts[1] + "', skipping it");
                continue;
            }

            // Every bool-returning overload of the name is patched, not just one.
            foreach (MethodInfo method in methods)
            {
                yield return method;
            }
        }
    }

    // Every non-abstract method of that name that returns bool, whatever its parameters, plus the getter of a bool property of that name
    private static IEnumerable<MethodInfo> Candidates(Type type, string name)
    {
        const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        // Abstract methods have no body to patch, so they are left out.
        foreach (MethodInfo method in type.GetMethods(flags).Where(m => m.Name == name && m.ReturnType == typeof(bool) && !m.IsAbstract))
        {
            yield return method;
        }

        PropertyInfo property = type.GetProperty(name, flags);

        // A getter that exists but returns something other than bool is left out.
        if (property?.PropertyType == typeof(bool) && property.GetMethod != null)
        {
            yield return property.GetMethod;
        }
    }

    // Postfixes: the original still runs, only its result is replaced
    private static void ReturnTrue(ref bool __result)
    {
        // Harmony binds the original's return value through the parameter name __result.
        __result = true;
    }

    private static void ReturnFalse(ref bool __result)
    {
        __result = false;
    }
}
