// The jobs of the local HTTP bridge and its request rules.
using System.Linq;
using System.Net;
using System.Text.Json;
using Host;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test loads the plugin with an optional tracking section, advances game time with Play or
/// PlayUntil, and reads the bridge's JSON endpoints; writes are posted with an Identity block, and
/// their outcome is awaited with Finish on the matching jobs endpoint.
/// </summary>
public class BridgeTests : BridgeTest
{
    [Fact]
    public void StateShowsThePlayerInTheWorldAndTheirDeathAndRespawn()
    {
        Load();
        Player.transform.position = new Vector3(120f, 32f, -40f);
        // One second of play lets the bridge publish a fresh state.
        Play(1f);
        JsonElement state = State;
        Assert.True(state.GetProperty("connected").GetBoolean());
        Assert.Equal(120f, state.GetProperty("x").GetSingle());
        Assert.Equal(-40f, state.GetProperty("z").GetSingle());
        Assert.Equal("Stand-in world", state.GetProperty("world").GetString());
        Assert.Equal("Meadows", state.GetProperty("biome").GetString());
        Assert.Equal("Stranger", state.GetProperty("name").GetString());
        Assert.Equal("alive", state.GetProperty("playerState").GetString());

        // Zero health reads as dead; after OnDeath the state is respawning while dead and
        // connected both stay true, and ten seconds later the player is alive again.
        Player.SetHealth(0f);
        Play(1f);
        Assert.Equal("dead", State.GetProperty("playerState").GetString());
        Player.OnDeath();
        Play(1f);
        state = State;
        Assert.Equal("respawning", state.GetProperty("playerState").GetString());
        Assert.True(state.GetProperty("dead").GetBoolean() && state.GetProperty("connected").GetBoolean());
        Play(10f);
        Assert.Equal("alive", State.GetProperty("playerState").GetString());
    }

