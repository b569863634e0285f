/*
 * Ranks render jobs for scheduling. GetPriority returns any explicit non-Normal priority,
 * otherwise one derived from the scheduler class. GetSchedulingScore adds a priority weight to a
 * class weight, so the class counts twice when no priority was set.
 */
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.Scheduler;

/// <summary>
/// Foundation-only scheduling policy shell for Render Engine V2.
/// Nothing in this file mutates worker ownership or execution flow.
/// </summary>
public class PriorityRules
{
    public enum RenderJobPriority
    {
        Low = 0,
        Normal = 1,
        High = 2,
        Critical = 3,
        /// <summary>
        /// Unassigned, SelectedCard and Urgent take the values 4 and 5.
        /// </summary>
        SelectedCard,
        Urgent,
    }

    public RenderJobPriority GetPriority(RenderJob? job)
    {
        if (job is null)
            return RenderJobPriority.Normal;

        // If the caller explicitly set a non-default priority, respect that first.
        if (job.Priority != RenderJobPriority.Normal)
            return job.Priority;

        // Normal also means unset here, so an explicitly set Normal falls through to this class
        // mapping.
        return job.SchedulerClass switch
        {
            RenderJobSchedulerClass.InteractivePreview => RenderJobPriority.Critical,
            RenderJobSchedulerClass.FinalRender => RenderJobPriority.High,
            RenderJobSchedulerClass.DraftPreview => RenderJobPriority.Low,
            RenderJobSchedulerClass.Analysis => RenderJobPriority.Normal,
            RenderJobSchedulerClass.Encode => RenderJobPriority.High,
            _ => RenderJobPriority.Normal,
        };
    }

    public int GetSchedulingScore(RenderJob? job)
    {
        if (job is null)
            return 0;

        // SelectedCard and Urgent reach the default arm and weigh the same as Normal.
        var priorityWeight = GetPriority(job) switch
        {
            RenderJobPriority.Critical => 4000,
            RenderJobPriority.High => 3000,
            RenderJobPriority.Normal => 2000,
            RenderJobPriority.Low => 1000,
            _ => 2000,
        };

        // An InteractivePreview job left at Normal becomes Critical, scoring 4000 + 500 = 4500. A
        // DraftPreview job becomes Low, scoring 1000 - 180 = 820.
        var classWeight = job.SchedulerClass switch
        {
            RenderJobSchedulerClass.InteractivePreview => 500,
            RenderJobSchedulerClass.FinalRender => 320,
            RenderJobSchedulerClass.Encode => 260,
            RenderJobSchedulerClass.Analysis => 160,
            RenderJobSchedulerClass.DraftPreview => -180,
            _ => 0,
        };

        return priorityWeight + classWeight;
    }
}
