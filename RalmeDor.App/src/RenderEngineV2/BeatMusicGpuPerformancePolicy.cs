using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.RenderEngineV2.Assembler;
using RalmeDor.Core.RenderEngineV2.Jobs;
using static RalmeDor.Core.RenderEngineV2.Scheduler.PriorityRules;
using System;

namespace RalmeDor.App.RenderEngineV2;

/// <summary>
/// Sets GPU-first render settings and scheduling on Beat and SD card jobs, once for final delivery
/// and once per preview request.
/// </summary>
internal static class BeatMusicGpuPerformancePolicy
{
    public static void ApplyFinalRenderPolicy(ObdemexCardData? card, RenderJob? job)
    {
        // A null card, job or OutputSettings leaves everything unchanged; no exception is thrown.
        if (card is null || job?.OutputSettings is null)
            return;

        // A card counts as Beat either by its Kind or by carrying BeatMusic data, so a card of
        // another kind with BeatMusic still gets the Beat contract.
        bool isBeatCard = card.Kind == ObdemexCardKind.BeatMusic || card.BeatMusic is not null;
        // SD is detected from either the card or the job, so a job tagged SD is handled even when
        // the card kind differs.
        bool isSdCard = card.Kind == ObdemexCardKind.Sd ||
                        job.CardKind == ObdemexCardKind.Sd;

        // Cards that are neither Beat nor SD keep their settings untouched.
        if (!isBeatCard && !isSdCard)
            return;

        // Preserve the established Beat/SD card visuals, but make the reusable runtime GPU-first.
        ApplyGpuFirstSettings(job.OutputSettings, 1080, 1920, interactive: false);

        // Only Beat cards get the native GPU Beat contract; SD-only cards get the shared GPU
        // settings and final scheduling but no Beat fields.
        if (isBeatCard)
        {
            job.NativeGpuBeatCardMainPathRequired = true;
            job.NativeGpuBeatCardPreviewJob = false;
            job.NativeGpuBeatVariantName = card.BeatMusic?.SelectedVariant ?? "Selected Beat Variant";
            job.NativeGpuBeatContractSource = "BeatMusicFinalRender";
        }

        // Final renders run as urgent final delivery and are never paused for playback, so the
        // release delay is zeroed too.
        job.SchedulerClass = RenderJobSchedulerClass.FinalDelivery;
        job.Priority = RenderJobPriority.Urgent;
        job.PauseWhenInteractivePlaybackActive = false;
        job.InteractivePlaybackHoldReleaseDelayMilliseconds = 0;
    }

    public static void ApplyBeatPreviewPolicy(
        RenderJob? job,
        int width,
        int height,
        bool draftVariantPreview)
    {
        // Beat preview is now a bounded real-FX render, not a special lightweight
        // image path. The exact same shared card may show a low-cost draft button
        // and a longer "make preview" button; both are real Beat/SD FX renders.
        if (job?.OutputSettings is null)
            return;

        // Width and height pick the bitrate, Hero FX budget and buffer sizes below; values under 1
        // are treated as 1 by the resolvers.
        ApplyGpuFirstSettings(job.OutputSettings, width, height, interactive: true);

        job.NativeGpuBeatCardMainPathRequired = true;
        job.NativeGpuBeatCardPreviewJob = true;
        // A name already on the job is kept; the placeholder fills in only when it is null or
        // blank.
        if (string.IsNullOrWhiteSpace(job.NativeGpuBeatVariantName))
            job.NativeGpuBeatVariantName = "Selected Beat Variant";

        // Either dimension counts, so 1080x1350 or 720x1920 both report the FullHdMax source, even
        // though ResolvePreviewTier goes by pixel count.
        job.NativeGpuBeatContractSource = draftVariantPreview
            ? "BeatVariantLowResRealFxPreview"
            : width >= 1080 || height >= 1920
                ? "BeatLabFullHdMaxRealFxPreview"
                : "BeatLabHdRealFxPreview";

        job.NativeGpuPreviewSystemRequired = true;
        job.NativeGpuPreviewJob = true;
        job.NativeGpuPreviewQualityTier = draftVariantPreview
            ? "LowResRealFx"
            : ResolvePreviewTier(width, height);
        // The preview contract source mirrors the Beat source chosen above, so this must stay
        // after that assignment.
        job.NativeGpuPreviewContractSource = job.NativeGpuBeatContractSource;
        job.SchedulerClass = draftVariantPreview
            ? RenderJobSchedulerClass.VariantDraftPreview
            : RenderJobSchedulerClass.InteractivePreview;
        // Preview jobs must not suspend themselves while the playhead/player is active.
        // The ClickWorker + gates can run alongside playback; UI will show a clickable/playable tile when ready.
        job.PauseWhenInteractivePlaybackActive = false;
        job.InteractivePlaybackHoldReleaseDelayMilliseconds = 0;
        // Draft previews stay at Normal so the selected card's full preview is picked first.
        job.Priority = draftVariantPreview ? RenderJobPriority.Normal : RenderJobPriority.SelectedCard;
    }

