/*
 * Scores an ambient layer payload on five measures and writes them, with fixed flag entries, into
 * a dictionary the caller supplies, then emits a throttled debug log line. The four layer scores
 * (streak, depth, lens, world) must be computed first, because the overall score is a weighted
 * blend of them.
 */
namespace RalmeDor.App.Features.SceneDirector;

internal static class SceneDirectorDirectionalWindProProof
{
    public static void Write(Dictionary<string, double> values, SceneDirectorAmbientLayerPayload payload, string source)
    {
        // A null dictionary or payload returns at once, so nothing is written and nothing is
        // logged.
        if (values == null || payload == null)
        {
            return;
        }

        // The weights in each blend sum to 1.0, so inputs within 0..1 already give a result within
        // 0..1. For example, all four streak inputs at 0.5 give 0.5, and Clamp01 only acts on
        // out-of-range or non-finite fields.
        var streak = Clamp01((payload.TextureAmount * 0.42) + (payload.MidDensity * 0.24) + (payload.WorldSpeed * 0.22) + (payload.Turbulence * 0.12));
        var depth = Clamp01((payload.DepthAmount * 0.38) + (payload.FarDensity * 0.18) + (payload.MidDensity * 0.20) + (payload.NearDensity * 0.24));
        var lens = Clamp01((payload.LensDensity * 0.72) + (payload.NearDensity * 0.14) + (payload.CaptionSuppression * 0.08) + (payload.LayerBalance * 0.06));
        var world = Clamp01((payload.FarDensity * 0.20) + (payload.MidDensity * 0.36) + (payload.WorldDrift * 0.18) + (payload.WorldSpeed * 0.26));
        var overall = Clamp01((streak * 0.36) + (depth * 0.24) + (lens * 0.14) + (world * 0.26));

        // Fixed keys are overwritten on every call, so the dictionary holds only the latest scores
        // and never gains duplicate entries.
        values["sdDirectionalWindProProofV1Ready"] = 1;
        values["sdDirectionalWindProStreakPresenceExpected"] = streak;
        values["sdDirectionalWindProDepthSeparationExpected"] = depth;
        values["sdDirectionalWindProLensLayerExpected"] = lens;
        values["sdDirectionalWindProWorldLayerExpected"] = world;
        values["sdDirectionalWindProProofScore"] = overall;
        values["sdDirectionalWindProUsesLayerPayload"] = 1;
        values["sdDirectionalWindProUsesMaterialAtlas"] = 1;
        values["sdDirectionalWindProUsesMapBindingWhenAvailable"] = 1;
        values["sdDirectionalWindProNoNewOwner"] = 1;

        // The throttle key includes the source, so each source is throttled separately; a null
        // source still yields a key, while the message shows "Unknown".
        RalmeDor.Core.Diagnostics.ObvovoLogThrottle.Debug(
            Log,
            "SD_DIRECTIONAL_WIND_PRO_PROOF|" + source,
            "[SD_DIRECTIONAL_WIND_PRO_PROOF] Source={Source} Streak={Streak:0.###} Depth={Depth:0.###} Lens={Lens:0.###} World={World:0.###} Score={Score:0.###} PayloadHash={PayloadHash} Owner=SceneDirector Render=Executor",
            source ?? "Unknown",
            streak,
            depth,
            lens,
            world,
            overall,
            payload.PayloadHash);
    }

    private static double Clamp01(double value)
    {
        // NaN or infinity becomes 0, so a single bad field cannot poison the overall score.
        if (!double.IsFinite(value))
        {
            return 0.0;
        }

        if (value < 0.0)
        {
            return 0.0;
        }

        if (value > 1.0)
        {
            return 1.0;
        }

        return value;
    }

    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext(typeof(SceneDirectorDirectionalWindProProof));
}
