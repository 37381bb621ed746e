/*
 * Lets the builder of a supported smelter-type station choose a material priority and enforces it
 * when material is added by hand. Browse builds a sorted list of the station's input materials and
 * opens a picker. The picker's choice is not written locally; it is sent as an RPC, and the
 * handler registered in Ready checks it on the station's owner before storing it in the station's
 * ZDO. Hover adds the stored priority to the station's hover text, and Manual rejects items that
 * are not on the list. An empty stored value means any material is accepted.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using TallaTix.Blacksmithing;
using Splatform;
using UnityEngine;
using UnityEngine.UI;
using static MessageHud;
using CompatibilityLevel = Jotunn.Utils.CompatibilityLevel;
using VersionStrictness = Jotunn.Utils.VersionStrictness;

namespace TallaTix.Efficiencies;

internal static class FurnaceOrders
{
    /// <summary>
    /// ZDO key that holds the priority string. An empty or absent value means no priority.
    /// </summary>
    private const string Material = "tallatix.furnace.material";
    /// <summary>
    /// RPC name sent to the station's owner. Its handler is registered in Ready.
    /// </summary>
    private const string SetMaterial = "tallatix.furnace.set";

    /// <summary>
    /// Returns "" when no priority has been stored, and every caller treats "" as "any material".
    /// </summary>
    internal static string Selected(ZDO data) => data.GetString(Material, "");

    /// <summary>
    /// Compares the prefab name of the station's game object against a fixed set. Smelters outside
    /// the set are left unchanged by every patch here.
    /// </summary>
    private static bool Supported(Smelter furnace)
    {
        var name = Utils.GetPrefabName(furnace.gameObject);
        return name is "smelter" or "blastfurnace" or "charcoal_kiln"
            or "windmill" or "piece_spinningwheel" or "eitrrefinery";
    }

    /// <summary>
    /// Looks up a conversion by the object name of its input prefab, skipping entries that lack an
    /// input or an output. Returns null when nothing matches.
    /// </summary>
    private static Smelter.ItemConversion? Find(Smelter furnace, string key)
        => furnace.m_conversion.Find(c => c.m_from && c.m_to && c.m_from.gameObject.name == key);

    /// <summary>
    /// Checks run in order: supported station, ward access, a valid view and a player-built piece,
    /// then the builder check. Only the last one tells the player why it failed.
    /// </summary>
    internal static void Browse(Smelter furnace, Player player)
    {
        if (!Supported(furnace)
            || !PrivateArea.CheckAccess(furnace.transform.position))
            return;
        var view = furnace.GetComponent<ZNetView>();
        var piece = furnace.GetComponent<Piece>();
        if (!view || !view.IsValid() || !piece || !piece.IsPlacedByPlayer())
            return;
        if (piece.GetCreator() != player.GetPlayerID())
        {
            player.Message(MessageType.Center, "Only the builder can set the furnace priority.");
            return;
        }
        // Each choice's key is the input prefab name, which is the value that gets stored. The
        // localized labels are used only for display and for the culture-aware sort.
        var choices = furnace.m_conversion
            .Where(c => c.m_from && c.m_to)
            .Select(c => new RecipeChoice(c.m_from.gameObject.name,
                Localization.instance.Localize(c.m_from.m_itemData.m_shared.m_name),
                Localization.instance.Localize(c.m_to.m_itemData.m_shared.m_name),
                c.m_from.m_itemData.GetIcon()))
            .OrderBy(c => c.Label, StringComparer.CurrentCulture)
            .ToArray();
        // The condition lambda checks that the view is still valid and the player is still the
        // builder. The chosen key goes through the RPC so that only the ZDO owner writes it.
        RecipePicker.Open(furnace, player, Localization.instance.Localize(furnace.m_name),
            choices, Selected(view.GetZDO()),
            () => view.IsValid()
                && piece.GetCreator() == player.GetPlayerID(),
            key => view.InvokeRPC(SetMaterial, key));
    }

    /// <summary>
    /// Registers the priority RPC on each supported station's view when the station wakes.
    /// </summary>
    [HarmonyPatch(typeof(Smelter), nameof(Smelter.Awake))]
    private static class Ready
    {
        private static void Postfix(Smelter __instance, ZNetView ___m_nview)
        {
            if (!___m_nview || !___m_nview.IsValid() || !Supported(__instance))
                return;
            var piece = __instance.GetComponent<Piece>();
            if (!piece)
                return;
            ___m_nview.Register<string>(SetMaterial,
                (sender, key) =>
                {
                    // Only the ZDO owner writes, so copies on other peers ignore the request.
                    if (!___m_nview.IsValid() || !___m_nview.IsOwner()
                        || !piece.IsPlacedByPlayer())
                        return;
                    // The request counts only if the builder's player object is loaded here, its
                    // ZDO is owned by the sending peer, and the builder stands within 10 m of the
                    // station. Anything else is dropped.
                    var builder = Player.GetPlayer(piece.GetCreator());
                    var builderView = builder
                        ? builder.GetComponent<ZNetView>() : null;
                    if (!builderView || !builderView.IsValid()
                        || builderView.GetZDO().GetOwner() != sender
                        || Vector3.Distance(builder.transform.position,
                            piece.transform.position) > 10f)
                        return;
                    // Stores the key only if StationPriority.Valid accepts it. The predicate it
                    // receives reports whether a name matches one of this station's conversions.
                    if (StationPriority.Valid(key,
                        item => Find(__instance, item) != null))
                        ___m_nview.GetZDO().Set(Material, key);
                });
        }
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnHoverAddOre))]
    private static class Hover
    {
        private static void Postfix(Smelter __instance, ZNetView ___m_nview,
            ref string __result)
        {
            if (!Supported(__instance) || !___m_nview || !___m_nview.IsValid())
                return;
            // Each key is shown by its localized item name. A key that no longer matches a
            // conversion is shown as the raw key.
            var selected = Selected(___m_nview.GetZDO());
            var materials = StationPriority.Read(selected)
                .Select(key => Find(__instance, key) is { } c
                    ? Localization.instance.Localize(c.m_from.m_itemData.m_shared.m_name)
                    : key);
            __result += "\nMaterial priority · "
                + (selected == "" ? "Any material" : string.Join(" → ", materials))
                + " · " + RecipePicker.OpenKey() + " to choose";
        }
    }

    /// <summary>
    /// Returning true lets the game's OnAddOre run. Returning false with __result false skips it
    /// and reports failure.
    /// </summary>
    [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddOre))]
    private static class Manual
    {
        private static bool Prefix(ZNetView ___m_nview, Humanoid user,
            ref ItemDrop.ItemData item, ref bool __result)
        {
            if (!___m_nview || !___m_nview.IsValid())
                return true;
            var selected = Selected(___m_nview.GetZDO());
            if (selected == "")
                return true;
            var priority = StationPriority.Read(selected);
            // With no item given, the first priority material found in the user's inventory is
            // chosen. This follows list order, not inventory order.
            if (item == null)
            {
                foreach (var material in priority)
                    if ((item = user.GetInventory().GetAllItems().Find(i =>
                            i.m_dropPrefab && i.m_dropPrefab.name == material)) != null)
                        break;
            }
            // Rejects the item when nothing matched or when its prefab name is missing from the
            // list.
            if (item == null || !item.m_dropPrefab
                || Array.IndexOf(priority, item.m_dropPrefab.name) < 0)
            {
                user.Message(MessageType.Center,
                    "This furnace only accepts materials on its priority list.");
                __result = false;
                return false;
            }
            return true;
        }
    }
}
