/*
 * Defines a transition event, with effect settings, an optional gesture and two boundary tokens,
 * and defines the gesture type. Boundary tokens normalize to a trimmed "Node:" value or to Start,
 * Middle or End. A transition has an explicit boundary pair only when both tokens normalize to
 * non-empty values that differ ignoring case. Gesture normalization clamps the points to the unit
 * square and the magnitude to 0–1.5, and wraps the angle into (-180, 180].
 */
using System;

namespace RalmeDor.Core.Obdemex.Models.SceneDirector;

public sealed class SceneDirectorTransitionEvent : SceneDirectorEventBase
{
    public SceneDirectorTransitionEvent()
    {
        Kind = SceneDirectorEventKind.Transition;
    }

    public string TransitionEffectId { get; set; } = string.Empty;
    public SceneDirectorTransitionPlacement Placement { get; set; }
    public double Intensity { get; set; } = 1.0;
    public SceneDirectorTransitionGesture? Gesture { get; set; }
    public double DurationSecondsOverride { get; set; }
    public double FadeOutSeconds { get; set; }
    public string? DirectionalHint { get; set; }
    public string? BoundaryStartMediaUnitId { get; set; }
    public string? BoundaryEndMediaUnitId { get; set; }
    public object? StringParams { get; set; }

    public bool HasExplicitBoundaryPair()
    {
        return TryGetBoundaryPhaseKeys(out _, out _);
    }

    /// <summary>
    /// Both keys are always set, even when the result is false. Example: "mid" and " END " give
    /// "Middle" and "End" and return true; "Start" and "start" return false; "Begin" normalizes to
    /// null, so its key is empty and the result is false.
    /// </summary>
    public bool TryGetBoundaryPhaseKeys(out string primaryPhaseKey, out string secondaryPhaseKey)
    {
        primaryPhaseKey = NormalizeBoundaryPhaseToken(BoundaryStartMediaUnitId) ?? string.Empty;
        secondaryPhaseKey = NormalizeBoundaryPhaseToken(BoundaryEndMediaUnitId) ?? string.Empty;

        return !string.IsNullOrWhiteSpace(primaryPhaseKey) &&
               !string.IsNullOrWhiteSpace(secondaryPhaseKey) &&
               !string.Equals(primaryPhaseKey, secondaryPhaseKey, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A "Node:" token keeps its own letter case after trimming, and any other unrecognized word
    /// becomes null.
    /// </summary>
    private static string? NormalizeBoundaryPhaseToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        token = token.Trim();
        if (token.StartsWith("Node:", StringComparison.OrdinalIgnoreCase))
        {
            return token;
        }

        if (string.Equals(token, "Start", StringComparison.OrdinalIgnoreCase))
        {
            return "Start";
        }

        if (string.Equals(token, "Mid", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(token, "Middle", StringComparison.OrdinalIgnoreCase))
        {
            return "Middle";
        }

        if (string.Equals(token, "End", StringComparison.OrdinalIgnoreCase))
        {
            return "End";
        }

        return null;
    }
}

public sealed class SceneDirectorTransitionGesture
{
    public double StartXNorm { get; set; }
    public double StartYNorm { get; set; }
    public double EndXNorm { get; set; }
    public double EndYNorm { get; set; }
    public string? GestureToken { get; set; }
    public string? StyleToken { get; set; }
    public double Magnitude { get; set; }
    public double AngleDegrees { get; set; }
    public bool IsEdgeBiased { get; set; }

    public SceneDirectorTransitionGesture Clone()
    {
        return new SceneDirectorTransitionGesture
        {
            StartXNorm = StartXNorm,
            StartYNorm = StartYNorm,
            EndXNorm = EndXNorm,
            EndYNorm = EndYNorm,
            GestureToken = GestureToken,
            StyleToken = StyleToken,
            Magnitude = Magnitude,
            AngleDegrees = AngleDegrees,
            IsEdgeBiased = IsEdgeBiased,
        };
    }

    public void Normalize()
    {
        StartXNorm = Clamp01(StartXNorm);
        StartYNorm = Clamp01(StartYNorm);
        EndXNorm = Clamp01(EndXNorm);
        EndYNorm = Clamp01(EndYNorm);
        Magnitude = ClampMagnitude(Magnitude);
        AngleDegrees = NormalizeAngle(AngleDegrees);
    }

    private static double Clamp01(double value)
    {
        return Math.Clamp(value, 0.0, 1.0);
    }

    /// <summary>
    /// Non-finite values become 0 before clamping, so NaN or infinity never pass through.
    /// </summary>
    private static double ClampMagnitude(double value)
    {
        if (!double.IsFinite(value))
        {
            return 0.0;
        }

        return Math.Clamp(value, 0.0, 1.5);
    }

    /// <summary>
    /// Wraps by whole turns into (-180, 180]. Example: -180 becomes 180, 540 becomes 180 and -190
    /// becomes 170; a non-finite angle becomes 0.
    /// </summary>
    private static double NormalizeAngle(double value)
    {
        if (!double.IsFinite(value))
        {
            return 0.0;
        }

        while (value <= -180.0)
        {
            value += 360.0;
        }

        while (value > 180.0)
        {
            value -= 360.0;
        }

        return value;
    }
}
