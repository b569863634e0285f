/*
 * A queue of render jobs guarded by one lock, so every member reads or changes the queue under
 * that lock. TryDequeue takes the oldest entry. TryDequeueBest instead picks the best-scoring job
 * among those the caller's predicate allows, then rebuilds the queue without it and keeps the rest
 * in their order. Snapshot returns a copy that callers can inspect without holding the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.RenderEngineV2.Scheduler;

namespace RalmeDor.Core.RenderEngineV2.Jobs
{
    public class RenderJobQueue
    {
        private readonly Queue<RenderJob> _queue = new Queue<RenderJob>();
        private readonly object _sync = new object();

        public int Count
        {
            get
            {
                lock (_sync)
                    return _queue.Count;
            }
        }

        public void Enqueue(RenderJob job)
        {
            // Null jobs are rejected here, so TryDequeueBest's predicate and scoring never receive
            // null.
            if (job == null) throw new ArgumentNullException(nameof(job));

            lock (_sync)
                _queue.Enqueue(job);
        }

        public bool TryDequeue(out RenderJob? job)
        {
            lock (_sync)
            {
                if (_queue.Count > 0)
                {
                    job = _queue.Dequeue();
                    return true;
                }
            }

            // Reached only when the queue was empty, and assigned after the lock is released.
            job = null;
            return false;
        }

        // ---------------------------------------------------------
        // Priority Aware Dequeue
        // ---------------------------------------------------------
        public bool TryDequeueBest(
            Func<RenderJob, bool> canStart,
            PriorityRules priorityRules,
            out RenderJob? job
        )
        {
            if (canStart == null) throw new ArgumentNullException(nameof(canStart));
            if (priorityRules == null) throw new ArgumentNullException(nameof(priorityRules));

            lock (_sync)
            {
                if (_queue.Count == 0)
                {
                    job = null;
                    return false;
                }

                // The queue is copied to a list so it can be cleared and refilled while the
                // selected job is held. The canStart predicate and the scoring both run while the
                // lock is held, which blocks other queue calls until they return.
                var all = _queue.ToList();

                // Jobs rejected by canStart are not considered. The highest score wins, and ties
                // go to the earliest CreatedUtc. For example, scores 5, 8 and 8 created at t1, t3
                // and t2 select the 8 created at t2.
                var selected = all
                    .Where(canStart)
                    .OrderByDescending(priorityRules.GetSchedulingScore)
                    .ThenBy(x => x.CreatedUtc)
                    .FirstOrDefault();

                // No job can start, so the queue is left as it was.
                if (selected == null)
                {
                    job = null;
                    return false;
                }

                // Refills the queue in its original order without the selected job.
                // ReferenceEquals plus the removed flag drops only one occurrence if the same
                // instance was enqueued twice.
                _queue.Clear();
                var removed = false;

                foreach (var item in all)
                {
                    if (!removed && ReferenceEquals(item, selected))
                    {
                        removed = true;
                        continue;
                    }
                    _queue.Enqueue(item);
                }

                job = selected;
                return true;
            }
        }

        public IReadOnlyList<RenderJob> Snapshot()
        {
            lock (_sync)
                return new List<RenderJob>(_queue.ToArray());
        }
    }
}
