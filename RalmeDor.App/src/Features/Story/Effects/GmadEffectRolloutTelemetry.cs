
/*
 * Carries the mutable outcome of one effect rollout pass, including counts of touched segments by
 * kind, with a summary that reads inactive until a caller sets it.
 */
namespace RalmeDor.App.Features.Story.Effects
{
    public sealed class GmadEffectRolloutTelemetry
    {
        public bool Applied { get; set; }
        public string FamilyLabel { get; set; } = string.Empty;
        public bool AmbientOnly { get; set; }
        public int SegmentsTouched { get; set; }
        public int MotionSegmentsTouched { get; set; }
        public int TransitionSegmentsTouched { get; set; }
        public int EffectRewrites { get; set; }
        public string Summary { get; set; } = "GMAD effect rollout inactive.";
    }
}
