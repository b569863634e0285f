/*
 * Holds the guard checks used around ranking planning and ffmpeg rendering. ValidatePlanSmoke
 * reports a problem as a returned PreflightError. The other checks throw InvalidOperationException
 * or TimeoutException, with a bracketed RC_SMOKE_ code at the start of the message. Configuration
 * guards reject zero or negative limits rather than treating them as unlimited. The startup, stall
 * and wall-clock guards watch a running render through its process handle, the output file size
 * and elapsed time, and the temp-file helpers delete files while swallowing errors.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using RalmeDor.Core.Obdemex.Models.Ranking;
using RalmeDor.Core.Media.Ranking.Preflight;

namespace RalmeDor.Core.Media.Ranking.Guards
{
    public static class RankingSmokeGuards
    {
        private static ILogger Log => Serilog.Log.Logger.ForContext(typeof(RankingSmokeGuards));

        /// <summary>
        /// Checks run in order, and the first failure wins: null plan, unset limit, zero duration,
        /// then the limit itself. A 650 s plan against a 600 s limit gives MaxDurationExceeded with
        /// "Duration=650 Limit=600"; exactly 600 s passes.
        /// </summary>
        public static PreflightError? ValidatePlanSmoke(RankingTimelinePlan plan, double maxTotalDurationSeconds)
        {
            if (plan == null) return new PreflightError { Code = PreflightErrorCode.Unknown, Message = "Plan is null." };

            if (maxTotalDurationSeconds <= 0)
                return new PreflightError { Code = PreflightErrorCode.SmokeGuardMisconfigured, Message = "MaxTotalDurationSeconds is not set. Fix: provide an explicit positive limit." };

            if (plan.TotalDurationSeconds <= 0)
                return new PreflightError { Code = PreflightErrorCode.ZeroDuration, Message = "Plan duration is zero." };

            if (plan.TotalDurationSeconds > maxTotalDurationSeconds)
                return new PreflightError
                {
                    Code = PreflightErrorCode.MaxDurationExceeded,
                    Message = $"TotalDurationSeconds exceeds limit. Duration={plan.TotalDurationSeconds:0.###} Limit={maxTotalDurationSeconds:0.###}"
                };

            return null;
        }

        /// <summary>
        /// Validates configuration only; nothing on disk is touched.
        /// </summary>
        public static void ValidateRenderSettingsOrThrow(string outputPath, long minFreeDiskBytes, TimeSpan renderTimeout)
        {
            if (string.IsNullOrWhiteSpace(outputPath)) throw new InvalidOperationException("[RC_SMOKE_BAD_OUTPUT] OutputPath is empty.");
            if (minFreeDiskBytes <= 0) throw new InvalidOperationException("[RC_SMOKE_BAD_DISKCFG] MinFreeDiskBytes is not set. Fix: provide an explicit positive value.");
            if (renderTimeout <= TimeSpan.Zero) throw new InvalidOperationException("[RC_SMOKE_BAD_TIMEOUTCFG] RenderTimeout is not set. Fix: provide an explicit positive value.");
        }

        /// <summary>
        /// Needs a rooted path: a relative name like "out.mp4" has an empty root and fails with
        /// RC_SMOKE_DISK_ROOT. Free space equal to the minimum passes.
        /// </summary>
        public static void EnsureDiskSpaceOrThrow(string targetPath, long minFreeDiskBytes)
        {
            // Check free space on the drive containing the target directory
            try
            {
                var root = Path.GetPathRoot(targetPath);
                if (string.IsNullOrWhiteSpace(root)) throw new InvalidOperationException("[RC_SMOKE_DISK_ROOT] Could not determine drive root for output path.");

                var drive = new DriveInfo(root);
                var free = drive.AvailableFreeSpace;

                if (free < minFreeDiskBytes)
                {
                    Log.Error("[RC_SMOKE_DISK_LOW] Root={Root} Free={Free} Required={Req}", root, free, minFreeDiskBytes);
                    throw new InvalidOperationException($"[RC_SMOKE_DISK_LOW] Insufficient disk space. Root={root} Free={free} Required={minFreeDiskBytes}");
                }
            }
            catch (Exception ex) when (ex is not InvalidOperationException)
            {
                throw new InvalidOperationException("[RC_SMOKE_DISK_FAIL] Disk check failed: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Best effort: any delete error is swallowed, so the file may still exist afterwards.
        /// </summary>
        public static void TryDeleteFile(string? path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch { }
        }

        /// <summary>
        /// Dispose the returned guard, usually with using, to delete the file when the scope ends.
        /// </summary>
        public static IDisposable RegisterTempFile(string path)
        {
            return new TempFileGuard(path);
        }

        public static void EnsureSegmentCountLimit(RankingTimelinePlan plan, int maxSegments)
        {
            if (maxSegments <= 0) throw new InvalidOperationException("[RC_SMOKE_BAD_SEGLIMIT] MaxSegments not set.");
            // A count equal to the limit is allowed.
            if (plan.Segments.Count > maxSegments)
                throw new InvalidOperationException($"[RC_SMOKE_SEGLIMIT] Segment count exceeded. Count={plan.Segments.Count} Limit={maxSegments}");
        }

        public static void EnsureDurationSanity(RankingTimelinePlan plan)
        {
            if (plan.TotalDurationSeconds <= 0) throw new InvalidOperationException("[RC_SMOKE_BAD_DURATION] TotalDurationSeconds <= 0");
            // Ensure segment sum ~= total duration
            double sum = 0;
            foreach (var s in plan.Segments) sum += s.DurationSeconds;
            // The tolerance is 0.01 s: segments of 2.6 and 3.0 pass against a 5.605 total
            // (difference 0.005) and throw against 5.62 (difference 0.02).
            if (Math.Abs(sum - plan.TotalDurationSeconds) > 0.01)
                throw new InvalidOperationException($"[RC_SMOKE_DURATION_MISMATCH] SegmentSum={sum:0.###} Plan={plan.TotalDurationSeconds:0.###}");
        }

        /// <summary>
        /// Polls every 50 ms and returns once the process has stayed alive for 250 ms. Because that
        /// check comes before the timeout check, the timeout only takes effect when startupTimeout
        /// is under 250 ms. With 100 ms, a live process is killed at the first poll past 100 ms and
        /// TimeoutException is thrown. Cancellation surfaces as OperationCanceledException.
        /// </summary>
        public static async Task EnsureStartupOrThrow(Process process, TimeSpan startupTimeout, CancellationToken ct)
        {
            if (startupTimeout <= TimeSpan.Zero) throw new InvalidOperationException("[RC_SMOKE_BAD_STARTUP_TIMEOUT] StartupTimeout is not set. Fix: provide an explicit positive value.");

            var sw = Stopwatch.StartNew();

            // FAST FAIL: detect exited process early; no need to wait until timeout
            // We consider "startup healthy" after process is alive for a short window or produced output progress elsewhere (outside this guard).
            while (true)
            {
                ct.ThrowIfCancellationRequested();

                if (process.HasExited)
                    throw new InvalidOperationException($"[RC_SMOKE_STARTUP_EARLY_EXIT] ffmpeg exited immediately. ExitCode={process.ExitCode}");

                if (sw.Elapsed >= TimeSpan.FromMilliseconds(250))
                    return;

                if (sw.Elapsed > startupTimeout)
                {
                    // Kill failures are ignored, so the TimeoutException is still thrown.
                    try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
                    throw new TimeoutException($"[RC_SMOKE_STARTUP_TIMEOUT] ffmpeg did not stabilize within {startupTimeout}");
                }

                await Task.Delay(50, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A one-time size check: a missing file passes, and an existing file smaller than
        /// minGrowthBytes throws, e.g. 512 bytes against 1024.
        /// </summary>
        public static void EnsureOutputIsGrowing(string path, long minGrowthBytes)
        {
            if (!File.Exists(path)) return;
            var fi = new FileInfo(path);
            if (fi.Length < minGrowthBytes) throw new InvalidOperationException($"[RC_SMOKE_WRITE_STALL] Output file not growing. Size={fi.Length}");
        }

        /// <summary>
        /// Never returns normally: it ends only by throwing on a stall or on cancellation, so the
        /// caller must cancel it when the render finishes.
        /// </summary>
        public static async Task EnsureNotHangingAsync(string outputPath, TimeSpan stallTimeout, CancellationToken ct)
        {
            if (stallTimeout <= TimeSpan.Zero) throw new InvalidOperationException("[RC_SMOKE_BAD_STALL_TIMEOUT] StallTimeout not set.");

            // Starting at -1 makes the first size read, even 0, count as progress and reset the
            // stall clock.
            long lastSize = -1;
            var lastProgressUtc = DateTime.UtcNow;

            // Poll file growth. If no growth for stallTimeout -> throw.
            while (true)
            {
                ct.ThrowIfCancellationRequested();

                await Task.Delay(500, ct).ConfigureAwait(false);

                // This check comes before the existence test, so a file that never appears still
                // times out.
                if (DateTime.UtcNow - lastProgressUtc > stallTimeout)
                    throw new TimeoutException($"[RC_SMOKE_STALL] Output did not grow for {stallTimeout}");

                if (!File.Exists(outputPath)) continue;

                long currentSize;
                try
                {
                    currentSize = new FileInfo(outputPath).Length;
                }
                catch (IOException)
                {
                    // Still locked/open by ffmpeg; treat as transient
                    continue;
                }

                if (currentSize != lastSize)
                {
                    lastSize = currentSize;
                    lastProgressUtc = DateTime.UtcNow;
                    continue;
                }

                // With a 10 s timeout and a size that last changed at t=3 s, the first poll after
                // t=13 s throws.
                if (DateTime.UtcNow - lastProgressUtc > stallTimeout)
                    throw new TimeoutException($"[RC_SMOKE_STALL] Output did not grow for {stallTimeout}");
            }
        }

        /// <summary>
        /// startUtc must be UTC because it is compared with DateTime.UtcNow; a run lasting exactly
        /// maxRuntime still passes.
        /// </summary>
        public static void EnsureWallClockLimit(DateTime startUtc, TimeSpan maxRuntime)
        {
            if (maxRuntime <= TimeSpan.Zero) throw new InvalidOperationException("[RC_SMOKE_BAD_WALLCLOCK] MaxRuntime not set.");
            if (DateTime.UtcNow - startUtc > maxRuntime) throw new TimeoutException($"[RC_SMOKE_WALLCLOCK] Render exceeded wall-clock limit {maxRuntime}");
        }

        private sealed class TempFileGuard : IDisposable
        {
            private readonly string _path;
            private bool _disposed;

            public TempFileGuard(string path) => _path = path;

            public void Dispose()
            {
                // _disposed turns repeated Dispose calls into no-ops.
                if (_disposed) return;
                _disposed = true;
                try
                {
                    if (!string.IsNullOrWhiteSpace(_path) && File.Exists(_path))
                        File.Delete(_path);
                }
                catch { }
            }
        }
    }
}
