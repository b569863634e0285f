using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.HookEngine.DeliveryV2;

namespace RalmeDor.Core.Obdemex.HookEngine;

/// <summary>
/// Reads the narration segments, scores, image measures and scene focus into one action
/// contract: the timed action events, the target wishes, the ranked strategy families with the
/// primary one, the risks, the forbidden readings and the delivery contract.
/// </summary>
public sealed class HookActionContractBuilder
{
    private static readonly (HookActionKind Kind, HookTargetWishKind Target, string[] Words)[] ActionCues =
    {
        (HookActionKind.ThresholdPressure, HookTargetWishKind.DoorAperture, new[] { "threshold", "doorway", "gate", "edge", "entrance" }),
        (HookActionKind.LightFlicker, HookTargetWishKind.LightSource, new[] { "light", "lamp", "flicker", "flash", "glow", "bulb" }),
        (HookActionKind.StepOrLean, HookTargetWishKind.CorridorCenter, new[] { "step", "lean", "walk", "moved", "approach", "closer", "crawl" }),
        (HookActionKind.EyeBlink, HookTargetWishKind.Eyes, new[] { "eye", "blink", "stare", "watch", "looked at" }),
        (HookActionKind.SmileEmerge, HookTargetWishKind.Mouth, new[] { "smile", "grin" }),
        (HookActionKind.MouthOpenAttempt, HookTargetWishKind.Mouth, new[] { "mouth", "teeth", "jaw", "scream" }),
        (HookActionKind.DoorWindowOpen, HookTargetWishKind.DoorAperture, new[] { "door", "window", "opened", "creak" }),
        (HookActionKind.ReflectionMismatch, HookTargetWishKind.ReflectionRegion, new[] { "mirror", "reflection", "reflected", "glass" }),
        (HookActionKind.ShadowCreep, HookTargetWishKind.ShadowEdge, new[] { "shadow", "behind", "darkness", "silhouette" }),
        (HookActionKind.AuraPulse, HookTargetWishKind.LightSource, new[] { "aura", "pulse", "fire", "heat", "ember", "burning" })
    };

    private static readonly string[] WaterWords = { "ocean", "sea", "water", "wave", "boat", "underwater", "lake" };

    private readonly HookPlanV2Advisor _advisor = new();

    public HookActionContract Build(
        HookEngineContext context,
        HookNarrativeDescriptor narrative,
        IReadOnlyList<HookNarrativeSegment> segments,
        HookTimingDescriptor timing,
        HookScoreSet scores,
        HookImageDescriptor image1,
        HookImageDescriptor image2,
        HookImageDescriptor image3,
        HookSceneHeuristicSet heuristics1,
        HookSceneHeuristicSet heuristics2,
        HookSceneHeuristicSet heuristics3,
        HookSceneFocusProfile focus)
    {
        context ??= new HookEngineContext();
        narrative ??= new HookNarrativeDescriptor();
        segments ??= Array.Empty<HookNarrativeSegment>();
        timing ??= new HookTimingDescriptor();
        scores ??= new HookScoreSet();
        image1 ??= new HookImageDescriptor();
        image2 ??= new HookImageDescriptor();
        image3 ??= new HookImageDescriptor();
        heuristics1 ??= new HookSceneHeuristicSet();
        heuristics2 ??= new HookSceneHeuristicSet();
        heuristics3 ??= new HookSceneHeuristicSet();
        focus ??= new HookSceneFocusProfile();

        var text = BuildText(context, narrative);
        var duration = timing.AudioDurationSeconds > 0.05
            ? timing.AudioDurationSeconds
            : context.AudioDurationSeconds > 0.05 ? context.AudioDurationSeconds : 8.0;

        var contract = new HookActionContract();
        contract.Events.AddRange(BuildEvents(segments, duration));
        contract.TargetWishes.AddRange(BuildTargetWishes(contract.Events, focus, scores, image1, heuristics1, heuristics2, heuristics3, text));
        contract.Hypotheses.AddRange(BuildHypotheses(contract.Events, scores, narrative, focus, image1, image2, heuristics1, heuristics2, heuristics3, text));

        // The best non-rejected family is primary. Decisiveness is its margin over the runner-up,
        // scaled so that a gap of 0.25 or more is fully decisive.
        var ranked = contract.Hypotheses
            .OrderBy(x => x.IsRejected)
            .ThenByDescending(x => x.Score)
            .ThenBy(x => x.Family)
            .ToList();
        var primary = ranked.First();
        primary.IsPrimary = true;
        var runnerUp = ranked.Skip(1).FirstOrDefault(x => !x.IsRejected);
        contract.PrimaryFamily = primary.Family;
        contract.Decisiveness = Clamp01((primary.Score - (runnerUp?.Score ?? 0)) / 0.25);
        contract.Confidence = Clamp01(primary.Score * 0.55 + scores.SuggestionConfidenceScore * 0.30 + (contract.Events.Count > 0 ? 0.15 : 0.05));

        contract.Risks.AddRange(BuildRisks(contract, primary, runnerUp, scores, image1));
        contract.ForbiddenInterpretations.AddRange(BuildForbiddenInterpretations(contract, primary, text));
        contract.PrimarySceneReading = BuildSceneReading(narrative, focus, primary.Family);
        contract.Summary = $"{contract.PrimaryFamily} • confidence {contract.Confidence:0.00} • decisiveness {contract.Decisiveness:0.00} • events {contract.Events.Count} • targets {contract.TargetWishes.Count} • risks {contract.Risks.Count}";
        contract.DeliveryContract = HookDeliveryPackSelector.BuildContract(context, narrative, contract, scores);
        return contract;
    }

