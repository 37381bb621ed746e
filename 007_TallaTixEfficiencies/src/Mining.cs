/*
 * Adds a Mining skill that strengthens pickaxe hits and multiplies ore drops. On the attacking
 * player's client, PickStrike scales the hit, rolls a critical and a whole-node break, and encodes
 * the rank and break flag in the hit's weak-spot field. On the side applying the damage, OwnerHit
 * decodes that tag into the shared static `active` strike for the length of the damage call. While
 * it is set, BreakDamage raises the damage, QueueSections starts a Finish coroutine that replays
 * the hit on each remaining section, and OreYield adds ore copies to the matching drop table.
 * Configure must run first, because `enabled` stays false until then and every patch passes
 * through.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using TallaTix.Blacksmithing;
using UnityEngine;

namespace TallaTix.Efficiencies;

/// <summary>
/// Mining skill over levels 0-100: pickaxe damage grows by up to 50% and the critical chance by
/// up to 25%. From level 10 a swing may break a whole node, and ore drops gain extra copies.
/// </summary>
internal static class Mining
{
    /// <summary>
    /// The skill id is the absolute value of the name's stable hash, so it is the same on every
    /// client without any registration.
    /// </summary>
    private static readonly Skills.SkillType skill = (Skills.SkillType)Math.Abs("Mining".GetStableHashCode());
    /// <summary>
    /// Exact drop prefab names, ignoring case; only drops named here get extra copies in OreYield.
    /// </summary>
    private static readonly HashSet<string> ore = new(StringComparer.OrdinalIgnoreCase)
    {
        "CopperOre", "TinOre", "SilverOre", "IronOre", "IronScrap", "CopperScrap",
        "Obsidian", "FlametalOre", "FlametalOreNew", "BlackMetalScrap"
    };
    /// <summary>
    /// Name prefixes checked by SolidOre, and only for plain Destructible rocks; MineRock and
    /// MineRock5 count without a name check.
    /// </summary>
    private static readonly string[] oreRocks =
    {
        "MineRock_Copper", "rock4_copper", "silvervein", "MineRock_Silver", "MineRock_Tin",
        "MineRock_Obsidian", "MineRock_Iron", "muddyscrappile", "MineRock_Meteorite", "flametal"
    };
    private static readonly System.Reflection.FieldInfo modernAreas = AccessTools.Field(typeof(MineRock5), "m_hitAreas");
    private static readonly System.Reflection.FieldInfo oldAreas = AccessTools.Field(typeof(MineRock), "m_hitAreas");
    /// <summary>
    /// The section type is read from the generic argument of MineRock5's m_hitAreas list type, so
    /// health and collider are read reflectively from each list element.
    /// </summary>
    private static readonly System.Reflection.FieldInfo sectionHealth = AccessTools.Field(modernAreas.FieldType.GetGenericArguments()[0], "m_health");
    private static readonly System.Reflection.FieldInfo sectionCollider = AccessTools.Field(modernAreas.FieldType.GetGenericArguments()[0], "m_collider");
    /// <summary>
    /// Bound delegates to private methods, which Finish uses to damage one section directly when
    /// this client owns the rock.
    /// </summary>
    private static readonly Func<MineRock5, int, HitData, bool> damageArea = AccessTools.MethodDelegate<Func<MineRock5, int, HitData, bool>>(AccessTools.Method(typeof(MineRock5), "DamageArea"));
    private static readonly Action<MineRock, long, HitData, int> hitLegacy = AccessTools.MethodDelegate<Action<MineRock, long, HitData, int>>(AccessTools.Method(typeof(MineRock), "RPC_Hit"));
    /// <summary>
    /// Holds an entry for each rock while its Finish coroutine runs; the keys are held weakly, so a
    /// destroyed rock does not keep an entry alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Component, Strike> breaking = new();
    private static bool enabled;

    /// <summary>A separate Mining skill plugin; while it is loaded this skill stays off.</summary>
    internal const string Legacy = "org.bepinex.plugins.mining";
    /// <summary>Base of the Mining tag stored in a hit's weak spot.</summary>
    private const short Tag = 24_000;
    /// <summary>Added to the encoded rank when the strike breaks the whole node.</summary>
    private const int Whole = 101;
    /// <summary>
    /// The strike being applied on this side; OwnerHit sets it before the damage runs and its
    /// Finalizer restores the outer value, so nested damage calls each see their own strike.
    /// </summary>
    private static Strike active;

    internal static void Configure()
    {
        // The skill stays off when the separate Mining plugin is loaded, so the two never register
        // the same skill name.
        enabled = !Chainloader.PluginInfos.ContainsKey(Legacy);
        if (enabled)
            LocalizationManager.Instance.GetLocalization().AddTranslation("English", "skill_" + (int)skill, "Mining");
    }

    internal static void Spawn(Player player)
    {
        if (!enabled)
            return;
        // Raises the level to at least 1 on spawn and takes the icon from the PickaxeAntler prefab
        // when that prefab exists.
        Skills.Skill record = Gathering.skillRecord(player.GetSkills(), skill);
        record.m_level = Mathf.Max(1f, record.m_level);
        GameObject icon = ObjectDB.instance.GetItemPrefab("PickaxeAntler");
        if (icon)
            record.m_info.m_icon = icon.GetComponent<ItemDrop>().m_itemData.GetIcon();
    }

    private sealed class Strike
    {
        /// <summary>
        /// Raw is a clone of the tagged hit, replayed on each section; Table is the drop table
        /// whose results OreYield enlarges.
        /// </summary>
        internal Component Rock;
        internal HitData Raw;
        internal DropTable Table;
        internal int Rank;
        internal bool BreakAll;
    }

    /// <summary>Accepts the Mining skill type as valid.</summary>
    [HarmonyPatch(typeof(Skills), "IsSkillValid")]
    private static class LoadSkill
    {
        private static void Postfix(Skills.SkillType type, ref bool __result)
        {
            if (enabled && type == skill)
                __result = true;
        }
    }

    [HarmonyPatch(typeof(Skills), "Awake")]
    private static class Definition
    {
        private static void Postfix(Skills __instance)
        {
            // The Exists check keeps a second Awake from adding a duplicate definition.
            if (enabled && !__instance.m_skills.Exists(def => def.m_skill == skill))
                __instance.m_skills.Add(new Skills.SkillDef
                {
                    m_skill = skill,
                    m_increseStep = 1f,
                    m_description = "Mine with a pickaxe to improve rock damage, critical strikes, ore yield and whole-node breaks."
                });
        }
    }

    /// <summary>
    /// Scales the local player's pickaxe hit by Mining level, rolls a critical hit and the
    /// whole-node break, tags the hit with the rank and grants skill experience.
    /// </summary>
    [HarmonyPatch]
    private static class PickStrike
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(MineRock5), nameof(MineRock5.Damage), new[] { typeof(HitData) });
            yield return AccessTools.Method(typeof(MineRock), nameof(MineRock.Damage), new[] { typeof(HitData) });
            yield return AccessTools.Method(typeof(Destructible), nameof(Destructible.Damage), new[] { typeof(HitData) });
        }

        private static bool Prefix(Component __instance, ref HitData hit)
        {
            if (!enabled)
                return true;
            if (Tagged(hit))
            {
                // A whole-node strike that reaches a modern rock owned here queues all its sections.
                if (active?.BreakAll == true && active.Rock is Destructible && __instance is MineRock5 modern)
                {
                    ZNetView view = __instance.GetComponent<ZNetView>();
                    if (view != null && view.IsValid() && view.IsOwner())
                    {
                        QueueSections(modern, active);
                        return false;
                    }
                }
                return true;
            }
            // Only a fresh pickaxe hit qualifies: weak spot -1, so it carries no tag yet, pickaxe
            // damage above zero and a hit collider.
            if (hit.m_weakSpot != -1 || hit.m_skill != Skills.SkillType.Pickaxes || hit.m_damage.m_pickaxe <= 0f || !hit.m_hitCollider)
                return true;
            // The rolls and the XP happen only on the attacking player's own client, so each swing
            // is counted once.
            if (hit.GetAttacker() is not Player player || player != Player.m_localPlayer)
                return true;
            // Plain destructibles count only when they are ore rocks.
            if (__instance is Destructible && !SolidOre(__instance))
                return true;
            // A pickaxe below the rock's tier gets no bonus and no XP.
            if (!hit.CheckToolTier(Tier(__instance), false))
                return true;
            ZNetView rockView = __instance.GetComponent<ZNetView>();
            if (!rockView || !rockView.IsValid())
                return true;
            Skills.Skill record = Gathering.skillRecord(player.GetSkills(), skill);
            int rank = Mathf.Clamp((int)record.m_level, 0, 100);
            // The clone is modified and replaces the ref argument, so the caller's original
            // HitData keeps its values.
            hit = hit.Clone();
            // Damage grows by 0.5% per level: rank 60 gives ×1.3 and rank 100 gives ×1.5.
            hit.m_damage.m_pickaxe *= 1f + rank * 0.005f;
            // The critical chance is 0.25% per level, up to 25% at 100; Modify(2f) doubles every
            // damage type.
            if (UnityEngine.Random.value < rank * 0.0025f)
                hit.m_damage.Modify(2f);
            // Starts at 25% at rank 10 and reaches 0.25 + 90/180 = 75% at rank 100; rank 46 gives
            // 0.25 + 36/180 = 45%.
            bool breakAll = rank >= 10 && UnityEngine.Random.value < 0.25f + (rank - 10) / 180f;
            // Rank 40 with a break encodes 24000 + 40 + 101 = 24141; without a break it encodes
            // 24040.
            hit.m_weakSpot = (short)(Tag + rank + (breakAll ? Whole : 0));
            float xp = ForgeRules.TrainingXp(rank, Gathering.requiredXp(record), 1);
            if (xp > 0f)
                player.RaiseSkill(skill, xp);
            // Always lets the original Damage run, now with the tagged hit.
            return true;
        }
    }

    /// <summary>
    /// On the receiving side, records the tagged strike while the damage runs so that drops and
    /// whole-node breaks can read it; the previous record is restored afterwards.
    /// </summary>
    [HarmonyPatch]
    private static class OwnerHit
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(MineRock5), "RPC_Damage");
            yield return AccessTools.Method(typeof(MineRock5), "DamageArea");
            yield return AccessTools.Method(typeof(MineRock), "RPC_Hit");
            yield return AccessTools.Method(typeof(Destructible), "RPC_Damage");
        }

        /// <summary>
        /// Saves the outer strike and clears `active`, so an untagged unrelated hit does not
        /// inherit it.
        /// </summary>
        private static void Prefix(Component __instance, HitData hit, out Strike __state)
        {
            __state = active;
            active = null;
            if (!enabled)
                return;
            if (!Tagged(hit))
            {
                // A structural follow-up hit on the same rock keeps the strike's rank and drop table.
                if (hit.m_hitType == HitData.HitType.Structural && __state?.Rock == __instance)
                    active = new Strike { Rock = __instance, Raw = hit, Rank = __state.Rank, Table = __state.Table };
                return;
            }
            // Decoding 141 gives Rank 141 % 101 = 40 and BreakAll true; decoding 40 gives Rank 40
            // and BreakAll false.
            int value = hit.m_weakSpot - Tag;
            active = new()
            {
                Rock = __instance,
                Raw = hit.Clone(),
                Rank = value % Whole,
                BreakAll = value >= Whole,
                Table = __instance is MineRock5 modern ? modern.m_dropItems :
                    __instance is MineRock old ? old.m_dropItems : __instance.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed
            };
        }

        /// <summary>
        /// A finalizer runs even when the original method throws, so `active` is never left
        /// pointing at a finished strike.
        /// </summary>
        private static void Finalizer(Strike __state)
        {
            active = __state;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
        {
            System.Reflection.MethodInfo total = AccessTools.Method(typeof(HitData), nameof(HitData.GetTotalDamage));
            foreach (CodeInstruction line in instructions)
            {
                yield return line;
                // Every other instruction passes through unchanged; the GetTotalDamage result
                // stays on the stack and becomes BreakDamage's first argument.
                if (!line.Calls(total))
                    continue;
                // Passes the section index (0 for a plain destructible) and the hit to BreakDamage.
                yield return new CodeInstruction(__originalMethod.DeclaringType == typeof(MineRock5) ? System.Reflection.Emit.OpCodes.Ldarg_1 :
                    __originalMethod.DeclaringType == typeof(MineRock) ? System.Reflection.Emit.OpCodes.Ldarg_3 : System.Reflection.Emit.OpCodes.Ldc_I4_0);
                // It loads argument 2 as the HitData, after the index pushed above it.
                yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_2);
                yield return CodeInstruction.Call(typeof(OwnerHit), nameof(BreakDamage));
            }
        }

        private static float BreakDamage(float normal, int index, HitData hit)
        {
            // Returns the normal total unless a whole-node strike is active, the hit actually
            // deals damage, carries pickaxe damage and still meets the rock's tier.
            if (active is not { BreakAll: true } strike || normal <= 0f || hit.m_damage.m_pickaxe <= 0f || !strike.Raw.CheckToolTier(Mining.Tier(strike.Rock), false))
                return normal;
            // A whole-node strike deals at least the struck part's remaining health and queues
            // the other sections.
            float value;
            if (strike.Rock is MineRock5 rock)
            {
                value = (float)sectionHealth.GetValue(((System.Collections.IList)modernAreas.GetValue(rock))[index]);
                QueueSections(rock, strike);
            }
            else if (strike.Rock is MineRock legacyRock)
            {
                // MineRock keeps each area's health in the ZDO under "Health" plus the index, with
                // GetHealth() as the default.
                value = legacyRock.GetComponent<ZNetView>().GetZDO().GetFloat("Health" + index.ToString(), legacyRock.GetHealth());
                QueueSections(legacyRock, strike);
            }
            else
            {
                Destructible destructible = (Destructible)strike.Rock;
                // Maximum health is scaled by world level; for example 100 health at world level 2
                // with a multiplier of 0.5 gives 200.
                float max = destructible.m_health * (1f + Game.m_worldLevel * Game.instance.m_worldLevelMineHPMultiplier);
                value = destructible.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, max);
            }
            // Max keeps the result at or above the normal damage, so a break never weakens a hit.
            return Mathf.Max(normal, value);
        }
    }

    /// <summary>A hit carries the Mining tag when its weak spot lies in the encoded rank range.</summary>
    private static bool Tagged(HitData hit)
    {
        // The 202 values from 24000 to 24201 cover ranks 0–100, plus the same ranks offset by 101
        // for a whole-node break.
        return hit.m_weakSpot >= Tag && hit.m_weakSpot < Tag + 202;
    }

    /// <summary>Whether the object's name starts with one of the ore rock prefixes.</summary>
    private static bool SolidOre(Component rock)
    {
        return Array.Exists(oreRocks, p => rock.gameObject.name.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }

    private static int Tier(Component rock)
    {
        // Any other component is cast to Destructible; the patched callers pass only the three
        // rock types.
        return rock is MineRock5 modern ? modern.m_minToolTier :
            rock is MineRock old ? old.m_minToolTier : ((Destructible)rock).m_minToolTier;
    }

    /// <summary>Starts breaking the remaining sections, once per rock.</summary>
    private static void QueueSections(MonoBehaviour rock, Strike strike)
    {
        // A rock already being finished is skipped, so repeated whole-node hits start only one
        // coroutine.
        if (breaking.TryGetValue(rock, out _))
            return;
        breaking.Add(rock, strike);
        rock.StartCoroutine(Finish(rock, strike));
    }

    private static IEnumerator Finish(MonoBehaviour rock, Strike strike)
    {
        try
        {
            // Waits one frame before reading sections, so the triggering damage has already
            // applied.
            yield return null;
            ZNetView view = rock.GetComponent<ZNetView>();
            MineRock5 modern = rock as MineRock5;
            // MineRock5 sections are structs read reflectively; MineRock's m_hitAreas holds the
            // colliders themselves.
            System.Collections.IList sections = modern ? (System.Collections.IList)modernAreas.GetValue(modern) : (System.Collections.IList)oldAreas.GetValue(rock);
            for (int index = 0; index < sections.Count; index++)
            {
                // Stops once the rock or the attacker is gone.
                if (!view || !view.IsValid() || !strike.Raw.GetAttacker())
                    yield break;
                float health = modern ? (float)sectionHealth.GetValue(sections[index]) : view.GetZDO().GetFloat("Health" + index.ToString(), ((MineRock)rock).GetHealth());
                // Sections already at zero health are skipped.
                if (health <= 0f)
                    continue;
                HitData replay = strike.Raw.Clone();
                Collider col = modern ? (Collider)sectionCollider.GetValue(sections[index]) : (Collider)sections[index];
                if (col)
                    replay.m_point = col.bounds.center;
                // A client that is not the owner sends the first live section's hit to the owner
                // by RPC and then stops.
                if (!view.IsOwner())
                {
                    view.InvokeRPC(modern ? "RPC_Damage" : "Hit", replay, index);
                    yield break;
                }
                if (modern)
                    damageArea(modern, index, replay);
                else
                    hitLegacy((MineRock)rock, ZNet.GetUID(), replay, index);
                // The owner damages one section per frame.
                yield return null;
            }
        }
        finally
        {
            // Clears the entry when the loop ends or stops early, so a later whole-node strike can
            // queue the rock again.
            breaking.Remove(rock);
        }
    }

    /// <summary>
    /// Adds one extra copy of each ore drop per 50 levels, plus a chance for one more copy from
    /// the remaining levels.
    /// </summary>
    [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new Type[0])]
    private static class OreYield
    {
        private static void Postfix(DropTable __instance, List<GameObject> __result)
        {
            // Acts only on the drop table of the strike being applied, so other tables and
            // unrelated drops stay untouched.
            if (active is not { } strike || strike.Table != __instance)
                return;
            // Walking backward from the original count keeps the appended copies from being
            // visited and duplicated again.
            for (int index = __result.Count - 1; index >= 0; index--)
            {
                GameObject drop = __result[index];
                if (!drop || !ore.Contains(drop.name))
                    continue;

                // Rank 73 adds 73 / 50 = 1 copy, and the remainder 23 gives a 23/50 = 46% chance
                // of one more; rank 100 adds exactly 2.
                for (int count = 0; count < strike.Rank / 50; count++)
                    __result.Add(drop);

                int remainder = strike.Rank % 50;
                if (remainder > 0 && UnityEngine.Random.value < remainder / 50f)
                    __result.Add(drop);
            }
        }
    }
}
