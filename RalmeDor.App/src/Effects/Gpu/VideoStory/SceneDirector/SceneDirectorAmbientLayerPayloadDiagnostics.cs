using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.RenderEngineV2.Gpu;
using Serilog;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

/// <summary>
/// Logs the ambient layer payload a stage resolved, when verbose ambient proof logs are on.
/// </summary>
internal static class SceneDirectorAmbientLayerPayloadDiagnostics
{
    private static readonly ILogger Log = Serilog.Log.ForContext("Component", nameof(SceneDirectorAmbientLayerPayloadDiagnostics));

    public static void LogResolved(SceneDirectorAmbientLayerPayload? payload, string stage)
    {
        // A null payload or disabled verbose logs return before any formatting, so calls cost
        // nothing when proof logs are off.
        if (payload == null || !SceneDirectorAmbientRuntimeFlags.EnableVerboseAmbientProofLogs)
        {
            return;
        }

        // Strength and densities log to three decimals. Stage is the caller's label, so one
        // payload hash can be followed across stages.
        Log.Debug(
            "[SD_AMBIENT_LAYER_PAYLOAD] Stage={Stage} Effect={EffectId} Hash={Hash} Style={Style} Variant={Variant} Strength={Strength:F3} Far={Far:F3} Mid={Mid:F3} Near={Near:F3} Lens={Lens:F3} World={World} LensLayer={LensLayer}",
            stage,
            payload.EffectId,
            payload.PayloadHash,
            payload.StylePresetId,
            payload.VariantId,
            payload.Strength,
            payload.FarDensity,
            payload.MidDensity,
            payload.NearDensity,
            payload.LensDensity,
            payload.HasWorldLayer,
            payload.HasLensLayer);
    }
}
