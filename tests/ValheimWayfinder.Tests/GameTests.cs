// The game-side jobs of 006 in the stand-in world.
using System.Linq;
using System.Text.Json;
using BepInEx;
using HarmonyLib;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[BepInPlugin("local.bram.valheimunstuck", "Separate Unstuck", "1.0.0")]
public class SeparateUnstuck : BaseUnityPlugin { }

[BepInPlugin("aedenthorn.MapTeleport", "Separate map teleport", "1.0.0")]
public class SeparateMapTeleport : BaseUnityPlugin { }

public class GameTests : BridgeTest
{
    /// <summary>
    /// A single shared hit with 1000 damage, used for every mining strike in the mining test; these
    /// tests only read it and never modify it.
    /// </summary>
    private static readonly HitData Pickaxe = new HitData { m_damage = new HitData.DamageTypes { m_damage = 1000f } };


    /// <summary>
    /// Each rock family is mined through its own patched entry point, and the test then expects
    /// exactly one mark per original rock, flagged both mined and depleted.
    /// </summary>
    [Fact]
    public void MinedOreIsMarkedMinedThroughTheFourMiningPatches()
    {
        Load("[Tracking]\nPreset = OreOnly\n[Ore tracking]\nAutoMarkConfirmedMined = true\n");
        Play(1f);
        // Harmony.GetPatchInfo returns null for an unpatched method, so a missing patch shows up
        // here as an exception on Owners rather than as a failed Contains.
        foreach (var method in new[] { AccessTools.Method(typeof(Destructible), "Destroy"), AccessTools.Method(typeof(Destructible), "RPC_Damage"),
                     AccessTools.Method(typeof(MineRock5), "DamageArea"), AccessTools.Method(typeof(MineRock), "RPC_Hit") })
            Assert.Contains("local.bram.valheimwayfinder.miningconfirmation", Harmony.GetPatchInfo(method).Owners);

        // One rock of each patched kind: MineRock5 is struck through DamageArea, MineRock through
        // RPC_Hit and Destructible through RPC_Damage.
        MineRock5 copper = Spawn("MineRock_Copper", new Vector3(20f, 32f, 0f)).GetComponent<MineRock5>();
        MineRock tin = Spawn("MineRock_Tin", new Vector3(-20f, 32f, 0f)).GetComponent<MineRock>();
        Destructible vein = Spawn("rock4_copper", new Vector3(0f, 32f, 20f)).GetComponent<Destructible>();
        // The ids are built as "zdo:" plus the ZDO uid, the same form the resource-marks endpoint
        // reports, so they can be compared directly with its marks.
        string copperId = "zdo:" + copper.m_nview.GetZDO().m_uid, tinId = "zdo:" + tin.m_nview.GetZDO().m_uid, veinId = "zdo:" + vein.m_nview.GetZDO().m_uid;
        // The rocks get two seconds of play before any damage, so they already exist in the game
        // when they are mined.
        Play(2f);
        for (int i = 0; i < 3; i++) copper.DamageArea(i, Pickaxe);
        for (int i = 0; i < 2; i++) tin.RPC_Hit(0L, Pickaxe, i);
        vein.RPC_Damage(0L, Pickaxe);
        // Single asserts that exactly one MineRock5 is left at this point, so the copper rock must
        // already be gone and a new one must have appeared after the vein was destroyed.
        MineRock5 fragments = MineRock5.FindObjectsOfType<MineRock5>().Single();
        // Mining these fragments must not add a mark of their own, because the expected list below
        // holds only the three original ids.
        for (int i = 0; i < 3; i++) fragments.DamageArea(i, Pickaxe);

        JsonElement[] marks = default;
        // The lambda stores the array it counts into marks, so the assertions below read the same
        // snapshot that ended the wait.
        Assert.True(PlayUntil(() => (marks = Json("/api/resource-marks").GetProperty("marks").EnumerateArray().ToArray()).Length == 3));
        // Both sides are sorted because the test does not depend on the order in which the
        // endpoint lists its marks.
        Assert.Equal(new[] { copperId, tinId, veinId }.OrderBy(i => i), marks.Select(m => m.GetProperty("id").GetString()).OrderBy(i => i));
        Assert.All(marks, m => Assert.True(m.GetProperty("mined").GetBoolean() && m.GetProperty("depleted").GetBoolean()));
    }

