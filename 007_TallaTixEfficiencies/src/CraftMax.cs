/*
 * Lets Ctrl plus the craft button craft the largest batch that both ingredients and inventory room
 * allow. The OnCraftPressed prefix finds that batch with a segmented binary search, saves the
 * GUI's usual multi-craft amount and swaps in the maximum. The DoCrafting patches cap the crafting
 * bonus to the room measured just before crafting. Static fields record which GUI was changed, and
 * Stop restores its amount when crafting ends or never starts, is cancelled, or the GUI hides or
 * is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Jotunn.Extensions;
using HarmonyLib;
using UnityEngine;

namespace TallaTix.Efficiencies;

internal static class CraftMax
{
    /// <summary>
    /// GUI whose multi-craft amount was overwritten; non-null only while a Craft Max batch is
    /// pending, and the other patches key off it.
    /// </summary>
    private static InventoryGui active;
    private static int usualBatch;
    /// <summary>
    /// Room for the output measured just before DoCrafting, used to cap bonus items.
    /// </summary>
    private static int space;
    private static int lastBonus;
    /// <summary>
    /// The selected-recipe field, and the Recipe and ItemData properties of its type, are read by
    /// reflection.
    /// </summary>
    private static readonly FieldInfo selection = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
    private static readonly PropertyInfo recipeProperty = AccessTools.Property(CraftMax.selection.FieldType, "Recipe");
    private static readonly PropertyInfo upgradeProperty = AccessTools.Property(CraftMax.selection.FieldType, "ItemData");
    private static bool Modifier => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

    [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
    private static class Begin
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(InventoryGui __instance, float ___m_craftTimer, ref bool ___m_touchMultiCrafting)
        {
            // Without Ctrl, or while a craft timer is already running (non-negative), the press
            // proceeds untouched.
            if (!CraftMax.Modifier || ___m_craftTimer >= 0f)
            {
                return true;
            }

            object selected = CraftMax.selection.GetValue(__instance);
            Recipe recipe = (Recipe)CraftMax.recipeProperty.GetValue(selected);
            Player player = Player.m_localPlayer;
            // Item upgrades and upgrader stations fall back to normal crafting, as does a missing
            // recipe or player.
            if (!recipe || !player || CraftMax.upgradeProperty.GetValue(selected) != null || (player.GetCurrentCraftingStation()?.m_upgrader ?? false))
            {
                return true;
            }

            int maximum = CraftMax.Maximum(player, recipe);
            // Returning false skips the game's handler, so nothing starts when not even one batch
            // fits.
            if (maximum <= 0)
            {
                player.Message(MessageHud.MessageType.Center, "No room or ingredients for this recipe.");
                return false;
            }

            CraftMax.active = __instance;
            CraftMax.usualBatch = CraftMax.active.m_multiCraftAmount;
            CraftMax.active.m_multiCraftAmount = maximum;
            ___m_touchMultiCrafting = maximum > 1;
            player.Message(MessageHud.MessageType.Center, $"Craft Max × {maximum}");
            return true;
        }

        private static Exception Finalizer(Exception __exception, float ___m_craftTimer)
        {
            // The timer is read after the original ran; if it is still negative the craft never
            // started, so the usual amount is restored at once.
            if (__exception != null || ___m_craftTimer < 0f)
            {
                CraftMax.Stop();
            }

            return __exception;
        }
    }

    /// <summary>
    /// Repeated calls are harmless: once active is null nothing is written.
    /// </summary>
    private static void Stop()
    {
        if (CraftMax.active)
        {
            CraftMax.active.m_multiCraftAmount = CraftMax.usualBatch;
        }

        CraftMax.active = null;
    }

    private static int Space(Player player, Recipe recipe)
    {
        Inventory inventory = player.GetInventory();
        ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
        // Empty slots times the output's max stack, plus the unused part of matching stacks (same
        // name, quality 1, current world level): 3 empty slots at stack 50 plus one stack of 20
        // gives 150 + 30 = 180. Long arithmetic, clamped to int.MaxValue.
        long space = (long)inventory.GetEmptySlots() * shared.m_maxStackSize;
        foreach (var item in inventory.GetAllItems())
        {
            if (item.m_shared.m_name == shared.m_name && item.m_quality == 1 && item.m_worldLevel == Game.m_worldLevel)
            {
                space += Math.Max(0, shared.m_maxStackSize - item.m_stack);
            }
        }

        return (int)Math.Min(space, int.MaxValue);
    }

    private static int Maximum(Player p, Recipe r)
    {
        CraftingStation station = p.GetCurrentCraftingStation();
        int room = Space(p, r);
        // Batch ceiling is room divided by items per craft, then lowered so batch times any
        // ingredient amount stays within int.
        int high = room / Math.Max(1, r.m_amount);
        foreach (var requirement in r.m_resources)
        {
            if (requirement.m_resItem && requirement.GetAmount(1) > 0)
            {
                high = Math.Min(high, int.MaxValue / requirement.GetAmount(1));
            }
        }

        bool free = p.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench);

        // A batch fits when ingredients suffice (unless costs are waived), a one-ingredient recipe
        // away from a station finds its item, and the output is positive, within room and, for
        // one-ingredient recipes, paired with a matched item.
        bool Fits(int batch)
        {
            if (!free && !p.HaveRequirements(r, false, 1, batch))
            {
                return false;
            }

            if (r.m_requireOnlyOneIngredient && !station && p.GetFirstRequiredItem(p.GetInventory(), r, 1, out _, out _, batch) == null)
            {
                return false;
            }

            int amount = r.GetAmount(1, out _, out ItemDrop.ItemData upgrade, batch);
            return amount > 0 && amount <= room && (!r.m_requireOnlyOneIngredient || upgrade != null);
        }

        // Each returned value is the top of a segment starting at the previous one (the first at
        // 0); each segment is searched separately.
        var limits = StationCrafting.CraftMaxBoundaries(p, r, high);
        int low = 0;
        int best = 0;
        foreach (int boundary in limits)
        {
            int h = boundary;
            int l = low;
            while (l < h)
            {
                // Rounding the midpoint up keeps the loop moving when l and h differ by one (l=0,
                // h=1 gives m=1); long avoids overflow.
                int m = l + (int)(((long)h - l + 1) / 2);
                if (Fits(m)) l = m; else h = m - 1;
            }

            // best changes only when a batch above the segment start fits, so a later fitting
            // segment replaces an earlier result.
            if (l > low && Fits(l))
            {
                best = l;
            }

            low = boundary;
        }

        return best;
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    private static class Controls
    {
        private static void Postfix(InventoryGui __instance, float ___m_craftTimer)
        {
            // Only the default localized caption is replaced, and only while idle with the button
            // visible.
            if (___m_craftTimer >= 0f || !__instance.m_craftButton.gameObject.activeInHierarchy)
            {
                return;
            }

            var label = __instance.m_craftButton.GetComponentInChildren<TMPro.TMP_Text>();
            if (label && label.text == Localization.instance.Localize("$inventory_craftbutton"))
            {
                label.text = CraftMax.Modifier ? "Craft Max" : "Craft  ·  Ctrl: Max";
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnCraftCancelPressed")]
    private static class Cancel
    {
        private static void Postfix() => CraftMax.Stop();
    }

    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    private static class Closed
    {
        private static void Postfix() => CraftMax.Stop();
    }

    [HarmonyPatch(typeof(InventoryGui), "OnDestroy")]
    private static class Destroyed
    {
        private static void Prefix() => CraftMax.Stop();
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    private static class Finish
    {
        private static void Prefix(Player player, Recipe ___m_craftRecipe)
        {
            if (CraftMax.active && ___m_craftRecipe)
            {
                // Measured before DoCrafting adds anything, so the cap reflects the room the batch
                // will fill.
                CraftMax.space = CraftMax.Space(player, ___m_craftRecipe);
            }
        }

        private static int Award(int increment, int output)
        {
            // When active, the bonus is limited to room left after output: space 180, output 175,
            // increment 10 gives min(10, 5) = 5, kept in lastBonus.
            return !CraftMax.active ? increment : CraftMax.lastBonus = Math.Min(increment, Math.Max(0, CraftMax.space - output));
        }

        private static int AddToOutput(int runningBonus)
        {
            return CraftMax.active ? CraftMax.lastBonus : runningBonus;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input)
        {
            List<CodeInstruction> code = input.ToList();
            int bonus = code.FindIndex(x => x.LoadsField(AccessTools.Field(typeof(InventoryGui), "m_craftBonusAmount")));
            // If the expected load-then-Add pattern is absent, patching throws rather than
            // inserting calls in the wrong place.
            if (bonus < 0 || code[bonus + 1].opcode != OpCodes.Add || code[bonus + 5].opcode != OpCodes.Add)
            {
                throw new InvalidOperationException("Unsupported crafting bonus loop.");
            }

            // The later insertion is made first so the offsets used by the earlier one stay valid;
            // before the second Add, AddToOutput swaps in the capped bonus.
            code.Insert(bonus + 5, CodeInstruction.Call(typeof(Finish), nameof(AddToOutput)));
            code.InsertRange(bonus + 1, new[]
            {
                new CodeInstruction(code[bonus + 3].opcode, code[bonus + 3].operand),
                CodeInstruction.Call(typeof(Finish), nameof(Award))
            });
            return code;
        }

        private static Exception Finalizer(Exception __exception)
        {
            // Runs after every DoCrafting, restoring the usual amount even when it throws.
            CraftMax.Stop();
            return __exception;
        }
    }
}
