/*
 * Plans and carries out one crafting batch that draws ingredients from several inventories and
 * puts the output into one of them. Plan must run first. It reserves ingredient units per item
 * stack, remembers which inventory each stack came from, and computes BaseOutput. Commit then
 * picks the first inventory with room, removes the reserved units and adds the output in max-size
 * stacks. On any failure, Commit restores every touched inventory from snapshots taken beforehand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace TallaTix.Efficiencies;

internal sealed class CauldronBatch
{
    /// <summary>
    /// Called after Restore rewrites an inventory's item list directly, so the inventory's change
    /// handling runs.
    /// </summary>
    private static readonly Action<Inventory, bool, bool> changed =
        AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(
            AccessTools.Method(typeof(Inventory), nameof(Inventory.Changed)));
    /// <summary>
    /// Units claimed per stack across all requirements of the plan. Reserve and Capacity subtract
    /// these from m_stack so the same units are never counted twice.
    /// </summary>
    private readonly Dictionary<ItemDrop.ItemData, int> reserved = new();
    private readonly Dictionary<ItemDrop.ItemData, Inventory> sources = new();
    internal bool Cheated { get; private set; }

    internal int BaseOutput { get; private set; }

    /// <summary>
    /// Returns false if any required ingredient cannot be fully reserved at some quality. For
    /// one-ingredient recipes, the first requirement that can be reserved decides the result and
    /// adds quality bonus output. If none can be reserved, the loop ends and false is returned.
    /// </summary>
    internal bool Plan(Recipe recipe, List<Inventory> chests)
    {
        bool required = false;
        BaseOutput = recipe.m_amount;
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            // Null, item-less and upgrade-only requirements are ignored.
            if (requirement == null || !requirement.m_resItem || requirement.m_upgraderResource) continue;
            int amount = requirement.GetAmount(1);
            if (amount <= 0) continue;
            required = true;
            int quality = Reserve(requirement.m_resItem, amount, chests);
            if (quality == 0)
            {
                if (recipe.m_requireOnlyOneIngredient) continue;
                return false;
            }

            if (!recipe.m_requireOnlyOneIngredient) continue;
            // For example, amount 1, multiplier 1, quality 3 and extra 0 give 1 + ceil(2 * 1 * 1)
            // = 3.
            BaseOutput += Mathf.CeilToInt((quality - 1) * recipe.m_amount *
                                          recipe.m_qualityResultAmountMultiplier) +
                          requirement.m_extraAmountOnlyOneIngredient;
            return BaseOutput > 0;
        }

        // A recipe whose requirements were all skipped returns false.
        return required && !recipe.m_requireOnlyOneIngredient && BaseOutput > 0;
    }

    /// <summary>
    /// Tries each quality from 1 up to the item's maximum and reserves from the lowest quality that
    /// covers the full amount alone. Qualities are never mixed. Returns that quality, or 0 with
    /// nothing reserved.
    /// </summary>
    private int Reserve(ItemDrop required, int amount, List<Inventory> chests)
    {
        for (int quality = 1; quality <= required.m_itemData.m_shared.m_maxQuality; quality++)
        {
            int left = amount;
            var selected = new List<(Inventory, ItemDrop.ItemData, int)>();
            foreach (Inventory inventory in chests)
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Stacks from a lower world level than the current one are not used.
                if (item.m_dropPrefab != required.gameObject || item.m_quality != quality ||
                    item.m_worldLevel < Game.m_worldLevel) continue;
                reserved.TryGetValue(item, out int inUse);
                // Only the unreserved part of a stack is available. Once left reaches 0, later
                // inventories yield take 0 and add nothing.
                int take = Math.Min(left, item.m_stack - inUse);
                if (take <= 0) continue;
                selected.Add((inventory, item, take));
                left -= take;
                if (left == 0) break;
            }

            // Selections are recorded only once a quality is fully covered, so a partial match
            // leaves reserved untouched.
            if (left != 0) continue;
            foreach ((Inventory, ItemDrop.ItemData, int) take in selected)
            {
                reserved.TryGetValue(take.Item2, out int inUse);
                reserved[take.Item2] = inUse + take.Item3;
                sources[take.Item2] = take.Item1;
                Cheated |= take.Item2.m_cheated;
            }

            return quality;
        }

        return 0;
    }

    /// <summary>
    /// Each empty slot holds a full stack, and a stack Commit will fully consume frees its slot. A
    /// matching stack with the same name, quality and world level adds its headroom. For example,
    /// max 50 with one empty slot and an unreserved matching stack of 30 gives 50 + 20 = 70.
    /// </summary>
    private int Capacity(Inventory inventory, ItemDrop.ItemData output)
    {
        int maximum = output.m_shared.m_maxStackSize;
        int capacity = inventory.GetEmptySlots() * maximum;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            reserved.TryGetValue(item, out int inUse);
            int remaining = item.m_stack - inUse;
            if (remaining == 0) capacity += maximum;
            else if (item.m_shared.m_name == output.m_shared.m_name &&
                     item.m_quality == output.m_quality && item.m_worldLevel == output.m_worldLevel)
                capacity += Math.Max(0, maximum - remaining);
        }

        return capacity;
    }

    /// <summary>
    /// Returns false without touching anything when count is not positive or no inventory has room.
    /// </summary>
    internal bool Commit(List<Inventory> chests, ItemDrop output, int count, long crafter,
        string name, bool cheated)
    {
        if (count <= 0) return false;
        // Each added stack is cloned from this template, which carries world level, crafter and
        // the cheated flag.
        var sample = output.m_itemData.Clone();
        sample.m_dropPrefab = output.gameObject;
        sample.m_worldLevel = (byte)Game.m_worldLevel;
        sample.m_crafterID = crafter;
        sample.m_crafterName = name;
        sample.m_cheated = cheated;
        Inventory container = chests.Find(inv => Capacity(inv, sample) >= count);
        if (container == null) return false;
        // Every source inventory and the output container are snapshotted once, before any
        // removal.
        List<Snapshot> snapshots = sources.Values.Append(container).Distinct()
            .Select(inv => new Snapshot(inv)).ToList();
        bool committed = false;
        try
        {
            foreach (var use in reserved)
                if (!sources[use.Key].RemoveItem(use.Key, use.Value)) return false;
            while (count > 0)
            {
                var result = sample.Clone();
                int stack = Math.Min(count, sample.m_shared.m_maxStackSize);
                result.m_stack = stack;
                if (!container.AddItem(result)) return false;
                count -= stack;
            }

            committed = true;
            return true;
        }
        finally
        {
            if (!committed) foreach (Snapshot snapshot in snapshots) snapshot.Restore();
        }
    }

    /// <summary>
    /// Captures each item object with its stack and cheated flag. Restore puts those same objects
    /// back with those values and drops items added since.
    /// </summary>
    internal sealed class Snapshot(Inventory inv)
    {
        private readonly Inventory inventory = inv;
        private readonly List<(ItemDrop.ItemData Item, int Stack, bool Cheated)> items =
            inv.GetAllItems().Select(i => (i, i.m_stack, i.m_cheated)).ToList();

        internal void Restore()
        {
            List<ItemDrop.ItemData> contents = inventory.GetAllItems();
            contents.Clear();
            foreach ((ItemDrop.ItemData item, int stack, bool cheated) in items)
            {
                item.m_stack = stack;
                item.m_cheated = cheated;
                contents.Add(item);
            }

            changed(inventory, false, false);
        }
    }
}
