/*
 * Holds narration timing data and turns sentence and event timings into suggested edit windows.
 * NarrationTimingMap gathers word, sentence, pause and event timings with suggested windows and
 * story timing units for one narration. NarrationWindowPlanner.Build places a pre-hook window,
 * three beat windows, two reveal windows between beats and a payoff lock window, each later window
 * clamped against the one before it. StoryTimingOwnershipPolicy reads a HookEngineContext to
 * decide whether story timing units or manual beats govern beat timing. Neither model class adds
 * behaviour beyond derived durations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace RalmeDor.Core.Obdemex.HookEngine
{
    public sealed class NarrationTimingMap
    {
        public string SourceText { get; set; } = string.Empty;
        public string AudioPath { get; set; } = string.Empty;
        public double DurationSeconds { get; set; }
        public TimingConfidenceLevel ConfidenceLevel { get; set; }
        public List<NarrationWordTiming> Words { get; set; } = new();
        public List<NarrationSentenceTiming> Sentences { get; set; } = new();
        public List<NarrationPauseSegment> Pauses { get; set; } = new();
        public List<NarrationEvent> Events { get; set; } = new();
        public NarrationSuggestedWindows SuggestedWindows { get; set; } = new();
        public StoryTimingUnitMap StoryTimingUnits { get; set; } = new();
        /// <summary>
        /// Default description of where the timing came from, kept until something overwrites it.
        /// </summary>
        public string TimingSourceSummary { get; set; } = "Heuristic sentence timing";
    }

    public sealed class NarrationWindowPlanner
    {
        public NarrationSuggestedWindows Build(double durationSeconds, IReadOnlyList<NarrationSentenceTiming> sentences, IReadOnlyList<NarrationEvent> events)
        {
            // Durations of 0.05 s or less, including zero and negatives, are treated as 9.5 s so
            // the fractional bounds below stay positive.
            double total = durationSeconds > 0.05 ? durationSeconds : 9.5;
            var windows = new NarrationSuggestedWindows();
            // Sentences must have positive length, but events may have zero length because their
            // filter uses >=.
            var ordered = (sentences ?? Array.Empty<NarrationSentenceTiming>()).Where(x => x != null && x.EndSeconds > x.StartSeconds).OrderBy(x => x.StartSeconds).ToList();
            var orderedEvents = (events ?? Array.Empty<NarrationEvent>()).Where(x => x != null && x.EndSeconds >= x.StartSeconds).OrderBy(x => x.StartSeconds).ToList();
            // Each pick is the earliest event of its type or types by start time, or null when
            // none exists.
            NarrationEvent hook = orderedEvents.FirstOrDefault(x => x.Type == NarrationEventType.HookClaim);
            NarrationEvent middle = orderedEvents.FirstOrDefault(x => x.Type == NarrationEventType.Disturbance || x.Type == NarrationEventType.Escalation || x.Type == NarrationEventType.Reveal);
            NarrationEvent late = orderedEvents.FirstOrDefault(x => x.Type == NarrationEventType.Payoff);
            NarrationEvent cta = orderedEvents.FirstOrDefault(x => x.Type == NarrationEventType.CallToAction);

            NarrationSentenceTiming first = ordered.FirstOrDefault();
            NarrationSentenceTiming secondSentence = ordered.Skip(1).FirstOrDefault();
            NarrationSentenceTiming thirdSentence = ordered.Skip(2).FirstOrDefault();
            // Null when fewer than two valid sentences remain; it is only read as a fallback
            // payoff start.
            NarrationSentenceTiming penultimate = ordered.Count >= 2 ? ordered[ordered.Count - 2] : null;
            NarrationSentenceTiming last = ordered.LastOrDefault();

            // For total 10 s, min(0.30, 0.35) = 0.30 lies within [0.10, 0.40], giving 0–0.30. For
            // total 2 s, min(0.30, 0.07) = 0.07 is raised to the 0.10 floor.
            windows.PreHookWindow = TimingWindow.FromBounds(0, Clamp(Math.Min(0.30, total * 0.035), 0.10, Math.Min(0.40, total * 0.08)), 0.68);

            // The hook event is preferred, then the first sentence, then 12 % of the total. A hook
            // starting at 0.2 s with total 10 s is pushed to 0.55 s.
            double setupStart = hook != null ? Clamp(hook.StartSeconds, 0.55, Math.Min(1.85, total * 0.22))
                : first != null ? Clamp(first.StartSeconds, 0.55, Math.Min(1.85, total * 0.22))
                : Clamp(total * 0.12, 0.75, 1.80);
            double setupEnd = hook != null ? Clamp(hook.EndSeconds, 0.85, Math.Min(2.30, total * 0.28))
                : first != null ? Clamp(first.EndSeconds, 0.95, Math.Min(2.30, total * 0.28))
                : Clamp(total * 0.18, 0.95, 2.20);
            // Applies when clamping collapses or inverts the beat, giving it 0.75 s, capped at
            // 1.20 s before the end.
            if (setupEnd <= setupStart) setupEnd = Math.Min(total - 1.20, setupStart + 0.75);
            windows.Beat1Window = TimingWindow.FromBounds(setupStart, setupEnd, hook?.Confidence ?? 0.45);

            // Falls back from the first disturbance, escalation or reveal event, to the second
            // sentence, to a share of the total.
            double midStart = middle?.StartSeconds ?? secondSentence?.StartSeconds ?? Clamp(total * 0.42, windows.Beat1Window.EndSeconds + 1.10, total * 0.58);
            double midEnd = middle?.EndSeconds ?? thirdSentence?.EndSeconds ?? secondSentence?.EndSeconds ?? Clamp(total * 0.58, windows.Beat1Window.EndSeconds + 1.80, total * 0.72);
            // Keeps beat 2 at least 1.10 s after beat 1. With beat 1 ending at 1.5 s and total 10
            // s, the start is clamped into [2.6, 6.8].
            double safeMidStart = Clamp(midStart, windows.Beat1Window.EndSeconds + 1.10, Math.Max(windows.Beat1Window.EndSeconds + 1.40, total * 0.68));
            // Makes beat 2 at least 1.0 s long and caps its end at 78 % of the total, or 1.20 s
            // past its start when that is later.
            double safeMidEnd = Clamp(midEnd, safeMidStart + 1.0, Math.Max(safeMidStart + 1.20, total * 0.78));
            if (safeMidEnd <= safeMidStart) safeMidEnd = Math.Min(total - 1.60, safeMidStart + 1.40);
            windows.Beat2Window = TimingWindow.FromBounds(safeMidStart, safeMidEnd, middle?.Confidence ?? 0.44);

            // Falls back from the payoff event, to the last sentence start, to the penultimate
            // sentence end, to 86 % of the total.
            double payoffStart = late?.StartSeconds ?? last?.StartSeconds ?? penultimate?.EndSeconds ?? Clamp(total * 0.86, windows.Beat2Window.EndSeconds + 1.60, total - 1.20);
            double payoffEnd = late?.EndSeconds ?? last?.EndSeconds ?? Clamp(total * 0.97, payoffStart + 0.9, total - 0.05);
            // Keeps beat 3 at least 1.50 s after beat 2, normally no later than 1.25 s before the
            // end.
            double safePayoffStart = Clamp(payoffStart, windows.Beat2Window.EndSeconds + 1.50, Math.Max(windows.Beat2Window.EndSeconds + 1.80, total - 1.25));
            double safePayoffEnd = Clamp(payoffEnd, safePayoffStart + 0.75, total - 0.05);
            if (safePayoffEnd <= safePayoffStart) safePayoffEnd = Math.Min(total - 0.05, safePayoffStart + 1.10);
            windows.Beat3Window = TimingWindow.FromBounds(safePayoffStart, safePayoffEnd, late?.Confidence ?? 0.42);

            // Straddles the beat 1 to beat 2 boundary. With beat 1 at 1–2 s and beat 2 at 3–5 s,
            // From = 1.70 and To = min(3.45, 3.65) = 3.45.
            double reveal12From = Clamp(windows.Beat1Window.EndSeconds - 0.30, windows.Beat1Window.StartSeconds + 0.35, windows.Beat2Window.StartSeconds - 0.45);
            double reveal12To = Clamp(windows.Beat2Window.StartSeconds + Math.Min(0.45, windows.Beat2Window.DurationSeconds * 0.18), reveal12From + 0.35, windows.Beat2Window.StartSeconds + 0.65);
            if (reveal12To <= reveal12From) reveal12To = Math.Min(windows.Beat2Window.StartSeconds + 0.45, reveal12From + 0.35);
            // Takes the weaker confidence of the two beats it bridges.
            windows.Reveal12Window = TimingWindow.FromBounds(reveal12From, reveal12To, Math.Min(windows.Beat1Window.Confidence, windows.Beat2Window.Confidence));

            // Starts about 0.42 s before beat 3 but no earlier than 0.70 s after beat 2 ends, and
            // at most 0.12 s before beat 3.
            double reveal23From = Clamp(windows.Beat3Window.StartSeconds - 0.42, windows.Beat2Window.EndSeconds + 0.70, windows.Beat3Window.StartSeconds - 0.12);
            double reveal23To = Clamp(windows.Beat3Window.StartSeconds + Math.Min(0.22, windows.Beat3Window.DurationSeconds * 0.10), reveal23From + 0.20, windows.Beat3Window.StartSeconds + 0.28);
            if (reveal23To <= reveal23From) reveal23To = Math.Min(windows.Beat3Window.StartSeconds + 0.40, reveal23From + 0.28);
            windows.Reveal23Window = TimingWindow.FromBounds(reveal23From, reveal23To, Math.Min(windows.Beat2Window.Confidence, windows.Beat3Window.Confidence));

            // A call-to-action event can only push the lock later than beat 3's start, never
            // earlier.
            double payoffLockStart = cta != null ? Math.Max(windows.Beat3Window.StartSeconds, cta.StartSeconds) : windows.Beat3Window.StartSeconds;
            // Runs to 0.06 s before the end, and is at least 0.30 s long when the start is already
            // that late.
            windows.PayoffLockWindow = TimingWindow.FromBounds(payoffLockStart, Math.Max(payoffLockStart + 0.30, total - 0.06), windows.Beat3Window.Confidence);
            return windows;
        }

        /// <summary>
        /// When the range is inverted, the lower bound wins, so later windows stay after earlier
        /// ones even if they run past the total.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (max < min) return min;
            return Math.Max(min, Math.Min(max, value));
        }
    }

    public sealed class NarrationWordTiming
    {
        public string Text { get; set; } = string.Empty;
        public double StartSeconds { get; set; }
        public double EndSeconds { get; set; }
        public double EmphasisScore { get; set; }
        public double Confidence { get; set; } = 0.50;
        /// <summary>
        /// Reported as zero for inverted timings rather than negative.
        /// </summary>
        public double DurationSeconds => Math.Max(0, EndSeconds - StartSeconds);
    }

    internal static class StoryTimingOwnershipPolicy
    {
        /// <summary>
        /// True when timing/effects story logic should use timing units as canonical input.
        /// This intentionally does not force Hook Engine visual execution; it only decides
        /// which upstream timing source may be honored before visual planning/export.
        /// </summary>
        public static bool ShouldStoryTimingOwnBeats(HookEngineContext context)
        {
            // Only an explicit true enables unit ownership; a null context or a false flag yields
            // false.
            if (context?.UseStoryTimingUnitV1 != true)
                return false;

            // Units must also exist on the map, so an enabled flag with no units leaves ownership
            // elsewhere.
            return context.NarrationTiming?.StoryTimingUnits?.HasUnits == true;
        }

        public static bool ShouldHonorManualBeats(HookEngineContext context)
        {
            // Manual beats yield whenever story timing units own the beats, even with
            // KeepManualTiming set.
            return context?.KeepManualTiming == true && !ShouldStoryTimingOwnBeats(context);
        }

        public static double ClampBeat(double value, double min, double max)
        {
            // An inverted range collapses to min, matching the planner's Clamp.
            if (max < min)
                max = min;
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }
    }

    /// <summary>
    /// Narration-native timing unit. This is a timing/story authority only.
    /// Hook Engine can consume these later, but this model deliberately carries no render or FX side effects.
    /// </summary>
    public sealed class StoryTimingUnit
    {
        public int Index { get; set; }
        public string Text { get; set; } = string.Empty;
        public double Weight { get; set; } = 1.0;
        public StoryTimingUnitRole Role { get; set; }
        public double StartSeconds { get; set; }
        public double EndSeconds { get; set; }
        /// <summary>
        /// Zero when the end does not come after the start.
        /// </summary>
        public double DurationSeconds => EndSeconds > StartSeconds ? EndSeconds - StartSeconds : 0.0;
        public bool IsCritical { get; set; }
        public int RetentionPriority { get; set; }
        public double MinHoldSeconds { get; set; }
        public double MaxHoldSeconds { get; set; }
        /// <summary>
        /// Stays -1 until a scene group is assigned.
        /// </summary>
        public int SceneGroupId { get; set; } = -1;
        public string ExplainabilitySummary { get; set; } = string.Empty;
        public List<int> AssignedNodeIndices { get; set; } = new();
        /// <summary>
        /// False for both a null and an empty index list.
        /// </summary>
        public bool HasAssignedNodes => AssignedNodeIndices != null && AssignedNodeIndices.Count > 0;
    }
}
