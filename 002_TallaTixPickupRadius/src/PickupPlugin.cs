/*
 * Raises Valheim's automatic pickup range to a configurable minimum and pulls items in faster, by
 * rewriting the IL of Player.AutoPickup. Awake binds the setting and applies the patch. The
 * transpiler finds the game's range loads and two float constants by their surrounding
 * instructions, then swaps in calls to PickupRange and ArrivalDistance. Each rewrite whose pattern
 * is not found is skipped with a warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TallaTix.PickupRadius;

[BepInPlugin(Id, "TallaTix Pickup Radius", "1.1.0")]
public sealed class PickupPlugin : BaseUnityPlugin
{
    private const string Id = "tallatix.valheim.pickupradius";
    /// <summary>
    /// Replaces the game's pull constant of 15, and also scales ArrivalDistance.
    /// </summary>
    private const float PullMetersPerSecond = 60f;
    private static ConfigEntry<float>? radius;
    private static ManualLogSource? log;
    private Harmony? harmony;

    private void Awake()
    {
        // Dedicated servers need no local pickup hook.
        if (Application.isBatchMode) return;

        // PickupRange reads the value on every call, so edits apply without a restart.
        radius = Config.Bind("Pickup", "RadiusMeters", 12f, new ConfigDescription(
            "Minimum automatic pickup radius in meters. Changes apply immediately.",
            new AcceptableValueRange<float>(2f, 60f)));
        log = Logger;
        harmony = new Harmony(Id);
        harmony.PatchAll(typeof(AutoPickup));
    }

    private void OnDestroy() => harmony?.UnpatchSelf();
    /// <summary>
    /// The setting is a floor: a game range of 2 with a setting of 12 yields 12. radius is set in
    /// Awake before patching, so it is non-null whenever this runs.
    /// </summary>
    private static float PickupRange(Player player) => Math.Max(player.m_autoPickupRange, radius!.Value);
    /// <summary>
    /// A 0.02 s frame gives 60 × 0.02 = 1.2 m; a 0.004 s frame gives 0.24, which is held at 0.3.
    /// </summary>
    private static float ArrivalDistance(float deltaTime) => Math.Max(.3f, PullMetersPerSecond * deltaTime);

    [HarmonyPatch(typeof(Player), nameof(Player.AutoPickup), new[] { typeof(float) })]
    private static class AutoPickup
    {
        // Keep the game's convergence, terrain, containment, and Y-clamp math; only the range loads and
        // two guarded operands are changed. Patching physics by copying it would fall behind every game patch.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = instructions.ToList();
            var rangeField = AccessTools.Field(typeof(Player), nameof(Player.m_autoPickupRange));
            var ranges = list.Where(i => i.opcode == OpCodes.Ldfld && Equals(i.operand, rangeField)).ToArray();
            var arrivalIndex = -1;
            var vanillaPull = -1;
            // Starting at 3 and stopping 6 short of the end keeps the offsets below inside the
            // list; i + 7 is checked separately.
            for (var i = 3; i + 6 < list.Count; i++)
            {
                if (list[i].opcode != OpCodes.Ldc_R4) continue;
                if (Equals(list[i].operand, .3f) && Equals(list[i - 3].operand, rangeField) &&
                    (list[i + 1].opcode == OpCodes.Bge_Un || list[i + 1].opcode == OpCodes.Bge_Un_S) &&
                    i + 7 < list.Count && Calls(list[i + 7], typeof(Humanoid), nameof(Humanoid.Pickup)))
                    arrivalIndex = i;
                if (Equals(list[i].operand, 15f) && Calls(list[i - 1], typeof(Vector3), nameof(Vector3.Normalize)) &&
                    Calls(list[i + 3], typeof(Vector3), "op_Multiply") && list[i + 4].opcode == OpCodes.Ldarg_1 &&
                    Calls(list[i + 5], typeof(Vector3), "op_Multiply"))
                    vanillaPull = i;
            }

            // Each ldfld consumes the player reference already on the stack, and the static call
            // takes that same reference as its argument, so the stack is unchanged.
            if (ranges.Length == 2)
            {
                var method = AccessTools.Method(typeof(PickupPlugin), nameof(PickupRange));
                foreach (var range in ranges) { range.opcode = OpCodes.Call; range.operand = method; }
            }
            else log?.LogWarning("Pickup range patch skipped: the game's range checks changed.");

            if (arrivalIndex < 0 || vanillaPull <= arrivalIndex)
                log?.LogWarning("Faster pickup skipped: the game's attraction or collection branch changed.");
            else
            {
                // This operand is set before the insert below, which shifts every later index by
                // one.
                list[vanillaPull].operand = PullMetersPerSecond;
                // Distance is max(0.3, speed * dt); replace only the 0.3 load, preserving floor behavior.
                list[arrivalIndex].opcode = OpCodes.Ldarg_1;
                list[arrivalIndex].operand = null;
                list.Insert(arrivalIndex + 1, new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(PickupPlugin), nameof(ArrivalDistance))));
            }
            return list;
        }

        // Matches call or callvirt by declaring type and name only, so overloads are not told
        // apart.
        private static bool Calls(CodeInstruction instruction, Type declaringType, string name)
        {
            if (instruction.opcode != OpCodes.Call && instruction.opcode != OpCodes.Callvirt) return false;
            return instruction.operand is MethodInfo method && method.DeclaringType == declaringType && method.Name == name;
        }
    }
}
