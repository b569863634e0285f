/*
 * For effect ids that look like frost-lens effects, writes diagnostic entries into a shader value
 * dictionary and emits throttled proof logs. StampBindingReady derives a binding-ready flag from
 * which material bindings are present. It derives a quality gate from texture confidence and the
 * edge-frost and crystal-vein targets, and stores each as 1 or 0 alongside the raw targets and a
 * numeric hash. StampFallback sets those two flags to 0 and logs a warning with the caller's
 * reason. All logging happens only when the verbose ambient proof flag is on.
 */
using System;
using System.Collections.Generic;
using Serilog;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.RenderEngineV2.Gpu;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

internal static class FrostLensProRealityProof
{
    public static void StampBindingReady(
        string effectId,
        IDictionary<string, double>? values,
        MaterialBindingSet? bindings,
        HeroFxProSupportMapTextureSet? textureSet,
        string probeSource,
        double edgeFrost,
        double crystalVeins,
        double lensLayer)
    {
        // Any other effect, or a missing binding set or dictionary, leaves values untouched.
        if (!IsFrost(effectId) || bindings == null || values == null)
            return;
        var hasDepth = bindings.DepthHint != null;
        var hasSupport = bindings.SupportPacked != null;
        // The frost atlas counts as present when the binding set will fall back to the runtime
        // master atlas, even if MaterialAtlas itself is null.
        var hasFrostAtlas = bindings.MaterialAtlas != null || bindings.BindRuntimeMasterAtlasWhenMissing;
        var hasProtection = bindings.Protection != null;
        var bindingReady = hasDepth && hasSupport && hasFrostAtlas && hasProtection;
        // The gate needs all four bindings, confidence and edge frost of at least 0.18, and
        // crystal veins of at least 0.16. lensLayer takes no part in it. For example, confidence
        // 0.25, edge 0.20 and crystals 0.15 fail on crystals alone.
        var qualityReady = bindingReady
            && textureSet != null
            && textureSet.Confidence >= 0.18
            && edgeFrost >= 0.18
            && crystalVeins >= 0.16;
        values["sdFrostLensProBindingReady"] = bindingReady ? 1d : 0d;
        values["sdFrostLensProCrystalAtlasSampled"] = hasFrostAtlas ? 1d : 0d;
        values["sdFrostLensProDepthSampled"] = hasDepth ? 1d : 0d;
        values["sdFrostLensProSupportSampled"] = hasSupport ? 1d : 0d;
        values["sdFrostLensProProtectionSampled"] = hasProtection ? 1d : 0d;
        values["sdFrostLensProEdgeFrostTarget"] = edgeFrost;
        values["sdFrostLensProCrystalVeinsTarget"] = crystalVeins;
        values["sdFrostLensProLensLayerTarget"] = lensLayer;
        values["sdFrostLensProTextureConfidence"] = textureSet?.Confidence ?? 0d;
        values["sdFrostLensProQualityGate"] = qualityReady ? 1d : 0d;
        // Hashes the debug label joined with the texture hash, or with "NoMaps" when there is no
        // texture set, so the value changes whenever either part changes.
        values["sdFrostLensProProofHash"] = StableNumericHash(bindings.DebugLabel + ":" + (textureSet?.DiagnosticHash ?? "NoMaps"));
        if (SceneDirectorAmbientRuntimeFlags.EnableVerboseAmbientProofLogs &&
            LogThrottle.ShouldLog($"SD_FROST_LENS_PRO_BINDING_READY|{effectId}|{probeSource}|{bindings.DebugLabel}", TimeSpan.FromSeconds(10), out var suppressedReady))
        {
            Log.Information(
                "[SD_FROST_LENS_PRO_BINDING_READY] Effect={EffectId} Source={Source} Depth={Depth} Support={Support} FrostAtlas={Atlas} Protection={Protection} Confidence={Confidence:0.###} EdgeFrost={Edge:0.###} Crystals={Crystals:0.###} Lens={Lens:0.###} Owner=SceneDirector Render=Executor",
                effectId ?? "<unknown>",
                probeSource,
                hasDepth,
                hasSupport,
                hasFrostAtlas,
                hasProtection,
                textureSet?.Confidence ?? 0d,
                edgeFrost,
                crystalVeins,
                lensLayer);
        }

        // The throttle key includes both flags, so each combination is throttled separately. The
        // lens layer is reported ready at 0.10 here without affecting either flag.
        if (SceneDirectorAmbientRuntimeFlags.EnableVerboseAmbientProofLogs &&
            LogThrottle.ShouldLog($"SD_FROST_LENS_PRO_PROOF|{effectId}|{probeSource}|{bindingReady}|{qualityReady}", TimeSpan.FromSeconds(10), out var suppressedProof))
        {
            Log.Information(
                "[SD_FROST_LENS_PRO_PROOF] Effect={EffectId} Source={Source} MaterialAtlasSampled={Atlas} DepthSampled={Depth} ProtectionSampled={Protection} EdgeFrostReady={EdgeReady} CrystalVeinsReady={CrystalReady} LensLayerReady={LensReady} TextureHash={TextureHash} Owner=SceneDirector Render=Executor",
                effectId ?? "<unknown>",
                probeSource,
                hasFrostAtlas,
                hasDepth,
                hasProtection,
                edgeFrost >= 0.18,
                crystalVeins >= 0.16,
                lensLayer >= 0.10,
                textureSet?.DiagnosticHash ?? "<none>");
        }

        if (SceneDirectorAmbientRuntimeFlags.EnableVerboseAmbientProofLogs &&
            LogThrottle.ShouldLog($"SD_FROST_LENS_PRO_QUALITY_GATE|{effectId}|{probeSource}|{qualityReady}", TimeSpan.FromSeconds(10), out var suppressedGate))
        {
            Log.Information(
                "[SD_FROST_LENS_PRO_QUALITY_GATE] Effect={EffectId} Source={Source} Passed={Passed} CriticalReady={CriticalReady} Confidence={Confidence:0.###} MinConfidence=0.18 EdgeFrost={Edge:0.###} Crystals={Crystals:0.###} Lens={Lens:0.###}",
                effectId ?? "<unknown>",
                probeSource,
                qualityReady,
                bindingReady,
                textureSet?.Confidence ?? 0d,
                edgeFrost,
                crystalVeins,
                lensLayer);
        }
    }

