/*
 * Rates the visual weight around the playhead and compares it with the weight near the ending.
 * Weight at a time is the sum of the look weights of enabled local effect events within 0.75 s of
 * that time. For the current moment, the auditioned item's weight is added. One Info budget label
 * is always added, plus a Warning when the middle clearly outweighs the ending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector.LookAudition.Guards;

public sealed class SceneDirectorMomentBudgetService
{
    public void Evaluate(
        SceneDirectorLookAuditionGuardContext context,
        SceneDirectorLookAuditionItem item,
        List<SceneDirectorLookGuardMessage> messages)
    {
        // Example: the playhead overlaps a RevealPulse (0.85) and the item is PowerSurge (0.82),
        // giving 1.67, which rates as Medium.
        var currentWeight = ResolveMomentWeight(context, context.PlayheadSeconds) + SceneDirectorLookGuardHeuristics.ResolveLookWeight(item.ToyId);
        // The ending is sampled 1.4 s before the end; Math.Max clamps clips shorter than that to
        // time 0.
        var endingWeight = ResolveMomentWeight(context, Math.Max(0, context.TotalDurationSeconds - 1.4));
        var budget = currentWeight >= 2.1 ? "Strong" : currentWeight >= 1.2 ? "Medium" : "Light";
        messages.Add(new SceneDirectorLookGuardMessage(
            SceneDirectorLookGuardSeverity.Info,
            "Visual weight: " + budget + ".",
            "Keep the final reveal as the strongest beat."));

        // Example: duration 10, playhead 3 (under 7), current 2.0, ending 0.5. Since 2.0 > 1.6, it
        // warns. Clips of 4 s or less never warn.
        if (context.TotalDurationSeconds > 4 &&
            currentWeight > endingWeight + 1.1 &&
            context.PlayheadSeconds < context.TotalDurationSeconds * 0.7)
        {
            messages.Add(new SceneDirectorLookGuardMessage(
                SceneDirectorLookGuardSeverity.Warning,
                "Middle may outshine the ending.",
                "Save the loudest look for the reveal if this is a payoff Short."));
        }
    }

    private static double ResolveMomentWeight(SceneDirectorLookAuditionGuardContext context, double seconds)
    {
        if (context.Timeline == null)
        {
            return 0;
        }

        // An event counts if it overlaps the window from seconds minus 0.75 to seconds plus 0.75.
        // When ToyId is null, EffectId is weighed instead.
        return context.Timeline.Events
            .OfType<SceneDirectorLocalEffectEvent>()
            .Where(x => x.IsEnabled && x.StartTimeSeconds <= seconds + 0.75 && x.EndTimeSeconds >= seconds - 0.75)
            .Sum(x => SceneDirectorLookGuardHeuristics.ResolveLookWeight(x.ToyId ?? x.EffectId));
    }
}
