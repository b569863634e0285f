using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// File access for bake artifacts: one lock per base preview, JSON written to a temp file and
/// moved into place, and short retries while another reader or writer holds the file.
/// </summary>
internal static class SceneDirectorAmbientBakeFileIo
{
    private const int Attempts = 4;
    private static readonly ConcurrentDictionary<string, object> SyncRoots = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Full paths are compared case-insensitively, so two spellings of the same preview share one
    /// lock. All blank paths share the empty-string key, and a path that GetFullPath rejects is
    /// keyed exactly as given.
    /// </summary>
    public static object GetSyncRootForBasePath(string? basePreviewPath)
    {
        string key;
        try
        {
            key = string.IsNullOrWhiteSpace(basePreviewPath) ? string.Empty : Path.GetFullPath(basePreviewPath);
        }
        catch
        {
            key = basePreviewPath ?? string.Empty;
        }

        return SyncRoots.GetOrAdd(key, _ => new object());
    }

    public static void WriteJsonAtomicWithRetry<T>(string path, T value, JsonSerializerOptions options, string label)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            // A blank path writes nothing and reports nothing.
            return;
        }

        string json = JsonSerializer.Serialize(value, options);
        // The JSON is fully written to the temp file before the move, so the target path holds
        // either the old content or the whole new content, never a partial write.
        string temp = path + ".tmp";
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                File.WriteAllText(temp, json);
                File.Move(temp, path, overwrite: true);
                return;
            }
            catch (IOException ex) when (attempt < Attempts)
            {
                Serilog.Log.Debug(ex, "[SD_AMBIENT_BAKE_FILE_RETRY] Kind={Kind} Path={Path} Attempt={Attempt}", label, path, attempt);
                Thread.Sleep(40 * attempt);
            }
        }
    }

    /// <summary>
    /// A missing file reads as an empty string.
    /// </summary>
    public static string ReadAllTextWithRetry(string? path, string label)
    {
        // A file deleted between this check and the open throws FileNotFoundException, an
        // IOException, so it is retried like a locked file.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return string.Empty;
        }

        for (int attempt = 1; ; attempt++)
        {
            try
            {
                // Sharing ReadWrite and Delete lets a writer replace the file while it is being
                // read, instead of failing that writer.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
            catch (IOException ex) when (attempt < Attempts)
            {
                Serilog.Log.Debug(ex, "[SD_AMBIENT_BAKE_FILE_RETRY] Kind={Kind} Path={Path} Attempt={Attempt}", label, path, attempt);
                Thread.Sleep(40 * attempt);
            }
        }
    }
}
