/*
 * Decides whether the third image should get a monster-presence payoff and, if so, rewrites the
 * plan's Beat3 effect and reveal anchor around the detected subject. Apply delegates to Evaluate,
 * which runs availability checks, matches keywords in the narrative text, and reads image,
 * heuristic, focus and contract signals. A pass needs at least one threat pattern and a subject
 * that dominates the frame. It also needs semantic and visual weighted scores to clear thresholds
 * that loosen for the contract-backed patterns. The verdict and its reason are written to the plan
 * even when it is disabled.
 */
using System;
using System.Linq;
using RalmeDor.Core.Obdemex.HookEngine.DeliveryV2;

namespace RalmeDor.Core.Obdemex.HookEngine;

public sealed class HookMonsterPayoffAdvisor {
    public HookPlan Apply(
        HookPlan plan,
        HookEngineContext context,
        HookNarrativeDescriptor narrative,
        HookImageDescriptor image3,
        HookSceneHeuristicSet heuristics3,
        HookSceneFocusProfile focus,
        HookActionContract contract,
        HookTimingDescriptor timing) {
        if (plan == null) {
            throw new ArgumentNullException(nameof(plan));
        }

        var verdict = Evaluate(context, narrative, image3, heuristics3, focus, contract, timing);
        plan.MonsterPayoffSignatureEnabled = verdict.Enabled;
        plan.MonsterPayoffSignatureReason = verdict.Reason;
        if (!verdict.Enabled) {
            return plan;
        }

        // Enabled verdicts fix Beat3 to a 0.4 s shock with a 0.16 s fade; payoff intensity is only
        // raised, to at least 1.04 to 1.12, since the visual score lies in 0..1.
        plan.Beat3EffectId = "VS|Payoff.PresenceShock";
        plan.Beat3EffectDurationSeconds = 0.4;
        plan.Beat3FadeOutSeconds = 0.16;
        plan.PayoffIntensity = Math.Max(plan.PayoffIntensity, 1.04 + (verdict.VisualScore * 0.08));
        // Anchors move 58 percent of the way toward the subject, so a current x of 0.5 and a
        // subject x of 0.7 give 0.616; the accent anchor then copies the reveal anchor.
        plan.Reveal23AnchorX = Clamp01(Lerp(plan.Reveal23AnchorX, verdict.AnchorX, 0.58));
        plan.Reveal23AnchorY = Clamp01(Lerp(plan.Reveal23AnchorY, verdict.AnchorY, 0.58));
        plan.Reveal23Radius = Clamp(Lerp(plan.Reveal23Radius, verdict.AnchorRadius, 0.56), 0.10, 0.24);
        plan.AccentAnchorX = plan.Reveal23AnchorX;
        plan.AccentAnchorY = plan.Reveal23AnchorY;
        plan.AccentRadius = plan.Reveal23Radius;
        plan.WhyThisSuggestion.Insert(0, $"Monster payoff signature enabled: {verdict.Reason}");
        return plan;
    }

