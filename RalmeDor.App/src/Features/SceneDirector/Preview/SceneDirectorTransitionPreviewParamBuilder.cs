/*
 * Builds the flat name-to-number parameter map that drives a low-resolution preview of one
 * scene-director transition. Build fills fixed stage and reveal defaults plus values derived from
 * the event, overlays the event's finite numeric metadata, adds boundary orders and a hashed
 * directional hint, and finally lets the first-class transition spec write its values over
 * everything. The hash helpers turn strings into repeatable numbers so seeds and tokens come out
 * the same on every run.
 */
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector.Preview;

public static class SceneDirectorTransitionPreviewParamBuilder
{
    public static Dictionary<string, double> Build(
        SceneDirectorTransitionEvent transition,
        SceneDirectorPreviewState preview,
        double durationSeconds,
        double frameRate)
    {
        // Uses the event's own effect id; a null transition yields a null id here, and the other
        // overload then throws ArgumentNullException.
        return Build(transition, preview, durationSeconds, frameRate, transition?.TransitionEffectId);
    }

    public static Dictionary<string, double> Build(
        SceneDirectorTransitionEvent transition,
        SceneDirectorPreviewState preview,
        double durationSeconds,
        double frameRate,
        string resolvedEffectId)
    {
        if (transition == null)
        {
            throw new ArgumentNullException(nameof(transition));
        }

        if (preview == null)
        {
            throw new ArgumentNullException(nameof(preview));
        }

        // Duration is held to 0.18–1.6 s, and an intensity of 0 or less counts as unset (1.0)
        // before being clamped to 0.05–1.5.
        var duration = Math.Clamp(durationSeconds, 0.18, 1.6);
        var intensity = Math.Clamp(transition.Intensity <= 0 ? 1.0 : transition.Intensity, 0.05, 1.5);
        // A fade-out of 0.01 s or less counts as unset and becomes 35% of duration capped at 0.28
        // s: duration 0.5 gives 0.175, duration 1.0 gives 0.28. Otherwise it is held between 0 and
        // duration.
        var fadeOut = transition.FadeOutSeconds <= 0.01 ? Math.Min(0.28, duration * 0.35) : Math.Clamp(transition.FadeOutSeconds, 0.0, duration);

        // Keys ignore case, so "Intensity" and "intensity" below share one entry, and indexer
        // initializers overwrite rather than throw. The seed hashes the event id formatted with
        // "N", so one event always gets the same seed. crackWidth and ParamA treat intensity 0 or
        // less as 0.46 and clamp to 0.18–0.9, so intensity 1.2 gives 0.9.
        var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["sceneDirectorApplied"] = 1.0,
            ["sceneDirectorProjection"] = 1.0,
            ["sceneDirectorVisualOwner"] = 1.0,
            ["sceneDirectorTransitionOwner"] = 1.0,
            ["sceneDirectorTransitionPreviewVisible"] = 1.0,
            ["sceneDirectorTransitionPreviewLowRes"] = 1.0,
            ["sceneDirectorStartSec"] = transition.StartTimeSeconds,
            ["sceneDirectorEndSec"] = transition.EndTimeSeconds,
            ["sceneDirectorKind"] = (double)transition.Kind,
            ["sceneDirectorStackOrder"] = transition.StackOrder,
            ["sceneDirectorTransitionIntensity"] = intensity,
            ["Intensity"] = intensity,
            ["intensity"] = intensity,
            ["fadeOutSec"] = fadeOut,
            ["fps"] = frameRate,
            ["seed"] = StableHashAsPositiveNumber(transition.EventId.ToString("N")),
            ["threeStageTransitionActive"] = 1.0,
            ["stagePressureShare"] = 0.14,
            ["stageGateShare"] = 0.56,
            ["stageCommitShare"] = 0.30,
            ["stagePressureIntensity"] = 1.05,
            ["stageGateIntensity"] = 1.42,
            ["stageCommitIntensity"] = 1.28,
            ["stageGateDelay"] = 0.0,
            ["stageCommitBias"] = 0.88,
            ["stageTargetPreview"] = 0.38,
            ["stagePressurePulse"] = 0.16,
            ["stageCommitLock"] = 1.0,
            ["transitionHardCommitLock"] = 1.0,
            ["sceneArcTransitionHardCommitLock"] = 1.0,
            ["transitionDominanceClamp"] = 1.0,
            ["filmicReadableFinalLock"] = 1.0,
            ["transitionHoldMaxSec"] = Math.Min(duration, 1.6),
            ["crackWidth"] = Math.Clamp(transition.Intensity <= 0 ? 0.46 : transition.Intensity, 0.18, 0.9),
            ["ParamA"] = Math.Clamp(transition.Intensity <= 0 ? 0.46 : transition.Intensity, 0.18, 0.9),
            ["ParamB"] = 0.38,
            ["ParamC"] = 1.0,
            ["ParamD"] = 1.0,
            ["ParamE"] = 1.0,
            ["ParamO"] = 0.03,
            ["ParamP"] = 0.92,
            ["targetRevealDelay"] = 0.03,
            ["targetRevealGamma"] = 0.92,
            ["sceneDirectorTransitionDurationOverride"] = duration
        };

