// Stand-in for the rest of the game's main scene and prefabs: the services of the HUD, map, pause
// menu, chat, weather and events, and the prefabs of creatures, boats, building pieces, rocks,
// graves, spawners and fish.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class StandInGame
{
    private static void AddSceneServices()
    {
        foreach (Type type in new[] { typeof(EnvMan), typeof(RandEventSystem), typeof(Chat), typeof(Hud), typeof(Minimap), typeof(Menu) })
            s_main.AddComponent(type);
    }

    private static IEnumerable<GameObject> WorldPrefabs()
    {
        yield return Prefab("Player_tombstone", typeof(ZNetView), typeof(TombStone));
        yield return Creature("Boar", Character.Faction.AnimalsVeg, typeof(AnimalAI));
        yield return Creature("Serpent", Character.Faction.SeaMonsters, typeof(MonsterAI));
        GameObject greyling = Creature("Greyling", Character.Faction.ForestMonsters, typeof(MonsterAI));
        yield return greyling;
        GameObject nest = Prefab("Spawner_GreydwarfNest", typeof(ZNetView), typeof(SpawnArea), typeof(Destructible));
        nest.GetComponent<SpawnArea>().m_prefab = greyling;
        yield return nest;
        GameObject karve = Prefab("Karve", typeof(ZNetView), typeof(Rigidbody), typeof(BoxCollider), typeof(Ship), typeof(WearNTear));
        karve.GetComponent<BoxCollider>().size = new Vector3(3f, 3f, 8f);
        yield return karve;
        yield return BuildPiece("piece_workbench", "Workbench");
        yield return BuildPiece("portal_wood", "Portal", typeof(TeleportWorld));
        GameObject fragments = Prefab("rock4_copper_frac", typeof(ZNetView), typeof(MineRock5));
        yield return fragments;
        GameObject copper = Prefab("rock4_copper", typeof(ZNetView), typeof(Destructible));
        copper.GetComponent<Destructible>().m_spawnWhenDestroyed = fragments;
        yield return copper;
        yield return Prefab("MineRock_Copper", typeof(ZNetView), typeof(MineRock5));
        yield return Prefab("MineRock_Tin", typeof(ZNetView), typeof(MineRock));
        GameObject fish = Item("Fish1", "Perch", 1, ItemDrop.ItemData.ItemType.Fish);
        fish.AddComponent<Fish>().m_name = "Perch";
        yield return fish;
        yield return Prefab("Leviathan", typeof(ZNetView), typeof(Leviathan));
    }

    private static GameObject Creature(string name, Character.Faction faction, Type mind)
    {
        GameObject go = Prefab(name, typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider), typeof(Character), mind);
        Character character = go.GetComponent<Character>();
        character.m_name = name;
        character.m_faction = faction;
        return go;
    }

    private static GameObject BuildPiece(string name, string label, params Type[] parts)
    {
        GameObject go = Prefab(name, new[] { typeof(ZNetView), typeof(BoxCollider), typeof(Piece), typeof(WearNTear) }.Concat(parts).ToArray());
        go.GetComponent<Piece>().m_name = label;
        go.layer = LayerMask.NameToLayer("piece");
        return go;
    }
}
