/*
 * Moves items between nearby chests, loose drops, smelters and cooking stations without the player
 * carrying them. Update hooks on those objects call Schedule, which queues any object near the
 * local player at most once every two seconds. Tick takes one queued object per 0.04 seconds,
 * checks access and network ownership, and sends it by type to StoreDrop, output deposit plus
 * Feed, FuelOven or Sort. The chest hooks record stack counts when a deposit starts and compare
 * them when it ends, so only what the player put in becomes Pending. Sort later moves that Pending
 * amount out to better-suited chests.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using TallaTix.Blacksmithing;
using UnityEngine;

namespace TallaTix.Efficiencies;

internal static class Logistics
{
    /// <summary>
    /// Per-component state. It is kept in a weak table, so entries last only as long as the
    /// component does.
    /// </summary>
    private sealed class Cursor
    {
        /// <summary>
        /// Amount still to be sorted out of this chest, keyed by stack object rather than by
        /// prefab. A stack that leaves the inventory is dropped from here by Sort.
        /// </summary>
        public readonly Dictionary<ItemDrop.ItemData, int> Pending = new();
        /// <summary>
        /// Round-robin position into Pending, so each Sort call moves a different stack.
        /// </summary>
        public int Index;
        /// <summary>
        /// Earliest Time.time at which Schedule accepts this component again. Zero lets it in at
        /// once.
        /// </summary>
        public float Due;
        /// <summary>
        /// Stack counts captured by BeginDeposit. It is null whenever no deposit is being tracked.
        /// </summary>
        public Dictionary<ItemDrop.ItemData, int> Before;
    }

    /// <summary>
    /// Read on every check, so a toggle takes effect for already queued work.
    /// </summary>
    private static ConfigEntry<bool> sort, gather, feed, output;
    private static ConfigEntry<int> range;
    private static Action<string> logTransfer;
    /// <summary>
    /// work holds the order of processing. waiting mirrors it so a component is never queued twice.
    /// </summary>
    private static readonly Queue<Component> work = new();
    private static readonly HashSet<Component> waiting = new();
    private static readonly ConditionalWeakTable<Component, Cursor> cursors = new();
    /// <summary>
    /// Unscaled time before which Tick does nothing.
    /// </summary>
    private static float next;
    /// <summary>
    /// Private InventoryGui fields, read to find which chest this client has open and whether an
    /// item is being dragged.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGui, Container> openChest =
        AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
    private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> dragged =
        AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
    /// <summary>
    /// Private methods called through delegates. The stations then record ore, fuel and saved drops
    /// the same way their own code does.
    /// </summary>
    private static readonly Action<Smelter, string, bool> queue =
        AccessTools.MethodDelegate<Action<Smelter, string, bool>>(
            AccessTools.Method(typeof(Smelter), "QueueOre"));
    private static readonly Action<Smelter, float> fuel =
        AccessTools.MethodDelegate<Action<Smelter, float>>(
            AccessTools.Method(typeof(Smelter), "SetFuel"));
    private static readonly Action<ItemDrop> save =
        AccessTools.MethodDelegate<Action<ItemDrop>>(
            AccessTools.Method(typeof(ItemDrop), "Save", Type.EmptyTypes));

    /// <summary>
    /// Signature of the Inventory.AddItem overload that places a count of an item at a given grid
    /// cell.
    /// </summary>
    private delegate bool Put(Inventory inventory, ItemDrop.ItemData item, int count,
        int x, int y, bool isSwap);

    private static readonly Put put = AccessTools.MethodDelegate<Put>(
        AccessTools.Method(typeof(Inventory), "AddItem",
            [typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool)]));
    private static readonly Func<Inventory, bool, Vector2i> empty =
        AccessTools.MethodDelegate<Func<Inventory, bool, Vector2i>>(
            AccessTools.Method(typeof(Inventory), "FindEmptySlot"));

    /// <summary>
    /// True only when this client's inventory screen shows this chest and the chest reports being
    /// in use.
    /// </summary>
    private static bool LocalOpen(Container chest)
    {
        return InventoryGui.instance && openChest(InventoryGui.instance) == chest &&
            chest.IsInUse();
    }

    internal static void Configure(ConfigFile config, Action<string> logger = null)
    {
        logTransfer = logger;
        sort = config.Bind("Storage", "Consolidate materials", true,
            "Combine matching stacks between accessible public chests.");
        gather = config.Bind("Storage", "Store loose drops", true,
            "Store loose items near a chest, preferring chests that already hold that item.");
        feed = config.Bind("Storage", "Feed production stations", true,
            "Supply materials and fuel from nearby chests.");
        output = config.Bind("Storage", "Store station output", true,
            "Send finished forge and processing output to nearby chests.");
        // The range is passed to the chest search helpers. Nearby below uses its own fixed 40
        // meters.
        range = config.Bind("Storage", "Transfer range", 40,
            new ConfigDescription(
                "Distance in meters between storage and items or stations. Zero disables these chest transfers.",
                new AcceptableValueRange<int>(0, 240)));
    }

    /// <summary>
    /// Fixed 40-meter check against a living local player. It is compared squared, 1600, to avoid a
    /// square root.
    /// </summary>
    private static bool Nearby(Component c)
    {
        var player = Player.m_localPlayer;
        return player && !player.IsDead() &&
            (player.transform.position - c.transform.position).sqrMagnitude <= 40f * 40f;
    }

    /// <summary>
    /// Skips distant or already queued objects. It also skips objects whose two-second cooldown has
    /// not passed, so frequent update hooks add little work.
    /// </summary>
    private static void Schedule(Component c)
    {
        if (!Nearby(c) || waiting.Contains(c)) return;
        var cursor = cursors.GetOrCreateValue(c);
        if (Time.time < cursor.Due) return;
        cursor.Due = Time.time + 2f;
        waiting.Add(c);
        work.Enqueue(c);
    }

    internal static void Clear()
    {
        work.Clear();
        waiting.Clear();
        next = 0f;
    }

    /// <summary>
    /// Runs one unit of work per call and at most one per 0.04 seconds of real time, so 25 objects
    /// a second at most.
    /// </summary>
    internal static void Tick()
    {
        if (work.Count == 0 || Time.unscaledTime < next) return;
        next = Time.unscaledTime + 0.04f;
        // The object is removed before its checks. If a check fails it is simply dropped until its
        // update hook schedules it again.
        var current = work.Dequeue();
        waiting.Remove(current);
        if (!current || !Nearby(current) ||
            !PrivateArea.CheckAccess(current.transform.position, 0f, false, false)) return;
        var view = current.GetComponent<ZNetView>();
        // Only the network owner writes the object's ZDO and inventory, which keeps two clients
        // from moving the same items.
        if (!view || !view.IsValid() || !view.IsOwner()) return;
        if (current is ItemDrop drop && gather.Value) StoreDrop(drop, view);
        else if (current is Smelter machine)
        {
            var data = view.GetZDO();
            // Output waiting in the ZDO is deposited here. Both keys are cleared only after the
            // chests accepted the whole batch.
            int spawned = data.GetInt(ZDOVars.s_spawnAmount, 0);
            if (output.Value && spawned > 0 &&
                DepositBatch(machine, data, data.GetString(ZDOVars.s_spawnOre, ""), spawned))
            {
                data.Set(ZDOVars.s_spawnOre, "");
                data.Set(ZDOVars.s_spawnAmount, 0, false);
            }
            if (feed.Value) Feed(machine, data);
        }
        else if (current is CookingStation oven && feed.Value) FuelOven(oven, view.GetZDO());
        else if (current is Container chest && sort.Value && OpenForSorting(chest, view)) Sort(chest);
    }

    /// <summary>
    /// Sorts only public, player-built, fixed chests. The chest must be open on this client or not
    /// in use by anyone, going by both the local flag and the ZDO flag.
    /// </summary>
    private static bool OpenForSorting(Container chest, ZNetView view)
    {
        var piece = chest.GetComponent<Piece>();
        return !chest.GetComponent<FeedTrough>() &&
            chest.m_privacy == Container.PrivacySetting.Public &&
            !chest.m_wagon && !chest.m_rootObjectOverride && !chest.m_autoDestroyEmpty &&
            piece && piece.IsPlacedByPlayer() &&
            (LocalOpen(chest) || (!chest.IsInUse() &&
                view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 0));
    }

    /// <summary>
    /// Records each stack's count as the baseline for EndDeposit. It returns if a baseline already
    /// exists, so nested triggers such as a ctrl-click inside an open chest share one baseline.
    /// </summary>
    private static void BeginDeposit(Container chest)
    {
        if (chest.GetComponent<FeedTrough>() || !sort.Value || !chest.IsOwner() ||
            chest.GetInventory() == null) return;
        var cursor = cursors.GetOrCreateValue(chest);
        // A session already running keeps its earlier baseline.
        if (cursor.Before != null) return;
        cursor.Before = new Dictionary<ItemDrop.ItemData, int>();
        foreach (var item in chest.GetInventory().GetAllItems())
            cursor.Before[item] = item.m_stack;
    }

    /// <summary>
    /// Turns growth since BeginDeposit into Pending amounts. Stacks that already held more than
    /// their pending share count as inputs, so their growth stays in the chest.
    /// </summary>
    private static void EndDeposit(Container chest, bool stillOpen = false)
    {
        if (!cursors.TryGetValue(chest, out var cursor) || cursor.Before == null) return;
        var inventory = chest.GetInventory();
        int received = 0;
        var inputPrefabs = new HashSet<GameObject>();
        // Prefabs with leftovers are inputs, so their growth is not deposited output.
        foreach (var item in inventory.GetAllItems())
        {
            // Example: a stack held 10 with 0 pending, so its prefab is marked as input. If it
            // then grows to 15, none of that is claimed.
            cursor.Pending.TryGetValue(item, out int claimed);
            if (cursor.Before.TryGetValue(item, out int was) && was > claimed && item.m_dropPrefab)
                inputPrefabs.Add(item.m_dropPrefab);
        }
        foreach (var item in inventory.GetAllItems())
        {
            cursor.Before.TryGetValue(item, out int was);
            cursor.Pending.TryGetValue(item, out int claimed);
            // A stack missing from Before counts from zero, so a new stack of 20 gives a delta of
            // 20 and, if its prefab is not an input, 20 pending.
            int delta = item.m_stack - was;
            received += Math.Max(0, delta);
            // A negative delta still lowers the claim. For a stack with 8 pending where the player
            // took 3, kept is min(5, 8-3) = 5.
            int retained = delta > 0 && inputPrefabs.Contains(item.m_dropPrefab) ? 0 : delta;
            int kept = Math.Min(item.m_stack, claimed + retained);
            if (kept > 0) cursor.Pending[item] = kept;
            else cursor.Pending.Remove(item);
        }
        cursor.Before = null;
        // A ctrl-click ends the baseline while the chest stays open, so a fresh one starts at once
        // for the rest of the session.
        if (stillOpen)
        {
            BeginDeposit(chest);
            if (received > 0)
                logTransfer?.Invoke($"Ctrl-click deposited {received} at {chest.transform.position}.");
        }
        // Due is zeroed so new pending items skip the two-second cooldown.
        if (cursor.Pending.Count > 0)
        {
            cursor.Due = 0f;
            Schedule(chest);
        }
    }

    /// <summary>
    /// Adds one fuel item per call from a chest within range. It does so only while the fuel level
    /// is at least one below the maximum.
    /// </summary>
    private static void FuelOven(CookingStation oven, ZDO data)
    {
        var piece = oven.GetComponent<Piece>();
        var required = oven.m_fuelItem;
        float current = data.GetFloat(ZDOVars.s_fuel, 0f);
        if (!piece || !piece.IsPlacedByPlayer() || !required ||
            current > oven.m_maxFuel - 1f) return;
        Container chest = Chests.Find(oven.transform.position, range.Value,
            inv => inv.GetAllItems().Exists(i =>
                i.m_dropPrefab == required.gameObject && i.m_stack > 0));
        if (!chest) return;
        var inventory = chest.GetInventory();
        // Takes the first matching non-empty stack in the chest found by the same test.
        var item = inventory.GetAllItems().Find(i => i.m_dropPrefab == required.gameObject && i.m_stack > 0);
        var snapshot = new CauldronBatch.Snapshot(inventory);
        bool committed = false;
        try
        {
            if (!inventory.RemoveItem(item, 1)) return;
            data.Set(ZDOVars.s_fuel, current + 1f);
            // Reads the value back. Any mismatch or exception rolls back both the fuel and the
            // chest inventory.
            committed = data.GetFloat(ZDOVars.s_fuel, 0f) == current + 1f;
        }
        finally
        {
            if (!committed) { data.Set(ZDOVars.s_fuel, current); snapshot.Restore(); }
        }
    }

    /// <summary>
    /// Two stacks merge only if every listed field matches and neither has custom data, so
    /// custom-data items are never merged.
    /// </summary>
    internal static bool Compatible(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a.m_dropPrefab == b.m_dropPrefab && a.IsSameType(b) &&
            a.m_quality == b.m_quality && a.m_variant == b.m_variant &&
            a.m_cheated == b.m_cheated && a.m_crafterID == b.m_crafterID &&
            a.m_crafterName == b.m_crafterName && a.m_durability == b.m_durability &&
            a.m_customData.Count == 0 && b.m_customData.Count == 0;
    }

    /// <summary>
    /// Returns how many of the item fit, with the position to put them. Only the first compatible
    /// non-full stack is used, so a 45/50 stack gives 5, and an empty slot is used only when no
    /// such stack exists.
    /// </summary>
    private static int Slot(Inventory inv, ItemDrop.ItemData item, out Vector2i pos)
    {
        foreach (var stored in inv.GetAllItems())
            if (stored.m_stack < stored.m_shared.m_maxStackSize && Compatible(stored, item))
            {
                pos = stored.m_gridPos;
                return stored.m_shared.m_maxStackSize - stored.m_stack;
            }
        // A negative x means the inventory has no empty slot.
        pos = empty(inv, true);
        return pos.x < 0 ? 0 : item.m_shared.m_maxStackSize;
    }

    /// <summary>
    /// Moves up to limit of the item into the best chest in range; debit takes that amount from the
    /// source. It returns the amount moved, 0 when nothing moved, or -1 when the item should stay
    /// in its source chest.
    /// </summary>
    private static int Store(Component source, ItemDrop.ItemData item, bool consolidate,
        Func<int, bool> debit, int limit = int.MaxValue)
    {
        if (item.m_stack <= 0 || !item.m_dropPrefab) return 0;
        var from = source.transform.position;
        // Only a consolidating source chest is excluded from the targets; drops and stations never
        // are.
        var sourceChest = consolidate ? source as Container : null;
        bool matched = false;
        var target = Chests.Find(from, range.Value, inv =>
        {
            // matched records whether any non-empty candidate chest already has this item or is
            // uniform for it, not only the chosen target.
            if (inv.GetAllItems().Count > 0 &&
                (inv.ContainsItemByName(item.m_shared.m_name) ||
                    StorageCategory.Uniform(inv, item))) matched = true;
            return Slot(inv, item, out _) > 0;
        }, c => c != sourceChest, inv => StorageCategory.Priority(inv, item));
        // Keep empty chests reserved for their chosen category.
        if (target && consolidate && target.GetInventory().GetAllItems().Count == 0 && !matched)
        {
            // If the best target is empty and no chest matched, the item stays when the source
            // chest has room and is uniform for it, so empty chests are not filled with stray
            // items.
            var inventory = sourceChest.GetInventory();
            if (inventory.GetEmptySlots() > 0 && StorageCategory.Uniform(inventory, item)) return -1;
        }
        if (!target) return 0;
        var inv = target.GetInventory();
        // Example: limit 30, stack 40 and 5 free at a partial stack move 5.
        int space = System.Math.Min(limit, System.Math.Min(item.m_stack, Slot(inv, item, out var slot)));
        if (space <= 0) return 0;
        // The target is restored if AddItem fails or the debit fails or throws, so items are never
        // duplicated.
        var snapshot = new CauldronBatch.Snapshot(inv);
        bool moved = false;
        try
        {
            // The priority is looked up again only for the log label.
            int priority = consolidate ? StorageCategory.Priority(inv, item) : -1;
            moved = put(inv, item.Clone(), space, slot.x, slot.y, false) && debit(space);
            if (moved && consolidate)
                logTransfer?.Invoke($"Sorted {space} {item.m_dropPrefab.name} from {from} to {target.transform.position} ({priority switch { 2 => "category", 1 => "matching item", 0 => "partial stack", _ => "empty overflow" }}).");
            if (moved) TransferFeedback.Show(from, target.transform.position);
            return moved ? space : 0;
        }
        finally { if (!moved) snapshot.Restore(); }
    }

    /// <summary>
    /// Moves one pending stack per call. It waits while another client's baseline is active or
    /// while this player drags an item in the open chest.
    /// </summary>
    private static void Sort(Container chest)
    {
        var inv = chest.GetInventory();
        var cursor = cursors.GetOrCreateValue(chest);
        if (cursor.Pending.Count == 0 ||
            cursor.Before != null && !LocalOpen(chest) ||
            LocalOpen(chest) && dragged(InventoryGui.instance) != null) return;
        // Steps the enumerator forward to the entry at Index modulo the count. With 3 pending and
        // Index 4, offset is 1 and the second entry is taken.
        int offset = cursor.Index % cursor.Pending.Count;
        using var keys = cursor.Pending.GetEnumerator();
        for (int i = 0; i <= offset; i++) keys.MoveNext();
        var pair = keys.Current;
        var item = pair.Key;
        // Never claims more than the stack now holds.
        int count = Math.Min(pair.Value, item.m_stack);
        int moved = -1;
        // Discard bookkeeping for completed stacks and removed pointers.
        if (inv.GetAllItems().Contains(item) && count > 0)
            moved = Store(chest, item, true, count =>
            {
                var snapshot = new CauldronBatch.Snapshot(inv);
                try
                {
                    return inv.RemoveItem(item, count);
                }
                catch
                {
                    snapshot.Restore();
                    throw;
                }
            }, count);
        // Lowers the baseline by the amount moved out, so an open session does not read the move
        // as the player removing items.
        if (moved > 0 && cursor.Before != null &&
            cursor.Before.TryGetValue(item, out int was))
            cursor.Before[item] = Math.Max(0, was - moved);
        // A -1 result, a stack gone from the chest, or a full move ends tracking. A partial move
        // keeps the rest, and 0 keeps the whole entry for a later try.
        if (moved < 0 || moved == count) cursor.Pending.Remove(item);
        else if (moved > 0) cursor.Pending[item] = count - moved;
        cursor.Index = offset + 1;
        if (moved != 0 && cursor.Pending.Count > 0)
        {
            cursor.Due = 0f;
            Schedule(chest);
        }
    }

    /// <summary>
    /// Stores a pickable loose drop that is not a piece and not in tar into a chest.
    /// </summary>
    private static void StoreDrop(ItemDrop drop, ZNetView view)
    {
        if (!drop.CanPickup(true) || drop.IsPiece() || drop.InTar()) return;
        Store(drop, drop.m_itemData, false, count =>
        {
            int was = drop.m_itemData.m_stack;
            // A full move destroys the network object. A partial move shrinks and saves the stack,
            // and restores it if saving throws.
            if (count == was) view.Destroy();
            else
            {
                drop.m_itemData.m_stack = was - count;
                try { save(drop); }
                catch
                {
                    drop.m_itemData.m_stack = was;
                    save(drop);
                    throw;
                }
            }
            return true;
        });
    }

    /// <summary>
    /// Feeds a player-built smelter with one ore or one fuel item per call. It chooses by the
    /// station's priority list when one is set.
    /// </summary>
    private static void Feed(Smelter machine, ZDO data)
    {
        var piece = machine.GetComponent<Piece>();
        if (!piece || !piece.IsPlacedByPlayer()) return;
        bool wantsOre = data.GetInt(ZDOVars.s_queued, 0) < machine.m_maxOre;
        float current = data.GetFloat(ZDOVars.s_fuel, 0f);
        bool wantsFuel = machine.m_fuelItem && current <= machine.m_maxFuel - 1f;
        if (!wantsOre && !wantsFuel) return;
        var priorities = StationPriority.Read(FurnaceOrders.Selected(data));
        // A furnace with queued ore and less than one fuel must get fuel first, or its ore cannot
        // progress.
        bool needsFuelFirst = current < 1f && data.GetInt(ZDOVars.s_queued, 0) > 0;
        ItemDrop.ItemData candidate = null;
        bool isFuel = false;
        // Ranks an inventory's items by order, lowest first, and leaves the winner in candidate
        // and isFuel. With two listed ores, fuel gets order 3 and the second ore gets order 2.
        int selection(Inventory inv)
        {
            int best = int.MaxValue;
            foreach (var item in inv.GetAllItems())
                if (item.m_stack > 0 && item.m_dropPrefab)
                {
                    bool itemIsFuel = wantsFuel && item.m_dropPrefab == machine.m_fuelItem.gameObject;
                    // Fuel ranks after the ordered ore list unless a loaded furnace has run dry.
                    int order = 0;
                    if (itemIsFuel)
                    {
                        // Without a priority list, or when fuel is urgent, fuel ties with unlisted
                        // ore at 0. The first such item found wins.
                        if (priorities.Length > 0 && !needsFuelFirst)
                            order = priorities.Length + 1;
                    }
                    else
                    {
                        if (!wantsOre || !machine.m_conversion.Exists(c =>
                                c.m_from && c.m_from.gameObject == item.m_dropPrefab)) continue;
                        if (priorities.Length > 0)
                        {
                            int rank = Array.IndexOf(priorities, item.m_dropPrefab.name);
                            if (rank < 0) continue;
                            order = rank + 1;
                        }
                    }
                    if (order < best)
                    {
                        best = order;
                        candidate = item;
                        isFuel = itemIsFuel;
                        if (best == 0) break;
                    }
                }
            return best != int.MaxValue ? best : -1;
        }
        // Finds the chest with the best-ranked item. selection may run on several chests here, so
        // candidate can point into another chest afterwards.
        Container chest = Chests.Find(machine.transform.position, range.Value,
            _ => true, null, selection);
        // Running selection again on the chosen chest resets candidate to an item from that chest.
        if (!chest || selection(chest.GetInventory()) < 0) return;
        var inventory = chest.GetInventory();
        var snapshot = new CauldronBatch.Snapshot(inventory);
        int queued = data.GetInt(ZDOVars.s_queued, 0);
        // Saves the queue slot key, its old value, the count and the cheat flag, so a failed queue
        // can be rolled back.
        string oldSlot = "item" + queued;
        string previous = data.GetString(oldSlot, "");
        bool oldCheat = data.GetBool(ZDOVars.s_cheatedQueued, false);
        bool committed = false;
        try
        {
            if (!inventory.RemoveItem(candidate, 1)) return;
            if (isFuel) fuel(machine, current + 1f);
            else queue(machine, candidate.m_dropPrefab.name, candidate.m_cheated);
            // Success is proven by reading the ZDO back: fuel raised by one, or the queue count
            // raised by one.
            committed = isFuel
                ? data.GetFloat(ZDOVars.s_fuel, 0f) == current + 1f
                : data.GetInt(ZDOVars.s_queued, 0) == queued + 1;
        }
        finally
        {
            // Rolls back the station state and the chest inventory together, including after an
            // exception.
            if (!committed)
            {
                if (isFuel) fuel(machine, current);
                else
                {
                    data.Set(oldSlot, previous);
                    data.Set(ZDOVars.s_queued, queued, false);
                    data.Set(ZDOVars.s_cheatedQueued, oldCheat);
                }
                snapshot.Restore();
            }
        }
        if (!committed) return;
        // Runs only after a confirmed transfer.
        ForgePlugin.AutomaticCommit(machine);
    }

    [HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
    private static class ChestSession
    {
        /// <summary>
        /// Opening a chest starts a deposit baseline and closing it turns growth into Pending.
        /// </summary>
        private static void Postfix(Container __instance, bool inUse)
        {
            if (inUse) BeginDeposit(__instance);
            else EndDeposit(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    private static class CtrlClick
    {
        /// <summary>
        /// Catches a ctrl-click move while this client has the chest open. __state passes that
        /// chest to the postfix.
        /// </summary>
        private static void Prefix(InventoryGrid.Modifier mod,
            Container ___m_currentContainer, out Container __state)
        {
            __state = mod == InventoryGrid.Modifier.Move &&
                ___m_currentContainer && LocalOpen(___m_currentContainer) ? ___m_currentContainer : null;
            if (__state) BeginDeposit(__state);
        }
        private static void Postfix(Container __state)
        {
            // Ends the baseline right away, so ctrl-clicked items can be sorted while the chest is
            // still open.
            if (__state) EndDeposit(__state, true);
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.RPC_StackResponse))]
    private static class QuickStack
    {
        private static void Prefix(Container __instance, bool granted, out bool __state)
        {
            // A granted quick stack into a closed chest gets its own short baseline around the
            // response.
            __state = granted && !__instance.IsInUse();
            if (__state) BeginDeposit(__instance);
        }
        private static void Postfix(Container __instance, bool __state)
        {
            if (__state) EndDeposit(__instance);
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.CheckForChanges))]
    private static class CheckChest
    {
        private static void Postfix(Container __instance)
        {
            // Only chests that still have pending items are scheduled.
            if (sort.Value && cursors.TryGetValue(__instance, out var cursor) &&
                cursor.Pending.Count > 0) Schedule(__instance);
        }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.SlowUpdate))]
    private static class CheckDrop
    {
        private static void Postfix(ItemDrop __instance)
        {
            if (gather.Value && __instance && __instance.CanPickup(true))
                Schedule(__instance);
        }
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.UpdateSmelter))]
    private static class CheckStation
    {
        private static void Postfix(Smelter __instance)
        {
            if ((feed.Value || output.Value) && ForgePlugin.IsSupported(__instance)) Schedule(__instance);
        }
    }

    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.UpdateCooking))]
    private static class CheckOven
    {
        private static void Postfix(CookingStation __instance)
        {
            if (feed.Value && __instance.m_useFuel) Schedule(__instance);
        }
    }

    [HarmonyPatch(typeof(Smelter), "Spawn")]
    private static class StoreOutput
    {
        /// <summary>
        /// Returning false skips the original spawn, which happens only when DepositBatch places
        /// the whole batch in chests. Otherwise the normal spawn runs.
        /// </summary>
        private static bool Prefix(Smelter __instance, string ore, int stack, ZNetView ___m_nview)
        {
            if (!output.Value || !ForgePlugin.IsSupported(__instance) ||
                !Nearby(__instance) || !___m_nview.IsValid() || !___m_nview.IsOwner() ||
                !PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return true;
            return !DepositBatch(__instance, ___m_nview.GetZDO(), ore, stack);
        }
    }

    /// <summary>
    /// Matches the conversion by input prefab name and deposits its output prefab. It returns false
    /// when no conversion matches or it has no output.
    /// </summary>
    private static bool DepositBatch(Smelter machine, ZDO data, string ore, int stack)
    {
        var conversion = machine.m_conversion.Find(c => c.m_from && c.m_from.gameObject.name == ore);
        if (conversion == null || !conversion.m_to) return false;
        // The output is marked cheated if the queued ore or gathered data was cheated, unless
        // cheat checks are bypassed.
        bool cheated = (data.GetBool(ZDOVars.s_cheatedQueued, false) || Gathering.isCheated(data)) &&
            !PlayerProfile.s_bypassCheatChecks;
        return Chests.Deposit(machine.transform.position, range.Value, conversion.m_to, stack, cheated);
    }
}
