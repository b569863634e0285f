/*
 * Mutable result object filled by StoryAnimationPlanner.Build, holding identity fields, per-intent
 * damping multipliers, attack and settle times, behavior flags and display text.
 */
using RalmeDor.App.Features.Story.Timing;
using RalmeDor.App.RenderEngineV2.VideoStory;

namespace RalmeDor.App.Features.Story.Animation;

public sealed class StoryAnimationProfile
{
    public StoryAnimationIntent Intent { get; set; }
    public VideoStoryScenePhase Phase { get; set; }
    /// <summary>
    /// Multipliers start at 1, so a profile the planner has not filled applies no scaling.
    /// </summary>
    public double IntensityMultiplier { get; set; } = 1;
    public double StrengthMultiplier { get; set; } = 1;
    public double SpeedMultiplier { get; set; } = 1;
    public double RadiusMultiplier { get; set; } = 1;
    public double LifeMultiplier { get; set; } = 1;
    public double ParticleMultiplier { get; set; } = 1;
    public double PulseMultiplier { get; set; } = 1;
    public double ShadowMultiplier { get; set; } = 1;
    public double DriftMultiplier { get; set; } = 1;
    /// <summary>
    /// Both timings stay 0 until the planner copies in the intent's default values.
    /// </summary>
    public double AttackSeconds { get; set; }
    public double SettleSeconds { get; set; }
    public bool PreserveReadability { get; set; }
    public bool AddPayoffBloom { get; set; }
    public bool PassiveDecay { get; set; }
    public bool SuppressSpoilerLift { get; set; }
    public string SegmentId { get; set; } = string.Empty;
    /// <summary>
    /// Starts as Build and is replaced by the envelope's zone when the planner fills the profile.
    /// </summary>
    public StoryZoneType ZoneType { get; set; } = StoryZoneType.Build;
    public string Label { get; set; } = string.Empty;
    public string GuidanceSummary { get; set; } = string.Empty;
}
