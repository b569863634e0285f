namespace RalmeDor.App.RenderEngineV2.VideoStory;

/// <summary>
/// GMAD creator-truth and detection results carried with the plan, so preview inspectors and
/// readiness checks can read them from the plan before falling back to the reveal session.
/// </summary>
public sealed partial class VideoStoryEffectPlan
{
    public double GmadCreatorTruthScore { get; set; }
    public string GmadTruthSummary { get; set; } = string.Empty;
    public string GmadTruthHardCapReason { get; set; } = string.Empty;
    public string GmadDetectionSummary { get; set; } = string.Empty;
}
