/*
 * Builds the timed list of beat-synced effect chips for a music card. BuildEffects first turns the
 * card's settings, selected variant and strength into clamped impact, flash and cut-density
 * levels. In performance flow it hands off to a separate planner. Otherwise it fills the plan in
 * three passes (top drops, other matches, plain beats). Each pass goes through AddFitDirectedHit,
 * which shares the result list, the per-name usage counts and the suppressed tally. The plan is
 * then deduplicated, balanced, retimed and governed before being logged.
 */
using System.Collections.Generic;
using System.Linq;
using RalmeDor.App.Features.BeatMusic.Brain;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatMusicEffectDirector
{
    /// <summary>
    /// A new context logger is resolved on each access rather than cached in a field.
    /// </summary>
    private static Serilog.ILogger Log => Serilog.Log.ForContext(typeof(BeatMusicEffectDirector));

    public static List<BeatMusicEffectChip> BuildEffects(BeatMusicCardData data, double duration, IReadOnlyList<double> beats, IReadOnlyList<double> drops)
    {
        data.EnsureDefaults();
        var variant = data.VariantPlans.FirstOrDefault(x => x.Name == data.SelectedVariant);
        // Example: ImpactBoost 1.0, variant Impact 1.0 and "Strong" strength give 1.0 × 1.0 × 1.18
        // = 1.18, inside the 0.3–2.2 range. A missing variant counts as factor 1.
        var impact = Clamp(data.ImpactBoost * (variant?.Impact ?? 1) * StrengthImpact(data.SelectedStrength), 0.3, 2.2);
        var flash = Clamp(data.FlashAmount * (variant?.Flash ?? 1), 0.04, 1.25);
        var cutDensity = Clamp(data.CutDensityBoost * (variant?.CutDensity ?? 1), 0.4, 1.85);
        // Because cutDensity is already held to 0.4–1.85, this yields 9 (7 + 2) up to 16 (7 +
        // 9.25, rounded). A density of 1.0 gives a cap of 12 effects.
        var maxEffects = ClampInt((int)System.Math.Round(7 + cutDensity * 5), 6, 18);
        // Stored matches on the card take precedence; they are only rebuilt from beats and drops
        // when the card has none.
        var matches = data.BeatMediaMatches.Count > 0
            ? data.BeatMediaMatches
            : BeatMusicBeatMediaMatcher.BuildMatches(data, duration, beats, drops).ToList();

        // Performance flow returns the planner's output directly. It skips the passes below, plan
        // balancing, timing, governing and logging.
        if (BeatMusicFlowModeService.IsPerformance(data))
            return BeatMusicPerformanceEffectPlanner.Build(data, duration, beats, drops, impact, flash);

        var result = new List<BeatMusicEffectChip>();
        var counts = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        var suppressed = 0;

        // Up to three drops, highest confidence first, are tried before anything else with a +0.14
        // impact bonus. They bypass both the effect cap and the spacing check.
        foreach (var match in matches
                     .Where(x => x.IsDrop)
                     .OrderByDescending(x => x.Confidence)
                     .Take(3))
            AddFitDirectedHit(result, counts, data, match, impact + 0.14, flash, true, ref suppressed);

        foreach (var match in matches.Where(x => !x.IsDrop).OrderByDescending(x => x.Confidence))
        {
            if (result.Count >= maxEffects) break;
            // A non-drop match within 0.24 s of any chip already planned is skipped so hits do not
            // stack.
            if (result.Any(x => System.Math.Abs(x.TimeSeconds - match.TimeSeconds) < 0.24)) continue;
            AddFitDirectedHit(result, counts, data, match, impact, flash, false, ref suppressed);
        }

        // Plain beats fill remaining room, excluding the first 0.25 s and the last 0.1 s. They
        // need a wider 0.34 s gap. They are weaker: impact 1.0 becomes 0.62 and flash 0.5 becomes
        // 0.23.
        foreach (var beat in beats.Where(x => x > 0.25 && x < duration - 0.1))
        {
            if (result.Count >= maxEffects) break;
            if (result.Any(x => System.Math.Abs(x.TimeSeconds - beat) < 0.34)) continue;
            var slot = ResolveSlotAt(data, beat);
            var fallback = BuildFallbackMatch(slot, beat);
            AddFitDirectedHit(result, counts, data, fallback, impact * 0.62, flash * 0.46, false, ref suppressed);
        }

        // Chips whose times round to the same hundredth of a second collapse to the one with the
        // best fit score, then confidence. The survivors are sorted by time and balanced against
        // the cap.
        var planned = BeatMusicEffectFitJudge.BalancePlan(result
            .GroupBy(x => System.Math.Round(x.TimeSeconds, 2))
            .Select(g => g.OrderByDescending(x => x.EffectFitScore).ThenByDescending(x => x.MatchConfidence).First())
            .OrderBy(x => x.TimeSeconds)
            .ToList(), data, maxEffects).ToList();

        // Timing adjustments run before the governor, so the governor sees the retimed chips.
        var timed = BeatMusicCreatorTimingDirector.Apply(data, planned, duration, beats, drops, false);
        var governed = BeatMusicEffectGovernor.Apply(data, timed, duration, false);
        LogPlan(data, governed, suppressed, "BEAT_EFFECT_CREATOR_TIMING_OK");
        return governed;
    }

    /// <summary>
    /// Resolves the media slot for the match and asks the fit judge for a decision. The judge
    /// receives the running name counts and current chip count, so earlier hits influence later
    /// ones. A suppressed decision or a blank name only bumps the suppressed tally.
    /// </summary>
    private static void AddFitDirectedHit(
        List<BeatMusicEffectChip> result,
        Dictionary<string, int> counts,
        BeatMusicCardData data,
        BeatMusicBeatMediaMatch match,
        double impact,
        double flash,
        bool isPrimaryDrop,
        ref int suppressed)
    {
        var slot = ResolveSlotForMatch(data, match);
        var decision = BeatMusicEffectFitJudge.Decide(
            data,
            match,
            slot,
            impact,
            flash,
            isPrimaryDrop,
            counts,
            result.Count);

        if (decision.Suppressed || string.IsNullOrWhiteSpace(decision.Name))
        {
            suppressed++;
            return;
        }

        var effect = MakeEffect(
            decision.Name,
            match.TimeSeconds,
            decision.Intensity,
            data.HoldBoost) with
        {
            MatchedBeatKind = match.BeatKind,
            MatchedRole = match.Role,
            MatchConfidence = match.Confidence,
            MatchedSourcePath = match.SourcePath,
            Reason = decision.Reason,
            EffectFitScore = decision.FitScore,
            EffectSceneSupportScore = decision.SceneSupportScore,
            EffectQuotaPenalty = decision.QuotaPenalty,
            EffectFitFamily = decision.Family,
            EffectFitReason = decision.Reason,
            EffectSuppressed = false
        };

        result.Add(effect);
        // On a miss TryGetValue leaves count at 0, so a first use stores 1. Names are counted
        // case-insensitively.
        counts.TryGetValue(effect.Name, out var count);
        counts[effect.Name] = count + 1;
    }

    /// <summary>
    /// Looks the name up in the catalog and turns it into a chip. Only "Freeze Hit" has its
    /// duration scaled by holdBoost, clamped to 0.14–0.72 s. Intensity is scaled by a family
    /// multiplier; for example, a Glitch at 1.2 becomes 0.84, within 0.10–1.65.
    /// </summary>
    internal static BeatMusicEffectChip MakeEffect(string name, double time, double intensity, double holdBoost)
    {
        var definition = BeatMusicBeatEffectCatalog.Resolve(name);
        var dur = definition.Name == "Freeze Hit" ? holdBoost : 1;
        var multiplier = definition.Family switch
        {
            "Flash" => 0.92,
            "Color" or "Neon" => 1,
            "Freeze" or "Rhythm" => 0.24,
            "Trail" or "Blur" or "Warp" or "Motion" => 0.9,
            "Tension" => 0.84,
            "Glitch" => 0.7,
            "Camera" => 0.88,
            _ => 0.95
        };
        return new BeatMusicEffectChip(definition.Name, definition.EffectId, time, Clamp(definition.DurationSeconds * dur, 0.14, 0.72), Clamp(intensity * multiplier, 0.10, 1.65), definition.AccentHex);
    }

    /// <summary>
    /// Snaps a time to the nearest drop within 0.26 s, else the nearest beat within 0.18 s,
    /// ignoring points within 0.1 s of either end. FirstOrDefault yields 0 when nothing qualifies,
    /// hence the positive checks. For example, moveTime 5.0 with a drop at 5.2 returns 5.2.
    /// </summary>
    internal static double NearestStrongTime(double moveTime, IReadOnlyList<double> beats, IReadOnlyList<double> drops, double duration)
    {
        var drop = drops.Where(x => x > 0.1 && x < duration - 0.1 && System.Math.Abs(x - moveTime) < 0.26).OrderBy(x => System.Math.Abs(x - moveTime)).FirstOrDefault();
        if (drop > 0) return drop;
        var beat = beats.Where(x => x > 0.1 && x < duration - 0.1 && System.Math.Abs(x - moveTime) < 0.18).OrderBy(x => System.Math.Abs(x - moveTime)).FirstOrDefault();
        // With no nearby beat, the original time is kept but pulled at least 0.12 s away from both
        // ends.
        return beat <= 0 ? System.Math.Clamp(moveTime, 0.12, duration - 0.12) : beat;
    }

    internal static void LogPlan(BeatMusicCardData data, IReadOnlyList<BeatMusicEffectChip> plan, int suppressed, string key)
    {
        // Tallies effect names, most frequent first, for example "Flash Hit:4,Zoom:2".
        var names = string.Join(",", plan.GroupBy(x => x.Name).OrderByDescending(g => g.Count()).Select(g => $"{g.Key}:{g.Count()}"));
        var families = string.Join(",", plan
            .GroupBy(x => string.IsNullOrWhiteSpace(x.EffectFitFamily) ? BeatMusicBeatEffectCatalog.Resolve(x.Name).Family : x.EffectFitFamily)
            .OrderByDescending(g => g.Count())
            .Select(g => $"{g.Key}:{g.Count()}"));
        // Logging is throttled per key. An empty plan reports an average fit of 0 because Average
        // would throw on no elements.
        RalmeDor.Core.Diagnostics.ObvovoLogThrottle.Information(
            Log,
            key,
            "[{Key}] Variant={Variant} Style={Style} Effects={Effects} Suppressed={Suppressed} AvgFit={AvgFit:0.00} Mix={Mix} Families={Families}",
            key,
            data.SelectedVariant,
            data.SelectedStyle,
            plan.Count,
            suppressed,
            plan.Count == 0 ? 0 : plan.Average(x => x.EffectFitScore),
            names,
            families);
    }

    private static BeatMusicBeatMediaMatch BuildFallbackMatch(BeatMusicMediaSlot? slot, double beat)
    {
        // With no slot covering the beat, a generic match with fixed 0.22 confidence is used.
        if (slot is null)
            return new BeatMusicBeatMediaMatch(beat, "Strong beat", "Fallback", "Shot", "Media", null, 0, false, 0.22, "Fallback beat with no media slot.", 0, 0);

        // Example: evidence 1.0, motion 0.5, impact 0.5 and boring 0 give 0.24 + 0.30 + 0.06 +
        // 0.07 = 0.67.
        var confidence = Clamp01(0.24 + slot.EvidenceScore * 0.30 + slot.ClipMotionIntensity * 0.12 + slot.SemanticImpactScore * 0.14 - slot.SemanticBoringScore * 0.18);
        return new BeatMusicBeatMediaMatch(beat, "Strong beat", slot.Label, slot.Role, slot.Kind, slot.SourcePath, slot.SourceOffsetSeconds, false, confidence, $"Fallback beat matched to {slot.Role}; semantic={slot.SemanticKey}; impact={slot.SemanticImpactScore:0.00}.", slot.ClipMotionIntensity, slot.FlashRisk);
    }

    private static BeatMusicMediaSlot? ResolveSlotForMatch(BeatMusicCardData data, BeatMusicBeatMediaMatch match)
    {
        // An exact label match (ignoring case) wins; otherwise the slot covering the match time is
        // used.
        BeatMusicMediaSlot? slot = data.MediaSlots.FirstOrDefault(x => string.Equals(x.Label, match.SlotLabel, System.StringComparison.OrdinalIgnoreCase));
        return slot ?? ResolveSlotAt(data, match.TimeSeconds);
    }

    private static BeatMusicMediaSlot? ResolveSlotAt(BeatMusicCardData data, double timeSeconds)
    {
        // Slot bounds are inclusive, so at a boundary both neighbours qualify. The one with higher
        // semantic impact, then evidence, wins. Returns null when no slot covers the time.
        return data.MediaSlots
            .Where(x => timeSeconds >= x.StartSeconds && timeSeconds <= x.EndSeconds)
            .OrderByDescending(x => x.SemanticImpactScore)
            .ThenByDescending(x => x.EvidenceScore)
            .FirstOrDefault();
    }

    /// <summary>
    /// "Calm" scales impact to 0.58, "Strong" to 1.18, and any other value to 0.9.
    /// </summary>
    private static double StrengthImpact(string strength) => strength switch { "Calm" => .58, "Strong" => 1.18, _ => .9 };
    private static int ClampInt(int value, int min, int max) => System.Math.Max(min, System.Math.Min(max, value));
    private static double Clamp(double value, double min, double max) => System.Math.Max(min, System.Math.Min(max, value));
    /// <summary>
    /// NaN and infinite inputs become 0 instead of propagating into confidence.
    /// </summary>
    private static double Clamp01(double value) => double.IsNaN(value) || double.IsInfinity(value) ? 0 : System.Math.Clamp(value, 0, 1);
}
