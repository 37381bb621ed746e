// Stand-in for the game's station, chest and ward prefabs and the ores, fuels and products they
// take and make (each with its icon): smelter and charcoal kiln, the oven and the FrostFoundry
// (cooking stations), fires and a ward (the wooden chest is in StandInGame.Taming.cs; hives and the
// spinning wheel in StandInGame.Production.cs). Copper ore may not pass a portal.
using System.Collections.Generic;
using UnityEngine;

public static partial class StandInGame
{
    private static IEnumerable<GameObject> StationPrefabs()
    {
        var items = new Dictionary<string, ItemDrop>();
        foreach (string name in new[] { "CopperOre", "Copper", "TinOre", "Tin", "Coal", "FineWood", "RoundLog", "IronScrap", "Iron", "Slag", "BreadDough", "Bread" })
        {
            GameObject item = WithIcon(Item(name, "$item_" + name.ToLowerInvariant(), 50));
            items[name] = item.GetComponent<ItemDrop>();
            yield return item;
        }
        // Only copper ore is marked as not teleportable here; in the game, tin ore, iron scrap and
        // the metals made from them may not pass a portal either.
        items["CopperOre"].m_itemData.m_shared.m_teleportable = false;
        items["Wood"] = ZNetScene.instance.GetPrefab("Wood").GetComponent<ItemDrop>();

        GameObject smelter = Station("smelter", "$piece_smelter", typeof(Smelter));
        smelter.GetComponent<Smelter>().m_fuelItem = items["Coal"];
        smelter.GetComponent<Smelter>().m_conversion.Add(new Smelter.ItemConversion { m_from = items["CopperOre"], m_to = items["Copper"] });
        smelter.GetComponent<Smelter>().m_conversion.Add(new Smelter.ItemConversion { m_from = items["TinOre"], m_to = items["Tin"] });
        yield return smelter;

        GameObject kiln = Station("charcoal_kiln", "$piece_charcoalkiln", typeof(Smelter));
        kiln.GetComponent<Smelter>().m_name = "$piece_charcoalkiln";
        kiln.GetComponent<Smelter>().m_maxFuel = 0;
        kiln.GetComponent<Smelter>().m_secPerProduct = 15f;
        foreach (string wood in new[] { "Wood", "FineWood", "RoundLog" })
            kiln.GetComponent<Smelter>().m_conversion.Add(new Smelter.ItemConversion { m_from = items[wood], m_to = items["Coal"] });
        yield return kiln;

        GameObject oven = Station("piece_oven", "$piece_oven", typeof(CookingStation));
        CookingStation baking = oven.GetComponent<CookingStation>();
        baking.m_useFuel = true;
        baking.m_requireFire = false;
        baking.m_fuelItem = items["Wood"];
        baking.m_slots = new[] { Slot(oven, 0) };
        baking.m_conversion.Add(new CookingStation.ItemConversion { m_from = items["BreadDough"], m_to = items["Bread"] });
        yield return oven;

        GameObject foundry = Prefab("piece_FrostFoundry", typeof(ZNetView), typeof(Piece), typeof(CookingStation));
        CookingStation forging = foundry.GetComponent<CookingStation>();
        forging.m_slots = new[] { Slot(foundry, 0), Slot(foundry, 1) };
        forging.m_conversion.Add(new CookingStation.ItemConversion { m_from = items["IronScrap"], m_to = items["Iron"] });
        forging.m_requireFire = false;
        forging.m_canOvercookItems = true;
        forging.m_overCookedItem = items["Slag"];
        yield return foundry;

        foreach (string name in new[] { "fire_pit", "fire_pit_iron", "hearth" })
        {
            GameObject fire = Prefab(name, typeof(ZNetView), typeof(BoxCollider), typeof(Piece), typeof(Fireplace));
            fire.GetComponent<Fireplace>().m_fuelItem = items["Wood"];
            yield return fire;
        }

        yield return Prefab("guard_stone", typeof(ZNetView), typeof(Piece), typeof(PrivateArea));
    }

    private static GameObject WithIcon(GameObject item)
    {
        // Every icon is a blank 64 by 64 texture named after the item, not item art.
        item.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(64, 64) { name = item.name }, new Rect(0, 0, 64, 64), Vector2.one * 0.5f) };
        return item;
    }

    private static Transform Slot(GameObject station, int index)
    {
        var slot = new GameObject("slot" + index);
        slot.transform.SetParent(station.transform, false);
        slot.transform.localPosition = new Vector3(0.3f * index, 1f, 0f);
        return slot.transform;
    }
}
