/*
 * Runs pre-render checks on a RenderJob and either returns a report or stops the render. RunAsync
 * first builds the job's timeline contract, whose size estimates feed the report. It then checks
 * the output settings and output folder, the slide list, and FFmpeg plus GPU encoding through
 * RenderHardwareProbe. Each problem is recorded as an issue with a severity, and only errors
 * block. When errors exist, a diagnostic snapshot is written and RunAsync throws, so callers must
 * treat that exception as a blocked render. The report, the hardware probe and, on failure, the
 * snapshot and its path are stored on the job.
 */
using System.IO;
using System.Runtime.InteropServices;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.Diagnostics
{
    public static class RenderPreflightGate
    {
        private static readonly Serilog.ILogger Log = Serilog.Log.ForContext("Component", "RenderPreflightGate");
        /// <summary>
        /// Sets the memory thresholds below: a notice at 1 GiB and a warning at 4 GiB.
        /// </summary>
        private const long OneGiB = 1024L * 1024L * 1024L;

        public static async Task<RenderPreflightReport> RunAsync(RenderJob job, CancellationToken ct)
        {
            if (job == null) throw new ArgumentNullException(nameof(job));
            ct.ThrowIfCancellationRequested();

            // Must be assigned before validation, because the report's estimates and the
            // streaming-buffer message in ValidateOutput read from it.
            job.TimelineContract = RenderTimelineContract.BuildPreflight(job);

            RenderPreflightReport report = new()
            {
                JobId = job.JobId,
                EstimatedRawFrameBytes = job.TimelineContract.EstimatedRawFrameBytes,
                MemoryRiskLevel = job.TimelineContract.MemoryRiskLevel
            };

            // The validators only add issues, so all problems found are collected in one pass.
            // Cancellation is checked only on entry and before the FFmpeg step.
            ValidateOutput(job, report);
            ValidateSlides(job, report);
            await ValidateFfmpegAndHardwareAsync(job, report, ct).ConfigureAwait(false);

            // Summary is computed once here from the final issue list; issues added later would
            // not change it.
            report.CompleteSummary();
            job.PreflightReport = report;

            Log.Information("[RENDER_PREFLIGHT] JobId={JobId} Errors={Errors} Warnings={Warnings} MemoryRisk={Risk} EstRawMB={RawMB:F1} Ffmpeg={Ffmpeg}",
                job.JobId,
                report.ErrorCount,
                report.WarningCount,
                report.MemoryRiskLevel,
                report.EstimatedRawFrameBytes / 1024.0 / 1024.0,
                report.FfmpegPath);

            // On the blocking path, the snapshot carries whatever hardware probe the job holds.
            // The exception message includes the snapshot path so the failure can be traced to its
            // file.
            if (report.HasErrors)
            {
                RenderDiagnosticSnapshot diag = RenderDiagnosticSnapshot.FromJob(
                    job,
                    job.TimelineContract,
                    job.HardwareProbe,
                    job.ActiveEncoderName ?? "",
                    RenderExecutionMode.Unknown,
                    null,
                    report.Summary);

                diag.Preflight = report;
                string snapshotPath = diag.WriteNearOutputOrTemp();
                job.DiagnosticSnapshot = diag;
                job.DiagnosticSnapshotPath = snapshotPath;

                throw new InvalidOperationException("[RENDER_PREFLIGHT_BLOCKED] " + report.Summary + " Snapshot=" + snapshotPath);
            }

            return report;
        }

        /// <summary>
        /// Returns early when the settings are missing or the output path is empty, because the
        /// later checks need them. A zero size passes the odd check, since 0 % 2 is 0, while -3
        /// fails both checks.
        /// </summary>
        private static void ValidateOutput(RenderJob job, RenderPreflightReport report)
        {
            var output = job.OutputSettings;
            if (output == null)
            {
                report.Add(RenderPreflightIssue.Error(
                    "OUTPUT_SETTINGS_MISSING",
                    "Render output settings are missing.",
                    "Rebuild the render job before starting the render."));
                return;
            }

            if (output.Width <= 0 || output.Height <= 0)
            {
                report.Add(RenderPreflightIssue.Error("OUTPUT_SIZE_INVALID", "Output width/height must be greater than zero.", ""));
            }

            // For example, 1080x1921 is rejected because 1921 is odd.
            if ((output.Width % 2) != 0 || (output.Height % 2) != 0)
            {
                report.Add(RenderPreflightIssue.Error(
                    "OUTPUT_SIZE_ODD",
                    "H.264 output requires even width and height.",
                    "Use an even Short resolution such as 1080x1920."));
            }

            if (output.FrameRate <= 0)
            {
                report.Add(RenderPreflightIssue.Warning("FPS_DEFAULTED", "Output FPS is not set; render will default to 30 FPS.", ""));
            }

            if (string.IsNullOrWhiteSpace(output.OutputPath))
            {
                report.Add(RenderPreflightIssue.Error("OUTPUT_PATH_EMPTY", "Output path is empty.", ""));
                return;
            }

            // A bare file name has no directory part, so the current directory is the one tested.
            string dir = Path.GetDirectoryName(output.OutputPath);
            if (string.IsNullOrWhiteSpace(dir)) dir = Directory.GetCurrentDirectory();

            try
            {
                // Writability is proven by creating and deleting a uniquely named file rather than
                // by reading permissions. The directory is created if missing, so this check can
                // create folders. Free space is read only after the write succeeds, so an
                // unwritable folder leaves AvailableDiskBytes at 0.
                Directory.CreateDirectory(dir);
                string probeFile = Path.Combine(dir, $".obvovo_preflight_{Guid.NewGuid():N}.tmp");
                File.WriteAllText(probeFile, "preflight");
                File.Delete(probeFile);
                report.OutputDirectoryWritable = true;
                report.AvailableDiskBytes = TryGetAvailableDiskBytes(dir);
            }
            catch (Exception ex)
            {
                report.Add(RenderPreflightIssue.Error(
                    "OUTPUT_DIRECTORY_NOT_WRITABLE",
                    "Output directory is not writable: " + ex.Message,
                    "Choose another output folder or check permissions."));
            }

            // Zero means free space is unknown, so no warning is added. The threshold is the
            // larger of 512 MiB and a third of the estimated raw frame bytes; for a 6 GiB
            // estimate, less than 2 GiB free gives a warning.
            if (report.AvailableDiskBytes > 0 && report.AvailableDiskBytes < Math.Max(512L * 1024L * 1024L, report.EstimatedRawFrameBytes / 3L))
            {
                report.Add(RenderPreflightIssue.Warning(
                    "LOW_OUTPUT_DISK_SPACE",
                    "Output drive has little free space for this render.",
                    "Free disk space or choose another output folder."));
            }

            // At most one memory message is added. Streaming mode always adds an info, whatever
            // the estimate. Otherwise the estimate gives a warning at 4 GiB or more, a notice at 1
            // GiB or more, and nothing below that. The buffer capacity shown is clamped to 4..240,
            // so a setting of 500 appears as 240.
            if (output.EnableStreamingRenderCore)
            {
                report.Add(RenderPreflightIssue.Info(
                    "STREAMING_RENDER_CORE_ACTIVE",
                    $"Wave 2 streaming core is active. Frame buffer capacity={Math.Clamp(output.StreamingFrameBufferCapacity, 4, 240)}; estimated hot-path buffer={job.TimelineContract?.EstimatedStreamingBufferMegabytes ?? 0:F1} MB.",
                    "This avoids storing the full raw frame list in RAM."));
            }
            else if (report.EstimatedRawFrameBytes >= 4L * OneGiB)
            {
                report.Add(RenderPreflightIssue.Warning(
                    "RAW_FRAME_MEMORY_HIGH",
                    "Buffered renderer may need several GB of raw frame memory.",
                    "Enable Wave 2 streaming render core."));
            }
            else if (report.EstimatedRawFrameBytes >= OneGiB)
            {
                report.Add(RenderPreflightIssue.Info(
                    "RAW_FRAME_MEMORY_NOTICE",
                    "Render may allocate more than 1 GiB of raw frame data in the buffered pipeline.",
                    ""));
            }
        }

        /// <summary>
        /// Slide problems are only warnings, so an empty or partly invalid slide list never blocks
        /// the render. A null slide and a slide with zero or negative duration each count once
        /// toward the invalid total.
        /// </summary>
        private static void ValidateSlides(RenderJob job, RenderPreflightReport report)
        {
            if (job.Slides == null || job.Slides.Count == 0)
            {
                report.Add(RenderPreflightIssue.Warning(
                    "NO_SLIDES_ON_JOB",
                    "Render job contains no slides. Final assembler may expect an externally produced output.",
                    ""));
                return;
            }

            int invalid = 0;
            foreach (SlideRenderInfo slide in job.Slides)
            {
                if (slide == null || slide.DurationSeconds <= 0)
                {
                    invalid++;
                }
            }

            if (invalid > 0)
            {
                report.Add(RenderPreflightIssue.Warning(
                    "SLIDE_DURATION_INVALID",
                    $"{invalid} slide(s) have invalid duration.",
                    ""));
            }

            if (string.IsNullOrWhiteSpace(job.AudioPath))
            {
                report.Add(RenderPreflightIssue.Info(
                    "AUDIO_NOT_READY_AT_PREFLIGHT",
                    "AudioPath is empty at scheduler preflight. This is allowed when the graph creates/mixes audio before final assembly.",
                    ""));
            }
        }

        /// <summary>
        /// Both FFmpeg failures return early as errors, so the hardware probe runs only for a
        /// usable path. The probe's own findings produce warnings, never errors.
        /// </summary>
        private static async Task ValidateFfmpegAndHardwareAsync(RenderJob job, RenderPreflightReport report, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            bool ffmpegAvailable = false;
            try
            {
                ffmpegAvailable = await RalmeDor.Core.Helpers.FfmpegHelper.EnsureAvailableAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // If the check throws, ffmpegAvailable stays false, so FFMPEG_UNAVAILABLE is added
                // below as well and the report shows two errors.
                report.Add(RenderPreflightIssue.Error("FFMPEG_ENSURE_FAILED", "FFmpeg availability check failed: " + ex.Message, ""));
            }

            report.FfmpegAvailable = ffmpegAvailable;
            string? ffmpegPath = RalmeDor.Core.Helpers.FfmpegHelper.GetResolvedFfmpegPath();
            report.FfmpegPath = ffmpegPath ?? "";

            if (!ffmpegAvailable || string.IsNullOrWhiteSpace(ffmpegPath))
            {
                report.Add(RenderPreflightIssue.Error(
                    "FFMPEG_UNAVAILABLE",
                    "FFmpeg is unavailable.",
                    "Configure FFmpeg in settings or allow Obvovo to install its bundled copy."));
                return;
            }

            // The literal ffmpeg is left to the system search path and not checked on disk; any
            // other path must exist as a file.
            if (!string.Equals(ffmpegPath, "ffmpeg", StringComparison.OrdinalIgnoreCase) && !File.Exists(ffmpegPath))
            {
                report.Add(RenderPreflightIssue.Error("FFMPEG_PATH_MISSING", "Resolved FFmpeg path does not exist: " + ffmpegPath, ""));
                return;
            }

            // Results are cached per path, so repeated preflights with the same FFmpeg reuse the
            // first probe until RenderHardwareProbe.ResetCache is called.
            RenderHardwareProbeResult probe = RenderHardwareProbe.Probe(ffmpegPath);
            job.HardwareProbe = probe;

            if (!probe.Direct3DDeviceAvailable)
            {
                report.Add(RenderPreflightIssue.Warning(
                    "D3D_DEVICE_UNAVAILABLE",
                    probe.BuildFallbackReason(),
                    string.IsNullOrWhiteSpace(probe.DriverSupportUrl) ? "Check GPU driver installation." : probe.DriverSupportUrl));
            }

            // A missing acceleration setting counts as auto. Only none, cpu or software, compared
            // after trimming and lowercasing, suppress the GPU-encode warning.
            string accel = (job.OutputSettings?.HardwareAcceleration ?? "auto").Trim().ToLowerInvariant();
            bool cpuOnly = accel is "none" or "cpu" or "software";
            if (!cpuOnly && !probe.CanUseHardwareEncode)
            {
                report.Add(RenderPreflightIssue.Warning(
                    "GPU_ENCODE_UNAVAILABLE",
                    probe.BuildFallbackReason(),
                    string.IsNullOrWhiteSpace(probe.DriverSupportUrl) ? "CPU fallback will be used." : probe.DriverSupportUrl));
            }
        }

        /// <summary>
        /// Returns 0 when the root cannot be resolved or the drive query fails, and ValidateOutput
        /// treats 0 as unknown free space.
        /// </summary>
        private static long TryGetAvailableDiskBytes(string path)
        {
            try
            {
                string? root = Path.GetPathRoot(Path.GetFullPath(path));
                if (string.IsNullOrWhiteSpace(root)) return 0;
                DriveInfo drive = new(root);
                return drive.AvailableFreeSpace;
            }
            catch
            {
                return 0;
            }
        }
    }
}
