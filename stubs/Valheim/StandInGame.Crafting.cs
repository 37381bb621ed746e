// Stand-in for crafting and guardian powers: the workbench's reach (the workbench is in
// StandInGame.World.cs), wood arrows (twenty from eight wood at the workbench) with their recipe,
// and the guardian powers of Eikthyr, the Elder, Bonemass and Moder (Moder's brings a tailwind).
using System.Collections.Generic;
using UnityEngine;

public static partial class StandInGame
{
    private static IEnumerable<GameObject> CraftingPrefabs()
    {
        GameObject bench = ZNetScene.instance.GetPrefab("piece_workbench");
        bench.GetComponent<CraftingStation>().m_useDistance = 3f;
        GameObject arrows = WithIcon(Item("ArrowWood", "$item_arrow_wood", 100, ItemDrop.ItemData.ItemType.Ammo, 0.1f));
        yield return arrows;

        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_ArrowWood";
        recipe.m_item = arrows.GetComponent<ItemDrop>();
        recipe.m_amount = 20;
        recipe.m_craftingStation = bench.GetComponent<CraftingStation>();
        recipe.m_resources = new[] { new Piece.Requirement { m_resItem = ZNetScene.instance.GetPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 8 } };
        ObjectDB.instance.m_recipes.Add(recipe);

        foreach (string boss in new[] { "Eikthyr", "TheElder", "Bonemass", "Moder" })
        {
            var power = ScriptableObject.CreateInstance<SE_Stats>();
            power.name = "GP_" + boss;
            power.m_name = "$se_" + boss.ToLowerInvariant() + "_name";
            power.m_ttl = 300f;
            if (boss == "Moder") power.m_attributes = StatusEffect.StatusAttribute.TailWind;
            ObjectDB.instance.m_StatusEffects.Add(power);
        }
    }
}
