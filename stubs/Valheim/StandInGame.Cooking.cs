// Stand-in prefabs for cooking and brewing: the cauldron, the food preparation table and the mead
// ketill (crafting stations, with the game's recipes for them in the object store), the cooking
// stations over a fire (meat cooks, then burns to coal), the fermenter (a mead base ages into
// mead) and the food they take and make (the oven is in StandInGame.Stations.cs).
using System.Collections.Generic;
using UnityEngine;

public static partial class StandInGame
{
    private static IEnumerable<GameObject> CookingPrefabs()
    {
        var items = new Dictionary<string, ItemDrop>();
        foreach (string name in new[] { "RawMeat", "CookedMeat", "QueensJam", "BarleyFlour", "MeadBaseHealthMinor", "MeadHealthMinor" })
        {
            GameObject item = WithIcon(Item(name, "$item_" + name.ToLowerInvariant(), 50));
            items[name] = item.GetComponent<ItemDrop>();
            yield return item;
        }
        ItemDrop Known(string name) => items.TryGetValue(name, out ItemDrop item) ? item : ZNetScene.instance.GetPrefab(name).GetComponent<ItemDrop>();

        foreach (var (station, name, product, amount, ingredients) in new[] {
                     ("piece_cauldron", "$piece_cauldron", "QueensJam", 2, new[] { ("Raspberry", 2), ("Blueberries", 2) }),
                     ("piece_preptable", "$piece_preptable", "BreadDough", 1, new[] { ("BarleyFlour", 2) }),
                     ("piece_MeadCauldron", "$piece_meadcauldron", "MeadBaseHealthMinor", 1, new[] { ("Honey", 1), ("Blueberries", 2) }) })
        {
            GameObject go = Station(station, name, typeof(CraftingStation));
            go.GetComponent<CraftingStation>().m_name = name;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + product;
            recipe.m_item = Known(product);
            recipe.m_amount = amount;
            recipe.m_craftingStation = go.GetComponent<CraftingStation>();
            recipe.m_resources = System.Array.ConvertAll(ingredients, i => new Piece.Requirement { m_resItem = Known(i.Item1), m_amount = i.Item2 });
            ObjectDB.instance.m_recipes.Add(recipe);
            yield return go;
        }

        foreach (var (name, slots) in new[] { ("piece_cookingstation", 2), ("piece_cookingstation_iron", 4) })
        {
            GameObject go = Station(name, "$piece_cookingstation", typeof(CookingStation));
            CookingStation cooking = go.GetComponent<CookingStation>();
            cooking.m_slots = new Transform[slots];
            for (int i = 0; i < slots; i++) cooking.m_slots[i] = Slot(go, i);
            cooking.m_overCookedItem = Known("Coal");
            cooking.m_conversion.Add(new CookingStation.ItemConversion { m_from = items["RawMeat"], m_to = items["CookedMeat"], m_cookTime = 20f });
            yield return go;
        }

        GameObject fermenter = Station("fermenter", "$piece_fermenter", typeof(Fermenter));
        fermenter.GetComponent<Fermenter>().m_fermentationDuration = 60f;
        fermenter.GetComponent<Fermenter>().m_conversion.Add(new Fermenter.ItemConversion { m_from = items["MeadBaseHealthMinor"], m_to = items["MeadHealthMinor"], m_producedItems = 4 });
        yield return fermenter;
    }
}
