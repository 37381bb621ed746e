/*
 * Lets the local player craft at a station with ingredients from their own inventory plus nearby
 * storage within a configured range, by patching the game's requirement check, amount lookup,
 * requirement display, craft button and crafting routine. Stock gathers stacks by item name, with
 * the inventory first and then storages nearest first, and Quote turns a Stock into a Plan naming
 * the exact stacks and amounts to take. At craft time Complete.Prefix stores a fresh Plan in the
 * shared `current` field. The transpiled DoCrafting debits that plan where it reads the craft
 * variant and sends the game's own consume, remove and cheat calls to the helpers here. The
 * Finalizer then rolls the debit back unless the craft committed. When a plugin with a certain ID
 * is loaded, three of its patches are unpatched and called only away from a station, and
 * RestoreCompatibility puts them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace TallaTix.Efficiencies;

internal static class StationCrafting
{
    /// <summary>
    /// Signatures match the other plugin's patch methods, so those static methods can be turned
    /// into delegates and called directly.
    /// </summary>
    private delegate void LegacyHave(Player player, ref bool result, Recipe piece, bool discover, int quality, HashSet<string> known, int amount);
    private delegate void LegacyDisplay(InventoryGui gui, Transform root, Piece.Requirement req, Player player, bool craft, int quality, int multiplier);
    private delegate bool LegacyClick(InventoryGui gui,
        KeyValuePair<Recipe, ItemDrop.ItemData> selection,
        ItemDrop.ItemData upgrade, bool multi, int amount);

    /// <summary>
    /// These stay null when the plugin is absent or its patch is not found, and the patches here
    /// then skip forwarding.
    /// </summary>
    private static LegacyHave? legacyHave;
    private static LegacyDisplay? legacyDisplay;
    private static LegacyClick? legacyClick;
    /// <summary>
    /// Each entry re-applies one unpatched handler under its original owner ID, priority and
    /// ordering.
    /// </summary>
    private static readonly List<Action> restoreLegacy = new();
    /// <summary>
    /// DebitAndGetVariant reads the field through this so it still returns what the replaced field
    /// load would have read.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGui, int> variant
        = AccessTools.FieldRefAccess<InventoryGui, int>("m_craftVariant");
    /// <summary>
    /// The selected-recipe field and its Recipe and ItemData properties let Start.Prefix build the
    /// KeyValuePair the legacy click handler takes; the click is only taken over when both
    /// properties exist.
    /// </summary>
    private static FieldInfo? selection;
    private static PropertyInfo? selectedRecipe;
    private static PropertyInfo? selectedItem;
    private static ConfigEntry<int>? range;
    /// <summary>
    /// Stock cached for the requirement UI, valid only for the same player, station and range until
    /// refreshAt in unscaled time.
    /// </summary>
    private static Stock? preview;
    private static CraftingStation? lastStation;
    private static Player? lastPlayer;
    private static float refreshAt;
    private static int lastRange;
    /// <summary>
    /// Plan of the craft in progress. Its items are already removed once debited, so while it is
    /// uncommitted, Eligibility and Alternatives reuse it for the same recipe instead of requoting
    /// a stock that no longer holds them.
    /// </summary>
    private static Recipe? currentRecipe;
    private static Plan? current;

    internal static void InstallCompatibility(Harmony harmony)
    {
        // Returns at once when the plugin is not loaded, leaving every legacy handler null.
        if (!Chainloader.PluginInfos.TryGetValue("aedenthorn.CraftFromContainers", out PluginInfo? plugin)) return;
        Type type = plugin.Instance.GetType();
        selection = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        selectedRecipe = AccessTools.Property(selection.FieldType, "Recipe");
        selectedItem = AccessTools.Property(selection.FieldType, "ItemData");
        TakeOver(typeof(Player), "HaveRequirementItems", "HaveRequirementItems_Patch", false, ref legacyHave!);
        TakeOver(typeof(InventoryGui), "SetupRequirement", "InventoryGui_SetupRequirement_Patch", false, ref legacyDisplay!);
        if (selectedRecipe != null && selectedItem != null)
            TakeOver(typeof(InventoryGui), "OnCraftPressed", "DoCrafting_Patch", true, ref legacyClick!);

        // Acts only when the plugin's nested Prefix or Postfix is actually registered on the game
        // method. It then keeps it as a delegate, removes that patch, and records how to re-add
        // it.
        void TakeOver<T>(Type native, string name, string nested, bool prefix, ref T handler) where T : Delegate
        {
            MethodInfo? original = AccessTools.Method(native, name);
            MethodInfo? method = AccessTools.Method(type.GetNestedType(nested, BindingFlags.Public | BindingFlags.NonPublic), prefix ? "Prefix" : "Postfix");
            if (method == null) return;
            Patches? info = Harmony.GetPatchInfo(original);
            Patch? patch = (prefix ? info?.Prefixes : info?.Postfixes)?.FirstOrDefault(p => p.PatchMethod == method);
            if (patch == null) return;
            handler = (T)method.CreateDelegate(typeof(T));
            harmony.Unpatch(original, method);
            restoreLegacy.Add(() => new Harmony(patch.owner).Patch(original,
                prefix ? new HarmonyMethod(method) { priority = patch.priority, before = patch.before, after = patch.after } : null,
                prefix ? null : new HarmonyMethod(method) { priority = patch.priority, before = patch.before, after = patch.after }, null, null, null));
        }
    }

    /// <summary>
    /// Handlers are cleared before re-patching so the patches here stop forwarding, and clearing
    /// the list makes a second call do nothing.
    /// </summary>
    internal static void RestoreCompatibility()
    {
        legacyHave = null;
        legacyDisplay = null;
        legacyClick = null;
        foreach (Action restore in restoreLegacy) restore();
        restoreLegacy.Clear();
    }

    /// <summary>
    /// Stacks keyed by shared item name. Each list keeps insertion order, inventory first and then
    /// storages by distance, and Quote takes in that order. A list is created together with its
    /// first entry, so none is empty.
    /// </summary>
    internal sealed class Stock
    {
        public readonly Dictionary<string, List<Source>> Items = new();

        public void Add(Inventory inventory, CraftStorage? storage, ItemDrop.ItemData? exclude)
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Skips the excluded item (the upgrade target), items below the current world
                // level and empty stacks.
                if (item == exclude || item.m_worldLevel < Game.m_worldLevel || item.m_stack <= 0) continue;
                if (!Items.TryGetValue(item.m_shared.m_name, out List<Source>? sources))
                    Items.Add(item.m_shared.m_name, sources = new List<Source>());
                sources.Add(new Source { Inventory = inventory, Stack = item, Storage = storage });
            }
        }

        /// <summary>
        /// Gives the largest total of any single quality, because Quote pays a requirement from one
        /// quality only. Example: quality 1 stacks of 5 and 3 and a quality 2 stack of 6 give 8.
        /// </summary>
        public int Count(string name) => Items.TryGetValue(name, out List<Source>? sources)
            ? sources.GroupBy(e => e.Stack.m_quality).Max(group => group.Sum(e => e.Stack.m_stack))
            : 0;
    }

    /// <summary>
    /// One stack and the inventory holding it; Storage is null when that inventory is the player's
    /// own.
    /// </summary>
    internal sealed class Source
    {
        public Inventory? Inventory;
        public ItemDrop.ItemData? Stack;
        public CraftStorage? Storage;
    }

    /// <summary>
    /// Returns null when a requirement cannot be paid. In one-ingredient mode it returns the
    /// payable alternative drawing least from storage.
    /// </summary>
    internal static Plan? Quote(Stock stock, Recipe recipe, bool upgrader, int quality, int multiplier)
    {
        Plan all = new(); Plan? bestSingle = null; int best = int.MaxValue;
        // Units already promised per stack, so two requirements naming the same item cannot spend
        // the same units twice. It is only updated for all-ingredient recipes, since
        // one-ingredient recipes pay a single alternative.
        Dictionary<ItemDrop.ItemData, int> reserved = new();
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (!req.m_resItem || req.m_upgraderResource != upgrader) continue;
            // checked makes an overflowing amount times multiplier throw instead of wrapping.
            int need = checked(req.GetAmount(quality) * multiplier);
            if (need <= 0) continue;
            if (!stock.Items.TryGetValue(req.m_resItem.m_itemData.m_shared.m_name, out List<Source>? sources))
            {
                // A missing ingredient fails the whole quote unless it is just one of several
                // alternatives.
                if (!recipe.m_requireOnlyOneIngredient) return null;
                continue;
            }
            // For each quality with enough free units, missing is the part not covered by stacks
            // without Storage, which are inventory stacks. The smallest missing wins, and ties
            // keep the lower quality. Example: need 10, quality 1 has 4 in inventory and 10 in
            // storage (missing 6), quality 2 has 10 in inventory (missing 0), so quality 2 is
            // chosen.
            int bestQuality = -1, bestRemote = int.MaxValue;
            for (int q = 1; q <= req.m_resItem.m_itemData.m_shared.m_maxQuality; ++q)
            {
                int available = 0, remote = 0;
                foreach (Source e in sources) if (e.Stack.m_quality == q)
                {
                    reserved.TryGetValue(e.Stack, out int used);
                    int free = e.Stack.m_stack - used;
                    available += free;
                    if (!e.Storage) remote += free;
                }
                int missing = Math.Max(0, need - remote);
                if (available >= need && missing < bestRemote) { bestQuality = q; bestRemote = missing; }
            }
            if (bestQuality < 0)
            {
                if (!recipe.m_requireOnlyOneIngredient) return null;
                continue;
            }
            // Each alternative gets its own plan so they can be compared; otherwise lines build up
            // in one shared plan.
            Plan target = recipe.m_requireOnlyOneIngredient ? new Plan() : all;
            int left = need;
            // available >= need for this quality guarantees left reaches zero before the sources
            // run out.
            foreach (Source e in sources) if (e.Stack.m_quality == bestQuality)
            {
                reserved.TryGetValue(e.Stack, out int used);
                int take = Math.Min(e.Stack.m_stack - used, left);
                if (take <= 0) continue;
                target.Lines.Add((e, take));
                if (!recipe.m_requireOnlyOneIngredient) reserved[e.Stack] = used + take;
                left -= take;
                if (left == 0) break;
            }
            // Keeps the alternative with least storage use, and stops once one can be paid
            // entirely from inventory.
            if (recipe.m_requireOnlyOneIngredient && bestRemote < best)
            {
                target.Single = target.Lines[0].Stack.Stack;
                target.Need = need;
                target.Extra = req.m_extraAmountOnlyOneIngredient;
                bestSingle = target;
                best = bestRemote;
                if (bestRemote == 0) break;
            }
        }
        return recipe.m_requireOnlyOneIngredient ? bestSingle : all;
    }

    private static void FinishRecipe(Player player, Piece.Requirement[] req, int quality, int itemQuality, int multiplier)
    {
        if (current == null) player.ConsumeResources(req, quality, itemQuality, multiplier);
        else { current.Committed = true; preview = null; }
    }
    /// <summary>
    /// Same role for the single-ingredient removal call.
    /// </summary>
    private static void FinishSingle(Inventory inventory, string name, int amount, int quality, bool worldLevel)
    {
        if (current == null) inventory.RemoveItem(name, amount, quality, worldLevel);
        else { current.Committed = true; preview = null; }
    }
    private static bool Cheated(Inventory inventory, Piece.Requirement[] req, int quality, bool worldLevel) =>
        current?.Cheated == true || inventory.ItemCheated(req, quality, worldLevel);

    internal sealed class Plan
    {
        public readonly List<(Source Stack, int Amount)> Lines = new();
        public ItemDrop.ItemData? Single;
        public int Need, Extra;
        public bool Cheated => Lines.Any(l => l.Stack.Stack.m_cheated);
        public bool Committed;
        public List<CauldronBatch.Snapshot>? Before;

        /// <summary>
        /// Snapshots each distinct inventory before removing anything, so Finish can roll back. It
        /// returns false if a stack shrank or a removal fails; removals already made stay until
        /// Finish restores them.
        /// </summary>
        public bool Debit()
        {
            Before = Lines.Select(l => l.Stack.Inventory).Distinct().Select(inv => new CauldronBatch.Snapshot(inv!)).ToList();
            foreach ((Source source, int amount) in Lines)
                if (source.Stack!.m_stack < amount || !source.Inventory!.RemoveItem(source.Stack, amount)) return false;
            return true;
        }
        /// <summary>
        /// Does nothing if never debited or if crafting committed; otherwise it restores the
        /// snapshots and hands back the debited items.
        /// </summary>
        public void Finish()
        {
            if (Before is null || Committed) return;
            foreach (CauldronBatch.Snapshot item in Before) item.Restore();
        }
    }

    /// <summary>
    /// range is null until Configure runs, so Configure must come before any patch reads Range.
    /// </summary>
    internal static int Range => range!.Value;
    internal static void Configure(ConfigFile config) =>
        range = config.Bind("Crafting", "Container range", 40, new ConfigDescription(
            "Ingredient reach in meters from the crafting station. Your inventory is used first. Zero uses only your inventory.",
            new AcceptableValueRange<int>(0, 240)));
    /// <summary>
    /// Only the local player at a crafting station takes the storage path; every other case goes to
    /// the game or the legacy handlers.
    /// </summary>
    private static bool AtStation(Player player) =>
        player && player == Player.m_localPlayer && player.GetCurrentCraftingStation();
    /// <summary>
    /// fresh skips the cache, refreshes each storage's inventory, and never writes the cache; owned
    /// is passed to each storage's availability check.
    /// </summary>
    private static Stock Read(Player player, bool fresh = false, bool owned = false,
        ItemDrop.ItemData? exclude = null)
    {
        CraftingStation? station = player.GetCurrentCraftingStation();
        // One click can ask the requirement UI many times. Keep a snapshot briefly.
        if (!fresh && preview != null && player == lastPlayer && station == lastStation &&
            Range == lastRange && Time.unscaledTime < refreshAt)
            return preview;
        Stock stock = new();
        stock.Add(player.GetInventory(), null, exclude);
        if (Range > 0)
        {
            Vector3 center = station.transform.position;
            foreach (CraftStorage chest in CraftStorage.Loaded
                .Where(s => s && s.Available(player, center, Range, owned))
                .OrderBy(s => (s.transform.position - center).sqrMagnitude))
            {
                if (fresh) chest.RefreshInventory();
                stock.Add(chest.Chest.GetInventory(), chest, exclude);
            }
        }
        // A full crafting click knows the payment it is about to spend. Never poison the
        // routine display cache with an owner-refreshed inventory from some other item.
        if (!fresh) { preview = stock; lastStation = station; lastPlayer = player; lastRange = Range; refreshAt = Time.unscaledTime + 0.35f; }
        return stock;
    }
    /// <summary>
    /// For one-ingredient recipes, adds crafting-count limits to high: for each ingredient and
    /// quality, how many crafts all stock covers and how many inventory alone covers, capped at
    /// high. Example: 3 per craft, 20 in total of which 7 in inventory, high 10, gives {2, 6, 10}.
    /// Sums use long so large stacks cannot overflow before dividing.
    /// </summary>
    internal static SortedSet<int> CraftMaxBoundaries(Player player, Recipe recipe, int high)
    {
        SortedSet<int> result = new() { high };
        if (!recipe.m_requireOnlyOneIngredient) return result;
        Stock stock = AtStation(player) ? Read(player, fresh: true) : new Stock();
        if (!AtStation(player)) stock.Add(player.GetInventory(), null, null);
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (!req.m_resItem || req.GetAmount(1) <= 0 ||
                !stock.Items.TryGetValue(req.m_resItem.m_itemData.m_shared.m_name, out List<Source>? sources)) continue;
            foreach (IGrouping<int, Source> quality in sources.GroupBy(s => s.Stack.m_quality))
            foreach (long total in new[] {
                quality.Sum(s => (long)s.Stack.m_stack),
                quality.Where(s => !s.Storage).Sum(s => (long)s.Stack.m_stack) })
                result.Add((int)Math.Min(high, total / req.GetAmount(1)));
        }
        return result;
    }
    /// <summary>
    /// A fresh quote tries the inventory alone first, so a craft it can pay never touches storage.
    /// With range 0 that result, even null, is final.
    /// </summary>
    private static Plan? Price(Player p, Recipe r, int q, int count, bool fresh = false, bool owned = false,
        ItemDrop.ItemData? exclude = null)
    {
        bool upgrade = p.GetCurrentCraftingStation()!.m_upgrader;
        if (fresh)
        {
            // Inventory alone may still craft.
            Stock inventoryOnly = new();
            inventoryOnly.Add(p.GetInventory(), null, exclude);
            Plan? fast = Quote(inventoryOnly, r, upgrade, q, count);
            if (fast != null || Range == 0) return fast;
        }
        return Quote(Read(p, fresh, owned, exclude), r, upgrade, q, count);
    }
    /// <summary>
    /// Replaces DoCrafting's read of m_craftVariant, so the debit happens at that point. Throwing
    /// PaymentChanged aborts the routine, and Complete's Finalizer swallows it.
    /// </summary>
    private static int DebitAndGetVariant(InventoryGui gui)
    {
        if (current != null && !current.Debit()) throw new PaymentChanged();
        return variant(gui);
    }
    private sealed class PaymentChanged : Exception;

    /// <summary>
    /// Runs last and after the other plugin. When discover is true, the earlier result is kept.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
    private static class Eligibility
    {
        [HarmonyPriority(Priority.Last), HarmonyAfter("aedenthorn.CraftFromContainers")]
        private static void Postfix(Player __instance, Recipe piece, bool discover, int qualityLevel,
            HashSet<string> ___m_knownMaterial, ref bool __result, int amount)
        {
            if (!AtStation(__instance))
            {
                legacyHave?.Invoke(__instance, ref __result, piece, discover, qualityLevel, ___m_knownMaterial, amount);
                return;
            }
            if (!discover)
                __result = current is { Committed: false } && currentRecipe == piece ||
                    Price(__instance, piece, qualityLevel, amount) != null;
        }
    }
    /// <summary>
    /// For one-ingredient recipes at a station, the amount comes from the chosen plan. Example:
    /// m_amount 2, quality multiplier 0.5, item quality 3, Extra 1, craftMultiplier 2:
    /// ceil(2×2×0.5)=2, plus 1 is 3, and the result is (2+3)×2=10. With no plan, need is 0 and the
    /// result is m_amount × craftMultiplier.
    /// </summary>
    [HarmonyPatch(typeof(Recipe), nameof(Recipe.GetAmount))]
    private static class Alternatives
    {
        private static bool Prefix(Recipe __instance, int quality, ref int need,
            ref ItemDrop.ItemData? singleReqItem, int craftMultiplier, ref int __result)
        {
            Player player = Player.m_localPlayer;
            if (!__instance.m_requireOnlyOneIngredient || !AtStation(player)) return true;
            Plan? best = current is { Committed: false } && currentRecipe == __instance ? current :
                Price(player, __instance, quality, craftMultiplier);
            singleReqItem = best?.Single; need = best?.Need ?? 0;
            int extra = singleReqItem == null ? 0 : Mathf.CeilToInt((singleReqItem.m_quality - 1) *
                __instance.m_amount * __instance.m_qualityResultAmountMultiplier) + best!.Extra;
            __result = (__instance.m_amount + extra) * craftMultiplier;
            return false;
        }
    }
    /// <summary>
    /// Rewrites the have/need label from the cached stock. The count is the best single quality,
    /// matching how Quote pays.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
    private static class Display
    {
        [HarmonyPriority(Priority.Last), HarmonyAfter("aedenthorn.CraftFromContainers")]
        private static void Postfix(Transform elementRoot, Piece.Requirement req, Player player,
            bool craft, int quality, int craftMultiplier, bool __result)
        {
            if (!craft || !AtStation(player))
            {
                legacyDisplay?.Invoke(InventoryGui.instance, elementRoot, req, player, craft, quality, craftMultiplier);
                return;
            }
            if (!__result || !req.m_resItem) return;
            int have = Read(player).Count(req.m_resItem.m_itemData.m_shared.m_name);
            int need = req.GetAmount(quality) * craftMultiplier;
            TMP_Text text = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
            text.text = have + "/" + need;
            text.color = have >= need || player.NoCostCheat() ||
                ZoneSystem.instance.GetGlobalKey((GlobalKeys)25) ? Color.white : Color.red;
        }
    }
    /// <summary>
    /// Prefix forwards to the legacy click away from a station, and its return decides whether the
    /// game's handler runs. Postfix runs once a craft has started, shown by a non-negative timer.
    /// It asks each storage in a fresh plan to make the player its owner, so the owned check in
    /// DoCrafting can pass later.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
    private static class Start
    {
        private static bool Prefix(InventoryGui __instance, ItemDrop.ItemData ___m_craftUpgradeItem,
            bool ___m_multiCrafting, int ___m_multiCraftAmount)
        {
            if (legacyClick == null || AtStation(Player.m_localPlayer)) return true;
            object selection = StationCrafting.selection!.GetValue(__instance);
            return legacyClick(__instance, new KeyValuePair<Recipe, ItemDrop.ItemData>(
                (Recipe)StationCrafting.selectedRecipe!.GetValue(selection),
                (ItemDrop.ItemData)StationCrafting.selectedItem!.GetValue(selection)),
                ___m_craftUpgradeItem, ___m_multiCrafting, ___m_multiCraftAmount);
        }
        private static void Postfix(Recipe ___m_craftRecipe, ItemDrop.ItemData ___m_craftUpgradeItem,
            bool ___m_multiCrafting, int ___m_multiCraftAmount, float ___m_craftTimer)
        {
            Player player = Player.m_localPlayer;
            if (___m_craftTimer < 0 || !AtStation(player) || !___m_craftRecipe || Range == 0 ||
                player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey((GlobalKeys)25)) return;
            // The target quality is the upgrade item's quality plus one, or 1 for a new item, and
            // the upgrade item itself is excluded from payment.
            Plan? plan = Price(player, ___m_craftRecipe, (___m_craftUpgradeItem?.m_quality ?? 0) + 1,
                ___m_multiCrafting ? ___m_multiCraftAmount : 1, true, false, ___m_craftUpgradeItem);
            if (plan == null) return;
            foreach (CraftStorage storage in plan.Lines.Select(l => l.Stack.Storage).Where(s => s).Distinct())
                storage!.RequestOwner(player);
        }
    }
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    private static class Complete
    {
        private static bool Prefix(Player player, Recipe ___m_craftRecipe,
            ItemDrop.ItemData ___m_craftUpgradeItem, bool ___m_multiCrafting, int ___m_multiCraftAmount)
        {
            // State is cleared first so a skipped craft cannot leave an old plan in effect.
            current = null; currentRecipe = null;
            if (!AtStation(player) || !___m_craftRecipe || player.NoCostCheat() ||
                ZoneSystem.instance.GetGlobalKey((GlobalKeys)25)) return true;
            current = Price(player, ___m_craftRecipe, (___m_craftUpgradeItem?.m_quality ?? 0) + 1,
                ___m_multiCrafting ? ___m_multiCraftAmount : 1, true, true, ___m_craftUpgradeItem);
            // No payable owned plan means ingredients moved or storage ownership did not arrive;
            // the craft is skipped and the preview dropped so the UI rereads.
            if (current == null)
            {
                player.Message(MessageHud.MessageType.Center, "Ingredients changed or storage is busy. Try crafting again.");
                preview = null;
                return false;
            }
            currentRecipe = ___m_craftRecipe;
            return true;
        }
        /// <summary>
        /// Clears the shared state and rolls back any uncommitted debit whether or not DoCrafting
        /// threw; only PaymentChanged is swallowed.
        /// </summary>
        private static Exception? Finalizer(Exception? __exception)
        { Plan? plan = current; current = null; currentRecipe = null; preview = null; plan?.Finish();
            if (__exception is not PaymentChanged) return __exception;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Ingredients changed. Try crafting again.");
            return null;
        }
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input)
        {
            // Single throws unless each pattern occurs exactly once, so patching fails instead of
            // being applied in part. Each replacement is static and takes the original call's
            // instance as its first parameter.
            var code = input.ToList();
            FieldInfo variant = AccessTools.Field(typeof(InventoryGui), "m_craftVariant");
            CodeInstruction load = code.Single(i => i.LoadsField(variant));
            load.opcode = OpCodes.Call;
            load.operand = AccessTools.Method(typeof(StationCrafting), nameof(DebitAndGetVariant));
            static void replace(List<CodeInstruction> code, MethodInfo original, string replacement)
            { CodeInstruction i = code.Single(i => i.Calls(original)); i.opcode = OpCodes.Call;
                i.operand = AccessTools.Method(typeof(StationCrafting), replacement); }
            replace(code, AccessTools.Method(typeof(Player), nameof(Player.ConsumeResources)), nameof(FinishRecipe));
            replace(code, AccessTools.Method(typeof(Inventory), nameof(Inventory.RemoveItem),
                new[] { typeof(string), typeof(int), typeof(int), typeof(bool) }), nameof(FinishSingle));
            replace(code, AccessTools.Method(typeof(Inventory), nameof(Inventory.ItemCheated),
                new[] { typeof(Piece.Requirement[]), typeof(int), typeof(bool) }), nameof(Cheated));
            return code;
        }
    }
}
