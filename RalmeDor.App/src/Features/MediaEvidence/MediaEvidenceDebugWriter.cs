/*
 * Writes a MediaEvidenceMap as indented JSON under the user's local application data folder. There
 * is one file per source kind and fingerprint, so a later write for the same pair replaces the
 * earlier file.
 */
using RalmeDor.Core.Media.Evidence;
using System.IO;
using System.Text.Json;

namespace RalmeDor.App.Features.MediaEvidence;

internal sealed class MediaEvidenceDebugWriter
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _root;

    public MediaEvidenceDebugWriter()
    {
        _root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalmeDor", "diagnostics", "evidence");
    }

    public void Write(MediaEvidenceMap map)
    {
        if (map == null || string.IsNullOrWhiteSpace(map.SourceFingerprint))
        {
            return;
        }

        // Any directory, serialisation or write error is swallowed, so a failed write leaves no
        // diagnostic and the caller carries on.
        try
        {
            Directory.CreateDirectory(_root);
            var kind = map.SourceKind.ToString().ToLowerInvariant();
            var path = Path.Combine(_root, $"evidence_{kind}_{map.SourceFingerprint}.json");
            File.WriteAllText(path, JsonSerializer.Serialize(map, JsonOptions));
        }
        catch
        {
        }
    }
}
