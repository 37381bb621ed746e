/*
 * Builds one cached SE_Stats status effect per guardian power, with bonuses read from integer
 * config settings, so Configure must run before Template. Template copies the vanilla power's
 * display name and icon and fills in the stat modifiers for that power. The extra fields feed the
 * overrides: OnDamaged lowers incoming elemental and physical damage, ModifyAttack raises chop and
 * pickaxe damage, and a Harmony postfix on Humanoid.BlockAttack returns stamina on a successful
 * block. The GP_Moder copy rerolls whether it keeps the vanilla tail-wind attributes every 30
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TallaTix.Efficiencies;

internal sealed class GuardianBlessing : SE_Stats
{
    private static readonly Dictionary<string, ConfigEntry<int>> settings = new Dictionary<string, ConfigEntry<int>>();
    private static readonly Dictionary<string, GuardianBlessing> templates = new Dictionary<string, GuardianBlessing>();
    private float physical;
    private float frost;
    private float lightning;
    private float poison;
    private float fire;
    private float chop;
    private float pickaxe;
    private int blockReturn;
    private float windTime;

    internal static void Configure(ConfigFile config)
    {
        Dictionary<string, int> previous = new Dictionary<string, int>();
        string legacy = Path.Combine(Paths.ConfigPath, "org.bepinex.plugins.passivepowers.cfg");
        // Takes the legacy file's "Effects = " line, skips that 10-character prefix and splits it
        // on commas; each item needs three colon-separated parts with an integer in the middle, so
        // "TreeDamage:25:x" gives previous["TreeDamage"] = 25, and a later item with the same key
        // overwrites an earlier one.
        if (File.Exists(legacy)) foreach (string line in File.ReadLines(legacy)) if (line.StartsWith("Effects = ", StringComparison.Ordinal)) foreach (string item in line.Substring(10).Split(',')) { string[] part = item.Split(':'); if (part.Length == 3 && int.TryParse(part[1], out int value)) previous[part[0]] = value; }
        // Dictionary.Add throws on a repeated key, so Configure may run only once per process.
        Add("RunStamina", 15, 100); Add("JumpStamina", 15, 100); Add("SwimStaminaUsage", 15, 100); Add("HealthRegen", 10, 100); Add("TreeDamage", 20, 100); Add("MiningDamage", 20, 100); Add("PhysicalDamage", 10, 100); Add("BlockStaminaUsage", 35, 100); Add("BlockStaminaReturn", 2, 100); Add("BonusFrostDefense", 10, 100); Add("TailWind", 100, 100); Add("CarryWeight", 100, 1000); Add("MovementSpeed", 5, 100); Add("BonusLightningDefense", 10, 100); Add("BonusDamage", 5, 100); Add("BonusPoisonDefense", 10, 100); Add("EitrRegen", 35, 100); Add("StaminaSneakUsage", 50, 100); Add("BonusFireDefense", 10, 100); Add("AdrenalineBonus", 35, 100); Add("StaggerResist", 20, 100);

        void Add(string key, int normal, int max = 100)
        {
            int saved;
            // A legacy value only sets the default and is clamped to 0..max, so a saved 150
            // becomes 100; a value already in the BepInEx config file still wins through Bind.
            int value = previous.TryGetValue(key, out saved) ? Mathf.Clamp(saved, 0, max) : normal;
            settings.Add(key, config.Bind("Guardian bonuses", key, value, new ConfigDescription("Passive guardian bonus. CarryWeight and BlockStaminaReturn use flat units; other values are percentages.", new AcceptableValueRange<int>(0, max))));
        }
    }
    internal static string EffectName(string power) { return "RFH_Passive_" + power; }
    internal static GuardianBlessing Template(string power)
    {
        // Cached templates keep the values read on their first build, so later setting changes do
        // not reach them.
        if (templates.TryGetValue(power, out GuardianBlessing cached)) return cached;
        // Settings hold whole percentages, so 20 becomes 0.2.
        float Percent(string name) { return settings[name].Value * 0.01f; }
        // Needs ObjectDB loaded and a vanilla effect for the power, or reading vanilla.m_name
        // fails.
        StatusEffect vanilla = ObjectDB.instance.GetStatusEffect(power.GetStableHashCode()); GuardianBlessing effect = ScriptableObject.CreateInstance<GuardianBlessing>(); effect.name = EffectName(power); effect.m_name = vanilla.m_name; effect.m_icon = vanilla.m_icon;
        switch (power)
        {
            // Negative modifiers cut usage: RunStamina 15 gives -0.15.
            case "GP_Eikthyr": effect.m_runStaminaDrainModifier = -Percent("RunStamina"); effect.m_jumpStaminaUseModifier = -Percent("JumpStamina"); effect.m_swimStaminaUseModifier = -Percent("SwimStaminaUsage"); break;
            // HealthRegen 10 gives a 1.1 regen multiplier.
            case "GP_TheElder": effect.m_healthRegenMultiplier = 1 + Percent("HealthRegen"); effect.chop = Percent("TreeDamage"); effect.pickaxe = Percent("MiningDamage"); break;
            // Stamina return stays a flat amount, not a fraction.
            case "GP_Bonemass": effect.physical = Percent("PhysicalDamage"); effect.m_blockStaminaUseModifier = -Percent("BlockStaminaUsage"); effect.blockReturn = settings["BlockStaminaReturn"].Value; break;
            case "GP_Moder": effect.frost = Percent("BonusFrostDefense"); effect.m_addMaxCarryWeight = settings["CarryWeight"].Value; effect.m_speedModifier = Percent("MovementSpeed"); break;
            case "GP_Yagluth": effect.lightning = Percent("BonusLightningDefense"); effect.m_modifyAttackSkill = (Skills.SkillType)999; effect.m_damageModifier = 1 + Percent("BonusDamage"); break;
            case "GP_Queen": effect.poison = Percent("BonusPoisonDefense"); effect.m_eitrRegenMultiplier = 1 + Percent("EitrRegen"); effect.m_sneakStaminaUseModifier = -Percent("StaminaSneakUsage"); break;
            case "GP_Fader": effect.fire = Percent("BonusFireDefense"); effect.m_adrenalineModifier = Percent("AdrenalineBonus"); effect.m_staggerModifier = -Percent("StaggerResist"); break;
        }
        // A power without a case still yields a cached effect carrying only its name, display name
        // and icon.
        templates[power] = effect; return effect;
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
    private static class BlockRecovery
    {
        private static void Postfix(Humanoid __instance,bool __result)
        {
            // Finds the blessing by the hash of its effect name, so only a player who holds the
            // Bonemass blessing and blocked successfully gets stamina back.
            if(__result&&__instance is Player player&&player.GetSEMan().GetStatusEffect(GuardianBlessing.EffectName("GP_Bonemass").GetStableHashCode()) is GuardianBlessing blessing)player.AddStamina(blessing.blockReturn);
        }
    }

    public override void Setup(Character character)
    {
        base.Setup(character);
        // Only the Moder blessing starts the wind timer; other effects leave windTime at 0 and
        // never reroll.
        if (name == EffectName("GP_Moder")) UpdateWind();
    }

    private void UpdateWind()
    {
        StatusEffect vanilla = ObjectDB.instance.GetStatusEffect("GP_Moder".GetStableHashCode());
        int chance = settings["TailWind"].Value;
        // Chance 100 always keeps the vanilla attributes and 0 never does; at 40 they are kept
        // when Random.value is below 0.4.
        m_attributes = chance == 100 || (chance > 0 && UnityEngine.Random.value < chance * .01f) ? vanilla.m_attributes : StatusEffect.StatusAttribute.None;
        windTime = 30f;
    }
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        // Counts the timer down and rerolls once it reaches zero, which resets it to 30.
        if (windTime > 0 && (windTime -= dt) <= 0) UpdateWind();
    }
    public override void OnDamaged(HitData hit, Character attacker)
    {
        // Scales each type by one minus its fraction: physical 0.1 turns 90 blunt into 81.
        hit.m_damage.m_blunt *= 1 - physical; hit.m_damage.m_slash *= 1 - physical; hit.m_damage.m_pierce *= 1 - physical;
        hit.m_damage.m_frost *= 1 - frost; hit.m_damage.m_lightning *= 1 - lightning; hit.m_damage.m_poison *= 1 - poison; hit.m_damage.m_fire *= 1 - fire;
    }
    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        // Chop 0.2 turns 50 chop damage into 60.
        base.ModifyAttack(skill, ref hitData); hitData.m_damage.m_chop *= 1 + chop; hitData.m_damage.m_pickaxe *= 1 + pickaxe;
    }
}
