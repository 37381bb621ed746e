/*
 * Tests the hotkey that carries the nearest boat through a portal or dungeon entrance along with
 * the player, run inside the game host. Each test loads the plugin, builds a scene of boat, water
 * and portal, presses the hotkey and advances simulated time with GameHost.Run, because the
 * player's teleport and the boat's move finish only over later frames. Assertions then check where
 * the player and the boat ended up and which HUD messages appeared. Several tests make a second
 * attempt in the same scene, so they first put the player back at Home and set the hovered object
 * again.
 */
using System.IO;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

public class TransportTests : BoatTest
{
    /// <summary>
    /// Afloat means a height of exactly 32 and a z within 40 of Far.z + 45, where the tests place
    /// destination water; for example, any z from Far.z + 5 to Far.z + 85 passes.
    /// </summary>
    private static bool OnWater(Ship boat) => boat.transform.position.y == 32f && Mathf.Abs(boat.transform.position.z - (Far.z + 45f)) <= 40f;

    /// <summary>
    /// Stands the player one unit in front of the far portal and hovers it, so the next press
    /// starts a trip back from the far side; First throws if no portal sits exactly at Far.
    /// </summary>
    private void AtFarPortal()
    {
        Player.transform.position = Far + Vector3.forward;
        Player.m_hovering = Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None).First(p => p.transform.position == Far).gameObject;
    }

    [Fact]
    public void TheHotkeyAtALinkedPortalTakesTheNearestBoatThroughOntoWaterNearTheArrival()
    {
        Load();
        var (boat, _) = PortalScene();
        PressHotkey();
        Assert.True(Player.IsTeleporting());
        // Two seconds of game time let the teleport and the boat's follow-up move complete.
        GameHost.Run(2f);

        Vector3 arrival = Player.transform.position;
        // The player arrives one unit past Far along z; the last argument compares to three
        // decimal places.
        Assert.Equal(Far.z + 1f, arrival.z, 3);
        Assert.True(OnWater(boat));
        // The boat must land clear of the player yet close by, between 5 and 30 units away.
        Assert.InRange(Vector3.Distance(boat.transform.position, arrival), 5f, 30f);
        // The network object's stored position must match the transform, so the move reached the
        // synced state and not only the local object.
        Assert.Equal(boat.transform.position, boat.m_nview.GetZDO().GetPosition());
        Assert.Equal(new[] { "Your boat came through with you." }, Messages(MessageHud.MessageType.TopLeft));
    }

    [Fact]
    public void TheHotkeyAtADungeonEntranceTakesTheBoatToWaterAtItsTarget()
    {
        Load();
        // Water on the home side keeps the boat afloat; the boat sits between it and the entrance
        // at z 5.
        Spawn("Lake", Home + new Vector3(0f, 0f, 40f));
        Ship boat = Spawn("Karve", Home + new Vector3(0f, 0f, 20f)).GetComponent<Ship>();
        var entrance = Spawn("dungeon_entrance", Home + new Vector3(0f, 0f, 5f)).GetComponent<Teleport>();
        // Moving the entrance's target point sets where the player exits, and the boat's landing
        // follows it.
        entrance.m_targetPoint.transform.position = Far + Vector3.forward;
        Spawn("Lake", Far + new Vector3(0f, 0f, 45f));
        Player.m_hovering = entrance.gameObject;

        PressHotkey();
        GameHost.Run(2f);
        Assert.Equal(Far.z + 1f, Player.transform.position.z, 3);
        Assert.True(OnWater(boat));
        Assert.Single(Messages(MessageHud.MessageType.TopLeft));
    }

    [Fact]
    public void WithTargetPortalLoadedItsPickerOpensAndTheBoatFollowsThePlayersChoice()
    {
        // Loading the picker plugin's assembly makes the hotkey open its map instead of
        // teleporting at once.
        Load(typeof(TargetPortal.Map).Assembly);
        var (boat, portal) = PortalScene();
        // A second portal 200 along x, named so the picker command can choose it, with water
        // beside it.
        TeleportWorld north = Spawn("portal_wood", Far + new Vector3(200f, 0f, 0f)).GetComponent<TeleportWorld>();
        north.SetText("north");
        Spawn("Lake", north.transform.position + new Vector3(0f, 0f, 45f));

        PressHotkey();
        // The hotkey has only opened the picker; no teleport has started yet.
        Assert.True(TargetPortal.Map.Teleporting);
        GameHost.Type("portalmap close");
        GameHost.Run(0.1f);
        // A plain portal teleport after the picker closed without a choice leaves the boat where
        // it was, at z 20.
        portal.Teleport(Player);
        GameHost.Run(2f);
        Assert.Equal(Far.z + 1f, Player.transform.position.z, 3);
        Assert.Equal(20f, boat.transform.position.z);

        Player.transform.position = Home;
        PressHotkey();
        Assert.False(Player.IsTeleporting());
        // Choosing the named portal completes the pending attempt, and the player and the boat
        // both end up 200 along x.
        GameHost.Type("portalmap north");
        GameHost.Run(2f);
        Assert.Equal(200f, Player.transform.position.x, 3);
        Assert.Equal(200f, boat.transform.position.x, 3);
        // Only the hotkey trip announced the boat; the plain trip added no top-left message.
        Assert.Single(Messages(MessageHud.MessageType.TopLeft));
    }

    [Fact]
    public void WithoutWaterOrRoomAtTheDestinationTheBoatStaysBehindWithTheReason()
    {
        // A small landing radius: with the default one the search spends its whole budget, which counts as no room.
        File.WriteAllText(ServerYaml, "SchemaVersion: 1\nPlacement:\n  ForwardOffset: 5\n  Radius: 12\n");
        Load();
        // With no water at the destination the player still goes through, and the boat stays with
        // the reason shown centre screen.
        var (boat, portal) = PortalScene(waterAtDestination: false);
        PressHotkey();
        GameHost.Run(2f);
        Assert.Equal(Far.z + 1f, Player.transform.position.z, 3);
        Assert.Equal(20f, boat.transform.position.z);
        Assert.Equal(new[] { "Your boat was left behind: there is no water at the destination" }, Messages(MessageHud.MessageType.Center));

        Spawn("Lake", Far + new Vector3(0f, 0f, 45f));
        // A 70 by 4 by 60 box centred at Far + (0, 2, 20) fills z from Far.z - 10 to Far.z + 50
        // and heights 0 to 4, covering the landing area now that water exists, so the next attempt
        // fails for lack of room.
        var rock = new GameObject("rock").AddComponent<BoxCollider>();
        rock.transform.position = Far + new Vector3(0f, 2f, 20f);
        rock.size = new Vector3(70f, 4f, 60f);
        Player.transform.position = Home;
        Player.m_hovering = portal.gameObject;
        PressHotkey();
        GameHost.Run(2f);
        Assert.Equal(Far.z + 1f, Player.transform.position.z, 3);
        Assert.Equal(20f, boat.transform.position.z);
        // Centre messages pile up over the test, so only the latest is compared.
        Assert.Equal("Your boat was left behind: there is no room for it at the destination", Messages(MessageHud.MessageType.Center).Last());
    }

    [Fact]
    public void ABoatBoardedOrRemovedDuringTheTeleportStaysBehindWithTheReason()
    {
        Load();
        var (boat, _) = PortalScene();
        // A second boat 30 units to the side; the assertions still expect the scene's boat to be
        // the one tried.
        Spawn("Karve", Home + new Vector3(30f, 0f, 20f));
        PressHotkey();
        // Someone boarding after the press but before the move makes the boat stay behind.
        Player stowaway = Spawn("Player", boat.transform.position + Vector3.up).GetComponent<Player>();
        GameHost.Run(2f);
        Assert.Equal(20f, boat.transform.position.z);
        Assert.Equal(new[] { "Your boat was left behind: someone is aboard" }, Messages(MessageHud.MessageType.Center));

        Object.Destroy(stowaway.gameObject);
        Player.transform.position = Home;
        PressHotkey();
        // Destroying the boat's network view after the press leaves nothing to move.
        boat.m_nview.Destroy();
        GameHost.Run(2f);
        Assert.Equal("Your boat was left behind: it could not be moved", Messages(MessageHud.MessageType.Center).Last());
    }

    [Fact]
    public void CargoThatMayNotPassThePolicySwitchAndTheWorldsKeysRefuseTheAttempt()
    {
        Load();
        var (boat, portal) = PortalScene();
        Inventory hold = boat.GetComponentInChildren<Container>().GetInventory();
        // Copper ore in the hold is cargo the portal refuses, so the hotkey starts no teleport and
        // the player stays at Home.
        hold.AddItem(ZNetScene.instance.GetPrefab("CopperOre"), 5);
        PressHotkey();
        GameHost.Run(2f);
        Assert.False(Player.IsTeleporting());
        Assert.Equal(Home, Player.transform.position);

        // Allowing all items clears the cargo check, so the world keys alone decide the next two
        // presses.
        portal.m_allowAllItems = true;
        ZoneSystem.instance.SetGlobalKey("noportals");
        PressHotkey();
        Assert.Equal(new[] { "This world does not allow boats through portals." }, Messages(MessageHud.MessageType.Center));
        ZoneSystem.instance.RemoveGlobalKey("noportals");

        ZoneSystem.instance.SetGlobalKey("nobossportals");
        var events = new GameObject("events").AddComponent<RandEventSystem>();
        events.m_bossEvent = "boss_eikthyr";
        PressHotkey();
        // With the boss-portal key set and a boss event running, the refusal is the second centre
        // message.
        Assert.Equal(2, Messages(MessageHud.MessageType.Center).Length);
        events.m_bossEvent = null;

        // Rewriting the server file turns the portal switch off; Until waits for the reload, which
        // shows when the hover text loses its hotkey line.
        File.WriteAllText(ServerYaml, File.ReadAllText(ServerYaml).Replace("Portals:\n      # Disable boat transport through normal and stone portals.\n      Enabled: true", "Portals:\n      Enabled: false"));
        Assert.True(Until(() => !portal.GetHoverText().Contains("Teleport with nearest boat")));
        PressHotkey();
        GameHost.Run(2f);
        Assert.Equal(Home, Player.transform.position);
        Assert.Equal(20f, boat.transform.position.z);
    }

    [Fact]
    public void TheHoverTextOfAPortalOrEntranceShowsTheHotkeyWhileABoatIsInRange()
    {
        Load();
        var (boat, portal) = PortalScene();
        var entrance = Spawn("dungeon_entrance", Home + new Vector3(2f, 0f, 5f)).GetComponent<Teleport>();
        Assert.Equal("Portal \"\"\n[<color=yellow><b>LeftShift + B</b></color>] Teleport with nearest boat", portal.GetHoverText());
        // The entrance shows the hotkey line only once it is the hovered object, as the next two
        // lines show.
        Assert.Equal("$location_enter", entrance.GetHoverText());

        Player.m_hovering = entrance.gameObject;
        Assert.EndsWith("] Teleport with nearest boat", entrance.GetHoverText());

        // Moving the boat 45 away and waiting 0.3 seconds lets the range check refresh, and the
        // hotkey line disappears.
        boat.transform.position = Home + new Vector3(0f, 0f, 45f);
        GameHost.Run(0.3f);
        Assert.Equal("$location_enter", entrance.GetHoverText());
    }

    [Fact]
    public void TheHotkeysMainKeyDoesNotAlsoFireTheGameActionBoundToIt()
    {
        Load();
        ZInput.ButtonDef sit = ZInput.instance.GetButtonDef("Sit");
        // Binds Sit to B, the hotkey's main key, to show that the chord swallows it; finally
        // restores the binding for later tests.
        sit.OverridePath = "<Keyboard>/b";
        try
        {
            var (boat, _) = PortalScene();
            // While Shift+B is held and then released, Sit never reads as down, held or up across
            // frame steps.
            Hold(KeyCode.LeftShift, KeyCode.B);
            Assert.False(ZInput.GetButtonDown("Sit"));
            Frame.Step();
            Assert.False(ZInput.GetButton("Sit"));
            Release(KeyCode.B, KeyCode.LeftShift);
            Assert.False(ZInput.GetButtonUp("Sit"));
            Frame.Step();
            Assert.False(ZInput.GetButton("Sit"));

            GameHost.Run(2f);
            // With nothing hovered and Shift not held, B alone must fire Sit normally.
            Player.m_hovering = null;
            Hold(KeyCode.B);
            Assert.True(ZInput.GetButtonDown("Sit"));
            Release(KeyCode.B);
            Assert.True(ZInput.GetButtonUp("Sit"));
        }
        finally
        {
            sit.OverridePath = null;
        }
    }

    [Fact]
    public void OneAttemptAtATimeEndingOnTimeoutDeathOrUnloadWithDiagnosticsInTheLog()
    {
        var plugin = Load();
        SetCfg("Enable Boat Teleport Diagnostics", "true");
        SetCfg("Log Boat Teleport Destination", "true");
        // Config changes apply asynchronously, so the test waits until the plugin sees the
        // destination-log switch on.
        Assert.True(Until(() => plugin.Config.Values.Any(e => e.Definition.Key == "Log Boat Teleport Destination" && (bool)e.BoxedValue)));
        var (boat, _) = PortalScene();

        PressHotkey();
        GameHost.Run(2f);
        // A successful trip logs each phase of its attempt and a summary with outcome
        // live-observed.
        foreach (string phase in new[] { "native-arrival", "boat-write", "follow-up-observation" })
            Assert.Matches(@"boat-transition attempt=boat-\d+ phase=" + phase, Log);
        Assert.Matches(@"boat-transition attempt=boat-\d+ phase=summary outcome=live-observed transition=Portal", Log);
        Assert.Contains("Boat observed at destination: prefab=Karve landing=(x=", Log);

        Vector3 before = boat.transform.position;
        // A 200-second teleport cannot finish within 121 seconds, so the attempt ends as
        // arrival-timeout; the next 80 seconds let that teleport complete.
        Player.m_teleportDuration = 200f;
        AtFarPortal();
        PressHotkey();
        GameHost.Run(121f);
        Assert.Matches(@"attempt=boat-\d+ phase=summary outcome=arrival-timeout", Log);

        GameHost.Run(80f);
        Player.m_teleportDuration = 1f;
        AtFarPortal();
        // Two presses in a row: the log must show one attempt superseded and one whose native
        // teleport failed.
        PressHotkey();
        PressHotkey();
        Assert.Matches(@"attempt=boat-\d+ phase=summary outcome=superseded", Log);
        Assert.Matches(@"attempt=boat-\d+ phase=summary outcome=native-failed", Log);

        GameHost.Run(2f);
        AtFarPortal();
        PressHotkey();
        // Death during the trip ends the attempt under the disabled-or-dead-or-policy outcome.
        Player.SetHealth(0f);
        GameHost.Run(2f);
        Assert.Matches(@"attempt=boat-\d+ phase=summary outcome=disabled-or-dead-or-policy", Log);

        Player.SetHealth(10f);
        AtFarPortal();
        PressHotkey();
        // Destroying the plugin mid-attempt cancels the attempt.
        Object.Destroy(plugin);
        Assert.Matches(@"attempt=boat-\d+ phase=summary outcome=cancelled", Log);
        GameHost.Run(2f);
        // None of the attempts after the first trip moved the boat, and only that trip showed a
        // top-left message.
        Assert.Equal(before, boat.transform.position);
        Assert.Single(Messages(MessageHud.MessageType.TopLeft));
    }
}
