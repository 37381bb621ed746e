/*
 * Lets the builder of a cooking station, iron cooking station or oven set a standing order, which
 * the station's owner then fills from nearby chests when the chef is close, putting finished food
 * back into chests. Per-station state is a Rack kept in a weak table that the Awake patch fills.
 * The order, the chef id, the ingredient credits and the per-slot batch values live in the
 * station's ZDO, so every peer reads the same values. ReadKeys opens the picker and sends the
 * choice by RPC, and the owner checks and stores it. The UpdateCooking transpiler makes batch
 * slots cook faster and never burn, and its postfix does one deposit or one load every three
 * seconds.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using TallaTix.Blacksmithing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using Random = UnityEngine.Random;
namespace TallaTix.Efficiencies
{
    internal static class CookingOrders
    {
        /// <summary>
        /// Per-station runtime data, built once in the Awake postfix and looked up by station in
        /// the weak table.
        /// </summary>
        private sealed class Rack
        {
            public ZNetView View;
            public Piece Piece;
            public CookingStation.ItemConversion[] Recipes;
            /// <summary>
            /// Time.time before which the UpdateCooking postfix skips its chest work; each pass
            /// pushes it three seconds ahead.
            /// </summary>
            public float NextTransfer;
            /// <summary>
            /// Precomputed ZDO keys, one per slot, so the per-tick code does not build strings; a
            /// nonzero value marks a slot loaded by an order.
            /// </summary>
            public string[] BatchKeys;
        }
        /// <summary>
        /// The weak table lets a Rack go away with its station, with no explicit cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<CookingStation, Rack> racks =
            new ConditionalWeakTable<CookingStation, Rack>();
        /// <summary>
        /// Delegates bound to the game's non-public methods, so the patches can call them directly.
        /// </summary>
        private static readonly Func<CookingStation, bool> fireLit =
            AccessTools.MethodDelegate<Func<CookingStation, bool>>(
                AccessTools.Method(typeof(CookingStation), "IsFireLit"), null, true);
        private static readonly Func<Player, bool> takeInput =
            AccessTools.MethodDelegate<Func<Player, bool>>(
                AccessTools.Method(typeof(Player), "TakeInput"), null, true);
        /// <summary>
        /// Adds an item to the station the same way an incoming add-item RPC would; Load calls it
        /// locally with this client's own UID.
        /// </summary>
        private static readonly Action<CookingStation, long, string, bool> addItem =
            AccessTools.MethodDelegate<Action<CookingStation, long, string, bool>>(
                AccessTools.Method(typeof(CookingStation), "RPC_AddItem"), null, true);
        private const string Prefix = "tallatix.cook.";
        private const string Recipe = Prefix + "recipe";
        private const string Chef = Prefix + "chef";
        private const string Credits = Prefix + "credits";
        private const string CreditCheat = Prefix + "creditCheat";
        /// <summary>
        /// Slot status value that Postfix treats as finished cooking.
        /// </summary>
        private const int Done = 1;
        private static ConfigEntry<KeyboardShortcut> browse, apply;
        private static ConfigEntry<int> range;
        /// <summary>
        /// Must run before ReadKeys or the hover text, since both read the bound shortcut entries.
        /// </summary>
        internal static void Configure(ConfigFile config)
        {
            browse = config.Bind("Cooking", "Browse recipes", new KeyboardShortcut(KeyCode.B),
                "Open the cooking recipe picker, or browse a fermenter order or farm crop.");
            apply = config.Bind("Cooking", "Apply recipe", new KeyboardShortcut(KeyCode.N),
                "Apply the displayed order. Select Stop to stop starting new work.");
            RecipePicker.OpenKey = () => browse.Value.ToString();
            // Range applies to both ingredient search and output deposit; at zero, chest lookups
            // cover no distance.
            range = config.Bind("Cooking", "Chest range", 12, new ConfigDescription(
                "Ingredient and output chest range in meters. Zero disables these chest transfers.",
                new AcceptableValueRange<int>(0, 240),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }
        private static string Label(CookingStation.ItemConversion recipe)
            => Localization.instance.Localize(recipe.m_to.m_itemData.m_shared.m_name);
        /// <summary>
        /// Called every frame with the keys; for hovered objects that are not cooking stations, the
        /// key state and the apply key's text go to the optional callback instead.
        /// </summary>
        internal static void ReadKeys(Action<GameObject, Player, bool, bool, string> otherStation = null)
        {
            bool order = browse.Value.IsDown(), fulfil = apply.Value.IsDown();
            if (!order && !fulfil) return;
            Player player = Player.m_localPlayer;
            if (!player || !takeInput(player))
                return;
            GameObject hover = player.GetHoverObject();
            CookingStation station = hover ? hover.GetComponentInParent<CookingStation>() : null;
            if (!station && hover)
            {
                otherStation?.Invoke(hover, player, order, fulfil, apply.Value.ToString());
                return;
            }
            if (!station || !racks.TryGetValue(station, out Rack rack)
                || !rack.View.IsValid()
                || !PrivateArea.CheckAccess(station.transform.position, 0f, true, false))
                return;
            // Both keys reach this check, so a non-builder pressing either one sees the message.
            if (rack.Piece.GetCreator() != player.GetPlayerID())
            {
                player.Message(MessageHud.MessageType.Center,
                    "Only the builder can set a cooking order.");
                return;
            }
            // For a cooking station only the browse key does anything; the apply key stops here.
            if (!order)
                return;
            // Each entry is keyed by the ingredient prefab name, which is what the RPC handler and
            // Load compare against.
            RecipeChoice[] recipes = rack.Recipes
                .Select(r => new RecipeChoice(r.m_from.name, Label(r),
                    Localization.instance.Localize(r.m_from.m_itemData.m_shared.m_name),
                    r.m_to.m_itemData.GetIcon()))
                .OrderBy(r => r.Label, StringComparer.CurrentCulture).ToArray();
            // The validity callback lets the picker close if the station disappears or the player
            // is no longer its builder; the selected key goes to the station owner by RPC.
            RecipePicker.Open(station, player, Localization.instance.Localize(station.m_name),
                recipes, rack.View.GetZDO().GetString(Recipe),
                () => rack.View.IsValid()
                    && rack.Piece.GetCreator() == player.GetPlayerID(),
                key => rack.View.InvokeRPC(Prefix + "order", key), false, false);
        }
        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.Awake))]
        private static class Ready
        {
            /// <summary>
            /// Only the three vanilla cooking prefabs with a Piece and at least one complete recipe
            /// get a Rack, so every later lookup fails for other stations.
            /// </summary>
            private static void Postfix(CookingStation __instance, ZNetView ___m_nview)
            {
                if (!___m_nview || !___m_nview.IsValid()) return;
                string consumer = Utils.GetPrefabName(__instance.gameObject);
                if (consumer != "piece_cookingstation"
                    && consumer != "piece_cookingstation_iron"
                    && consumer != "piece_oven")
                    return;
                Piece piece = __instance.GetComponent<Piece>();
                if (!piece)
                    return;
                // Drops conversions missing either end, so Label and name lookups never touch a
                // null.
                CookingStation.ItemConversion[] recipes = __instance.m_conversion
                    .Where(r => r.m_from && r.m_to).ToArray();
                if (recipes.Length == 0)
                    return;
                Rack rack = new Rack
                {
                    View = ___m_nview,
                    Piece = piece,
                    Recipes = recipes,
                    BatchKeys = Enumerable.Range(0, __instance.m_slots.Length)
                        .Select(slot => Prefix + "batch" + slot).ToArray()
                };
                racks.Add(__instance, rack);
                // The order RPC is registered on every peer, but only the owner acts on it.
                rack.View.Register(Prefix + "order", (long sender, string recipe) =>
                {
                    if (!rack.View.IsValid() || !rack.View.IsOwner())
                        return;
                    Player chef = Player.GetPlayer(piece.GetCreator());
                    ZNetView avatar = chef ? chef.GetComponent<ZNetView>() : null;
                    // The sender must own the builder's own player object and that player must
                    // stand within 10 m of the station, so only the builder, nearby, can change
                    // the order.
                    if (!avatar || !avatar.IsValid()
                        || avatar.GetZDO().GetOwner() != sender
                        || Vector3.Distance(chef.transform.position,
                            piece.transform.position) > 10f)
                        return;
                    // Every key in the order string must name an ingredient this station can cook.
                    if (!StationPriority.Valid(recipe, k => Array.Exists(recipes,
                            r => r.m_from.name == k)))
                        return;
                    ZDO data = rack.View.GetZDO();
                    // Resending the current order keeps its credits; a new order clears the
                    // credits of the old order's secondary sources (keys with a dot suffix) and
                    // the primary credits, and records the builder as chef.
                    if (recipe != data.GetString(Recipe))
                    {
                        foreach (string clear in StationPriority.Read(
                            data.GetString(Recipe)).Skip(1))
                            data.Set(Credits + "." + clear, 0);
                        data.Set(Recipe, recipe);
                        data.Set(Chef, chef.GetPlayerID());
                        data.Set(Credits, 0);
                    }
                });
            }
        }
        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.HoverText))]
        private static class Hover
        {
            private static void Postfix(CookingStation __instance, ref string __result)
            {
                if (!racks.TryGetValue(__instance, out Rack rack)
                    || !rack.View.IsValid())
                    return;
                // An unknown key is shown as its raw name, not hidden.
                string recipe = StationPriority.Label(
                    rack.View.GetZDO().GetString(Recipe),
                    key => Array.Find(rack.Recipes, x => x.m_from.name == key) is var r
                           && r != null ? Label(r) : key);
                __result += "\nCooking order · " + recipe + " · "
                    + browse.Value + " for recipes";
            }
        }
        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.SetSlot))]
        private static class SlotCleared
        {
            /// <summary>
            /// When a slot is emptied by anyone, its batch marker is cleared so a later manual load
            /// cooks at normal speed and can burn again; the write is skipped if it is already
            /// zero.
            /// </summary>
            private static void Postfix(CookingStation __instance, int slot, string itemName)
            {
                if (itemName != "" || !racks.TryGetValue(__instance, out Rack rack)
                    || !rack.View.IsValid())
                    return;
                ZDO data = rack.View.GetZDO();
                if (data.GetInt(rack.BatchKeys[slot]) != 0)
                    data.Set(rack.BatchKeys[slot], 0);
            }
        }
        /// <summary>
        /// Returns 0 for untracked stations, invalid views or unloaded slots, which leaves vanilla
        /// behaviour in place.
        /// </summary>
        private static int Batch(CookingStation station, int slot)
        {
            return racks.TryGetValue(station, out Rack rack) && rack.View.IsValid()
                ? rack.View.GetZDO().GetInt(rack.BatchKeys[slot]) : 0;
        }
        private static bool CanBurn(CookingStation station, int slot)
        {
            // Batch-loaded slots never overcook, whatever the station allows.
            return station.m_canOvercookItems && Batch(station, slot) == 0;
        }
        /// <summary>
        /// The batch value stores the cook level in its tens and higher digits, so batch / 10 gives
        /// the level: a value of 572 passes level 57 to ForgeRules.Speed.
        /// </summary>
        private static float Elapsed(float seconds, CookingStation station, int slot)
        {
            int batch = Batch(station, slot);
            return batch == 0 ? seconds : seconds * ForgeRules.Speed(batch / 10, 3f);
        }
        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.UpdateCooking))]
        private static class CookingTick
        {
            /// <summary>
            /// Finds the slot local from the GetSlot call and the overcook flag load, checks that
            /// the expected opcodes sit at fixed offsets, and throws if the game method has a
            /// different layout, instead of patching the wrong instructions.
            /// </summary>
            private static IEnumerable<CodeInstruction>
                Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> code = instructions.ToList();
                System.Reflection.MethodInfo getSlot = AccessTools.Method(
                    typeof(CookingStation), "GetSlot");
                int getSlotCall = code.FindIndex(i => i.Calls(getSlot));
                System.Reflection.FieldInfo burns = AccessTools.Field(
                    typeof(CookingStation), "m_canOvercookItems");
                int burn = code.FindIndex(i => i.LoadsField(burns));
                if (getSlotCall < 5 || burn < 5
                    || code[getSlotCall - 5].opcode != OpCodes.Ldloc_2
                    || code[burn - 3].opcode != OpCodes.Add)
                    throw new InvalidOperationException("Unsupported cooking timer layout.");
                CodeInstruction slot = code[getSlotCall - 5];
                for (int i = 0; i < code.Count; i++)
                {
                    // Inserted just before the add: the elapsed seconds on the stack are passed
                    // with the station and slot through Elapsed, so the scaled time is what gets
                    // added.
                    if (i == burn - 3)
                    {
                        yield return new CodeInstruction(OpCodes.Ldarg_0);
                        yield return new CodeInstruction(slot.opcode, slot.operand);
                        yield return CodeInstruction.Call(typeof(CookingOrders), nameof(Elapsed));
                    }
                    // Replaces the field load; the station reference already on the stack plus the
                    // slot become the arguments to CanBurn.
                    if (i == burn)
                    {
                        yield return new CodeInstruction(slot.opcode, slot.operand);
                        yield return CodeInstruction.Call(typeof(CookingOrders), nameof(CanBurn));
                    }
                    else
                        yield return code[i];
                }
            }
            /// <summary>
            /// Only the ZDO owner, and only while its local player is the recorded chef within 40 m
            /// with access, moves items, so one client does the transfers.
            /// </summary>
            private static void Postfix(CookingStation __instance)
            {
                if (!racks.TryGetValue(__instance, out Rack rack)
                    || !rack.View.IsValid()
                    || !rack.View.IsOwner()
                    || Time.time < rack.NextTransfer)
                    return;
                rack.NextTransfer = Time.time + 3f;
                ZDO data = rack.View.GetZDO();
                Player chef = Player.m_localPlayer;
                if (!chef || data.GetLong(Chef) == 0
                    || data.GetLong(Chef) != chef.GetPlayerID())
                    return;
                Vector3 stationPosition = __instance.transform.position;
                if (Vector3.Distance(stationPosition, chef.transform.position) > 40f
                    || !PrivateArea.CheckAccess(stationPosition, 0f, false, false))
                    return;
                // Remembers the first empty slot as the target for a new load.
                int empty = -1;
                for (int i = 0; i < __instance.m_slots.Length; i++)
                {
                    string item = data.GetString("slot" + i);
                    if (item == "")
                    {
                        if (empty < 0) empty = i;
                        continue;
                    }
                    int result = data.GetInt(rack.BatchKeys[i]);
                    // Only finished slots that an order loaded are emptied into chests; manually
                    // loaded food is left alone.
                    if (result != 0 && data.GetInt("slotstatus" + i) == Done)
                    {
                        GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
                        if (prefab)
                        {
                            bool cheated = data.GetBool(ZDOVars.s_cheatedQueued + i, false);
                            // The units digit of the batch value is the number of items deposited:
                            // a value of 572 deposits 2.
                            if (Chests.Deposit(stationPosition, range.Value,
                                prefab.GetComponent<ItemDrop>(), result % 10, cheated,
                                __instance.m_recordCrafter ? chef.GetPlayerID() : 0,
                                __instance.m_recordCrafter ? chef.GetPlayerName() : null,
                                __instance.m_spawnFullDurability, false))
                            {
                                // Clears the slot item, time, status, cheat flag and batch marker,
                                // then updates every peer's visuals; nothing is cleared if the
                                // deposit fails.
                                data.Set("slot" + i, "");
                                data.Set("slot" + i, 0f);
                                data.Set("slotstatus" + i, 0);
                                data.Set(ZDOVars.s_cheatedQueued + i, false);
                                data.Set(rack.BatchKeys[i], 0);
                                rack.View.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, "");
                                if (__instance.m_skill != Skills.SkillType.None)
                                    chef.RaiseSkill(__instance.m_skill, 0.3f);
                                Game.instance.IncrementPlayerStat(__instance.m_cookStat);
                                PlayerProfile profile = Game.instance.GetPlayerProfile();
                                for (int n = 0; n < result % 10; n++)
                                    profile.IncrementStatItemCraft(
                                        prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
                                // At most one deposit per pass; a load waits for a later pass.
                                return;
                            }
                        }
                    }
                }
                string order = data.GetString(Recipe);
                if (order == "" || empty < 0)
                    return;
                // A load needs burning fuel or, for fire stations, a lit fire, so ingredients are
                // not pulled in when nothing would cook them.
                if (!((__instance.m_useFuel && data.GetFloat(ZDOVars.s_fuel) > 0f)
                    || (__instance.m_requireFire && fireLit(__instance))))
                    return;
                // Sources are tried in order; the first is the primary and uses the unsuffixed
                // credit keys, the rest use a dot and the source name.
                string[] sources = StationPriority.Read(order);
                for (int r = 0; r < sources.Length; r++)
                    if (Load(__instance, rack, data, chef, sources[r], empty,
                        r == 0 ? "" : "." + sources[r]))
                        break;
            }
        }
        /// <summary>
        /// Returns false only when no chest in range holds the ingredient, so the caller tries the
        /// next source; true ends the attempt for this pass.
        /// </summary>
        private static bool Load(CookingStation station, Rack rack, ZDO data,
            Player player, string order, int slot, string suffix)
        {
            // Positive credits mean earlier withdrawals paid for this load, so no chest item is
            // taken and the stored cheat flag is reused.
            int credits = data.GetInt(Credits + suffix);
            bool saved = credits > 0;
            bool cheated = data.GetBool(CreditCheat + suffix, false);
            // Cooking skill factor as a whole percentage, 0 to 100.
            int level = Mathf.Clamp(Mathf.RoundToInt(
                player.GetSkillFactor(station.m_skill) * 100f), 0, 100);
            Inventory source = null;
            ItemDrop.ItemData ingredient = null;
            if (!saved)
            {
                Func<Inventory, ItemDrop.ItemData> find = inv => inv.GetAllItems().Find(item =>
                    item.m_dropPrefab && item.m_dropPrefab.name == order
                    && item.m_stack > 0);
                Container chest = Chests.Find(station.transform.position, range.Value,
                    inv => find(inv) != null, null, null);
                if (!chest)
                    return false;
                Inventory inventory = chest.GetInventory();
                ItemDrop.ItemData found = find(inventory);
                if (found == null)
                    return false;
                // A single-item clone is kept so the withdrawn item can be returned if the station
                // does not take it.
                ingredient = found.Clone();
                ingredient.m_stack = 1;
                // If the removal fails nothing is loaded, but true still stops the other sources
                // this pass.
                if (!inventory.RemoveOneItem(found))
                    return true;
                source = inventory;
                cheated = found.m_cheated;
                // The rolled tier becomes the credits for this withdrawal: tier 3 pays for this
                // load and two later ones from the same source.
                int tier = ForgeRules.Tier(level, 25, Random.value, 100f, 50f, 25f);
                saved = tier > 1;
                credits = tier;
                data.Set(CreditCheat + suffix, cheated);
            }
            try
            {
                // The finally block runs even if the add throws, so the ingredient is either
                // committed or returned to its chest.
                addItem(station, ZNet.GetUID(), order, cheated);
            }
            finally
            {
                // The load counts only if the target slot now holds the ordered item; otherwise a
                // withdrawn ingredient goes back to the chest it came from.
                if (data.GetString("slot" + slot) == order)
                    CommitLoad(station, rack, data, player, level, saved, credits, slot, suffix);
                else if (source != null)
                    source.AddItem(ingredient);
            }
            return true;
        }
        private static void CommitLoad(CookingStation station, Rack rack, ZDO data,
            Player player, int level, bool saved, int credits, int slot, string suffix)
        {
            // Stores level * 10 plus the output count in the slot's batch key, the value Elapsed
            // and Postfix decode: level 57 with a rolled 2 gives 572, and 1 is used when no roll
            // is allowed.
            bool roll = ForgeRules.CanRollOutput(level, saved);
            data.Set(rack.BatchKeys[slot],
                    level * 10 + (roll
                ? ForgeRules.Tier(level, 50, Random.value, 100f, 50f, 25f)
                : 1));
            // Uses up one credit: a fresh tier 3 leaves 2, and a tier 1 leaves 0, so the next load
            // takes another item from a chest.
            data.Set(Credits + suffix, credits - 1);
            if (station.m_skill != Skills.SkillType.None)
                player.RaiseSkill(station.m_skill, 0.2f);
        }
    }
}
