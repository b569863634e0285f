/*
 * Turns a scene-director transition event into a fully populated spec. Build first clamps timing
 * and intensity, then chooses a family from the effect id. It resolves start and end anchors from
 * the gesture or from a directional hint, and derives a unit direction and a magnitude from them.
 * ApplyFamilyDefaults then sets the seam, gate, reveal and grading values for that family. The
 * spec hash is computed last, from the finished values plus gesture tokens and the preview flag,
 * so any step that changes hashed values must run before it.
 */
using System;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.RenderEngineV2.VideoStory.Transitions;

internal static class SceneDirectorFirstClassTransitionSpecBuilder
{
    /// <summary>
    /// Throws only for a null event; every other input is clamped or replaced by a fallback. An
    /// explicit resolvedEffectId takes precedence over the event's own effect id for both family
    /// choice and EffectId.
    /// </summary>
    public static SceneDirectorFirstClassTransitionSpec Build(
        SceneDirectorTransitionEvent transitionEvent,
        string? resolvedEffectId,
        double startSeconds,
        double endSeconds,
        bool preview = false,
        double frameRate = 0.0)
    {
        if (transitionEvent == null)
        {
            throw new ArgumentNullException(nameof(transitionEvent));
        }

        var safeStart = Math.Max(0.0, startSeconds);
        // Ensures at least 0.18 s of span. For example, start −1 and end 0.1 become start 0 and
        // end 0.18.
        var safeEnd = Math.Max(safeStart + 0.18, endSeconds);
        // The duration is capped at 1.6 s for preview and 2.2 s otherwise, but EndSeconds is not
        // pulled in. A 2–5 s final event keeps EndSeconds 5 with DurationSeconds 2.2.
        var durationSeconds = Math.Clamp(safeEnd - safeStart, 0.18, preview ? 1.6 : 2.2);
        // Zero or negative intensity means "unset" and becomes 1.0. Values above 1.5 are capped,
        // so 2.0 becomes 1.5.
        var intensity = Math.Clamp(transitionEvent.Intensity <= 0.0 ? 1.0 : transitionEvent.Intensity, 0.05, 1.50);

        var family = ResolveFamily(resolvedEffectId ?? transitionEvent.TransitionEffectId);
        var anchors = ResolveAnchors(transitionEvent);
        var direction = ResolveDirection(
            anchors.startX,
            anchors.startY,
            anchors.endX,
            anchors.endY,
            transitionEvent.DirectionalHint);
        var magnitude = ResolveMagnitude(transitionEvent, anchors.startX, anchors.startY, anchors.endX, anchors.endY);
        // A move counts as diagonal only when both axes travel more than 0.10. This affects only
        // the Gate defaults.
        var isDiagonal = Math.Abs(anchors.endX - anchors.startX) > 0.10 && Math.Abs(anchors.endY - anchors.startY) > 0.10;
        var edgeBiased = transitionEvent.Gesture?.IsEdgeBiased == true;

        var spec = new SceneDirectorFirstClassTransitionSpec
        {
            Family = family,
            FamilyToken = FamilyToken(family),
            EffectId = resolvedEffectId ?? transitionEvent.TransitionEffectId ?? string.Empty,
            StartSeconds = safeStart,
            EndSeconds = safeEnd,
            DurationSeconds = durationSeconds,
            DirectionX = direction.x,
            DirectionY = direction.y,
            AnchorX = anchors.startX,
            AnchorY = anchors.startY,
            TargetX = anchors.endX,
            TargetY = anchors.endY,
            GestureMagnitude = magnitude,
            GestureAngleDegrees = double.IsFinite(transitionEvent.Gesture?.AngleDegrees ?? double.NaN)
                ? transitionEvent.Gesture!.AngleDegrees
                : (Math.Atan2(direction.y, direction.x) * 180.0 / Math.PI),
            EdgeBias = edgeBiased ? 1.0 : 0.0,
            Intensity = intensity,
            PreviewParity = 1.0
        };

        ApplyFamilyDefaults(spec, family, intensity, magnitude, isDiagonal, edgeBiased, preview, frameRate);
        spec.SpecHash = BuildSpecHash(spec, transitionEvent, preview);
        return spec;
    }

