/*
 * Applies admin-configurable expedition rules: larger stacks, extra carry weight, faster and
 * cheaper stamina, lasting food and free building. Configure binds the settings and hooks Refresh
 * to item registration and to multiplier changes; Refresh rewrites each item's shared max stack
 * from a remembered original. The Harmony patches read their config values each time the game
 * calls them, so those settings apply without a refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Jotunn.Extensions;
using Jotunn.GUI;

namespace TallaTix.Efficiencies;

internal static class ExpeditionRules
{
    /// <summary>
    /// First-seen max stack per shared item data, so repeated refreshes scale the original rather
    /// than compounding.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData.SharedData, int> originals = new();

    private static ConfigEntry<int> stackMultiplier;
    private static ConfigEntry<float> baseCarry;
    private static ConfigEntry<float> perRank;
    private static ConfigEntry<float> regeneration;
    private static ConfigEntry<float> delay;
    private static ConfigEntry<float> encumbered;
    private static ConfigEntry<float> cost;
    private static ConfigEntry<bool> fullFood;
    private static ConfigEntry<bool> freeBuilding;

    internal static void Configure(ConfigFile config)
    {
        ExpeditionRules.stackMultiplier = Bind("Stack size multiplier", 100, 1, 1000,
            "Multiply the original limit of each stackable item. Valheim saves up to 65,535 items per stack.");
        ExpeditionRules.baseCarry = Bind("Base carry capacity", 450f, 300f, 5000f,
            "Carry capacity before earned skills and equipment.");
        ExpeditionRules.perRank = Bind("Carry per skill level", 1f, 0f, 32f,
            "Capacity per earned level across all skills.");
        ExpeditionRules.regeneration = Bind("Stamina recovery multiplier", 10f, 1f, 10f,
            "Multiply natural stamina recovery.");
        ExpeditionRules.delay = Bind("Stamina recovery delay", 0f, 0f, 2f,
            "Seconds before stamina begins recovering.");
        ExpeditionRules.encumbered = Bind("Encumbered drain multiplier", 0f, 0f, 1f,
            "Fraction of ordinary encumbrance stamina drain.");
        ExpeditionRules.cost = Bind("Action stamina multiplier", 0.9f, 0.1f, 1f,
            "Fraction of the ordinary stamina cost after native skill bonuses.");
        ExpeditionRules.fullFood = config.Bind("Expedition", "Full food benefits until expiry", true,
            "Keep food health, stamina and eitr until the meal expires.");
        ExpeditionRules.freeBuilding = config.Bind("Expedition", "Free building stamina", true,
            "Waive stamina cost when using placement tools.");

        // Refresh runs once items exist and again whenever the multiplier changes.
        ItemManager.OnItemsRegistered += ExpeditionRules.Refresh;
        ExpeditionRules.stackMultiplier.SettingChanged += (_, _) => ExpeditionRules.Refresh();

        // Every numeric setting sits in the Expedition section with a value range and is
        // admin-only.
        ConfigEntry<T> Bind<T>(string name, T value, T min, T max, string help) where T : IComparable
        {
            return config.Bind("Expedition", name, value,
                new ConfigDescription(help, new AcceptableValueRange<T>(min, max),
                    new ConfigurationManagerAttributes { IsAdminOnly = true, ShowRangeAsPercent = false }));
        }
    }

    internal static void Refresh()
    {
        var db = ObjectDB.instance;
        if (!db)
        {
            return;
        }

        foreach (GameObject prefab in db.m_items)
        {
            if (!prefab || !prefab.TryGetComponent(out ItemDrop item))
            {
                continue;
            }

            var shared = item.m_itemData.m_shared;
            if (!ExpeditionRules.originals.TryGetValue(shared, out int original))
            {
                ExpeditionRules.originals.Add(shared, original = shared.m_maxStackSize);
            }

            // Non-stackable items keep their limit. The product uses long and is capped at 65535:
            // 50 × 100 gives 5000, while 1000 × 100 would give 100000 and becomes 65535.
            if (original > 1)
            {
                shared.m_maxStackSize = (int)Math.Min(65535L, (long)original * ExpeditionRules.stackMultiplier.Value);
            }
        }
    }

    [HarmonyPatch]
    private static class SavedStack
    {
        private static MethodBase TargetMethod()
        {
            // Single throws unless exactly one AddItem overload has 14 parameters and an int
            // first, so a mismatch fails at patch time.
            return AccessTools.GetDeclaredMethods(typeof(Inventory)).Single(m => m.Name == "AddItem" &&
                m.GetParameters().Length == 14 && m.GetParameters()[0].ParameterType == typeof(int));
        }

        private static int Restore(int count, int limit)
        {
            // Stands in for each Mathf.Min(int,int) call in that overload: limits of 1 or less
            // still clamp, larger limits let the count through unchanged.
            return limit <= 1 ? Math.Min(count, limit) : count;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            return Transpilers.MethodReplacer(source, AccessTools.Method(typeof(Mathf), nameof(Mathf.Min), new[] { typeof(int), typeof(int) }),
                AccessTools.Method(typeof(SavedStack), nameof(Restore)));
        }
    }

    [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
    private static class Capacity
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            Skills skills = __instance.GetSkills();
            if (skills)
            {
                // Adds the configured base above 300 plus per-level capacity, times the carry
                // rate: base 450, 1 per level, total skill 200 and rate 1 add 150 + 200 = 350.
                __result += (ExpeditionRules.baseCarry.Value - 300f + ExpeditionRules.perRank.Value * skills.GetTotalSkill()) *
                    Game.m_carryWeightRate;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateFood")]
    private static class Food
    {
        private static float Strength(float portion, float exponent)
        {
            // Stands in for each Mathf.Pow call in UpdateFood; when enabled it returns 1 for any
            // portion, otherwise the original power.
            return ExpeditionRules.fullFood.Value ? 1f : Mathf.Pow(portion, exponent);
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            return Transpilers.MethodReplacer(source, AccessTools.Method(typeof(Mathf), nameof(Mathf.Pow)),
                AccessTools.Method(typeof(Food), nameof(Strength)));
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen")]
    private static class Recovery
    {
        private static void Postfix(Character ___m_character, ref float staminaMultiplier)
        {
            // Only players get the multiplier.
            if (___m_character is Player)
            {
                staminaMultiplier *= ExpeditionRules.regeneration.Value;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateStats", typeof(float))]
    private static class Encumbrance
    {
        private static void Prefix(Player __instance, out float __state)
        {
            // The original drain is kept in __state and restored by the finalizer even on
            // exceptions, so scaling lasts one call and never compounds.
            __state = __instance.m_encumberedStaminaDrain;
            __instance.m_encumberedStaminaDrain *= ExpeditionRules.encumbered.Value;
        }

        private static void Finalizer(Player __instance, float __state)
        {
            __instance.m_encumberedStaminaDrain = __state;
        }
    }

    [HarmonyPatch(typeof(Player), "RPC_UseStamina")]
    private static class Spend
    {
        /// <summary>
        /// The scaled cost is what the original and the postfix see; any positive cost then resets
        /// the regen delay to the configured seconds.
        /// </summary>
        private static void Prefix(ref float v) => v *= ExpeditionRules.cost.Value;

        private static void Postfix(float v, ref float ___m_staminaRegenTimer)
        {
            if (v > 0f)
            {
                ___m_staminaRegenTimer = ExpeditionRules.delay.Value;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "GetBuildStamina")]
    private static class BuildCost
    {
        private static void Postfix(ref float __result)
        {
            if (ExpeditionRules.freeBuilding.Value)
            {
                // Building costs nothing whenever the option is on.
                __result = 0f;
            }
        }
    }
}
