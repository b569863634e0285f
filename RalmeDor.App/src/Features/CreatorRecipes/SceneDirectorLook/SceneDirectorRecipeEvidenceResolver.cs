/*
 * Turns a preview node's source media into a VisualEvidenceMap for recipe looks and memoises the
 * result for each node index, path and time span. A missing node, a blank path or a path with no
 * file on disk yields a placeholder map whose summary carries the reason. Otherwise the node's
 * media goes through the shared media evidence resolver and is then converted by the Scene
 * Director adapter. Both kinds of result are stamped with a node index, node key and path before
 * being cached.
 */
using System.IO;
using RalmeDor.App.Features.MediaEvidence;
using RalmeDor.App.Features.MediaEvidence.Adapters;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Vision;

namespace RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;

internal sealed class SceneDirectorRecipeEvidenceResolver
{
    private readonly SharedMediaEvidenceResolver _shared = SharedMediaEvidenceResolver.Shared;
    private readonly SceneDirectorEvidenceAdapter _adapter = new();
    /// <summary>
    /// The key comparison ignores case, so two paths that differ only in letter case share one
    /// entry. This class never removes entries, so a placeholder cached for a missing file is still
    /// returned if that file appears later.
    /// </summary>
    private readonly Dictionary<string, VisualEvidenceMap> _cache = new(StringComparer.OrdinalIgnoreCase);

    public VisualEvidenceMap Resolve(SceneDirectorBasePreviewNodeTiming? node, int nodeIndex)
    {
        if (node == null) return Empty(nodeIndex, "MissingNode");
        var path = string.IsNullOrWhiteSpace(node.SourcePath) ? string.Empty : node.SourcePath.Trim();
        // Times are rounded to three decimals in the key, so spans that differ by less than a
        // millisecond reuse the same map. The raw nodeIndex is used here even though the stored
        // index is clamped.
        var key = $"{nodeIndex}|{path}|{node.StartSeconds:0.000}|{node.EndSeconds:0.000}";
        if (_cache.TryGetValue(key, out var cached) && cached != null) return cached;
        VisualEvidenceMap visual;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            visual = Empty(nodeIndex, string.IsNullOrWhiteSpace(path) ? "MissingSourcePath" : "SourcePathNotFound");
        }
        else
        {
            // Video files analyse only the node's time span; any other extension is treated as a
            // still image.
            var media = IsVideo(path)
                ? _shared.AnalyzeVideoSegment(path, nodeIndex, node.StartSeconds, node.EndSeconds)
                : _shared.AnalyzeMedia(path, nodeIndex);
            visual = _adapter.ToVisualEvidence(media, nodeIndex);
        }
        // These stamps overwrite whatever the adapter produced, except that a non-blank NodeKey
        // from the adapter is kept. A negative index is recorded as 0.
        visual.NodeIndex = Math.Max(0, nodeIndex);
        visual.NodeKey = string.IsNullOrWhiteSpace(visual.NodeKey) ? $"Node:{Math.Max(0, nodeIndex)}" : visual.NodeKey;
        // The stored path is the trimmed path, or empty when the node had no path.
        visual.SourcePath = path;
        _cache[key] = visual;
        return visual;
    }

    private static bool IsVideo(string path)
    {
        var ext = Path.GetExtension(path)?.ToLowerInvariant() ?? string.Empty;
        // The extension is lower-cased first, so ".MP4" also counts as video. Paths with no
        // extension return false and are treated as images.
        return ext is ".mp4" or ".mov" or ".mkv" or ".webm" or ".avi" or ".m4v";
    }

    /// <summary>
    /// Builds a placeholder map whose full-frame snapshot and summary both carry the reason text,
    /// such as "MissingSourcePath".
    /// </summary>
    private static VisualEvidenceMap Empty(int nodeIndex, string reason)
        => new()
        {
            NodeIndex = Math.Max(0, nodeIndex),
            NodeKey = $"Node:{Math.Max(0, nodeIndex)}",
            FullFrame = VisualEvidenceSnapshot.Empty(reason),
            Summary = "Visual evidence unavailable: " + reason
        };
}
