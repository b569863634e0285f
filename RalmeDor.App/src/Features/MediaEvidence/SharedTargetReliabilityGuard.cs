/*
 * Turns a media evidence map's scores into a reliability snapshot and uses that snapshot to damp
 * targets that are not user tags. Inspect clamps the scores to [0,1] and marks the snapshot risky
 * when there is strong flash, a weak visual or subject signal, or low motion-analyzer confidence
 * on real video. Apply checks those same thresholds again to choose its penalties. It mutates the
 * target in place and returns the same instance.
 */
using System;
using RalmeDor.Core.Media.Evidence;

namespace RalmeDor.App.Features.MediaEvidence;

internal sealed class SharedTargetReliabilityGuard
{
    public static SharedTargetReliabilitySnapshot Inspect(MediaEvidenceMap? map)
    {
        // A missing map is reported at the highest risk values.
        if (map is null)
        {
            return new SharedTargetReliabilitySnapshot(
                VisualStrength: 0,
                LowSignalRisk: 1,
                FlashRisk: 1,
                MotionAnalyzerConfidence: 0,
                Risky: true,
                Reason: "Missing media map");
        }

        var visual = Math.Clamp(map.Scores.VisualStrengthScore, 0, 1);
        var subject = Math.Clamp(map.Scores.SubjectFocusScore, 0, 1);
        var flash = Math.Clamp(map.Scores.FlashRiskScore, 0, 1);
        var motionConfidence = Math.Clamp(map.Video?.MotionAnalyzerConfidence ?? 0, 0, 1);
        // Low-signal risk is one minus the stronger of the visual and subject scores. For example,
        // visual 0.20 and subject 0.25 give 0.75, which crosses the 0.70 threshold.
        var lowSignalRisk = Math.Clamp(1 - Math.Max(visual, subject), 0, 1);
        // A motion confidence of exactly 0 never triggers the motion condition; only values
        // strictly between 0 and 0.28 on real video do.
        var risky = flash >= 0.62 ||
                    lowSignalRisk >= 0.70 ||
                    (map.SourceKind == MediaEvidenceSourceKind.RealVideo &&
                     motionConfidence > 0 &&
                     motionConfidence < 0.28);

        var reason = risky
            ? $"Risk guard active: visual={visual:0.00}, subject={subject:0.00}, flash={flash:0.00}, motionConf={motionConfidence:0.00}."
            : "Risk guard clear.";

        return new SharedTargetReliabilitySnapshot(
            visual,
            lowSignalRisk,
            flash,
            motionConfidence,
            risky,
            reason);
    }

    public static MediaTargetEvidence Apply(MediaTargetEvidence target, SharedTargetReliabilitySnapshot guard)
    {
        // User-tagged targets and snapshots that are not risky come back untouched.
        if (target.SourceKind == MediaTargetEvidenceSourceKind.UserTag || !guard.Risky)
        {
            return target;
        }

        var multiplier = 1.0;
        if (guard.FlashRisk >= 0.62)
        {
            // Flash 0.80 gives (0.30 × 0.34) = 0.102 off the multiplier; the amount is held
            // between 0.04 and 0.22.
            multiplier -= Math.Clamp((guard.FlashRisk - 0.50) * 0.34, 0.04, 0.22);
        }

        if (guard.LowSignalRisk >= 0.70)
        {
            // Low signal 0.75 gives (0.15 × 0.30) = 0.045 off the multiplier, within the range
            // 0.04 to 0.18.
            multiplier -= Math.Clamp((guard.LowSignalRisk - 0.60) * 0.30, 0.04, 0.18);
        }

        if (guard.MotionAnalyzerConfidence > 0 && guard.MotionAnalyzerConfidence < 0.28)
        {
            multiplier -= 0.12;
        }

        // Even with all three penalties at their maximum, 1 − 0.22 − 0.18 − 0.12 = 0.48, which is
        // floored to 0.54, so confidence drops by at most 46%.
        target.Confidence = Math.Clamp(target.Confidence * Math.Clamp(multiplier, 0.54, 1.0), 0, 1);
        target.TemporalStability = Math.Clamp(target.TemporalStability * 0.88, 0, 1);
        // The tag is added only once, but a repeated Apply still overwrites the hints, appends the
        // reason again, and compounds both reductions.
        if (!target.Tags.Contains("bad-light-guard"))
        {
            target.Tags.Add("bad-light-guard");
        }

        target.NumericHints["guard.flashRisk"] = guard.FlashRisk;
        target.NumericHints["guard.lowSignalRisk"] = guard.LowSignalRisk;
        target.Reason = string.IsNullOrWhiteSpace(target.Reason)
            ? guard.Reason
            : target.Reason + " | " + guard.Reason;
        return target;
    }
}
