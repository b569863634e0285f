namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// What playback reads for each ambient segment: the baked output when it exists, nothing
/// otherwise (strict baked playback never falls back to the live effect).
/// </summary>
public sealed class SceneDirectorAmbientSegmentPlaylist
{
    /// <summary>
    /// Every property is init-only, so a playlist is fixed once built; its hashes tie it to the
    /// manifest, render plan and segment plan it was built from.
    /// </summary>
    public string SchemaVersion { get; init; } = SceneDirectorAmbientPlanHash.ContractVersion;
    public string PlaylistHash { get; init; } = string.Empty;
    public string ManifestHash { get; init; } = string.Empty;
    public string RenderPlanHash { get; init; } = string.Empty;
    public string SegmentPlanHash { get; init; } = string.Empty;
    public string CleanBasePreviewPath { get; init; } = string.Empty;
    /// <summary>
    /// Under the default policy, a segment without a baked output plays nothing.
    /// </summary>
    public string PlaybackPolicy { get; init; } = "StrictBaked";
    public double TotalDurationSeconds { get; init; }
    public int ItemCount { get; init; }
    public int MaterializedInputCount { get; init; }
    public int BakedOutputCount { get; init; }
    /// <summary>
    /// Only true when every item's UsesBakedOutput is set; ItemCount, MaterializedInputCount and
    /// BakedOutputCount are counted separately.
    /// </summary>
    public bool AllItemsUseBakedOutput { get; init; }
    public IReadOnlyList<SceneDirectorAmbientSegmentPlaylistItem> Items { get; init; } = Array.Empty<SceneDirectorAmbientSegmentPlaylistItem>();
}

public sealed class SceneDirectorAmbientSegmentPlaylistItem
{
    public string RequestId { get; init; } = string.Empty;
    public Guid EventId { get; init; }
    public string EffectId { get; init; } = string.Empty;
    public string SegmentHash { get; init; } = string.Empty;
    public string AmbientLayerPayloadHash { get; init; } = string.Empty;
    public string MaterialBindingProofHash { get; init; } = string.Empty;
    public string MaterialVersionHash { get; init; } = string.Empty;
    public string MapVersionHash { get; init; } = string.Empty;
    public string DepthMapHash { get; init; } = string.Empty;
    public string SupportMapHash { get; init; } = string.Empty;
    public string ProtectionMapHash { get; init; } = string.Empty;
    public string PlaybackSourcePath { get; init; } = string.Empty;
    public string MaterializedInputPath { get; init; } = string.Empty;
    public string ExpectedBakedOutputPath { get; init; } = string.Empty;
    /// <summary>
    /// An item can have a materialized input without a baked output; the two flags are independent.
    /// </summary>
    public bool UsesMaterializedInput { get; init; }
    public bool UsesBakedOutput { get; init; }
    public double TimelineStartSeconds { get; init; }
    public double TimelineEndSeconds { get; init; }
    public double SourceOffsetSeconds { get; init; }
    public double PlaybackOffsetSeconds { get; init; }
    public string ProofSummaryPath { get; init; } = string.Empty;
}