    /// <summary>
    /// Rewrites every seam, gate and reveal property for the chosen family; only CommitLockStrength
    /// is shared by all families. Magnitude is capped at 1.25 and intensity kept within 0.05–1.5
    /// before use.
    /// </summary>
    private static void ApplyFamilyDefaults(
        SceneDirectorFirstClassTransitionSpec spec,
        SceneDirectorFirstClassTransitionFamily family,
        double intensity,
        double magnitude,
        bool diagonal,
        bool edgeBiased,
        bool preview,
        double frameRate)
    {
        var safeIntensity = Math.Clamp(intensity, 0.05, 1.50);
        var safeMagnitude = Math.Clamp(magnitude, 0.0, 1.25);
        var previewBoost = preview ? 0.94 : 1.0;
        // The 0.90 factor applies only to previews with a known rate below 24 fps. A frameRate of
        // 0 means unknown and leaves it at 1.0.
        var lowFrameRateBoost = preview && frameRate > 0.0 && frameRate < 24.0 ? 0.90 : 1.0;
        spec.CommitLockStrength = 1.0;

        switch (family)
        {
            case SceneDirectorFirstClassTransitionFamily.DiagonalTear:
                spec.SeamWidth = Math.Clamp(0.34 + safeMagnitude * 0.12, 0.28, 0.52);
                spec.SeamSoftness = Math.Clamp(0.18 + safeMagnitude * 0.08, 0.16, 0.30);
                spec.SeamEnergy = Math.Clamp((0.72 + safeMagnitude * 0.18) * safeIntensity, 0.38, 1.16);
                spec.SourceExitPressure = Math.Clamp(0.36 + safeMagnitude * 0.18, 0.24, 0.62);
                spec.TargetEntryPull = Math.Clamp(0.34 + safeMagnitude * 0.15, 0.22, 0.58);
                spec.TargetPreviewStrength = Math.Clamp(0.30 + safeMagnitude * 0.26, 0.24, 0.64);
                spec.GateDelay = Math.Clamp(0.06 + safeMagnitude * 0.10, 0.04, 0.20);
                // The preview factors multiply after the clamp, so the result can drop below the
                // clamp floor. With magnitude 0.5 and intensity 1, the clamp gives 1.34; in a 20
                // fps preview that becomes 1.34 × 0.94 × 0.90 ≈ 1.134.
                spec.GateIntensity = Math.Clamp((1.18 + safeMagnitude * 0.32) * safeIntensity, 0.80, 1.82) * previewBoost * lowFrameRateBoost;
                spec.DominanceClamp = 0.94;
                spec.MotionBlurStrength = Math.Clamp(0.18 + safeMagnitude * 0.16, 0.14, 0.38);
                spec.EdgeShadowStrength = Math.Clamp(0.24 + safeMagnitude * 0.12, 0.18, 0.42);
                spec.LumaMatchStrength = 0.76;
                spec.ChromaticEdgeStrength = Math.Clamp(0.07 + safeMagnitude * 0.06, 0.04, 0.16);
                spec.VignetteStrength = 0.12;
                spec.TargetRevealDelay = Math.Clamp(0.045 + safeMagnitude * 0.015, 0.04, 0.075);
                spec.TargetRevealGamma = Math.Clamp(1.06 + safeMagnitude * 0.10, 0.92, 1.22);
                break;

            case SceneDirectorFirstClassTransitionFamily.ForwardPush:
                spec.SeamWidth = Math.Clamp(0.28 + safeMagnitude * 0.10, 0.22, 0.44);
                spec.SeamSoftness = Math.Clamp(0.24 + safeMagnitude * 0.08, 0.20, 0.36);
                spec.SeamEnergy = Math.Clamp((0.58 + safeMagnitude * 0.14) * safeIntensity, 0.34, 1.02);
                spec.SourceExitPressure = Math.Clamp(0.34 + safeMagnitude * 0.16, 0.22, 0.58);
                spec.TargetEntryPull = Math.Clamp(0.38 + safeMagnitude * 0.14, 0.26, 0.62);
                spec.TargetPreviewStrength = Math.Clamp(0.24 + safeMagnitude * 0.24, 0.22, 0.58);
                spec.GateDelay = Math.Clamp(0.075 + safeMagnitude * 0.11, 0.05, 0.21);
                spec.GateIntensity = Math.Clamp((1.05 + safeMagnitude * 0.26) * safeIntensity, 0.72, 1.68) * previewBoost * lowFrameRateBoost;
                spec.DominanceClamp = 0.95;
                spec.MotionBlurStrength = Math.Clamp(0.22 + safeMagnitude * 0.16, 0.16, 0.40);
                spec.EdgeShadowStrength = Math.Clamp(0.18 + safeMagnitude * 0.10, 0.14, 0.34);
                spec.LumaMatchStrength = 0.80;
                spec.ChromaticEdgeStrength = Math.Clamp(0.045 + safeMagnitude * 0.045, 0.02, 0.12);
                spec.VignetteStrength = 0.09;
                spec.TargetRevealDelay = Math.Clamp(0.06 + safeMagnitude * 0.018, 0.045, 0.09);
                spec.TargetRevealGamma = Math.Clamp(1.08 + safeMagnitude * 0.08, 0.94, 1.22);
                break;

            // Gate and any unlisted family land here. Unlike the other branches, it uses the
            // diagonal and edge-bias flags and sets gate and reveal delays from fixed values
            // rather than from magnitude.
            default:
                spec.SeamWidth = Math.Clamp((diagonal ? 0.42 : 0.34) + safeMagnitude * 0.10, 0.30, 0.56);
                spec.SeamSoftness = Math.Clamp(0.36 + safeMagnitude * 0.07, 0.30, 0.48);
                spec.SeamEnergy = Math.Clamp((0.66 + safeMagnitude * 0.18 + (edgeBiased ? 0.06 : 0.0)) * safeIntensity, 0.44, 1.18);
                spec.SourceExitPressure = Math.Clamp(0.30 + safeMagnitude * 0.12, 0.22, 0.54);
                spec.TargetEntryPull = Math.Clamp(0.38 + safeMagnitude * 0.14, 0.26, 0.62);
                spec.TargetPreviewStrength = Math.Clamp(0.50 + safeMagnitude * 0.20, 0.46, 0.72);
                spec.GateDelay = Math.Clamp(diagonal ? 0.030 : 0.040, 0.018, 0.060);
                spec.GateIntensity = Math.Clamp((1.30 + safeMagnitude * 0.22) * safeIntensity, 0.92, 1.78) * previewBoost * lowFrameRateBoost;
                spec.DominanceClamp = 1.0;
                spec.MotionBlurStrength = Math.Clamp(0.20 + safeMagnitude * 0.12, 0.16, 0.38);
                spec.EdgeShadowStrength = Math.Clamp(0.26 + safeMagnitude * 0.10, 0.18, 0.42);
                spec.LumaMatchStrength = 0.92;
                spec.ChromaticEdgeStrength = Math.Clamp(0.05 + safeMagnitude * 0.035, 0.035, 0.12);
                spec.VignetteStrength = 0.10;
                spec.TargetRevealDelay = Math.Clamp(diagonal ? 0.024 : 0.030, 0.016, 0.048);
                spec.TargetRevealGamma = Math.Clamp(diagonal ? 0.92 : 0.96, 0.78, 1.06);
                break;
        }
    }

