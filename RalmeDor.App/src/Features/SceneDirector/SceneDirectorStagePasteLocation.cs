/*
 * Holds where a paste lands: coordinates normalized to 0..1, a flag for whether it is over the
 * stage, and a playhead time that is finite and never negative.
 */
using System;

namespace RalmeDor.App.Features.SceneDirector;

public sealed class SceneDirectorStagePasteLocation
{
    public SceneDirectorStagePasteLocation(double xNorm, double yNorm, bool isOverStage, double playheadSeconds)
    {
        XNorm = Clamp01(xNorm);
        YNorm = Clamp01(yNorm);
        IsOverStage = isOverStage;
        PlayheadSeconds = double.IsFinite(playheadSeconds) ? Math.Max(0d, playheadSeconds) : 0d;
    }

    public double XNorm { get; }
    public double YNorm { get; }
    public bool IsOverStage { get; }
    public double PlayheadSeconds { get; }

    public static double Clamp01(double value)
    {
        // NaN or infinity maps to the centre, 0.5, not to an edge; a finite 1.7 clamps to 1.
        if (!double.IsFinite(value)) return 0.5d;
        return value < 0d ? 0d : value > 1d ? 1d : value;
    }
}
