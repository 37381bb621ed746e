// Loads Jotunn and the plugin as the host does, and plays the local player: give and hold items,
// look at and use things, and a second peer's player.
using System.Collections.Generic;
using HarmonyLib;
using Host;
using LeashMe;
using UnityEngine;

public abstract class LeashTest : HostTest
{
    protected LeashTest()
    {
        GameHost.Load(typeof(Jotunn.Main).Assembly, typeof(LeashItem).Assembly);
        Frame.Step();
    }

    public override void Dispose()
    {
        new Harmony(global::LeashMe.LeashMe.PluginGUID).UnpatchSelf();
        base.Dispose();
    }

    protected static List<string> Messages => MessageHud.instance.m_messages;

    protected static ZDOID Holder(Tameable animal) => animal.m_nview.GetZDO().GetZDOID("LeashMe_holder");

    protected static float Distance(Component a, Component b) => Vector3.Distance(a.transform.position, b.transform.position);

    protected static string Text(string token, params string[] words) => Localization.instance.Localize(token, words);

    protected static GameObject Spawn(string prefab, Vector3 at) => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

    /// <summary>A tamed animal the given metres ahead of the player.</summary>
    protected Tameable Animal(string prefab, float ahead = 4f, int level = 1)
    {
        var animal = Spawn(prefab, Player.transform.position + Vector3.forward * ahead).GetComponent<Tameable>();
        animal.Tame();
        animal.m_nview.GetZDO().Set(ZDOVars.s_level, level);
        return animal;
    }

    protected ItemDrop.ItemData Give(string prefab, int amount = 1, Player player = null) =>
        (player ?? Player).GetInventory().AddItem(ZNetScene.instance.GetPrefab(prefab), amount);

    /// <summary>Gives a leash of the quality and takes it in hand.</summary>
    protected ItemDrop.ItemData HoldLeash(int quality = 1, Player player = null)
    {
        player ??= Player;
        ItemDrop.ItemData leash = Give(LeashItem.PrefabName, 1, player);
        leash.m_quality = quality;
        player.m_hovering = null;
        player.UseItem(player.GetInventory(), leash, false);
        return leash;
    }

    /// <summary>Looks at the thing and uses it (alt: with the alternative key held).</summary>
    protected bool Use(Component target, bool alt = false, Player player = null)
    {
        player ??= Player;
        player.m_hovering = target.gameObject;
        return player.Interact(target.gameObject, false, alt);
    }

    protected void UseItem(ItemDrop.ItemData item, Component on = null)
    {
        Player.m_hovering = on ? on.gameObject : null;
        Player.UseItem(Player.GetInventory(), item, false);
    }

    /// <summary>Connects a second peer with its player beside the local one.</summary>
    protected Player Join(long uid, string name)
    {
        ZNet.instance.AddPeer(uid, name);
        long server = ZNet.ActAs(uid);
        var player = Spawn("Player", Player.transform.position + Vector3.right * 2f).GetComponent<Player>();
        ZNet.ActAs(server);
        player.m_playerName = name;
        player.m_playerID = uid * 1000 + 1;
        return player;
    }

    /// <summary>From here on the game runs on the peer, with this as its local player.</summary>
    protected static void PlayAs(Player player)
    {
        ZNet.ActAs(player.GetZDOID().UserID);
        player.SetLocalPlayer();
    }
}
