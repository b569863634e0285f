/*
 * Picks one continuous stretch of a card's single source clip and rewrites the card so its preview
 * plays that stretch as one uncut slot. TryResolve is the gate for every public entry point: it
 * needs a card with no images and exactly one existing clip, reuses a shared analysis cache when
 * possible, and otherwise either takes the whole clip (up to 30 s) or scores candidate windows on
 * longer clips. ApplyLookDeckTruth then overwrites the variant, duration, music segment, media
 * slots and active remix candidate on the card. Because TryResolve can normalize the card's
 * flow-mode settings, even the IsLookDeckSource check may change the card.
 */
using System.IO;
using Serilog;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatMusicVariantLookDeckV1
{
    /// <summary>
    /// Sources up to this length are used whole, starting at 0, with no window search.
    /// </summary>
    private const double NoCutFullSourceMaxSeconds = 30d;
    /// <summary>
    /// A long-source window shorter than this minimum, less 0.10 s of tolerance, makes TryResolve
    /// fail.
    /// </summary>
    private const double LongSourceWindowMinSeconds = 20d;
    private const double LongSourceWindowTargetSeconds = 26d;
    private const double LongSourceWindowMaxSeconds = 30d;

    /// <summary>
    /// Built on each access rather than cached, so every log call gets a logger tagged with this
    /// class.
    /// </summary>
    private static ILogger Log => Serilog.Log.ForContext(typeof(BeatMusicVariantLookDeckV1));

    public static bool TryApplyDraftPreviewWindow(
        BeatMusicCardData data,
        string variantName,
        int width,
        int height,
        out BeatPreviewDeckV2Recipe recipe)
    {
        // The recipe stays null on every false return.
        recipe = null;
        if (!TryResolve(data, out var sourcePath, out var sourceStart, out var duration, out var profile, out var reason))
        {
            return false;
        }

        var strategy = BeatMusicVariantStrategy.Resolve(variantName);
        // The recipe's window is rounded to milliseconds, e.g. a start of 12.4 s and duration of
        // 26 s give 12.4 to 38.4.
        recipe = new BeatPreviewDeckV2Recipe(
            strategy.VariantName,
            strategy.CreatorLabel,
            strategy.Recipe,
            strategy.Intent,
            Math.Round(sourceStart, 3),
            Math.Round(sourceStart + duration, 3),
            ResolveFrameRate(width, strategy),
            width,
            height);
        ApplyLookDeckTruth(data, strategy, sourcePath, sourceStart, duration, profile, "PreviewDeckV2", reason);
        return true;
    }
    public static bool TryForceLookDeckForData(BeatMusicCardData data, string variantName, string stage)
    {
        if (!TryResolve(data, out var sourcePath, out var sourceStart, out var duration, out var profile, out var reason))
        {
            return false;
        }

        ApplyLookDeckTruth(data, BeatMusicVariantStrategy.Resolve(variantName), sourcePath, sourceStart, duration, profile, stage, reason);
        return true;
    }

    public static bool TryBuildLookDeckSlots(
        BeatMusicCardData data,
        double duration,
        string stage,
        out IReadOnlyList<BeatMusicMediaSlot> slots)
    {
        slots = Array.Empty<BeatMusicMediaSlot>();

        if (!TryResolve(data, out var sourcePath, out var sourceStart, out var resolvedDuration, out var profile, out var reason))
        {
            return false;
        }

        // The variant comes from the card's current SelectedVariant, not from a caller argument.
        var strategy = BeatMusicVariantStrategy.Resolve(data.SelectedVariant);
        ApplyLookDeckTruth(data, strategy, sourcePath, sourceStart, resolvedDuration, profile, stage, reason);
        // Copies the card's new slot list, which ApplyLookDeckTruth has just replaced with a
        // single slot.
        slots = data.MediaSlots.ToList();
        return slots.Count > 0;
    }

    public static bool IsLookDeckSource(BeatMusicCardData data)
    {
        return data is not null &&
               TryResolve(data, out _, out _, out _, out _, out _);
    }

    private static bool TryResolve(
        BeatMusicCardData data,
        out string sourcePath,
        out double sourceStart,
        out double duration,
        out BeatMusicDanceSourceProfile profile,
        out string reason)
    {
        sourcePath = string.Empty;
        sourceStart = 0d;
        duration = 0d;
        // Placeholder so every out value is set on the false paths; callers only rely on the
        // outputs after a true return.
        profile = new BeatMusicDanceSourceProfile(
            string.Empty,
            0d,
            0d,
            false,
            0d,
            0d,
            0d,
            0d,
            0d);
        reason = string.Empty;

        // Any image on the card rules out the look-deck path.
        if (data is null || data.ImagePaths.Count > 0)
        {
            return false;
        }

        // Blank and missing paths are dropped, and case-insensitive duplicates count once, so the
        // same file listed twice still counts as one clip.
        var clips = data.ClipPaths
            .Where(x => !string.IsNullOrWhiteSpace(x) && File.Exists(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (clips.Count != 1)
        {
            return false;
        }

        sourcePath = clips[0];

        // A cache hit skips probing and analysis completely, and the suffix on the reason records
        // where the result came from.
        if (BeatVariantDeckAnalysisCache.TryGet(data, sourcePath, out var cachedSnapshot))
        {
            sourceStart = cachedSnapshot.SourceStartSeconds;
            duration = cachedSnapshot.DurationSeconds;
            profile = cachedSnapshot.Profile;
            reason = cachedSnapshot.Reason + ";SharedDeckAnalysisCache";
            return true;
        }

        var sourceDuration = BeatMusicFlowModeService.ResolveVideoDurationSeconds(sourcePath);
        // A probe result of 0.35 s or less is treated as unusable, and the card's own short
        // duration is used instead, floored at 0.
        if (sourceDuration <= 0.35)
        {
            sourceDuration = Math.Max(0d, data.EffectiveShortDurationSeconds());
        }

        // Clips under 3 s are rejected, which also keeps the later 3 s lower clamp in
        // ApplyLookDeckTruth from stretching the duration.
        if (sourceDuration < 3d)
        {
            return false;
        }

        // Runs only on a cache miss, and changes the card before any window is chosen.
        data.EnsureFlowModeDefaults();
        BeatMusicFlowModeService.NormalizeForCurrentInputs(data);

        if (sourceDuration <= NoCutFullSourceMaxSeconds)
        {
            sourceStart = 0d;
            duration = Math.Round(sourceDuration, 3);
            profile = BeatMusicDanceSourceProfiler.AnalyzeWindow(sourcePath, sourceStart, duration);
            reason = "NoCutFullSourceUnder30s";
            BeatVariantDeckAnalysisCache.Store(data, sourcePath, sourceStart, duration, profile, reason);
            return true;
        }

        var bestWindow = ResolveBestContiguousWindow(sourcePath, sourceDuration);
        sourceStart = Math.Round(bestWindow.StartSeconds, 3);
        duration = Math.Round(bestWindow.DurationSeconds, 3);
        profile = bestWindow.Profile;
        reason = "OneBestContiguousSceneOver30s";

        // Only accepted windows are cached, so a rejected source is analyzed again on the next
        // call.
        var accepted = duration >= LongSourceWindowMinSeconds - 0.10d;
        if (accepted)
        {
            BeatVariantDeckAnalysisCache.Store(data, sourcePath, sourceStart, duration, profile, reason);
        }

        return accepted;
    }

    private static BeatMusicLookDeckWindow ResolveBestContiguousWindow(string sourcePath, double sourceDuration)
    {
        // TryResolve only gets here with a source over 30 s, so the upper bound is 30 and the
        // duration is the 26 s target.
        var duration = Math.Clamp(LongSourceWindowTargetSeconds, LongSourceWindowMinSeconds, Math.Min(LongSourceWindowMaxSeconds, sourceDuration));

        // Sources no longer than the window plus 0.5 s are analyzed whole from 0.
        if (sourceDuration <= duration + 0.5)
        {
            var profile = BeatMusicDanceSourceProfiler.AnalyzeWindow(sourcePath, 0d, sourceDuration);
            return new BeatMusicLookDeckWindow(0d, sourceDuration, profile, ScoreWindow(profile, 0d, sourceDuration));
        }

        // Example: a 60 s source with a 26 s window gives maxStart 34, so the candidate starts are
        // 0, 34, 3.4, 6.8 … 30.6, 11 in all, each analyzed separately.
        var starts = BuildWindowStarts(Math.Max(0d, sourceDuration - duration)).ToList();
        BeatMusicLookDeckWindow best = null;
        foreach (var start in starts)
        {
            var profile = BeatMusicDanceSourceProfiler.AnalyzeWindow(sourcePath, start, duration);
            var score = ScoreWindow(profile, start, sourceDuration);
            var window = new BeatMusicLookDeckWindow(start, duration, profile, score);
            // Strictly greater wins, so on a tie the earlier start in the list stays; 0 comes
            // first, then the end.
            if (best is null || window.Score > best.Score)
            {
                best = window;
            }
        }

        // Fallback for the case where no start produced a window: a 0-based window with score 0.
        var result = best ?? new BeatMusicLookDeckWindow(
            0d,
            duration,
            BeatMusicDanceSourceProfiler.AnalyzeWindow(sourcePath, 0d, duration),
            0d);

        ObvovoLogThrottle.Information(
            Log,
            "BEAT_VARIANT_LOOK_DECK_LONG_SOURCE_WINDOW",
            "[BEAT_VARIANT_LOOK_DECK_LONG_SOURCE_WINDOW] Source={Source} SourceDuration={SourceDuration:0.000} Start={Start:0.000} Duration={Duration:0.000} Score={Score:0.000} Profile={Profile} Mode=OneContiguousSceneNoMicroCuts",
            Path.GetFileName(sourcePath),
            sourceDuration,
            result.StartSeconds,
            result.DurationSeconds,
            result.Score,
            result.Profile.Summary);

        return result;
    }

    /// <summary>
    /// Yields both ends first, then nine evenly spaced interior points rounded to milliseconds.
    /// </summary>
    private static IEnumerable<double> BuildWindowStarts(double maxStart)
    {
        yield return 0d;
        yield return maxStart;

        // With no room to slide, only 0 and maxStart (both 0) are yielded, so the same window is
        // analyzed twice.
        if (maxStart <= 0.001)
        {
            yield break;
        }

        for (var i = 1; i < 10; i++)
        {
            yield return Math.Round((maxStart * i) / 10d, 3);
        }
    }

    private static double ScoreWindow(BeatMusicDanceSourceProfile profile, double start, double sourceDuration)
    {
        // Despite its name, this value is where the window's center sits as a 0..1 fraction of the
        // source; a source of 0.1 s or less counts as centered.
        var centerPenalty = sourceDuration <= 0.1d
            ? 0.5d
            : Math.Clamp((start + profile.DurationSeconds * 0.5d) / sourceDuration, 0d, 1d);

        // Prefer the middle of long clips slightly when scores are close. Beginnings and endings
        // are where bad exports often contain fade/logo/slate presence, so do not reward those.
        var centerBonus = Math.Abs(centerPenalty - 0.54d) * 0.10d;

        // The four weights add up to 0.98, and the result is clamped to 0..1.
        return Math.Clamp(
            profile.SubjectVisibilityScore * 0.30d +
            profile.CoreMotionScore * 0.36d +
            profile.UpperMotionScore * 0.18d +
            profile.SingleTakeConfidence * 0.14d -
            centerBonus,
            0d,
            1d);
    }

    private static void ApplyLookDeckTruth(
        BeatMusicCardData data,
        BeatMusicVariantStrategy strategy,
        string sourcePath,
        double sourceStart,
        double duration,
        BeatMusicDanceSourceProfile profile,
        string stage,
        string reason)
    {
        // The duration written to the card is kept between 3 and 30 s and rounded to milliseconds.
        var safeDuration = Math.Round(Math.Clamp(duration, 3d, LongSourceWindowMaxSeconds), 3);

        data.SelectedVariant = strategy.VariantName;
        data.SelectedStyle = strategy.Recipe;
        data.SelectedStrength = strategy.Strength;
        data.VariantsCreated = true;
        data.TargetShortDurationSeconds = safeDuration;
        // The music segment always starts at 0 and matches the clip window length, so audio and
        // picture line up from the start.
        data.MusicSegmentStartSeconds = 0d;
        data.MusicSegmentEndSeconds = safeDuration;
        data.CutDensityBoost = 0d;
        data.LastPreparedHandoffSummary = $"VariantLookDeckV1: one continuous source scene; stage={stage}; sourceWindow={sourceStart:0.0}-{sourceStart + safeDuration:0.0}s; cuts=forbidden.";
        data.LastPreviewMessage = $"{strategy.CreatorLabel}: continuous look deck · no hard cuts · {safeDuration:0.0}s.";
        data.LastQuickFix = data.LastPreviewMessage;

        // Replaces any existing slots with this one.
        data.MediaSlots = new List<BeatMusicMediaSlot>
        {
            BuildSlot(strategy, sourcePath, sourceStart, safeDuration, profile, reason)
        };

        // Built after MediaSlots is assigned because the candidate copies its window data from
        // that slot.
        data.SetActiveRemixCandidate(BuildCandidate(data, strategy, data.MediaSlots[0], sourceStart, safeDuration));

        ObvovoLogThrottle.Information(
            Log,
            "BEAT_VARIANT_LOOK_DECK_APPLIED",
            "[BEAT_VARIANT_LOOK_DECK_APPLIED] Stage={Stage} Variant={Variant} Source={Source} SourceStart={SourceStart:0.000} Duration={Duration:0.000} Reason={Reason} Profile={Profile} Slots=1 HardCuts=0 PreviewMode=ContinuousLooksNoCuts",
            stage,
            strategy.VariantName,
            Path.GetFileName(sourcePath),
            sourceStart,
            safeDuration,
            reason,
            profile.Summary);
    }

    private static BeatMusicMediaSlot BuildSlot(
        BeatMusicVariantStrategy strategy,
        string sourcePath,
        double sourceStart,
        double duration,
        BeatMusicDanceSourceProfile profile,
        string reason)
    {
        // The slot's timeline runs from 0 to duration, and SourceOffsetSeconds maps that onto the
        // chosen stretch of the source file.
        return new BeatMusicMediaSlot(
            Label: $"{strategy.CreatorLabel} Continuous Look",
            Kind: "Clip",
            SourcePath: sourcePath,
            StartSeconds: 0,
            EndSeconds: duration,
            IsWeakSpot: false,
            SourceOffsetSeconds: sourceStart,
            Role: strategy.CreatorLabel,
            EvidenceScore: 0.96,
            EvidenceReason: $"VariantLookDeckV1 continuous source scene; no micro-cuts; no montage; reason={reason}; sourceStart={sourceStart:0.00}; profile={profile.Summary}.",
            AnchorX: 0.5,
            AnchorY: 0.52,
            FlashRisk: 0)
        {
            ClipMotionIntensity = Math.Max(profile.CoreMotionScore, profile.UpperMotionScore),
            ClipActionPeakSeconds = Math.Round(duration * 0.66d, 3),
            ClipDropAlignmentConfidence = 0.72,
            ClipTrimSafetyScore = 1.0,
            ClipLoopSafetyScore = 1.0,
            SemanticKey = "ContinuousLookDeckV1",
            SemanticBundle = "Performance;ContinuousScene;LooksOnly;NoCuts",
            SemanticImpactScore = Math.Max(0.50, profile.CoreMotionScore),
            SemanticActionScore = Math.Max(0.50, Math.Max(profile.CoreMotionScore, profile.UpperMotionScore)),
            SemanticSubjectScore = Math.Max(0.60, profile.SubjectVisibilityScore),
            SemanticBoringScore = 0.05,
            SemanticConfidence = Math.Max(0.55, profile.SingleTakeConfidence),
            SemanticModelBacked = profile.ModelBacked
        };
    }

    private static BeatMusicActiveRemixCandidate BuildCandidate(
        BeatMusicCardData data,
        BeatMusicVariantStrategy strategy,
        BeatMusicMediaSlot slot,
        double sourceStart,
        double duration)
    {
        return new BeatMusicActiveRemixCandidate
        {
            CandidateId = $"lookdeck_{strategy.VariantName.Replace(" ", "_")}_{Math.Round(sourceStart * 1000):0}_{Math.Round(duration * 1000):0}",
            VariantName = strategy.VariantName,
            Intent = string.IsNullOrWhiteSpace(data.VariationIntent) ? strategy.Intent : data.VariationIntent,
            Generation = data.VariationGeneration,
            SceneSeed = data.SceneRerollSeed,
            EffectSeed = data.EffectRerollSeed,
            RhythmSeed = data.RhythmRerollSeed,
            CreatedAtUtc = DateTime.UtcNow,
            Summary = $"{strategy.CreatorLabel}: one continuous source scene, no hard cuts, effects only.",
            SourceWindows = new List<BeatMusicCandidateSourceWindow>
            {
                new()
                {
                    // Each candidate uses the same fixed window id; the source window is told
                    // apart by the parent CandidateId.
                    CandidateId = "lookdeck_continuous_scene_window",
                    SlotLabel = slot.Label,
                    Role = slot.Role,
                    Kind = slot.Kind,
                    SourcePath = slot.SourcePath,
                    TimelineStartSeconds = 0,
                    TimelineEndSeconds = duration,
                    SourceStartSeconds = sourceStart,
                    SourceEndSeconds = sourceStart + duration,
                    Score = slot.EvidenceScore,
                    LoopRisk = 0.0,
                    AnchorX = slot.AnchorX,
                    AnchorY = slot.AnchorY,
                    FlashRisk = slot.FlashRisk,
                    Reason = slot.EvidenceReason,
                    SemanticKey = slot.SemanticKey,
                    SemanticBundle = slot.SemanticBundle,
                    SemanticImpactScore = slot.SemanticImpactScore,
                    SemanticActionScore = slot.SemanticActionScore,
                    SemanticSubjectScore = slot.SemanticSubjectScore,
                    SemanticBoringScore = slot.SemanticBoringScore,
                    SemanticConfidence = slot.SemanticConfidence,
                    SemanticModelBacked = slot.SemanticModelBacked
                }
            }
        };
    }

    private static int ResolveFrameRate(int width, BeatMusicVariantStrategy strategy)
    {
        // Previews wider than 360 px use the strategy's rate kept within 14..20 (e.g. 24 becomes
        // 20); narrower previews always use 12.
        return width > 360
            ? Math.Clamp(strategy.PreviewFrameRate, 14, 20)
            : 12;
    }

    /// <summary>
    /// One scored candidate window; Score comes from ScoreWindow and is used only to pick the best
    /// window.
    /// </summary>
    private sealed record BeatMusicLookDeckWindow(
        double StartSeconds,
        double DurationSeconds,
        BeatMusicDanceSourceProfile Profile,
        double Score);
}
