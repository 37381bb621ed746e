/*
 * Tests the core leash in the simulated host. Using a tamed animal with the leash in hand leashes
 * it, and using it again unleashes it. The leash breaks at distance limits and after a 3 s grace
 * when the holder stops holding it, and it refuses other players' commands. Tests also cover who
 * owns the animal's ZDO, survival of a reload from the ZDO, item level and count limits, and the
 * drawn line. Holder returns the leash holder's ZDOID, and IsNone means the animal is unleashed.
 */
using System.Linq;
using Host;
using LeashMe;
using UnityEngine;
using Xunit;

public class LeashTests : LeashTest
{
    [Fact]
    public void ATamedAnimalUsedWithTheLeashInHandIsLeashedAndFollowsUntilUsedAgain()
    {
        Tameable wolf = Animal("Wolf", 8f);
        Assert.Equal("Wolf", wolf.GetHoverText());
        // Without the leash held, Use falls back to the game's follow command. No holder is set,
        // but the follow string becomes the player's name.
        Assert.True(Use(wolf));
        Assert.True(Holder(wolf).IsNone());
        Assert.Equal(Player.GetPlayerName(), wolf.m_nview.GetZDO().GetString(ZDOVars.s_follow));
        // This use cancels the plain follow before the leash is taken in hand.
        Use(wolf);

        HoldLeash();
        // The Leash and Unleash prompts are added to the hover text only while the leash is held.
        Assert.Equal("Wolf\n[[KEY_Use]] Leash", wolf.GetHoverText());
        Assert.True(Use(wolf));
        Assert.Equal(Player.GetZDOID(), Holder(wolf));
        Assert.Equal("Wolf\n[[KEY_Use]] Unleash", wolf.GetHoverText());
        GameHost.Run(2f);
        // After 2 s the wolf keeps about 3 m from its holder, compared to one decimal place.
        Assert.Equal(3f, Distance(wolf, Player), 1);

        Assert.True(Use(wolf));
        Assert.True(Holder(wolf).IsNone());
        // Unleashing also clears the follow string. The wolf therefore stays put when the player
        // moves 10 m, and ends about 7 m away.
        Assert.Equal("", wolf.m_nview.GetZDO().GetString(ZDOVars.s_follow));
        Player.transform.position += Vector3.forward * 10f;
        GameHost.Run(2f);
        Assert.Equal(7f, Distance(wolf, Player), 1);
    }

    [Fact]
    public void AnotherPlayersCommandToALeashedAnimalIsRefused()
    {
        Tameable wolf = Animal("Wolf");
        HoldLeash();
        Use(wolf);
        Player friend = Join(2, "Friend");
        PlayAs(friend);

        // The friend's use returns false and changes neither the follow string nor the holder.
        Assert.False(Use(wolf, player: friend));
        Assert.Equal(Player.GetPlayerName(), wolf.m_nview.GetZDO().GetString(ZDOVars.s_follow));
        Assert.Equal(Player.GetZDOID(), Holder(wolf));
    }

    [Fact]
    public void TheLeashBreaksPast18MetresAndALoxsPast30()
    {
        HoldLeash();
        Tameable wolf = Animal("Wolf"), lox = Animal("Lox", 6f);
        Use(wolf);
        Use(lox);
        GameHost.Run(1f);

        // A 25 m step exceeds the wolf's 18 m limit but not the lox's 30 m limit. Only the wolf is
        // released, with a single message. The next 30 m step breaks the lox too.
        Player.transform.position += Vector3.back * 25f;
        GameHost.Run(1.5f);
        Assert.True(Holder(wolf).IsNone());
        Assert.Equal(Player.GetZDOID(), Holder(lox));
        Assert.Equal(new[] { "Wolf is no longer leashed." }, Messages);

        Player.transform.position += Vector3.back * 30f;
        GameHost.Run(1.5f);
        Assert.True(Holder(lox).IsNone());
        Assert.Equal("Lox is no longer leashed.", Messages.Last());
    }

    [Fact]
    public void TheLeashBreaksThreeSecondsAfterItsHolderPutsItAwayIsGoneOrDies()
    {
        ItemDrop.ItemData leash = HoldLeash();
        Tameable wolf = Animal("Wolf"), lox = Animal("Lox", 6f);
        Use(wolf);
        Use(lox);
        // Using the leash item puts it away. The links still hold at 2.5 s and are gone by 4 s.
        // Both animals are reported in one message: "2 animals".
        UseItem(leash);
        GameHost.Run(2.5f);
        Assert.Equal(Player.GetZDOID(), Holder(wolf));
        GameHost.Run(1.5f);
        Assert.True(Holder(wolf).IsNone());
        Assert.Equal(new[] { "2 animals are no longer leashed." }, Messages);

        UseItem(leash);
        Use(wolf);
        // The holder's death starts the same 3 s grace, so the wolf is still held at 2.5 s and
        // free after 4 s.
        Player.SetHealth(0f);
        GameHost.Run(2.5f);
        Assert.False(Holder(wolf).IsNone());
        GameHost.Run(1.5f);
        Assert.True(Holder(wolf).IsNone());

        Player other = Join(2, "Other");
        PlayAs(other);
        HoldLeash(1, other);
        Use(wolf, player: other);
        // Destroying the other player's object makes its holder gone, and the same 3 s timing
        // applies.
        Object.Destroy(other.gameObject);
        GameHost.Run(2.5f);
        Assert.False(Holder(wolf).IsNone());
        GameHost.Run(1.5f);
        Assert.True(Holder(wolf).IsNone());
    }