    /// <summary>
    /// Builds a creature from a bare GameObject with ZNetView and Character instead of going
    /// through Spawn, and sets its position and level directly; its name is the prefab the alert
    /// code sees.
    /// </summary>
    private static GameObject Creature(string prefab, Vector3 at, int level = 1)
    {
        var go = new GameObject(prefab, typeof(ZNetView), typeof(Character));
        go.transform.position = at;
        go.GetComponent<Character>().m_level = level;
        return go;
    }

    private JsonElement[] Events() => Json("/api/alerts").GetProperty("events").EnumerateArray().ToArray();
    /// <summary>
    /// Only messages starting with "Wayfinder: " count here, so cooldown and travel messages from
    /// other features never affect these counts.
    /// </summary>
    private string[] Messages() => MessageHud.instance.m_shown.Select(m => m.text).Where(t => t.StartsWith("Wayfinder: ")).ToArray();

    [Fact]
    public void RareEncountersAreListedInAlertsWithOneCentreMessageAtMostEvery8Seconds()
    {
        Load("[Tracking]\nPreset = Creatures\n");
        // At level 3 this boar shows as "2★ Boar", one star fewer than its level; the level 2 boar
        // beside it is expected to raise no event, because only one "animal" kind appears among
        // the five.
        Spawn("Boar", new Vector3(30f, 32f, 0f)).GetComponent<Character>().m_level = 3;
        Spawn("Boar", new Vector3(40f, 32f, 0f)).GetComponent<Character>().m_level = 2;
        Spawn("Serpent", new Vector3(0f, 30f, 120f));
        Creature("Fenring_Cultist_Hildir", new Vector3(-60f, 32f, 0f));
        Spawn("Leviathan", new Vector3(0f, 30f, -150f));
        RandEventSystem.instance.SetRandomEvent(new RandomEvent { m_name = "army_eikthyr", m_startMessage = "The ground is shaking", m_duration = 600f }, new Vector3(20f, 32f, 20f));
        Assert.True(PlayUntil(() => Events().Length == 5, 20f));
        // Kinds are compared in alphabetical order, one event per kind: the boar, leviathan,
        // Hildir cultist, raid and serpent.
        Assert.Equal(new[] { "animal", "leviathan", "miniboss", "raid", "serpent" }, Events().Select(e => e.GetProperty("kind").GetString()).OrderBy(k => k));
        Assert.Contains(Events(), e => e.GetProperty("title").GetString() == "2★ Boar");
        Assert.Contains(Events(), e => e.GetProperty("title").GetString() == "Geirrhafa");
        Assert.Equal("The ground is shaking", Json("/api/alerts").GetProperty("raid").GetProperty("name").GetString());
        // Five events arrive but only one centre message is shown, the raid's start message, and
        // "+4 more" counts the other four folded into it.
        Assert.Equal(new[] { "Wayfinder: The ground is shaking (+4 more in Wayfinder)" }, Messages());

        // This second serpent's event must wait for the message spacing: after 3 s the count is
        // still one, and a second message appears only later.
        Spawn("Serpent", new Vector3(0f, 30f, 100f));
        Play(3f);
        Assert.Single(Messages());
        Assert.True(PlayUntil(() => Messages().Length == 2, 20f));
        // The 100 m matches this serpent's offset of 100 along z from the player's start at the
        // origin.
        Assert.Equal("Wayfinder: Serpent nearby · 100 m", Messages().Last());
    }

