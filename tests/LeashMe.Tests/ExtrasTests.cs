/*
 * Tests the leash plugin's extra features in a simulated game host. These cover leashed animals
 * following their holder through portals and dungeon doors, the pack saddle that mounts a lockable
 * crate on a tamed lox, map pins for leashed and tied animals, and the localized texts. Each test
 * builds its scene with the LeashTest helpers and advances time with Frame.Step or GameHost.Run.
 * It then checks holders, positions and the recorded Messages.
 */
using System.Linq;
using Host;
using LeashMe;
using UnityEngine;
using Xunit;

public class ExtrasTests : LeashTest
{
    [Fact]
    public void LeashedAnimalsGoThroughAPortalWithTheirHolderUnlessOneIsTooBigForIt()
    {
        TeleportWorld entry = Spawn("portal_wood", new Vector3(0f, 32f, -5f)).GetComponent<TeleportWorld>();
        TeleportWorld exit = Spawn("portal_wood", new Vector3(300f, 32f, 0f)).GetComponent<TeleportWorld>();
        HoldLeash();
        Tameable wolf = Animal("Wolf"), lox = Animal("Lox", 6f);
        Use(wolf);
        Use(lox);
        // Each test steps one frame after Use, before acting on the new leash links.
        Frame.Step();

        // With the lox still leashed, the whole teleport is refused rather than the lox being left
        // behind. The player does not start teleporting and gets exactly one message.
        entry.Teleport(Player);
        Assert.False(Player.IsTeleporting());
        Assert.Equal(new[] { "This portal is too small for one of your leashed animals." }, Messages);

        // Using the lox a second time unleashes it, so only the wolf should travel this time.
        Use(lox);
        Frame.Step();
        // The wolf's ZDO is kept so the wolf can be looked up again after the teleport.
        ZDO zdo = wolf.m_nview.GetZDO();
        entry.Teleport(Player);
        GameHost.Run(4f);
        // The exit is 300 m from the entry, so the player landing within 2 m of it while the lox
        // stays over 250 m away shows the unleashed lox was left behind.
        Assert.InRange(Distance(Player, exit), 0f, 2f);
        wolf = ZNetScene.instance.FindInstance(zdo).GetComponent<Tameable>();
        Assert.InRange(Distance(wolf, Player), 0f, 3.5f);
        Assert.Equal(Player.GetZDOID(), Holder(wolf));
        Assert.True(Distance(lox, Player) > 250f);
    }

    [Fact]
    public void ALeashedAnimalComesThroughADungeonDoorWithItsHolderStillLeashed()
    {
        Teleport door = Spawn("dungeon_entrance", new Vector3(0f, 32f, -2f)).GetComponent<Teleport>();
        HoldLeash();
        Tameable wolf = Animal("Wolf");
        Use(wolf);
        Frame.Step();

        // Use returns true when the door takes the interaction. After 4 s the player is inside,
        // and the wolf is within 3.5 m and still on the same holder's leash.
        Assert.True(Use(door));
        GameHost.Run(4f);
        Assert.True(Player.InInterior());
        Assert.InRange(Distance(wolf, Player), 0f, 3.5f);
        Assert.Equal(Player.GetZDOID(), Holder(wolf));
    }

    [Fact]
    public void APackSaddleUsedOnATamedLoxGivesItACrateThatOnlyTheSaddlerOpens()
    {
        Tameable wolf = Animal("Wolf"), lox = Animal("Lox", 6f);
        ItemDrop.ItemData saddle = Give(PackSaddleItem.PrefabName);
        Assert.Equal("Pack saddle", Text(saddle.m_shared.m_name));
        // The saddle does nothing on the wolf, so the one item stays in the inventory. The lox
        // accepts it and the saddle is consumed.
        UseItem(saddle, wolf);
        Assert.Equal(1, Player.GetInventory().NrOfItems());

        UseItem(saddle, lox);
        Assert.Equal(0, Player.GetInventory().NrOfItems());
        Assert.Equal(new[] { "Lox is ready to carry cargo." }, Messages);
        // Single also asserts that saddling created exactly one crate.
        Container crate = Object.FindObjectsOfType<Container>().Single();
        Assert.Equal("Pack saddle", crate.GetHoverText());
        lox.transform.position += Vector3.right * 10f;
        Frame.Step();
        // One frame after the lox moves 10 m, the crate sits exactly 2.5 m above it again.
        Assert.Equal(lox.transform.position + Vector3.up * 2.5f, crate.transform.position);

        // A second peer with id 2 gets the cantopen message and the crate stays closed, while the
        // player who saddled the lox can open it.
        Player other = Join(2, "Other");
        PlayAs(other);
        Use(crate, player: other);
        Assert.False(crate.IsInUse());
        Assert.Equal("[msg_cantopen]", Messages.Last());
        PlayAs(Player);
        Use(crate);
        Assert.True(crate.IsInUse());
    }

    [Fact]
    public void ThePlayersLeashedAnimalsAndThoseTiedToTheirPostsArePinnedOnTheMap()
    {
        HoldLeash();
        Tameable wolf = Animal("Wolf");
        Use(wolf);
        GameHost.Run(1.5f);
        // After 1.5 s the leashed wolf has exactly one pin, named after it. After the player moves
        // 10 m, the pin's position equals the wolf's.
        Minimap.PinData pin = Minimap.instance.m_pins.Single();
        Assert.Equal("Wolf", pin.m_name);
        Player.transform.position += Vector3.forward * 10f;
        GameHost.Run(2f);
        Assert.Equal(wolf.transform.position, pin.m_pos);

        // Tying the wolf to a post the player created keeps the very same pin object.
        GameObject post = Spawn("LeashMe_HitchingPost", wolf.transform.position);
        post.GetComponent<Piece>().SetCreator(Player.GetPlayerID());
        Use(post.GetComponent<HitchingPost>());
        GameHost.Run(1.5f);
        Assert.Same(pin, Minimap.instance.m_pins.Single());

        // Giving the post another creator id means the wolf is no longer the player's, so its pin
        // is removed.
        post.GetComponent<Piece>().SetCreator(12345L);
        GameHost.Run(1.5f);
        Assert.Empty(Minimap.instance.m_pins);
    }

    [Fact]
    public void TheTextsAreInTheGamesLanguageAndEnglishWhereItHasNone()
    {
        Assert.Equal("Leash", Text("$leashme_leash"));
        Assert.Equal("Wolf is no longer leashed.", Text("$leashme_lost", "Wolf"));
        try
        {
            Localization.instance.SetupLanguage("German");
            Assert.Equal("Leine", Text("$leashme_leash"));
            Assert.Equal("Für 3 Tiere war kein Platz mehr", Text("$leashme_post_no_room_many", "3"));
            // After German is loaded, exactly 24 translation keys start with leashme_.
            Assert.Equal(24, Localization.instance.m_translations.Keys.Count(k => k.StartsWith("leashme_")));
            // Swedish is expected to fall back to the English text for this key.
            Localization.instance.SetupLanguage("Swedish");
            Assert.Equal("Strong Hitching Post", Text("$leashme_post_blackmetal"));
        }
        finally
        {
            // The language is reset in finally so later tests see English even when an assertion
            // throws.
            Localization.instance.SetupLanguage("English");
        }
    }
}
