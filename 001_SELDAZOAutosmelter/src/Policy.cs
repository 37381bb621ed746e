/*
 * Pure rules and small data structures for automating stations: prefab checks, clamped search
 * radius, due-time tests, input-versus-fuel choice, candidate ranking and a merge check for output
 * stacks. DueQueue releases values once their due time is reached, RetryBackoff spaces out
 * repeated failures, and HandoffGate tracks a single pending token with a send cadence and an
 * expiry. Grid indexes values by the 10-unit cells their radius covers. It answers nearby lookups
 * either in one capped Query or through a resumable Page cursor. Its two maps must change
 * together, so values are added and moved only through Put and removed through Remove.
 */
using System;
using System.Collections.Generic;

namespace SELDAZO.Autosmelter
{
    /// <summary>
    /// Stateless checks and arithmetic; every method depends only on its arguments and the
    /// constants below.
    /// </summary>
    internal static class Policy
    {
        internal const float Range = 10f;
        /// <summary>
        /// Seconds; Delay is the default for Due, GroundDelay the fixed wait for GroundDue.
        /// </summary>
        internal const double Delay = 5.0, GroundDelay = 2.0;

        internal static bool AllowedSlotStation(string prefab)
        {
            return prefab == "piece_FrostFoundry";
        }
        internal static bool FoodFuelStation(string prefab)
        {
            return prefab == "piece_oven";
        }
        internal static bool CookingFire(string prefab)
        {
            return prefab == "fire_pit" || prefab == "fire_pit_iron" || prefab == "hearth";
        }
        /// <summary>
        /// False when now is earlier than born, so a clock that moves backwards never makes an
        /// entry due.
        /// </summary>
        internal static bool GroundDue(double born, double now)
        {
            return now >= born && now - born >= GroundDelay;
        }
        /// <summary>
        /// NaN or infinite input falls back to Range; anything else is clamped to 1..30, so 45
        /// gives 30 and 0.2 gives 1.
        /// </summary>
        internal static float Radius(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return Range;
            return Math.Max(1f, Math.Min(30f, value));
        }
        /// <summary>
        /// Works on squared distance to avoid a square root; with the default radius 10, a squared
        /// distance of 100 is in range and 100.01 is not, and a negative value is always rejected.
        /// </summary>
        internal static bool InRange(float squaredDistance, float radius = Range)
        {
            radius = Radius(radius);
            return squaredDistance >= 0f && squaredDistance <= radius * radius;
        }
        internal static bool Due(double born, double now, double delay = Delay)
        {
            return now >= born && now - born >= delay;
        }
        /// <summary>
        /// Stack 50 into capacity 20 gives 20; a negative stack or capacity gives 0.
        /// </summary>
        internal static int Accepted(int stack, int capacity)
        {
            return Math.Max(0, Math.Min(stack, capacity));
        }
        /// <summary>
        /// Returns 1 for input, 2 for fuel, 0 for neither, checking input first; fuel needs room
        /// for one whole unit, so fuel 9.5 with max 10 gives 0.
        /// </summary>
        internal static int InputKind(
            bool inputSpace,
            bool acceptsInput,
            bool matchesFuel,
            float fuel,
            float maxFuel)
        {
            if (inputSpace && acceptsInput) return 1;
            if (matchesFuel && fuel + 1f <= maxFuel) return 2;
            return 0;
        }
        /// <summary>
        /// The long sum keeps two large counts from wrapping; before 3 plus source 2 must give
        /// exactly after 5, and any other total rejects the merge.
        /// </summary>
        internal static bool KeepMergedOutput(
            bool sourceProof,
            bool destinationProof,
            bool sameOrigin,
            bool sameItem,
            int before,
            int source,
            int after)
        {
            return sourceProof && destinationProof && sameOrigin && sameItem
                && before > 0 && source > 0 && before + (long)source == after;
        }
        /// <summary>
        /// Comparison result: partial entries sort first, then nearer ones, then the lower id, so
        /// two distinct ids never compare equal.
        /// </summary>
        internal static int Rank(bool partialA, float distanceA, int idA,
                          bool partialB, float distanceB, int idB)
        {
            if (partialA != partialB) return partialA ? -1 : 1;
            int distance = distanceA.CompareTo(distanceB);
            return distance != 0 ? distance : idA.CompareTo(idB);
        }
    }

