/*
 * Turns visual evidence and semantic intent scores into a MediaEvidenceScores set, where each
 * score is an equal-weight mean of several 0–1 signals. BlendVideoMotion can then adjust some of
 * those scores using the motion fields that the clip motion analyzer writes onto a
 * VideoEvidenceProfile. Both methods depend on Weighted for clamping and for ignoring invalid
 * inputs.
 */
using RalmeDor.Core.Obdemex.SceneUnderstanding;
using RalmeDor.Core.Obdemex.Vision;
using RalmeDor.Core.Media.Evidence;

namespace RalmeDor.App.Features.MediaEvidence;

internal sealed class MediaEvidenceDerivedScoreBuilder
{
    public MediaEvidenceScores Build(VisualEvidenceMap? visual, SceneSemanticProbeResult? semantic)
    {
        // Without visual evidence, an empty snapshot tagged "NoVisualEvidence" stands in. Without
        // a semantic result, every intent reads as 0.
        var full = visual?.FullFrame ?? VisualEvidenceSnapshot.Empty("NoVisualEvidence");
        var safe = Math.Max(semantic?.IntentScore(SceneSemanticIntentKind.SafeText) ?? 0, semantic?.IntentScore(SceneSemanticIntentKind.TextZone) ?? 0);
        var clean = semantic?.IntentScore(SceneSemanticIntentKind.CleanPromo) ?? 0;
        var face = Math.Max(semantic?.IntentScore(SceneSemanticIntentKind.FacePreserved) ?? 0, semantic?.IntentScore(SceneSemanticIntentKind.UpperFaceProtected) ?? 0);
        // Prefers the primary region's confidence and falls back to whole-frame feature support.
        var feature = visual?.PrimaryRegion?.Confidence ?? full.FeatureSupport;
        var scores = new MediaEvidenceScores();
        scores.VisualStrengthScore = Weighted(full.Confidence, full.EdgeEnergy, full.ColorEnergy, full.FeatureSupport);
        // Risk terms enter inverted and scaled: a highlight risk of 1 contributes 0.55 here rather
        // than 0.
        scores.HookSuitabilityScore = Weighted(full.Confidence, feature, face, 1 - (full.HighlightRisk * 0.45));
        scores.DropSuitabilityScore = Weighted(full.EdgeEnergy, full.FlowScore, full.ColorEnergy, safe, 1 - (full.HighlightRisk * 0.28));
        scores.EndHitSuitabilityScore = Weighted(feature, full.FeatureSupport, face, 1 - (full.HighlightRisk * 0.38));
        scores.MotionPotentialScore = Weighted(full.FlowScore, Math.Abs(full.DominantDirectionX), Math.Abs(full.DominantDirectionY), safe);
        scores.TextSafeScore = Weighted((visual?.Best(VisualEvidenceRegionKind.TextSafe)?.Confidence ?? 0), 1 - (full.EdgeEnergy * 0.72), 1 - (full.BrightLineScore * 0.5), clean);
        // Only luma above 0.55 counts, doubled, so a mean luma of 0.8 contributes 0.5.
        scores.FlashRiskScore = Weighted(full.HighlightRisk, full.BrightLineScore, Math.Max(0, full.LumaMean - 0.55) * 2.0);
        scores.SubjectFocusScore = Weighted(feature, full.FeatureSupport, full.Confidence);
        scores.ActionEnergyScore = Weighted(full.FlowScore, full.EdgeEnergy, safe);
        scores.CleanPromoScore = Weighted((visual?.Best(VisualEvidenceRegionKind.TextSafe)?.Confidence ?? 0), clean, 1 - (full.DetailDensity * 0.55), 1 - (full.HighlightRisk * 0.45));
        scores.DetailRiskScore = Weighted(full.DetailDensity, full.EdgeEnergy, full.HighlightRisk * 0.5);
        scores.RecommendedAnchorX = visual?.RecommendedAnchorX ?? 0.5;
        scores.RecommendedAnchorY = visual?.RecommendedAnchorY ?? 0.5;
        return scores.Clamp();
    }

    /// <summary>
    /// Motion, peak and action scores use Math.Max, so they can only rise. A profile with no peaks
    /// contributes a peak strength of 0.
    /// </summary>
    public MediaEvidenceScores BlendVideoMotion(MediaEvidenceScores scores, VideoEvidenceProfile? video)
    {
        if (video == null)
        {
            return scores.Clamp();
        }

        var motion = Math.Clamp(Math.Max(video.MotionIntensity, video.AverageActionEnergy), 0, 1);
        var peakStrength = video.ActionPeaks.Count == 0 ? 0 : video.ActionPeaks.Max(x => x.Strength);
        var confidence = Math.Clamp(video.MotionAnalyzerConfidence, 0, 1);
        var blended = Weighted(scores.ActionEnergyScore, motion, peakStrength, confidence);
        scores.MotionPotentialScore = Math.Max(scores.MotionPotentialScore, motion);
        scores.ActionEnergyScore = Math.Max(scores.ActionEnergyScore, blended);
        // The existing drop score is one of the averaged inputs, pulling the blend toward its
        // current value.
        scores.DropSuitabilityScore = Math.Max(scores.DropSuitabilityScore, Weighted(scores.DropSuitabilityScore, blended, peakStrength));
        // The hook score can fall by at most 10%. With hook 0.8 and motion 1, the blend gives
        // 0.75, which beats 0.72, so 0.75 is kept.
        scores.HookSuitabilityScore = Math.Max(scores.HookSuitabilityScore * 0.9, Weighted(scores.HookSuitabilityScore, 1 - (motion * 0.3)));
        scores.FlashRiskScore = Math.Max(scores.FlashRiskScore, Math.Clamp(motion * 0.55, 0, 1));
        return scores.Clamp();
    }

    /// <summary>
    /// Drops NaN and infinite values, clamps the rest to [0, 1] and averages them. For example,
    /// (0.4, 1.3, NaN) gives (0.4 + 1) / 2 = 0.7. Returns 0 when nothing valid remains.
    /// </summary>
    private static double Weighted(params double[] values)
    {
        var clean = values.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).Select(v => Math.Clamp(v, 0, 1)).ToList();
        return clean.Count == 0 ? 0 : clean.Average();
    }
}