    /// <summary>
    /// Gesture coordinates are clamped to 0–1, and each non-finite one falls back to 0.28/0.50 →
    /// 0.72/0.50. Without a gesture, all four come from the hint table, which uses 0.18/0.82
    /// instead.
    /// </summary>
    private static (double startX, double startY, double endX, double endY) ResolveAnchors(
        SceneDirectorTransitionEvent transitionEvent)
    {
        var gesture = transitionEvent.Gesture;
        if (gesture != null)
        {
            return (
                ClampNormalized(gesture.StartXNorm, 0.28),
                ClampNormalized(gesture.StartYNorm, 0.50),
                ClampNormalized(gesture.EndXNorm, 0.72),
                ClampNormalized(gesture.EndYNorm, 0.50));
        }

        return FallbackAnchors(transitionEvent.DirectionalHint);
    }

    /// <summary>
    /// Returns a unit vector from start to end, for example (0.28, 0.5) → (0.72, 0.5) gives (1, 0).
    /// When the points nearly coincide, it uses the hint's fallback vector instead, so "up" gives
    /// (0, −1).
    /// </summary>
    private static (double x, double y) ResolveDirection(
        double startX,
        double startY,
        double endX,
        double endY,
        string? directionalHint)
    {
        var dx = endX - startX;
        var dy = endY - startY;
        var length = Math.Sqrt(dx * dx + dy * dy);
        if (length < 0.001)
        {
            var fallback = FallbackAnchors(directionalHint);
            dx = fallback.endX - fallback.startX;
            dy = fallback.endY - fallback.startY;
            length = Math.Sqrt(dx * dx + dy * dy);
        }

        if (length < 0.001)
        {
            return (1.0, 0.0);
        }

        return (dx / length, dy / length);
    }

