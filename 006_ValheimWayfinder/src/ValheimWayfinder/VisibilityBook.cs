/*
 * Keeps a bounded, per-world memory of what the player has observed, and decides which
 * observations should raise watch alerts. `VisibilityBook` merges each new reading into `Records`
 * through `Observe`. It logs notable differences into a newest-first change list and marks network
 * deletions through `Removed`. It also keeps side structures in step with `Records`:
 * least-recently-seen lists, a spawner position index and ore fracture pairs. `Export` and
 * `Restore` move all of this to and from a `VisibilityArchive`, and `Restore` rejects an archive
 * that fails validation. `CustomWatchEngine` matches user rules against creatures and freshly
 * loaded records, and `Prepare` must assign a rule a slot before `Accept` can let an alert for it
 * through.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace ValheimWayfinder
{
    /// <summary>
    /// Records, the two last-seen lists, the freshness checkpoints and the spawner index all
    /// describe the same ids, so entries enter through `Observe` or `Restore` and leave through
    /// `Forget`, which updates every structure together.
    /// </summary>
    public sealed class VisibilityBook
    {
        /// <summary>
        /// Keyed by observation id; `Observe` evicts the least recently seen entry once the count
        /// passes 6000, and `Restore` rejects archives larger than that.
        /// </summary>
        public readonly Dictionary<string, Observation> Records = new Dictionary<string, Observation>();
        /// <summary>
        /// Newest first: `Change` inserts at index 0 and trims the tail to 150 entries.
        /// </summary>
        public readonly List<WorldChange> Changes = new List<WorldChange>();
        public CustomWatch[] Watches = new CustomWatch[0];
        public ResourceMarks ResourceMarks = new ResourceMarks();
        public string WorldId;
        public string Seed;
        public string TrackedBoatId = "";
        /// <summary>
        /// Milliseconds. Within this window a loaded reading is not overwritten by a server record,
        /// and it also bounds the age test that stale spawner markers must pass.
        /// </summary>
        public long FreshnessMs = 6000;
        /// <summary>
        /// Grows by one every time `Dirty` is assigned true, even if it was already true. A reader
        /// can therefore notice new work by comparing revisions without resetting `Dirty`.
        /// </summary>
        public long Revision { get; private set; }
        private bool dirty;
        public bool Dirty
        {
            get { return dirty; }
            set
            {
                dirty = value;
                if (value) Revision++;
            }
        }
        public bool StorageBlocked;
        /// <summary>
        /// Appended to change ids so two changes in the same millisecond stay distinct, e.g.
        /// "5000:7" and "5000:8".
        /// </summary>
        private int sequence;
        /// <summary>
        /// Caps both the number of tracked fractures and the number of resource reports accepted
        /// from an archive.
        /// </summary>
        private const int MaxOreFractures = 20000;
        /// <summary>
        /// Keyed by child id. `fractureParents` holds the parent ids already claimed, so each
        /// parent has at most one child, and no id is both a parent and a child.
        /// </summary>
        private readonly Dictionary<string, OreFracture> oreFractures =
            new Dictionary<string, OreFracture>();
        private readonly HashSet<string> fractureParents = new HashSet<string>();
        // These two structures make the common update paths O(1): retained
        // records are evicted in last-seen order and fish in their separate
        // cap.
        private readonly LinkedList<string> retentionOrder = new LinkedList<string>();
        private readonly Dictionary<string, LinkedListNode<string>> retainedAt =
            new Dictionary<string, LinkedListNode<string>>();
        private readonly LinkedList<string> fishOrder = new LinkedList<string>();
        private readonly Dictionary<string, LinkedListNode<string>> fishNodes =
            new Dictionary<string, LinkedListNode<string>>();
        /// <summary>
        /// Last time an unchanged re-sighting of an id was allowed to mark the book dirty.
        /// </summary>
        private readonly Dictionary<string, long> freshnessCheckpoint =
            new Dictionary<string, long>();
        /// <summary>
        /// Keyed on prefab plus exact coordinates, holding the ids of non-removed spawners recorded
        /// there. Several ids can share one position.
        /// </summary>
        private readonly Dictionary<(string, float, float, float), HashSet<string>> spawnersAt =
            new Dictionary<(string, float, float, float), HashSet<string>>();
        /// <summary>
        /// Only these kinds may appear in a restored archive; any other kind makes `Restore` throw.
        /// </summary>
        private static readonly HashSet<string> ArchiveKinds = new HashSet<string>(
            new[] { "piece", "resource", "boat", "grave", "dungeon", "fish", "spawner" },
            StringComparer.Ordinal);

        /// <summary>
        /// Tuple equality compares the floats exactly, so a spawner shifted by any fraction of a
        /// unit gets a different key.
        /// </summary>
        private static (string, float, float, float) SpawnerPosition(Observation row)
        {
            return (row.prefab, row.x, row.y, row.z);
        }
        private void IndexSpawner(Observation row)
        {
            // Removed spawners and spawners without a prefab stay out of the index.
            if (row.kind != "spawner" || row.removed || string.IsNullOrEmpty(row.prefab)) return;
            var key = SpawnerPosition(row);
            HashSet<string> ids;
            if (!spawnersAt.TryGetValue(key, out ids)) spawnersAt[key] = ids = new HashSet<string>();
            ids.Add(row.id);
        }
        private void UnindexSpawner(Observation row)
        {
            // Does not check `removed`, because `Removed` calls this after the record has already
            // been flagged; an empty id set is dropped from the index.
            if (row.kind != "spawner") return;
            var key = SpawnerPosition(row);
            HashSet<string> ids;
            if (spawnersAt.TryGetValue(key, out ids) && ids.Remove(row.id) && ids.Count == 0)
                spawnersAt.Remove(key);
        }
        // A confirmed network removal of a spawner forgets older markers that
        // were recorded for the same prefab at the same position.
        private void ForgetStaleSpawnerMarkers(Observation destroyed)
        {
            HashSet<string> ids;
            // Runs only for confirmed network removals that have other ids at the same key. The
            // destroyed record itself was unindexed first, so it is not among them.
            if (destroyed.kind != "spawner" || !destroyed.removed ||
                destroyed.source != "network-removal" ||
                !spawnersAt.TryGetValue(SpawnerPosition(destroyed), out ids)) return;
            // Copy because Forget mutates the index.
            foreach (var id in ids.ToArray())
            {
                var occupant = Records[id];
                // An older marker is dropped if it was restored from a save, or if it was last
                // seen before the destroyed one and more than `FreshnessMs` before the removal.
                // Example with 6000: removal at 100000, destroyed last seen 95000, marker last
                // seen 90000 → forgotten; a marker seen at 97000 is kept.
                if (occupant.lastSeen < destroyed.changedAt && occupant.lastSeen > 0 &&
                    (occupant.source == "remembered" ||
                     occupant.lastSeen < destroyed.lastSeen &&
                     destroyed.changedAt - occupant.lastSeen > FreshnessMs))
                {
                    Forget(id);
                    Dirty = true;
                }
            }
        }

        /// <summary>
        /// Accepts only finite coordinates within ±10500 on both axes, so 10500 passes and 10500.1
        /// fails. Both `Observe` and `Restore` use it as their gate.
        /// </summary>
        public static bool Point(float x, float z)
        {
            return !float.IsNaN(x) && !float.IsInfinity(x) &&
                   !float.IsNaN(z) && !float.IsInfinity(z) &&
                   Math.Abs(x) <= 10500f && Math.Abs(z) <= 10500f;
        }

        /// <summary>
        /// Adds a length bound of 5 to 200 characters on top of `ResourceMarks.Stable`.
        /// </summary>
        private static bool FractureId(string id)
        {
            return ResourceMarks.Stable(id) && id.Length > 4 && id.Length <= 200;
        }

        /// <summary>
        /// Records that `childId` split from an unmined, undepleted mineral parent with a known
        /// height. Pairs are one level deep: a taken parent, a child already tracked, a parent that
        /// is itself a child, or a child that is already a parent all return false without touching
        /// state.
        /// </summary>
        internal bool TrackOreFracture(string childId, ResourceMark parent)
        {
            if (!FractureId(childId) || parent == null || !FractureId(parent.id) ||
                parent.id == childId || !parent.hasY || parent.depleted || parent.mined ||
                ResourceMarks.Mineral(parent.prefab) == null) return false;
            ResourceMarks.Validate(parent);
            if (oreFractures.Count >= MaxOreFractures || oreFractures.ContainsKey(childId) ||
                fractureParents.Contains(parent.id) || oreFractures.ContainsKey(parent.id) ||
                fractureParents.Contains(childId)) return false;
            // Stores `parent.Copy()` rather than the caller's instance.
            oreFractures.Add(childId, new OreFracture { childId = childId, parent = parent.Copy() });
            fractureParents.Add(parent.id);
            Dirty = true;
            return true;
        }
        /// <summary>
        /// Returns `Copy()` of the stored parent, or null when the id is null or not tracked.
        /// </summary>
        internal ResourceMark OreFractureOrigin(string childId)
        {
            OreFracture child;
            return childId != null && oreFractures.TryGetValue(childId, out child) ? child.parent.Copy() : null;
        }
        /// <summary>
        /// Frees both the child entry and its parent's claim, so that parent can later be paired
        /// again.
        /// </summary>
        internal bool ForgetOreFracture(string childId)
        {
            OreFracture child;
            if (childId == null || !oreFractures.TryGetValue(childId, out child)) return false;
            oreFractures.Remove(childId);
            fractureParents.Remove(child.parent.id);
            Dirty = true;
            return true;
        }
        internal List<OreFracture> SnapshotOreFractures()
        {
            // Yields null rather than an empty list, so `Export` writes no fracture list and
            // `Restore` treats it as none.
            return oreFractures.Count == 0 ? null : oreFractures.Values.ToList();
        }

        /// <summary>
        /// Coordinates are copied from the record at logging time, so the entry keeps the position
        /// even if the record later moves or is forgotten.
        /// </summary>
        public void Change(Observation record, string kind, string title, string detail,
                           string source, long now)
        {
            Changes.Insert(0, new WorldChange
            {
                id = now + ":" + (++sequence), subjectId = record.id, kind = kind, title = title,
                detail = detail, source = source, x = record.x, z = record.z, at = now
            });
            if (Changes.Count > 150) Changes.RemoveRange(150, Changes.Count - 150);
            Dirty = true;
        }

        /// <summary>
        /// Compares every reading field but not id or the seen/changed timestamps, so an identical
        /// re-sighting is not treated as significant.
        /// </summary>
        private static bool SameReading(Observation a, Observation b)
        {
            return a.kind == b.kind && a.prefab == b.prefab && a.name == b.name &&
                a.owner == b.owner && a.state == b.state && a.source == b.source &&
                a.x == b.x && a.y == b.y && a.z == b.z &&
                a.health == b.health && a.fuel == b.fuel && a.heading == b.heading &&
                a.speed == b.speed && a.damageDrop == b.damageDrop && a.damageAt == b.damageAt &&
                a.aboard == b.aboard &&
                a.quality == b.quality && a.portal == b.portal &&
                a.portalTarget == b.portalTarget &&
                a.burning == b.burning && a.sections == b.sections &&
                a.totalSections == b.totalSections && a.removed == b.removed;
        }

        public void Observe(Observation record, long now)
        {
            // Invalid input is dropped silently rather than thrown.
            if (record == null || string.IsNullOrEmpty(record.id) || record.id.Length > 200 ||
                !Point(record.x, record.z)) return;
            // Server records may refresh ids already held, but cannot add new ones once the book
            // holds 6000 entries.
            if (record.source == "server-record" && Records.Count >= 6000 &&
                !Records.ContainsKey(record.id)) return;
            bool significant = true;
            Observation previous;
            // A new id gets `firstSeen` and `changedAt` set to now and a "discovered" change; fish
            // are not logged, since they have their own cap.
            if (Records.TryGetValue(record.id, out previous))
            {
                // A loaded reading wins while fresh. Example with 6000: loaded at 10000, a server
                // record at 14000 is ignored, one at 16000 is merged.
                if (record.source == "server-record" && previous.source == "loaded" &&
                    now - previous.lastSeen < FreshnessMs) return;
                significant = !SameReading(previous, record);
                // `changedAt` advances only when one of the details below is logged, not on every
                // differing reading.
                record.firstSeen = previous.firstSeen; record.changedAt = previous.changedAt;
                string detail = null;
                // Only the first matching detail is logged, checked in this order. Health and fuel
                // below zero mean unknown and are skipped. Health must fall by more than 0.08, so
                // 0.90→0.81 logs and 0.90→0.83 does not.
                if (previous.removed && !record.removed) detail = "Present again in a new observation.";
                else if (record.health >= 0f && previous.health >= 0f && record.health < previous.health - .08f)
                    detail = "Condition dropped from " + Math.Round(previous.health * 100f) + "% to " + Math.Round(record.health * 100f) + "%.";
                else if (record.portal >= 0 && previous.portal >= 0 && record.portal != previous.portal)
                    detail = record.portal == 1 ? "Portal connected." : "Portal disconnected.";
                else if (record.fuel >= 0f && previous.fuel > .25f && record.fuel <= .25f)
                    detail = "Fuel is now at or below 25%.";
                if (detail != null) { record.changedAt = now; Change(record, "changed", record.name, detail, record.source, now); }
            }
            else { record.firstSeen = now; record.changedAt = now; if (record.kind != "fish") Change(record, "discovered", record.name, "First observed here; this is not proof it was just created.", record.source, now); }
            // Every accepted reading updates `lastSeen`, significant or not.
            record.lastSeen = now;
            // The old index entry is dropped only when the kind or position changed; otherwise
            // `IndexSpawner` re-adds the same id to the same set, which is harmless.
            if (previous != null && previous.kind == "spawner" &&
                !(record.kind == "spawner" && SpawnerPosition(previous) == SpawnerPosition(record)))
                UnindexSpawner(previous);
            IndexSpawner(record);
            Records[record.id] = record;
            // Moves the id to the tail, so the head is always the least recently seen record.
            Touch(record.id, retentionOrder, retainedAt);
            if (record.kind == "fish") Touch(record.id, fishOrder, fishNodes);
            // Significant changes mark the book dirty immediately. Unchanged
            // observations checkpoint their sighting time at most once every
            // two minutes.
            long lastCheckpoint;
            // Example: checkpoint at 10000; unchanged readings at 100000 leave `Dirty` alone, one
            // at 130000 sets it.
            if (significant || !freshnessCheckpoint.TryGetValue(record.id, out lastCheckpoint) ||
                now - lastCheckpoint >= 120000)
            {
                Dirty = true;
                freshnessCheckpoint[record.id] = now;
            }
            // Each call adds at most one id, so one eviction per cap is enough here: the oldest
            // fish past 800, then the oldest record past 6000.
            if (fishOrder.Count > 800) Forget(fishOrder.First.Value);
            if (Records.Count > 6000) Forget(retentionOrder.First.Value);
        }
        /// <summary>
        /// New ids are appended; existing ones move to the tail unless they are already last.
        /// </summary>
        private static void Touch(string id, LinkedList<string> order,
            Dictionary<string, LinkedListNode<string>> nodes)
        {
            LinkedListNode<string> node;
            if (!nodes.TryGetValue(id, out node)) nodes[id] = order.AddLast(id);
            else if (!ReferenceEquals(node, order.Last)) { order.Remove(node); order.AddLast(node); }
        }
        /// <summary>
        /// Removes the id from every structure and is a no-op for unknown ids. It does not set
        /// `Dirty`, log a change or touch ore fractures, so callers handle those.
        /// </summary>
        public void Forget(string id)
        {
            Observation forgotten;
            if (Records.TryGetValue(id, out forgotten)) UnindexSpawner(forgotten);
            Records.Remove(id);
            freshnessCheckpoint.Remove(id);
            LinkedListNode<string> node;
            if (retainedAt.TryGetValue(id, out node)) { retentionOrder.Remove(node); retainedAt.Remove(id); }
            LinkedListNode<string> fish;
            if (fishNodes.TryGetValue(id, out fish)) { fishOrder.Remove(fish); fishNodes.Remove(id); }
        }
        public void Removed(string id, long now)
        {
            Observation record;
            // Unknown ids and records already marked removed are ignored, so repeated deletions
            // log only once.
            if (!Records.TryGetValue(id, out record) || record.removed) return;
            // Stores `Copy()` under the id and flags that instance. The record stays in the book
            // as "removed" until evicted.
            record = record.Copy(); Records[id] = record;
            record.removed = true; record.state = "removed";
            record.changedAt = now;
            record.source = "network-removal";
            // Unindexed before the stale-marker pass so the destroyed record is not among the
            // occupants it scans; `Change` then sets `Dirty`.
            UnindexSpawner(record);
            ForgetStaleSpawnerMarkers(record);
            Change(record, "removed", record.name, record.kind == "resource" ? "Network deletion confirmed. Fragments or replacement rocks may remain." : "Network deletion confirmed; this is not a streaming unload.", record.source, now);
        }

        public VisibilityArchive Export()
        {
            // Records come out in dictionary order. `Restore` rebuilds the last-seen order from
            // `lastSeen`, so order here does not matter.
            return new VisibilityArchive
            {
                worldId = WorldId, seed = Seed, trackedBoatId = TrackedBoatId,
                records = Records.Values.ToList(), changes = Changes.Take(150).ToList(),
                watches = Watches,
                resourceMarks = ResourceMarks.Export(),
                oreFractures = SnapshotOreFractures()
            };
        }

        public void Restore(VisibilityArchive archive)
        {
            // Validate first, because a decoded save file is untrusted input.
            if (archive == null || archive.protocol != 1 || archive.worldId != WorldId ||
                archive.seed != Seed || archive.records == null || archive.records.Count > 6000 ||
                archive.changes == null || archive.changes.Count > 150)
                throw new InvalidOperationException("Observation archive does not match the world.");
            // Ordinal set so ids differing only in case count as distinct when checking
            // duplicates.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var record in archive.records)
            {
                if (record == null || string.IsNullOrEmpty(record.id) || record.id.Length > 200 ||
                    !ids.Add(record.id) || !Point(record.x, record.z) || !ArchiveKinds.Contains(record.kind))
                    throw new InvalidOperationException("An observation is invalid or has a duplicate ID.");
            }
            if (archive.changes.Any(change => change == null || !Point(change.x, change.z)))
                throw new InvalidOperationException("A saved change contains invalid coordinates.");
            if (archive.watches != null && (archive.watches.Length > 20 ||
                archive.watches.Any(w => w == null || !w.Valid())))
                throw new InvalidOperationException("A saved watch is invalid.");
            // Fractures are rebuilt through `TrackOreFracture`, so the archive must obey the same
            // pairing rules. A rejected pair throws instead of being skipped.
            oreFractures.Clear();
            fractureParents.Clear();
            if (archive.oreFractures != null)
            {
                if (archive.oreFractures.Count > MaxOreFractures)
                    throw new InvalidOperationException("Too many unfinished copper deposits in the archive.");
                foreach (var fracture in archive.oreFractures)
                {
                    if (fracture == null || !TrackOreFracture(fracture.childId, fracture.parent))
                        throw new InvalidOperationException("A saved copper fracture contains a conflicting or invalid network identity.");
                }
            }
            Records.Clear(); Changes.Clear(); retentionOrder.Clear(); retainedAt.Clear();
            freshnessCheckpoint.Clear();
            fishOrder.Clear(); fishNodes.Clear();
            spawnersAt.Clear();
            var removedSpawners = new List<Observation>();
            bool verifiedLegacySpawner = false;
            foreach (var record in archive.records)
            {
                // Restored rows become "remembered". Watch matching requires "loaded", so they
                // raise no alerts until seen again, and stale-marker cleanup treats them as
                // remembered.
                if (record.source == "loaded") record.source = "remembered";
                // Pieces, and spawners whose name was never verified, are reclassified when
                // `Plugin.SpawnerName` yields a name. Any such upgrade leaves the book dirty after
                // the restore.
                if ((record.kind == "piece" || (record.kind == "spawner" && !record.verifiedSpawnerName)) &&
                    Plugin.SpawnerName(record.prefab).Item2 is string name)
                {
                    record.kind = "spawner";
                    record.name = name;
                    record.verifiedSpawnerName = true;
                    verifiedLegacySpawner = true;
                }
                // Normalises ranges: quality outside 0–5 becomes 0, a non-finite height becomes 0,
                // and health or fuel outside 0–1 becomes -1, the unknown value that `Observe` and
                // watch matching skip.
                if (record.quality < 0 || record.quality > 5) record.quality = 0;
                if (float.IsNaN(record.y) || float.IsInfinity(record.y)) record.y = 0f;
                if (float.IsNaN(record.health) || record.health < 0 || record.health > 1) record.health = -1;
                if (float.IsNaN(record.fuel) || record.fuel < 0 || record.fuel > 1) record.fuel = -1;
                Records.Add(record.id, record);
                IndexSpawner(record);
                // Removed spawners are processed only after every record is indexed, so they can
                // clear markers listed anywhere in the archive.
                if (record.kind == "spawner" && record.removed) removedSpawners.Add(record);
            }
            Changes.AddRange(archive.changes);
            Watches = archive.watches ?? new CustomWatch[0];
            // Assigning false clears the flag without lowering `Revision`. The stale-marker pass
            // below may set it true again.
            Dirty = verifiedLegacySpawner;
            foreach (var record in removedSpawners) ForgetStaleSpawnerMarkers(record);
            // The tracked boat survives only if its id is present and still refers to a boat.
            TrackedBoatId = archive.trackedBoatId != null &&
                Records.TryGetValue(archive.trackedBoatId, out Observation boat) && boat.kind == "boat"
                    ? archive.trackedBoatId : "";
            ResourceMarks = new ResourceMarks();
            // Saved resource reports are restored as they are; archives without
            // them derive reports from depleted mineral records.
            if (archive.resourceMarks != null)
            {
                if (archive.resourceMarks.Count > MaxOreFractures)
                    throw new InvalidOperationException("Too many resource reports in the archive.");
                foreach (var mark in archive.resourceMarks) ResourceMarks.Set(mark);
            }
            // An empty saved list also triggers derivation, not just a missing one.
            if (archive.resourceMarks == null || archive.resourceMarks.Count == 0)
            {
                foreach (var booked in Records.Values.Where(r => r.kind == "resource" &&
                    r.state == "depleted (reported)" && ResourceMarks.Mineral(r.prefab) != null))
                    if (!ResourceMarks.IsDepleted(booked.id))
                        ResourceMarks.Set(new ResourceMark { id = booked.id, prefab = booked.prefab,
                            x = booked.x, z = booked.z, depleted = true });
            }
            // Boat users remain only as sightings; none is currently aboard.
            foreach (var row in Records.Values) row.aboard = false;
            // Replaying in `lastSeen` order makes the records seen longest ago the first to be
            // evicted; checkpoints start at each record's own `lastSeen`.
            foreach (var record in Records.Values.OrderBy(r => r.lastSeen))
            {
                Touch(record.id, retentionOrder, retainedAt);
                if (record.kind == "fish") Touch(record.id, fishOrder, fishNodes);
                freshnessCheckpoint[record.id] = record.lastSeen;
            }
            while (fishOrder.Count > 800) Forget(fishOrder.First.Value);
        }
    }

    /// <summary>
    /// Each rule id owns a slot index and a generation number. Each subject id owns an array of
    /// per-slot cooldowns, so one subject can be throttled independently per rule. At most 8192
    /// subjects are kept, evicting the least recently checked.
    /// </summary>
    public sealed class CustomWatchEngine
    {
        /// <summary>
        /// A slot can be reused by a later rule; `Generation` is unique per assignment, and
        /// `Pattern`/`Parts` cache the split pattern.
        /// </summary>
        private sealed class WatchState
        {
            public int Slot;
            public int Generation;
            public string Pattern;
            public string[] Parts;
        }
        /// <summary>
        /// Generation of the rule that last fired for this subject in this slot, and when it fired.
        /// </summary>
        private struct Cooldown { public int Generation; public long At; }
        private sealed class Subject
        {
            public Cooldown[] Slots;
            public LinkedListNode<string> Node;
        }

        private readonly Dictionary<string, WatchState> states =
            new Dictionary<string, WatchState>();
        private readonly Dictionary<string, Subject> subjects =
            new Dictionary<string, Subject>();
        private readonly LinkedList<string> recent = new LinkedList<string>();
        private CustomWatch[] priorRules;
        private int nextGeneration, slotCount, sequence;

        public void Prepare(CustomWatch[] rules)
        {
            // Compared by reference, so passing the same array instance again does no work.
            if (rules == priorRules) return;
            priorRules = rules;
            // States for rule ids no longer present are dropped, which frees their slots for
            // reuse.
            foreach (var id in states.Keys.Where(id => !rules.Any(r => r != null && r.id == id)).ToArray())
                states.Remove(id);
            foreach (var rule in rules)
            {
                // Null, empty or already-known ids are skipped, and no rule past the twentieth
                // gets a slot.
                if (rule == null || string.IsNullOrEmpty(rule.id) || states.ContainsKey(rule.id) ||
                    states.Count >= 20) continue;
                // Takes the lowest free slot: with 0 and 2 in use, the new rule gets 1.
                int slot = 0; while (states.Values.Any(state => state.Slot == slot)) slot++;
                states.Add(rule.id, new WatchState { Slot = slot, Generation = ++nextGeneration });
            }
            // One past the highest slot rather than the count: slots {0, 2} give 3.
            slotCount = states.Count == 0 ? 0 : states.Values.Max(state => state.Slot) + 1;
        }

        // Expansion caches are keyed by rule id.  Splitting the wildcard
        // patterns for every creature/resource subject adds avoidable work to
        // an already bounded target set.
        public string[] Pattern(CustomWatch rule)
        {
            WatchState state;
            // A rule without a state gets a fresh split each time; nothing is cached for it.
            if (!states.TryGetValue(rule.id, out state)) return rule.pattern.Split('*');
            // Re-splits when the rule's pattern text changed since the last cache.
            if (state.Parts == null || state.Pattern != rule.pattern)
            {
                state.Pattern = rule.pattern;
                state.Parts = rule.pattern.Split('*');
            }
            return state.Parts;
        }

        private bool Accept(string ruleId, string subjectId, long now, long cooldown)
        {
            WatchState state;
            // A rule that `Prepare` never admitted, such as one past the twentieth, never fires.
            if (!states.TryGetValue(ruleId, out state)) return false;
            Subject subject;
            if (!subjects.TryGetValue(subjectId, out subject))
            {
                // At the cap, the subject checked longest ago is evicted together with all its
                // cooldowns.
                if (subjects.Count >= 8192)
                {
                    subjects.Remove(recent.First.Value);
                    recent.RemoveFirst();
                }
                subject = new Subject { Node = recent.AddLast(subjectId), Slots = new Cooldown[slotCount] };
                subjects.Add(subjectId, subject);
            }
            else if (!ReferenceEquals(subject.Node, recent.Last))
            {
                recent.Remove(subject.Node);
                recent.AddLast(subject.Node);
            }
            // Subjects created before more slots existed are grown on demand.
            if (state.Slot >= subject.Slots.Length)
                Array.Resize(ref subject.Slots, slotCount);
            // A subject may outlive a rule; its slot may then belong to a new
            // watch.  This generation bit avoids clearing any other watch.
            ref Cooldown stored = ref subject.Slots[state.Slot];
            // Example: cooldown 30000 ms, last fired at 10000 by the same generation, so it is
            // rejected at 35000 and accepted at 40000. A different generation is accepted at once.
            if (stored.Generation == state.Generation && now - stored.At < cooldown) return false;
            stored = new Cooldown { Generation = state.Generation, At = now };
            return true;
        }

        /// <summary>
        /// Case-insensitive glob in which '*' matches any run. A pattern without '*' must equal the
        /// whole value, "troll*" needs the prefix, and "*boar" needs the suffix.
        /// </summary>
        private static bool Matches(string[] parts, string value)
        {
            if (value == null) value = "";
            int start = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                // A non-empty last part after a '*' is looked up with `LastIndexOf`, so "*boar"
                // against "greydwarf_boar" finds index 10, ending at 14, the value's length.
                int found = i > 0 && i == parts.Length - 1 && parts[i].Length > 0
                    ? value.LastIndexOf(parts[i], StringComparison.OrdinalIgnoreCase)
                    : value.IndexOf(parts[i], start, StringComparison.OrdinalIgnoreCase);
                // A non-empty first part must sit at index 0; later parts must not start before
                // the end of the previous match.
                if (found < start || (i == 0 && parts[i].Length > 0 && found != 0)) return false;
                start = found + parts[i].Length;
            }
            return parts[parts.Length - 1].Length == 0 || start == value.Length;
        }

        /// <summary>
        /// `nextGeneration` and `sequence` are not reset, so generations and alert ids stay unique
        /// across clears.
        /// </summary>
        public void Clear()
        {
            states.Clear(); subjects.Clear(); recent.Clear(); priorRules = null; slotCount = 0;
        }

        public void Match(CustomWatch rule, string[] pattern, VisibilityCreature creature,
                          Observation record, float playerX, float playerZ,
                          SailingState sailing, long now, long freshnessMs,
                          List<AlertSighting> result)
        {
            // An unknown rule is added by preparing the previous rules plus this one. That array
            // becomes `priorRules`, so a later `Evaluate` with a different array drops the rule
            // again if it is absent there.
            if (!states.ContainsKey(rule.id))
                Prepare((priorRules ?? new CustomWatch[0]).Concat(new[] { rule }).ToArray());
            Match(rule, pattern, creature, record, playerX, playerZ, sailing, now,
                freshnessMs, result.Add);
        }

        /// <summary>
        /// Creatures qualify by star count and prefab pattern, with level = stars + 1. Records must
        /// be loaded, present and seen within `freshnessMs`.
        /// </summary>
        internal void Match(CustomWatch rule, string[] pattern, VisibilityCreature creature,
                          Observation record, float playerX, float playerZ,
                          SailingState sailing, long now, long freshnessMs,
                          Action<AlertSighting> emit, Func<float, bool> keepWatch = null)
        {
            string id, name, prefab; float x, y, z; int level = 1;
            if (creature != null)
            {
                if (creature.stars < rule.minStars || !Matches(pattern, creature.prefab)) return;
                id = creature.id; name = creature.name; prefab = creature.prefab;
                x = creature.x; y = creature.y; z = creature.z; level = creature.stars + 1;
            }
            else
            {
                if (record == null || record.removed || record.source != "loaded" ||
                    now - record.lastSeen > freshnessMs) return;
                // Damage and fuel compare against `rule.threshold` and skip unknown (-1) values;
                // resource rules skip any state starting with "depleted".
                bool matched = rule.kind == "baseDamage" && record.kind == "piece" && record.health >= 0f &&
                                record.health <= rule.threshold ||
                               rule.kind == "fuelLow" && record.kind == "piece" && record.fuel >= 0f &&
                                record.fuel <= rule.threshold ||
                               rule.kind == "portalDisconnected" && record.kind == "piece" && record.portal == 0 ||
                               rule.kind == "resourcePresent" && record.kind == "resource" &&
                                !(record.state ?? "").StartsWith("depleted", StringComparison.Ordinal) &&
                                Matches(pattern, record.name);
                if (!matched) return;
                id = record.id; name = record.name; prefab = record.prefab;
                x = record.x; y = record.y; z = record.z;
            }
            // Ship-anchored rules fire only while the sailing state reports a boat. Otherwise the
            // anchor is the rule's point or, by default, the player.
            if (rule.anchor == "ship" && (sailing == null || !sailing.boat)) return;
            float anchorX = rule.anchor == "point" ? rule.x :
                            rule.anchor == "ship" ? sailing.x : playerX;
            float anchorZ = rule.anchor == "point" ? rule.z :
                            rule.anchor == "ship" ? sailing.z : playerZ;
            float dxm = x - anchorX, dzm = z - anchorZ;
            // The radius is inclusive: radius 50 with an offset of (30, 40) still matches.
            if (dxm * dxm + dzm * dzm > rule.radius * rule.radius) return;
            // The cooldown is in seconds. `Accept` runs before `keepWatch`, so a sighting that
            // `keepWatch` drops still starts the cooldown.
            if (!Accept(rule.id, id, now, rule.cooldown * 1000L)) return;
            // The reported distance is measured from the player even when the rule is anchored
            // elsewhere.
            float dx = x - playerX, dz = z - playerZ;
            float distance = (float)Math.Sqrt(dx * dx + dz * dz);
            // `keepWatch` is consulted only for subjects that have a prefab.
            if (keepWatch != null && !string.IsNullOrEmpty(prefab) && !keepWatch(distance)) return;
            emit(new AlertSighting {
                Id = "watch:" + rule.id + ":" + (++sequence),
                Kind = "watch", Name = rule.name + " · " + name, Prefab = prefab,
                X = x, Y = y, Z = z, Level = level, Distance = distance
            });
        }

        /// <summary>
        /// Creature rules scan `creatures`; every other kind scans `records`. Null, disabled and
        /// invalid rules are skipped.
        /// </summary>
        public List<AlertSighting> Evaluate(CustomWatch[] rules,
                                            IEnumerable<VisibilityCreature> creatures,
                                            IEnumerable<Observation> records,
                                            float playerX, float playerZ,
                                            SailingState sailing, long now,
                                            long freshnessMs = 6000)
        {
            Prepare(rules);
            var result = new List<AlertSighting>();
            foreach (var rule in rules)
            {
                if (rule == null || !rule.enabled || !rule.Valid()) continue;
                string[] pattern = Pattern(rule);
                if (rule.kind == "creature")
                {
                    foreach (var creature in creatures)
                        Match(rule, pattern, creature, null, playerX, playerZ, sailing,
                            now, freshnessMs, result.Add);
                }
                else
                {
                    foreach (var record in records)
                        Match(rule, pattern, null, record, playerX, playerZ, sailing,
                            now, freshnessMs, result.Add);
                }
            }
            return result;
        }
    }
}
