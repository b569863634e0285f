using System;
using System.Collections.Generic;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.HookEngine.MasterOnly;

namespace RalmeDor.App.RenderEngineV2.VideoStory.MasterOnly;

/// <summary>
/// Turns one hook execution segment into a plan segment: its role picks the phase, the
/// ownership and which of its classes (motion, transition or accent) names the effect. Windows
/// are taken as they are; node phase keys ("Node:n") route the segment to its image.
/// </summary>
public static class HookExecutionSegmentMapper
{
    /// <summary>
    /// Throws on a null segment. The two plan arguments are not read.
    /// </summary>
    public static VideoStoryEffectSegment Map(HookExecutionSegment segment, HookExecutionPlan executionPlan, HookPlan authorityPlan)
    {
        if (segment == null)
            throw new ArgumentNullException(nameof(segment));

        (VideoStoryEffectRole role, VideoStoryScenePhase phase, VideoStoryEffectOwnership ownership) = segment.SegmentRole switch
        {
            HookExecutionSegmentRole.PreHook => (VideoStoryEffectRole.PreHook, VideoStoryScenePhase.PreHook, VideoStoryEffectOwnership.PreHookConfigured),
            HookExecutionSegmentRole.SceneAHold => (VideoStoryEffectRole.Motion, VideoStoryScenePhase.SceneA, VideoStoryEffectOwnership.MotionDefault),
            HookExecutionSegmentRole.RevealAB => (VideoStoryEffectRole.Transition, VideoStoryScenePhase.RevealToB, VideoStoryEffectOwnership.TransitionHandoff),
            HookExecutionSegmentRole.SceneBBuild1 => (VideoStoryEffectRole.Motion, VideoStoryScenePhase.SceneB, VideoStoryEffectOwnership.MotionDefault),
            HookExecutionSegmentRole.SceneBBuild2 => (VideoStoryEffectRole.Motion, VideoStoryScenePhase.Build1Pulse, VideoStoryEffectOwnership.MotionDefault),
            HookExecutionSegmentRole.SceneBBuild3 => (VideoStoryEffectRole.Motion, VideoStoryScenePhase.Build2Pulse, VideoStoryEffectOwnership.MotionDefault),
            HookExecutionSegmentRole.RevealBC => (VideoStoryEffectRole.Transition, VideoStoryScenePhase.RevealToC, VideoStoryEffectOwnership.TransitionHandoff),
            HookExecutionSegmentRole.SceneCPayoff => (VideoStoryEffectRole.Payoff, VideoStoryScenePhase.Payoff, VideoStoryEffectOwnership.PayoffAccent),
            HookExecutionSegmentRole.TailHold => (VideoStoryEffectRole.Motion, VideoStoryScenePhase.OutroHold, VideoStoryEffectOwnership.MotionDefault),
            _ => (VideoStoryEffectRole.Motion, VideoStoryScenePhase.None, VideoStoryEffectOwnership.SafetyFallback)
        };

        // Transitions take their effect from TransitionClass and payoffs a fixed lock effect;
        // every other role uses MotionClass. AccentClass is only recorded in the parameters.
        string effectId = role switch
        {
            VideoStoryEffectRole.Transition => ResolveTransitionEffect(segment.TransitionClass),
            VideoStoryEffectRole.Payoff => "VS|Motion.CinePayoffLock",
            _ => ResolveMotionEffect(segment.MotionClass)
        };

        // A blank phase key falls back to the node key, with negative indices clamped to 0. A
        // transition with no override pairs with the next node, so Node:3 pairs with Node:4.
        string primaryKey = string.IsNullOrWhiteSpace(segment.PhaseKey) ? $"Node:{Math.Max(0, segment.NodeIndex)}" : segment.PhaseKey.Trim();
        string? secondaryKey = string.IsNullOrWhiteSpace(segment.SecondaryPhaseKeyOverride)
            ? (role == VideoStoryEffectRole.Transition ? $"Node:{Math.Max(0, segment.NodeIndex) + 1}" : null)
            : segment.SecondaryPhaseKeyOverride.Trim();

        // Enum values are stored as doubles so they fit the numeric parameter map.
        var parameters = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["hookExecutionSegment"] = 1.0,
            ["hookExecutionSegmentRole"] = (double)segment.SegmentRole,
            ["hookExecutionNodeIndex"] = segment.NodeIndex,
            ["hookExecutionMotionClass"] = (double)segment.MotionClass,
            ["hookExecutionAccentClass"] = (double)segment.AccentClass,
            ["hookExecutionTransitionClass"] = (double)segment.TransitionClass,
            ["hookExecutionLocalAugmentClass"] = (double)segment.LocalAugmentClass,
            ["hookExecutionRequired"] = segment.ExecutabilityRequirement == HookExecutabilityRequirement.Required ? 1.0 : 0.0,
            ["storyTimingUnitIndex"] = segment.StoryTimingUnitIndex
        };

        // Start is clamped at 0 and the end never falls before the start. For example, -0.2 to
        // -0.1 becomes 0 to 0.
        return new VideoStoryEffectSegment
        {
            Id = $"hook:{segment.SegmentRole}:{segment.NodeIndex}:{segment.StartSeconds:0.000}",
            Role = role,
            Phase = phase,
            Ownership = ownership,
            StartSeconds = Math.Max(0, segment.StartSeconds),
            EndSeconds = Math.Max(Math.Max(0, segment.StartSeconds), segment.EndSeconds),
            EffectId = effectId,
            FadeOutSeconds = 0,
            PrimaryPhaseKey = primaryKey,
            SecondaryPhaseKey = secondaryKey,
            AllowClipOverride = false,
            ProtectTransitionWindow = role == VideoStoryEffectRole.Transition,
            EffectParams = parameters,
            ExecutorSummary = segment.ToString(),
            PhaseExplainabilitySummary = segment.StoryTimingExplainability
        };
    }

    /// <summary>
    /// PressureBuild and ThreatApproach share one effect, and unlisted classes fall back to
    /// CineAnchorFlow.
    /// </summary>
    private static string ResolveMotionEffect(HookMotionClass motion) => motion switch
    {
        HookMotionClass.HookPulse => "VS|Motion.CineHookPulse",
        HookMotionClass.PressureBuild => "VS|Motion.DeepMotionFlow",
        HookMotionClass.ThreatApproach => "VS|Motion.DeepMotionFlow",
        HookMotionClass.PayoffLock => "VS|Motion.CinePayoffLock",
        _ => "VS|Motion.CineAnchorFlow"
    };

    private static string ResolveTransitionEffect(HookTransitionClass transition) => transition switch
    {
        HookTransitionClass.PressureGate => "VS|Transition.CineForwardGate",
        _ => "VS|Transition.CineThreeStageGate"
    };
}
