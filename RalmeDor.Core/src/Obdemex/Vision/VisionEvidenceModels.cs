/*
 * Visual evidence source and region kinds; every member has an explicit value, so order in the
 * list does not affect numbers.
 */
namespace RalmeDor.Core.Obdemex.Vision;

public enum VisualEvidenceSourceKind
{
    Unknown = 0,
    /// <summary>
    /// OpenCv (4) is a separate value from OpenCvStillImage (1).
    /// </summary>
    OpenCvStillImage = 1,
    RuntimeRgbaFrame = 2,
    HeuristicFallback = 3,
    OpenCv = 4
}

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
    PayoffCandidate = 8,
    AnalysisActionRegion = 9,
    AnalysisAttentionRegion = 10,
    AnalysisBrightRegion = 11,
    AnalysisDarkPocket = 12,
    AnalysisEdgeRegion = 13,
    AnalysisPayoffRegion = 14,
    AnalysisSafeSpace = 15,
    Safe = 16,
    Subject = 17,
    PayoffSubject = 18,
    ActionOrGesture = 19,
    EyeOrGazePoint = 20,
    Face = 21,
    HeroPoint = 22,
    Horizon = 23,
    NegativeSpace = 24,
    PersonBody = 25,
    FeatureCluster = 26,
    SoftMood = 27,
    Texture = 28,
    TextSafe = 29,
    BrightMass = 30,
    FeatureLine = 31,
    MotionArea = 32,
    Person = 33,
    VText = 34,
    WhiteReference = 35,
    BrightLineFeature = 36,
    /// <summary>
    /// PrimaryVisualAnchor is 37, the highest, so a new region kind takes 38.
    /// </summary>
    PrimaryVisualAnchor = 37
}
