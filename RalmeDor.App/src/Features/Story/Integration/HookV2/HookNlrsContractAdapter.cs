/*
 * Turns a story's resolved hook plan into a snapshot of flags, scores, timing windows and timed
 * event hints, and merges those hints into narration cues. Extract copies the plan's text and
 * scores, detects infernal-transformation and ocean-threat themes, raises protective flags from
 * keyword matches, then builds hints in a fixed order: filmic interpretation, segment and
 * synthetic hints, authority-lock pruning, and ocean timing windows. Later steps read flags set by
 * earlier ones, so that order matters. MergeCues then maps the snapshot's hints onto cue types and
 * adds any not already covered by an existing cue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.App.Features.Story.Timing;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Integration.HookV2;

/// <summary>
/// Stateless helpers; all working state lives in the HookNlrsContractSnapshot that Extract creates
/// and the private helpers mutate.
/// </summary>
public static class HookNlrsContractAdapter
{
    /// <summary>
    /// Returns an unavailable, mostly empty snapshot when no applied plan resolves. Otherwise it
    /// fills every field and returns the snapshot with its hints and diagnostics.
    /// totalDurationSeconds scales every ratio and window computed below.
    /// </summary>
    public static HookNlrsContractSnapshot Extract(
        VideoStoryCardData story,
        double totalDurationSeconds)
    {
        var snapshot = new HookNlrsContractSnapshot();
        // allowUpgrade is passed as true. A null result is the only early exit from Extract.
        var applied = HookAuthorityStateResolver.ResolveAppliedAuthorityPlan(
            story,
            allowUpgrade: true);
        if (applied is null)
            return snapshot;

        // Text fields are null-coalesced to empty strings, so later ToLowerInvariant and Contains
        // calls on them never see null.
        snapshot.IsAvailable = true;
        snapshot.StrategyFamilyLabel = applied.StrategyFamilyLabel ?? string.Empty;
        snapshot.PrimarySceneReading = applied.Explanation ?? string.Empty;
        snapshot.ActionContractSummary = applied.ActionContractSummary ?? string.Empty;
        snapshot.TargetWishSummary = applied.TargetWishSummary ?? string.Empty;
        snapshot.RiskSummary = applied.RiskSummary ?? string.Empty;
        snapshot.AlternativeSummary = applied.AlternativeSummary ?? string.Empty;
        snapshot.ConfidenceScore = applied.ConfidenceScore;
        snapshot.DecisivenessScore = applied.DecisivenessScore;
        snapshot.HookAuthorityLocked = applied.HookAuthorityLocked;
        snapshot.HookAuthorityControllerVersion = applied.HookAuthorityControllerVersion ?? string.Empty;
        snapshot.HookAuthoritySummary = applied.HookAuthoritySummary ?? string.Empty;
        snapshot.HookAuthoritySelectedType = applied.HookAuthoritySelectedType ?? string.Empty;
        snapshot.HookAuthoritySelectedFamily = applied.HookAuthoritySelectedFamily ?? string.Empty;
        // A locked authority with a non-blank selected family overrides the plan's label. The
        // strategy-family checks later in Extract and in BuildEventHints then use that family.
        if (applied.HookAuthorityLocked &&
            !string.IsNullOrWhiteSpace(applied.HookAuthoritySelectedFamily))
        {
            snapshot.StrategyFamilyLabel = applied.HookAuthoritySelectedFamily;
        }
        // A hook authority lock forces each of these downstream prohibitions to true, whatever the
        // plan's own flags say.
        snapshot.ForbidDownstreamFallback = applied.ForbidLegacySemanticFallback ||
                                            applied.HookAuthorityLocked;
        snapshot.ForbidDownstreamReinterpretation = applied.HookAuthorityLocked;
        snapshot.ForbidDownstreamSyntheticHints = applied.ForbidDownstreamSyntheticMeaning ||
                                                  applied.HookAuthorityLocked;
        snapshot.ForbidLegacySemanticFallback = applied.ForbidLegacySemanticFallback ||
                                                applied.HookAuthorityLocked;
        snapshot.SequenceScaleReady = applied.SequenceScaleReady ||
                                      applied.HookAuthorityLocked;
        // The filmic contract counts as present when either strategy or reveal text is non-blank,
        // or when either zone count is positive.
        snapshot.FilmicContractAvailable = !string.IsNullOrWhiteSpace(applied.FilmicSelectedHookStrategy) ||
                                           !string.IsNullOrWhiteSpace(applied.FilmicRevealPolicySummary) ||
                                           applied.FilmicProtectedZoneCount > 0 ||
                                           applied.FilmicLateRevealZoneCount > 0;
        snapshot.FilmicHookStrategy = applied.FilmicSelectedHookStrategy ?? string.Empty;
        snapshot.FilmicNodeSummary = applied.FilmicNodeSummary ?? string.Empty;
        snapshot.FilmicRelationSummary = applied.FilmicRelationSummary ?? string.Empty;
        snapshot.FilmicFocusGuidanceSummary = applied.FilmicFocusGuidanceSummary ?? string.Empty;
        snapshot.FilmicRevealPolicySummary = applied.FilmicRevealPolicySummary ?? string.Empty;
        snapshot.FilmicRevealOwnershipSummary = applied.FilmicRevealOwnershipSummary ?? string.Empty;
        snapshot.FilmicVisibilitySummary = applied.FilmicVisibilitySummary ?? string.Empty;
        snapshot.FilmicProtectedZoneSummary = applied.FilmicProtectedZoneSummary ?? string.Empty;
        snapshot.FilmicConfidenceScore = applied.FilmicConfidenceScore;
        snapshot.FilmicProtectedZoneCount = applied.FilmicProtectedZoneCount;
        snapshot.FilmicLateRevealZoneCount = applied.FilmicLateRevealZoneCount;
        // Zero is excluded, so an unset decisiveness of 0 is not reported as low. For example,
        // 0.12 sets the flag but 0.18 does not.
        snapshot.LowDecisiveness = applied.DecisivenessScore > 0d &&
                                   applied.DecisivenessScore < 0.18d;
        // Blank entries are dropped, and a null list becomes an empty list, so the loop further
        // down can iterate without a null check.
        snapshot.ForbiddenInterpretations = applied.ForbiddenInterpretations
            ?.Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList() ?? new List<string>();

        // The infernal score is computed over the plan's explanation, action and target text plus
        // the story text, lowercased. The ocean result comes from the analyzer's out parameter.
        var isOceanThreatStory = HookOceanThreatAnalyzer.IsOceanThreatStory(story, out var oceanThreatScore);
        var infernalTransformationScore = ScoreInfernalTransformation(
            $"{applied.Explanation} {applied.ActionContractSummary} {applied.TargetWishSummary} {HookOceanThreatAnalyzer.BuildStoryText(story)}"
                .ToLowerInvariant());
        // The theme needs a score of at least 0.62. See ScoreInfernalTransformation for how hits
        // add up.
        snapshot.InfernalTransformationTheme = infernalTransformationScore >= 0.62d;
        snapshot.InfernalTransformationScore = infernalTransformationScore;
        // The label is computed before the ocean demotion below, and the infernal label takes
        // precedence when both themes apply.
        snapshot.SceneTruthSummary = snapshot.InfernalTransformationTheme
            ? $"InfernalTransformation {infernalTransformationScore:0.00}"
            : isOceanThreatStory
                ? $"OceanThreat {oceanThreatScore:0.00}"
                : "General";
        // A detected infernal theme suppresses the ocean theme unless ocean evidence is strong.
        // For example, an ocean score of 0.7 turns the ocean flag off and caps the score at 0.36,
        // while a score of 0.85 keeps both themes.
        if (snapshot.InfernalTransformationTheme && oceanThreatScore < 0.8d)
        {
            isOceanThreatStory = false;
            oceanThreatScore = Math.Min(oceanThreatScore, 0.36d);
        }
        snapshot.OceanThreatTheme = isOceanThreatStory;
        snapshot.OceanThreatScore = oceanThreatScore;
        snapshot.ForbidFacialFallback = isOceanThreatStory;
        snapshot.ForbidApertureFallback = isOceanThreatStory;
        // Either theme turns on all four pacing requirements. Only the ocean theme forbids the
        // facial and aperture fallbacks.
        snapshot.RequireImmediateHookImpact = isOceanThreatStory || snapshot.InfernalTransformationTheme;
        snapshot.RequireMonotonicReveal = isOceanThreatStory || snapshot.InfernalTransformationTheme;
        snapshot.RequireMidEscalationLadder = isOceanThreatStory || snapshot.InfernalTransformationTheme;
        snapshot.RequirePrePayoffIgnition = isOceanThreatStory || snapshot.InfernalTransformationTheme;

        // Risk, action and alternative summaries are joined and lowercased once, then scanned for
        // phrase markers. Each flag is true if any of its phrases appears as a substring.
        var joined = $"{snapshot.RiskSummary} {snapshot.ActionContractSummary} {snapshot.AlternativeSummary}".ToLowerInvariant();
        snapshot.HasCompetingPromises = ContainsAny(joined, "competing", "mixed reading", "conflict", "multiple promises");
        snapshot.EarlyRevealRisk = ContainsAny(joined, "early reveal", "premature reveal", "revealing too much too early", "payoff leak");
        snapshot.WeakTargetEvidence = ContainsAny(joined, "weak target", "weak evidence", "target weak", "weak light evidence", "weak face evidence");
        snapshot.WeakPayoffEvidence = ContainsAny(joined, "weak payoff", "weak payoff evidence");
        // Ocean-threat stories always protect the payoff, even without risk phrases.
        snapshot.ProtectPayoffAggressively = snapshot.EarlyRevealRisk || snapshot.WeakPayoffEvidence || isOceanThreatStory;

        // Each forbidden interpretation is scanned for fixed phrases. Matches only ever set flags
        // to true and never clear one set earlier.
        foreach (var forbidden in snapshot.ForbiddenInterpretations)
        {
            var lower = forbidden.ToLowerInvariant();
            if (lower.Contains("reflectionleak as the primary") || lower.Contains("reflection behavior"))
                snapshot.ForbidPrimaryReflectionBias = true;
            if (lower.Contains("hard reset motion") || lower.Contains("hard reset before the reveal handoff"))
                snapshot.ForbidHardResetBeforeTransition = true;
            if (lower.Contains("generic full-screen leak") || lower.Contains("generic corridor pressure") || lower.Contains("generic leak"))
                snapshot.ForbidGenericLeakForDoor = true;
        }

        // Theme-driven overrides come after the phrase scan, so they force these flags regardless
        // of the text.
        if (isOceanThreatStory)
        {
            snapshot.ForbidGenericLeakForDoor = true;
            snapshot.EarlyRevealRisk = true;
        }
        if (snapshot.InfernalTransformationTheme)
        {
            snapshot.ForbidGenericLeakForDoor = true;
            snapshot.ForbidPrimaryReflectionBias = true;
            snapshot.EarlyRevealRisk = true;
        }

        // The synthetic-hint permission is read once, before hints are built, and is used both
        // here and in the diagnostics below.
        var allowSyntheticHints = HookNlrsAuthorityGate.AllowsSyntheticHints(snapshot);
        // The filmic interpretation must run before BuildEventHints, because BuildEventHints reads
        // PreferThresholdGuidance, PreferReflectionCrosscheck and RequireReadableFinalLock, which
        // are set there.
        if (HookNlrsAuthorityGate.AllowsPolicyRewrite(snapshot))
            ApplyFilmicContractInterpretation(snapshot, applied, totalDurationSeconds);
        // Hints are built before authority pruning, so EnforceHookOwnedHints can drop the
        // synthetic ones that BuildEventHints adds.
        BuildEventHints(snapshot, applied, totalDurationSeconds, isOceanThreatStory, allowSyntheticHints);
        EnforceHookOwnedHints(snapshot, totalDurationSeconds);
        // The ocean windows are filled after pruning, so the support hints added there are not
        // removed by EnforceHookOwnedHints in this call.
        if (isOceanThreatStory && allowSyntheticHints)
            PopulateOceanThreatWindows(snapshot, applied, totalDurationSeconds);
        // These two families are marked as early-reveal risks after hint building, so the flag
        // does not affect the hints built above.
        if (!snapshot.EarlyRevealRisk &&
            (string.Equals(snapshot.StrategyFamilyLabel, "ThresholdLightTension", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(snapshot.StrategyFamilyLabel, "DoorRevealSuspense", StringComparison.OrdinalIgnoreCase)))
        {
            snapshot.EarlyRevealRisk = true;
        }

        // Diagnostics are human-readable key=value strings and are appended in a fixed order.
        snapshot.Diagnostics.Add($"Strategy={snapshot.StrategyFamilyLabel}");
        snapshot.Diagnostics.Add($"Decisiveness={snapshot.DecisivenessScore:0.00}");
        snapshot.Diagnostics.Add($"Risk={snapshot.RiskSummary}");
        snapshot.Diagnostics.Add($"Targets={snapshot.TargetWishSummary}");
        if (snapshot.HookAuthorityLocked)
        {
            snapshot.Diagnostics.Add(
                $"Authority={snapshot.HookAuthoritySelectedFamily}/{snapshot.HookAuthoritySelectedType}; {snapshot.HookAuthoritySummary}");
        }
        if (snapshot.FilmicContractAvailable && allowSyntheticHints)
        {
            snapshot.Diagnostics.Add($"FilmicHook={snapshot.FilmicHookStrategy}");
            snapshot.Diagnostics.Add($"FilmicFocus={snapshot.FilmicFocusGuidanceSummary}");
            snapshot.Diagnostics.Add($"FilmicReveal={snapshot.FilmicRevealPolicySummary}");
        }
        if (snapshot.InfernalTransformationTheme)
        {
            snapshot.Diagnostics.Add($"InfernalTruthScore={infernalTransformationScore:0.00}");
        }
        if (isOceanThreatStory)
        {
            snapshot.Diagnostics.Add($"OceanThreatScore={oceanThreatScore:0.00}");
            // The window values printed here are the ones PopulateOceanThreatWindows wrote. It
            // only writes them when synthetic hints were allowed.
            snapshot.Diagnostics.Add($"OceanWindows=Hook {snapshot.HookImpactStartSeconds:0.00}-{snapshot.HookImpactEndSeconds:0.00}s | B1 {snapshot.MidEscalation1StartSeconds:0.00}-{snapshot.MidEscalation1EndSeconds:0.00}s | B2 {snapshot.MidEscalation2StartSeconds:0.00}-{snapshot.MidEscalation2EndSeconds:0.00}s | PrePayoff {snapshot.PrePayoffStartSeconds:0.00}-{snapshot.PrePayoffEndSeconds:0.00}s");
        }

        return snapshot;
    }

    /// <summary>
    /// Returns a new list sorted by start time, then by descending importance. The input list is
    /// never modified. Null cues are treated as empty, and a null or unavailable snapshot, or one
    /// without hints, just returns the sorted copy.
    /// </summary>
    public static IReadOnlyList<NarrationCue> MergeCues(
        IReadOnlyList<NarrationCue>? cues,
        HookNlrsContractSnapshot snapshot,
        double totalDurationSeconds)
    {
        var merged = (cues ?? Array.Empty<NarrationCue>()).ToList();
        if (snapshot is null || !snapshot.IsAvailable || snapshot.EventHints.Count == 0)
        {
            return merged
                .OrderBy(x => x.StartSeconds)
                .ThenByDescending(x => x.ImportanceScore)
                .ToList();
        }

        foreach (var hint in snapshot.EventHints)
        {
            // A read-only snapshot still contributes its non-synthetic hints; only synthetic ones
            // are skipped.
            if (HookNlrsAuthorityGate.ShouldStayReadOnly(snapshot) && hint.IsSynthetic)
                continue;

            // Light flicker is split by position. For a 20 s video, a flicker starting at 10.4 s
            // or later becomes a payoff marker, and an earlier one becomes a curiosity gap.
            var semanticType = hint.Kind switch
            {
                HookNlrsEventKind.PayoffHandoff => CueSemanticType.PayoffMarker,
                HookNlrsEventKind.DoorWindowOpen => CueSemanticType.RevealMarker,
                HookNlrsEventKind.LightFlicker => hint.StartSeconds >= totalDurationSeconds * 0.52
                    ? CueSemanticType.PayoffMarker
                    : CueSemanticType.CuriosityGap,
                HookNlrsEventKind.StepOrLean => CueSemanticType.Escalation,
                HookNlrsEventKind.EyeBlink => CueSemanticType.Escalation,
                HookNlrsEventKind.SmileEmerge => CueSemanticType.Escalation,
                HookNlrsEventKind.ThresholdPressure => CueSemanticType.CuriosityGap,
                _ => CueSemanticType.Unknown
            };

            if (semanticType == CueSemanticType.Unknown)
                continue;

            // A hint counts as already covered when a cue of the same semantic type starts within
            // 0.45 s and ends within 0.75 s of it. Cues added by this loop also take part in later
            // checks.
            var exists = merged.Any(x =>
                x.SemanticType == semanticType &&
                Math.Abs(x.StartSeconds - hint.StartSeconds) <= 0.45d &&
                Math.Abs(x.EndSeconds - hint.EndSeconds) <= 0.75d);
            if (exists)
                continue;

            // The start is kept at least 0.05 s before the end of the video. The end is at least
            // 0.2 s after the hint start. Importance maps 0..1 onto 0.5..0.95 with a floor of
            // 0.52, so a hint at 0.9 becomes 0.905 and one at 0 becomes 0.52.
            merged.Add(new NarrationCue
            {
                Text = hint.SourceText,
                StartSeconds = Clamp(hint.StartSeconds, 0d, Math.Max(0d, totalDurationSeconds - 0.05d)),
                EndSeconds = Clamp(Math.Max(hint.EndSeconds, hint.StartSeconds + 0.2d), 0d, totalDurationSeconds),
                SemanticType = semanticType,
                ImportanceScore = Clamp(0.5d + (hint.Importance * 0.45d), 0.52d, 1.0d)
            });
        }

        return merged
            .OrderBy(x => x.StartSeconds)
            .ThenByDescending(x => x.ImportanceScore)
            .ToList();
    }

    /// <summary>
    /// Derives four preference flags from the lowercased filmic summaries, and each flag can force
    /// stronger protection flags. It does nothing unless a filmic contract is present.
    /// </summary>
    private static void ApplyFilmicContractInterpretation(
        HookNlrsContractSnapshot snapshot,
        HookPlan applied,
        double totalDurationSeconds)
    {
        if (snapshot is null || applied is null || !snapshot.FilmicContractAvailable)
            return;

        var focus = snapshot.FilmicFocusGuidanceSummary.ToLowerInvariant();
        var reveal = snapshot.FilmicRevealPolicySummary.ToLowerInvariant();
        var relation = snapshot.FilmicRelationSummary.ToLowerInvariant();
        var visibility = snapshot.FilmicVisibilitySummary.ToLowerInvariant();
        var strategy = snapshot.FilmicHookStrategy.ToLowerInvariant();
        var ownership = snapshot.FilmicRevealOwnershipSummary.ToLowerInvariant();

        // Any protected or late-reveal zone count, or the words "late sequence" or "protected" in
        // the reveal policy, marks the late reveal as protected.
        snapshot.ProtectLateRevealFromHook = snapshot.FilmicProtectedZoneCount > 0 ||
                                            snapshot.FilmicLateRevealZoneCount > 0 ||
                                            reveal.Contains("late sequence") ||
                                            reveal.Contains("protected");
        snapshot.RequireReadableFinalLock = ownership.Contains("payoffnode") ||
                                           relation.Contains("payoffignition") ||
                                           visibility.Contains("unrestricted");
        snapshot.PreferThresholdGuidance = focus.Contains("threshold") ||
                                          strategy.Contains("threshold tension") ||
                                          strategy.Contains("corridor pull");
        snapshot.PreferReflectionCrosscheck = focus.Contains("reflection") ||
                                             strategy.Contains("reflection mismatch");

        if (snapshot.ProtectLateRevealFromHook)
        {
            snapshot.ProtectPayoffAggressively = true;
            snapshot.RequireMonotonicReveal = true;
            snapshot.EarlyRevealRisk = true;
        }
        if (snapshot.RequireReadableFinalLock)
        {
            snapshot.RequirePrePayoffIgnition = true;
        }
        if (snapshot.PreferThresholdGuidance)
        {
            snapshot.ForbidGenericLeakForDoor = true;
        }
        if (snapshot.PreferReflectionCrosscheck)
        {
            snapshot.ForbidPrimaryReflectionBias = true;
        }
        // Confidence can only rise here, to 96% of the filmic score. For example, a filmic score
        // of 0.8 lifts a confidence of 0.6 to 0.768, but leaves 0.9 unchanged.
        if (snapshot.FilmicConfidenceScore > 0d)
        {
            snapshot.ConfidenceScore = Math.Max(snapshot.ConfidenceScore, snapshot.FilmicConfidenceScore * 0.96d);
        }
    }

    /// <summary>
    /// Adds hints in three passes: keyword hints from each narrative segment, synthetic hints
    /// chosen by theme or strategy family, and a payoff handoff anchored on Beat3. AddHint's 0.3 s
    /// duplicate rule means an earlier pass wins over a later one of the same kind at nearly the
    /// same time.
    /// </summary>
    private static void BuildEventHints(
        HookNlrsContractSnapshot snapshot,
        HookPlan applied,
        double totalDurationSeconds,
        bool oceanThreat,
        bool allowSyntheticHints)
    {
        // A null segment list is treated as empty. One segment can produce several hints of
        // different kinds.
        foreach (var segment in applied.NarrativeSegments ?? new List<HookNarrativeSegment>())
        {
            var lower = (segment.Text ?? string.Empty).ToLowerInvariant();
            // Ratios are scaled to seconds, and the end is kept at least 0.35 s past the start
            // before clamping. For example, ratios 0.1 to 0.12 on a 20 s video give 2.0 to 2.4 s,
            // not 2.0 to 2.4 from the ratios alone but 2.0 to max(2.35, 2.4) = 2.4.
            var start = Clamp(segment.StartRatio * totalDurationSeconds, 0d, totalDurationSeconds);
            var end = Clamp(Math.Max(start + 0.35d, segment.EndRatio * totalDurationSeconds), 0d, totalDurationSeconds);
            // A relative weight of 1 gives an importance of 0.74, and a weight of 0 gives 0.52.
            // The result stays within 0.35 to 0.96.
            var importance = Clamp(0.52d + (segment.RelativeWeight * 0.22d), 0.35d, 0.96d);

            if (ContainsAny(lower, "light", "lights", "lamp", "lamps", "flicker", "flickered", "flashing"))
            {
                AddHint(snapshot, HookNlrsEventKind.LightFlicker, StoryZoneType.Reveal, segment.Text, start, end, importance, false,
                    "Hook V2 narrative segment implies light-driven reveal.");
            }
            // For ocean-threat stories, approach, aperture, blink and smile keywords are ignored,
            // so segment hints stay on pressure beats. Tokens match as substrings, so "open" also
            // matches "opened".
            if (!oceanThreat && ContainsAny(lower, "closer", "nearer", "approach", "approached", "step", "lean", "behind her", "behind him"))
            {
                AddHint(snapshot, HookNlrsEventKind.StepOrLean, StoryZoneType.Reveal, segment.Text, start, end, importance * 0.92d, true,
                    "Hook V2 narrative segment implies local approach pressure.");
            }
            if (!oceanThreat && ContainsAny(lower, "door", "window", "opened", "open", "handle", "entry", "threshold"))
            {
                AddHint(snapshot, HookNlrsEventKind.DoorWindowOpen, StoryZoneType.Reveal, segment.Text, start, end, importance, false,
                    "Hook V2 narrative segment implies aperture / reveal event.");
            }
            if (!oceanThreat && ContainsAny(lower, "blink", "blinked"))
            {
                AddHint(snapshot, HookNlrsEventKind.EyeBlink, StoryZoneType.Reveal, segment.Text, start, end, importance * 0.88d, false,
                    "Hook V2 narrative segment implies eye event.");
            }
            if (!oceanThreat && ContainsAny(lower, "smile", "grin", "smirk"))
            {
                AddHint(snapshot, HookNlrsEventKind.SmileEmerge, StoryZoneType.Reveal, segment.Text, start, end, importance * 0.88d, false,
                    "Hook V2 narrative segment implies face-emotion event.");
            }
            // Fire words in the first 18% of the video produce a Hook-zone pressure hint, and
            // later ones a Reveal-zone hint. Creature words are shifted 0.08 s later, so the two
            // are not collapsed by AddHint's 0.3 s duplicate check only when their starts differ
            // enough.
            if (snapshot.InfernalTransformationTheme)
            {
                if (ContainsAny(lower, "fire", "flame", "burn", "ignite", "embers", "melted"))
                {
                    AddHint(snapshot, HookNlrsEventKind.ThresholdPressure,
                        start <= totalDurationSeconds * 0.18d ? StoryZoneType.Hook : StoryZoneType.Reveal,
                        segment.Text, start, end, importance + 0.12d, false,
                        "Infernal truth demands a readable ignition pressure beat.");
                }
                if (ContainsAny(lower, "monster", "creature", "demon", "horn", "vein", "crack", "mutation", "transformation"))
                {
                    AddHint(snapshot, HookNlrsEventKind.ThresholdPressure, StoryZoneType.Reveal,
                        segment.Text, Math.Max(0d, start + 0.08d), end, importance + 0.1d, false,
                        "Infernal truth demands visible creature-corruption escalation.");
                }
            }
            if (oceanThreat)
            {
                // Both keyword lists must match, but impact words such as "hit" or "hull" appear
                // in both lists, so they satisfy the test alone. Sea words like "ocean" also need
                // a depth word like "below".
                if (ContainsAny(lower, "hit", "hull", "flinch", "flinched", "slammed", "buckled", "impact", "ocean", "sea", "water", "surface") &&
                    ContainsAny(lower, "hit", "hull", "flinch", "flinched", "slammed", "buckled", "impact", "beneath", "below", "under"))
                {
                    AddHint(snapshot, HookNlrsEventKind.ThresholdPressure, StoryZoneType.Hook, segment.Text, Math.Max(0d, start - 0.08d), end, importance + 0.16d, false,
                        "Ocean threat demands an immediate hull-impact / pressure hook.");
                }
                if (ContainsAny(lower, "beneath", "below", "under", "fins", "spines", "shadow", "mass", "teeth", "monster", "creature"))
                {
                    AddHint(snapshot, HookNlrsEventKind.ThresholdPressure, StoryZoneType.Reveal, segment.Text, Math.Max(0d, start + 0.1d), end, importance + 0.08d, false,
                        "Ocean threat reveal should escalate as a rising abyssal mass, not a local face action.");
                }
            }
        }

        // This is Beat2 when the plan sets it, otherwise a fallback around 62% of the video. It is
        // shared by the filmic and strategy-family synthetic hints.
        var safeRevealStart = ResolveSafeRevealStart(applied, totalDurationSeconds);
        // Filmic synthetic hints are added only when no primary hint of the same kind exists yet.
        if (snapshot.FilmicContractAvailable && allowSyntheticHints)
        {
            if (snapshot.PreferThresholdGuidance &&
                snapshot.FindPrimary(HookNlrsEventKind.ThresholdPressure) is null)
            {
                AddHint(snapshot, HookNlrsEventKind.ThresholdPressure, StoryZoneType.Hook,
                    "Synthetic threshold-pressure cue from filmic focus guidance.",
                    Math.Max(0.04d, safeRevealStart - 0.35d),
                    Math.Min(totalDurationSeconds, safeRevealStart + 0.45d),
                    0.86d, false,
                    "Filmic threshold guidance requires an earlier threshold tension handoff.",
                    true);
            }
            if (snapshot.PreferReflectionCrosscheck &&
                snapshot.FindPrimary(HookNlrsEventKind.LightFlicker) is null)
            {
                AddHint(snapshot, HookNlrsEventKind.LightFlicker, StoryZoneType.Reveal,
                    "Synthetic reflection instability cue from filmic guidance.",
                    safeRevealStart,
                    Math.Min(totalDurationSeconds, safeRevealStart + 1.6d),
                    0.78d, false,
                    "Reflection cross-check guidance benefits from a controlled instability cue.",
                    true);
            }
        }

        // The infernal, ocean and general branches are exclusive, and infernal is checked first. A
        // story that kept both themes, because its ocean score was 0.8 or more, gets only the
        // infernal cues here.
        if (snapshot.InfernalTransformationTheme && allowSyntheticHints)
        {
            if (snapshot.FindPrimary(HookNlrsEventKind.ThresholdPressure) is null)
            {
                AddHint(snapshot, HookNlrsEventKind.ThresholdPressure, StoryZoneType.Hook,
                    "Synthetic infernal ignition cue.",
                    0.05d,
                    Math.Min(totalDurationSeconds, Math.Max(1.25d, totalDurationSeconds * 0.16d)),
                    0.9d, false,
                    "Infernal-transformation stories require an immediate readable ignition beat.",
                    true);
            }
            // This build cue is added whether or not an ignition hint exists. For a 10 s video it
            // spans 3.2 to 7.2 s.
            AddHint(snapshot, HookNlrsEventKind.ThresholdPressure, StoryZoneType.Reveal,
                "Synthetic infernal build cue.",
                Math.Max(totalDurationSeconds * 0.32d, 1.6d),
                Math.Min(totalDurationSeconds, Math.Max(totalDurationSeconds * 0.72d, 3.8d)),
                0.84d, false,
                "Image B should escalate as visible corruption pressure instead of flattening into a static hold.",
                true);
        }
        else if (oceanThreat && allowSyntheticHints)
        {
            if (snapshot.FindPrimary(HookNlrsEventKind.ThresholdPressure) is null)
            {
                // For 20 s this gives 3.2 s. For 4 s the raw 0.64 s is raised to the 0.85 s floor.
                var hookEnd = Clamp(totalDurationSeconds * 0.16d, 0.85d, Math.Max(1.1d, totalDurationSeconds * 0.22d));
                AddHint(snapshot, HookNlrsEventKind.ThresholdPressure, StoryZoneType.Hook,
                    "Synthetic ocean-impact hook cue.",
                    0.05d,
                    hookEnd,
                    0.9d, false,
                    "Ocean-threat stories require a decisive pressure hook at the start.",
                    true);
            }
        }
        else if (allowSyntheticHints)
        {
            if (snapshot.FindPrimary(HookNlrsEventKind.LightFlicker) is null &&
                string.Equals(snapshot.StrategyFamilyLabel, "ThresholdLightTension", StringComparison.OrdinalIgnoreCase))
            {
                AddHint(snapshot, HookNlrsEventKind.LightFlicker, StoryZoneType.Reveal,
                    "Synthetic light-flicker cue from Hook V2 strategy.",
                    safeRevealStart,
                    Math.Min(totalDurationSeconds, safeRevealStart + 3.2d),
                    0.88d, false,
                    "ThresholdLightTension implies a sustained light event.",
                    true);
            }
            if (snapshot.FindPrimary(HookNlrsEventKind.DoorWindowOpen) is null &&
                string.Equals(snapshot.StrategyFamilyLabel, "DoorRevealSuspense", StringComparison.OrdinalIgnoreCase))
            {
                AddHint(snapshot, HookNlrsEventKind.DoorWindowOpen, StoryZoneType.Reveal,
                    "Synthetic door/window cue from Hook V2 strategy.",
                    safeRevealStart,
                    Math.Min(totalDurationSeconds, safeRevealStart + 2.8d),
                    0.86d, false,
                    "DoorRevealSuspense implies aperture-driven reveal timing.",
                    true);
            }
            if (snapshot.FindPrimary(HookNlrsEventKind.StepOrLean) is null &&
                (string.Equals(snapshot.StrategyFamilyLabel, "PredatorApproach", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(snapshot.StrategyFamilyLabel, "PresenceBehindSubject", StringComparison.OrdinalIgnoreCase)))
            {
                // The approach cue starts 0.25 s after the safe reveal start and lasts at least
                // 1.6 s, or until 0.4 s before Beat3 if that is later. It is capped at the video
                // end.
                var start = ResolveSafeRevealStart(applied, totalDurationSeconds) + 0.25d;
                var end = Math.Min(Math.Max(start + 1.6d, applied.Beat3Seconds - 0.4d), totalDurationSeconds);
                AddHint(snapshot, HookNlrsEventKind.StepOrLean, StoryZoneType.Reveal,
                    "Synthetic approach cue from Hook V2 strategy.",
                    start, end, 0.84d, true,
                    "Approach-family Hook V2 strategies imply local pressure / nearing.",
                    true);
            }
        }

        // Beat3 is treated as unset at 0.1 s or less. Then, for a 20 s video, the anchor is
        // max(15.6, 18.85) = 18.85 s, and the handoff spans 18.3 to 19.2 s.
        var payoffAnchor = applied.Beat3Seconds > 0.1d
            ? applied.Beat3Seconds
            : Math.Max(totalDurationSeconds * 0.78d, totalDurationSeconds - 1.15d);
        AddHint(snapshot, HookNlrsEventKind.PayoffHandoff, StoryZoneType.Payoff,
            "Hook V2 payoff handoff.",
            Math.Max(0d, payoffAnchor - 0.55d),
            Math.Min(totalDurationSeconds, payoffAnchor + 0.35d),
            0.94d, false,
            "Beat3 remains the NLRS payoff handoff anchor.");
        // With a readable final lock, the payoff window starts 0.12 s earlier and lasts at least
        // 0.9 s. The 18.3 to 19.2 s example becomes 18.18 to 19.2 s, and 0.94 importance rises to
        // 1.0.
        if (snapshot.RequireReadableFinalLock)
        {
            var payoffHint = snapshot.FindPrimary(HookNlrsEventKind.PayoffHandoff);
            if (payoffHint is not null)
            {
                payoffHint.StartSeconds = Math.Max(0d, payoffHint.StartSeconds - 0.12d);
                payoffHint.EndSeconds = Math.Min(totalDurationSeconds, Math.Max(payoffHint.EndSeconds, payoffHint.StartSeconds + 0.9d));
                payoffHint.Importance = Clamp(payoffHint.Importance + 0.06d, 0d, 1d);
            }
        }
    }

    /// <summary>
    /// Applies only to available snapshots with a hook authority lock. It forces both downstream
    /// prohibitions, strips every synthetic hint, and keeps the remaining hints in start-time
    /// order.
    /// </summary>
    private static void EnforceHookOwnedHints(
        HookNlrsContractSnapshot snapshot,
        double totalDurationSeconds)
    {
        if (snapshot is null || !snapshot.IsAvailable || !snapshot.HookAuthorityLocked)
            return;

        snapshot.ForbidDownstreamFallback = true;
        snapshot.ForbidDownstreamReinterpretation = true;

        // The retained hints are copied into a list first, because the loop below clears the same
        // collection they were read from.
        var retained = snapshot.EventHints
            .Where(x => !x.IsSynthetic)
            .OrderBy(x => x.StartSeconds)
            .ToList();
        snapshot.EventHints.Clear();
        foreach (var hint in retained)
            snapshot.EventHints.Add(hint);

        // When none of the four primary action kinds survived pruning, a single authority-owned
        // hint replaces them.
        var primary = snapshot.FindPrimary(
            HookNlrsEventKind.ThresholdPressure,
            HookNlrsEventKind.LightFlicker,
            HookNlrsEventKind.DoorWindowOpen,
            HookNlrsEventKind.StepOrLean);
        if (primary is null)
            AddAuthorityOwnedPrimaryHint(snapshot, totalDurationSeconds);
    }

    /// <summary>
    /// Builds one non-synthetic hint from the authority family. It is timed from the snapshot's
    /// hook or mid-escalation windows when those are set, and from fixed fractions of the duration
    /// otherwise.
    /// </summary>
    private static void AddAuthorityOwnedPrimaryHint(
        HookNlrsContractSnapshot snapshot,
        double totalDurationSeconds)
    {
        // Falls back to the strategy label when no authority family was selected.
        var family = string.IsNullOrWhiteSpace(snapshot.HookAuthoritySelectedFamily)
            ? snapshot.StrategyFamilyLabel
            : snapshot.HookAuthoritySelectedFamily;
        var kind = ResolveAuthorityPrimaryEvent(snapshot, family);
        // Only a ThresholdPressure hint under the immediate-impact requirement goes into the Hook
        // zone; every other case goes into Reveal.
        var zone = kind == HookNlrsEventKind.ThresholdPressure && snapshot.RequireImmediateHookImpact
            ? StoryZoneType.Hook
            : StoryZoneType.Reveal;
        double start;
        double end;
        // A window value counts only when it is positive, and its end counts only when it lies
        // after the chosen start. For a 10 s video with no windows set, the Hook fallback is 0.05
        // to 1.6 s.
        if (zone == StoryZoneType.Hook)
        {
            start = snapshot.HookImpactStartSeconds > 0d
                ? snapshot.HookImpactStartSeconds
                : 0.05d;
            end = snapshot.HookImpactEndSeconds > start
                ? snapshot.HookImpactEndSeconds
                : Math.Min(totalDurationSeconds, Math.Max(start + 0.55d, totalDurationSeconds * 0.16d));
        }
        else
        {
            // For a 10 s video with no mid window set, the Reveal fallback starts at 3.4 s and
            // ends at max(4.2, 7.2) = 7.2 s.
            start = snapshot.MidEscalation1StartSeconds > 0d
                ? snapshot.MidEscalation1StartSeconds
                : Clamp(totalDurationSeconds * 0.34d, 0.6d, Math.Max(0.95d, totalDurationSeconds - 1.4d));
            end = snapshot.MidEscalation1EndSeconds > start
                ? snapshot.MidEscalation1EndSeconds
                : Math.Min(totalDurationSeconds, Math.Max(start + 0.8d, totalDurationSeconds * 0.72d));
        }

        AddHint(snapshot, kind, zone,
            "Hook-owned execution bridge from " + family + ".",
            start,
            end,
            0.88d,
            kind == HookNlrsEventKind.StepOrLean,
            "Authority lock exported " + family + " as an NLRS execution hint without downstream reinterpretation.");
    }

    /// <summary>
    /// Either theme forces ThresholdPressure. Otherwise the family string is matched exactly and
    /// case-sensitively, and unknown families also map to ThresholdPressure.
    /// </summary>
    private static HookNlrsEventKind ResolveAuthorityPrimaryEvent(
        HookNlrsContractSnapshot snapshot,
        string family)
    {
        if (snapshot.InfernalTransformationTheme || snapshot.OceanThreatTheme)
            return HookNlrsEventKind.ThresholdPressure;

        return family switch
        {
            "ThresholdLightTension" => HookNlrsEventKind.LightFlicker,
            "DoorRevealSuspense" => HookNlrsEventKind.DoorWindowOpen,
            "PredatorApproach" => HookNlrsEventKind.StepOrLean,
            "PresenceBehindSubject" => HookNlrsEventKind.StepOrLean,
            "ReflectionMismatch" => HookNlrsEventKind.LightFlicker,
            _ => HookNlrsEventKind.ThresholdPressure
        };
    }

    /// <summary>
    /// Scores distinct keyword presence in three capped groups plus a 0.10 bonus for two fire words
    /// with a creature word. For example, fire, flame, burn and demon with smoke give 0.30 + 0.08 +
    /// 0.03 + 0.10 = 0.51, which is below the 0.62 theme threshold.
    /// </summary>
    private static double ScoreInfernalTransformation(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0d;

        var fireHits = CountHits(text, "fire", "flame", "inferno", "ember", "embers", "ignite", "burn", "molten", "hell");
        var creatureHits = CountHits(text, "monster", "creature", "demon", "horn", "vein", "crack", "mutation", "corruption", "beast");
        var secondaryHits = CountHits(text, "smoke", "ash", "battlefield", "armor", "steel", "melted");

        // Each group saturates on its own: six fire tokens reach 0.54, five creature tokens are
        // capped at 0.34, and four secondary tokens reach 0.12. With the bonus, the raw maximum of
        // 1.10 is clamped to 1.
        var score = Math.Min(0.54d, fireHits * 0.10d) +
                    Math.Min(0.34d, creatureHits * 0.08d) +
                    Math.Min(0.12d, secondaryHits * 0.03d);
        if (fireHits >= 2 && creatureHits >= 1)
            score += 0.10d;

        return Clamp(score, 0d, 1d);
    }

    /// <summary>
    /// Counts how many tokens occur, not how many times each occurs. Overlapping tokens both count,
    /// so text containing "embers" scores hits for both "ember" and "embers".
    /// </summary>
    private static int CountHits(string text, params string[] tokens)
    {
        if (string.IsNullOrWhiteSpace(text) || tokens is null)
            return 0;

        var count = 0;
        foreach (var token in tokens)
        {
            if (string.IsNullOrWhiteSpace(token))
                continue;
            if (text.Contains(token, StringComparison.OrdinalIgnoreCase))
                count++;
        }
        return count;
    }

    /// <summary>
    /// A Beat2 above 0.1 s wins. Otherwise the start is 62% of the duration, kept between 1.6 s and
    /// 1.2 s before the end. For 10 s that is 6.2 s, and for 2 s the 1.24 s result is raised to 1.6
    /// s.
    /// </summary>
    private static double ResolveSafeRevealStart(HookPlan plan, double totalDurationSeconds)
    {
        if (plan.Beat2Seconds > 0.1d)
            return plan.Beat2Seconds;
        return Clamp(totalDurationSeconds * 0.62d, 1.6d, Math.Max(2.1d, totalDurationSeconds - 1.2d));
    }

    /// <summary>
    /// Computes hook, two mid-escalation and pre-payoff windows from Beat2 and Beat3, or from
    /// duration-based fallbacks, stores them on the snapshot, and adds ocean support hints. It
    /// needs the ocean theme and a duration over 0.25 s.
    /// </summary>
    private static void PopulateOceanThreatWindows(
        HookNlrsContractSnapshot snapshot,
        HookPlan applied,
        double totalDurationSeconds)
    {
        if (snapshot is null || !snapshot.OceanThreatTheme || totalDurationSeconds <= 0.25d)
            return;

        // For a 30 s video without beats, beat2 is 8.4 s. Beat3 is then clamp(25.2, 16.2, 28.5) =
        // 25.2 s. The plan's Beat3 is used only when it lies more than 0.8 s after beat2.
        var beat2 = applied.Beat2Seconds > 0.1d
            ? applied.Beat2Seconds
            : Clamp(totalDurationSeconds * 0.28d, 2.4d, totalDurationSeconds * 0.38d);
        var beat3 = applied.Beat3Seconds > beat2 + 0.8d
            ? applied.Beat3Seconds
            : Clamp(totalDurationSeconds * 0.84d, beat2 + Math.Max(5.4d, totalDurationSeconds * 0.26d), totalDurationSeconds - Math.Max(0.95d, totalDurationSeconds * 0.05d));
        // This guarantees at least 1.8 s between beat2 and beat3, even when the clamp above
        // collapses.
        beat3 = Math.Max(beat3, beat2 + 1.8d);

        var hookStart = 0.05d;
        // The hook window ends between 1.1 and 1.8 s and at least 0.55 s before beat2, with a
        // floor of 0.75 s. In the 30 s example it ends at 1.8 s.
        var hookEnd = Math.Min(1.8d, Math.Max(1.1d, totalDurationSeconds * 0.09d));
        hookEnd = Math.Min(hookEnd, Math.Max(0.75d, beat2 - 0.55d));
        var preLeadIn = Math.Max(1.1d, totalDurationSeconds * 0.055d);
        // The pre-payoff lead-in starts at least 2.4 s after beat2 and at least 0.45 s before
        // beat3. In the 30 s example it spans 23.55 to 25.02 s, and its end always stays at least
        // 0.12 s before beat3.
        var prePayoffStart = Clamp(beat3 - preLeadIn, beat2 + 2.4d, beat3 - 0.45d);
        var prePayoffEnd = Math.Max(prePayoffStart + 0.3d, beat3 - 0.18d);
        prePayoffEnd = Math.Min(prePayoffEnd, beat3 - 0.12d);

        // The mid band runs from after both beat2 and the hook to 0.2 s before the pre-payoff. In
        // the 30 s example that is 8.8 to 23.35 s, a span of 14.55 s.
        var safeMidStart = Math.Max(beat2 + 0.4d, hookEnd + 0.7d);
        var safeMidEnd = Math.Max(safeMidStart + 1.1d, prePayoffStart - 0.2d);
        var midSpan = Math.Max(1.2d, safeMidEnd - safeMidStart);
        var mid1Start = safeMidStart;
        // The first escalation takes about 34% of the span and the second about 30%, 0.18 s later.
        // In the 30 s example they are roughly 8.8 to 13.75 s and 13.93 to 18.29 s.
        var mid1End = Clamp(mid1Start + (midSpan * 0.34d), mid1Start + 0.55d, safeMidEnd - 0.55d);
        var mid2Start = Clamp(mid1End + 0.18d, mid1End + 0.18d, safeMidEnd - 0.45d);
        var mid2End = Clamp(mid2Start + (midSpan * 0.30d), mid2Start + 0.55d, safeMidEnd);

        snapshot.HookImpactStartSeconds = hookStart;
        snapshot.HookImpactEndSeconds = hookEnd;
        snapshot.MidEscalation1StartSeconds = mid1Start;
        snapshot.MidEscalation1EndSeconds = mid1End;
        snapshot.MidEscalation2StartSeconds = mid2Start;
        snapshot.MidEscalation2EndSeconds = mid2End;
        snapshot.PrePayoffStartSeconds = prePayoffStart;
        snapshot.PrePayoffEndSeconds = prePayoffEnd;

        AddOceanThreatSupportHints(snapshot, beat2, beat3);
    }

    /// <summary>
    /// Fills gaps left by the segment pass: an opening pressure hook, two mid-escalation reveal
    /// cues, and a payoff handoff. Each is added only when the corresponding hint is missing.
    /// </summary>
    private static void AddOceanThreatSupportHints(
        HookNlrsContractSnapshot snapshot,
        double beat2,
        double beat3)
    {
        if (snapshot.FindPrimary(HookNlrsEventKind.ThresholdPressure) is null)
        {
            AddHint(snapshot, HookNlrsEventKind.ThresholdPressure, StoryZoneType.Hook,
                "Synthetic ocean pressure hook.",
                snapshot.HookImpactStartSeconds,
                snapshot.HookImpactEndSeconds,
                0.94d, false,
                "Ocean-threat stories require a visible hull-impact opener.",
                true);
        }

        // The two mid cues are added together, and only if no Reveal-zone pressure hint starts by
        // the end of the second window plus 0.2 s.
        if (!snapshot.EventHints.Any(x => x.Kind == HookNlrsEventKind.ThresholdPressure &&
                                          x.PreferredZone == StoryZoneType.Reveal &&
                                          x.StartSeconds <= snapshot.MidEscalation2EndSeconds + 0.2d))
        {
            AddHint(snapshot, HookNlrsEventKind.ThresholdPressure, StoryZoneType.Reveal,
                "Synthetic abyssal rise cue.",
                snapshot.MidEscalation1StartSeconds,
                snapshot.MidEscalation1EndSeconds,
                0.82d, false,
                "Image B should escalate in readable threat steps instead of staying visually flat.",
                true);
            AddHint(snapshot, HookNlrsEventKind.ThresholdPressure, StoryZoneType.Reveal,
                "Synthetic creature-readability cue.",
                snapshot.MidEscalation2StartSeconds,
                snapshot.MidEscalation2EndSeconds,
                0.86d, false,
                "The middle phase should expose more creature evidence before the final surface payoff.",
                true);
        }

        if (snapshot.FindPrimary(HookNlrsEventKind.PayoffHandoff) is null)
        {
            AddHint(snapshot, HookNlrsEventKind.PayoffHandoff, StoryZoneType.Payoff,
                "Synthetic ocean payoff handoff.",
                Math.Max(snapshot.PrePayoffEndSeconds, beat3 - 0.45d),
                beat3,
                0.92d, false,
                "Ocean-threat stories need a brief ignition window before the final payoff takes ownership.",
                true);
        }
    }

    /// <summary>
    /// Adds a hint unless one of the same kind starts within 0.3 s of it, whatever its zone or
    /// synthetic status. So the first hint added at a given time wins.
    /// </summary>
    private static void AddHint(
        HookNlrsContractSnapshot snapshot,
        HookNlrsEventKind kind,
        StoryZoneType zone,
        string sourceText,
        double start,
        double end,
        double importance,
        bool coupled,
        string reason,
        bool synthetic = false)
    {
        // Only the start time is compared, so hints with very different ends still count as
        // duplicates.
        var duplicate = snapshot.EventHints.Any(x =>
            x.Kind == kind && Math.Abs(x.StartSeconds - start) <= 0.3d);
        if (duplicate)
            return;

        // The end is kept 0.2 s past the start, and importance is clamped to 0.2..1, so boosted
        // values such as 0.96 + 0.16 become 1.
        snapshot.EventHints.Add(new HookNlrsEventHint
        {
            Kind = kind,
            PreferredZone = zone,
            SourceText = sourceText ?? string.Empty,
            StartSeconds = start,
            EndSeconds = Math.Max(end, start + 0.2d),
            Importance = Clamp(importance, 0.2d, 1d),
            IsCoupled = coupled,
            IsSynthetic = synthetic,
            Reason = reason ?? string.Empty
        });
    }

    /// <summary>
    /// Matching is by case-insensitive substring and stops at the first token found. Null or
    /// whitespace text returns false.
    /// </summary>
    private static bool ContainsAny(string text, params string[] tokens)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;
        foreach (var token in tokens)
        {
            if (text.Contains(token, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// When the bounds are inverted, max is raised to min, so the result is min rather than
    /// Math.Clamp throwing. Several fallback formulas in this class rely on that when the duration
    /// is short.
    /// </summary>
    private static double Clamp(double value, double min, double max)
    {
        if (max < min)
            max = min;
        return Math.Clamp(value, min, max);
    }
}
