namespace RalmeDor.Core.Obdemex.Vision;

/// <summary>
/// The values are explicit. HeuristicFallback is 3, which marks evidence not drawn from image
/// analysis.
/// </summary>
public enum VisualEvidenceSourceKind
{
    Unknown = 0,
    OpenCvStillImage = 1,
    RuntimeRgbaFrame = 2,
    HeuristicFallback = 3
}

/// <summary>
/// The values are explicit, so a stored region kind keeps its meaning if members are reordered.
/// </summary>
public enum VisualEvidenceRegionKind
{
    Unknown = 0,
    PrimarySubject = 1,
    BrightLine = 2,
    DarkPocket = 3,
    EdgeFlow = 4,
    SafeNegativeSpace = 5,
    TransitionCorridor = 6,
    HighlightRisk = 7,
    PayoffCandidate = 8
}