    private static List<HookActionEvent> BuildEvents(IReadOnlyList<HookNarrativeSegment> segments, double duration)
    {
        var events = new List<HookActionEvent>();
        foreach (var segment in segments.Where(x => x is not null))
        {
            var segmentText = (string.IsNullOrWhiteSpace(segment.NormalizedText) ? segment.Text : segment.NormalizedText) ?? string.Empty;
            var lowered = segmentText.ToLowerInvariant();
            var start = Math.Max(0, segment.StartRatio) * duration;
            var end = Math.Max(segment.StartRatio, segment.EndRatio) * duration;
            var zone = segment.ShotRole switch
            {
                HookShotRole.Hook => "Hook",
                HookShotRole.Payoff => "Payoff",
                _ => "Build"
            };
            var roleWeight = segment.ShotRole switch
            {
                HookShotRole.Hook => 0.62,
                HookShotRole.Payoff => 0.58,
                HookShotRole.Escalation => 0.54,
                _ => 0.44
            };

            foreach (var cue in ActionCues)
            {
                var matched = cue.Words.FirstOrDefault(w => lowered.Contains(w, StringComparison.Ordinal));
                if (matched is null)
                    continue;

                events.Add(new HookActionEvent
                {
                    ActionKind = cue.Kind,
                    Text = segment.Text ?? string.Empty,
                    CueText = matched,
                    TargetWish = cue.Target,
                    ZoneHint = zone,
                    StartSeconds = start,
                    EndSeconds = end,
                    Importance = Clamp01(roleWeight + Math.Min(0.25, segment.RelativeWeight * 0.3)),
                    Reason = $"\"{matched}\" in {zone.ToLowerInvariant()} line {segment.Index + 1}."
                });
            }

            // The payoff line always hands over to the final scene, whatever words it holds.
            if (segment.ShotRole == HookShotRole.Payoff)
            {
                events.Add(new HookActionEvent
                {
                    ActionKind = HookActionKind.PayoffHandoff,
                    Text = segment.Text ?? string.Empty,
                    CueText = segmentText,
                    TargetWish = events.LastOrDefault()?.TargetWish ?? HookTargetWishKind.Unknown,
                    ZoneHint = "Payoff",
                    StartSeconds = start,
                    EndSeconds = end,
                    Importance = Clamp01(roleWeight + 0.18),
                    Reason = $"Payoff line {segment.Index + 1} hands over to the final scene."
                });
            }
        }

        // Events of one segment that share a target are coupled: they land on the same region.
        foreach (var group in events.GroupBy(x => (x.StartSeconds, x.TargetWish)).Where(g => g.Count() > 1))
        {
            foreach (var item in group)
                item.IsCoupled = true;
        }

        return events.OrderBy(x => x.StartSeconds).ThenByDescending(x => x.Importance).ToList();
    }

