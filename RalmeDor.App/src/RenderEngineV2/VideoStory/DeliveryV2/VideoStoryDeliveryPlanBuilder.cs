/*
 * Turns a story card and a hook plan into one timed effect plan for a clip of length total. Build
 * settles the delivery contract, then derives the key times: pre-hook end, Scene A hold end, the
 * A→B handoff, the Scene B build stages and the Scene C payoff window. It uses the hold policy and
 * the two stage planners for these, then adds segments in timeline order. Motion segments take
 * their effect from the family chosen by VideoStoryMotionRoutingV2.
 */
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.HookEngine.DeliveryV2;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.RenderEngineV2.VideoStory.DeliveryV2;

public static class VideoStoryDeliveryPlanBuilder
{
    /// <summary>
    /// total is the clip length in seconds. A null story or hook plan is swapped for a
    /// default-constructed instance before any member is read.
    /// </summary>
    public static VideoStoryEffectPlan Build(
        VideoStoryCardData story,
        HookPlan authorityPlan,
        double total)
    {
        story ??= new VideoStoryCardData();
        authorityPlan ??= new HookPlan();

        // With no contract on the hook plan, one is built from its flat fields; a Scene A hold of
        // 0.1s or less becomes 2.1s and a step count under 2 becomes 2.
        var delivery = authorityPlan.DeliveryContract ?? new HookDeliveryContract
        {
            DeliveryPackId = authorityPlan.DeliveryPackId,
            PrimaryDeliveryClass = authorityPlan.PrimaryDeliveryClass,
            TruthState = authorityPlan.DeliveryTruthState,
            SceneAHoldMinSeconds = authorityPlan.SceneAHoldMinSeconds > 0.1 ? authorityPlan.SceneAHoldMinSeconds : 2.1,
            SceneBBuildStepCount = authorityPlan.SceneBBuildStepCount > 1 ? authorityPlan.SceneBBuildStepCount : 2,
            RequireSceneBStaging = authorityPlan.RequireSceneBStaging
        };
        delivery.Normalize();

        var beats = story.GetPreferredAdaptiveStoryMediaUnits(true);
        // Floored at 3, so the last node key Node:{roleAlias - 1} is at least Node:2; e.g. 5 beats
        // give Node:4, 1 beat gives Node:2.
        var roleAlias = Math.Max(beats.Count, 3);
        // The pre-hook and Scene A segments use this seed as is; the others XOR it with a distinct
        // constant or stage value so they vary independently.
        var seed = HashCode.Combine(total, beats.Count, story.Beat1StartSeconds, story.Beat2StartSeconds ?? 0, story.Beat3StartSeconds ?? 0);

        var plan = new VideoStoryEffectPlan
        {
            BeatModeEnabled = true,
            MetamorphosisEnabled = story.HasOrderedMetamorphosisSourceSequence(true),
            TotalDurationSeconds = total,
            Beat1Seconds = Math.Clamp(story.Beat1StartSeconds, 0, total),
            Beat2Seconds = story.Beat2StartSeconds.HasValue ? Math.Clamp(story.Beat2StartSeconds.Value, 0, total) : null,
            Beat3Seconds = story.Beat3StartSeconds.HasValue ? Math.Clamp(story.Beat3StartSeconds.Value, 0, total) : null,
            PlanSource = "HOOK_DELIVERY_V2",
            DeliveryPackId = delivery.DeliveryPackId.ToString(),
            PrimaryDeliveryClass = delivery.PrimaryDeliveryClass.ToString(),
            TruthState = delivery.TruthState.ToString(),
            SceneBStageCount = Math.Max(2, delivery.SceneBBuildStepCount),
            DirectorTruthLocked = true,
            SequenceScaleReady = true,
            OwnerChainSummary = "HookAuthority>DeliveryV2Builder>SegmentResolver>Renderer"
        };

        // A set pre-hook runs at least 0.08s and at most total, e.g. 0.05 becomes 0.08 and 12 on
        // an 8s clip becomes 8; 0.001 or less means no pre-hook.
        var preHoldEnd = story.PreHookDurationSec > 0.001 ? Math.Min(total, Math.Max(0.08, story.PreHookDurationSec)) : 0d;
        var sceneAHoldEnd = VideoStorySceneAHoldPolicy.ResolveHoldEnd(total, plan.Beat1Seconds, delivery);
        var handoffDuration = Math.Max(0.7, story.Beat1TransitionDurationSec > 0.001 ? story.Beat1TransitionDurationSec : VideoStoryEffectDefaults.DefaultTransitionDurationSeconds);
        // The handoff waits for both the pre-hook and the Scene A hold, lasts at least 0.7s and is
        // cut at total; e.g. hold end 2.1 with a 0.5s transition gives 2.1..2.8.
        var handoffStart = Math.Max(preHoldEnd, sceneAHoldEnd);
        var handoffEnd = Math.Min(total, handoffStart + handoffDuration);
        // Without a beat 3 time the payoff anchor is the later of 82% of the clip and 4s after the
        // handoff; e.g. total 20, handoff end 2.8 gives max(16.4, 6.8) = 16.4.
        var beat3 = plan.Beat3Seconds ?? Math.Max(total * 0.82, handoffEnd + 4.0d);
        // Returns the B→C transition start, its end (detonation), and the accent window;
        // transition lengths of 0.001s or less use the default and effect lengths of 0.01s or less
        // use 1.2s.
        var (payoffStart, payoffDetonate, payoffAccentStart, payoffEnd) = VideoStorySceneCPayoffPlanner.Resolve(
            total,
            beat3,
            story.Beat2TransitionDurationSec > 0.001 ? story.Beat2TransitionDurationSec : VideoStoryEffectDefaults.DefaultTransitionDurationSeconds,
            story.Beat3EffectDurationSeconds > 0.01 ? story.Beat3EffectDurationSeconds : 1.2);

        // Added only when a pre-hook duration was set; it spans 0..preHoldEnd.
        if (preHoldEnd > 0.001)
        {
            plan.Add(CreateSegment(
                VideoStoryEffectRole.PreHook,
                VideoStoryScenePhase.PreHook,
                VideoStoryEffectOwnership.PreHookConfigured,
                0,
                preHoldEnd,
                NormalizeTransition(story.PreHookEffectId),
                0,
                "Node:0",
                roleAlias > 1 ? "Node:1" : null,
                seed,
                0.85d,
                "DeliveryV2 pre-hook hold"));
        }

        // Skipped when the Scene A hold ends within 0.05s of the pre-hook end.
        if (sceneAHoldEnd > preHoldEnd + 0.05)
        {
            plan.Add(CreateMotionSegment(
                story,
                delivery,
                HookDeliveryBuildStage.PrimaryBeat,
                VideoStoryScenePhase.SceneA,
                preHoldEnd,
                sceneAHoldEnd,
                primaryKey: "Node:0",
                seed: seed,
                note: "SceneA readable hook-hold"));
        }

        // Always added, even when cutting at total shortens it; CreateSegment keeps it at least 1
        // ms long.
        plan.Add(CreateSegment(
            VideoStoryEffectRole.Transition,
            VideoStoryScenePhase.RevealToB,
            VideoStoryEffectOwnership.TransitionHandoff,
            handoffStart,
            handoffEnd,
            NormalizeTransition(story.Beat1TransitionEffectId),
            ResolveFade(story.Beat1TransitionFadeOutSec),
            "Node:0",
            roleAlias > 1 ? "Node:1" : null,
            seed ^ 0x1001,
            1d,
            "SceneA -> SceneB handoff"));

        var sceneBPlanner = new VideoStorySceneBStagingPlanner();
        foreach (var stage in sceneBPlanner.Build(handoffEnd, payoffStart, delivery.SceneBBuildStepCount))
        {
            // Build3 has no pulse phase of its own and maps to SceneB; only Build1 takes the
            // PayoffBuild role.
            var phase = stage.Item1 switch
            {
                HookDeliveryBuildStage.Build1 => VideoStoryScenePhase.Build1Pulse,
                HookDeliveryBuildStage.Build2 => VideoStoryScenePhase.Build2Pulse,
                _ => VideoStoryScenePhase.SceneB
            };
            var role = stage.Item1 == HookDeliveryBuildStage.Build1 ? VideoStoryEffectRole.PayoffBuild : VideoStoryEffectRole.Motion;
            var note = stage.Item1 == HookDeliveryBuildStage.Build1 ? "SceneB build read" : stage.Item1 == HookDeliveryBuildStage.Build2 ? "SceneB pressure escalation" : "SceneB handoff build";
            plan.Add(CreateMotionSegment(
                story,
                delivery,
                stage.Item1,
                phase,
                stage.Item2,
                stage.Item3,
                roleAlias > 1 ? "Node:1" : "Node:0",
                seed ^ (int)stage.Item1,
                note,
                role));
        }

        // Leads from the Scene B node to the last node over payoffStart..payoffDetonate.
        plan.Add(CreateSegment(
            VideoStoryEffectRole.Transition,
            VideoStoryScenePhase.RevealToC,
            VideoStoryEffectOwnership.TransitionHandoff,
            payoffStart,
            payoffDetonate,
            NormalizeTransition(story.Beat2TransitionEffectId),
            ResolveFade(story.Beat2TransitionFadeOutSec),
            roleAlias > 1 ? "Node:1" : "Node:0",
            $"Node:{roleAlias - 1}",
            seed ^ 0x2002,
            1d,
            "SceneB -> SceneC payoff handoff"));

        // Fills a gap of more than 0.05s before the accent; e.g. total 20, beat3 19.5, transition
        // 0.8: start clamps to 18.4, detonation 19.2, accent 19.5, so 19.2..19.5 is added.
        if (payoffAccentStart > payoffDetonate + 0.05)
        {
            plan.Add(CreateMotionSegment(
                story,
                delivery,
                HookDeliveryBuildStage.PayoffStrike,
                VideoStoryScenePhase.SceneC,
                payoffDetonate,
                payoffAccentStart,
                $"Node:{roleAlias - 1}",
                seed ^ 0x3303,
                "SceneC payoff approach",
                VideoStoryEffectRole.Motion));
        }

        // CreateSegment marks this accent window protected and not clip-overridable.
        plan.Add(CreateSegment(
            VideoStoryEffectRole.PayoffAccent,
            VideoStoryScenePhase.Payoff,
            VideoStoryEffectOwnership.PayoffAccent,
            payoffAccentStart,
            payoffEnd,
            NormalizeAccent(story.Beat3EffectId),
            ResolveFade(story.Beat3FadeOutSeconds),
            $"Node:{roleAlias - 1}",
            null,
            seed ^ 0x777,
            1.1d,
            "Payoff strike"));

        // Fingerprints and summaries come after every Add because they read the finished segment
        // list; total is written to three decimals.
        plan.PlanFingerprint = $"DeliveryV2|{delivery.DeliveryPackId}|{delivery.PrimaryDeliveryClass}|{delivery.TruthState}|{plan.TotalDurationSeconds:0.000}";
        // The hook plan's hash, when present, is the story contract fingerprint; otherwise the
        // delivery fingerprint is reused.
        plan.StoryContractFingerprint = authorityPlan.PlanHash ?? plan.PlanFingerprint;
        // Lists each segment as phase@start->end:primary>secondary at millisecond precision; a
        // null secondary key prints empty.
        plan.CompiledTimelineFingerprint = string.Join(";", plan.OrderedSegments.Select(x => $"{x.Phase}@{x.StartSeconds:0.000}->{x.EndSeconds:0.000}:{x.PrimaryPhaseKey}>{x.SecondaryPhaseKey}"));
        plan.SequenceRoutingSummary = string.Join(", ", plan.OrderedSegments.Take(6).Select(x => $"{x.Phase}:{x.PrimaryPhaseKey}>{x.SecondaryPhaseKey}"));
        plan.DirectorExplainabilitySummary = VideoStoryDeliveryPlanDiagnostics.BuildSummary(plan, authorityPlan);
        plan.DeliveryPlanSummary = plan.DirectorExplainabilitySummary;
        return plan;
    }

