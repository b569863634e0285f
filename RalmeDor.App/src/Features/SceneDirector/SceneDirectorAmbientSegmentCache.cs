using System.Globalization;
using System.IO;

namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// Where ambient segment inputs and baked outputs live: folders beside the clean base preview,
/// one file per segment named from its start, effect and hash. An empty or unresolvable preview
/// path gives empty paths.
/// </summary>
internal static class SceneDirectorAmbientSegmentCache
{
    public static string ResolveCacheRoot(string? cleanBasePreviewPath)
        => ResolveSibling(cleanBasePreviewPath, ".ambient_cache");

    public static string ResolveMaterializedInputRoot(string? cleanBasePreviewPath)
        => ResolveSibling(cleanBasePreviewPath, ".ambient_inputs");

    /// <summary>
    /// The clean base cut for one segment, read from the segment's own start.
    /// </summary>
    public static string ResolveMaterializedInputPath(string? cleanBasePreviewPath, SceneDirectorAtmosphereSegment segment)
    {
        var root = ResolveMaterializedInputRoot(cleanBasePreviewPath);
        return string.IsNullOrWhiteSpace(root) || segment == null
            ? string.Empty
            : Path.Combine(root, BuildFileStem(segment.StartSeconds, segment.EffectId, segment.SegmentHash, segment.EventId) + ".mp4");
    }

    public static string ResolveOutputPath(string? cleanBasePreviewPath, SceneDirectorAtmosphereSegment segment)
    {
        var root = ResolveCacheRoot(cleanBasePreviewPath);
        if (string.IsNullOrWhiteSpace(root) || segment == null)
        {
            return string.Empty;
        }

        var key = string.IsNullOrWhiteSpace(segment.CacheKey) ? segment.SegmentHash : segment.CacheKey;
        return Path.Combine(root, BuildFileStem(segment.StartSeconds, segment.EffectId, key, segment.EventId) + ".mp4");
    }

    /// <summary>
    /// The strict bake output is keyed by the strict cache key, so a change to any version hash
    /// bakes to a new file instead of reusing an old one.
    /// </summary>
    public static string ResolveStrictBakeOutputPath(
        string? cleanBasePreviewPath,
        SceneDirectorAmbientSegmentBakeRequest request,
        string cacheKey)
    {
        var root = ResolveCacheRoot(cleanBasePreviewPath);
        return string.IsNullOrWhiteSpace(root) || request == null
            ? string.Empty
            : Path.Combine(root, BuildFileStem(request.SegmentStartSeconds, request.EffectId, cacheKey, request.EventId) + ".strict.mp4");
    }

    public static string BuildRequestId(SceneDirectorAmbientRenderPlan renderPlan, SceneDirectorAtmosphereSegment segment)
    {
        return SceneDirectorAmbientPlanHash.Build(
            "AmbientBakeRequest",
            renderPlan?.SharedPlanIdentityHash,
            segment?.EventId,
            segment?.SegmentHash,
            segment?.CacheKey);
    }

    private static string BuildFileStem(double startSeconds, string? effectId, string? hash, Guid eventId)
    {
        var start = startSeconds.ToString("0.000", CultureInfo.InvariantCulture).Replace('.', '_');
        var shortHash = string.IsNullOrWhiteSpace(hash)
            ? eventId.ToString("N")
            : (hash.Length > 12 ? hash[..12] : hash);
        return $"{start}_{Sanitize(effectId)}_{shortHash}";
    }

    private static string ResolveSibling(string? path, string suffix)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        string directory;
        try
        {
            directory = Path.GetDirectoryName(Path.GetFullPath(path)) ?? string.Empty;
        }
        catch
        {
            directory = Path.GetDirectoryName(path) ?? string.Empty;
        }

        return string.IsNullOrWhiteSpace(directory)
            ? string.Empty
            : Path.Combine(directory, Path.GetFileNameWithoutExtension(path) + suffix);
    }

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
