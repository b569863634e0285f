/*
 * Stores media evidence maps as JSON files under the local application data folder, one file per
 * fingerprint cache key. TryRead loads a file only when its schema version is 3, fills in missing
 * sub-objects and marks the result as a cache hit; a file that fails to parse is deleted. Write
 * stamps the schema version and key onto the map, writes a uniquely named temp file, then moves it
 * onto the target, so the target is only ever replaced by a fully written file.
 */
#nullable disable
using System;
using System.IO;
using System.Text.Json;
using RalmeDor.Core.Media.Evidence;

namespace RalmeDor.App.Features.MediaEvidence;

internal sealed class MediaEvidenceCacheStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _root;

    public MediaEvidenceCacheStore()
    {
        _root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalmeDor",
            "cache",
            "evidence",
            "v2");
    }

    public bool TryRead(MediaEvidenceFingerprint fingerprint, out MediaEvidenceMap map)
    {
        // The map is set before any check, so callers get a non-null empty map whenever the method
        // returns false.
        map = new MediaEvidenceMap();
        var path = ResolvePath(fingerprint);
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            var loaded = JsonSerializer.Deserialize<MediaEvidenceMap>(File.ReadAllText(path), JsonOptions);
            // A null result or a different schema version counts as a miss. The file stays in
            // place, and a later Write replaces it.
            if (loaded is null || loaded.SchemaVersion != 3)
            {
                return false;
            }

            // Older or partial JSON may omit these objects. Filling them in lets callers use them
            // without null checks.
            loaded.Diagnostics ??= new MediaEvidenceDiagnostics();
            loaded.Scores ??= new MediaEvidenceScores();
            loaded.Probe ??= new MediaEvidenceProbe();
            loaded.TargetEvidence ??= new MediaTargetEvidenceProfile();
            loaded.Diagnostics.CacheHit = true;
            map = loaded;
            return true;
        }
        catch
        {
            // Unreadable or malformed files are deleted, so the next lookup misses cleanly instead
            // of failing again.
            TryDelete(path);
            return false;
        }
    }

    public void Write(MediaEvidenceFingerprint fingerprint, MediaEvidenceMap map)
    {
        if (fingerprint is null || map is null || string.IsNullOrWhiteSpace(fingerprint.CacheKey))
        {
            return;
        }

        Directory.CreateDirectory(_root);
        var finalPath = ResolvePath(fingerprint);
        // The process id plus a GUID keeps temp names unique across concurrent writers, both
        // within one process and across processes.
        var tempPath = finalPath + "." + Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // This changes the caller's map, which carries the schema version and key after the
            // call.
            map.SchemaVersion = 3;
            map.SourceFingerprint = fingerprint.CacheKey;
            File.WriteAllText(tempPath, JsonSerializer.Serialize(map, JsonOptions));
            try
            {
                File.Move(tempPath, finalPath, true);
            }
            catch (IOException)
            {
                // If the overwriting move fails with an IO error, the target is removed and the
                // move is retried without overwrite. Any other exception, or a second failure,
                // propagates after the finally block runs.
                TryDelete(finalPath);
                File.Move(tempPath, finalPath);
            }
        }
        finally
        {
            // After a successful move the temp file is gone and this does nothing; after a failure
            // it removes the leftover temp file.
            TryDelete(tempPath);
        }
    }

    private string ResolvePath(MediaEvidenceFingerprint fingerprint)
    {
        // TryRead also calls this, so a read creates the cache folder if it is absent.
        Directory.CreateDirectory(_root);
        return Path.Combine(_root, fingerprint.CacheKey + ".json");
    }

    private static void TryDelete(string? path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Atomic cache snapshot must survive concurrent readers/writers.
        }
    }
}
