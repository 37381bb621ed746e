// Stand-in prefabs for taming, building and travel: tameable animals (the Lox with a saddle), the
// hammer and its build menu, a pole, a chest, and the items and materials they take (the portal is
// in StandInGame.Boats.cs).
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class StandInGame
{
    private static IEnumerable<GameObject> TamingPrefabs()
    {
        yield return Animal("Wolf", 0.5f, 1.2f);
        GameObject lox = Animal("Lox", 1.5f, 3f);
        var saddle = new GameObject("saddle");
        saddle.transform.SetParent(lox.transform, false);
        saddle.AddComponent<Saddle>();
        yield return lox;

        GameObject table = Prefab("_HammerPieceTable", typeof(PieceTable));
        GameObject hammer = Item("Hammer", "$item_hammer", 1, ItemDrop.ItemData.ItemType.Tool);
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table.GetComponent<PieceTable>();
        yield return table;
        yield return hammer;
        yield return Item("Club", "$item_club", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon);
        yield return Item("SaddleLox", "$item_saddlelox", 1);
        yield return Item("LeatherScraps", "$item_leatherscraps", 50);
        yield return Item("Silver", "$item_silver", 30);
        yield return Item("BlackMetal", "$item_blackmetal", 30);

        yield return PiecePrefab("wood_pole", "$piece_woodpole");
        yield return PiecePrefab("piece_chest_wood", "$piece_chestwood", typeof(Container));
    }

    private static GameObject Animal(string name, float radius, float height)
    {
        // Animals get only a capsule, a name and bare AI and taming parts, so food, taming time,
        // health and speed keep those classes' defaults rather than the game's values for each
        // creature.
        GameObject go = Prefab(name, typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider), typeof(Character), typeof(MonsterAI), typeof(Tameable));
        go.GetComponent<Character>().m_name = name;
        var body = go.GetComponent<CapsuleCollider>();
        body.radius = radius;
        body.height = height;
        body.center = Vector3.up * (height / 2f);
        return go;
    }

    private static GameObject PiecePrefab(string name, string pieceName, params Type[] components)
    {
        GameObject go = Prefab(name, typeof(ZNetView), typeof(BoxCollider), typeof(Piece));
        foreach (Type type in components) go.AddComponent(type);
        go.GetComponent<Piece>().m_name = pieceName;
        return go;
    }
}
