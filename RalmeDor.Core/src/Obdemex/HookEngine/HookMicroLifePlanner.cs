/*
 * Defines two plain settable data holders and copies a chosen atmosphere profile into a hook plan.
 * Apply always records the profile's family and three profile identifiers on the plan. Only when
 * the context enables micro-life does it go on to copy amounts, anchors, drift and carry-over
 * values, lengthen transition timings and adjust motion by scene family. The plan passed in is
 * changed in place and returned as the same instance.
 */
using System;

namespace RalmeDor.Core.Obdemex.HookEngine;

/// <summary>
/// Per-scene heuristic scores; in this document the payoff advisor reads BrightHotspotScore and
/// FaceLikeFocusScore, and the hotspot position defaults to the frame centre.
/// </summary>
public sealed class HookSceneHeuristicSet {
    public double BrightHotspotScore { get; set; }
    public double BrightHotspotX { get; set; } = 0.5;
    public double BrightHotspotY { get; set; } = 0.5;
    public double SmallHighlightCountScore { get; set; }
    public double CenterVerticalPortalScore { get; set; }
    public double LowerDriftScore { get; set; }
    public double EdgeDarknessScore { get; set; }
    public double EnclosureScore { get; set; }
    public double ControlPanelScore { get; set; }
    public double DominantLightSourceScore { get; set; }
    public double DoorFrameScore { get; set; }
    public double ContactEdgeScore { get; set; }
    public double ReflectionBandScore { get; set; }
    public double FaceLikeFocusScore { get; set; }
    public double OffCenterInterestScore { get; set; }
    public double Confidence { get; set; }
}

/// <summary>
/// Atmosphere settings for a whole sequence; the non-zero defaults give usable radii, softness and
/// carry-over amounts when a producer leaves them unset.
/// </summary>
public sealed class HookSequenceAtmosphereProfile {
    public HookSceneFamily SceneFamily { get; set; }
    public HookMicroLifeProfile PersistentProfile { get; set; }
    public HookMicroLifeProfile RevealProfile { get; set; }
    public HookMicroLifeProfile PayoffProfile { get; set; }
    public double PersistentAmount { get; set; }
    public double RevealAmount { get; set; }
    public double PayoffAmount { get; set; }
    public double PersistentParticleAmount { get; set; }
    public double PersistentLightPulseAmount { get; set; }
    public double PersistentShadowBreathAmount { get; set; }
    public double PrimaryAnchorX { get; set; } = 0.5;
    public double PrimaryAnchorY { get; set; } = 0.5;
    public double PrimaryRadius { get; set; } = 0.22;
    public double SecondaryAnchorX { get; set; } = 0.5;
    public double SecondaryAnchorY { get; set; } = 0.5;
    public double SecondaryRadius { get; set; } = 0.18;
    public double TransitionSoftness { get; set; } = 0.58;
    public double TargetPresenceBias { get; set; } = 0.2;
    public double SourceDriftAmount { get; set; } = 0.06;
    public double DestinationDriftAmount { get; set; } = 0.1;
    public double RevealCarryOverAmount { get; set; } = 0.76;
    public double PayoffCarryOverAmount { get; set; } = 0.66;
    public double AnchorInheritance { get; set; } = 0.8;
    public double TransitionMotionBoost { get; set; } = 0.18;
    public string Why { get; set; } = string.Empty;
}

