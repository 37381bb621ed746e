/*
 * Tests the hitching posts. There are three hammer-built tiers with metal costs, and using a post
 * while holding the leash ties leashed animals to it when they are in reach, weak enough for the
 * tier, and within its room for five. Tied animals stay by the post until untied with the alt-use
 * or released by distance or post loss. The Post and TieTwoWolves helpers build the usual weak
 * post 6 m behind the player.
 */
using System.Linq;
using Host;
using LeashMe;
using UnityEngine;
using Xunit;

public class PostTests : LeashTest
{
    private static Piece PostPiece(string prefab) => ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>();

    /// <summary>Builds the weak post the given metres ahead.</summary>
    private HitchingPost Post(float ahead)
    {
        Give("Wood", 4);
        Player.Build(PostPiece("LeashMe_HitchingPost"), Player.transform.position + Vector3.forward * ahead, Quaternion.identity);
        // Last picks the post just built, since a test can find more than one post.
        return Object.FindObjectsOfType<HitchingPost>().Last();
    }

    /// <summary>Two wolves on the player's leash, then tied to a weak post 6 m behind.</summary>
    private (HitchingPost, Tameable, Tameable) TieTwoWolves()
    {
        HitchingPost post = Post(-6f);
        HoldLeash();
        Tameable wolf = Animal("Wolf"), other = Animal("Wolf", 5f);
        Use(wolf);
        Use(other);
        // The frame lets both wolves' leash links take effect before the post is used.
        Frame.Step();
        Use(post);
        return (post, wolf, other);
    }

    /// <summary>
    /// An animal counts as tied only when both the post id stored in its ZDO and its AI's follow
    /// target point at this post.
    /// </summary>
    private static bool TiedTo(Tameable animal, HitchingPost post) =>
        animal.m_nview.GetZDO().GetLong("LeashMe_post") == post.Id && animal.m_monsterAI.GetFollowTarget() == post.gameObject;

    [Fact]
    public void TheThreeHitchingPostsAreBuiltWithTheHammerFromWoodAndTheirMetal()
    {
        PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        Assert.Equal(new[] { "Weak Hitching Post", "Hitching Post", "Strong Hitching Post" },
            hammer.m_pieces.Select(p => Text(p.GetComponent<Piece>().m_name)));
        Assert.All(hammer.m_pieces, p => Assert.Equal("Tie up leashed animals here.", Text(p.GetComponent<Piece>().m_description)));

        Give("Wood", 4);
        Give("Silver", 2);
        // 4 wood and 2 silver can pay for the silver post but not the blackmetal one, and building
        // it uses every item.
        Assert.False((bool)Player.Build(PostPiece("LeashMe_HitchingPost_Blackmetal"), Vector3.forward * 3f, Quaternion.identity));
        Assert.True((bool)Player.Build(PostPiece("LeashMe_HitchingPost_Silver"), Vector3.forward * 3f, Quaternion.identity));
        Assert.Equal(0, Player.GetInventory().NrOfItems());
        HitchingPost post = Object.FindObjectsOfType<HitchingPost>().Single();
        Assert.Equal("Hitching Post", post.GetHoverText());
        HoldLeash();
        // The Tie up and Untie all prompts show only while the leash is held.
        Assert.Equal("Hitching Post\n[[KEY_Use]] Tie up\n[[KEY_AltPlace] + [KEY_Use]] Untie all", post.GetHoverText());
    }

    [Fact]
    public void LeashedAnimalsAreTiedToAPostInReachThatIsStrongEnoughAndHasRoom()
    {
        HitchingPost post = Post(-6f);
        // A level 2 leash lets the two-star wolves be leashed in the first place.
        HoldLeash(2);
        Tameable wolf = Animal("Wolf"), strong = Animal("Wolf", 5f, 2), stronger = Animal("Wolf", 6f, 2), far = Animal("Wolf", 14f);
        foreach (Tameable animal in new[] { wolf, strong, stronger, far }) Use(animal);
        Frame.Step();

        // Only the plain wolf is tied. Both two-star wolves are too strong for the weak post and
        // are reported together as 2. The wolf spawned 14 m out is too far from the post 6 m
        // behind and stays on the leash.
        Assert.True(Use(post));
        Assert.True(TiedTo(wolf, post));
        Assert.True(Holder(wolf).IsNone());
        Assert.Equal(Player.GetZDOID(), Holder(far));
        Assert.Equal(new[] { "2 animals need a stronger hitching post", "Wolf is too far away to be hitched to the post" }, Messages);

    }

    [Fact]
    public void APostHasRoomForFiveAnimals()
    {
        HitchingPost post = Post(-6f);
        HoldLeash();
        // Five wolves fill the post, so the sixth finds no room, stays leashed, and the post still
        // holds exactly five.
        for (int i = 0; i < 5; i++) Use(Animal("Wolf"));
        Frame.Step();
        Use(post);
        Frame.Step();
        Tameable last = Animal("Wolf");
        Use(last);
        Frame.Step();
        Use(post);
        Assert.Equal(new[] { "There was no room for 1 animal" }, Messages);
        Assert.Equal(Player.GetZDOID(), Holder(last));
        Assert.Equal(5, LeashLink.All.Count(link => TiedTo(link.Tameable, post)));
    }

    [Fact]
    public void ATiedAnimalStaysWithItsPostAndUntieAllPutsItBackOnTheLeash()
    {
        (HitchingPost post, Tameable wolf, Tameable other) = TieTwoWolves();
        // With the player 40 m away, the tied wolf stays within about 3 m of its post and no leash
        // break is reported.
        Player.transform.position += Vector3.forward * 40f;
        GameHost.Run(3f);
        Assert.True(TiedTo(wolf, post));
        Assert.InRange(Distance(wolf, post), 0f, 3.01f);
        Assert.Empty(Messages);

        Player.transform.position = post.transform.position;
        // Alt-use unties every animal back onto the user's leash. It clears the stored post id and
        // makes the player the follow target again.
        Assert.True(Use(post, alt: true));
        Assert.Equal(Player.GetZDOID(), Holder(wolf));
        Assert.Equal(Player.GetZDOID(), Holder(other));
        Assert.Equal(0L, wolf.m_nview.GetZDO().GetLong("LeashMe_post"));
        Assert.Same(Player.gameObject, wolf.m_monsterAI.GetFollowTarget());
    }

    [Fact]
    public void ATiedAnimalIsReleasedPastReachOfItsPostOrThreeSecondsAfterThePostIsGone()
    {
        (HitchingPost post, Tameable wolf, Tameable other) = TieTwoWolves();

        // A wolf 30 m from its post is released at once: its post id is zeroed and it has no
        // follow target.
        wolf.transform.position = post.transform.position + Vector3.back * 30f;
        GameHost.Run(1.5f);
        Assert.Equal(0L, wolf.m_nview.GetZDO().GetLong("LeashMe_post"));
        Assert.Null(wolf.m_monsterAI.GetFollowTarget());

        // Losing the post releases the remaining wolf after a 3 s grace: it is still tied at 2.5 s
        // and free after 4 s.
        ZNetScene.instance.Destroy(post.gameObject);
        GameHost.Run(2.5f);
        Assert.NotEqual(0L, other.m_nview.GetZDO().GetLong("LeashMe_post"));
        GameHost.Run(1.5f);
        Assert.Equal(0L, other.m_nview.GetZDO().GetLong("LeashMe_post"));
    }
}
