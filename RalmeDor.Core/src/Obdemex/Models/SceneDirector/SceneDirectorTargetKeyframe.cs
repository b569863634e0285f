/*
 * One timed sample of a target's position and size in normalized units. Clone copies all six
 * values. ClampToUnit pins the coordinates into 0..1 and raises a negative time to 0, so
 * TimeSeconds -2 becomes 0 and XNorm 1.3 becomes 1.
 */
using System;

namespace RalmeDor.Core.Obdemex.Models.SceneDirector;

public sealed class SceneDirectorTargetKeyframe
{
    public double TimeSeconds { get; set; }

    public double XNorm { get; set; }

    public double YNorm { get; set; }

    public double WidthNorm { get; set; }

    public double HeightNorm { get; set; }

    public double RadiusNorm { get; set; }

    public SceneDirectorTargetKeyframe Clone()
    {
        return new SceneDirectorTargetKeyframe
        {
            TimeSeconds = TimeSeconds,
            XNorm = XNorm,
            YNorm = YNorm,
            WidthNorm = WidthNorm,
            HeightNorm = HeightNorm,
            RadiusNorm = RadiusNorm
        };
    }

    public void ClampToUnit()
    {
        TimeSeconds = Math.Max(0, TimeSeconds);
        XNorm = Clamp01(XNorm);
        YNorm = Clamp01(YNorm);
        WidthNorm = Clamp01(WidthNorm);
        HeightNorm = Clamp01(HeightNorm);
        RadiusNorm = Clamp01(RadiusNorm);
    }

    private static double Clamp01(double value) => Math.Clamp(value, 0.0, 1.0);
}
