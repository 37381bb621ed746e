/*
 * Adds a Sailing skill that is trained by time spent aboard a boat and that scales the boat the
 * local player is steering. Train samples the local player once a second and raises the skill
 * every 10 accumulated seconds, while Sync publishes the level to the player's ZDO under the rank
 * key. Each ship's Harmony patches read the helm user's published rank once a second to scale
 * sail, rowing and rudder from the values captured at Awake, to raise hull health and cargo rows
 * stored on the ship's ZDO, and to pick a tailwind flag. A transpiler swaps the wind direction
 * read in the ship's sail code for the ship's own heading when that flag is set. When the
 * companion plugin under the legacy GUID is loaded, its skill is reused and its level bonus is
 * zeroed.
 */
namespace TallaTix.Efficiencies
{
    using BepInEx;
    using BepInEx.Bootstrap;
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

    internal static class Sailing
    {
        /// <summary>
        /// Per-ship state: the sail, row and rudder values captured at Awake, so that repeated
        /// scaling never compounds; the hull baseline; the next update time; and the tailwind flag.
        /// </summary>
        private sealed class Boat
        {
            public ZNetView View;
            public WearNTear Hull;
            public float Sail, Row, Rudder, BaseHull, Next;
            public bool Favor;
        }

        /// <summary>
        /// Links a ship container to its ship's view and records its unmodified row count.
        /// </summary>
        private sealed class Hold
        {
            public ZNetView ShipView;
            public int BaseRows;
        }

        internal const string Legacy = "branchofyore.sailingprogression";
        private const string SkillId = Legacy + ".sailing";
        /// <summary>
        /// ZDO keys: the rank is written on the player's ZDO, while the maximum hull and the extra
        /// cargo rows are written on the ship's ZDO.
        /// </summary>
        private const string Rank = "tallatix.sailing.rank";
        private const string MaxHull = "tallatix.sailing.maxHull";
        private const string CargoRows = "tallatix.sailing.rows";
        private static Skills.SkillType skill;
        private static Action updateGear;
        private static MethodInfo gearWind;
        private static float nextGear;
        /// <summary>
        /// Weak tables let an entry go away together with its ship or container.
        /// </summary>
        private static readonly ConditionalWeakTable<Ship, Boat> boats = new();
        private static readonly ConditionalWeakTable<Container, Hold> holds = new();
        /// <summary>
        /// Calls WearNTear's private health-changed handler directly rather than through an RPC.
        /// </summary>
        private static readonly Action<WearNTear, long, float> healthChanged = AccessTools.MethodDelegate<Action<WearNTear, long, float>>(AccessTools.Method(typeof(WearNTear), "RPC_HealthChanged"));
        private static Ship trainingShip;
        private static Player trainee;
        /// <summary>
        /// Training state: elapsed counts seconds toward the next XP grant, and lastSample is the
        /// Time.time of the last one-second sample.
        /// </summary>
        private static float elapsed, lastSample;

        internal static void Configure(Harmony patches)
        {
            // Without the companion plugin, the skill is registered here and no legacy patches are
            // applied.
            if (!Chainloader.PluginInfos.TryGetValue(Legacy, out var companion))
            {
                skill = SkillManager.Instance.AddSkill(new SkillConfig
                {
                    Identifier = SkillId,
                    Name = "Sailing",
                    Description = "Time aboard trains Sailing. Your level at the helm improves sail power, steering, tailwind, hull strength, and cargo space."
                });
                return;
            }

            var type = companion.Instance.GetType();
            skill = (Skills.SkillType)AccessTools.PropertyGetter(type, "Sailing").Invoke(null, null);
            // Passing true to GetType throws if the companion assembly lacks this type, so
            // Configure fails instead of running half set up.
            var gear = type.Assembly.GetType("SailingProgression.TailwindItems", true);
            gearWind = AccessTools.Method(gear, "Direction");
            updateGear = (Action)AccessTools.Method(gear, "Update").CreateDelegate(typeof(Action));
            // Both prefixes return false, which skips the companion's own methods: its Update only
            // drives the tailwind items every 0.5 s, and its captain level always yields 0.
            patches.Patch(AccessTools.Method(type, "Update"), new HarmonyMethod(typeof(Sailing), nameof(LegacyGearOnly)));
            patches.Patch(AccessTools.Method(type, "CaptainLevel"), new HarmonyMethod(typeof(Sailing), nameof(NeutralLegacyBonus)));
        }

        private static bool LegacyGearOnly()
        {
            if (Time.time >= nextGear)
            {
                nextGear = Time.time + .5f;
                updateGear();
            }
            return false;
        }

        private static bool NeutralLegacyBonus(ref float __result)
        {
            __result = 0;
            return false;
        }

