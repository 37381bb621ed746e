using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace LeashMe;

/// <summary>
/// The leash, held in the off-hand. Its quality is its strength: it leads animals whose level (their
/// stars plus one) is no higher than its quality. Others see that a player holds it by the left
/// item in the player's ZDO.
/// </summary>
internal static class LeashItem
{
    public const string PrefabName = "LeashMe_Leash";
    public const int MaxAnimals = 5;
    private static readonly int PrefabHash = PrefabName.GetStableHashCode();

    public static void Register()
    {
        PrefabManager.OnVanillaPrefabsAvailable += AddItem;
    }

    private static void AddItem()
    {
        var leash = new CustomItem(PrefabName, "Club", new ItemConfig
        {
            Name = "$leashme_leash",
            Description = "$leashme_leash_desc",
            Requirements = [new RequirementConfig("LeatherScraps", 4, 4, true)]
        });
        var shared = leash.ItemDrop.m_itemData.m_shared;
        // A shield's type puts it in the off-hand.
        shared.m_itemType = ItemDrop.ItemData.ItemType.Shield;
        shared.m_maxQuality = 3;
        ItemManager.Instance.AddItem(leash);
        PrefabManager.OnVanillaPrefabsAvailable -= AddItem;
    }

    public static bool IsHeld(ZDO zdo)
    {
        return zdo.GetInt(ZDOVars.s_leftItem) == PrefabHash;
    }

    /// <summary>The leash in the player's off-hand, or null.</summary>
    public static ItemDrop.ItemData GetHeld(Player player)
    {
        var item = player.GetLeftItem();
        return item != null && item.m_dropPrefab && item.m_dropPrefab.name == PrefabName ? item : null;
    }

    public static bool IsStrongEnough(ItemDrop.ItemData leash, Tameable tameable)
    {
        return leash.m_quality >= tameable.m_character.GetLevel();
    }
}
