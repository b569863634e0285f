/*
 * Scans a RenderJob and condenses it into a NativeGpuBeatCardInputSummary. The summary holds slide
 * counts by media kind, the planned duration, and counts of effects matched by case-insensitive
 * substrings of their identifiers or parameter keys. The job's preview flag, name, variant and
 * output path fill the remaining fields. IsBeatCardJob is set from the job flags, the card kind,
 * name tokens or any beat-related effect, and it also sets ContractRequired, which the main-path
 * contract validator checks first.
 */
using System;
using System.Linq;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.BeatCard;

/// <summary>
/// Every classification here rests on substrings of names and keys, so renaming an effect, a job or
/// a parameter can change the counts.
/// </summary>
public static class NativeGpuBeatCardInputInspector
{
    /// <summary>
    /// A null job yields an all-default summary with ContractRequired false. Null slides count
    /// toward Slides but are skipped by the loop, as are slides whose sources are neither video nor
    /// image, so Slides can exceed VideoSlides plus ImageSlides.
    /// </summary>
    public static NativeGpuBeatCardInputSummary Describe(RenderJob job)
    {
        var summary = new NativeGpuBeatCardInputSummary();
        if (job == null) return summary;

        summary.PreviewMode = job.NativeGpuBeatCardPreviewJob ? "Preview" : "Final";
        // IsPreviewJob can be true while PreviewMode says "Final" when only the job name carries a
        // preview token.
        summary.IsPreviewJob = job.NativeGpuBeatCardPreviewJob || ContainsBeatPreviewToken(job.Name);
        summary.VariantName = ResolveVariantName(job);
        summary.HasOutputTarget = !string.IsNullOrWhiteSpace(job.OutputSettings?.OutputPath);

        if (job.Slides != null)
        {
            summary.Slides = job.Slides.Count;
            foreach (var slide in job.Slides.Where(x => x != null))
            {
                // A slide counts as video if either source is a video, and as image only if it is
                // not video and its primary is an image; an image primary with a video secondary
                // counts as video.
                if (slide.PrimarySource is VideoMediaSource || slide.SecondarySource is VideoMediaSource)
                {
                    summary.VideoSlides++;
                    // A video slide counts as offset-aware when its duration is above 0.01 seconds
                    // and its playback speed is positive; the contract report's
                    // ClipSegmentBindingReady depends on this count.
                    if (slide.DurationSeconds > 0.01 && slide.PlaybackSpeed > 0.0)
                        summary.SourceOffsetAwareVideoSlides++;
                }
                else if (slide.PrimarySource is ImageMediaSource)
                    summary.ImageSlides++;

                // Negative durations add nothing; slides of 2.5, -1 and 3 seconds total 5.5.
                summary.PlannedDurationSeconds += Math.Max(0.0, slide.DurationSeconds);
                var effectId = ResolveEffectId(slide);
                // One effect can count in several groups: "ColorTrail" matches the beat, hero and
                // color-trail checks at once, and "Orbit" matches both beat and hero.
                if (IsBeatEffect(effectId)) summary.BeatEffectCandidates++;
                if (IsHeroFx(effectId)) summary.HeroFxCandidates++;
                if (effectId.IndexOf("ColorTrail", StringComparison.OrdinalIgnoreCase) >= 0) summary.ColorTrailCandidates++;
                if (!string.IsNullOrWhiteSpace(slide.EffectStackPayloadJson)) summary.EffectStackPayloads++;
                if (HasTargetBinding(slide)) summary.TargetBoundEffects++;
            }
        }

        // Any one of these conditions is enough. CardKind is compared by its ToString text, so
        // only a value whose name reads BeatMusic in any case matches.
        summary.IsBeatCardJob =
            job.NativeGpuBeatCardMainPathRequired ||
            string.Equals(job.CardKind.ToString(), "BeatMusic", StringComparison.OrdinalIgnoreCase) ||
            ContainsBeatPreviewToken(job.Name) ||
            summary.BeatEffectCandidates > 0 || summary.HeroFxCandidates > 0 || summary.ColorTrailCandidates > 0;
        summary.ContractRequired = summary.IsBeatCardJob;
        return summary;
    }

    /// <summary>
    /// An explicit variant name wins, trimmed. Otherwise the method returns the first of "Variant
    /// A" to "Variant D" found in the job name, checked in that order. Failing that, it returns a
    /// generic label when the main path is required, or an empty string, which makes
    /// HasSelectedVariant false.
    /// </summary>
    private static string ResolveVariantName(RenderJob job)
    {
        if (!string.IsNullOrWhiteSpace(job.NativeGpuBeatVariantName)) return job.NativeGpuBeatVariantName.Trim();
        var name = job.Name ?? string.Empty;
        foreach (var variant in new[] { "Variant A", "Variant B", "Variant C", "Variant D" })
            if (name.IndexOf(variant, StringComparison.OrdinalIgnoreCase) >= 0) return variant;
        return job.NativeGpuBeatCardMainPathRequired ? "Selected Beat Variant" : string.Empty;
    }

