/*
 * Lets the builder of a cauldron, Food Preparation Table or Mead Ketill pick an ordered list of
 * recipes that the station then cooks on its own from nearby public chests. A Harmony patch on
 * station start attaches per-station state and an RPC that writes the chosen order to the
 * station's ZDO. A per-frame patch runs on the ZDO owner's client while the builder is nearby, and
 * crafts the first recipe in the order that has stored credits or whose ingredients the chests can
 * supply. Input and output tier rolls, leftover credits, base output count and cheat flag are kept
 * in the ZDO. Chests keeps a 40 m grid of eligible containers for gathering inputs and for
 * choosing where output goes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using Jotunn.Managers;
using TallaTix.Blacksmithing;
using UnityEngine;
using UnityEngine.UI;

namespace TallaTix.Efficiencies
{
    internal static class CauldronOrders
    {
        /// <summary>
        /// ZDO key prefix; the first recipe in an order uses the keys as they are, and each later
        /// one appends "." plus its recipe name.
        /// </summary>
        private const string P = "tallatix.cauldron.";
        private const string Order = P + "recipe", Credits = P + "credits", BaseCount = P + "count", CreditCheat = P + "cheat", InputRoll = P + "inputRoll", OutputRoll = P + "outputRoll";
        private static ConfigEntry<int> range;
        /// <summary>
        /// ObjectDB instance that the catalogs were last built from; Refresh skips rebuilding while
        /// it is still current.
        /// </summary>
        private static ObjectDB catalog;

        internal static void Configure(ConfigFile config)
        {
            range = config.Bind("Cauldron", "Chest range", 12, new ConfigDescription("Chest range in meters for cauldron, Food Preparation Table and Mead Ketill orders. Zero disables these chest transfers.", new AcceptableValueRange<int>(0, 240), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }
        /// <summary>
        /// Weakly keyed, so an entry goes away with its station.
        /// </summary>
        private static readonly ConditionalWeakTable<CraftingStation, Pot> pots = new ConditionalWeakTable<CraftingStation, Pot>();
        /// <summary>
        /// Station prefab name to recipes keyed by recipe name; every Pot for a prefab holds a
        /// reference to the same inner dictionary, so Refresh updates them all in place.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, Recipe>> catalogs = new Dictionary<string, Dictionary<string, Recipe>>(StringComparer.OrdinalIgnoreCase)
        {
            ["piece_cauldron"] = new Dictionary<string, Recipe>(),
            ["piece_preptable"] = new Dictionary<string, Recipe>(),
            ["piece_MeadCauldron"] = new Dictionary<string, Recipe>()
        };
        /// <summary>
        /// Rebuilds the catalogs only when ObjectDB changes. It keeps recipes that have an item, a
        /// matching station, are not upgrade-only and make at least one item; a later recipe with
        /// the same name replaces an earlier one.
        /// </summary>
        private static void Refresh()
        {
            if (!ObjectDB.instance || ObjectDB.instance == catalog) return;
            foreach (var entries in catalogs.Values) entries.Clear();
            foreach (var recipe in ObjectDB.instance.m_recipes)
                if (recipe && recipe.m_craftingStation && catalogs.TryGetValue(
                    Utils.GetPrefabName(recipe.m_craftingStation.gameObject), out var entries)
                    && recipe.m_item && !recipe.m_noCraftOnlyUpgrade && recipe.m_amount > 0)
                    entries[recipe.name] = recipe;
            // If nothing matched, catalog stays unset, so the next call scans again.
            if (catalogs.Values.Any(entries => entries.Count > 0)) catalog = ObjectDB.instance;
        }

        /// <summary>
        /// A recipe counts only if it is enabled, the player knows its item, the station level
        /// meets the level needed for quality 1, and any DLC it names is installed.
        /// </summary>
        private static bool Available(Recipe recipe, Player player, int level)
        {
            if (!recipe.m_enabled || !player.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name) || level < recipe.GetRequiredStationLevel(1)) return false;
            var dlc = recipe.m_item.m_itemData.m_shared.m_dlc;
            return string.IsNullOrEmpty(dlc) || DLCMan.instance.IsDLCInstalled(dlc);
        }
        private static string Label(Recipe recipe) { return Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name); }

        /// <summary>
        /// Opens the recipe picker for the station under the cursor.
        /// </summary>
        internal static void ReadKeys(GameObject hover, Player p, bool next, bool confirm, string apply)
        {
            if (!(hover.GetComponentInParent<CraftingStation>() is CraftingStation station) || !pots.TryGetValue(station, out var pot) || !pot.View.IsValid() || !PrivateArea.CheckAccess(station.transform.position, 0f, true, false)) return;
            // Only the piece's creator may change the order; everyone else gets a message.
            if (pot.Piece.GetCreator() != p.GetPlayerID()) { p.Message(MessageHud.MessageType.Center, "Only the builder can set this recipe order."); return; }
            if (!next) return;
            Refresh();
            var level = station.GetLevel(true);
            // Choices sort by localized name, then by recipe name so that equal labels keep a
            // stable order. Ingredients list each non-upgrade resource with a positive amount,
            // joined with " / " when any one of them is enough.
            var choices = pot.Recipes.Values.Where(r => Available(r, p, level)).OrderBy(Label, StringComparer.CurrentCulture).ThenBy(r => r.name, StringComparer.Ordinal).Select(r => new RecipeChoice(r.name, Label(r), string.Join(r.m_requireOnlyOneIngredient ? " / " : ", ", r.m_resources.Where(req => req != null && req.m_resItem && !req.m_upgraderResource && req.GetAmount(1) > 0).Select(req => req.GetAmount(1) + " × " + Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name))), r.m_item.m_itemData.GetIcon())).ToArray();
            // The callback checks the chosen key again before sending. The owner checks it a third
            // time, since the pick comes from a client.
            RecipePicker.Open(station, p, Localization.instance.Localize(station.m_name), choices, pot.View.GetZDO().GetString(Order, ""), () => pot.View.IsValid() && pot.Piece.GetCreator() == p.GetPlayerID(), key => { if (StationPriority.Valid(key, name => pot.Recipes.TryGetValue(name, out var recipe) && Available(recipe, p, station.GetLevel(true)))) pot.View.InvokeRPC("tallatix.cauldron.set", key); }, false, false);
        }

        /// <summary>
        /// Local state for one station. Chests is a reused buffer, Next is the earliest Time.time
        /// of the next attempt, and Status is a local message shown only to the ZDO owner.
        /// </summary>
        private sealed class Pot { public Dictionary<string, Recipe> Recipes; public ZNetView View; public Piece Piece; public readonly List<Inventory> Chests = new List<Inventory>(); public float Next; public string Status = ""; }

        /// <summary>
        /// Base craft time (the GUI value, or 2 s if no GUI) divided by the speed factor for the
        /// cook's level, never under 0.25 s.
        /// </summary>
        private static float Duration(Player p) { return Math.Max(.25f, (InventoryGui.instance ? InventoryGui.instance.m_craftDuration : 2f) / ForgeRules.Speed(Level(p), 3f)); }
        /// <summary>
        /// Cooking skill factor as 0–100; e.g. 0.374 rounds to 37.
        /// </summary>
        private static int Level(Player p) { return Mathf.Clamp(Mathf.RoundToInt(p.GetSkillFactor(Skills.SkillType.Cooking) * 100f), 0, 100); }
        /// <summary>
        /// Returns tier 1 below the unlock level. Otherwise it uses a stored roll in [0, 1000000)
        /// as a fraction, so each retry of the same batch gets the same tier until the roll is
        /// cleared.
        /// </summary>
        private static int Tier(ZDO data, string key, int level, int unlock)
        {
            if (level < unlock) return 1;
            var value = data.GetInt(key, -1);
            if (value < 0) { value = UnityEngine.Random.Range(0, 1000000); data.Set(key, value); }
            return ForgeRules.Tier(level, unlock, value / 1000000.0, 100f, 50f, 25f);
        }
        /// <summary>
        /// Resets both rolls to -1 (none), writing only when a roll is stored.
        /// </summary>
        private static void ClearRolls(ZDO data, string suffix = "")
        {
            if (data.GetInt(InputRoll + suffix, -1) >= 0) data.Set(InputRoll + suffix, -1);
            if (data.GetInt(OutputRoll + suffix, -1) >= 0) data.Set(OutputRoll + suffix, -1);
        }

        /// <summary>
        /// On start of a station whose prefab has a catalog, creates its Pot and registers the
        /// order-setting RPC.
        /// </summary>
        [HarmonyPatch(typeof(CraftingStation), "Start")]
        private static class Register { private static void Postfix(CraftingStation __instance, ZNetView ___m_nview) {
            if (!___m_nview || !___m_nview.IsValid() || !catalogs.TryGetValue(Utils.GetPrefabName(__instance.gameObject), out var recipes)) return;
            var piece = __instance.GetComponent<Piece>(); if (!piece) return;
            var pot = new Pot { View = ___m_nview, Piece = piece, Recipes = recipes };
            pots.Add(__instance, pot); pot.View.Register<string>("tallatix.cauldron.set", (sender, name) => {
                // Only the ZDO owner applies the change, so the order is written in one place.
                if (!pot.View.IsValid() || !pot.View.IsOwner()) return;
                var owner = Player.GetPlayer(piece.GetCreator()); var owned = owner ? owner.GetComponent<ZNetView>() : null;
                // The sender must own the creator's player object, and that player must be within
                // 10 m of the station.
                if (!owner || !owned || !owned.IsValid() || owned.GetZDO().GetOwner() != sender || Vector3.Distance(owner.transform.position, piece.transform.position) > 10f) return;
                Refresh(); if (!StationPriority.Valid(name, pot.Recipes.ContainsKey)) return;
                var data = pot.View.GetZDO(); if (data.GetString(Order, "") == name) return;
                // Secondary recipes of the old order lose their credits and rolls. With credits at
                // zero, the stored base count and cheat flag are never read.
                foreach (var old in StationPriority.Read(data.GetString(Order, "")).Skip(1))
                { data.Set(Credits + "." + old, 0); ClearRolls(data, "." + old); }
                // The primary keys are reset too, and work is delayed by one craft duration.
                data.Set(Order, name); data.Set(Credits, 0); ClearRolls(data); pot.Status = ""; pot.Next = Time.time + Duration(owner);
            });
        }}

        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetHoverText))]
        private static class Hover { private static void Postfix(CraftingStation __instance, ref string __result) {
            if (!pots.TryGetValue(__instance, out var pot) || !pot.View.IsValid() || !PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return;
            Refresh(); var key = pot.View.GetZDO().GetString(Order, "");
            __result += "\nRecipe order · " + StationPriority.Label(key, k => pot.Recipes.TryGetValue(k, out var recipe) ? Label(recipe) : k) + " · " + RecipePicker.OpenKey() + " for recipes";
            // Status lives only on the owner's Pot, so other clients would show nothing.
            if (pot.View.IsOwner() && pot.Status != "") __result += " · " + pot.Status;
        }}

        /// <summary>
        /// Craft loop, run on the station's ZDO owner.
        /// </summary>
        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.CustomUpdate))]
        private static class Work { private static void Postfix(CraftingStation __instance) {
            if (!pots.TryGetValue(__instance, out var pot) || Time.time < pot.Next || !pot.View.IsValid() || !pot.View.IsOwner()) return;
            // Next is set before the checks, so every early return retries after 3 s.
            pot.Next = Time.time + 3f; var data = pot.View.GetZDO(); var order = data.GetString(Order, ""); var p = Player.m_localPlayer;
            // Runs only while the local player is the living builder within 40 m.
            if (order == "" || !p || p.IsDead() || p.GetPlayerID() != pot.Piece.GetCreator() || Vector3.Distance(p.transform.position, __instance.transform.position) > 40f) return;
            Refresh();
            if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false) || !__instance.CheckUsable(p, false)) { pot.Status = "Waiting for usable station"; return; }
            Chests.Collect(__instance.transform.position, range.Value, pot.Chests);
            var keys = StationPriority.Read(order);
            // Keys are tried in order. The first one that either has credits or whose ingredients
            // the chests can supply is crafted, and the loop stops.
            for (var i = 0; i < keys.Length; i++)
            {
                var key = keys[i];
                if (!pot.Recipes.TryGetValue(key, out var recipe) || !Available(recipe, p, __instance.GetLevel(true))) continue;
                var suffix = i == 0 ? "" : "." + key;
                var credits = data.GetInt(Credits + suffix, 0);
                var batch = new CauldronBatch();
                // Credits are batches already paid for, so no ingredients are planned for them.
                if (credits == 0 && !batch.Plan(recipe, pot.Chests)) continue;
                Craft(pot, p, data, recipe, suffix, credits, batch); return;
            }
            pot.Status = "Waiting for ingredients";
        }
            /// <summary>
            /// Makes one batch.
            /// </summary>
            private static void Craft(Pot pot, Player p, ZDO data, Recipe recipe, string suffix, int credits, CauldronBatch batch)
            {
                var level = Level(p);
                // With credits, the input tier is the remaining credit count. Otherwise a roll
                // decides how many batches these ingredients pay for (unlocks at level 25).
                var input = credits > 0 ? credits : Tier(data, InputRoll + suffix, level, 25);
                var insured = credits > 0 || input > 1;
                var baseCount = credits > 0 ? data.GetInt(BaseCount + suffix, recipe.m_amount) : batch.BaseOutput;
                var creditCheat = credits > 0 ? data.GetBool(CreditCheat + suffix, false) : batch.Cheated;
                // Output tier multiplies the count (unlocks at level 50). E.g. base 2 with tier 3
                // commits 6 items; checked throws on int overflow.
                var output = ForgeRules.CanRollOutput(level, insured) ? Tier(data, OutputRoll + suffix, level, 50) : 1;
                var cheated = creditCheat || Gathering.isCheated(data) || p.NoCostCheat();
                // On failure the rolls stay stored, so the retry gets the same tiers.
                if (!batch.Commit(pot.Chests, recipe.m_item, checked(baseCount * output), p.GetPlayerID(), p.GetPlayerName(), cheated && !PlayerProfile.s_bypassCheatChecks)) { pot.Status = "Waiting for output space"; return; }
                // Example: input tier 3 with no credits leaves 2, so the next two batches need no
                // ingredients; they then count down 2→1→0.
                data.Set(Credits + suffix, input - 1);
                // Stored only when credits start, so free batches repeat the paid batch's base
                // count and cheat flag.
                if (credits == 0 && input > 1) { data.Set(BaseCount + suffix, baseCount); data.Set(CreditCheat + suffix, creditCheat); }
                // Clearing the rolls makes the next batch roll fresh tiers.
                ClearRolls(data, suffix); p.RaiseSkill(Skills.SkillType.Cooking, .5f);
                Game.instance.GetPlayerProfile().IncrementStatItemCraft(recipe.m_item.m_itemData.m_shared.m_name, 1f, false);
                pot.Status = ""; pot.Next = Time.time + Duration(p);
            }
        }
    }
    /// <summary>
    /// Spatial index of public, player-built containers in 40 m cells on the XZ plane.
    /// </summary>
    internal static class Chests
    {
        private const int CellSize = 40;
        private static readonly Dictionary<Vector2Int, List<Container>> cells = new Dictionary<Vector2Int, List<Container>>();
        /// <summary>
        /// Floors, so negative coordinates map correctly; e.g. x = -1 falls in cell -1, not 0.
        /// </summary>
        private static Vector2Int Cell(Vector3 p) { return new Vector2Int(Mathf.FloorToInt(p.x / CellSize), Mathf.FloorToInt(p.z / CellSize)); }

        [HarmonyPatch(typeof(Container), "Awake")]
        private static class Register { private static void Postfix(Container __instance) {
            var piece = __instance.GetComponent<Piece>();
            // Feed troughs, wagons, containers with a root override or that delete themselves when
            // empty, and non-public containers are never indexed.
            if (__instance.GetComponent<FeedTrough>() || !piece || __instance.GetInventory() == null || __instance.m_wagon || __instance.m_rootObjectOverride || __instance.m_autoDestroyEmpty || __instance.m_privacy != Container.PrivacySetting.Public) return;
            var cell = Cell(__instance.transform.position); if (!cells.TryGetValue(cell, out var list)) cells.Add(cell, list = new List<Container>()); list.Add(__instance);
        }}
        [HarmonyPatch(typeof(Piece), "OnDestroy")]
        private static class Unregister { private static void Prefix(Piece __instance) {
            // A cell is removed once its list is empty.
            var container = __instance.GetComponent<Container>(); if (!(bool)container) return;
            var cell = Cell(container.transform.position);
            if (cells.TryGetValue(cell, out var list)) { list.Remove(container); if (list.Count == 0) cells.Remove(cell); }
        }}

        /// <summary>
        /// Fills result with usable chest inventories within range (3D distance) and returns true
        /// if any chest in range was skipped for being owned elsewhere or in use. With range 0 or
        /// less, it returns false and result is empty.
        /// </summary>
        internal static bool Collect(Vector3 origin, int range, List<Inventory> result)
        {
            result.Clear();
            if (range <= 0) return false;
            var blocked = false;
            // Cell radius rounds up; e.g. range 12 checks 3×3 cells and range 41 checks 5×5.
            var center = Cell(origin); var radius = (range + CellSize - 1) / CellSize;
            for (var x = -radius; x <= radius; x++) for (var z = -radius; z <= radius; z++)
            {
                if (!cells.TryGetValue(center + new Vector2Int(x, z), out var list)) continue;
                foreach (var candidate in list) { if (!(bool)candidate || !candidate.GetComponent<Piece>().IsPlacedByPlayer()) continue; var position = candidate.transform.position;
                    ZNetView nview;
                    if ((origin - position).sqrMagnitude > range * range || !PrivateArea.CheckAccess(position, 0f, false, false)
                        || (nview = candidate.GetComponent<ZNetView>()) == null || !nview.IsValid()) continue;
                    if (!candidate.IsOwner() || candidate.IsInUse() || nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0) blocked = true;
                    else result.Add(candidate.GetInventory()); }
            }
            return blocked;
        }

        /// <summary>
        /// Picks the chest with the lowest non-negative priority (0 if no priority function), the
        /// nearest among equals, that passes filter and accept and is locally owned and not in use.
        /// </summary>
        internal static Container Find(Vector3 origin, int range, Func<Inventory, bool> accept, Predicate<Container> filter = null, Func<Inventory, int> priority = null)
        {
            if (range <= 0) return null;
            var center = Cell(origin); Container best = null; var bestDistance = (float)range * range; var bestPriority = int.MaxValue; var radius = (range + CellSize - 1) / CellSize;
            for (var x = -radius; x <= radius; x++) for (var z = -radius; z <= radius; z++)
            {
                if (!cells.TryGetValue(center + new Vector2Int(x, z), out var list)) continue;
                foreach (var candidate in list) {
                    if (!(bool)candidate || !candidate.GetComponent<Piece>().IsPlacedByPlayer() || !candidate.IsOwner() || candidate.IsInUse() || (filter != null && !filter(candidate))) continue;
                    var nview = candidate.GetComponent<ZNetView>(); if (!(bool)nview || !nview.IsValid() || nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0) continue;
                    var position = candidate.transform.position; var distance = (origin - position).sqrMagnitude;
                    if (distance > range * range || !PrivateArea.CheckAccess(position, 0f, false, false) || !accept(candidate.GetInventory())) continue;
                    var rank = priority == null ? 0 : priority(candidate.GetInventory());
                    if (rank < 0 || rank > bestPriority || (rank == bestPriority && distance > bestDistance)) continue;
                    bestPriority = rank; bestDistance = distance; best = candidate; }
            }
            return best;
        }

        /// <summary>
        /// Stores the items in one chest and shows the transfer effect.
        /// </summary>
        internal static bool Deposit(Vector3 origin, int range, ItemDrop item, int amount, bool cheated, long crafter = 0L, string crafterName = null, bool fullDurability = false, bool allowMixed = false)
        {
            if (!Store(origin, range, item, amount, cheated, crafter, crafterName, fullDurability, allowMixed, out var best, out var before)) return false;
            TransferFeedback.Show(origin, best.transform.position);
            return true;
        }

        /// <summary>
        /// Main and secondary items go in together or not at all. With no extra, this is a plain
        /// deposit allowing mixed chests.
        /// </summary>
        internal static bool DepositHarvest(Vector3 origin, int range, ItemDrop main, int amount, ItemDrop secondary, int extra, bool cheated)
        {
            if (extra == 0) return Deposit(origin, range, main, amount, cheated, 0L, null, false, true);
            if (!Store(origin, range, main, amount, cheated, 0L, null, false, true, out var primaryChest, out var before)) return false;
            Container secondaryChest = null; var committed = false;
            try { committed = Store(origin, range, secondary, extra, cheated, 0L, null, false, true, out secondaryChest, out var _); }
            finally { if (!committed) before.Restore(); }
            if (!committed) return false;
            TransferFeedback.Show(origin, primaryChest.transform.position);
            if (secondaryChest != primaryChest) TransferFeedback.Show(origin, secondaryChest.transform.position);
            return true;
        }

        /// <summary>
        /// Builds a template item stamped with world level, cheat flag and crafter, then fills the
        /// chosen chest in max-size stacks. E.g. 130 with stack size 50 adds 50, 50, 30.
        /// </summary>
        private static bool Store(Vector3 origin, int range, ItemDrop item, int amount, bool cheated, long crafter, string crafterName, bool fullDurability, bool allowMixed, out Container best, out CauldronBatch.Snapshot before)
        {
            before = null; var sample = item.m_itemData.Clone(); sample.m_dropPrefab = item.gameObject; sample.m_worldLevel = (byte)Game.m_worldLevel; sample.m_cheated = cheated; sample.m_crafterID = crafter; sample.m_crafterName = crafterName ?? "";
            if (fullDurability) sample.m_durability = sample.m_shared.m_maxDurability;
            // Chests without a matching category (negative priority) rank 4 when mixing is
            // allowed, instead of being left out.
            best = Find(origin, range, inv => Capacity(inv, sample) >= amount, null, inv => { var exact = StorageCategory.Priority(inv, sample); return exact < 0 && allowMixed ? 4 : exact; });
            if (!best) return false;
            var inventory = best.GetInventory(); before = new CauldronBatch.Snapshot(inventory); var committed = false;
            try {
                // A failed add returns false; finally then restores the chest, so a partial
                // deposit never remains.
                while (amount > 0) { var stack = sample.Clone(); stack.m_stack = Mathf.Min(amount, stack.m_shared.m_maxStackSize); amount -= stack.m_stack; if (!inventory.AddItem(stack)) return false; }
                committed = true;
            } finally { if (!committed) before.Restore(); }
            return true;
        }

        /// <summary>
        /// Free room: empty slots times stack size plus the gaps in stacks of the same item,
        /// quality and world level. E.g. 2 empty slots, stack size 50, one stack of 30 gives 120.
        /// </summary>
        private static int Capacity(Inventory inventory, ItemDrop.ItemData sample)
        {
            var capacity = inventory.GetEmptySlots() * sample.m_shared.m_maxStackSize;
            foreach (var existing in inventory.GetAllItems()) if (existing.m_shared.m_name == sample.m_shared.m_name && existing.m_quality == sample.m_quality && existing.m_worldLevel == sample.m_worldLevel)
                capacity += Mathf.Max(0, existing.m_shared.m_maxStackSize - existing.m_stack);
            return capacity;
        }
    }
}
