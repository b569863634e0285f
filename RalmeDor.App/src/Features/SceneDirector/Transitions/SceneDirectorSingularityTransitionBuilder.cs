/*
 * Maps a drag gesture into a singularity-shear transition profile and copies that profile onto a
 * transition event. Build derives a magnitude and per-axis direction from the gesture's normalised
 * start and end points. It combines these with an edge-bias flag into clamped shape, timing and
 * intensity values, and packs them with fixed stage constants into a case-insensitive metadata
 * dictionary. ApplyTo then writes the profile's effect id, label, intensity and window onto the
 * event, updates its gesture tokens when a gesture exists, and merges the metadata into
 * ProjectionNumericMetadata.
 */
using System;
using System.Collections.Generic;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector.Transitions;

public static class SceneDirectorSingularityTransitionBuilder
{
    public static SceneDirectorSingularityTransitionProfile Build(
        SceneDirectorTransitionGesture gesture,
        string directionalHint)
    {
        if (gesture is null)
            throw new ArgumentNullException(nameof(gesture));

        var deltaX = gesture.EndXNorm - gesture.StartXNorm;
        var deltaY = gesture.EndYNorm - gesture.StartYNorm;
        // A supplied Magnitude above 0.001 wins; otherwise the straight-line drag length is used,
        // then clamped to 0..1.25. For example, a drag from (0.2, 0.3) to (0.8, 0.7) has deltas
        // 0.6 and 0.4 and a length of about 0.72.
        var magnitude = Math.Clamp(gesture.Magnitude > 0.001 ? gesture.Magnitude : Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY)), 0d, 1.25d);
        // Each axis delta is only clamped to -1..1, not scaled to unit length, so diagonal
        // directions keep their raw proportions.
        var dirX = NormalizeAxis(deltaX);
        var dirY = NormalizeAxis(deltaY);
        var edgeBias = gesture.IsEdgeBiased ? 1d : 0d;

        // Each shape value grows linearly with magnitude and edge bias, then is clamped to its
        // range. With magnitude 0.72 and no edge bias, coreRadius is 0.12 + 0.0648 = 0.1848 and
        // windowSeconds is 0.86 + 0.2448 = 1.1048; edge bias would add 0.03 and 0.08 respectively.
        var coreRadius = Clamp(0.12d + (magnitude * 0.09d) + (edgeBias * 0.03d), 0.10d, 0.26d);
        var shearWidth = Clamp(0.22d + (magnitude * 0.18d) + (edgeBias * 0.06d), 0.20d, 0.46d);
        var peelDepth = Clamp(0.18d + (magnitude * 0.22d), 0.16d, 0.44d);
        var edgeGlow = Clamp(0.16d + (magnitude * 0.18d), 0.12d, 0.42d);
        var windowSeconds = Clamp(0.86d + (magnitude * 0.34d) + (edgeBias * 0.08d), 0.82d, 1.36d);
        var intensity = Clamp(0.96d + (magnitude * 0.24d) + (edgeBias * 0.05d), 0.90d, 1.34d);

        // Points are clamped into the unit square only for the metadata; the unclamped deltas
        // above still drive magnitude and direction.
        var normalizedStartX = Clamp(gesture.StartXNorm, 0d, 1d);
        var normalizedStartY = Clamp(gesture.StartYNorm, 0d, 1d);
        var normalizedEndX = Clamp(gesture.EndXNorm, 0d, 1d);
        var normalizedEndY = Clamp(gesture.EndYNorm, 0d, 1d);

        // GestureToken falls back to the directional hint when the gesture has none. The start and
        // end points are written twice, as anchor/secondary and as singularity origin/end, and the
        // four shape values are repeated as ParamA to ParamD. The three stage shares sum to 1.0.
        var profile = new SceneDirectorSingularityTransitionProfile
        {
            EffectId = "VS|Transition.SD.SingularityShear",
            Label = BuildLabel(directionalHint, gesture.IsEdgeBiased),
            DirectionalHint = directionalHint,
            GestureToken = gesture.GestureToken ?? directionalHint,
            StyleToken = "SingularityShear",
            WindowSeconds = windowSeconds,
            Intensity = intensity,
            NumericMetadata = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            {
                ["anchorX"] = normalizedStartX,
                ["anchorY"] = normalizedStartY,
                ["secondaryX"] = normalizedEndX,
                ["secondaryY"] = normalizedEndY,
                ["singularityOriginX"] = normalizedStartX,
                ["singularityOriginY"] = normalizedStartY,
                ["singularityEndX"] = normalizedEndX,
                ["singularityEndY"] = normalizedEndY,
                ["singularityDirX"] = dirX,
                ["singularityDirY"] = dirY,
                ["singularityMagnitude"] = magnitude,
                ["singularityCoreRadius"] = coreRadius,
                ["singularityShearWidth"] = shearWidth,
                ["singularityPeelDepth"] = peelDepth,
                ["singularityEdgeGlow"] = edgeGlow,

                ["ParamA"] = shearWidth,
                ["ParamB"] = coreRadius,
                ["ParamC"] = peelDepth,
                ["ParamD"] = edgeGlow,

                ["stagePressureShare"] = 0.24d,
                ["stageGateShare"] = 0.48d,
                ["stageCommitShare"] = 0.28d,
                ["stagePressureIntensity"] = 1.18d + (magnitude * 0.14d),
                ["stageGateIntensity"] = 1.10d + (magnitude * 0.12d),
                ["stageCommitIntensity"] = 1.06d + (magnitude * 0.10d),
                ["stageGateDelay"] = 0.030d + (edgeBias * 0.020d),
                ["stageCommitBias"] = 0.82d,
                ["stageTargetPreview"] = 0.24d,

                ["stagePressurePulse"] = 0.18d + (magnitude * 0.12d),

                ["stageCommitLock"] = 1.0d,
                ["transitionHardCommitLock"] = 1.0d,
                ["sceneArcTransitionHardCommitLock"] = 1.0d,
                ["transitionDominanceClamp"] = 1.0d,
                ["filmicReadableFinalLock"] = 1.0d,
                ["targetRevealDelay"] = 0.060d + (magnitude * 0.040d),
                ["targetRevealGamma"] = 1.20d + (magnitude * 0.12d),

                // Directional support
                ["sourceDrift"] = dirX * 0.06d,
                ["destDrift"] = dirX * -0.05d,
                ["targetSourceDrift"] = dirY * 0.05d,
                ["targetDestDrift"] = dirY * -0.04d
            }
        };

        return profile;
    }

    public static void ApplyTo(
        SceneDirectorTransitionEvent transition,
        SceneDirectorSingularityTransitionProfile profile)
    {
        if (transition is null)
            throw new ArgumentNullException(nameof(transition));

        if (profile is null)
            throw new ArgumentNullException(nameof(profile));

        // These fields are overwritten unconditionally, and the profile window becomes the event's
        // duration override.
        transition.TransitionEffectId = profile.EffectId;
        transition.Label = profile.Label;
        transition.DirectionalHint = profile.DirectionalHint;
        transition.Intensity = profile.Intensity;
        transition.DurationSecondsOverride = profile.WindowSeconds;

        // Gesture tokens are set only when the event already carries a gesture; Normalize runs
        // after they are updated.
        if (transition.Gesture is not null)
        {
            transition.Gesture.GestureToken = profile.GestureToken;
            transition.Gesture.StyleToken = profile.StyleToken;
            transition.Gesture.Normalize();
        }

        // Merged key by key: matching keys on the event are overwritten and keys not in the
        // profile are left in place.
        foreach (var pair in profile.NumericMetadata)
            transition.ProjectionNumericMetadata[pair.Key] = pair.Value;
    }

    private static string BuildLabel(string directionalHint, bool edgeBiased)
    {
        // Requires an exact, case-sensitive match on one of the eight direction names; anything
        // else gives the plain label. An edge-biased gesture then has edge appended.
        var baseLabel = directionalHint switch
        {
            "UpRight" => "Singularity shear up-right",
            "DownRight" => "Singularity shear down-right",
            "UpLeft" => "Singularity shear up-left",
            "DownLeft" => "Singularity shear down-left",
            "Right" => "Singularity shear right",
            "Left" => "Singularity shear left",
            "Up" => "Singularity shear up",
            "Down" => "Singularity shear down",
            _ => "Singularity shear"
        };

        return edgeBiased
            ? baseLabel + " edge"
            : baseLabel;
    }

    /// <summary>
    /// A non-finite delta becomes zero direction on that axis.
    /// </summary>
    private static double NormalizeAxis(double value)
    {
        if (!double.IsFinite(value))
            return 0d;

        return value < -1d ? -1d : value > 1d ? 1d : value;
    }

    /// <summary>
    /// Unlike Math.Clamp, any non-finite input returns min, including positive infinity.
    /// </summary>
    private static double Clamp(double value, double min, double max)
    {
        if (!double.IsFinite(value))
            return min;

        return value < min ? min : value > max ? max : value;
    }
}

/// <summary>
/// Plain data passed from Build to ApplyTo. NumericMetadata defaults to an empty case-insensitive
/// dictionary.
/// </summary>
public sealed class SceneDirectorSingularityTransitionProfile
{
    public string ProfileId { get; init; } = "SingularityShear";

    public string EffectId { get; init; } = string.Empty;

    public string Label { get; init; } = string.Empty;

    public string DirectionalHint { get; init; } = string.Empty;

    public string GestureToken { get; init; } = string.Empty;

    public string StyleToken { get; init; } = "SingularityShear";

    public double WindowSeconds { get; init; }

    public double Intensity { get; init; }

    public Dictionary<string, double> NumericMetadata { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);
}
