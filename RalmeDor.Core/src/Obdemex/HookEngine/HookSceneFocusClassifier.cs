/*
 * Blends a narrative descriptor, three image descriptors and three heuristic sets into a focus
 * profile. It first builds six cue scores (threshold, light, face, contact, reflection, depth) and
 * four aggregates (subject, environment, reveal, readability) as weighted sums. The first image
 * and first heuristic set carry the heaviest weights. The scores are then shifted twice: once when
 * the story text matches an ocean threat, and once when environment or subject clearly dominates.
 * The largest cue becomes the focus mode, and the cues, mode and flags are copied into a
 * HookSceneFocusProfile.
 */
using System;

namespace RalmeDor.Core.Obdemex.HookEngine;

/// <summary>
/// Shared protagonist-first profile for motion, crop, and narrative glue.
/// </summary>
public sealed class HookSceneFocusProfile
{
    public HookSceneFocusMode FocusMode { get; set; }
    public double FocusStrength { get; set; }
    public double LightPriority { get; set; }
    public double ThresholdPriority { get; set; }
    public double FacePriority { get; set; }
    public double ContactPriority { get; set; }
    public double ReflectionPriority { get; set; }
    public double DepthPriority { get; set; }
    /// <summary>
    /// Defaults to true, but Classify always overwrites it from the chosen mode and the scores.
    /// </summary>
    public bool PenalizeCenterBlob { get; set; } = true;
    public bool PreferDistributedMicroLife { get; set; }
    public string Summary { get; set; } = string.Empty;
}