    /// <summary>
    /// Shared settings for final and preview jobs; interactive picks the preview buffer sizes and
    /// limits, otherwise the final-render values apply.
    /// </summary>
    private static void ApplyGpuFirstSettings(
        RenderOutputSettings settings,
        int width,
        int height,
        bool interactive)
    {
        settings.HardwareAcceleration = "auto";
        settings.AllowCpuFallback = true;
        settings.VideoPreset = "fast";
        settings.HardwareBitrateKbps = ResolveBitrate(width, height, interactive);
        settings.PreferGpuEffects = true;
        settings.EnableGpuEffectIsland = true;
        settings.AllowGpuEffectCpuFallback = true;
        settings.EnableGpuVideoDecode = true;
        // Only previews may fall back to CPU decode; final renders require GPU decode.
        settings.AllowGpuDecodeCpuFallback = interactive;
        settings.EnableGpuOverlay = true;
        settings.EnableGpuAlphaCompositeOverlay = true;
        settings.AllowGpuOverlayCpuFallback = true;
        settings.EnableZeroCopyPath = true;
        settings.EnableStreamingRenderCore = true;
        settings.CaptureFramesDuringStreaming = false;
        settings.InteractivePreviewRenderPriority = interactive;
        settings.EnableActiveGpuFrameContract = true;
        settings.PreferGpuResidentIntermediateFrames = true;
        settings.PreferGpuNv12OutputPrep = true;
        settings.PreferredGpuIntermediateFormat = "rgba";
        settings.PreferredEncoderInputPixelFormat = "nv12";
        // Keep the whole SD/Beat FX chain shared at RGBA,
        // then convert only for the FFmpeg input. Do not start the chain as NV12;
        // that creates a cross-format hidden GPU boundary around each effect pass.
        // If a future backend can carry native NV12 through the same chain, this
        // flag can be turned back on after that boundary is removed.
        settings.EnableGpuPackedNv12Readback = false;
        settings.AllowCpuRgbaToNv12Fallback = true;
        settings.PreferCrossVendorD3D11VideoDecode = false;
        settings.AllowVendorSpecificVideoDecode = true;
        settings.EnableGpuFriendlyVideoInputSegmentProducer = true;
        // Final renders skip the temp raw decode path; previews keep it available.
        settings.DisableVideoInputTempRawDecode = !interactive;
        settings.EnableDirectNv12VideoPassThroughDecode = true;
        settings.EnableMixedRgbaNv12VideoSourceDecode = true;
        settings.LogVideoDecodeFrameKinds = true;
        settings.LogEncoderInputFrameKinds = true;
        settings.WriteGpuVideoPathProofReports = true;

        settings.EnableNativeGpuPreviewSystem = true;
        settings.RequireNativeGpuPreviewLiveSurfaceCache = true;
        settings.RequireNativeGpuPreviewChangedRangeRerender = true;
        settings.RequireNativeGpuPreviewScrubFriendlyPath = true;
        settings.RequireNativeGpuPreviewFinalParity = true;
        settings.LogNativeGpuPreviewSystemContract = true;

        // Native GPU Hero FX Pro: requested preview/final GPU jobs must
        // resolve the no-user GPU-only determinism tier and keep the extra trails,
        // anchors, masks and per-card ownership guarantees required by SD/Beat.
        settings.EnableNativeGpuHeroFxPro = true;
        settings.RequireNativeGpuHeroFxTemporalTrails = true;
        settings.RequireNativeGpuHeroFxAnchorsAndMasks = true;
        settings.RequireNativeGpuHeroFxUserOwnershipProof = true;
        settings.LogNativeGpuHeroFxProContract = true;
        settings.NativeGpuHeroFxMaxCostUnitsPerFrame = ResolveHeroFxBudget(width, height, interactive);

        if (interactive)
        {
            // 540 px wide is the dividing line between small and large previews for every sizing
            // value in this block.
            settings.StreamingFrameBufferCapacity = width <= 540 ? 10 : 18;
            settings.GpuFramePacketPoolCapacity = width <= 540 ? 10 : 14;
            // Interactive preview may decode a small video window, but must not ask ffmpeg
            // for a full 30s boundary when the first preview visibly sits at the beginning.
            settings.VideoInputDecodeSegmentSeconds = width <= 540 ? 7.0 : 14.0;
            settings.VideoInputDecodeSegmentMaxFrames = width <= 540 ? 180 : 360;
            settings.WarnCpuRgbaVideoDecodePipeBytes = 96 * 1024 * 1024L;
            settings.NativeGpuPreviewTargetLatencyMilliseconds = width <= 540 ? 150 : 220;
            settings.NativeGpuPreviewCacheFrameBudget = width <= 540 ? 56 : 72;
            settings.NativeGpuPreviewChangedRangeFrameBudget = width <= 540 ? 84 : 120;
            // Returns early so the final-render values below never overwrite the preview values.
            return;
        }

        settings.StreamingFrameBufferCapacity = 60;
        settings.GpuFramePacketPoolCapacity = 24;
        settings.VideoInputDecodeSegmentSeconds = 30.0;
        settings.VideoInputDecodeSegmentMaxFrames = 960;
        settings.WarnCpuRgbaVideoDecodePipeBytes = 384 * 1024 * 1024L;
        settings.NativeGpuPreviewTargetLatencyMilliseconds = 220;
        settings.NativeGpuPreviewCacheFrameBudget = 90;
        settings.NativeGpuPreviewChangedRangeFrameBudget = 180;
    }


