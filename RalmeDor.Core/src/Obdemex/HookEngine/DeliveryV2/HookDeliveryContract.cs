using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.Core.Obdemex.HookEngine.DeliveryV2;

/// <summary>
/// How the three-scene hook is delivered: the pack, its delivery classes, the Scene A hold, the
/// Scene B build steps and the motion, accent and transition classes the render may use.
/// </summary>
public sealed class HookDeliveryContract
{
    public HookDeliveryPackId DeliveryPackId { get; set; }
    public HookDeliveryClass PrimaryDeliveryClass { get; set; }
    public HookDeliveryClass SecondaryDeliveryClass { get; set; }
    public HookDeliveryTruthState TruthState { get; set; } = HookDeliveryTruthState.RemapRequired;
    public double SceneAHoldMinSeconds { get; set; }
    public int SceneBBuildStepCount { get; set; } = 2;
    public bool RequireSceneBStaging { get; set; } = true;
    public bool RequireExecutableOnly { get; set; } = true;
    public List<string> AllowedMotionClasses { get; set; } = new();
    public List<string> AllowedAccentClasses { get; set; } = new();
    public List<string> AllowedTransitionClasses { get; set; } = new();
    public List<string> ForbiddenPatterns { get; set; } = new();
    public string RemapPolicySummary { get; set; } = string.Empty;
    public List<HookDeliveryStepSpec> StagePlan { get; set; } = new();
    public string Summary { get; set; } = string.Empty;

    /// <summary>
    /// Brings the values into the ranges the render side reads: no null lists, no blank or
    /// repeated class names, a non-negative hold, one to three Scene B build steps and the stage
    /// plan in stage order.
    /// </summary>
    public void Normalize()
    {
        AllowedMotionClasses = CleanNames(AllowedMotionClasses);
        AllowedAccentClasses = CleanNames(AllowedAccentClasses);
        AllowedTransitionClasses = CleanNames(AllowedTransitionClasses);
        ForbiddenPatterns = CleanNames(ForbiddenPatterns);
        RemapPolicySummary ??= string.Empty;
        Summary ??= string.Empty;

        SceneAHoldMinSeconds = double.IsFinite(SceneAHoldMinSeconds) ? Math.Max(0d, SceneAHoldMinSeconds) : 0d;
        SceneBBuildStepCount = Math.Clamp(SceneBBuildStepCount, 1, 3);

        StagePlan = (StagePlan ?? new List<HookDeliveryStepSpec>())
            .Where(x => x != null)
            .OrderBy(x => x.Stage)
            .ToList();
        foreach (var step in StagePlan)
        {
            step.MinDurationSeconds = Math.Max(0d, step.MinDurationSeconds);
            step.MaxDurationSeconds = Math.Max(step.MinDurationSeconds, step.MaxDurationSeconds);
            step.Notes ??= string.Empty;
        }
    }

    private static List<string> CleanNames(IEnumerable<string>? names)
    {
        return (names ?? Enumerable.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
