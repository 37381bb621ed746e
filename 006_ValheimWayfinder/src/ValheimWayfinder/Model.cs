/*
 * TrackingPlan turns a preset, or a custom flag set, into tracking groups and uses them to filter
 * records, world changes and watches by kind. CoalescingWorker runs keyed actions on one
 * background thread. Enqueuing a key that is already pending replaces its action but keeps its
 * place in line. For shutdown, PrepareForShutdown narrows the queue to "save:" keys, and
 * StopAndWait lets the thread exit once the queue is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace ValheimWayfinder {
    // Asynchronous captures must not perform native object access unless this
    // exact bounded plan still includes their detection and persistence class.
    public sealed class TrackingPlan{
        public TrackingPreset Preset{get;}
        public TrackingGroup Groups{get;}
        public TrackingPlan(TrackingPreset preset,TrackingGroup custom=TrackingGroup.None){Preset=preset;switch(preset){
            case TrackingPreset.OreOnly:Groups=TrackingGroup.Ore;break;
            case TrackingPreset.Creatures:Groups=TrackingGroup.Creatures|TrackingGroup.Spawners;break;
            case TrackingPreset.Sailing:Groups=TrackingGroup.Boats|TrackingGroup.Crew;break;
            case TrackingPreset.Building:Groups=TrackingGroup.Buildings;break;
            case TrackingPreset.Fishing:Groups=TrackingGroup.Fish;break;
            case TrackingPreset.Exploration:Groups=TrackingGroup.Locations|TrackingGroup.Terrain;break;
            case TrackingPreset.All:Groups=TrackingGroup.All;break;
            // Masking with All drops any custom bits outside the known groups.
            case TrackingPreset.Custom:Groups=custom&TrackingGroup.All;break;
            default:Groups=TrackingGroup.None;break;
        }}
        /// <summary>
        /// Every bit of group must be present, so Has(TrackingGroup.None) is true for any plan.
        /// </summary>
        public bool Has(TrackingGroup group)=>(Groups&group)==group;
        public bool HasRecords=>(Groups&(TrackingGroup.Ore|TrackingGroup.Buildings|TrackingGroup.Boats|TrackingGroup.Fish|TrackingGroup.Graves|TrackingGroup.Locations|TrackingGroup.Spawners))!=0;
        public bool HasAlerts=>(Groups&(TrackingGroup.Ore|TrackingGroup.Creatures|TrackingGroup.Buildings|TrackingGroup.Boats))!=0;
        public bool AllowsKind(string kind)=>kind switch{
            "resource"=>Has(TrackingGroup.Ore),"piece"=>Has(TrackingGroup.Buildings),"boat"=>Has(TrackingGroup.Boats),"fish"=>Has(TrackingGroup.Fish),
            "grave"=>Has(TrackingGroup.Graves),"dungeon"=>Has(TrackingGroup.Locations),"spawner"=>Has(TrackingGroup.Spawners),_=>false};
        public List<Observation> SelectRecords(IEnumerable<Observation> records)=>records.Where(r=>AllowsKind(r.kind)).ToList();
        /// <summary>
        /// A change passes only when its subject is a stored record whose kind the plan allows;
        /// changes with a null or unknown subject are dropped.
        /// </summary>
        public List<WorldChange> SelectChanges(IEnumerable<WorldChange> changes,IReadOnlyDictionary<string,Observation> records)=>changes.Where(c=>c.subjectId!=null&&records.TryGetValue(c.subjectId,out var r)&&AllowsKind(r.kind)).ToList();
        /// <summary>
        /// The base damage, low fuel and disconnected portal watch kinds all depend on the
        /// Buildings group; any other kind is excluded.
        /// </summary>
        public CustomWatch[] SelectWatches(IEnumerable<CustomWatch> watches)=>watches.Where(w=>w.kind=="creature"?Has(TrackingGroup.Creatures):w.kind=="resourcePresent"?Has(TrackingGroup.Ore):(w.kind=="baseDamage"||w.kind=="fuelLow"||w.kind=="portalDisconnected")&&Has(TrackingGroup.Buildings)).ToArray();
    }
    // Exactly one compacting worker avoids per-frame threads. New work supersedes
    // older work with the same key, so only the latest state reaches disk/export.
    public sealed class CoalescingWorker : IDisposable {
        private readonly object mutex = new object();
        /// <summary>
        /// pending holds the latest action for each key, and order lists each key once in arrival
        /// order, so a replaced key keeps its original position.
        /// </summary>
        private readonly Dictionary<string, WorkItem> pending = new Dictionary<string, WorkItem>();
        private readonly Queue<string> order = new Queue<string>();
        private readonly System.Threading.AutoResetEvent signal = new System.Threading.AutoResetEvent(false);
        private readonly System.Threading.Thread thread;
        private readonly Action<Exception> failed;
        private bool stopping;
        private bool checkpointsOnly;
        /// <summary>
        /// Set while an item runs outside the lock, so PendingCount still counts it after it has
        /// left pending.
        /// </summary>
        private bool working;
        private long peakWait;
        private long peakRun;
        private int accepted;
        private int replaced;
        private int rejected;
        private int peakQueue;

        public string TakeMetrics(){
            lock(mutex){
                string text=string.Format(System.Globalization.CultureInfo.InvariantCulture,"worker peak queue {0}, wait {1:0.###} ms, run {2:0.###} ms, coalesced {3}, rejected {4}, accepted {5}",
                    peakQueue,peakWait*1000d/System.Diagnostics.Stopwatch.Frequency,peakRun*1000d/System.Diagnostics.Stopwatch.Frequency,replaced,rejected,accepted);
                peakWait=peakRun=0;peakQueue=accepted=replaced=rejected=0;return text;
            }
        }
        public int PendingCount { get { lock (mutex) return pending.Count + (working ? 1 : 0); } }

        public CoalescingWorker(Action<Exception> failed) {
            this.failed = failed;
            thread = new System.Threading.Thread(Run) { IsBackground = true, Name = "Wayfinder encoding and saves", Priority = System.Threading.ThreadPriority.BelowNormal };
            thread.Start();
        }

        public bool Enqueue(string key, Action action) {
            lock (mutex) {
                bool coalescing = pending.ContainsKey(key);
                // After stopping, nothing is accepted. During shutdown, only keys starting with
                // "save:" pass. Otherwise a new key is refused once 12 are pending, but replacing
                // a pending key is always allowed: with 12 pending, re-enqueuing one of them
                // succeeds and counts as replaced.
                if (stopping || (checkpointsOnly ? !key.StartsWith("save:",StringComparison.Ordinal) : !coalescing && pending.Count >= 12)) { rejected++;return false; }
                if (!coalescing) order.Enqueue(key); else replaced++;
                accepted++;
                pending[key] = new WorkItem { Run = action, QueuedAt = System.Diagnostics.Stopwatch.GetTimestamp() };
                peakQueue=Math.Max(peakQueue,pending.Count);
            }
            // A signal set while the worker is busy stays set, so its next WaitOne returns at once
            // and the new item is not missed.
            signal.Set();
            return true;
        }

        private void Run() {
            while (true) {
                WorkItem item = null;
                long started=0;
                lock (mutex) {
                    // Queued items are drained before stopping is honored, so the thread exits
                    // only when order is empty.
                    if (order.Count > 0) {
                        string key = order.Dequeue();
                        item = pending[key]; pending.Remove(key); working=true;
                        started=System.Diagnostics.Stopwatch.GetTimestamp();
                        // The wait is measured from the most recent replacement's QueuedAt, not
                        // from when the key first entered the queue.
                        peakWait=Math.Max(peakWait,started-item.QueuedAt);
                    } else if (stopping) break;
                }
                if (item == null) { signal.WaitOne(); continue; }
                // Exceptions from an action are passed to failed, and the loop continues with the
                // next item.
                try { item.Run(); } catch (Exception error) { failed?.Invoke(error); }
                finally{ lock(mutex){working=false;peakRun=Math.Max(peakRun,System.Diagnostics.Stopwatch.GetTimestamp()-started);} }
            }
        }

        public void PrepareForShutdown() {
            lock (mutex) {
                checkpointsOnly = true;
                // Rotates through the queue exactly once, keeping "save:" keys in their order and
                // removing every other key from both order and pending.
                for (int remaining = order.Count; remaining-- > 0;) {
                    string key = order.Dequeue();
                    if (key.StartsWith("save:", StringComparison.Ordinal)) order.Enqueue(key);
                    else pending.Remove(key);
                }
            }
        }
        // Let only the authoritative shutdown checkpoint finish; unfinished
        // periodic compaction cannot block the game's exit.
        public bool StopAndWait(int timeoutMilliseconds) { Dispose(); return thread.Join(timeoutMilliseconds); }
        public void Dispose() { lock (mutex) stopping = true; signal.Set(); }
        private sealed class WorkItem { public Action Run; public long QueuedAt; }
    }
}
