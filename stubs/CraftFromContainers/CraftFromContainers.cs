// Stand-in for the CraftFromContainers mod: a recipe's requirements count the items in containers
// within 10 m of the player besides the player's own, for whether it can be made and for the
// "have/need" under each requirement; what the player's own inventory lacks when it is made is
// taken from those containers.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CraftFromContainers
{
    [BepInPlugin("aedenthorn.CraftFromContainers", "Craft From Containers", "1.0.0")]
    public class BepInExPlugin : BaseUnityPlugin
    {
        public const float Range = 10f;

        private void Awake() => new Harmony(Info.Metadata.GUID).PatchAll(typeof(BepInExPlugin).Assembly);

        /// <summary>The player's items of that name and those in containers near them.</summary>
        public static int Have(Player player, string name) => player.GetInventory().CountItems(name) + Near(player).Sum(c => c.GetInventory().CountItems(name));

        private static IEnumerable<Container> Near(Player player) =>
            Object.FindObjectsOfType<Container>().Where(c => Vector3.Distance(c.transform.position, player.transform.position) <= Range);

        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        public static class ConsumeResources_Patch
        {
            public static void Prefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int multiplier)
            {
                foreach (Piece.Requirement r in requirements.Where(r => r.m_resItem))
                {
                    string name = r.m_resItem.m_itemData.m_shared.m_name;
                    int missing = r.GetAmount(qualityLevel) * multiplier - __instance.GetInventory().CountItems(name);
                    foreach (Container container in Near(__instance))
                    {
                        if (missing <= 0) break;
                        int take = Mathf.Min(missing, container.GetInventory().CountItems(name));
                        container.GetInventory().RemoveItem(name, take);
                        missing -= take;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
        public static class HaveRequirementItems_Patch
        {
            public static void Postfix(Player __instance, ref bool __result, Recipe piece, bool discover, int qualityLevel, HashSet<string> ___m_knownMaterial, int amount)
            {
                if (__result || discover) return;
                IEnumerable<Piece.Requirement> needed = piece.m_resources.Where(r => r.m_resItem);
                bool Enough(Piece.Requirement r) => Have(__instance, r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(qualityLevel) * amount;
                __result = piece.m_requireOnlyOneIngredient ? needed.Any(Enough) : needed.All(Enough);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
        public static class InventoryGui_SetupRequirement_Patch
        {
            public static void Postfix(InventoryGui __instance, Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
            {
                TMP_Text text = elementRoot.Find("res_amount")?.GetComponent<TMP_Text>();
                if (!text || req == null || !req.m_resItem) return;
                int have = Have(player, req.m_resItem.m_itemData.m_shared.m_name), need = req.GetAmount(quality) * craftMultiplier;
                text.text = have + "/" + need;
                text.color = have >= need ? Color.white : Color.red;
            }
        }
    }
}
