// Stand-in for the game's station, chest and ward prefabs and the ores, fuels and products they
// take and make: smelter and kiln, the oven and the FrostFoundry (cooking stations), fires,
// a wooden chest and a ward.
using System.Collections.Generic;
using UnityEngine;

public static partial class StandInGame
{
    private static IEnumerable<GameObject> StationPrefabs()
    {
        var items = new Dictionary<string, ItemDrop>();
        foreach (string name in new[] { "CopperOre", "Copper", "Coal", "FineWood", "RoundLog", "IronScrap", "Iron", "Slag", "BreadDough", "Bread" })
        {
            GameObject item = Item(name, "$item_" + name.ToLowerInvariant(), 50);
            items[name] = item.GetComponent<ItemDrop>();
            yield return item;
        }
        items["Wood"] = ZNetScene.instance.GetPrefab("Wood").GetComponent<ItemDrop>();

        GameObject smelter = Prefab("smelter", typeof(ZNetView), typeof(Piece), typeof(Smelter));
        smelter.GetComponent<Smelter>().m_fuelItem = items["Coal"];
        smelter.GetComponent<Smelter>().m_conversion.Add(new Smelter.ItemConversion { m_from = items["CopperOre"], m_to = items["Copper"] });
        yield return smelter;

        GameObject kiln = Prefab("kiln", typeof(ZNetView), typeof(Piece), typeof(Smelter));
        foreach (string wood in new[] { "Wood", "FineWood", "RoundLog" })
            kiln.GetComponent<Smelter>().m_conversion.Add(new Smelter.ItemConversion { m_from = items[wood], m_to = items["Coal"] });
        yield return kiln;

        GameObject oven = Prefab("piece_oven", typeof(ZNetView), typeof(Piece), typeof(CookingStation));
        CookingStation baking = oven.GetComponent<CookingStation>();
        baking.m_useFuel = true;
        baking.m_fuelItem = items["Wood"];
        baking.m_slots = new[] { Slot(oven, 0) };
        baking.m_conversion.Add(new CookingStation.ItemConversion { m_from = items["BreadDough"], m_to = items["Bread"] });
        yield return oven;

        GameObject foundry = Prefab("piece_FrostFoundry", typeof(ZNetView), typeof(Piece), typeof(CookingStation));
        CookingStation forging = foundry.GetComponent<CookingStation>();
        forging.m_slots = new[] { Slot(foundry, 0), Slot(foundry, 1) };
        forging.m_conversion.Add(new CookingStation.ItemConversion { m_from = items["IronScrap"], m_to = items["Iron"] });
        forging.m_canOvercookItems = true;
        forging.m_overCookedItem = items["Slag"];
        yield return foundry;

        foreach (string name in new[] { "fire_pit", "fire_pit_iron", "hearth" })
        {
            GameObject fire = Prefab(name, typeof(ZNetView), typeof(Piece), typeof(Fireplace));
            fire.GetComponent<Fireplace>().m_fuelItem = items["Wood"];
            yield return fire;
        }

        yield return Prefab("piece_chest_wood", typeof(ZNetView), typeof(Piece), typeof(Container));
        yield return Prefab("guard_stone", typeof(ZNetView), typeof(Piece), typeof(PrivateArea));
    }

    private static Transform Slot(GameObject station, int index)
    {
        var slot = new GameObject("slot" + index);
        slot.transform.SetParent(station.transform, false);
        slot.transform.localPosition = new Vector3(0.3f * index, 1f, 0f);
        return slot.transform;
    }
}
