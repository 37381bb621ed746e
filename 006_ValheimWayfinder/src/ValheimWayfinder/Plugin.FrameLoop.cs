/*
 * Runs the plugin's main-thread loop and the local HTTP bridge that serves its results. Unity
 * calls Update every frame. RunFrame pumps scan work on every frame, and about twice a second it
 * finds the game's player and world through cached reflection, notices world, seed and player
 * changes, and rebuilds the JSON state snapshot. BuildMap is a coroutine that samples the world
 * generator into a 512×512 image and hands PNG encoding to a background encoder. Serve and Respond
 * run on listener and thread-pool threads and only read the byte arrays that the main thread last
 * published. The generation counter is bumped on world changes and shutdown, which makes in-flight
 * map builds and encoder callbacks drop their results.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;

namespace ValheimWayfinder
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Looks a type up by full name across all loaded assemblies. Only hits are stored in
        /// `types`, so a type whose assembly loads later is still found on a later call. Returns
        /// null when no assembly defines the name.
        /// </summary>
        private Type GameType(string name)
        {
            Type result;
            if (types.TryGetValue(name, out result)) return result;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // The false argument makes GetType return null for a missing type instead of
                // throwing.
                result = assembly.GetType(name, false);
                if (result != null) { types[name] = result; return result; }
            }

            return null;
        }

        /// <summary>
        /// Reads a named field or property. Passing a Type reads a static member; passing any other
        /// object reads an instance member. Field and property lookups are cached per (type, name).
        /// The field is tried first. The property is used when no field exists or the field's value
        /// is null. A null object or a missing member yields null.
        /// </summary>
        private static object Read(object obj, string name)
        {
            if (obj == null) return null;
            // A Type argument names the class whose static member is wanted; members of
            // System.Type itself are not read.
            Type type = obj as Type ?? obj.GetType();
            (Type, string) key = (type, name);
            ReadMember member = readers.GetOrAdd(key, value => new ReadMember
            {
                Field = value.Item1.GetField(value.Item2, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static),
                // Lazy: most reads resolve through their field, so the property
                // lookup only runs when the field is missing or empty.
                Property = new Lazy<PropertyInfo>(() => value.Item1.GetProperty(value.Item2, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
            });

            // Static members are read with a null target.
            object target = obj is Type ? null : obj;
            object result = member.Field == null ? null : member.Field.GetValue(target);
            // A field that exists but holds null also falls back to a same-named property, so both
            // shapes of a member resolve.
            if (result == null)
            {
                PropertyInfo property = member.Property.Value;
                result = property == null ? null : property.GetValue(target, null);
            }

            return result;
        }

        /// <summary>
        /// Invokes a parameterless method by name, statically when given a Type. The method lookup
        /// is cached per (type, name). Returns null for a null object or a missing method, and also
        /// for a void method, since Invoke returns null for those.
        /// </summary>
        private static object Call(object obj, string name)
        {
            if (obj == null) return null;
            Type type = obj as Type ?? obj.GetType();
            (Type, string) key = (type, name);
            // Type.EmptyTypes limits the match to the zero-argument overload, so an overload that
            // takes parameters is never chosen.
            MethodInfo method = calls.GetOrAdd(key, value => value.Item1.GetMethod(value.Item2, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static, null, Type.EmptyTypes, null));

            return method == null ? null : method.Invoke(obj is Type ? null : obj, null);
        }

        /// <summary>
        /// Times the whole of RunFrame on every frame and keeps the slowest sample for the current
        /// world and tracking plan.
        /// </summary>
        private void Update()
        {
            long startedAt = Stopwatch.GetTimestamp();
            try { RunFrame(); }
            finally
            {
                // The finally block also times frames in which RunFrame threw.
                long ended = Stopwatch.GetTimestamp();
                // Only count the sample while the frame's world and tracking
                // plan are still the current ones.
                if (frameWorld == worldId && ReferenceEquals(framePlan, tracking)
                    && !string.IsNullOrEmpty(worldId) && ended - startedAt > peakUpdateTicks)
                {
                    // peakUpdateEnd keeps the moment the slowest frame finished, next to its
                    // length.
                    peakUpdateTicks = ended - startedAt;
                    peakUpdateEnd = ended;
                }
            }
        }

        private void RunFrame()
        {
            // Frame timing and scan pumping run on every frame, before the half-second throttle
            // below.
            RecordFrameTiming();
            PumpScanWork();
            // For example, if the last poll ran at 10.0 s, frames until 10.5 s return here after
            // pumping scan work.
            if (Time.unscaledTime < nextUpdate) return;
            // Keep native metadata polling at two hertz.
            nextUpdate = Time.unscaledTime + 0.5f;
            // Measures only the throttled section. The finally block records it even when the
            // section returns early.
            long started = Stopwatch.GetTimestamp();
            try
            {
                // Config-driven patches are refreshed before any world checks, so toggles apply on
                // menus too.
                RefreshQuickDeath();
                RefreshMiningConfirmation();
                RefreshTracking();
                // GameType does not remember misses, so these lookups retry on each poll until the
                // game types load.
                if (playerType == null) playerType = GameType("Player");
                if (znetType == null) znetType = GameType("ZNet");
                if (generatorType == null) generatorType = GameType("WorldGenerator");
                // Reading through a Type gets static members, here the local player and the ZNet
                // singleton.
                UnityEngine.Component player = Read(playerType, "m_localPlayer") as UnityEngine.Component;
                object znet = Read(znetType, "instance");
                // GetWorld is preferred; the m_world field is the fallback. A missing ZNet gives
                // null from both, because Call and Read return null for a null object.
                object world = Call(znet, "GetWorld") ?? Read(znet, "m_world");
                if (player == null)
                {
                    // There can be no local player between death and respawn.
                    // Keep a respawning label without tearing the world down.
                    if (WaitingForSamePlayer(world))
                    {
                        PublishRespawn("respawning");
                        return;
                    }

                    // With no player and no respawn pending, queued pin imports and visibility
                    // commands are refused with a message rather than left waiting.
                    RejectPendingPins("Enter a world before importing pins.");
                    RejectVisibilityCommands("Enter a world before using visibility controls.");
                    // A non-empty worldId means a world was active. Bumping generation stops any
                    // BuildMap or encoder callback holding the old ticket. The ids are blanked
                    // before ClearPois so the empty feeds carry empty ids.
                    if (worldId.Length > 0)
                    {
                        generation++;
                        worldId = worldName = seedName = "";
                        mapPng = null;
                        mapBuilding = false;
                        progress = 0;
                        ClearPois();
                    }
                    else if (alertPlayerId.Length > 0 || alertSettingsQueue.Count > 0)
                    {
                        ClearAlerts();
                    }
                    Publish(false, Vector3.zero, 0, "", "");
                    return;
                }

                if (world == null)
                {
                    // We have a player, but not a stable world yet. Avoid
                    // regenerating the map.
                    RejectPendingPins("World metadata is not ready.");
                    // The ids are blanked but generation is not bumped. Once metadata reads again,
                    // the change branch below sees a new id and resets there.
                    if (worldId.Length > 0)
                    {
                        worldId = worldName = seedName = "";
                        ClearPois();
                    }

                    Publish(false, Vector3.zero, 0, "", "World metadata unavailable; check Valheim compatibility.");
                    return;
                }

                // Convert.ToString turns a null read into an empty string, so a missing member
                // gives "" rather than an exception.
                string nextId = Convert.ToString(Read(world, "m_uid"), CultureInfo.InvariantCulture);
                string nextSeed = Convert.ToString(Read(world, "m_seedName"), CultureInfo.InvariantCulture);
                string nextName = Convert.ToString(Read(world, "m_name"), CultureInfo.InvariantCulture);
                // With no uid, the id is built from name and seed, for example "Home" and "abc"
                // become "Home:abc".
                if (string.IsNullOrEmpty(nextId)) nextId = nextName + ":" + nextSeed;
                // A changed seed under the same id also counts as a new world.
                if (nextId != worldId || nextSeed != seedName)
                {
                    // A world-id or seed change is a user-visible boundary.
                    generation++;
                    // The new ids are assigned before ClearPois so its empty feed carries the new
                    // world and seed.
                    worldId = nextId;
                    worldName = nextName;
                    seedName = nextSeed;
                    mapPng = null;
                    progress = 0;
                    mapBuilding = false;
                    mapError = "";
                    ClearPois();
                }

                // A different player in the same world clears the player feeds but keeps the host
                // index. RememberPlayer runs again because ClearPois calls ResetPlayerTracking,
                // which wipes the player just recorded. An empty previous id (first sighting)
                // clears nothing.
                string previousPlayer = trackedPlayerId;
                RememberPlayer(player);
                if (previousPlayer.Length > 0 && trackedPlayerId != previousPlayer)
                {
                    ClearPois(false);
                    RememberPlayer(player);
                }

                // The `is bool` test treats a missing IsDead method, which returns null, as alive.
                object dead = Call(player, "IsDead");
                if (dead is bool && (bool)dead)
                {
                    PublishRespawn("dead");
                    return;
                }
                // Pins and alert settings are applied on Unity's main thread.
                trackedPlayerState = "alive";
                // Pins and alert settings are handled before the observation book is checked.
                // Visibility commands and scans wait until saved observations finish loading.
                ProcessPendingPins(player);
                ProcessAlertSettings(player);
                EnsureObservationBook();
                // Wait until saved observations have loaded.
                if (observationsLoading)
                {
                    // Reports the player as connected with no error while observations are still
                    // loading.
                    Publish(true, trackedPlayerPosition, trackedPlayerHeading, trackedBiome, "", trackedPlayerName);
                    return;
                }
                // Commands mutate game-owned state, so they run here rather
                // than in the HTTP handler thread.
                ProcessVisibilityCommands(player);
                ScheduleScans(player);
                Publish(true, trackedPlayerPosition, trackedPlayerHeading, trackedBiome, mapError, trackedPlayerName);
            }
            catch (Exception exception)
            {
                RejectPendingPins("Game API unavailable. Reconnect the world and retry.");
                Publish(false, Vector3.zero, 0, "", "Game API mismatch: " + exception.GetBaseException().Message);
            }
            finally
            {
                // heartbeatTicks keeps the last section cost; peakHeartbeatTicks keeps the largest
                // seen.
                heartbeatTicks = Stopwatch.GetTimestamp() - started;
                peakHeartbeatTicks = Math.Max(peakHeartbeatTicks, heartbeatTicks);
                LogBridgeMetrics();
            }
        }

        /// <summary>
        /// Resets every world-derived feed and cancels scans. worldChanged false is used for a
        /// player switch and keeps the host index. The location feed is replaced with an empty one
        /// for the current ids, so callers must set worldId and seedName first. The poiRevision
        /// bump changes poiVersion in the next state.
        /// </summary>
        private void ClearPois(bool worldChanged = true)
        {
            lastPoiReadings = null;
            lastPoiBytes = null;
            CancelScanWork();
            ResetPlayerTracking();
            ResetVisibility();
            if (worldChanged) ResetHostIndex();
            ClearAlerts();
            ClearResources();
            ClearEntities();
            poiCount = 0;
            poiError = "";
            poiData = Encoding.UTF8.GetBytes("{\"worldId\":" + Q(worldId) + ",\"seed\":" + Q(seedName) + ",\"locations\":[]}");
            poiRevision++;
        }

        /// <summary>
        /// Replaces the entity feed with an empty one for the current world. The revision bump
        /// changes entityVersion so clients refetch.
        /// </summary>
        private void ClearEntities()
        {
            entityCount = 0;
            creatureFeedTruncated = false;
            entityError = "";
            entityRevision++;
            entityData = Encoding.UTF8.GetBytes(
                "{\"protocol\":1,\"worldId\":" + Q(worldId) + ",\"seed\":" + Q(seedName) + ",\"entities\":[]}");
        }

        /// <summary>
        /// Finds the first method with this name whose first two parameters are float and whose
        /// other parameters are all optional or out, for example (float, float) or (float, float,
        /// out T). Returns null when none matches.
        /// </summary>
        private static MethodInfo XYMethod(Type type, string name)
        {
            return type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                .Where(method => method.Name == name)
                .FirstOrDefault(method =>
                {
                    ParameterInfo[] p = method.GetParameters();
                    return p.Length >= 2 && p[0].ParameterType == typeof(float) && p[1].ParameterType == typeof(float) && p.Skip(2).All(q => q.IsOptional || q.IsOut);
                });
        }

        /// <summary>
        /// Builds a reusable argument array for a method found by XYMethod. Out parameters get a
        /// default instance of their element type, optional ones get their declared default, and
        /// the rest get 0f. BuildMap overwrites slots 0 and 1 with coordinates.
        /// </summary>
        private static object[] Args(MethodInfo method)
        {
            return method.GetParameters().Select(p => p.IsOut ? Activator.CreateInstance(p.ParameterType.GetElementType())
                : p.IsOptional ? p.DefaultValue : (object)0f).ToArray();
        }

        /// <summary>
        /// Samples terrain into a 512×512 north-up image. The coroutine yields after every pixel,
        /// so whoever drives it decides how many pixels run per step. The ticket is the generation
        /// when the build started; once generation moves on, the build stops without touching the
        /// map fields.
        /// </summary>
        private IEnumerator BuildMap(object gen, int ticket)
        {
            MethodInfo getHeight = XYMethod(gen.GetType(), "GetHeight"), getBiome = XYMethod(gen.GetType(), "GetBiome");
            // If either sampler is missing, the build ends with an error and leaves mapPng unset.
            if (getHeight == null || getBiome == null) { mapError = "Terrain API unavailable in this Valheim version. Player tracking still works."; mapBuilding = false; yield break; }
            object[] ha = Args(getHeight), ba = Args(getBiome);
            Color32[] pixels = new Color32[512 * 512];
            int index = 0;
            object zoneSystem = Read(GameType("ZoneSystem"), "instance");
            // Without a readable water level the sampler keeps a 30 m baseline.
            float water = 30;
            object waterValue = zoneSystem == null ? null : Read(zoneSystem, "m_waterLevel");
            if (waterValue != null) water = Convert.ToSingle(waterValue);
            while (index < pixels.Length)
            {
                if (ticket != generation) yield break;
                try
                {
                    // This maps pixel centres to world space. Column c gives wx =
                    // ((c+0.5)/512*2−1)·Extent, so column 0 sits at about −Extent and column 511
                    // at about +Extent. Row 0 gives wz near +Extent, which puts north at the top
                    // of the image.
                    float wx = ((index % 512 + .5f) / 512f * 2 - 1) * Extent;
                    float wz = (1 - (index / 512 + .5f) / 512f * 2) * Extent;
                    // Pixels outside the disc of radius Extent get a fixed colour and are not
                    // sampled.
                    if (wx * wx + wz * wz > Extent * Extent) { pixels[index] = new Color32(13, 29, 37, 255); } else
                    {
                    ha[0] = wx; ha[1] = wz;
                    float alt = Convert.ToSingle(getHeight.Invoke(gen, ha));
                    // Below water there are two shades: within 8 m of the water level versus
                    // deeper. With water at 30, altitude 25 is shallow and altitude 20 is deep.
                    if (alt < water) pixels[index] = alt > water - 8 ? new Color32(43, 83, 89, 255) : new Color32(24, 57, 70, 255);
                    else
                    {
                        ba[0] = wx; ba[1] = wz;
                        // The biome value is turned into a string to match the names in
                        // BiomeColor.
                        pixels[index] = BiomeColor(Convert.ToString(getBiome.Invoke(gen, ba)), alt);
                    }
                    }
                }
                catch (Exception exception)
                {
                    mapError = "Terrain sampling failed: " + exception.GetBaseException().Message; mapBuilding = false; yield break;
                }
                index++;
                // progress runs from 0 to 1 and is published as mapProgress.
                progress = (float)index / pixels.Length;
                yield return null;
            }

            // Generation is checked again because the world may have changed during the final
            // yield.
            if (ticket != generation) yield break;
            // Copy the pixels into an RGBA buffer on the game thread; PNG
            // encoding runs on the background worker.
            byte[] rgba = new byte[pixels.Length * 4];
            for (int i = 0; i < pixels.Length; i++)
            {
                // Row-major layout, top scanline first.
                if (i % 64 == 0) yield return null;
                rgba[i * 4] = pixels[i].r;
                rgba[i * 4 + 1] = pixels[i].g;
                rgba[i * 4 + 2] = pixels[i].b;
                rgba[i * 4 + 3] = 255;
            }
            // The PNG is encoded off the main thread. The callback checks generation again because
            // the world can change while encoding runs.
            EncodeResponse("terrain", () => ManagedPng.Encode(512, 512, rgba), bytes =>
            {
            if (ticket != generation) return;
            // Discard the image if the terrain configuration changed while it
            // was being sampled.
            if (renderingTerrainKey != null && renderingTerrainEpoch != Volatile.Read(ref terrainConfigEpoch))
            {
                mapBuilding = false;
                progress = 0;
                return;
            }
            // Records the key, epoch, world and seed of the finished image next to its bytes. The
            // mapRevision bump changes mapVersion so clients fetch the new PNG.
            cachedTerrainKey = renderingTerrainKey;
            cachedTerrainEpoch = renderingTerrainEpoch;
            cachedTerrainWorld = worldId;
            cachedTerrainSeed = seedName;
            cachedTerrain=bytes;
            mapPng = bytes;
            mapRevision++;
            mapBuilding = false;
            });
        }

        /// <summary>
        /// Picks a base colour by biome name, treating both Ashlands spellings the same, with a
        /// default for any other name. The colour is then scaled by altitude. The scale is 0.88 at
        /// 0 m, 0.98 at 110 m, and about 1.062 from 200 m up. The largest base channel, 209, scales
        /// to 221 at most, so the byte cast cannot overflow.
        /// </summary>
        private static Color32 BiomeColor(string biome, float altitude)
        {
            Color32 color;
            switch (biome)
            {
                case "Meadows": color = new Color32(132, 148, 95, 255); break;
                case "BlackForest": color = new Color32(58, 93, 70, 255); break;
                case "Swamp": color = new Color32(84, 91, 65, 255); break;
                case "Mountain": color = new Color32(204, 209, 196, 255); break;
                case "Plains": color = new Color32(181, 164, 99, 255); break;
                case "Mistlands": color = new Color32(112, 103, 125, 255); break;
                case "AshLands":
                case "Ashlands": color = new Color32(121, 72, 60, 255); break;
                case "DeepNorth": color = new Color32(179, 205, 208, 255); break;
                default: color = new Color32(107, 131, 96, 255); break;
            }

            // Higher ground is drawn slightly brighter.
            float shade = 0.88f + Math.Min(altitude, 200f) / 1100f;
            // The byte cast truncates, for example 204 × 1.062 ≈ 216.6 becomes 216.
            return new Color32((byte)(color.r * shade), (byte)(color.g * shade), (byte)(color.b * shade), 255);
        }

        private static string Q(string s)
        {
            if (s == null) return "\"\"";
            StringBuilder builder = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '\\' || c == '"') builder.Append('\\').Append(c);
                else if (c < ' ') builder.Append("\\u").Append(((int)c).ToString("x4"));
                else builder.Append(c);
            }

            return builder.Append('"').ToString();
        }

        /// <summary>
        /// Formats a float for JSON. NaN and infinities become 0, since JSON has no literal for
        /// them. Up to three decimals are kept in invariant culture, so 1.23456 becomes "1.235" and
        /// 2 becomes "2".
        /// </summary>
        private static string N(float f)
        {
            if (float.IsNaN(f) || float.IsInfinity(f)) return "0";
            return f.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds the full state JSON and replaces `state` with a new array, so HTTP threads always
        /// send one complete snapshot. Each version field pairs worldId with a revision counter,
        /// for example "id:3", so clients refetch a feed when either part changes. poiVersion is
        /// empty while location tracking is off.
        /// </summary>
        private void Publish(bool connected, Vector3 pos, float heading, string biome, string error, string name = "")
        {
            StringBuilder json = new StringBuilder(1200);
            json.Append("{\"protocol\":1,\"connected\":").Append(connected ? "true" : "false")
                .Append(",\"x\":").Append(N(pos.x)).Append(",\"z\":").Append(N(pos.z)).Append(",\"y\":").Append(N(pos.y))
                .Append(",\"heading\":").Append(N(heading))
                .Append(",\"worldId\":").Append(Q(worldId)).Append(",\"world\":").Append(Q(worldName)).Append(",\"seed\":").Append(Q(seedName))
                .Append(",\"biome\":").Append(Q(biome)).Append(",\"name\":").Append(Q(name))
                .Append(",\"mapReady\":").Append(mapPng != null ? "true" : "false")
                .Append(",\"terrainImageOrientation\":\"north-up\",\"mapVersion\":").Append(Q(worldId + ":" + mapRevision.ToString()))
                .Append(",\"mapProgress\":").Append(N(progress))
                .Append(",\"extent\":10500,\"error\":").Append(Q(error));
            json.Append(",\"poiCount\":").Append(poiCount.ToString())
                .Append(",\"poiVersion\":").Append(Q(tracking.Has(TrackingGroup.Locations) ? worldId + ":" + poiRevision.ToString() : ""))
                .Append(",\"poiError\":").Append(Q(poiError));
            json.Append(",\"bridgeVersion\":\"1.8.21\",\"entitySupport\":").Append(Bool(tracking.Has(TrackingGroup.Creatures)))
                .Append(",\"entityCount\":").Append(entityCount.ToString())
                .Append(",\"entityVersion\":").Append(Q(worldId + ":" + entityRevision.ToString()))
                .Append(",\"entityError\":").Append(Q(entityError))
                .Append(",\"alertSupport\":").Append(Bool(HasAlertConsumer()))
                .Append(",\"alertVersion\":").Append(Q(worldId + ":" + alertRevision.ToString()))
                .Append(",\"visibilitySupport\":true,\"visibilityVersion\":").Append(Q(worldId + ":" + visibilityRevision.ToString()))
                .Append(TrackingCapabilities())
                .Append(",\"manualResourceSupport\":true,\"canonicalOreSupport\":true,\"scanFreshnessMs\":").Append(ScanFreshnessMs.ToString());
            json.Append(PinCapabilities(connected));
            // When disconnected, playerState is "waiting" and both flags are false. When
            // connected, any state other than "alive" sets dead.
            json.Append(",\"playerState\":").Append(Q(connected ? trackedPlayerState : "waiting"))
                .Append(",\"playerAvailable\":").Append(Bool(connected && trackedPlayerState == "alive"))
                .Append(",\"dead\":").Append(Bool(connected && trackedPlayerState != "alive"));
            json.Append(",\"visibilityDeltaSupport\":true,\"resourceMarksSupport\":true,\"resourceMarksVersion\":");
            json.Append(Q(markVersion)).Append(FreshnessCapabilities()).Append('}');
            state = Encoding.UTF8.GetBytes(json.ToString());
        }

        /// <summary>
        /// Runs on the listener thread and hands each request to the thread pool. GetContext throws
        /// once the listener stops. If running is already false the loop ends; otherwise the error
        /// is ignored and the loop keeps accepting.
        /// </summary>
        private void Serve()
        {
            while (running)
            {
                try
                {
                    HttpListenerContext request = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Respond(request));
                }
                catch
                {
                    if (!running) break;
                }
            }
        }

        /// <summary>
        /// Handles one HTTP request on a pool thread. It checks host and origin, handles CORS
        /// preflight, offers the request to the POST handlers, then answers GETs from snapshot
        /// fields. Every exit goes through the finally block, which records metrics and closes the
        /// response.
        /// </summary>
        private void Respond(HttpListenerContext context)
        {
            long started = Stopwatch.GetTimestamp();
            try
            {
                string origin = context.Request.Headers["Origin"];
                string self = "http://127.0.0.1:" + port.ToString();
                // Loopback only, and a browser origin must be one the map allows.
                if (context.Request.Url.Host != "127.0.0.1" || (origin != null && !AllowedMapOrigin(origin, self)))
                {
                    context.Response.StatusCode = 403;
                    return;
                }

                // no-store keeps polling clients from being served a stale snapshot.
                context.Response.Headers["Cache-Control"] = "no-store";
                context.Response.Headers["X-Content-Type-Options"] = "nosniff";
                context.Response.Headers["Vary"] = "Origin";
                if (origin != null)
                {
                    // The exact origin is echoed rather than a wildcard, and only after it passed
                    // AllowedMapOrigin.
                    context.Response.Headers["Access-Control-Allow-Origin"] = origin;
                    context.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
                }

                if (context.Request.HttpMethod == "OPTIONS")
                {
                    context.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
                    context.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type, X-Wayfinder-Token, X-Wayfinder-Request";
                    context.Response.StatusCode = 204;
                    return;
                }

                // Each handler returns true when it has fully answered the request. Whatever
                // remains and is not a GET gets 405.
                if (RespondPinImport(context, origin, self)) return;
                if (RespondAlertSettings(context, origin, self)) return;
                if (RespondVisibility(context, origin, self)) return;
                if (context.Request.HttpMethod != "GET")
                {
                    context.Response.StatusCode = 405;
                    return;
                }

                string path = context.Request.Url.AbsolutePath;
                bool api = path == "/api/state" || path == "/api/visibility" || path == "/api/resources" || path == "/api/entities"
                    || path == "/api/alerts" || path == "/api/map.png" || path == "/api/pois" || path == "/api/resource-marks";
                // Only API reads update browserActivity; static files do not. Interlocked is used
                // because many pool threads write it.
                if (api) Interlocked.Exchange(ref browserActivity, Stopwatch.GetTimestamp());

                const string Json = "application/json; charset=utf-8";
                byte[] body;
                // Each feed field is read once into body. The main thread replaces these arrays
                // rather than editing them.
                if (path == "/api/state") { body = state; context.Response.ContentType = Json; }
                else if (path == "/api/pois") { body = poiData; context.Response.ContentType = Json; }
                else if (path == "/api/entities") { body = entityData; context.Response.ContentType = Json; }
                else if (path == "/api/resources") { body = resourceData.Value; context.Response.ContentType = Json; }
                else if (path == "/api/alerts") { body = alertData; context.Response.ContentType = Json; }
                else if (path == "/api/visibility")
                {
                    VisibilityPublication publication = visibilityPublication;
                    // A delta is used when `since` is given and the publication can serve one;
                    // otherwise the full visibilityData is sent.
                    body = (publication == null ? null : publication.Get(context.Request.QueryString["since"], context.Request.QueryString["reuse"] == "1"))
                        ?? visibilityData;
                    context.Response.ContentType = Json;
                }
                else if (path == "/api/resource-marks")
                {
                    Lazy<byte[]> marks = markResponse;
                    // The marks JSON is built on first access by the Lazy. Before any marks exist,
                    // a fixed not-ready reply is sent.
                    body = (marks == null ? null : marks.Value)
                        ?? Encoding.UTF8.GetBytes("{\"worldId\":\"\",\"seed\":\"\",\"version\":\"\",\"ready\":false,\"marks\":[]}");
                    context.Response.ContentType = Json;
                }
                else if (path == "/api/map.png")
                {
                    // Returns 404 until the first terrain image has been stored.
                    body = mapPng;
                    if (body == null)
                    {
                        context.Response.StatusCode = 404;
                        return;
                    }
                    context.Response.ContentType = "image/png";
                }
                else
                {
                    // Any other path goes to the static handler, which writes its own response.
                    ServeStatic(context, path);
                    return;
                }

                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            catch
            {
                // Counts failed responses; part of the body may already have been sent.
                Interlocked.Increment(ref failedResponses);
            }
            finally
            {
                try
                {
                    // Metrics are recorded in their own try block so the response is still closed
                    // if recording throws. The length is clamped to be non-negative.
                    RecordResponse(context.Request.Url.AbsolutePath, Math.Max(0L, context.Response.ContentLength64), Stopwatch.GetTimestamp() - started);
                }
                catch { }
                try { context.Response.Close(); } catch { }
            }
        }

        /// <summary>
        /// Shuts the plugin down in order. Setting running false lets Serve leave its loop, bumping
        /// generation voids in-flight map work, and stopping the listener unblocks GetContext.
        /// Patches and observers are then released and queued requests refused. When an encoder
        /// exists, it is prepared, a final save of observations is queued, and the method waits up
        /// to 5000 ms for it. The finally block ensures that wait runs even if saving throws.
        /// </summary>
        private void OnDestroy()
        {
            StopTravel();
            running = false;
            generation++;
            try
            {
                listener?.Stop();
                listener?.Close();
            }
            catch { }

            ReleaseTerrainInputs();
            DisposeQuickDeath();
            DisposeMiningConfirmation();
            DisposeSpawnerObservation();
            DisposeGraveObservation();
            frameWork.Clear();
            DiscardTerrainSampler();
            CancelActivePinImport();
            RejectPendingPins("Wayfinder stopped.");
            DetachDestructionObserver();
            RejectVisibilityCommands("Wayfinder stopped.");
            // Without an encoder there is nothing to save, so the final checkpoint is skipped.
            if (encoder == null) return;
            encoder.PrepareForShutdown();
            try
            {
                SaveObservations(true);
            }
            finally
            {
                if (!encoder.StopAndWait(5000))
                    Logger.LogWarning("Timed out waiting for Wayfinder's final checkpoint. Recent observations may be missing.");
            }
        }

        /// <summary>
        /// Binds the two Quick Death settings and applies them at once. RefreshQuickDeath then runs
        /// on every poll so later config edits take effect.
        /// </summary>
        private void ConfigureQuickDeath()
        {
            quickDeathEnabled = Config.Bind("Quick Death", "Enabled", false,
                "Opt in to a shorter fixed wait before requesting a death respawn. Native spawn/loading checks, graves and death penalties are unchanged. Turning this off removes the Wayfinder death patch.");
            quickDeathDelay = Config.Bind("Quick Death", "DelaySeconds", 1f,
                "Death wait in seconds, clamped to 0.5-10. A faster native/modded delay is never increased. Loading the spawn area may take longer.");
            RefreshQuickDeath();
        }

        /// <summary>
        /// Acts only when Enabled differs from the last requested state: turning it on installs the
        /// transpiler, turning it off removes it. quickDeathRequested is set before the attempt, so
        /// a failed patch is retried only after the setting goes off and on again. The delay is
        /// read inside Adjust when it runs, so a changed delay needs no repatch.
        /// </summary>
        private void RefreshQuickDeath()
        {
            bool enabled = quickDeathEnabled.Value;
            if (enabled == quickDeathRequested) return;
            quickDeathRequested = enabled;
            if (!enabled)
            {
                DisposeQuickDeath();
                return;
            }

            try
            {
                Type player = GameType("Player");
                MethodInfo onDeath = player == null ? null : player.GetMethod("OnDeath",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static, null, Type.EmptyTypes, null);
                // The patch needs a parameterless OnDeath that returns void; otherwise the feature
                // stays off.
                if (onDeath == null || onDeath.ReturnType != typeof(void))
                {
                    Logger.LogWarning("Quick death unavailable: Player.OnDeath() was not found. Other Wayfinder features remain available.");
                    return;
                }

                QuickDeathPatch.Adjust = original => QuickDeathRules.Delay(original, quickDeathEnabled.Value, quickDeathDelay.Value);
                QuickDeathPatch.Warn = message => Logger.LogWarning(message);
                quickDeathHarmony = new Harmony("local.moddev.valheimwayfinder.quickdeath");
                quickDeathHarmony.Patch(onDeath, transpiler: new HarmonyMethod(typeof(QuickDeathPatch).GetMethod("Transpile")));
                // Applied false means the transpiler did not make its change, so the empty patch
                // is removed.
                if (!QuickDeathPatch.Applied)
                {
                    DisposeQuickDeath();
                    return;
                }

                Logger.LogInfo("Quick death ready: configured wait " + quickDeathDelay.Value.ToString()
                    + " s; native respawn loading checks retained. Toggle [Quick Death] Enabled in the Wayfinder config.");
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Quick death unavailable; native behavior retained: " + exception.GetBaseException().Message);
                DisposeQuickDeath();
            }
        }

        /// <summary>
        /// Removes the Harmony patch, ignoring unpatch errors, and clears the static hooks. Null
        /// checks let it run when nothing was patched.
        /// </summary>
        private void DisposeQuickDeath()
        {
            try { quickDeathHarmony?.UnpatchSelf(); } catch { }
            quickDeathHarmony = null;
            QuickDeathPatch.Adjust = null;
            QuickDeathPatch.Warn = null;
        }

        private static string MineralKind(string prefab)
        {
            return ResourceMarks.Mineral(prefab);
        }

        /// <summary>
        /// Uses the registered prefab name unless it is null or "?". Otherwise it falls back to the
        /// object's name without the "(Clone)" suffix, so "Rock(Clone)" becomes "Rock".
        /// </summary>
        private static string OrePrefab(string registered, UnityEngine.Component instance)
        {
            if (registered != null && registered != "?") return registered;
            return instance.gameObject.name.Replace("(Clone)", "").Trim();
        }

        /// <summary>
        /// Returns an empty resource feed whose JSON is built on first read. `at` is written as
        /// capturedAt.
        /// </summary>
        private static Lazy<byte[]> EmptyResourceFeed(string world, string seed, long at)
        {
            return new Lazy<byte[]>(() => Encoding.UTF8.GetBytes(
                "{\"protocol\":1,\"worldId\":" + Q(world) + ",\"seed\":" + Q(seed) + ",\"capturedAt\":" + at.ToString() + ",\"resources\":[]}"));
        }

        /// <summary>
        /// Replaces the resource frame and feed with empty ones for the current ids, stamped with
        /// the current time. The revision bump signals the change.
        /// </summary>
        private void ClearResources()
        {
            resourceFrame = ResourceFrame.Empty;
            resourceData = EmptyResourceFeed(worldId, seedName, UtcNow());
            resourceRevision++;
            resourceError = "";
        }
    }
}
