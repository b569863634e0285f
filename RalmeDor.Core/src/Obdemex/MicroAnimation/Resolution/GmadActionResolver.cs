/*
 * Turns a cue extraction into one resolved GMAD action with an optional support action. Resolve
 * checks the settings, the narration and any forced family first. It then hands off to the
 * authority path when a Hook directive locks a primary family; otherwise it ranks per-family
 * candidates built by BuildCandidates. Both paths consult GmadConflictMatrix for family pairing,
 * the unforced path also for zone legality, and the authority path also runs
 * GmadDeliveryTruthGate. Every result carries a Status and a ResolutionReason text, and the matrix
 * holds no data, so repeated calls do not affect each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.MicroAnimation;
using RalmeDor.Core.Obdemex.MicroAnimation.CueExtraction;

namespace RalmeDor.Core.Obdemex.MicroAnimation.Resolution
{
    public sealed class GmadActionResolver
    {
        /// <summary>
        /// The only per-instance state; GmadConflictMatrix has no fields, so it acts purely as a
        /// rule lookup.
        /// </summary>
        private readonly GmadConflictMatrix _conflicts = new();

        /// <summary>
        /// Checks run in a fixed precedence: disabled, no narration, forced family, authority lock,
        /// no cues, no candidates, zone suppression, then selection. A forced family therefore
        /// overrides an authority lock, and both bypass the empty-cue check.
        /// </summary>
        public GmadResolvedAction Resolve(
            GmadExtractionResult extraction,
            GmadCardSettings? settings = null,
            GmadAuthorityDirective? authority = null)
        {
            // Null settings fall back to defaults; this only reassigns the local parameter.
            settings ??= GmadCardSettings.CreateDefaults();

            if (!settings.Enabled)
            {
                return new GmadResolvedAction
                {
                    Status = GmadPlanStatus.Disabled,
                    ResolutionReason = "GMAD is disabled for this card."
                };
            }

            // A null extraction also lands here, because the null-conditional yields null text.
            if (string.IsNullOrWhiteSpace(extraction?.FullNarrationText))
            {
                return new GmadResolvedAction
                {
                    Status = GmadPlanStatus.NoNarration,
                    ResolutionReason = "No narration text is available for GMAD resolution."
                };
            }

            extraction ??= new GmadExtractionResult();
            if (settings.ForcedFamily != GmadActionFamily.None)
            {
                return ResolveForced(extraction, settings);
            }

            // Needs both the lock flag and a primary family; a lock without a primary family falls
            // through to normal scoring.
            if (authority?.HookAuthorityLocked == true && authority.HasPrimaryFamily)
            {
                return ResolveAuthorityLocked(extraction, settings, authority);
            }

            if (extraction.Cues.Count == 0)
            {
                return new GmadResolvedAction
                {
                    Status = GmadPlanStatus.NoCue,
                    ResolutionReason = "Narration has no direct GMAD trigger, so the system stays conservative."
                };
            }

            // Candidates come back sorted by score descending, so index 0 is the strongest family.
            var candidates = BuildCandidates(extraction);
            if (candidates.Count == 0)
            {
                return new GmadResolvedAction
                {
                    Status = GmadPlanStatus.NoCue,
                    ResolutionReason = "Cue extraction succeeded, but no safe GMAD action candidate survived scoring."
                };
            }

            var primary = candidates[0];
            // The thresholds apply to the aggregated candidate score, which can exceed 1: below
            // 0.78 is conservative, below 0.98 restrained, and 0.98 or more strong. A single cue
            // at 0.7 with no bonuses gives 0.84, which is restrained but not conservative.
            var conservative = primary.Score < 0.78;
            var restrained = primary.Score < 0.98;
            // Only the top candidate is checked. A blocked primary suppresses the whole result
            // rather than moving on to the next candidate, and the result still reports the
            // family, cue and score.
            if (!_conflicts.CanRunInZone(primary.Family, primary.Zone))
            {
                return new GmadResolvedAction
                {
                    Status = GmadPlanStatus.Suppressed,
                    PrimaryFamily = primary.Family,
                    PrimaryCue = primary.AnchorCue,
                    Zone = primary.Zone,
                    PrimaryScore = primary.Score,
                    ResolutionReason = $"Family '{primary.Family}' is not safe in zone '{primary.Zone}'.",
                    BlockedReasons =
                    {
                        "Timing law rejected this family for the resolved narration zone."
                    }
                };
            }

            // Conservative downgrades the status to AmbientOnly only when PreferUnderAnimation is
            // on; otherwise a low-confidence primary is still Selected. Because conservative
            // implies restrained, its reason text then reads as restrained.
            var result = new GmadResolvedAction
            {
                Status = conservative && settings.PreferUnderAnimation
                    ? GmadPlanStatus.AmbientOnly
                    : GmadPlanStatus.Selected,
                PrimaryFamily = primary.Family,
                PrimaryScore = primary.Score,
                PrimaryCue = primary.AnchorCue,
                Zone = primary.Zone,
                ResolutionReason = conservative && settings.PreferUnderAnimation
                    ? "Cue exists, but confidence is below the hard action threshold, so GMAD stays ambient-only."
                    : restrained
                        ? "Primary family selected with restrained confidence."
                        : "Primary family selected with strong confidence."
            };

            if (settings.AllowSupportAction)
            {
                // Support is the first later candidate in score order that clears an absolute 0.86
                // floor and 72% of the primary score, pairs with the primary, and may run in its
                // own zone. With a primary at 1.40 the relative bar is 1.008, so a 0.95 candidate
                // fails even though it clears 0.86. Support is attached even when the status is
                // AmbientOnly.
                var support = candidates
                    .Skip(1)
                    .FirstOrDefault(x =>
                        x.Score >= 0.86 &&
                        x.Score >= primary.Score * 0.72 &&
                        _conflicts.CanSupportTogether(primary.Family, x.Family) &&
                        _conflicts.CanRunInZone(x.Family, x.Zone));

                if (support != null)
                {
                    result.SupportFamily = support.Family;
                    result.SupportScore = support.Score;
                    result.SupportCue = support.AnchorCue;
                }
            }

            return result;
        }

        /// <summary>
        /// Under an authority lock the directive dictates the family, and candidates only supply
        /// the anchor cue, zone and score. Every outcome sets SelectedByAuthority, and each refusal
        /// returns AmbientOnly with a passive AuthorityExecutionState and a BlockedReasons entry
        /// instead of falling back to normal scoring.
        /// </summary>
        private GmadResolvedAction ResolveAuthorityLocked(
            GmadExtractionResult extraction,
            GmadCardSettings settings,
            GmadAuthorityDirective authority)
        {
            if (authority == null)
            {
                return new GmadResolvedAction
                {
                    Status = GmadPlanStatus.AmbientOnly,
                    PrimaryFamily = GmadActionFamily.None,
                    PrimaryScore = 0d,
                    Zone = GmadNarrativeZone.Build,
                    ResolutionReason = "Hook authority reached GMAD without a visible directive, so GMAD stays passive.",
                    HookAuthorityLocked = true,
                    SelectedByAuthority = true,
                    AuthorityExecutionState = "Passive",
                    BlockedReasons =
                    {
                        "Authority lock reached GMAD without a directive."
                    }
                };
            }

            // A directive already marked Rejected stops here, before any candidates are built.
            if (authority.TruthState == RalmeDor.Core.Obdemex.HookEngine.DeliveryV2.HookDeliveryTruthState.Rejected)
            {
                return new GmadResolvedAction
                {
                    Status = GmadPlanStatus.AmbientOnly,
                    PrimaryFamily = GmadActionFamily.None,
                    PrimaryScore = 0d,
                    Zone = GmadNarrativeZone.Build,
                    ResolutionReason = "Hook authority rejected visible GMAD execution, so GMAD stays passive.",
                    HookAuthorityLocked = authority.HookAuthorityLocked,
                    SelectedByAuthority = true,
                    AuthoritySummary = authority.Summary,
                    AuthorityExecutionState = "RejectedPassive",
                    BlockedReasons =
                    {
                        "Delivery truth state is Rejected."
                    }
                };
            }

            // Covers a directive with no primary family; the state is Passive rather than
            // RejectedPassive.
            if (!authority.HasPrimaryFamily)
            {
                return new GmadResolvedAction
                {
                    Status = GmadPlanStatus.AmbientOnly,
                    PrimaryFamily = GmadActionFamily.None,
                    PrimaryScore = 0d,
                    Zone = GmadNarrativeZone.Build,
                    ResolutionReason = "Hook authority kept GMAD executor-only and no visible family survived, so GMAD stays passive.",
                    HookAuthorityLocked = authority.HookAuthorityLocked,
                    SelectedByAuthority = true,
                    AuthoritySummary = authority.Summary,
                    AuthorityExecutionState = "Passive",
                    BlockedReasons =
                    {
                        "No visible executor-capable primary family is available under authority lock."
                    }
                };
            }

            // The gate turns the requested state into RemapRequired when a visible executor is
            // required but the preferred family is not one; that outcome feeds remapRequired
            // below.
            var authorityTruthState = GmadDeliveryTruthGate.Evaluate(
                authority.PreferredDeliveryClass,
                authority.TruthState,
                authority.PreferredPrimaryFamily,
                authority.VisibleExecutorRequired);
            // Keeps the preferred family in the passive result, unlike the earlier refusals, which
            // report None.
            if (authorityTruthState == RalmeDor.Core.Obdemex.HookEngine.DeliveryV2.HookDeliveryTruthState.Rejected)
            {
                return new GmadResolvedAction
                {
                    Status = GmadPlanStatus.AmbientOnly,
                    PrimaryFamily = authority.PreferredPrimaryFamily,
                    PrimaryScore = 0d,
                    Zone = GmadNarrativeZone.Build,
                    ResolutionReason = $"Authority family {authority.PreferredPrimaryFamily} failed DeliveryTruthGate, so GMAD stays passive.",
                    HookAuthorityLocked = authority.HookAuthorityLocked,
                    SelectedByAuthority = true,
                    AuthoritySummary = authority.Summary,
                    AuthorityExecutionState = "RejectedPassive",
                    BlockedReasons =
                    {
                        "Delivery truth gate rejected the selected family."
                    }
                };
            }

            var candidates = BuildCandidates(extraction);
            // Both queries rank by authority fit, then score, then earliest anchor start, with
            // cue-less candidates last. Only this one applies the target filter when the directive
            // names a target. BuildCandidates yields one candidate per family, so each query
            // matches at most one candidate.
            var targetLocked = candidates
                .Where(x => x.Family == authority.PreferredPrimaryFamily)
                .Where(x => !authority.HasPrimaryTarget || IsTargetCompatibleWithFamily(
                    authority.PreferredPrimaryFamily,
                    authority.PreferredPrimaryTarget,
                    x))
                .OrderByDescending(x => ScoreAuthorityFit(x, authority))
                .ThenByDescending(x => x.Score)
                .ThenBy(x => x.AnchorCue?.StartSeconds ?? double.MaxValue)
                .FirstOrDefault();
            // Matches on family only. It is used for the passive result's cue and zone when the
            // target check fails, and as the pick when no target is named.
            var authorityLocked = candidates
                .Where(x => x.Family == authority.PreferredPrimaryFamily)
                .OrderByDescending(x => ScoreAuthorityFit(x, authority))
                .ThenByDescending(x => x.Score)
                .ThenBy(x => x.AnchorCue?.StartSeconds ?? double.MaxValue)
                .FirstOrDefault();
            // With a named target, a family match that fails target compatibility is not executed;
            // it only lends its anchor cue and zone to the passive result.
            if (authority.HasPrimaryTarget && targetLocked == null)
            {
                return new GmadResolvedAction
                {
                    Status = GmadPlanStatus.AmbientOnly,
                    PrimaryFamily = authority.PreferredPrimaryFamily,
                    PrimaryScore = 0d,
                    PrimaryCue = authorityLocked?.AnchorCue,
                    Zone = authorityLocked?.Zone ?? GmadNarrativeZone.Build,
                    ResolutionReason = $"Hook authority requested {authority.PreferredPrimaryFamily}/{authority.PreferredPrimaryTarget}, but no target-compatible visible candidate survived. GMAD stays passive.",
                    HookAuthorityLocked = authority.HookAuthorityLocked,
                    SelectedByAuthority = true,
                    AuthoritySummary = authority.Summary,
                    AuthorityExecutionState = "Passive",
                    BlockedReasons =
                    {
                        "No target-compatible candidate survived under Hook authority lock."
                    }
                };
            }

            // When no target is named both queries pick the same candidate, so selected is null
            // only when no cue of the preferred family exists.
            var selected = targetLocked ?? authorityLocked;
            if (selected == null)
            {
                return new GmadResolvedAction
                {
                    Status = GmadPlanStatus.AmbientOnly,
                    PrimaryFamily = authority.PreferredPrimaryFamily,
                    PrimaryScore = 0d,
                    Zone = GmadNarrativeZone.Build,
                    ResolutionReason = $"Hook authority requested {authority.PreferredPrimaryFamily}, but no visible candidate survived. GMAD stays passive.",
                    HookAuthorityLocked = authority.HookAuthorityLocked,
                    SelectedByAuthority = true,
                    AuthoritySummary = authority.Summary,
                    AuthorityExecutionState = "Passive",
                    BlockedReasons =
                    {
                        "No visible candidate survived under Hook authority lock."
                    }
                };
            }

            // Remap can come from the directive itself or from the gate. It changes only the
            // reason text and execution state, not the Selected status.
            var remapRequired = authority.RemapRequired ||
                authorityTruthState == RalmeDor.Core.Obdemex.HookEngine.DeliveryV2.HookDeliveryTruthState.RemapRequired;
            var result = new GmadResolvedAction
            {
                Status = GmadPlanStatus.Selected,
                PrimaryFamily = authority.PreferredPrimaryFamily,
                PrimaryScore = Math.Round(selected.Score + ScoreAuthorityFit(selected, authority), 3),
                PrimaryCue = selected.AnchorCue,
                Zone = selected.Zone,
                ResolutionReason = remapRequired
                    ? $"Hook authority remapped GMAD to {authority.PreferredPrimaryFamily} for visible execution."
                    : $"Hook authority locked GMAD family to {authority.PreferredPrimaryFamily}.",
                HookAuthorityLocked = authority.HookAuthorityLocked,
                SelectedByAuthority = true,
                AuthoritySummary = authority.Summary,
                AuthorityExecutionState = remapRequired ? "RemapRequired" : "Executable"
            };

            // The directive's support family is used only if it produced a candidate and pairs
            // with the primary; no score floor or zone check is applied on this path.
            if (authority.HasSupportFamily)
            {
                var supportCandidate = candidates.FirstOrDefault(x => x.Family == authority.PreferredSupportFamily);
                if (supportCandidate != null && _conflicts.CanSupportTogether(result.PrimaryFamily, supportCandidate.Family))
                {
                    result.SupportFamily = supportCandidate.Family;
                    result.SupportScore = supportCandidate.Score;
                    result.SupportCue = supportCandidate.AnchorCue;
                }
            }

            return result;
        }

        /// <summary>
        /// Accepts a target in four steps: no target named, the candidate's preferred target, any
        /// target hint on its anchor cue, or else a fixed per-family list. Families missing from
        /// the switch, such as GazeShift, accept every target.
        /// </summary>
        private static bool IsTargetCompatibleWithFamily(
            GmadActionFamily family,
            GmadTargetKind target,
            GmadActionCandidate candidate)
        {
            if (target == GmadTargetKind.None)
            {
                return true;
            }

            if (candidate?.PreferredTarget == target)
            {
                return true;
            }

            if ((candidate?.AnchorCue?.TargetHints ?? new List<GmadTargetKind>()).Contains(target))
            {
                return true;
            }

            return family switch
            {
                GmadActionFamily.LightFlicker => target is GmadTargetKind.LightSource or GmadTargetKind.EnvironmentSurface,
                GmadActionFamily.DoorWindowOpen => target is GmadTargetKind.DoorOrWindow or GmadTargetKind.EnvironmentSurface,
                GmadActionFamily.ReflectionLeak => target is GmadTargetKind.Reflection or GmadTargetKind.EnvironmentSurface,
                GmadActionFamily.StepOrLean => target is GmadTargetKind.Body or GmadTargetKind.Face or GmadTargetKind.Creature,
                GmadActionFamily.CreatureAppendageMotion => target is GmadTargetKind.Creature or GmadTargetKind.Appendage or GmadTargetKind.EnvironmentSurface or GmadTargetKind.WaterSurface,
                GmadActionFamily.FlameEmberBurst => target is GmadTargetKind.Fire or GmadTargetKind.Hand or GmadTargetKind.Creature,
                GmadActionFamily.WaterRippleWave => target is GmadTargetKind.WaterSurface or GmadTargetKind.Creature or GmadTargetKind.EnvironmentSurface,
                GmadActionFamily.SmokeFogDrift => target is GmadTargetKind.SmokeOrFog or GmadTargetKind.EnvironmentSurface or GmadTargetKind.Fire,
                GmadActionFamily.AuraPulse => target is GmadTargetKind.Aura or GmadTargetKind.Creature or GmadTargetKind.Fire or GmadTargetKind.EnvironmentSurface or GmadTargetKind.WaterSurface,
                _ => true
            };
        }

        /// <summary>
        /// Returns an additive bonus for how well a candidate matches the directive's target, and 0
        /// when no target is named. The Face and EnvironmentSurface bonuses exclude each other, so
        /// the maximum is 0.26 + 0.18 + 0.08 = 0.52 for an EnvironmentSurface target anchored in
        /// Hook or Reveal.
        /// </summary>
        private static double ScoreAuthorityFit(GmadActionCandidate candidate, GmadAuthorityDirective authority)
        {
            if (candidate == null || authority == null || !authority.HasPrimaryTarget)
            {
                return 0d;
            }

            var score = 0d;
            if (candidate.PreferredTarget == authority.PreferredPrimaryTarget)
            {
                score += 0.26;
            }

            if (candidate.AnchorCue?.TargetHints?.Contains(authority.PreferredPrimaryTarget) == true)
            {
                score += 0.18;
            }

            // Zone bonuses read the anchor cue's zone, which BuildCandidates also copies to the
            // candidate.
            if (authority.PreferredPrimaryTarget == GmadTargetKind.EnvironmentSurface &&
                candidate.AnchorCue?.Zone is GmadNarrativeZone.Hook or GmadNarrativeZone.Reveal)
            {
                score += 0.08;
            }

            if (authority.PreferredPrimaryTarget == GmadTargetKind.Face &&
                candidate.AnchorCue?.Zone is GmadNarrativeZone.Build or GmadNarrativeZone.Payoff)
            {
                score += 0.06;
            }

            return score;
        }

        /// <summary>
        /// Anchors the forced family on its best-scoring cue if one exists, otherwise on the
        /// highest-scoring cue of any family. With no cues it reports 0.90 in the Reveal zone. The
        /// score is the raw cue score, not a candidate aggregate, and no zone or pairing check is
        /// applied.
        /// </summary>
        private GmadResolvedAction ResolveForced(GmadExtractionResult extraction, GmadCardSettings settings)
        {
            var anchor = extraction.Cues
                .OrderByDescending(x => x.Family == settings.ForcedFamily)
                .ThenByDescending(x => x.Score)
                .FirstOrDefault();

            return new GmadResolvedAction
            {
                Status = GmadPlanStatus.Selected,
                PrimaryFamily = settings.ForcedFamily,
                PrimaryScore = anchor?.Score ?? 0.90,
                PrimaryCue = anchor,
                Zone = anchor?.Zone ?? GmadNarrativeZone.Reveal,
                ResolutionReason = "Family was forced by card settings."
            };
        }

        /// <summary>
        /// Builds one candidate per family. Cues are grouped by family, and each group's
        /// highest-scoring cue, earliest on ties, becomes the anchor that supplies the zone and
        /// preferred target.
        /// </summary>
        private List<GmadActionCandidate> BuildCandidates(GmadExtractionResult extraction)
        {
            var grouped = extraction.Cues.GroupBy(x => x.Family);
            var candidates = new List<GmadActionCandidate>();

            foreach (var group in grouped)
            {
                var ordered = group.OrderByDescending(x => x.Score).ThenBy(x => x.StartSeconds).ToList();
                var strongest = ordered[0];

                // Every cue adds 55% of its score and the anchor adds another 65%, so the anchor
                // counts 1.2 times in total. Cues at 0.9 and 0.5 give 0.495 + 0.275 + 0.585 =
                // 1.355 before bonuses, and more cues of one family keep raising its score without
                // a cap.
                var score = ordered.Sum(x => x.Score * 0.55) + strongest.Score * 0.65;
                score += _conflicts.GetZoneBias(group.Key, strongest.Zone);

                // The 0.14 theme bonus needs a known theme and a family the lexicon marks as
                // natural for it.
                if (extraction.Theme != GmadThemeProfile.Unknown &&
                    GmadCueLexicon.IsFamilyNaturalForTheme(extraction.Theme, group.Key))
                {
                    score += 0.14;
                }

                if (strongest.TargetHints.Count > 0)
                {
                    score += 0.08;
                }

                // A family that needs an explicit target gains 0.08 with hints or loses 0.12
                // without, a 0.20 swing; other families can only gain.
                if (_conflicts.RequiresExplicitTarget(group.Key) && strongest.TargetHints.Count == 0)
                {
                    score -= 0.12;
                }

                candidates.Add(new GmadActionCandidate
                {
                    Family = group.Key,
                    Zone = strongest.Zone,
                    Score = Math.Round(score, 3),
                    AnchorCue = strongest,
                    PreferredTarget = strongest.TargetHints.FirstOrDefault(),
                    Reasons =
                    {
                        $"Primary cue token: {strongest.Token}",
                        $"Anchor zone: {strongest.Zone}",
                        extraction.Theme != GmadThemeProfile.Unknown
                            ? $"Theme bonus from {extraction.Theme}."
                            : "No theme bonus applied."
                    }
                });
            }

            // Resolve relies on this order: the primary is at index 0, and the support search
            // walks the rest. Ties go to the earliest anchor start.
            return candidates
                .OrderByDescending(x => x.Score)
                .ThenBy(x => x.AnchorCue?.StartSeconds ?? double.MaxValue)
                .ToList();
        }
    }

    /// <summary>
    /// Holds fixed rule tables as switch expressions: where a family may run, which families may
    /// pair, the score bias per zone, and which families need an explicit target. It has no fields,
    /// so each result depends only on the arguments.
    /// </summary>
    public sealed class GmadConflictMatrix
    {
        /// <summary>
        /// Hook bans HornGrowth, VeinSpread and HairIgnite; Cta admits only the six listed
        /// families; any other zone admits every family.
        /// </summary>
        public bool CanRunInZone(GmadActionFamily family, GmadNarrativeZone zone)
        {
            return zone switch
            {
                GmadNarrativeZone.Hook => family is not GmadActionFamily.HornGrowth and not GmadActionFamily.VeinSpread and not GmadActionFamily.HairIgnite,
                GmadNarrativeZone.Cta => family is GmadActionFamily.EyeBlink
                    or GmadActionFamily.GazeShift
                    or GmadActionFamily.AuraPulse
                    or GmadActionFamily.LightFlicker
                    or GmadActionFamily.SmokeFogDrift
                    or GmadActionFamily.DustDebrisDrift,
                _ => true
            };
        }

        /// <summary>
        /// Pairing is refused for None, for the same family twice, for two families in one category
        /// unless that category is Emission or Atmosphere, and for Facial with Morph in either
        /// order. EyeBlink with GazeShift is refused because both are Facial, while LightFlicker
        /// with AuraPulse pairs because both are Emission.
        /// </summary>
        public bool CanSupportTogether(GmadActionFamily primary, GmadActionFamily support)
        {
            if (primary == GmadActionFamily.None || support == GmadActionFamily.None)
            {
                return false;
            }

            if (primary == support)
            {
                return false;
            }

            var primaryCategory = ResolveCategory(primary);
            var supportCategory = ResolveCategory(support);

            if (primaryCategory == supportCategory && primaryCategory is not FamilyCategory.Emission and not FamilyCategory.Atmosphere)
            {
                return false;
            }

            if ((primaryCategory == FamilyCategory.Facial && supportCategory == FamilyCategory.Morph) ||
                (primaryCategory == FamilyCategory.Morph && supportCategory == FamilyCategory.Facial))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds a bonus for the anchor zone to the listed families: 0.18 in Hook and Reveal, 0.14
        /// in Build, 0.22 in Payoff and 0.16 in AmbientCarry. All other combinations get 0.
        /// </summary>
        public double GetZoneBias(GmadActionFamily family, GmadNarrativeZone zone)
        {
            return zone switch
            {
                GmadNarrativeZone.Hook => family is GmadActionFamily.EyeBlink or GmadActionFamily.GazeShift or GmadActionFamily.LightFlicker ? 0.18 : 0,
                GmadNarrativeZone.Build => family is GmadActionFamily.HairSway or GmadActionFamily.ClothFlutter or GmadActionFamily.SmokeFogDrift or GmadActionFamily.DustDebrisDrift ? 0.14 : 0,
                GmadNarrativeZone.Reveal => family is GmadActionFamily.CrackSpread or GmadActionFamily.HornGrowth or GmadActionFamily.VeinSpread or GmadActionFamily.UnderSkinGlow ? 0.18 : 0,
                GmadNarrativeZone.Payoff => family is GmadActionFamily.HairIgnite or GmadActionFamily.HornGrowth or GmadActionFamily.VeinSpread or GmadActionFamily.EyeGlowIgnite or GmadActionFamily.FlameEmberBurst or GmadActionFamily.BurstEvent ? 0.22 : 0,
                GmadNarrativeZone.AmbientCarry => family is GmadActionFamily.AuraPulse or GmadActionFamily.SmokeFogDrift or GmadActionFamily.CreatureAppendageMotion or GmadActionFamily.DustDebrisDrift ? 0.16 : 0,
                _ => 0
            };
        }

        /// <summary>
        /// Families mapped to true lose 0.12 in BuildCandidates when their anchor cue has no target
        /// hints; unlisted families default to false.
        /// </summary>
        public bool RequiresExplicitTarget(GmadActionFamily family)
        {
            return family switch
            {
                GmadActionFamily.EyeBlink => true,
                GmadActionFamily.GazeShift => true,
                GmadActionFamily.MouthOpenAttempt => true,
                GmadActionFamily.SmileEmerge => true,
                GmadActionFamily.HeadTiltTurn => true,
                GmadActionFamily.BreathingPulse => false,
                GmadActionFamily.BodySwayShift => false,
                GmadActionFamily.HandTwitchReach => true,
                GmadActionFamily.StepOrLean => false,
                GmadActionFamily.HairSway => false,
                GmadActionFamily.HairIgnite => true,
                GmadActionFamily.ClothFlutter => false,
                GmadActionFamily.CrackSpread => false,
                GmadActionFamily.UnderSkinGlow => false,
                GmadActionFamily.HornGrowth => true,
                GmadActionFamily.VeinSpread => false,
                GmadActionFamily.EyeGlowIgnite => true,
                GmadActionFamily.CreatureAppendageMotion => true,
                GmadActionFamily.WaterRippleWave => true,
                _ => false
            };
        }

        /// <summary>
        /// Private grouping used only by the pairing rules in CanSupportTogether.
        /// </summary>
        private enum FamilyCategory
        {
            Other,
            Facial,
            Motion,
            MaterialMotion,
            Morph,
            Emission,
            Atmosphere,
            EnvironmentActivation
        }

        /// <summary>
        /// Unlisted families, such as ReflectionLeak and None, fall into Other, so two such
        /// families never pair.
        /// </summary>
        private static FamilyCategory ResolveCategory(GmadActionFamily family)
        {
            return family switch
            {
                GmadActionFamily.EyeBlink or GmadActionFamily.GazeShift or GmadActionFamily.MouthOpenAttempt or GmadActionFamily.SmileEmerge => FamilyCategory.Facial,
                GmadActionFamily.HeadTiltTurn or GmadActionFamily.BreathingPulse or GmadActionFamily.BodySwayShift or GmadActionFamily.HandTwitchReach or GmadActionFamily.StepOrLean or GmadActionFamily.CreatureAppendageMotion => FamilyCategory.Motion,
                GmadActionFamily.HairSway or GmadActionFamily.ClothFlutter => FamilyCategory.MaterialMotion,
                GmadActionFamily.CrackSpread or GmadActionFamily.UnderSkinGlow or GmadActionFamily.HornGrowth or GmadActionFamily.VeinSpread => FamilyCategory.Morph,
                GmadActionFamily.HairIgnite or GmadActionFamily.EyeGlowIgnite or GmadActionFamily.AuraPulse or GmadActionFamily.LightFlicker or GmadActionFamily.FlameEmberBurst or GmadActionFamily.ElectricMagicPulse or GmadActionFamily.ScreenSymbolWake or GmadActionFamily.BurstEvent => FamilyCategory.Emission,
                GmadActionFamily.SmokeFogDrift or GmadActionFamily.WaterRippleWave or GmadActionFamily.DustDebrisDrift => FamilyCategory.Atmosphere,
                GmadActionFamily.DoorWindowOpen => FamilyCategory.EnvironmentActivation,
                _ => FamilyCategory.Other
            };
        }
    }
}
