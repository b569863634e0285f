/*
 * Holds the result of an ambient segment bake: the hashes it was built from, the cache, input and
 * proof roots, request and readiness counts, readiness flags and the bake requests. Properties are
 * init-only with defaults, so an instance built without values still carries the schema label,
 * manifest role, "PreviewTruth" tier, "StrictBaked" policy and an empty request list.
 */
namespace RalmeDor.App.Features.SceneDirector;

public sealed class SceneDirectorAmbientSegmentBakeManifest
{
    public string SchemaVersion { get; init; } = "sd-ambient-truth-v1";
    public string ManifestRole { get; init; } = "AmbientSegmentBakeTruth";
    public string ManifestHash { get; init; } = string.Empty;
    public string SegmentPlanHash { get; init; } = string.Empty;
    public string RenderPlanHash { get; init; } = string.Empty;
    public string TrackHash { get; init; } = string.Empty;
    public string AmbientLayerPayloadSetHash { get; init; } = string.Empty;
    public string CleanBasePreviewPath { get; init; } = string.Empty;
    public string CleanBaseAssetId { get; init; } = string.Empty;
    public string CacheRoot { get; init; } = string.Empty;
    public string MaterializedInputRoot { get; init; } = string.Empty;
    public string ProofRoot { get; init; } = string.Empty;
    public string QualityTier { get; init; } = "PreviewTruth";
    public string StrictBakedPolicy { get; init; } = "StrictBaked";
    public string ShaderVersionHash { get; init; } = string.Empty;
    public string CompiledPixelShaderSetHash { get; init; } = string.Empty;
    public string MaterialVersionHash { get; init; } = string.Empty;
    public string MapVersionHash { get; init; } = string.Empty;
    public string DepthMapSetHash { get; init; } = string.Empty;
    public string SupportMapSetHash { get; init; } = string.Empty;
    public string ProtectionMapSetHash { get; init; } = string.Empty;
    public string MaterialBindingProofSetHash { get; init; } = string.Empty;
    public double TotalDurationSeconds { get; init; }
    public int RequestCount { get; init; }
    public int MaterializedInputReadyCount { get; init; }
    public int ReadyOutputCount { get; init; }
    /// <summary>
    /// The counts and flags are stored values; nothing in this type checks that they agree with
    /// Requests.
    /// </summary>
    public bool AllRequestsHaveSegmentStartAsSourceOffset { get; init; }
    public bool AllMaterializedInputsReady { get; init; }
    public bool AllBakedOutputsReady { get; init; }
    /// <summary>
    /// Computed, not stored: zero requests gives false even when AllBakedOutputsReady is true.
    /// </summary>
    public bool StrictBakedReady => RequestCount > 0 && AllBakedOutputsReady;
    /// <summary>
    /// Defaults to the UTC time at construction unless a value is set.
    /// </summary>
    public DateTime GeneratedAtUtc { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// Defaults to an empty array, so Requests is not null unless it is set to null explicitly.
    /// </summary>
    public IReadOnlyList<SceneDirectorAmbientSegmentBakeRequest> Requests { get; init; } =
        Array.Empty<SceneDirectorAmbientSegmentBakeRequest>();
}
