/*
 * Turns the game's own ore damage and destruction code into mined-ore confirmations, serves a
 * local HTTP pin-import queue, and tracks the local player through death and respawn.
 * RefreshMiningConfirmation patches four game methods with transpilers and gives
 * MiningConfirmationPatch delegates that route fractures, retained sections and terminal
 * destruction into RecordMinedRock, which writes confirmed marks to the current VisibilityBook.
 * Pin imports are validated on the HTTP thread and stored in pinJobs by request ID. They run later
 * through pinQueue and frameWork on the game side. Awake runs the Configure steps before binding
 * the bridge port and starting the listener thread that serves these endpoints.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ValheimWayfinder {
    [BepInPlugin("local.bram.valheimwayfinder", "Valheim Wayfinder", "1.8.21")]
    [BepInDependency("local.bram.valheimunstuck", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("aedenthorn.MapTeleport", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed partial class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Yields a registry list starting where the previous pass for the same name stopped, so
        /// successive scans rotate through a large registry instead of always starting at index
        /// zero. Each yield stores the next index before handing out an item, so a scan abandoned
        /// early resumes just after the last item it received. Example: with 5 items and a saved
        /// cursor of 7, the start is 7 % 5 = 2 and the order is 2, 3, 4, 0, 1.
        /// </summary>
        IEnumerable RegistryItems(IList list, string name) {
            int count = list.Count;
            if (count == 0)
                yield break;
            int cursor = registryCursors.TryGetValue(name, out int saved) ? saved % count : 0;
            // The loop rechecks list.Count so that a list which shrinks during iteration is
            // wrapped against its new length and stops once it is empty.
            for (int n = 0; n < count && list.Count > 0; n++) {
                int i = (cursor + n) % list.Count;
                // The stored value i + 1 can equal the count; the modulo on the next call wraps it
                // back to zero.
                registryCursors[name] = i + 1;
                yield return list[i];
            }
        }
        /// <summary>
        /// Yields components of the named game type inside the local scan area. A null is yielded
        /// in place of any entry that is destroyed, inactive, outside the area or lacks the
        /// component, so callers must skip nulls. Nothing is yielded when the type cannot be
        /// resolved or no local scan scope exists.
        /// </summary>
        IEnumerable LoadedComponents(string name) {
            Type type = GameType(name);
            if (type == null)
                yield break;
            if (localScanScope == null)
                yield break;
            // Active game registries are preferred; without one, the local
            // sector's instances are used instead.
            object registry = name == "Character"
                ? Call(type, "GetAllCharacters") as IEnumerable
                : Read(type, "Instances") as IEnumerable;
            // Pieces fall back to the static s_allPieces collection when Instances is missing or
            // not enumerable.
            if (registry == null && name == "Piece")
                registry = Read(type, "s_allPieces") as IEnumerable;
            // Ships and pieces pass their own name to LocalSectorInstances when no list registry
            // exists; other types pass null.
            bool instanceSupplement = name == "Ship" || name == "Piece";
            // Only an IList registry is rotated through RegistryItems. An enumerable that is not a
            // list falls back to local sector instances, and only the first item of each tuple is
            // used.
            IEnumerable components = registry is IList activeItems
                ? RegistryItems(activeItems, name)
                : LocalSectorInstances(
                    false,
                    instanceSupplement ? name : null).Select(entry => entry.Item1);
            foreach (object item in components) {
                var component = item as Component;
                // The Unity boolean conversion treats destroyed objects as false. An item that is
                // already an instance of the type is yielded as is; otherwise the component of
                // that type on the same game object is looked up, and that lookup may give null.
                yield return component && component.gameObject.activeInHierarchy
                    && InLocalScanArea(component.transform.position)
                    ? type.IsInstanceOfType(component) ? component
                        : component.GetComponent(type)
                    : null;
            }
        }
        /// <summary>
        /// Binds the opt-in setting, which defaults to off; RefreshMiningConfirmation combines it
        /// with ore tracking.
        /// </summary>
        void ConfigureMiningConfirmation() {
            confirmMined = Config.Bind("Ore tracking", "AutoMarkConfirmedMined", false,
                "Check off an exact ore object when this game owns it and confirms its final section was mined. Manual statuses take priority.");
        }
        /// <summary>
        /// Installs or removes the mining hooks only when the combined request changes, so it can
        /// be called repeatedly. The requested flag is set before installing, so a failed
        /// installation is not retried until the request turns off and back on. Each installation
        /// step is checked, and a missing method or unapplied transpiler throws. The catch then
        /// removes every patch and delegate already in place rather than leaving a partial set.
        /// </summary>
        void RefreshMiningConfirmation() {
            bool requested = confirmMined.Value && tracking.Has(TrackingGroup.Ore);
            if (requested == miningConfirmationRequested)
                return;
            miningConfirmationRequested = requested;
            if (!requested) {
                DisposeMiningConfirmation();
                return;
            }
            try {
                Type hitType = GameType("HitData");
                Type rockType = GameType("MineRock5");
                // DamageArea is resolved by its exact (int, HitData) signature on MineRock5. The
                // binding flags include Static, so a static match is still found and then rejected
                // by the check below.
                MethodInfo method = hitType == null ? null
                    : rockType?.GetMethod(
                        "DamageArea",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                        null, new[] { typeof(int), hitType }, null);
                MethodInfo fracture = hitType == null ? null
                    : GameType("Destructible")?.GetMethod(
                        "Destroy",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                        null, new[] { hitType }, null);
                // Only an instance DamageArea returning bool and an instance Destroy returning
                // void are accepted.
                if (method == null || method.IsStatic || method.ReturnType != typeof(bool)
                    || fracture == null || fracture.IsStatic || fracture.ReturnType != typeof(void))
                    throw new MissingMethodException("The game's ore damage or fracture method is unavailable.");
                miningConfirmationHarmony = new Harmony("local.bram.valheimwayfinder.miningconfirmation");
                // The delegate is assigned before patching, so the patched method has a target
                // from its first call.
                MiningConfirmationPatch.LinkFracture = RecordOreFracture;
                miningConfirmationHarmony.Patch(fracture,
                    transpiler: new HarmonyMethod(typeof(MiningConfirmationPatch),
                        nameof(MiningConfirmationPatch.TranspileFracture)));
                // FractureApplied is read after Patch returns. A false value throws, and control
                // passes to the cleanup in the catch.
                if (!MiningConfirmationPatch.FractureApplied)
                    throw new InvalidOperationException("The native fracture spawn path changed.");
                MiningConfirmationPatch.Confirm = RecordMinedRock;
                miningConfirmationHarmony.Patch(method,
                    transpiler: new HarmonyMethod(typeof(MiningConfirmationPatch),
                        nameof(MiningConfirmationPatch.Transpile)));
                if (!MiningConfirmationPatch.Applied)
                    throw new InvalidOperationException("The terminal damage path changed.");
                // RPC_Hit (long, HitData, int) and RPC_Damage (long, HitData) are both resolved
                // before either is patched, so a missing one stops installation with only the
                // first two patches to undo.
                MethodInfo legacyHit = GameType("MineRock")?.GetMethod(
                    "RPC_Hit", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                    null, new[] { typeof(long), hitType, typeof(int) }, null);
                MethodInfo singleDamage = GameType("Destructible")?.GetMethod(
                    "RPC_Damage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                    null, new[] { typeof(long), hitType }, null);
                if (legacyHit == null || singleDamage == null)
                    throw new MissingMethodException("Ore damage handlers unavailable.");
                MiningConfirmationPatch.RetainedSection = RecordRetainedSection;
                MiningConfirmationPatch.TerminalDestructible = RecordTerminalDestructible;
                miningConfirmationHarmony.Patch(legacyHit,
                    transpiler: new HarmonyMethod(typeof(MiningConfirmationPatch),
                        nameof(MiningConfirmationPatch.TranspileLegacy)));
                miningConfirmationHarmony.Patch(singleDamage,
                    transpiler: new HarmonyMethod(typeof(MiningConfirmationPatch),
                        nameof(MiningConfirmationPatch.TranspileSingle)));
                if (!MiningConfirmationPatch.LegacyApplied || !MiningConfirmationPatch.SingleApplied)
                    throw new InvalidOperationException("The native ore completion path changed.");
                Logger.LogInfo("Automatic mining confirmation enabled for owned ore.");
            }
            catch (Exception error) {
                // Clears whatever part of the hook set was installed; the warning carries the
                // innermost exception's message.
                DisposeMiningConfirmation();
                Logger.LogWarning("Automatic mining confirmation unavailable: " + error.GetBaseException().Message);
            }
        }
        /// <summary>
        /// Delegates are cleared first, then only the patches owned by this Harmony ID are removed.
        /// A failure during unpatching is logged rather than thrown. The instance is dropped in
        /// either case, so a later refresh creates a new one.
        /// </summary>
        void DisposeMiningConfirmation() {
            MiningConfirmationPatch.Confirm = null;
            MiningConfirmationPatch.TerminalDestructible = null;
            MiningConfirmationPatch.RetainedSection = null;
            MiningConfirmationPatch.LinkFracture = null;
            try { miningConfirmationHarmony?.UnpatchSelf(); }
            catch (Exception error) { Logger.LogWarning("Mining hook cleanup: " + error.GetBaseException().Message); }
            miningConfirmationHarmony = null;
        }
        /// <summary>
        /// Returns the observation book only when confirmation is enabled, ore is tracked,
        /// observations are not loading, and storage is not blocked. The book's world ID and seed
        /// must also match the running world. Otherwise it returns null, and callers then record
        /// nothing, so a mark is never written into a book loaded for another world.
        /// </summary>
        VisibilityBook CurrentMiningBook() {
            VisibilityBook book = observationBook;
            if (!confirmMined.Value || !tracking.Has(TrackingGroup.Ore) || observationsLoading
                || book == null || book.StorageBlocked)
                return null;
            object znet = Read(znetType, "instance");
            // GetWorld is preferred; the m_world field is read only when that call yields null.
            object world = Call(znet, "GetWorld") ?? Read(znet, "m_world");
            string uid = Convert.ToString(Read(world, "m_uid"), CultureInfo.InvariantCulture);
            string seed = Convert.ToString(Read(world, "m_seedName"), CultureInfo.InvariantCulture);
            return world != null && book.WorldId == uid && book.Seed == seed ? book : null;
        }
        /// <summary>
        /// Handles an ore rock fracturing into a child object by linking the child's network ID to
        /// a mark for the parent. When the child is mined later, RecordMinedRock confirms the
        /// parent's ID and position. A link is recorded only when the parent's m_spawnWhenDestroyed
        /// names a mineral and the local peer owns the parent. Both prefabs must resolve to the
        /// same mineral, with the child prefab equal to the spawned object's name.
        /// </summary>
        void RecordOreFracture(object native, object childView) {
            try {
                var nativeOre = native as Component;
                // The reference check and the Unity boolean check together reject parents that are
                // missing or already destroyed; the child view must also be a live component.
                if (nativeOre == null || !nativeOre || !(childView as Component))
                    return;
                var child = Read(nativeOre, "m_spawnWhenDestroyed") as GameObject;
                if (!child || MineralKind(child.name) == null)
                    return;
                object nativeView = NetworkView(nativeOre);
                if (!(Call(nativeView, "IsOwner") is bool owner && owner))
                    return;
                VisibilityBook book = CurrentMiningBook();
                object znetScene = Read(GameType("ZNetScene"), "instance");
                if (book == null || znetScene == null)
                    return;
                object nativeZdo = Call(nativeView, "GetZDO");
                object childZdo = Call(childView, "GetZDO");
                string parentPrefab = nativeZdo == null ? null : PrefabForRecord(nativeZdo, znetScene);
                string childPrefab = childZdo == null ? null : PrefabForRecord(childZdo, znetScene);
                if (MineralKind(parentPrefab) == null || childPrefab != child.name || MineralKind(parentPrefab) != MineralKind(childPrefab))
                    return;
                Vector3 position = nativeOre.transform.position;
                var origin = new ResourceMark {
                    id = ZdoId(nativeZdo), prefab = parentPrefab, x = position.x, y = position.y, z = position.z, hasY = true
                };
                // When TrackOreFracture reports no new link, the revision and save schedule are
                // left untouched.
                if (!book.TrackOreFracture(ZdoId(childZdo), origin))
                    return;
                // Bumping the revision and pulling the next save to within two seconds persists
                // the link soon; Math.Min keeps any save already scheduled earlier.
                resourcePolicyRevision++;
                nextObservationSave = Math.Min(nextObservationSave, Time.unscaledTime + 2f);
            }
            catch (Exception error) {
                Logger.LogWarning("Ore fracture observation skipped: " + error.GetBaseException().Message);
            }
        }
        /// <summary>
        /// A missing spawn object counts as terminal. Rock that spawns another mineral is left to
        /// the fracture link, so only the final piece of a chain is confirmed.
        /// </summary>
        void RecordTerminalDestructible(object native) {
            try {
                // Only rock that does not fracture into further ore is
                // terminal destruction.
                var child = Read(native, "m_spawnWhenDestroyed") as GameObject;
                if (!child || MineralKind(child.name) == null)
                    RecordMinedRock(native);
            }
            catch (Exception error) {
                Logger.LogWarning("Ore destruction observation skipped: " + error.GetBaseException().Message);
            }
        }
        /// <summary>
        /// Confirms a sectioned rock only when its prefab resolves to a mineral and AllDestroyed
        /// reports true. A hit that leaves sections standing records nothing.
        /// </summary>
        void RecordRetainedSection(object native) {
            try {
                // The cast throws for a non-component, and the catch turns that into a warning.
                object zdo = Call(NetworkView((Component)native), "GetZDO");
                object znetScene = Read(GameType("ZNetScene"), "instance");
                if (zdo == null || znetScene == null || MineralKind(OrePrefab(PrefabForRecord(zdo, znetScene), (Component)native)) == null)
                    return;
                if (Call(native, "AllDestroyed") is bool complete && complete)
                    RecordMinedRock(native);
            }
            catch (Exception error) {
                Logger.LogWarning("Ore section observation skipped: " + error.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Confirms a mined ore object, and only the owning peer records it. When a fracture origin
        /// was linked, that mark is used, so a fragment confirms the deposit it came from.
        /// Otherwise a mark is built from the object's own prefab and position. ConfirmMined
        /// decides whether anything changed. When it did, an observation is added, the book is
        /// flagged dirty and a save is scheduled within two seconds.
        /// </summary>
        void RecordMinedRock(object native) {
            try {
                var component = native as Component;
                // The null check rejects non-components, and the Unity check rejects destroyed
                // objects.
                if (component == null || !component)
                    return;
                VisibilityBook book = CurrentMiningBook();
                if (book == null)
                    return;
                object view = NetworkView(component);
                if (!(Call(view, "IsOwner") is bool owner && owner))
                    return;
                object zdo = Call(view, "GetZDO");
                string nativeId = ZdoId(zdo);
                if (nativeId == null)
                    return;
                // Example: a child rock linked by RecordOreFracture returns its parent's mark
                // here, so the parent's ID and position are confirmed instead of the child's.
                ResourceMark observed = book.OreFractureOrigin(nativeId);
                if (observed == null) {
                    object znetScene = Read(GameType("ZNetScene"), "instance");
                    // The prefab is read from the network record when a scene instance exists;
                    // objects that do not resolve to a mineral are ignored.
                    string nativePrefab = OrePrefab(znetScene == null ? null : PrefabForRecord(zdo, znetScene), component);
                    if (MineralKind(nativePrefab) == null)
                        return;
                    Vector3 nativePosition = component.transform.position;
                    observed = new ResourceMark {
                        id = nativeId, prefab = nativePrefab,
                        x = nativePosition.x, y = nativePosition.y, z = nativePosition.z, hasY = true
                    };
                }
                // Both flags are set on the mark before it reaches ConfirmMined.
                observed.depleted = observed.mined = true;
                bool changed = book.ResourceMarks.ConfirmMined(observed);
                // The fracture link is dropped whether or not the mark changed, and removing it
                // alone still schedules a save.
                if (book.ForgetOreFracture(nativeId))
                    nextObservationSave = Math.Min(nextObservationSave, Time.unscaledTime + 2f);
                // When ConfirmMined reports no change, no observation or log line is written.
                if (!changed)
                    return;
                long time = UtcNow();
                var observation = new Observation {
                    id = observed.id, kind = "resource", prefab = observed.prefab,
                    name = MineralKind(observed.prefab) + " deposit",
                    x = observed.x, y = observed.y, z = observed.z,
                    state = "mined (confirmed)", source = "game-mining"
                };
                book.Observe(observation, time);
                resourcePolicyRevision++;
                // Flags the book and the unsaved marks and requests a visibility publish; the
                // book's revision is recorded as the one these marks belong to.
                book.Dirty = unsavedMarks = visibilityRequested = true;
                unsavedMarkRevision = book.Revision;
                nextObservationSave = Math.Min(nextObservationSave, Time.unscaledTime + 2f);
                Logger.LogInfo("Confirmed mined " + observed.prefab + " marker " + observed.id
                    + " from game object " + nativeId + ".");
            }
            catch (Exception error) {
                Logger.LogWarning("Mining observation skipped: " + error.GetBaseException().Message);
            }
        }
        /// <summary>
        /// Builds a JSON fragment that starts with a comma and is appended inside an existing
        /// object. The player ID is empty while disconnected. resourceVersion joins the world ID
        /// with the resource revision, so a change to either gives a new value.
        /// </summary>
        string PinCapabilities(bool connected) {
            string player = connected ? trackedPlayerId : "";
            return ",\"playerId\":" + Q(player) + ",\"pinImportSupport\":true"
                + ",\"pinImportMax\":500,\"pinWriteToken\":" + Q(pinToken)
                + ",\"resourceSupport\":" + Bool(tracking.Has(TrackingGroup.Ore))
                + ",\"resourceVersion\":" + Q(worldId + ":" + resourceRevision)
                + ",\"resourceError\":" + Q(resourceError);
        }

        /// <summary>
        /// Writes the whole body with an explicit content length; closing the response is left to
        /// the caller.
        /// </summary>
        static void JsonReply(HttpListenerContext context, int status, string json) {
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            byte[] body = Encoding.UTF8.GetBytes(json);
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        // The endpoint shares the existing origin and header token controls.
        // A POST stores one exact-ID-idempotent job and returns immediately;
        // map writes complete on a coroutine.
        bool RespondPinImport(HttpListenerContext context, string origin, string localOrigin) {
            // Returns true once a pin route has been answered, or false so that other handlers can
            // try the request.
            string path = context.Request.Url.AbsolutePath;
            // Job status lookups by ID skip the origin and token checks; an unknown or evicted ID
            // gets 404.
            if (path.StartsWith("/api/pins/jobs/", StringComparison.Ordinal)
                && context.Request.HttpMethod == "GET") {
                string jobId = path.Substring("/api/pins/jobs/".Length);
                if (pinJobs.TryGetValue(jobId, out PinJob found))
                    JsonReply(context, 200, found.Result);
                else JsonReply(context, 404, "{\"status\":\"missing\",\"error\":\"Import job not found.\"}");
                return true;
            }
            if (path != "/api/pins/import")
                return false;
            if (context.Request.HttpMethod != "POST") {
                JsonReply(context, 405, "{\"error\":\"Use POST to import pins.\"}");
                return true;
            }
            // Both the origin and the exact X-Wayfinder-Token header must match.
            if (!AllowedMapOrigin(origin, localOrigin)
                || context.Request.Headers["X-Wayfinder-Token"] != pinToken) {
                JsonReply(context, 403, "{\"error\":\"Reconnect the authorized Wayfinder map before importing.\"}");
                return true;
            }
            if (!(context.Request.ContentType ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) {
                JsonReply(context, 415, "{\"error\":\"A JSON pin batch is required.\"}");
                return true;
            }
            // Requires a declared length from 1 to 262144 bytes (256 KB). A body sent without a
            // declared length reports -1 and is refused.
            if (context.Request.ContentLength64 < 1 || context.Request.ContentLength64 > 262144) {
                JsonReply(context, 413, "{\"error\":\"Pin batch must be between 1 byte and 256 KB.\"}");
                return true;
            }
            // Normalizing the GUID to 32 hex digits without hyphens maps differently formatted
            // copies of the same ID to one job, which makes retries idempotent.
            if (!Guid.TryParse(context.Request.Headers["X-Wayfinder-Request"], out Guid rawId)) {
                JsonReply(context, 400, "{\"error\":\"A unique import request ID is required.\"}");
                return true;
            }
            string body;
            // The decoder throws on invalid UTF-8 rather than substituting replacement characters.
            using (var reader = new StreamReader(context.Request.InputStream, new UTF8Encoding(false, true))) body = reader.ReadToEnd();
            string id = rawId.ToString("N");
            // A repeated ID with the same body gets the stored result again. A different body
            // under that ID is a conflict (409).
            if (pinJobs.TryGetValue(id, out PinJob previous)) {
                if (previous.Body != body)
                    JsonReply(context, 409, "{\"error\":\"Request ID was reused for a different batch.\"}");
                else JsonReply(context, 202, previous.Result);
                return true;
            }
            // At most four jobs may wait in the queue; a request arriving while four are queued
            // gets 429.
            if (pinQueue.Count >= 4) {
                JsonReply(context, 429, "{\"error\":\"Another pin import is queued. Try again shortly.\"}");
                return true;
            }
            // Once 32 jobs are held, up to 16 that no longer report queued are evicted so finished
            // results do not pile up; queued jobs are never evicted here.
            if (pinJobs.Count >= 32) {
                foreach (var old in pinJobs.Where(p => !p.Value.Result.Contains("\"queued\"")).Take(16))
                    pinJobs.TryRemove(old.Key, out _);
            }
            var job = new PinJob { Id = id, Body = body };
            job.Result = "{\"id\":" + Q(id) + ",\"status\":\"queued\"}";
            PinJob current = job;
            // TryAdd fails if a concurrent request added the same ID first, and the reply below
            // then carries that job's result.
            if (pinJobs.TryAdd(id, current)) {
                try {
                    // A validation failure finishes the job as an error at once, so the client
                    // sees an error status rather than a queued one.
                    current.Request = ValidatePinBatch(body);
                    pinQueue.Enqueue(current);
                }
                catch (Exception error) {
                    FinishPins(current, "error", 0, 0, 0, error.GetBaseException().Message);
                }
            }
            // The result is read back through the dictionary, so the reply reflects whichever job
            // holds this ID.
            JsonReply(context, 202, pinJobs[id].Result);
            return true;
        }

        /// <summary>
        /// The active job is failed only while its result still says queued. The running state is
        /// then cleared so that ProcessPendingPins can start the next job.
        /// </summary>
        void CancelActivePinImport() {
            if (pinImportRunning && activePinJob != null && activePinJob.Result.Contains("\"queued\""))
                FinishPins(activePinJob, "error", 0, 0, 0, "Import canceled before starting.");
            activePinJob = null;
            pinImportRunning = false;
        }

        /// <summary>
        /// Drains every waiting job and finishes each one as an error with the given reason.
        /// </summary>
        void RejectPendingPins(string reason) {
            while (pinQueue.TryDequeue(out PinJob queued))
                FinishPins(queued, "error", 0, 0, 0, reason);
        }

        /// <summary>
        /// Strips anything shaped like a rich-text tag and adds the five-character [WF] prefix.
        /// Because of that prefix, validation rejects any name whose result is five characters or
        /// fewer.
        /// </summary>
        static string PinName(string name) => "[WF] " + Regex.Replace(name ?? "", "<[^>]*>", "").Trim();
        /// <summary>
        /// Boss and miniboss share one icon; point, trader, dungeon and any other type fall back to
        /// Icon3.
        /// </summary>
        static string PinIcon(string type) => type == "boss" || type == "miniboss" ? "Boss"
            : type == "base" ? "Icon1" : type == "portal" ? "Icon4" : type == "resource" ? "Icon2" : "Icon3";

        /// <summary>
        /// Drops the parsed request, so a finished job keeps only its body and result. The new
        /// result JSON replaces the queued status that other code checks for.
        /// </summary>
        void FinishPins(PinJob job, string status, int added, int skipped, int failed, string error = "") {
            job.Request = null;
            job.Result = "{\"id\":" + Q(job.Id) + ",\"status\":" + Q(status)
                + ",\"added\":" + added + ",\"skipped\":" + skipped + ",\"failed\":" + failed
                + ",\"error\":" + Q(error) + "}";
        }

        /// <summary>
        /// Throws on any invalid entry, so a batch is either accepted whole or rejected whole. The
        /// batch needs protocol 1 and between 1 and PinLimit pins. Each pin needs a non-blank name
        /// of up to 100 characters without control characters, a known type, and exactly two
        /// coordinates. Each coordinate must be finite and at most 10500 in magnitude, and the
        /// point must lie within 11000 of the origin.
        /// </summary>
        static PinImportRequest ValidatePinBatch(string body) {
            var request = BridgeJson.Read<PinImportRequest>(body);
            if (request == null || request.protocol != 1 || request.pins == null
                || request.pins.Length < 1 || request.pins.Length > PinLimit)
                throw new InvalidOperationException("Choose between 1 and 500 pins per import.");
            var valid = new HashSet<string> { "base", "portal", "resource", "boss", "point", "trader", "dungeon", "miniboss" };
            foreach (ImportedPoint point in request.pins)
                if (point == null || String.IsNullOrWhiteSpace(point.name) || point.name.Length > 100
                    || point.name.Any(Char.IsControl) || !valid.Contains(point.type ?? "") || point.position == null
                    || point.position.Length != 2 || point.position.Any(v => double.IsNaN(v) || double.IsInfinity(v) || Math.Abs(v) > 10500)
                    || point.position[0] * point.position[0] + point.position[1] * point.position[1] > 121000000.0
                    || PinName(point.name).Length <= 5)
                    throw new InvalidOperationException("The batch contains an invalid pin. Nothing was imported.");
            return request;
        }

        /// <summary>
        /// Runs at most one import at a time; nothing is dequeued while another import is running.
        /// A job whose world, seed or player no longer matches the tracked ones is finished as an
        /// error before any map work. The running flag is cleared when the frameWork item completes
        /// or fails. A failure marks the job as an error only if its result still says queued.
        /// </summary>
        void ProcessPendingPins(Component player) {
            if (pinImportRunning || !pinQueue.TryDequeue(out PinJob job))
                return;
            PinImportRequest request = job.Request;
            // An empty tracked player ID or "0" means there is no usable character.
            if (request.worldId != worldId || request.seed != seedName
                || request.playerId != trackedPlayerId || String.IsNullOrEmpty(trackedPlayerId) || trackedPlayerId == "0") {
                FinishPins(job, "error", 0, 0, 0, "The world or character changed. Preview the pins again.");
                return;
            }
            activePinJob = job;
            pinImportRunning = true;
            frameWork.Enqueue(RunPinImport(job, player), () => pinImportRunning = false,
                error => { pinImportRunning = false; if (job.Result.Contains("\"queued\"")) FinishPins(job, "error", 0, 0, 0, error.GetBaseException().Message); },
                TrackingGroup.None);
        }

        /// <summary>
        /// Rechecks during an import that the expected player is still the live local player and
        /// not dead, and that the world, seed and player ID still match the request. A world
        /// without a UID is identified as name:seed, the same form WaitingForSamePlayer builds.
        /// </summary>
        bool CurrentPinContext(PinImportRequest request, Component expectedPlayer) {
            if (!expectedPlayer || Read(playerType, "m_localPlayer") != expectedPlayer || Call(expectedPlayer, "IsDead") is bool dead && dead)
                return false;
            object znet = Read(znetType, "instance");
            object world = Call(znet, "GetWorld") ?? Read(znet, "m_world");
            string uid = Convert.ToString(Read(world, "m_uid"), CultureInfo.InvariantCulture);
            string seed = Convert.ToString(Read(world, "m_seedName"));
            if (String.IsNullOrEmpty(uid))
                uid = Convert.ToString(Read(world, "m_name")) + ":" + seed;
            return uid == request.worldId && seed == request.seed
                && Convert.ToString(Call(expectedPlayer, "GetPlayerID"), CultureInfo.InvariantCulture) == request.playerId;
        }

        /// <summary>
        /// Returning the state to alive makes the next PublishRespawn clear the scan data.
        /// </summary>
        void ResetPlayerTracking() {
            trackedPlayerId = trackedPlayerName = trackedBiome = "";
            trackedPlayerState = "alive";
            trackedPlayerPosition = Vector3.zero;
            trackedPlayerHeading = 0;
        }

        void RememberPlayer(Component player) {
            trackedPlayerId = Convert.ToString(Call(player, "GetPlayerID"), CultureInfo.InvariantCulture);
            trackedPlayerName = Convert.ToString(Call(player, "GetPlayerName"));
            trackedPlayerPosition = player.transform.position;
            trackedPlayerHeading = player.transform.eulerAngles.y;
            // A failed biome lookup is ignored, which leaves the previous biome value.
            try { trackedBiome = Convert.ToString(Call(player, "GetCurrentBiome")); }
            catch { }
        }

        /// <summary>
        /// Reports whether the current world and profile belong to the tracked player, who must
        /// also be dead or awaiting respawn, so tracking can be kept across a respawn instead of
        /// being reset. It returns false for no world, an untracked world or player, a different
        /// world UID, a missing or shutting-down game, or a profile with another player ID.
        /// </summary>
        bool WaitingForSamePlayer(object world) {
            if (world == null || worldId.Length == 0 || trackedPlayerId.Length == 0)
                return false;
            string uid = Convert.ToString(Read(world, "m_uid"), CultureInfo.InvariantCulture);
            if (uid.Length == 0)
                uid = Convert.ToString(Read(world, "m_name")) + ":"
                    + Convert.ToString(Read(world, "m_seedName"));
            if (uid != worldId)
                return false;
            object game = Read(GameType("Game"), "instance");
            if (game == null || Call(game, "IsShuttingDown") is bool stopping && stopping)
                return false;
            // This must reject a different Viking in the same saved world.
            if (Convert.ToString(Call(Call(game, "GetPlayerProfile"), "GetPlayerID"),
                CultureInfo.InvariantCulture) != trackedPlayerId)
                return false;
            // Either the game's own respawn wait or the plugin's recorded dead or respawning state
            // is enough.
            return (Call(game, "WaitingForRespawn") is bool waiting && waiting)
                || trackedPlayerState == "dead" || trackedPlayerState == "respawning";
        }

        /// <summary>
        /// Moves the tracked player into a death or respawn phase. Pending pin imports and
        /// visibility commands are rejected. Scan work, entities and resources are cleared only on
        /// the transition from alive, so repeated phase updates during one death do not clear them
        /// again. Per-life visibility and sailing state are then reset, and the last known position
        /// is published with the new phase.
        /// </summary>
        void PublishRespawn(string phase) {
            RejectPendingPins("Wait until your Viking has respawned before importing pins.");
            RejectVisibilityCommands("Wait until your Viking has respawned before using visibility controls.");
            if (trackedPlayerState == "alive") {
                CancelScanWork();
                ClearEntities();
                ClearResources();
            }
            trackedPlayerState = phase;
            EnsureObservationBook();
            if (NeedRemovals) AttachDestructionObserver(); else DetachDestructionObserver();
            visibilityError = "";
            visibilityCreatures.Clear();
            visibilityCrew.Clear();
            sailingState = new SailingState();
            // Visibility is republished only when it was requested and a browser has asked for it
            // recently.
            if (visibilityRequested && HasRecentBrowserDemand)
                PublishVisibility(trackedPlayerId);
            Publish(true, trackedPlayerPosition, trackedPlayerHeading,
                trackedBiome, "", trackedPlayerName);
        }
        /// <summary>
        /// Accepts the local origin, the configured hosted origin or the two built-in map origins,
        /// all compared by exact string equality.
        /// </summary>
        bool AllowedMapOrigin(string origin, string localOrigin)
            => origin == localOrigin || origin == hostedOrigin
            || origin == PublicMapOrigin || origin == PlatformMapOrigin;
        /// <summary>
        /// Adds the bundled recovery menu only when the standalone unstuck plugin is absent. When
        /// the standalone Map Teleport plugin is loaded, built-in map travel is skipped so that
        /// only one handler owns map clicks. If patching fails, this Harmony ID is unpatched and
        /// map travel stays off.
        /// </summary>
        void ConfigureTravel() {
            if (!Chainloader.PluginInfos.ContainsKey("local.bram.valheimunstuck")) {
                recoveryMenu = gameObject.AddComponent<ValheimUnstuck.RecoveryMenu>();
                recoveryMenu.Initialize(Config, Logger);
            }
            if (Chainloader.PluginInfos.ContainsKey("aedenthorn.MapTeleport")) {
                Logger.LogInfo("Standalone Map Teleport is active. It owns map clicks for this launch.");
                return;
            }
            try {
                MapTravel.Enabled = Config.Bind("Map travel", "Shift-click teleport", true,
                    "Shift-left-click the in-game world map to travel to a playable surface location, including unexplored terrain.");
                travelPatches = new Harmony("local.bram.valheimwayfinder.maptravel");
                travelPatches.CreateClassProcessor(typeof(MapTravel.Down)).Patch();
                travelPatches.CreateClassProcessor(typeof(MapTravel.Up)).Patch();
                travelPatches.CreateClassProcessor(typeof(MapTravel.Landing)).Patch();
                MapTravel.Log = message => Logger.LogInfo(message);
                Logger.LogInfo("Built-in Shift-click map teleport ready.");
            }
            catch (Exception error) {
                travelPatches?.UnpatchSelf();
                Logger.LogWarning("Map teleport could not initialize: " + error.GetBaseException().Message);
            }
        }
        /// <summary>
        /// Undoes ConfigureTravel: removes the travel patches, resets MapTravel and destroys the
        /// recovery menu if one was added.
        /// </summary>
        void StopTravel() {
            travelPatches?.UnpatchSelf();
            MapTravel.Reset();
            if (recoveryMenu)
                UnityEngine.Object.Destroy(recoveryMenu);
        }
        void Awake() {
            ConfigureTravel();
            ConfigureQuickDeath();
            ConfigureAlerts();
            ConfigureBoats();
            ConfigureTracking();
            ConfigurePerformance();
            ConfigureSpawnerObservation();
            ConfigureGraveObservation();
            ConfigureMiningConfirmation();
            port = Config.Bind("Bridge", "Port", 8765,
                "Local HTTP port; use the same port in your browser.").Value;
            // Trailing slashes are trimmed because browser Origin headers have none, and
            // AllowedMapOrigin compares by exact equality.
            hostedOrigin = Config.Bind("Bridge", "HostedOrigin", PublicMapOrigin,
                "Additional exact map origin allowed alongside the TallaTix, platform and local maps.").Value
                .TrimEnd('/');
            try {
                listener = new HttpListener();
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                running = true;
                server = new Thread(Serve) { IsBackground = true, Name = "Wayfinder local HTTP" };
                server.Start();
                Logger.LogInfo("Wayfinder ready: http://127.0.0.1:" + port
                    + " — enter a world to start tracking.");
            } catch (Exception exception) {
                Logger.LogError("Cannot start local bridge. Port may be occupied: "
                    + exception.Message);
            }
        }
    }
}