    // Exact due-time queue. Values come out in due order, and in
    // insertion order within one due time.
    internal sealed class DueQueue<T>
    {
        /// <summary>
        /// Keyed by the exact double due time, so only bit-identical times share a queue; empty
        /// queues are removed, so the first key always has a value while Count is above zero.
        /// </summary>
        readonly SortedDictionary<double, Queue<T>> entries =
            new SortedDictionary<double, Queue<T>>();

        internal int Count { get; private set; }

        internal void Enqueue(T value, double due)
        {
            Queue<T> queue;
            if (!entries.TryGetValue(due, out queue))
            {
                queue = new Queue<T>();
                entries.Add(due, queue);
            }
            queue.Enqueue(value);
            Count++;
        }

        /// <summary>
        /// Looks only at the earliest due time and hands out at most one value per call; callers
        /// loop to drain everything that is due.
        /// </summary>
        internal bool TryTake(double now, out T value)
        {
            value = default(T);
            if (Count == 0) return false;

            double due;
            Queue<T> queue;
            // The first entry of a SortedDictionary enumeration is its smallest key, which is the
            // earliest due time.
            using (SortedDictionary<double, Queue<T>>.Enumerator
                   it = entries.GetEnumerator())
            {
                it.MoveNext();
                due = it.Current.Key;
                queue = it.Current.Value;
            }
            if (due > now) return false;

            value = queue.Dequeue();
            Count--;
            // Dropping the emptied queue keeps the first-key-is-nonempty rule that the lookup
            // above relies on.
            if (queue.Count == 0) entries.Remove(due);
            return true;
        }

        internal void Clear()
        {
            entries.Clear();
            Count = 0;
        }
    }

    // Exponential retry bookkeeping. Failed cross-player delivery must not
    // retry every micro-frame or lock on forever after a permanent failure.
    internal sealed class RetryBackoff
    {
        int failures;
        /// <summary>
        /// Starts at 0, so a fresh or reset instance is due at once for any non-negative time.
        /// </summary>
        internal double Next;

        internal bool Due(double now) { return now >= Next; }
        internal void Fail(double now)
        {
            // Failures are capped at 3, so successive waits are 2, 4, 8, 8… seconds.
            failures = Math.Min(3, failures + 1);
            Next = now + (1 << failures);
        }
        internal void Reset()
        {
            failures = 0;
            Next = 0;
        }
    }

    internal sealed class HandoffGate
    {
        /// <summary>
        /// An empty token means no handoff is pending; Expired and CanSend both return false in
        /// that state.
        /// </summary>
        internal string Token = "";
        internal long From;
        internal double Deadline, NextSend;

        /// <summary>
        /// The handoff expires 8 seconds after it begins, and NextSend equal to now allows the
        /// first send at once.
        /// </summary>
        internal void Begin(string token, long from, double now)
        {
            Token = token;
            From = from;
            Deadline = now + 8.0;
            NextSend = now;
        }
        internal bool Expired(double now)
        {
            return Token != "" && now >= Deadline;
        }
        internal bool CanSend(double now)
        {
            return Token != "" && now >= NextSend && !Expired(now);
        }
        /// <summary>
        /// Spaces resends 2 seconds apart until the deadline.
        /// </summary>
        internal void Sent(double now)
        {
            NextSend = now + 2.0;
        }
        /// <summary>
        /// Matches plus the expiry check; Matches alone ignores the deadline.
        /// </summary>
        internal bool Accept(bool owner, long self, long recipient,
                             string token, string expectedHash, string actualHash,
                             double now)
        {
            return !Expired(now)
                && Matches(owner, self, recipient, token, expectedHash, actualHash);
        }
        /// <summary>
        /// Requires this side to be the owner and the named recipient, with a nonzero id, the
        /// pending token, and a non-empty expected hash equal to the actual one.
        /// </summary>
        internal bool Matches(bool owner, long self, long recipient,
                              string token, string expectedHash, string actualHash)
        {
            return owner && self != 0 && recipient == self
                && Token != "" && token == Token
                && expectedHash != "" && expectedHash == actualHash;
        }
        internal void Clear()
        {
            Token = "";
            From = 0;
            Deadline = 0;
            NextSend = 0;
        }