    private static MonsterPayoffVerdict Evaluate(
        HookEngineContext context,
        HookNarrativeDescriptor narrative,
        HookImageDescriptor image3,
        HookSceneHeuristicSet heuristics3,
        HookSceneFocusProfile focus,
        HookActionContract contract,
        HookTimingDescriptor timing) {
        // Gates run in order and stop at the first failure, each with its own reason; a Beat3 time
        // of 0.1 s or less counts as missing.
        if (context == null || context.ResolvedNodeCount < 3 || image3 == null || !image3.Exists) {
            return MonsterPayoffVerdict.No("Payoff cluster missing or unavailable.");
        }

        if (contract == null) {
            return MonsterPayoffVerdict.No("Hook action contract missing.");
        }

        if (timing == null || timing.SuggestedBeat3Seconds <= 0.1) {
            return MonsterPayoffVerdict.No("No reliable Beat3 payoff anchor.");
        }

        // Null narrative parts become empty text before the pieces are joined and lowercased.
        string hookText = $"{narrative?.HookLineText ?? string.Empty} {narrative?.FullStoryText ?? string.Empty} {string.Join(" ", context.StoryLineTexts ?? Enumerable.Empty<string>())}".ToLowerInvariant();
        // Matching is by substring, so short tokens also match inside longer words, such as
        // "thing" inside "something".
        bool monsterSemantic = ContainsAny(hookText,
            "monster", "creature", "beast", "leviathan", "kraken", "kaiju", "titan", "colossus",
            "abomination", "entity", "demon", "serpent", "tentacle", "tentacles", "thing", "giant", "massive");
        bool visualMonsterSemantic = ContainsAny(hookText,
            "teeth", "fangs", "jaw", "maw", "eyes", "glowing eyes", "spines", "fins", "claws",
            "horns", "abyssal mass", "shadow mass", "silhouette", "rising shape", "looming shape", "huge shape");

        bool oceanThreat = HookOceanThreatAnalyzer.IsOceanThreatText(hookText, out double oceanThreatConfidence);
        bool omenPayoff = contract.Events.Any(x => x.ActionKind == HookActionKind.PayoffHandoff);
        bool deliveryOmen = contract.PrimaryFamily == HookStrategyFamily.EnvironmentalOmen
            || contract.DeliveryContract?.DeliveryPackId == HookDeliveryPackId.OceanThreatPack
            || contract.Events.Any(x => x.ActionKind == HookActionKind.ThresholdPressure || x.ActionKind == HookActionKind.PayoffHandoff || x.ActionKind == HookActionKind.AuraPulse);
        // Centring is measured from (0.5, 0.46) and reaches 0 at a distance of 0.36; a subject at
        // (0.6, 0.5) is about 0.108 away and scores about 0.70.
        double subjectDistance = Math.Sqrt(
            Math.Pow(image3.SubjectX - 0.5, 2) +
            Math.Pow(image3.SubjectY - 0.46, 2));
        double centeredSubject = Clamp01(1.0 - (subjectDistance / 0.36));
        double hotspotEnergy = heuristics3?.BrightHotspotScore ?? 0.0;
        double depth = focus?.DepthPriority ?? 0.0;
        double facePresence = heuristics3?.FaceLikeFocusScore ?? 0.0;
        bool visualMonsterLike = oceanThreat
            && image3.CenterEnergy >= 0.08
            && centeredSubject >= 0.32
            && image3.DepthOpportunity >= 0.12;
        bool omenThreatPayoff = omenPayoff && (oceanThreat || deliveryOmen)
            && image3.CenterEnergy >= 0.06
            && centeredSubject >= 0.30
            && image3.DepthOpportunity >= 0.10
            && (hotspotEnergy >= 0.10 || depth >= 0.10 || image3.Contrast >= 0.12 || facePresence >= 0.12);
        // dominantOceanPayoff needs ocean text, omen delivery, decisiveness 0.82 and confidence
        // 0.74, and in return accepts the lowest frame floors. decisiveThreatPayoff drops the
        // ocean-text requirement but raises those contract floors to 0.92 and 0.84.
        bool dominantOceanPayoff = omenPayoff
            && oceanThreat
            && deliveryOmen
            && contract.Decisiveness >= 0.82
            && contract.Confidence >= 0.74
            && centeredSubject >= 0.28
            && image3.CenterEnergy >= 0.05
            && (image3.DepthOpportunity >= 0.08 || image3.Contrast >= 0.10 || hotspotEnergy >= 0.08 || depth >= 0.08);
        bool decisiveThreatPayoff = omenPayoff
            && deliveryOmen
            && contract.Decisiveness >= 0.92
            && contract.Confidence >= 0.84
            && centeredSubject >= 0.34
            && image3.CenterEnergy >= 0.07
            && (image3.DepthOpportunity >= 0.10 || image3.Contrast >= 0.12 || hotspotEnergy >= 0.10);

        // Passing needs a monster keyword, or ocean or omen evidence backed by a visual keyword or
        // monster-like frame, or one of the three payoff patterns.
        if (!monsterSemantic && !(oceanThreat && (visualMonsterSemantic || visualMonsterLike)) && !(deliveryOmen && (visualMonsterSemantic || visualMonsterLike)) && !omenThreatPayoff && !dominantOceanPayoff && !decisiveThreatPayoff) {
            return MonsterPayoffVerdict.No("Narrative does not clearly promise a monster-dominance payoff.");
        }

        // Both weight lists sum to 1, and Weighted clamps each input to 0..1, so both scores stay
        // in 0..1.
        double visual = Weighted(
            (image3.CenterEnergy, 0.32),
            (centeredSubject, 0.24),
            (image3.Contrast, 0.10),
            (image3.DepthOpportunity, 0.10),
            (facePresence, 0.04),
            (hotspotEnergy, 0.08),
            (depth, 0.07),
            (Clamp01(oceanThreatConfidence), 0.05));
        // A keyword alone is not enough. monsterSemantic with confidence and decisiveness of 0.8
        // and nothing else scores 0.18 + 0.032 + 0.032 = 0.244, below the 0.62 default threshold.
        double semantic = Weighted(
            (monsterSemantic ? 1.0 : 0.0, 0.18),
            (visualMonsterSemantic ? 1.0 : 0.0, 0.08),
            (visualMonsterLike ? 1.0 : 0.0, 0.14),
            (omenThreatPayoff ? 1.0 : 0.0, 0.18),
            (dominantOceanPayoff ? 1.0 : 0.0, 0.18),
            (decisiveThreatPayoff ? 1.0 : 0.0, 0.10),
            (deliveryOmen ? 1.0 : 0.0, 0.06),
            (contract.Confidence, 0.04),
            (contract.Decisiveness, 0.04));

        // The two contract-backed patterns relax dominance to centre energy 0.05 and centring
        // 0.28; every other route needs 0.07 and 0.34.
        bool strongVisualDominance = dominantOceanPayoff || decisiveThreatPayoff
            ? image3.CenterEnergy >= 0.05 && centeredSubject >= 0.28
            : image3.CenterEnergy >= 0.07 && centeredSubject >= 0.34;
        if (!strongVisualDominance) {
            return MonsterPayoffVerdict.No($"Monster not dominant enough in frame. CenterEnergy={image3.CenterEnergy:0.00}; Centered={centeredSubject:0.00}");
        }

        // Thresholds follow the strongest pattern present, decisive first, so a decisive match
        // uses 0.38 and 0.36 even when other patterns also hold.
        double patternThreshold = decisiveThreatPayoff ? 0.38 : (omenThreatPayoff || dominantOceanPayoff) ? 0.42 : 0.62;
        double visualThreshold = decisiveThreatPayoff ? 0.36 : (omenThreatPayoff || dominantOceanPayoff) ? 0.39 : 0.60;
        if (semantic < patternThreshold) {
            return MonsterPayoffVerdict.No($"Monster semantics too weak. Semantic={semantic:0.00}");
        }

        if (visual < visualThreshold) {
            return MonsterPayoffVerdict.No($"Monster frame dominance too weak. Visual={visual:0.00}");
        }

        // Radius grows with centre energy and centring, so 0.5 and 0.7 give 0.1 + 0.04 + 0.028 =
        // 0.168, kept between 0.10 and 0.22.
        double anchorRadius = Clamp(0.1 + (image3.CenterEnergy * 0.08) + (centeredSubject * 0.04), 0.10, 0.22);
        return MonsterPayoffVerdict.Yes(
            $"Semantic={semantic:0.00}; Visual={visual:0.00}; OceanThreat={oceanThreat}; VisualMonsterLike={visualMonsterLike}; OmenPayoff={omenThreatPayoff}; DominantOceanPayoff={dominantOceanPayoff}; DecisiveThreatPayoff={decisiveThreatPayoff}; Subject=({image3.SubjectX:0.00},{image3.SubjectY:0.00})",
            visual,
            Clamp01(image3.SubjectX),
            Clamp01(image3.SubjectY),
            anchorRadius);
    }

