using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace LeashMe;

/// <summary>
/// The pack saddle. Used on a tamed Lox it is put on, and the Lox carries a cargo crate that only
/// the player who put the saddle on can open.
/// </summary>
internal static class PackSaddleItem
{
    public const string PrefabName = "LeashMe_PackSaddle";

    public static void Register()
    {
        PrefabManager.OnVanillaPrefabsAvailable += AddItem;
    }

    private static void AddItem()
    {
        ItemManager.Instance.AddItem(new CustomItem(PrefabName, "SaddleLox", new ItemConfig
        {
            Name = "$leashme_packsaddle",
            Description = "$leashme_packsaddle_desc",
            Requirements = [new RequirementConfig("LeatherScraps", 10, 0, true), new RequirementConfig("Wood", 10, 0, true)]
        }));
        PrefabManager.OnVanillaPrefabsAvailable -= AddItem;
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.UseItem))]
    private static class PutOn
    {
        private static bool Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            if (!item.m_dropPrefab || item.m_dropPrefab.name != PrefabName || user is not Player player)
                return true;
            if (Utils.GetPrefabName(__instance.gameObject) != "Lox" || !__instance.IsTamed() ||
                PackSaddleCrate.IsSaddled(__instance))
                return true;
            player.GetInventory().RemoveItem(item, 1);
            PackSaddleCrate.Spawn(__instance, player);
            player.Message(MessageHud.MessageType.Center, __instance.GetHoverName() + " $leashme_packsaddle_ready");
            __result = true;
            return false;
        }
    }
}