    private static List<HookTargetWish> BuildTargetWishes(
        IReadOnlyList<HookActionEvent> events,
        HookSceneFocusProfile focus,
        HookScoreSet scores,
        HookImageDescriptor image1,
        HookSceneHeuristicSet h1,
        HookSceneHeuristicSet h2,
        HookSceneHeuristicSet h3,
        string text)
    {
        var wishes = new Dictionary<HookTargetWishKind, (double Confidence, string Reason)>();
        void Offer(HookTargetWishKind kind, double confidence, string reason)
        {
            if (kind == HookTargetWishKind.Unknown || confidence <= 0.05)
                return;
            // Each kind keeps its strongest evidence.
            if (!wishes.TryGetValue(kind, out var current) || confidence > current.Confidence)
                wishes[kind] = (Clamp01(confidence), reason);
        }

        foreach (var item in events)
            Offer(item.TargetWish, item.Importance * 0.85, $"Narration cue \"{item.CueText}\".");

        Offer(HookTargetWishKind.LightSource, Math.Max(focus.LightPriority, Avg(h1.DominantLightSourceScore, h2.DominantLightSourceScore, h3.DominantLightSourceScore)), "Dominant light in the frames.");
        Offer(HookTargetWishKind.DoorAperture, Math.Max(focus.ThresholdPriority, Avg(h1.DoorFrameScore, h2.DoorFrameScore, h3.DoorFrameScore)), "Door frame or threshold in the frames.");
        Offer(HookTargetWishKind.Face, Math.Max(focus.FacePriority, scores.FacePresenceScore), "Face-like focus.");
        Offer(HookTargetWishKind.Eyes, scores.EyeFocusScore, "Eye focus inside the face.");
        Offer(HookTargetWishKind.ReflectionRegion, Math.Max(focus.ReflectionPriority, scores.ReflectionOpportunityScore * 0.8), "Reflection band or symmetry.");
        Offer(HookTargetWishKind.CorridorCenter, Math.Max(focus.DepthPriority, Avg(h1.CenterVerticalPortalScore, h2.CenterVerticalPortalScore, h3.CenterVerticalPortalScore)), "Central depth portal.");
        Offer(HookTargetWishKind.ShadowEdge, Math.Max(image1.DarkEdgeCoverage * 0.7, Avg(h1.EdgeDarknessScore, h2.EdgeDarknessScore, h3.EdgeDarknessScore) * 0.8), "Dark frame edges.");
        if (ContainsAny(text, WaterWords))
            Offer(HookTargetWishKind.WaterSurface, Math.Max(0.45, scores.LeakSurfaceScore), "Water named in the narration.");

        return wishes
            .Select(x => new HookTargetWish
            {
                Kind = x.Key,
                Confidence = x.Value.Confidence,
                Reason = x.Value.Reason,
                // Depth and shadow targets are read from the layout; the rest need a detector hit.
                RequiresDetection = x.Key is not (HookTargetWishKind.CorridorCenter or HookTargetWishKind.ShadowEdge)
            })
            .OrderByDescending(x => x.Confidence)
            .ThenBy(x => x.Kind)
            .ToList();
    }

