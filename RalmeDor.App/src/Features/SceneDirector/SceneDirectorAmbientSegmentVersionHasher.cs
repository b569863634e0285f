namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// Version hashes for everything a baked ambient segment depends on besides its own inputs: the
/// shader per effect, the material atlas and the depth, support and protection maps. A new
/// version string gives new hashes, so old bakes are not reused.
/// </summary>
internal static class SceneDirectorAmbientSegmentVersionHasher
{
    /// <summary>
    /// Changing any of these strings changes every hash built from it, so no earlier bake matches
    /// again.
    /// </summary>
    private const string ShaderContractVersion = "legacy-ambient-shader-v1";
    private const string MaterialAtlasVersion = "pending-material-atlas-v1";
    private const string MapTextureVersion = "pending-map-texture-v1";

    /// <summary>
    /// Only these four effects feed the shader-set hash; an effect left out here does not change
    /// that hash.
    /// </summary>
    private static readonly string[] AmbientEffectIds =
    {
        SceneDirectorEffectIds.LocalAmbientDust,
        SceneDirectorEffectIds.LocalHeatHaze,
        SceneDirectorEffectIds.LocalFrostLens,
        SceneDirectorEffectIds.LocalDirectionalWind
    };

    public static string ResolveCompiledPixelShaderHash(string? effectId)
    {
        return SceneDirectorAmbientPlanHash.Build(
            "AmbientCompiledPixelShader",
            ShaderContractVersion,
            (effectId ?? string.Empty).Trim().ToUpperInvariant());
    }

    public static string ResolveShaderSetHash()
    {
        var tokens = new List<object?> { "AmbientShaderSet", ShaderContractVersion };
        foreach (var effectId in AmbientEffectIds)
        {
            tokens.Add(ResolveCompiledPixelShaderHash(effectId));
        }

        return SceneDirectorAmbientPlanHash.Build(tokens.ToArray());
    }

    /// <summary>
    /// This depends only on the atlas version string, so it is the same for every segment and
    /// effect.
    /// </summary>
    public static string ResolveMaterialVersionHash()
        => SceneDirectorAmbientPlanHash.Build("AmbientMaterialAtlas", MaterialAtlasVersion);

    public static string ResolveDepthMapVersionHash(SceneDirectorAtmosphereSegment segment)
        => ResolveSegmentMapHash("AmbientDepthMap", segment);

    public static string ResolveSupportMapVersionHash(SceneDirectorAtmosphereSegment segment)
        => ResolveSegmentMapHash("AmbientSupportMap", segment);

    public static string ResolveProtectionMapVersionHash(SceneDirectorAtmosphereSegment segment)
        => ResolveSegmentMapHash("AmbientProtectionMap", segment);

    /// <summary>
    /// The map-set hash changes whenever any one of the three segment map hashes changes.
    /// </summary>
    public static string ResolveMapVersionHash(SceneDirectorAtmosphereSegment segment)
    {
        return SceneDirectorAmbientPlanHash.Build(
            "AmbientMapSet",
            MapTextureVersion,
            ResolveDepthMapVersionHash(segment),
            ResolveSupportMapVersionHash(segment),
            ResolveProtectionMapVersionHash(segment));
    }

    public static string ResolveMaterialBindingProofHash(
        string? effectId,
        string materialHash,
        string depthHash,
        string supportHash,
        string protectionHash)
    {
        // The binding proof changes whenever the effect's shader, the material or any of the three
        // map hashes changes.
        return SceneDirectorAmbientPlanHash.Build(
            "AmbientMaterialBindingProof",
            ResolveCompiledPixelShaderHash(effectId),
            materialHash,
            depthHash,
            supportHash,
            protectionHash);
    }

    /// <summary>
    /// The maps follow the segment's identity and layer payload, so a payload edit remaps it.
    /// </summary>
    private static string ResolveSegmentMapHash(string role, SceneDirectorAtmosphereSegment segment)
    {
        return SceneDirectorAmbientPlanHash.Build(
            role,
            MapTextureVersion,
            segment?.EventId,
            segment?.EffectId,
            segment?.SegmentHash,
            segment?.AmbientLayerPayloadHash);
    }
}
