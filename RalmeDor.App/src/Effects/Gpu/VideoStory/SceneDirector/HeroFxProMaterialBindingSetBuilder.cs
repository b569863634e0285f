/*
 * Turns a support-map texture set, a product contract and an optional atlas path into one
 * MaterialBindingSet for the Direct3D11 binding layer. The four public overloads all funnel into
 * the five-argument Build, and the runtime-master variants first resolve the atlas path through
 * HeroFxProAssetRuntimeResolver. A null texture set, contract or shader context yields null slots,
 * empty-string or false shared-shader fields, and placeholder parts in the debug label. Only
 * descriptors and flags are filled here; no texture is opened or checked.
 */
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.App.Features.VisualEffects;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

/// <summary>
/// Converts an HeroFX Pro texture set into the existing Direct3D11 material binding contract.
/// The compiled graph receives stable descriptors only; filesystem/resource loading still
/// belongs to the Direct3D11 material binding layer. Current callers intentionally keep
/// the legacy shared/master-atlas fallback active so missing generation cannot silently
/// make the pass look unchanged.
/// </summary>
internal static class HeroFxProMaterialBindingSetBuilder
{
    public static MaterialBindingSet Build(HeroFxProSupportMapTextureSet textureSet, HeroFxProProductContract contract, string? materialAtlasPath, bool finalQuality)
        => Build(textureSet, contract, materialAtlasPath, finalQuality, null);

    public static MaterialBindingSet Build(HeroFxProSupportMapTextureSet textureSet, HeroFxProProductContract contract, string? materialAtlasPath, bool finalQuality, SharedShaderDataContext? shaderContext)
    {
        // The chosen policy is only recorded on the set; this method never inspects which textures
        // are actually missing.
        var missingPolicy = finalQuality ? MissingTexturePolicy.FinalStrict : MissingTexturePolicy.PreviewTelemetry;

        // The atlas is skipped for a null, empty or whitespace path, and it is marked required
        // only when a contract exists and its NeedsTextureAtlas is true. Lowercasing the cache key
        // lets paths that differ only in case share one entry, for example "C:\A.png" and
        // "c:\a.png" both become "atlas:c:\a.png".
        return new MaterialBindingSet
        {
            DepthHint = textureSet?.DepthHint,
            SupportPacked = textureSet?.SupportPacked,
            Protection = textureSet?.Protection,
            MaterialAtlas = string.IsNullOrWhiteSpace(materialAtlasPath)
                ? null
                : MaterialTextureRef.FromPath(
                    id: "HeroFx.MaterialAtlas",
                    path: materialAtlasPath,
                    required: contract?.NeedsTextureAtlas == true,
                    debugLabel: "HeroFX Material Atlas",
                    cacheKey: "atlas:" + materialAtlasPath.ToLowerInvariant()),
            MissingPolicy = missingPolicy,
            // Current legacy fallback is intentional until the baked shared/master textures
            // are rebuilt or explicitly replaced by per-effect per-emotion material packs.
            BindRuntimeMasterAtlasWhenMissing = true,
            DebugLabel = BuildLabel(contract, textureSet, finalQuality, shaderContext),
            SharedShaderDataContextId = shaderContext?.ContextId ?? string.Empty,
            SharedShaderConsumer = shaderContext?.Consumer ?? string.Empty,
            SharedShaderEffectId = shaderContext?.EffectId ?? string.Empty,
            SharedShaderQualityPolicy = shaderContext?.QualityPolicy.PolicyId ?? string.Empty,
            SharedShaderDataReady = shaderContext?.Ready ?? false,
            SharedShaderProtectionReady = shaderContext?.ProtectionReady ?? false,
            SharedShaderSourcePreserving = shaderContext?.SourcePreserving ?? false
        };
    }

    /// <summary>
    /// If the resolver returns a null or blank path, Build leaves MaterialAtlas null.
    /// </summary>
    public static MaterialBindingSet BuildWithRuntimeMaster(HeroFxProSupportMapTextureSet textureSet, HeroFxProProductContract contract, bool finalQuality)
        => Build(textureSet, contract, HeroFxProAssetRuntimeResolver.ResolveRuntimeMasterAtlasPath(), finalQuality, null);

    public static MaterialBindingSet BuildWithRuntimeMaster(HeroFxProSupportMapTextureSet textureSet, HeroFxProProductContract contract, bool finalQuality, SharedShaderDataContext? shaderContext)
        => Build(textureSet, contract, HeroFxProAssetRuntimeResolver.ResolveRuntimeMasterAtlasPath(), finalQuality, shaderContext);

    /// <summary>
    /// For example, a preview build with a null contract, a null texture set and no shader context
    /// gives "HeroFXPro/Unknown/Preview/NoMaps/NoSharedShaderData".
    /// </summary>
    private static string BuildLabel(HeroFxProProductContract contract, HeroFxProSupportMapTextureSet textureSet, bool finalQuality, SharedShaderDataContext? shaderContext)
    {
        var contractLabel = contract?.Family.ToString() ?? "Unknown";
        var qualityLabel = finalQuality ? "Final" : "Preview";
        var hash = textureSet == null ? "NoMaps" : textureSet.DiagnosticHash;
        // The last segment holds the quality policy id, not a hash, even though the variable is
        // named sharedHash.
        var sharedHash = shaderContext == null ? "NoSharedShaderData" : shaderContext.QualityPolicy.PolicyId;
        return "HeroFXPro/" + contractLabel + "/" + qualityLabel + "/" + hash + "/" + sharedHash;
    }
}
