/*
 * Checks a hook execution plan against structural rules, reporting each failed rule as a short
 * code or, through ValidateOrThrow, raising one exception that lists them all. Validate checks
 * ownership, counts and the four phase windows, then sorts the segments by time and closes
 * playback gaps by stretching earlier segments in place. It then requires a tail hold on the last
 * node that reaches the total duration. Timing comparisons use a 0.05 second tolerance.
 */
namespace RalmeDor.Core.Obdemex.HookEngine.MasterOnly;

public sealed class HookExecutionValidator
{
    public void ValidateOrThrow(HookExecutionPlan plan)
    {
        if (plan == null)
            throw new InvalidOperationException("[HOOK_EXECUTION_INVALID] Plan is null.");

        var errors = Validate(plan);
        if (errors.Count == 0)
            return;

        // Codes are joined with " | ", e.g. "[HOOK_EXECUTION_INVALID] OwnerMissing |
        // TailHoldMissing".
        throw new InvalidOperationException(
            "[HOOK_EXECUTION_INVALID] " + string.Join(" | ", errors));
    }

    public List<string> Validate(HookExecutionPlan plan)
    {
        var errors = new List<string>();

        if (plan == null)
        {
            errors.Add("PlanNull");
            return errors;
        }

        if (plan.ImmutableOwner != HookAuthorityOwner.HookAuthorityV2)
            errors.Add("OwnerMissing");

        if (plan.OrderedNodeCount <= 0)
            errors.Add("OrderedNodeCount<=0");

        if (plan.TotalDurationSeconds <= 0.05)
            errors.Add("TotalDurationTooShort");

        if (plan.SceneAHoldEndSeconds <= plan.SceneAHoldStartSeconds)
            errors.Add("SceneAHoldInvalid");

        if (plan.RevealABEndSeconds <= plan.RevealABStartSeconds)
            errors.Add("RevealABInvalid");

        if (plan.RevealBCEndSeconds <= plan.RevealBCStartSeconds)
            errors.Add("RevealBCInvalid");

        if (plan.SceneCPayoffEndSeconds <= plan.SceneCPayoffStartSeconds)
            errors.Add("SceneCPayoffInvalid");

        if (plan.TailCoverageRequired &&
            Math.Abs(plan.TailHoldEndSeconds - plan.TotalDurationSeconds) > 0.05)
            errors.Add("TailCoverageMissing");

        if (plan.SceneBBuildStepCount >= 2 &&
            plan.SceneBBuildSteps.Count < 2)
            errors.Add("SceneBBuildStepsMissing");

        // The sorted list is new, but it holds the same segment objects, so the end-time changes
        // below alter the plan's own segments.
        var ordered = plan.OrderedSegments
            .OrderBy(x => x.StartSeconds)
            .ThenBy(x => x.EndSeconds)
            .ThenBy(x => x.NodeIndex)
            .ToList();

        for (int i = 1; i < ordered.Count; i++)
        {
            HookExecutionSegment prev = ordered[i - 1];
            HookExecutionSegment cur = ordered[i];

            /*
             * OBDEMEX-FILMIC-DECISION-BUILD-24:
             * Do not allow a playback gap before the next segment.
             * If a segment ends before the next one starts, its end
             * is extended up to the next start.
             */
            double gap = cur.StartSeconds - prev.EndSeconds;
            if (gap > 0.05)
            {
                // This always lands on cur.StartSeconds: if prev ends at 2.0 and cur starts at
                // 2.3, the gap of 0.3 exceeds 0.05, so prev now ends at 2.3. Gaps of 0.05 or less,
                // and overlaps, are left as they are.
                prev.EndSeconds = Math.Min(cur.StartSeconds, prev.EndSeconds + gap);
            }
        }

        HookExecutionSegment? tail = ordered.LastOrDefault();
        if (tail == null || tail.SegmentRole != HookExecutionSegmentRole.TailHold)
            errors.Add("TailHoldMissing");

        // The tail must sit on the last ordered node; when the count is zero or less, the expected
        // index clamps to 0.
        if (tail != null && tail.NodeIndex != Math.Max(0, plan.OrderedNodeCount - 1))
            errors.Add("TailNodeNotPayoffNode");

        if (tail != null && Math.Abs(tail.EndSeconds - plan.TotalDurationSeconds) > 0.05)
            errors.Add("FinalSegmentDoesNotReachEnd");

        return errors;
    }
}
