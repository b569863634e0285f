/*
 * Holds one counter per animation intent plus a summary text.
 */
namespace RalmeDor.App.Features.Story.Animation;

public sealed class StoryAnimationTelemetry
{
    /// <summary>
    /// Plain settable counters with no logic of their own, so the caller must increment them.
    /// </summary>
    public int ReadableHoldCount { get; set; }
    public int TensionBuildCount { get; set; }
    public int HandoffRevealCount { get; set; }
    public int RevealPressureCount { get; set; }
    public int PayoffBloomCount { get; set; }
    public int PassiveHoldCount { get; set; }
    public string Summary { get; set; } = string.Empty;
}
