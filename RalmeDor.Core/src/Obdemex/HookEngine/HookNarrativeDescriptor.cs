namespace RalmeDor.Core.Obdemex.HookEngine;

/// <summary>
/// What the hook line and story text say: 0..1 keyword and structure scores plus the main
/// subject, action and object.
/// </summary>
public sealed class HookNarrativeDescriptor
{
    /// <summary>
    /// Text fields start empty rather than null. Nothing here enforces the 0..1 range of the
    /// scores; a setter takes any double, so a reader relying on the range must clamp.
    /// </summary>
    public string HookLineText { get; set; } = string.Empty;
    public string FullStoryText { get; set; } = string.Empty;
    public double MysteryScore { get; set; }
    public double ShockScore { get; set; }
    public double DiscoveryScore { get; set; }
    public double SurrealScore { get; set; }
    public double HorrorScore { get; set; }
    public double ReadabilityScore { get; set; }
    public double PremiseRecognizabilityScore { get; set; }
    public double SubjectActionObjectScore { get; set; }
    public double ExcessAmbiguityScore { get; set; }
    public double PayoffDependencyScore { get; set; }
    public double UnresolvedPremiseScore { get; set; }
    public double QuestionStructureScore { get; set; }
    public double AmbiguityScore { get; set; }
    public double DiscoveryKeywordScore { get; set; }
    public double ShockKeywordScore { get; set; }
    public double MysteryKeywordScore { get; set; }
    public double EarlyNarrativeImportanceScore { get; set; }
    public double EventCueDensityScore { get; set; }
    public double TimingLinkScore { get; set; }
    public double ActionVerbScore { get; set; }
    public double ConcreteTargetScore { get; set; }
    public string PrimarySubject { get; set; } = string.Empty;
    public string PrimaryAction { get; set; } = string.Empty;
    public string PrimaryObject { get; set; } = string.Empty;
    public string NarrativeEventsSummary { get; set; } = string.Empty;
}