        // A grant is valid only on the exact current owner.  Keep
        // this as a total predicate so stale/offline grants cannot be
        // confused with a barrier-bearing revoked transfer.
        internal static bool GrantReady(
            bool owner, long self, long recipient,
            int grantOwnerRevision, int ownerRevision,
            long barrier, uint revision,
            string token, string expectedHash, string actualHash)
        {
            // The barrier must be positive and fit in a uint. The revision must have reached it,
            // and the hash is compared only when the revision equals the barrier. With barrier 5,
            // revision 5 needs matching hashes, revision 6 does not, and revision 4 fails.
            return owner && self != 0L && recipient == self
                && grantOwnerRevision == ownerRevision
                && barrier > 0L && barrier <= (long)uint.MaxValue
                && revision >= unchecked((uint)barrier) && !string.IsNullOrEmpty(token)
                && !string.IsNullOrEmpty(expectedHash)
                && (revision > unchecked((uint)barrier) || expectedHash == actualHash);
        }
    }

    // Cell-based nearby discovery. A query visits only cells covering
    // the requested region instead of every station in the world. Each
    // cell remembers its exact node, so add/remove/move is O(cells
    // crossed), independent of population.
    internal sealed class Grid<T> where T : class
    {
        internal struct Cell : IEquatable<Cell>
        {
            internal int X, Z;
            internal Cell(int x, int z) { X = x; Z = z; }
            public bool Equals(Cell o) { return X == o.X && Z == o.Z; }
            public override bool Equals(object o)
            {
                return o is Cell && Equals((Cell)o);
            }
            public override int GetHashCode()
            {
                // Combines both coordinates so cells that differ in either one usually get
                // different hashes.
                unchecked { return X * 397 ^ Z; }
            }
        }

        /// <summary>
        /// The linked list keeps a stable order for paging, and the node map lets a value be
        /// unlinked without a list scan.
        /// </summary>
        sealed class Bucket
        {
            internal readonly LinkedList<T> Values = new LinkedList<T>();
            internal readonly Dictionary<T, LinkedListNode<T>> Nodes =
                new Dictionary<T, LinkedListNode<T>>();
        }

        /// <summary>
        /// Holds Page's position between calls: the current cell, the cell bounds it was started
        /// for, the next node to read, and how many full sweeps have finished.
        /// </summary>
        internal sealed class Cursor
        {
            internal int X, Z, X0, X1, Z0, Z1;
            internal bool Started;
            internal LinkedListNode<T> Next;
            internal int Visits;
        }

        const float CellSize = 10f;
        readonly Dictionary<Cell, Bucket> cells = new Dictionary<Cell, Bucket>();
        /// <summary>
        /// For each value, the cells it occupies, in the x-outer, z-inner order Put builds them;
        /// Remove walks this list.
        /// </summary>
        readonly Dictionary<T, List<Cell>> locations = new Dictionary<T, List<Cell>>();

        /// <summary>
        /// Floor rather than truncation, so -0.5 maps to cell -1 and 9.9 to cell 0.
        /// </summary>
        static int At(float n) { return (int)Math.Floor(n / CellSize); }

        /// <summary>
        /// Covers the square bounding box of the radius: x 15 with radius 10 spans At(5)=0 to
        /// At(25)=2, so three columns.
        /// </summary>
        internal void Put(T value, float x, float z, float radius)
        {
            int x0 = At(x - radius);
            int x1 = At(x + radius);
            int z0 = At(z - radius);
            int z1 = At(z + radius);

            // When the value already covers exactly the same cell range,
            // leave its buckets untouched instead of re-inserting it.
            List<Cell> old;
            // Since paths are built x-major, equal count plus matching first and last cells means
            // the same rectangle.
            if (locations.TryGetValue(value, out old) &&
                old.Count == (x1 - x0 + 1) * (z1 - z0 + 1))
            {
                if (old[0].Equals(new Cell(x0, z0)) &&
                    old[old.Count - 1].Equals(new Cell(x1, z1)))
                    return;
            }

            Remove(value);
            var path = new List<Cell>();
            for (int cx = x0; cx <= x1; cx++)
            {
                for (int cz = z0; cz <= z1; cz++)
                {
                    var cell = new Cell(cx, cz);
                    Bucket bucket;
                    if (!cells.TryGetValue(cell, out bucket))
                    {
                        bucket = new Bucket();
                        cells.Add(cell, bucket);
                    }
                    // Remove above ensures the value is absent from every bucket, so
                    // Dictionary.Add does not meet a duplicate key.
                    bucket.Nodes.Add(value, bucket.Values.AddLast(value));
                    path.Add(cell);
                }
            }
            locations.Add(value, path);
        }