        internal static void Spawn(Player p)
        {
            // Lifts the level to at least 1 and refreshes the description and icon, borrowing the
            // IronNails item icon when none is set.
            var record = Gathering.skillRecord(p.GetSkills(), skill);
            record.m_level = Mathf.Max(1, record.m_level);
            record.m_info.m_description = "Spend 10 seconds aboard a boat to train Sailing. Hull strength unlocks at 25 and cargo rows at 50, 80, and 100.";
            if (!record.m_info.m_icon && ObjectDB.instance)
            {
                var icon = ObjectDB.instance.GetItemPrefab("IronNails");
                if (icon) record.m_info.m_icon = icon.GetComponent<ItemDrop>().m_itemData.GetIcon();
            }
            Sync(p, (int)record.m_level);
            // Training starts again from zero after each spawn.
            Reset();
        }

        private static void Sync(Player p, int rank)
        {
            var view = p.GetComponent<ZNetView>();
            // Only the owner writes, and only when the stored rank differs; the value is clamped
            // to 1–100.
            if (view && view.IsValid() && view.IsOwner() && view.GetZDO().GetInt(Rank) != rank) view.GetZDO().Set(Rank, Mathf.Clamp(rank, 1, 100));
        }

        private static void Reset()
        {
            trainee = null;
            trainingShip = null;
            elapsed = 0;
            lastSample = 0;
        }

        [HarmonyPatch(typeof(Ship), nameof(Ship.OnTriggerExit))]
        private static class Disembark
        {
            private static void Postfix(Ship __instance)
            {
                // Clears training only when the tracked ship fires a trigger exit and the trainee
                // is no longer aboard.
                if (__instance == trainingShip && trainee && !__instance.IsPlayerInBoat(trainee)) Reset();
            }
        }

        internal static void Train()
        {
            var now = Time.time;
            // Runs at most once per second of game time; delta is the real gap since the last
            // sample.
            if (now - lastSample < 1) return;
            var delta = now - lastSample;
            lastSample = now;
            var player = Player.m_localPlayer;
            var ship = player && !player.IsDead() ? Ship.GetLocalShip() : null;
            // Leaving the boat or dying clears the trainee, ship and progress, but lastSample
            // keeps its value.
            if (!ship || !ship.IsPlayerInBoat(player))
            {
                trainee = null;
                trainingShip = null;
                elapsed = 0;
                return;
            }
            // The first sample on a new ship or for a new player only starts tracking, so counting
            // begins at the next sample.
            if (trainee != player || trainingShip != ship)
            {
                trainee = player;
                trainingShip = ship;
                elapsed = 0;
                return;
            }
            var record = Gathering.skillRecord(player.GetSkills(), skill);
            // Advance ignores gaps over 2 s, such as a pause, and gives back any time beyond 10 s;
            // for example, 10.5 s grants XP and keeps 0.5 s.
            if (SailingRules.Advance(ref elapsed, delta))
            {
                var xp = TallaTix.Blacksmithing.ForgeRules.TrainingXp((int)record.m_level, Gathering.requiredXp(record), 1);
                if (xp > 0) player.RaiseSkill(skill, xp);
            }
            // Syncs every sample so the published rank follows level-ups.
            Sync(player, (int)record.m_level);
        }

        [HarmonyPatch(typeof(Ship), nameof(Ship.Awake))]
        private static class Launch
        {
            private static void Postfix(Ship __instance, ZNetView ___m_nview)
            {
                if (!___m_nview || !___m_nview.IsValid()) return;
                // Invalid views are skipped, so these ships get no scaling or tailwind.
                boats.Add(__instance, new Boat { View = ___m_nview, Hull = __instance.GetComponent<WearNTear>(), Sail = __instance.m_sailForceFactor, Row = __instance.m_backwardForce, Rudder = __instance.m_rudderSpeed });
            }
        }

