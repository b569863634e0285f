/*
 * Manages the per-card folders that hold cached variant previews on disk and deletes a card's
 * folder when the engine reports that the card was removed. EnsureStarted must be called once to
 * hook the removal event; the path helpers can be used without it.
 */
using System.IO;
using Serilog;
using RalmeDor.Core.Infrastructure;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatMusicVariantPreviewCacheLifecycle
{
    private static readonly object Sync = new();
    private static bool _started;

    private static ILogger Log => Serilog.Log.ForContext("Component", "BeatMusicVariantPreviewCache");

    public static void EnsureStarted()
    {
        // The lock and the flag together make sure the handler is attached only once, even when
        // several threads race to start.
        lock (Sync)
        {
            if (_started)
            {
                return;
            }

            EngineEventBus.CardRemoved += OnCardRemoved;
            _started = true;
            Log.Information("[BEAT_VARIANT_PREVIEW_CACHE_READY]");
        }
    }

    public static void ClearCardCache(Guid cardId)
    {
        // The empty Guid is skipped so it can never map to a shared folder.
        if (cardId == Guid.Empty)
        {
            return;
        }

        TryDeleteFolder(ResolveCardPreviewFolder(cardId), "CardCacheClear", cardId);
    }

    public static string ResolveCardPreviewFolder(Guid cardId)
    {
        // The folder sits under the application's base directory, named by the card id as 32 hex
        // digits with no hyphens.
        return Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "Temp",
            "BeatMusicPreview",
            cardId.ToString("N"));
    }

    public static string ResolveVariantFolder(Guid cardId, string variantName, string fingerprintHash)
    {
        return Path.Combine(
            ResolveCardPreviewFolder(cardId),
            "Variants",
            SafeName(variantName),
            SafeName(fingerprintHash));
    }

    private static void OnCardRemoved(Guid cardId)
    {
        ClearCardCache(cardId);
    }

    private static void TryDeleteFolder(string folder, string reason, Guid cardId)
    {
        // Delete failures are logged and swallowed, so an event handler never throws back into the
        // event bus.
        try
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                return;
            }

            Directory.Delete(folder, recursive: true);
            Log.Information("[BEAT_VARIANT_PREVIEW_CACHE_CLEARED] Card={CardId} Reason={Reason} Folder={Folder}", cardId, reason, folder);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[BEAT_VARIANT_PREVIEW_CACHE_CLEAR_FAIL] Card={CardId} Reason={Reason} Folder={Folder}", cardId, reason, folder);
        }
    }

    private static string SafeName(string value)
    {
        // Blank names become "default"; invalid file-name characters and spaces become
        // underscores, e.g. "Neon Pop" gives "Neon_Pop".
        var safe = string.IsNullOrWhiteSpace(value) ? "default" : value.Trim();
        foreach (var ch in Path.GetInvalidFileNameChars())
        {
            safe = safe.Replace(ch, '_');
        }

        return safe.Replace(' ', '_');
    }
}
