using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.HookEngine.Filmic;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.ObdemexCanvas.Views
{
    internal static class VideoStoryHookInputResolver
    {
        private static readonly VisualStorySequenceBuilder Builder = new VisualStorySequenceBuilder();

        public static IReadOnlyList<VisualStoryNode> ResolveStoryNodes(
            ObdemexCardData card,
            VideoStoryCardData story,
            int requestedNodeLimit = 0)
        {
            return Builder.BuildFromCard(card, story, requestedNodeLimit);
        }

        public static IReadOnlyList<StoryMediaUnit> ResolveStoryMediaUnits(
            ObdemexCardData card,
            VideoStoryCardData story)
        {
            if (story == null)
                return Array.Empty<StoryMediaUnit>();

            // Only units whose source file exists at call time are kept, and they are re-sorted by
            // OrderIndex, so missing files drop out silently rather than leaving gaps.
            return story
                .GetOrderedStoryMediaUnits(requireExistingFile: true)
                .Where(x => x != null && x.HasExistingSourcePath())
                .OrderBy(x => x.OrderIndex)
                .ToList();
        }

        public static IReadOnlyList<StoryMediaUnit> ResolvePreferredAdaptiveStoryMediaUnits(
            ObdemexCardData card,
            VideoStoryCardData story)
        {
            if (story == null)
                return Array.Empty<StoryMediaUnit>();

            return story
                .GetPreferredAdaptiveStoryMediaUnits(requireExistingFile: true)
                .Where(x => x != null && x.HasExistingSourcePath())
                .OrderBy(x => x.OrderIndex)
                .ToList();
        }

        public static (string ops, string spark, string vision) ResolveHookImageTriplet(
            ObdemexCardData card,
            VideoStoryCardData story)
        {
            // Story nodes take priority; the raw still images are used only when the builder
            // yields no nodes.
            var nodes = ResolveStoryNodes(card, story, 0);
            if (nodes != null && nodes.Count > 0)
                return ResolveRepresentativeAnchors(nodes);

            var stills = story?.GetOrderedStillImagePaths(requireExistingFile: true) ?? Array.Empty<string>();
            if (stills.Count == 0)
                return (null, null, null);

            var last = stills.Count - 1;
            // With three stills, last is 2 and the middle index is 1; with two stills, last * 0.5
            // is 0.5, which rounds away from zero to 1, so the middle and closing images are the
            // same file.
            var middle = stills.Count <= 1 ? 0 : (int)Math.Round(last * 0.5, MidpointRounding.AwayFromZero);
            return (stills[0], stills[middle], stills[last]);
        }

        private static (string ops, string spark, string vision) ResolveRepresentativeAnchors(
            IReadOnlyList<VisualStoryNode> nodes)
        {
            if (nodes == null || nodes.Count == 0)
                return (null, null, null);

            // Nodes without a source path are dropped before indexing, so the opening, middle and
            // closing images always come from the filtered list. When every node lacks a path, the
            // result is all nulls even though nodes were found.
            var ordered = nodes
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.SourcePath))
                .OrderBy(x => x.SequenceIndex)
                .ToList();

            if (ordered.Count == 0)
                return (null, null, null);

            var last = ordered.Count - 1;
            // Same midpoint rule as the stills fallback: with two nodes the representative is
            // index 1, the same as the last.
            var representative = ordered.Count <= 1
                ? 0
                : (int)Math.Round(last * 0.5, MidpointRounding.AwayFromZero);

            return (
                ordered[0].SourcePath,
                ordered[representative].SourcePath,
                ordered[last].SourcePath);
        }
    }
}
