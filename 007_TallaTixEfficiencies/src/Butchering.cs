/*
 * Adds a Butchering skill trained by finishing tame animals with the butcher knife, and scales
 * their normal drops by the killer's level. A local knife hit is recorded in pending and sent
 * under a custom RPC name, but only when the animal's owner has published a handler id or a rank.
 * That owner ties the HitData to a Strike carrying the killer's rank, then forwards it to the
 * native damage handler. When such a hit kills the animal, Death marks its ZDO paid and awards XP
 * locally or through AwardRpc. It also exposes the kill through active so Yield can enlarge the
 * drop list once.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using TallaTix.Blacksmithing;

namespace TallaTix.Efficiencies {
    // Only knife kills on owner-bound tame animals produce this skill.
    internal static class Butchering {
        private const string Knife = "KnifeButcher";
        private const string HitRpc = "RFH_ButcherHit";
        private const string AwardRpc = "RFH_ButcherAward";
        /// <summary>
        /// ZDO keys. Rank is a player's published level on their own ZDO, Paid marks an animal
        /// already rewarded, and Handler is the peer id written by a tamed animal's owner.
        /// </summary>
        private const string Rank = "rfh.butcher.rank", Paid = "rfh.butcher.paid", Handler = "rfh.butcher.handler";
        private static ConfigEntry<int> bonus;
        private static Skills.SkillType skill;
        private static readonly MethodInfo nativeDamage = AccessTools.Method(typeof(Character), nameof(Character.RPC_Damage));
        /// <summary>
        /// Keyed by the HitData instance received over HitRpc. The weak table lets an entry go once
        /// that hit is no longer referenced.
        /// </summary>
        private static readonly ConditionalWeakTable<HitData, Strike> strikes = new();
        /// <summary>
        /// Animals the local player struck with the knife, with the animal's owner and the unscaled
        /// time of the strike. AwardRpc is honored only for ids found here.
        /// </summary>
        private static readonly Dictionary<ZDOID, (long Owner, float Time)> pending = new();
        private static HitData outgoing;
        private static Kill active;

        private sealed class Strike {
            public int Level;
            public Player Killer;
        }

        private sealed class Kill {
            public Strike Strike;
            public ZDOID Id;
            public CharacterDrop Drops;
            public bool Generated;
        }

        internal static void Configure(ConfigFile config) {
            skill = SkillManager.Instance.AddSkill(new SkillConfig { Identifier = "tallatix.hearthwright.butchering", Name = "Butchering", Description = "Finish tame livestock with a butcher knife to earn experience and get more of its normal drops." });
            bonus = config.Bind("Butchering", "Maximum bonus yield percent", 100, new ConfigDescription("Additional normal loot at skill 100. Zero keeps training with standard yields.", new AcceptableValueRange<int>(0, 200), new ConfigurationManagerAttributes { IsAdminOnly = true, ShowRangeAsPercent = false }));
        }

        /// <summary>
        /// Clears pending strikes, lifts the stored level to at least 1 and uses the knife's icon
        /// when its prefab exists. It then publishes the rank, which is therefore at least 1 for
        /// StrikeTarget's check.
        /// </summary>
        internal static void Spawn(Player p) {
            pending.Clear();
            Skills.Skill record = Gathering.skillRecord(p.GetSkills(), skill);
            record.m_level = Mathf.Max(1f, record.m_level);
            GameObject knife = ObjectDB.instance.GetItemPrefab(Knife);
            if (knife) record.m_info.m_icon = knife.GetComponent<ItemDrop>().m_itemData.GetIcon();
            Sync(p);
        }

        private static void Sync(Player p) {
            ZNetView view = p.GetComponent<ZNetView>();
            if (view && view.IsValid() && view.IsOwner())
                view.GetZDO().Set(Rank, Mathf.Clamp((int)Gathering.skillRecord(p.GetSkills(), skill).m_level, 1, 100));
        }

        private static void Award(Player p) {
            Skills.Skill record = Gathering.skillRecord(p.GetSkills(), skill);
            float xp = ForgeRules.TrainingXp((int)record.m_level, Gathering.requiredXp(record), 1f);
            if (xp > 0f) p.RaiseSkill(skill, xp);
            Sync(p);
        }

        /// <summary>
        /// Only the owner of a tamed animal writes its own peer id into Handler, and only when the
        /// stored value differs.
        /// </summary>
        private static void Advertise(Character animal, ZNetView view) {
            if (view && view.IsValid() && view.IsOwner() && animal.IsTamed()) {
                ZDO zdo = view.GetZDO();
                if (zdo.GetLong(Handler, 0L) != zdo.GetOwner()) zdo.Set(Handler, zdo.GetOwner());
            }
        }

        [HarmonyPatch]
        private static class KnifeAttack {
            private static IEnumerable<MethodBase> TargetMethods() {
                yield return AccessTools.Method(typeof(Attack), nameof(Attack.DoMeleeAttack));
                yield return AccessTools.Method(typeof(Attack), nameof(Attack.DoAreaAttack));
            }

            /// <summary>
            /// Each IDestructible.Damage call gets the Attack (argument 0) pushed and becomes a
            /// static call to StrikeTarget, whose parameters match target, hit and attack on the
            /// stack.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input) {
                MethodInfo original = AccessTools.Method(typeof(IDestructible), nameof(IDestructible.Damage));
                foreach (CodeInstruction line in input) {
                    if (line.Calls(original)) {
                        yield return new CodeInstruction(OpCodes.Ldarg_0);
                        line.opcode = OpCodes.Call;
                        line.operand = AccessTools.Method(typeof(KnifeAttack), nameof(StrikeTarget));
                    }
                    yield return line;
                }
            }

            /// <summary>
            /// Every hit passes through WoodCutting.TagAxeHit first. Anything other than the local
            /// player's knife hit on a tame non-player character goes straight to Damage.
            /// </summary>
            private static void StrikeTarget(IDestructible target, HitData hit, Attack attack) {
                Character c = target as Character;
                ItemDrop.ItemData weapon = attack.GetWeapon();
                WoodCutting.TagAxeHit(target, hit, weapon);
                if (!c || c.IsPlayer() || weapon?.m_dropPrefab == null || weapon.m_dropPrefab.name != Knife || !c.IsTamed() || hit.GetAttacker() != Player.m_localPlayer || !Player.m_localPlayer) { target.Damage(hit); return; }
                ZNetView view = c.GetComponent<ZNetView>();
                if (!view || !view.IsValid()) { target.Damage(hit); return; }
                long owner = view.GetZDO().GetOwner();
                // The hit is rerouted only if this peer owns the animal, the animal's Handler
                // equals its current owner, or a player whose view that owner holds has published
                // a positive Rank.
                bool advertised = view.IsOwner() || view.GetZDO().GetLong(Handler, 0L) == owner || Player.GetAllPlayers().Any(p => { ZNetView pv = p.GetComponent<ZNetView>(); return pv && pv.IsValid() && pv.GetZDO().GetOwner() == owner && pv.GetZDO().GetInt(Rank, 0) > 0; });
                if (!advertised) { target.Damage(hit); return; }
                // Free attempted ids if the animal despawns before its RPC returns.
                float now = Time.unscaledTime;
                foreach (ZDOID id in pending.Where(p => now - p.Value.Time > 120f).Select(p => p.Key).ToArray()) pending.Remove(id);
                pending[view.GetZDO().m_uid] = (view.GetZDO().GetOwner(), now);
                HitData previous = outgoing;
                outgoing = hit;
                // The previous outgoing value is restored even if Damage throws, so a nested call
                // leaves the outer caller's value intact.
                try { target.Damage(hit); } finally { outgoing = previous; }
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class RouteHit {
            /// <summary>
            /// After Character.Damage loads the "RPC_Damage" string, this pushes the hit argument
            /// and calls Route. Route leaves HitRpc on the stack for the hit StrikeTarget is
            /// sending, and the original name otherwise.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input) {
                foreach (CodeInstruction line in input) {
                    yield return line;
                    if (line.opcode == OpCodes.Ldstr && Equals(line.operand, nameof(Character.RPC_Damage))) {
                        yield return new CodeInstruction(OpCodes.Ldarg_1);
                        yield return CodeInstruction.Call(typeof(RouteHit), nameof(Route));
                    }
                }
            }
            // The returned string is passed to ZNetView::InvokeRPC.
            private static string Route(string normal, HitData hit) { return ReferenceEquals(hit, outgoing) ? HitRpc : normal; }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_SetTamed))]
        private static class Tamed {
            private static void Postfix(Character __instance, ZNetView ___m_nview) {
                Advertise(__instance, ___m_nview);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
        private static class Register {
            private static void Postfix(Character __instance, ZNetView ___m_nview) {
                if (!___m_nview || !___m_nview.IsValid()) return;
                if (__instance is Player player) {
                    ___m_nview.Register<ZDOID>(AwardRpc, (sender, id) => {
                        if (player != Player.m_localPlayer || !___m_nview.IsOwner() || !pending.TryGetValue(id, out (long Owner, float Time) at)) return;
                        ZDO animal = ZDOMan.instance.GetZDO(id);
                        // The sender must be the owner recorded at strike time or the animal's
                        // current owner, which covers ownership moving in between.
                        if (sender != at.Owner && (animal == null || sender != animal.GetOwner())) return;
                        pending.Remove(id);
                        Award(player);
                    });
                    return;
                }
                Advertise(__instance, ___m_nview);
                ___m_nview.Register<HitData>(HitRpc, (sender, hit) => {
                    // Only the animal's owner acts. A Strike is recorded only if the sender owns
                    // the attacker's player view and the animal is tame. The hit is forwarded to
                    // RPC_Damage either way, so damage still applies.
                    if (!___m_nview.IsOwner()) return;
                    Player killer = hit.GetAttacker() as Player;
                    ZNetView playerView = killer ? killer.GetComponent<ZNetView>() : null;
                    if (playerView && playerView.IsValid() && playerView.GetZDO().GetOwner() == sender && __instance.IsTamed())
                        strikes.Add(hit, new Strike { Level = Mathf.Clamp(playerView.GetZDO().GetInt(Rank, 1), 1, 100), Killer = killer });
                    nativeDamage.Invoke(__instance, new object[] { sender, hit });
                });
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        private static class Death {
            /// <summary>
            /// The earlier active kill is kept in __state. A kill counts only on the owner, for a
            /// tame animal at zero health whose last hit carries a Strike whose killer still
            /// exists.
            /// </summary>
            private static void Prefix(Character __instance, ZNetView ___m_nview, HitData ___m_lastHit, out Kill __state) {
                __state = active;
                active = null;
                if (___m_lastHit == null || !___m_nview || !___m_nview.IsValid() || !___m_nview.IsOwner() || !__instance.IsTamed() || __instance.GetHealth() > 0f || !strikes.TryGetValue(___m_lastHit, out Strike strike) || !strike.Killer) return;
                ZDO zdo = ___m_nview.GetZDO();
                // Paid keeps a second death call on this ZDO from rewarding again.
                if (zdo.GetBool(Paid)) return;
                zdo.Set(Paid, true);
                active = new Kill { Strike = strike, Id = zdo.m_uid, Drops = __instance.GetComponent<CharacterDrop>() };
            }

            private static void Postfix() {
                Kill kill = active;
                if (kill == null || !kill.Strike.Killer) return;
                Player killer = kill.Strike.Killer;
                if (killer == Player.m_localPlayer) { pending.Remove(kill.Id); Award(killer); return; }
                ZNetView view = killer.GetComponent<ZNetView>();
                if (view && view.IsValid()) view.InvokeRPC(AwardRpc, kill.Id);
            }

            /// <summary>
            /// Runs even if OnDeath throws, restoring the outer kill so Yield never sees a finished
            /// one.
            /// </summary>
            private static void Finalizer(Kill __state) { active = __state; }
        }

        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        private static class Yield {
            /// <summary>
            /// Adjusts only the first drop list generated by the active kill's own CharacterDrop.
            /// Null prefabs and one-per-player drops keep their counts.
            /// </summary>
            private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result) {
                Kill kill = active;
                if (kill == null || kill.Generated || kill.Drops != __instance || __result == null) return;
                kill.Generated = true;
                for (int i = 0; i < __result.Count; i++) {
                    KeyValuePair<GameObject, int> row = __result[i];
                    if (!row.Key || __instance.m_drops.Any(d => d.m_prefab == row.Key && d.m_onePerPlayer)) continue;
                    int count = ButcheringRules.Yield(row.Value, kill.Strike.Level, bonus.Value, UnityEngine.Random.value);
                    __result[i] = new KeyValuePair<GameObject, int>(row.Key, count);
                }
            }
        }
    }

    internal static class ButcheringRules {
        /// <summary>
        /// Counts of 0 or less or 100 or more, and a non-positive level or percent, pass through
        /// unchanged. Otherwise the share runs from 0.1 at level 1 to 1.0 at level 100, times
        /// masteryPercent/100 capped at 200. With count 3, level 50 and 100 percent, share is 0.1 +
        /// 0.9*49/99 ≈ 0.545 and expected ≈ 1.64. The result is then 4, or 5 when roll is below
        /// 0.64.
        /// </summary>
        internal static int Yield(int count, int level, int masteryPercent, double roll) {
            if (count <= 0 || count >= 100 || level <= 0 || masteryPercent <= 0) return count;
            double share = (0.1 + 0.9 * (Math.Min(100, level) - 1) / 99d) * Math.Min(200, masteryPercent) / 100d;
            double expected = count * share;
            int whole = (int)expected;
            // The fractional part of expected becomes the chance of one extra item, and the
            // adjusted result is capped at 100.
            return Math.Min(100, count + whole + (roll < expected - whole ? 1 : 0));
        }
    }
}
