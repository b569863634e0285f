/*
 * Turns the applied hook plan of a video story into a HookGmadContractSnapshot for the GMAD
 * animation layer. The snapshot holds copied summaries and scores, policy flags derived from
 * keyword scans, target hints with confidences, and up to eight timed event hints. Extract is the
 * single entry point. It fills the flags first, then passes the same snapshot through the target
 * builders, the event builders, the scene biases and finally the authority enforcement, and each
 * step reads flags or hints that earlier steps wrote. Beyond the snapshot, the only shared state
 * is the static capability registry, which is consulted when an authority-locked plan needs a
 * primary event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.App.Features.Story.Integration.HookV2;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.MicroAnimation;
using RalmeDor.Core.Obdemex.MicroAnimation.Truth;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Animation.HookV2;

public static class HookGmadContractAdapter
{
    /// <summary>
    /// Static and shared by every call. Only NormalizePrimaryFamilyForAuthorityTruth queries it, to
    /// learn whether an executor exists for an action family.
    /// </summary>
    private static readonly GmadCapabilityRegistry CapabilityRegistry = new();

    /// <summary>
    /// totalDurationSeconds turns the plan's segment ratios and the fallback fractions into
    /// absolute seconds, so event times scale with it.
    /// </summary>
    public static HookGmadContractSnapshot Extract(
        VideoStoryCardData? story,
        double totalDurationSeconds)
    {
        var snapshot = new HookGmadContractSnapshot();
        // A null plan returns at once, so IsAvailable stays false and every flag, hint list and
        // diagnostic keeps the snapshot's defaults.
        var applied = HookAuthorityStateResolver.ResolveAppliedAuthorityPlan(story, true);
        if (applied == null)
            return snapshot;

        snapshot.IsAvailable = true;
        // Nullable text fields become empty strings, so the keyword scans and string joins below
        // never see null.
        snapshot.StrategyFamilyLabel = applied.StrategyFamilyLabel ?? string.Empty;
        snapshot.PrimarySceneReading = applied.Explanation ?? string.Empty;
        snapshot.ActionContractSummary = applied.ActionContractSummary ?? string.Empty;
        snapshot.TargetWishSummary = applied.TargetWishSummary ?? string.Empty;
        snapshot.RiskSummary = applied.RiskSummary ?? string.Empty;
        snapshot.AlternativeSummary = applied.AlternativeSummary ?? string.Empty;
        snapshot.ConfidenceScore = applied.ConfidenceScore;
        snapshot.DecisivenessScore = applied.DecisivenessScore;
        // A score of exactly 0 is not treated as low. Only values strictly between 0 and 0.18 are:
        // 0.12 sets the flag, while 0.0 and 0.18 do not.
        snapshot.LowDecisiveness = snapshot.DecisivenessScore > 0 && snapshot.DecisivenessScore < 0.18;
        snapshot.HookAuthorityLocked = applied.HookAuthorityLocked;
        // An authority lock turns on all four downstream-forbid flags. Without a lock,
        // reinterpretation is never forbidden and the other three follow the plan's own forbid
        // settings.
        snapshot.ForbidDownstreamFallback = applied.ForbidLegacySemanticFallback || applied.HookAuthorityLocked;
        snapshot.ForbidDownstreamReinterpretation = applied.HookAuthorityLocked;
        snapshot.ForbidDownstreamSyntheticHints = applied.ForbidDownstreamSyntheticMeaning || applied.HookAuthorityLocked;
        snapshot.ForbidLegacySemanticFallback = applied.ForbidLegacySemanticFallback || applied.HookAuthorityLocked;
        // Sequence scale counts as ready when the plan carries an execution plan, reports itself
        // ready, or is authority-locked.
        snapshot.SequenceScaleReady = applied.HookExecutionPlan != null || applied.SequenceScaleReady || applied.HookAuthorityLocked;
        snapshot.HookAuthoritySelectedFamily = applied.HookAuthoritySelectedFamily ?? string.Empty;
        snapshot.HookAuthoritySelectedType = applied.HookAuthoritySelectedType ?? string.Empty;
        snapshot.DeliveryPackId = applied.DeliveryPackId;
        snapshot.PrimaryDeliveryClass = applied.PrimaryDeliveryClass;
        snapshot.DeliveryTruthState = applied.DeliveryTruthState;
        snapshot.SceneBBuildStepCount = applied.SceneBBuildStepCount;
        snapshot.ExecutionPlan = applied.HookExecutionPlan;
        // With no plan summary, the selected family and type are joined as "Family/Type". If both
        // are empty, that leaves just the slash.
        snapshot.HookAuthoritySummary = string.IsNullOrWhiteSpace(applied.HookAuthoritySummary)
            ? $"{applied.HookAuthoritySelectedFamily}/{applied.HookAuthoritySelectedType}"
            : applied.HookAuthoritySummary;
        // Blank entries are dropped and a missing list becomes empty, so the loop below needs no
        // null checks. Only the first three remaining entries appear in ForbiddenSummary.
        snapshot.ForbiddenInterpretations = applied.ForbiddenInterpretations?.Where(x => !string.IsNullOrWhiteSpace(x)).ToList() ?? new List<string>();
        snapshot.ForbiddenSummary = string.Join(" • ", snapshot.ForbiddenInterpretations.Take(3));

        // Risk, action, alternative and forbidden text are merged into one lowered string, so each
        // flag below is a single phrase search across all four sources.
        var lowerIntent = $"{snapshot.RiskSummary} {snapshot.ActionContractSummary} {snapshot.AlternativeSummary} {snapshot.ForbiddenSummary}".ToLowerInvariant();
        snapshot.HasCompetingPromises = ContainsAny(lowerIntent, "competing", "mixed reading", "multiple promises", "conflict");
        snapshot.WeakTargetEvidence = ContainsAny(lowerIntent, "weak target", "weak evidence", "target weak", "weak light evidence", "weak face evidence");
        snapshot.EarlyRevealRisk = ContainsAny(lowerIntent, "early reveal", "premature reveal", "payoff leak", "revealing too much too early");
        snapshot.WeakPayoffEvidence = ContainsAny(lowerIntent, "weak payoff", "weak payoff evidence");

        // Each forbidden interpretation can switch on one or more prohibitions by phrase. Flags
        // are only ever set to true here, so one matching entry is enough.
        foreach (var forbidden in snapshot.ForbiddenInterpretations)
        {
            var lowered = forbidden.ToLowerInvariant();
            if (lowered.Contains("reflectionleak as the primary") || lowered.Contains("reflection behavior"))
                snapshot.ForbidPrimaryReflectionBias = true;
            if (lowered.Contains("generic full-screen leak") || lowered.Contains("generic corridor pressure") || lowered.Contains("generic leak"))
                snapshot.ForbidGenericLeakForDoor = true;
            if (lowered.Contains("hard reset motion") || lowered.Contains("hard reset before the reveal handoff"))
                snapshot.ForbidHardResetBeforeTransition = true;
        }

        // The analyzer yields both a verdict and a score. The score keeps being used after the
        // verdict may be overridden below.
        var oceanThreat = HookOceanThreatAnalyzer.IsOceanThreatStory(story, out var oceanThreatScore);
        // Mixes the plan summaries with the story's own text. The result feeds the infernal score,
        // the environment check and the scene summary.
        var sceneText = $"{snapshot.TargetWishSummary} {snapshot.ActionContractSummary} {snapshot.PrimarySceneReading} {snapshot.RiskSummary} {HookOceanThreatAnalyzer.BuildStoryText(story)}".ToLowerInvariant();
        var infernalScore = ScoreInfernalTransformation(sceneText);
        // Example: a scene text containing fire, flame, burning (which also counts as burn),
        // demon, smoke and ash scores 0.40 + 0.08 + 0.10 bonus + 0.06 = 0.64, which clears the
        // 0.62 threshold. Without smoke and ash it stays at 0.58.
        snapshot.InfernalTransformationTheme = infernalScore >= 0.62;
        snapshot.InfernalTransformationScore = infernalScore;
        // The truth label is set before the ocean override below. Because the infernal label takes
        // precedence, the override does not change which label is chosen.
        snapshot.SceneTruthSummary = snapshot.InfernalTransformationTheme
            ? $"InfernalTransformation {infernalScore:0.00}"
            : oceanThreat
                ? $"OceanThreat {oceanThreatScore:0.00}"
                : "General";
        // An infernal theme suppresses a moderate ocean reading. An ocean score of 0.70 becomes
        // false with score 0.36, while 0.80 or above keeps both themes active. The score is capped
        // rather than zeroed, so a value such as 0.36 still passes the 0.2 test in
        // BuildSceneUnderstandingSummary.
        if (snapshot.InfernalTransformationTheme && oceanThreatScore < 0.8)
        {
            oceanThreat = false;
            oceanThreatScore = Math.Min(oceanThreatScore, 0.36);
        }
        snapshot.OceanThreatTheme = oceanThreat;
        snapshot.OceanThreatScore = oceanThreatScore;
        // Ocean stories forbid face, aperture and reflection fallbacks and favour water surface
        // and creature support. The infernal theme adds only the reflection ban and creature
        // support.
        snapshot.ForbidFacialFallback = oceanThreat;
        snapshot.ForbidApertureFallback = oceanThreat;
        snapshot.ForbidReflectionFallback = oceanThreat || snapshot.InfernalTransformationTheme;
        snapshot.PreferWaterSurfacePrimary = oceanThreat;
        snapshot.PreferCreatureSupport = oceanThreat || snapshot.InfernalTransformationTheme;
        // Any one environment word, matched as a case-insensitive substring, makes the scene
        // environment-led. This flag later removes weak face targets, lowers face-bound event
        // importance and can trigger the readable payoff handoff.
        snapshot.PreferGlobalEnvironmentAction =
            oceanThreat ||
            ContainsAny(sceneText, "shadow", "surface", "beneath", "below", "water", "ocean", "storm", "smoke", "mist", "fire", "embers", "aura", "corridor", "hallway", "depth");
        // Example: confidence 0.60 with decisiveness 0.40 prefers literal action. The same
        // confidence with decisiveness 0.10 does not, unless the infernal theme is active.
        snapshot.PreferLiteralVisibleAction =
            (snapshot.ConfidenceScore >= 0.52 && !snapshot.LowDecisiveness) ||
            snapshot.InfernalTransformationTheme;
        // Local actions need target proof in any of four cases: weak target evidence, competing
        // promises, the infernal theme, or a locally led scene with confidence under 0.72, such as
        // 0.65 with no environment words.
        snapshot.RequireTargetProofForLocalActions =
            snapshot.WeakTargetEvidence ||
            snapshot.HasCompetingPromises ||
            (!snapshot.PreferGlobalEnvironmentAction && snapshot.ConfidenceScore < 0.72) ||
            snapshot.InfernalTransformationTheme;
        snapshot.ReadabilitySensitive =
            snapshot.LowDecisiveness ||
            snapshot.EarlyRevealRisk ||
            snapshot.HasCompetingPromises ||
            snapshot.WeakPayoffEvidence;
        // Readability sensitivity or the environment preference makes ApplySceneEventBias insert
        // an explicit payoff handoff when none is found.
        snapshot.FavorReadableMidBuild = snapshot.ReadabilitySensitive || snapshot.PreferGlobalEnvironmentAction;
        snapshot.SceneUnderstandingSummary = BuildSceneUnderstandingSummary(snapshot, sceneText, oceanThreatScore);
        // ForbidDownstreamReinterpretation equals the lock flag, so this expression is true
        // exactly when the plan is not authority-locked. It gates the synthetic fallback and
        // support events in BuildEventHints.
        var allowSyntheticHints = !snapshot.HookAuthorityLocked ||
            (!snapshot.ForbidDownstreamReinterpretation &&
             !snapshot.ForbidDownstreamSyntheticHints &&
             !snapshot.ForbidLegacySemanticFallback);

        // Order matters. Text targets come first, so AddTargetIf keeps the first hint per kind.
        // The scene arc only raises or merges them, and events need the theme flags. The biases
        // then prune and reorder what was built. The authority step runs last so it can strip
        // every synthetic event added before it.
        BuildTargetHints(snapshot, oceanThreat, oceanThreatScore);
        ApplySceneArcTargetBias(snapshot, applied);
        BuildEventHints(snapshot, applied, totalDurationSeconds, oceanThreat, allowSyntheticHints);
        ApplySceneTargetBias(snapshot);
        ApplySceneEventBias(snapshot, totalDurationSeconds);
        EnforceHookOwnedExecutionHints(snapshot, applied, totalDurationSeconds);

        // These entries follow any diagnostics the hint builders already added, such as
        // SceneArcTargets or ExecutorTruthBlocked.
        snapshot.Diagnostics.Add($"Strategy={snapshot.StrategyFamilyLabel}");
        if (snapshot.HookAuthorityLocked)
            snapshot.Diagnostics.Add($"Authority={snapshot.HookAuthoritySummary}");
        snapshot.Diagnostics.Add($"Decisiveness={snapshot.DecisivenessScore:0.00}");
        snapshot.Diagnostics.Add($"Risks={snapshot.RiskSummary}");
        snapshot.Diagnostics.Add($"Targets={snapshot.TargetWishSummary}");
        snapshot.Diagnostics.Add($"Scene={snapshot.SceneUnderstandingSummary}");
        snapshot.Diagnostics.Add($"PreferLiteral={snapshot.PreferLiteralVisibleAction}; Global={snapshot.PreferGlobalEnvironmentAction}; RequireProof={snapshot.RequireTargetProofForLocalActions}");
        if (snapshot.InfernalTransformationTheme)
            snapshot.Diagnostics.Add($"InfernalTruthScore={infernalScore:0.00}");
        if (oceanThreat)
            snapshot.Diagnostics.Add($"OceanThreatScore={oceanThreatScore:0.00}");

        return snapshot;
    }

    /// <summary>
    /// Each AddTargetIf call adds a kind only if no hint of that kind exists yet, so the first
    /// matching line fixes that kind's confidence and reason. The checks are substring tests, so
    /// "eye" also fires on "eyes" and "light" on "lightning". Only the target wish, action contract
    /// and scene reading are scanned here.
    /// </summary>
    private static void BuildTargetHints(
        HookGmadContractSnapshot snapshot,
        bool oceanThreat,
        double oceanThreatScore)
    {
        var text = $"{snapshot.TargetWishSummary} {snapshot.ActionContractSummary} {snapshot.PrimarySceneReading}".ToLowerInvariant();

        AddTargetIf(snapshot, !snapshot.InfernalTransformationTheme && !oceanThreat && text.Contains("light"), GmadTargetKind.Light, 0.88, "Hook V2 expects a real light-source driven action.");
        AddTargetIf(snapshot, !oceanThreat && (text.Contains("door") || text.Contains("aperture") || text.Contains("window")), GmadTargetKind.DoorOrWindow, 0.84, "Hook V2 expects a door/window reveal target.");
        AddTargetIf(snapshot, !oceanThreat && text.Contains("face"), GmadTargetKind.Face, 0.78, "Hook V2 expects a face-driven action.");
        AddTargetIf(snapshot, !oceanThreat && text.Contains("eye"), GmadTargetKind.Eyes, 0.82, "Hook V2 expects an eye-driven action.");
        AddTargetIf(snapshot, !oceanThreat && (text.Contains("mouth") || text.Contains("smile") || text.Contains("scream")), GmadTargetKind.Mouth, 0.78, "Hook V2 expects a mouth-driven action.");
        AddTargetIf(snapshot, text.Contains("reflection"), GmadTargetKind.Reflection, 0.70, "Hook V2 sees a reflection-oriented target.");
        AddTargetIf(snapshot, !oceanThreat && (text.Contains("corridor") || text.Contains("hallway") || text.Contains("edge pressure") || text.Contains("environment")), GmadTargetKind.Hallway, 0.62, "Hook V2 expects corridor/environment pressure.");
        AddTargetIf(snapshot, text.Contains("aura") || text.Contains("glow") || text.Contains("sigil") || text.Contains("rune"), GmadTargetKind.Aura, 0.68, "Hook V2 expects a readable aura-style target.");
        AddTargetIf(snapshot, text.Contains("fire") || text.Contains("flame") || text.Contains("embers"), GmadTargetKind.Fire, 0.68, "Hook V2 expects a readable fire/ember target.");
        AddTargetIf(snapshot, text.Contains("smoke") || text.Contains("fog") || text.Contains("mist") || text.Contains("dust") || text.Contains("ash"), GmadTargetKind.Atmosphere, 0.64, "Hook V2 expects a readable atmosphere target.");
        // Water confidence rises with the ocean score but never drops below 0.82. A score of 1.0
        // gives 0.64 + 0.24 = 0.88, while 0.5 gives 0.76, which is lifted to 0.82.
        AddTargetIf(snapshot, text.Contains("water") || oceanThreat, GmadTargetKind.WaterSurface, Math.Max(0.82, 0.64 + (oceanThreatScore * 0.24)), "Hook V2 sees water-surface support potential.");
        // Creature confidence has the same shape: 0.58 + 0.30 × score, floored at 0.78, so a score
        // of 1.0 yields 0.88.
        AddTargetIf(snapshot, oceanThreat || text.Contains("creature") || text.Contains("monster") || text.Contains("fins") ||
                              text.Contains("teeth") || text.Contains("giant") || text.Contains("shadow mass"), GmadTargetKind.Creature,
            Math.Max(0.78, 0.58 + (oceanThreatScore * 0.30)),
            "Hook V2 expects a creature-scale threat target.");
        // These infernal targets also go through AddTargetIf. If the keyword lines above already
        // added Fire at 0.68 or a Creature hint, that earlier hint stays and these values are not
        // applied. Infernal Fire exceeds 0.84 only when the theme score is above 0.875.
        if (snapshot.InfernalTransformationTheme)
        {
            AddTargetIf(snapshot, true, GmadTargetKind.Fire, Math.Max(0.84, snapshot.InfernalTransformationScore * 0.96), "Infernal truth requires a real fire-driven target.");
            AddTargetIf(snapshot, true, GmadTargetKind.Creature, Math.Max(0.82, snapshot.InfernalTransformationScore * 0.92), "Infernal truth expects creature-corruption ownership.");
            AddTargetIf(snapshot, text.Contains("hand") || text.Contains("raised one hand"), GmadTargetKind.HandRegion, 0.80, "Infernal truth expects local ignition near the acting hand.");
            AddTargetIf(snapshot, text.Contains("smoke") || text.Contains("ash") || text.Contains("embers"), GmadTargetKind.Atmosphere, 0.74, "Infernal truth expects ambient ember/smoke carry.");
        }
        // Strategy labels guarantee their key target even when the text never named it. The label
        // comparison ignores case, and the branch is skipped for ocean stories or when the kind is
        // already present.
        if (!oceanThreat && string.Equals(snapshot.StrategyFamilyLabel, "ThresholdLightTension", StringComparison.OrdinalIgnoreCase) &&
            snapshot.FindTarget(GmadTargetKind.Light) == null)
        {
            snapshot.TargetHints.Add(new HookGmadTargetHint
            {
                Target = GmadTargetKind.Light,
                Confidence = 0.84,
                Reason = "ThresholdLightTension requires a believable light source."
            });
        }
        if (!oceanThreat && string.Equals(snapshot.StrategyFamilyLabel, "DoorRevealSuspense", StringComparison.OrdinalIgnoreCase) &&
            snapshot.FindTarget(GmadTargetKind.DoorOrWindow) == null)
        {
            snapshot.TargetHints.Add(new HookGmadTargetHint
            {
                Target = GmadTargetKind.DoorOrWindow,
                Confidence = 0.82,
                Reason = "DoorRevealSuspense requires a door or aperture target."
            });
        }
    }

    /// <summary>
    /// Each narrative segment can yield several events, one per matching keyword group, all timed
    /// to that segment. Events built from segment text are non-synthetic, so they survive the
    /// authority filter later.
    /// </summary>
    private static void BuildEventHints(
        HookGmadContractSnapshot snapshot,
        HookPlan applied,
        double totalDurationSeconds,
        bool oceanThreat,
        bool allowSyntheticHints)
    {
        // A plan without narrative segments yields no segment events and goes straight to the
        // fallback or support decision below.
        foreach (var segment in applied.NarrativeSegments ?? new List<HookNarrativeSegment>())
        {
            var text = (segment.Text ?? string.Empty).ToLowerInvariant();
            var zone = ResolveZone(segment);
            // Ratios become seconds clamped to [0, totalDurationSeconds], and the end is pushed at
            // least 0.2 s past the start. With a 10 s duration and ratios 0.30 to 0.31, start is
            // 3.0 and end is 3.2 rather than 3.1.
            var start = Clamp(segment.StartRatio * totalDurationSeconds, 0, totalDurationSeconds);
            var end = Clamp(Math.Max(segment.EndRatio * totalDurationSeconds, start + 0.2), 0, totalDurationSeconds);
            // Weights 0–1 map to importances 0.44–0.86, clamped to [0.3, 1]. Each event then adds
            // its own bonus and AddEvent clamps again to [0.2, 1], so weight 1 plus the 0.12 light
            // bonus gives 0.98.
            var importance = Clamp(0.44 + (segment.RelativeWeight * 0.42), 0.3, 1.0);

            // The light group has no ocean or infernal guard, so a light word produces a flicker
            // event in every theme.
            if (ContainsAny(text, "flicker", "flickering", "lamp", "lights", "light"))
            {
                AddEvent(snapshot, HookGmadEventKind.LightFlicker, GmadActionFamily.LightTwitch, GmadTargetKind.Light, zone, segment.Text, start, end, importance + 0.12, false, "Hook V2 extracted a light-driven event.");
            }

            if (!oceanThreat && ContainsAny(text, "closer", "comes closer", "getting closer", "steps", "leans", "toward", "approach"))
            {
                AddEvent(snapshot, HookGmadEventKind.StepOrLean, GmadActionFamily.StepPressure, GmadTargetKind.Body, zone, segment.Text, start, end, importance + 0.10, true, "Hook V2 extracted an approach/pressure movement.");
            }

            if (!oceanThreat && ContainsAny(text, "door", "window", "opens", "opened", "opening"))
            {
                AddEvent(snapshot, HookGmadEventKind.DoorWindowOpen, GmadActionFamily.ApertureReveal, GmadTargetKind.DoorOrWindow, zone, segment.Text, start, end, importance + 0.12, false, "Hook V2 extracted a door/aperture reveal.");
            }

            if (!oceanThreat && ContainsAny(text, "blink", "blinking"))
            {
                AddEvent(snapshot, HookGmadEventKind.EyeBlink, GmadActionFamily.EyeFocusShift, GmadTargetKind.Eyes, zone, segment.Text, start, end, importance + 0.08, false, "Hook V2 extracted a blink event.");
            }

            if (!oceanThreat && ContainsAny(text, "smile", "smiling"))
            {
                AddEvent(snapshot, HookGmadEventKind.SmileEmerge, GmadActionFamily.SmileHold, GmadTargetKind.Mouth, zone, segment.Text, start, end, importance + 0.08, false, "Hook V2 extracted a smile event.");
            }

            if (!oceanThreat && ContainsAny(text, "mouth", "scream", "screams", "opening her mouth"))
            {
                AddEvent(snapshot, HookGmadEventKind.MouthOpenAttempt, GmadActionFamily.SoundAttempt, GmadTargetKind.Mouth, zone, segment.Text, start, end, importance + 0.08, false, "Hook V2 extracted a mouth-open event.");
            }

            if (snapshot.InfernalTransformationTheme)
            {
                if (ContainsAny(text, "fire", "flame", "burn", "burning", "caught fire", "ignite", "ignited", "embers", "melted"))
                {
                    // Fire beats that start within the first 18% of the duration go into zone A
                    // regardless of the segment's shot role. Later fire beats keep the resolved
                    // zone.
                    AddEvent(snapshot, HookGmadEventKind.ThresholdPressure, GmadActionFamily.FireTransfiguration, GmadTargetKind.Fire, start <= totalDurationSeconds * 0.18 ? GmadNarrativeZone.A : zone, segment.Text, start, end, importance + 0.16, false, "Infernal truth extracted a fire-emission beat.");
                }

                if (ContainsAny(text, "monster", "creature", "horn", "vein", "crack", "mutation", "mutated", "demon", "transformation"))
                {
                    // This beat shares the ThresholdPressure kind with the fire beat, starts only
                    // 0.04 s later and has the same end. AddEvent therefore drops it when the same
                    // segment already produced a fire beat.
                    AddEvent(snapshot, HookGmadEventKind.ThresholdPressure, GmadActionFamily.CreatureCorruption, GmadTargetKind.Creature, zone, segment.Text, Math.Max(start, start + 0.04), end, importance + 0.14, false, "Infernal truth extracted a creature-corruption beat.");
                }

                if (ContainsAny(text, "smoke", "ash", "embers"))
                {
                    AddEvent(snapshot, HookGmadEventKind.AuraPulse, GmadActionFamily.AtmosphereCarry, GmadTargetKind.Atmosphere, zone, segment.Text, start, end, importance + 0.08, true, "Infernal truth extracted an atmosphere carry beat.");
                }
            }

            // Ocean events ignore the segment's shot role and use fixed zones: impact goes to A,
            // creature rise to B and glow presence to C. The impact starts 0.05 s early, floored
            // at 0.
            if (oceanThreat)
            {
                if (ContainsAny(text, "hit", "hull", "flinch", "flinched", "slammed", "buckled", "impact"))
                {
                    AddEvent(snapshot, HookGmadEventKind.ThresholdPressure, GmadActionFamily.WaterImpact, GmadTargetKind.WaterSurface, GmadNarrativeZone.A, segment.Text, Math.Max(0, start - 0.05), end, importance + 0.20, false, "Ocean threat extracted a surface-impact / hull-pressure event.");
                }
                if (ContainsAny(text, "beneath", "below", "under", "shadow", "mass", "fins", "spines", "teeth", "creature", "monster"))
                {
                    // This event shares the ThresholdPressure kind with the impact event, starts
                    // 0.13 s after it and has the same end. AddEvent therefore drops it when the
                    // same segment also matched an impact word.
                    AddEvent(snapshot, HookGmadEventKind.ThresholdPressure, GmadActionFamily.CreatureRise, GmadTargetKind.Creature, GmadNarrativeZone.B, segment.Text, Math.Max(start, start + 0.08), end, importance + 0.16, false, "Ocean threat extracted a creature-rise escalation.");
                }
                if (ContainsAny(text, "eyes", "glow", "glowing"))
                {
                    AddEvent(snapshot, HookGmadEventKind.AuraPulse, GmadActionFamily.CreaturePresence, GmadTargetKind.Creature, GmadNarrativeZone.C, segment.Text, start, end, importance + 0.10, false, "Ocean threat extracted a creature-presence glow escalation.");
                }
            }

            // Any of these words, even a common one such as "then", marks a zone D payoff handoff
            // with no action family and no importance bonus.
            if (ContainsAny(text, "payoff", "reveal", "then", "finally") || (oceanThreat && ContainsAny(text, "rose", "surface", "surfaced", "teeth", "jaw")))
            {
                AddEvent(snapshot, HookGmadEventKind.PayoffHandoff, GmadActionFamily.None, GmadTargetKind.None, GmadNarrativeZone.D, segment.Text, start, end, importance, false, "Hook V2 extracted a payoff handoff.");
            }
        }

        // Synthetic events are added only when the plan is not locked. A strategy fallback is
        // added when the segments produced nothing, and strategy support when they produced
        // something.
        if (snapshot.EventHints.Count == 0)
        {
            if (allowSyntheticHints)
                AddStrategyFallback(snapshot, totalDurationSeconds, oceanThreat);
        }
        else
        {
            if (allowSyntheticHints)
                ApplyStrategySupport(snapshot, totalDurationSeconds, oceanThreat);
        }

        // The hook-owned payoff handoff is added whether or not the plan is locked. It is
        // non-synthetic, so the authority filter keeps it.
        AddHookOwnedPayoffHandoff(snapshot, applied, totalDurationSeconds);
    }

    /// <summary>
    /// Picks one fixed event set by theme, then by strategy label, in this order: ocean, infernal,
    /// ThresholdLightTension, DoorRevealSuspense, ReflectionMismatch, PredatorApproach, and
    /// otherwise a generic ambient omen. Each branch returns, so only one set is added. Times are
    /// fractions of the duration: for 10 s the ocean set spans 0.4–1.6, 2.6–5.8 and 5.8–7.6 s.
    /// </summary>
    private static void AddStrategyFallback(
        HookGmadContractSnapshot snapshot,
        double totalDurationSeconds,
        bool oceanThreat)
    {
        if (oceanThreat)
        {
            AddEvent(
                snapshot,
                HookGmadEventKind.ThresholdPressure,
                GmadActionFamily.WaterImpact,
                GmadTargetKind.WaterSurface,
                GmadNarrativeZone.A,
                "Hook V2 ocean-impact fallback",
                totalDurationSeconds * 0.04,
                totalDurationSeconds * 0.16,
                0.82,
                false,
                "Ocean threat fallback promotes an immediate pressure hit.",
                isSynthetic: true);

            AddEvent(
                snapshot,
                HookGmadEventKind.ThresholdPressure,
                GmadActionFamily.CreatureRise,
                GmadTargetKind.Creature,
                GmadNarrativeZone.B,
                "Hook V2 creature-rise fallback",
                totalDurationSeconds * 0.26,
                totalDurationSeconds * 0.58,
                0.76,
                false,
                "Ocean threat fallback promotes a creature-scale rise from below.",
                isSynthetic: true);

            AddEvent(
                snapshot,
                HookGmadEventKind.AuraPulse,
                GmadActionFamily.CreaturePresence,
                GmadTargetKind.Creature,
                GmadNarrativeZone.C,
                "Hook V2 abyssal-glow fallback",
                totalDurationSeconds * 0.58,
                totalDurationSeconds * 0.76,
                0.66,
                false,
                "Ocean threat fallback promotes a readable presence cue before the payoff.",
                isSynthetic: true);
            return;
        }

        // The infernal set uses ignition at 4–18%, a corruption build at 34–76% and a coupled
        // atmosphere carry at 18–62% in place of a light flicker.
        if (snapshot.InfernalTransformationTheme)
        {
            AddEvent(
                snapshot,
                HookGmadEventKind.ThresholdPressure,
                GmadActionFamily.FireTransfiguration,
                GmadTargetKind.Fire,
                GmadNarrativeZone.A,
                "Hook V2 infernal ignition fallback",
                totalDurationSeconds * 0.04,
                totalDurationSeconds * 0.18,
                0.86,
                false,
                "Infernal truth fallback promotes immediate local ignition.",
                isSynthetic: true);

            AddEvent(
                snapshot,
                HookGmadEventKind.ThresholdPressure,
                GmadActionFamily.CreatureCorruption,
                GmadTargetKind.Creature,
                GmadNarrativeZone.B,
                "Hook V2 infernal corruption fallback",
                totalDurationSeconds * 0.34,
                totalDurationSeconds * 0.76,
                0.80,
                false,
                "Infernal truth fallback promotes visible creature-corruption build.",
                isSynthetic: true);

            AddEvent(
                snapshot,
                HookGmadEventKind.AuraPulse,
                GmadActionFamily.AtmosphereCarry,
                GmadTargetKind.Atmosphere,
                GmadNarrativeZone.B,
                "Hook V2 infernal atmosphere fallback",
                totalDurationSeconds * 0.18,
                totalDurationSeconds * 0.62,
                0.62,
                true,
                "Infernal truth fallback promotes ember/smoke carry instead of generic light flicker.",
                isSynthetic: true);
            return;
        }

        if (string.Equals(snapshot.StrategyFamilyLabel, "ThresholdLightTension", StringComparison.OrdinalIgnoreCase))
        {
            AddEvent(
                snapshot,
                HookGmadEventKind.LightFlicker,
                GmadActionFamily.LightTwitch,
                GmadTargetKind.Light,
                GmadNarrativeZone.B,
                "Hook V2 threshold-light fallback",
                totalDurationSeconds * 0.55,
                totalDurationSeconds * 0.84,
                0.78,
                false,
                "Strategy fallback promoted light flicker.",
                isSynthetic: true);
            AddEvent(
                snapshot,
                HookGmadEventKind.StepOrLean,
                GmadActionFamily.StepPressure,
                GmadTargetKind.Body,
                GmadNarrativeZone.B,
                "Hook V2 threshold-pressure fallback",
                totalDurationSeconds * 0.60,
                totalDurationSeconds * 0.86,
                0.62,
                true,
                "Strategy fallback promoted coupled approach pressure.",
                isSynthetic: true);
            return;
        }

        if (string.Equals(snapshot.StrategyFamilyLabel, "DoorRevealSuspense", StringComparison.OrdinalIgnoreCase))
        {
            AddEvent(
                snapshot,
                HookGmadEventKind.DoorWindowOpen,
                GmadActionFamily.ApertureReveal,
                GmadTargetKind.DoorOrWindow,
                GmadNarrativeZone.C,
                "Hook V2 door-reveal fallback",
                totalDurationSeconds * 0.58,
                totalDurationSeconds * 0.86,
                0.80,
                false,
                "Strategy fallback promoted door/window reveal.",
                isSynthetic: true);
            AddEvent(
                snapshot,
                HookGmadEventKind.LightFlicker,
                GmadActionFamily.LightTwitch,
                GmadTargetKind.Light,
                GmadNarrativeZone.B,
                "Hook V2 suspense-light fallback",
                totalDurationSeconds * 0.46,
                totalDurationSeconds * 0.72,
                0.56,
                true,
                "Strategy fallback promoted light suspense support.",
                isSynthetic: true);
            return;
        }

        if (string.Equals(snapshot.StrategyFamilyLabel, "ReflectionMismatch", StringComparison.OrdinalIgnoreCase))
        {
            AddEvent(
                snapshot,
                HookGmadEventKind.ReflectionMismatch,
                GmadActionFamily.ReflectionMismatch,
                GmadTargetKind.Reflection,
                GmadNarrativeZone.C,
                "Hook V2 reflection mismatch fallback",
                totalDurationSeconds * 0.48,
                totalDurationSeconds * 0.80,
                0.76,
                false,
                "Strategy fallback promoted reflection mismatch.",
                isSynthetic: true);
            return;
        }

        if (string.Equals(snapshot.StrategyFamilyLabel, "PredatorApproach", StringComparison.OrdinalIgnoreCase))
        {
            AddEvent(
                snapshot,
                HookGmadEventKind.StepOrLean,
                GmadActionFamily.StepPressure,
                GmadTargetKind.Body,
                GmadNarrativeZone.B,
                "Hook V2 predator approach fallback",
                totalDurationSeconds * 0.52,
                totalDurationSeconds * 0.82,
                0.78,
                false,
                "Strategy fallback promoted approach pressure.",
                isSynthetic: true);
            AddEvent(
                snapshot,
                HookGmadEventKind.EyeBlink,
                GmadActionFamily.FacePressure,
                GmadTargetKind.Face,
                GmadNarrativeZone.C,
                "Hook V2 focus fallback",
                totalDurationSeconds * 0.58,
                totalDurationSeconds * 0.72,
                0.48,
                true,
                "Strategy fallback promoted face pressure.",
                isSynthetic: true);
            return;
        }

        // Reached only when no theme or known label matched. The label comparisons above ignore
        // case.
        AddEvent(
            snapshot,
            HookGmadEventKind.ThresholdPressure,
            GmadActionFamily.CreaturePresence,
            GmadTargetKind.Hallway,
            GmadNarrativeZone.B,
            "Hook V2 ambient fallback",
            totalDurationSeconds * 0.46,
            totalDurationSeconds * 0.72,
            0.52,
            false,
            "Generic Hook V2 fallback retained environmental omen.",
            isSynthetic: true);
    }

    /// <summary>
    /// Adds supporting synthetic beats around events the segments already produced, using the hint
    /// FindPrimary returns for each kind as the reference.
    /// </summary>
    private static void ApplyStrategySupport(
        HookGmadContractSnapshot snapshot,
        double totalDurationSeconds,
        bool oceanThreat)
    {
        if (oceanThreat)
        {
            var pressureHint = snapshot.FindPrimary(HookGmadEventKind.ThresholdPressure);
            // Example at 10 s with the reference pressure ending at 1.6 s: the presence cue runs
            // from min(1.75, 7.2) = 1.75 s to min(10, 3.0) = 3.0 s.
            if (pressureHint != null && snapshot.FindPrimary(HookGmadEventKind.AuraPulse) == null)
            {
                AddEvent(
                    snapshot,
                    HookGmadEventKind.AuraPulse,
                    GmadActionFamily.CreaturePresence,
                    GmadTargetKind.Creature,
                    GmadNarrativeZone.C,
                    "Hook V2 ocean presence support",
                    Math.Min(pressureHint.EndSeconds + 0.15, totalDurationSeconds * 0.72),
                    Math.Min(totalDurationSeconds, pressureHint.EndSeconds + 1.4),
                    0.58,
                    true,
                    "Ocean threat gets a readable presence cue before the final payoff.",
                    isSynthetic: true);
            }

            // The escalation carry is added whether or not a pressure hint exists. At 10 s,
            // carryStart is max(5.4, 1.6 + 0.22) = 5.4 and carryEnd is min(8.2, max(6.0, 7.2)) =
            // 7.2. Without a pressure hint, 4.4 s stands in for its end.
            var carryStart = Math.Max(totalDurationSeconds * 0.54, (pressureHint?.EndSeconds ?? totalDurationSeconds * 0.44) + 0.22);
            var carryEnd = Math.Min(totalDurationSeconds * 0.82, Math.Max(carryStart + 0.6, totalDurationSeconds * 0.72));
            AddEvent(
                snapshot,
                HookGmadEventKind.ThresholdPressure,
                GmadActionFamily.WaterImpact,
                GmadTargetKind.WaterSurface,
                GmadNarrativeZone.B,
                "Hook V2 ocean escalation carry",
                carryStart,
                carryEnd,
                0.64,
                true,
                "Ocean threat gets a second readable escalation beat so Scene B does not freeze after the first pressure seed.",
                isSynthetic: true);
            return;
        }

        if (snapshot.InfernalTransformationTheme)
        {
            var hotStart = snapshot.FindPrimary(HookGmadEventKind.ThresholdPressure);
            // The ember carry starts 0.10 s after the reference ignition beat ends, but no later
            // than 58% of the duration. It ends up to 1.1 s after that beat's end.
            if (hotStart != null && snapshot.FindPrimary(HookGmadEventKind.AuraPulse) == null)
            {
                AddEvent(
                    snapshot,
                    HookGmadEventKind.AuraPulse,
                    GmadActionFamily.AtmosphereCarry,
                    GmadTargetKind.Atmosphere,
                    GmadNarrativeZone.B,
                    "Hook V2 infernal ember carry support",
                    Math.Min(hotStart.EndSeconds + 0.10, totalDurationSeconds * 0.58),
                    Math.Min(totalDurationSeconds, hotStart.EndSeconds + 1.1),
                    0.56,
                    true,
                    "Infernal truth gets atmosphere carry so Scene B does not flatten after the first ignition beat.",
                    isSynthetic: true);
            }

            return;
        }

        // The coupled approach reuses the flicker's zone and end and starts 0.10 s after it, so
        // the two events overlap almost entirely.
        if (string.Equals(snapshot.StrategyFamilyLabel, "ThresholdLightTension", StringComparison.OrdinalIgnoreCase) &&
            snapshot.FindPrimary(HookGmadEventKind.LightFlicker) != null &&
            snapshot.FindPrimary(HookGmadEventKind.StepOrLean) == null)
        {
            var light = snapshot.FindPrimary(HookGmadEventKind.LightFlicker)!;
            AddEvent(
                snapshot,
                HookGmadEventKind.StepOrLean,
                GmadActionFamily.StepPressure,
                GmadTargetKind.Body,
                light.PreferredZone,
                "Hook V2 coupled approach support",
                light.StartSeconds + 0.10,
                light.EndSeconds,
                0.56,
                true,
                "Light-driven tension gets subtle approach pressure support.",
                isSynthetic: true);
        }
    }

    /// <summary>
    /// Takes the arc from the plan's own SceneArcPlan, or else from its scene-understanding plan,
    /// and does nothing when neither exists or the arc is unavailable. Global priorities are
    /// promoted first, with no role and zero phase confidence. Each phase with rules follows in
    /// ascending Order, so later phases can only raise confidences set earlier.
    /// </summary>
    private static void ApplySceneArcTargetBias(HookGmadContractSnapshot snapshot, HookPlan? applied)
    {
        if (snapshot == null)
            return;

        var arc = applied?.SceneArcPlan ?? applied?.SceneUnderstandingPlan?.SceneArcPlan;
        if (arc == null || !arc.IsAvailable)
            return;

        PromoteTargetPriorities(snapshot, arc.GlobalTargetPriorities, null, 0);
        if (arc.Phases == null || arc.Phases.Count == 0)
            return;

        foreach (var phase in arc.Phases
                     .Where(x => x.TargetPriorities?.Rules != null && x.TargetPriorities.Rules.Count > 0)
                     .OrderBy(x => x.Order))
        {
            PromoteTargetPriorities(snapshot, phase.TargetPriorities, phase.PhaseRole, phase.Confidence);
        }

        // Summarises up to the first four phases as Role->top kind. The top rule is the one with
        // the heaviest weight, with ties broken by lowest rank. A phase without rules contributes
        // its role with an empty kind.
        var summary = string.Join(" • ", arc.Phases
            .OrderBy(x => x.Order)
            .Take(4)
            .Select(x => $"{x.PhaseRole}->{x.TargetPriorities?.Rules?.OrderByDescending(r => r.Weight).ThenBy(r => r.Rank).FirstOrDefault()?.Kind}")
            .Where(x => !string.IsNullOrWhiteSpace(x)));
        if (!string.IsNullOrWhiteSpace(summary))
            snapshot.Diagnostics.Add($"SceneArcTargets={summary}");
    }

    /// <summary>
    /// Promotes at most two rules per list, heaviest weight first with rank breaking ties. Rules
    /// whose kind maps to no GMAD target are skipped and do not count toward the two.
    /// </summary>
    private static void PromoteTargetPriorities(
        HookGmadContractSnapshot snapshot,
        TargetPriorityList? priorities,
        ScenePhaseRole? role,
        double phaseConfidence)
    {
        if (snapshot == null || priorities?.Rules == null || priorities.Rules.Count == 0)
            return;

        var promoted = 0;
        foreach (var rule in priorities.Rules
                     .Where(x => x.Kind != HookTargetWishKind.None)
                     .OrderByDescending(x => x.Weight)
                     .ThenBy(x => x.Rank))
        {
            var target = MapTargetWishToGmad(rule.Kind);
            if (target == GmadTargetKind.None)
                continue;

            // A null role, as passed for global priorities, falls to the default boost of 0.03.
            var roleBoost = role switch
            {
                ScenePhaseRole.Seed or ScenePhaseRole.Approach =>
                    target is GmadTargetKind.Light or GmadTargetKind.DoorOrWindow ? 0.08 : 0.02,
                ScenePhaseRole.Tease or ScenePhaseRole.Build =>
                    target is GmadTargetKind.Face or GmadTargetKind.Creature or GmadTargetKind.Fire ? 0.12 : 0.04,
                ScenePhaseRole.Pressure or ScenePhaseRole.EscalationTwist or ScenePhaseRole.Peak =>
                    target is GmadTargetKind.Face or GmadTargetKind.Reflection or GmadTargetKind.Creature ? 0.14 : 0.06,
                _ => 0.03
            };

            // Example: a Pressure phase with confidence 0.7 and a Face rule of weight 0.8 gives
            // 0.56 + 0.16 + 0.126 + 0.14 = 0.986, clamped to 0.98. A global rule of weight 1.0
            // gives 0.56 + 0.20 + 0 + 0.03 = 0.79.
            var confidence = Clamp(0.56 + (rule.Weight * 0.2) + (phaseConfidence * 0.18) + roleBoost, 0.0, 0.98);
            var phaseLabel = role?.ToString() ?? "Global";
            PromoteTargetHint(
                snapshot,
                target,
                confidence,
                rule.RequiresDetection,
                $"SceneArc {phaseLabel} priority from {rule.Kind} ({rule.Weight:0.00}).");

            promoted++;
            if (promoted >= 2)
                break;
        }
    }

    /// <summary>
    /// Merges into the highest-confidence hint of the same kind instead of adding a duplicate.
    /// Confidence only ever rises, and detection stays required only if both the old hint and this
    /// rule require it. The reason is appended after " | " unless the same text is already
    /// contained, compared case-insensitively.
    /// </summary>
    private static void PromoteTargetHint(
        HookGmadContractSnapshot snapshot,
        GmadTargetKind target,
        double confidence,
        bool requiresDetection,
        string reason)
    {
        var existing = snapshot.TargetHints
            .Where(x => x.Target == target)
            .OrderByDescending(x => x.Confidence)
            .FirstOrDefault();
        if (existing == null)
        {
            snapshot.TargetHints.Add(new HookGmadTargetHint
            {
                Target = target,
                Confidence = confidence,
                RequiresDetection = requiresDetection,
                Reason = reason
            });
            return;
        }

        if (confidence > existing.Confidence)
            existing.Confidence = confidence;

        existing.RequiresDetection = existing.RequiresDetection && requiresDetection;
        if (!string.IsNullOrWhiteSpace(reason) &&
            !existing.Reason.Contains(reason, StringComparison.OrdinalIgnoreCase))
        {
            existing.Reason = string.IsNullOrWhiteSpace(existing.Reason)
                ? reason
                : $"{existing.Reason} | {reason}";
        }
    }

    /// <summary>
    /// Hallway and Environment wishes both become the Hallway target. Every wish not listed maps to
    /// None, which PromoteTargetPriorities skips.
    /// </summary>
    private static GmadTargetKind MapTargetWishToGmad(HookTargetWishKind wish)
        => wish switch
        {
            HookTargetWishKind.Light => GmadTargetKind.Light,
            HookTargetWishKind.Face => GmadTargetKind.Face,
            HookTargetWishKind.Eyes => GmadTargetKind.Eyes,
            HookTargetWishKind.Mouth => GmadTargetKind.Mouth,
            HookTargetWishKind.Reflection => GmadTargetKind.Reflection,
            HookTargetWishKind.DoorOrWindow => GmadTargetKind.DoorOrWindow,
            HookTargetWishKind.Hallway => GmadTargetKind.Hallway,
            HookTargetWishKind.Environment => GmadTargetKind.Hallway,
            HookTargetWishKind.Water => GmadTargetKind.WaterSurface,
            _ => GmadTargetKind.None
        };

    /// <summary>
    /// Applies only to available, authority-locked snapshots and forces every downstream-forbid
    /// flag on. It then keeps at most eight non-synthetic events, ranked by importance and then by
    /// start, which also removes any synthetic handoff ApplySceneEventBias added.
    /// </summary>
    private static void EnforceHookOwnedExecutionHints(
        HookGmadContractSnapshot snapshot,
        HookPlan? applied,
        double totalDurationSeconds)
    {
        if (snapshot == null || !snapshot.IsAvailable || !snapshot.HookAuthorityLocked)
            return;

        snapshot.ForbidDownstreamFallback = true;
        snapshot.ForbidDownstreamReinterpretation = true;
        snapshot.ForbidDownstreamSyntheticHints = true;
        snapshot.ForbidLegacySemanticFallback = true;

        snapshot.EventHints = snapshot.EventHints
            .Where(x => !x.IsSynthetic)
            .OrderByDescending(x => x.Importance)
            .ThenBy(x => x.StartSeconds)
            .Take(8)
            .ToList();

        // A primary execution is any event that is not a payoff handoff and carries an action
        // family. If none survived, one authority-owned, non-synthetic event with importance 0.88
        // is added and the list is ranked and trimmed again.
        var hasPrimaryExecution = snapshot.EventHints.Any(x => x.Kind != HookGmadEventKind.PayoffHandoff && x.PreferredFamily != GmadActionFamily.None);
        if (!hasPrimaryExecution)
        {
            AddAuthorityOwnedPrimaryEvent(snapshot, applied!, totalDurationSeconds);
            snapshot.EventHints = snapshot.EventHints
                .Where(x => !x.IsSynthetic)
                .OrderByDescending(x => x.Importance)
                .ThenBy(x => x.StartSeconds)
                .Take(8)
                .ToList();
        }
    }

    /// <summary>
    /// Turns the authority's selected family into one GMAD event. If the capability registry
    /// reports the family as neither Available nor FallbackOnly, it becomes None. In that case only
    /// an ExecutorTruthBlocked diagnostic is recorded and no event is added.
    /// </summary>
    private static void AddAuthorityOwnedPrimaryEvent(
        HookGmadContractSnapshot snapshot,
        HookPlan applied,
        double totalDurationSeconds)
    {
        var family = NormalizePrimaryFamilyForAuthorityTruth(ResolveAuthorityBridgeFamily(snapshot));
        if (family == GmadActionFamily.None)
        {
            snapshot.Diagnostics.Add($"ExecutorTruthBlocked=AuthorityPrimaryFamilyUnavailable:{snapshot.HookAuthoritySelectedFamily}");
            return;
        }

        var target = ResolveAuthorityBridgeTarget(snapshot, family);
        var preferredZone = family is GmadActionFamily.WaterImpact or GmadActionFamily.FireTransfiguration
            ? GmadNarrativeZone.A
            : GmadNarrativeZone.B;
        double start;
        double end;
        // Water-impact and fire events open the clip in zone A. They start at 0.05 s and end at
        // 18% of the duration, with a 0.6 s floor and the duration as a cap, so 10 s gives
        // 0.05–1.8 s.
        if (preferredZone == GmadNarrativeZone.A)
        {
            start = 0.05;
            end = Math.Min(totalDurationSeconds, Math.Max(0.6, totalDurationSeconds * 0.18));
        }
        else
        {
            // Other families start at the plan's Beat2 when it exceeds 0.1 s, otherwise at 34% of
            // the duration with a 0.9 s floor. They end at 72% of the duration or 0.8 s after the
            // start, whichever is later, so 10 s without Beat2 gives 3.4–7.2 s.
            var beat2 = applied.Beat2Seconds > 0.1 ? applied.Beat2Seconds : Math.Max(0.9, totalDurationSeconds * 0.34);
            start = Math.Min(totalDurationSeconds, beat2);
            end = Math.Min(totalDurationSeconds, Math.Max(start + 0.8, totalDurationSeconds * 0.72));
        }

        // The event kind follows the family, and families without a dedicated kind become
        // ThresholdPressure. Only StepPressure is marked coupled.
        AddEvent(
            snapshot,
            family switch
            {
                GmadActionFamily.ReflectionMismatch => HookGmadEventKind.ReflectionMismatch,
                GmadActionFamily.ApertureReveal => HookGmadEventKind.DoorWindowOpen,
                GmadActionFamily.LightTwitch => HookGmadEventKind.LightFlicker,
                GmadActionFamily.CreaturePresence => HookGmadEventKind.AuraPulse,
                _ => HookGmadEventKind.ThresholdPressure
            },
            family,
            target,
            preferredZone,
            $"Hook-owned execution bridge from {snapshot.HookAuthoritySelectedFamily}.",
            start,
            end,
            0.88,
            family == GmadActionFamily.StepPressure,
            $"Authority lock exported {snapshot.HookAuthoritySelectedFamily} as a GMAD execution hint without downstream reinterpretation.");
    }

    /// <summary>
    /// Anchors the payoff at the plan's Beat3 when it exceeds 0.1 s. Otherwise the anchor is the
    /// later of 78% of the duration and 1.1 s before the end. The window runs from 0.5 s before the
    /// anchor to 0.3 s after it, so 10 s without Beat3 gives anchor max(7.8, 8.9) = 8.9 and window
    /// 8.4–9.2 s.
    /// </summary>
    private static void AddHookOwnedPayoffHandoff(
        HookGmadContractSnapshot snapshot,
        HookPlan applied,
        double totalDurationSeconds)
    {
        var hasPayoffBeatHandoff = applied.Beat3Seconds > 0.1;
        var payoffStart = hasPayoffBeatHandoff
            ? applied.Beat3Seconds
            : Math.Max(totalDurationSeconds * 0.78, totalDurationSeconds - 1.1);
        AddEvent(
            snapshot,
            HookGmadEventKind.PayoffHandoff,
            GmadActionFamily.None,
            GmadTargetKind.None,
            GmadNarrativeZone.D,
            "Hook-owned GMAD payoff handoff.",
            Math.Max(0, payoffStart - 0.5),
            Math.Min(totalDurationSeconds, payoffStart + 0.3),
            0.92,
            false,
            "Beat3 remains the GMAD payoff handoff anchor under hook authority.",
            isSynthetic: false);
    }

    /// <summary>
    /// Themes win over labels. Extract sets PreferCreatureSupport whenever it sets
    /// OceanThreatTheme, so an ocean story resolves to CreatureRise, and an infernal one resolves
    /// to FireTransfiguration. Otherwise the selected authority family, or the strategy label when
    /// that is blank, is matched exactly and case-sensitively, and unknown names fall to
    /// CreaturePresence.
    /// </summary>
    private static GmadActionFamily ResolveAuthorityBridgeFamily(HookGmadContractSnapshot snapshot)
    {
        var strategy = !string.IsNullOrWhiteSpace(snapshot.HookAuthoritySelectedFamily)
            ? snapshot.HookAuthoritySelectedFamily
            : snapshot.StrategyFamilyLabel;

        if (snapshot.OceanThreatTheme)
            return snapshot.PreferCreatureSupport ? GmadActionFamily.CreatureRise : GmadActionFamily.WaterImpact;

        if (snapshot.InfernalTransformationTheme)
            return GmadActionFamily.FireTransfiguration;

        return strategy switch
        {
            "ThresholdLightTension" => GmadActionFamily.LightTwitch,
            "DoorRevealSuspense" => GmadActionFamily.ApertureReveal,
            "ReflectionMismatch" => GmadActionFamily.ReflectionMismatch,
            "PredatorApproach" => GmadActionFamily.StepPressure,
            "PresenceBehindSubject" => GmadActionFamily.StepPressure,
            "PayoffProtection" => GmadActionFamily.CreaturePresence,
            _ => GmadActionFamily.CreaturePresence
        };
    }

    /// <summary>
    /// The default arm covers CreaturePresence and any other family. It chooses the water surface
    /// for snapshots that prefer it and the hallway otherwise.
    /// </summary>
    private static GmadTargetKind ResolveAuthorityBridgeTarget(HookGmadContractSnapshot snapshot, GmadActionFamily family)
        => family switch
        {
            GmadActionFamily.LightTwitch => GmadTargetKind.Light,
            GmadActionFamily.ApertureReveal => GmadTargetKind.DoorOrWindow,
            GmadActionFamily.ReflectionMismatch => GmadTargetKind.Reflection,
            GmadActionFamily.StepPressure => GmadTargetKind.Body,
            GmadActionFamily.CreatureRise => GmadTargetKind.Creature,
            GmadActionFamily.FireTransfiguration => GmadTargetKind.Fire,
            GmadActionFamily.WaterImpact => snapshot.PreferCreatureSupport ? GmadTargetKind.Creature : GmadTargetKind.WaterSurface,
            _ => snapshot.PreferWaterSurfacePrimary ? GmadTargetKind.WaterSurface : GmadTargetKind.Hallway
        };

    /// <summary>
    /// Rejects an event when one of the same kind already starts within 0.35 s and ends within 0.55
    /// s of it. With a flicker at 3.0–4.0 s, a new one at 3.3–4.5 s is dropped, while one at
    /// 3.4–4.0 s is added. Different kinds never block each other, and importance is clamped to
    /// [0.2, 1].
    /// </summary>
    private static void AddEvent(
        HookGmadContractSnapshot snapshot,
        HookGmadEventKind kind,
        GmadActionFamily family,
        GmadTargetKind target,
        GmadNarrativeZone zone,
        string sourceText,
        double start,
        double end,
        double importance,
        bool coupled,
        string reason,
        bool isSynthetic = false)
    {
        if (snapshot.EventHints.Any(x => x.Kind == kind && Math.Abs(x.StartSeconds - start) <= 0.35 && Math.Abs(x.EndSeconds - end) <= 0.55))
            return;

        snapshot.EventHints.Add(new HookGmadEventHint
        {
            Kind = kind,
            PreferredFamily = family,
            PreferredTarget = target,
            PreferredZone = zone,
            SourceText = sourceText ?? string.Empty,
            StartSeconds = start,
            EndSeconds = end,
            Importance = Clamp(importance, 0.2, 1.0),
            IsCoupled = coupled,
            IsSynthetic = isSynthetic,
            Reason = reason
        });
    }

    /// <summary>
    /// Adds nothing when the condition fails or a hint of this kind already exists, whatever its
    /// confidence, so the first call per kind decides the stored values.
    /// </summary>
    private static void AddTargetIf(
        HookGmadContractSnapshot snapshot,
        bool condition,
        GmadTargetKind target,
        double confidence,
        string reason)
    {
        if (!condition)
            return;

        if (snapshot.TargetHints.Any(x => x.Target == target))
            return;

        snapshot.TargetHints.Add(new HookGmadTargetHint
        {
            Target = target,
            Confidence = confidence,
            Reason = reason
        });
    }

    /// <summary>
    /// Establishing triggers map to zone A, subject pressure to B, payoff anticipation to D, and
    /// every other shot role to C.
    /// </summary>
    private static GmadNarrativeZone ResolveZone(HookNarrativeSegment segment)
        => segment.ShotRole switch
        {
            HookShotRole.EstablishingTrigger => GmadNarrativeZone.A,
            HookShotRole.SubjectPressure => GmadNarrativeZone.B,
            HookShotRole.PayoffAnticipation => GmadNarrativeZone.D,
            _ => GmadNarrativeZone.C
        };

    private static GmadActionFamily NormalizePrimaryFamilyForAuthorityTruth(GmadActionFamily family)
    {
        if (family == GmadActionFamily.None)
            return GmadActionFamily.None;

        return CapabilityRegistry.ResolveExecutorAvailability(family) switch
        {
            GmadExecutorAvailabilityState.Available => family,
            GmadExecutorAvailabilityState.FallbackOnly => family,
            _ => GmadActionFamily.None
        };
    }

    /// <summary>
    /// Each word family counts distinct tokens present and is capped: fire at 0.10 each up to 0.54,
    /// transformation at 0.08 each up to 0.34, atmosphere at 0.03 each up to 0.12. Two fire tokens
    /// plus one transformation token add a 0.10 bonus. The total is clamped to [0, 1], which only
    /// bites near the 1.10 maximum.
    /// </summary>
    private static double ScoreInfernalTransformation(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0;

        var fireScore = CountHits(text, "fire", "flame", "inferno", "ember", "embers", "ignite", "ignited", "burn", "burning", "molten", "hell");
        var transformationScore = CountHits(text, "monster", "creature", "demon", "horn", "vein", "crack", "mutation", "mutated", "corruption", "beast");
        var atmosphereScore = CountHits(text, "smoke", "ash", "battlefield", "armor", "steel", "melted");

        var weighted =
            Math.Min(0.54, fireScore * 0.10) +
            Math.Min(0.34, transformationScore * 0.08) +
            Math.Min(0.12, atmosphereScore * 0.03);

        if (fireScore >= 2 && transformationScore >= 1)
            weighted += 0.10;

        return Clamp(weighted, 0, 1);
    }

    /// <summary>
    /// Counts how many distinct tokens occur, not how often. "fire fire fire" scores 1, while
    /// "embers" scores 2 because both ember and embers are substrings of it.
    /// </summary>
    private static int CountHits(string text, params string[] tokens)
    {
        if (string.IsNullOrWhiteSpace(text) || tokens == null)
            return 0;

        var hits = 0;
        foreach (var token in tokens)
        {
            if (string.IsNullOrWhiteSpace(token))
                continue;
            if (text.Contains(token, StringComparison.OrdinalIgnoreCase))
                hits++;
        }

        return hits;
    }

    /// <summary>
    /// Runs only for environment-led scenes. Face, eye and mouth targets below 0.82 are removed, so
    /// the 0.78 face and mouth hints from BuildTargetHints go while the 0.82 eye hint stays. A 0.62
    /// Hallway anchor is then added unless a hallway, water-surface or creature target already
    /// exists.
    /// </summary>
    private static void ApplySceneTargetBias(HookGmadContractSnapshot snapshot)
    {
        if (!snapshot.PreferGlobalEnvironmentAction)
            return;

        snapshot.TargetHints.RemoveAll(x =>
            (x.Target == GmadTargetKind.Face || x.Target == GmadTargetKind.Eyes || x.Target == GmadTargetKind.Mouth)
            && x.Confidence < 0.82);

        if (snapshot.FindTarget(GmadTargetKind.Hallway) == null &&
            snapshot.FindTarget(GmadTargetKind.WaterSurface) == null &&
            snapshot.FindTarget(GmadTargetKind.Creature) == null)
        {
            snapshot.TargetHints.Add(new HookGmadTargetHint
            {
                Target = GmadTargetKind.Hallway,
                Confidence = 0.62,
                RequiresDetection = false,
                Reason = "Scene understanding prefers a readable environment anchor over a fragile local guess."
            });
        }
    }

    private static void ApplySceneEventBias(HookGmadContractSnapshot snapshot, double totalDurationSeconds)
    {
        // Environment-led scenes lower face, eye and mouth events by 0.12, floored at 0.2.
        if (snapshot.PreferGlobalEnvironmentAction)
        {
            foreach (var hint in snapshot.EventHints)
            {
                if (hint.PreferredTarget == GmadTargetKind.Face || hint.PreferredTarget == GmadTargetKind.Eyes || hint.PreferredTarget == GmadTargetKind.Mouth)
                    hint.Importance = Clamp(hint.Importance - 0.12, 0.2, 1.0);
            }
        }

        // When readability or the environment preference asks for it and FindPrimary finds no
        // payoff handoff, a synthetic handoff is appended directly, bypassing AddEvent's duplicate
        // check. It ends at the full duration and starts the larger of 1.35 s and 10% earlier: 10
        // s gives 8.65–10 s and 20 s gives 18–20 s.
        if (snapshot.FavorReadableMidBuild && snapshot.FindPrimary(HookGmadEventKind.PayoffHandoff) == null)
        {
            snapshot.EventHints.Add(new HookGmadEventHint
            {
                Kind = HookGmadEventKind.PayoffHandoff,
                PreferredFamily = GmadActionFamily.None,
                PreferredTarget = snapshot.PreferWaterSurfacePrimary ? GmadTargetKind.WaterSurface : GmadTargetKind.Hallway,
                PreferredZone = GmadNarrativeZone.D,
                SourceText = "Hook V2 readable payoff handoff",
                StartSeconds = Math.Max(0, totalDurationSeconds - Math.Max(1.35, totalDurationSeconds * 0.10)),
                EndSeconds = totalDurationSeconds,
                Importance = 0.72,
                Reason = "Scene understanding inserted an explicit readable payoff handoff.",
                IsSynthetic = true
            });
        }

        // Trims every snapshot, locked or not, to the eight most important events, with the
        // earliest first on ties. Anything beyond eight is gone before the authority step runs.
        snapshot.EventHints = snapshot.EventHints
            .OrderByDescending(x => x.Importance)
            .ThenBy(x => x.StartSeconds)
            .Take(8)
            .ToList();
    }

    /// <summary>
    /// Produces four policy words joined by " • ", for example "EnvironmentLed • Sensitive •
    /// RequireProof • Ocean=0.64". The last part uses the possibly capped ocean score, so a value
    /// above 0.2 still shows Ocean after the infernal override cleared the ocean theme. Otherwise
    /// fire or embers give Fire, then smoke, mist or fog give Atmosphere.
    /// </summary>
    private static string BuildSceneUnderstandingSummary(
        HookGmadContractSnapshot snapshot,
        string sceneText,
        double oceanThreatScore)
    {
        var leadPolicy = snapshot.PreferGlobalEnvironmentAction ? "EnvironmentLed" : "LocalLed";
        var readablePolicy = snapshot.ReadabilitySensitive ? "Sensitive" : "Stable";
        var proofPolicy = snapshot.RequireTargetProofForLocalActions ? "RequireProof" : "DirectOK";
        var truthfulnessPolicy = oceanThreatScore > 0.2
            ? $"Ocean={oceanThreatScore:0.00}"
            : ContainsAny(sceneText, "fire", "embers")
                ? "Fire"
                : ContainsAny(sceneText, "smoke", "mist", "fog")
                    ? "Atmosphere"
                    : "General";

        return $"{leadPolicy} • {readablePolicy} • {proofPolicy} • {truthfulnessPolicy}";
    }

    /// <summary>
    /// A case-insensitive substring test that stops at the first match. Null or blank text never
    /// matches.
    /// </summary>
    private static bool ContainsAny(string text, params string[] words)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        foreach (var word in words)
        {
            if (text.Contains(word, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Collapses an inverted range to min, because Math.Clamp throws when min exceeds max.
    /// </summary>
    private static double Clamp(double value, double min, double max)
    {
        if (max < min) max = min;
        return Math.Clamp(value, min, max);
    }
}
