using RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

namespace RalmeDor.App.Features.VisualEffects;

/// <summary>
/// Builds the shader data context one effect consumer resolved for one frame: the effect's
/// capability profile from the registry, the support-map textures and their confidence, and
/// whether a full source frame was there to read.
/// </summary>
internal static class SharedShaderDataContextFactory
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext(typeof(SharedShaderDataContextFactory));

    public static SharedShaderDataContext CreateRuntime(
        string effectId,
        string consumer,
        byte[]? sourceRgba,
        int width,
        int height,
        HeroFxProSupportMapTextureSet? textureSet,
        bool finalQuality,
        bool runtimeImageReady,
        string? sourcePath,
        string? maskPublicationRequesterSource)
    {
        var profile = SharedVisualEffectCapabilityGate.ResolveProfile(effectId);
        bool sourceReady = runtimeImageReady
            || (sourceRgba != null && width > 0 && height > 0 && sourceRgba.Length >= width * height * 4);
        bool texturesReady = textureSet != null
            && (textureSet.DepthHint != null || textureSet.SupportPacked != null || textureSet.Protection != null);
        double confidence = textureSet == null ? 0d : Math.Clamp(textureSet.Confidence, 0f, 1f);

        var context = new SharedShaderDataContext
        {
            EffectId = string.IsNullOrWhiteSpace(effectId) ? "Unknown" : effectId,
            Consumer = string.IsNullOrWhiteSpace(consumer) ? "Unknown" : consumer,
            CapabilityProfile = profile,
            QualityPolicy = new SharedShaderQualityPolicy
            {
                PolicyId = (finalQuality ? "Final" : "Preview") + "/" + (textureSet?.DiagnosticHash ?? "NoMaps")
            },
            SupportTextures = new SharedShaderSupportTextures { Ready = texturesReady },
            DataConfidence = confidence,
            // A source frame is enough unless the effect reads support textures, which then must
            // be there too.
            Ready = sourceReady && (texturesReady || !profile.UsesSupportTextures),
            SourcePreserving = profile.IsSourcePreserving,
            ProtectionReady = textureSet?.Protection != null
        };

        Log.Debug(
            "[SHARED_SHADER_DATA_CONTEXT] Id={ContextId} Effect={EffectId} Consumer={Consumer} Source={SourcePath} Requester={Requester} Ready={Ready}",
            context.ContextId,
            context.EffectId,
            context.Consumer,
            sourcePath ?? string.Empty,
            maskPublicationRequesterSource ?? string.Empty,
            context.Ready);
        return context;
    }
}

/// <summary>
/// Writes a context's verdicts into effect params, where the motion quality bridge reads them,
/// and hands the context to the quality proofs and parity counters.
/// </summary>
internal static class SharedShaderDataContextDiagnostics
{
    public static void Stamp(Dictionary<string, double>? values, SharedShaderDataContext context)
    {
        if (values == null || context == null)
            return;

        values["sharedShaderDataConfidence"] = context.DataConfidence;
        values["sharedShaderDataReady"] = context.Ready ? 1d : 0d;
    }

    public static void LogResolved(SharedShaderDataContext context)
    {
        if (context == null)
            return;

        SharedVisualEffectQualityGate.LogContextProof(context);
        SharedVisualEffectParityDiagnostics.Observe(context);
    }
}