        // Metadata replaces any default with the same key, ignoring case; NaN and infinite values
        // are skipped, leaving the default in place.
        foreach (var pair in transition.ProjectionNumericMetadata)
        {
            if (!double.IsFinite(pair.Value))
            {
                continue;
            }

            values[pair.Key] = pair.Value;
        }

        // Only ids of the form "Node:<n>" with n of 0 or more add a boundary order; any other id
        // leaves that key absent.
        if (TryParseBoundaryOrderToken(transition.BoundaryStartMediaUnitId, out var boundaryStartOrder))
        {
            values["sceneDirectorBoundaryStartOrder"] = boundaryStartOrder;
        }

        if (TryParseBoundaryOrderToken(transition.BoundaryEndMediaUnitId, out var boundaryEndOrder))
        {
            values["sceneDirectorBoundaryEndOrder"] = boundaryEndOrder;
        }

        if (!string.IsNullOrWhiteSpace(transition.DirectionalHint))
        {
            // The hint is hashed to a value below 1 so a string can travel in the numeric map;
            // hints differing only in case or surrounding spaces map to the same value.
            values["sceneDirectorDirectionalHint"] = StableHashAsUnit(transition.DirectionalHint);
        }

        // The spec window starts at the event's start but ends after the clamped duration rather
        // than at EndTimeSeconds. Its values are applied last, so whatever it writes takes
        // precedence over both defaults and metadata.
        var transitionSpec = RalmeDor.App.RenderEngineV2.VideoStory.Transitions.SceneDirectorFirstClassTransitionSpecBuilder.Build(
            transition,
            resolvedEffectId,
            transition.StartTimeSeconds,
            transition.StartTimeSeconds + duration,
            true,
            frameRate);
        transitionSpec.ApplyTo(values, preview: true);
        // Exposes the spec hash in the numeric map, in the same 1000–900999 range as the seed.
        values["fcTransitionSpecHashNumeric"] = StableHashAsPositiveNumber(transitionSpec.SpecHash);

