// Stand-in for the Pet Pantry mod: its hunger patch lets a hungry tame animal eat one of its foods
// from a container within 10 m, after which it is no longer hungry.
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PetPantry
{
    [BepInPlugin("Azumatt.PetPantry", "PetPantry", "1.0.0")]
    public class PetPantryPlugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony(Info.Metadata.GUID).PatchAll(typeof(PetPantryPlugin).Assembly);
    }
}

namespace PetPantry.Patches
{
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.IsHungry))]
    public static class Tameable_IsHungry_Patch
    {
        public const float Range = 10f;

        public static void Postfix(Tameable __instance, ref bool __result)
        {
            if (!__result || !__instance.IsTamed() || !__instance.m_monsterAI || !__instance.m_nview.IsOwner()) return;
            foreach (Container chest in Object.FindObjectsOfType<Container>().Where(c => Vector3.Distance(c.transform.position, __instance.transform.position) <= Range))
                foreach (ItemDrop food in __instance.m_monsterAI.m_consumeItems)
                {
                    ItemDrop.ItemData stored = chest.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_name == food.m_itemData.m_shared.m_name);
                    if (stored == null) continue;
                    chest.GetInventory().RemoveItem(stored, 1);
                    __instance.OnConsumedItem(food);
                    __result = false;
                    return;
                }
        }
    }
}
