/*
 * Turns the dance moments detected in a video into scored move phrases, and picks one phrase for a
 * chosen cut strategy. Analyze checks the file and duration, drops weak moments with IsUsefulMove,
 * groups the rest by time gaps in BuildPhrases, and scores each group in BuildPhrase. It keeps the
 * 16 best phrases by BaseScore in time order and caches them. Select re-ranks those phrases with
 * ScoreForStrategy plus a small deterministic jitter, then applies a strategy filter that falls
 * back to the top-ranked phrase. The cache is one static dictionary, and every access to it locks
 * on the dictionary itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalmeDor.Core.Diagnostics;
using Serilog;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatMusicMovePhraseAnalyzer
{
    /// <summary>
    /// Keys compare ordinal and case-insensitive, so paths that differ only in letter case share
    /// one entry.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<BeatMusicMovePhrase>> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static ILogger Log => Serilog.Log.ForContext(typeof(BeatMusicMovePhraseAnalyzer));

    public static IReadOnlyList<BeatMusicMovePhrase> Analyze(string videoPath, double clipDurationSeconds)
    {
        if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
        {
            return Array.Empty<BeatMusicMovePhrase>();
        }

        // A duration at or below 0.35 s counts as unknown and is read from the file instead; if
        // that is still too short, no phrases are returned.
        double duration = clipDurationSeconds > 0.35
            ? clipDurationSeconds
            : BeatMusicFlowModeService.ResolveVideoDurationSeconds(videoPath);
        if (duration <= 0.35)
        {
            return Array.Empty<BeatMusicMovePhrase>();
        }

        // The last-write ticks make an edited file miss the cache, and rounding merges near-equal
        // durations: 12.3449 and 12.34 both key as 12.34.
        string cacheKey = videoPath + "|" + File.GetLastWriteTimeUtc(videoPath).Ticks + "|" + Math.Round(duration, 2);
        // The lock is released during analysis, so two callers can analyze the same file at once;
        // the later assignment below overwrites the earlier one.
        lock (Cache)
        {
            if (Cache.TryGetValue(cacheKey, out IReadOnlyList<BeatMusicMovePhrase>? cached))
            {
                return cached;
            }
        }

        List<BeatMusicDanceMoment> moves = BeatMusicDanceMomentAnalyzer.Analyze(videoPath, duration)
            .Where(IsUsefulMove)
            .OrderBy(x => x.TimeSeconds)
            .ToList();
        // Ranks by BaseScore, keeps at most 16, then restores chronological order, so callers get
        // the strongest phrases as a timeline.
        List<BeatMusicMovePhrase> phrases = BuildPhrases(moves, duration)
            .OrderByDescending(BaseScore)
            .Take(16)
            .OrderBy(x => x.StartSeconds)
            .ToList();

        lock (Cache)
        {
            Cache[cacheKey] = phrases;
        }

        ObvovoLogThrottle.Information(Log, "BEAT_MOVE_PHRASE_ANALYZER_OK",
            "[BEAT_MOVE_PHRASE_ANALYZER_OK] Source={Source} Duration={Duration:0.000} Moves={Moves} Phrases={Phrases} Mix={Mix}",
            Path.GetFileName(videoPath), duration, moves.Count, phrases.Count, BuildMix(phrases));
        return phrases;
    }

    /// <summary>
    /// Returns null for a null or empty list; generation and seed only feed the jitter, so the same
    /// inputs always pick the same phrase.
    /// </summary>
    public static BeatMusicMovePhrase? Select(IReadOnlyList<BeatMusicMovePhrase>? phrases, BeatMusicMovePhraseStrategy strategy, int generation, int seed)
    {
        if (phrases == null || phrases.Count == 0)
        {
            return null;
        }

        // The jitter is at most 0.025, so it only reorders phrases whose strategy scores lie that
        // close; index is the phrase's position in the input list.
        List<BeatMusicMovePhrase> ranked = phrases
            .Select((phrase, index) => new
            {
                Phrase = phrase,
                Score = ScoreForStrategy(phrase, strategy) + StableJitter(strategy, generation, seed, index)
            })
            .OrderByDescending(x => x.Score)
            .Select(x => x.Phrase)
            .ToList();

        // Each filter scans the ranked list, so the highest-scoring phrase that passes wins; if
        // none passes, the top phrase is used anyway.
        return strategy switch
        {
            BeatMusicMovePhraseStrategy.CleanHighlight => ranked.FirstOrDefault(x => x.VisibilityScore >= 0.42 && x.EffectSafetyScore >= 0.45) ?? ranked.First(),
            BeatMusicMovePhraseStrategy.FlowCut => ranked.FirstOrDefault(x => x.IsFlowPhrase) ?? ranked.First(),
            BeatMusicMovePhraseStrategy.ImpactCut => ranked.FirstOrDefault(x => x.IsImpactPhrase) ?? ranked.First(),
            _ => ranked.First()
        };
    }

    /// <summary>
    /// Worked example: every score 0.5 and risk 0.2 under CleanHighlight gives base 0.5, plus 0.45
    /// from the three bonuses, minus 0.044 for risk, which is 0.906.
    /// </summary>
    public static double ScoreForStrategy(BeatMusicMovePhrase phrase, BeatMusicMovePhraseStrategy strategy)
    {
        double baseScore = BaseScore(phrase);
        return strategy switch
        {
            BeatMusicMovePhraseStrategy.CleanHighlight =>
                baseScore + phrase.CompletenessScore * 0.34 + phrase.VisibilityScore * 0.30 + phrase.EffectSafetyScore * 0.26 - phrase.RiskScore * 0.22,
            BeatMusicMovePhraseStrategy.FlowCut =>
                baseScore + (phrase.IsFlowPhrase ? 0.24 : -0.04) + phrase.MotionQualityScore * 0.26 + phrase.CompletenessScore * 0.22 - phrase.RiskScore * 0.12,
            BeatMusicMovePhraseStrategy.ImpactCut =>
                baseScore + (phrase.IsImpactPhrase ? 0.28 : 0.02) + phrase.BeatFitScore * 0.28 + phrase.MotionQualityScore * 0.24 - phrase.RiskScore * 0.10,
            _ =>
                baseScore + phrase.MotionQualityScore * 0.34 + (phrase.IsImpactPhrase ? 0.20 : 0.06) + phrase.BeatFitScore * 0.18 - phrase.RiskScore * 0.08
        };
    }

    private static IEnumerable<BeatMusicMovePhrase> BuildPhrases(IReadOnlyList<BeatMusicDanceMoment> moves, double duration)
    {
        if (moves.Count == 0)
        {
            yield break;
        }

        List<List<BeatMusicDanceMoment>> groups = [];
        // Moves must arrive sorted by time; a move joins the current group unless its gap from
        // that group's last move exceeds the threshold for the incoming move. After a move at 1.0
        // s, a flow move at 2.0 s joins (1.0 ≤ 1.18), but an impact move would start a new group
        // (1.0 > 0.82).
        foreach (BeatMusicDanceMoment move in moves)
        {
            List<BeatMusicDanceMoment>? current = groups.LastOrDefault();
            if (current == null || move.TimeSeconds - current[^1].TimeSeconds > ResolveGroupGap(move))
            {
                groups.Add([move]);
            }
            else
            {
                current.Add(move);
            }
        }

        foreach (List<BeatMusicDanceMoment> group in groups.Where(x => x.Count > 0))
        {
            yield return BuildPhrase(group, duration);
        }
    }

    private static BeatMusicMovePhrase BuildPhrase(IReadOnlyList<BeatMusicDanceMoment> group, double duration)
    {
        // Ties in MoveScore keep the earliest move, because the descending sort is stable.
        BeatMusicDanceMoment peak = group.OrderByDescending(MoveScore).First();
        double first = group.Min(x => x.TimeSeconds);
        double last = group.Max(x => x.TimeSeconds);
        bool hasFlow = group.Any(x => x.IsFlowMove);
        bool hasImpact = group.Any(x => x.IsImpactMove);
        // Flow takes precedence over impact when a group has both.
        double preGap = hasFlow ? 0.84 : hasImpact ? 0.58 : 0.72;
        double postGap = hasFlow ? 1.12 : hasImpact ? 0.82 : 0.96;
        double start = Math.Max(0, first - preGap);
        double end = Math.Min(duration, last + postGap);
        double minDuration = hasFlow ? 2.65 : hasImpact ? 1.85 : 2.2;
        // Windows shorter than the minimum are widened about evenly. A lone impact move at 5.0 s
        // gives 4.42–5.82 (1.40 s); the 0.45 s shortfall moves the window to about 4.204–6.054.
        // Clamping at 0 or at the clip end can leave it shorter.
        if (end - start < minDuration)
        {
            double extra = minDuration - (end - start);
            start = Math.Max(0, start - extra * 0.48);
            end = Math.Min(duration, end + extra * 0.52);
        }

        double confidence = group.Average(x => x.Confidence);
        double strength = group.Average(x => x.Strength);
        double beatFit = group.Average(x => x.RhythmScore);
        double flash = group.Max(x => x.FlashRisk);
        double raisedArms = group.Max(x => x.RaisedArmsRisk);
        // Visibility rises with window length relative to 3.2 s and with move count, capped at
        // five moves.
        double visibility = Math.Clamp((end - start) / 3.2 * 0.46 + Math.Min(group.Count, 5) / 5d * 0.30 + confidence * 0.24, 0, 1);
        double completeness = Math.Clamp(confidence * 0.68 + (1 - flash) * 0.20 + (1 - raisedArms) * 0.12, 0, 1);
        double motion = Math.Clamp(strength * 0.46 + peak.Strength * 0.34 + confidence * 0.20, 0, 1);
        double beatFitScore = Math.Clamp(beatFit * 0.74 + (hasImpact ? 0.16 : hasFlow ? 0.08 : 0), 0, 1);
        // Low confidence adds risk only below 0.34.
        double risk = Math.Clamp(flash * 0.46 + raisedArms * 0.30 + Math.Max(0, 0.34 - confidence) * 0.72, 0, 1);
        double safety = Math.Clamp(completeness * 0.52 + visibility * 0.25 + (1 - risk) * 0.23, 0, 1);

        // Only the three times are rounded to milliseconds; the scores are stored unrounded.
        return new BeatMusicMovePhrase(
            Math.Round(start, 3),
            Math.Round(peak.TimeSeconds, 3),
            Math.Round(end, 3),
            completeness,
            visibility,
            motion,
            beatFitScore,
            safety,
            risk,
            ResolveCategory(peak),
            peak.Kind,
            ResolveDominantRegion(group, peak.TargetRegion),
            group.ToList(),
            $"PhraseV1 {peak.DisplayKind}; moves={group.Count}; peak={peak.TimeSeconds:0.00}s; safe={safety:0.00}; risk={risk:0.00}");
    }

    /// <summary>
    /// Rejects fallback and minor moves, and foot moves without reliable foot proof; the rest pass
    /// on either enough confidence or enough strength.
    /// </summary>
    private static bool IsUsefulMove(BeatMusicDanceMoment move)
    {
        if (move.Kind == BeatMusicDanceMoveKind.Fallback || move.IsMinorMove)
        {
            return false;
        }

        if (BeatMusicBodyPartCompetitionV1.IsFoot(move) && !BeatMusicBodyPartCompetitionV1.HasReliableFootProof(move))
        {
            return false;
        }

        return move.Confidence >= 0.24 || move.Strength >= 0.30;
    }

    /// <summary>
    /// Flow moves tolerate the longest pause before a new phrase starts, and impact moves the
    /// shortest.
    /// </summary>
    private static double ResolveGroupGap(BeatMusicDanceMoment move)
    {
        if (move.IsFlowMove)
        {
            return 1.18;
        }

        if (move.IsImpactMove)
        {
            return 0.82;
        }

        return 0.95;
    }

    /// <summary>
    /// The weights sum to 0.94, and impact adds 0.06, so an impact move with all inputs at 1 scores
    /// exactly 1.0.
    /// </summary>
    private static double MoveScore(BeatMusicDanceMoment move)
    {
        return move.Strength * 0.42 + move.Confidence * 0.34 + move.RhythmScore * 0.18 + (move.IsImpactMove ? 0.06 : 0);
    }

    /// <summary>
    /// The weights sum to 1.0, so inputs in [0, 1] keep this score in [0, 1].
    /// </summary>
    private static double BaseScore(BeatMusicMovePhrase phrase)
    {
        return phrase.CompletenessScore * 0.24
            + phrase.VisibilityScore * 0.24
            + phrase.MotionQualityScore * 0.28
            + phrase.BeatFitScore * 0.16
            + phrase.EffectSafetyScore * 0.08;
    }

    /// <summary>
    /// Foot kinds without reliable foot proof are labelled CoreFlow rather than Footwork.
    /// </summary>
    private static string ResolveCategory(BeatMusicDanceMoment move)
    {
        return move.Kind switch
        {
            BeatMusicDanceMoveKind.FootworkShuffle or BeatMusicDanceMoveKind.FootTap or BeatMusicDanceMoveKind.StepHit =>
                BeatMusicBodyPartCompetitionV1.HasReliableFootProof(move) ? "Footwork" : "CoreFlow",
            BeatMusicDanceMoveKind.HipSwing or BeatMusicDanceMoveKind.HipCircle or BeatMusicDanceMoveKind.CoreWave or BeatMusicDanceMoveKind.BodyRoll => "CoreFlow",
            BeatMusicDanceMoveKind.JumpLanding or BeatMusicDanceMoveKind.Bounce => "BodyImpact",
            BeatMusicDanceMoveKind.ClapHit or BeatMusicDanceMoveKind.ArmWave => "UpperBody",
            BeatMusicDanceMoveKind.SpinTurn or BeatMusicDanceMoveKind.DirectionChange => "DirectionChange",
            _ => "BodyMove"
        };
    }

    private static BeatMusicDanceTargetRegion ResolveDominantRegion(IReadOnlyList<BeatMusicDanceMoment> group, BeatMusicDanceTargetRegion fallback)
    {
        // The most frequent region wins; ties go to the region that appears first in the group,
        // since GroupBy keeps first-appearance order and the sort is stable.
        BeatMusicDanceTargetRegion result = group
            .GroupBy(x => x.TargetRegion)
            .OrderByDescending(x => x.Count())
            .FirstOrDefault()?.Key ?? fallback;
        // A Background majority is replaced by the fallback, which callers pass as the peak move's
        // region.
        return result == BeatMusicDanceTargetRegion.Background ? fallback : result;
    }

    private static double StableJitter(BeatMusicMovePhraseStrategy strategy, int generation, int seed, int index)
    {
        // Wrapping integer arithmetic mixes the four inputs into one hash.
        int value = unchecked((((int)strategy + 11) * 73856093)
            ^ ((generation + 17) * 19349663)
            ^ ((seed + 23) * 83492791)
            ^ ((index + 31) * 265443576));
        // int.MinValue is mapped to 0 because Math.Abs would throw on it; the result lands in [0,
        // 0.025].
        value = Math.Abs(value == int.MinValue ? 0 : value);
        return (value % 1000) / 999d * 0.025;
    }

    private static string BuildMix(IReadOnlyList<BeatMusicMovePhrase> phrases)
    {
        // Produces a log summary such as "CoreFlow:3,Footwork:1", with the most common category
        // first.
        return string.Join(",", phrases
            .GroupBy(x => x.Category)
            .OrderByDescending(x => x.Count())
            .Select(x => $"{x.Key}:{x.Count()}"));
    }
}