        return values;
    }


    private static void ApplyGestureParams(IDictionary<string, double> values, SceneDirectorTransitionEvent transition)
    {
        var gesture = transition.Gesture;
        if (gesture == null)
        {
            ApplyFallbackTransitionAnchors(values, transition.DirectionalHint);
            return;
        }

        var startX = ClampNormalized(gesture.StartXNorm, 0.28);
        var startY = ClampNormalized(gesture.StartYNorm, 0.50);
        var endX = ClampNormalized(gesture.EndXNorm, 0.72);
        var endY = ClampNormalized(gesture.EndYNorm, 0.50);
        var magnitude = Math.Clamp(gesture.Magnitude, 0.0, 1.25);
        var diagonal = Math.Abs(endX - startX) > 0.10 && Math.Abs(endY - startY) > 0.10;

        values["anchorX"] = startX;
        values["anchorY"] = startY;
        values["secondaryX"] = endX;
        values["secondaryY"] = endY;
        values["centerX"] = startX;
        values["centerY"] = startY;
        values["targetMotionCenterX"] = endX;
        values["targetMotionCenterY"] = endY;
        values["targetSecondaryX"] = startX;
        values["targetSecondaryY"] = startY;
        values["sourceDrift"] = Math.Clamp(Math.Abs(endX - startX) * 0.42, 0.02, 0.28);
        values["destDrift"] = Math.Clamp(Math.Abs(endY - startY) * 0.42, 0.02, 0.28);
        values["ParamA"] = diagonal ? 0.42 : 0.28;
        values["ParamB"] = 0.22 + magnitude * 0.36;
        values["ParamC"] = 0.10 + magnitude * 0.22;
        values["ParamD"] = diagonal ? 1.0 : 0.85;
        values["ParamE"] = 0.92;
        values["ParamF"] = startX;
        values["ParamG"] = startY;
        values["ParamH"] = 0.18;
        values["ParamI"] = endX;
        values["ParamJ"] = endY;
        values["ParamK"] = 0.14;
        values["ParamO"] = diagonal ? 0.05 : 0.08;
        values["ParamP"] = diagonal ? 1.08 : 1.18;
        values["targetRevealDelay"] = diagonal ? 0.05 : 0.08;
        values["targetRevealGamma"] = diagonal ? 1.08 : 1.18;
        values["transitionDominanceClamp"] = 0.92;
        values["sceneDirectorGestureStartX"] = startX;
        values["sceneDirectorGestureStartY"] = startY;
        values["sceneDirectorGestureEndX"] = endX;
        values["sceneDirectorGestureEndY"] = endY;
        values["sceneDirectorGestureMagnitude"] = magnitude;
        values["sceneDirectorGestureAngleDegrees"] = gesture.AngleDegrees;
        values["sceneDirectorGestureEdgeBias"] = gesture.IsEdgeBiased ? 1.0 : 0.0;

        if (!string.IsNullOrWhiteSpace(gesture.GestureToken))
        {
            values["sceneDirectorGestureToken"] = StableHashAsUnit(gesture.GestureToken);
        }

        if (!string.IsNullOrWhiteSpace(gesture.StyleToken))
        {
            values["sceneDirectorGestureStyle"] = StableHashAsUnit(gesture.StyleToken);
        }
    }

    private static void ApplyFallbackTransitionAnchors(IDictionary<string, double> values, string directionalHint)
    {
        var normalizedHint = string.IsNullOrWhiteSpace(directionalHint) ? "Right" : directionalHint.Trim();
        switch (normalizedHint.ToLowerInvariant())
        {
            case "left":
                SetAnchors(values, 0.82, 0.50, 0.18, 0.50);
                break;
            case "up":
                SetAnchors(values, 0.50, 0.82, 0.50, 0.18);
                break;
            case "down":
                SetAnchors(values, 0.50, 0.18, 0.50, 0.82);
                break;
            case "upright":
                SetAnchors(values, 0.18, 0.82, 0.82, 0.18);
                break;
            case "downright":
                SetAnchors(values, 0.18, 0.18, 0.82, 0.82);
                break;
            case "upleft":
                SetAnchors(values, 0.82, 0.82, 0.18, 0.18);
                break;
            case "downleft":
                SetAnchors(values, 0.82, 0.18, 0.18, 0.82);
                break;
            default:
                SetAnchors(values, 0.18, 0.50, 0.82, 0.50);
                break;
        }
    }

    private static void SetAnchors(IDictionary<string, double> values, double startX, double startY, double endX, double endY)
    {
        values["anchorX"] = startX;
        values["anchorY"] = startY;
        values["secondaryX"] = endX;
        values["secondaryY"] = endY;
        values["centerX"] = startX;
        values["centerY"] = startY;
        values["targetMotionCenterX"] = endX;
        values["targetMotionCenterY"] = endY;
        values["targetSecondaryX"] = startX;
        values["targetSecondaryY"] = startY;
        values["ParamF"] = startX;
        values["ParamG"] = startY;
        values["ParamH"] = 0.18;
        values["ParamI"] = endX;
        values["ParamJ"] = endY;
        values["ParamK"] = 0.14;
    }

    private static bool TryParseBoundaryOrderToken(string? token, out int order)
    {
        // order stays -1 when the token is empty or lacks the prefix.
        order = -1;
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        var trimmed = token.Trim();
        if (!trimmed.StartsWith("Node:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Example: " Node:12 " trims to "Node:12" and gives 12; "Node:-3" parses but fails the
        // non-negative check, and "Scene:4" fails the prefix test, which ignores case.
        return int.TryParse(trimmed.Substring("Node:".Length), out order) && order >= 0;
    }

    private static double ClampNormalized(double value, double fallback)
    {
        if (!double.IsFinite(value))
        {
            return fallback;
        }

        return value < 0 ? 0 : value > 1 ? 1 : value;
    }

    private static double StableHashAsPositiveNumber(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            // Empty or whitespace input maps to a fixed fallback instead of being hashed.
            return 1337;
        }

        unchecked
        {
            // Rolling hash with multiplier 31 over the trimmed upper-case text; unchecked lets int
            // overflow wrap. Unlike string.GetHashCode, which .NET randomizes per process, the
            // result repeats across runs, and case or surrounding spaces don't change it.
            var hash = 23;
            var normalized = value.Trim().ToUpperInvariant();
            foreach (var ch in normalized)
            {
                hash = (hash * 31) + ch;
            }

            // The C# remainder keeps the dividend's sign, so hash % 900000 lies in
            // -899999..899999; Abs and +1000 give 1000..900999. Example "A": 23*31 + 65 = 778, so
            // the result is 1778.
            return Math.Abs(hash % 900000) + 1000;
        }
    }

    private static double StableHashAsUnit(string? value)
    {
        // Dividing by 901000 maps 1000..900999 to about 0.0011..0.999999, never reaching 1; "A"
        // gives 1778/901000 ≈ 0.00197.
        return StableHashAsPositiveNumber(value) / 901000.0;
    }
}
