using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RalmeDor.Core.Obdemex.HookEngine.Filmic;

/// <summary>
/// Turns the story media of a hook run into ordered visual story nodes, one per image.
/// </summary>
public sealed class VisualStorySequenceBuilder
{
    /// <summary>
    /// Nodes already on the context win; otherwise the story media units, then the ordered image
    /// paths that exist on disk. The result is numbered 0..n-1 and may be empty.
    /// </summary>
    public IReadOnlyList<VisualStoryNode> BuildFromContext(HookEngineContext context)
    {
        var nodes = new List<VisualStoryNode>();
        if (context is null)
            return nodes;

        var existing = context.GetOrderedStoryNodes()
            .Where(x => !string.IsNullOrWhiteSpace(x.SourcePath) || !string.IsNullOrWhiteSpace(x.MediaRef))
            .ToList();
        if (existing.Count > 0)
        {
            nodes.AddRange(existing);
        }
        else if (context.HasStoryMediaUnits)
        {
            foreach (var unit in context.GetOrderedStoryMediaUnits())
            {
                // A video clip is represented by its frame or thumbnail; a unit with no readable
                // anchor is skipped.
                var anchor = unit.ResolveVisualAnchorPath();
                if (string.IsNullOrWhiteSpace(anchor))
                    continue;

                nodes.Add(new VisualStoryNode
                {
                    SourceKind = unit.IsVideoClip ? VisualStorySourceKind.VideoFrameSearch : VisualStorySourceKind.ImportedImage,
                    SourcePath = anchor,
                    MediaRef = string.IsNullOrWhiteSpace(unit.SourcePath) ? anchor : unit.SourcePath,
                    LegacySlotLabel = string.IsNullOrWhiteSpace(unit.Label) ? string.Empty : unit.Label,
                    DurationHint = unit.ResolvedDurationSeconds
                });
            }
        }

        if (nodes.Count == 0)
        {
            var paths = context.GetOrderedStoryImagePaths();
            for (var i = 0; i < paths.Count; i++)
            {
                var path = paths[i];
                if (!File.Exists(path))
                    continue;

                nodes.Add(new VisualStoryNode
                {
                    SourceKind = ResolvePathSourceKind(i, paths.Count),
                    SourcePath = Path.GetFullPath(path),
                    MediaRef = Path.GetFullPath(path),
                    LegacySlotLabel = $"Node {i + 1}"
                });
            }
        }

        for (var i = 0; i < nodes.Count; i++)
        {
            nodes[i].SequenceIndex = i;
            if (nodes[i].NodeId == Guid.Empty)
                nodes[i].NodeId = Guid.NewGuid();
        }

        return nodes;
    }

    private static VisualStorySourceKind ResolvePathSourceKind(int index, int count)
    {
        if (index == 0)
            return VisualStorySourceKind.StoryStartImage;
        if (index == count - 1)
            return VisualStorySourceKind.StoryEndImage;
        return VisualStorySourceKind.StoryMidImage;
    }
}
