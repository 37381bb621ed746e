/*
 * Stores ore resource marks keyed by id and also indexed by 1×1 floor cells, so positional lookups
 * scan only the 3×3 cells around a point and accept marks within 0.25 units horizontally. Ids
 * starting with "zdo:" count as stable game ids; other ids are reports, with an id built from the
 * mineral and coordinates when none is given. Set and SetBatch validate their input, then Apply
 * replaces or adds the mark through Remove and Add, which keep DepletedCount and the count of
 * unstable marks with a height in step with both indexes. LegacyMatches rebinds such unstable
 * marks to observed stable objects, and ScanGate decides when a periodic check is due again.
 */
using System;
using System.Linq;
namespace ValheimWayfinder {
    public sealed class ResourceMarks {
        /// <summary>
        /// Maintained by Add and Remove; the positional IsDepleted returns false at once when it is
        /// zero.
        /// </summary>
        public int DepletedCount { get; private set; }
        private readonly System.Collections.Generic.Dictionary<string, ResourceMark> marks =
            new System.Collections.Generic.Dictionary<string, ResourceMark>();
        // Mining a vein makes Valheim delete the old object before its depleted
        // child appears.  A nearby vein can occupy the same old coordinate cell,
        // so never transfer a height from "any mark in this cell".  The height is
        // adopted only when the official depleted observation's mineral also
        // matches.
        private int unresolvedWithHeight;
        private readonly System.Collections.Generic.Dictionary<(int, int), System.Collections.Generic.List<ResourceMark>> cells =
            new System.Collections.Generic.Dictionary<(int, int), System.Collections.Generic.List<ResourceMark>>();
        /// <summary>
        /// Uses Floor rather than truncation, so x = -0.5 falls in cell -1 and x = 0.5 in cell 0.
        /// </summary>
        private static (int, int) Cell(float x, float z) => ((int)Math.Floor(x), (int)Math.Floor(z));
        public static bool Stable(string id) => id != null && id.StartsWith("zdo:", StringComparison.Ordinal);
        /// <summary>
        /// Returns the single unmined nearby mark with the same mineral whose height, when both
        /// heights are known, is within 0.25; two differing stable ids never match. If more than
        /// one mark qualifies, it returns null, or throws when rejectAmbiguous is set.
        /// </summary>
        private ResourceMark UniqueNeighbor(string id, string prefab, float x, float z, float? y, bool rejectAmbiguous = false) {
            string kind = Mineral(prefab);
            ResourceMark result = null;
            foreach (var row in Nearby(x, z)) {
                if (row.mined) continue;
                if (Stable(id) && Stable(row.id) && row.id != id) continue;
                if (Mineral(row.prefab) != kind || (y.HasValue && row.hasY && Math.Abs(y.Value - row.y) > 0.25f)) continue;
                if (result != null) {
                    if (rejectAmbiguous) throw new InvalidOperationException("Choose the deposit by its game ID; its coordinates match multiple deposits.");
                    return null;
                }
                result = row;
            }
            return result;
        }
        /// <summary>
        /// Prefixes are compared after lowercasing; a null or unrecognised prefab gives null, which
        /// Validate rejects.
        /// </summary>
        public static string Mineral(string prefab) {
            prefab=(prefab??"").ToLowerInvariant();
            if(prefab.StartsWith("minerock_copper")||prefab.StartsWith("rock4_copper")) return "Copper";
            if(prefab.StartsWith("silvervein")||prefab.StartsWith("minerock_silver")) return "Silver";
            if(prefab.StartsWith("minerock_tin")) return "Tin";
            if(prefab.StartsWith("minerock_obsidian")) return "Obsidian";
            if(prefab.StartsWith("minerock_iron")||prefab.StartsWith("muddyscrappile")) return "Iron scrap";
            if(prefab.StartsWith("minerock_meteorite")||prefab.StartsWith("flametal")) return "Flametal";
            return null;
        }
        private System.Collections.Generic.IEnumerable<ResourceMark> Nearby(float x, float z) {
            int cx=(int)Math.Floor(x), cz=(int)Math.Floor(z);
            // The match radius is 0.25 (0.0625 squared), smaller than a cell, so any qualifying
            // mark lies in one of these nine cells.
            for(int dx=-1;dx<=1;dx++) for(int dz=-1;dz<=1;dz++) if(cells.TryGetValue((cx+dx,cz+dz),out var bucket)) foreach(var mark in bucket){
                double ox=mark.x-x,oz=mark.z-z; if(ox*ox+oz*oz<=.0625) yield return mark;
            }
        }
        public bool IsDepleted(string id) => id != null && marks.TryGetValue(id, out var row) && row.depleted;
        public bool IsDepleted(float x, float z) => DepletedCount > 0 && Nearby(x, z).Any(r => r.depleted && !r.mined);
        public bool IsDepleted(string id, string prefab, float x, float z, float? y = null) {
            // An exact id match decides the result, even when that mark is not depleted; a null id
            // is looked up as "".
            if (marks.TryGetValue(id ?? "", out var exact)) return exact.depleted;
            // The position fallback is used only for unstable ids, and only when exactly one mark
            // matches.
            if (!Stable(id) && DepletedCount > 0) return UniqueNeighbor(id, prefab, x, z, y)?.depleted ?? false;
            return false;
        }
        internal static bool SameLocation(float x, float y, float z, float otherX, float otherY, float otherZ) {
            double dx = x - otherX, dy = y - otherY, dz = z - otherZ;
            return dx * dx + dy * dy + dz * dz <= .0625;
        }
        /// <summary>
        /// Resolves a report to its stored id. A stable id gives null, and a stored id is returned
        /// unchanged. Otherwise it looks for one unstable mark with exactly equal x and z, the same
        /// height state and height, and the same mineral, and throws if two match.
        /// </summary>
        internal string StoredDescriptor(ResourceMark input) {
            if (Stable(input.id)) return null;
            if (input.id != null && marks.ContainsKey(input.id)) return input.id;
            string match = null;
            foreach (var row in Nearby(input.x, input.z)) {
                if (Stable(row.id) || row.x != input.x || row.z != input.z || row.hasY != input.hasY) continue;
                if (row.hasY && row.y != input.y) continue;
                if (Mineral(row.prefab) != Mineral(input.prefab)) continue;
                if (match != null) throw new InvalidOperationException("Choose a specific saved resource report.");
                match = row.id;
            }
            return match;
        }
        /// <summary>
        /// Null when no unstable mark has a height, since only such marks can be rebound.
        /// </summary>
        internal LegacyMatches StartMatching()=> unresolvedWithHeight <= 0 ? null : new LegacyMatches(this);
        internal sealed class LegacyMatches {
            private readonly ResourceMarks owner;
            private readonly System.Collections.Generic.Dictionary<ResourceMark,Observation> candidates=new System.Collections.Generic.Dictionary<ResourceMark,Observation>();
            public LegacyMatches(ResourceMarks owner){this.owner=owner;}
            // A static save starts off-screen and can sample the entire world.
            // Use those samples only to adopt rows missing from a migrated reference
            // sheet, at most 64 per pass, instead of retaining every placed object.
            public void Observe(Observation sample,bool live){
                if(sample.kind!="resource"||!ResourceMarks.Stable(sample.id))return;
                ResourceMark soleMatch=null;bool ambiguous=false;
                foreach(var row in owner.Nearby(sample.x,sample.z)){
                    if(row.hasY&&!ResourceMarks.SameLocation(row.x,row.y,row.z,sample.x,sample.y,sample.z))continue;
                    if(Mineral(row.prefab)!=Mineral(sample.prefab))continue;
                    // Once a second row matches, the earlier match and every later row are stored
                    // with a null candidate, which blocks them for the rest of the pass even if a
                    // later sample looks unique.
                    if(soleMatch!=null){candidates[soleMatch]=null;ambiguous=true;}
                    if(ambiguous)candidates[row]=null;
                    soleMatch=row;
                }
                // Only an unambiguous, unstable mark that has a height can be adopted.
                if(ambiguous||soleMatch==null||!soleMatch.hasY||ResourceMarks.Stable(soleMatch.id))return;
                // A different stable id seen for an already paired mark cancels the pairing; a
                // repeat sighting of the same id leaves it. New pairings come only from live
                // samples.
                if(candidates.TryGetValue(soleMatch,out var matched)){if(matched!=null&&matched.id!=sample.id)candidates[soleMatch]=null;}
                else if(live)candidates.Add(soleMatch,sample);
            }
            public bool HasCandidate=>candidates.Any(row=>row.Value!=null);
            public System.Collections.Generic.IEnumerable<bool> BindStepwise(){
                int done=0;
                foreach(var pair in candidates){
                    var old=pair.Key;var matched=pair.Value;
                    // Skips blocked entries, marks that were replaced or removed since being
                    // observed (the ReferenceEquals check), and targets whose stable id is already
                    // stored.
                    if(matched==null||!owner.marks.TryGetValue(old.id,out var current)||!ReferenceEquals(old,current)||owner.marks.ContainsKey(matched.id)){yield return false;continue;}
                    // Same cell, but one quota slot each: a migration can never
                    // double the mark count or displace part of the old set.
                    owner.Remove(old);
                    // The new mark takes its id, position and height from the observed object but
                    // keeps the old depleted state.
                    owner.Add(new ResourceMark{id=matched.id,prefab=matched.prefab,x=matched.x,y=matched.y,z=matched.z,hasY=true,depleted=old.depleted});
                    yield return true;
                    // At most 64 marks are rebound per pass; skipped entries yield false and do
                    // not count toward the limit.
                    if(++done==64)break;
                }
            }
        }
        public static void Validate(ResourceMark input) {
            // A height, when present, must be finite and within ±10500; the prefab must name a
            // known mineral and be at most 180 characters; an id, if given, must be at most 220
            // characters.
            if (input == null || (input.hasY &&
                (float.IsNaN(input.y) || float.IsInfinity(input.y) || Math.Abs(input.y) > 10500f)) ||
                !VisibilityBook.Point(input.x, input.z) || Mineral(input.prefab) == null ||
                input.prefab.Length > 180 || (input.id != null && input.id.Length > 220))
                throw new InvalidOperationException("A known mineral and valid resource coordinates are required.");
            // A mined mark must carry a stable id, a height and the depleted flag.
            if(input.mined&&(!Stable(input.id)||!input.hasY||!input.depleted))throw new InvalidOperationException("A confirmed mining observation needs the depleted object's network ID and location.");
        }
        internal bool ConfirmMined(ResourceMark mark) {
            // Only a mined mark whose id is not already stored is considered.
            if(!mark.mined||marks.ContainsKey(mark.id))return false;
            // A mineral descriptor occupies the object's old location long enough
            // for this native/peer observation to arrive.  Absorb that transport
            // lag.
            if(Nearby(mark.x,mark.z).Any(r=>!Stable(r.id)&&Mineral(r.prefab)==Mineral(mark.prefab)&&(!r.hasY||SameLocation(r.x,r.y,r.z,mark.x,mark.y,mark.z))))return false;
            return Set(mark);
        }
        public bool[] SetBatch(ResourceMark[] input,bool legacyLocationEdit=false){
            if(input==null||input.Length<1||input.Length>64)throw new InvalidOperationException("Choose between 1 and 64 reports.");
            foreach(var row in input)Validate(row);
            // Each applied change is recorded as the new mark paired with the mark it replaced, or
            // null, in application order.
            var journal=new System.Collections.Generic.List<(ResourceMark After,ResourceMark Before)>(input.Length);
            var changed=new bool[input.Length];
            try{
                for(int i=0;i<input.Length;i++)changed[i]=Apply(input[i],journal,legacyLocationEdit);
            }catch{
                // The payload is untrusted and can contain a bad entry after earlier
                // valid changes.  Restore the replay snapshot exactly.
                for(int i=journal.Count-1;i>=0;i--){Remove(journal[i].After);if(journal[i].Before!=null)Add(journal[i].Before);}
                throw;
            }return changed;
        }
        public bool Set(ResourceMark input) { Validate(input); return Apply(input, null, false); }
        private bool Apply(ResourceMark input,System.Collections.Generic.List<(ResourceMark After,ResourceMark Before)> journal,bool legacyLocationEdit) {
            var mark = input.Copy();
            // For example, copper at x = 1.5, z = 2 with no height gets the id
            // "resource-report:Copper:1.5:2"; the "R" format round-trips floats, so distinct
            // coordinates give distinct ids.
            if (string.IsNullOrEmpty(mark.id))
                mark.id = $"resource-report:{Mineral(mark.prefab)}:{mark.x.ToString("R",System.Globalization.CultureInfo.InvariantCulture)}:{mark.z.ToString("R",System.Globalization.CultureInfo.InvariantCulture)}{(mark.hasY?":"+mark.y.ToString("R",System.Globalization.CultureInfo.InvariantCulture):"")}";
            marks.TryGetValue(mark.id, out var old);
            // The neighbor search runs only in batches and throws when ambiguous, which rolls back
            // the whole batch; the neighbor is treated as the mark being replaced only for legacy
            // location edits.
            if (old == null && journal!=null && !Stable(mark.id)) {
                var neighbor = UniqueNeighbor(mark.id, mark.prefab, mark.x, mark.z, mark.hasY?mark.y:(float?)null, true);
                if (legacyLocationEdit) old = neighbor;
            }
            // A pinned deposit has a stable game identity.  A nearby old mark with
            // the same mineral can transfer its height (Valheim deletes the old
            // object immediately after mining, before the depleted child client-
            // sends a height), but never rewrite the deposit's own declared
            // height.  This keeps existing shared surveys visible as a sync
            // fallback.
            if(!mark.hasY&&old!=null&&old.hasY){mark.hasY=true;mark.y=old.y;}
            // An edit of a stable mark keeps that mark's stable id, even when the input carries an
            // unstable one.
            if(old!=null&&Stable(old.id)&&!Stable(mark.id))mark.id=old.id;
            // An identical mark returns false without touching the indexes or the journal.
            if(old!=null&&old.id==mark.id&&old.prefab==mark.prefab&&old.x==mark.x&&old.z==mark.z&&old.hasY==mark.hasY&&(!mark.hasY||old.y==mark.y)&&old.depleted==mark.depleted&&old.mined==mark.mined)return false;
            // The 20,000 limit applies only to new marks; a replacement never raises the count.
            if(old==null&&marks.Count>=20000)throw new InvalidOperationException("The saved resource-report limit is 20,000.");
            if(old!=null)Remove(old);
            Add(mark);journal?.Add((mark,old));return true;
        }
        private void Remove(ResourceMark row) {
            marks.Remove(row.id);
            // Empty cell buckets are removed, so the cells dictionary holds only occupied cells.
            var key=Cell(row.x,row.z);cells[key].Remove(row);if(cells[key].Count==0)cells.Remove(key);
            if(row.depleted)DepletedCount--;
            if(row.hasY&&!Stable(row.id))unresolvedWithHeight--;
        }
        private void Add(ResourceMark row) {
            marks[row.id]=row;
            var key=Cell(row.x,row.z);
            if(!cells.TryGetValue(key,out var bucket))cells[key]=bucket=new System.Collections.Generic.List<ResourceMark>();
            bucket.Add(row);
            if(row.depleted)DepletedCount++;
            if(row.hasY&&!Stable(row.id))unresolvedWithHeight++;
        }
        /// <summary>
        /// Export returns copies, while References returns the stored instances themselves.
        /// </summary>
        public System.Collections.Generic.List<ResourceMark> Export() => marks.Values.Select(r => r.Copy()).ToList();
        public ResourceMark[] References()=>marks.Values.ToArray();
    }
    public sealed class ScanGate {
        private bool completed; private double at; private float x,z;
        /// <summary>
        /// The first call is always due. After that, nothing is due until minimum has passed; then
        /// a check is due once interval has passed or the position has moved at least distance, and
        /// distance ≤ 0 turns off the movement trigger. For example, with minimum 1, interval 10
        /// and distance 20, at age 5 a 25-unit move is due but a 10-unit move is not.
        /// </summary>
        public bool Due(double now, float nextX, float nextZ, double interval, double minimum, double distance) {
            if (!completed) return true; double age=now-at; if(age<minimum)return false;
            double dx=nextX-x,dz=nextZ-z;
            return age>=interval||(distance>0&&dx*dx+dz*dz>=distance*distance);
        }
        // Complete only when the check really ran. Returning to the menu or
        // otherwise invalidating the asynchronous work must let the next
        // eligible frame try again.
        public void Complete(double now,float nextX,float nextZ){completed=true;at=now;x=nextX;z=nextZ;}
    }
}
