// Stand-in for the game's world load: builds the game's main scene objects (session, object
// store, prefabs, zones, console, map, weather) and spawns the local player, as the game has them
// once a world is loaded. Shutdown tears it all down again.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class StandInGame
{
    public const long ServerUid = 1L;
    private static GameObject s_main;
    private static GameObject s_prefabRoot;

    /// <summary>Loads a world with a local server and spawns one local player at the origin.</summary>
    public static Player Start(string playerName = "Stranger")
    {
        Shutdown();
        new ZDOMan();
        new ZRoutedRpc(true);
        s_prefabRoot = new GameObject("_Prefabs");
        s_prefabRoot.SetActive(false);
        s_main = new GameObject("_GameMain");
        s_main.AddComponent<ZNet>().StartServer(ServerUid);
        s_main.AddComponent<ZoneSystem>();
        ObjectDB db = s_main.AddComponent<ObjectDB>();
        ZNetScene scene = s_main.AddComponent<ZNetScene>();
        foreach (GameObject prefab in CreatePrefabs())
        {
            scene.AddPrefab(prefab);
            if (prefab.GetComponent<ItemDrop>()) db.m_items.Add(prefab);
        }
        s_main.AddComponent<Game>();
        s_main.AddComponent<Console>();
        s_main.AddComponent<Minimap>();
        s_main.AddComponent<EnvMan>();
        AddSceneServices();
        LoadCharacter(playerName);
        // The player comes from the bare Player prefab, 32 units above the origin, and its name
        // and id are set by hand instead of coming from the loaded profile as in the game.
        Player player = UnityEngine.Object.Instantiate(scene.GetPrefab("Player"), new Vector3(0f, 32f, 0f), Quaternion.identity).GetComponent<Player>();
        player.m_playerName = playerName;
        player.m_playerID = ServerUid * 1000 + 1;
        player.SetLocalPlayer();
        ZNet.instance.AddPeer(ServerUid, playerName, player.GetZDOID());
        return Game.instance.SpawnPlayer(player.transform.position);
    }

    /// <summary>Destroys every scene object but those kept on load, and forgets the world.</summary>
    public static void Shutdown()
    {
        foreach (GameObject go in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Select(t => t.gameObject)
                     .Concat(s_prefabRoot ? new[] { s_prefabRoot } : Array.Empty<GameObject>()).Where(g => g.transform.parent == null && !UnityEngine.Object.IsKeptOnLoad(g)).ToList())
            UnityEngine.Object.Destroy(go);
        Player.m_localPlayer = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        ZNet.ActAs(0L);
    }

    /// <summary>Makes a prefab: an inactive template that Instantiate copies.</summary>
    public static GameObject Prefab(string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_prefabRoot.transform, false);
        foreach (Type type in components) go.AddComponent(type);
        return go;
    }

    /// <summary>Makes an item prefab with its shared data.</summary>
    public static GameObject Item(string name, string sharedName, int maxStack, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material, float weight = 1f)
    {
        GameObject go = Prefab(name, typeof(ZNetView), typeof(Rigidbody), typeof(BoxCollider), typeof(ItemDrop));
        go.GetComponent<BoxCollider>().size = Vector3.one * 0.3f;
        ItemDrop.ItemData data = go.GetComponent<ItemDrop>().m_itemData;
        data.m_shared = new ItemDrop.ItemData.SharedData { m_name = sharedName, m_maxStackSize = maxStack, m_itemType = type, m_weight = weight };
        data.m_dropPrefab = go;
        return go;
    }

    private static IEnumerable<GameObject> CreatePrefabs()
    {
        GameObject player = Prefab("Player", typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider), typeof(Player));
        player.GetComponent<CapsuleCollider>().center = Vector3.up;
        yield return player;
        yield return Item("Wood", "$item_wood", 50);
        yield return Item("Stone", "$item_stone", 50);
        yield return Item("Resin", "$item_resin", 50);
        yield return Item("Coins", "$item_coins", 999, ItemDrop.ItemData.ItemType.Material, 0.01f);
        foreach (GameObject prefab in StationPrefabs()) yield return prefab;
        foreach (GameObject prefab in TamingPrefabs()) yield return prefab;
        foreach (GameObject prefab in BoatPrefabs()) yield return prefab;
        foreach (GameObject prefab in ProductionPrefabs()) yield return prefab;
        foreach (GameObject prefab in FarmingPrefabs()) yield return prefab;
        foreach (GameObject prefab in CookingPrefabs()) yield return prefab;
        foreach (GameObject prefab in WorldPrefabs()) yield return prefab;
        foreach (GameObject prefab in AnimalPrefabs()) yield return prefab;
        foreach (GameObject prefab in ResourcePrefabs()) yield return prefab;
        RigShips();
        foreach (GameObject prefab in CraftingPrefabs()) yield return prefab;
    }
}