    [Fact]
    public void AnimalAlertsFollowTheStarsSpeciesWildAndRadiusSettings()
    {
        // Each later spawn fails one of these filters, except the level 2 wild boar at 20 m.
        Load("[Tracking]\nPreset = Creatures\n[Alerts]\nMinimumStars = 1\nAnimalSpecies = Boar\nRadiusMeters = 100\n");
        // A level 3 boar marked tamed in its ZDO, expected to be skipped because it is not wild.
        GameObject tamed = Spawn("Boar", new Vector3(10f, 32f, 0f));
        tamed.GetComponent<Character>().m_level = 3;
        tamed.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tamed, true);
        Spawn("Boar", new Vector3(20f, 32f, 0f)).GetComponent<Character>().m_level = 2;
        // Level 3, but 150 m away, which is beyond the 100 m radius.
        Spawn("Boar", new Vector3(150f, 32f, 0f)).GetComponent<Character>().m_level = 3;
        // Three stars' worth of level, but its species is not in the AnimalSpecies list.
        Creature("Deer", new Vector3(30f, 32f, 0f), 3).GetComponent<Character>().m_faction = Character.Faction.AnimalsVeg;
        // Default level 1 is zero stars, below MinimumStars = 1.
        Spawn("Boar", new Vector3(0f, 32f, 25f));
        Play(12f);
        JsonElement alert = Assert.Single(Events());
        Assert.Equal("1★ Boar", alert.GetProperty("title").GetString());
        // The 20 m comes from the boar at x = 20 with the player at the origin.
        Assert.Equal(20f, alert.GetProperty("distance").GetSingle());
    }

    /// <summary>
    /// Sets the piece's creator to the local player, and the building tests rely on that: a piece
    /// placed with Spawn alone gets no record (see the single workbench expected further down).
    /// </summary>
    private GameObject Build(string prefab, Vector3 at)
    {
        GameObject piece = Spawn(prefab, at);
        piece.GetComponent<Piece>().SetCreator(Player.GetPlayerID());
        return piece;
    }

    private JsonElement[] Records() => Json("/api/visibility").GetProperty("records").EnumerateArray().ToArray();
    /// <summary>
    /// Single throws unless exactly one record of that kind exists, so callers also assert that
    /// there is no duplicate.
    /// </summary>
    private JsonElement Record(string kind) => Records().Single(r => r.GetProperty("kind").GetString() == kind);

    [Fact]
    public void CustomWatchesRaiseWatchAlerts()
    {
        Load("[Tracking]\nPreset = All\n");
        Play(1f);
        // Doubled braces are literal braces in the interpolated string; every watch shares radius
        // 200, cooldown 600 and threshold 0.25, and only id, kind and pattern vary.
        string Watch(string id, string kind, string pattern = "*") =>
            $"{{\"id\":\"{id}\",\"name\":\"{id}\",\"kind\":\"{kind}\",\"pattern\":\"{pattern}\",\"anchor\":\"player\",\"enabled\":true,\"minStars\":0,\"radius\":200,\"cooldown\":600,\"x\":0,\"z\":0,\"threshold\":0.25}}";
        // "Grey*" and "*g" both match Greyling, so that one creature must raise two separate watch
        // events.
        string watches = string.Join(",", Watch("Greys", "creature", "Grey*"), Watch("Ending in g", "creature", "*g"), Watch("Damaged", "baseDamage"), Watch("Low fire", "fuelLow"), Watch("Lost portal", "portalDisconnected"), Watch("Copper", "resourcePresent", "Copper*"));
        // Posts a saveWatches command carrying the fields from Identity(), then passes the reply
        // and the jobs path to Finish before any target is placed.
        Finish("/api/visibility/jobs", Post("/api/visibility/command", $"{{{Identity()},\"action\":\"saveWatches\",\"watches\":[{watches}]}}"));
        Spawn("Greyling", new Vector3(30f, 32f, 0f));
        // Health is stored as 20 so the workbench counts as damaged; the fire pit's fuel of 1 is
        // meant to trip the fuelLow watch.
        Build("piece_workbench", new Vector3(-10f, 32f, 0f)).GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, 20f);
        Build("fire_pit", new Vector3(-10f, 32f, 5f)).GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 1f);
        // A lone portal with no partner, which is what the "Lost portal" watch fires on.
        Build("portal_wood", new Vector3(-10f, 32f, 10f));
        Spawn("MineRock_Copper", new Vector3(40f, 32f, 40f));
        Assert.True(PlayUntil(() => Events().Length == 6, 40f));
        // Each title is the watch name, " · ", then the target's display name.
        Assert.Equal(new[] { "Copper · Copper deposit", "Damaged · Workbench", "Ending in g · Greyling", "Greys · Greyling", "Lost portal · [piece_portal]", "Low fire · fire pit" },
            Events().Select(e => e.GetProperty("title").GetString()).OrderBy(t => t));
        Assert.All(Events(), e => Assert.Equal("watch", e.GetProperty("kind").GetString()));
    }

    /// <summary>
    /// Clears GUI.Drawn before stepping one frame, so the result holds only what that single frame
    /// drew.
    /// </summary>
    private static string[] Drawn()
    {
        GUI.Drawn.Clear();
        Frame.Step();
        return GUI.Drawn.ToArray();
    }

    [Fact]
    public void TheBoatAboardShowsItsHullPanelAndLowCriticalAndDamageNotices()
    {
        Load("[Tracking]\nPreset = Sailing\n");
        GameObject karve = Spawn("Karve", new Vector3(0f, 31f, 0f));
        Play(6f);
        Assert.Equal(new[] { "Karve · Aboard", "Hull 100%" }, Drawn());

        // 75 damage takes the hull from 100% to 25%, and the panel shows the change as -75%.
        karve.GetComponent<WearNTear>().Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 75f } });
        Play(6f);
        Assert.Equal(new[] { "Karve · Aboard", "Hull 25% · -75%" }, Drawn());
        Assert.Equal("Wayfinder: Karve · Low hull · 25% (-75%) nearby · 0 m", Messages().Last());
        System.Threading.Thread.Sleep(2100); // the notices' own cooldown runs on the real clock
        // Another 15 damage gives 25 − 15 = 10%, low enough to trigger the critical notice instead
        // of the low one.
        karve.GetComponent<WearNTear>().Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 15f } });
        Play(6f);
        Assert.Equal("Wayfinder: Karve · Critical hull · 10% (-15%) nearby · 0 m", Messages().Last());
        // With the HUD hidden by the user, the boat panel draws nothing at all.
        Hud.instance.m_userHidden = true;
        Assert.Empty(Drawn());
    }

    [Fact]
    public void SailingShowsTheWindWeatherAndTheBoatsSpeedSetting()
    {
        Load("[Tracking]\nPreset = Sailing\n");
        Ship karve = Spawn("Karve", new Vector3(0f, 31f, 0f)).GetComponent<Ship>();
        karve.m_speed = Ship.Speed.Half;
        // A unit wind direction; the reported windX is simply its x part, 0.6.
        EnvMan.instance.m_windDir = new Vector3(0.6f, 0f, 0.8f);
        EnvMan.instance.m_currentEnv.m_name = "Rain";
        JsonElement sailing = default;
        Assert.True(PlayUntil(() => Json("/api/visibility").TryGetProperty("sailing", out sailing) && sailing.GetProperty("boat").GetBoolean()));
        Assert.Equal("Half", sailing.GetProperty("speedSetting").GetString());
        Assert.Equal("Rain", sailing.GetProperty("weather").GetString());
        Assert.Equal(0.6f, sailing.GetProperty("windX").GetSingle());
        // The expected sail factor comes from the ship's own GetWindAngleFactor, compared to 3
        // decimal places, so no fixed number is assumed here.
        Assert.Equal(karve.GetWindAngleFactor(), sailing.GetProperty("sailFactor").GetSingle(), 3);
    }

    [Fact]
    public void NearbyBuildingsAreRecordedWithFireFuelAndPortalTargets()
    {
        Load("[Tracking]\nPreset = Building\n");
        Build("piece_workbench", new Vector3(5f, 32f, 0f));
        // Placed without a creator, this workbench is expected to have no record.
        Spawn("piece_workbench", new Vector3(8f, 32f, 0f));
        // A stored fuel of 5 is reported as 0.5, a fraction and not the raw amount, and the fire
        // counts as burning.
        Build("fire_pit", new Vector3(5f, 32f, 5f)).GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 5f);
        // Two player-built portals 195 m apart both carry the tag "base", which links them to each
        // other.
        GameObject home = Build("portal_wood", new Vector3(5f, 32f, 10f)), away = Build("portal_wood", new Vector3(200f, 32f, 10f));
        home.GetComponent<TeleportWorld>().SetText("base");
        away.GetComponent<TeleportWorld>().SetText("base");
        // An untagged third portal, expected to report portal = 0.
        Build("portal_wood", new Vector3(5f, 32f, 15f));
        JsonElement[] records = default;
        // Five records: the built workbench, the fire pit and all three portals, including the far
        // one at x = 200.
        Assert.True(PlayUntil(() => (records = Records()).Length == 5));
        JsonElement fire = records.Single(r => r.GetProperty("prefab").GetString() == "fire_pit");
        Assert.Equal(0.5f, fire.GetProperty("fuel").GetSingle(), 2);
        Assert.Equal(1, fire.GetProperty("burning").GetInt32());
        // Both linked portals share the name "Portal · base", so x = 5 picks the home one, whose
        // target must be the away portal's ZDO id.
        JsonElement linked = records.Single(r => r.GetProperty("name").GetString() == "Portal · base" && r.GetProperty("x").GetSingle() == 5f);
        Assert.Equal(1, linked.GetProperty("portal").GetInt32());
        Assert.Equal("zdo:" + away.GetComponent<ZNetView>().GetZDO().m_uid, linked.GetProperty("portalTarget").GetString());
        Assert.Equal(0, records.Single(r => r.GetProperty("z").GetSingle() == 15f).GetProperty("portal").GetInt32());
        Assert.Single(records, r => r.GetProperty("prefab").GetString() == "piece_workbench");
    }

    [Fact]
    public void TheHostIndexesEveryStoredBuildingInTheWorld()
    {
        // FullWorldBuildingIndex lets a building far from the player be recorded from stored world
        // data.
        Load("[Tracking]\nPreset = Building\n[Scan performance]\nFullWorldBuildingIndex = true\n");
        Build("piece_workbench", new Vector3(1500f, 32f, -1200f));
        Spawn("piece_workbench", new Vector3(1500f, 32f, -1210f));
        JsonElement visibility = default;
        // Waits until the serverIndex section reports completed, because the far record may only
        // be present after that.
        Assert.True(PlayUntil(() => (visibility = Json("/api/visibility")).TryGetProperty("serverIndex", out JsonElement index) && index.GetProperty("completed").GetBoolean()));
        JsonElement far = Records().Single();
        Assert.Equal("server-record", far.GetProperty("source").GetString());
        Assert.Equal(1500f, far.GetProperty("x").GetSingle());
        // "1001" is the owner the far workbench is expected to report; it was placed through
        // Build, which sets the player as creator.
        Assert.Equal("1001", far.GetProperty("owner").GetString());
    }

    [Fact]
    public void AClientThatDoesNotHostIndexesNothing()
    {
        Load("[Tracking]\nPreset = Building\n[Scan performance]\nFullWorldBuildingIndex = true\n");
        // With m_isServer false the same setting must index nothing: hosting and completed both
        // stay false.
        ZNet.instance.m_isServer = false;
        Build("piece_workbench", new Vector3(1500f, 32f, -1200f));
        Play(20f);
        JsonElement index = Json("/api/visibility").GetProperty("serverIndex");
        Assert.False(index.GetProperty("hosting").GetBoolean() || index.GetProperty("completed").GetBoolean());
        Assert.Empty(Records());
    }

    [Fact]
    public void AGraveIsRecordedWhereThePlayerDied()
    {
        Load("[Tracking]\nPreset = Custom\n[Tracking - Custom]\nGraves = true\n");
        Player.transform.position = new Vector3(12f, 32f, 7f);
        // Play runs for two seconds at the new position before the death, and the grave record is
        // then expected at x = 12.
        Play(2f);
        Player.OnDeath();
        Play(12f);
        JsonElement grave = Record("grave");
        Assert.Equal("Grave: Stranger", grave.GetProperty("name").GetString());
        Assert.Equal("1001", grave.GetProperty("owner").GetString());
        Assert.Equal(12f, grave.GetProperty("x").GetSingle());
    }

    [Fact]
    public void SpawnersAreRecordedAndOneDestroyedBeforeItsScanIsRecordedRemoved()
    {
        Load("[Tracking]\nPreset = Creatures\n");
        // The first nest exists for two seconds before the second is placed; the second is
        // destroyed three seconds after it appears.
        Spawn("Spawner_GreydwarfNest", new Vector3(40f, 32f, 0f));
        Play(2f);
        GameObject early = Spawn("Spawner_GreydwarfNest", new Vector3(-40f, 32f, 0f));
        Play(3f);
        early.GetComponent<ZNetView>().Destroy();
        JsonElement[] records = default;
        Assert.True(PlayUntil(() => (records = Records()).Length == 2, 40f));
        Assert.All(records, r => Assert.Equal("spawner", r.GetProperty("kind").GetString()));
        // The destroyed nest still keeps a record, flagged removed; the surviving one is not.
        Assert.True(records.Single(r => r.GetProperty("x").GetSingle() == -40f).GetProperty("removed").GetBoolean());
        Assert.False(records.Single(r => r.GetProperty("x").GetSingle() == 40f).GetProperty("removed").GetBoolean());
    }

    [Fact]
    public void FishNearbyAreRecordedWithQualityAndWhetherOutOfWater()
    {
        Load("[Tracking]\nPreset = Fishing\n");
        // The two fish differ in height: this one at y = 28 is expected to be "observed", the one
        // at 32 "out of water"; Fish1 is listed under the name Perch.
        Spawn("Fish1", new Vector3(10f, 28f, 0f)).GetComponent<ItemDrop>().m_itemData.m_quality = 3;
        Spawn("Fish1", new Vector3(-10f, 32f, 0f));
        JsonElement[] fish = default;
        Assert.True(PlayUntil(() => (fish = Records()).Length == 2));
        JsonElement swimming = fish.Single(f => f.GetProperty("x").GetSingle() == 10f);
        Assert.Equal(("Perch", 3, "observed"), (swimming.GetProperty("name").GetString(), swimming.GetProperty("quality").GetInt32(), swimming.GetProperty("state").GetString()));
        Assert.Equal("out of water", fish.Single(f => f.GetProperty("x").GetSingle() == -10f).GetProperty("state").GetString());
    }

    [Fact]
    public void CrewWhoShareTheirPositionAndPingsAreShown()
    {
        Load("[Tracking]\nPreset = Sailing\n");
        Player mate = Spawn("Player", new Vector3(60f, 32f, -20f)).GetComponent<Player>();
        mate.m_playerName = "Astrid";
        // Registers a peer with id 2 and marks its position public, which is what lets it appear
        // in the crew list.
        ZNet.instance.AddPeer(2L, "Astrid", mate.GetZDOID());
        ZNet.instance.SetPlayerPosition(2L, mate.transform.position, true);
        Play(1f);
        Chat.instance.SendPing(new Vector3(100f, 32f, 100f));
        JsonElement visibility = default;
        // The ping is sent from the local player, so it carries the local player's name and the z
        // of 100 it was sent at.
        Assert.True(PlayUntil(() => (visibility = Json("/api/visibility")).TryGetProperty("pings", out JsonElement pings) && pings.GetArrayLength() == 1));
        JsonElement astrid = visibility.GetProperty("crew").EnumerateArray().Single(c => !c.GetProperty("you").GetBoolean());
        Assert.Equal(("Astrid", 60f, true), (astrid.GetProperty("name").GetString(), astrid.GetProperty("x").GetSingle(), astrid.GetProperty("conditionKnown").GetBoolean()));
        JsonElement ping = Assert.Single(visibility.GetProperty("pings").EnumerateArray());
        Assert.Equal(("Stranger", 100f), (ping.GetProperty("name").GetString(), ping.GetProperty("z").GetSingle()));

        // Turning the position private removes the mate, leaving only the local player's own
        // entry.
        ZNet.instance.SetPlayerPosition(2L, mate.transform.position, false);
        Assert.True(PlayUntil(() => Json("/api/visibility").GetProperty("crew").GetArrayLength() == 1));
    }

    [Fact]
    public void ADestroyedBuildingsRecordIsMarkedRemoved()
    {
        Load("[Tracking]\nPreset = Building\n");
        GameObject bench = Build("piece_workbench", new Vector3(5f, 32f, 0f));
        Assert.True(PlayUntil(() => Records().Length == 1));
        // 500 damage destroys the workbench, but its record stays and changes to removed instead
        // of disappearing.
        bench.GetComponent<WearNTear>().Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 500f } });
        Assert.True(PlayUntil(() => Records().Single().GetProperty("removed").GetBoolean()));
        Assert.Equal("removed", Records().Single().GetProperty("state").GetString());
    }

    /// <summary>
    /// Opens the large map, then holds shift for a whole frame before the press and until after the
    /// release, so the press and release are seen as a shift-click at the given pointer position.
    /// </summary>
    private void ShiftClick(Vector2 at)
    {
        Minimap.instance.SetMapMode(Minimap.MapMode.Large);
        Input.SetKey(KeyCode.LeftShift, true);
        Frame.Step();
        ZInput.pointerPosition = at;
        Minimap.instance.OnMapLeftDown();
        Frame.Step();
        Minimap.instance.OnMapLeftUp();
        Input.SetKey(KeyCode.LeftShift, false);
    }

    [Fact]
    public void AShiftClickOnTheLargeMapTeleportsThePlayerThereUnlessOnCooldownOffTheWorldOrMounted()
    {
        Load();
        Play(1f);
        // Click (960, 540) maps to the player's position at the origin. This click is 100 px right
        // and 50 px up from it, and the player lands at x 400, z 200, four units per pixel at the
        // default zoom.
        ShiftClick(new Vector2(1060f, 590f));
        Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
        GameHost.Run(1.1f);
        Assert.Equal(new Vector3(400f, 32.5f, 200f), Player.transform.position);

        // A second click right after landing must be refused with the cooldown message.
        ShiftClick(new Vector2(960f, 540f));
        Assert.Equal("Map travel is on cooldown. Try again in a moment.", MessageHud.instance.m_shown.Last().text);
        GameHost.Run(1f);
        // At zoom 20, a click 600 px right of centre is expected to fall outside the world edge.
        Minimap.instance.m_largeZoom = 20f;
        ShiftClick(new Vector2(1560f, 540f));
        Assert.Equal("Choose a point inside the world edge.", MessageHud.instance.m_shown.Last().text);
        Player.m_attached = true;
        ShiftClick(new Vector2(960f, 540f));
        Assert.Equal("Stand up or dismount before map travel.", MessageHud.instance.m_shown.Last().text);
        GameHost.Run(2f);
        // None of the three refused clicks moved the player.
        Assert.Equal(new Vector3(400f, 32.5f, 200f), Player.transform.position);

        // A teleport still loading its area lands on whatever stands at the point.
        Player.m_attached = false;
        // A 3 s teleport keeps the area loading during the landing; the 4 m box centred at y 34
        // has its top at 36, and the player ends at 36.5.
        Player.m_teleportDuration = 3f;
        var rock = new GameObject("Rock", typeof(BoxCollider)) { layer = LayerMask.NameToLayer("static_solid") };
        rock.GetComponent<BoxCollider>().size = new Vector3(4f, 4f, 4f);
        rock.transform.position = new Vector3(0f, 34f, 0f);
        ShiftClick(new Vector2(960f, 540f));
        GameHost.Run(4f);
        Assert.Equal(new Vector3(0f, 36.5f, 0f), Player.transform.position);
    }

    [Fact]
    public void QuickDeathShortensTheRespawnWaitToTheClampedDelay()
    {
        // A 0.1 s delay is clamped. The player has not respawned after 0.4 s but has after 0.6 s,
        // so the delay actually used lies in that window.
        Load("[Quick Death]\nEnabled = true\nDelaySeconds = 0.1\n");
        Play(1f);
        Player.OnDeath();
        GameHost.Run(0.4f);
        Assert.False(Player.m_localPlayer);
        GameHost.Run(0.2f);
        Assert.True(Player.m_localPlayer);

        // BepInEx's Bind hands back the existing entry for the same section and key, so this turns
        // Quick Death off for the running plugin.
        Plugin.Config.Bind("Quick Death", "Enabled", false).Value = false;
        Play(1f);
        // Uses m_localPlayer, the player present after the respawn. With Quick Death off, no
        // respawn comes within 9 s, and one comes by 10.2 s.
        Player.m_localPlayer.OnDeath();
        GameHost.Run(9f);
        Assert.False(Player.m_localPlayer);
        GameHost.Run(1.2f);
        Assert.True(Player.m_localPlayer);
    }

    /// <summary>
    /// SingleOrDefault returns null when no button has this label, which the last test relies on,
    /// and throws if two buttons share it.
    /// </summary>
    private static Button MenuButton(string label) =>
        Menu.instance.menuEntriesParent.GetComponentsInChildren<Button>().SingleOrDefault(b => b.GetComponentInChildren<Text>().text == label);

    [Fact]
    public void UnstuckInThePauseMenuLiftsAStuckPlayerOntoAClearSurface()
    {
        Load();
        // A terrain heightmap at y = 32 with a 4 m rock centred at 33 over the player, so the
        // player starts inside solid geometry.
        var ground = new GameObject("Ground", typeof(MeshCollider), typeof(Heightmap)) { layer = LayerMask.NameToLayer("terrain") };
        ground.GetComponent<Heightmap>().m_collider = ground.GetComponent<MeshCollider>();
        ground.GetComponent<MeshCollider>().sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0f, 32f, 0f), new Vector3(64f, 0f, 64f)) };
        var rock = new GameObject("Rock", typeof(BoxCollider)) { layer = LayerMask.NameToLayer("static_solid") };
        rock.transform.position = new Vector3(0f, 33f, 0f);
        rock.GetComponent<BoxCollider>().size = new Vector3(4f, 4f, 4f);
        Play(1f);
        // Escape is held for one frame only, which opens the pause menu.
        Input.SetKey(KeyCode.Escape, true);
        Frame.Step();
        Input.SetKey(KeyCode.Escape, false);
        GameHost.Run(0.5f);
        MenuButton("Unstuck").onClick.Invoke();
        Assert.False(Menu.IsVisible());
        GameHost.Run(5f);
        // The rock's top is 33 + 2 = 35, and the player is expected to end 0.18 above it.
        Assert.Equal(35.18f, Player.transform.position.y, 2);
        Assert.Contains("Recovered to a clear surface.", MessageHud.instance.m_shown.Select(m => m.text));
    }

    [Fact]
    public void WithTheSeparateUnstuckAndMapTeleportLoadedNeitherBuiltInIsAdded()
    {
        // Loading this test assembly adds both empty plugins above, and their GUIDs are expected
        // to suppress the built-in Unstuck button and the shift-click teleport.
        Load("", typeof(SeparateUnstuck).Assembly);
        Play(1f);
        Menu.instance.Show();
        GameHost.Run(0.5f);
        Assert.NotNull(MenuButton("Continue"));
        Assert.Null(MenuButton("Unstuck"));
        ShiftClick(new Vector2(1060f, 590f));
        GameHost.Run(3f);
        // The same shift-click that moved the player in the teleport test leaves them at their
        // start here.
        Assert.Equal(new Vector3(0f, 32f, 0f), Player.transform.position);
    }
}
