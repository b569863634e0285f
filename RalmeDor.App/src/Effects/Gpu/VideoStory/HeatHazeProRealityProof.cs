/*
 * Writes HeatHaze Pro binding and quality-gate values into an effect-value dictionary and emits
 * throttled proof logs. StampBindingReady derives readiness from four bindings and a quality gate
 * from readiness plus texture confidence. StampFallback zeroes those two flags. Both act only for
 * effect ids containing "HeatHaze" or "Ambient.Heat", and their logs appear only while verbose
 * ambient proof logging is enabled.
 */
using System;
using RalmeDor.Core.RenderEngineV2.Gpu;
using Serilog;
using RalmeDor.Core.Infrastructure;
using System.Collections.Generic;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

/// <summary>
/// Proof-only diagnostics for HeatHaze Pro.
///
/// This class does not apply effects.
/// It makes the HeatHaze Pro reality gates explicit in logs/effectValues:
/// - material atlas, depth, support and protection views are physically bound,
/// - numeric refraction/lens/flow budgets are present.
/// </summary>
internal static class HeatHazeProRealityProof
{
    /// <summary>
    /// Returns without writing or logging when the effect is not a heat effect, or when bindings or
    /// values is null. Otherwise it overwrites the same set of keys on every call.
    /// </summary>
    public static void StampBindingReady(
        string effectId,
        IDictionary<string, double>? values,
        MaterialBindingSet? bindings,
        HeroFxProSupportMapTextureSet? textureSet,
        string probeSource,
        double refractionPixels,
        double flowStrength,
        double lensStrength)
    {
        if (!IsHeat(effectId) || bindings == null || values == null)
            return;

        var depth = bindings.DepthHint != null;
        var support = bindings.SupportPacked != null;
        // The flow atlas counts as present when the runtime master atlas will be bound in its
        // place, even if MaterialAtlas itself is null.
        var flowAtlas = bindings.MaterialAtlas != null || bindings.BindRuntimeMasterAtlasWhenMissing;
        var protection = bindings.Protection != null;
        var ready = depth && support && flowAtlas && protection;
        // The quality gate needs full readiness and texture confidence of at least 0.18. For
        // example, a confidence of 0.17 leaves the gate at 0 even when ready is 1.
        var quality = ready && textureSet != null && textureSet.Confidence >= 0.18;

        values["sdHeatHazeProBindingReady"] = ready ? 1.0 : 0.0;
        values["sdHeatHazeProFlowAtlasSampled"] = flowAtlas ? 1.0 : 0.0;
        values["sdHeatHazeProDepthSampled"] = depth ? 1.0 : 0.0;
        values["sdHeatHazeProSupportSampled"] = support ? 1.0 : 0.0;
        values["sdHeatHazeProProtectionSampled"] = protection ? 1.0 : 0.0;
        values["sdHeatHazeProRefractionPixels"] = refractionPixels;
        values["sdHeatHazeProFlowStrength"] = flowStrength;
        values["sdHeatHazeProLensStrength"] = lensStrength;
        // Confidence is recorded as 0 when there is no texture set.
        values["sdHeatHazeProTextureConfidence"] = textureSet?.Confidence ?? 0.0;
        values["sdHeatHazeProQualityGate"] = quality ? 1.0 : 0.0;
        // Derived from the binding label and the texture diagnostic hash ("NoMaps" when absent),
        // so identical bindings stamp an identical number on every call and in every process.
        values["sdHeatHazeProProofHash"] = StableNumericHash((bindings.DebugLabel ?? string.Empty) + ":" + (textureSet?.DiagnosticHash ?? "NoMaps"));

        // Each log uses its own throttle key built from effect, source and label, allowing one
        // line per key per 10 seconds.
        if (SceneDirectorAmbientRuntimeFlags.EnableVerboseAmbientProofLogs &&
            LogThrottle.ShouldLog($"SD_HEAT_HAZE_PRO_BINDING_READY|{effectId}|{probeSource}|{bindings.DebugLabel}", TimeSpan.FromSeconds(10), out var suppressed))
        {
            Log.Information(
                "[SD_HEAT_HAZE_PRO_BINDING_READY] Effect={EffectId} Source={Source} Depth={Depth} Support={Support} FlowAtlas={Atlas} Protection={Protection} Confidence={Confidence:0.###} RefractionPx={RefractionPx:0.###} Flow={Flow:0.###} Lens={Lens:0.###} Owner=SceneDirector Render=Executor",
                effectId ?? "<unknown>",
                probeSource,
                depth,
                support,
                flowAtlas,
                protection,
                textureSet?.Confidence ?? 0.0,
                refractionPixels,
                flowStrength,
                lensStrength);
        }

        // The refraction (2 px), flow (0.18) and lens (0.08) thresholds only shape this log line;
        // they do not affect the stamped gate values.
        if (SceneDirectorAmbientRuntimeFlags.EnableVerboseAmbientProofLogs &&
            LogThrottle.ShouldLog($"SD_HEAT_HAZE_PRO_PROOF|{effectId}|{probeSource}|{ready}|{quality}", TimeSpan.FromSeconds(10), out var proofSuppressed))
        {
            Log.Information(
                "[SD_HEAT_HAZE_PRO_PROOF] Effect={EffectId} Source={Source} MaterialAtlasSampled={Atlas} DepthSampled={Depth} ProtectionSampled={Protection} RefractionReady={RefractionReady} FlowReady={FlowReady} LensReady={LensReady} TextureHash={TextureHash} Owner=SceneDirector Render=Executor",
                effectId ?? "<unknown>",
                probeSource,
                flowAtlas,
                depth,
                protection,
                refractionPixels >= 2.0,
                flowStrength >= 0.18,
                lensStrength >= 0.08,
                textureSet?.DiagnosticHash ?? "<none>");
        }

        // The throttle key includes the pass/fail result, so a change in the gate is logged under
        // a fresh key instead of being suppressed.
        if (SceneDirectorAmbientRuntimeFlags.EnableVerboseAmbientProofLogs &&
            LogThrottle.ShouldLog($"SD_HEAT_HAZE_PRO_QUALITY_GATE|{effectId}|{probeSource}|{quality}", TimeSpan.FromSeconds(10), out var qualitySuppressed))
        {
            Log.Information(
                "[SD_HEAT_HAZE_PRO_QUALITY_GATE] Effect={EffectId} Source={Source} Passed={Passed} CriticalReady={CriticalReady} Confidence={Confidence:0.###} MinConfidence=0.18 RefractionPx={RefractionPx:0.###} Flow={Flow:0.###} Lens={Lens:0.###}",
                effectId ?? "<unknown>",
                probeSource,
                quality,
                ready,
                textureSet?.Confidence ?? 0.0,
                refractionPixels,
                flowStrength,
                lensStrength);
        }
    }

