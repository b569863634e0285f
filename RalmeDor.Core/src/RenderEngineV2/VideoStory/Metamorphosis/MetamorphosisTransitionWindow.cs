using System;

namespace RalmeDor.Core.RenderEngineV2.VideoStory.Metamorphosis;

/// <summary>
/// Read-only view describing when and how a section's
/// outgoing morph occupies its tail.
/// </summary>
public readonly record struct MetamorphosisTransitionWindow(
    double StartSec,
    double EndSec,
    string EffectId,
    double FadeOutSec,
    double Intensity,
    int Seed)
{
    /// <summary>
    /// Never negative: EndSec before StartSec gives 0, e.g. start 5.0, end 4.2 yields 0.
    /// </summary>
    public double DurationSec => Math.Max(0.0, EndSec - StartSec);
}