        internal void Remove(T value)
        {
            List<Cell> path;
            if (!locations.TryGetValue(value, out path)) return;
            foreach (Cell cell in path)
            {
                // Relies on the invariant that every cell in a stored path still has its bucket.
                Bucket bucket = cells[cell];
                bucket.Values.Remove(bucket.Nodes[value]);
                bucket.Nodes.Remove(value);
                // Empty buckets are dropped so the cell map holds only occupied cells.
                if (bucket.Nodes.Count == 0) cells.Remove(cell);
            }
            locations.Remove(value);
        }

        // Returns false when radius and local density still exceed the
        // work budget; callers then use bounded paged discovery rather
        // than scanning every station in the world.
        internal bool Query(float x, float z, float radius,
                            HashSet<T> result, int limit)
        {
            // The HashSet removes duplicates of values that span several cells, so the limit
            // counts distinct values.
            result.Clear();
            for (int cx = At(x - radius); cx <= At(x + radius); cx++)
                for (int cz = At(z - radius); cz <= At(z + radius); cz++)
                {
                    Bucket bucket;
                    if (!cells.TryGetValue(new Cell(cx, cz), out bucket)) continue;
                    foreach (T value in bucket.Values)
                    {
                        result.Add(value);
                        // With limit 2, the third distinct value clears the set and returns false;
                        // no partial result is kept.
                        if (result.Count <= limit) continue;
                        result.Clear();
                        return false;
                    }
                }
            return true;
        }

        // Always visits a bounded number of cells and returns only
        // matches touched by this page. Dense cells resume via the
        // caller's bounded linked-list cursor instead of requiring any
        // global rebuild or unbounded intermediate result set.
        internal void Page(float x, float z, float radius, Cursor cursor,
                           HashSet<T> result, int limit)
        {
            result.Clear();
            int x0 = At(x - radius), x1 = At(x + radius);
            int z0 = At(z - radius), z1 = At(z + radius);
            // Any change in the cell bounds restarts the sweep from the lower corner.
            if (!cursor.Started || cursor.X0 != x0 || cursor.X1 != x1 ||
                cursor.Z0 != z0 || cursor.Z1 != z1)
            {
                cursor.Started = true;
                cursor.X0 = x0; cursor.X1 = x1;
                cursor.Z0 = z0; cursor.Z1 = z1;
                cursor.X = x0; cursor.Z = z0;
                cursor.Next = null;
                cursor.Visits = 0;
            }
            // The budget is one visit per covered cell, so a single call never passes through more
            // than one full sweep.
            int toVisit = (x1 - x0 + 1) * (z1 - z0 + 1);
            while (toVisit-- > 0 && result.Count < limit)
            {
                Bucket bucket;
                if (cells.TryGetValue(new Cell(cursor.X, cursor.Z), out bucket))
                {
                    // A saved node is reused only while it still belongs to this bucket's list; a
                    // node that was removed has no list, so reading restarts from the bucket's
                    // head.
                    LinkedListNode<T> node =
                        cursor.Next != null && cursor.Next.List == bucket.Values
                            ? cursor.Next
                            : bucket.Values.First;
                    while (node != null && result.Count < limit)
                    {
                        result.Add(node.Value);
                        node = node.Next;
                    }
                    cursor.Next = node;
                    // Stops on the same cell so the next call continues from the remaining node.
                    if (node != null) return;
                }
                cursor.Next = null;
                if (++cursor.Z <= z1) continue;
                cursor.Z = z0;
                if (++cursor.X <= x1) continue;
                cursor.X = x0;
                // Wrapping past the last cell counts a completed sweep and ends the page, even if
                // the limit was not reached.
                cursor.Visits++;
                return;
            }
        }

        internal void Clear()
        {
            // Cursors held by callers are not reset; a saved node from a cleared bucket fails the
            // list check in Page.
            cells.Clear();
            locations.Clear();
        }
    }
}