    /// <summary>
    /// A positive finite gesture magnitude wins. Otherwise the straight-line anchor distance is
    /// used: 0.64 for the default horizontal move, or about 0.905 for a full diagonal.
    /// </summary>
    private static double ResolveMagnitude(
        SceneDirectorTransitionEvent transitionEvent,
        double startX,
        double startY,
        double endX,
        double endY)
    {
        var gestureMagnitude = transitionEvent.Gesture?.Magnitude ?? double.NaN;
        if (double.IsFinite(gestureMagnitude) && gestureMagnitude > 0.0)
        {
            return Math.Clamp(gestureMagnitude, 0.0, 1.25);
        }

        var dx = endX - startX;
        var dy = endY - startY;
        return Math.Clamp(Math.Sqrt(dx * dx + dy * dy), 0.0, 1.25);
    }

    /// <summary>
    /// Matching is case-insensitive and by substring. Diagonal and Tear are tested before Push, so
    /// an id containing both "Tear" and "Push" becomes DiagonalTear. Null or unmatched ids become
    /// Gate.
    /// </summary>
    private static SceneDirectorFirstClassTransitionFamily ResolveFamily(string? effectId)
    {
        if (string.Equals(effectId, "VS|Transition.SD.DiagonalTear", StringComparison.OrdinalIgnoreCase)
            || (effectId ?? string.Empty).IndexOf("Diagonal", StringComparison.OrdinalIgnoreCase) >= 0
            || (effectId ?? string.Empty).IndexOf("Tear", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return SceneDirectorFirstClassTransitionFamily.DiagonalTear;
        }

        if (string.Equals(effectId, "VS|Transition.SD.ForwardPush", StringComparison.OrdinalIgnoreCase)
            || (effectId ?? string.Empty).IndexOf("Push", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return SceneDirectorFirstClassTransitionFamily.ForwardPush;
        }

        return SceneDirectorFirstClassTransitionFamily.Gate;
    }

    private static string FamilyToken(SceneDirectorFirstClassTransitionFamily family)
    {
        return family switch
        {
            SceneDirectorFirstClassTransitionFamily.DiagonalTear => "EnergyTear",
            SceneDirectorFirstClassTransitionFamily.ForwardPush => "CinematicPush",
            _ => "FocusGate"
        };
    }

    /// <summary>
    /// The hint is trimmed and lower-cased, so "UpRight" matches. Blank or unknown hints get the
    /// left-to-right move. In this table "up" runs y from 0.82 to 0.18.
    /// </summary>
    private static (double startX, double startY, double endX, double endY) FallbackAnchors(string? directionalHint)
    {
        var normalized = string.IsNullOrWhiteSpace(directionalHint) ? "Right" : directionalHint.Trim().ToLowerInvariant();
        return normalized switch
        {
            "left" => (0.82, 0.50, 0.18, 0.50),
            "up" => (0.50, 0.82, 0.50, 0.18),
            "down" => (0.50, 0.18, 0.50, 0.82),
            "upright" => (0.18, 0.82, 0.82, 0.18),
            "downright" => (0.18, 0.18, 0.82, 0.82),
            "upleft" => (0.82, 0.82, 0.18, 0.18),
            "downleft" => (0.82, 0.18, 0.18, 0.82),
            _ => (0.18, 0.50, 0.82, 0.50)
        };
    }

    /// <summary>
    /// NaN or infinite values take the caller's fallback, and finite values are clamped into 0–1.
    /// </summary>
    private static double ClampNormalized(double value, double fallback)
    {
        return double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : fallback;
    }

    /// <summary>
    /// The payload rounds numbers to three decimals, so differences under 0.0005 can give the same
    /// hash. The trailing preview/final word keeps preview and final specs of one event distinct.
    /// </summary>
    private static string BuildSpecHash(
        SceneDirectorFirstClassTransitionSpec spec,
        SceneDirectorTransitionEvent transitionEvent,
        bool preview)
    {
        const string separator = "|";
        var payload = string.Join(
            separator,
            spec.FamilyToken,
            spec.EffectId,
            spec.DurationSeconds.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
            spec.AnchorX.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
            spec.AnchorY.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
            spec.TargetX.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
            spec.TargetY.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
            spec.GestureMagnitude.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
            spec.Intensity.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
            transitionEvent.Gesture?.GestureToken ?? string.Empty,
            transitionEvent.Gesture?.StyleToken ?? string.Empty,
            preview ? "preview" : "final");

        // This is 32-bit FNV-1a over the payload's UTF-16 code units. Each unit is XORed in and
        // then multiplied by the prime, and unchecked lets the multiplication wrap modulo 2^32.
        unchecked
        {
            const uint offsetBasis = 2166136261;
            const uint prime = 16777619;
            var hash = offsetBasis;
            foreach (var ch in payload)
            {
                hash ^= ch;
                hash *= prime;
            }

            // Always eight uppercase hex digits, zero-padded.
            return hash.ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
