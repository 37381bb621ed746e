/*
 * Clones the wooden chest into a private container prefab and keeps every live crate in a static
 * list. Spawn places a crate above a tamed animal, records the saddler as its creator and stores
 * the animal's ZDOID on the crate's ZDO. IsSaddled searches the list for that id. Each frame, only
 * the crate's owner moves it onto the animal's back.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace LeashMe;

/// <summary>
/// The cargo crate of a pack-saddled Lox: a private container built by the saddler, so no one else
/// can open it. It rides on the Lox's back.
/// </summary>
internal class PackSaddleCrate : MonoBehaviour
{
    public const string PrefabName = "LeashMe_PackSaddleCrate";
    private const float BackHeight = 2.5f;

    /// <summary>
    /// ZDO key for the animal's ZDOID. Spawn writes it and the Animal property reads it.
    /// </summary>
    private static readonly KeyValuePair<int, int> AnimalKey = ZDO.GetHashZDOID("LeashMe_animal");
    private static readonly List<PackSaddleCrate> s_crates = [];

    private ZNetView m_nview;

    /// <summary>
    /// Returns ZDOID.None when the net view is not valid, so such a crate is never matched to an
    /// animal.
    /// </summary>
    private ZDOID Animal => m_nview.IsValid() ? m_nview.GetZDO().GetZDOID(AnimalKey) : ZDOID.None;

    public static void Register()
    {
        PrefabManager.OnVanillaPrefabsAvailable += AddPrefab;
    }

    private static void AddPrefab()
    {
        var prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "piece_chest_wood");
        var container = prefab.GetComponent<Container>();
        container.m_name = "$leashme_packsaddle";
        container.m_privacy = Container.PrivacySetting.Private;
        prefab.AddComponent<PackSaddleCrate>();
        PrefabManager.Instance.AddPrefab(prefab);
        // Unsubscribes after the first run, so the prefab is added only once even if the event
        // fires again.
        PrefabManager.OnVanillaPrefabsAvailable -= AddPrefab;
    }

    public static bool IsSaddled(Tameable tameable)
    {
        // s_crates only holds crates instantiated on this peer, so a crate that is not loaded here
        // is not counted.
        return s_crates.Exists(crate => crate.Animal == tameable.m_nview.GetZDO().m_uid);
    }

    public static void Spawn(Tameable tameable, Player saddler)
    {
        var crate = Instantiate(ZNetScene.instance.GetPrefab(PrefabName),
            tameable.transform.position + Vector3.up * BackHeight, tameable.transform.rotation);
        crate.GetComponent<Piece>().SetCreator(saddler.GetPlayerID());
        crate.GetComponent<ZNetView>().GetZDO().Set(AnimalKey, tameable.m_nview.GetZDO().m_uid);
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_crates.Add(this);
    }

    private void OnDestroy()
    {
        s_crates.Remove(this);
    }

    private void Update()
    {
        // Only the owner of the crate's ZDO moves it; other peers leave its transform alone in
        // this method.
        if (!m_nview.IsOwner())
            return;
        var animal = ZNetScene.instance.FindInstance(Animal);
        // If the animal is not loaded, the crate stays where it is.
        if (animal)
            transform.SetPositionAndRotation(animal.transform.position + Vector3.up * BackHeight,
                animal.transform.rotation);
    }
}
