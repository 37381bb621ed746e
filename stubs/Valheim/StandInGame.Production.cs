// Stand-in prefabs for production and storage: hive and nest with honey and feathers, the
// smelter, charcoal kiln, spinning wheel and oven with their ores, fuels and products.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class StandInGame
{
    private static IEnumerable<GameObject> ProductionPrefabs()
    {
        var items = new Dictionary<string, GameObject>();
        foreach (var (name, shared, stack) in new[] { ("Honey", "$item_honey", 50), ("Feathers", "$item_feathers", 50), ("CopperOre", "$item_copperore", 30),
                     ("Copper", "$item_copper", 30), ("TinOre", "$item_tinore", 30), ("Tin", "$item_tin", 30), ("Coal", "$item_coal", 50),
                     ("Flax", "$item_flax", 50), ("LinenThread", "$item_linenthread", 50), ("Iron", "$item_iron", 30) })
        {
            items[name] = Item(name, shared, stack);
            items[name].GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(64, 64) { name = name }, new Rect(0, 0, 64, 64), Vector2.one * 0.5f) };
            yield return items[name];
        }

        GameObject hive = Station("piece_beehive", "$piece_beehive", typeof(Beehive));
        hive.GetComponent<Beehive>().m_honeyItem = items["Honey"].GetComponent<ItemDrop>();
        yield return hive;
        GameObject nest = Station("piece_chicken_nest", "$piece_nest", typeof(Beehive));
        nest.GetComponent<Beehive>().m_honeyItem = items["Feathers"].GetComponent<ItemDrop>();
        yield return nest;

        yield return Furnace("smelter", "$piece_smelter", items["Coal"], ("CopperOre", "Copper"), ("TinOre", "Tin"));
        GameObject kiln = Furnace("charcoal_kiln", "$piece_charcoalkiln", null, ("Wood", "Coal"));
        kiln.GetComponent<Smelter>().m_secPerProduct = 15f;
        yield return kiln;
        yield return Furnace("piece_spinningwheel", "$piece_spinningwheel", null, ("Flax", "LinenThread"));

        GameObject oven = Station("piece_oven", "$piece_oven", typeof(CookingStation));
        var cooking = oven.GetComponent<CookingStation>();
        cooking.m_useFuel = true;
        cooking.m_requireFire = false;
        cooking.m_fuelItem = ZNetScene.instance.GetPrefab("Wood").GetComponent<ItemDrop>();
        cooking.m_slots = new[] { oven.transform };
        yield return oven;


        GameObject Furnace(string name, string pieceName, GameObject fuel, params (string from, string to)[] conversions)
        {
            GameObject go = Station(name, pieceName, typeof(Smelter));
            var smelter = go.GetComponent<Smelter>();
            smelter.m_name = pieceName;
            smelter.m_fuelItem = fuel ? fuel.GetComponent<ItemDrop>() : null;
            if (!fuel) smelter.m_maxFuel = 0;
            foreach (var (from, to) in conversions)
                smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ZNetScene.instance.GetPrefab(from).GetComponent<ItemDrop>(), m_to = items[to].GetComponent<ItemDrop>() });
            return go;
        }
    }

    private static GameObject Station(string name, string pieceName, System.Type station)
    {
        GameObject go = Prefab(name, typeof(ZNetView), typeof(BoxCollider), typeof(Piece), station);
        go.GetComponent<Piece>().m_name = pieceName;
        return go;
    }
}
