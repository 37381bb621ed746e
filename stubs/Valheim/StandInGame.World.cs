// Stand-in for the rest of the game's main scene and prefabs: the services of the chat, pause
// menu, HUD and world events, and the prefabs of graves, creatures, a spawner, a workbench, ore
// rocks (sectioned, and one that breaks into a sectioned one), fish and a leviathan.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class StandInGame
{
    private static void AddSceneServices()
    {
        // These services are added as bare components with no UI wired to them.
        foreach (Type type in new[] { typeof(Chat), typeof(Menu), typeof(Hud), typeof(RandEventSystem) })
            s_main.AddComponent(type);
    }

    private static IEnumerable<GameObject> WorldPrefabs()
    {
        yield return Prefab("Player_tombstone", typeof(ZNetView), typeof(TombStone));
        yield return Creature("Serpent", Character.Faction.SeaMonsters, typeof(MonsterAI));
        GameObject greyling = Creature("Greyling", Character.Faction.ForestMonsters, typeof(MonsterAI));
        yield return greyling;
        GameObject nest = Prefab("Spawner_GreydwarfNest", typeof(ZNetView), typeof(SpawnArea), typeof(Destructible));
        nest.GetComponent<SpawnArea>().m_prefab = greyling;
        yield return nest;
        yield return PiecePrefab("piece_workbench", "Workbench", typeof(WearNTear), typeof(CraftingStation));
        GameObject fragments = Rock5("rock4_copper_frac", 2);
        yield return fragments;
        GameObject copper = Prefab("rock4_copper", typeof(ZNetView), typeof(Destructible));
        copper.GetComponent<Destructible>().m_spawnWhenDestroyed = fragments;
        yield return copper;
        yield return Rock5("MineRock_Copper", 3);
        GameObject tin = Prefab("MineRock_Tin", typeof(ZNetView), typeof(MineRock));
        tin.GetComponent<MineRock>().m_hitAreas = new Collider[] { Section(tin, 0), Section(tin, 1) };
        yield return tin;
        // The fish's names are plain text here, not a $ token as the game's item names are.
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

    private static Collider Section(GameObject rock, int index) =>
        Child(rock, "section" + index, new Vector3(index - 1f, 0.5f, 0f), typeof(BoxCollider)).GetComponent<BoxCollider>();

    private static GameObject Rock5(string name, int sections)
    {
        GameObject rock = Prefab(name, typeof(ZNetView), typeof(MineRock5));
        for (int i = 0; i < sections; i++) rock.GetComponent<MineRock5>().m_hitAreas.Add(new MineRock5.HitArea { m_collider = Section(rock, i) });
        return rock;
    }
}
