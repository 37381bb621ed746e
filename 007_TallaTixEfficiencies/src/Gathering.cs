/*
 * Plugin entry point that binds admin-only settings, registers a Processing skill, configures the
 * other systems and applies every Harmony patch in the assembly. If applying patches throws, it
 * rolls the work back and rethrows. Update drives per-frame ticks and sends station hotkeys to a
 * handler chosen by the hovered object. Honey hives and feather nests are tracked in a weak table.
 * Before each bee update their capacity, speed (from the builder's Processing level), cover and
 * biome are overridden. A per-producer roll kept in the ZDO picks an output multiplier for both
 * automatic chest deposits and manual extraction. XP is granted on the extracting player's own
 * peer through an RPC, and each player's level is mirrored into their ZDO so other peers can read
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using TallaTix.Blacksmithing;
using UnityEngine;
using static Skills;
using CompatibilityLevel = Jotunn.Utils.CompatibilityLevel;
using VersionStrictness = Jotunn.Utils.VersionStrictness;

namespace TallaTix.Efficiencies;

/// <summary>Processing skill: faster hives and nests plus bonus harvest yields.</summary>
[BepInPlugin(Id, "Lanternfold Hearthwright", "1.0.47")]
[BepInIncompatibility("org.bepinex.plugins.farming")]
[BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[BepInIncompatibility("tallatix.valheim.blacksmithing")]
[BepInIncompatibility("Autosmelter")]
[BepInIncompatibility("flueno.SmartContainers")]
[BepInDependency("Azumatt.PetPantry", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("aedenthorn.CraftFromContainers", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("advize.CartographySkill", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("org.bepinex.plugins.mining", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("branchofyore.sailingprogression",
    BepInDependency.DependencyFlags.SoftDependency)]
[BepInIncompatibility("TastyChickenLegs.BirdsAndTheBees")]
[Jotunn.Utils.NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public sealed class Gathering : BaseUnityPlugin
{
    /// <summary>
    /// Serves as both the plugin GUID and the Harmony instance ID.
    /// </summary>
    private const string Id = "tallatix.valheim.efficiencies";
    /// <summary>
    /// Sent by the producer's owner to the extracting player's peer, which then grants its own XP.
    /// </summary>
    private const string RewardRpc = "tallatix.valheim.efficiencies.harvest";
    /// <summary>
    /// Key in the player's ZDO mirroring their Processing level.
    /// </summary>
    private static readonly int RankKey = "tallatix.valheim.efficiencies.processing".GetStableHashCode();
    /// <summary>
    /// Per-producer key for a roll in 0..999999. A value of -1 or an absent key means no roll yet.
    /// </summary>
    private static readonly int RollKey = "tallatix.valheim.efficiencies.roll".GetStableHashCode();
    /// <summary>
    /// Per-producer key caching the automatic payout. A value of -1 means not yet computed.
    /// </summary>
    private static readonly int PayoutKey = "tallatix.valheim.efficiencies.pending".GetStableHashCode();
    /// <summary>
    /// Cover and Biomes keep the prefab's original values so Tick can restore them when the
    /// settings are off. ManualTier carries the multiplier from Manual.Prefix to ScaleHarvest
    /// during one extraction.
    /// </summary>
    private sealed class Producer
    {
        public bool Nest;
        public ZNetView View = null!;
        public float Cover;
        public Heightmap.Biome Biomes;
        public int ManualTier = 1;
    }

    /// <summary>
    /// Weak keys let an entry disappear with its Beehive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Beehive, Producer> producers = new();
    /// <summary>
    /// Bound through reflection to non-public game methods: the skill record lookup, the next-level
    /// XP requirement and the ZDO cheat check.
    /// </summary>
    internal static readonly Func<Skills, SkillType, Skill> skillRecord = AccessTools.MethodDelegate<Func<Skills, SkillType, Skill>>(
        AccessTools.Method(typeof(Skills), "GetSkill", new[] { typeof(SkillType) }));
    internal static readonly Func<Skill, float> requiredXp = AccessTools.MethodDelegate<Func<Skill, float>>(
        AccessTools.Method(typeof(Skill), "GetNextLevelRequirement"));
    internal static readonly Func<ZDO, bool> isCheated =
        AccessTools.MethodDelegate<Func<ZDO, bool>>(
            AccessTools.Method("CheatUtils:IsCheated", new[] { typeof(ZDO) }));
    private static SkillType processing;
    private static ConfigEntry<int> radius, honeyCapacity, featherCapacity;
    private static ConfigEntry<float> honeyMinutes, featherMinutes;
    private static ConfigEntry<bool> automatic, anyBiome, enclosed;
    private HarmonyLib.Harmony patches = null!;

    /// <summary>
    /// Binds every setting under "Gathering" and marks it admin-only for the configuration manager.
    /// </summary>
    private ConfigEntry<T> Setting<T>(string name, T value, string description,
        AcceptableValueBase? range = null)
        => Config.Bind("Gathering", name, value, new ConfigDescription(description,
            range, new ConfigurationManagerAttributes
            {
                IsAdminOnly = true, ShowRangeAsPercent = false
            }));

    private void Awake()
    {
        automatic = Setting("Collect at capacity", true,
            "Move a full harvest to a nearby accessible chest while its builder is nearby.");
        // Zero disables chest transfers. Tick also caps the builder's distance to the producer at
        // the smaller of 40 and this value.
        radius = Setting("Chest range", 40,
            "Maximum transfer distance in meters. Zero disables these chest transfers.",
            new AcceptableValueRange<int>(0, 240));
        honeyCapacity = Setting("Hive capacity", 8, "Honey per full hive.",
            new AcceptableValueRange<int>(1, 50));
        featherCapacity = Setting("Nest capacity", 8, "Feathers per full nest.",
            new AcceptableValueRange<int>(1, 50));
        // Tick converts this to seconds and divides it by the skill speed factor.
        honeyMinutes = Setting("Minutes per honey", 1f, "Production time before skill bonuses.",
            new AcceptableValueRange<float>(1f, 30f));
        featherMinutes = Setting("Minutes per feather", 1f, "Production time before skill bonuses.",
            new AcceptableValueRange<float>(1f, 30f));
        anyBiome = Setting("Allow all biomes", true, "Allow hive and nest production in all biomes.");
        enclosed = Setting("Allow enclosed producers", true, "Allow production under cover.");
        processing = SkillManager.Instance.AddSkill(new SkillConfig
        {
            Identifier = "tallatix.valheim.efficiencies.processing",
            Name = "Processing",
            Description = "Gather honey and feathers or load an Eitr refinery, spinning wheel, or windmill. Automation earns half XP. "
                + "Speed improves first, savings unlock at 25, bonus output at 50, and both combine at 80."
        });
        // The old blacksmithing config is opened only if it exists and the import flag is still
        // false. SaveOnConfigSet false stops the old file from being rewritten.
        var imported = Config.Bind("Migration", "Blacksmithing settings imported", false,
            "Tracks the one-time transfer of forge settings into Hearthwright.");
        string oldPath = Path.Combine(Paths.ConfigPath,
            "tallatix.valheim.blacksmithing.cfg");
        ConfigFile? old = null;
        if (!imported.Value && File.Exists(oldPath))
            old = new ConfigFile(oldPath, false) { SaveOnConfigSet = false };
        new ForgePlugin(Config, old).Configure();
        TransferFeedback.Configure(Config, Logger.LogWarning);
        Logistics.Configure(Config, Logger.LogInfo);
        StationCrafting.Configure(Config);
        ExpeditionRules.Configure(Config);
        GuardianPassives.Configure(Config);
        Reclamation.Configure(Config);
        StockLead.Configure();
        AnimalHandling.Configure(Config);
        Butchering.Configure(Config);
        Mining.Configure();
        WoodCutting.Configure(Config);
        Cartography.Configure(Config);
        Farming.Configure(Config);
        BerryRegrowth.Configure(Config);
        Fermenting.Configure(Config);
        // Evaluates the manager singleton and discards the value.
        _ = GUIManager.Instance;
        CookingOrders.Configure(Config);
        CauldronOrders.Configure(Config);
        patches = new HarmonyLib.Harmony(Id);
        // On any failure, the compatibility hooks, processing stations and all patches are undone,
        // and the exception is rethrown so loading fails.
        try
        {
            ProcessingStations.Configure();
            imported.Value = true;
            Sailing.Configure(patches);
            patches.PatchAll(typeof(Gathering).Assembly);
            StationCrafting.InstallCompatibility(patches);
            PantryCompatibility.Install(patches);
        }
        catch
        {
            PantryCompatibility.Restore();
            StationCrafting.RestoreCompatibility();
            ProcessingStations.Shutdown();
            patches.UnpatchSelf();
            throw;
        }
    }

    /// <summary>
    /// If RecipePicker.Tick reports that it handled the frame, station hotkeys are not read that
    /// frame.
    /// </summary>
    private void Update()
    {
        Logistics.Tick();
        Sailing.Train();
        if (RecipePicker.Tick()) return;
        CookingOrders.ReadKeys(ReadStationKeys);
    }

    /// <summary>
    /// Handlers are checked in order: smelter, sign, crafting station, otherwise fermenting. A
    /// smelter reacts only to the "next" key.
    /// </summary>
    private static void ReadStationKeys(GameObject hover, Player player,
        bool next, bool confirm, string apply)
    {
        var furnace = hover.GetComponentInParent<Smelter>();
        if (furnace)
        {
            if (next) FurnaceOrders.Browse(furnace, player);
            return;
        }
        if (hover.GetComponentInParent<Sign>())
        {
            Farming.ReadKeys(hover, player, next, confirm, apply);
            return;
        }
        if (hover.GetComponentInParent<CraftingStation>())
            CauldronOrders.ReadKeys(hover, player, next, confirm, apply);
        else Fermenting.ReadKeys(hover, player, next, confirm, apply);
    }

    private void OnDestroy()
    {
        PantryCompatibility.Restore();
        StationCrafting.RestoreCompatibility();
        RecipePicker.Close();
        TransferFeedback.Clear();
        Logistics.Clear();
        ProcessingStations.Shutdown();
        patches?.UnpatchSelf();
    }

    /// <summary>
    /// XP comes from ForgeRules.TrainingXp using the current level, the next-level requirement and
    /// a factor of .5 for automation or 1 otherwise. The rank is resynced even when no XP is given.
    /// </summary>
    internal static void Reward(Player player, bool auto)
    {
        var record = skillRecord(player.GetSkills(), processing);
        float bonus = ForgeRules.TrainingXp((int)record.m_level,
            requiredXp(record), auto ? .5f : 1);
        if (bonus > 0) player.RaiseSkill(processing, bonus);
        SyncRank(player);
    }

    /// <summary>
    /// Raises the local level to at least 1. It is published only from the owner of the player's
    /// view, and other peers read it through Level.
    /// </summary>
    private static void SyncRank(Player player)
    {
        var record = skillRecord(player.GetSkills(), processing);
        record.m_level = Mathf.Max(1f, record.m_level);
        var view = player.GetComponent<ZNetView>();
        if (view && view.IsValid() && view.IsOwner())
            view.GetZDO().Set(RankKey, (int)record.m_level);
    }

    /// <summary>
    /// Defaults to 1 and is clamped to 1..100. A null player or an invalid view gives 1, so a
    /// producer with no builder present runs at level 1.
    /// </summary>
    internal static int Level(Player player)
    {
        var view = player ? player.GetComponent<ZNetView>() : null;
        return view && view.IsValid()
            ? Mathf.Clamp(view.GetZDO().GetInt(RankKey, 1), 1, 100) : 1;
    }
    /// <summary>
    /// The roll is made once and stored, so repeated calls return the same tier until ResetRoll.
    /// Dividing by 1e6 maps it into [0, 1); for example, 250000 becomes 0.25.
    /// </summary>
    private static int Tier(ZDO data, int level)
    {
        int roll = data.GetInt(RollKey, -1);
        if (roll < 0)
        {
            roll = UnityEngine.Random.Range(0, 1_000_000);
            data.Set(RollKey, roll);
        }
        return ForgeRules.Tier(level, ForgeRules.Output, roll / 1_000_000.0, 100f, 50f, 25f);
    }

    /// <summary>
    /// Clears both the roll and the cached payout so the next cycle rolls again.
    /// </summary>
    private static void ResetRoll(ZDO data)
    {
        data.Set(RollKey, -1);
        data.Set(PayoutKey, -1);
    }

    /// <summary>
    /// Runs only for the local player. It syncs the rank and gives the Processing skill the Honey
    /// icon when that prefab exists.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    private static class Spawn
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            GuardianPassives.Apply(__instance);
            ExpeditionRules.Refresh();
            Mining.Spawn(__instance);
            Cartography.Spawn(__instance);
            Sailing.Spawn(__instance);
            AnimalHandling.Spawn(__instance);
            Butchering.Spawn(__instance);
            Farming.OnSpawn(__instance);
            Fermenting.OnSpawn(__instance);
            SyncRank(__instance);
            var honey = ObjectDB.instance.GetItemPrefab("Honey");
            if (honey) skillRecord(__instance.GetSkills(), processing).m_info.m_icon =
                honey.GetComponent<ItemDrop>().m_itemData.GetIcon();
        }
    }

    [HarmonyPatch(typeof(Beehive), nameof(Beehive.Awake))]
    private static class Ready
    {
        /// <summary>
        /// Tracks only producers of Honey or Feathers. The reward handler rewards this peer's
        /// player only when the sender owns the producer's ZDO and the player is within 12 m.
        /// </summary>
        private static void Postfix(Beehive __instance, ZNetView ___m_nview)
        {
            if (!___m_nview || !___m_nview.IsValid() || !__instance.m_honeyItem) return;
            string name = __instance.m_honeyItem.gameObject.name;
            if (name != "Honey" && name != "Feathers") return;
            producers.Add(__instance, new Producer
            {
                View = ___m_nview,
                Nest = name == "Feathers",
                Cover = __instance.m_maxCover,
                Biomes = __instance.m_biome
            });
            ___m_nview.Register(RewardRpc, (long sender) =>
            {
                var local = Player.m_localPlayer;
                if (local && ___m_nview.IsValid() && sender == ___m_nview.GetZDO().GetOwner()
                    && Vector3.Distance(local.transform.position, __instance.transform.position) < 12f)
                    Reward(local, false);
            });
        }
    }

    [HarmonyPatch(typeof(Beehive), nameof(Beehive.UpdateBees))]
    private static class Tick
    {
        /// <summary>
        /// The builder is looked up only on the producer's owner, so __state is null elsewhere.
        /// Speed example: 1 minute per honey gives 60 s divided by ForgeRules.Speed(level, 3).
        /// </summary>
        private static void Prefix(Beehive __instance, Piece ___m_piece, out Player? __state)
        {
            __state = null;
            if (!producers.TryGetValue(__instance, out var state) || !state.View.IsValid()) return;
            if (___m_piece && state.View.IsOwner())
                __state = Player.GetPlayer(___m_piece.GetCreator());
            __instance.m_maxHoney = state.Nest ? featherCapacity.Value : honeyCapacity.Value;
            __instance.m_secPerUnit = 60 * (state.Nest ? featherMinutes.Value
                : honeyMinutes.Value) / ForgeRules.Speed(Level(__state), 3);
            // Both values are set on every tick so that toggling a setting takes effect without
            // rebuilding. A biome value of -1 has every flag bit set.
            __instance.m_maxCover = enclosed.Value ? 0 : state.Cover;
            __instance.m_biome = anyBiome.Value ? unchecked((Heightmap.Biome)(-1)) : state.Biomes;
        }

        /// <summary>
        /// Runs only on a client that is both the local builder and the producer's owner.
        /// </summary>
        private static void Postfix(Beehive __instance, Player __state)
        {
            if (!automatic.Value || !__state || __state != Player.m_localPlayer || !producers.TryGetValue(__instance, out var state) || !state.View.IsOwner()) return;
            var point = __instance.transform.position;
            // The builder must be within the smaller of 40 and the chest range, and must have ward
            // access, checked without flashing the ward.
            if (Vector3.Distance(point, __state.transform.position) > Math.Min(40, radius.Value)
                || !PrivateArea.CheckAccess(point, flash: false)) return;
            var data = state.View.GetZDO();
            int level = data.GetInt(ZDOVars.s_level);
            // Only a full producer is collected. The payout is the sum over stored units of
            // ScaleDrops(1) times the tier. For example, 8 units, ScaleDrops returning 1 and tier
            // 2 give 16. It is cached so a failed deposit retries with the same amount.
            if (level < __instance.m_maxHoney) return;
            var drop = __instance.m_honeyItem!;
            int payout = data.GetInt(PayoutKey, -1);
            if (payout < 0)
            {
                payout = 0;
                int tier = Tier(data, Level(__state));
                for (int i = 0; i < level; i++) payout +=
                    Game.instance.ScaleDrops(drop.m_itemData, 1) * tier;
                data.Set(PayoutKey, payout);
            }
            // When the deposit fails nothing is reset, so a later tick tries again.
            if (!Chests.Deposit(point, radius.Value, drop, payout,
                isCheated(data) && !PlayerProfile.s_bypassCheatChecks, 0)) return;
            // After a successful deposit the producer is emptied, the roll and payout are cleared,
            // and automation XP is granted.
            data.Set(ZDOVars.s_level, 0);
            ResetRoll(data);
            Reward(__state, true);
        }
    }

    [HarmonyPatch(typeof(Beehive), nameof(Beehive.RPC_Extract))]
    private static class Manual
    {
        /// <summary>
        /// On the owner of a non-empty producer, finds the player whose object is owned by the
        /// caller and who is within 12 m. That player's tier is stored for ScaleHarvest.
        /// </summary>
        private static void Prefix(Beehive __instance, long caller, out Player? __state)
        {
            __state = null;
            if (!producers.TryGetValue(__instance, out var state) || !state.View.IsValid() || !state.View.IsOwner()
                || state.View.GetZDO().GetInt(ZDOVars.s_level) <= 0) return;
            foreach (var player in Player.GetAllPlayers())
            {
                var view = player.GetComponent<ZNetView>();
                if (view && view.IsValid() && view.GetZDO().GetOwner() == caller
                    && Vector3.Distance(player.transform.position, __instance.transform.position) < 12f)
                {
                    __state = player;
                    state.ManualTier = Tier(state.View.GetZDO(), Level(player));
                    break;
                }
            }
        }

        /// <summary>
        /// After each ScaleDrops call, pushes the hive and calls ScaleHarvest, so the scaled count
        /// is multiplied by the tier. It throws if the call is absent, which makes PatchAll fail
        /// and triggers the rollback in Awake.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> code)
        {
            var scale = AccessTools.Method(typeof(Game), "ScaleDrops",
                new[] { typeof(ItemDrop.ItemData), typeof(int) });
            bool found = false;
            foreach (var instruction in code)
            {
                yield return instruction;
                if (!instruction.Calls(scale)) continue;
                found = true;
                yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                    AccessTools.Method(typeof(Manual), nameof(ScaleHarvest)));
            }
            if (!found) throw new InvalidOperationException("Native harvest drop call was missing.");
        }

        /// <summary>
        /// For example, an amount of 3 at tier 2 gives 6. An untracked hive keeps the amount
        /// unchanged.
        /// </summary>
        private static int ScaleHarvest(int amount, Beehive hive)
        {
            return producers.TryGetValue(hive, out var state)
                ? amount * state.ManualTier : amount;
        }

        /// <summary>
        /// ManualTier is reset to 1 before anything else. The roll is cleared only if the producer
        /// was emptied and a roll exists, and XP is sent to the caller only when Prefix found a
        /// nearby player.
        /// </summary>
        private static void Postfix(Beehive __instance, long caller, Player? __state)
        {
            if (!producers.TryGetValue(__instance, out var state) || !state.View.IsValid()
                || !state.View.IsOwner()) return;
            state.ManualTier = 1;
            var data = state.View.GetZDO();
            if (data.GetInt(ZDOVars.s_level) != 0 || data.GetInt(RollKey, -1) < 0) return;
            ResetRoll(data);
            if (__state) state.View.InvokeRPC(caller, RewardRpc);
        }
    }
}
