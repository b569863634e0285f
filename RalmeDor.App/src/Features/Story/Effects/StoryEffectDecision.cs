/*
 * Defines two plain data holders for story effects. One is a decision record with a kind, text, a
 * numeric value and a critical flag. The other is a per-segment envelope that bundles a time
 * window, phase and zone, reveal states and caps for three images, permission flags, and caps and
 * multipliers that bound the segment's effects. Neither class computes or validates anything.
 */
using RalmeDor.App.Features.Story.Reveal;
using RalmeDor.App.Features.Story.Timing;
using RalmeDor.App.RenderEngineV2.VideoStory;

namespace RalmeDor.App.Features.Story.Effects
{
    public sealed class StoryEffectDecision
    {
        public StoryEffectDecisionKind Kind { get; set; }
        public string Title { get; set; } = string.Empty;
        public string Summary { get; set; } = string.Empty;
        public string SuggestedAction { get; set; } = string.Empty;
        public double NumericValue { get; set; }
        public bool IsCritical { get; set; }
    }

    public sealed class StoryEffectEnvelope
    {
        public string SegmentId { get; set; } = string.Empty;
        public VideoStoryScenePhase Phase { get; set; }
        /// <summary>
        /// Defaults to the Build zone and an "Image A" dominant label. Every numeric cap starts at
        /// 0 until set.
        /// </summary>
        public StoryZoneType ZoneType { get; set; } = StoryZoneType.Build;
        public double StartSeconds { get; set; }
        public double EndSeconds { get; set; }
        /// <summary>
        /// MidSeconds is set independently, and nothing here keeps it between StartSeconds and
        /// EndSeconds.
        /// </summary>
        public double MidSeconds { get; set; }
        public string DominantImageLabel { get; set; } = "Image A";
        public RevealState ImageAState { get; set; }
        public RevealState ImageBState { get; set; }
        public RevealState ImageCState { get; set; }
        public double ImageACap { get; set; }
        public double ImageBCap { get; set; }
        public double ImageCCap { get; set; }
        public bool IsPayoffZone { get; set; }
        public bool IsCtaPassive { get; set; }
        public bool AllowStrongReveal { get; set; }
        public bool AllowImageCFull { get; set; }
        public bool AllowTransitionEscalation { get; set; }
        public bool AllowDominantTargetImage { get; set; }
        public double MotionIntensityCap { get; set; }
        public double MotionStrengthMultiplier { get; set; }
        public double MotionSpeedMultiplier { get; set; }
        public double MicroLifeAmountCap { get; set; }
        public double ParticleAmountCap { get; set; }
        public double LightPulseCap { get; set; }
        public double ShadowCap { get; set; }
        public double DriftCap { get; set; }
        public double TransitionIntensityCap { get; set; }
        public double TargetPresenceCap { get; set; }
        public string GuidanceSummary { get; set; } = string.Empty;
    }
}
