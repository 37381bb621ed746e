/*
 * Replaces Pet Pantry's IsHungry postfix with a gated call. Install finds that plugin's postfix,
 * keeps it as a delegate and unpatches it. This class's own Postfix then calls it only when the
 * tame is hungry and FeedTrough finds no pen. Restore re-applies the postfix under its original
 * owner, priority and ordering.
 */
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using TallaTix.Blacksmithing;

namespace TallaTix.Efficiencies;

/// <summary>
/// Takes over Pet Pantry's hunger postfix and runs it only for tames without a linked pen.
/// Restore puts Pet Pantry's original patch back.
/// </summary>
[HarmonyPatch(typeof(Tameable), nameof(Tameable.IsHungry))]
internal static class PantryCompatibility
{
    private delegate void Feed(Tameable tameable, ref bool hungry);

    private static Feed previous;
    private static System.Action restore;

    internal static void Install(Harmony harmony)
    {
        if (!Chainloader.PluginInfos.TryGetValue("Azumatt.PetPantry", out PluginInfo info))
            return;
        System.Type type = info.Instance.GetType().Assembly.GetType("PetPantry.Patches.Tameable_IsHungry_Patch");
        if (type == null)
            return;
        MethodInfo method = AccessTools.Method(type, "Postfix");
        MethodInfo hunger = AccessTools.Method(typeof(Tameable), nameof(Tameable.IsHungry));
        // It does nothing when the plugin, its patch type or its applied postfix is not found, and
        // in that case Restore does nothing either.
        Patch patch = Harmony.GetPatchInfo(hunger)?.Postfixes.FirstOrDefault(p => p.PatchMethod == method);
        if (patch == null)
            return;
        previous = (Feed)method.CreateDelegate(typeof(Feed));
        harmony.Unpatch(hunger, method);
        // The captured patch data lets Restore rebuild the postfix exactly as it was ordered.
        restore = () => new Harmony(patch.owner).Patch(hunger, postfix: new HarmonyMethod(method) { priority = patch.priority, before = patch.before, after = patch.after });
    }

    internal static void Restore()
    {
        previous = null;
        restore?.Invoke();
        restore = null;
    }

    private static void Postfix(Tameable __instance, ref bool __result)
    {
        // The previous postfix can only change a hungry result, and is skipped for tames with a
        // pen.
        if (__result && previous != null && !FeedTrough.HasPen(__instance))
            previous(__instance, ref __result);
    }
}
