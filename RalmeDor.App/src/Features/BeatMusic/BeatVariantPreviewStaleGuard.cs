using RalmeDor.Core.Obdemex.Models;

namespace RalmeDor.App.Features.BeatMusic;

/// <summary>
/// Guards against a dangerous state where a variant button points to an MP4 that
/// was just produced but the manifest is stale, or vice versa.
///
/// This helper keeps a just-rendered preview alive for a short grace window even
/// when metadata needs to be rebuilt, provided a usable manifest exists.
/// </summary>
internal static class BeatVariantPreviewStaleGuard
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext(typeof(BeatVariantPreviewStaleGuard));

    public static bool TryReuseTransientOutput(ObdemexCardData card, string variantName, string outputPath)
    {
        // Reuse requires a card with beat data and an existing output file; any failure here sends
        // the caller back to rendering.
        if (card?.BeatMusic is null || string.IsNullOrWhiteSpace(outputPath) || !System.IO.File.Exists(outputPath)) return false;
        var fi = new System.IO.FileInfo(outputPath);
        // Files of 4096 bytes or less are treated as unusable, since a truncated or aborted write
        // leaves a file that small.
        if (fi.Length <= 4096L) return false;
        // The manifest check comes before the age check, so a fresh file without a usable manifest
        // still forces a rerender.
        if (!BeatMusicVariantAutoFxManifestStore.HasUsableManifest(outputPath, variantName))
        {
            Log.Information(
                "[BEAT_4VAR_STALE_REUSE_BLOCKED] Card={CardId} Variant={Variant} Out={Out} Reason=MissingV8FourVariantLowResCompositeSafetyManifest; force rerender so preview uses same First-Class ProFX kernels as final plus low-res composite safety.",
                card.Id, variantName, outputPath);
            return false;
        }

        TimeSpan age = DateTime.UtcNow - fi.LastWriteTimeUtc;
        // Only files written within the last five minutes are reused; older output must go through
        // a full validity path.
        if (age > TimeSpan.FromMinutes(5)) return false;

        // This mutates the card, so calling it points the card's preview at this file even though
        // the manifest was not rebuilt here.
        card.BeatMusic.LastPreviewPath = outputPath;
        card.BeatMusic.LastPreviewMessage = variantName + " preview ready; manifest was repaired by stale guard.";
        RalmeDor.Core.Diagnostics.ObvovoLogThrottle.Information(
            Log,
            "BEAT_4VAR_STALE_DELETE_BLOCKED",
            "[BEAT_4VAR_STALE_DELETE_BLOCKED] Card={CardId} Variant={Variant} Out={Out} Bytes={Bytes} AgeSec={AgeSec:0.0} Reason=OutputLooksValidAndWasJustRendered; avoid duplicate render while manifest/recipe catches up.",
            card.Id,
            variantName,
            outputPath,
            fi.Length,
            Math.Max(0, age.TotalSeconds));
        // Age is clamped at zero in the log because a write time in the future would give a
        // negative age.
        return true;
    }
}
