/*
 * Sorts items into named storage groups and ranks how well a container suits an incoming item.
 * Group checks weapons first, then the enchanting table and shard stones, and finally falls back
 * on item type and prefab name. Priority returns 0 for a matching stack with room, 1 for the same
 * prefab without room, 2 for a container whose items all share the item's group, 3 for an empty
 * container and -1 otherwise.
 */
using System;
using System.Collections.Generic;

namespace TallaTix.Efficiencies
{
  internal static class StorageCategory
  {
    private static readonly HashSet<string> metals = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
      "Copper", "Tin", "Iron", "Silver", "BlackMetal", "Bronze",
      "Flametal", "FlametalNew", "IronScrap", "CopperScrap", "BlackMetalScrap"
    };

    /// <summary>
    /// Six prefixes for each of six rarities give 36 entries, matched without regard to case.
    /// </summary>
    private static readonly Dictionary<string, string> epicMaterials = BuildEpicMaterials();

    private static Dictionary<string, string> BuildEpicMaterials()
    {
      var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      foreach (var rarity in new[] { "Magic", "Rare", "Epic", "Legendary", "Mythic", "Ancient" })
      {
        result.Add("Runestone" + rarity, "runestones");
        result.Add("EtchedRunestone" + rarity, "runestones");
        result.Add("Dust" + rarity, "enchanting dust");
        result.Add("Essence" + rarity, "enchanting essence");
        result.Add("Reagent" + rarity, "enchanting reagents");
        result.Add("Shard" + rarity, "enchanting shards");
      }
      return result;
    }

    private static string Group(ItemDrop.ItemData item)
    {
      var type = item.m_shared.m_itemType;
      // Items without a drop prefab get an empty name, so only the type-based rules can match
      // them.
      string prefab = item.m_dropPrefab ? item.m_dropPrefab.name : "";
      // Weapons are grouped before any name rule is checked.
      if (type is ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) return "weapons";
      if (epicMaterials.TryGetValue(prefab, out string epicGroup)) return epicGroup;
      if (prefab.EndsWith("_ShardStone", StringComparison.OrdinalIgnoreCase)) return "shard stones";
      return type switch
      {
        ItemDrop.ItemData.ItemType.Material => metals.Contains(prefab) || prefab.EndsWith("Ore", StringComparison.OrdinalIgnoreCase) || prefab == "FlametalOreNew" ? "metals" : prefab is "Wood" or "FineWood" or "RoundLog" or "ElderBark" or "YggdrasilWood" or "Blackwood" ? "wood" : prefab is "Stone" or "Flint" or "Obsidian" or "BlackMarble" or "Grausten" ? "stone" : prefab.EndsWith("Seeds", StringComparison.OrdinalIgnoreCase) ? "seeds" : "materials",
        ItemDrop.ItemData.ItemType.Consumable => item.m_shared.m_food > 0 || item.m_shared.m_foodStamina > 0 || item.m_shared.m_foodEitr > 0 ? "food" : "consumables",
        ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Hands or ItemDrop.ItemData.ItemType.Shoulder => "armor",
        ItemDrop.ItemData.ItemType.Ammo or ItemDrop.ItemData.ItemType.AmmoNonEquipable => "ammo",
        _ => type.ToString()
      };
    }

    internal static bool Uniform(Inventory inv, ItemDrop.ItemData item)
    {
      string group = Group(item);
      // An empty inventory counts as uniform, since TrueForAll holds on an empty list.
      return inv.GetAllItems().TrueForAll(i => Group(i) == group);
    }

    internal static int Priority(Inventory inv, ItemDrop.ItemData item)
    {
      if (inv.GetAllItems().Count == 0) return 3;
      bool sameItem = false;
      foreach (var stored in inv.GetAllItems())
      {
        if (stored.m_dropPrefab != item.m_dropPrefab) continue;
        sameItem = true;
        // A partial stack also has to pass Logistics.Compatible before it counts as the best
        // match.
        if (stored.m_stack < stored.m_shared.m_maxStackSize && Logistics.Compatible(stored, item)) return 0;
      }
      if (sameItem) return 1;
      return Uniform(inv, item) ? 2 : -1;
    }
  }
}