    /// <summary>
    /// Fade is fixed at 0.42s with no secondary key; Build2 gets intensity 1.12, other stages 0.94.
    /// Ownership is Reveal only when the Reveal role is passed.
    /// </summary>
    private static VideoStoryEffectSegment CreateMotionSegment(
        VideoStoryCardData story,
        HookDeliveryContract delivery,
        HookDeliveryBuildStage stage,
        VideoStoryScenePhase phase,
        double start,
        double end,
        string primaryKey,
        int seed,
        string note,
        VideoStoryEffectRole role = VideoStoryEffectRole.Motion)
    {
        // The Scene A beat is routed as PressureBuild whatever the contract class; the router has
        // no PressureBuild case, so outside the three fixed packs Scene A resolves to Focus.
        var family = VideoStoryMotionRoutingV2.ResolveFamily(delivery.DeliveryPackId, stage == HookDeliveryBuildStage.PrimaryBeat ? HookDeliveryClass.PressureBuild : delivery.PrimaryDeliveryClass, stage, phase);
        // The story's global effect id, or VS|Motion.CineAnchorFlow when blank, is handed over as
        // the fallback effect.
        var effect = BaseMotionFamilySemantics.ResolveOwnerEffectId(family, phase, !string.IsNullOrWhiteSpace(story.GlobalEffectId) ? story.GlobalEffectId : "VS|Motion.CineAnchorFlow");
        return CreateSegment(
            role,
            phase,
            role == VideoStoryEffectRole.Reveal ? VideoStoryEffectOwnership.Reveal : VideoStoryEffectOwnership.Motion,
            start,
            end,
            effect,
            0.42d,
            primaryKey,
            null,
            seed,
            stage == HookDeliveryBuildStage.Build2 ? 1.12d : 0.94d,
            note);
    }

