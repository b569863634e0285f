/*
 * Adjusts a HookPlan in place from narration timing data. ApplyNarrationTimingWindows moves beat
 * times to the midpoints of the timing windows and sets pre-hook and transition durations from
 * window lengths. ApplyCinematicTimingFusion scales the pre-hook duration by timing confidence,
 * then picks the most important reveal, payoff and pause narration events to raise effect
 * intensities, motion strength and transition softness. In the cinematic pass every numeric change
 * goes through Math.Max, so it never lowers a value already in the plan. A locked authority
 * decision keeps effect IDs or beat times, but durations and intensities still change.
 */
using System;
using System.Linq;

namespace RalmeDor.Core.Obdemex.HookEngine;

internal static class HookTimingFusionAdvisor
{
    public static void ApplyNarrationTimingWindows(HookPlan plan, HookEngineContext context, HookTimingDescriptor timing, HookAuthorityDecision authority = null)
    {
        // Nothing changes unless the descriptor reports that a narration timing map was used.
        if (plan == null || timing == null || !timing.UsedNarrationTimingMap) return;
        // Beat times move only when manual beats are not honored and the authority does not lock
        // beats. A null authority yields null, not true, so it counts as unlocked.
        if (!StoryTimingOwnershipPolicy.ShouldHonorManualBeats(context))
        {
            if (authority?.UseLockedBeats != true)
            {
                // Each beat moves independently, and a null or invalid window leaves that beat
                // untouched.
                if (timing.Beat1Window?.IsValid == true) plan.Beat1Seconds = timing.Beat1Window.MidpointSeconds();
                if (timing.Beat2Window?.IsValid == true) plan.Beat2Seconds = timing.Beat2Window.MidpointSeconds();
                if (timing.Beat3Window?.IsValid == true) plan.Beat3Seconds = timing.Beat3Window.MidpointSeconds();
            }
        }
        // The pre-hook duration only grows, with a 0.08 s floor. For example, a current value of
        // 0.05 and a 0.06 s window give max(0.05, 0.08) = 0.08.
        if (timing.PreHookWindow?.IsValid == true) plan.PreHookDurationSeconds = Math.Max(plan.PreHookDurationSeconds, Math.Max(0.08, timing.PreHookWindow.DurationSeconds));
        // Transitions overwrite the plan's value, floored at 0.30 s, so a 0.2 s reveal window
        // yields 0.30.
        if (timing.Reveal12Window?.IsValid == true) plan.Transition12DurationSeconds = Math.Max(0.30, timing.Reveal12Window.DurationSeconds);
        if (timing.Reveal23Window?.IsValid == true) plan.Transition23DurationSeconds = Math.Max(0.30, timing.Reveal23Window.DurationSeconds);
    }

    public static void ApplyCinematicTimingFusion(HookPlan plan, HookEngineContext context, HookTimingDescriptor timing, HookActionContract contract, HookScoreSet scores, HookNarrativeDescriptor narrative, HookAuthorityDecision authority = null)
    {
        if (plan == null || timing == null) return;
        // Any confidence other than High or Medium, including unknown values, gets 0.84. For
        // example, a 0.5 s window at Medium becomes 0.46 s, and it applies only if that exceeds
        // the current duration.
        var confidenceScale = timing.TimingConfidenceLevel switch
        {
            TimingConfidenceLevel.High => 1.0,
            TimingConfidenceLevel.Medium => 0.92,
            _ => 0.84,
        };
        if (timing.PreHookWindow?.IsValid == true)
        {
            if (authority?.IsLocked != true)
                plan.PreHookEffectId = string.IsNullOrEmpty(plan.PreHookEffectId) ? "VS|Motion.CineHookPulse" : plan.PreHookEffectId;
            plan.PreHookDurationSeconds = Math.Max(plan.PreHookDurationSeconds, timing.PreHookWindow.DurationSeconds * confidenceScale);
        }
        // Each query takes the highest-importance event of its type, and the stable sort keeps the
        // earlier event on ties. A missing context, timing or event list yields null.
        var revealEvent = context?.NarrationTiming?.Events?.Where(x => x.Type == NarrationEventType.Reveal).OrderByDescending(x => x.ImportanceScore).FirstOrDefault();
        var payoffEvent = context?.NarrationTiming?.Events?.Where(x => x.Type == NarrationEventType.Payoff).OrderByDescending(x => x.ImportanceScore).FirstOrDefault();
        var pauseEvent = context?.NarrationTiming?.Events?.Where(x => x.Type == NarrationEventType.PauseBeforeImpact).OrderByDescending(x => x.ImportanceScore).FirstOrDefault();
        // This 0.14 s floor applies only when the plan uses the default pulse effect, whether it
        // was set above or was already there.
        if (pauseEvent != null && plan.PreHookEffectId == "VS|Motion.CineHookPulse") plan.PreHookDurationSeconds = Math.Max(plan.PreHookDurationSeconds, 0.14);
        if (revealEvent != null)
        {
            if (authority?.IsLocked != true)
                if (string.IsNullOrWhiteSpace(plan.Beat2EffectId)) plan.Beat2EffectId = "VS|Motion.CineAnchorFlow";
            // Importance 0.5 gives 0.62 + 0.11 = 0.73, and the result is capped at 1.0.
            plan.RevealIntensity = Math.Max(plan.RevealIntensity, Math.Min(1.0, 0.62 + revealEvent.ImportanceScore * 0.22));
        }
        if (payoffEvent != null)
        {
            if (authority?.IsLocked != true)
                plan.Beat3EffectId = "VS|Motion.CinePayoffLock";
            plan.Beat3EffectDurationSeconds = Math.Max(plan.Beat3EffectDurationSeconds, 0.85);
            plan.PayoffIntensity = Math.Max(plan.PayoffIntensity, Math.Min(1.0, 0.68 + payoffEvent.ImportanceScore * 0.22));
        }
        // The narrative descriptor's score is preferred, and the timing descriptor's score is used
        // only when the narrative is null.
        if ((narrative?.EarlyNarrativeImportanceScore ?? timing.EarlyNarrativeImportanceScore) > 0.7)
        {
            if (timing.PreHookWindow?.IsValid == true) plan.DirectorMotionStrength = Math.Max(plan.DirectorMotionStrength, 0.22);
        }
        if (contract?.Events?.Any() == true)
        {
            // Any() guarantees Average has input. For example, a mean importance of 0.5 over the
            // first four events gives a softness floor of 0.48 + 0.09 = 0.57.
            var importance = Math.Min(1.0, contract.Events.Take(4).Average(x => x.Importance));
            plan.TransitionSoftness = Math.Max(plan.TransitionSoftness, 0.48 + importance * 0.18);
        }
    }
}