    [Fact]
    public void TheHolderTakesOverTheAnimalUnlessSomeoneRidesIt()
    {
        Tameable wolf = Animal("Wolf"), lox = Animal("Lox", 6f);
        // The original player, peer 1, mounts the lox before the other player leashes anything.
        Assert.True(Use(lox.m_saddle));
        Player other = Join(2, "Other");
        PlayAs(other);
        HoldLeash(1, other);

        Use(wolf, player: other);
        Assert.Equal(other.GetZDOID(), Holder(wolf));
        // Leashing moves the wolf's ZDO ownership to peer 2, the holder.
        Assert.Equal(2L, wolf.m_nview.GetZDO().GetOwner());

        Use(lox, player: other);
        Assert.Equal(other.GetZDOID(), Holder(lox));
        // The ridden lox stays owned by its rider, peer 1, even after 1.5 s.
        Assert.Equal(1L, lox.m_nview.GetZDO().GetOwner());
        GameHost.Run(1.5f);
        Assert.Equal(1L, lox.m_nview.GetZDO().GetOwner());

        // Using the saddle again as peer 1 ends the ride, and ownership then passes to the holder.
        Use(lox.m_saddle, player: Player);
        GameHost.Run(1.5f);
        Assert.Equal(2L, lox.m_nview.GetZDO().GetOwner());
    }

    [Fact]
    public void AnAnimalReloadedFromItsZDOIsStillOnItsHoldersLeash()
    {
        ItemDrop.ItemData leash = HoldLeash();
        Tameable wolf = Animal("Wolf");
        Use(wolf);
        Frame.Step();
        ZDO zdo = wolf.m_nview.GetZDO();
        // Resetting the view, destroying the object and removing it from m_instances leave only
        // the ZDO. CreateObject then rebuilds the wolf from it, as a reload would.
        wolf.m_nview.ResetZDO();
        Object.Destroy(wolf.gameObject);
        ZNetScene.instance.m_instances.Remove(zdo);
        GameHost.Run(2f);

        wolf = ZNetScene.instance.CreateObject(zdo).GetComponent<Tameable>();
        GameHost.Run(2f);
        Assert.Equal("Wolf\n[[KEY_Use]] Unleash", wolf.GetHoverText());
        // No message after the rebuild means the link survived. Putting the leash away then breaks
        // it within the 4.5 s run.
        Assert.Empty(Messages);
        UseItem(leash);
        GameHost.Run(4.5f);
        Assert.Equal(new[] { "Wolf is no longer leashed." }, Messages);
    }

    [Fact]
    public void TheLeashIsAnOffHandItemThatLeadsFiveAnimalsOfNoMoreStarsThanItsLevel()
    {
        ItemDrop leashPrefab = ObjectDB.instance.GetItemPrefab(LeashItem.PrefabName).GetComponent<ItemDrop>();
        Assert.Equal("Leash", Text(leashPrefab.m_itemData.m_shared.m_name));
        Assert.Equal("Equip in the off-hand to lead tamed animals.", Text(leashPrefab.m_itemData.m_shared.m_description));
        // The recipe must have LeatherScraps as its single resource.
        Assert.Contains(ObjectDB.instance.m_recipes, r => r.m_item == leashPrefab && r.m_resources.Single().m_resItem.name == "LeatherScraps");
        ItemDrop.ItemData leash = HoldLeash();
        Assert.Same(leash, Player.GetLeftItem());

        // The third argument gives the wolf two stars. A level 1 leash refuses it; raising
        // m_quality to 2 lets it be leashed.
        Tameable strong = Animal("Wolf", 4f, 2);
        Use(strong);
        Assert.True(Holder(strong).IsNone());
        Assert.Equal(new[] { "This animal needs a stronger leash" }, Messages);
        leash.m_quality = 2;
        Use(strong);
        Frame.Step();
        // Four more wolves bring the count to five, so the sixth is refused with the limit
        // message.
        for (int i = 0; i < 4; i++)
        {
            Use(Animal("Wolf"));
            Frame.Step();
        }

        Tameable sixth = Animal("Wolf");
        Use(sixth);
        Assert.True(Holder(sixth).IsNone());
        Assert.Equal("You can't lead more than 5 animals.", Messages.Last());
    }

    [Fact]
    public void ALineRunsFromTheHolderToTheAnimalWhileItIsLeashed()
    {
        HoldLeash();
        Tameable wolf = Animal("Wolf");
        Use(wolf);
        Frame.Step();
        LineRenderer line = wolf.GetComponentInChildren<LineRenderer>();
        Assert.True(line.enabled);
        // The line runs from the holder's center point to the animal's. Unleashing disables it
        // within a frame.
        Assert.Equal(Player.GetCenterPoint(), line.GetPosition(0));
        Assert.Equal(wolf.m_character.GetCenterPoint(), line.GetPosition(1));

        Use(wolf);
        Frame.Step();
        Assert.False(line.enabled);
    }
}