    public static void StampFallback(string effectId, IDictionary<string, double>? values, string probeSource, string reason)
    {
        if (!IsFrost(effectId))
            return;
        // Values are cleared only when a dictionary is given. The warning below is still logged
        // without one.
        if (values != null)
        {
            values["sdFrostLensProBindingReady"] = 0d;
            values["sdFrostLensProQualityGate"] = 0d;
        }
        if (SceneDirectorAmbientRuntimeFlags.EnableVerboseAmbientProofLogs &&
            LogThrottle.ShouldLog($"SD_FROST_LENS_PRO_BINDING_FALLBACK|{effectId}|{probeSource}|{reason}", TimeSpan.FromSeconds(10), out _))
        {
            Log.Warning(
                "[SD_FROST_LENS_PRO_BINDING_FALLBACK] Effect={EffectId} Source={Source} Reason={Reason} Required=Depth,Support,FrostAtlas,Protection Owner=SceneDirector Render=Executor",
                effectId ?? "<unknown>",
                probeSource,
                reason);
        }
    }

    /// <summary>
    /// Case-insensitive substring match on "FrostLens" or "Ambient.Frost". A null id matches
    /// neither.
    /// </summary>
    private static bool IsFrost(string? effectId)
        => (effectId?.IndexOf("FrostLens", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0
           || (effectId?.IndexOf("Ambient.Frost", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;

    /// <summary>
    /// FNV-1a 64-bit over the string's UTF-16 code units, with unchecked wrapping on the multiply.
    /// Unlike string.GetHashCode, it gives the same value in every process. The result is reduced
    /// modulo 2^53−1 so that it converts to double exactly. A null string hashes as empty.
    /// </summary>
    private static double StableNumericHash(string text)
    {
        unchecked
        {
            ulong hash = 1469598103934665603UL;
            var value = text ?? string.Empty;
            for (int i = 0; i < value.Length; i++)
            {
                hash ^= value[i];
                hash *= 1099511628211UL;
            }
            return hash % 9007199254740991UL;
        }
    }
}
