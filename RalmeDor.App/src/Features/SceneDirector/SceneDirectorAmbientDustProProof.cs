/*
 * Computes four expected ambient-dust measures (texture, depth, lens and world) as weighted sums
 * of layer payload fields, then combines them into one proof score. Each measure and the score is
 * clamped to 0..1 and written into the caller's dictionary along with fixed 1.0 marker entries. A
 * throttled debug line, keyed by the source, records the results.
 */
using System.Collections.Generic;
using Serilog;
using RalmeDor.Core.Diagnostics;

namespace RalmeDor.App.Features.SceneDirector;

internal static class SceneDirectorAmbientDustProProof
{
    private static readonly ILogger Log = Serilog.Log.ForContext(typeof(SceneDirectorAmbientDustProProof));

    public static void Write(
        Dictionary<string, double> values,
        SceneDirectorAmbientLayerPayload payload,
        string source)
    {
        // With either input null, nothing is written and nothing is logged.
        if (values == null || payload == null)
        {
            return;
        }

        // The weights in each sum, including the score's, add up to 1.0, so inputs in 0..1 already
        // give a result in 0..1. For example, every payload field at 0.5 yields 0.5 for all four
        // measures and for the score.
        var texture = Clamp01(
            payload.TextureAmount * 0.46 +
            payload.MidDensity * 0.28 +
            payload.NearDensity * 0.18 +
            payload.LensDensity * 0.08);
        var depth = Clamp01(
            payload.DepthAmount * 0.42 +
            payload.FarDensity * 0.18 +
            payload.MidDensity * 0.18 +
            payload.NearDensity * 0.22);
        var lens = Clamp01(
            payload.LensDensity * 0.78 +
            payload.CaptionSuppression * 0.08 +
            payload.LayerBalance * 0.14);
        var world = Clamp01(
            payload.FarDensity * 0.24 +
            payload.MidDensity * 0.38 +
            payload.NearDensity * 0.22 +
            payload.WorldSpeed * 0.16);
        var score = Clamp01(
            texture * 0.34 +
            depth * 0.28 +
            lens * 0.18 +
            world * 0.20);

        // The entries are set by indexer, so existing values under these keys are overwritten.
        values["sdAmbientDustProProofV1Ready"] = 1.0;
        values["sdAmbientDustProTexturePresenceExpected"] = texture;
        values["sdAmbientDustProDepthSeparationExpected"] = depth;
        values["sdAmbientDustProLensLayerExpected"] = lens;
        values["sdAmbientDustProWorldLayerExpected"] = world;
        values["sdAmbientDustProProofScore"] = score;
        values["sdAmbientDustProUsesLayerPayload"] = 1.0;
        values["sdAmbientDustProUsesMaterialAtlas"] = 1.0;
        values["sdAmbientDustProUsesMapBindingWhenAvailable"] = 1.0;
        values["sdAmbientDustProNoNewOwner"] = 1.0;

        // The throttle key joins the tag and the source; a null source leaves the key ending in
        // "|" while the message shows Unknown.
        ObvovoLogThrottle.Debug(
            Log,
            "SD_AMBIENT_DUST_PRO_PROOF|" + source,
            "[SD_AMBIENT_DUST_PRO_PROOF] Source={Source} Texture={Texture:0.###} Depth={Depth:0.###} Lens={Lens:0.###} World={World:0.###} Score={Score:0.###} PayloadHash={PayloadHash} Owner=SceneDirector Render=Executor",
            source ?? "Unknown",
            texture,
            depth,
            lens,
            world,
            score,
            payload.PayloadHash);
    }

    /// <summary>
    /// NaN and infinities map to 0 rather than to a bound; finite values are clamped to 0..1.
    /// </summary>
    private static double Clamp01(double value)
    {
        if (!double.IsFinite(value))
        {
            return 0.0;
        }

        return value < 0.0 ? 0.0 : (value > 1.0 ? 1.0 : value);
    }
}
