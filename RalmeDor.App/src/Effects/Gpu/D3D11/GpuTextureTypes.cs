namespace RalmeDor.App.Effects.Gpu.D3D11;

/// <summary>
/// Which pool a rented texture returns to.
/// </summary>
public enum GpuTextureLeaseKind
{
    RenderTarget,
    Staging
}

/// <summary>
/// Material texture inputs of a HeroFX pass, in binding order.
/// </summary>
public enum MaterialTextureSlot
{
    DepthHint,
    SupportPacked,
    MaterialAtlas,
    Protection
}

/// <summary>
/// What a missing material texture does: Strict and FinalStrict fail the pass for a required
/// texture; the preview policies fall back and record it.
/// </summary>
public enum MissingTexturePolicy
{
    SummaryFallbackForFastPreview,
    PreviewTelemetry,
    Strict,
    FinalStrict
}
