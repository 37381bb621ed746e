using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LeashMe;

/// <summary>
/// A built hitching post. Tied animals store its id, which its ZDO keeps. Its strength holds
/// animals whose level (their stars plus one) is no higher than it, and it has room for a few of
/// them.
/// </summary>
internal class HitchingPost : MonoBehaviour, Hoverable, Interactable
{
    private const int Room = 5;
    private static readonly int IdKey = "LeashMe_postId".GetStableHashCode();
    private static readonly List<HitchingPost> s_posts = [];

    public int m_strength = 1;
    private ZNetView m_nview;
    private Piece m_piece;

    public long Id => m_nview.IsValid() ? m_nview.GetZDO().GetLong(IdKey) : 0L;
    public long Creator => m_piece.GetCreator();

    public static HitchingPost Find(long id)
    {
        return id == 0L ? null : s_posts.Find(post => post.Id == id);
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview.IsValid() && m_nview.IsOwner() && Id == 0L)
            m_nview.GetZDO().Set(IdKey, (long)Random.Range(1, int.MaxValue));
        s_posts.Add(this);
    }

    private void OnDestroy()
    {
        s_posts.Remove(this);
    }

    public string GetHoverName()
    {
        return m_piece.m_name;
    }

    public string GetHoverText()
    {
        var player = Player.m_localPlayer;
        var text = GetHoverName();
        if (player && LeashItem.GetHeld(player) != null)
            text += "\n[$KEY_Use] $leashme_tie\n[$KEY_AltPlace + $KEY_Use] $leashme_untie";
        return Localization.instance.Localize(text);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        var player = user as Player;
        var leash = player ? LeashItem.GetHeld(player) : null;
        if (hold || leash == null)
            return false;
        if (alt)
            UntieAll(player, leash);
        else
            TieUp(player);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    /// <summary>Ties the player's leashed animals here, and names those too strong, too far or without room.</summary>
    private void TieUp(Player player)
    {
        List<string> tooWeak = [], tooFar = [], noRoom = [];
        var room = Room - LeashLink.All.Count(link => link.PostId == Id);
        foreach (var link in LocalLeash.Links)
        {
            var name = link.Tameable.GetHoverName();
            if (link.Tameable.m_character.GetLevel() > m_strength)
                tooWeak.Add(name);
            else if (!link.IsInPostReach(this))
                tooFar.Add(name);
            else if (room <= 0)
                noRoom.Add(name);
            else
            {
                link.RequestTie(Id);
                room--;
            }
        }

        LocalLeash.Report(player, "$leashme_post_too_weak", tooWeak);
        LocalLeash.Report(player, "$leashme_post_too_far", tooFar);
        LocalLeash.Report(player, "$leashme_post_no_room", noRoom);
    }

    /// <summary>Takes the animals tied here onto the player's leash, as many as it can lead.</summary>
    private void UntieAll(Player player, ItemDrop.ItemData leash)
    {
        var led = LocalLeash.Count;
        foreach (var link in LeashLink.All.Where(link => link.PostId == Id).ToList())
        {
            if (LeashPatches.TryLeash(link, player, leash, led))
                led++;
            else if (led >= LeashItem.MaxAnimals)
                break;
        }
    }
}