public sealed class HookMicroLifePlanner {
    public HookPlan Apply(
        HookPlan plan,
        HookEngineContext context,
        HookSequenceAtmosphereProfile profile) {
        if (plan == null) {
            throw new ArgumentNullException(nameof(plan));
        }
        if (profile == null) {
            throw new ArgumentNullException(nameof(profile));
        }

        // Family and profile ids are written before the enable check, so the plan reports them
        // even when micro-life is off, while every amount below stays untouched in that case.
        plan.MicroLifeEnabled = context.EnableMicroLife;
        plan.SequenceFamily = profile.SceneFamily.ToString();
        plan.PersistentMicroLifeProfileId = profile.PersistentProfile.ToString();
        plan.RevealMicroLifeProfileId = profile.RevealProfile.ToString();
        plan.PayoffMicroLifeProfileId = profile.PayoffProfile.ToString();
        if (!context.EnableMicroLife) {
            return plan;
        }

        plan.PersistentMicroLifeAmount = profile.PersistentAmount;
        plan.RevealMicroLifeAmount = profile.RevealAmount;
        plan.PayoffMicroLifeAmount = profile.PayoffAmount;

        plan.SecondaryAnchorX = profile.SecondaryAnchorX;
        plan.SecondaryAnchorY = profile.SecondaryAnchorY;
        plan.SecondaryAnchorRadius = profile.SecondaryRadius;
        plan.TransitionSoftness = profile.TransitionSoftness;
        plan.TargetPresenceBias = profile.TargetPresenceBias;
        plan.SourceDriftAmount = profile.SourceDriftAmount;
        plan.DestinationDriftAmount = profile.DestinationDriftAmount;
        plan.RevealCarryOverAmount = profile.RevealCarryOverAmount;
        plan.PayoffCarryOverAmount = profile.PayoffCarryOverAmount;
        plan.AnchorInheritance = profile.AnchorInheritance;
        plan.TransitionMotionBoost = profile.TransitionMotionBoost;

        plan.PersistentParticleAmount = profile.PersistentParticleAmount;
        plan.PersistentLightingPulseAmount = profile.PersistentLightPulseAmount;
        plan.PersistentShadowBreathAmount = profile.PersistentShadowBreathAmount;

        // Math.Max only ever lengthens. A WarmPortal plan with a 1.5 s first transition becomes
        // 1.95 s, and one already at 2.4 s keeps it; other families use the 1.78 s and 1.88 s
        // floors.
        plan.Transition12DurationSeconds = Math.Max(plan.Transition12DurationSeconds, profile.SceneFamily == HookSceneFamily.WarmPortal ? 1.95 : 1.78);
        plan.Transition23DurationSeconds = Math.Max(plan.Transition23DurationSeconds, profile.SceneFamily == HookSceneFamily.WarmPortal ? 2.05 : 1.88);
        plan.RevealFadeSeconds = Math.Max(plan.RevealFadeSeconds, 0.62);
        plan.TransitionFadeSeconds = Math.Max(plan.TransitionFadeSeconds, 0.42);

        // ElevatorControl replaces all three beat effects with the same anchor-flow effect,
        // overriding whatever earlier steps chose.
        if (profile.SceneFamily is HookSceneFamily.ElevatorControl) {
            plan.Beat1EffectId = "VS|Motion.CineAnchorFlow";
            plan.Beat2EffectId = "VS|Motion.CineAnchorFlow";
            plan.Beat3EffectId = "VS|Motion.CineAnchorFlow";
        }

        // Portal families only raise the motion floors, never lower existing values.
        if (profile.SceneFamily is HookSceneFamily.OceanPortal or HookSceneFamily.WarmPortal) {
            plan.DirectorMotionSpeed = Math.Max(plan.DirectorMotionSpeed, 0.22);
            plan.DirectorMotionStrength = Math.Max(plan.DirectorMotionStrength, 2.2);
        }

        // Threat families cap speed at 0.18 and hold strength within 1.7 to 2.2, so 3.0 becomes
        // 2.2 and 1.0 becomes 1.7.
        if (profile.SceneFamily is HookSceneFamily.StatueThreat or HookSceneFamily.EyeThreat) {
            plan.DirectorMotionSpeed = Math.Min(plan.DirectorMotionSpeed, 0.18);
            plan.DirectorMotionStrength = Math.Min(Math.Max(plan.DirectorMotionStrength, 1.7), 2.2);
        }

        if (!string.IsNullOrWhiteSpace(profile.Why)) {
            // Inserting at index 0 places this reason ahead of earlier ones; the monster payoff
            // advisor inserts the same way, so whichever runs later appears first.
            plan.WhyThisSuggestion.Insert(0, $"Living Image profile: {profile.Why}");
        }

        // The sentence is appended on every enabled call, so applying twice repeats it.
        plan.Explanation = $"{plan.Explanation} The sequence keeps a persistent Micro-Life layer so the reveal feels inherited instead of reset.";
        return plan;
    }
}
