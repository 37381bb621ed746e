// Stand-in prefabs for production and storage: hive and nest with honey and feathers, the
// spinning wheel with flax and thread (the smelter, charcoal kiln and oven, their ores, fuels and
// products are in StandInGame.Stations.cs).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class StandInGame
{
    private static IEnumerable<GameObject> ProductionPrefabs()
    {
        var items = new Dictionary<string, GameObject>();
        foreach (var (name, shared, stack) in new[] { ("Honey", "$item_honey", 50), ("Feathers", "$item_feathers", 50),
                     ("Flax", "$item_flax", 50), ("LinenThread", "$item_linenthread", 50) })
        {
            items[name] = WithIcon(Item(name, shared, stack));
            yield return items[name];
        }

        // Hive and nest have no model and no spawn point, so extracted items drop just in front of
        // the object.
        GameObject hive = Station("piece_beehive", "$piece_beehive", typeof(Beehive));
        hive.GetComponent<Beehive>().m_honeyItem = items["Honey"].GetComponent<ItemDrop>();
        yield return hive;
        GameObject nest = Station("piece_chicken_nest", "$piece_nest", typeof(Beehive));
        nest.GetComponent<Beehive>().m_honeyItem = items["Feathers"].GetComponent<ItemDrop>();
        yield return nest;

        yield return Furnace("piece_spinningwheel", "$piece_spinningwheel", null, ("Flax", "LinenThread"));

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
