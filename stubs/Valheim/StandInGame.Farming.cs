// Stand-in prefabs for farming and the wild: the sign, the wooden beam (two wood; its model a
// mesh), the cultivator and its build menu (cultivating the ground, the carrot sapling that grows
// into a carrot to pick), the beech sapling (a template here), and the wild plants with what they
// give: berry bushes (only their berries can be hit) and forage that regrow after picking, trees,
// and bushes.
using System.Collections.Generic;
using UnityEngine;

public static partial class StandInGame
{
    private static IEnumerable<GameObject> FarmingPrefabs()
    {
        yield return PiecePrefab("sign", "$piece_sign", typeof(Sign));
        GameObject beam = PiecePrefab("wood_beam", "$piece_woodbeam", typeof(WearNTear));
        beam.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = ZNetScene.instance.GetPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 2 } };
        GameObject model = Child(beam, "new", Vector3.zero, typeof(MeshFilter), typeof(MeshRenderer));
        // The beam's mesh has bounds but no vertices, so it draws nothing, unlike the game's
        // modelled beam.
        model.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = "wood_beam", bounds = new Bounds(Vector3.zero, new Vector3(0.2f, 0.2f, 2f)) };
        model.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        beam.GetComponent<WearNTear>().m_new = model;
        beam.GetComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 2f);
        yield return beam;

        var items = new Dictionary<string, GameObject> { ["Wood"] = ZNetScene.instance.GetPrefab("Wood") };
        foreach (string name in new[] { "Carrot", "CarrotSeeds", "BeechSeeds", "Raspberry", "Blueberries", "Cloudberry", "Lingonberry", "Dandelion", "Thistle",
                     "Fiddleheadfern", "Mushroom", "MushroomYellow", "MushroomBlue", "MushroomSmokePuff", "AncientSeed", "YggdrasilWood", "Blackwood", "BirchSeeds" })
        {
            items[name] = WithIcon(Item(name, "$item_" + name.ToLowerInvariant(), 50));
            yield return items[name];
        }

        GameObject carrot = Wild("Pickable_Carrot", items["Carrot"], 0f);
        yield return carrot;
        GameObject table = Prefab("_CultivatorPieceTable", typeof(PieceTable));
        GameObject cultivator = Item("Cultivator", "$item_cultivator", 1, ItemDrop.ItemData.ItemType.Tool);
        cultivator.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table.GetComponent<PieceTable>();
        GameObject cultivate = Prefab("cultivate_v2", typeof(Piece), typeof(TerrainOp));
        cultivate.GetComponent<Piece>().m_name = "$piece_cultivate";
        cultivate.GetComponent<TerrainOp>().m_settings = new TerrainOp.Settings { m_paintCleared = true, m_paintType = TerrainModifier.PaintType.Cultivate };
        GameObject sapling = Sapling("sapling_carrot", "$piece_sapling_carrot", items["CarrotSeeds"], carrot);
        sapling.GetComponent<Plant>().m_needCultivatedGround = sapling.GetComponent<Piece>().m_cultivatedGroundOnly = true;
        table.GetComponent<PieceTable>().m_pieces.AddRange(new[] { cultivate, sapling });
        yield return table;
        yield return cultivator;
        yield return cultivate;
        yield return sapling;

        foreach (var (name, item, minutes) in new[] { ("RaspberryBush", "Raspberry", 300f), ("BlueberryBush", "Blueberries", 300f), ("CloudberryBush", "Cloudberry", 300f),
                     ("LingonberryBush", "Lingonberry", 300f), ("Pickable_Dandelion", "Dandelion", 240f), ("Pickable_Thistle", "Thistle", 240f),
                     ("Pickable_Fiddlehead", "Fiddleheadfern", 240f), ("Pickable_Mushroom", "Mushroom", 240f), ("Pickable_Mushroom_yellow", "MushroomYellow", 240f),
                     ("Pickable_Mushroom_blue", "MushroomBlue", 240f), ("Pickable_SmokePuff", "MushroomSmokePuff", 240f) })
            yield return Wild(name, items[item], minutes);
        // Trees here carry only a collider and a TreeBase with no field set, so they have none of
        // the health, drops or log prefabs that the game's trees hold.
        foreach (string name in new[] { "SwampTree1", "YggaShoot1", "AshlandsTree1", "Birch1_aut" })
            yield return Prefab(name, typeof(ZNetView), typeof(BoxCollider), typeof(TreeBase));
        foreach (string name in new[] { "Bush01", "Bush01_heath", "Bush01_deepnorth", "shrub_2", "shrub_2_heath", "FernAshlands" })
            yield return Prefab(name, typeof(ZNetView), typeof(BoxCollider));
        // With no grown prefab, this sapling grows into nothing, while the game's beech sapling
        // grows into a beech tree.
        yield return Sapling("Beech_Sapling", "$prop_beech_sapling", items["BeechSeeds"], null);

        GameObject Sapling(string name, string pieceName, GameObject seed, GameObject grown)
        {
            GameObject go = Prefab(name, typeof(ZNetView), typeof(Piece), typeof(Plant));
            go.GetComponent<Piece>().m_name = go.GetComponent<Plant>().m_name = pieceName;
            go.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = seed.GetComponent<ItemDrop>(), m_amount = 1, m_recover = false } };
            go.GetComponent<Plant>().m_grownPrefabs = grown ? new[] { grown } : new GameObject[0];
            go.GetComponent<Plant>().m_growRadius = 0.5f;
            return go;
        }

        GameObject Wild(string name, GameObject item, float respawnMinutes)
        {
            GameObject go = Prefab(name, typeof(ZNetView), typeof(Pickable));
            Pickable pickable = go.GetComponent<Pickable>();
            pickable.m_itemPrefab = item;
            pickable.m_respawnTimeMinutes = respawnMinutes;
            pickable.m_harvestStat = PlayerStatType.PickableItem;
            if (!name.EndsWith("Bush")) go.AddComponent<BoxCollider>().size = Vector3.one * 0.4f;
            else pickable.m_hideWhenPicked = Child(go, "berries", Vector3.up * 0.5f, typeof(BoxCollider));
            return go;
        }
    }
}
