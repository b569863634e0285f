/*
 * Holds the immutable ambient render plan and its items. These are the plan-level identity hashes,
 * version labels, counts and per-event items that the contract builder copies and the parity
 * verifier checks. Every property is init-only with a non-null default, so a freshly constructed
 * plan is an empty plan with no atmosphere.
 */
namespace RalmeDor.App.Features.SceneDirector;

public sealed class SceneDirectorAmbientRenderPlan
{
    /// <summary>
    /// Defaults to the hash helper's version string, not the contract's.
    /// </summary>
    public string SchemaVersion { get; init; }
        = SceneDirectorAmbientPlanHash.ContractVersion;

    public string PlanRole { get; init; } = "PreviewFinalContract";

    public string PlanHash { get; init; } = string.Empty;

    public string SharedPlanIdentityHash { get; init; } = string.Empty;

    public string PreviewPlanHash { get; init; } = string.Empty;

    public string FinalPlanHash { get; init; } = string.Empty;

    public string PreviewFinalContractHash { get; init; } = string.Empty;

    public bool PreviewFinalMatchRequired { get; init; } = true;

    public string TrackHash { get; init; } = string.Empty;

    public string SegmentPlanHash { get; init; } = string.Empty;

    public string EventSetHash { get; init; } = string.Empty;

    public string LayerSetHash { get; init; } = string.Empty;

    public string CleanBasePreviewPath { get; init; } = string.Empty;

    public string CleanBaseAssetId { get; init; } = string.Empty;

    public string QualityTier { get; init; } = "SharedPreviewFinalTruth";

    public string PreviewQualityTier { get; init; } = "FastPreviewMayReduceFidelity";

    public string FinalQualityTier { get; init; } = "FinalMustKeepIdentity";

    public string CacheKeyVersion { get; init; } = "sd-ambient-cache-v3";

    public string MapVersion { get; init; } = "pending-map-texture-v1";

    public string AtlasVersion { get; init; } = "pending-material-atlas-v1";

    public string ShaderContractVersion { get; init; } = "legacy-ambient-shader-v1";

    public double TotalDurationSeconds { get; init; }

    /// <summary>
    /// When true, the verifier requires a shared identity hash, at least one item and a contract
    /// hash.
    /// </summary>
    public bool HasAtmosphere { get; init; }

    public int RangeCount { get; init; }

    public int SegmentCount { get; init; }

    /// <summary>
    /// Only the count of these ids reaches the contract, as EventCount, and the ids themselves are
    /// not hashed there.
    /// </summary>
    public IReadOnlyList<Guid> EventIds { get; init; } = Array.Empty<Guid>();

    public IReadOnlyList<SceneDirectorAmbientRenderPlanItem> Items { get; init; } =
        Array.Empty<SceneDirectorAmbientRenderPlanItem>();
}

public sealed class SceneDirectorAmbientRenderPlanItem
{
    public Guid EventId { get; init; }

    public string EffectId { get; init; } = string.Empty;

    public string TrackHash { get; init; } = string.Empty;

    public string SegmentHash { get; init; } = string.Empty;

    public string AmbientLayerPayloadHash { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to the shared Empty payload instead of null. Neither the payload nor its hash is
    /// copied into the contract.
    /// </summary>
    public SceneDirectorAmbientLayerPayload AmbientLayerPayload { get; init; }
        = SceneDirectorAmbientLayerPayload.Empty;

    public string CacheKey { get; init; } = string.Empty;

    public string ExpectedOutputPath { get; init; } = string.Empty;

    public string BakeRequestId { get; init; } = string.Empty;

    public string BakeState { get; init; } = "Planned";

    public string TargetHash { get; init; } = string.Empty;

    public string ParamHash { get; init; } = string.Empty;

    public string TimingSource { get; init; } = string.Empty;

    public string QualityTier { get; init; } = "SharedPreviewFinalTruth";

    public double StartSeconds { get; init; }

    public double EndSeconds { get; init; }

    /// <summary>
    /// The verifier fails the plan when this differs from StartSeconds by more than 0.0005 seconds.
    /// </summary>
    public double SourceOffsetSeconds { get; init; }

    public bool UserOwned { get; init; }
}