    private List<HookHypothesis> BuildHypotheses(
        IReadOnlyList<HookActionEvent> events,
        HookScoreSet scores,
        HookNarrativeDescriptor narrative,
        HookSceneFocusProfile focus,
        HookImageDescriptor image1,
        HookImageDescriptor image2,
        HookSceneHeuristicSet h1,
        HookSceneHeuristicSet h2,
        HookSceneHeuristicSet h3,
        string text)
    {
        double EventWeight(params HookActionKind[] kinds) =>
            events.Where(x => kinds.Contains(x.ActionKind)).Select(x => x.Importance).DefaultIfEmpty(0).Max();

        var water = ContainsAny(text, WaterWords) ? 1.0 : 0.0;
        var light = Avg(h1.DominantLightSourceScore, h2.DominantLightSourceScore, h3.DominantLightSourceScore);
        var door = Avg(h1.DoorFrameScore, h2.DoorFrameScore, h3.DoorFrameScore);
        var reflectionBand = Avg(h1.ReflectionBandScore, h2.ReflectionBandScore, h3.ReflectionBandScore);

        var candidates = new List<(HookStrategyFamily Family, double Score, string Why, string? Rejected)>
        {
            (HookStrategyFamily.ThresholdLightTension,
                Weighted((scores.ThresholdCueScore, 0.30), (Math.Max(light, focus.LightPriority), 0.25), (EventWeight(HookActionKind.LightFlicker, HookActionKind.ThresholdPressure), 0.25), (scores.HiddenRevealFitScore, 0.20)),
                "Light or threshold carries the opening tension.",
                light < 0.15 && focus.LightPriority < 0.15 && EventWeight(HookActionKind.LightFlicker) <= 0 ? "no light source to carry the tension" : null),
            (HookStrategyFamily.PredatorApproach,
                Weighted((narrative.HorrorScore, 0.30), (narrative.ShockScore, 0.20), (EventWeight(HookActionKind.StepOrLean, HookActionKind.MouthOpenAttempt), 0.30), (scores.UncannyFocusFitScore, 0.20)),
                "Something approaches the viewer across the scenes.",
                EventWeight(HookActionKind.StepOrLean, HookActionKind.MouthOpenAttempt) <= 0 && narrative.HorrorScore < 0.2 ? "no approach in the narration" : null),
            (HookStrategyFamily.ReflectionMismatch,
                Weighted((scores.ReflectionLeakFitScore, 0.35), (Math.Max(scores.ReflectionOpportunityScore, reflectionBand), 0.35), (EventWeight(HookActionKind.ReflectionMismatch), 0.30)),
                "A reflection shows what the scene does not.",
                scores.ReflectionOpportunityScore < 0.34 && EventWeight(HookActionKind.ReflectionMismatch) <= 0 ? "reflection opportunity too weak" : null),
            (HookStrategyFamily.DoorRevealSuspense,
                Weighted((scores.HiddenRevealFitScore, 0.30), (Math.Max(door, focus.ThresholdPriority), 0.30), (EventWeight(HookActionKind.DoorWindowOpen, HookActionKind.ThresholdPressure), 0.25), (scores.RevealCompatibilityScore12, 0.15)),
                "A door or opening withholds the reveal.",
                door < 0.15 && focus.ThresholdPriority < 0.15 && EventWeight(HookActionKind.DoorWindowOpen) <= 0 ? "no door or aperture evidence" : null),
            (HookStrategyFamily.PresenceBehindSubject,
                Weighted((scores.FacePresenceScore, 0.25), (EventWeight(HookActionKind.ShadowCreep, HookActionKind.EyeBlink), 0.30), (scores.DepthOpportunityScore, 0.20), (narrative.MysteryScore, 0.25)),
                "A presence builds behind the subject.",
                null),
            (HookStrategyFamily.SlowTransformationDread,
                Weighted((narrative.SurrealScore, 0.30), (scores.UncannyFocusFitScore, 0.30), (EventWeight(HookActionKind.SmileEmerge, HookActionKind.AuraPulse), 0.25), (narrative.HorrorScore, 0.15)),
                "The subject changes slowly across the scenes.",
                null),
            (HookStrategyFamily.EnvironmentalOmen,
                Weighted((scores.DepthSlipFitScore, 0.25), (scores.LeakSurfaceScore, 0.20), (narrative.MysteryScore, 0.20), (water, 0.20), (image1.DarkEdgeCoverage, 0.15)),
                "The environment itself warns before the payoff.",
                null),
            (HookStrategyFamily.PayoffProtection,
                Weighted((narrative.PayoffDependencyScore, 0.35), (scores.RevealCompatibilityScore23, 0.25), (EventWeight(HookActionKind.PayoffHandoff), 0.25), (Inverse(scores.DestinationLeakAlreadyVisibleScore), 0.15)),
                "The payoff must stay hidden until the last scene.",
                EventWeight(HookActionKind.PayoffHandoff) <= 0 && narrative.PayoffDependencyScore < 0.2 ? "no payoff to protect" : null),
            (HookStrategyFamily.RealityBreak,
                Weighted((narrative.SurrealScore, 0.40), (scores.ConfusionRiskScore, 0.20), (Math.Abs(image1.AverageLuma - image2.AverageLuma), 0.20), (narrative.ShockScore, 0.20)),
                "The scenes contradict each other.",
                narrative.SurrealScore < 0.25 ? "no surreal language in the narration" : null)
        };

        return candidates
            .Select(x => new HookHypothesis
            {
                Family = x.Family,
                // A rejected family keeps a quarter of its score, so it still ranks below any
                // accepted one of similar strength.
                Score = Clamp01(x.Rejected is null ? x.Score : x.Score * 0.25),
                Why = x.Why,
                RejectedReason = x.Rejected ?? string.Empty,
                LegacyHookLabel = _advisor.MapToLegacyHookType(x.Family).ToString(),
                Summary = $"{x.Family} {x.Score:0.00}"
            })
            .ToList();
    }

