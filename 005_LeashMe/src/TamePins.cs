using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LeashMe;

/// <summary>
/// Map pins for the local player's animals: those on the player's leash and those tied to a post the
/// player built. A pin follows its animal while it is loaded, stays where it was last seen while it
/// is not, and goes once the animal is someone else's or gone.
/// </summary>
internal static class TamePins
{
    private const float Interval = 1f;

    private static readonly Dictionary<ZDOID, Minimap.PinData> s_pins = [];
    private static Minimap s_map;
    private static float s_next;

    public static void Update()
    {
        var player = Player.m_localPlayer;
        if (!Minimap.instance || !player || Time.time < s_next)
            return;
        s_next = Time.time + Interval;
        if (Minimap.instance != s_map)
        {
            s_pins.Clear();
            s_map = Minimap.instance;
        }

        foreach (var link in LeashLink.All)
        {
            var id = link.Tameable.m_nview.GetZDO().m_uid;
            var post = HitchingPost.Find(link.PostId);
            var mine = LeashLink.GetHolder(link.Tameable) == player.GetZDOID() ||
                       post && post.Creator == player.GetPlayerID();
            if (mine && s_pins.TryGetValue(id, out var pin))
                pin.m_pos = link.transform.position;
            else if (mine)
                s_pins[id] = Minimap.instance.AddPin(link.transform.position, Minimap.PinType.Icon0,
                    Localization.instance.Localize(link.Tameable.GetHoverName()), false, false);
            else if (s_pins.Remove(id, out pin))
                Minimap.instance.RemovePin(pin);
        }

        foreach (var id in s_pins.Keys.Where(id => ZDOMan.instance.GetZDO(id) == null).ToList())
        {
            Minimap.instance.RemovePin(s_pins[id]);
            s_pins.Remove(id);
        }
    }
}
