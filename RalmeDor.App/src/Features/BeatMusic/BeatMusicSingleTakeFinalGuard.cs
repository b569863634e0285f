/*
 * For performance-mode cards with no images, replaces the slot list with a single clip slot when
 * all clip slots come from one short source video (3 to 22 seconds). Apply runs its gates in
 * order: performance mode, clip slots present, one source path that exists on disk, a measured or
 * estimated source duration, then the short-single-take test. A candidate is replaced when the
 * target is at most 23 seconds or when ResolveUnsafeReasons reports a problem. The reasons and old
 * source offsets are logged. Otherwise the input list comes back unchanged.
 */
using System.IO;
using Serilog;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatMusicSingleTakeFinalGuard
{
    /// <summary>
    /// Upper bound on source duration in both the candidate and force checks, and the cap on the
    /// replacement slot's length.
    /// </summary>
    private const double MaxSingleTakeSeconds = 22.0;
    /// <summary>
    /// A clip slot whose timeline length is under this adds the ShortSlot reason.
    /// </summary>
    private const double MinAllowedSlotSeconds = 4.0;

    public static IReadOnlyList<BeatMusicMediaSlot> Apply(BeatMusicCardData data, IReadOnlyList<BeatMusicMediaSlot> slots, double targetDurationSeconds, string stage)
    {
        // Null data, a null list or an empty list all return a non-null list, falling back to an
        // empty array.
        if (data == null || slots == null || slots.Count == 0)
            return slots ?? Array.Empty<BeatMusicMediaSlot>();

        if (!BeatMusicFlowModeService.IsPerformance(data))
            return slots;

        // Only clip slots with a nonblank path are examined, sorted by timeline start. The
        // replacement list holds only the new slot, so non-clip slots in the input do not survive
        // a replacement.
        var clipSlots = slots
            .Where(x => x.Kind.Equals("Clip", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(x.SourcePath))
            .OrderBy(x => x.StartSeconds)
            .ToList();
        // A card with any image paths keeps its slots as they are.
        if (clipSlots.Count == 0 || data.ImagePaths.Count > 0)
            return slots;

        var sourcePath = ResolveSingleSourcePath(data, clipSlots);
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            return slots;

        var sourceDuration = BeatMusicFlowModeService.ResolveVideoDurationSeconds(sourcePath);
        // A duration at or below 0.25 counts as unreadable and is estimated as the larger of the
        // target and the furthest source point any slot reaches. With a target of 15 and slots at
        // offset 2 for 6 seconds and offset 10 for 4 seconds, the ends are 8 and 14, so the
        // estimate is 15.
        if (sourceDuration <= 0.25)
        {
            sourceDuration = Math.Max(
                targetDurationSeconds,
                clipSlots.Max(x => x.SourceOffsetSeconds + Math.Max(0.25, x.EndSeconds - x.StartSeconds)));
        }

        if (!IsShortSingleTakeCandidate(data, clipSlots, sourcePath, sourceDuration, targetDurationSeconds))
            return slots;

        // Materialized once, so the count check and the log join see the same reasons.
        var unsafeReasons = ResolveUnsafeReasons(clipSlots, sourceDuration).ToList();
        var shouldForceLooksForShortClip = ShouldForceLooksForShortSingleTake(data, sourceDuration, targetDurationSeconds);
        if (!shouldForceLooksForShortClip && unsafeReasons.Count == 0)
            return slots;

        var replacement = BuildFullFlowSlot(data, clipSlots, sourcePath, sourceDuration, targetDurationSeconds, stage, unsafeReasons);
        ObvovoLogThrottle.Information(
            Log.Logger,
            "BEAT_SINGLE_TAKE_FINAL_GUARD_APPLIED",
            "[BEAT_SINGLE_TAKE_FINAL_GUARD_APPLIED] Stage={Stage} Variant={Variant} Source={Source} SourceDuration={SourceDuration:0.000} TargetDuration={TargetDuration:0.000} OriginalSlots={OriginalSlots} ReplacedWithFullFlow=True Reasons={Reasons} OldOffsets={Offsets} NewDuration={NewDuration:0.000}",
            stage,
            data.SelectedVariant,
            Path.GetFileName(sourcePath),
            sourceDuration,
            targetDurationSeconds,
            clipSlots.Count,
            unsafeReasons.Count == 0 ? "ShortSingleTakeLooksOnly" : string.Join(",", unsafeReasons),
            string.Join(",", clipSlots.Select(x => $"{x.SourceOffsetSeconds:0.00}+{Math.Max(0, x.EndSeconds - x.StartSeconds):0.00}")),
            replacement.EndSeconds - replacement.StartSeconds);
        return [replacement];
    }

    private static bool IsShortSingleTakeCandidate(
        BeatMusicCardData data,
        IReadOnlyList<BeatMusicMediaSlot> clipSlots,
        string sourcePath,
        double sourceDuration,
        double targetDuration)
    {
        // Only sources from 3 to 22 seconds qualify.
        if (sourceDuration > MaxSingleTakeSeconds || sourceDuration < 3.0)
            return false;

        var allSourcePaths = clipSlots
            .Select(x => x.SourcePath ?? string.Empty)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (allSourcePaths.Count != 1)
            return false;

        // Take(2) stops after a second distinct path, which is enough to know whether the card
        // lists more than one video.
        var allVideoPaths = data.ClipPaths
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(2)
            .Count();
        if (allVideoPaths > 1)
            return false;

        var sourceUsed = clipSlots.Sum(x => Math.Max(0, x.EndSeconds - x.StartSeconds));
        // sourceUsed is the summed timeline length of the clip slots. A 30-second target still
        // qualifies if the slots total, say, 8 plus 9 = 17 seconds.
        return targetDuration <= 23.0 || sourceUsed <= 23.0;
    }

    private static bool ShouldForceLooksForShortSingleTake(
        BeatMusicCardData data,
        double sourceDuration,
        double targetDuration)
    {
        // Apply calls this only after the candidate check has capped the source at 22, so here the
        // result depends on the target alone.
        if (sourceDuration > MaxSingleTakeSeconds || targetDuration > 23.0)
            return false;

        return true;
    }

    /// <summary>
    /// Lazy iterator that yields each reason at most once, in a fixed order.
    /// </summary>
    private static IEnumerable<string> ResolveUnsafeReasons(IReadOnlyList<BeatMusicMediaSlot> slots, double sourceDuration)
    {
        if (slots.Count > 1)
            yield return "MontageOnShortSingleTake";

        if (slots.Any(x => Math.Max(0, x.EndSeconds - x.StartSeconds) < MinAllowedSlotSeconds))
            yield return "ShortSlot";

        if (HasBackwardJump(slots))
            yield return "BackwardSourceJump";

        if (HasRepeatedOrOverlappingSource(slots))
            yield return "RepeatedSourceRegion";

        // A score of zero is treated as unscored and is not flagged.
        if (slots.Any(x => x.ClipLoopSafetyScore > 0 && x.ClipLoopSafetyScore < 0.45))
            yield return "LowLoopSafety";

        // An offset within 0.75 seconds of the source end is flagged. For a 10-second source,
        // offset 9.5 exceeds 9.25 and is flagged.
        if (slots.Any(x => x.SourceOffsetSeconds > Math.Max(0, sourceDuration - 0.75)))
            yield return "UnsafeSourceOffset";
    }

    private static bool HasBackwardJump(IReadOnlyList<BeatMusicMediaSlot> slots)
    {
        var ordered = slots.OrderBy(x => x.StartSeconds).ToList();
        for (var i = 1; i < ordered.Count; i++)
        {
            var previous = ordered[i - 1];
            var current = ordered[i];
            var previousDuration = Math.Max(0, previous.EndSeconds - previous.StartSeconds);
            // Each slot should resume where the previous slot's source range ended, with 0.35
            // seconds of slack. If the previous slot starts at offset 4 and runs 3 seconds, it
            // ends at 7, so an offset of 6.6 is flagged and 6.7 is not.
            if (current.SourceOffsetSeconds < previous.SourceOffsetSeconds + previousDuration - 0.35)
                return true;
        }

        return false;
    }

    private static bool HasRepeatedOrOverlappingSource(IReadOnlyList<BeatMusicMediaSlot> slots)
    {
        var ordered = slots.OrderBy(x => x.StartSeconds).ToList();
        for (var i = 0; i < ordered.Count; i++)
        {
            var leftStart = ordered[i].SourceOffsetSeconds;
            var leftDuration = Math.Max(0, ordered[i].EndSeconds - ordered[i].StartSeconds);
            var leftEnd = leftStart + leftDuration;
            for (var j = i + 1; j < ordered.Count; j++)
            {
                var rightStart = ordered[j].SourceOffsetSeconds;
                var rightDuration = Math.Max(0, ordered[j].EndSeconds - ordered[j].StartSeconds);
                var rightEnd = rightStart + rightDuration;
                // The overlap is measured against the shorter range, which is floored at 0.25 to
                // avoid dividing by zero. Source ranges 0–5 and 4–10 overlap by 1 over a shortest
                // of 5, giving 0.2, which is at least 0.18 and so is flagged.
                var overlap = Math.Max(0, Math.Min(leftEnd, rightEnd) - Math.Max(leftStart, rightStart));
                var shortest = Math.Max(0.25, Math.Min(leftEnd - leftStart, rightEnd - rightStart));
                if (overlap / shortest >= 0.18)
                    return true;
            }
        }

        return false;
    }

    private static BeatMusicMediaSlot BuildFullFlowSlot(
        BeatMusicCardData data,
        IReadOnlyList<BeatMusicMediaSlot> oldSlots,
        string sourcePath,
        double sourceDuration,
        double targetDuration,
        string stage,
        IReadOnlyList<string> reasons)
    {
        // Picks the slot with the highest weighted score, weighting motion 0.45, action 0.28,
        // impact 0.18 and evidence 0.09. Apply only calls this with a non-empty list, so
        // oldSlots[0] exists.
        var best = oldSlots
            .OrderByDescending(x => x.ClipMotionIntensity * 0.45 + x.SemanticActionScore * 0.28 + x.SemanticImpactScore * 0.18 + x.EvidenceScore * 0.09)
            .FirstOrDefault() ?? oldSlots[0];
        // The new length comes from the source duration, clamped to 3–22 and rounded to
        // milliseconds.
        var sourceUse = Math.Round(Math.Clamp(sourceDuration, 3.0, MaxSingleTakeSeconds), 3);
        var owner = ResolveLookLabel(data.SelectedVariant);
        var reason = $"SingleTakeFinalGuard: short performance clip converted to one FullFlow look; stage={stage}; sourceDuration={sourceDuration:0.00}; reasons={(reasons.Count == 0 ? "LooksOnly" : string.Join(",", reasons))}.";
        // Evidence is floored at 0.82, and the guard's reason is prefixed to the best slot's
        // evidence text. Trim and loop safety are set to 1.0, so the new slot cannot trip
        // LowLoopSafety. The semantic fields are copied from the best slot.
        return new BeatMusicMediaSlot(
            $"{owner} Full Flow",
            "Clip",
            sourcePath,
            0,
            sourceUse,
            false,
            0,
            owner,
            Math.Max(0.82, best.EvidenceScore),
            $"{reason} {best.EvidenceReason}",
            best.AnchorX,
            best.AnchorY,
            best.FlashRisk)
        {
            ClipMotionIntensity = Math.Max(0.35, best.ClipMotionIntensity),
            ClipActionPeakSeconds = Math.Max(0, best.ClipActionPeakSeconds),
            ClipDropAlignmentConfidence = Math.Max(0.45, best.ClipDropAlignmentConfidence),
            ClipTrimSafetyScore = 1.0,
            ClipLoopSafetyScore = 1.0,
            SemanticKey = best.SemanticKey,
            SemanticBundle = best.SemanticBundle,
            SemanticImpactScore = best.SemanticImpactScore,
            SemanticActionScore = best.SemanticActionScore,
            SemanticSubjectScore = best.SemanticSubjectScore,
            SemanticBoringScore = best.SemanticBoringScore,
            SemanticConfidence = best.SemanticConfidence,
            SemanticModelBacked = best.SemanticModelBacked
        };
    }

    /// <summary>
    /// Prefers the first slot path that exists on disk, then the first existing card clip path. An
    /// empty result makes Apply keep the original slots.
    /// </summary>
    private static string ResolveSingleSourcePath(BeatMusicCardData data, IReadOnlyList<BeatMusicMediaSlot> slots)
    {
        var slotSource = slots
            .Select(x => x.SourcePath ?? string.Empty)
            .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x) && File.Exists(x));
        if (!string.IsNullOrWhiteSpace(slotSource))
            return slotSource;

        return data.ClipPaths
            .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x) && File.Exists(x))
            ?? string.Empty;
    }

    /// <summary>
    /// Any variant not listed, including null, maps to Clean Look. The label names the new slot and
    /// is passed as its owner.
    /// </summary>
    private static string ResolveLookLabel(string variant)
    {
        return variant switch
        {
            "Variant B" => "Glow Look",
            "Variant C" => "Bounce Look",
            "Variant D" => "Night Look",
            _ => "Clean Look"
        };
    }
}