        [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
        private static class Underway
        {
            private static void Prefix(Ship __instance)
            {
                // Throttled to once per second for each boat.
                if (!boats.TryGetValue(__instance, out var boat) || Time.time < boat.Next || !boat.View.IsValid()) return;
                boat.Next = Time.time + 1;
                // The helm user's ID, or 0 when there is no controls component or nobody is
                // steering; level stays 0 unless a living pilot is aboard.
                var captain = __instance.m_shipControlls ? __instance.m_shipControlls.GetUser() : 0;
                var pilot = captain == 0 ? null : Player.GetPlayer(captain);
                var level = 0;
                if (pilot && !pilot.IsDead() && __instance.IsPlayerInBoat(pilot))
                {
                    var view = pilot.GetComponent<ZNetView>();
                    if (view && view.IsValid()) level = Mathf.Clamp(view.GetZDO().GetInt(Rank, 1), 1, 100);
                }
                var data = boat.View.GetZDO();
                // The window number changes every 30 s of network time, so the flag, which is
                // deterministic in the ship ID, captain and window, can change only at those
                // steps.
                boat.Favor = level > 0 && SailingRules.Tailwind(level, data.m_uid.UserID, data.m_uid.ID, captain, ZNet.instance.GetTime().Ticks / (TimeSpan.TicksPerSecond * 30));
                var force = SailingRules.Propulsion(level, 3f);
                // Always multiplies the values captured at Awake, so repeated ticks never
                // compound.
                __instance.m_sailForceFactor = boat.Sail * force;
                __instance.m_backwardForce = boat.Row * force;
                __instance.m_rudderSpeed = boat.Rudder * SailingRules.Rudder(level);
                // The owner only ever raises the stored row count, so dropping a level never
                // shrinks the holds.
                if (boat.View.IsOwner() && SailingRules.Rows(level) > data.GetInt(CargoRows, 0)) data.Set(CargoRows, SailingRules.Rows(level));
                UpdateHull(boat, data, level);
            }
        }

        private static void UpdateHull(Boat boat, ZDO data, int level)
        {
            if (!boat.Hull) return;
            // The baseline is taken from m_health the first time through, before it is changed.
            if (boat.BaseHull <= 0) boat.BaseHull = boat.Hull.m_health;
            var current = data.GetFloat(MaxHull, boat.BaseHull);
            var target = current;
            // Only the owner at level 25 or above raises the maximum, and the target never drops
            // below the stored value.
            if (boat.View.IsOwner() && level >= 25)
            {
                target = Mathf.Max(current, boat.BaseHull * SailingRules.Hull(level));
                if (target > current)
                {
                    // Keeps the health ratio; for example, 500 out of 1000 becomes 750 out of
                    // 1500.
                    data.Set(ZDOVars.s_health, SailingRules.RescaleHealth(data.GetFloat(ZDOVars.s_health, current), current, target));
                    data.Set(MaxHull, target);
                }
            }
            // Non-owners also take the stored maximum here, then apply the current ZDO health
            // through the handler.
            if (boat.Hull.m_health == target) return;
            boat.Hull.m_health = target;
            healthChanged(boat.Hull, 0, data.GetFloat(ZDOVars.s_health, target));
        }

        [HarmonyPatch]
        private static class WindReads
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                // Each of these four Ship methods must read the wind exactly once.
                foreach (var name in new[] { "GetSailForce", "GetWindAngleFactor", "UpdateSail", "GetWindAngle" })
                    yield return AccessTools.Method(typeof(Ship), name);
            }

            [HarmonyAfter(Legacy)]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var wind = AccessTools.Method(typeof(EnvMan), nameof(EnvMan.GetWindDir));
                var matched = 0;
                foreach (var i in instructions)
                {
                    yield return i;
                    // After the wind vector is pushed, this loads the ship and calls Wind, which
                    // replaces the vector on the stack with its return value.
                    if (i.Calls(wind) || gearWind != null && i.Calls(gearWind))
                    {
                        yield return new CodeInstruction(OpCodes.Ldarg_0);
                        yield return CodeInstruction.Call(typeof(Sailing), nameof(Wind));
                        matched++;
                    }
                }
                // Any other count throws, so patching fails rather than leaving the method half
                // changed.
                if (matched != 1) throw new InvalidOperationException("Unsupported ship wind calculation.");
            }
        }

        private static Vector3 Wind(Vector3 current, Ship ship)
        {
            // A favored boat gets its own forward direction, flattened to the horizontal, as the
            // wind; otherwise the wind is unchanged.
            return boats.TryGetValue(ship, out var boat) && boat.Favor ? Vector3.ProjectOnPlane(ship.transform.forward, Vector3.up).normalized : current;
        }

        [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
        private static class RegisterHold
        {
            private static void Postfix(Container __instance)
            {
                var ship = __instance.GetComponentInParent<Ship>();
                // Falls back to the root override for containers that are not parented under the
                // ship.
                if (!ship && __instance.m_rootObjectOverride) ship = __instance.m_rootObjectOverride.GetComponentInParent<Ship>();
                if (!ship || __instance.GetInventory() == null) return;
                var view = ship.GetComponent<ZNetView>();
                if (!view || !view.IsValid()) return;
                // The base height is recorded before any resize, so added rows are always counted
                // from the original.
                holds.Add(__instance, new Hold { ShipView = view, BaseRows = __instance.m_height });
                Resize(__instance);
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.Load))]
        private static class BeforeCargoLoad
        {
            private static void Prefix(Container __instance)
            {
                // Resizes before loading, so saved items in the extra rows still fit.
                Resize(__instance);
            }
        }

        private static void Resize(Container container)
        {
            if (!holds.TryGetValue(container, out var hold) || !hold.ShipView.IsValid()) return;
            // For example, 2 base rows plus 2 stored rows gives 4; the container and inventory
            // only ever grow.
            var rows = hold.BaseRows + hold.ShipView.GetZDO().GetInt(CargoRows);
            if (rows > container.m_height) container.m_height = rows;
            var inventory = container.GetInventory();
            if (inventory != null && inventory.GetHeight() < container.m_height) inventory.SetHeight(container.m_height);
        }
    }
}
