/*
 * Queues render jobs, dispatches them from one background loop, and keeps a status record per job
 * that callers can poll. ScheduleAsync registers the job and a Pending status under one lock and
 * then enqueues it. The loop dequeues the best job that CanStartJobNow allows, takes a TTS slot
 * when one is needed, and runs each job on its own task, so several jobs can run at once.
 * RunJobAsync takes a GPU slot and then a CPU slot from the WorkerLimiter, runs the graph or the
 * native GPU router, and records the final state. A counted interactive playback hold pauses
 * hold-sensitive jobs both at dequeue and while they wait for slots.
 */
using Serilog;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.Core.RenderEngineV2.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.NativeGpu;

namespace RalmeDor.Core.RenderEngineV2.Scheduler
{
    public class RenderScheduler
    {
        /// <summary>
        /// Shared slot pool keyed by the strings "TTS", "GPU" and "CPU"; every successful
        /// TryAcquireWorker in this class is paired with a ReleaseWorker in a finally block or just
        /// before a throw.
        /// </summary>
        private readonly WorkerLimiter _limiter;
        private readonly PriorityRules _priorityRules;
        private readonly RenderJobQueue _queue = new RenderJobQueue();
        /// <summary>
        /// Status records are mutated in place by PublishStatus, so callers holding an instance see
        /// later changes; both dictionaries are only touched while holding _statusSync.
        /// </summary>
        private readonly Dictionary<Guid, RenderJobStatus> _statusMap = new();
        private readonly Dictionary<Guid, RenderJob> _jobs = new();
        /// <summary>
        /// Guards _statusMap, _jobs and _processingStarted. Monitor locks are reentrant, which the
        /// nested locking in PublishWaitingStatus and AcquireWorkerAsync relies on.
        /// </summary>
        private readonly object _statusSync = new();
        /// <summary>
        /// Its token ends the dispatch loop and is passed to every job, slot wait and delay started
        /// from the loop.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();

        private bool _processingStarted;
        /// <summary>
        /// Counts nested holds, so two Begin calls need two End calls before hold-sensitive jobs
        /// resume; Interlocked updates it while readers see the volatile value.
        /// </summary>
        private volatile int _interactivePlaybackHolds;
        /// <summary>
        /// MinValue means no hold has ever begun or ended, and CanStartJobNow then skips the
        /// release delay entirely.
        /// </summary>
        private DateTime _interactiveHoldChangedUtc = DateTime.MinValue;

        public RenderScheduler(WorkerLimiter limiter, PriorityRules priorityRules)
        {
            _limiter = limiter ?? throw new ArgumentNullException(nameof(limiter));
            _priorityRules = priorityRules ?? throw new ArgumentNullException(nameof(priorityRules));
        }

        public bool HasInteractivePlaybackHold => _interactivePlaybackHolds > 0;

        public void StartProcessing()
        {
            // The lock makes start idempotent when ScheduleAsync and external callers race, so
            // only one loop task ever exists.
            lock (_statusSync)
            {
                if (_processingStarted) return;
                _processingStarted = true;

                _ = Task.Run(() => ProcessLoopAsync(_cts.Token), _cts.Token);
            }
        }

        /// <summary>
        /// CineCore preview/playback tarafı aktifken reusable voice/proxy işlerinin
        /// hemen GPU/decode/encode portlarına girmesini engeller. Bu bir browser hold değil;
        /// sadece bizim C# scheduler'ımızdaki yeni job dispatch noktasını geçici olarak tutar.
        /// </summary>
        public void BeginInteractivePlaybackHold(string reason)
        {
            // Only the 0→1 transition logs, so nested holds produce a single ON line.
            int value = Interlocked.Increment(ref _interactivePlaybackHolds);
            GpuResourceRuntimeCounters.SchedulerInteractiveHoldStarted();
            _interactiveHoldChangedUtc = DateTime.UtcNow;
            if (value == 1)
            {
                Log.Information(
                    "[RENDER_INTERACTIVE_HOLD_ON] Reason={Reason} Queued={Queued}",
                    string.IsNullOrWhiteSpace(reason) ? "InteractivePreview" : reason.Trim(),
                    _queue.Count);
            }
        }