    private static List<HookRiskFlag> BuildRisks(HookActionContract contract, HookHypothesis primary, HookHypothesis? runnerUp, HookScoreSet scores, HookImageDescriptor image1)
    {
        var risks = new List<HookRiskFlag>();
        if (contract.LowDecisiveness)
            risks.Add(new HookRiskFlag { Kind = HookRiskFlagKind.LowDecisiveness, Severity = Clamp01(0.75 - contract.Decisiveness), Message = "The strongest strategy barely leads the next one." });
        if (runnerUp is not null && primary.Score - runnerUp.Score < 0.06)
            risks.Add(new HookRiskFlag { Kind = HookRiskFlagKind.CompetingPromises, Severity = 0.55, Message = $"{primary.Family} and {runnerUp.Family} promise different hooks." });
        var topWish = contract.TargetWishes.FirstOrDefault();
        if (topWish is null || topWish.Confidence < 0.35)
            risks.Add(new HookRiskFlag { Kind = HookRiskFlagKind.WeakTargetEvidence, Severity = Clamp01(0.70 - (topWish?.Confidence ?? 0)), Message = "No target region is clearly supported by the frames." });
        if (primary.Family == HookStrategyFamily.ReflectionMismatch && scores.ReflectionOpportunityScore < 0.45)
            risks.Add(new HookRiskFlag { Kind = HookRiskFlagKind.GenericReflectionBias, Severity = 0.60, Message = "Reflection was chosen on weak reflection evidence." });
        if (scores.PrematureRevealRiskScore >= 0.45 || scores.DestinationLeakAlreadyVisibleScore >= 0.60)
            risks.Add(new HookRiskFlag { Kind = HookRiskFlagKind.EarlyRevealRisk, Severity = Clamp01(Math.Max(scores.PrematureRevealRiskScore, scores.DestinationLeakAlreadyVisibleScore)), Message = "The next scene may read too early." });
        if (contract.FindPrimaryEvent(HookActionKind.PayoffHandoff) is null && scores.RevealCompatibilityScore23 < 0.30 && image1.Exists)
            risks.Add(new HookRiskFlag { Kind = HookRiskFlagKind.WeakPayoffEvidence, Severity = 0.50, Message = "Neither the narration nor the last scene carries a clear payoff." });
        else if (contract.FindPrimaryEvent(HookActionKind.PayoffHandoff) is null && !image1.Exists)
            risks.Add(new HookRiskFlag { Kind = HookRiskFlagKind.WeakPayoffEvidence, Severity = 0.45, Message = "No payoff line and no readable final image." });
        return risks;
    }

    private static List<string> BuildForbiddenInterpretations(HookActionContract contract, HookHypothesis primary, string text)
    {
        var forbidden = new List<string>();
        switch (primary.Family)
        {
            case HookStrategyFamily.ReflectionMismatch:
                forbidden.Add("Do not animate the reflection as a second subject outside the reflection region.");
                break;
            case HookStrategyFamily.PredatorApproach:
                forbidden.Add("Do not show contact or attack before the payoff scene.");
                break;
            case HookStrategyFamily.DoorRevealSuspense:
            case HookStrategyFamily.ThresholdLightTension:
                forbidden.Add("Do not open the threshold fully before the reveal window.");
                break;
            case HookStrategyFamily.PayoffProtection:
                forbidden.Add("Do not leak the payoff subject into the opening scenes.");
                break;
            case HookStrategyFamily.PresenceBehindSubject:
                forbidden.Add("Do not confirm the presence before the handoff.");
                break;
        }

        if (!ContainsAny(text, "mouth", "teeth", "jaw") && contract.Events.All(x => x.ActionKind != HookActionKind.MouthOpenAttempt))
            forbidden.Add("Do not invent mouth motion the narration never names.");
        foreach (var rejected in contract.Hypotheses.Where(x => x.IsRejected).OrderByDescending(x => x.Score).Take(2))
            forbidden.Add($"Do not read the scenes as {rejected.Family}: {rejected.RejectedReason}.");
        return forbidden;
    }

    private static string BuildSceneReading(HookNarrativeDescriptor narrative, HookSceneFocusProfile focus, HookStrategyFamily family)
    {
        var parts = new[] { narrative.PrimarySubject, narrative.PrimaryAction, narrative.PrimaryObject }
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();
        var core = parts.Count == 0 ? "visual-only" : string.Join(" ", parts);
        return $"{core} • focus {focus.FocusMode} • {family}";
    }

    private static string BuildText(HookEngineContext context, HookNarrativeDescriptor narrative)
    {
        return string.Join(" ", new[]
        {
            context.HookLineText,
            context.FullStoryText,
            string.Join(" ", context.StoryLineTexts ?? new List<string>()),
            narrative.HookLineText,
            narrative.FullStoryText
        }.Where(x => !string.IsNullOrWhiteSpace(x))).ToLowerInvariant();
    }

    private static bool ContainsAny(string text, params string[] words) =>
        words.Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));

    private static double Weighted(params (double Value, double Weight)[] items)
    {
        var weight = items.Sum(x => x.Weight);
        return weight <= 0 ? 0 : Clamp01(items.Sum(x => Clamp01(x.Value) * x.Weight) / weight);
    }

    private static double Avg(params double[] values) => values.Length == 0 ? 0 : values.Average();

    private static double Inverse(double value) => 1d - Clamp01(value);

    private static double Clamp01(double value) => double.IsFinite(value) ? Math.Max(0, Math.Min(1, value)) : 0;
}
