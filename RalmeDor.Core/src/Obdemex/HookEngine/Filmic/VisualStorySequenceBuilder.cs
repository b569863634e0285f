using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;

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

    /// <summary>
    /// Nodes for a story card: its preferred media units (raw videos or ordered stills) whose
    /// files exist, else its ordered still images. A positive limit keeps that many nodes spread
    /// evenly over the sequence, always with the first and the last.
    /// </summary>
    public IReadOnlyList<VisualStoryNode> BuildFromCard(ObdemexCardData card, VideoStoryCardData story, int requestedNodeLimit = 0)
    {
        if (story is null)
            return new List<VisualStoryNode>();

        var context = new HookEngineContext
        {
            CardId = card?.Id ?? Guid.Empty,
            StoryMediaUnits = story.GetPreferredAdaptiveStoryMediaUnits(requireExistingFile: true).ToList(),
            StoryImagePaths = story.GetOrderedStillImagePaths(requireExistingFile: true).ToList()
        };
        var nodes = BuildFromContext(context);
        if (requestedNodeLimit <= 0 || nodes.Count <= requestedNodeLimit)
            return nodes;

        var kept = new List<VisualStoryNode>(requestedNodeLimit);
        for (var i = 0; i < requestedNodeLimit; i++)
        {
            var index = requestedNodeLimit == 1
                ? 0
                : (int)Math.Round(i * (nodes.Count - 1) / (double)(requestedNodeLimit - 1), MidpointRounding.AwayFromZero);
            kept.Add(nodes[index]);
        }

        for (var i = 0; i < kept.Count; i++)
            kept[i].SequenceIndex = i;
        return kept;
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
