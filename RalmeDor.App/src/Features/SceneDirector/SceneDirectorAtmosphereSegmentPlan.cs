namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// The atmosphere track cut into bakeable segments over the clean base preview. Each segment
/// reads the clean base from its own start (source offset = segment start).
/// </summary>
public sealed class SceneDirectorAtmosphereSegmentPlan
{
    public string SchemaVersion { get; init; } = SceneDirectorAmbientPlanHash.ContractVersion;
    public string PlanHash { get; init; } = string.Empty;
    public string TrackHash { get; init; } = string.Empty;
    public string CleanBasePreviewPath { get; init; } = string.Empty;
    public string CleanBaseAssetId { get; init; } = string.Empty;
    public string QualityTier { get; init; } = "SharedPreviewFinalTruth";
    public double TotalDurationSeconds { get; init; }
    public IReadOnlyList<SceneDirectorAtmosphereTrackRange> TrackRanges { get; init; } = Array.Empty<SceneDirectorAtmosphereTrackRange>();
    public IReadOnlyList<SceneDirectorAtmosphereSegment> Segments { get; init; } = Array.Empty<SceneDirectorAtmosphereSegment>();
}

/// <summary>
/// One ambient event over one stretch of the timeline, with the hashes that key its bake.
/// </summary>
public sealed class SceneDirectorAtmosphereSegment
{
    public Guid EventId { get; init; }
    public string EffectId { get; init; } = string.Empty;
    public double StartSeconds { get; init; }
    public double EndSeconds { get; init; }
    public double SourceOffsetSeconds { get; init; }
    public string SegmentHash { get; init; } = string.Empty;
    public string CacheKey { get; init; } = string.Empty;
    public string OutputPath { get; init; } = string.Empty;
    public string QualityTier { get; init; } = "SharedPreviewFinalTruth";
    public string AmbientLayerPayloadHash { get; init; } = string.Empty;
    public SceneDirectorAmbientLayerPayload AmbientLayerPayload { get; init; } = SceneDirectorAmbientLayerPayload.Empty;
}
