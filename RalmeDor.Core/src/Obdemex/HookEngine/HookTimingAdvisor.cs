/*
 * Suggests three beat times for a hook clip from its audio length and whichever timing evidence is
 * present. Analyze tries action-contract events first, then narrative segments, then fixed ratios
 * adjusted by compression and pressure scores, and only the first available source shapes the
 * beats. Each path clamps every beat to keep a minimum gap after the previous one and a margin
 * before the clip end. The result goes into a HookTimingDescriptor with one reason string per
 * beat, and is optionally logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;

namespace RalmeDor.Core.Obdemex.HookEngine;

public sealed class HookTimingAdvisor
{
    private static readonly ILogger Log = Serilog.Log.ForContext<HookTimingAdvisor>();

    public HookTimingDescriptor Analyze(
        double audioDurationSeconds,
        double? existingBeat1,
        double? existingBeat2,
        double? existingBeat3,
        bool hasVoiceover,
        double curiosityPotentialScore,
        double earlyNarrativeImportanceScore,
        IReadOnlyList<HookNarrativeSegment>? segments = null,
        HookActionContract? actionContract = null,
        bool emitLog = true)
    {
        // A duration of 0.05 s or less is treated as unknown and replaced by 9.5 s.
        var duration = audioDurationSeconds > 0.05 ? audioDurationSeconds : 9.5;
        // Compression is 0 for clips of 11 s or more and rises by 0.1 for each second shorter,
        // reaching 1 at 1 s; a 6 s clip gives 0.5.
        var compression = Clamp01((11d - Math.Min(11d, duration)) / 10d);
        // Curiosity is weighted 60% and early importance 40%; pressure only affects the ratio
        // branch.
        var pressure = Clamp01(curiosityPotentialScore * 0.6 + earlyNarrativeImportanceScore * 0.4);
        var speechEnergy = hasVoiceover ? 0.82 : 0.42;
        var audioPeak = hasVoiceover ? 0.66 : 0.36;

        double beat1;
        double beat2;
        double beat3;
        var cueDrivenTimingUsed = false;
        // A null contract or a null event list yields an empty list, which sends control to the
        // segment or ratio branch.
        var events = actionContract?.Events?.OrderBy(x => x.StartSeconds).ToList() ?? new List<HookActionEvent>();
        var firstCue = events.FirstOrDefault();
        // The middle beat follows the most important event that is not a handoff, with ties going
        // to the earlier event.
        var midBuild = events
            .Where(x => x.ActionKind != HookActionKind.PayoffHandoff)
            .OrderByDescending(x => x.Importance)
            .ThenBy(x => x.StartSeconds)
            .FirstOrDefault();
        // When there is no PayoffHandoff event, the latest-starting event of any kind stands in.
        var payoffHandoff = events
            .Where(x => x.ActionKind == HookActionKind.PayoffHandoff)
            .OrderByDescending(x => x.Importance)
            .ThenBy(x => x.StartSeconds)
            .FirstOrDefault() ?? events.OrderByDescending(x => x.StartSeconds).FirstOrDefault();
        string beat1Reason;
        string beat2Reason;
        string beat3Reason;
        if (events.Count > 0)
        {
            cueDrivenTimingUsed = true;
            // Example: an earliest cue at 3 s gives 3 × 0.22 + 0.72 = 1.38 s, and the result is
            // held within 0.85–2.1 s.
            var actionBeat1 = firstCue is null
                ? Math.Max(0.9, duration * 0.14)
                : Math.Max(0.85, Math.Min(2.1, firstCue.StartSeconds * 0.22 + 0.72));
            var actionBeat2 = midBuild is null
                ? Math.Max(actionBeat1 + 1.05, duration * 0.46)
                : Math.Max(actionBeat1 + 1.0, Math.Min(duration - 1.55, midBuild.StartSeconds));
            var actionBeat3 = payoffHandoff is null
                ? Math.Max(actionBeat2 + 1.1, duration * 0.8)
                : Math.Max(actionBeat2 + 0.95, Math.Min(duration - 0.35, payoffHandoff.StartSeconds));

            // Beat 1 may not exceed 30% of the clip or 2.1 s; below 2.4 s that cap falls under
            // 0.72 and Clamp keeps the 0.72 floor. Beats 2 and 3 sit at least 0.95 s and 0.9 s
            // after their predecessor, and their upper bound is widened to keep that gap even past
            // the clip end.
            beat1 = Clamp(actionBeat1, 0.72, Math.Min(2.1, duration * 0.30));
            beat2 = Clamp(actionBeat2, beat1 + 0.95, Math.Max(beat1 + 1.1, duration - 1.55));
            beat3 = Clamp(actionBeat3, beat2 + 0.9, Math.Max(beat2 + 1.05, duration - 0.38));
            beat1Reason = firstCue is null
                ? "No explicit cue event. Opening beat used a conservative cue-driven default."
                : $"Opening beat biased by earliest event {firstCue.ActionKind} at {firstCue.StartSeconds:0.00}s.";
            beat2Reason = midBuild is null
                ? "No explicit build event. Middle beat used a conservative cue-driven default."
                : $"Middle beat biased by {midBuild.ActionKind} at {midBuild.StartSeconds:0.00}s.";
            beat3Reason = payoffHandoff is null
                ? "No explicit payoff handoff event. Payoff beat used the last available event."
                : $"Payoff beat biased by {payoffHandoff.ActionKind} at {payoffHandoff.StartSeconds:0.00}s.";
        }
        else if (segments is not null && segments.Count > 0)
        {
            // Each role lookup falls back by position: the first segment for the hook, the second
            // (or only) segment for escalation, and the last segment for payoff. Segment ratios
            // are read as fractions of the clip.
            var hook = segments.FirstOrDefault(x => x.ShotRole == HookShotRole.Hook) ?? segments[0];
            var escalation = segments.FirstOrDefault(x => x.ShotRole == HookShotRole.Escalation) ?? segments[Math.Min(1, segments.Count - 1)];
            var payoff = segments.LastOrDefault(x => x.ShotRole == HookShotRole.Payoff) ?? segments[^1];
            beat1 = Clamp(duration * Math.Min(0.26, Math.Max(0.08, hook.EndRatio * 0.92)), 0.72, Math.Min(2.05, duration * 0.28));
            // Beat 2 targets 52% of the sum of the escalation's start and end ratios, slightly
            // past its midpoint. It stays at least 0.1 after beat 1's ratio and at most 0.68. Beat
            // 3 targets 60% of the way through the payoff segment.
            beat2 = Clamp(duration * Math.Min(0.68, Math.Max(beat1 / duration + 0.1, (escalation.EndRatio + escalation.StartRatio) * 0.52)), beat1 + 1.0, Math.Max(beat1 + 1.15, duration - 1.55));
            beat3 = Clamp(duration * Math.Min(0.94, Math.Max(beat2 / duration + 0.12, payoff.StartRatio + (payoff.EndRatio - payoff.StartRatio) * 0.6)), beat2 + 0.9, Math.Max(beat2 + 1.05, duration - 0.38));
            beat1Reason = "Segment-based fallback from narrative segmentation.";
            beat2Reason = "Escalation segment controlled the middle beat.";
            beat3Reason = "Payoff segment controlled the final beat.";
        }
        else
        {
            // Higher compression and pressure pull every ratio earlier. Example: a 10 s clip
            // (compression 0.1) with pressure 0.5 gives ratios 0.132, 0.437 and 0.773, which are
            // beats at 1.32, 4.37 and 7.73 s, all within their clamps.
            var hookRatio = Clamp(0.16 - compression * 0.03 - pressure * 0.05, 0.09, 0.18);
            var buildRatio = Clamp(0.46 - compression * 0.03 - pressure * 0.04, 0.34, 0.56);
            var payoffRatio = Clamp(0.79 - compression * 0.02 - pressure * 0.03, 0.68, 0.88);

            beat1 = Clamp(duration * hookRatio, 0.9, Math.Min(2.1, duration * 0.30));
            beat2 = Clamp(duration * buildRatio, beat1 + 0.85, Math.Max(beat1 + 1.05, duration - 1.4));
            beat3 = Clamp(duration * payoffRatio, beat2 + 0.85, Math.Max(beat2 + 1.05, duration - 0.45));
            beat1Reason = "Fallback ratio timing used because no cues or segments were available.";
            beat2Reason = "Fallback ratio timing used because no cues or segments were available.";
            beat3Reason = "Fallback ratio timing used because no cues or segments were available.";
        }

        // Existing beats pass through unchanged for comparison; only early importance is clamped,
        // and curiosity is not stored.
        var descriptor = new HookTimingDescriptor
        {
            AudioDurationSeconds = duration,
            HasVoiceover = hasVoiceover,
            ExistingBeat1Seconds = existingBeat1,
            ExistingBeat2Seconds = existingBeat2,
            ExistingBeat3Seconds = existingBeat3,
            SuggestedBeat1Seconds = beat1,
            SuggestedBeat2Seconds = beat2,
            SuggestedBeat3Seconds = beat3,
            HookCompressionScore = compression,
            EarlyAudioPeakScore = audioPeak,
            EarlySpeechEnergyScore = speechEnergy,
            EarlyNarrativeImportanceScore = Clamp01(earlyNarrativeImportanceScore),
            CueDrivenTimingUsed = cueDrivenTimingUsed,
            Beat1Reason = beat1Reason,
            Beat2Reason = beat2Reason,
            Beat3Reason = beat3Reason
        };

        if (emitLog)
        {
            Log.Information(
                "[HOOK_TIMING_V2] Duration={Duration:F3}s Segments={Segments} Events={Events} CueDriven={CueDriven} B1={B1:F3}s B2={B2:F3}s B3={B3:F3}s HasVoice={HasVoice}",
                duration,
                segments?.Count ?? 0,
                events.Count,
                cueDrivenTimingUsed,
                beat1,
                beat2,
                beat3,
                hasVoiceover);
        }

        return descriptor;
    }

    /// <summary>
    /// Math.Max is applied last, so min wins over an inverted range.
    /// </summary>
    private static double Clamp(double value, double min, double max) => Math.Max(min, Math.Min(max, value));
    private static double Clamp01(double value) => Clamp(value, 0, 1);
}