public sealed class HookSceneFocusClassifier
{
    public HookSceneFocusProfile Classify(
        HookNarrativeDescriptor narrative,
        HookImageDescriptor image1,
        HookImageDescriptor image2,
        HookImageDescriptor image3,
        HookSceneHeuristicSet heuristics1,
        HookSceneHeuristicSet heuristics2,
        HookSceneHeuristicSet heuristics3)
    {
        // Null arguments are replaced with default-constructed objects, so every weighted sum
        // below can read properties without null checks.
        narrative ??= new HookNarrativeDescriptor();
        image1 ??= new HookImageDescriptor();
        image2 ??= new HookImageDescriptor();
        image3 ??= new HookImageDescriptor();
        heuristics1 ??= new HookSceneHeuristicSet();
        heuristics2 ??= new HookSceneHeuristicSet();
        heuristics3 ??= new HookSceneHeuristicSet();

        // Each cue and aggregate below has weights that add up to exactly 1.0. With inputs in 0..1
        // a sum stays in 0..1, and Clamp01 only matters when an input falls outside that range.
        var farthestPortalCue = Clamp01(
            narrative.DiscoveryScore * 0.16
            + narrative.MysteryScore * 0.10
            + narrative.EventCueDensityScore * 0.10
            + heuristics1.CenterVerticalPortalScore * 0.18
            + heuristics1.DoorFrameScore * 0.14
            + heuristics1.ContactEdgeScore * 0.10
            + heuristics2.CenterVerticalPortalScore * 0.08
            + heuristics2.BrightHotspotScore * 0.08
            + heuristics3.BrightHotspotScore * 0.06);

        var lightCue = Clamp01(
            heuristics1.DominantLightSourceScore * 0.20
            + heuristics2.DominantLightSourceScore * 0.20
            + heuristics3.DominantLightSourceScore * 0.16
            + heuristics1.BrightHotspotScore * 0.08
            + image1.Contrast * 0.08
            + image2.Contrast * 0.08
            + narrative.DiscoveryScore * 0.10
            + narrative.ReadabilityScore * 0.10);

        var payoffCue = Clamp01(
            image1.FacePresenceProxy * 0.30
            + image2.FacePresenceProxy * 0.14
            + image1.EyeFocusProxy * 0.18
            + image2.EyeFocusProxy * 0.08
            + heuristics1.FaceLikeFocusScore * 0.12
            + narrative.ConcreteTargetScore * 0.10
            + narrative.SubjectActionObjectScore * 0.08);

        // Reuses farthestPortalCue, so this sum must come after it is computed.
        var contact = Clamp01(
            heuristics1.ContactEdgeScore * 0.28
            + heuristics2.ContactEdgeScore * 0.18
            + image1.CenterEnergy * 0.08
            + narrative.SubjectActionObjectScore * 0.16
            + narrative.EarlyNarrativeImportanceScore * 0.12
            + narrative.ActionVerbScore * 0.10
            + farthestPortalCue * 0.08);

        var reflection = Clamp01(
            image1.ReflectionOpportunity * 0.28
            + image2.ReflectionOpportunity * 0.18
            + heuristics1.ReflectionBandScore * 0.20
            + heuristics2.ReflectionBandScore * 0.10
            + narrative.SurrealScore * 0.14
            + narrative.MysteryScore * 0.10);

        var depth = Clamp01(
            image1.DepthOpportunity * 0.24
            + image2.DepthOpportunity * 0.22
            + image3.DepthOpportunity * 0.14
            + heuristics1.EnclosureScore * 0.10
            + heuristics1.EdgeDarknessScore * 0.08
            + heuristics2.EdgeDarknessScore * 0.06
            + narrative.MysteryScore * 0.10
            + narrative.HorrorScore * 0.06);

        // Subject and environment are second-level scores built from the cues above, so they must
        // follow them.
        var subjectScore = Clamp01(
            payoffCue * 0.42
            + contact * 0.24
            + image1.CenterEnergy * 0.10
            + image2.CenterEnergy * 0.08
            + narrative.SubjectActionObjectScore * 0.08
            + narrative.ConcreteTargetScore * 0.08);

        var environmentScore = Clamp01(
            depth * 0.30
            + farthestPortalCue * 0.18
            + lightCue * 0.14
            + reflection * 0.10
            + heuristics1.EnclosureScore * 0.08
            + heuristics1.EdgeDarknessScore * 0.08
            + narrative.MysteryScore * 0.07
            + narrative.HorrorScore * 0.05);

        // Only reported in Summary; it does not take part in choosing the mode or any flag.
        var revealQuality = Clamp01(
            narrative.EventCueDensityScore * 0.28
            + narrative.TimingLinkScore * 0.18
            + narrative.EarlyNarrativeImportanceScore * 0.18
            + farthestPortalCue * 0.12
            + contact * 0.10
            + depth * 0.14);

        // The ambiguity terms are inverted, so fully ambiguous text (1.0) contributes nothing and
        // unambiguous text contributes the full 0.24 and 0.14.
        var readabilityConf = Clamp01(
            narrative.ReadabilityScore * 0.42
            + (1.0 - narrative.ExcessAmbiguityScore) * 0.24
            + (1.0 - narrative.AmbiguityScore) * 0.14
            + image1.CenterEnergy * 0.10
            + image2.CenterEnergy * 0.10);

        // --- Ocean threat semantics: strengthen environment reveal, de-emphasize face focus ---
        var narrativeText = (narrative.HookLineText ?? string.Empty) + " " + (narrative.FullStoryText ?? string.Empty);
        // The hook line and full story are joined with a space so the match sees both texts. A
        // null text counts as empty.
        var oceanThreat = HookOceanThreatAnalyzer.IsOceanThreatText(narrativeText, out var oceanScore);
        // An ocean match shifts scores toward the environment. With oceanScore 0.5: depth rises by
        // 0.24, payoff falls by 0.19, environment rises by 0.23 and subject falls by 0.14. Subject
        // and environment are adjusted directly here, not recomputed from the shifted cues.
        if (oceanThreat)
        {
            var ot = Clamp01(oceanScore);
            depth = Clamp01(depth + 0.18 + ot * 0.12);
            farthestPortalCue = Clamp01(farthestPortalCue + 0.08 + ot * 0.10);
            payoffCue = Clamp01(payoffCue - (0.12 + ot * 0.14));
            reflection = Clamp01(reflection - (0.08 + ot * 0.10));
            environmentScore = Clamp01(environmentScore + 0.18 + ot * 0.10);
            subjectScore = Clamp01(subjectScore - (0.10 + ot * 0.08));
        }

        // The margins are asymmetric. Environment wins if it exceeds subject by more than 0.12.
        // Subject needs more than 0.14 plus readability of at least 0.56. For example, environment
        // 0.60 and subject 0.45 gives environment dominance. Both flags cannot hold at once.
        var threatEnvDominates = environmentScore > subjectScore + 0.12;
        var tradSubjectLean = subjectScore > environmentScore + 0.14 && readabilityConf >= 0.56;

        if (threatEnvDominates)
        {
            payoffCue = Clamp01(payoffCue - 0.12);
            contact = Clamp01(contact - 0.06);
            depth = Clamp01(depth + 0.10);
            farthestPortalCue = Clamp01(farthestPortalCue + 0.06);
            // Reflection gets the extra 0.03 only without an ocean match, because the ocean branch
            // has already lowered it.
            reflection = Clamp01(reflection + (oceanThreat ? 0 : 0.03));
        }
        else if (tradSubjectLean)
        {
            payoffCue = Clamp01(payoffCue + 0.10);
            contact = Clamp01(contact + 0.08);
            depth = Clamp01(depth - 0.04);
        }

        // The mode is chosen by strict greater-than in a fixed order: threshold, light, face,
        // contact, reflection, depth. A tie keeps the earlier mode, so threshold 0.50 and depth
        // 0.50 stays ThresholdDriven.
        var mode = HookSceneFocusMode.ThresholdDriven;
        var strength = farthestPortalCue;
        if (lightCue > strength)
        {
            mode = HookSceneFocusMode.LightDriven;
            strength = lightCue;
        }
        if (payoffCue > strength)
        {
            mode = HookSceneFocusMode.FaceDriven;
            strength = payoffCue;
        }
        if (contact > strength)
        {
            mode = HookSceneFocusMode.ContactDriven;
            strength = contact;
        }
        if (reflection > strength)
        {
            mode = HookSceneFocusMode.ReflectionDriven;
            strength = reflection;
        }
        if (depth > strength)
        {
            mode = HookSceneFocusMode.DepthDriven;
            strength = depth;
        }

        // Spread-out motion is preferred for environment-like modes, low readability (below 0.48)
        // or an environment score not below the subject score. This means a FaceDriven mode can
        // still get spread motion.
        var preferSpread = mode == HookSceneFocusMode.ThresholdDriven
            || mode == HookSceneFocusMode.LightDriven
            || mode == HookSceneFocusMode.DepthDriven
            || readabilityConf < 0.48
            || environmentScore >= subjectScore;

        var profile = new HookSceneFocusProfile
        {
            FocusMode = mode,
            FocusStrength = strength,
            LightPriority = lightCue,
            ThresholdPriority = farthestPortalCue,
            FacePriority = payoffCue,
            ContactPriority = contact,
            ReflectionPriority = reflection,
            DepthPriority = depth,
            PreferDistributedMicroLife = preferSpread
        };
        // The center penalty is dropped only when the mode is FaceDriven, readability is at least
        // 0.6 and environment is no more than 0.08 above subject.
        profile.PenalizeCenterBlob = mode != HookSceneFocusMode.FaceDriven || readabilityConf < 0.6 || environmentScore > subjectScore + 0.08;
        // The OceanThreat term is appended only on a match, and it shows the raw score, not the
        // clamped value used above.
        profile.Summary =
            $"SceneUnderstanding Focus={mode} Strength={strength:0.00} Subject={subjectScore:0.00} Environment={environmentScore:0.00} " +
            $"Reveal={revealQuality:0.00} Readability={readabilityConf:0.00} Threshold={farthestPortalCue:0.00} Light={lightCue:0.00} Face={payoffCue:0.00} Contact={contact:0.00} Reflection={reflection:0.00} Depth={depth:0.00}"
            + (oceanThreat ? $" OceanThreat={oceanScore:0.00}" : string.Empty);
        return profile;
    }

    private static double Clamp01(double value) => Math.Max(0.0, Math.Min(1.0, value));
}