    private static bool ContainsAny(string text, params string[] tokens) {
        if (string.IsNullOrWhiteSpace(text) || tokens == null || tokens.Length == 0) {
            return false;
        }

        foreach (var token in tokens) {
            if (text.Contains(token, StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the weight-normalized mean of clamped values; negative weights count as zero, and an
    /// all-zero weight list yields 0.
    /// </summary>
    private static double Weighted(params (double value, double weight)[] values) {
        double total = 0;
        double weightTotal = 0;
        foreach (var item in values) {
            double safeWeight = Math.Max(0.0, item.weight);
            total += Clamp01(item.value) * safeWeight;
            weightTotal += safeWeight;
        }

        return weightTotal <= 0.0001 ? 0.0 : Clamp01(total / weightTotal);
    }

    private static double Lerp(double a, double b, double t) => a + ((b - a) * Clamp01(t));
    private static double Clamp01(double value) => value < 0 ? 0 : (value > 1 ? 1 : value);
    private static double Clamp(double value, double min, double max) => value < min ? min : (value > max ? max : value);

    private readonly struct MonsterPayoffVerdict {
        public bool Enabled { get; }
        public string Reason { get; }
        public double VisualScore { get; }
        public double AnchorX { get; }
        public double AnchorY { get; }
        public double AnchorRadius { get; }

        private MonsterPayoffVerdict(bool enabled, string reason, double visualScore, double anchorX, double anchorY, double anchorRadius) {
            Enabled = enabled;
            Reason = reason;
            VisualScore = visualScore;
            AnchorX = anchorX;
            AnchorY = anchorY;
            AnchorRadius = anchorRadius;
        }

        public static MonsterPayoffVerdict Yes(string reason, double visualScore, double anchorX, double anchorY, double anchorRadius) =>
            new(true, reason, visualScore, anchorX, anchorY, anchorRadius);

        /// <summary>
        /// Rejections carry neutral anchor values, and Apply returns before reading them.
        /// </summary>
        public static MonsterPayoffVerdict No(string reason) =>
            new(false, reason, 0.0, 0.5, 0.46, 0.18);
    }
}
