using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.App.Publishing.Models;

namespace RalmeDor.App.Publishing.Services;

/// <summary>
/// Keeps the last reviewed draft on disk (%LOCALAPPDATA%/RalmeDor/publish/last_publish_draft.json)
/// so that closing the review window never loses edits.
/// </summary>
public sealed class PublishCoordinator
{
    private static readonly SemaphoreSlim SaveGate = new(1, 1);

    private readonly string _lastDraftPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RalmeDor",
        "publish",
        "last_publish_draft.json");

    /// <summary>
    /// Saves are serialized, so autosave and an explicit save never write the file at once; the
    /// file is replaced only after the new text is fully written.
    /// </summary>
    public async Task SaveLastDraftAsync(PublishDraft draft)
    {
        if (draft is null) throw new ArgumentNullException(nameof(draft));
        var json = JsonSerializer.Serialize(draft, new JsonSerializerOptions { WriteIndented = true });
        await SaveGate.WaitAsync().ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_lastDraftPath)!);
            var tmp = _lastDraftPath + ".tmp";
            await File.WriteAllTextAsync(tmp, json).ConfigureAwait(false);
            File.Move(tmp, _lastDraftPath, overwrite: true);
        }
        finally
        {
            SaveGate.Release();
        }
    }
}
