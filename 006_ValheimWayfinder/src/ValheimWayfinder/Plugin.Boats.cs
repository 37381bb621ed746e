/*
 * Loads saved observation history on a background queue and swaps it in on the main thread, and
 * reads boat hulls into observations, damage alerts and an on-screen hull panel. It also records
 * bridge route metrics and serves static web files, and keeps a frame-time histogram for periodic
 * logs. Finally, it builds the local scan scope from the game's zone system through reflection.
 * Boat scans, hull scans and the HUD all rely on that scope and on observationBook: nothing counts
 * as live until RefreshLocalScanScope has produced a scope. The worker load must finish before
 * marks are published as ready.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ValheimWayfinder
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The encoder job reads the checkpoint, restores it into a fresh candidate book and queues
        /// a closure that runs later through workerResults. Only that closure touches
        /// observationBook.
        /// </summary>
        private void LoadObservations(VisibilityBook initial)
        {
            var path = ObservationPath(initial);
            var legacy = HashedObservationPath(initial.WorldId);
            // A not-ready, empty mark index is published at once so readers never see marks while
            // the history is loading.
            observationsLoading = true;
            PublishMarkIndex(false);
            if (!encoder.Enqueue("load", delegate
            {
                var candidate = new VisibilityBook { WorldId = initial.WorldId, Seed = initial.Seed };
                var error = "";
                try
                {
                    var saved = default(VisibilityArchive);
                    // A missing file or folder only leaves saved null. Any other read failure
                    // falls to the outer catch.
                    try { saved = ReadCheckpoint(path); } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
                    if (saved == null)
                    {
                        try { saved = ReadCheckpoint(legacy); } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
                        // The hashed fallback is accepted only when its stored world id and seed
                        // both equal the initial book's.
                        if (saved != null && (saved.worldId != initial.WorldId || saved.seed != initial.Seed)) saved = null;
                    }
                    if (saved != null) candidate.Restore(saved);
                }
                catch (Exception e)
                {
                    // Any other failure, including one inside Restore, becomes the error text. A
                    // non-empty error later keeps the initial book and blocks storage.
                    error = "Saved history needs recovery. Original and backup are protected: " + e.GetBaseException().Message;
                }
                workerResults.Enqueue(delegate
                {
                    // If observationBook was replaced after this job was queued, the result
                    // belongs to an older world and is dropped.
                    if (!ReferenceEquals(initial, observationBook)) return;
                    CancelScanWork();
                    initial.StorageBlocked = error.Length > 0;
                    if (!initial.StorageBlocked)
                    {
                        // Graves seen live while loading are copied into the candidate, unless the
                        // saved record with the same id is marked removed.
                        foreach (var live in initial.Records.Values)
                            if (live.kind == "grave")
                            {
                                Observation stored;
                                if (!candidate.Records.TryGetValue(live.id, out stored) || !stored.removed) candidate.Observe(live.Copy(), live.lastSeen);
                            }
                    }
                    observationBook = initial.StorageBlocked ? initial : candidate;
                    observationsLoading = false;
                    observationError = error;
                    // Marks are published as ready only when the swapped-in book is not
                    // storage-blocked.
                    PublishMarkIndex(!observationBook.StorageBlocked);
                });
            }))
            {
                // Enqueue returned false, so no load will run. Storage stays blocked for this book
                // and loading ends at once.
                initial.StorageBlocked = true;
                observationsLoading = false;
                observationError = "Load queue busy. Storage protected until the world is reopened.";
            }
        }
        private void ConfigureBoats()
        {
            boatHudEnabled = Config.Bind("Boats", "HullDisplay", true, "Show a hull indicator below the minimap for the boat aboard or the tracked boat.");
            boatDamageAlerts = Config.Bind("Boats", "DamageAlerts", true, "Notify for fresh damage and low hull on the boat aboard or tracked, honoring the Alerts master switch.");
        }

        /// <summary>
        /// Uses the boatNames label for the prefab if one exists, otherwise the generic
        /// VisibilityName with an empty first argument.
        /// </summary>
        private string BoatName(string prefab)
        {
            var label = "";
            return boatNames.TryGetValue(prefab, out label) ? label : VisibilityName("", prefab);
        }

        /// <summary>
        /// Turns one ship into a "boat" observation and possibly a damage alert. The hull fraction
        /// is read through WearNTear only while the ship's network view reports valid. Otherwise
        /// health stays -1, which the HUD shows as unknown or unavailable.
        /// </summary>
        private void ReadShip(Component ship, Component aboard, Vector3 origin, List<AlertSighting> alerts)
        {
            var p = ship.transform.position;
            var dx = p.x - origin.x;
            var dz = p.z - origin.z;
            var id = ObservationId(ship);
            var prefab = ship.gameObject.name.Replace("(Clone)", "");
            var health = -1f;
            var wear = ComponentOf(ship, "WearNTear");
            if (wear != null)
            {
                var ready = Call(NetworkView(ship), "IsValid");
                if (ready is bool && (bool)ready) health = Fraction(Call(wear, "GetHealthPercentage"));
            }
            var aboardShip = ReferenceEquals(aboard, ship);
            var selected = aboardShip || id == observationBook.TrackedBoatId;
            // Notices are requested only for the boat aboard or the tracked boat, and only with
            // DamageAlerts and the alert master switch on. 8000 is the same window OnGUI uses to
            // show a fresh drop.
            var damage = boatDamageDetector.Observe(id, health, UtcNow(), selected && boatDamageAlerts.Value && CurrentAlertSettings().enabled, 8000L, ship.GetInstanceID());
            var speed = Convert.ToSingle(Call(ship, "GetSpeed") ?? 0f);
            var heading = ship.transform.eulerAngles.y;
            // NaN or infinite speed and heading become zero so they never reach the record.
            if (float.IsNaN(speed) || float.IsInfinity(speed)) speed = 0f;
            if (float.IsNaN(heading) || float.IsInfinity(heading)) heading = 0f;
            var observation = new Observation { id = id, kind = "boat", prefab = prefab, name = BoatName(prefab), x = p.x, y = p.y, z = p.z, health = health, heading = heading, speed = speed, aboard = aboardShip, damageAt = damage.DamageAt, damageDrop = damage.Drop };
            observationBook.Observe(observation, UtcNow());
            // Each notice gets a new sequence id. Distance is horizontal only, for example dx 30
            // and dz 40 give 50.
            if (damage.Notice != null)
                alerts.Add(new AlertSighting { Id = "boat:" + (++boatNoticeSequence), Kind = "boat", Name = observation.name + " · " + damage.Notice, Prefab = prefab, X = p.x, Y = p.y, Z = p.z, Distance = (float)Math.Sqrt(dx * dx + dz * dz) });
            if (aboardShip) sailingState.boatId = id;
            if (id == observationBook.TrackedBoatId) trackedShipHint = new WeakReference(ship);
            // Reading a selected boat pushes the next hull sample 5 seconds out, so
            // ScheduleSelectedHulls does not queue a duplicate read.
            if (selected) nextHullSample = Time.unscaledTime + 5f;
        }

        /// <summary>
        /// Coroutine that reads at most the boat aboard and the tracked boat, one per frame,
        /// instead of every loaded ship. It then hands any damage notices to CaptureRareAlerts.
        /// </summary>
        private IEnumerator ScanSelectedHulls(Component player)
        {
            if (!player || observationBook == null) yield break;
            var localShip = Call(GameType("Ship"), "GetLocalShip") as Component;
            var tracked = trackedShipHint != null ? trackedShipHint.Target as Component : null;
            var alerts = new List<AlertSighting>();
            foreach (var ship in new[] { localShip, tracked })
            {
                // Skips a null, destroyed, inactive or out-of-scope ship. It also skips a weakly
                // held tracked ship whose id no longer matches TrackedBoatId.
                if (!ship || !player || !ship.gameObject.activeInHierarchy || !InLocalScanArea(ship.transform.position) || !ReferenceEquals(ship, localShip) && ObservationId(ship) != observationBook.TrackedBoatId) continue;
                ReadShip(ship, localShip, player.transform.position, alerts);
                yield return null;
                // When the boat aboard is also the tracked boat, both entries are the same object,
                // so it is read once.
                if (ReferenceEquals(localShip, tracked)) break;
            }
            if (alerts.Count > 0)
            {
                var batch = NewAlertBatch();
                foreach (var sighting in alerts) batch.Add(sighting);
                yield return CaptureRareAlerts(player, batch, false);
                visibilityRequested = true;
            }
        }

        /// <summary>
        /// Returns early unless boats are tracked, a scope exists, no hull scan is pending and the
        /// sample time is due. At least one of the HUD or damage alerts must also be wanted.
        /// </summary>
        private void ScheduleSelectedHulls(Component player)
        {
            if (!tracking.Has(TrackingGroup.Boats) || localScanScope == null || hullPending || Time.unscaledTime < nextHullSample ||
                (!boatHudEnabled.Value && (!boatDamageAlerts.Value || !CurrentAlertSettings().enabled))) return;
            // With a boat pass interval of 5 seconds or less, the full pass already refreshes
            // hulls. The light scan then runs only while a boat pass is pending and that pass
            // started at least 5 seconds ago.
            if (ScanInterval(TrackingGroup.Boats) <= 5f && (!pendingScans.Contains(TrackingGroup.Boats) || Time.unscaledTime - fleetStartedAt < 5f)) return;
            nextHullSample = Time.unscaledTime + 5f;
            hullPending = true;
            // hullPending is cleared on both completion and failure. A failure message is shown as
            // the Boats scan status.
            frameWork.Enqueue(ScanSelectedHulls(player), delegate { hullPending = false; }, delegate(Exception error) { hullPending = false; SetScanStatus(TrackingGroup.Boats, error.GetBaseException().Message); }, TrackingGroup.None);
        }

        /// <summary>
        /// Full boat pass over every loaded Ship, yielding before each one so the work spreads over
        /// frames.
        /// </summary>
        private IEnumerator ScanBoats(Component player, List<AlertSighting> alerts)
        {
            var type = GameType("Ship");
            if (type == null) yield break;
            var aboard = Call(type, "GetLocalShip") as Component;
            var origin = player.transform.position;
            var count = 0;
            foreach (var value in LoadedComponents("Ship"))
            {
                yield return null;

                var ship = value as Component;
                if (!LiveInScope(ship)) continue;
                var p = ship.transform.position;

                var dx = p.x - origin.x;
                var dz = p.z - origin.z;
                // 160000 is 400 squared, so ships more than 400 away horizontally, or rejected by
                // VisibilityBook.Point, are skipped without being read.
                if (!VisibilityBook.Point(p.x, p.z) || dx * dx + dz * dz > 160000f) continue;

                ReadShip(ship, aboard, origin, alerts);

                // The pass stops after 128 read ships and reports that the limit was hit.
                if (++count >= 128)
                {
                    SetScanStatus(TrackingGroup.Boats, "Coverage limit reached: 128 boats this pass.");
                    break;
                }
            }

            Coverage(TrackingGroup.Boats, count, count >= 128);
        }

        /// <summary>
        /// Draws the hull panel only when boats are tracked, the HUD is on, a world and local
        /// player exist, and neither the menu nor a user-hidden HUD is showing. Any exception is
        /// swallowed so drawing never breaks the frame.
        /// </summary>
        private void OnGUI()
        {
            if (!tracking.Has(TrackingGroup.Boats) || boatHudEnabled == null || !boatHudEnabled.Value || observationBook == null || string.IsNullOrEmpty(worldId) || !(Read(playerType, "m_localPlayer") as Component)) return;
            try
            {
                var menu = false; var menuValue = Call(Read(GameType("Menu"), "instance"), "IsVisible"); if (menuValue is bool) menu = (bool)menuValue;
                if (menu) return;
                var hidden = false; var hiddenValue = Read(Read(GameType("Hud"), "instance"), "m_userHidden"); if (hiddenValue is bool) hidden = (bool)hiddenValue;
                if (hidden) return;
                Observation current;
                // The boat aboard takes priority while sailing. Otherwise the tracked boat id is
                // used.
                var selected = sailingState.boat && sailingState.boatId.Length > 0 ? sailingState.boatId : observationBook.TrackedBoatId;
                if (!observationBook.Records.TryGetValue(selected ?? "", out current) || current.removed) return;
                // A record counts as live only when it came from a loaded scan, lies inside the
                // current scope and is within the Boats freshness window.
                var live = current.source == "loaded" && localScanScope != null && localScanScope.Contains(current.x, current.z) && UtcNow() - current.lastSeen <= FreshnessFor(TrackingGroup.Boats);
                // The width is capped at 255 with a 24 margin. For example, a 200-wide screen
                // gives width 176 and x 6.
                var width = Math.Min(255, Screen.width - 24);
                var x = Screen.width - width - 18f;
                var y = Math.Min(250, Screen.height - 100);
                var previousColor = GUI.color;
                try
                {
                    GUI.color = new Color(0.04f, 0.1f, 0.12f, 0.9f);
                    GUI.DrawTexture(new Rect(x, y, width, 64f), Texture2D.whiteTexture);
                    if (boatHudStyle == null) { boatHudStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = false }; }
                    var aboard = sailingState.boat && sailingState.boatId == selected && live;
                    var damaged = live && UtcNow() - current.damageAt <= 8000L && current.damageDrop > 0f;
                    // The title and label strings are rebuilt only when the record or its live,
                    // aboard or damage state changes.
                    if (!ReferenceEquals(hudRecord, current) || hudLive != live || hudAboard != aboard || hudDamage != damaged)
                    {
                        hudRecord = current;
                        hudLive = live;
                        hudAboard = aboard;
                        hudDamage = damaged;
                        hudTitle = current.name + " · " + (aboard ? "Aboard" : "Tracked");
                        var health = current.health >= 0f ? Math.Round(current.health * 100f) + "%" : "unknown";
                        // For example, a live hull of 0.42 with a recent drop of 0.1 reads "Hull
                        // 42% · -10%". A stale record reads "Last seen · hull 42%".
                        hudLabel = !live ? "Last seen · hull " + health : current.health < 0f ? "Hull reading unavailable" : "Hull " + health + (damaged ? " · -" + Math.Round(current.damageDrop * 100f) + "%" : "");
                    }
                    GUI.color = Color.white;
                    GUI.Label(new Rect(x + 10f, y + 5f, width - 20f, 22f), hudTitle, boatHudStyle);
                    GUI.Label(new Rect(x + 10f, y + 25f, width - 20f, 22f), hudLabel, boatHudStyle);
                    GUI.color = new Color(0.2f, 0.27f, 0.28f);
                    GUI.DrawTexture(new Rect(x + 10f, y + 51f, width - 20f, 5f), Texture2D.whiteTexture);
                    if (current.health >= 0f)
                    {
                        // The bar is grey when stale, red at 15% or less, amber at 30% or less,
                        // and green otherwise. Its fill is scaled by the health fraction.
                        GUI.color = !live ? new Color(0.5f, 0.55f, 0.55f) : current.health <= 0.15f ? new Color(0.95f, 0.3f, 0.24f) : current.health <= 0.3f ? new Color(0.95f, 0.66f, 0.25f) : new Color(0.5f, 0.8f, 0.6f);
                        GUI.DrawTexture(new Rect(x + 10f, y + 51f, (width - 20f) * current.health, 5f), Texture2D.whiteTexture);
                    }
                }
                finally { GUI.color = previousColor; }
            }
            catch { }
        }
        /// <summary>
        /// browserActivity holds a Stopwatch timestamp, and 0 means never. Demand counts as recent
        /// for 15 seconds after the last touch.
        /// </summary>
        private bool HasRecentBrowserDemand { get { var last = Interlocked.Read(ref browserActivity); return last != 0 && Stopwatch.GetTimestamp() - last < Stopwatch.Frequency * 15L; } }
        /// <summary>
        /// Clears browser activity, the cached visibility publication and the unsaved-marks flag,
        /// then republishes an empty, not-ready mark index.
        /// </summary>
        private void ResetBridgeStreams() { Interlocked.Exchange(ref browserActivity, 0L); visibilityPublication = null; unsavedMarks = false; PublishMarkIndex(false); }

        /// <summary>
        /// Each call stores a new version id, so clients can tell snapshots apart. The JSON bytes
        /// are produced lazily, only when first requested.
        /// </summary>
        private void PublishMarkIndex(bool ready)
        {
            var snapshot = new ResourceMarksFeed { worldId = worldId, seed = seedName, ready = ready, version = (markVersion = Guid.NewGuid().ToString("N")), marks = ready ? observationBook.ResourceMarks.References() : new ResourceMark[0] };
            markResponse = new Lazy<byte[]>(delegate { return BridgeJson.WriteBytes(snapshot); });
        }

        /// <summary>
        /// Job routes with an id suffix are folded into one bucket each. Any route not in
        /// metricRoutes is counted in the last slot. Counters use Interlocked so concurrent callers
        /// do not lose updates.
        /// </summary>
        private void RecordResponse(string route, long transferred, long elapsedTicks)
        {
            if (route.StartsWith("/api/pins/jobs/", StringComparison.Ordinal)) route = "/api/pins/jobs";
            if (route.StartsWith("/api/visibility/jobs/", StringComparison.Ordinal)) route = "/api/visibility/jobs";
            var index = Array.IndexOf(metricRoutes, route);
            if (index < 0) index = metricRoutes.Length - 1;
            Interlocked.Increment(ref routeRequests[index]);
            Interlocked.Add(ref routeBytes[index], transferred);
            Interlocked.Add(ref routeTicks[index], elapsedTicks);
        }

        /// <summary>
        /// Runs at most once per 60 seconds of Stopwatch time and logs the frame report first. Each
        /// route that changed is logged as a delta since the last log, for example
        /// "/api/pins=3/1200B/4.5ms".
        /// </summary>
        private void LogBridgeMetrics()
        {
            var now = Stopwatch.GetTimestamp();
            if (now < nextBridgeLog) return;
            nextBridgeLog = now + 60L * Stopwatch.Frequency;
            ReportFrameTiming();
            var detail = new StringBuilder();
            for (var index = 0; index < routeRequests.Length; index++)
            {
                var current = Interlocked.Read(ref routeRequests[index]);
                var bytes = Interlocked.Read(ref routeBytes[index]);
                var ticks = Interlocked.Read(ref routeTicks[index]);
                if (current != priorRequests[index] || bytes != priorBytes[index] || ticks != priorTicks[index])
                    detail.Append(' ').Append(metricRoutes[index]).Append('=').Append(current - priorRequests[index])
                        .Append('/').Append(bytes - priorBytes[index]).Append("B/")
                        .Append(((ticks - priorTicks[index]) * 1000d / Stopwatch.Frequency).ToString("0.###", CultureInfo.InvariantCulture)).Append("ms");
                priorRequests[index] = current;
                priorBytes[index] = bytes;
                priorTicks[index] = ticks;
            }

            var collections = GC.CollectionCount(0);
            // The line is logged only when a route changed or heartbeat ticks were recorded.
            // Either way the baselines and peaks below are reset.
            if (detail.Length > 0 || heartbeatTicks > 0)
                base.Logger.LogInfo("Bridge interval: response count/body bytes/handler total" + detail +
                    ", heartbeat peak " + (peakHeartbeatTicks * 1000d / Stopwatch.Frequency).ToString("0.###", CultureInfo.InvariantCulture) +
                    " ms; worker result apply peak " + (peakResultApplyTicks * 1000d / Stopwatch.Frequency).ToString("0.###", CultureInfo.InvariantCulture) +
                    " ms; response errors " + Interlocked.Exchange(ref failedResponses, 0L) +
                    "; GC0 collections " + (collections - lastCollections) + "; " + encoder?.TakeMetrics() +
                    "; " + frameWork.TakeGroupMetrics());
            lastCollections = collections;
            peakHeartbeatTicks = peakResultApplyTicks = heartbeatTicks = 0;
        }

        /// <summary>
        /// Only names listed in StaticContent are served, from a web folder beside the plugin
        /// assembly. The content type comes from that table.
        /// </summary>
        private void ServeStatic(HttpListenerContext context, string route)
        {
            var name = route == "/" ? "index.html" : route.TrimStart('/');
            string type;
            if (!StaticContent.TryGetValue(name, out type)) { context.Response.StatusCode = 404; return; }
            var file = new FileInfo(Path.Combine(Path.GetDirectoryName(Info.Location), "web", name));
            if (!file.Exists) { context.Response.StatusCode = 404; return; }
            // The ETag combines file length and last-write ticks in hex. A matching If-None-Match
            // gets 304 with no body.
            var etag = "\"" + file.Length.ToString("x") + "-" + file.LastWriteTimeUtc.Ticks.ToString("x") + "\"";
            context.Response.Headers["ETag"] = etag;
            context.Response.Headers["Cache-Control"] = "private, no-cache";
            if (context.Request.Headers["If-None-Match"] == etag) { context.Response.StatusCode = 304; return; }
            var limited = file.Length >= 1048576L;
            // Files of 1 MiB or more allow two concurrent downloads. The third increments the
            // count, sees 3, undoes it and gets 429.
            if (limited && Interlocked.Increment(ref activeDownloads) > 2) { Interlocked.Decrement(ref activeDownloads); context.Response.StatusCode = 429; return; }
            try
            {
                using (var stream = File.OpenRead(file.FullName))
                { context.Response.ContentType = type; context.Response.ContentLength64 = stream.Length; stream.CopyTo(context.Response.OutputStream, 65536); }
            }
            finally { if (limited) Interlocked.Decrement(ref activeDownloads); }
        }

        /// <summary>
        /// The histogram restarts whenever the tracking plan object, world or seed changes, so one
        /// interval never mixes settings.
        /// </summary>
        private void RecordFrameTiming()
        {
            if (!ReferenceEquals(framePlan, tracking) || frameWorld != worldId || frameSeed != seedName)
            {
                ClearFrameTiming();
                framePlan = tracking;
                frameWorld = worldId;
                frameSeed = seedName;
            }

            if (String.IsNullOrEmpty(worldId)) return;
            var milliseconds = Time.unscaledDeltaTime * 1000f;
            if (!(milliseconds > 0f) || Single.IsInfinity(milliseconds)) return;
            // Buckets hold whole-millisecond upper bounds, for example 16.2 ms goes to bucket 17.
            // Anything over 250 goes to bucket 251. Zero, negative, NaN and infinite deltas are
            // skipped above.
            var bucket = milliseconds > 250f ? 251 : (int)Math.Ceiling(milliseconds);
            frameTimes[bucket]++; frameCount++;
            if (milliseconds > 50f) framesOver50++;
            if (milliseconds > 100f) framesOver100++;
            peakFrameMs = Math.Max(peakFrameMs, milliseconds);
        }

        /// <summary>
        /// Walks the buckets, subtracting counts from the target rank, and returns the bucket where
        /// the rank reaches zero. For example, 200 frames at p95 give rank 190. With 180 frames in
        /// bucket 17 and 20 in bucket 34, it returns "34".
        /// </summary>
        private string FramePercentile(int percent)
        {
            var rank = (int)Math.Ceiling(frameCount * (percent / 100.0));
            for (var bucket = 0; bucket < frameTimes.Length; bucket++)
            {
                rank -= frameTimes[bucket];
                if (rank > 0) continue;
                return bucket == 251 ? ">250" : bucket.ToString(CultureInfo.InvariantCulture);
            }
            return "unavailable";
        }

        /// <summary>
        /// Logs nothing when no frames were recorded. The role comes from ZNet IsServer when
        /// readable, and the histogram is cleared after logging.
        /// </summary>
        private void ReportFrameTiming()
        {
            if (frameCount == 0) return;
            var role = "unknown";
            try
            {
                var isServer = Call(Read(znetType, "instance"), "IsServer");
                if (isServer is bool) role = (bool)isServer ? "host" : "client";
            } catch (Exception) { }
            var scope = localScanScope == null ? "inactive" : scopeRange + " near zones, " + (scopeClassic ? "classic" : "circular") + ", " + EntityRadius + " m display cap";
            // Converts the Stopwatch timestamp of the slowest Update into UTC wall-clock time by
            // subtracting the elapsed seconds from now.
            var time = peakUpdateEnd == 0 ? "unavailable" : DateTime.UtcNow.AddSeconds(-(Stopwatch.GetTimestamp() - peakUpdateEnd) / (double)Stopwatch.Frequency).ToString("HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
            base.Logger.LogInfo("Frame interval: companion " + CompanionVersion + ", preset " + tracking.Preset + ", groups " + tracking.Groups +
                ", role " + role + ", scope " + scope + ", frames " + frameCount + ", p95/p99 upper ms " + FramePercentile(95) + "/" + FramePercentile(99) +
                ", max ms " + peakFrameMs.ToString("0.0", CultureInfo.InvariantCulture) + ", >50 ms " + framesOver50 + ", >100 ms " + framesOver100 +
                ", peak full Update " + (peakUpdateTicks * 1000d / Stopwatch.Frequency).ToString("0.###", CultureInfo.InvariantCulture) + " ms at " + time + ".");
            ClearFrameTiming();
        }

        private void ClearFrameTiming() { Array.Clear(frameTimes, 0, frameTimes.Length); frameCount = framesOver50 = framesOver100 = 0; peakFrameMs = 0; peakUpdateTicks = peakUpdateEnd = 0; }

        /// <summary>
        /// Resolves a record's prefab hash to a resource name, caching per scene. A mineral name is
        /// kept as is. Other prefabs become "?" if they carry any listed resource component,
        /// otherwise "". Null is returned, and not cached, when no GameObject resolves.
        /// </summary>
        private string PrefabForRecord(object zdo, object scene)
        {
            // A new scene object empties the cache and looks up its GetPrefab(int) method again.
            if (scene != prefabScene)
            {
                resourcePrefabs.Clear();
                prefabScene = scene;
                getPrefab = scene.GetType().GetMethod("GetPrefab", BindingFlags.Static | BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(int) }, null);
            }
            var prefab = Convert.ToInt32(Call(zdo, "GetPrefab") ?? 0);
            var cached = "";
            if (resourcePrefabs.TryGetValue(prefab, out cached)) return cached;
            var gameObject = getPrefab == null ? null : getPrefab.Invoke(scene, new object[] { prefab }) as GameObject;
            if (!gameObject) return null;
            cached = gameObject.name.Replace("(Clone)", "").Trim();
            if (MineralKind(cached) == null)
            {
                cached = "";
                foreach (var name in resourceComponentTypes)
                {
                    var component = GameType(name);
                    if (component != null && gameObject.GetComponent(component)) { cached = "?"; break; }
                }
            }
            resourcePrefabs[prefab] = cached;
            return cached;
        }

        /// <summary>
        /// Maps a ScanZone to the engine's zone id by asking GetZone about the zone's corner at
        /// 64-unit spacing, and caches the id. A zone is ready only when loaded and not still
        /// loading objects.
        /// </summary>
        private bool ReadyZone(ScanZone zone)
        {
            object id;
            if (!engineScanZones.TryGetValue(zone, out id))
            {
                id = getZone == null ? null : getZone.Invoke(null, new object[] { new Vector3(zone.X * 64f, 0f, zone.Z * 64f) });
                // A failed lookup returns false without caching, so it is retried on the next
                // call.
                if (id == null) return false;
                engineScanZones[zone] = id;
            }
            return loadedZones.Contains(id) && !loadingZones.Contains(id);
        }

        /// <summary>
        /// The engine zone's y field becomes ScanZone.Z.
        /// </summary>
        private static ScanZone ReadScanZone(object zone) { return new ScanZone(Convert.ToInt32(Read(zone, "x")), Convert.ToInt32(Read(zone, "y"))); }

        /// <summary>
        /// Builds or updates the area that local scans may read, taken from the game's own
        /// loaded-zone state.
        /// </summary>
        private void RefreshLocalScanScope(Component player)
        {
            // With no local group tracked, the scope is dropped, so InLocalScanArea rejects every
            // position.
            if (!IsLocalGroup(tracking.Groups)) { localScanScope = null; engineScanZones.Clear(); return; }
            var zoneSystem = Read(GameType("ZoneSystem"), "instance");
            var scene = Read(znetType, "instance");
            var zones = Read(zoneSystem, "m_zones") as IDictionary;
            var loading = Read(zoneSystem, "m_loadingObjectsInZones") as IDictionary;
            var distance = Call(scene, "GetSyncedSimulationDistance");
            // Missing APIs, more than 4096 zones or a zone size other than 64 throw. Callers
            // therefore pause scanning instead of guessing a wider area.
            if (zones == null || loading == null || distance == null || zones.Count > 4096 || Convert.ToSingle(Read(zoneSystem, "m_zoneSize") ?? 0) != 64f)
                throw new InvalidOperationException("Local loading-boundary API unavailable; local scans paused rather than widened.");
            var range = Convert.ToInt32(Read(distance, "NearSimulationDistance"));
            var classic = false; var classicValue = Read(distance, "IsClassic"); if (classicValue is bool) classic = (bool)classicValue;
            // Near simulation distances outside 1 to 16 are refused.
            if (range < 1 || range > 16) throw new InvalidOperationException("Unsupported or not-yet-synchronised local simulation distance; scans paused.");
            var referenceValue = Call(scene, "GetReferencePosition"); var reference = referenceValue is Vector3 ? (Vector3)referenceValue : player.transform.position;
            // A new zone system instance drops the old scope and looks up its GetZone method
            // again.
            if (!ReferenceEquals(zoneSystem, boundaryZones))
            { boundaryZones = zoneSystem; localScanScope = null; getZone = zoneSystem.GetType().GetMethod("GetZone", BindingFlags.Static | BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(Vector3) }, null); }
            loadedZones = zones; loadingZones = loading;
            var baseZone = getZone == null ? null : getZone.Invoke(null, new object[] { reference });
            if (baseZone == null) throw new InvalidOperationException("Local zone coordinates unavailable.");
            var center = ReadScanZone(baseZone);
            var playerPosition = player.transform.position;
            var playerZone = ScanZone.At(playerPosition.x, playerPosition.z);
            // The candidate list is rebuilt only when the player zone, centre, range or classic
            // flag changes. Otherwise only the origin moves.
            if (localScanScope == null || !scopePlayerZone.Equals(playerZone) || !scopeCenter.Equals(center) || scopeRange != range || scopeClassic != classic)
            {
                scopePlayerZone = playerZone; scopeCenter = center; scopeRange = range; scopeClassic = classic; engineScanZones.Clear();
                var candidates = new List<ScanZone>();
                // Candidates are the square of ±range around the centre, clipped to ±7 around the
                // player's zone. For example, range 4 with both zones at (10,10) gives 81 zones,
                // while a player zone at (20,10) leaves x 13 to 14 only.
                for (var z = Math.Max(center.Z - range, playerZone.Z - 7); z <= Math.Min(center.Z + range, playerZone.Z + 7); z++)
                    for (var x = Math.Max(center.X - range, playerZone.X - 7); x <= Math.Min(center.X + range, playerZone.X + 7); x++)
                        candidates.Add(new ScanZone(x, z));
                localScanScope = new LocalScanScope(candidates, center, range, classic, playerPosition.x, playerPosition.z, ReadyZone);
            }
            else localScanScope.MoveOrigin(playerPosition.x, playerPosition.z);
            // SectorToIndex and FindInstance are resolved once and then kept.
            sectorToIndex = sectorToIndex ?? zoneSystem.GetType().GetMethod("SectorToIndex", BindingFlags.Static | BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { baseZone.GetType() }, null);
            findLoadedInstance = findLoadedInstance ?? (GameType("ZNetScene") == null ? null : GameType("ZNetScene").GetMethod("FindInstance", BindingFlags.Static | BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { GameType("ZDO") }, null));
        }

        /// <summary>
        /// Unity's null check on Component also treats destroyed objects as null, so those are
        /// rejected along with inactive or out-of-scope ones.
        /// </summary>
        private bool LiveInScope(Component component) { return component != null && component.gameObject.activeInHierarchy && InLocalScanArea(component.transform.position); }

        private bool InLocalScanArea(Vector3 position)
        {
            return localScanScope != null && localScanScope.Contains(position.x, position.z);
        }

        /// <summary>
        /// True when any of the seven local scan flags is set.
        /// </summary>
        private static bool IsLocalGroup(TrackingGroup group)
        {
            return (group & (TrackingGroup.Ore | TrackingGroup.Creatures | TrackingGroup.Buildings | TrackingGroup.Boats | TrackingGroup.Fish | TrackingGroup.Graves | TrackingGroup.Spawners)) != 0;
        }
    }
}
