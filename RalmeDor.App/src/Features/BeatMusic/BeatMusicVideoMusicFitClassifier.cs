/*
 * Scores how closely significant dance moves line up with strong music times and returns a sync
 * mode, a confidence, move and music rates per second, the share of moves that matched, and a
 * reason. Classify filters and sorts the moves, then gets music times from BuildStrongMusicTimes.
 * It measures the share of moves within three widening windows and tests MatchedSync,
 * HalfTimeSync, LooseSync and Mismatch in that order, returning the first that fits.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatMusicVideoMusicFitClassifier
{
    public static BeatMusicVideoMusicFit Classify(
        IReadOnlyList<BeatMusicDanceMoment> moves,
        IReadOnlyList<double> beats,
        IReadOnlyList<double> drops,
        double durationSeconds)
    {
        // Sorting matters because EstimateRate takes the first and last entries as the span.
        var significantMoves = moves
            .Where(x => !x.IsMinorMove && x.Confidence >= 0.36)
            .OrderBy(x => x.TimeSeconds)
            .ToList();
        var strongMusic = BuildStrongMusicTimes(beats, drops, durationSeconds);

        // With fewer than two moves or music times, no rate or ratio means much, so loose sync is
        // returned at a fixed 0.30 confidence.
        if (significantMoves.Count < 2 || strongMusic.Count < 2)
        {
            return new BeatMusicVideoMusicFit(
                BeatMusicChoreographySyncMode.LooseSync,
                0.30,
                0,
                EstimateRate(strongMusic),
                0,
                "Not enough move/music evidence; use movement-first loose sync.");
        }

        var moveTimes = significantMoves.Select(x => x.TimeSeconds).ToList();
        var moveRate = EstimateRate(moveTimes);
        var musicRate = EstimateRate(strongMusic);
        // The windows are 0.17, 0.24 and 0.34 seconds, so each ratio is at least the one before
        // it.
        var exactRatio = RatioWithin(significantMoves, strongMusic, 0.17);
        var halfRatio = RatioWithin(significantMoves, strongMusic, 0.24);
        var phraseRatio = RatioWithin(significantMoves, strongMusic, 0.34);
        // Faster rate over slower, never below 1; a near-zero rate counts as 1. Rates of 6 and 1.5
        // give 4.0, which fails the 3.75 test below.
        var rateRatio = moveRate <= 0.001 || musicRate <= 0.001 ? 1.0 : Math.Max(moveRate, musicRate) / Math.Min(moveRate, musicRate);
        var hasFootwork = significantMoves.Count >= 4 &&
            significantMoves.Any(x => x.Kind is BeatMusicDanceMoveKind.FootworkShuffle or BeatMusicDanceMoveKind.Sidestep or BeatMusicDanceMoveKind.KickStep or BeatMusicDanceMoveKind.Refocus or BeatMusicDanceMoveKind.PrecisionMicroMove);

        // Footwork lowers the exact bar from 0.58 to 0.48 if phrase agreement is also high. An
        // exactRatio of 0.6 and a phraseRatio of 0.8 give 0.58+0.18+0.096=0.856.
        if (exactRatio >= 0.58 || (hasFootwork && exactRatio >= 0.48 && phraseRatio >= 0.62))
        {
            return new BeatMusicVideoMusicFit(
                BeatMusicChoreographySyncMode.MatchedSync,
                Clamp01(0.58 + exactRatio * 0.30 + phraseRatio * 0.12),
                moveRate,
                musicRate,
                exactRatio,
                "Dance accents consistently land in the beat pocket; use move+beat choreography.");
        }

        if (halfRatio >= 0.46 || (hasFootwork && phraseRatio >= 0.54))
        {
            return new BeatMusicVideoMusicFit(
                BeatMusicChoreographySyncMode.HalfTimeSync,
                Clamp01(0.46 + halfRatio * 0.30 + phraseRatio * 0.12),
                moveRate,
                musicRate,
                halfRatio,
                "Movement follows the music in sparse / half-time pockets; snap only strong accents.");
        }

        if (rateRatio <= 3.75 || phraseRatio >= 0.30)
        {
            return new BeatMusicVideoMusicFit(
                BeatMusicChoreographySyncMode.LooseSync,
                Clamp01(0.32 + phraseRatio * 0.34),
                moveRate,
                musicRate,
                phraseRatio,
                "Loose match; preserve real movement and use music peaks as support.");
        }

        return new BeatMusicVideoMusicFit(
            BeatMusicChoreographySyncMode.Mismatch,
            Clamp01(0.18 + phraseRatio * 0.2),
            moveRate,
            musicRate,
            phraseRatio,
            "Movement tempo and song tempo are far apart; do not fake hard sync.");
    }

    /// <summary>
    /// Keeps all drops but only even-indexed beats, excluding times within 0.08 s of the start or
    /// 0.06 s of the end, and adds every beat if fewer than four remain. Times equal to two
    /// decimals merge, and the first one is kept, so a drop wins over a beat.
    /// </summary>
    internal static List<double> BuildStrongMusicTimes(IReadOnlyList<double> beats, IReadOnlyList<double> drops, double durationSeconds)
    {
        var output = drops.Where(x => x > 0.08 && x < durationSeconds - 0.06).ToList();
        output.AddRange(beats.Where((x, i) => x > 0.08 && x < durationSeconds - 0.06 && i % 2 == 0));
        if (output.Count < 4)
        {
            output.AddRange(beats.Where(x => x > 0.08 && x < durationSeconds - 0.06));
        }

        return output
            .DistinctBy(x => Math.Round(x, 2))
            .OrderBy(x => x)
            .ToList();
    }

    private static double RatioWithin(IReadOnlyList<BeatMusicDanceMoment> moves, IReadOnlyList<double> times, double window)
    {
        // With no music times the distance is 999, so no move counts.
        return moves.Count == 0 ? 0 : moves.Count(x => DistanceToNearest(times, x.TimeSeconds) <= window) / (double)moves.Count;
    }

    private static double EstimateRate(IReadOnlyList<double> times)
    {
        if (times.Count < 2) return 0;
        // A 0.1 s floor on the span and a cap of 12 per second bound the rate. Five times from 1.0
        // to 3.0 s give 4/2 = 2 per second.
        var span = Math.Max(0.1, times.Last() - times.First());
        return Math.Clamp((times.Count - 1) / span, 0, 12);
    }

    private static double DistanceToNearest(IReadOnlyList<double> times, double value)
    {
        return times.Count == 0 ? 999 : times.Min(x => Math.Abs(x - value));
    }

    private static double Clamp01(double value)
    {
        return Math.Clamp(value, 0, 1);
    }
}