    /// <summary>
    /// Per-frame Hero FX cost budget by pixel count. Preview tiers rise with size, for example
    /// 1080x480 gives 420 and 1280x720 gives 540. Final renders start at 1440 for 1920x1080 or more
    /// and 960 for 720p or more, with 720 below that.
    /// </summary>
    private static int ResolveHeroFxBudget(int width, int height, bool interactive)
    {
        // Casting to long stops width times height from overflowing int; Max(1, ...) keeps zero or
        // negative sizes at the lowest tier.
        long pixels = (long)Math.Max(1, width) * Math.Max(1, height);
        if (interactive)
        {
            if (pixels <= 1080L * 480L) return 420;
            if (pixels <= 1280L * 720L) return 540;
            return 720;
        }

        if (pixels >= 1920L * 1080L) return 1440;
        if (pixels >= 1280L * 720L) return 960;
        return 720;
    }

    /// <summary>
    /// The limits match the interactive Hero FX budget, so LowResRealFx pairs with 420 and HDRealFx
    /// with 540.
    /// </summary>
    private static string ResolvePreviewTier(int width, int height)
    {
        long pixels = (long)Math.Max(1, width) * Math.Max(1, height);
        if (pixels <= 1080L * 480L)
            return "LowResRealFx";
        if (pixels <= 1280L * 720L)
            return "HDRealFx";
        return "FullHDMaxRealFx";
    }

    /// <summary>
    /// Bitrate in kbps. A 720x1280 preview is 921,600 px, which fits the 1280x720 step and gives
    /// 5200. Final renders use 9000 below 1920x1080 pixels and 16000 at or above it.
    /// </summary>
    private static int ResolveBitrate(int width, int height, bool interactive)
    {
        long pixels = (long)Math.Max(1, width) * Math.Max(1, height);
        if (interactive)
        {
            if (pixels <= 640L * 360L) return 900;
            if (pixels <= 854L * 480L) return 1300;
            if (pixels <= 1080L * 480L) return 2400;
            if (pixels <= 1280L * 720L) return 5200;
            return 8500;
        }

        return pixels < 1920L * 1080L ? 9000 : 16000;
    }
}
