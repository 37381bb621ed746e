/*
 * Runs coroutine-style jobs cooperatively, advancing one step of one job at a time until a
 * per-call time or step budget runs out. Each job keeps a stack of enumerators: a step that yields
 * an IEnumerator pushes it, and that nested enumerator runs to completion before its parent
 * resumes. A job that still has steps goes to the back of the queue, so jobs interleave
 * round-robin. Each step's duration is added to its tracking group's total and to the peak values,
 * which TakeGroupMetrics and ResetMetrics read and clear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
namespace ValheimWayfinder {
    public sealed class FrameWorkQueue {
        /// <summary>
        /// The top of Steps is the enumerator advanced next; the job is finished when the stack is
        /// empty.
        /// </summary>
        private sealed class Job { public readonly Stack<IEnumerator> Steps=new Stack<IEnumerator>(); public Action Done; public Action<Exception> Failed; public Timing GroupTime; }
        /// <summary>
        /// One instance is shared by reference among all jobs of a group, so every step of those
        /// jobs adds to the same running total.
        /// </summary>
        private sealed class Timing { public long Ticks; }
        private readonly Queue<Job> jobs = new Queue<Job>();
        private readonly Dictionary<TrackingGroup,Timing> groupTotals=new Dictionary<TrackingGroup,Timing>();
        private int admitted;
        private int canceled;
        internal string TakeGroupMetrics(){
            var message=new System.Text.StringBuilder("game jobs accepted ").Append(admitted).Append(", canceled ").Append(canceled);
            foreach(var pair in groupTotals){
                if(pair.Value.Ticks==0)continue;
                message.Append(", ").Append((pair.Key==0?"other":pair.Key.ToString()))
                    .Append(" total ").Append((pair.Value.Ticks*1000d/System.Diagnostics.Stopwatch.Frequency).ToString("0.###",System.Globalization.CultureInfo.InvariantCulture)).Append(" ms");
                pair.Value.Ticks=0;
            }
            admitted=canceled=0;return message.ToString();
        }
        public int Count => jobs.Count;
        public double PeakMilliseconds { get; private set; }
        public double PeakStepMilliseconds { get; private set; }
        public void ResetMetrics() { PeakMilliseconds=PeakStepMilliseconds=0; }
        public void Enqueue(IEnumerator steps, Action done, Action<Exception> failed,TrackingGroup group=TrackingGroup.None) {
            if(!groupTotals.TryGetValue(group,out var timing))groupTotals[group]=timing=new Timing();
            var job=new Job{Done=done,Failed=failed,GroupTime=timing}; job.Steps.Push(steps);
            jobs.Enqueue(job);
            admitted++;
        }
        public int Pump(double milliseconds, int maxSteps) {
            var watch=System.Diagnostics.Stopwatch.StartNew(); int steps=0;
            // The budget is checked only between steps, so one long step can overrun it; with 2 ms
            // allowed and a 5 ms step, Pump returns after that single step.
            while (jobs.Count>0 && steps<maxSteps && watch.Elapsed.TotalMilliseconds<milliseconds) {
                var job=jobs.Dequeue(); long before=System.Diagnostics.Stopwatch.GetTimestamp();
                try {
                    var frame=job.Steps.Peek(); steps++;
                    if(!frame.MoveNext()) { (frame as IDisposable)?.Dispose(); job.Steps.Pop(); }
                    else if(frame.Current is IEnumerator nested) job.Steps.Push(nested);
                    // Requeuing at the tail gives round-robin order: with jobs A and B pending,
                    // the steps run A, B, A, B.
                    if(job.Steps.Count==0) job.Done?.Invoke(); else jobs.Enqueue(job);
                } catch(Exception error) { Dispose(job); job.Failed?.Invoke(error); }
                finally {
                    long elapsed=System.Diagnostics.Stopwatch.GetTimestamp()-before;
                    job.GroupTime.Ticks+=elapsed;
                    PeakStepMilliseconds=Math.Max(PeakStepMilliseconds,elapsed*1000d/System.Diagnostics.Stopwatch.Frequency);
                }
            }
            PeakMilliseconds=Math.Max(PeakMilliseconds,watch.Elapsed.TotalMilliseconds);
            return steps;
        }
        private static void Dispose(Job job){ while(job.Steps.Count>0)(job.Steps.Pop() as IDisposable)?.Dispose(); }
        public void Clear(){
            canceled+=jobs.Count;
            while(jobs.Count>0)Dispose(jobs.Dequeue());
        }
    }
}
