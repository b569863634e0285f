/*
 * Defines the per-segment settings a hook execution plan uses: a remap policy that gates
 * substitutions through per-kind flags and maps local augment classes, and a segment carrying a
 * role, node index, time span, effect classes and optional story timing metadata. Segments are
 * plain mutable objects, so later stages such as the validator can change their times in place.
 */
using RalmeDor.Core.Obdemex.HookEngine.Filmic;

namespace RalmeDor.Core.Obdemex.HookEngine.MasterOnly;

public sealed class HookExecutionRemapPolicy
{
    public bool AllowMotionRemap { get; set; }
    public bool AllowAccentRemap { get; set; }
    public bool AllowTransitionRemap { get; set; }
    public bool AllowLocalAugmentRemap { get; set; }

    public Dictionary<HookLocalAugmentClass, HookLocalAugmentClass> LocalAugmentRemaps { get; set; } = new();

    /// <summary>
    /// Returns false with remapped set to None whenever local augment remapping is disabled, even
    /// if the map has an entry; otherwise both the result and the out value come from the
    /// dictionary lookup. The motion, accent and transition flags are not checked here.
    /// </summary>
    public bool TryRemap(HookLocalAugmentClass requested, out HookLocalAugmentClass remapped)
    {
        remapped = HookLocalAugmentClass.None;

        if (!AllowLocalAugmentRemap)
            return false;

        return LocalAugmentRemaps.TryGetValue(requested, out remapped);
    }

    public override string ToString()
    {
        return
            $"Motion={AllowMotionRemap}; Accent={AllowAccentRemap}; Transition={AllowTransitionRemap}; LocalAugment={AllowLocalAugmentRemap}; RemapCount={LocalAugmentRemaps.Count}";
    }
}

public sealed class HookExecutionSegment
{
    public HookExecutionSegmentRole SegmentRole { get; set; }
    public int NodeIndex { get; set; }

    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }

    public HookMotionClass MotionClass { get; set; }
    public HookAccentClass AccentClass { get; set; }
    public HookTransitionClass TransitionClass { get; set; }
    public HookLocalAugmentClass LocalAugmentClass { get; set; }

    public string SecondaryPhaseKeyOverride { get; set; }
    public HookExecutabilityRequirement ExecutabilityRequirement { get; set; } = HookExecutabilityRequirement.Required;

    /// <summary>
    /// Story timing metadata.  This tells why the segment exists and
    /// which story timing unit was honored.
    /// </summary>
    public int StoryTimingUnitIndex { get; set; } = -1;
    public int StoryTimingSceneGroupId { get; set; } = -1;
    public StoryTimingUnitRole StoryTimingUnitRole { get; set; } = StoryTimingUnitRole.None;
    public string StoryTimingExplainability { get; set; } = string.Empty;

    /// <summary>
    /// Negative spans clamp to zero: a start of 3.0 and an end of 2.5 give 0, not -0.5.
    /// </summary>
    public double DurationSeconds => Math.Max(0d, EndSeconds - StartSeconds);

    public override string ToString()
    {
        string secondary = string.IsNullOrWhiteSpace(SecondaryPhaseKeyOverride)
            ? string.Empty
            : " Secondary=" + SecondaryPhaseKeyOverride;

        // An index of -1, the default, means no story timing unit was recorded, so the suffix is
        // left out.
        string storyTiming = StoryTimingUnitIndex >= 0
            ? $" StoryTiming=Unit#{StoryTimingUnitIndex}/{StoryTimingUnitRole}/Group{StoryTimingSceneGroupId}"
            : string.Empty;

        return
            $"{SegmentRole} Node={NodeIndex}{secondary} {StartSeconds:0.000}->{EndSeconds:0.000} Motion={MotionClass} Accent={AccentClass} Transition={TransitionClass} Augment={LocalAugmentClass}{storyTiming}";
    }

    public string PhaseKey { get; set; } = string.Empty;

}
