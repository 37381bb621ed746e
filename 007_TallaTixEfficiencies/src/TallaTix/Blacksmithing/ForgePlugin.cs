/*
 * Adds a Blacksmithing skill and makes smelting stations faster and luckier according to a rank
 * stored on each station's ZDO. On Smelter.Awake a Station record is attached to every prefab that
 * has a speed entry. Hand-loading trains the local player and sends that level to the station
 * owner, who stores it as the rank. On the owner, the UpdateSmelter transpiler routes timing, ore
 * removal, fuel cost and output through Production, which rolls saved inputs, cheaper fuel and
 * extra copies using ForgeRules. Configure must run first, because the patches read the static
 * entries it fills, and EnableProcessingStations uses the instance it sets.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using System;
using Jotunn.Configs;
using Jotunn.Utils;
using TallaTix.Blacksmithing;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TallaTix.Blacksmithing;

public sealed class ForgePlugin {
  /// <summary>
  /// Hashed ZDO keys. Rank is kept on the station, and SavedInput, UsesLeft and FuelTier carry
  /// state for the batch in progress.
  /// </summary>
  private static readonly int Rank = "tallatix.valheim.blacksmithing.rank".GetStableHashCode();
  private static readonly int SavedInput = "tallatix.valheim.blacksmithing.savedInput".GetStableHashCode();
  private static readonly Dictionary<string, ConfigEntry<float>> speeds = new();
  /// <summary>
  /// Weak table, so a Station record goes away together with its Smelter.
  /// </summary>
  private static readonly ConditionalWeakTable<Smelter, Station> stations = new();
  private static readonly System.Random random = new();
  private static readonly int UsesLeft = "tallatix.valheim.blacksmithing.usesLeft".GetStableHashCode();
  private static readonly int FuelTier = "tallatix.valheim.blacksmithing.fuelTier".GetStableHashCode();
  /// <summary>
  /// These prefabs become processing stations. They register no RPCs, give no hand-load training
  /// and get their rank only through SetProcessingRank.
  /// </summary>
  private static readonly HashSet<string> processingPrefabs = new() { "eitrrefinery", "piece_spinningwheel", "windmill" };
  /// <summary>
  /// Optional older config file that Slider copies values from.
  /// </summary>
  private readonly ConfigFile previous;
  internal ConfigFile Config { get; }
  internal ForgePlugin(ConfigFile config, ConfigFile previous = null) { Config = config; this.previous = previous; }
  /// <summary>
  /// Delegates bound once to non-public Skills methods, used for the skill record and the XP needed
  /// for the next level.
  /// </summary>
  private static readonly Func<Skills, Skills.SkillType, Skills.Skill> getSkill =
    (Func<Skills, Skills.SkillType, Skills.Skill>)AccessTools.Method(typeof(Skills), "GetSkill", new[] { typeof(Skills.SkillType) }).CreateDelegate(typeof(Func<Skills, Skills.SkillType, Skills.Skill>));
  private static readonly Func<Skills.Skill, float> nextLevelXp =
    (Func<Skills.Skill, float>)AccessTools.Method(typeof(Skills.Skill), "GetNextLevelRequirement").CreateDelegate(typeof(Func<Skills.Skill, float>));
  private const string Id = "tallatix.valheim.blacksmithing";
  private const string AutoRpc = Id + ".AutoLoad";
  /// <summary>
  /// Largest distance between a station and its builder for an automatic load to count.
  /// </summary>
  private const float AutoRange = 40f;
  private const string RankRpc = Id + ".Operator";
  private static ConfigEntry<float> twice, triple, five, trainingRate;
  private static Skills.SkillType blacksmithing;
  private static ForgePlugin instance;
  /// <summary>
  /// State for one smelter. Production.Prefix sets BatchRank and SecondsPerProduct,
  /// ConsumeIngredient sets SavedIngredientThisBatch, and FinishBatch reads it.
  /// </summary>
  private sealed class Station {
    public bool Processing;
    public ConfigEntry<float> Speed;
    public ZNetView View;
    public bool SavedIngredientThisBatch;
    public int BatchRank;
    public float SecondsPerProduct;
  }

  [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
  private static class PlayerSpawn {
    private static void Postfix(Player __instance) {
      EnsureStartingLevel(__instance);
      if (__instance != Player.m_localPlayer || !ObjectDB.instance) return;
      GameObject iron = ObjectDB.instance.GetItemPrefab("Iron");
      ItemDrop item = iron ? iron.GetComponent<ItemDrop>() : null;
      // Gives the skill the Iron item's icon when ObjectDB has that item.
      if (item) { Sprite icon = item.m_itemData.GetIcon(); if (icon != null) getSkill(__instance.GetSkills(), blacksmithing).m_info.m_icon = icon; }
    }
  }
  [HarmonyPatch(typeof(SkillsDialog), nameof(SkillsDialog.Setup))]
  private static class SkillTab {
    private static void Prefix(Player player) => EnsureStartingLevel(player);
    /// <summary>
    /// Stands in for the description text of every skill; only Blacksmithing gets the unlock line
    /// and progress text.
    /// </summary>
    private static string Description(Skills.Skill skill) {
      string text = skill.m_info.m_description;
      if (skill.m_info.m_skill != blacksmithing) return text;
      text += "\n1: Speed · 25: Save ore, wood or coal · 50: Bonus output · 80: Master Production (bonuses can combine)";
      return skill.m_level >= 100f ? text + "\nLevel 100 · Maximum level and production bonuses"
        : text + $"\nLevel {(int)skill.m_level}/100 · XP {skill.m_accumulator:0.##} / {nextLevelXp(skill):0.##}";
    }
    /// <summary>
    /// Each adjacent pair of loads, m_info followed by m_description, becomes a nop plus a call to
    /// Description. The Skill already on the stack is the argument, and the nop keeps any label on
    /// the first instruction.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
      List<CodeInstruction> code = instructions.ToList();
      FieldInfo infoField = AccessTools.Field(typeof(Skills.Skill), nameof(Skills.Skill.m_info));
      FieldInfo textField = AccessTools.Field(typeof(Skills.SkillDef), nameof(Skills.SkillDef.m_description));
      for (int i = 1; i < code.Count; i++) if (code[i - 1].LoadsField(infoField) && code[i].LoadsField(textField)) {
        code[i - 1].opcode = OpCodes.Nop; code[i - 1].operand = null;
        code[i].opcode = OpCodes.Call;
        code[i].operand = AccessTools.Method(typeof(SkillTab), nameof(Description));
      }
      return code;
    }
  }
  [HarmonyPatch(typeof(Smelter), "Awake")]
  private static class StationReady {
    private static void Postfix(Smelter __instance, ZNetView ___m_nview) {
      // Only prefabs with a speed entry get a record. Processing prefabs are included only after
      // EnableProcessingStations.
      if (!___m_nview || !___m_nview.IsValid() || !speeds.TryGetValue(Utils.GetPrefabName(__instance.gameObject), out var speed)) return;
      var station = new Station { Speed = speed, View = ___m_nview,
        Processing = processingPrefabs.Contains(Utils.GetPrefabName(__instance.gameObject)) };
      stations.Add(__instance, station);
      if (station.Processing) return;
      // Runs on the peer that receives it. It gives half XP only when the local player built the
      // station, the sender owns the station's ZDO, and the player is alive and within range.
      station.View.Register(AutoRpc, new Action<long, bool>((sender, valid) => {
        var player = Player.m_localPlayer;
        var piece = __instance.GetComponent<Piece>();
        if (piece && player && piece.GetCreator() == player.GetPlayerID() && station.View.IsValid()
            && sender == station.View.GetZDO().GetOwner() && Eligible(__instance, player)) Train(player, 0.5f);
      }));
      // Runs on the station owner. The rank is accepted only if the operator's ZDO is owned by the
      // sender and lies within 15 units of the station.
      station.View.Register(RankRpc, new Action<long, ZDOID, int>((sender, operatorId, level) => {
        if (!station.View.IsValid() || !station.View.IsOwner()) return;
        ZDO zdo = ZDOMan.instance.GetZDO(operatorId);
        if (zdo == null || zdo.GetOwner() != sender || Vector3.Distance(zdo.GetPosition(), __instance.transform.position) > 15f) return;
        station.View.GetZDO().Set(Rank, Mathf.Clamp(level, 0, 100), false);
      }));
    }
  }
  [HarmonyPatch]
  private static class HandLoad {
    private static IEnumerable<MethodBase> TargetMethods() {
      yield return AccessTools.Method(typeof(Smelter), "OnAddOre");
      yield return AccessTools.Method(typeof(Smelter), "OnAddFuel");
    }
    /// <summary>
    /// Only successful loads by the local player on regular stations count. The RPC is sent only
    /// when the trained level differs from the stored rank.
    /// </summary>
    private static void Postfix(Smelter __instance, Humanoid user, bool __result) {
      if (!__result || user is not Player player || player != Player.m_localPlayer || !stations.TryGetValue(__instance, out var station)
          || station.Processing || !station.View.IsValid()) return;
      int level = Train(player, 1f);
      ZNetView view = player.GetComponent<ZNetView>();
      if (view && view.IsValid() && station.View.GetZDO().GetInt(Rank, 0) != level)
        station.View.InvokeRPC(RankRpc, view.GetZDO().m_uid, level);
    }
  }

  [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
  private static class Production {
    private static readonly Action<Smelter> consume = Bind<Action<Smelter>>("RemoveOneOre");
    private static readonly Action<Smelter, string> enqueue = Bind<Action<Smelter, string>>("QueueProcessed");
    private static T Bind<T>(string name) where T : Delegate => (T)AccessTools.Method(typeof(Smelter), name).CreateDelegate(typeof(T));
    /// <summary>
    /// Stands in for every m_secPerProduct read in UpdateSmelter.
    /// </summary>
    private static float Seconds(Smelter machine) => stations.TryGetValue(machine, out var station) ? station.SecondsPerProduct : machine.m_secPerProduct;
    /// <summary>
    /// Fixes the rank once per update on the owner, so every roll in this pass uses the same level.
    /// </summary>
    private static void Prefix(Smelter __instance) {
      if (!stations.TryGetValue(__instance, out var station) || !station.View.IsValid() || !station.View.IsOwner()) return;
      station.BatchRank = station.View.GetZDO().GetInt(Rank, 0);
      station.SecondsPerProduct = ForgeRules.Seconds(__instance.m_secPerProduct, ForgeRules.Speed(station.BatchRank, station.Speed.Value));
    }
    /// <summary>
    /// UsesLeft counts the extra products the current unit still supplies. If a roll gives 3,
    /// UsesLeft becomes 2 and nothing is removed. The next call sets it to 1 and again skips
    /// removal, and the third call removes the unit, so one unit yields three products. A set
    /// SavedInput flag forces remaining to 1, so the unit is removed but the batch still counts as
    /// saved.
    /// </summary>
    private static void ConsumeIngredient(Smelter machine) {
      if (stations.TryGetValue(machine, out var station)) {
        ZDO zdo = station.View.GetZDO();
        int remaining = zdo.GetInt(UsesLeft, 0);
        if (zdo.GetBool(SavedInput, false)) { zdo.Set(SavedInput, false); remaining = 1; }
        int uses = remaining > 0 ? remaining : Roll(station.BatchRank, ForgeRules.Savings);
        station.SavedIngredientThisBatch = uses > 1 || remaining > 0;
        if (uses > 1 || remaining > 0) zdo.Set(UsesLeft, uses - 1, false);
        if (uses > 1) return;
      }
      consume(machine);
    }
    /// <summary>
    /// The fuel tier is rolled once per batch and kept in FuelTier until FinishBatch clears it. A
    /// fuel cost of 2 with tier 2 becomes 1, and below rank 25 the tier is 1.
    /// </summary>
    private static float FuelCost(Smelter machine) {
      if (!stations.TryGetValue(machine, out var station)) return machine.m_fuelPerProduct;
      ZDO zdo = station.View.GetZDO(); int tier = zdo.GetInt(FuelTier, 0);
      if (tier == 0) { tier = Roll(station.BatchRank, ForgeRules.Savings); zdo.Set(FuelTier, tier, false); }
      return (float)machine.m_fuelPerProduct / tier;
    }
    /// <summary>
    /// Queues the normal product, clears the fuel tier and may then add copies. A batch that saved
    /// input or fuel can only roll extra output from rank 80.
    /// </summary>
    private static void FinishBatch(Smelter machine, string ore) {
      enqueue(machine, ore);
      if (!stations.TryGetValue(machine, out var station)) return;
      ZDO zdo = station.View.GetZDO(); int tier = zdo.GetInt(FuelTier, 0);
      if (tier != 0) zdo.Set(FuelTier, 0, false);
      bool saved = station.SavedIngredientThisBatch || tier > 1;
      if (!ForgeRules.CanRollOutput(station.BatchRank, saved)) return;
      int copies = Roll(station.BatchRank, ForgeRules.Output);
      // copies is the rolled tier, so a tier of 3 adds two more queued products.
      for (int added = 1; added < copies; added++) enqueue(machine, ore);
    }
    /// <summary>
    /// The patch is applied only if the method has exactly one m_fuelPerProduct load followed by
    /// conv.r4, three m_secPerProduct loads, and one RemoveOneOre followed later by one
    /// QueueProcessed; otherwise it throws.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
      List<CodeInstruction> code = instructions.ToList();
      FieldInfo seconds = AccessTools.Field(typeof(Smelter), nameof(Smelter.m_secPerProduct));
      var timing = code.Where(i => i.opcode == OpCodes.Ldfld && Equals(i.operand, seconds)).ToList();
      var input = code.Where(i => i.Calls(AccessTools.Method(typeof(Smelter), "RemoveOneOre"))).ToList();
      var output = code.Where(i => i.Calls(AccessTools.Method(typeof(Smelter), "QueueProcessed"))).ToList();
      FieldInfo fuel = AccessTools.Field(typeof(Smelter), nameof(Smelter.m_fuelPerProduct));
      var fuelSite = code.Where(i => i.LoadsField(fuel)).ToList();
      int fuelConversion = fuelSite.Count == 1 ? code.IndexOf(fuelSite[0]) : -1;
      if (fuelConversion < 0 || fuelConversion + 1 >= code.Count || code[fuelConversion + 1].opcode != OpCodes.Conv_R4
          || timing.Count != 3 || input.Count != 1 || output.Count != 1
          || code.IndexOf(output[0]) <= code.IndexOf(input[0])) throw new InvalidOperationException("Unrecognized native Smelter.UpdateSmelter layout.");
      // FuelCost already returns a float, so the conv.r4 after the field load becomes a nop.
      Replace(code[fuelConversion], nameof(FuelCost)); code[fuelConversion + 1].opcode = OpCodes.Nop;
      foreach (var site in timing) Replace(site, nameof(Seconds));
      Replace(input[0], nameof(ConsumeIngredient));
      Replace(output[0], nameof(FinishBatch));
      return code;
    }
    /// <summary>
    /// A field load or instance call that takes the Smelter from the stack becomes a static call
    /// that takes the same Smelter, so the stack stays balanced.
    /// </summary>
    private static void Replace(CodeInstruction site, string method) { site.opcode = OpCodes.Call; site.operand = AccessTools.Method(typeof(Production), method); }
  }

  /// <summary>
  /// Raised by AutomaticCommit for processing stations with the station and its builder; regular
  /// stations train directly instead.
  /// </summary>
  public static event Action<Smelter, Player> ProcessingAutoLoad;

  /// <summary>
  /// Needs Configure to have run. Stations that awoke before this call have no record.
  /// </summary>
  public static void EnableProcessingStations() {
    speeds["eitrrefinery"] = instance.Speed("Eitr refinery");
    speeds["piece_spinningwheel"] = instance.Speed("Spinning wheel");
    speeds["windmill"] = instance.Speed("Windmill");
  }
  /// <summary>
  /// Returns false unless the station is a processing station owned by this peer. The rank is
  /// clamped and written only when it changes.
  /// </summary>
  public static bool SetProcessingRank(Smelter machine, int rank) {
    if (!stations.TryGetValue(machine, out var station) || !station.Processing || !station.View.IsValid() || !station.View.IsOwner()) return false;
    ZDO zdo = station.View.GetZDO(); rank = Mathf.Clamp(rank, 0, 100);
    if (zdo.GetInt(Rank, 0) != rank) zdo.Set(Rank, rank, false);
    return true;
  }
  internal static bool IsSupported(Smelter machine) => machine && stations.TryGetValue(machine, out var _);
  public static bool IsProcessingStation(Smelter machine) => machine && stations.TryGetValue(machine, out var station) && station.Processing;
  private ConfigEntry<T> Slider<T>(string group, string name, T value, T min, T max, string description) where T : IComparable {
    var definition = new ConfigDescription(description, new AcceptableValueRange<T>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true, ShowRangeAsPercent = false });
    var entry = Config.Bind(group, name, value, definition);
    // When an older file is given, its value overrides the new entry's value.
    if (previous != null) entry.Value = previous.Bind(group, name, value, definition).Value;
    return entry;
  }
  internal void Configure() {
    instance = this;
    speeds["smelter"] = Speed("Smelter");
    speeds["charcoal_kiln"] = Speed("Charcoal kiln");
    speeds["blastfurnace"] = Speed("Blast furnace");
    // The three tier chances are nested: triple lies inside the double chance and fivefold inside
    // triple, as ForgeRules.Tier applies them.
    twice = Chance("At least 2x", 100, "Level 100 cumulative chance of at least double value.");
    triple = Chance("At least 3x", 50, "Level 100 cumulative chance of at least triple value, within the 2x chance.");
    five = Chance("5x", 25, "Level 100 chance of fivefold value, within the 3x chance.");
    trainingRate = Slider("Training", "Training rate", 1f, 0f, 5f,
      "XP multiplier per hand-loaded material or fuel. Automatic transfers earn half. At 1x a level takes roughly 4 to 32 ingredients.");
    blacksmithing = SkillManager.Instance.AddSkill(new SkillConfig {
      Identifier = Id + ".skill", Name = "Blacksmithing", Description =
        "Hand-load material or fuel for full XP. Successful automatic loads grant the nearby builder half XP. Your skill improves production luck at the stations you operate." });
  }
  private ConfigEntry<float> Speed(string name) => Slider("Station speed caps", name, 3f, 1f, 3f,
    "Level 100 speed multiplier. Level 1 starts at up to 1.15x. Valheim processes whole-second steps.");
  private ConfigEntry<float> Chance(string name, float value, string description) => Slider("Shared tier chances", name, value, 0f, 100f, description + " Set to zero to disable this roll.");
  private static void EnsureStartingLevel(Player player) {
    if (!player || player != Player.m_localPlayer) return;
    Skills.Skill skill = getSkill(player.GetSkills(), blacksmithing);
    // Raises the local player's skill to a floor of level 1.
    if (skill.m_level < 1f) skill.m_level = 1f;
  }
  private static bool Eligible(Smelter machine, Player player) => player && !player.IsDead()
    && Vector3.Distance(machine.transform.position, player.transform.position) <= AutoRange;
  /// <summary>
  /// Runs on the station owner and credits an automatic load to the station's builder when that
  /// builder is alive and within range. A local builder trains directly; a remote builder gets
  /// AutoRpc sent to the peer that owns their ZDO.
  /// </summary>
  internal static void AutomaticCommit(Smelter machine) {
    if (!machine || !stations.TryGetValue(machine, out Station station)
        || !station.View.IsValid() || !station.View.IsOwner()) return;
    Piece piece = machine.GetComponent<Piece>();
    Player player = piece ? Player.GetPlayer(piece.GetCreator()) : null;
    if (!Eligible(machine, player)) return;
    if (station.Processing) { ProcessingAutoLoad?.Invoke(machine, player); return; }
    if (player == Player.m_localPlayer) Train(player, 0.5f);
    else {
      ZNetView view = player.GetComponent<ZNetView>();
      if (view && view.IsValid()) station.View.InvokeRPC(view.GetZDO().GetOwner(), AutoRpc, true);
    }
  }
  /// <summary>
  /// Returns the level after training, clamped to 1..100, which HandLoad sends as the station rank.
  /// </summary>
  private static int Train(Player player, float fraction) {
    EnsureStartingLevel(player); Skills.Skill skill = getSkill(player.GetSkills(), blacksmithing);
    float xp = ForgeRules.TrainingXp((int)skill.m_level, nextLevelXp(skill), trainingRate.Value * fraction);
    if (xp > 0f) player.RaiseSkill(blacksmithing, xp);
    return Mathf.Clamp((int)skill.m_level, 1, 100);
  }
  /// <summary>
  /// Below the unlock level the tier is always 1, meaning no bonus.
  /// </summary>
  private static int Roll(int rank, int unlock) => rank < unlock ? 1
    : ForgeRules.Tier(rank, unlock, random.NextDouble(), twice.Value, triple.Value, five.Value);
}
internal static class ForgeRules {
  public const int Savings = 25, Output = 50, Master = 80;
  /// <summary>
  /// Rounds up to whole seconds and never goes below 1: 30 seconds at speed 1.6 gives 18.75, which
  /// becomes 19. Speeds of 1 or less leave the time unchanged.
  /// </summary>
  public static float Seconds(float normal, float speed) => normal <= 0f || speed <= 1f ? normal : Math.Max(1f, (float)Math.Ceiling(normal / speed));
  /// <summary>
  /// Linear from min(1.15, cap) at level 1 to the cap at level 100. With cap 3 at level 50: 1.15 +
  /// 1.85 × 49/99 ≈ 2.07.
  /// </summary>
  public static float Speed(int level, float cap) {
    if (level < 1) return 1f;
    cap = Math.Min(3f, cap);
    float first = Math.Min(1.15f, cap);
    return first + (cap - first) * (Math.Min(level, 100) - 1) / 99f;
  }
  /// <summary>
  /// The chance starts at 10 percent of the cap at the unlock level and reaches the full cap at
  /// level 100. With unlock 25 and cap 100, level 25 gives 10 and level 100 gives 100.
  /// </summary>
  public static float Chance(int level, int unlock, float cap) => level >= unlock
    ? cap * (0.1f + 0.9f * (Math.Min(level, 100) - unlock) / (100 - unlock)) : 0f;
  /// <summary>
  /// One roll from 0 to 100 is compared against nested thresholds. With the default values at level
  /// 100, a roll of 30 clears the double chance of 100, falls under the triple chance of 50 and not
  /// under the fivefold chance of 25, so it gives 3. Below level 80 the triple chance is 0, so any
  /// roll that clears the double chance gives 2.
  /// </summary>
  public static int Tier(int level, int unlock, double roll, float twice, float triple, float five) {
    double total = roll * 100d;
    if (total >= Chance(level, unlock, twice)) return 1;
    if (total >= Chance(level, Master, triple)) return 2;
    return total < Chance(level, Master, five) ? 5 : 3;
  }
  /// <summary>
  /// Extra output needs rank 50, or rank 80 when the batch already saved input or fuel.
  /// </summary>
  public static bool CanRollOutput(int level, bool saved) => level >= Output && (!saved || level >= Master);
  /// <summary>
  /// The share of the next level's XP divides by ceil(4 + 0.28 × (level − 1)). At rate 1, level 1
  /// gains a quarter of a level per load, level 99 a thirty-second, and level 100 gains nothing.
  /// </summary>
  public static float TrainingXp(int level, float needed, float rate) => level >= 100 ? 0f
    : needed * rate / (float)Math.Ceiling(4 + 0.28 * (Math.Max(1, level) - 1));
}
