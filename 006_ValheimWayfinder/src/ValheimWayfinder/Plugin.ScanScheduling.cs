/*
 * Runs the plugin's periodic world scans in small steps spread across frames. ScheduleScans asks
 * each group's ScanGate whether a scan is due, marks the group in pendingScans, and enqueues a
 * ScanGroup iterator on frameWork with a completion callback and an error callback. PumpScanWork
 * applies queued worker results and advances frameWork within a per-frame millisecond budget,
 * holding optional work back on slow frames. CaptureResources is the ore scan: it records deposits
 * into observationBook and publishes a ResourceFrame along with a lazily built JSON body.
 * CancelScanWork clears the shared scan state and bumps scanEpoch and generation.
 */
using System;
using System.Reflection.Emit;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimWayfinder
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Yields before every candidate, so each step handles one sector instance. It stops
        /// without publishing if resourcePolicyRevision or localScanScope changes partway through.
        /// Only the 512 nearest deposits are kept, ranked by squared horizontal distance from the
        /// player's position at the start of the scan.
        /// </summary>
        System.Collections.IEnumerator CaptureResources(Component player, List<Observation> watched)
        {
            // These are snapshots, so the checks after each yield can tell whether configuration
            // changed while this scan was suspended.
            var scope = localScanScope;
            var marks = observationBook.ResourceMarks;
            // The matcher may be null, which is why every later use of it is null-conditional.
            var legacy = marks.StartMatching();
            var eligibleCount = 0;
            var policyRevision = resourcePolicyRevision;
            // Holds at most 512 rows. Its Truncated flag becomes the frame's truncated value.
            var rows = new NearestSamples<(Observation, int)>(512);
            var seen = new HashSet<int>();
            var objects = new HashSet<string>();
            var origin = player.transform.position;
            // Any of these type lookups may come back null, and the GetComponent calls below are
            // guarded against that.
            var rock = GameType("MineRock");
            var fractured = GameType("MineRock5");
            var destructible = GameType("Destructible");
            foreach (var candidate in LocalSectorInstances(true, null))
            {
                yield return null;
                if (policyRevision != resourcePolicyRevision) yield break;
                var component = candidate.Item1;
                if (!LiveInScope(component)) continue;
                // A stored mark's prefab is preferred, and OrePrefab is used only when the
                // candidate has no mark.
                var prefab = candidate.Item4?.prefab ?? OrePrefab(candidate.Item2, component);
                var mineral = MineralKind(prefab);
                if (mineral == null) continue;
                // Uses the first component found, checking MineRock, then MineRock5, then
                // Destructible.
                var source = (rock == null ? null : component.GetComponent(rock))
                    ?? (fractured == null ? null : component.GetComponent(fractured))
                    ?? (destructible == null ? null : component.GetComponent(destructible));
                // Several candidates can resolve to the same engine component, so the instance ID
                // makes sure each one is counted once.
                if (source == null || !seen.Add(source.GetInstanceID())) continue;

                var id = candidate.Item3 ?? ObservationId(source);
                var mark = candidate.Item4;
                // When a stored mark exists, its saved coordinates are used instead of the live
                // transform.
                var position = mark == null ? source.transform.position : new Vector3(mark.x, mark.y, mark.z);
                // Drops repeated observation IDs, positions outside the local scan area, and
                // deposits already marked depleted.
                if (!objects.Add(id) || !InLocalScanArea(position) || marks.IsDepleted(id)) continue;
                var dx = position.x - origin.x;
                var dz = position.z - origin.z;
                // Squared distance is enough for ranking and skips a square root. For example, dx
                // = 3 and dz = 4 gives 25.
                var distance = dx * dx + dz * dz;

                // Diagnostic counter. PumpScanWork logs it and resets it to zero once a minute.
                oreMatches++;
                var observation = new Observation { id = id, kind = "resource", prefab = prefab, name = mineral + " deposit", x = position.x, y = position.y, z = position.z, state = "observed" };
                observationBook.Observe(observation, UtcNow());
                // Passing true feeds this live sighting to the legacy matcher. Stored records are
                // fed later with false.
                legacy?.Observe(observation, true);
                watched?.Add(observation);
                rows.Add(distance, (observation, source.GetInstanceID()));
                eligibleCount++;
            }

            if (scope != localScanScope) yield break; // configuration changed while sectors were being sampled
            if (policyRevision != resourcePolicyRevision) yield break;
            // The legacy binding pass runs only when the matcher reports a candidate left over
            // from the live walk.
            if (legacy != null && legacy.HasCandidate)
            {
                // Copied to an array because the loop yields, and the records dictionary may
                // change between frames.
                foreach (var record in observationBook.Records.Values.ToArray())
                {
                    yield return null;
                    if (policyRevision != resourcePolicyRevision) yield break;
                    if (scope != localScanScope) yield break;
                    legacy.Observe(record, false);
                }
                var changed = false;
                // Step per observation as well as per strata and row.  Tens of thousands of unmatched records
                // must never be traversed synchronously in one frame during a legacy upgrade or configuration pass.
                foreach (var done in legacy.BindStepwise())
                {
                    // A true step means a binding changed stored marks. The book is flagged dirty,
                    // and the revision is recorded for the unsaved-marks bookkeeping.
                    if (done)
                    {
                        changed = true;
                        observationBook.Dirty = true;
                        unsavedMarks = true;
                        unsavedMarkRevision = observationBook.Revision;
                    }
                    yield return null;
                    if (policyRevision != resourcePolicyRevision || scope != localScanScope) yield break;
                }
                // A single checkpoint is scheduled after every binding step has finished, not one
                // per change.
                if (changed) ScheduleCheckpoint(observationBook, null);
            }
            // The reported count is capped at the row capacity. For example, 700 eligible deposits
            // are reported as 512 with limitReached set to true.
            Coverage(TrackingGroup.Ore, Math.Min(512, eligibleCount), eligibleCount > 512);
            var at = UtcNow();
            // Filtered again because a deposit can become depleted while the walk is yielding.
            var nearest = rows.Rows.Select(r => r.Value).Where(r => !marks.IsDepleted(r.Item1.id)).ToArray();
            var completed = new ResourceFrame(nearest.Select(c => c.Item1).ToArray(), at, rows.Truncated);
            // A new frame object is assigned here, and ScanGroup compares references to tell
            // whether this pass produced a fresh frame.
            resourceFrame = completed;
            visibilityRequested = true;
            // World and seed are copied now, so a body built later still describes the world that
            // was scanned.
            string capturedWorld = worldId, capturedSeed = seedName;
            // Build, allocate, and UTF8-encode the JSON body only when a browser asks for it.
            // Retrying after a failed materialization must not mint new revision tokens, so
            // cache the successful body plus this frame's fixed metadata and revisions.
            resourceData = new Lazy<byte[]>(() => {
                // The public id is made from the world, the literal ":ore:" and the engine
                // instance ID, so it is separate from observationId.
                var resources = nearest.Select(c => "{\"observationId\":" + Q(c.Item1.id) + ",\"id\":" + Q(capturedWorld + ":ore:" + c.Item2) + ",\"prefab\":" + Q(c.Item1.prefab) + ",\"name\":" + Q(c.Item1.name) + ",\"mineral\":" + Q(MineralKind(c.Item1.prefab)) + ",\"x\":" + N(c.Item1.x) + ",\"y\":" + N(c.Item1.y) + ",\"z\":" + N(c.Item1.z) + "}");
                // The radius value is a fixed literal, and capturedAt is the timestamp taken when
                // this frame was built.
                return Encoding.UTF8.GetBytes("{\"protocol\":1,\"worldId\":" + Q(capturedWorld) + ",\"seed\":" + Q(capturedSeed) + ",\"source\":\"loaded terrain\",\"capturedAt\":" + at + ",\"radius\":400,\"truncated\":" + Bool(completed.Truncated) + ",\"resources\":[" + string.Join(",", resources) + "]}");
            });
            // The revision goes up only after resourceData has been replaced, and any earlier ore
            // error is cleared.
            resourceRevision++;
            resourceError = "";
        }
        /// <summary>
        /// Binds the scan settings. It must run before ScanInterval or ScanMovementDistance read
        /// these entries.
        /// </summary>
        void ConfigurePerformance()
        {
            minimumScanInterval = Config.Bind("Scan performance", "MinimumSeconds", 5f, "Minimum delay after completing a scan, even when moving. Clamped to 5–60 seconds.");
            movementScanDistance = Config.Bind("Scan performance", "MovementMeters", 25f, "Moving this horizontal distance since the last scan permits an early refresh after MinimumSeconds. Set 0 for timer-only scanning. Clamped to 0–400 m.");
            minimumBuildingMovement = Config.Bind("Scan performance", "MinimumBuildingMovementMeters", 50f, "Additional minimum horizontal distance for an early nearby building scan. Set 0 to use MovementMeters. MovementMeters = 0 disables all movement triggers. Clamped to 0–400 m.");
            scanBudget = Config.Bind("Scan performance", "FrameBudgetMilliseconds", 0.5f, "Cooperative budget shared by all optional scans per frame. Clamped to 0.1–2 ms. Individual engine calls cannot be interrupted. Optional work is deferred on frames slower than 40 FPS.");
            slowFrameProgress = Config.Bind("Scan performance", "SlowFrameProgress", false, "After two seconds below 40 FPS, permit one optional iterator step per 250 ms. Off pauses optional scans while frames are slow.");
            fullWorldIndex = Config.Bind("Scan performance", "FullWorldBuildingIndex", false, "Survey stored player-built structures once per hosted world session when the map connects with Buildings enabled. Nearby building scans continue throughout play.");
            foreach (var group in trackingToggles.Keys)
            {
                // Terrain gets no interval entry. ScheduleScans walks scanIntervals.Keys, so
                // terrain is scheduled only through ScheduleTerrain.
                if (group == TrackingGroup.Terrain) continue;
                // Defaults: creatures, boats and crew 5 s; fish 10 s; buildings and spawners 30 s;
                // locations 60 s; every other group 15 s.
                var seconds = group == TrackingGroup.Creatures || group == TrackingGroup.Boats || group == TrackingGroup.Crew ? 5f :
                              group == TrackingGroup.Fish ? 10f : group == TrackingGroup.Buildings || group == TrackingGroup.Spawners ? 30f : group == TrackingGroup.Locations ? 60f : 15f;
                scanIntervals[group] = Config.Bind("Scan intervals (seconds)", group.ToString(), seconds, "Maximum idle wait after completing this group's scan. Clamped to 5–120 seconds and at least MinimumSeconds. Movement can trigger earlier scans. Disabled groups never scan.");
            }
            // A failure only queues a logging action on workerResults. The warning is written when
            // PumpScanWork runs that action.
            encoder = new CoalescingWorker(error => workerResults.Enqueue(() => Logger.LogWarning("Background work failed: " + error.GetBaseException().Message)));
        }

        /// <summary>
        /// Returns the clamped group interval, but never less than the clamped minimum. For
        /// example, MinimumSeconds 20 and a group value of 10 give 20. A group with no entry uses
        /// 15 s.
        /// </summary>
        float ScanInterval(TrackingGroup group)
        {
            ConfigEntry<float> entry;
            return Math.Max(Math.Clamp(minimumScanInterval.Value, 5f, 60f),
                scanIntervals.TryGetValue(group, out entry) ? Math.Clamp(entry.Value, 5f, 120f) : 15f);
        }
        // Per-group movement distance.  Locations never move; zero disables triggers everywhere.
        float ScanMovementDistance(TrackingGroup group)
        {
            if (group == TrackingGroup.Locations) return 0f;
            var distance = Math.Clamp(movementScanDistance.Value, 0f, EntityRadius);
            // Buildings use the larger of the two distances, unless the general distance is zero.
            // For example, 25 m and 50 m give 50 m, while 0 m stays 0. Both values are capped at
            // EntityRadius.
            if (group == TrackingGroup.Buildings && distance > 0f) distance = Math.Max(distance, Math.Clamp(minimumBuildingMovement.Value, 0f, EntityRadius));
            return distance;
        }
        void Coverage(TrackingGroup group, int sampled, bool limitReached) { scanCoverage[group] = (sampled, limitReached); }
        /// <summary>
        /// Freshness in milliseconds is three intervals plus ten seconds. For example, a 15 s
        /// interval gives 55000 ms.
        /// </summary>
        int FreshnessFor(TrackingGroup group) { return (int)(ScanInterval(group) * 3000f + 10000f); }
        /// <summary>
        /// Builds a JSON fragment that begins with a comma, to be appended inside a larger object.
        /// Each map lists only the groups currently tracked.
        /// </summary>
        string FreshnessCapabilities()
        {
            return ",\"optionalScansDeferred\":" + Bool(optionalDeferred)
                + ",\"scanFreshnessByGroupMs\":{" + string.Join(",", scanIntervals.Keys.Where(g => tracking.Has(g)).Select(g => Q(g.ToString()) + ":" + FreshnessFor(g)).ToArray()) + "}"
                + ",\"scanCapturedAtByGroup\":{" + string.Join(",", scanCaptured.Where(p => tracking.Has(p.Key)).Select(p => Q(p.Key.ToString()) + ":" + p.Value).ToArray()) + "}"
                + ",\"scanCoverageByGroup\":{" + string.Join(",", scanCoverage.Where(p => tracking.Has(p.Key)).Select(p => Q(p.Key.ToString()) + ":{\"sampled\":" + p.Value.Item1 + ",\"limitReached\":" + Bool(p.Value.Item2) + "}").ToArray()) + "}"
                + ",\"scanIssuesByGroup\":{" + GroupIssueJson() + "}";
        }

        /// <summary>
        /// True when any group that needs destruction notices is tracked. ScheduleScans attaches or
        /// detaches the observer based on this.
        /// </summary>
        bool NeedRemovals { get { return (tracking.Groups & (TrackingGroup.Buildings | TrackingGroup.Boats | TrackingGroup.Fish | TrackingGroup.Graves | TrackingGroup.Spawners)) != 0; } }
        /// <summary>
        /// Uses the longest interval among tracked non-terrain groups. With none tracked it falls
        /// back to 5 s, giving 25000 ms.
        /// </summary>
        int ScanFreshnessMs { get { return (int)(trackingToggles.Keys.Where(g => tracking.Has(g) && g != TrackingGroup.Terrain).Select(ScanInterval).DefaultIfEmpty(5f).Max() * 3000f + 10000f); } }
        /// <summary>
        /// An empty message does not remove the issue; it only clears SeenThisPass, and
        /// FinishScanStatus does the removal later. New text starts a new issue with a fresh
        /// FirstAt and count. Repeated text only updates LastAt and the count, which stops at
        /// int.MaxValue.
        /// </summary>
        void SetScanStatus(TrackingGroup group, string message)
        {
            if (string.IsNullOrEmpty(message)) { ScanIssue cleared; if (groupStatus.TryGetValue(group, out cleared)) cleared.SeenThisPass = false; return; }
            if (message.Length > 300) message = message.Substring(0, 300);
            long now = UtcNow(); ScanIssue issue;
            // visibilityError is rebuilt only when an issue is added or its text changes.
            if (!groupStatus.TryGetValue(group, out issue) || issue.Text != message) { groupStatus[group] = issue = new ScanIssue { Text = message, FirstAt = now }; visibilityError = string.Join(" ", groupStatus.Values.Select(item => item.Text).ToArray()); }
            issue.LastAt = now; issue.SeenThisPass = true; if (issue.Count < int.MaxValue) issue.Count++;
        }
        /// <summary>
        /// Removes an issue that was not reported again since ScheduleScans cleared it at
        /// scheduling. This is how a recovered group drops its old error.
        /// </summary>
        void FinishScanStatus(TrackingGroup group)
        {
            ScanIssue issue;
            if (groupStatus.TryGetValue(group, out issue) && !issue.SeenThisPass) { groupStatus.Remove(group); visibilityError = string.Join(" ", groupStatus.Values.Select(item => item.Text).ToArray()); }
        }
        string GroupIssueJson() { return string.Join(",", groupStatus.Select(pair => Q(pair.Key.ToString()) + ":{\"message\":" + Q(pair.Value.Text) + ",\"count\":" + pair.Value.Count + ",\"firstAt\":" + pair.Value.FirstAt + ",\"lastAt\":" + pair.Value.LastAt + "}").ToArray()); }
        void CancelScanWork()
        {
            hullPending = false; nextHullSample = Time.unscaledTime + 5f; trackedShipHint = null;
            // This check must come before groupStatus is cleared. It wipes visibilityError only
            // when it holds exactly the joined group issues, so an error set elsewhere stays.
            if (groupStatus.Count > 0 && visibilityError == string.Join(" ", groupStatus.Values.Select(item => item.Text).ToArray())) visibilityError = "";
            scanCoverage.Clear(); scanCaptured.Clear(); groupStatus.Clear(); watchRecords.Clear(); watchSources.Clear();
            encounterPending = false;
            registryCursors.Clear(); sectorCursors.Clear(); spawnerQueue.Clear(); queuedSpawners.Clear(); spawnerQueueLimited = false;
            // Bumping scanEpoch and generation here, alongside clearing the queues and cursors,
            // separates the scan state from before the cancel from what comes after.
            scanEpoch++;
            frameWork.Clear(); CancelActivePinImport(); pendingScans.Clear(); scanGates.Clear(); DiscardTerrainSampler(); serverIndex.indexing = false; mapBuilding = false; generation++; localScanScope = null; engineScanZones.Clear(); lastCreatureSightings.Clear(); lastBoatSightings.Clear(); visibilityRequested = true; nextVisibilityPublish = 0;
        }
        /// <summary>
        /// Applies at most 8 worker results per frame and keeps the slowest batch time in Stopwatch
        /// ticks.
        /// </summary>
        void PumpScanWork()
        {
            if (workerResults.TryDequeue(out var result))
            {
                var startedAt = Stopwatch.GetTimestamp();
                var applied = 0;
                do { result(); }
                while (++applied < 8 && workerResults.TryDequeue(out result));
                peakResultApplyTicks = Math.Max(peakResultApplyTicks, Stopwatch.GetTimestamp() - startedAt);
            }
            // Optional work is deferred only when work is pending and the last frame took more
            // than 25 ms, that is, below 40 FPS.
            optionalDeferred = frameWork.Count > 0 && Time.unscaledDeltaTime > 0.025f;
            if (!optionalDeferred) { slowSince = -1; if (scanBudget != null && frameWork.Count > 0) frameWork.Pump(Math.Clamp(scanBudget.Value, 0.1f, 2.0f), 64); }
            else
            {
                deferredSlowFrames++;
                if (slowSince < 0) slowSince = Time.unscaledTime;
                // With SlowFrameProgress on, after two continuous seconds of slow frames, one tiny
                // pump runs at most every 250 ms.
                if (slowFrameProgress.Value && Time.unscaledTime - slowSince >= 2f && Time.unscaledTime >= nextSlowWork)
                { frameWork.Pump(0.1, 1); nextSlowWork = Time.unscaledTime + 0.25f; }
            }
            // Logs once per minute while any group is tracked, then resets the peak and count
            // metrics so each log covers one window.
            if (scanBudget != null && tracking.Groups != TrackingGroup.None && Time.unscaledTime >= nextPerformanceLog)
            {
                nextPerformanceLog = Time.unscaledTime + 60f;
                Logger.LogInfo("Scan performance: peak optional work " + frameWork.PeakMilliseconds.ToString("0.###", CultureInfo.InvariantCulture)
                    + " ms/frame; peak atomic step " + frameWork.PeakStepMilliseconds.ToString("0.###", CultureInfo.InvariantCulture)
                    + " ms; slow frames deferred " + deferredSlowFrames + "; pending jobs " + frameWork.Count + ". Cooperative target " + scanBudget.Value + " ms.");
                Logger.LogInfo("Ore scans " + oreSectorWalks + ", sector candidates " + oreCandidates + ", live lookups " + oreInstanceLookups + ", eligible deposits " + oreMatches + ".");
                oreSectorWalks = oreCandidates = oreInstanceLookups = oreMatches = 0;
                frameWork.ResetMetrics();
                deferredSlowFrames = 0;
            }
        }

        void ScheduleScans(Component player)
        {
            // A successful refresh clears visibilityError only if it still shows the previous
            // scope error.
            try { RefreshLocalScanScope(player); if (visibilityError == localScopeError) visibilityError = ""; localScopeError = ""; }
            catch (Exception exception)
            {
                localScanScope = null; engineScanZones.Clear(); var next = "Local scan boundary unavailable: " + exception.GetBaseException().Message;
                // Teardown runs only when the error text changes, so the same failure repeating on
                // later calls does not cancel work again.
                if (next != localScopeError)
                {
                    CancelScanWork(); localScopeError = visibilityError = next; visibilityRequested = true;
                    if (tracking.Has(TrackingGroup.Creatures)) { ClearEntities(); visibilityCreatures.Clear(); entityError = next; }
                    if (tracking.Has(TrackingGroup.Ore)) { ClearResources(); resourceError = next; }
                }
            }
            observationBook.FreshnessMs = FreshnessFor(TrackingGroup.Buildings);
            if (NeedRemovals) AttachDestructionObserver(); else DetachDestructionObserver();
            // Demand is read once here and reused below for locations, terrain and host indexing,
            // so they all see the same value this pass.
            var browserDemand = HasRecentBrowserDemand;
            // A fresh browser request after an idle pause should not reuse an old empty
            // point-of-interest batch.
            if (browserDemand && !previousBrowserDemand) { visibilityRequested = true; scanGates.Remove(TrackingGroup.Ore); scanGates.Remove(TrackingGroup.Creatures); scanGates.Remove(TrackingGroup.Spawners); scanGates.Remove(TrackingGroup.Locations); }
            previousBrowserDemand = browserDemand;
            var playerPosition = player.transform.position;

            foreach (var group in scanIntervals.Keys)
            {
                // Skips groups that are untracked or already pending, locations with no browser
                // demand, local groups with no scope, and spawners with an empty queue and no hook
                // error.
                if (!tracking.Has(group) || pendingScans.Contains(group) || (group == TrackingGroup.Locations && !browserDemand) || (IsLocalGroup(group) && localScanScope == null) || (group == TrackingGroup.Spawners && spawnerQueue.Count == 0 && spawnerHookError.Length == 0)) continue;
                if (!scanGates.TryGetValue(group, out var gate)) scanGates[group] = gate = new ScanGate();
                // Due is given the full interval, the minimum delay, and the movement distance
                // used for early triggers.
                if (!gate.Due(Time.unscaledTime, playerPosition.x, playerPosition.z, ScanInterval(group), Math.Clamp(minimumScanInterval.Value, 5f, 60f), ScanMovementDistance(group))) continue;
                if (group == TrackingGroup.Boats) fleetStartedAt = Time.unscaledTime;
                pendingScans.Add(group);
                // Marks any existing issue as not yet seen, so it is dropped at completion unless
                // this pass reports it again.
                SetScanStatus(group, "");
                var origin = playerPosition;
                // Set only when ScanGroup runs to its end. The completion callback reads it to
                // tell a finished scan from an early exit.
                var captured = false;

                Action complete = () =>
                {
                    pendingScans.Remove(group);
                    gate.Complete(Time.unscaledTime, origin.x, origin.z);
                    if (group != TrackingGroup.Locations) visibilityRequested = true;
                };
                frameWork.Enqueue(ScanGroup(group, player, () => captured = true), () =>
                {
                    // On an early exit, such as a dead player or an unchanged ore frame, the gate
                    // is thrown away. A new gate is created on the next pass, and no capture time
                    // is recorded.
                    if (!captured) { pendingScans.Remove(group); scanGates.Remove(group); return; }
                    FinishScanStatus(group);
                    scanCaptured[group] = UtcNow();
                    complete();
                }, error =>
                {
                    // On failure, creature or ore data is cleared so stale results are not served
                    // alongside the error message.
                    if (group == TrackingGroup.Creatures) { ClearEntities(); visibilityCreatures.Clear(); entityError = "Creature scan unavailable: " + error.GetBaseException().Message; }
                    if (group == TrackingGroup.Ore) { ClearResources(); resourceError = "Mineral scan unavailable: " + error.GetBaseException().Message; }
                    SetScanStatus(group, group + " scan unavailable: " + error.GetBaseException().Message);
                    complete(); // try again after this provider's cadence
                }, group);
            }
            ScheduleSelectedHulls(player);
            if (browserDemand && tracking.Has(TrackingGroup.Terrain)) ScheduleTerrain();
            ScheduleHostIndex(browserDemand);
            // HasRecentBrowserDemand is read again here rather than using the browserDemand value
            // captured above.
            if (HasRecentBrowserDemand && visibilityRequested && !pendingScans.Contains(TrackingGroup.None)) PublishVisibility(trackedPlayerId);
            // Observations are saved every 60 seconds, timed independently of any scan.
            if (Time.unscaledTime >= nextObservationSave) { nextObservationSave = Time.unscaledTime + 60f; SaveObservations(false); }
        }

        void ScheduleTerrain()
        {
            // A cached image built under an older terrain configuration epoch is dropped, and
            // progress is reset.
            if (mapPng != null && cachedTerrainKey != null && cachedTerrainEpoch != Volatile.Read(ref terrainConfigEpoch)) { cachedTerrain = mapPng = null; progress = 0; }
            if (mapPng != null || mapBuilding || Time.unscaledTime < terrainRetryAt || !string.IsNullOrEmpty(mapError)) return;
            var generator = Read(generatorType, "instance"); if (generator == null) return;
            var requestedKey = TerrainCompatibilityKey();
            var requestedEpoch = Volatile.Read(ref terrainConfigEpoch);
            var sameGenerator = ReferenceEquals(generator, cachedTerrainGenerator?.Target);
            // Reuses the cached image only if key, epoch, generator instance, world and seed all
            // match.
            if (requestedKey != null && cachedTerrainKey == requestedKey && cachedTerrainEpoch == requestedEpoch && cachedTerrain != null && sameGenerator && cachedTerrainWorld == worldId && cachedTerrainSeed == seedName)
            { mapPng = cachedTerrain; mapRevision++; progress = 1; return; }
            // The existing sampler is resumed unless the generator, key or epoch changed. In that
            // case it is disposed and rebuilt from scratch.
            if (terrainSampler == null || !sameGenerator || requestedKey != renderingTerrainKey || requestedEpoch != renderingTerrainEpoch)
            {
                DiscardTerrainSampler();
                progress = 0; renderingTerrainKey = requestedKey; renderingTerrainEpoch = requestedEpoch; cachedTerrain = null; cachedTerrainGenerator = new WeakReference(generator);
                terrainSampler = BuildMap(generator, generation);
            }
            mapBuilding = true;
            // Terrain has no completion callback. A failure disposes the sampler and stores the
            // message in mapError, which blocks further attempts at the early return above.
            frameWork.Enqueue(SampleTerrainWhileConnected(), null,
                error => { DiscardTerrainSampler(); mapBuilding = false; mapError = error.Message; }, TrackingGroup.Terrain);
        }
        /// <summary>
        /// Advances the sampler one step per frame only while a browser keeps asking. If demand
        /// lapses, the sampler is kept, so a later ScheduleTerrain can resume it.
        /// </summary>
        System.Collections.IEnumerator SampleTerrainWhileConnected()
        {
            while (HasRecentBrowserDemand) { if (!terrainSampler.MoveNext()) { DiscardTerrainSampler(); yield break; } yield return null; }
            mapBuilding = false;
        }
        void DiscardTerrainSampler() { (terrainSampler as IDisposable)?.Dispose(); terrainSampler = null; }

        /// <summary>
        /// The captured callback runs only if the iterator reaches its final line. Every yield
        /// break leaves it uncalled, and ScheduleScans treats that as no result.
        /// </summary>
        IEnumerator ScanGroup(TrackingGroup group, Component player, Action captured)
        {
            if (!player || trackedPlayerState != "alive") yield break; // player unloaded or dead during the gap
            switch (group)
            {
                case TrackingGroup.Ore:
                case TrackingGroup.Buildings:
                    // A list is allocated only when some enabled watch belongs to this group.
                    // Otherwise null tells the scanners not to collect anything.
                    var watched = tracking.SelectWatches(observationBook.Watches).Any(w => w.enabled && WatchGroup(w) == group) ? new List<Observation>() : null;
                    if (group == TrackingGroup.Ore) {
                        var previousResources = resourceFrame;
                        yield return CaptureResources(player, watched);
                        // If the ore scan published no new frame, because it stopped early or
                        // produced the empty frame, the pass ends without updating watches or
                        // alerts.
                        if (object.ReferenceEquals(previousResources, resourceFrame) || resourceFrame == ResourceFrame.Empty) yield break;
                    }
                    else yield return ScanConstruction(player, watched);
                    // Watch records for the group are replaced wholesale, or removed when no watch
                    // needs them.
                    if (watched == null) watchRecords.Remove(group); else watchRecords[group] = watched;
                    QueueEncounterAlerts(player, group);
                    break;
                case TrackingGroup.Locations: yield return CapturePois(); break;
                case TrackingGroup.Creatures:
                    var creatures = new List<AlertSighting>();
                    yield return CaptureEntities(player, creatures);
                    lastCreatureSightings = creatures;
                    QueueEncounterAlerts(player, group);
                    break;
                case TrackingGroup.Boats:
                    ScanSailing(); yield return null; // global vanilla-instance walk stays out of this frame
                    var boats = new List<AlertSighting>();
                    yield return ScanBoats(player, boats);
                    lastBoatSightings = boats;
                    QueueEncounterAlerts(player, group);
                    break;
                case TrackingGroup.Fish: yield return ScanFishing(player); break;
                case TrackingGroup.Graves: yield return ScanGraves(player.transform.position); break;
                case TrackingGroup.Spawners: yield return ScanSpawners(); break;
                case TrackingGroup.Crew: yield return ScanCrewAndPings(player); break;
            }
            captured();
        }
    }
}
