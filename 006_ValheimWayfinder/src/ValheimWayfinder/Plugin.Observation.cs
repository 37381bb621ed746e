/*
 * Turns live world state into encounter alerts and stored observations for the current world, and
 * controls which groups are scanned. Changed tracking sources pile up in watchSources, and a
 * single drain coroutine at a time matches them against custom watches. Monster spawners arrive
 * through a Harmony postfix on SpawnArea.UpdateSpawn, which fills a bounded queue that
 * ScanSpawners empties. The game's ZDO destruction delegate marks known records as removed.
 * RefreshTracking rewires the spawner callback and clears cached state whenever the tracking plan
 * changes, and the remaining helpers read ZDO ids, names and file paths through reflection.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimWayfinder
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Ore and Buildings are queued only when an enabled watch maps to that group, because the
        /// per-group work for those groups in UpdateEncounterAlerts is only watch matching.
        /// </summary>
        private void QueueEncounterAlerts(Component player, TrackingGroup source)
        {
            if (source == TrackingGroup.Ore || source == TrackingGroup.Buildings)
            {
                bool needed=System.Linq.Enumerable.Any(observationBook.Watches,w=>w.enabled&&WatchGroup(w)==source);
                if(!needed)return;
            }
            // The source is added even while a drain is pending, because the running drain keeps
            // reading watchSources until it is empty.
            watchSources.Add(source);
            // encounterPending allows at most one drain in frameWork. The completion callback and
            // the error callback both clear it.
            if (encounterPending) return;
            encounterPending = true;
            frameWork.Enqueue(DrainEncounterAlerts(player), () => { encounterPending = false; }, error => {
                encounterPending = false;
                // Errors are reported under the source that started the drain, even if other
                // sources were merged into it later.
                SetScanStatus(source, error.GetBaseException().Message);
            }, TrackingGroup.None);
        }
        /// <summary>
        /// Waits one frame first so that sources queued in the same frame merge into one pass. It
        /// keeps looping while sources arrive during an update, and it stops once the player object
        /// is destroyed, using Unity's null check.
        /// </summary>
        private IEnumerator DrainEncounterAlerts(Component player)
        {
            yield return null;
            while (watchSources.Count > 0 && player)
            {
                // The queued flags are OR-ed together. For example, Creatures followed by Boats
                // gives Creatures|Boats, which is handled in one UpdateEncounterAlerts pass.
                TrackingGroup changed = watchSources.Aggregate(TrackingGroup.None, (a, b) => a | b);
                watchSources.Clear();
                yield return UpdateEncounterAlerts(player, changed);
            }
        }
        /// <summary>
        /// "creature" maps to Creatures and "resourcePresent" maps to Ore. Every other kind,
        /// including unknown ones, falls through to Buildings.
        /// </summary>
        private static TrackingGroup WatchGroup(CustomWatch w)
        {
            return w.kind == "creature" ? TrackingGroup.Creatures : w.kind == "resourcePresent" ? TrackingGroup.Ore : TrackingGroup.Buildings;
        }
        /// <summary>
        /// Prepares the watch engine and a fresh batch, then visits Creatures, Boats, Buildings and
        /// Ore in that fixed order. For each group it first collects the last sightings for changed
        /// creature or boat groups, then matches the relevant watches against candidates. It yields
        /// once per item so the work spreads over frames.
        /// </summary>
        private IEnumerator UpdateEncounterAlerts(Component player, TrackingGroup changed)
        {
            customWatchEngine.Prepare(observationBook.Watches);
            AlertBatch batch = NewAlertBatch();
            bool creatureEvents = (changed & TrackingGroup.Creatures) != 0;
            foreach (TrackingGroup group in new[] { TrackingGroup.Creatures, TrackingGroup.Boats, TrackingGroup.Buildings, TrackingGroup.Ore })
            {
                // A watch counts when its own group changed, or when it is ship-anchored and Boats
                // changed. For example, a ship-anchored creature watch is rechecked when only the
                // boat moved. Ship-anchored watches are dropped while sailingState has no boat.
                // Each watch's pattern is built once here.
                var watches = tracking.SelectWatches(observationBook.Watches)
                    .Where(w => w.enabled && w.Valid() && WatchGroup(w) == group &&
                        ((changed & group) != 0 || (w.anchor == "ship" && (changed & TrackingGroup.Boats) != 0)) &&
                        (w.anchor != "ship" || sailingState.boat))
                    .Select(w => (w, customWatchEngine.Pattern(w))).ToArray();
                if ((changed & group) != 0)
                {
                    if (group == TrackingGroup.Creatures || group == TrackingGroup.Boats)
                    {
                        var sightings=group==TrackingGroup.Creatures?lastCreatureSightings:lastBoatSightings;
                        foreach(AlertSighting sighting in sightings)
                        {
                            // localScanScope is read again after every yield, so a scope that goes
                            // null mid-loop stops further sightings from being added.
                            yield return null;
                            if(localScanScope!=null&&localScanScope.Contains(sighting.X,sighting.Z))
                                batch.Add(sighting);
                        }
                    }
                }
                // Sightings were already added above, so a disabled alert setting or an empty
                // watch list only skips matching.
                if (!batch.Settings.enabled || watches.Length == 0) continue;
                Action<AlertSighting> emit = batch.AddWatch;
                Func<float, bool> keep = batch.KeepWatch;
                // The origin is sampled once per group, so candidates visited after later yields
                // are still measured from the position at the start of the group.
                Vector3 origin = player.transform.position;
                long freshness = FreshnessFor(group);
                if (group == TrackingGroup.Creatures)
                    foreach (VisibilityCreature candidate in visibilityCreatures.ToArray())
                    {
                        yield return null;
                        if (!InLocalScanArea(new Vector3(candidate.x,candidate.y,candidate.z))) continue;
                        foreach (var s in watches)
                            customWatchEngine.Match(s.w, s.Item2, candidate, null, origin.x, origin.z, sailingState, batch.At, freshness, emit, keep);
                    }
                else if (watchRecords.TryGetValue(group, out List<Observation> candidates))
                    foreach (Observation rememberedCandidate in candidates)
                    {
                        yield return null;
                        // Remembered candidates only carry an id. The current record is fetched
                        // from the book, and ids that are no longer in it are skipped.
                        if (!observationBook.Records.TryGetValue(rememberedCandidate.id, out Observation candidate)) continue;
                        if (!InLocalScanArea(new Vector3(candidate.x,candidate.y,candidate.z))) continue;
                        foreach (var s in watches)
                            customWatchEngine.Match(s.w, s.Item2, null, candidate, origin.x, origin.z, sailingState, batch.At, freshness, emit, keep);
                    }
            }
            // creatureEvents tells the rare-alert capture whether creatures were part of this
            // change set.
            yield return CaptureRareAlerts(player,batch,creatureEvents);
        }
        /// <summary>
        /// Skips entities, resources and pois when the browser has shown no recent demand. The
        /// scanEpoch captured here is compared again when the result is published, so output from
        /// an outdated scan is dropped. Both results and errors come back through workerResults.
        /// </summary>
        private void EncodeResponse(string key, Func<byte[]> encode, Action<byte[]> publish)
        {
            if(!HasRecentBrowserDemand&&(key=="entities"||key=="resources"||key=="pois"))return;
            int epoch = scanEpoch;
            if (encoder.Enqueue(key, () =>
            {
                try { byte[] bytes = encode(); workerResults.Enqueue(() => { if(epoch==scanEpoch)publish(bytes); }); }
                catch (Exception error) { workerResults.Enqueue(() => { if(epoch!=scanEpoch)return; visibilityError="Encoding failed: "+error.GetBaseException().Message; if(key=="terrain"){mapBuilding=false;mapError=visibilityError;} }); }
            }))return;
            // When the encoder refuses the job, terrain clears its building flag and schedules a
            // retry 5 seconds later in unscaled time.
            if (key == "terrain") { mapBuilding = false; terrainRetryAt = Time.unscaledTime + 5f; }
            visibilityError = "Encoding queue full; waiting for the next scan.";
        }
        /// <summary>
        /// Looks up a parameterless, non-static, void UpdateSpawn of any visibility and attaches
        /// OnSpawnerUpdated as a postfix. Any failure is kept in spawnerHookError, which
        /// ScanSpawners reports instead of scanning.
        /// </summary>
        private void ConfigureSpawnerObservation()
        {
            try {
                MethodInfo update = GameType("SpawnArea")?.GetMethod("UpdateSpawn", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static, null, Type.EmptyTypes, null);
                if (update == null || update.IsStatic || update.ReturnType != typeof(void))
                    throw new MissingMethodException("SpawnArea.UpdateSpawn unavailable.");
                spawnerHarmony = new Harmony("local.modder.valheimwayfinder.spawners");
                spawnerHarmony.Patch(update, postfix: new HarmonyMethod(typeof(Plugin), nameof(OnSpawnerUpdated)));
            } catch (Exception error) {
                spawnerHookError = "Monster spawner observation unavailable: " + error.GetBaseException().Message;
                Logger.LogWarning(spawnerHookError);
            }
        }
        private void DisposeSpawnerObservation()
        {
            // The callback is cleared before unpatching, so postfixes that still run before the
            // unpatch completes do nothing.
            onSpawnerUpdate = null;
            try { spawnerHarmony?.UnpatchSelf(); }
            catch (Exception error) { Logger.LogWarning("Spawner hook cleanup: " + error.GetBaseException().Message); }
        }
        /// <summary>
        /// Harmony passes the patched SpawnArea as __instance. RefreshTracking points
        /// onSpawnerUpdate at QueueSpawner only while Spawners tracking is on.
        /// </summary>
        private static void OnSpawnerUpdated(Component __instance)
        {
            onSpawnerUpdate?.Invoke(__instance);
        }

        private void QueueSpawner(Component area)
        {
            // Updates are ignored when there is no local scan scope or while observations are
            // still loading.
            if(localScanScope==null||observationsLoading)return;
            // At the limit, new areas are dropped and spawnerQueueLimited is set so coverage is
            // reported as limited. An area that is already queued does not set the flag.
            if(queuedSpawners.Count>=SpawnerQueueLimit){if(!queuedSpawners.Contains(area))spawnerQueueLimited=true;return;}
            // The queuedSpawners set keeps an area from being enqueued twice.
            if(queuedSpawners.Add(area))spawnerQueue.Enqueue(area);
        }
        /// <summary>
        /// Maps known spawner prefab names to a localization key and a fallback label, and variants
        /// of one spawner share the same pair. Unknown or null names return (null,null), which
        /// callers treat as "not a spawner".
        /// </summary>
        internal static (string,string) SpawnerName(string prefab)
        {
            switch(prefab){
            case "Spawner_GreydwarfNest":
            case "EvilHeart_Forest":return("$enemy_greydwarfspawner","Greydwarf Nest");
            case "Spawner_DraugrPile":
            case "EvilHeart_Swamp":return("$enemy_draugrspawner","Body Pile");
            case "BonePileSpawner":
            case "BonePileSpawner_swamp":return("$enemy_skeletonspawner","Evil Bone Pile");
            case "Spawner_CharredStone":
            case "Spawner_CharredStone_event":
            case "Spawner_CharredStone_Elite":return("$enemy_charredtwitcherspawner","Monument of Torment");
            case "Spawner_CharredCross":return("$enemy_charredspawnercross","Effigy of Malice");
            case "Spawner_Hole":
            case "Spawner_Hole_double":return("$enemy_holespawner","Wardrobe Shaft");
            case "BlackIce_Core":return("$blackice_core","Malicious Ice");
            case "BlobMorkBig":return("$enemy_bigblob","Hexahedric Pulp");
            default:return(null,null);
            }
        }
        /// <summary>
        /// Handles a destroyed ZDO that the book has not seen yet. If it is a known spawner inside
        /// the local scan area, it records an observation and immediately marks it removed with the
        /// same timestamp. It returns true only in that case.
        /// </summary>
        private bool RecordEarlySpawnerRemoval(object zdo,string id)
        {
            object positionValue=Call(zdo,"GetPosition");
            if(!(positionValue is Vector3))return false;
            Vector3 position=(Vector3)positionValue;
            if(!InLocalScanArea(position))return false;
            object sceneInstance=Read(GameType("ZNetScene"),"instance");
            object prefabValue=sceneInstance==null?null:Call(zdo,"GetPrefab");
            if(sceneInstance==null||!(prefabValue is int))return false;
            int prefabHash=(int)prefabValue;
            // The ZNetScene.GetPrefab(int) MethodInfo is looked up once and cached in
            // deletedPrefabLookup.
            if(deletedPrefabLookup==null)
                deletedPrefabLookup=sceneInstance.GetType().GetMethod("GetPrefab",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static,null,new[]{typeof(int)},null);
            GameObject prefab=deletedPrefabLookup?.Invoke(sceneInstance,new object[]{prefabHash}) as GameObject;
            // Unity's bool conversion is false for both a null and a destroyed GameObject.
            if(!(bool)prefab)return false;
            var (key,label)=SpawnerName(prefab.name);
            if(key==null)return false;
            long now=UtcNow();
            observationBook.Observe(new Observation{id=id,kind="spawner",prefab=prefab.name,
                name=VisibilityName(key,label),verifiedSpawnerName=true,x=position.x,y=position.y,z=position.z},now);
            observationBook.Removed(id,now);
            return true;
        }
        /// <summary>
        /// Processes only the entries queued when the scan starts, so areas queued during the
        /// yields wait for the next scan. The limited flag is captured and reset up front.
        /// </summary>
        private IEnumerator ScanSpawners()
        {
            // With no hook installed, the status explains why, and the queue is left untouched.
            if (spawnerHookError.Length > 0) { SetScanStatus(TrackingGroup.Spawners, spawnerHookError); yield break; }
            int remaining=spawnerQueue.Count;bool limited=spawnerQueueLimited;spawnerQueueLimited=false;
            var sampled = new HashSet<string>();
            var names = new Dictionary<string, string>();
            while (remaining-- > 0)
            {
                yield return null;
                Component area = spawnerQueue.Dequeue();
                queuedSpawners.Remove(area);
                if (!LiveInScope(area)) continue;
                Component view = Read(area, "m_nview") as Component;
                if (!LiveInScope(view)) continue;
                // Only net views that report IsValid as a real true are used. A non-bool or
                // missing result skips the area.
                object isValid=Call(view,"IsValid");if(!(isValid is bool)||!(bool)isValid)continue;
                string prefabName = Call(view, "GetPrefabName") as string;
                var (key, label) = SpawnerName(prefabName);
                if (key == null) continue;
                string id = ZdoId(Call(view, "GetZDO"));
                // sampled removes duplicate ids within this pass and also counts every distinct id
                // for coverage, including ids skipped below as already removed.
                if (id == null || !sampled.Add(id)) continue;
                Observation existing;
                observationBook.Records.TryGetValue(id, out existing);
                // Records already marked removed are not revived by a later sighting.
                if (existing != null && existing.removed) continue;
                // Localized names are cached per prefab for the length of this pass.
                if (!names.TryGetValue(prefabName, out string name)) names[prefabName] = name = VisibilityName(key, label);
                Vector3 point = view.transform.position;
                observationBook.Observe(new Observation { id = id, kind = "spawner", prefab = prefabName,
                    name = name, verifiedSpawnerName = true, x = point.x, y = point.y, z = point.z }, UtcNow());
            }
            Coverage(TrackingGroup.Spawners, sampled.Count, limited);
        }
        /// <summary>
        /// Bumps terrainConfigEpoch atomically whenever any subscribed plugin's config changes.
        /// </summary>
        private void TerrainSettingChanged(object sender,EventArgs args){Interlocked.Increment(ref terrainConfigEpoch);}
        /// <summary>
        /// Builds a key from the world generator version, the seed, and a sorted
        /// "pluginKey=version" list of every other loaded BepInEx plugin. It returns null for
        /// missing pieces, more than 512 plugins, or any exception.
        /// </summary>
        private string TerrainCompatibilityKey()
        {
            try {
                var plugins = Read(GameType("BepInEx.Bootstrap.Chainloader"), "PluginInfos") as System.Collections.IDictionary;
                object world=Call(Read(znetType,"instance"),"GetWorld");
                object generatorVersion=Read(world,"m_worldGenVersion");
                object seed=Read(world,"m_seed");
                if(plugins==null||generatorVersion==null||seed==null||plugins.Count>512)return null;
                var versions=new List<string>(plugins.Count+1);
                foreach(System.Collections.DictionaryEntry item in plugins)
                {
                    object instance=Read(item.Value,"Instance");
                    // The plugin's own entry is skipped, so its config is neither part of the key
                    // nor subscribed.
                    if(ReferenceEquals(instance,this))continue;
                    object config=Read(instance,"Config");object metadata=Read(item.Value,"Metadata");
                    if(config==null||metadata==null)return null;
                    // Subscribes once per plugin Config to SettingChanged. A new subscription also
                    // bumps the epoch, because a config seen for the first time counts as a
                    // change.
                    if(!terrainConfigSubscriptions.ContainsKey(config))
                    {
                        EventInfo e=config.GetType().GetEvent("SettingChanged",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static);
                        if(e==null)return null;
                        Delegate h=Delegate.CreateDelegate(e.EventHandlerType,this,GetType().GetMethod(nameof(TerrainSettingChanged),BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static));
                        e.AddEventHandler(config,h);
                        terrainConfigSubscriptions[config]=(e,h);
                        Interlocked.Increment(ref terrainConfigEpoch);
                    }
                    versions.Add(Convert.ToString(item.Key,CultureInfo.InvariantCulture)+"="+Read(metadata,"Version"));
                }
                // Ordinal sorting makes the key independent of the dictionary's order.
                versions.Sort(StringComparer.Ordinal);
                return generatorVersion.ToString()+":"+seed.ToString()+":"+string.Join("|",versions);
            } catch { return null; }
        }
        /// <summary>
        /// Removes each handler and ignores individual failures. The map is then cleared, so the
        /// next TerrainCompatibilityKey call subscribes again.
        /// </summary>
        private void ReleaseTerrainInputs()
        {
            foreach(var subscription in terrainConfigSubscriptions) {
                try { subscription.Value.Item1.RemoveEventHandler(subscription.Key,subscription.Value.Item2); } catch {}
            }
            terrainConfigSubscriptions.Clear();
        }
        /// <summary>
        /// Binds the preset, which defaults to PositionOnly, and one toggle per group except None
        /// and All. Every toggle defaults to off. The current plan is applied immediately
        /// afterwards.
        /// </summary>
        private void ConfigureTracking()
        {
            trackingPreset=Config.Bind("Tracking","Preset",TrackingPreset.PositionOnly,
                "Choose what Wayfinder scans and sends. OreOnly stops creatures, boats, buildings, fish, graves, crew, locations and terrain generation. PositionOnly keeps only your position. Changes apply while playing. Select Custom to use the individual switches below.");
            foreach (TrackingGroup group in Enum.GetValues(typeof(TrackingGroup)))
                if (group != TrackingGroup.None && group != TrackingGroup.All)
                    trackingToggles[group] = Config.Bind("Tracking - Custom", group.ToString(), false,
                        (group == TrackingGroup.Spawners ? "Physical monster spawners reported by the loaded game"
                         : group == TrackingGroup.Creatures ? "Creatures and encounter/raid alerts"
                         : group == TrackingGroup.Terrain ? "Generate the game terrain overview"
                         : group.ToString()) +
                        ". Used only when Tracking / Preset is Custom. Off stops this scanner and omits its data; saved observations are kept.");
            RefreshTracking();
        }
        /// <summary>
        /// Combines the toggles into a mask and builds a TrackingPlan, returning early when the
        /// groups and preset are unchanged. Otherwise it swaps the plan, rewires the spawner
        /// callback, cancels scan work, clears cached state, and publishes empty visibility under a
        /// new revision. Location and terrain data are cleared only when those groups are off.
        /// </summary>
        private void RefreshTracking()
        {
            TrackingGroup enabled = TrackingGroup.None;
            foreach (var pair in trackingToggles) if (pair.Value.Value) enabled |= pair.Key;
            var updated = new TrackingPlan(trackingPreset.Value, enabled);
            if (updated.Groups == tracking.Groups && updated.Preset == tracking.Preset) return;
            tracking = updated;
            onSpawnerUpdate = updated.Has(TrackingGroup.Spawners) ? QueueSpawner : (Action<Component>)null;
            visibilityPublication = null;
            CancelScanWork();
            ClearEntities();
            visibilityCreatures.Clear();
            ClearResources();
            ClearAlerts();visibilityCrew.Clear();sharedPings.Clear();pingTimers.Clear();sailingState=new SailingState();boatDamageDetector.Clear();
            customWatchEngine.Clear();
            visibilityRevision++;
            visibilityData = EmptyVisibility(worldId, seedName);
            if (!updated.Has(TrackingGroup.Locations)) { lastPoiReadings = null; lastPoiBytes = null;
                poiCount = 0;poiError="";
                // Publishes an empty locations payload that still carries the world id and seed,
                // with a bumped revision.
                poiRevision++;poiData=Encoding.UTF8.GetBytes("{\"worldId\":"+Q(worldId)+",\"seed\":"+Q(seedName)+",\"locations\":[]}"); }
            if (!updated.Has(TrackingGroup.Terrain)) { generation++; mapPng = null;mapBuilding=false;progress=0f;mapError=""; }
            // visibilityRequested asks for the visibility data to be rebuilt under the new plan.
            visibilityRequested = true;
            Logger.LogInfo("Tracking: "+updated.Preset+" ("+updated.Groups+"). Disabled groups are not scanned or sent.");
        }
        /// <summary>
        /// Creatures or Boats tracking always needs alerts. Otherwise alerts are needed only when
        /// the plan allows them and some enabled watch belongs to a tracked group. A null book
        /// returns false.
        /// </summary>
        private bool HasAlertConsumer()
        {
            if (tracking.Has(TrackingGroup.Creatures) || tracking.Has(TrackingGroup.Boats))
                return true;
            if (!tracking.HasAlerts || observationBook == null) return false;
            foreach(var w in observationBook.Watches)
                if(w.enabled && tracking.Has(WatchGroup(w))) return true;
            return false;
        }
        /// <summary>
        /// Returns a JSON fragment that starts with a comma, meant to be spliced into a larger
        /// object. It lists only the toggle groups that the plan includes.
        /// </summary>
        private string TrackingCapabilities()
        {
            return ",\"trackingSupport\":true,\"trackingPreset\":" + Q(tracking.Preset.ToString()) +
                ",\"trackingGroups\":[" + string.Join(",", trackingToggles.Keys.Where(g => tracking.Has(g)).Select(g => Q(g.ToString()))) + "]";
        }
        /// <summary>
        /// The protocol 1 payload with every list empty and resource capture reset, used after
        /// resets and plan changes.
        /// </summary>
        private static byte[] EmptyVisibility(string world, string seed)
        {
            return Encoding.UTF8.GetBytes("{\"protocol\":1,\"worldId\":" + Q(world) + ",\"seed\":" + Q(seed) +
                ",\"records\":[],\"changes\":[],\"creatures\":[],\"crew\":[],\"pings\":[],\"liveResourceIds\":[],\"resourceCapturedAt\":0,\"resourceTruncated\":false}");
        }
        private static long UtcNow() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
        /// <summary>
        /// Clamps to the range 0 to 1, so 1.4 becomes 1 and -0.2 becomes 0. Null, NaN and infinity
        /// return -1 as an "unknown" value.
        /// </summary>
        private static float Fraction(object value)
        {
            if (value == null) return -1f;
            float result = Convert.ToSingle(value, CultureInfo.InvariantCulture);
            return !float.IsNaN(result) && !float.IsInfinity(result) ? Math.Max(0f, Math.Min(1f, result)) : -1f;
        }
        private object ComponentOf(Component component, string name)
        {
            Type type = GameType(name);
            return component && type != null ? component.GetComponent(type) : null;
        }
        private object NetworkView(Component component)
        {
            // Prefers the m_nview field and falls back to a ZNetView component.
            return Read(component, "m_nview") ?? ComponentOf(component, "ZNetView");
        }
        private object ObjectZdo(Component component)
        {
            return Call(NetworkView(component), "GetZDO");
        }
        /// <summary>
        /// Returns "zdo:" plus the uid's invariant string only when the uid's ID is nonzero.
        /// Otherwise it returns null, so unassigned ids never become keys.
        /// </summary>
        private string ZdoId(object zdo)
        {
            object uid=Read(zdo,"m_uid");
            return uid != null && Convert.ToUInt32(Read(uid,"ID") ?? 0u) != 0
                ? "zdo:" + Convert.ToString(uid, CultureInfo.InvariantCulture) : null;
        }
        private string ObservationId(Component component)
        {
            // Without a ZDO, the id is scoped to this session and the Unity instance id, so it is
            // not stable across sessions.
            return ZdoId(ObjectZdo(component)) ?? ("loaded:" + observationSession + ":" + component.GetInstanceID());
        }
        /// <summary>
        /// Reads the static int key named by variable from ZDOVars and calls getter(int, fallback
        /// type) on the ZDO. The fallback is returned when the key, the ZDO, the method or the
        /// result is missing. fallback must be non-null because its type selects the overload.
        /// </summary>
        private object ZdoValue(object zdo, string variable, string getter, object fallback)
        {
            Type type = GameType("ZDOVars");
            if (!(Read(type, variable) is int id) || zdo == null) return fallback;
            return zdo.GetType().GetMethod(getter, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static,
                null, new[] { typeof(int), fallback.GetType() }, null)?.Invoke(zdo, new object[] { id, fallback }) ??
                fallback;
        }
        /// <summary>
        /// Names starting with "$" are localized. Empty results or names still starting with "$"
        /// fall back to the prefab argument with underscores turned into spaces. For example, an
        /// unresolved key with "Greydwarf Nest" yields "Greydwarf Nest". Results are cut to 100
        /// characters.
        /// </summary>
        private string VisibilityName(string raw, string prefab)
        {
            string name = AlertText(raw);
            if (name.StartsWith("$"))
                try {object loc=Read(GameType("Localization"),"instance");name=AlertText(Convert.ToString(loc?.GetType().GetMethod("Localize",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static,null,new[]{typeof(string)},null)?.Invoke(loc,new object[]{name})));} catch { name=""; }
            name=string.IsNullOrEmpty(name)||name.StartsWith("$")?prefab.Replace('_',' '):name;return name.Substring(0,Math.Min(100,name.Length));
        }
        private string ObservationPath(VisibilityBook book)
        {
            // The length prefix keeps world and seed pairs apart: "ab"+"c" gives "2:abc", while
            // "a"+"bc" gives "1:abc".
            return HashedObservationPath(book.WorldId.Length + ":" + book.WorldId + book.Seed);
        }
        private string HashedObservationPath(string identity)
        {
            using (SHA256 hash = SHA256.Create()) {
                // The first 12 hash bytes become 24 lowercase hex characters, used as the file
                // name under "observations" next to the plugin assembly.
                string file = string.Concat(hash.ComputeHash(Encoding.UTF8.GetBytes(identity)).Take(12).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
                return Path.Combine(Path.GetDirectoryName(Info.Location), "observations", file + ".json");
            }
        }
        /// <summary>
        /// Does nothing while the book matches the current world and seed. Otherwise it saves the
        /// old book first, then creates, resets and loads a new one.
        /// </summary>
        private void EnsureObservationBook()
        {
            if (observationBook != null && observationBook.WorldId == worldId && observationBook.Seed == seedName) return;
            SaveObservations(true);
            observationBook = new VisibilityBook { WorldId = worldId, Seed = seedName };
            customWatchEngine.Clear();
            observationError = "";
            LoadObservations(observationBook);
        }
        /// <summary>
        /// Removes the handler with Delegate.Remove and ignores errors. The three references are
        /// cleared even when removal fails.
        /// </summary>
        private void DetachDestructionObserver()
        {
            try {
                if (destructionManager != null && destructionField != null && destructionHandler != null)
                    destructionField.SetValue(destructionManager, Delegate.Remove(destructionField.GetValue(destructionManager) as Delegate, destructionHandler));
            } catch { }
            destructionManager = null;
            destructionField = null;
            destructionHandler = null;
        }
        /// <summary>
        /// Returns early when it is already attached to the same manager. Otherwise it detaches
        /// from any previous manager and appends the handler to the m_onZDODestroyed delegate
        /// field. The handler is bound by method name, so its signature must match the field's
        /// delegate type.
        /// </summary>
        private void AttachDestructionObserver()
        {
            object manager = Read(GameType("ZDOMan"), "instance");
            if (manager == destructionManager && destructionHandler != null) return;
            DetachDestructionObserver();
            if (manager == null) return;
            try {
                FieldInfo field = manager.GetType().GetField("m_onZDODestroyed", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                if (field == null || !typeof(Delegate).IsAssignableFrom(field.FieldType)) return;
                Delegate handler = Delegate.CreateDelegate(field.FieldType, this, GetType().GetMethod("OnObservedZdoDestroyed", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static));
                field.SetValue(manager, Delegate.Combine(field.GetValue(manager) as Delegate, handler));
                destructionManager = manager;
                destructionField = field;
                destructionHandler = handler;
            } catch (Exception error) {
                SetScanStatus(TrackingGroup.None, "Confirmed-removal feed unavailable: " + error.GetBaseException().Message);
            }
        }
        /// <summary>
        /// Exceptions are logged and not passed into the game's destroy callback.
        /// </summary>
        private void OnObservedZdoDestroyed(object zdo)
        {
            try {
                // Ignores events while the book belongs to another world or no world id is set.
                if (observationBook == null || observationBook.WorldId != worldId || string.IsNullOrEmpty(worldId)) return;
                string id = ZdoId(zdo);
                if (id == null) return;
                // For unknown ids, only a spawner destroyed before it was ever scanned is
                // recorded, and only while Spawners tracking is on.
                if (!observationBook.Records.TryGetValue(id, out Observation known)) { if(tracking.Has(TrackingGroup.Spawners)&&RecordEarlySpawnerRemoval(zdo,id))visibilityRequested=true; return; }
                // Records already removed, resources, and kinds the current plan disallows are
                // left unchanged.
                if (known.removed || known.kind == "resource" || !tracking.AllowsKind(known.kind)) return;
                observationBook.Removed(id, UtcNow());
                visibilityRequested = true;
            } catch (Exception error) {
                Logger.LogWarning("Wayfinder removal observation skipped: " + error.GetBaseException().Message);
            }
        }
        /// <summary>
        /// Saves before dropping the book, so the save still sees the old world. It then clears all
        /// per-world state, detaches the destruction observer, rejects pending commands, and
        /// publishes empty visibility under a new revision.
        /// </summary>
        private void ResetVisibility()
        {
            SaveObservations(true);
            ResetBridgeStreams();
            observationBook = null;
            observationsLoading = false;
            fishingError="";fishingTruncated=false;boatDamageDetector.Clear();customWatchEngine.Clear();
            visibilityCreatures.Clear();visibilityCrew.Clear();sharedPings.Clear();pingTimers.Clear();DetachDestructionObserver();sailingState=new SailingState();
            nextObservationSave = 0f;
            visibilityError = "";
            observationError = "";
            RejectVisibilityCommands("The active world or character changed.");
            visibilityRevision++;
            visibilityData = EmptyVisibility(worldId, seedName);
        }
    }
}
