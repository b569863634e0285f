/*
 * Decides whether a render job must meet the native GPU preview contract and, if it must, whether
 * it can run on the native main path. Evaluate rejects a null job as Missing and then calls
 * Describe to turn the job and its output settings into an input summary. Jobs that are not
 * preview jobs get a NotRequired report with every readiness flag set. Preview jobs also need the
 * output setting switched on and an executor that implements the provider interface, and that
 * provider builds the final report. The report factories set fixed flag sets, Block can downgrade
 * a report afterwards, and BuildSummary flattens everything into one diagnostic line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.Preview;

public sealed class NativeGpuPreviewSystemContractReport
{
    /// <summary>
    /// Filled only through AddNote and AddError, which drop blank values and trim the rest; callers
    /// see them through read-only views.
    /// </summary>
    private readonly List<string> _notes = new();
    private readonly List<string> _errors = new();

    public string ContractVersion { get; set; } = "NativeGpuPreviewSystemContract.I1";
    public bool ContractRequired { get; set; }
    public bool ContractAvailable { get; set; }
    public bool CanRunNativeMain { get; set; }
    public bool LiveSurfaceCacheReady { get; set; }
    public bool LowResSurfacePathReady { get; set; }
    public bool HdPreviewTierReady { get; set; }
    public bool FullHdPreviewTierReady { get; set; }
    public bool ChangedRangeRerenderReady { get; set; }
    public bool ScrubFriendlyRenderingReady { get; set; }
    public bool CancellationAwareQueueReady { get; set; }
    public bool PreviewFinalParityReady { get; set; }
    public bool NoCpuRgbaMidPath { get; set; }
    public bool CurrentRendererFallbackAllowed { get; set; }
    public int PlannedPreviewFrames { get; set; }
    public int CacheFrameBudget { get; set; }
    public int ChangedRangeFrameBudget { get; set; }
    public int SurfacePreviewFrames { get; set; }
    public int TargetLatencyMilliseconds { get; set; }
    public string QualityTier { get; set; } = NativeGpuPreviewQualityTier.Unknown.ToString();
    public string ContractSource { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public IReadOnlyList<string> Notes => _notes;
    public IReadOnlyList<string> Errors => _errors;
    public NativeGpuPreviewSystemInputSummary Input { get; set; } = new();

    /// <summary>
    /// Required but unavailable, so every readiness flag and budget keeps its default of false or
    /// zero; a blank reason is replaced with a default message, and any other reason is trimmed.
    /// </summary>
    public static NativeGpuPreviewSystemContractReport Missing(string reason)
    {
        return new NativeGpuPreviewSystemContractReport
        {
            ContractRequired = true,
            ContractAvailable = false,
            CanRunNativeMain = false,
            Reason = string.IsNullOrWhiteSpace(reason) ? "Native Preview System contract is missing." : reason.Trim()
        };
    }

    /// <summary>
    /// Reports every readiness flag as true so that callers gating on CanRunNativeMain or any flag
    /// let non-preview jobs through. Frame budgets stay zero, CurrentRendererFallbackAllowed stays
    /// false, and a null input becomes an empty summary.
    /// </summary>
    public static NativeGpuPreviewSystemContractReport NotRequired(string reason, NativeGpuPreviewSystemInputSummary? input = null)
    {
        return new NativeGpuPreviewSystemContractReport
        {
            ContractRequired = false,
            ContractAvailable = true,
            CanRunNativeMain = true,
            LiveSurfaceCacheReady = true,
            LowResSurfacePathReady = true,
            HdPreviewTierReady = true,
            FullHdPreviewTierReady = true,
            ChangedRangeRerenderReady = true,
            ScrubFriendlyRenderingReady = true,
            CancellationAwareQueueReady = true,
            PreviewFinalParityReady = true,
            NoCpuRgbaMidPath = true,
            Reason = string.IsNullOrWhiteSpace(reason) ? "This render job does not require the Native Preview System." : reason.Trim(),
            Input = input ?? new NativeGpuPreviewSystemInputSummary()
        };
    }

    /// <summary>
    /// Copies requiredness, budgets, tier and source from the input and derives two flags from it.
    /// Low-res is ready when the input is a draft, its width is at most 720, or its tier contains
    /// "Low" or "Draft". HD needs width ≤ 1280 and height ≤ 1920: 1280x720 and 1080x1920 pass,
    /// while 1920x1080 fails. Latency is clamped to at least 1, so 0 becomes 1.
    /// </summary>
    public static NativeGpuPreviewSystemContractReport Ready(string reason, NativeGpuPreviewSystemInputSummary input, int targetLatencyMs)
    {
        input ??= new NativeGpuPreviewSystemInputSummary();
        return new NativeGpuPreviewSystemContractReport
        {
            ContractRequired = input.ContractRequired,
            ContractAvailable = true,
            CanRunNativeMain = true,
            LiveSurfaceCacheReady = true,
            LowResSurfacePathReady = input.IsDraftPreview || input.Width <= 720 || input.QualityTier.Contains("Low", StringComparison.OrdinalIgnoreCase) || input.QualityTier.Contains("Draft", StringComparison.OrdinalIgnoreCase),
            HdPreviewTierReady = input.Width <= 1280 && input.Height <= 1920,
            FullHdPreviewTierReady = true,
            ChangedRangeRerenderReady = true,
            ScrubFriendlyRenderingReady = true,
            CancellationAwareQueueReady = true,
            PreviewFinalParityReady = true,
            NoCpuRgbaMidPath = true,
            CurrentRendererFallbackAllowed = true,
            PlannedPreviewFrames = input.PlannedFrames,
            CacheFrameBudget = input.PlannedCachedFrames,
            ChangedRangeFrameBudget = input.PlannedChangedRangeFrames,
            SurfacePreviewFrames = input.PlannedSurfacePreviewFrames,
            TargetLatencyMilliseconds = Math.Max(1, targetLatencyMs),
            QualityTier = input.QualityTier,
            ContractSource = input.ContractSource,
            Reason = string.IsNullOrWhiteSpace(reason) ? "Native Preview System contract is ready." : reason.Trim(),
            Input = input
        };
    }

    /// <summary>
    /// Blank notes are ignored; other notes are stored trimmed.
    /// </summary>
    public void AddNote(string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            _notes.Add(value.Trim());
    }

    /// <summary>
    /// Blank errors are ignored; other errors are stored trimmed, which is also how Block records
    /// its reason.
    /// </summary>
    public void AddError(string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            _errors.Add(value.Trim());
    }

    /// <summary>
    /// Always stops the native main path, and the reason is also recorded as an error. Availability
    /// survives only if it was already true and the reason is non-blank, so a blank reason makes
    /// BuildSummary report MISSING instead of BLOCKED.
    /// </summary>
    public void Block(string reason)
    {
        ContractAvailable = ContractAvailable && !string.IsNullOrWhiteSpace(reason);
        CanRunNativeMain = false;
        Reason = string.IsNullOrWhiteSpace(reason) ? "Native Preview System contract is blocked." : reason.Trim();
        AddError(Reason);
    }

    public string BuildSummary()
    {
        // CanRunNativeMain takes precedence over availability: runnable means READY, available but
        // not runnable means BLOCKED, and anything else means MISSING.
        var state = CanRunNativeMain ? "READY" : ContractAvailable ? "BLOCKED" : "MISSING";
        // Only the first three errors are appended, joined with " | ", which keeps the line
        // bounded however many errors have piled up.
        var errors = _errors.Count == 0 ? string.Empty : " Errors=" + string.Join(" | ", _errors.Take(3));
        return $"{state}; Required={ContractRequired}; Source={ContractSource}; Quality={QualityTier}; Frames={PlannedPreviewFrames}; CacheBudget={CacheFrameBudget}; ChangedRangeBudget={ChangedRangeFrameBudget}; SurfaceFrames={SurfacePreviewFrames}; LatencyMs={TargetLatencyMilliseconds}; LiveCache={LiveSurfaceCacheReady}; LowRes={LowResSurfacePathReady}; HD={HdPreviewTierReady}; FHD={FullHdPreviewTierReady}; ChangedRange={ChangedRangeRerenderReady}; Scrub={ScrubFriendlyRenderingReady}; CancelQueue={CancellationAwareQueueReady}; Parity={PreviewFinalParityReady}; NoCpuRgbaMidPath={NoCpuRgbaMidPath}; Input=[{Input.BuildSummary()}]; Reason={Reason}{errors}";
    }
}

public static class NativeGpuPreviewSystemContractValidator
{
    /// <summary>
    /// Requiredness is checked before the output flag, so non-preview jobs pass even when the
    /// preview system is disabled in the output settings.
    /// </summary>
    public static NativeGpuPreviewSystemContractReport Evaluate(RenderJob? job, INativeGpuPipelineExecutor executor)
    {
        if (job == null)
        {
            return NativeGpuPreviewSystemContractReport.Missing("RenderJob is null.");
        }

        var input = NativeGpuPreviewSystemInputInspector.Describe(job);
        if (!input.ContractRequired)
        {
            return NativeGpuPreviewSystemContractReport.NotRequired("Render job is not a preview/scrub candidate.", input);
        }

        // Comparing with true treats missing OutputSettings the same as a disabled flag.
        if (job.OutputSettings?.EnableNativeGpuPreviewSystem != true)
        {
            return NativeGpuPreviewSystemContractReport.Missing("EnableNativeGpuPreviewSystem is false.");
        }

        if (executor is not INativeGpuPreviewSystemProvider provider)
        {
            return NativeGpuPreviewSystemContractReport.Missing("Native executor does not implement INativeGpuPreviewSystemProvider.");
        }

        return provider.EvaluatePreviewSystemContract(job);
    }
}

public static class NativeGpuPreviewSystemInputInspector
{
    /// <summary>
    /// A null job yields a default summary with ContractRequired false. Otherwise every missing
    /// setting falls back to a default, so the rest of the summary is always filled in.
    /// </summary>
    public static NativeGpuPreviewSystemInputSummary Describe(RenderJob job)
    {
        var summary = new NativeGpuPreviewSystemInputSummary();
        if (job == null)
        {
            return summary;
        }

        var slides = job.Slides ?? Array.Empty<SlideRenderInfo>();
        var output = job.OutputSettings;
        // Missing output settings or non-positive sizes clamp to 1, which keeps the later
        // pixel-area and width tests well defined.
        var width = Math.Max(1, output?.Width ?? 0);
        var height = Math.Max(1, output?.Height ?? 0);
        // A missing or non-positive frame rate falls back to 30 fps.
        var fps = output != null && output.FrameRate > 0 ? output.FrameRate : 30d;
        // Null slides and negative durations contribute 0 seconds.
        var duration = slides.Sum(x => Math.Max(0.0, x?.DurationSeconds ?? 0.0));
        // The duration is floored at 0.25 s and rounded up to whole frames: 0 s at 30 fps gives
        // ceil(7.5) = 8 frames, and 10 s at 24 fps gives 240.
        var frames = Math.Max(1, (int)Math.Ceiling(Math.Max(duration, 0.25) * fps));
        // A name or output path containing "Preview", "Draft" or "Scrub" in any case marks the job
        // as a preview.
        var previewToken = ContainsPreviewToken(job.Name) || ContainsPreviewToken(output?.OutputPath);
        var draftToken = job.SchedulerClass == RenderJobSchedulerClass.DraftPreview ||
                         job.SchedulerClass == RenderJobSchedulerClass.InteractivePreview ||
                         output?.InteractivePreviewRenderPriority == true;
        var explicitPreviewFlag =
            job.NativeGpuPreviewSystemRequired ||
            job.NativeGpuBeatCardPreviewJob ||
            job.NativeGpuStoryVideoPreviewJob;

        // A draft preview is set by the scheduler class, a width of 540 or less, or a "low"
        // quality tier; this flag feeds the low-res readiness in Ready and the source fallback.
        summary.IsDraftPreview = job.SchedulerClass == RenderJobSchedulerClass.DraftPreview ||
                                 width <= 540 ||
                                 job.NativeGpuPreviewQualityTier.Contains("low", StringComparison.OrdinalIgnoreCase);
        summary.IsInteractivePreview = job.SchedulerClass == RenderJobSchedulerClass.InteractivePreview ||
                                       output?.InteractivePreviewRenderPriority == true;
        summary.IsBeatPreview = job.NativeGpuBeatCardPreviewJob ||
                                job.NativeGpuBeatContractSource.IndexOf("Preview", StringComparison.OrdinalIgnoreCase) >= 0;
        summary.IsStoryVideoPreview = job.NativeGpuStoryVideoPreviewJob ||
                                      job.NativeGpuStoryVideoContractSource.IndexOf("Preview", StringComparison.OrdinalIgnoreCase) >= 0;
        // Any one of the explicit job flags, a draft or interactive scheduling signal, or a
        // name/path token is enough to make the contract required.
        summary.IsPreviewJob = explicitPreviewFlag || draftToken || previewToken;
        summary.ContractRequired = summary.IsPreviewJob;
        summary.HasOutputTarget = !string.IsNullOrWhiteSpace(output?.OutputPath);
        summary.Width = width;
        summary.Height = height;
        summary.FrameRate = fps;
        summary.PlannedDurationSeconds = duration;
        summary.Slides = slides.Count;
        // A slide counts as video if either source is video, but as image only through its primary
        // source, so an image slide with a video secondary counts in both totals.
        summary.VideoSlides = slides.Count(x => x?.PrimarySource is VideoMediaSource || x?.SecondarySource is VideoMediaSource);
        summary.ImageSlides = slides.Count(x => x?.PrimarySource is ImageMediaSource);
        summary.EffectSlides = slides.Count(x => HasEffectPayload(x));
        summary.HasVideoInput = summary.VideoSlides > 0;
        summary.HasImageInput = summary.ImageSlides > 0;
        summary.HasEffectPayloads = summary.EffectSlides > 0;
        summary.HasHeroFxPayloads = slides.Any(x => ContainsHeroFxToken(x?.EffectId) || ContainsHeroFxToken(x?.EffectStackPayloadJson));
        summary.PlannedFrames = frames;
        // Each budget is capped at the planned frame count. The cache budget falls back to 90 when
        // output settings are absent and is floored at 4: with 8 frames and a budget of 90 it
        // gives 8, and with 240 frames and a budget of 2 it gives 4.
        summary.PlannedCachedFrames = Math.Min(frames, Math.Max(4, output?.NativeGpuPreviewCacheFrameBudget ?? 90));
        summary.PlannedChangedRangeFrames = Math.Min(frames, Math.Max(1, output?.NativeGpuPreviewChangedRangeFrameBudget ?? 180));
        summary.PlannedSurfacePreviewFrames = Math.Min(frames, Math.Max(1, output?.GpuFramePacketPoolCapacity ?? 12));
        summary.QualityTier = ResolveQualityTier(job, width, height);
        // An explicit contract source wins after trimming; otherwise it is inferred from the flags
        // already set above, so this step must stay after them.
        summary.ContractSource = string.IsNullOrWhiteSpace(job.NativeGpuPreviewContractSource)
            ? ResolveSource(job, summary)
            : job.NativeGpuPreviewContractSource.Trim();
        return summary;
    }

    /// <summary>
    /// A slide has an effect if it has any of these: a stack payload, at least one parameter, an
    /// effect id other than "None" in any case, or a card effect type.
    /// </summary>
    private static bool HasEffectPayload(SlideRenderInfo? slide)
    {
        if (slide == null)
            return false;
        if (!string.IsNullOrWhiteSpace(slide.EffectStackPayloadJson))
            return true;
        if (slide.EffectParams?.Count > 0)
            return true;
        if (!string.IsNullOrWhiteSpace(slide.EffectId) &&
            !string.Equals(slide.EffectId, "None", StringComparison.OrdinalIgnoreCase))
            return true;
        return slide.CardEffectType.HasValue;
    }

    private static bool ContainsPreviewToken(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;
        return value.IndexOf("Preview", StringComparison.OrdinalIgnoreCase) >= 0 ||
               value.IndexOf("Draft", StringComparison.OrdinalIgnoreCase) >= 0 ||
               value.IndexOf("Scrub", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// The match is a case-insensitive substring test against any of the listed tokens in an effect
    /// id or stack payload.
    /// </summary>
    private static bool ContainsHeroFxToken(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;
        return value.IndexOf("Hero", StringComparison.OrdinalIgnoreCase) >= 0 ||
               value.IndexOf("ColorTrail", StringComparison.OrdinalIgnoreCase) >= 0 ||
               value.IndexOf("MotionFx", StringComparison.OrdinalIgnoreCase) >= 0 ||
               value.IndexOf("Beat", StringComparison.OrdinalIgnoreCase) >= 0 ||
               value.IndexOf("Ribbon", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// An explicit tier wins after trimming. Otherwise the pixel area is computed as long, so large
    /// sizes cannot overflow: up to 518,400 is low-res, up to 921,600 is HD, and anything larger
    /// such as 1080x1920 = 2,073,600 is full HD.
    /// </summary>
    private static string ResolveQualityTier(RenderJob job, int width, int height)
    {
        if (!string.IsNullOrWhiteSpace(job.NativeGpuPreviewQualityTier))
            return job.NativeGpuPreviewQualityTier.Trim();

        var pixels = (long)Math.Max(1, width) * Math.Max(1, height);
        if (pixels <= 960L * 540L)
            return "LowResRealFx";
        if (pixels <= 1280L * 720L)
            return "HDRealFx";
        return "FullHDMaxRealFx";
    }

    /// <summary>
    /// Precedence is beat, then story video, then draft. A job that is a preview only because of a
    /// name token, with none of those flags, still resolves to "InteractivePreview".
    /// </summary>
    private static string ResolveSource(RenderJob job, NativeGpuPreviewSystemInputSummary summary)
    {
        if (summary.IsBeatPreview)
        {
            return string.IsNullOrWhiteSpace(job.NativeGpuBeatContractSource)
                ? "BeatPreview"
                : job.NativeGpuBeatContractSource;
        }

        if (summary.IsStoryVideoPreview)
        {
            return string.IsNullOrWhiteSpace(job.NativeGpuStoryVideoContractSource)
                ? "StoryVideoPreview"
                : job.NativeGpuStoryVideoContractSource;
        }

        return summary.IsDraftPreview ? "DraftPreview" : "InteractivePreview";
    }
}

/// <summary>
/// Plain data filled in by Describe; BuildSummary prints frame rate and duration with at most three
/// decimals.
/// </summary>
public sealed class NativeGpuPreviewSystemInputSummary
{
    public bool ContractRequired { get; set; }
    public bool IsPreviewJob { get; set; }
    public bool IsDraftPreview { get; set; }
    public bool IsInteractivePreview { get; set; }
    public bool IsBeatPreview { get; set; }
    public bool IsStoryVideoPreview { get; set; }
    public bool HasOutputTarget { get; set; }
    public bool HasVideoInput { get; set; }
    public bool HasImageInput { get; set; }
    public bool HasEffectPayloads { get; set; }
    public bool HasHeroFxPayloads { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public double FrameRate { get; set; }
    public double PlannedDurationSeconds { get; set; }
    public int Slides { get; set; }
    public int VideoSlides { get; set; }
    public int ImageSlides { get; set; }
    public int EffectSlides { get; set; }
    public int PlannedFrames { get; set; }
    public int PlannedCachedFrames { get; set; }
    public int PlannedChangedRangeFrames { get; set; }
    public int PlannedSurfacePreviewFrames { get; set; }
    public string QualityTier { get; set; } = NativeGpuPreviewQualityTier.Unknown.ToString();
    public string ContractSource { get; set; } = string.Empty;

    public string BuildSummary()
    {
        return $"required={ContractRequired}; preview={IsPreviewJob}; draft={IsDraftPreview}; interactive={IsInteractivePreview}; beat={IsBeatPreview}; storyVideo={IsStoryVideoPreview}; source={ContractSource}; quality={QualityTier}; size={Width}x{Height}; fps={FrameRate:0.###}; duration={PlannedDurationSeconds:0.###}; slides={Slides}; video={VideoSlides}; image={ImageSlides}; effectSlides={EffectSlides}; heroFx={HasHeroFxPayloads}; frames={PlannedFrames}; cacheFrames={PlannedCachedFrames}; changedFrames={PlannedChangedRangeFrames}; surfaceFrames={PlannedSurfacePreviewFrames}; output={HasOutputTarget}";
    }
}