    private static VideoStoryEffectSegment CreateSegment(
        VideoStoryEffectRole role,
        VideoStoryScenePhase phase,
        VideoStoryEffectOwnership ownership,
        double start,
        double end,
        string effectId,
        double fade,
        string primaryKey,
        string? secondaryKey,
        int seed,
        double intensity,
        string note)
    {
        // End is forced at least 1 ms past start, so 8..8 becomes 8..8.001. Transitions and the
        // accent are protected; only the accent refuses clip overrides. Param keys match
        // case-insensitively.
        return new VideoStoryEffectSegment
        {
            Role = role,
            Phase = phase,
            Ownership = ownership,
            StartSeconds = start,
            EndSeconds = Math.Max(start + 0.001, end),
            EffectId = effectId,
            FadeOutSeconds = fade,
            PrimaryPhaseKey = primaryKey,
            SecondaryPhaseKey = secondaryKey,
            ProtectTransitionWindow = role is VideoStoryEffectRole.Transition or VideoStoryEffectRole.PayoffAccent,
            AllowClipOverride = role != VideoStoryEffectRole.PayoffAccent,
            ExecutorSummary = $"DeliveryV2::{role}",
            TransitionPurposeSummary = note,
            PhaseExplainabilitySummary = note,
            EffectParams = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            {
                ["deliveryV2"] = 1d,
                ["seed"] = seed,
                ["intensity"] = intensity
            }
        };
    }

