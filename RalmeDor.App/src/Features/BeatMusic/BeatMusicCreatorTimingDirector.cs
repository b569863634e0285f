/*
 * Moves effect chips onto nearby drop or beat times, then keeps at most one chip per short time
 * bucket. Chips are handled in time order, and ResolveCreatorPeakTime picks each chip's target. A
 * target outside 0.08 s to duration minus 0.06 s is counted as dropped. A kept chip gets the
 * rounded time and a timing note in both reason fields. KeepBestPerMicroWindow then thins the
 * result. Performance mode narrows every window, and chips marked as peak-locked may only snap to
 * a beat within 0.055 s.
 */
using Serilog;
using RalmeDor.App.Features.BeatMusic.Brain;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatMusicCreatorTimingDirector
{
    public static List<BeatMusicEffectChip> Apply(
        BeatMusicCardData data,
        IReadOnlyList<BeatMusicEffectChip> chips,
        double durationSeconds,
        IReadOnlyList<double> beats,
        IReadOnlyList<double> drops,
        bool performanceMode)
    {
        // Empty input returns an empty list without logging.
        if (chips.Count == 0)
            return new List<BeatMusicEffectChip>();

        var adjusted = new List<BeatMusicEffectChip>(chips.Count);
        var dropped = 0;
        var log = Serilog.Log.ForContext(typeof(BeatMusicCreatorTimingDirector));

        foreach (var chip in chips.OrderBy(x => x.TimeSeconds))
        {
            var target = ResolveCreatorPeakTime(chip, durationSeconds, beats, drops, performanceMode);
            if (target < 0.08 || target > durationSeconds - 0.06)
            {
                dropped++;
                continue;
            }

            adjusted.Add(chip with
            {
                TimeSeconds = Math.Round(target, 3),
                Reason = AppendReason(chip.Reason, target, performanceMode),
                EffectFitReason = AppendReason(chip.EffectFitReason, target, performanceMode)
            });
        }

        var output = KeepBestPerMicroWindow(adjusted, performanceMode).ToList();
        ObvovoLogThrottle.Information(log, "BEAT_CREATOR_TIMING_APPLIED",
            "[BEAT_CREATOR_TIMING_APPLIED] Variant={Variant} In={Input} Out={Output} Dropped={Dropped} Performance={Performance}",
            data.SelectedVariant, chips.Count, output.Count, dropped, performanceMode);
        return output;
    }

    private static double ResolveCreatorPeakTime(
        BeatMusicEffectChip chip,
        double duration,
        IReadOnlyList<double> beats,
        IReadOnlyList<double> drops,
        bool performanceMode)
    {
        // Clamping first keeps the search centre inside the usable range. Example outside
        // performance mode: a hard chip at 12.30 s with a drop at 12.45 s moves to 12.45. Any
        // other chip looks for a beat within 0.17 s instead.
        var current = Math.Clamp(chip.TimeSeconds, 0.08, duration - 0.06);
        var dropWindow = performanceMode ? 0.20 : 0.24;
        var beatWindow = performanceMode ? 0.14 : 0.17;
        var peakLockedMove = performanceMode && IsPeakLockedMove(chip);

        var nearestDrop = Nearest(drops, current, duration, peakLockedMove ? 0.07 : dropWindow);
        // Only hard moments may jump to a drop, and peak-locked chips never do. Otherwise the
        // nearest beat wins, and with no beat in range the clamped time is kept.
        if (nearestDrop is not null && IsHardMoment(chip) && !peakLockedMove)
            return nearestDrop.Value;

        var nearestBeat = Nearest(beats, current, duration, peakLockedMove ? 0.055 : beatWindow);
        if (nearestBeat is not null)
            return nearestBeat.Value;

        return peakLockedMove ? current : current;
    }

    private static IEnumerable<BeatMusicEffectChip> KeepBestPerMicroWindow(List<BeatMusicEffectChip> source, bool performanceMode)
    {
        // Example with a 0.10 window: 4.24 s rounds to bucket 42 and 4.26 s to 43, so chips 0.02 s
        // apart can both survive. Meanwhile 4.16 s and 4.24 s share a bucket. Within a bucket,
        // drop-like chips rank first, then EffectFitScore, then MatchConfidence.
        var window = performanceMode ? 0.16 : 0.10;
        return source
            .GroupBy(x => Math.Round(x.TimeSeconds / window))
            .Select(g => g.OrderByDescending(IsDropLike)
                .ThenByDescending(x => x.EffectFitScore)
                .ThenByDescending(x => x.MatchConfidence)
                .First())
            .OrderBy(x => x.TimeSeconds);
    }

    private static double? Nearest(IReadOnlyList<double> times, double value, double duration, double window)
    {
        // FirstOrDefault yields 0 when nothing qualifies. Every qualifying time exceeds 0.08, so 0
        // means no match. On ties the earlier listed time is kept.
        var nearest = times
            .Where(x => x > 0.08 && x < duration - 0.06 && Math.Abs(x - value) <= window)
            .OrderBy(x => Math.Abs(x - value))
            .FirstOrDefault();
        return nearest > 0 ? nearest : null;
    }

    private static bool IsPeakLockedMove(BeatMusicEffectChip chip)
    {
        // Peak-locked status is read from markers in the reason text, ignoring case. A null reason
        // counts as empty.
        var reason = chip.Reason ?? string.Empty;
        return reason.Contains("TriggerMode=PeakOnly", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("source=Pose", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("source=Fusion", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsHardMoment(BeatMusicEffectChip chip)
    {
        var profile = BeatMusicBeatEffectCatalog.Resolve(chip.Name);
        // A chip is hard if its matched beat kind or role contains Drop, or if its catalog effect
        // family is Impact, Flash, Camera, Glitch or Warp.
        return chip.MatchedBeatKind.Contains("Drop", StringComparison.OrdinalIgnoreCase)
            || chip.MatchedRole.Contains("Drop", StringComparison.OrdinalIgnoreCase)
            || profile.Family is "Impact" or "Flash" or "Camera" or "Glitch" or "Warp";
    }

    private static int IsDropLike(BeatMusicEffectChip chip)
    {
        // Returns 1 or 0 so the result can serve as a descending sort key.
        return chip.MatchedBeatKind.Contains("Drop", StringComparison.OrdinalIgnoreCase)
            || chip.MatchedRole.Contains("Drop", StringComparison.OrdinalIgnoreCase)
            ? 1
            : 0;
    }

    private static string AppendReason(string reason, double target, bool performanceMode)
    {
        var suffix = performanceMode
            ? $" CreatorTimingV2 peak={target:0.000}s; performance move preserved."
            : $" CreatorTimingV2 peak={target:0.000}s; beat-grid aligned.";
        // A blank reason gets the suffix alone with its leading space trimmed, e.g.
        // CreatorTimingV2 peak=12.400s; beat-grid aligned.
        return string.IsNullOrWhiteSpace(reason) ? suffix.Trim() : reason + suffix;
    }
}
