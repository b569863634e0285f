using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.App.Features.Story.Timing;

namespace RalmeDor.App.Features.Story.Reveal;

/// <summary>
/// Keeps the payoff carrier from showing itself before the spoken payoff. Windows that start
/// before the payoff (less the tolerance) in Dominant, Full or Locked state are cut at the payoff
/// start: the early part drops to Partial under the pre-payoff cap, the rest keeps its state.
/// Hinted and Partial windows before the payoff are capped too.
/// </summary>
public sealed class PayoffLeakProtector
{
    public void Enforce(RevealPlan plan, StoryNarrationTimeline timeline, RevealRuleSet rules)
    {
        if (plan is null) throw new ArgumentNullException(nameof(plan));
        if (timeline is null) throw new ArgumentNullException(nameof(timeline));
        if (rules is null) throw new ArgumentNullException(nameof(rules));

        var payoffStart = timeline.PayoffStartSeconds ?? timeline.TotalDurationSeconds * 0.78d;
        var guardUntil = payoffStart - rules.PayoffLeakToleranceSeconds;
        var protectedAny = false;

        foreach (var track in plan.Tracks.Where(t => t.IsPayoffCarrier))
        {
            var rebuilt = new List<RevealWindow>();
            foreach (var window in track.Windows.OrderBy(w => w.StartSeconds))
            {
                if (window.StartSeconds >= guardUntil)
                {
                    rebuilt.Add(window);
                    continue;
                }

                protectedAny = true;
                if (window.State is RevealState.Dominant or RevealState.Full or RevealState.Locked)
                {
                    var openState = window.State;
                    var openEnd = window.EndSeconds;
                    window.EndSeconds = Math.Min(window.EndSeconds, payoffStart);
                    window.State = RevealState.Partial;
                    window.MaxVisibilityPercent = Math.Min(window.MaxVisibilityPercent, rules.PrePayoffPartialMaxVisibilityPercent);
                    window.NarrativeLocked = true;
                    window.Note = "Payoff held back until the spoken payoff.";
                    rebuilt.Add(window);

                    if (openEnd > payoffStart)
                    {
                        rebuilt.Add(new RevealWindow
                        {
                            StartSeconds = payoffStart,
                            EndSeconds = openEnd,
                            State = openState,
                            MaxVisibilityPercent = 1d,
                            Note = "Payoff unlocked at the spoken payoff."
                        });
                    }

                    continue;
                }

                var cap = window.State == RevealState.Hinted
                    ? rules.PayoffHintMaxVisibilityPercent
                    : rules.PrePayoffPartialMaxVisibilityPercent;
                if (window.State is RevealState.Hinted or RevealState.Partial)
                {
                    window.MaxVisibilityPercent = Math.Min(window.MaxVisibilityPercent, cap);
                }

                rebuilt.Add(window);
            }

            track.Windows = rebuilt;
        }

        plan.HasPayoffProtection = protectedAny;
        plan.PayoffProtectedUntilSeconds = protectedAny ? payoffStart : null;
    }
}