    /// <summary>
    /// Clears the two gate flags when bindings could not be set up. A null dictionary still
    /// produces the log line.
    /// </summary>
    public static void StampFallback(
        string effectId,
        IDictionary<string, double>? values,
        string probeSource,
        string reason)
    {
        if (!IsHeat(effectId))
            return;

        if (values != null)
        {
            values["sdHeatHazeProBindingReady"] = 0.0;
            values["sdHeatHazeProQualityGate"] = 0.0;
        }

        if (SceneDirectorAmbientRuntimeFlags.EnableVerboseAmbientProofLogs &&
            LogThrottle.ShouldLog($"SD_HEAT_HAZE_PRO_BINDING_FALLBACK|{effectId}|{probeSource}|{reason}", TimeSpan.FromSeconds(10), out _))
        {
            Log.Warning(
                "[SD_HEAT_HAZE_PRO_BINDING_FALLBACK] Effect={EffectId} Source={Source} Reason={Reason} Required=Depth,Support,FlowAtlas,Protection Owner=SceneDirector Render=Executor",
                effectId ?? "<unknown>", probeSource, reason);
        }
    }

    /// <summary>
    /// Matches case-insensitive substrings, so any id containing either token qualifies; a null id
    /// gives false.
    /// </summary>
    private static bool IsHeat(string? effectId)
    {
        return (effectId?.IndexOf("HeatHaze", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0
            || (effectId?.IndexOf("Ambient.Heat", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;
    }

    /// <summary>
    /// XORs each character into the running value and multiplies, letting overflow wrap inside
    /// unchecked, so equal text always yields an equal number.
    /// </summary>
    private static double StableNumericHash(string text)
    {
        unchecked
        {
            ulong h = 1469598103934665603UL;
            foreach (var c in text ?? string.Empty)
            {
                h ^= c;
                h *= 1099511628211UL;
            }
            // Reduced modulo the constant before conversion to double, keeping the stamped value
            // within a fixed range.
            return h % 9007199254740991UL;
        }
    }
}
