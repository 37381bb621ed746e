using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LeashMe;

/// <summary>
/// The local player's leashed animals, kept by ZDO: an animal that is unloaded or recreated (after
/// a portal) stays on the leash, and its new link is adopted. An animal that leaves the leash, other
/// than for a post, is reported as no longer leashed.
/// </summary>
internal static class LocalLeash
{
    private const float OwnershipInterval = 1f;

    private static readonly Dictionary<ZDOID, (LeashLink link, string name)> s_held = [];
    private static Player s_player;
    private static float s_nextOwnershipRequest;

    public static int Count => s_held.Count;

    /// <summary>The loaded ones.</summary>
    public static List<LeashLink> Links => s_held.Values.Select(held => held.link).Where(link => link).ToList();

    public static void Adopt(LeashLink link)
    {
        var player = Player.m_localPlayer;
        if (player && LeashLink.GetHolder(link.Tameable) == player.GetZDOID())
            s_held[link.Tameable.m_nview.GetZDO().m_uid] = (link, link.Tameable.GetHoverName());
    }

    public static void Update()
    {
        var player = Player.m_localPlayer;
        if (player != s_player)
        {
            // another character or world: the leashes held before are not this player's
            s_held.Clear();
            s_player = player;
        }

        if (!player)
            return;
        foreach (var link in LeashLink.All)
            Adopt(link);

        // the holder keeps ownership, asked for again after someone else had it (a rider)
        var requestOwnership = Time.time >= s_nextOwnershipRequest;
        if (requestOwnership)
            s_nextOwnershipRequest = Time.time + OwnershipInterval;
        var lost = new List<string>();
        foreach (var (id, (link, name)) in s_held.ToList())
        {
            if (link && LeashLink.GetHolder(link.Tameable) == player.GetZDOID())
            {
                if (requestOwnership && !link.Tameable.m_nview.IsOwner())
                    link.RequestOwnership();
                continue;
            }

            // unloaded, or recreated elsewhere: kept until the new link is adopted
            if (!link && ZDOMan.instance.GetZDO(id) != null)
                continue;
            if (!link || !LeashLink.IsTied(link.Tameable.m_nview))
                lost.Add(name);
            s_held.Remove(id);
        }

        Report(player, "$leashme_lost", lost);
    }

    /// <summary>Tells the player about one animal by name, or about several by their number.</summary>
    public static void Report(Player player, string key, List<string> names)
    {
        if (names.Count == 1)
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize(key, names[0]));
        else if (names.Count > 1)
            player.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize(key + "_many", names.Count.ToString()));
    }
}
