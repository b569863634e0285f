namespace RalmeDor.App.Features.MediaEvidence;

/// <summary>
/// Snapshot of how visually reliable a detected target is, with the risk signals behind
/// the verdict and a short reason.
/// </summary>
internal sealed record SharedTargetReliabilitySnapshot(
    double VisualStrength,
    double LowSignalRisk,
    double FlashRisk,
    double MotionAnalyzerConfidence,
    bool Risky,
    string Reason);