    [Fact]
    public void TheTerrainImageIsDrawnOnceTerrainIsTrackedAndAMapPagePolls()
    {
        Load("[Tracking]\nPreset = Exploration\n");
        Play(1f);
        // The terrain image does not exist until the map is ready, so the endpoint answers 404.
        Assert.Equal(HttpStatusCode.NotFound, Get("/api/map.png").StatusCode);
        // PlayUntil is given up to 200 seconds here for the terrain to be tracked and drawn.
        Assert.True(PlayUntil(() => State.GetProperty("mapReady").GetBoolean(), 200f));
        var image = Get("/api/map.png");
        Assert.Equal("image/png", image.Content.Headers.ContentType.MediaType);
        byte[] png = Bytes(image);
        // After the leading bytes, bytes 18 and 19 are read as a big-endian 16-bit value, which in
        // the PNG header is the low half of the image width: 512 is 2 × 256 + 0.
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, png.Take(4));
        Assert.Equal(512, png[18] * 256 + png[19]);
    }

    [Fact]
    public void TheWorldsLocationsAreListed()
    {
        Load("[Tracking]\nPreset = Exploration\n");
        ZoneSystem.instance.RegisterLocation("Crypt2", new Vector3(900f, 30f, -300f), false);
        // The registered crypt brings the total to two locations.
        Assert.True(PlayUntil(() => State.GetProperty("poiCount").GetInt32() == 2));
        JsonElement pois = Json("/api/pois");
        // The location list names the world it belongs to.
        Assert.Equal("20240101", pois.GetProperty("worldId").GetString());
        JsonElement crypt = pois.GetProperty("locations").EnumerateArray().Single(l => l.GetProperty("prefab").GetString() == "Crypt2");
        Assert.Equal(900f, crypt.GetProperty("x").GetSingle());
        // A location that is registered but not yet placed reports placed as false.
        Assert.False(crypt.GetProperty("placed").GetBoolean());
    }

    [Fact]
    public void CreaturesWithin400MetresAreListed()
    {
        Load("[Tracking]\nPreset = Creatures\n");
        Spawn("Boar", new Vector3(20f, 32f, 10f)).GetComponent<Character>().m_level = 3;
        Spawn("Greyling", new Vector3(-60f, 32f, 0f));
        // This greyling is outside the 400-metre range, so only one Greyling is listed.
        Spawn("Greyling", new Vector3(0f, 32f, 450f));
        Assert.True(PlayUntil(() => State.GetProperty("entityCount").GetInt32() > 0));
        JsonElement[] entities = Json("/api/entities").GetProperty("entities").EnumerateArray().ToArray();
        Assert.Equal(new[] { "Boar", "Greyling" }, entities.Select(e => e.GetProperty("prefab").GetString()).OrderBy(p => p));
        JsonElement boar = entities.Single(e => e.GetProperty("prefab").GetString() == "Boar");
        Assert.True(boar.GetProperty("animal").GetBoolean());
        // The boar is flagged as an animal and keeps the level set on its Character.
        Assert.Equal(3, boar.GetProperty("level").GetInt32());
    }

    [Fact]
    public void OreDepositsWithin400MetresAreListed()
    {
        Load("[Tracking]\nPreset = OreOnly\n");
        Spawn("MineRock_Copper", new Vector3(30f, 32f, 30f));
        Spawn("MineRock_Tin", new Vector3(-100f, 32f, 50f));
        // A boar in range is not a resource and must not appear.
        Spawn("Boar", new Vector3(10f, 32f, 0f));
        // Both ore rocks are listed, and copper is picked out by its mineral field.
        Assert.True(PlayUntil(() => Json("/api/resources").GetProperty("resources").GetArrayLength() == 2));
        JsonElement copper = Json("/api/resources").GetProperty("resources").EnumerateArray().Single(r => r.GetProperty("mineral").GetString() == "Copper");
        Assert.Equal("MineRock_Copper", copper.GetProperty("prefab").GetString());
        Assert.Equal(30f, copper.GetProperty("z").GetSingle());
    }

    [Fact]
    public void VisibilityIsServedInFullAsADeltaSinceTheLastCursorAndCompact()
    {
        Load("[Tracking]\nPreset = Building\n");
        // Setting the creator gives the workbench an owner, which the record reports as that id in
        // text.
        Spawn("piece_workbench", new Vector3(10f, 32f, 10f)).GetComponent<Piece>().SetCreator(Player.GetPlayerID());
        JsonElement full = default;
        Assert.True(PlayUntil(() => (full = Json("/api/visibility")).GetProperty("records").GetArrayLength() > 0));
        JsonElement bench = full.GetProperty("records")[0];
        Assert.Equal("Workbench", bench.GetProperty("name").GetString());
        Assert.Equal("1001", bench.GetProperty("owner").GetString());
        // A snapshot started before the previous one was published builds on an older one and is
        // served in full; a map page then simply takes the next.
        string cursor = null;
        JsonElement delta = default;
        // Up to three rounds: take the current cursor, wait for the visibility version to change,
        // then ask for changes since that cursor. The tries > 0 guard keeps the default
        // JsonElement from being read on the first pass.
        for (int tries = 0; tries < 3 && !(tries > 0 && delta.GetProperty("delta").GetBoolean()); tries++)
        {
            cursor = Json("/api/visibility").GetProperty("cursor").GetString();
            string version = State.GetProperty("visibilityVersion").GetString();
            Assert.True(PlayUntil(() => State.GetProperty("visibilityVersion").GetString() != version));
            delta = Json("/api/visibility?since=" + cursor);
        }
        Assert.True(delta.GetProperty("delta").GetBoolean());
        // A delta names the cursor it builds on.
        Assert.Equal(cursor, delta.GetProperty("baseCursor").GetString());
        // With reuse=1 the response lists reuseFields, which must include watches.
        Assert.Contains("watches", Json("/api/visibility?reuse=1&since=" + cursor).GetProperty("reuseFields").EnumerateArray().Select(f => f.GetString()));
        // An unknown cursor gets a full snapshot, not a delta.
        Assert.False(Json("/api/visibility?since=stale").GetProperty("delta").GetBoolean());
    }

    [Fact]
    public void ResourceMarksListWhatThePlayerReportedAndAStaleVersionIsRefused()
    {
        Load("[Tracking]\nPreset = OreOnly\n");
        Spawn("MineRock_Copper", new Vector3(30f, 32f, 30f));
        JsonElement rock = default;
        Assert.True(PlayUntil(() => (rock = Json("/api/resources").GetProperty("resources")).GetArrayLength() == 1));
        rock = rock[0];
        JsonElement marks = Json("/api/resource-marks");
        // Before any report the mark store is ready and empty; its version is later sent back as
        // expectedVersion.
        Assert.True(marks.GetProperty("ready").GetBoolean());
        Assert.Equal(0, marks.GetProperty("marks").GetArrayLength());
        // The report marks the listed rock as depleted, keyed by its observation id.
        string report = $"\"marks\":[{{\"id\":\"{rock.GetProperty("observationId").GetString()}\",\"prefab\":\"MineRock_Copper\",\"x\":30,\"y\":32,\"z\":30,\"hasY\":true,\"depleted\":true}}]";
        JsonElement job = Finish("/api/visibility/jobs", Post("/api/visibility/command", $"{{{Identity()},\"action\":\"markResources\",\"expectedVersion\":\"{marks.GetProperty("version").GetString()}\",{report}}}"));
        Assert.Equal("done", job.GetProperty("status").GetString());
        JsonElement mark = Json("/api/resource-marks").GetProperty("marks")[0];
        Assert.Equal(rock.GetProperty("observationId").GetString(), mark.GetProperty("id").GetString());
        Assert.True(mark.GetProperty("depleted").GetBoolean());
        // The same report with a version that does not match is rejected as a version conflict.
        job = Finish("/api/visibility/jobs", Post("/api/visibility/command", $"{{{Identity()},\"action\":\"markResources\",\"expectedVersion\":\"old\",{report}}}"));
        Assert.Equal("versionConflict", job.GetProperty("code").GetString());
    }

    [Fact]
    public void ImportedPinsAreAddedToTheMapWithoutDuplicatesAndTheMapIsSaved()
    {
        Load();
        Play(1f);
        // An existing prefixed pin at (100, 200) makes the imported Home portal at (100.4, 200.2)
        // a duplicate, so one pin is skipped and two are added.
        Minimap.instance.AddPin(new Vector3(100f, 0f, 200f), Minimap.PinType.Icon4, "[WF] Home portal", true, false);
        string pins = "\"pins\":[{\"name\":\"Home portal\",\"type\":\"portal\",\"position\":[100.4,200.2]},"
            + "{\"name\":\"Elder\",\"type\":\"boss\",\"position\":[-800,1200],\"isChecked\":true},{\"name\":\"<b>Copper</b>\",\"type\":\"resource\",\"position\":[30,30]}]";
        JsonElement job = Finish("/api/pins/jobs", Post("/api/pins/import", $"{{{Identity()},{pins}}}"));
        Assert.Equal("done", job.GetProperty("status").GetString());
        Assert.Equal(2, job.GetProperty("added").GetInt32());
        Assert.Equal(1, job.GetProperty("skipped").GetInt32());
        // Imported names gain the [WF] prefix; the boss type maps to Boss and keeps its checked
        // flag.
        Minimap.PinData elder = Minimap.instance.m_pins.Single(p => p.m_name == "[WF] Elder");
        Assert.Equal(Minimap.PinType.Boss, elder.m_type);
        Assert.True(elder.m_checked);
        // Markup is stripped from the copper name, and the resource type maps to Icon2.
        Assert.Contains(Minimap.instance.m_pins, p => p.m_name == "[WF] Copper" && p.m_type == Minimap.PinType.Icon2);
        // The new pins are written to the profile's map data as name|type|x|z.
        Assert.Contains("[WF] Elder|Boss|-800|1200", Game.instance.GetPlayerProfile().m_mapData);
    }

    [Fact]
    public void AlertPreferencesAreWrittenToTheConfigAndShownInAlerts()
    {
        Load();
        Play(1f);
        string settings = "\"settings\":{\"enabled\":true,\"animals\":true,\"raids\":false,\"serpents\":true,\"leviathans\":true,\"minibosses\":true,"
            + "\"inGame\":true,\"wildOnly\":false,\"minimumStars\":1,\"radius\":300,\"species\":\"Boar\"}";
        // The third argument sets the request id; alerts later report it with the hyphens removed.
        Assert.Equal(HttpStatusCode.Accepted, Post("/api/alerts/settings", $"{{{Identity()},{settings}}}", "6f1c1f0e-0000-4000-8000-000000000001").StatusCode);
        Play(1f);
        // The posted settings reach the plugin's config file after a second of play.
        string config = System.IO.File.ReadAllText(ConfigFile(Guid));
        Assert.Contains("MinimumStars = 1", config);
        Assert.Contains("RadiusMeters = 300", config);
        Assert.Contains("Raids = false", config);
        Assert.Contains("AnimalSpecies = Boar", config);
        JsonElement alerts = Json("/api/alerts");
        Assert.Equal("6f1c1f0e000040008000000000000001", alerts.GetProperty("lastRequest").GetString());
        Assert.Equal(300, alerts.GetProperty("settings").GetProperty("radius").GetInt32());

        // A radius of 900 is refused; nothing is saved and the file keeps 300.
        Post("/api/alerts/settings", $"{{{Identity()},{settings.Replace("300", "900")}}}");
        Play(1f);
        Assert.Contains("Nothing was saved", Json("/api/alerts").GetProperty("settingsError").GetString());
        Assert.Contains("RadiusMeters = 300", System.IO.File.ReadAllText(ConfigFile(Guid)));
    }

    [Fact]
    public void VisibilityCommandsSaveWatchesTrackABoatSetBoatOptionsPingAndMarkADungeon()
    {
        // A custom preset with boats, creatures and locations tracked; the Karve is then the only
        // record.
        Load("[Tracking]\nPreset = Custom\n[Tracking - Custom]\nBoats = true\nCreatures = true\nLocations = true\n");
        Spawn("Karve", new Vector3(0f, 30f, 40f));
        JsonElement boat = default;
        Assert.True(PlayUntil(() => (boat = Json("/api/visibility").GetProperty("records")).GetArrayLength() == 1));
        string boatId = boat[0].GetProperty("id").GetString();
        // Posts one visibility command and waits for its job to finish.
        JsonElement Command(string action) => Finish("/api/visibility/jobs", Post("/api/visibility/command", $"{{{Identity()},\"action\":{action}}}"));

        string watch = "{\"id\":\"w1\",\"name\":\"Trolls\",\"kind\":\"creature\",\"pattern\":\"Troll*\",\"anchor\":\"player\",\"enabled\":true,\"minStars\":0,\"radius\":200,\"cooldown\":600,\"x\":0,\"z\":0,\"threshold\":0.25}";
        // The saved watch list shows up later under watches in the visibility response.
        Assert.Equal("done", Command($"\"saveWatches\",\"watches\":[{watch}]").GetProperty("status").GetString());
        Assert.Equal("done", Command($"\"trackBoat\",\"id\":\"{boatId}\"").GetProperty("status").GetString());
        Assert.Equal("done", Command("\"boatOptions\",\"showBoatHud\":false,\"boatDamageAlerts\":true").GetProperty("status").GetString());
        Assert.Equal("done", Command("\"ping\",\"x\":250,\"z\":-75").GetProperty("status").GetString());
        // A second ping within two seconds of the first is refused.
        Assert.Contains("two seconds", Command("\"ping\",\"x\":10,\"z\":10").GetProperty("error").GetString());
        Assert.Equal("done", Command("\"setCleared\",\"name\":\"Burial Chambers\",\"prefab\":\"Crypt2\",\"x\":900,\"z\":-300,\"cleared\":true").GetProperty("status").GetString());
        // An unknown action is refused with an error that calls it unknown.
        Assert.Contains("unknown", Command("\"fly\"").GetProperty("error").GetString().ToLowerInvariant());

        // showBoatHud set to false is saved as HullDisplay = false.
        Assert.Contains("HullDisplay = false", System.IO.File.ReadAllText(ConfigFile(Guid)));
        // The accepted ping becomes the only world text, placed at its x and z.
        Chat.WorldTextInstance ping = Chat.instance.m_worldTexts.Single();
        Assert.Equal((250f, -75f), (ping.m_position.x, ping.m_position.z));
        JsonElement visibility = default;
        // The dungeon marked cleared joins the boat as a second record.
        Assert.True(PlayUntil(() => (visibility = Json("/api/visibility")).GetProperty("records").GetArrayLength() == 2));
        Assert.Equal(boatId, visibility.GetProperty("trackedBoatId").GetString());
        Assert.Equal("Trolls", visibility.GetProperty("watches")[0].GetProperty("name").GetString());
        Assert.Contains(visibility.GetProperty("records").EnumerateArray(), r => r.GetProperty("state").GetString() == "cleared (reported)");
    }

    [Fact]
    public void ObservationsAreSavedPerWorldBesideThePluginAndLoadedOnTheNextVisit()
    {
        Load("[Tracking]\nPreset = Building\n");
        Spawn("piece_workbench", new Vector3(10f, 32f, 10f)).GetComponent<Piece>().SetCreator(Player.GetPlayerID());
        Assert.True(PlayUntil(() => Json("/api/visibility").GetProperty("records").GetArrayLength() == 1));
        // Stopping the host saves the observations to one JSON file per world in the Observations
        // folder.
        GameHost.Stop();
        Assert.Contains("Workbench", System.IO.File.ReadAllText(System.IO.Directory.GetFiles(Observations, "*.json").Single()));

        GameHost.Start(Folder);
        Load("[Tracking]\nPreset = Building\n");
        JsonElement records = default;
        Assert.True(PlayUntil(() => (records = Json("/api/visibility").GetProperty("records")).GetArrayLength() == 1));
        // After a restart of the same world, the workbench is loaded back from the file and marked
        // remembered.
        Assert.Equal("remembered", records[0].GetProperty("source").GetString());

        GameHost.Stop();
        GameHost.Start(Folder);
        // A different world id finds no saved file, so ten seconds of play leave no records.
        ZNet.instance.m_world.m_uid = 77L;
        Load("[Tracking]\nPreset = Building\n");
        Play(10f);
        Assert.Equal(0, Json("/api/visibility").GetProperty("records").GetArrayLength());
    }

    [Fact]
    public void BridgeFrameAndScanFiguresAreLogged()
    {
        var log = new System.IO.StringWriter();
        System.IO.TextWriter console = System.Console.Out;
        // Console output is captured so the log can be read; finally restores it for later tests.
        System.Console.SetOut(log);
        try
        {
            Load("[Tracking]\nPreset = OreOnly\n");
            // Over 61 seconds the bridge interval line appears, and the performance and ore-scan
            // summaries are each logged twice.
            Play(61f);
        }
        finally { System.Console.SetOut(console); }
        string text = log.ToString();
        Assert.Contains("Bridge interval: response count/body bytes/handler total", text);
        // Splitting on a phrase gives one more piece than it has matches, so two matches give
        // three pieces and the count is 3 - 1.
        Assert.Equal(2, text.Split("Scan performance: peak optional work").Length - 1);
        Assert.Equal(2, text.Split("Ore scans ").Length - 1);
    }

    [Fact]
    public void WritesNeedTheTokenAJsonBodyOfAllowedSizeAndARequestIdAndAreReplayedOnlyForTheSameBody()
    {
        Load();
        Play(1f);
        string batch = $"{{{Identity()},\"pins\":[{{\"name\":\"Camp\",\"type\":\"base\",\"position\":[5,5]}}]}}";
        // Each request breaks one rule: a wrong token, a non-JSON content type, a body one byte
        // over 262144, a request id that is not a GUID, and GET or DELETE on a route that does not
        // take them.
        Assert.Equal(HttpStatusCode.Forbidden, Post("/api/pins/import", batch, token: "guess").StatusCode);
        Assert.Equal(HttpStatusCode.UnsupportedMediaType, Post("/api/pins/import", batch, contentType: "text/plain").StatusCode);
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, Post("/api/pins/import", new string(' ', 262145)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, Post("/api/pins/import", batch, id: "not-a-guid").StatusCode);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, Get("/api/pins/import").StatusCode);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, Send(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Delete, Url("/api/state"))).StatusCode);

        string id = System.Guid.NewGuid().ToString();
        // Replaying an id with the same body returns the first response unchanged; the same id
        // with another body is a conflict.
        string first = Text(Post("/api/pins/import", batch, id));
        var replay = Post("/api/pins/import", batch, id);
        Assert.Equal(HttpStatusCode.Accepted, replay.StatusCode);
        Assert.Equal(first, Text(replay));
        Assert.Equal(HttpStatusCode.Conflict, Post("/api/pins/import", batch.Replace("Camp", "Cave"), id).StatusCode);
        // Three more fresh posts are accepted, and the next one is refused with 429.
        for (int i = 0; i < 3; i++) Assert.Equal(HttpStatusCode.Accepted, Post("/api/pins/import", batch).StatusCode);
        Assert.Equal((HttpStatusCode)429, Post("/api/pins/import", batch).StatusCode);

        var foreign = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, Url("/api/state"));
        // A request carrying a foreign Origin header is refused.
        foreign.Headers.Add("Origin", "https://elsewhere.example");
        Assert.Equal(HttpStatusCode.Forbidden, Send(foreign).StatusCode);
        var otherHost = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, Url("/api/state"));
        // A Host header rewritten to localhost with the same port must not succeed.
        otherHost.Headers.Host = "localhost:" + Port;
        Assert.False(Send(otherHost).IsSuccessStatusCode);
    }
}