        public void EndInteractivePlaybackHold(string reason)
        {
            int value = Interlocked.Decrement(ref _interactivePlaybackHolds);
            GpuResourceRuntimeCounters.SchedulerInteractiveHoldEnded();
            // An unmatched End drives the counter to -1; it is clamped back to 0 and logs OFF, so
            // a later Begin still registers as a new hold.
            if (value < 0)
            {
                Interlocked.Exchange(ref _interactivePlaybackHolds, 0);
                value = 0;
            }
            // Stamped on both begin and end, so a job's release delay is measured from the most
            // recent change of the hold.
            _interactiveHoldChangedUtc = DateTime.UtcNow;
            if (value == 0)
            {
                Log.Information(
                    "[RENDER_INTERACTIVE_HOLD_OFF] Reason={Reason} Queued={Queued}",
                    string.IsNullOrWhiteSpace(reason) ? "InteractivePreview" : reason.Trim(),
                    _queue.Count);
            }
        }

        public Task<RenderJobStatus> ScheduleAsync(RenderJob job, CancellationToken cancellationToken = default)
        {
            if (job == null) throw new ArgumentNullException(nameof(job));

            // Scheduling starts the loop on demand, so calling StartProcessing beforehand is
            // optional.
            StartProcessing();

            // Defaults are applied before the ID check so SchedulerClass and the hold settings are
            // already final when logged and dequeued.
            job.ApplySchedulerDefaults();

            lock (_statusSync)
            {
                if (job.JobId == Guid.Empty)
                    job.JobId = Guid.NewGuid();

                // A reused JobId replaces the earlier job and resets its status to Pending with
                // progress 0.
                _jobs[job.JobId] = job;
                _statusMap[job.JobId] = new RenderJobStatus
                {
                    JobId = job.JobId,
                    State = RenderJobState.Pending,
                    Progress = 0.0,
                    Message = $"Queued · {job.SchedulerClass}"
                };
            }

            // Enqueued only after the status exists, so the loop always finds a status for the
            // jobs it dequeues.
            _queue.Enqueue(job);
            Log.Information(
                "[RENDER_SCHEDULER_ENQUEUE] Job={JobId} Class={Class} Priority={Priority} Name={Name} HoldSensitive={HoldSensitive}",
                job.JobId,
                job.SchedulerClass,
                job.Priority,
                job.Name ?? string.Empty,
                job.PauseWhenInteractivePlaybackActive);
            // Returns the stored status instance rather than a BuildStatusCopy, so it reflects
            // later progress updates.
            lock (_statusSync)
                return Task.FromResult(_statusMap[job.JobId]);
        }

        private async Task ProcessLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // Jobs the predicate rejects, such as hold-sensitive ones during playback, are
                // left in the queue; when nothing can start, the loop sleeps briefly instead of
                // spinning.
                if (!_queue.TryDequeueBest(CanStartJobNow, _priorityRules, out var job))
                {
                    await DelayIdleAsync(token).ConfigureAwait(false);
                    continue;
                }

                RenderJobStatus status = null;
                lock (_statusSync)
                    _statusMap.TryGetValue(job.JobId, out status);

                // Only jobs cancelled while still Pending reach this point as Cancelled; they are
                // dropped without running or taking any slot.
                if (status != null && status.State == RenderJobState.Cancelled)
                    continue;

                bool needsTts = JobNeedsTts(job);
                // A job needing voice generation that finds no TTS slot goes back into the queue
                // and is retried about 100 ms later, so other jobs can still be picked meanwhile.
                if (needsTts && !_limiter.TryAcquireWorker("TTS"))
                {
                    _queue.Enqueue(job);
                    PublishStatus(job.JobId, RenderJobState.Pending, message: "Waiting for voice slot");
                    await Task.Delay(100, token).ConfigureAwait(false);
                    continue;
                }

