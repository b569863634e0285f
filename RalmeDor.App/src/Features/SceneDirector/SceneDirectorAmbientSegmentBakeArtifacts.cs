/*
 * Derives the file and folder paths for ambient bake artifacts from a base preview path. Sibling
 * files keep the preview's file name stem with a fixed suffix, and each bake request gets its own
 * proof folder under "ambient_segment_proof" in the preview's directory. Every resolver returns an
 * empty string when the base path is blank or no directory can be found, so callers must treat
 * empty as "no path".
 */
using System.Globalization;
using System.IO;

namespace RalmeDor.App.Features.SceneDirector;

internal static class SceneDirectorAmbientSegmentBakeArtifacts
{
    public static string ResolveManifestPath(string? basePreviewPath)
        => ResolveSibling(basePreviewPath, ".ambient.bake.manifest.json");

    public static string ResolvePlaylistPath(string? basePreviewPath)
        => ResolveSibling(basePreviewPath, ".ambient.playlist.json");

    public static string ResolveMaterializePath(string? basePreviewPath)
        => ResolveSibling(basePreviewPath, ".ambient.materialize.json");

    public static string ResolveBakeResultPath(string? basePreviewPath)
        => ResolveSibling(basePreviewPath, ".ambient.bake.result.json");

    public static string ResolveProofRoot(string? basePreviewPath)
    {
        var directory = ResolveDirectory(basePreviewPath);
        return string.IsNullOrWhiteSpace(directory)
            ? string.Empty
            : Path.Combine(directory, "ambient_segment_proof");
    }

    public static string ResolveProofFolder(
        string? basePreviewPath,
        SceneDirectorAmbientSegmentBakeRequest request)
    {
        var root = ResolveProofRoot(basePreviewPath);
        if (string.IsNullOrWhiteSpace(root) || request == null)
        {
            return string.Empty;
        }

        // Three decimals in invariant culture with the dot replaced, e.g. 12.5 becomes "12_500",
        // so the folder name is the same under any locale.
        var start = request.SegmentStartSeconds
            .ToString("0.000", CultureInfo.InvariantCulture)
            .Replace('.', '_');
        // Uses the first 12 characters of the segment hash; with no segment hash it falls back to
        // the event id in "N" format.
        var hash = string.IsNullOrWhiteSpace(request.SegmentHash)
            ? request.EventId.ToString("N")
            : (request.SegmentHash.Length > 12 ? request.SegmentHash[..12] : request.SegmentHash);
        // Example folder name: "12_500_fog_abcdef123456".
        return Path.Combine(root, $"{start}_{Sanitize(request.EffectId)}_{hash}");
    }

    private static string ResolveSibling(string? basePreviewPath, string suffix)
    {
        var directory = ResolveDirectory(basePreviewPath);
        return string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(basePreviewPath)
            ? string.Empty
            : Path.Combine(directory, Path.GetFileNameWithoutExtension(basePreviewPath) + suffix);
    }

    /// <summary>
    /// Resolves against the full path first; if Path.GetFullPath throws, the directory is taken
    /// from the path as given.
    /// </summary>
    private static string ResolveDirectory(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            return Path.GetDirectoryName(Path.GetFullPath(path)) ?? string.Empty;
        }
        catch
        {
            return Path.GetDirectoryName(path) ?? string.Empty;
        }
    }

    /// <summary>
    /// Every character that is not a letter, digit, underscore or hyphen becomes '_', e.g. "rain
    /// drops.v2" becomes "rain_drops_v2"; a blank value becomes "ambient". char.IsLetterOrDigit
    /// also accepts non-ASCII letters, so those are kept.
    /// </summary>
    private static string Sanitize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "ambient";
        }

        var chars = value.Trim().ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '_' && chars[i] != '-')
            {
                chars[i] = '_';
            }
        }

        return new string(chars);
    }
}
