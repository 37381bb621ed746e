/*
 * Handles rare-encounter alert preferences, alert publication, visibility snapshots and the
 * on-disk observation archive for the plugin. Alert preference saves arrive on the HTTP listener
 * thread, which only validates and queues them. The game thread applies them one at a time in
 * ProcessAlertSettings, then rebuilds the published alert JSON. Visibility snapshots are gathered
 * across frames by a coroutine and finished on the encoder worker. Archive writes also run on that
 * worker. Worker results come back through workerResults, and the game thread drops any result
 * whose scan epoch, resource policy or captured resource frame has since changed.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace ValheimWayfinder
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        internal const string CompanionVersion = "1.8.21";
        /// <summary>
        /// Caps the observation archive at 32 × 1024 × 1024 = 33,554,432 bytes, checked both after
        /// writing and before reading.
        /// </summary>
        const int MaxArchiveBytes = 32 * 1024 * 1024;
        ConfigEntry<bool> alertEnabled, alertAnimals, alertRaids, alertSerpents, alertLeviathans;
        ConfigEntry<bool> alertMinibosses, alertInGame, alertWildOnly;
        ConfigEntry<int> alertStars, alertRadius;
        ConfigEntry<string> alertSpecies;
        /// <summary>
        /// alertRevision goes up on every ClearAlerts and on every processed settings request, even
        /// a failed one, so the published JSON changes whenever the alert state or a request
        /// outcome changes.
        /// </summary>
        int alertRevision, alertSequence, raidSequence;
        object observedRaid;
        float observedRaidTime;
        float nextLeviathanScan;
        float nextHudAlert;
        /// <summary>
        /// Handed to each new AlertBatch and dropped when alerts or in-game messages are turned
        /// off.
        /// </summary>
        AlertSighting pendingHudAlert;
        int pendingHudCount;
        long pendingHudAt;
        bool observationsLoading;

        /// <summary>
        /// Must run before CurrentAlertSettings or PublishAlerts, which read .Value from these
        /// entries.
        /// </summary>
        void ConfigureAlerts()
        {
            alertEnabled = Config.Bind("Alerts", "Enabled", true, "Detect rare live encounters and raids.");
            alertAnimals = Config.Bind("Alerts", "StarredAnimals", true, "Notify for animals meeting the star threshold.");
            alertStars = Config.Bind("Alerts", "MinimumStars", 2, "1 or 2 visible stars. Two stars is internal game level 3.");
            alertRadius = Config.Bind("Alerts", "RadiusMeters", 200, "Horizontal creature alert radius, 25 to 400 m; loaded objects only.");
            alertSpecies = Config.Bind("Alerts", "AnimalSpecies", "all", "all or a supported animal prefab such as Boar, Wolf or Asksvin.");
            alertWildOnly = Config.Bind("Alerts", "WildOnly", true, "Exclude tamed animals from starred-animal alerts.");
            alertRaids = Config.Bind("Alerts", "Raids", true, "Notify when you are inside an active random raid's event area.");
            alertSerpents = Config.Bind("Alerts", "Serpents", true, "Notify for loaded sea serpents.");
            alertLeviathans = Config.Bind("Alerts", "Leviathans", true, "Notify for loaded leviathans that have not left.");
            alertMinibosses = Config.Bind("Alerts", "Minibosses", true, "Notify for Brenna, Geirrhafa and the Hildir tower minibosses.");
            alertInGame = Config.Bind("Alerts", "InGameMessages", true, "Show native center-screen encounter messages even with the map closed.");
        }

        /// <summary>
        /// Clamps raw config values without writing them back: stars 5 becomes 2 and 0 becomes 1,
        /// radius 10 becomes 25 and 1000 becomes 400, and a null or unlisted species becomes "all".
        /// </summary>
        AlertSettings CurrentAlertSettings()
        {
            return new AlertSettings { enabled = alertEnabled.Value, animals = alertAnimals.Value, raids = alertRaids.Value, serpents = alertSerpents.Value, leviathans = alertLeviathans.Value, minibosses = alertMinibosses.Value, inGame = alertInGame.Value, wildOnly = alertWildOnly.Value, minimumStars = Math.Max(1, Math.Min(2, alertStars.Value)), radius = Math.Max(25, Math.Min(400, alertRadius.Value)), species = AlertSettings.Species.Contains(alertSpecies.Value ?? "") ? alertSpecies.Value : "all" };
        }
        /// <summary>
        /// Builds the JSON by hand with a fixed key order, so ProcessAlertSettings can compare
        /// current and requested settings as strings; equal strings mean nothing is written.
        /// </summary>
        static string AlertSettingsJson(AlertSettings s)
        {
            return "{\"enabled\":" + Bool(s.enabled) + ",\"animals\":" + Bool(s.animals) + ",\"raids\":" + Bool(s.raids)
                + ",\"serpents\":" + Bool(s.serpents) + ",\"leviathans\":" + Bool(s.leviathans)
                + ",\"minibosses\":" + Bool(s.minibosses) + ",\"inGame\":" + Bool(s.inGame)
                + ",\"wildOnly\":" + Bool(s.wildOnly) + ",\"minimumStars\":" + s.minimumStars
                + ",\"radius\":" + s.radius + ",\"species\":" + Q(s.species) + "}";
        }
        static string Bool(bool value) { return value ? "true" : "false"; }
        /// <summary>
        /// A null input gives "". Angle-bracket tags are removed first, then control characters
        /// 0x00–0x1F, then the text is trimmed, so "&lt;b&gt;Boar&lt;/b&gt;\n" becomes "Boar".
        /// </summary>
        static string AlertText(string text) { return Regex.Replace(Regex.Replace(text ?? "", "<[^>]*>", ""), "[\\x00-\\x1f]", "").Trim(); }
        /// <summary>
        /// Resets all alert state for a new world or character. The revision bump lets readers see
        /// the reset.
        /// </summary>
        void ClearAlerts()
        {
            rareDetector.Clear();
            alertHistory.Clear();
            loadedLeviathans.Clear();
            observedRaid = null;
            observedRaidTime = 0f;
            alertRaidJson = "null";
            alertError = "";
            alertPlayerId = "";
            pendingHudAlert = null;
            pendingHudCount = 0;
            nextHudAlert = 0f;
            nextLeviathanScan = 0f;
            ++alertRevision;
            Tuple<string, string> dropped;
            // Queued requests target the previous world or character, so each one is discarded.
            // The last one's id is kept together with an error asking the user to save again.
            while (alertSettingsQueue.TryDequeue(out dropped))
            {
                alertLastRequest = dropped.Item1;
                alertSettingsError = "The active world or character changed. Save again.";
            }
            PublishAlerts();
        }
        /// <summary>
        /// Rebuilds alertData from the clamped current settings. alertRaidJson and each
        /// alertHistory Item2 are inserted verbatim, so they must already be valid JSON ("null"
        /// when there is no raid).
        /// </summary>
        void PublishAlerts()
        {
            long ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            alertData = Encoding.UTF8.GetBytes("{\"protocol\":1,\"worldId\":" + Q(worldId) + ",\"seed\":" + Q(seedName)
                + ",\"playerId\":" + Q(alertPlayerId) + ",\"capturedAt\":" + ms
                + ",\"revision\":" + alertRevision + ",\"settings\":" + AlertSettingsJson(CurrentAlertSettings())
                + ",\"lastRequest\":" + Q(alertLastRequest) + ",\"settingsError\":" + Q(alertSettingsError)
                + ",\"error\":" + Q(alertError) + ",\"raid\":" + alertRaidJson + ",\"events\":["
                + string.Join(",", alertHistory.Select(p => p.Item2)) + "]}");
        }
        /// <summary>
        /// Returns false only for another path, so other handlers can try the request. Every other
        /// outcome writes a reply and returns true. The checks run in order: method (405), origin
        /// and token (403), content type (415), length (413), request id (400), queue depth (429).
        /// ContentLength64 is -1 when the length is unknown, so such bodies fail the length check.
        /// </summary>
        bool RespondAlertSettings(HttpListenerContext c, string origin, string localOrigin)
        {
            if (c.Request.Url.AbsolutePath != "/api/alerts/settings") return false;
            if (c.Request.HttpMethod != "POST") { JsonReply(c, 405, "{\"error\":\"Use POST to save alert preferences.\"}"); return true; }
            if (!AllowedMapOrigin(origin, localOrigin) || c.Request.Headers["X-Wayfinder-Token"] != pinToken) { JsonReply(c, 403, "{\"error\":\"Reconnect the authorized Wayfinder map.\"}"); return true; }
            if (!(c.Request.ContentType ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) { JsonReply(c, 415, "{\"error\":\"JSON preferences required.\"}"); return true; }
            if (c.Request.ContentLength64 < 1 || c.Request.ContentLength64 > 8192) { JsonReply(c, 413, "{\"error\":\"Preferences must be 1 byte to 8 KB.\"}"); return true; }
            Guid request; if (!Guid.TryParse(c.Request.Headers["X-Wayfinder-Request"], out request)) { JsonReply(c, 400, "{\"error\":\"Request ID required.\"}"); return true; }
            // Refuses new requests once four or more are already waiting.
            if (alertSettingsQueue.Count >= 4) { JsonReply(c, 429, "{\"error\":\"Preferences queue is busy.\"}"); return true; }
            // The decoder throws on invalid UTF-8 instead of substituting characters.
            string body; using (var r = new StreamReader(c.Request.InputStream, new UTF8Encoding(false, true))) body = r.ReadToEnd();
            // The "N" format is 32 hex digits without hyphens. This id is echoed back as
            // lastRequest after processing.
            alertSettingsQueue.Enqueue(Tuple.Create(request.ToString("N"), body));
            JsonReply(c, 202, "{\"id\":" + Q(request.ToString("N")) + ",\"status\":\"queued\"}"); return true;
        }
        /// <summary>
        /// Runs on the game thread and applies at most one queued request per call. The player-id
        /// check runs first. Because ClearAlerts empties alertPlayerId and drains the queue, the
        /// new id is assigned after it, and nothing queued for the old character gets applied.
        /// </summary>
        void ProcessAlertSettings(Component player)
        {
            string id = Convert.ToString(Call(player, "GetPlayerID"), CultureInfo.InvariantCulture);
            if (alertPlayerId != id) { ClearAlerts(); alertPlayerId = id; }
            Tuple<string, string> item; if (!alertSettingsQueue.TryDequeue(out item)) return;
            alertLastRequest = item.Item1; alertSettingsError = "";
            try
            {
                var req = BridgeJson.Read<AlertSettingsRequest>(item.Item2); var settings = req != null ? req.settings : null;
                // A request must name protocol 1 and the current world, seed and player. An empty
                // id or "0" is refused even when it matches.
                if (req == null || req.protocol != 1 || req.worldId != worldId || req.seed != seedName || req.playerId != id || string.IsNullOrEmpty(id) || id == "0") throw new InvalidOperationException("The active world or character changed. Save again.");
                if (settings == null || !settings.Valid()) throw new InvalidOperationException("Choose 1–2 stars, 25–400 m, and a supported species. Nothing was saved.");
                // The entries are written only when the clamped current settings and the request
                // serialize differently.
                if (AlertSettingsJson(CurrentAlertSettings()) != AlertSettingsJson(settings))
                {
                    // Auto-save is suspended so that the eleven assignments cause at most one file
                    // write. The previous flag is restored in finally even if an assignment
                    // throws.
                    var previous = Config.SaveOnConfigSet; try { Config.SaveOnConfigSet = false;
                    alertEnabled.Value = settings.enabled; alertAnimals.Value = settings.animals; alertRaids.Value = settings.raids;
                    alertSerpents.Value = settings.serpents; alertLeviathans.Value = settings.leviathans; alertMinibosses.Value = settings.minibosses;
                    alertInGame.Value = settings.inGame; alertWildOnly.Value = settings.wildOnly; alertStars.Value = settings.minimumStars;
                    alertRadius.Value = settings.radius; alertSpecies.Value = settings.species; }
                    finally { Config.SaveOnConfigSet = previous; }
                    // Saves explicitly only if auto-save was on before.
                    if (previous) Config.Save();
                }
                if (!settings.enabled || !settings.inGame) { pendingHudAlert = null; pendingHudCount = 0; }
            }
            catch (Exception ex) { alertSettingsError = ex.GetBaseException().Message; }
            // Runs on success and failure alike, so the map always sees lastRequest and any error.
            ++alertRevision; PublishAlerts();
        }
        /// <summary>
        /// Prefers the networked id from GetZDOID, falling back to the m_uid of the m_nview ZDO. An
        /// id whose ID field is 0 counts as absent. In that case the Unity instance id is used with
        /// a "loaded:" prefix, which only distinguishes objects within the running session.
        /// </summary>
        string StableCreatureId(Component character)
        {
            object id = Call(character, "GetZDOID") ?? Read(Call(Read(character, "m_nview"), "GetZDO"), "m_uid");
            if (id != null && Convert.ToUInt32(Read(id, "ID") ?? 0u) != 0u) return Convert.ToString(id, CultureInfo.InvariantCulture);
            return "loaded:" + character.GetInstanceID().ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Serpent is checked first, then the four miniboss prefabs, then the animal flag. A
        /// creature matching none of these gets no sighting and returns null.
        /// </summary>
        AlertSighting CreatureSighting(Component c, string prefab, string name, bool animal, bool tamed, int level, float distance)
        {
            string kind = prefab == "Serpent" ? "serpent" : new[] { "Skeleton_Hildir", "Fenring_Cultist_Hildir", "GoblinBruteBros", "GoblinShamanBros" }.Contains(prefab) ? "miniboss" : animal ? "animal" : "";
            if (kind.Length == 0) return null;
            var labels = new Dictionary<string, string> { { "Skeleton_Hildir", "Brenna" }, { "Fenring_Cultist_Hildir", "Geirrhafa" }, { "GoblinBruteBros", "Thungr" }, { "GoblinShamanBros", "Zil" } };
            // When the sanitized name is empty or starts with "$", a miniboss prefab takes its
            // fixed label. Any other prefab takes its prefab name with underscores turned into
            // spaces, so Wolf_Cub would read "Wolf Cub".
            string safe = AlertText(name); if (safe.Length == 0 || safe.StartsWith("$")) { string label; safe = labels.TryGetValue(prefab, out label) ? label : prefab.Replace('_', ' '); }
            Vector3 p = c.transform.position; return new AlertSighting { Id = StableCreatureId(c), Kind = kind, Prefab = prefab, Name = safe, X = p.x, Y = p.y, Z = p.z, Distance = distance, Tamed = tamed, Level = level };
        }
        AlertBatch NewAlertBatch()
        {
            return new AlertBatch(rareDetector, CurrentAlertSettings(), UtcNow(), pendingHudAlert);
        }
        float nextVisibilityPublish;
        float nextPerformanceLog;
        long browserActivity;
        long failedResponses;
        long nextBridgeLog;
        long heartbeatTicks;
        long peakHeartbeatTicks;
        long peakResultApplyTicks;
        int activeDownloads;
        bool fishingTruncated;

        float nextHullSample;
        float fleetStartedAt;
        bool hullPending;
        string hudTitle, hudLabel;
        Observation hudRecord;
        bool hudLive, hudAboard, hudDamage;

        /// <summary>
        /// Replaced as a whole object from workerResults callbacks. The volatile field lets a
        /// reader on another thread see the newest reference.
        /// </summary>
        volatile VisibilityPublication visibilityPublication;

        ConfigEntry<bool> boatHudEnabled, boatDamageAlerts;
        int boatNoticeSequence;
        GUIStyle boatHudStyle;
        WeakReference trackedShipHint;
        volatile Lazy<byte[]> markResponse;
        int frameCount, framesOver50, framesOver100;
        float peakFrameMs;
        long peakUpdateTicks, peakUpdateEnd;
        TrackingPlan framePlan;
        string frameWorld, frameSeed;
        LocalScanScope localScanScope;
        MethodInfo sectorToIndex, findLoadedInstance;
        object prefabScene, boundaryZones;
        MethodInfo getPrefab, getZone;
        IDictionary loadedZones, loadingZones;
        ScanZone scopeCenter, scopePlayerZone;
        int scopeRange;
        bool scopeClassic;
        long oreSectorWalks, oreCandidates, oreInstanceLookups, oreMatches;
        ConfigEntry<bool> confirmMined;
        Harmony miningConfirmationHarmony;
        bool miningConfirmationRequested;
        const int PinLimit = 500;
        bool pinImportRunning;
        PinJob activePinJob;
        Vector3 trackedPlayerPosition;
        float trackedPlayerHeading;
        /// <summary>
        /// Reflection lookups cover public and non-public, instance and static members alike.
        /// </summary>
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        HttpListener listener;
        Thread server;
        volatile bool running;
        volatile byte[] mapPng;
        int poiCount, poiRevision, entityCount, entityRevision;
        const float EntityRadius = 400f;
        string hostedOrigin;
        const string PublicMapOrigin = "https://wayfinder-map.example";
        const string PlatformMapOrigin = "https://wayfinder-hosted.example";
        int port, generation, mapRevision;
        float nextUpdate, progress;
        const float Extent = 10500f;
        bool mapBuilding;
        Type playerType, znetType, generatorType;
        bool creatureFeedTruncated;
        long creatureFeedAt;
        List<PoiReading> lastPoiReadings;
        byte[] lastPoiBytes;
        bool lastPoiHost, lastPoiTruncated;
        Harmony quickDeathHarmony;
        ConfigEntry<bool> quickDeathEnabled;
        ConfigEntry<float> quickDeathDelay;
        bool quickDeathRequested;
        int resourceRevision, resourcePolicyRevision;
        CoalescingWorker encoder;
        ConfigEntry<float> minimumScanInterval, movementScanDistance, minimumBuildingMovement, scanBudget;
        ConfigEntry<bool> fullWorldIndex, slowFrameProgress;
        float nextSlowWork;
        bool optionalDeferred;
        /// <summary>
        /// Captured when a snapshot starts. A different value when the result arrives means the
        /// result is discarded.
        /// </summary>
        int scanEpoch;
        float terrainRetryAt;
        IEnumerator terrainSampler;
        WeakReference cachedTerrainGenerator;
        string cachedTerrainWorld, cachedTerrainSeed;
        byte[] cachedTerrain;
        bool visibilityRequested;
        int deferredSlowFrames;
        bool encounterPending, previousBrowserDemand;
        const int SpawnerQueueLimit = 1024;
        static Action<Component> onSpawnerUpdate;
        Harmony spawnerHarmony;
        bool spawnerQueueLimited;
        MethodInfo deletedPrefabLookup;
        int terrainConfigEpoch, cachedTerrainEpoch, renderingTerrainEpoch;
        string cachedTerrainKey, renderingTerrainKey;
        ConfigEntry<TrackingPreset> trackingPreset;
        ValheimUnstuck.RecoveryMenu recoveryMenu;
        Harmony travelPatches;
        VisibilityBook observationBook;
        int visibilityRevision, pingSequence;
        float nextObservationSave;
        object destructionManager;
        FieldInfo destructionField;
        Delegate destructionHandler;
        Harmony graveHarmony;
        static Action<Component> graveReady;
        int hostSector, hostOffset;
        float hostIndexRetryAt;
        MethodInfo portalConnectionMethod;
        object portalConnectionType;
        float nextSharedPing;
        bool manualWritePending;
        bool unsavedMarks;
        long unsavedMarkRevision;

        /// <summary>
        /// TrackingGroup.None in pendingScans marks a visibility job in flight, so at most one
        /// runs. The 5 s throttle uses unscaled time and is advanced before enqueueing. Both
        /// completion paths remove the marker. The failure path also re-requests and records the
        /// error.
        /// </summary>
        void PublishVisibility(string playerId)
        {
            if (observationBook == null || observationsLoading || Time.unscaledTime < nextVisibilityPublish || pendingScans.Contains(TrackingGroup.None)) return;
            nextVisibilityPublish = Time.unscaledTime + 5f;
            pendingScans.Add(TrackingGroup.None);
            visibilityRequested = false;
            frameWork.Enqueue(BuildVisibilitySnapshot(playerId),
                () => pendingScans.Remove(TrackingGroup.None),
                error => { pendingScans.Remove(TrackingGroup.None); visibilityRequested = true; visibilityError = error.Message; },
                TrackingGroup.None);
        }
        /// <summary>
        /// Captures the plan, the book and the policy revision up front. It yields once per
        /// resource sample and once per zone so the work spreads over frames. The zone readiness
        /// pass only runs when there is something to place. The expensive record preparation runs
        /// on the encoder worker keyed "visibility". A false return from Enqueue means the job was
        /// refused, so another pass is requested.
        /// </summary>
        IEnumerator BuildVisibilitySnapshot(string playerId)
        {
            int resourcePolicy = resourcePolicyRevision;
            TrackingPlan selected = tracking;
            VisibilityBook book = observationBook;
            // ToArray copies the records before any yield, so edits to the book during later
            // frames do not affect this pass.
            Observation[] rows = selected.HasRecords ? book.Records.Values.ToArray() : new Observation[0];
            ResourceFrame capturedResources = selected.Has(TrackingGroup.Ore) ? resourceFrame : ResourceFrame.Empty;
            List<Observation> reportable = new List<Observation>(capturedResources.Samples.Length);
            foreach (Observation sample in capturedResources.Samples)
            {
                yield return null;
                if (!book.ResourceMarks.IsDepleted(sample.id)) reportable.Add(sample);
            }
            LocalScanScope scope = localScanScope;
            HashSet<ScanZone> readyZones = new HashSet<ScanZone>();
            if (scope != null)
            {
                if (rows.Length != 0 || reportable.Count != 0)
                    foreach (ScanZone zone in scope.Zones)
                    {
                        if (scope.ReadyZone(zone)) readyZones.Add(zone);
                        yield return null;
                    }
            }
            float px = trackedPlayerPosition.x, pz = trackedPlayerPosition.z;
            // Each tracking group not selected in the plan contributes an empty value instead of
            // data. Creatures are capped at the first 768.
            List<VisibilityCreature> creatures = selected.Has(TrackingGroup.Creatures) ? visibilityCreatures.Take(768).ToList() : new List<VisibilityCreature>();
            VisibilitySnapshot snapshot = new VisibilitySnapshot { worldId = book.WorldId, seed = book.Seed, playerId = playerId,
                capturedAt = UtcNow(), error = visibilityError, observationError = observationError, creatureError = entityError,
                creatureTruncated = creatureFeedTruncated, creatureCapturedAt = creatureFeedAt,
                deletionSupport = destructionHandler != null, records = new List<Observation>(), resourceCapturedAt = capturedResources.CapturedAt, resourceTruncated = capturedResources.Truncated,
                changes = selected.SelectChanges(book.Changes, book.Records), creatures = creatures,
                crew = selected.Has(TrackingGroup.Crew) ? visibilityCrew.ToList() : new List<CrewMember>(), pings = selected.Has(TrackingGroup.Crew) ? sharedPings.ToList() : new List<SharedPing>(),
                sailing = selected.Has(TrackingGroup.Boats) ? sailingState.Copy() : new SailingState(), watches = selected.SelectWatches(book.Watches), trackedBoatId = selected.Has(TrackingGroup.Boats) ? book.TrackedBoatId : "",
                boatSupport = selected.Has(TrackingGroup.Boats),
                boatHudEnabled = selected.Has(TrackingGroup.Boats) && boatHudEnabled.Value,
                boatDamageAlerts = selected.Has(TrackingGroup.Boats) && boatDamageAlerts.Value,
                serverIndex = selected.Has(TrackingGroup.Buildings) ? serverIndex.Copy() : new ServerIndexState(), fishingSupport = selected.Has(TrackingGroup.Fish), fishingError = selected.Has(TrackingGroup.Fish) ? fishingError : "",
                fishingTruncated = selected.Has(TrackingGroup.Fish) && fishingTruncated };
            int epoch = scanEpoch;
            VisibilityPublication previous = visibilityPublication;
            if (!encoder.Enqueue("visibility", delegate
            {
                try
                {
                    PrepareVisibilityRecords(snapshot, selected, rows, reportable, readyZones, px, pz);
                    var publication = new VisibilityPublication(snapshot, previous);
                    workerResults.Enqueue(() => {
                        // A completed older scan must not overwrite the newer terrain/resource clock.
                        if (epoch != scanEpoch || resourcePolicy != resourcePolicyRevision || (selected.Has(TrackingGroup.Ore) && !object.ReferenceEquals(capturedResources, resourceFrame))) { visibilityRequested = true; if (visibilityPublication == null) nextVisibilityPublish = 0f; return; }
                        visibilityPublication = publication; visibilityRevision++;
                    });
                }
                catch (Exception ex) { workerResults.Enqueue(() => { if (epoch == scanEpoch) { visibilityError = ex.Message; visibilityRequested = true; } }); }
            })) visibilityRequested = true;
        }

        /// <summary>
        /// A row is local when it lies within 400 m horizontally (160000 = 400²) and its zone is
        /// ready. Live samples are added first, deduplicated by id, and their ids form
        /// liveResourceIds. History rows follow if the plan allows their kind and their id is not
        /// already present.
        /// </summary>
        internal static void PrepareVisibilityRecords(VisibilitySnapshot snapshot, TrackingPlan selected, Observation[] history, List<Observation> samples,
            HashSet<ScanZone> ready, float x, float z)
        {
            Func<Observation, bool> local = row => { double dx = row.x - x, dz = row.z - z; return dx*dx + dz*dz <= 160000 && ready.Contains(ScanZone.At(row.x, row.z)); };
            var seen = new HashSet<string>();
            foreach (Observation o in samples) if (local(o) && seen.Add(o.id)) snapshot.records.Add(o);
            snapshot.liveResourceIds = snapshot.records.Select(r => r.id).ToArray();
            foreach (Observation o in history)
                if (selected.AllowsKind(o.kind) && !seen.Contains(o.id))
                { Observation copy = o; if (o.source == "loaded" && !local(o)) { copy = o.Copy(); copy.source = "remembered"; } snapshot.records.Add(copy); }
            // Over 6000 rows, every live sample is kept and the rest is filled with the newest
            // history by lastSeen. For example, 200 live plus 7000 history keeps 200 plus the 5800
            // newest. If live samples alone exceed 6000, Take gets a negative count and adds no
            // history.
            if (snapshot.records.Count > 6000)
            {
                var remembered = snapshot.records.Skip(seen.Count).OrderByDescending(row => row.lastSeen).Take(6000 - seen.Count).ToArray();
                snapshot.records.RemoveRange(seen.Count, snapshot.records.Count - seen.Count);
                snapshot.records.AddRange(remembered);
            }
        }
        /// <summary>
        /// Copies the book's collections into new lists and a cloned array so the worker serializes
        /// a fixed snapshot. The element objects themselves are shared, not copied.
        /// </summary>
        static VisibilityArchive Checkpoint(VisibilityBook book)
        {
            return new VisibilityArchive { worldId = book.WorldId, seed = book.Seed,
                trackedBoatId = book.TrackedBoatId,
                records = book.Records.Values.ToList(), changes = book.Changes.ToList(), watches = (CustomWatch[])book.Watches.Clone(),
                resourceMarks = book.ResourceMarks.References().ToList(), oreFractures = book.SnapshotOreFractures() };
        }
        /// <summary>
        /// Skips the save when there is no book, nothing dirty, storage is blocked, loading is
        /// still in progress, or no world id is set.
        /// </summary>
        void SaveObservations(bool final = false)
        {
            VisibilityBook book = observationBook;
            if (book == null || !book.Dirty || book.StorageBlocked || observationsLoading || string.IsNullOrEmpty(book.WorldId)) return;
            ScheduleCheckpoint(book);
        }
        void ScheduleCheckpoint(VisibilityBook book, Action<string> receipt = null)
        {
            // A blocked book never writes. Its receipt is answered at once.
            if (book.StorageBlocked) { if (receipt != null) receipt("Saved history needs recovery. Original files are protected."); return; }
            long revision = book.Revision;
            if (receipt != null)
            {
                List<SaveReceipt> list;
                if (!saveReceipts.TryGetValue(book, out list)) saveReceipts[book] = list = new List<SaveReceipt>();
                // The receipt is tied to the revision at capture time. Any later finished save at
                // or above that revision completes it.
                list.Add(new SaveReceipt { Revision = revision, Complete = receipt });
            }
            VisibilityArchive archive = Checkpoint(book);
            string path = ObservationPath(book);
            if (!encoder.Enqueue("save:" + path, delegate
            {
                string error = "";
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Writing to a .tmp file first leaves the existing archive untouched until the
                    // new file is complete and flushed to disk.
                    string temp = path + ".tmp";
                    using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        BridgeJson.WriteTo(stream, archive);
                        // The size is checked after writing. An oversize archive throws and leaves
                        // the previous file in place.
                        if (stream.Length > MaxArchiveBytes)
                            throw new InvalidOperationException("Observation archive exceeds 32 MB.");
                        stream.Flush(true);
                    }
                    // File.Replace keeps the previous archive as .bak. The first save has no file
                    // to replace and moves the temp file into place.
                    if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
                    else File.Move(temp, path);
                }
                catch (Exception ex) { error = "Saving failed: " + ex.GetBaseException().Message; }
                // The outcome is posted back so FinishCheckpoint runs on the game thread.
                workerResults.Enqueue(() => FinishCheckpoint(book, revision, error));
            })) { FinishCheckpoint(book, revision, "Save queue busy. The change is in memory only."); return; }
            // Dirty is cleared only if no change arrived since the capture. A later failure sets
            // it again in FinishCheckpoint.
            if (book.Revision == revision) book.Dirty = false;
        }
        void FinishCheckpoint(VisibilityBook book, long revision, string error)
        {
            // A failed save marks the book dirty again so the next SaveObservations retries it.
            if (error.Length > 0) book.Dirty = true;
            if (object.ReferenceEquals(book, observationBook))
            {
                observationError = error;
                // The mark index is republished only after a successful save that covers the
                // revision at which the marks became unsaved.
                if (error.Length == 0 && unsavedMarks && revision >= unsavedMarkRevision) { PublishMarkIndex(true); unsavedMarks = false; }
            }
            List<SaveReceipt> receipts;
            if (!saveReceipts.TryGetValue(book, out receipts)) return;
            // One save covers every receipt at or below its revision. Finishing revision 7 with
            // receipts at 5, 7 and 9 completes 5 and 7 and leaves 9 pending. The list is pruned
            // before the callbacks run.
            SaveReceipt[] done = receipts.Where(r => r.Revision <= revision).ToArray();
            foreach (SaveReceipt r in done) receipts.Remove(r);
            if (receipts.Count == 0) saveReceipts.Remove(book);
            foreach (SaveReceipt r in done) r.Complete(error);
        }

        /// <summary>
        /// Checks the size before parsing and turns a null parse result into InvalidDataException.
        /// </summary>
        static VisibilityArchive ReadCheckpoint(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                if (stream.Length > MaxArchiveBytes)
                    throw new InvalidOperationException("Observation archive exceeds 32 MB.");
                return BridgeJson.ReadFrom<VisibilityArchive>(stream) ?? throw new InvalidDataException("Empty archive.");
            }
        }
    }
}