                // Not awaited, so the loop keeps dispatching while this job runs; the TTS slot
                // taken above is released only after the whole job finishes, whether it succeeds,
                // fails or is cancelled.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await RunJobAsync(job, token).ConfigureAwait(false);
                    }
                    finally
                    {
                        if (needsTts)
                            _limiter.ReleaseWorker("TTS");
                    }
                }, token);
            }
        }

        private async Task DelayIdleAsync(CancellationToken token)
        {
            try
            {
                // The idle poll slows to 160 ms during a hold, against 80 ms otherwise.
                // Cancellation is swallowed so the while condition ends the loop.
                await Task.Delay(HasInteractivePlaybackHold ? 160 : 80, token).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
            }
        }

        private async Task RunJobAsync(RenderJob job, CancellationToken token)
        {
            // Marked Running at once, though AcquireWorkerAsync flips it back to Pending while it
            // waits for slots; only in that Pending window can CancelJob stop it.
            PublishStatus(job.JobId, RenderJobState.Running, 0.0, $"Starting · {job.SchedulerClass}");
            Log.Information(
                "[RENDER_SCHEDULER_START] Job={JobId} Class={Class} Priority={Priority} Name={Name}",
                job.JobId,
                job.SchedulerClass,
                job.Priority,
                job.Name ?? string.Empty);

            // Invariant: one counter reset before GPU/Main/CPU work begins.
            GpuResourceRuntimeCounters.Reset(job.JobId);
            // Per-job runtime counters are keyed by job ID, while surface counters are reset
            // globally at each job start.
            RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces.GpuResourceSurfaceCounters.Reset();
            GpuResourceRuntimeCounters.SchedulerJobStarted(job.SchedulerClass.ToString());

            // These flags record which slots were actually taken, so the finally block releases
            // exactly those and nothing else.
            bool gpuSlotHeld = false;
            bool cpuSlotHeld = false;
            bool needsGpu = JobNeedsGpu(job);

            try
            {
                job.StartedUtc = DateTime.UtcNow;
                // A contract already supplied on the job is kept; one is built only when it is
                // missing, before the preflight gate reads it.
                job.TimelineContract ??= RenderTimelineContract.BuildPreflight(job);
                await RenderPreflightGate.RunAsync(job, token).ConfigureAwait(false);

                // Jobs with slides take a GPU slot first; every job then takes a CPU slot.
                if (needsGpu)
                {
                    gpuSlotHeld = await AcquireWorkerAsync(job, "GPU", "GPU", token).ConfigureAwait(false);
                }

                cpuSlotHeld = await AcquireWorkerAsync(job, "CPU", "CPU", token).ConfigureAwait(false);
                var gpuPipelineSettings = NativeGpuPipelineRuntimeSettings.Resolve(job);
                // With native GPU disabled, the render graph runs directly. Otherwise the router
                // receives a fallback delegate that builds and runs the same graph, and both paths
                // report progress as Running status.
                if (!gpuPipelineSettings.Enabled)
                {
                    Log.Information(
                        "[NATIVE_GPU_DISABLED] Job={JobId} CurrentRenderer=Main NativeRouter=Bypassed GlobalFlag={GlobalFlag} JobFlag={JobFlag}",
                        job.JobId,
                        gpuPipelineSettings.GlobalFlagEnabled,
                        gpuPipelineSettings.JobFlagEnabled);
                    var graph = RalmeDor.Core.RenderEngineV2.Graph.RenderGraphBuilder.BuildFor(job);
                    await graph.RunAsync(job, token, (progress, stage) =>
                        PublishStatus(job.JobId, RenderJobState.Running, progress, stage)).ConfigureAwait(false);
                }
                else
                {
                    await NativeGpuPipelineFoundationRouter.RunAsync(
                            job,
                            token,
                            async (fallbackJob, fallbackToken, progressReporter) =>
                            {
                                var graph = RalmeDor.Core.RenderEngineV2.Graph.RenderGraphBuilder.BuildFor(fallbackJob);
                                await graph.RunAsync(fallbackJob, fallbackToken, progressReporter).ConfigureAwait(false);
                            },
                            (progress, stage) =>
                                PublishStatus(job.JobId, RenderJobState.Running, progress, stage))
                        .ConfigureAwait(false);
                }

                // Completion forces progress to 1.0 and clears the message, overwriting the last
                // stage text.
                PublishStatus(job.JobId, RenderJobState.Completed, 1.0, string.Empty);
                Log.Information("[RENDER_SCHEDULER_DONE] Job={JobId} Class={Class}", job.JobId, job.SchedulerClass);
            }
            catch (OperationCanceledException)
            {
                // Covers token cancellation and the OperationCanceledException thrown by
                // AcquireWorkerAsync or PublishWaitingStatus when the job was cancelled while
                // Pending.
                PublishStatus(job.JobId, RenderJobState.Cancelled, 0.0, "Cancelled");
                Log.Information("[RENDER_SCHEDULER_CANCELLED] Job={JobId}", job.JobId);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[RENDER_SCHEDULER_JOB_FAIL] JobId={JobId} Snapshot={Snapshot}", job.JobId, job.DiagnosticSnapshotPath ?? string.Empty);
                // Preflight errors take precedence over the exception text. For example, a report
                // with HasErrors true yields its Summary as the failure message, while a null
                // report yields ex.Message.
                var failure = job.PreflightReport?.HasErrors == true
                    ? job.PreflightReport.Summary
                    : ex.Message;
                PublishStatus(job.JobId, RenderJobState.Failed, 0.0, failure);
            }
            finally
            {
                // Slots are released in the reverse of their acquisition order: CPU first, then
                // GPU.
                if (cpuSlotHeld)
                    _limiter.ReleaseWorker("CPU");
                if (gpuSlotHeld)
                    _limiter.ReleaseWorker("GPU");
            }
        }

        /// <summary>
        /// Either returns true with the slot held or throws; it never returns false. It loops until
        /// the hold lets the job start and a slot is free.
        /// </summary>
        private async Task<bool> AcquireWorkerAsync(RenderJob job, string workerType, string label, CancellationToken token)
        {
            while (true)
            {
                if (!CanStartJobNow(job))
                {
                    PublishWaitingStatus(job.JobId, "Waiting · preview playback has priority");
                    // While the hold blocks the job, it polls every 160 ms. Publishing a waiting
                    // status first means a cancelled job exits here with
                    // OperationCanceledException.
                    await Task.Delay(160, token).ConfigureAwait(false);
                    continue;
                }

                if (_limiter.TryAcquireWorker(workerType))
                {
                    bool cancelled;
                    lock (_statusSync)
                    {
                        // Cancellation is rechecked under the lock after the slot is taken, so a
                        // job cancelled during the wait gives the slot straight back instead of
                        // running.
                        cancelled = IsJobCancelled(job.JobId);
                        if (!cancelled)
                            PublishStatus(job.JobId, RenderJobState.Running, message: $"Starting · {job.SchedulerClass}");
                    }
                    if (cancelled)
                    {
                        _limiter.ReleaseWorker(workerType);
                        throw new OperationCanceledException();
                    }
                    GpuResourceRuntimeCounters.SchedulerWorkerAcquired(workerType);
                    return true;
                }

                GpuResourceRuntimeCounters.SchedulerWorkerWait(workerType);
                PublishWaitingStatus(job.JobId, $"Waiting for {label} slot");
                // If the slot is busy, DraftPreview jobs retry every 120 ms and all others every
                // 50 ms.
                await Task.Delay(job.SchedulerClass == RenderJobSchedulerClass.DraftPreview ? 120 : 50, token).ConfigureAwait(false);
            }
        }

        private bool IsJobCancelled(Guid jobId)
        {
            lock (_statusSync)
                return _statusMap.TryGetValue(jobId, out RenderJobStatus status) &&
                       status.State == RenderJobState.Cancelled;
        }

        private void PublishWaitingStatus(Guid jobId, string message)
        {
            lock (_statusSync)
            {
                // Checked and published under one lock so CancelJob cannot slip between the check
                // and the Pending write.
                if (IsJobCancelled(jobId))
                    throw new OperationCanceledException();
                PublishStatus(jobId, RenderJobState.Pending, message: message);
            }
        }

        /// <summary>
        /// True when any slide has non-blank text but a blank TtsAudioPath. For example, slides
        /// [{Text:"hi", TtsAudioPath:null}] give true, and slides whose text all already have audio
        /// give false.
        /// </summary>
        private static bool JobNeedsTts(RenderJob job)
        {
            var slides = job?.Slides;
            if (slides == null || slides.Count == 0)
                return false;

            return slides.Any(s =>
                s != null &&
                !string.IsNullOrWhiteSpace(s.Text) &&
                string.IsNullOrWhiteSpace(s.TtsAudioPath));
        }

        /// <summary>
        /// Any job with at least one slide, even a null slide, is treated as needing a GPU slot.
        /// </summary>
        private static bool JobNeedsGpu(RenderJob job)
        {
            var slides = job?.Slides;
            return slides is { Count: > 0 };
        }

        private bool CanStartJobNow(RenderJob job)
        {
            if (job == null)
                return false;

            // Jobs that are not hold-sensitive ignore both the hold and the release delay.
            if (!job.PauseWhenInteractivePlaybackActive)
                return true;

            if (HasInteractivePlaybackHold)
            {
                GpuResourceRuntimeCounters.SchedulerInteractiveHoldWaitLoop(
                    job.SchedulerClass == RenderJobSchedulerClass.DraftPreview);
                return false;
            }

            // Negative delays are treated as zero. Example: with a 500 ms delay and the hold
            // ending at T, the job is refused at T+300 ms and allowed from T+500 ms onward.
            int releaseDelay = Math.Max(0, job.InteractivePlaybackHoldReleaseDelayMilliseconds);
            if (releaseDelay <= 0 || _interactiveHoldChangedUtc == DateTime.MinValue)
                return true;

            bool canStart = (DateTime.UtcNow - _interactiveHoldChangedUtc).TotalMilliseconds >= releaseDelay;
            if (!canStart)
            {
                GpuResourceRuntimeCounters.SchedulerInteractiveHoldWaitLoop(
                    job.SchedulerClass == RenderJobSchedulerClass.DraftPreview);
            }

            return canStart;
        }

        private void PublishStatus(Guid jobId, RenderJobState state, double? progress = null, string message = null)
        {
            lock (_statusSync)
            {
                // Statuses for unknown IDs are ignored rather than created, so only jobs
                // registered by ScheduleAsync are ever tracked.
                if (!_statusMap.TryGetValue(jobId, out RenderJobStatus status)) return;
                status.State = state;
                if (progress.HasValue) status.Progress = progress.Value;
                if (message != null) status.Message = message;
                _statusMap[jobId] = status;
            }
        }

        public Task<RenderJobStatus> GetStatusAsync(Guid jobId, CancellationToken cancellationToken = default)
        {
            lock (_statusSync)
            {
                if (_statusMap.TryGetValue(jobId, out RenderJobStatus status))
                    return Task.FromResult(BuildStatusCopy(status));
            }

            // An unknown ID gets a fresh Pending status that is not stored, so it looks the same
            // as a job that is queued but not yet started.
            return Task.FromResult(new RenderJobStatus { JobId = jobId, State = RenderJobState.Pending, Progress = 0.0 });
        }

        public IReadOnlyList<RenderJobStatus> SnapshotStatuses()
        {
            lock (_statusSync)
                return _statusMap.Values.Select(BuildStatusCopy).ToList();
        }

        public IReadOnlyList<RenderJob> GetAllJobs()
        {
            // The list is new, but the jobs in it are the same instances the scheduler and running
            // tasks use.
            lock (_statusSync)
                return new List<RenderJob>(_jobs.Values);
        }

        public void CancelJob(Guid jobId)
        {
            lock (_statusSync)
            {
                // Only Pending jobs change state; a job in the Running phase keeps going until it
                // next publishes a waiting status.
                if (_statusMap.TryGetValue(jobId, out RenderJobStatus status) &&
                    status.State == RenderJobState.Pending)
                {
                    status.State = RenderJobState.Cancelled;
                    status.Progress = 0.0;
                    status.Message = "Cancelled";
                    _statusMap[jobId] = status;
                }
            }
        }

        /// <summary>
        /// Called only under _statusSync by its two callers, since it reads _jobs; the copy merges
        /// the status with live diagnostics read from the job.
        /// </summary>
        private RenderJobStatus BuildStatusCopy(RenderJobStatus status)
        {
            var copy = new RenderJobStatus
            {
                JobId = status.JobId,
                State = status.State,
                Progress = status.Progress,
                Message = status.Message
            };

            if (!_jobs.TryGetValue(status.JobId, out RenderJob job) || job == null)
                return copy;

            copy.ExecutionMode = job.ExecutionMode;
            copy.ActiveEncoderName = job.ActiveEncoderName;
            copy.CpuFallbackActive = job.CpuFallbackActive;
            copy.CpuFallbackReason = job.CpuFallbackReason;
            copy.CpuFallbackHelpUrl = job.CpuFallbackHelpUrl;
            copy.DiagnosticSnapshotPath = job.DiagnosticSnapshotPath;
            copy.ExpectedDurationSeconds = job.TimelineContract?.ExpectedDurationSeconds ?? 0.0;
            copy.ExpectedFrameCount = job.TimelineContract?.ExpectedFrameCount ?? 0;
            copy.StreamingRenderCoreActive = job.StreamingRenderCoreActive;
            copy.StreamingBufferCapacity = job.FrameStreamStats?.Capacity ?? 0;
            copy.StreamFramesWritten = job.FrameStreamStats?.FramesWritten ?? 0;
            copy.StreamFramesRead = job.FrameStreamStats?.FramesRead ?? 0;
            // Streaming jobs report the larger of written and read frames, for example 120 written
            // and 118 read gives 120; other jobs report the count of GeneratedFrames.
            copy.ProducedFrameCount = job.StreamingRenderCoreActive
                ? Math.Max(copy.StreamFramesWritten, copy.StreamFramesRead)
                : job.GeneratedFrames?.Count ?? 0;
            copy.GpuEffectsActive = job.GpuEffectIsland?.HasGpuExecution == true;
            copy.GpuEffectBackendName = job.GpuEffectIsland?.BackendName;
            copy.GpuEffectFallbackCount = job.GpuEffectIsland?.CpuFallbackCount ?? 0;
            copy.GpuPipelineActive = job.GpuPipelineReport?.HasGpuWork == true;
            copy.GpuFullPathActive = job.GpuPipelineReport?.FullGpuPath == true;
            copy.GpuDecodeActive = job.GpuPipelineReport?.Stages.Any(x => x.Stage == GpuPipelineStageKind.Decode && x.UsedGpu) == true;
            copy.GpuOverlayActive = job.GpuPipelineReport?.Stages.Any(x => x.Stage == GpuPipelineStageKind.Overlay && x.UsedGpu) == true;
            copy.GpuOverlayCpuFallback = job.GpuPipelineReport?.Stages.Any(x => x.Stage == GpuPipelineStageKind.Overlay && x.UsedCpuFallback) == true;
            copy.GpuReadbackRequired = job.GpuPipelineReport?.Stages.Any(x => x.Stage == GpuPipelineStageKind.Readback && x.Required) == true;
            copy.GpuPipelineSummary = job.GpuPipelineReport?.Summary;
            copy.GpuPipelineWarning = job.BuildGpuPipelineWarning();
            // The warning counts as active only when BuildGpuPipelineWarning returns non-blank
            // text.
            copy.GpuPipelineWarningActive = !string.IsNullOrWhiteSpace(copy.GpuPipelineWarning);
            copy.PreflightErrorCount = job.PreflightReport?.ErrorCount ?? 0;
            copy.PreflightWarningCount = job.PreflightReport?.WarningCount ?? 0;
            copy.PreflightSummary = job.PreflightReport?.Summary;
            copy.MemoryRiskLevel = job.TimelineContract?.MemoryRiskLevel;
            copy.EstimatedRawFrameMegabytes = job.TimelineContract?.EstimatedRawFrameMegabytes ?? 0.0;
            return copy;
        }
    }
}
