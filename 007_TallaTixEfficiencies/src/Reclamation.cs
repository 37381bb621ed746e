/*
 * Lets the local player turn an item back into materials, either with Alt plus right-click on an
 * inventory or chest slot or through a Reclaim tab on the crafting panel that opens RecipePicker
 * in single-item mode. Both routes reach Select.Preview, which checks place and protection rules
 * and computes the returned stacks. Those come from recipe costs and, for magic items, from
 * enchantment costs read through a plugin API bound by reflection. The confirm callback re-checks
 * everything and proves in a sandbox inventory that all outputs fit before removing the item.
 * Configure must run first, since the patches read the entries it binds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace TallaTix.Efficiencies;

internal static class Reclamation
{
    /// <summary>
    /// One entry of the enchantment cost JSON array. Both members are required, so a missing field
    /// makes deserialization throw.
    /// </summary>
    [DataContract]
    private sealed class Ingredient
    {
        [DataMember(IsRequired = true)] public string Item { get; set; }
        [DataMember(IsRequired = true)] public int Amount { get; set; }
    }

    /// <summary>
    /// recovery is the percent returned away from a crafting station, and stationRate the percent
    /// returned at one.
    /// </summary>
    private static ConfigEntry<int> recovery, stationRate;
    private static ConfigEntry<bool> adminOnly;
    private const string EpicId = "randyknapp.mods.epicloot";
    private const string MagicKey = "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent";
    /// <summary>
    /// Matches the plugin's TryGetRarity signature so its out parameter can be bound as a delegate.
    /// </summary>
    private delegate bool ReadRarity(ItemDrop.ItemData item, out int rarity);
    /// <summary>
    /// These delegates are bound in Configure and each stays null when the plugin, its API type or
    /// the method is missing.
    /// </summary>
    private static ReadRarity rarityOf;
    private static Func<ItemDrop.ItemData, int, string> enchantCosts;
    private static Func<ItemDrop.ItemData, string> displayName;
    private static Func<ItemDrop.ItemData, bool> sacrificeAllowed;
    private static Func<ItemDrop.ItemData, bool> isContainer;

    /// <summary>
    /// True only when the rarity reader is bound and the item's custom data holds exactly one
    /// entry, under MagicKey, with a readable rarity. Magic data mixed with other keys does not
    /// count as magic.
    /// </summary>
    private static bool Magic(ItemDrop.ItemData item) => rarityOf != null && item.m_customData.Count == 1
        && item.m_customData.ContainsKey(MagicKey) && rarityOf(item, out _);

    /// <summary>
    /// An item is never reclaimed if it is equipped or a quest item, or if it carries custom data
    /// other than a lone magic entry. The plugin can also protect it by flagging it as a container
    /// or as not sacrificeable. While those two delegates are unbound, neither check protects
    /// anything.
    /// </summary>
    private static bool Protected(ItemDrop.ItemData item) => item.m_equipped || item.m_shared.m_questItem
        || (item.m_customData.Count > 0 && !Magic(item)) || isContainer?.Invoke(item) == true
        || sacrificeAllowed?.Invoke(item) == false;

    internal static void Configure(ConfigFile config)
    {
        PluginInfo plugin;
        if (Chainloader.PluginInfos.TryGetValue(EpicId, out plugin))
        {
            Type api = plugin.Instance.GetType().Assembly.GetType("EpicLoot.API");
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            enchantCosts = (Func<ItemDrop.ItemData, int, string>)api?.GetMethod("GetEnchantCostsJson", flags)?.CreateDelegate(typeof(Func<ItemDrop.ItemData, int, string>));
            displayName = (Func<ItemDrop.ItemData, string>)api?.GetMethod("GetItemDisplayName", flags)?.CreateDelegate(typeof(Func<ItemDrop.ItemData, string>));
            sacrificeAllowed = (Func<ItemDrop.ItemData, bool>)api?.GetMethod("SacrificeAllowed", flags)?.CreateDelegate(typeof(Func<ItemDrop.ItemData, bool>));
            isContainer = (Func<ItemDrop.ItemData, bool>)api?.GetMethod("IsRegisteredItemContainer", flags)?.CreateDelegate(typeof(Func<ItemDrop.ItemData, bool>));
            // rarityOf is bound only when the cost, sacrifice and container delegates all exist.
            // Without the full set, Magic stays false, so every item with custom data stays
            // protected.
            if (enchantCosts != null && sacrificeAllowed != null && isContainer != null)
                rarityOf = (ReadRarity)api?.GetMethod("TryGetRarity", flags)?.CreateDelegate(typeof(ReadRarity));
        }

        // One description is shared by both percent entries, limited to 0 to 100 and flagged
        // admin-only.
        var percentDescription = new ConfigDescription("Fraction of a full batch's base and upgrade costs, in percent.",
            new AcceptableValueRange<int>(0, 100),
            new ConfigurationManagerAttributes { IsAdminOnly = true });
        recovery = config.Bind("Reclamation", "Return percent", 100, percentDescription);
        stationRate = config.Bind("Reclamation", "Workstation return percent", 50, percentDescription);
        adminOnly = config.Bind("Reclamation", "Restrict inventory recycling to admins", true,
            new ConfigDescription("All players may reclaim at a matching workstation.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }

    /// <summary>
    /// For magic items, the plugin's display name is used when bound, falling back to the shared
    /// item name before localizing.
    /// </summary>
    private static string Label(ItemDrop.ItemData item)
    {
        return Localization.instance.Localize(Magic(item) ? displayName?.Invoke(item) ?? item.m_shared.m_name
            : item.m_shared.m_name);
    }

    /// <summary>
    /// False without a recipe. True when the recipe needs no station at that quality. Otherwise
    /// stations are compared by name, so any station with the same name matches.
    /// </summary>
    private static bool Matches(CraftingStation station, Recipe recipe, int quality)
    {
        if (!recipe) return false;
        CraftingStation required = recipe.GetRequiredStation(quality);
        return !required || required.m_name == station.m_name;
    }

    /// <summary>
    /// Lists the unprotected inventory items whose recipes fit the current station. Each key is the
    /// item's position in items as text, e.g. "2" for the third, which the submit callback parses
    /// back. The picker stays valid only while the inventory GUI is open at the same station.
    /// </summary>
    private static void OpenStation(InventoryGui gui)
    {
        Player player = Player.m_localPlayer;
        CraftingStation station = player.GetCurrentCraftingStation();
        if (!station) return;
        Inventory inv = player.GetInventory();
        // Recover the stack stored at a selected index.
        ItemDrop.ItemData[] items = inv.GetAllItems().Where(i => !Protected(i)
            && Matches(station, ObjectDB.instance.GetRecipe(i), i.m_quality)).ToArray();
        RecipeChoice[] choices = items.Select((i, index) => new RecipeChoice(index.ToString(), Label(i),
            "Quality " + i.m_quality + " | Stack " + i.m_stack, i.GetIcon())).ToArray();
        RecipePicker.Open(station, player, "Reclaim", choices, "", () => InventoryGui.IsVisible()
            && player.GetCurrentCraftingStation() == station
            , key => Select.Preview(player, inv, items[int.Parse(key)], null), false, true);
    }

    /// <summary>
    /// Reads InventoryGui's private m_currentContainer, the container open beside the inventory, if
    /// any.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGui, Container> openChest =
        AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateCraftingPanel))]
    private static class StationTab
    {
        private static Button tab;

        /// <summary>
        /// Runs after each crafting panel update. Without a station the tab is hidden; otherwise a
        /// tab is kept under the upgrade tab's current parent and shown enabled.
        /// </summary>
        private static void Postfix(InventoryGui __instance)
        {
            Player player = Player.m_localPlayer;
            if (!(player && player.GetCurrentCraftingStation()))
            {
                if (tab) tab.gameObject.SetActive(false);
                return;
            }

            // Recreate the copy when vanilla recreates its native row.
            if (!tab || tab.transform.parent != __instance.m_tabUpgrade.transform.parent)
            {
                Button source = __instance.m_tabUpgrade;
                tab = UnityEngine.Object.Instantiate(source, source.transform.parent, false);
                tab.name = "HearthwrightReclaimTab";
                // A fresh click event drops the listeners copied from the upgrade tab, so pressing
                // the clone runs only OpenStation.
                tab.onClick = new Button.ButtonClickedEvent();
                RectTransform rect = (RectTransform)tab.transform;
                // Without a layout group, the clone shifts by the craft-to-upgrade offset. For
                // example, craft at (0,0) and upgrade at (120,0) place it at (240,0). If the two
                // tabs lie within one unit of each other, it shifts by its own width instead.
                if (!source.transform.parent.GetComponent<LayoutGroup>())
                {
                    Vector2 delta = ((RectTransform)source.transform).anchoredPosition
                        - ((RectTransform)__instance.m_tabCraft.transform).anchoredPosition;
                    rect.anchoredPosition += delta.sqrMagnitude > 1f ? delta : new Vector2(rect.rect.width, 0f);
                }
                // The label is written to both TextMeshPro and legacy Text children.
                foreach (TMPro.TMP_Text text in tab.GetComponentsInChildren<TMPro.TMP_Text>(true))
                    text.text = "Reclaim";
                foreach (Text text in tab.GetComponentsInChildren<Text>(true)) text.text = "Reclaim";
                tab.onClick.AddListener(() => OpenStation(__instance));
            }
            tab.gameObject.SetActive(true);
            tab.interactable = true;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
    private static class Select
    {
        /// <summary>
        /// Returning true lets the game's own right-click handler run. Only Alt plus right-click on
        /// an item by a live local player goes to Preview.
        /// </summary>
        private static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item)
        {
            if (item == null || (!Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt)))
                return true;
            Player player = Player.m_localPlayer;
            if (!player) return true;
            return Preview(player, grid.GetInventory(), item, openChest(InventoryGui.instance));
        }

        /// <summary>
        /// Returns true only for an inventory that is neither the player's nor the open chest's.
        /// Every other path, refusals included, returns false.
        /// </summary>
        internal static bool Preview(Player player, Inventory inv, ItemDrop.ItemData item, Container chest)
        {
            // Any inventory other than the player's counts as a chest and must be the one
            // currently open.
            bool fromChest = inv != player.GetInventory();
            if (fromChest && (!chest || chest.GetInventory() != inv)) return true;

            CraftingStation station = player.GetCurrentCraftingStation();
            Recipe recipe = ObjectDB.instance.GetRecipe(item);
            // Evaluated now and again in Valid at confirmation. A chest must still be the open
            // one, owned by the player and pass a private-area access check. If a station was in
            // use at preview, the player must still be at that station, within its use distance,
            // with a matching recipe. Without one, only admins or the host may proceed while the
            // admin restriction is on.
            bool AtAllowedPlace() => (!fromChest
                    || chest && openChest(InventoryGui.instance) == chest && chest.IsOwner()
                        && PrivateArea.CheckAccess(chest.transform.position, 0f, false, false))
                && (station
                    ? player.GetCurrentCraftingStation() == station && Matches(station, recipe, item.m_quality)
                        && Vector3.Distance(station.transform.position, player.transform.position) <= station.m_useDistance
                    : !adminOnly.Value || ZNet.instance && ZNet.instance.LocalPlayerIsAdminOrHost());

            if (!AtAllowedPlace())
            {
                player.Message(MessageHud.MessageType.Center, "Use the matching crafting station to reclaim this item.");
                return false;
            }
            // Adds liveness, an open inventory GUI, the item's presence in inv and the protection
            // rules to the place check.
            bool Valid()
                => player && player == Player.m_localPlayer && !player.IsDead() && InventoryGui.IsVisible()
                    && AtAllowedPlace() && inv.ContainsItem(item) && !Protected(item);
            if (!Valid())
            {
                player.Message(MessageHud.MessageType.Center, "Equipped, quest and custom-data items are protected.");
                return false;
            }

            // A batch applies only to a recipe that needs all its ingredients and yields a
            // positive amount. For a recipe yielding 10, the stack must hold 10 and 10 are
            // consumed; otherwise count is one.
            bool recipeBatch = recipe && !recipe.m_requireOnlyOneIngredient && recipe.m_amount > 0;
            int count = recipeBatch ? recipe.m_amount : 1;
            if (item.m_stack < count)
            {
                player.Message(MessageHud.MessageType.Center, "A full recipe batch is needed to reclaim materials.");
                return false;
            }
            int quality = item.m_quality;
            List<ItemDrop.ItemData> outputs = new List<ItemDrop.ItemData>();
            bool magic = Magic(item);
            string originalMagic = magic ? item.m_customData[MagicKey] : null;
            int rate = station ? stationRate.Value : recovery.Value;
            void Add(ItemDrop ingredient, int total)
            {
                // Multiplying in long keeps large totals from overflowing before the division. The
                // result truncates, so a total of 5 at 50 percent returns 2.
                int remaining = (int)((long)total * rate / 100);
                // At a station, a non-stacking reclaimed item with a positive rate returns at
                // least one of each ingredient, so a total of 1 at 50 percent gives 1 instead of
                // 0.
                if (station && rate > 0 && total > 0 && item.m_shared.m_maxStackSize == 1)
                    remaining = Math.Max(1, remaining);
                // Splits the amount into stacks no larger than the ingredient's maximum, so 120
                // with a maximum of 50 gives 50, 50 and 20. Each stack copies the source's cheated
                // flag.
                while (remaining > 0)
                {
                    ItemDrop.ItemData clone = ingredient.m_itemData.Clone();
                    clone.m_dropPrefab = ingredient.gameObject;
                    clone.m_stack = Math.Min(remaining, clone.m_shared.m_maxStackSize);
                    clone.m_cheated = item.m_cheated;
                    remaining -= clone.m_stack;
                    outputs.Add(clone);
                }
            }
            if (recipeBatch)
                foreach (Piece.Requirement requirement in recipe.m_resources)
                    if (requirement.m_resItem)
                    {
                        int total = 0;
                        // Sums the requirement's amount at every level from 1 through the item's
                        // quality, so a quality-3 item returns the crafting cost plus both upgrade
                        // costs.
                        for (int level = 1; level <= quality; level++) total += requirement.GetAmount(level);
                        Add(requirement.m_resItem, total);
                    }
            if (magic)
            {
                // Epic Loot owns the cost JSON.
                try
                {
                    // Each listed amount is multiplied by count, and checked turns an overflow
                    // into an exception. A null result, unreadable JSON, an empty array, an
                    // unknown prefab or a non-positive amount also throws. The catch then refuses
                    // the whole reclaim and the item stays.
                    rarityOf(item, out int rarity);
                    string costs = enchantCosts(item, rarity);
                    using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(costs)))
                    {
                        var ingredients = (Ingredient[])new DataContractJsonSerializer(typeof(Ingredient[])).ReadObject(stream);
                        if (ingredients == null || ingredients.Length == 0) throw new InvalidDataException();
                        foreach (Ingredient ingredient in ingredients)
                        {
                            GameObject prefab = ObjectDB.instance.GetItemPrefab(ingredient.Item);
                            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                            if (!drop || ingredient.Amount <= 0) throw new InvalidDataException();
                            Add(drop, checked(ingredient.Amount * count));
                        }
                    }
                }
                catch (Exception error)
                {
                    Debug.LogWarning("Hearthwright: cannot preview enchantment refund: " + error.Message);
                    player.Message(MessageHud.MessageType.Center, "Epic Loot enchantment costs unavailable. Item kept.");
                    return false;
                }
            }
            // At a station, an item that yields nothing is refused. Elsewhere the popup proceeds
            // and says nothing will be returned.
            if (station && outputs.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "This item has no recoverable materials here.");
                return false;
            }

            // Outputs are grouped by localized name and split stacks summed, so stacks of 50 and
            // 20 of one material show as 70.
            string summary = outputs.Count == 0 ? "No materials will be returned."
                : string.Join(", ", outputs.GroupBy(Label)
                    .Select(g => $"{g.Sum(x => x.m_stack)} × {g.Key}"));
            UnifiedPopup.Push(new YesNoPopup("Recycle and reclaim",
                $"Consume {count} × {Label(item)}?\n{summary}",
                () => {
                    UnifiedPopup.Pop();
                    // Restate both safety gates after the confirmation delay.
                    if (!Valid()) return;
                    // All-or-none return passes through a sandbox first.
                    if (item.m_stack < count || item.m_quality != quality
                        || (item.m_customData.TryGetValue(MagicKey, out string currentMagic) ? currentMagic : null) != originalMagic) return;
                    // The sandbox gets a clone of every item, with the consumed stack reduced by
                    // count and dropped if empty. Clones of all outputs are then tried there, and
                    // any failure leaves the real inventory untouched.
                    Inventory sandbox = new Inventory("Reclaim preview", null, inv.GetWidth(), inv.GetHeight());
                    foreach (ItemDrop.ItemData kept in inv.GetAllItems())
                    {
                        ItemDrop.ItemData copy = kept.Clone();
                        if (kept == item) copy.m_stack -= count;
                        if (copy.m_stack > 0) sandbox.GetAllItems().Add(copy);
                    }
                    if (outputs.Any(output => !sandbox.AddItem(output.Clone())))
                    { player.Message(MessageHud.MessageType.Center, "Make room for the returned materials."); return; }
                    // Removal happens only after the sandbox succeeded. If it fails, no outputs
                    // are added.
                    if (!inv.RemoveItem(item, count)) return;
                    // Any output that still does not fit is dropped one unit above the player.
                    foreach (ItemDrop.ItemData output in outputs)
                        if (!inv.AddItem(output))
                            ItemDrop.DropItem(output, output.m_stack, player.transform.position + Vector3.up, Quaternion.identity);
                },
                () => UnifiedPopup.Pop(), true, false));
            // Returning false keeps the game's right-click action from also running on this item.
            return false;
        }
    }
}
