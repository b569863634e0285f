using System.Collections.Generic;
using RalmeDor.Core.Obdemex.HookEngine.MasterOnly;

namespace RalmeDor.Core.Obdemex.HookEngine.DeliveryV2;

/// <summary>
/// The delivery pack definitions. Get returns a fresh definition on every call, so callers may
/// change it freely; an unknown id gets the giant reveal pack.
/// </summary>
public static class HookDeliveryPackCatalog
{
    public static HookDeliveryPackDefinition Get(HookDeliveryPackId id)
    {
        return id switch
        {
            HookDeliveryPackId.OceanThreatPack => Create(id, HookDeliveryClass.DreadPulse, HookDeliveryClass.ScaleReveal, 2.10, 2,
                new[] { HookMotionClass.AnchorFlow, HookMotionClass.PressureBuild, HookMotionClass.ScaleRevealPrep, HookMotionClass.PayoffLock },
                new[] { "Creature fully visible before Scene C", "Surface calm broken before the hook hold ends" },
                "Remap creature detail to surface pressure and scale until the payoff."),
            HookDeliveryPackId.GiantRevealPack => Create(id, HookDeliveryClass.PressureBuild, HookDeliveryClass.ScaleReveal, 1.80, 2,
                new[] { HookMotionClass.HookPulse, HookMotionClass.PressureBuild, HookMotionClass.ScaleRevealPrep, HookMotionClass.PayoffLock },
                new[] { "Full scale shown in Scene A", "Mouth or appendage motion without visible evidence" },
                "Remap anatomy-specific motion to scale pressure on the subject."),
            HookDeliveryPackId.UncannyCorridorPack => Create(id, HookDeliveryClass.ThresholdPull, HookDeliveryClass.DreadPulse, 2.00, 2,
                new[] { HookMotionClass.AnchorFlow, HookMotionClass.PressureBuild, HookMotionClass.PayoffLock },
                new[] { "Corridor end resolved before the payoff" },
                "Remap figure motion to depth pull along the corridor."),
            HookDeliveryPackId.ReflectionDreadPack => Create(id, HookDeliveryClass.SuspenseHold, HookDeliveryClass.PresenceDrift, 2.20, 2,
                new[] { HookMotionClass.AnchorFlow, HookMotionClass.PressureBuild, HookMotionClass.PayoffLock },
                new[] { "Reflection mismatch shown outside the reflection region" },
                "Remap presence motion into the reflection region only."),
            HookDeliveryPackId.PredatorApproachPack => Create(id, HookDeliveryClass.ThreatApproach, HookDeliveryClass.PayoffStrike, 1.70, 3,
                new[] { HookMotionClass.HookPulse, HookMotionClass.ThreatApproach, HookMotionClass.PressureBuild, HookMotionClass.PayoffLock },
                new[] { "Predator contact before Scene C", "Mouth or appendage motion without visible evidence" },
                "Remap attack motion to approach pressure."),
            HookDeliveryPackId.AbyssPressurePack => Create(id, HookDeliveryClass.DreadPulse, HookDeliveryClass.PressureBuild, 2.30, 2,
                new[] { HookMotionClass.AnchorFlow, HookMotionClass.PressureBuild, HookMotionClass.PayoffLock },
                new[] { "Environment threat named before the payoff" },
                "Remap subject motion to environmental pressure."),
            HookDeliveryPackId.PresenceShockPack => Create(id, HookDeliveryClass.PresenceDrift, HookDeliveryClass.ImpactHandoff, 1.90, 2,
                new[] { HookMotionClass.AnchorFlow, HookMotionClass.PressureBuild, HookMotionClass.PayoffLock },
                new[] { "Presence confirmed before the handoff" },
                "Remap presence reveal to a localized shadow pulse."),
            HookDeliveryPackId.ThresholdEntityPack => Create(id, HookDeliveryClass.ThresholdPull, HookDeliveryClass.ImpactHandoff, 2.00, 2,
                new[] { HookMotionClass.AnchorFlow, HookMotionClass.PressureBuild, HookMotionClass.ScaleRevealPrep, HookMotionClass.PayoffLock },
                new[] { "Doorway opened fully before Scene B" },
                "Remap entity motion to light and threshold pressure."),
            _ => Get(HookDeliveryPackId.GiantRevealPack)
        };
    }

    private static HookDeliveryPackDefinition Create(
        HookDeliveryPackId id,
        HookDeliveryClass primary,
        HookDeliveryClass secondary,
        double holdSeconds,
        int buildSteps,
        IEnumerable<HookMotionClass> motions,
        IEnumerable<string> forbidden,
        string remapSummary)
    {
        var definition = new HookDeliveryPackDefinition
        {
            Id = id,
            PrimaryClass = primary,
            SecondaryClass = secondary,
            DefaultSceneAHoldMinSeconds = holdSeconds,
            DefaultSceneBBuildStepCount = buildSteps,
            RequireSceneBStaging = true,
            RequireExecutableOnly = true,
            RemapPolicySummary = remapSummary
        };

        foreach (var motion in motions)
            definition.AllowedMotionClasses.Add(motion.ToString());
        definition.AllowedAccentClasses.AddRange(new[]
        {
            HookAccentClass.LowTension.ToString(),
            HookAccentClass.PressureAccent.ToString(),
            HookAccentClass.RevealAccent.ToString(),
            HookAccentClass.PayoffAccent.ToString()
        });
        definition.AllowedTransitionClasses.AddRange(new[]
        {
            HookTransitionClass.GateReveal.ToString(),
            HookTransitionClass.PressureGate.ToString(),
            HookTransitionClass.PayoffGate.ToString()
        });
        definition.ForbiddenPatterns.AddRange(forbidden);

        // Hook hold, the Scene B build steps, the handoff and the payoff, in that order.
        definition.DefaultStagePlan.Add(new HookDeliveryStepSpec { Stage = HookDeliveryBuildStage.HookHold, PreferredDeliveryClass = HookDeliveryClass.HookHold, MinDurationSeconds = holdSeconds, MaxDurationSeconds = holdSeconds + 1.2, AllowRemap = false });
        var buildStages = new[] { HookDeliveryBuildStage.Build1, HookDeliveryBuildStage.Build2, HookDeliveryBuildStage.Build3 };
        for (var i = 0; i < buildSteps && i < buildStages.Length; i++)
            definition.DefaultStagePlan.Add(new HookDeliveryStepSpec { Stage = buildStages[i], PreferredDeliveryClass = primary, MinDurationSeconds = 0.6, MaxDurationSeconds = 2.4, FallbackAllowed = i > 0 });
        definition.DefaultStagePlan.Add(new HookDeliveryStepSpec { Stage = HookDeliveryBuildStage.Handoff, PreferredDeliveryClass = HookDeliveryClass.ImpactHandoff, MinDurationSeconds = 0.3, MaxDurationSeconds = 1.2 });
        definition.DefaultStagePlan.Add(new HookDeliveryStepSpec { Stage = HookDeliveryBuildStage.Payoff, PreferredDeliveryClass = secondary, MinDurationSeconds = 0.8, MaxDurationSeconds = 3.0, AllowRemap = false });
        return definition;
    }
}
