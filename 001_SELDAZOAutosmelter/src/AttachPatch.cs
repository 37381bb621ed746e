/*
 * Attaches tracking components to game objects as they wake, keeps those trackers current, and
 * passes the producing smelter on to its spawned output. One Harmony postfix runs after the Awake
 * of six game types and adds a station, chest, ward or ground tracker at most once per object.
 * Three more postfixes call the matching tracker's Refresh from periodic game methods. A
 * transpiler on Smelter.Spawn redirects its one output creation call so the new drop and its
 * station reach Plugin.Capture. Every hook returns early unless Plugin.Running, and exceptions go
 * to Plugin.Fault.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace SELDAZO.Autosmelter
{
    /// <summary>Postfix-only awake handlers.</summary>
    [HarmonyPatch]
    internal static class AttachPatch
    {
        /// <summary>
        /// Harmony patches each method yielded here with the single Postfix below, so that Postfix
        /// takes any of these types through a shared Component parameter.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Smelter), "Awake");
            yield return AccessTools.Method(typeof(CookingStation), "Awake");
            yield return AccessTools.Method(typeof(Fireplace), "Awake");
            yield return AccessTools.Method(typeof(Container), "Awake");
            yield return AccessTools.Method(typeof(PrivateArea), "Awake");
            yield return AccessTools.Method(typeof(ItemDrop), "Awake");
        }

        /// <summary>
        /// Each as-cast below matches at most one of the six types, and the GetComponent null
        /// checks keep a repeated Awake from adding a second tracker.
        /// </summary>
        static void Postfix(Component __instance)
        {
            if (!Plugin.Running) { return; }
            try
            {
                Smelter smelter = __instance as Smelter;
                // A smelter is tracked only when at least one conversion names an output item; a
                // null list or one with only empty outputs gets no tracker.
                if (smelter != null && smelter.m_conversion != null &&
                    smelter.m_conversion.Exists(recipe => recipe != null && recipe.m_to != null) &&
                    smelter.GetComponent<StationEntry>() == null)
                {
                    smelter.gameObject.AddComponent<StationEntry>();
                }
                CookingStation cooking = __instance as CookingStation;
                // A cooking station needs a prefab that Policy accepts as a slot or food-fuel
                // station, and a conversion with an output.
                if (cooking != null && (Policy.AllowedSlotStation(Plugin.Prefab(cooking.gameObject)) ||
                    Policy.FoodFuelStation(Plugin.Prefab(cooking.gameObject))) &&
                    cooking.m_conversion != null &&
                    cooking.m_conversion.Exists(r => r != null && r.m_to != null) &&
                    cooking.GetComponent<StationEntry>() == null)
                {
                    cooking.gameObject.AddComponent<StationEntry>();
                }
                Fireplace fire = __instance as Fireplace;
                // A fire is tracked only when Policy treats its prefab as a cooking fire, it
                // accepts refills, and its fuel is not infinite.
                if (fire != null && Policy.CookingFire(Plugin.Prefab(fire.gameObject)) && fire.m_canRefill && !fire.m_infiniteFuel &&
                    fire.GetComponent<StationEntry>() == null)
                {
                    fire.gameObject.AddComponent<StationEntry>();
                }
                Container chest = __instance as Container;
                if (chest != null && chest.GetInventory() != null && chest.GetComponent<ChestEntry>() == null)
                {
                    chest.gameObject.AddComponent<ChestEntry>();
                }
                PrivateArea ward = __instance as PrivateArea;
                if (ward != null && ward.GetComponent<WardEntry>() == null)
                {
                    ward.gameObject.AddComponent<WardEntry>();
                }
                ItemDrop drop = __instance as ItemDrop;
                if (drop != null && drop.GetComponent<GroundEntry>() == null)
                {
                    drop.gameObject.AddComponent<GroundEntry>();
                }
            }
            catch (Exception exception) { Plugin.Instance.Fault(exception); }
        }
    }

    /// <summary>
    /// CheckForChanges, UpdateStatus and SlowUpdate run repeatedly, so these postfixes keep calling
    /// each tracker's Refresh. Objects that woke while the plugin was stopped have no tracker and
    /// are skipped.
    /// </summary>
    [HarmonyPatch(typeof(Container), "CheckForChanges")]
    internal static class ChestPositionPatch
    {
        static void Postfix(Container __instance)
        {
            if (!Plugin.Running) { return; }
            try
            {
                ChestEntry tracker = __instance.GetComponent<ChestEntry>();
                if (tracker != null) { tracker.Refresh(); }
            }
            catch (Exception exception) { Plugin.Instance.Fault(exception); }
        }
    }

    [HarmonyPatch(typeof(PrivateArea), "UpdateStatus")]
    internal static class WardPositionPatch
    {
        static void Postfix(PrivateArea __instance)
        {
            if (!Plugin.Running) { return; }
            try
            {
                WardEntry tracker = __instance.GetComponent<WardEntry>();
                if (tracker != null) { tracker.Refresh(); }
            }
            catch (Exception exception) { Plugin.Instance.Fault(exception); }
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "SlowUpdate")]
    internal static class GroundPositionPatch
    {
        static void Postfix(ItemDrop __instance)
        {
            if (!Plugin.Running) { return; }
            try
            {
                GroundEntry tracker = __instance.GetComponent<GroundEntry>();
                if (tracker != null) { tracker.Refresh(); }
            }
            catch (Exception exception) { Plugin.Instance.Fault(exception); }
        }
    }

    [HarmonyPatch(typeof(Smelter), "Spawn", new Type[] { typeof(string), typeof(int) })]
    internal static class OutputPatch
    {
        /// <summary>Wraps only Smelter.Spawn's static ItemDrop.OnCreateNew call so the producing station is passed along.</summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            // Only the static OnCreateNew(ItemDrop, bool) overload is matched, by comparing each
            // call operand with this resolved MethodInfo.
            MethodInfo create = AccessTools.Method(typeof(ItemDrop), "OnCreateNew", new Type[]
            {
                typeof(ItemDrop), typeof(bool)
            });
            MethodInfo wrapper = AccessTools.Method(typeof(OutputPatch), nameof(Created));
            List<CodeInstruction> code = new List<CodeInstruction>();
            int count = 0;
            foreach (CodeInstruction instruction in source)
            {
                if (instruction.opcode == OpCodes.Call && Equals(instruction.operand, create))
                {
                    // Smelter.Spawn is an instance method, so argument 0 is the producing Smelter;
                    // loading it just before the call supplies Created's third parameter.
                    CodeInstruction loadStation = new CodeInstruction(OpCodes.Ldarg_0);
                    // Labels and exception blocks move to the inserted load so a branch that
                    // targeted the call now lands on ldarg.0; otherwise the jump would skip it and
                    // Created would lack its station argument.
                    loadStation.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    loadStation.blocks.AddRange(instruction.blocks);
                    instruction.blocks.Clear();
                    code.Add(loadStation);
                    instruction.operand = wrapper;
                    count++;
                }
                code.Add(instruction);
            }
            // Zero or several matches mean the IL is not in the expected shape, so the patch fails
            // rather than pass a wrong station.
            if (count != 1)
            {
                throw new InvalidOperationException("Unsupported Smelter.Spawn IL: expected one output creation call");
            }
            return code;
        }

        // The game's own OnCreateNew runs first, so the output is still created when the plugin is
        // stopped or Capture throws.
        private static void Created(ItemDrop drop, bool cheated, Smelter station)
        {
            ItemDrop.OnCreateNew(drop, cheated);
            if (!Plugin.Running) { return; }
            try { Plugin.Instance.Capture(drop, station); }
            catch (Exception exception) { Plugin.Instance.Fault(exception); }
        }
    }
}
