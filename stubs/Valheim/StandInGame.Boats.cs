// Stand-in prefabs for boats, portals and water: a Karve (hull, deck, ladder, its storage), a wooden
// portal (a piece) with its entry trigger, 2.5 m high, a dungeon entrance and a lake (water over a
// lake bed). The ore that may not pass a portal is the CopperOre of StandInGame.Stations.cs.
using System.Collections.Generic;
using UnityEngine;

public static partial class StandInGame
{
    private static GameObject Child(GameObject parent, string name, Vector3 at, params System.Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = at;
        foreach (System.Type type in components) go.AddComponent(type);
        return go;
    }

    private static IEnumerable<GameObject> BoatPrefabs()
    {
        GameObject karve = Prefab("Karve", typeof(ZNetView), typeof(Rigidbody), typeof(Ship), typeof(Container), typeof(WearNTear));
        Child(karve, "hull", new Vector3(0f, 0.25f, 0f), typeof(BoxCollider)).GetComponent<BoxCollider>().size = new Vector3(3f, 1.5f, 9f);
        var deck = Child(karve, "deck", new Vector3(0f, 1.5f, 0f), typeof(BoxCollider)).GetComponent<BoxCollider>();
        deck.size = new Vector3(3f, 2f, 9f);
        deck.isTrigger = true;
        Child(karve, "ladder", new Vector3(1.6f, 0.5f, -2f), typeof(Ladder));
        karve.GetComponent<Ship>().m_rudderObject = Child(karve, "rudder", new Vector3(0f, 0.5f, -4.5f));
        yield return karve;

        GameObject portal = PiecePrefab("portal_wood", "$piece_portal", typeof(TeleportWorld));
        portal.GetComponent<BoxCollider>().size = new Vector3(3f, 4f, 0.5f);
        portal.GetComponent<BoxCollider>().center = new Vector3(0f, 2f, 0f);
        var trigger = Child(portal, "TELEPORT", new Vector3(0f, 1.25f, 0f), typeof(BoxCollider), typeof(TeleportWorldTrigger)).GetComponent<BoxCollider>();
        trigger.size = new Vector3(2f, 2.5f, 1f);
        trigger.isTrigger = true;
        yield return portal;

        GameObject entrance = Prefab("dungeon_entrance", typeof(Teleport));
        entrance.GetComponent<Teleport>().m_targetPoint = Child(entrance, "target", new Vector3(0f, 5000f, 0f));
        yield return entrance;

        GameObject lake = Prefab("Lake", typeof(BoxCollider), typeof(WaterVolume));
        lake.GetComponent<BoxCollider>().size = new Vector3(80f, 10f, 80f);
        lake.GetComponent<BoxCollider>().center = new Vector3(0f, -5f, 0f);
        lake.GetComponent<BoxCollider>().isTrigger = true;
        GameObject bed = Child(lake, "lakebed", new Vector3(0f, -10.5f, 0f), typeof(BoxCollider));
        bed.GetComponent<BoxCollider>().size = new Vector3(80f, 1f, 80f);
        bed.layer = LayerMask.NameToLayer("terrain");
        yield return lake;
    }
}