    private static string NormalizeTransition(string? effectId)
    {
        return !string.IsNullOrWhiteSpace(effectId) ? effectId! : "VS|Transition.CineThreeStageGate";
    }

    private static string NormalizeAccent(string? effectId)
    {
        return !string.IsNullOrWhiteSpace(effectId) ? effectId! : "VS|Motion.CinePayoffLock";
    }

    /// <summary>
    /// Fades of 0.001s or less, including zero and negatives, become 0.18s.
    /// </summary>
    private static double ResolveFade(double value)
    {
        return value > 0.001 ? value : 0.18;
    }
}

public static class VideoStoryDeliveryPlanDiagnostics
{
    /// <summary>
    /// Counts all segments but lists only the first eight, with times to two decimals.
    /// </summary>
    public static string BuildSummary(VideoStoryEffectPlan plan, HookPlan? authorityPlan)
    {
        var stageSummary = string.Join(", ", plan.OrderedSegments.Take(8).Select(x => $"{x.Phase}:{x.StartSeconds:0.00}-{x.EndSeconds:0.00}"));
        return $"Pack={plan.DeliveryPackId}; Class={plan.PrimaryDeliveryClass}; Truth={plan.TruthState}; StageCount={plan.SceneBStageCount}; Segments={plan.Segments.Count}; {stageSummary}";
    }
}

public static class VideoStoryMotionRoutingV2
{
    public static BaseMotionFamily ResolveFamily(
        HookDeliveryPackId packId,
        HookDeliveryClass deliveryClass,
        HookDeliveryBuildStage stage,
        VideoStoryScenePhase phase)
    {
        // The pack id wins: three packs map to fixed families. Otherwise the class decides;
        // PressureStrike gives Pressure only in Build2, else falls through like unlisted classes
        // to Payoff in the Payoff phase and Focus elsewhere.
        return packId switch
        {
            HookDeliveryPackId.SealedPressure => BaseMotionFamily.Pressure,
            HookDeliveryPackId.MirrorRevealVow => BaseMotionFamily.ReflectionSurface,
            HookDeliveryPackId.SilentOutlineRescue => BaseMotionFamily.ShadowPresence,
            _ => deliveryClass switch
            {
                HookDeliveryClass.PressureStrike when stage == HookDeliveryBuildStage.Build2 => BaseMotionFamily.Pressure,
                HookDeliveryClass.DepthPressure => BaseMotionFamily.Depth,
                HookDeliveryClass.PresenceDrift => BaseMotionFamily.Presence,
                HookDeliveryClass.ReflectionVow => BaseMotionFamily.Focus,
                HookDeliveryClass.ShadowCollapse => BaseMotionFamily.Focus,
                HookDeliveryClass.MinmumCreatureCorruption => BaseMotionFamily.CreatureCorruption,
                _ => phase == VideoStoryScenePhase.Payoff ? BaseMotionFamily.Payoff : BaseMotionFamily.Focus
            }
        };
    }
}
