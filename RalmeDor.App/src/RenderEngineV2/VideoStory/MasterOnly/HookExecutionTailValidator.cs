using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.HookEngine.MasterOnly;

namespace RalmeDor.App.RenderEngineV2.VideoStory.MasterOnly;

/// <summary>
/// Checks the end of an execution plan: the payoff comes before the tail hold, the tail hold
/// has a length, and no segment runs past the plan (0.05 s tolerance, as the plan validator).
/// </summary>
public sealed class HookExecutionTailValidator
{
    private const double ToleranceSeconds = 0.05;

    public void ValidateOrThrow(HookExecutionPlan plan)
    {
        List<string> errors = Validate(plan);
        if (errors.Count == 0)
            return;

        throw new InvalidOperationException("[HOOK_EXECUTION_TAIL_INVALID] " + string.Join(" | ", errors));
    }

    public List<string> Validate(HookExecutionPlan plan)
    {
        var errors = new List<string>();
        if (plan == null)
        {
            errors.Add("PlanNull");
            return errors;
        }

        List<HookExecutionSegment> ordered = plan.OrderedSegments.ToList();
        HookExecutionSegment? tail = ordered.LastOrDefault(x => x.SegmentRole == HookExecutionSegmentRole.TailHold);
        HookExecutionSegment? payoff = ordered.LastOrDefault(x => x.SegmentRole == HookExecutionSegmentRole.SceneCPayoff);

        if (tail != null && tail.DurationSeconds <= 0)
            errors.Add("TailHoldEmpty");

        if (tail != null && payoff != null && payoff.StartSeconds > tail.StartSeconds + ToleranceSeconds)
            errors.Add("PayoffAfterTail");

        if (ordered.Any(x => x.EndSeconds > plan.TotalDurationSeconds + ToleranceSeconds))
            errors.Add("SegmentPastPlanEnd");

        return errors;
    }
}
