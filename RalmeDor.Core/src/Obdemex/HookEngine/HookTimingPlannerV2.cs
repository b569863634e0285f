/*
 * Turns a narration timing map into three suggested hook beat times, plus the timing windows and
 * scores around them. When the context has no timing map, it hands the whole job to
 * HookTimingAdvisor. Otherwise Analyze first gets windows, either the map's own suggested windows
 * or windows rebuilt from story timing units. It picks each beat from an honored manual value, the
 * window midpoint or a fixed default. It then clamps the beats one after another, so each bound
 * depends on the earlier beat and on a late-payoff floor scaled by node count. The unit resolvers
 * share one rule: keep only non-null units with positive length, sort them by start, then walk a
 * chain of fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;

namespace RalmeDor.Core.Obdemex.HookEngine;

public sealed class HookTimingPlannerV2
{
    private static readonly ILogger Log = Serilog.Log.ForContext<HookTimingPlannerV2>();
    /// <summary>
    /// Used only when the context or its NarrationTiming is null.
    /// </summary>
    private readonly HookTimingAdvisor _fallback = new HookTimingAdvisor();

    public HookTimingDescriptor Analyze(
        HookEngineContext context,
        HookNarrativeDescriptor narrative,
        IReadOnlyList<HookNarrativeSegment> segments,
        HookActionContract actionContract,
        bool emitLog)
    {
        // The context itself may be null on this path, so every read uses ?. with a default: no
        // audio becomes 0 seconds and no narrative becomes an importance of 0.
        if (context?.NarrationTiming == null)
        {
            return _fallback.Analyze(
                context?.AudioDurationSeconds ?? 0d,
                context?.ExistingBeat1Seconds,
                context?.ExistingBeat2Seconds,
                context?.ExistingBeat3Seconds,
                !string.IsNullOrWhiteSpace(context?.VoiceoverPath),
                0d,
                narrative?.EarlyNarrativeImportanceScore ?? 0d,
                segments,
                actionContract,
                emitLog);
        }

        var map = context.NarrationTiming;
        var windows = ResolveWindows(context, map);
        // When the policy declines manual beats, all three are nulled, so window midpoints or
        // defaults decide the beats instead.
        var honorManualBeats = StoryTimingOwnershipPolicy.ShouldHonorManualBeats(context);
        var existingBeat1 = honorManualBeats ? context.ExistingBeat1Seconds : null;
        var existingBeat2 = honorManualBeats ? context.ExistingBeat2Seconds : null;
        var existingBeat3 = honorManualBeats ? context.ExistingBeat3Seconds : null;
        // Duration comes from the map, then from the audio, and last from the final sentence end
        // with a floor of 1 second, so the clamps below never work on a zero total.
        var totalSeconds = map.DurationSeconds > 0.05 ? map.DurationSeconds : context.AudioDurationSeconds;
        if (totalSeconds <= 0.05)
        {
            totalSeconds = Math.Max(1.0, map.Sentences.LastOrDefault()?.EndSeconds ?? 0d);
        }

        // Each default sits after the previous beat: with beat1 = 1.0 the defaults become 3.0 and
        // 6.0, and with beat1 = 2.5 beat2 defaults to 3.3.
        var beat1 = ResolveBeat(windows.Beat1Window, existingBeat1, 1.0);
        var beat2 = ResolveBeat(windows.Beat2Window, existingBeat2, Math.Max(beat1 + 0.8, 3.0));
        var beat3 = ResolveBeat(windows.Beat3Window, existingBeat3, Math.Max(beat2 + 0.8, 6.0));
        // Example: 20 s with 5 nodes gives 20 × 0.72 = 14.4 s, which is the earliest point beat3
        // may take.
        var latePayoffFloor = ResolveLatePayoffFloor(totalSeconds, Math.Max(1, context.ResolvedNodeCount));
        // Beat1 upper bound is max(0.2, min(0.3T, T − 1.2)); for T = 20 that is min(6, 18.8) = 6
        // s.
        beat1 = StoryTimingOwnershipPolicy.ClampBeat(
            beat1,
            0.08,
            Math.Max(0.2, Math.Min(totalSeconds * 0.3d, totalSeconds - 1.2d)));
        // Beat2 must stay 0.45 s before the payoff floor and 0.8 s before the end, but the upper
        // bound never drops below beat1 + 0.6. For T = 20 and floor 14.4, the upper bound is
        // 13.95.
        beat2 = StoryTimingOwnershipPolicy.ClampBeat(
            beat2,
            beat1 + 0.35,
            Math.Max(beat1 + 0.6d, Math.Min(latePayoffFloor - 0.45d, totalSeconds - 0.8d)));
        var beat3Floor = Math.Max(beat2 + 0.45d, latePayoffFloor);
        // The upper bound is kept at least 0.1 s above the floor, so a floor near the end of the
        // audio still leaves a range to clamp into.
        var beat3Clamp = Math.Max(beat3Floor + 0.1d, totalSeconds - 0.1d);
        beat3 = StoryTimingOwnershipPolicy.ClampBeat(beat3, beat3Floor, beat3Clamp);

        // ExistingBeat fields record the raw context values even when the policy ignored them, and
        // AudioDurationSeconds does not apply the last-sentence fallback used for totalSeconds.
        var descriptor = new HookTimingDescriptor
        {
            AudioDurationSeconds = map.DurationSeconds > 0.05 ? map.DurationSeconds : context.AudioDurationSeconds,
            HasVoiceover = !string.IsNullOrWhiteSpace(context.VoiceoverPath),
            ExistingBeat1Seconds = context.ExistingBeat1Seconds,
            ExistingBeat2Seconds = context.ExistingBeat2Seconds,
            ExistingBeat3Seconds = context.ExistingBeat3Seconds,
            SuggestedBeat1Seconds = beat1,
            SuggestedBeat2Seconds = beat2,
            SuggestedBeat3Seconds = beat3,
            HookCompressionScore = ComputeHookCompressionScore(map.DurationSeconds, windows),
            EarlyAudioPeakScore = map.Words.Count > 0 ? map.Words.Take(Math.Max(1, map.Words.Count / 5)).Average(x => x.EmphasisScore) : 0.35d,
            EarlySpeechEnergyScore = Math.Min(1.0d, 0.3d + (map.Sentences.FirstOrDefault()?.TensionScore ?? 0d) * 0.6d),
            EarlyNarrativeImportanceScore = narrative?.EarlyNarrativeImportanceScore ?? 0d,
            CueDrivenTimingUsed = map.Events.Count > 0 || (context.UseStoryTimingUnitV1 && map.StoryTimingUnits?.HasUnits == true),
            Beat1Reason = BuildReason(
                "Beat1",
                windows.Beat1Window,
                map.Events.FirstOrDefault(x => x.Type == NarrationEventType.HookClaim),
                map.StoryTimingUnits?.Units.FirstOrDefault(x => x.Role == StoryTimingUnitRole.Hook)),
            Beat2Reason = BuildReason(
                "Beat2",
                windows.Beat2Window,
                map.Events.FirstOrDefault(x => x.Type == NarrationEventType.Disturbance || x.Type == NarrationEventType.Escalation || x.Type == NarrationEventType.Reveal),
                ResolveBeat2Unit(map)),
            Beat3Reason = BuildReason(
                "Beat3",
                windows.Beat3Window,
                map.Events.FirstOrDefault(x => x.Type == NarrationEventType.Payoff),
                ResolvePayoffUnit(map.StoryTimingUnits)),
            UsedNarrationTimingMap = true,
            PreHookWindow = windows.PreHookWindow,
            Beat1Window = windows.Beat1Window,
            Beat2Window = windows.Beat2Window,
            Beat3Window = windows.Beat3Window,
            Reveal12Window = windows.Reveal12Window,
            Reveal23Window = windows.Reveal23Window,
            PayoffLockWindow = windows.PayoffLockWindow,
            TimingConfidenceLevel = map.ConfidenceLevel
        };

        if (emitLog)
        {
            Log.Information(
                "[HOOK_TIMING_V2] Card={CardId} Source={Source} Confidence={Confidence} B1={Beat1:F3} B2={Beat2:F3} B3={Beat3:F3}",
                context.CardId,
                context.UseStoryTimingUnitV1 && map.StoryTimingUnits?.HasUnits == true
                    ? map.TimingSourceSummary + " + StoryTimingUnitV2Light"
                    : map.TimingSourceSummary,
                map.ConfidenceLevel,
                descriptor.SuggestedBeat1Seconds,
                descriptor.SuggestedBeat2Seconds,
                descriptor.SuggestedBeat3Seconds);
        }

        return descriptor;
    }

    /// <summary>
    /// Falls back to the map's precomputed windows unless the story-timing-unit flag is on and
    /// units exist; otherwise it rebuilds every window from unit roles and hold limits.
    /// </summary>
    private static NarrationSuggestedWindows ResolveWindows(HookEngineContext context, NarrationTimingMap map)
    {
        if (context?.UseStoryTimingUnitV1 != true || map?.StoryTimingUnits?.HasUnits != true)
        {
            return map?.SuggestedWindows ?? new NarrationSuggestedWindows();
        }

        var unitMap = map.StoryTimingUnits!;
        // Nodes are assigned on the unit map before any unit is read, using at least one node.
        new StoryTimingUnitNodeAllocator().AssignNodes(unitMap, Math.Max(1, context.ResolvedNodeCount));
        var units = unitMap.Units
            .Where(x => x != null && x.EndSeconds > x.StartSeconds)
            .OrderBy(x => x.StartSeconds)
            .ToList();
        if (units.Count == 0)
        {
            return map.SuggestedWindows ?? new NarrationSuggestedWindows();
        }

        var totalSeconds = map.DurationSeconds > 0.05 ? map.DurationSeconds : context.AudioDurationSeconds;
        if (totalSeconds <= 0.05)
        {
            totalSeconds = Math.Max(units.Last().EndSeconds, 1d);
        }
        var windows = new NarrationSuggestedWindows();

        // Missing roles fall back in turn: hook to the first unit, payoff to the last, reveal to
        // hook, and beat2 to reveal.
        var hook = units.FirstOrDefault(x => x.Role == StoryTimingUnitRole.Hook) ?? units[0];
        var payoff = ResolvePayoffUnit(unitMap) ?? units[^1];
        var reveal = ResolveRevealUnit(units, payoff) ?? hook;
        var beat2 = ResolveBeat2Unit(map) ?? reveal;
        var latePayoffFloor = ResolveLatePayoffFloor(totalSeconds, Math.Max(1, context.ResolvedNodeCount));

        // The pre-hook window runs from 0 to the hook start, held between 0.08 and 0.30 s.
        windows.PreHookWindow = TimingWindow.FromBounds(
            0d,
            Math.Min(0.30d, Math.Max(0.08d, hook.StartSeconds)),
            0.72d);

        // Beat1 must end at least at min(0.24T, hook start + max hold) and at most at min(0.26T,
        // hook start + max(min hold, 1.35)), which keeps it in the first quarter of the audio.
        windows.Beat1Window = CreateRoleWindow(
            hook,
            totalSeconds,
            Math.Min(totalSeconds * 0.24d, hook.StartSeconds + hook.MaxHoldSeconds),
            Math.Min(totalSeconds * 0.26d, hook.StartSeconds + Math.Max(hook.MinHoldSeconds, 1.35d)),
            0.84d);

        // Capping the end at latePayoffFloor − 0.7 keeps beat2 well clear of the payoff region.
        windows.Beat2Window = CreateRoleWindow(
            beat2,
            totalSeconds,
            beat2.StartSeconds + Math.Min(beat2.MinHoldSeconds, 1.25d),
            Math.Min(
                latePayoffFloor - 0.7d,
                beat2.StartSeconds + Math.Max(beat2.MinHoldSeconds, Math.Min(beat2.MaxHoldSeconds, 1.85d))),
            0.80d);

        // Beat3 starts no earlier than the late floor and lasts at least max(0.85 s, min hold). It
        // is limited by the payoff end and by T − 0.04.
        var beat3Start = Math.Max(payoff.StartSeconds, latePayoffFloor);
        var beat3End = Math.Min(
            totalSeconds - 0.04d,
            Math.Max(beat3Start + Math.Max(0.85d, payoff.MinHoldSeconds), Math.Min(payoff.EndSeconds, beat3Start + Math.Max(payoff.MinHoldSeconds, payoff.MaxHoldSeconds))));
        if (beat3End <= beat3Start)
        {
            beat3End = Math.Min(totalSeconds - 0.04d, beat3Start + Math.Max(0.85d, payoff.MinHoldSeconds));
        }
        windows.Beat3Window = TimingWindow.FromBounds(beat3Start, beat3End, 0.85d);

        // Reveal12 bridges the transition: it starts near the last 0.2 s of beat1 (at least 0.18 s
        // into it) and ends just after beat2 starts, with 0.22 s as a minimum length.
        var reveal12Start = Math.Max(windows.Beat1Window.StartSeconds + 0.18d, windows.Beat1Window.EndSeconds - 0.2d);
        var reveal12End = Math.Min(windows.Beat2Window.StartSeconds + 0.24d, Math.Max(reveal12Start + 0.22d, windows.Beat2Window.StartSeconds + 0.1d));
        if (reveal12End <= reveal12Start)
        {
            reveal12End = reveal12Start + 0.22d;
        }
        windows.Reveal12Window = TimingWindow.FromBounds(reveal12Start, reveal12End, 0.76d);

        // Clamp lets the lower bound win when beat2's end and beat3's start leave no room.
        var reveal23Start = Clamp(reveal.StartSeconds, windows.Beat2Window.EndSeconds + 0.14d, windows.Beat3Window.StartSeconds - 0.16d);
        // Despite the names, reveal23End is the window's start and reveal23Floor is its end. The
        // start is at least 0.16 s after beat2, and the end stays 0.08 s before beat3.
        var reveal23End = Math.Max(
            windows.Beat2Window.EndSeconds + 0.16d,
            Math.Min(
                reveal23Start - 0.18d,
                windows.Beat3Window.StartSeconds - 0.55d));
        var reveal23Floor = Math.Min(
            windows.Beat3Window.StartSeconds - 0.08d,
            Math.Max(reveal23End + 0.24d, reveal23Start + Math.Min(0.18d, reveal.MinHoldSeconds * 0.35d)));
        if (reveal23Floor <= reveal23End)
        {
            reveal23Floor = Math.Min(windows.Beat3Window.StartSeconds - 0.08d, reveal23End + 0.24d);
        }
        windows.Reveal23Window = TimingWindow.FromBounds(
            reveal23End,
            reveal23Floor,
            0.8d);

        // The payoff lock runs from beat3's start (or the floor) to 0.06 s before the end, and is
        // at least 0.3 s long.
        var lockStart = Math.Max(windows.Beat3Window.StartSeconds, latePayoffFloor);
        windows.PayoffLockWindow = TimingWindow.FromBounds(
            lockStart,
            Math.Max(lockStart + 0.3d, totalSeconds - 0.06d),
            0.86d);

        return windows;
    }

    /// <summary>
    /// Picks, in order: the first Escalation/Build unit after the earliest unit that starts before
    /// the reveal; then the first Reveal after the earliest unit; then any unit with a higher Index
    /// than the earliest; then the reveal. It returns null without units.
    /// </summary>
    private static StoryTimingUnit ResolveBeat2Unit(NarrationTimingMap map)
    {
        if (map?.StoryTimingUnits?.HasUnits != true)
        {
            return null;
        }

        var units = map.StoryTimingUnits.Units
            .Where(x => x != null && x.EndSeconds > x.StartSeconds)
            .OrderBy(x => x.StartSeconds)
            .ToList();
        if (units.Count == 0)
        {
            return null;
        }

        var reveal = ResolveRevealUnit(units, ResolvePayoffUnit(map.StoryTimingUnits));
        return units.FirstOrDefault(x => x.Index > units.First().Index
                   && (x.Role == StoryTimingUnitRole.Escalation || x.Role == StoryTimingUnitRole.Build)
                   && (reveal == null || x.StartSeconds < reveal.StartSeconds))
               ?? units.FirstOrDefault(x => x.Index > units.First().Index && x.Role == StoryTimingUnitRole.Reveal)
               ?? units.FirstOrDefault(x => x.Index > units.First().Index)
               ?? reveal;
    }

    /// <summary>
    /// Prefers the last Payoff or Aftermath unit, then the last Reveal, then the last non-Cta unit,
    /// then simply the last unit.
    /// </summary>
    private static StoryTimingUnit ResolvePayoffUnit(StoryTimingUnitMap map)
    {
        if (map?.HasUnits != true)
        {
            return null;
        }

        var units = map.Units
            .Where(x => x != null && x.EndSeconds > x.StartSeconds)
            .OrderBy(x => x.StartSeconds)
            .ToList();
        return units.LastOrDefault(x => x.Role == StoryTimingUnitRole.Payoff || x.Role == StoryTimingUnitRole.Aftermath)
               ?? units.LastOrDefault(x => x.Role == StoryTimingUnitRole.Reveal)
               ?? units.LastOrDefault(x => x.Role != StoryTimingUnitRole.Cta)
               ?? units.LastOrDefault();
    }

    /// <summary>
    /// With a null payoff, the start and index limits become maximum values, so every unit
    /// qualifies. The chain is: the last Reveal before the payoff start, then the last
    /// Escalation/Build, then any earlier unit, and last the first unit.
    /// </summary>
    private static StoryTimingUnit ResolveRevealUnit(
        IReadOnlyList<StoryTimingUnit> units,
        StoryTimingUnit payoff)
    {
        if (units == null || units.Count == 0)
        {
            return null;
        }

        var payoffStart = payoff?.StartSeconds ?? double.MaxValue;
        var payoffIndex = payoff?.Index ?? int.MaxValue;
        return units.LastOrDefault(x => x.Role == StoryTimingUnitRole.Reveal && x.StartSeconds < payoffStart)
               ?? units.LastOrDefault(x => x.Index < payoffIndex
                   && (x.Role == StoryTimingUnitRole.Escalation || x.Role == StoryTimingUnitRole.Build))
               ?? units.LastOrDefault(x => x.Index < payoffIndex)
               ?? units.FirstOrDefault();
    }

    /// <summary>
    /// The hold is the unit duration clamped to [min hold, max hold], using min hold when the
    /// duration is near zero. The end is at least start + 0.18 and minEndFloor. maxEndClamp only
    /// applies when it still leaves 0.18 s, and the result always ends by T − 0.04.
    /// </summary>
    private static TimingWindow CreateRoleWindow(
        StoryTimingUnit unit,
        double totalSeconds,
        double minEndFloor,
        double maxEndClamp,
        double confidence)
    {
        var start = Clamp(unit.StartSeconds, 0d, Math.Max(0d, totalSeconds - 0.12d));
        var roleHold = Math.Max(
            unit.MinHoldSeconds,
            Math.Min(unit.MaxHoldSeconds, unit.DurationSeconds > 0.05 ? unit.DurationSeconds : unit.MinHoldSeconds));
        var end = Math.Max(start + Math.Max(0.18d, roleHold), Math.Max(start + 0.18d, minEndFloor));
        if (maxEndClamp > start + 0.18d)
        {
            end = Math.Min(end, maxEndClamp);
        }

        end = Clamp(end, start + 0.18d, totalSeconds - 0.04d);
        return TimingWindow.FromBounds(start, end, confidence);
    }

    /// <summary>
    /// Ratios by node count: under 3 → 0.70, 3 → 0.78, 4–5 → 0.72, 6–7 → 0.77, 8–9 → 0.80, and 10
    /// or more → 0.82.
    /// </summary>
    private static double ResolveLatePayoffFloor(double totalSeconds, int nodeCount)
    {
        if (totalSeconds <= 0.05)
        {
            return 0d;
        }

        var floorRatio = nodeCount >= 4
            ? (nodeCount >= 8
                ? (nodeCount >= 10 ? 0.82d : 0.80d)
                : (nodeCount >= 6 ? 0.77d : 0.72d))
            : (nodeCount >= 3 ? 0.78d : 0.70d);

        return totalSeconds * floorRatio;
    }

    /// <summary>
    /// A manual beat above 0.05 s wins, then a valid window midpoint, then the caller's default.
    /// </summary>
    private static double ResolveBeat(TimingWindow window, double? existing, double fallback)
    {
        if (existing.HasValue && existing.Value > 0.05)
        {
            return existing.Value;
        }

        if (window != null && window.IsValid)
        {
            return window.MidpointSeconds();
        }

        return fallback;
    }

    /// <summary>
    /// The wording depends on which anchors exist; an event or unit is only named when the window
    /// is valid.
    /// </summary>
    private static string BuildReason(string label, TimingWindow window, NarrationEvent ev, StoryTimingUnit unit)
    {
        if (window != null && window.IsValid && unit != null && ev != null)
        {
            return $"{label} anchored to {unit.Role}/{ev.Type} window {window.StartSeconds:0.00}-{window.EndSeconds:0.00}s.";
        }

        if (window != null && window.IsValid && unit != null)
        {
            return $"{label} derived from {unit.Role} unit window {window.StartSeconds:0.00}-{window.EndSeconds:0.00}s.";
        }

        if (window != null && window.IsValid && ev != null)
        {
            return $"{label} anchored to {ev.Type} window {window.StartSeconds:0.00}-{window.EndSeconds:0.00}s.";
        }

        if (window != null && window.IsValid)
        {
            return $"{label} derived from timing window {window.StartSeconds:0.00}-{window.EndSeconds:0.00}s.";
        }

        return label + " fell back to default timing.";
    }

    /// <summary>
    /// Earlier beat1 windows score closer to 1: a midpoint of 2 s in 20 s gives 1 − 0.1 = 0.9. The
    /// score is 0.5 when the duration or the window is unusable.
    /// </summary>
    private static double ComputeHookCompressionScore(double durationSeconds, NarrationSuggestedWindows windows)
    {
        if (durationSeconds <= 0.05 || windows?.Beat1Window == null || !windows.Beat1Window.IsValid)
        {
            return 0.5d;
        }

        return Math.Max(0d, Math.Min(1d, 1d - (windows.Beat1Window.MidpointSeconds() / Math.Max(1d, durationSeconds))));
    }

    /// <summary>
    /// An inverted range collapses to min, so min always wins over max.
    /// </summary>
    private static double Clamp(double value, double min, double max)
    {
        if (max < min)
        {
            max = min;
        }

        return Math.Max(min, Math.Min(max, value));
    }
}
