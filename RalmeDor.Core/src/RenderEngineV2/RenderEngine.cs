using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Scheduler;

namespace RalmeDor.Core.RenderEngineV2
{
    /// <summary>
    /// Public facade for the new render engine.
    /// This is the main API surface that UI and integration code interact with.
    /// </summary>
    public class RenderEngine
    {
        private readonly RenderScheduler _scheduler;
        private readonly IRenderEngineConfigProvider _configProvider;

        public RenderEngine(RenderScheduler scheduler, IRenderEngineConfigProvider configProvider)
        {
            // Both dependencies are required; null fails fast here, before the scheduler loop is
            // started.
            _scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
            _configProvider = configProvider ?? throw new ArgumentNullException(nameof(configProvider));

            // start processing loop (background) — do not block constructor
            _scheduler.StartProcessing();
        }

        /// <summary>
        /// Schedule a new render job. Non-blocking; returns immediately with Job ID (GUID).
        /// The job will be executed asynchronously by worker threads.
        /// </summary>
        public Task<Guid> EnqueueJobAsync(RenderJob job, CancellationToken cancellationToken = default)
        {
            if (job == null)
                throw new ArgumentNullException(nameof(job));

            // An empty id is replaced in place, so the caller's job object carries the assigned id
            // afterwards.
            if (job.JobId == Guid.Empty)
                job.JobId = Guid.NewGuid();

            // fire-and-forget; scheduling is not awaited
            _ = _scheduler.ScheduleAsync(job, cancellationToken);

            return Task.FromResult(job.JobId);
        }

        /// <summary>
        /// Get the status of a specific job by ID.
        /// Returns null if job not found.
        /// </summary>
        public async Task<RenderJobStatus?> GetJobStatusAsync(Guid jobId, CancellationToken cancellationToken = default)
        {
            // Empty ids short-circuit to null, the same result as an unknown job.
            if (jobId == Guid.Empty)
                return null;

            return await _scheduler.GetStatusAsync(jobId, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Get summarized status of all jobs in the system.
        /// Includes queued, running, completed, and failed jobs.
        /// </summary>
        public Task<IReadOnlyList<RenderJobSummary>> GetAllJobsAsync(CancellationToken cancellationToken = default)
        {
            // Query scheduler for all jobs
            var allJobs = _scheduler.GetAllJobs();
            // also capture status snapshots
            var statuses = _scheduler.SnapshotStatuses();

            // Indexer assignment keeps the last status when an id appears twice, so duplicates
            // cannot throw.
            var statusDict = new Dictionary<Guid, RenderJobStatus>();
            foreach (var s in statuses)
            {
                statusDict[s.JobId] = s;
            }

            var summaries = new List<RenderJobSummary>();
            foreach (var j in allJobs)
            {
                statusDict.TryGetValue(j.JobId, out var st);
                // A job with no status snapshot yet is shown as Pending with zero progress.
                summaries.Add(new RenderJobSummary
                {
                    JobId = j.JobId,
                    Name = j.Name,
                    CreatedUtc = j.CreatedUtc,
                    State = st?.State ?? RenderJobState.Pending,
                    Progress = st?.Progress ?? 0.0
                });
            }

            return Task.FromResult<IReadOnlyList<RenderJobSummary>>(summaries);
        }

        /// <summary>
        /// Cancel a running or queued job.
        /// If already completed or failed, cancel is ignored.
        /// </summary>
        public Task CancelJobAsync(Guid jobId, CancellationToken cancellationToken = default)
        {
            // Empty ids are ignored; for other ids the result depends on the scheduler and is not
            // reported back.
            if (jobId != Guid.Empty)
            {
                _scheduler.CancelJob(jobId);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Request preview pause/resume from UI playback lifecycle.
        /// Used to reduce resize/UI jank while playback is interactive.
        /// </summary>
        public void BeginInteractivePreviewPlayback(string reason)
        {
            // Begin and End calls go straight to the scheduler and are expected to be paired, with
            // the reason passed through to it.
            _scheduler.BeginInteractivePlaybackHold(reason);
        }

        /// <summary>
        /// Release interactive preview pause hold.
        /// </summary>
        public void EndInteractivePreviewPlayback(string reason)
        {
            _scheduler.EndInteractivePlaybackHold(reason);
        }
    }
}
