/*
 * Adds an Animal Handling skill through Jotunn and uses Harmony patches on creature AI, taming,
 * growth and breeding so that their pace depends on a handler rank. The rank is an integer stored
 * on each animal's ZDO under the Rank key. It is written when a tame animal's feeding timestamp
 * changes near the local player, passed to offspring at birth, and for eggs copied into the item's
 * custom data so that hatching can restore it. Prefixes that change component fields save the old
 * values in __state, and finalizers put them back, so each change lasts for one call only.
 * Configure must run before any patch runs, because the patches read config entries that start out
 * null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace TallaTix.Efficiencies;

internal static class AnimalHandling {
  /// <summary>
  /// ZDO key, and also egg custom-data key, holding the handler level recorded on an animal;
  /// AnimalRank clamps what it reads to 0..100.
  /// </summary>
  internal const string Rank = "rfh.handler.rank";
  /// <summary>
  /// When set, GroundMeal's prefix leaves __state at -1, so its postfix neither records a rank nor
  /// awards XP for that meal.
  /// </summary>
  internal static bool Serving;
  private static Skills.SkillType skill;
  internal static ConfigEntry<int> ChestRange = null!;
  internal static ConfigEntry<int> FeedRange = null!;
  private static ConfigEntry<int> extraHerd = null!;
  private static ConfigEntry<int> starChance = null!;
  private static ConfigEntry<int> mealChance = null!;
  private static ConfigEntry<float> maxSpeed = null!;
  private static ConfigEntry<float> breedingSpeed = null!;
  private static ConfigEntry<float> baseBreedingSpeed = null!;
  internal static void Configure(ConfigFile cfg) {
    var admin = new ConfigurationManagerAttributes { IsAdminOnly = true, ShowRangeAsPercent = false };
    ChestRange = cfg.Bind("Animal Handling", "Trough chest range", 40,
      new ConfigDescription("Meters from a trough to food storage. Zero uses only food stocked by hand.",
        new AcceptableValueRange<int>(0, 240), admin));
    FeedRange = cfg.Bind("Animal Handling", "Feeding distance", 6,
      new ConfigDescription(
        "Hungry animals can eat within this many meters of a trough.",
        new AcceptableValueRange<int>(1, 12), admin));
    extraHerd = cfg.Bind("Animal Handling", "Extra animals per herd", 10,
      new ConfigDescription(
        "Maximum addition to the species breeding limit. Starts at skill 25.",
        new AcceptableValueRange<int>(0, 10), admin));
    starChance = cfg.Bind("Animal Handling", "Maximum extra star chance", 25,
      new ConfigDescription(
        "Percent chance at skill 100. Starts at 50. At most one extra star per birth, capped at two stars.",
        new AcceptableValueRange<int>(0, 25), admin));
    maxSpeed = cfg.Bind("Animal Handling", "Maximum husbandry speed", 3f,
      new ConfigDescription(
        "Maximum taming and juvenile growth speed for tended animals.",
        new AcceptableValueRange<float>(1f, 3f), admin));
    baseBreedingSpeed = cfg.Bind("Animal Handling", "Base breeding speed multiplier", 4f,
      new ConfigDescription("Divides pregnancy duration and the required successful courtship checks for all breeding pairs before the Animal Handling bonus. One restores the original base timing.",
        new AcceptableValueRange<float>(1f, 10f), admin));
    breedingSpeed = cfg.Bind("Animal Handling", "Maximum breeding speed", 3f,
      new ConfigDescription(
        "Shortens courtship and pregnancy with Animal Handling level. Uses the existing breeding update interval.",
        new AcceptableValueRange<float>(1f, 3f), admin));
    mealChance = cfg.Bind("Animal Handling", "Maximum food saving chance", 25,
      new ConfigDescription(
        "Percent chance at skill 100 to keep a portion when an animal eats. Starts at skill 25. Set to zero to always consume food.",
        new AcceptableValueRange<int>(0, 100), admin));
    AnimalCombat.Configure(cfg, admin);
    // The returned SkillType is the handle used by every level read and by RaiseSkill below.
    skill = SkillManager.Instance.AddSkill(new SkillConfig {
      Identifier = "tallatix.hearthwright.animalhandling", Name = "Animal Handling",
      Description =
        "Feed hungry animals to train. Taming, breeding and growth accelerate, herd capacity and food savings unlock at 25 and breeding can produce a higher-star offspring from 50. Tended tame animals gain maximum health and attack damage. Each trough meal earns full XP."
    });
    // Trough registration waits until vanilla prefabs exist.
    PrefabManager.OnVanillaPrefabsAvailable += FeedTrough.Register;
  }
  [HarmonyPatch(typeof(MonsterAI), "FindClosestConsumableItem")]
  private static class Search {
    /// <summary>
    /// Only after vanilla search finds no ground item and the animal is not alerted is a trough
    /// meal tried.
    /// </summary>
    private static void Postfix(MonsterAI __instance, ItemDrop __result) {
      if (!__result && !__instance.IsAlerted())
        FeedTrough.TryFeed(__instance);
    }
  }
  [HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem")]
  private static class LooseFood {
    /// <summary>
    /// Each ItemDrop.RemoveOne call in UpdateConsumeItem becomes a static call to EatPortion. The
    /// ItemDrop already on the stack becomes the first argument, and the pushed Ldarg_0 (the
    /// MonsterAI) becomes the second.
    /// </summary>
    private static IEnumerable<CodeInstruction>
    Transpiler(IEnumerable<CodeInstruction> input) {
      var remove = AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.RemoveOne));
      foreach (var line in input) {
        if (line.Calls(remove)) {
          yield return new(OpCodes.Ldarg_0);
          line.opcode = OpCodes.Call;
          line.operand = AccessTools.Method(typeof(LooseFood), nameof(EatPortion));
        }
        yield return line;
      }
    }
    /// <summary>
    /// Returns true without taking food when a hungry tame animal owned by this client wins the
    /// save roll; otherwise RemoveOne runs, so the caller still gets a bool. Hungry means more
    /// seconds since s_tameLastFeeding than m_fedDuration: fed 400 s ago with m_fedDuration 300
    /// qualifies.
    /// </summary>
    private static bool EatPortion(ItemDrop food, MonsterAI animal) {
      var tame = animal.GetComponent<Tameable>();
      var nview = tame ? animal.GetComponent<ZNetView>() : null;
      if (nview && nview.IsValid() && nview.IsOwner() && food.m_itemData.m_stack > 0 && food.CanPickup()
          && (ZNet.instance.GetTime() - new DateTime(nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L)))
          .TotalSeconds > tame.m_fedDuration) {
        // The local player's skill is used only when they are the closest living player within 10
        // m; otherwise the rank stored on the animal decides.
        var reader = Player.GetClosestPlayer(animal.transform.position, 10f);
        if (SavesMeal(reader && reader == Player.m_localPlayer && !reader.IsDead()
            ? Level(reader) : AnimalRank(animal)))
          return true;
      }
      return food.RemoveOne();
    }
  }
  /// <summary>
  /// Bound once to the private Tameable.OnConsumedItem, so callers avoid reflection on every call.
  /// </summary>
  internal static readonly Action<Tameable, ItemDrop> eat =
    AccessTools.MethodDelegate<Action<Tameable, ItemDrop>>(AccessTools.Method(
      typeof(Tameable), "OnConsumedItem"));
  internal static void Spawn(Player p) {
    var s = Gathering.skillRecord(p.GetSkills(), skill);
    // A fresh skill record is lifted to at least level 1.
    s.m_level = Mathf.Max(1f, s.m_level);
    var carrot = ObjectDB.instance.GetItemPrefab("Carrot");
    if (carrot) s.m_info.m_icon = carrot.GetComponent<ItemDrop>().m_itemData.GetIcon();
  }
  internal static int
  Level(Player p) => Mathf.Clamp(
    (int)Gathering.skillRecord(p.GetSkills(), skill).m_level, 1, 100);
  internal static void Award(Player p) {
    var s = Gathering.skillRecord(p.GetSkills(), skill);
    // MealXp receives the integer level and the XP the record needs; a result of zero or less
    // raises nothing.
    float xp = HusbandryRules.MealXp((int)s.m_level, Gathering.requiredXp(s));
    if (xp > 0f) p.RaiseSkill(skill, xp);
  }
  /// <summary>
  /// Returns 0 when the view is missing or invalid, which makes SavesMeal fail and Inherit keep the
  /// vanilla level.
  /// </summary>
  private static int AnimalRank(Component animal) {
    var nview = animal.GetComponent<ZNetView>();
    return nview && nview.IsValid()
      ? Mathf.Clamp(nview.GetZDO().GetInt(Rank, 0), 0, 100) : 0;
  }
  /// <summary>
  /// Below rank 25, or with a zero chance setting, food is always consumed; otherwise SaveMeal
  /// decides from the rank, the maximum chance and a uniform roll in 0..1.
  /// </summary>
  internal static bool SavesMeal(int rank) => rank >= 25 && mealChance.Value > 0
    && HusbandryRules.SaveMeal(rank, mealChance.Value, UnityEngine.Random.value);
  [HarmonyPatch(typeof(Tameable), "OnConsumedItem")]
  private static class GroundMeal {
    /// <summary>
    /// Records the feeding timestamp only when this client owns a hungry animal, so the postfix can
    /// tell whether the call registered a feeding.
    /// </summary>
    private static void Prefix(Tameable __instance, ZNetView ___m_nview,
        ItemDrop item, out long __state) {
      // -1 means not tracking; any stored timestamp, including the 0 default, is non-negative.
      __state = -1L;
      if (Serving || !___m_nview || !___m_nview.IsValid() || !___m_nview.IsOwner()) return;
      var last = ___m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L);
      if ((ZNet.instance.GetTime() - new DateTime(last)).TotalSeconds > __instance.m_fedDuration)
        __state = last;
    }
    private static void Postfix(Tameable __instance, ZNetView ___m_nview, long __state) {
      // An unchanged timestamp means the item did not count as a feeding, so no rank or XP
      // follows.
      if (__state < 0L || ___m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L) == __state) return;
      var reader = Player.m_localPlayer;
      if (!reader || reader.IsDead() || Player.GetClosestPlayer(__instance.transform.position, 10f) != reader) return;
      AnimalCombat.SetRank(__instance, ___m_nview, Level(reader));
      Award(reader);
    }
  }
  [HarmonyPatch(typeof(Tameable), "DecreaseRemainingTime")]
  private static class TameSpeed {
    /// <summary>
    /// Scales the time taken off taming by HusbandryRules.Speed of the animal's rank and the
    /// maxSpeed setting.
    /// </summary>
    private static void Prefix(Tameable __instance, ref float time)
      => time *= HusbandryRules.Speed(AnimalRank(__instance), maxSpeed.Value);
  }
  [HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
  private static class GrowthHover {
    private static void Postfix(Character __instance, ref string __result) {
      // Tameable animals are left to TameGrowthHover.
      if (!__instance.GetComponent<Tameable>()) AppendGrowthTimer(__instance, ref __result);
    }
  }
  [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
  private static class TameGrowthHover {
    private static void Postfix(Tameable __instance, ref string __result)
      => AppendGrowthTimer(__instance, ref __result);
  }
  private static float
  JuvenileDuration(Growup young)
    => young.m_growTime / HusbandryRules.Speed(AnimalRank(young), maxSpeed.Value);
  [HarmonyPatch(typeof(Growup), "GrowUpdate")]
  private static class Juvenile {
    /// <summary>
    /// Shortens m_growTime only for the GrowUpdate call. The finalizer restores it even if
    /// GrowUpdate throws, and Unity's null check skips objects destroyed during the call.
    /// </summary>
    private static void Prefix(Growup __instance, out float __state) {
      __state = __instance.m_growTime;
      __instance.m_growTime = JuvenileDuration(__instance);
    }
    private static void Finalizer(Growup __instance, float __state) {
      if (__instance) __instance.m_growTime = __state;
    }
  }
  /// <summary>
  /// Remaining time is the scaled duration minus the seconds since s_spawnTime, rounded up and
  /// floored at zero. For example, 1800 s with 600.4 s passed leaves 1200 s, shown as "20m 0s", and
  /// 5400 s shows "1h 30m". A zero spawn time means the timer has not started.
  /// </summary>
  private static void AppendGrowthTimer(Component animal, ref string text) {
    var young = animal.GetComponent<Growup>();
    if (!young || !young.isActiveAndEnabled || !ZNet.instance) return;
    var nview = young.GetComponent<ZNetView>();
    if (!nview || !nview.IsValid()) return;
    long created = nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L);
    if (created <= 0) { text += "\nWaiting for growth timer"; return; }
    double passed = (ZNet.instance.GetTime().Ticks - created) / (double)TimeSpan.TicksPerSecond;
    var left = TimeSpan.FromSeconds(Math.Max(0, Math.Ceiling(JuvenileDuration(young) - passed)));
    string shown = left.TotalHours >= 1 ? $"{(long)left.TotalHours}h {left.Minutes}m"
      : $"{left.Minutes}m {left.Seconds}s";
    text += left == TimeSpan.Zero ? "\nReady to grow up" : $"\nGrows up in {shown}";
  }
  [HarmonyPatch]
  private static class Maturation {
    private static IEnumerable<MethodBase> TargetMethods() {
      yield return AccessTools.Method(typeof(Growup), "GrowUpdate");
      yield return AccessTools.Method(typeof(EggGrow), "GrowUpdate");
    }
    /// <summary>
    /// In Growup and EggGrow GrowUpdate, SetLevel on the new adult is routed to KeepRank, with
    /// Ldarg_0 adding the juvenile or egg component as a third argument.
    /// </summary>
    private static IEnumerable<CodeInstruction>
    Transpiler(IEnumerable<CodeInstruction> input) {
      var setLevel = AccessTools.Method(typeof(Character), nameof(Character.SetLevel));
      foreach (var line in input) {
        if (line.Calls(setLevel)) {
          yield return new(OpCodes.Ldarg_0);
          line.opcode = OpCodes.Call;
          line.operand = AccessTools.Method(typeof(Maturation), nameof(KeepRank));
        }
        yield return line;
      }
    }
    private static void KeepRank(Character adult, int level, Component young) {
      adult.SetLevel(level);
      int rank = AnimalRank(young);
      var item = young.GetComponent<ItemDrop>();
      // An egg carries its rank in item custom data instead of the ZDO. A value that fails to
      // parse makes TryParse leave rank at 0, so nothing is written.
      if (rank == 0 && item
        && item.m_itemData.m_customData.TryGetValue(Rank, out var storedRank))
        int.TryParse(storedRank, out rank);
      var nview = adult.GetComponent<ZNetView>();
      if (rank > 0 && nview && nview.IsValid() && nview.IsOwner())
        AnimalCombat.SetRank(adult, nview, rank);
    }
  }
  [HarmonyPatch(typeof(Procreation), "IsDue")]
  private static class BirthCapacity {
    private static void Postfix(Procreation __instance, GameObject ___m_myPrefab,
        GameObject ___m_offspringPrefab, ref bool __result) {
      // Only a vanilla yes is re-checked: adults alone at m_maxCreatures block birth, and
      // otherwise HasBirthSpace weighs adults and young in m_totalCheckRange.
      if (!__result || !___m_myPrefab || !___m_offspringPrefab) return;
      var center = __instance.transform.position;
      float range = __instance.m_totalCheckRange;
      int adults = SpawnSystem.GetNrOfInstances(___m_myPrefab, center, range, false, false);
      if (adults >= __instance.m_maxCreatures) { __result = false; return; }
      int young = SpawnSystem.GetNrOfInstances(___m_offspringPrefab, center, range, false, false);
      __result = HusbandryRules.HasBirthSpace(adults, young, __instance.m_maxCreatures);
    }
  }
  [HarmonyPatch(typeof(Procreation), "Procreate")]
  private static class Breeding {
    internal struct Settings {
      internal int Limit, Points;
      internal float Duration;
    }
    /// <summary>
    /// Snapshots the three fields, then applies the rank-based herd limit, courtship points and
    /// pregnancy time. For example, a 60 s pregnancy at speed 4 lasts 15 s. The finalizer restores
    /// the snapshot even on exceptions.
    /// </summary>
    private static void Prefix(Procreation __instance, out Settings __state) {
      __state = new() { Limit = __instance.m_maxCreatures,
        Points = __instance.m_requiredLovePoints, Duration = __instance.m_pregnancyDuration };
      int rank = AnimalRank(__instance);
      float speed = HusbandryRules.BreedingSpeed(rank, baseBreedingSpeed.Value, breedingSpeed.Value);
      __instance.m_maxCreatures =
        HusbandryRules.Limit(__state.Limit, rank, extraHerd.Value);
      __instance.m_requiredLovePoints =
        HusbandryRules.CourtshipPoints(__state.Points, speed);
      __instance.m_pregnancyDuration = __state.Duration / speed;
    }
    private static void Finalizer(Procreation __instance, Settings __state) {
      if (!__instance) return;
      __instance.m_maxCreatures = __state.Limit;
      __instance.m_requiredLovePoints = __state.Points;
      __instance.m_pregnancyDuration = __state.Duration;
    }
    private static IEnumerable<CodeInstruction>
    Transpiler(IEnumerable<CodeInstruction> input) {
      var setLevel = AccessTools.Method(typeof(Character), nameof(Character.SetLevel));
      var setQuality = AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.SetQuality));
      foreach (var instruction in input) {
        bool baby = instruction.Calls(setLevel);
        if (baby || instruction.Calls(setQuality)) {
          yield return new(OpCodes.Ldarg_0);
          instruction.opcode = OpCodes.Call;
          instruction.operand = AccessTools.Method(typeof(Breeding),
            baby ? nameof(SetBaby) : nameof(SetEgg));
        }
        yield return instruction;
      }
    }
    /// <summary>
    /// Rank 0 keeps the vanilla level and writes nothing. Otherwise the parent's rank is stamped on
    /// the child when this client owns it, and BirthLevel may raise the level using the star chance
    /// and a uniform roll.
    /// </summary>
    private static int Inherit(Component child, int level, Procreation parent) {
      int rank = AnimalRank(parent);
      if (rank == 0) return level;
      var nview = child.GetComponent<ZNetView>();
      if (nview && nview.IsValid() && nview.IsOwner())
        AnimalCombat.SetRank(child, nview, rank);
      return HusbandryRules.BirthLevel(level, rank, starChance.Value, UnityEngine.Random.value);
    }
    private static void SetBaby(Character child, int level, Procreation parent)
      => child.SetLevel(Inherit(child, level, parent));
    private static void SetEgg(ItemDrop egg, int level, Procreation parent) {
      egg.SetQuality(Inherit(egg, level, parent));
      int rank = AnimalRank(parent);
      if (rank <= 0) return;
      // The rank is stored as a string so KeepRank can parse it at hatching; the private
      // ItemDrop.Save is then called so the changed item data is written out.
      egg.m_itemData.m_customData[Rank] = rank.ToString();
      saveEgg(egg);
    }
    private static readonly Action<ItemDrop> saveEgg =
      AccessTools.MethodDelegate<Action<ItemDrop>>(
        AccessTools.Method(typeof(ItemDrop), "Save", Type.EmptyTypes));
  }
}
