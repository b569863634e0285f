/*
 * Builds the encoder boundary plan for a render job from its output settings. It copies size,
 * frame rate and requirement flags, picks the encoder name and input pixel format, and estimates
 * per-frame pipe bytes and the number of frames to encode. It then walks an ordered list of gates
 * that either return a CpuFallback plan with a reason or settle on one of the D3D11 NV12 boundary
 * kinds. The plan class is a mutable carrier with a summary line, and
 * NativeGpuEncoderBoundaryContractReport.FromPlan reads its flags to decide readiness.
 */
using System;
using RalmeDor.Core.RenderEngineV2.Assembler;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.Encoder
{
    /// <summary>
    /// Describes the actual media-output boundary that native GPU rendering can use.
    /// This is separate from A-I render/finalization: A-I can be Native while Category E
    /// still needs a GPU encoder boundary or an explicit CPU/FFmpeg bridge.
    /// </summary>
    public sealed class NativeGpuEncoderBoundaryPlan
    {
        public NativeGpuEncoderBoundaryKind BoundaryKind { get; set; }
        public string EncoderName { get; set; } = string.Empty;
        public NativeGpuEncoderInputPixelFormat InputPixelFormat { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public double FrameRate { get; set; }
        public string HardwareMode { get; set; } = string.Empty;
        public bool HardwareEncoderRequired { get; set; }
        public bool HardwareEncoderAvailable { get; set; }
        public bool Nv12SurfaceRequired { get; set; }
        public bool Nv12SurfaceAvailable { get; set; }
        public bool EvenDimensionsRequired { get; set; } = true;
        public bool EvenDimensionsAvailable { get; set; }
        public bool FfmpegRawvideoBridgeRequired { get; set; }
        public bool CpuReadbackBridgeAllowed { get; set; }
        public bool ZeroCopyHardwareEncoderAvailable { get; set; }
        public int PlannedEncoderReadyFrames { get; set; }
        public long EstimatedPipeBytesPerFrame { get; set; }
        public string Reason { get; set; } = string.Empty;

        /// <summary>
        /// Both sides must be positive and even, meaning the low bit is clear; 1920x1080 passes,
        /// while 1919x1080 or 0x1080 fail.
        /// </summary>
        public bool HasValidNv12Shape => Width > 0 && Height > 0 && (Width & 1) == 0 && (Height & 1) == 0;

        public static NativeGpuEncoderBoundaryPlan NotRequired(string reason)
        {
            return new NativeGpuEncoderBoundaryPlan
            {
                BoundaryKind = NativeGpuEncoderBoundaryKind.NotRequired,
                InputPixelFormat = NativeGpuEncoderInputPixelFormat.Rgba8,
                Reason = string.IsNullOrWhiteSpace(reason) ? "Native encoder boundary is not required for this job." : reason.Trim()
            };
        }

        public string BuildSummary()
        {
            var format = InputPixelFormat == NativeGpuEncoderInputPixelFormat.Unknown ? "unknown" : InputPixelFormat.ToString();
            return $"Boundary={BoundaryKind}; Format={format}; Encoder={EncoderName}; Size={Width}x{Height}; Fps={FrameRate:0.###}; Hardware={HardwareEncoderAvailable}; Nv12Surface={Nv12SurfaceAvailable}; Bridge={FfmpegRawvideoBridgeRequired}; ZeroCopy={ZeroCopyHardwareEncoderAvailable}; Frames={PlannedEncoderReadyFrames}";
        }
    }

    public static class NativeGpuEncoderBoundaryPlanner
    {
        /// <summary>
        /// A null OutputSettings is replaced with default settings, whereas a null job throws.
        /// </summary>
        public static NativeGpuEncoderBoundaryPlan Build(RenderJob job)
        {
            if (job == null) throw new ArgumentNullException(nameof(job));
            var settings = job.OutputSettings ?? new RenderOutputSettings();
            // A non-positive frame rate becomes 30, a blank hardware mode becomes auto, and the
            // rawvideo bridge is marked required whenever true surface encode is not demanded. The
            // job's active encoder name wins; otherwise the name is derived from the hardware
            // mode. ZeroCopyHardwareEncoderAvailable starts false and nothing later in this method
            // sets it.
            var plan = new NativeGpuEncoderBoundaryPlan
            {
                Width = settings.Width,
                Height = settings.Height,
                FrameRate = settings.FrameRate > 0 ? settings.FrameRate : 30.0,
                HardwareMode = string.IsNullOrWhiteSpace(settings.HardwareAcceleration) ? "auto" : settings.HardwareAcceleration.Trim(),
                HardwareEncoderRequired = settings.RequireNativeGpuHardwareEncoderBoundary,
                Nv12SurfaceRequired = settings.RequireNativeGpuNv12EncoderSurface,
                CpuReadbackBridgeAllowed = settings.AllowNativeGpuEncoderReadbackBridge,
                ZeroCopyHardwareEncoderAvailable = false,
                FfmpegRawvideoBridgeRequired = !settings.RequireNativeGpuTrueSurfaceEncodeNoFfmpegRawvideo,
                EncoderName = string.IsNullOrWhiteSpace(job.ActiveEncoderName) ? ResolveRequestedEncoderName(settings) : job.ActiveEncoderName
            };
            // Only a preferred format of p010, in any case, selects P010. Every other value falls
            // back to NV12 as the input format, although the surface check below still needs the
            // exact string nv12.
            var preferredFormat = GpuFrameFormatPolicy.ResolvePreferredEncoderInput(settings);
            plan.InputPixelFormat = string.Equals(preferredFormat, "p010", StringComparison.OrdinalIgnoreCase)
                ? NativeGpuEncoderInputPixelFormat.P010
                : NativeGpuEncoderInputPixelFormat.Nv12;
            plan.EvenDimensionsAvailable = plan.HasValidNv12Shape;
            // Estimated for one NV12 frame; a zero or negative dimension gives 0 without calling
            // the estimator.
            plan.EstimatedPipeBytesPerFrame = plan.Width > 0 && plan.Height > 0
                ? GpuFrameFormatPolicy.EstimateBytes(plan.Width, plan.Height, 1, "nv12")
                : 0L;
            // Sources are tried in order: the frame stream's expected count if positive, then the
            // generated frame list if present even when empty, then the timeline contract. The
            // result is raised to at least 1, so an empty generated list yields 1 frame.
            var plannedFrames = 0;
            if (job.FrameStream != null && job.FrameStream.Stats.ExpectedFrameCount > 0)
                plannedFrames = job.FrameStream.Stats.ExpectedFrameCount;
            else if (job.GeneratedFrames != null)
                plannedFrames = job.GeneratedFrames.Count;
            else if (job.TimelineContract?.ExpectedFrameCount > 0)
                plannedFrames = job.TimelineContract.ExpectedFrameCount;
            plan.PlannedEncoderReadyFrames = Math.Max(1, plannedFrames);
            // Any hardware mode except none, cpu or software counts as a request, but the name
            // libx264 still rules it out. For example, mode auto with active encoder libx264 gives
            // false, while mode nvenc with no active encoder resolves to h264_nvenc and gives
            // true.
            plan.HardwareEncoderAvailable = IsHardwareEncoderRequested(settings) && !string.Equals(plan.EncoderName, "libx264", StringComparison.OrdinalIgnoreCase);
            plan.Nv12SurfaceAvailable = settings.EnableNativeGpuNv12EncoderBoundary &&
                                        settings.PreferGpuNv12OutputPrep &&
                                        string.Equals(preferredFormat, "nv12", StringComparison.OrdinalIgnoreCase) &&
                                        plan.EvenDimensionsAvailable;

            // The gates below run in order, and the first one that fails returns a CpuFallback
            // plan with its reason while keeping the flags already computed for diagnostics.
            if (!settings.EnableNativeGpuEncoderBoundary)
            {
                plan.BoundaryKind = NativeGpuEncoderBoundaryKind.CpuFallback;
                plan.Reason = "EnableNativeGpuEncoderBoundary is false.";
                return plan;
            }
            if (!plan.HardwareEncoderAvailable)
            {
                plan.BoundaryKind = NativeGpuEncoderBoundaryKind.CpuFallback;
                plan.Reason = "No hardware encoder is selected/available for the Native encoder boundary.";
                return plan;
            }
            if (!plan.Nv12SurfaceAvailable)
            {
                plan.BoundaryKind = NativeGpuEncoderBoundaryKind.CpuFallback;
                plan.Reason = "Native NV12 encoder surface is unavailable for the selected output shape/settings.";
                return plan;
            }

            // ZeroCopyHardwareEncoderAvailable is still false here, so this gate falls back
            // whenever true surface encode is required.
            if (settings.RequireNativeGpuTrueSurfaceEncodeNoFfmpegRawvideo && !plan.ZeroCopyHardwareEncoderAvailable)
            {
                plan.BoundaryKind = NativeGpuEncoderBoundaryKind.CpuFallback;
                plan.Reason = "True native surface encoder output is required, but the current backend still needs the FFmpeg rawvideo bridge. Native main must fallback until the surface MP4 encoder backend is installed.";
                return plan;
            }

            // For the same reason, a plan that reaches this point always takes the FFmpeg rawvideo
            // bridge kind.
            plan.BoundaryKind = plan.ZeroCopyHardwareEncoderAvailable
                ? NativeGpuEncoderBoundaryKind.D3D11Nv12SurfaceToHardwareEncoder
                : NativeGpuEncoderBoundaryKind.D3D11Nv12SurfaceToFfmpegRawvideoBridge;
            plan.Reason = plan.ZeroCopyHardwareEncoderAvailable
                ? "Native D3D11 NV12 surfaces can be handed to the hardware encoder."
                : "Native D3D11 NV12 surfaces are ready, but this is still an explicit FFmpeg rawvideo bridge and must not be counted as zero-copy.";
            return plan;
        }

        /// <summary>
        /// The mode is trimmed and lower-cased and a blank value means auto, so any unrecognised
        /// name also counts as a hardware request.
        /// </summary>
        public static bool IsHardwareEncoderRequested(RenderOutputSettings settings)
        {
            var mode = (string.IsNullOrWhiteSpace(settings.HardwareAcceleration) ? "auto" : settings.HardwareAcceleration.Trim()).ToLowerInvariant();
            return mode is not ("none" or "cpu" or "software");
        }

        /// <summary>
        /// Maps vendor aliases to FFmpeg encoder names and software modes to libx264. Auto or any
        /// unrecognised mode becomes auto-hardware, which is not libx264 and so counts as an
        /// available hardware encoder when hardware is requested.
        /// </summary>
        private static string ResolveRequestedEncoderName(RenderOutputSettings settings)
        {
            var mode = (string.IsNullOrWhiteSpace(settings.HardwareAcceleration) ? "auto" : settings.HardwareAcceleration.Trim()).ToLowerInvariant();
            return mode switch
            {
                "nvenc" or "nvidia" => "h264_nvenc",
                "amf" or "amd" => "h264_amf",
                "intel" or "qsv" => "h264_qsv",
                "cpu" or "none" or "software" => "libx264",
                _ => "auto-hardware"
            };
        }
    }
}