    /// <summary>
    /// Matches case-insensitively anywhere in the text, so "My beatmusic clip" counts; null or
    /// blank text never matches.
    /// </summary>
    private static bool ContainsBeatPreviewToken(string value) =>
        !string.IsNullOrWhiteSpace(value) && (value.IndexOf("BeatMusic", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                              value.IndexOf("Beat Preview", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                              value.IndexOf("BeatMusic_Preview", StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>
    /// Prefers the trimmed EffectId and otherwise uses the card effect type's text. An empty string
    /// results when both are absent, and the substring checks treat it as no match.
    /// </summary>
    private static string ResolveEffectId(SlideRenderInfo slide) =>
        !string.IsNullOrWhiteSpace(slide.EffectId)
            ? slide.EffectId.Trim()
            : slide.CardEffectType?.ToString() ?? string.Empty;

    private static bool IsBeatEffect(string effectId) =>
        !string.IsNullOrWhiteSpace(effectId) && (
            effectId.IndexOf("Beat", StringComparison.OrdinalIgnoreCase) >= 0 ||
            effectId.IndexOf("ColorTrail", StringComparison.OrdinalIgnoreCase) >= 0 ||
            effectId.IndexOf("StepSpark", StringComparison.OrdinalIgnoreCase) >= 0 ||
            effectId.IndexOf("ArmSwipe", StringComparison.OrdinalIgnoreCase) >= 0 ||
            effectId.IndexOf("Orbit", StringComparison.OrdinalIgnoreCase) >= 0 ||
            effectId.IndexOf("Shock", StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>
    /// The broad tokens "Trail", "Glow" and "Spark" let this match more identifiers than
    /// IsBeatEffect does; for example "StepSpark" counts in both.
    /// </summary>
    private static bool IsHeroFx(string effectId) =>
        !string.IsNullOrWhiteSpace(effectId) && (
            effectId.IndexOf("HeroFx", StringComparison.OrdinalIgnoreCase) >= 0 ||
            effectId.IndexOf("ColorTrail", StringComparison.OrdinalIgnoreCase) >= 0 ||
            effectId.IndexOf("Trail", StringComparison.OrdinalIgnoreCase) >= 0 ||
            effectId.IndexOf("Glow", StringComparison.OrdinalIgnoreCase) >= 0 ||
            effectId.IndexOf("Spark", StringComparison.OrdinalIgnoreCase) >= 0 ||
            effectId.IndexOf("Orbit", StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>
    /// True when any parameter key contains target, anchor, core, hand or foot in any case; for
    /// example "LeftHandX" matches through "hand". A null or empty dictionary gives false.
    /// </summary>
    private static bool HasTargetBinding(SlideRenderInfo slide)
    {
        if (slide.EffectParams == null || slide.EffectParams.Count == 0) return false;
        return slide.EffectParams.Keys.Any(k =>
            k.IndexOf("target", StringComparison.OrdinalIgnoreCase) >= 0 ||
            k.IndexOf("anchor", StringComparison.OrdinalIgnoreCase) >= 0 ||
            k.IndexOf("core", StringComparison.OrdinalIgnoreCase) >= 0 ||
            k.IndexOf("hand", StringComparison.OrdinalIgnoreCase) >= 0 ||
            k.IndexOf("foot", StringComparison.OrdinalIgnoreCase) >= 0);
    }
}

/// <summary>
/// Mutable counters filled by Describe. HasSelectedVariant is derived from VariantName rather than
/// stored.
/// </summary>
public sealed class NativeGpuBeatCardInputSummary
{
    public bool ContractRequired { get; set; }
    public bool IsBeatCardJob { get; set; }
    public bool IsPreviewJob { get; set; }
    public string PreviewMode { get; set; } = string.Empty;
    public string VariantName { get; set; } = string.Empty;
    public int Slides { get; set; }
    public int VideoSlides { get; set; }
    public int ImageSlides { get; set; }
    public int BeatEffectCandidates { get; set; }
    public int HeroFxCandidates { get; set; }
    public int ColorTrailCandidates { get; set; }
    public int TargetBoundEffects { get; set; }
    public int EffectStackPayloads { get; set; }
    public int SourceOffsetAwareVideoSlides { get; set; }
    public double PlannedDurationSeconds { get; set; }
    public bool HasOutputTarget { get; set; }
    public bool HasSelectedVariant => !string.IsNullOrWhiteSpace(VariantName);

    /// <summary>
    /// Duration is printed with up to three decimals, so 12.5 shows as "12.5" and 7.0 as "7".
    /// </summary>
    public string BuildSummary() =>
        $"required={ContractRequired}; beatJob={IsBeatCardJob}; preview={IsPreviewJob}; mode={PreviewMode}; variant={VariantName}; slides={Slides}; video={VideoSlides}; image={ImageSlides}; beatFx={BeatEffectCandidates}; heroFx={HeroFxCandidates}; colorTrail={ColorTrailCandidates}; targets={TargetBoundEffects}; stacks={EffectStackPayloads}; offsetVideo={SourceOffsetAwareVideoSlides}; duration={PlannedDurationSeconds:0.###}; output={HasOutputTarget}";
}
