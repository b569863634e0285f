/*
 * Turns the dance moments that BeatMusicPerformanceChoreoPlanBuilder finds into a time-ordered
 * list of performance effect chips. Build gets the choreography plan and has SelectChoreoMoments
 * pick up to ten spaced moments. Each moment is then filtered, spaced again, bound to a body
 * anchor, mapped to an effect name, run through the target guards and the EA-safe policy, and
 * scaled to a strength. If no moment survives, three soft fallback chips are used instead; the
 * list then goes through the creator timing director and the effect governor before the final
 * sort. The SelectedVariant string ("Variant A" to "Variant D") and SelectedStrength steer quotas,
 * effect picks and strengths throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalmeDor.App.Features.BeatMusic.Brain;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatMusicPerformanceEffectPlanner
{
    /// <summary>
    /// Expression-bodied, so each access calls ForContext again rather than caching one logger.
    /// </summary>
    private static Serilog.ILogger Log => Serilog.Log.ForContext(typeof(BeatMusicPerformanceEffectPlanner));

    public static List<BeatMusicEffectChip> Build(
        BeatMusicCardData data,
        double duration,
        IReadOnlyList<double> beats,
        IReadOnlyList<double> drops,
        double impact,
        double flash)
    {
        // sourcePath comes out of the plan builder and is the fallback MatchedSourcePath when no
        // media clip covers a chip's time.
        var choreography = BeatMusicPerformanceChoreoPlanBuilder.Build(data, duration, beats, drops, out var sourcePath);
        var selectedMoments = SelectChoreoMoments(data, choreography, duration).ToList();

        var result = new List<BeatMusicEffectChip>();
        // The quota counts only chips made from moments; soft fallbacks are added later and ignore
        // it.
        int maxEffects = ResolveMaxEffects(data, choreography.Fit);
        int suppressed = 0;

        // selectedMoments is sorted by time, not score, so the quota fills with the earliest
        // usable moments. The five extra candidates leave room to replace skipped ones;
        // SelectChoreoMoments returns at most ten anyway.
        foreach (var choreo in selectedMoments.Take(maxEffects + 5))
        {
            if (result.Count >= maxEffects)
            {
                break;
            }

            // currentCount is the number of chips already accepted, so fallback-backed and minor
            // moves can only become the first chip.
            if (ShouldSkipMoment(choreo, result.Count, data.SelectedVariant, choreography.Fit))
            {
                suppressed++;
                continue;
            }

            // Keeps each chip at least 0.12 s inside both ends. Math.Clamp throws when min exceeds
            // max, so this needs a duration of at least 0.24 s once any moment reaches this point.
            var beatTime = Math.Clamp(choreo.PlannedTimeSeconds, 0.12, duration - 0.12);
            var timelineSlot = ResolveTimelineSlot(data, beatTime);
            // Spacing is checked again against accepted chips because clamping can move two
            // planned times closer. The gap comes from the candidate's own move kind and sync
            // mode.
            var nearPrevious = result.Any(x => Math.Abs(x.TimeSeconds - beatTime) < ResolveMinGap(choreo, choreography.Fit));
            if (nearPrevious)
            {
                suppressed++;
                continue;
            }

            // The first accepted chip always counts as a drop, even when it is not a music peak,
            // which affects effect choice, strength and MatchConfidence.
            var isDrop = choreo.IsMusicPeak || result.Count == 0;
            var requestedAnchor = ResolveChoreoAnchor(choreo.Move, choreo.TargetRegion);
            // The anchor is guarded before the effect name is resolved, because
            // GuardEffectForTarget decides foot and hand effects from the corrected anchor.
            var anchor = GuardAnchorTarget(choreo.Move, requestedAnchor, out var anchorGuard);
            var requestedMoveEffect = ResolveMoveEffectName(data.SelectedVariant, choreo.Move, isDrop, result.Count, choreography.Fit);
            var moveEffect = GuardEffectForTarget(requestedMoveEffect, choreo.Move, anchor, out var effectGuard);
            // The EA-safe policy runs last, so it can still replace an effect that both guards
            // allowed.
            var effectName = BeatMusicEASafeEffectPolicy.ReplaceRiskyPerformanceEffect(
                moveEffect,
                choreo.Move.Kind,
                data.SelectedVariant);
            // "none" means the policy kept the guarded name, compared case-insensitively.
            // Otherwise the name it replaced is kept for the Reason and EffectFitReason text.
            var blockedEffect = string.Equals(moveEffect, effectName, StringComparison.OrdinalIgnoreCase)
                ? "none"
                : moveEffect;
            var strength = ResolveMoveStrength(data, impact, choreo, isDrop);
            var beatLabTriggerMode = choreo.Move.IsImpactMove ? "MotionEndPunch" : "PeakOnly";

            // Logs only when a guard actually changed the anchor or the effect; both guards report
            // "none" when they leave their input as it is.
            if (anchorGuard != "none" || effectGuard != "none")
            {
                ObvovoLogThrottle.Information(
                    Log,
                    "BEAT_TARGET_GUARD_V1",
                    "[BEAT_TARGET_GUARD_V1] Move={Move} Anchor={Anchor} Effect={Effect} TargetGuard={TargetGuard} EffectGuard={EffectGuard} Time={Time:0.000}",
                    choreo.Move.Kind,
                    anchor,
                    moveEffect,
                    anchorGuard,
                    effectGuard,
                    beatTime);
            }

            // Scores are built from fixed weights and clamped to 0..1. For example, SyncConfidence
            // 0.70 with coolness 0.50 on a drop gives MatchConfidence 0.70 + 0.04 + 0.05 = 0.79.
            // Non-drops are labelled "beat" in MatchedBeatKind.
            var effect = BeatMusicEffectDirector.MakeEffect(effectName, beatTime, strength, data.HoldBoost) with
            {
                MatchedBeatKind = isDrop ? choreo.Move.DisplayKind + " drop" : choreo.Move.DisplayKind + " beat",
                MatchedRole = anchor,
                MatchConfidence = Math.Clamp(choreo.SyncConfidence + (choreo.Move.EffectiveCoolness * 0.08) + (isDrop ? 0.05 : 0), 0, 1),
                MatchedSourcePath = timelineSlot?.SourcePath ?? sourcePath,
                Reason = $"ChoreoV2: {choreo.Move.DisplayKind}; AnchorTarget={anchor}; BoundPart={anchor}; TriggerMode={beatLabTriggerMode}; MotionRequired=true; source={choreo.Move.PeakSource}; cool={choreo.Move.EffectiveCoolness:0.00}; pose={choreo.Move.PoseConfidence:0.00}; readability={choreo.Move.MotionReadability:0.00}; fit={choreography.Fit.SyncMode}; moveTime={choreo.MoveTimeSeconds:0.00}s; planned={beatTime:0.00}s; beatDelta={choreo.BeatDistanceSeconds:0.000}s; blockedEffect={blockedEffect}. {choreo.Reason}.",
                EffectFitScore = Math.Clamp(0.46 + (choreo.Score * 0.22) + (choreo.Move.EffectiveCoolness * 0.26) + (choreo.Move.IsImpactMove ? 0.04 : 0), 0, 1),
                EffectSceneSupportScore = Math.Clamp(0.46 + (choreo.VisualStrength * 0.22) + (choreo.Move.MotionReadability * 0.28) + (choreo.Move.IsFlowMove ? 0.04 : 0), 0, 1),
                EffectQuotaPenalty = choreo.Move.IsFallbackBacked ? 0.42 : 0.0,
                EffectFitFamily = BeatMusicBeatEffectCatalog.Resolve(effectName).Family,
                EffectFitReason = $"ChoreoV2 mapped {choreo.Move.DisplayKind} / {choreography.Fit.SyncMode} / anchor={anchor} / source={choreo.Move.PeakSource} / cool={choreo.Move.EffectiveCoolness:0.00} to {effectName}; requested={moveEffect}; blocked={blockedEffect}.",
                EffectSuppressed = false,
                DanceTargetRegion = anchor,
                DanceDirectionX = Math.Clamp(choreo.Move.DirectionX, -1, 1),
                DanceDirectionY = Math.Clamp(choreo.Move.VerticalImpulse, -1, 1),
                BeatLabAnchorTarget = anchor,
                BeatLabTriggerMode = beatLabTriggerMode,
                BeatLabRenderScope = "Smart",
                BeatLabMotionRequired = true,
                BeatLabCooldownSeconds = ResolveMotionCooldown(choreo.Move),
            };

            ObvovoLogThrottle.Information(
                Log,
                "BEAT_CHOREO_TARGET_BIND_V1",
                "[BEAT_CHOREO_TARGET_BIND_V1] Effect={Effect} Move={Move} Anchor={Anchor} Source={Source} Cool={Cool:0.00} Time={Time:0.000} Strength={Strength:0.00}",
                effect.Name,
                choreo.Move.Kind,
                anchor,
                choreo.Move.PeakSource,
                choreo.Move.EffectiveCoolness,
                beatTime,
                strength);

            // Each chip passes through ClampPerformanceChip before it is stored, so later spacing
            // checks use its time after the clamp.
            result.Add(BeatMusicEASafeEffectPolicy.ClampPerformanceChip(effect));
        }

        // Fallbacks are added only when every candidate was skipped or none existed.
        if (result.Count == 0)
        {
            AddSoftFallbacks(data, result, duration, sourcePath, impact);
        }

        // The timing director runs before the governor, and either may change chip times or the
        // number of chips. That is why the final sort happens only after both.
        result = BeatMusicCreatorTimingDirector.Apply(data, result, duration, beats, drops, true).ToList();
        result = BeatMusicEffectGovernor.Apply(data, result, duration, performanceMode: true).ToList();

        // Logged after post-processing, so the effect count and mix describe the returned plan.
        LogDancePlan(data, result, choreography, suppressed, sourcePath, duration);
        return result.OrderBy(x => x.TimeSeconds).ToList();
    }

    /// <summary>
    /// Works in two passes. First it takes the best-scoring moment of each move family the variant
    /// requires; then it fills from all moments by descending ScoreForVariant. AddIfUseful applies
    /// the spacing and duplicate rules in both passes. If a family's best moment is rejected, its
    /// runner-up is not tried in the first pass.
    /// </summary>
    private static IEnumerable<BeatMusicChoreographyMoment> SelectChoreoMoments(
        BeatMusicCardData data,
        BeatMusicChoreographyPlan plan,
        double duration)
    {
        if (plan.Moments.Count == 0)
        {
            return Array.Empty<BeatMusicChoreographyMoment>();
        }

        var selected = new List<BeatMusicChoreographyMoment>();
        foreach (var kind in RequiredMoveFamilies(data.SelectedVariant, plan.Fit.SyncMode).ToList())
        {
            var best = plan.Moments
                .Where(x => x.Move.Kind == kind)
                .OrderByDescending(x => ScoreForVariant(data.SelectedVariant, x))
                .FirstOrDefault();
            if (best is not null)
            {
                AddIfUseful(selected, best, duration, plan.Fit);
            }
        }

        foreach (var moment in plan.Moments.OrderByDescending(x => ScoreForVariant(data.SelectedVariant, x)))
        {
            AddIfUseful(selected, moment, duration, plan.Fit);
            // The cap is checked after each attempt, so the list never goes past ten. Moments
            // already taken in the first pass are met again here and rejected by the spacing rule.
            if (selected.Count >= 10)
            {
                break;
            }
        }

        // Sorted by planned time so Build walks the moments in order along the timeline.
        return selected.OrderBy(x => x.PlannedTimeSeconds);
    }


    /// <summary>
    /// A null MediaSlots counts as empty. Only "Clip" slots count, both bounds are inclusive, and
    /// the highest EvidenceScore wins when clips overlap. Returns null when no clip covers the
    /// time.
    /// </summary>
    private static BeatMusicMediaSlot? ResolveTimelineSlot(BeatMusicCardData data, double timeSeconds)
    {
        return (data.MediaSlots ?? new List<BeatMusicMediaSlot>())
            .Where(x => x.Kind.Equals("Clip", StringComparison.OrdinalIgnoreCase))
            .Where(x => timeSeconds >= x.StartSeconds && timeSeconds <= x.EndSeconds)
            .OrderByDescending(x => x.EvidenceScore)
            .FirstOrDefault();
    }

    /// <summary>
    /// Variant D's list depends on whether sync is Mismatch; any unknown variant uses the default
    /// list.
    /// </summary>
    private static IEnumerable<BeatMusicDanceMoveKind> RequiredMoveFamilies(string variant, BeatMusicChoreographySyncMode sync) =>
        variant switch
        {
            "Variant A" => new[]
            {
                BeatMusicDanceMoveKind.HipSwing,
                BeatMusicDanceMoveKind.BodyRoll,
                BeatMusicDanceMoveKind.PosePulse,
            },
            "Variant B" => new[]
            {
                BeatMusicDanceMoveKind.HipCircle,
                BeatMusicDanceMoveKind.ArmWave,
                BeatMusicDanceMoveKind.CoreWave,
            },
            "Variant C" => new[]
            {
                BeatMusicDanceMoveKind.Bounce,
                BeatMusicDanceMoveKind.StepHit,
                BeatMusicDanceMoveKind.ClapHit,
                BeatMusicDanceMoveKind.HipSwing,
            },
            "Variant D" => sync == BeatMusicChoreographySyncMode.Mismatch
                ? new[] { BeatMusicDanceMoveKind.DirectionChange, BeatMusicDanceMoveKind.StepHit, BeatMusicDanceMoveKind.Bounce }
                : new[] { BeatMusicDanceMoveKind.StepHit, BeatMusicDanceMoveKind.FootTap, BeatMusicDanceMoveKind.Bounce, BeatMusicDanceMoveKind.DirectionChange },
            _ => new[]
            {
                BeatMusicDanceMoveKind.HipSwing,
                BeatMusicDanceMoveKind.ArmWave,
                BeatMusicDanceMoveKind.StepHit,
            },
        };

    /// <summary>
    /// Rules are checked in order and the first failing one drops the moment silently. The spacing
    /// test uses the candidate's own minimum gap, so a fast-repeatable move can sit closer to
    /// neighbours than a slower one could.
    /// </summary>
    private static void AddIfUseful(List<BeatMusicChoreographyMoment> selected, BeatMusicChoreographyMoment moment, double duration, BeatMusicVideoMusicFit fit)
    {
        var minGap = ResolveMinGap(moment, fit);
        if (selected.Any(x => Math.Abs(x.PlannedTimeSeconds - moment.PlannedTimeSeconds) < minGap))
        {
            return;
        }

        var sameKind = selected.Count(x => x.Move.Kind == moment.Move.Kind);
        // For example, a fast-repeatable kind may appear up to four times in the selection; any
        // other kind stops at two.
        var allowedDuplicates = BeatMusicDanceMotionLibrary.Resolve(moment.Move.Kind).IsFastRepeatable ? 4 : 2;
        if (sameKind >= allowedDuplicates)
        {
            return;
        }

        // Minor moves are accepted only while fewer than two moments are selected, which in
        // practice means during the required-family pass or at the very start.
        if (moment.Move.IsMinorMove && selected.Count >= 2)
        {
            return;
        }

        // An ArmWave without hand proof is never selected here. GuardAnchorTarget and
        // GuardEffectForTarget still handle such moves that arrive some other way.
        if (moment.Move.Kind == BeatMusicDanceMoveKind.ArmWave
            && !BeatMusicBodyPartCompetitionV1.HasHandProof(moment.Move))
        {
            return;
        }

        if (selected.Any(x => Math.Abs(x.PlannedTimeSeconds - moment.PlannedTimeSeconds) < minGap
            && BeatMusicBodyPartCompetitionV1.CompetitionScore(x.Move)
                > BeatMusicBodyPartCompetitionV1.CompetitionScore(moment.Move) + 0.10))
        {
            return;
        }

        selected.Add(moment);
    }

    /// <summary>
    /// For example, Score 0.60 with coolness, readability and competition score all at 0.50 gives
    /// 0.60 + 0.12 + 0.04 + 0.04 = 0.80. A HipSwing under Variant A adds 0.18, and snapping to the
    /// beat adds 0.06, for 1.04.
    /// </summary>
    private static double ScoreForVariant(string variant, BeatMusicChoreographyMoment moment)
    {
        var score = moment.Score + (moment.Move.EffectiveCoolness * 0.24) + (moment.Move.MotionReadability * 0.08) + (BeatMusicBodyPartCompetitionV1.CompetitionScore(moment.Move) * 0.08);
        var variantBoost = moment.Move.Kind switch
        {
            BeatMusicDanceMoveKind.HipSwing => variant is "Variant A" or "Variant C" ? 0.18 : 0.08,
            BeatMusicDanceMoveKind.HipCircle or BeatMusicDanceMoveKind.CoreWave or BeatMusicDanceMoveKind.BodyRoll => variant == "Variant B" ? 0.20 : 0.08,
            BeatMusicDanceMoveKind.FootworkShuffle or BeatMusicDanceMoveKind.FootTap or BeatMusicDanceMoveKind.StepHit => variant == "Variant D" ? 0.24 : 0.14,
            BeatMusicDanceMoveKind.ClapHit or BeatMusicDanceMoveKind.JumpLanding or BeatMusicDanceMoveKind.Bounce => variant == "Variant C" ? 0.22 : 0.08,
            BeatMusicDanceMoveKind.ArmWave => variant == "Variant B" && BeatMusicBodyPartCompetitionV1.HasHandProof(moment.Move) ? 0.10 : -0.10,
            BeatMusicDanceMoveKind.SpinTurn => variant == "Variant B" ? 0.12 : 0.08,
            BeatMusicDanceMoveKind.PosePulse => variant == "Variant A" ? 0.06 : -0.08,
            BeatMusicDanceMoveKind.LowMotion => -0.14,
            _ => -0.02,
        };

        return score + variantBoost + (moment.ShouldSnapToBeat ? 0.06 : 0);
    }

    /// <summary>
    /// Fallback-backed moves need coolness of at least 0.36. Minor moves need SyncConfidence of at
    /// least 0.50 and coolness of at least 0.38. When the fit is a mismatch, moves that snap to the
    /// beat are dropped unless they are impact moves.
    /// </summary>
    private static bool ShouldSkipMoment(BeatMusicChoreographyMoment moment, int currentCount, string variant, BeatMusicVideoMusicFit fit)
    {
        if (moment.Move.IsFallbackBacked)
        {
            return currentCount >= 1 || moment.Move.EffectiveCoolness < 0.36;
        }

        if (moment.Move.IsMinorMove)
        {
            return currentCount >= 1 || moment.SyncConfidence < 0.50 || moment.Move.EffectiveCoolness < 0.38;
        }

        if (fit.IsMismatch && moment.ShouldSnapToBeat && !moment.Move.IsImpactMove)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// An explicit AnchorTargetId always wins. Otherwise the move kind decides, then the target
    /// region, and "Auto" is the last resort. The names matter downstream: "Swipe" and "Clap" count
    /// as hand anchors and "Feet" as a foot anchor.
    /// </summary>
    private static string ResolveChoreoAnchor(BeatMusicDanceMoment move, BeatMusicDanceTargetRegion region)
    {
        if (!string.IsNullOrWhiteSpace(move.AnchorTargetId))
        {
            return move.AnchorTargetId;
        }

        return move.Kind switch
        {
            BeatMusicDanceMoveKind.ClapHit => "Clap",
            BeatMusicDanceMoveKind.ArmWave => "Swipe",
            BeatMusicDanceMoveKind.FootworkShuffle or BeatMusicDanceMoveKind.FootTap or BeatMusicDanceMoveKind.StepHit => "Feet",
            BeatMusicDanceMoveKind.JumpLanding or BeatMusicDanceMoveKind.HipSwing or BeatMusicDanceMoveKind.HipCircle or BeatMusicDanceMoveKind.CoreWave or BeatMusicDanceMoveKind.BodyRoll or BeatMusicDanceMoveKind.Bounce => "Core",
            _ => region switch
            {
                BeatMusicDanceTargetRegion.UpperBody or BeatMusicDanceTargetRegion.Arms => "Swipe",
                BeatMusicDanceTargetRegion.Core or BeatMusicDanceTargetRegion.Hips => "Core",
                BeatMusicDanceTargetRegion.LowerBody or BeatMusicDanceTargetRegion.Feet => "Feet",
                BeatMusicDanceTargetRegion.Background => "Background",
                _ => "Auto",
            },
        };
    }

    /// <summary>
    /// Quick, repeatable hits get shorter cooldowns, from 0.20 s for steps to 0.42 s for any kind
    /// not listed.
    /// </summary>
    private static double ResolveMotionCooldown(BeatMusicDanceMoment move)
    {
        return move.Kind switch
        {
            BeatMusicDanceMoveKind.FootTap or BeatMusicDanceMoveKind.StepHit => 0.20,
            BeatMusicDanceMoveKind.ClapHit => 0.26,
            BeatMusicDanceMoveKind.ArmWave => 0.32,
            BeatMusicDanceMoveKind.HipSwing or BeatMusicDanceMoveKind.CoreWave => 0.34,
            _ => 0.42,
        };
    }

    /// <summary>
    /// When the fit is a mismatch, a non-impact move gets the calm set with isDrop forced to false,
    /// so only the chip index can move it off the clean or smooth column. Some rows below also pass
    /// false, so drops never change their pick.
    /// </summary>
    private static string ResolveMoveEffectName(
        string variant,
        BeatMusicDanceMoment moment,
        bool isDrop,
        int index,
        BeatMusicVideoMusicFit fit)
    {
        if (fit.IsMismatch && !moment.IsImpactMove)
        {
            return Pick(variant, false, index, "Clean Pose Glow", "Core Orbit Glow", "Color Pulse", "Shadow Pop");
        }

        return moment.Kind switch
        {
            BeatMusicDanceMoveKind.HipSwing => Pick(variant, isDrop, index, "Clean Pose Glow", "Core Orbit Glow", "Body Bounce Slam", "Body Bounce Slam"),
            BeatMusicDanceMoveKind.HipCircle or BeatMusicDanceMoveKind.CoreWave or BeatMusicDanceMoveKind.BodyRoll => Pick(variant, false, index, "Clean Pose Glow", "Core Orbit Glow", "Body Bounce Slam", "Drop Slam"),
            BeatMusicDanceMoveKind.FootworkShuffle or BeatMusicDanceMoveKind.FootTap or BeatMusicDanceMoveKind.StepHit => Pick(variant, isDrop, index, "Foot Step Spark", "Foot Step Spark", "Body Bounce Slam", "Camera Snap"),
            BeatMusicDanceMoveKind.JumpLanding or BeatMusicDanceMoveKind.Bounce => Pick(variant, isDrop, index, "Body Bounce Slam", "Core Orbit Glow", "Body Bounce Slam", "Drop Slam"),
            BeatMusicDanceMoveKind.ClapHit => Pick(variant, isDrop, index, "Impact Flash", "Camera Snap", "Body Bounce Slam", "Impact Flash"),
            BeatMusicDanceMoveKind.ArmWave => Pick(variant, isDrop, index, "Impact Flash", "Camera Snap", "Body Bounce Slam", "Lens Push"),
            BeatMusicDanceMoveKind.SpinTurn or BeatMusicDanceMoveKind.DirectionChange => Pick(variant, isDrop, index, "Core Orbit Glow", "Camera Snap", "Body Bounce Slam", "Drop Slam"),
            BeatMusicDanceMoveKind.PosePulse or BeatMusicDanceMoveKind.LowMotion => Pick(variant, false, index, "Clean Pose Glow", "Clean Pose Glow", "Color Pulse", "Shadow Pop"),
            _ => Pick(variant, isDrop, index, "Clean Pose Glow", "Core Orbit Glow", "Camera Snap", "Beat Zoom"),
        };
    }

    /// <summary>
    /// The four names are the clean, smooth, hype and hard columns. For example, Variant C at index
    /// 3 without a drop picks smooth, and at index 2 picks hype. Variant D at index 1 without a
    /// drop picks clean. Unknown variants choose only on the drop flag.
    /// </summary>
    private static string Pick(string variant, bool isDrop, int index, string clean, string smooth, string hype, string hard) =>
        variant switch
        {
            "Variant A" => clean,
            "Variant B" => smooth,
            "Variant C" => isDrop || index % 2 == 0 ? hype : smooth,
            "Variant D" => isDrop || index % 2 == 0 ? hard : clean,
            _ => isDrop ? hype : clean,
        };

    /// <summary>
    /// Strength is a product of factors, then clamped between a per-kind floor and a cap. For
    /// example, impact 1.0, Variant C (0.96), Strong (1.05), HipSwing (0.82), SyncConfidence 0.5
    /// (0.87), drop (1.12) and Move.Strength 0.5 (0.95) give about 0.77, which the HipSwing floor
    /// raises to 0.95.
    /// </summary>
    private static double ResolveMoveStrength(BeatMusicCardData data, double impact, BeatMusicChoreographyMoment moment, bool isDrop)
    {
        var moveMultiplier = moment.Move.Kind switch
        {
            BeatMusicDanceMoveKind.HipSwing => 0.82,
            BeatMusicDanceMoveKind.HipCircle or BeatMusicDanceMoveKind.CoreWave or BeatMusicDanceMoveKind.BodyRoll => 0.74,
            BeatMusicDanceMoveKind.FootTap or BeatMusicDanceMoveKind.StepHit => 0.70,
            BeatMusicDanceMoveKind.FootworkShuffle => 0.68,
            BeatMusicDanceMoveKind.JumpLanding or BeatMusicDanceMoveKind.Bounce => 0.82,
            BeatMusicDanceMoveKind.ClapHit => 0.78,
            BeatMusicDanceMoveKind.ArmWave or BeatMusicDanceMoveKind.SpinTurn => 0.62,
            BeatMusicDanceMoveKind.PosePulse => 0.34,
            BeatMusicDanceMoveKind.LowMotion => 0.26,
            _ => 0.50,
        };
        double baseMultiplier = data.SelectedVariant switch
        {
            "Variant A" => 0.70,
            "Variant B" => 0.80,
            "Variant C" => 0.96,
            "Variant D" => 0.90,
            _ => 0.82,
        };
        // Any SelectedStrength other than "Strong" or "Calm", including null, gets the middle
        // factor 0.88.
        var cardEnergy = data.SelectedStrength == "Strong" ? 1.05 : (data.SelectedStrength == "Calm" ? 0.70 : 0.88);
        var syncConfidence = 0.76 + (moment.SyncConfidence * 0.22);
        var strength = impact * baseMultiplier * cardEnergy * moveMultiplier * syncConfidence * (isDrop ? 1.12 : 0.94) * (0.78 + moment.Move.Strength * 0.34);

        var floor = moment.Move.Kind switch
        {
            BeatMusicDanceMoveKind.HipSwing => 0.95,
            BeatMusicDanceMoveKind.HipCircle or BeatMusicDanceMoveKind.CoreWave or BeatMusicDanceMoveKind.BodyRoll => 0.90,
            BeatMusicDanceMoveKind.FootworkShuffle or BeatMusicDanceMoveKind.FootTap or BeatMusicDanceMoveKind.StepHit => 0.78,
            BeatMusicDanceMoveKind.JumpLanding or BeatMusicDanceMoveKind.Bounce => 0.92,
            BeatMusicDanceMoveKind.ArmWave or BeatMusicDanceMoveKind.SpinTurn => 0.74,
            BeatMusicDanceMoveKind.PosePulse => 0.36,
            BeatMusicDanceMoveKind.LowMotion => 0.24,
            _ => 0.62,
        };
        // Minor moves are capped at 0.68. Other moves are capped at 1.75 on Strong cards and at
        // 1.42 otherwise.
        return Math.Clamp(strength, floor, moment.Move.IsMinorMove ? 0.68 : (data.SelectedStrength == "Strong" ? 1.75 : 1.42));
    }

    /// <summary>
    /// For example, Strong under MatchedSync allows 8 chips. Calm under LooseSync gives max(3, 2) =
    /// 3, and Calm under Mismatch or any other mode gives max(2, 1) = 2.
    /// </summary>
    private static int ResolveMaxEffects(BeatMusicCardData data, BeatMusicVideoMusicFit fit)
    {
        var baseMax = data.SelectedStrength == "Strong" ? 7 : (data.SelectedStrength == "Calm" ? 3 : 5);
        var max = fit.SyncMode switch
        {
            BeatMusicChoreographySyncMode.MatchedSync => baseMax + 1,
            BeatMusicChoreographySyncMode.HalfTimeSync => baseMax,
            BeatMusicChoreographySyncMode.LooseSync => Math.Max(3, baseMax - 1),
            _ => Math.Max(2, baseMax - 2),
        };
        return max;
    }

    /// <summary>
    /// Fast-repeatable moves may sit 0.34 s apart unless sync is Mismatch. Otherwise MatchedSync
    /// needs 0.50 s and every other mode needs 0.66 s.
    /// </summary>
    private static double ResolveMinGap(BeatMusicChoreographyMoment moment, BeatMusicVideoMusicFit fit)
    {
        if (BeatMusicDanceMotionLibrary.Resolve(moment.Move.Kind).IsFastRepeatable && fit.SyncMode != BeatMusicChoreographySyncMode.Mismatch)
        {
            return 0.34;
        }

        return fit.SyncMode switch
        {
            BeatMusicChoreographySyncMode.MatchedSync => 0.50,
            _ => 0.66,
        };
    }

    /// <summary>
    /// Places one soft chip at 24%, 50% and 76% of the duration, with times rounded to three
    /// decimals. Each uses 36% of impact and a fixed 0.25 as the fourth MakeEffect argument, where
    /// Build passes data.HoldBoost. No motion is required, and the Core anchor is fixed.
    /// </summary>
    private static void AddSoftFallbacks(BeatMusicCardData data, List<BeatMusicEffectChip> result, double duration, string sourcePath, double impact)
    {
        var times = new[] { duration * 0.24, duration * 0.50, duration * 0.76 };
        foreach (var time in times)
        {
            // The effect name depends only on the variant: Core Orbit Glow for B, Color Pulse for
            // C, and Clean Pose Glow for every other variant.
            var name = data.SelectedVariant == "Variant B" ? "Core Orbit Glow" : data.SelectedVariant == "Variant C" ? "Color Pulse" : "Clean Pose Glow";
            result.Add(BeatMusicEASafeEffectPolicy.ClampPerformanceChip(BeatMusicEffectDirector.MakeEffect(name, Math.Round(time, 3), impact * 0.36, 0.25) with
            {
                MatchedBeatKind = "Fallback choreography beat",
                MatchedRole = "Performance",
                MatchConfidence = 0.30,
                MatchedSourcePath = sourcePath,
                Reason = "Choreography fallback. AnchorTarget=Core; BoundPart=Core; TriggerMode=PeakOnly; MotionRequired=false. Soft accent only; no hold, no stutter.",
                EffectFitScore = 0.42,
                EffectSceneSupportScore = 0.40,
                EffectFitFamily = BeatMusicBeatEffectCatalog.Resolve(name).Family,
                EffectFitReason = "ChoreoV2 fallback grammar; safe FX only.",
                DanceTargetRegion = "Core",
                BeatLabAnchorTarget = "Core",
                BeatLabTriggerMode = "PeakOnly",
                BeatLabRenderScope = "Smart",
                BeatLabMotionRequired = false,
            }));
        }
    }

    /// <summary>
    /// Move mix counts the plan's raw moves by kind, and effect mix counts the final chips by name;
    /// both list the most frequent first. The blocked list is built from the final names, so it
    /// shows risky effects that still remain after the governor.
    /// </summary>
    private static void LogDancePlan(
        BeatMusicCardData data,
        IReadOnlyList<BeatMusicEffectChip> plan,
        BeatMusicChoreographyPlan choreography,
        int suppressed,
        string sourcePath,
        double duration)
    {
        var moveMix = string.Join(",", choreography.RawMoves.GroupBy(x => x.Kind).OrderByDescending(g => g.Count()).Select(g => $"{g.Key}:{g.Count()}"));
        var effectMix = string.Join(",", plan.GroupBy(x => x.Name).OrderByDescending(g => g.Count()).Select(g => $"{g.Key}:{g.Count()}"));
        var blocked = BeatMusicEASafeEffectPolicy.BuildBlockedList(plan.Select(x => x.Name));
        ObvovoLogThrottle.Information(
            Log,
            "BEAT_CHOREOGRAPHY_EFFECT_PLAN_OK",
            "[BEAT_CHOREOGRAPHY_EFFECT_PLAN_OK] Variant={Variant} Duration={Duration:0.000} Sync={Sync} Effects={Effects} Moves={Moves} Suppressed={Suppressed} MoveMix={MoveMix} EffectMix={EffectMix} BlockedStillInPlan={BlockedStillInPlan} Source={Source}",
            data.SelectedVariant,
            duration,
            choreography.Fit.SyncMode,
            plan.Count,
            choreography.RawMoves.Count,
            suppressed,
            moveMix,
            effectMix,
            blocked,
            Path.GetFileName(sourcePath ?? string.Empty));
    }

    /// <summary>
    /// Three rules in order; the first match wins and writes its reason into guard. For example, a
    /// StepHit anchored to "Swipe" returns "Feet" with guard
    /// "foot-move-anchor-corrected:Swipe-&gt;Feet". A core move keeps a hand anchor only when it
    /// has hand proof.
    /// </summary>
    private static string GuardAnchorTarget(BeatMusicDanceMoment move, string anchorTarget, out string guard)
    {
        guard = "none";
        if (IsFootMove(move) && IsHandAnchor(anchorTarget))
        {
            guard = "foot-move-anchor-corrected:" + anchorTarget + "->Feet";
            return "Feet";
        }

        if (IsCoreMove(move) && IsHandAnchor(anchorTarget) && !BeatMusicBodyPartCompetitionV1.HasHandProof(move))
        {
            guard = "core-move-anchor-corrected:" + anchorTarget + "->Core";
            return "Core";
        }

        if (move.Kind == BeatMusicDanceMoveKind.ArmWave && !BeatMusicBodyPartCompetitionV1.HasHandProof(move))
        {
            guard = "weak-hand-anchor-neutralized:" + anchorTarget + "->Core";
            return "Core";
        }

        return anchorTarget;
    }

    /// <summary>
    /// A foot effect survives only when the move is a foot move and the anchor is a foot anchor.
    /// For example, a StepHit whose explicit anchor is "Core" loses "Foot Step Spark" and gets
    /// Clean Pose Glow. It gets Impact Flash instead only when the anchor is a hand anchor and the
    /// move has hand proof.
    /// </summary>
    private static string GuardEffectForTarget(string effectName, BeatMusicDanceMoment move, string anchorTarget, out string guard)
    {
        guard = "none";
        if (IsFootEffect(effectName) && (!IsFootMove(move) || !IsFootAnchor(anchorTarget)))
        {
            guard = "foot-effect-blocked:" + effectName;
            return IsHandAnchor(anchorTarget) && BeatMusicBodyPartCompetitionV1.HasHandProof(move) ? "Impact Flash" : "Clean Pose Glow";
        }

        if (move.Kind == BeatMusicDanceMoveKind.ArmWave && !BeatMusicBodyPartCompetitionV1.HasHandProof(move))
        {
            guard = "weak-hand-effect-softened:" + effectName;
            return "Clean Pose Glow";
        }

        return effectName;
    }

    /// <summary>
    /// True when either the kind or the target region points to the feet, so any move aimed at the
    /// lower body counts.
    /// </summary>
    private static bool IsFootMove(BeatMusicDanceMoment move)
    {
        return move.Kind is BeatMusicDanceMoveKind.FootworkShuffle or BeatMusicDanceMoveKind.FootTap or BeatMusicDanceMoveKind.StepHit
            || move.TargetRegion is BeatMusicDanceTargetRegion.Feet or BeatMusicDanceTargetRegion.LowerBody;
    }

    /// <summary>
    /// As with IsFootMove, the kind or the region alone is enough.
    /// </summary>
    private static bool IsCoreMove(BeatMusicDanceMoment move)
    {
        return move.Kind is BeatMusicDanceMoveKind.HipSwing or BeatMusicDanceMoveKind.HipCircle or BeatMusicDanceMoveKind.CoreWave or BeatMusicDanceMoveKind.BodyRoll or BeatMusicDanceMoveKind.Bounce or BeatMusicDanceMoveKind.JumpLanding
            || move.TargetRegion is BeatMusicDanceTargetRegion.Core or BeatMusicDanceTargetRegion.Hips;
    }

    /// <summary>
    /// Case-insensitive. "Feet" needs its own equality check because it does not contain "Foot".
    /// </summary>
    private static bool IsFootAnchor(string anchor)
    {
        return anchor.Equals("Feet", StringComparison.OrdinalIgnoreCase)
            || anchor.Equals("Step", StringComparison.OrdinalIgnoreCase)
            || anchor.Contains("Foot", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsHandAnchor(string anchor)
    {
        return anchor.Equals("Swipe", StringComparison.OrdinalIgnoreCase)
            || anchor.Equals("Clap", StringComparison.OrdinalIgnoreCase)
            || anchor.Contains("Hand", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches by substring, so "Foot Step Spark" and any name containing "Step" count as foot
    /// effects.
    /// </summary>
    private static bool IsFootEffect(string effectName)
    {
        return effectName.Contains("Foot", StringComparison.OrdinalIgnoreCase)
            || effectName.Contains("Step", StringComparison.OrdinalIgnoreCase);
    }
}
