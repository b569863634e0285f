namespace RalmeDor.Core.Obdemex.HookEngine;

/// <summary>
/// The 0..1 scores one hook run computes from the images, the narration and the timing.
/// </summary>
public sealed class HookScoreSet
{
    /// <summary>
    /// These are plain settable values with no range checks. A consumer that needs 0..1 must clamp,
    /// and a new instance holds 0 for every score.
    /// </summary>
    public double CuriosityPotentialScore { get; set; }
    public double NarrativeClarityScore { get; set; }
    public double FacePresenceScore { get; set; }
    public double EyeFocusScore { get; set; }
    public double DepthOpportunityScore { get; set; }
    public double LeakSurfaceScore { get; set; }
    public double ReflectionOpportunityScore { get; set; }
    public double Scene1ToScene2CompositionMatchScore { get; set; }
    public double Scene2ToScene3CompositionMatchScore { get; set; }
    public double RevealCompatibilityScore12 { get; set; }
    public double RevealCompatibilityScore23 { get; set; }
    public double EarlyEmphasisScore { get; set; }
    public double BeatDelayRiskScore { get; set; }
    public double PrematureRevealRiskScore { get; set; }
    public double RevealReadabilityScore { get; set; }
    public double HiddenRevealFitScore { get; set; }
    public double UncannyFocusFitScore { get; set; }
    public double DepthSlipFitScore { get; set; }
    public double ReflectionLeakFitScore { get; set; }
    public double SuggestionConfidenceScore { get; set; }
    public double RetentionPotentialScore { get; set; }
    /// <summary>
    /// The genre scores share names with HookNarrativeDescriptor, but they are separate properties,
    /// so setting one does not set the other.
    /// </summary>
    public double MysteryScore { get; set; }
    public double ShockScore { get; set; }
    public double DiscoveryScore { get; set; }
    public double SurrealScore { get; set; }
    public double HorrorScore { get; set; }
    public double ThresholdCueScore { get; set; }
    public double DestinationLeakAlreadyVisibleScore { get; set; }
    public double PayoffDelayRiskScore { get; set; }
    public double ConfusionRiskScore { get; set; }
}
