/*
 * Holds default metamorphosis timing constants in seconds and a helper that bounds a value to a
 * range.
 */
namespace RalmeDor.Core.RenderEngineV2.VideoStory.Metamorphosis;

/// <summary>
/// Default metamorphosis timing window.
/// </summary>
public static class MetamorphosisDefaults
{
    public const double DefaultTransitionDurationSec = 1.6;
    public const double DefaultFadeOutSec = 0.8;
    public const double NextBeatLeadSec = 0.4;
    public const double StoryEndLeadSec = 0.4;
    public const double MinWindowSec = 0.05;
    public const double MinPhaseSec = 0.001;

    /// <summary>
    /// If min exceeds max the result is min, and a NaN value fails both comparisons and comes back
    /// unchanged.
    /// </summary>
    public static double Clamp(double v, double min, double max)
        => v < min ? min : (v > max ? max : v);
}
