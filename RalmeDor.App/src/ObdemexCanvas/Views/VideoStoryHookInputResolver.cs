/*
 * Gathers the inputs of a hook engine run from a card and its video story, and writes a run's
 * result back to the hook engine state. Story nodes come from one shared sequence builder. Media
 * units are kept only when their source file exists, and are ordered by OrderIndex.
 * BuildHookEngineContext combines the node resolver, the adaptive media unit resolver and the
 * narration lines, then passes the context through the visual evidence builder.
 * ResolveHookImageTriplet picks first, middle and last images, from nodes when there are any, else
 * from still images.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.App.Features.Vision;
using RalmeDor.Core.Obdemex.Enums;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.HookEngine.Filmic;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.ObdemexCanvas.Views
{
    internal static class VideoStoryHookInputResolver
    {
        /// <summary>
        /// Created once and shared by every call of this static class.
        /// </summary>
        private static readonly VisualStorySequenceBuilder Builder = new VisualStorySequenceBuilder();

        public static IReadOnlyList<VisualStoryNode> ResolveStoryNodes(
            ObdemexCardData card,
            VideoStoryCardData story,
            int requestedNodeLimit = 0)
        {
            return Builder.BuildFromCard(card, story, requestedNodeLimit);
        }

        /// <summary>
        /// A null story gives an empty list. After the story's own requireExistingFile filter, null
        /// units are dropped, each source path is checked again, and the result is sorted by
        /// OrderIndex.
        /// </summary>
        public static IReadOnlyList<StoryMediaUnit> ResolveStoryMediaUnits(
            ObdemexCardData card,
            VideoStoryCardData story)
        {
            if (story == null)
                return Array.Empty<StoryMediaUnit>();

            return story
                .GetOrderedStoryMediaUnits(requireExistingFile: true)
                .Where(x => x != null && x.HasExistingSourcePath())
                .OrderBy(x => x.OrderIndex)
                .ToList();
        }

        /// <summary>
        /// Same filtering and ordering as ResolveStoryMediaUnits, but it starts from the story's
        /// preferred adaptive units; this is the set placed in the hook engine context.
        /// </summary>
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

        /// <summary>
        /// The input of one hook run: the card's engine settings, its story nodes and media units,
        /// the narration lines, audio, duration and timing map, and the visual evidence of the
        /// nodes. The hook line is the line marked Hook, else the first line.
        /// </summary>
        public static HookEngineContext BuildHookEngineContext(
            ObdemexCardData card,
            VideoStoryCardData story,
            string audioPath,
            double audioDurationSeconds,
            NarrationTimingMap? timing)
        {
            // Unlike the resolvers, this method dereferences story, so it must not be null. A
            // missing hook engine state falls back to defaults without being stored on the story.
            var state = story.HookEngine ?? new HookEngineState();
            // Blank lines are removed before any index is taken, so hookIndex refers to this
            // filtered list.
            var lines = story.GetNarrationLines()
                .Select(x => (x.Role, Text: (x.Text ?? string.Empty).Trim()))
                .Where(x => x.Text.Length > 0)
                .ToList();
            var hookIndex = Math.Max(0, lines.FindIndex(x => x.Role == VideoStoryLineRole.Hook));
            // card may be null, and CardId is then Guid.Empty. Negative durations clamp to 0. Beat
            // 1 counts only above 0.05 seconds, else it is null; beats 2 and 3 are copied as
            // stored.
            var context = new HookEngineContext
            {
                CardId = card?.Id ?? Guid.Empty,
                HookMode = state.Mode,
                IntensityPreference = state.IntensityPreference,
                EnableMicroLife = state.MicroLifeEnabled,
                KeepManualTiming = state.KeepManualTiming,
                KeepManualRevealStructure = state.KeepManualRevealStructure,
                AvoidHardCuts = state.AvoidHardCuts,
                LockHookType = state.LockHookType,
                LockedHookType = state.LockedHookType,
                UseStoryTimingUnitV1 = state.UseStoryTimingUnitV1,
                VisualStoryNodes = ResolveStoryNodes(card, story).ToList(),
                StoryMediaUnits = ResolvePreferredAdaptiveStoryMediaUnits(card, story).ToList(),
                StoryImagePaths = story.GetOrderedStillImagePaths(requireExistingFile: true).ToList(),
                HookLineText = lines.Count > 0 ? lines[hookIndex].Text : string.Empty,
                FullStoryText = string.Join(" ", lines.Where((_, i) => i != hookIndex).Select(x => x.Text)),
                StoryLineTexts = lines.Select(x => x.Text).ToList(),
                VoiceoverPath = audioPath ?? string.Empty,
                AudioDurationSeconds = Math.Max(0, audioDurationSeconds),
                ExistingBeat1Seconds = story.Beat1StartSeconds > 0.05 ? story.Beat1StartSeconds : null,
                ExistingBeat2Seconds = story.Beat2StartSeconds,
                ExistingBeat3Seconds = story.Beat3StartSeconds,
                NarrationTiming = timing,
                NarrationTimingSourceSummary = timing?.TimingSourceSummary ?? string.Empty
            };
            return RealVisualEvidenceBuilder.Enrich(context);
        }

        /// <summary>
        /// Puts a run's suggestions on the story with the engine's own pick selected. The plan
        /// applied from an earlier run is dropped, so closing the window applies the new choice.
        /// </summary>
        public static void ApplyHookRunResult(HookEngineState state, HookRunResult result)
        {
            state.Suggestions = result.Suggestions.ToList();
            // The match is by reference, so only the exact plan object the run selected counts.
            // With no match the first suggestion is chosen, or -1 when there are none.
            var selected = state.Suggestions.FindIndex(x => ReferenceEquals(x.Plan, result.SelectedPlan));
            state.SelectedSuggestionIndex = selected >= 0 ? selected : state.Suggestions.Count > 0 ? 0 : -1;
            // Empty when nothing is selected or the selected plan has no hash.
            state.LastPlanHash = state.SelectedSuggestionIndex >= 0
                ? state.Suggestions[state.SelectedSuggestionIndex].Plan.PlanHash ?? string.Empty
                : string.Empty;
            state.AppliedPlan = null;
            state.LastRunUtc = DateTime.UtcNow;
        }

        public static (string ops, string spark, string vision) ResolveHookImageTriplet(
            ObdemexCardData card,
            VideoStoryCardData story)
        {
            // Nodes take precedence; still images are used only when the builder yields no nodes
            // at all.
            var nodes = ResolveStoryNodes(card, story, 0);
            if (nodes != null && nodes.Count > 0)
                return ResolveRepresentativeAnchors(nodes);

            var stills = story?.GetOrderedStillImagePaths(requireExistingFile: true) ?? Array.Empty<string>();
            if (stills.Count == 0)
                return (null, null, null);

            var last = stills.Count - 1;
            // The middle index rounds half away from zero. Four stills give last 3, and 1.5 rounds
            // to 2; three stills give 1. A single still returns the same path three times.
            var middle = stills.Count <= 1 ? 0 : (int)Math.Round(last * 0.5, MidpointRounding.AwayFromZero);
            return (stills[0], stills[middle], stills[last]);
        }

        private static (string ops, string spark, string vision) ResolveRepresentativeAnchors(
            IReadOnlyList<VisualStoryNode> nodes)
        {
            if (nodes == null || nodes.Count == 0)
                return (null, null, null);

            // Nodes without a source path are dropped before ordering by SequenceIndex, so each
            // anchor that is returned has a path.
            var ordered = nodes
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.SourcePath))
                .OrderBy(x => x.SequenceIndex)
                .ToList();

            // When every node lacks a path, the result is all null; the still image fallback in
            // ResolveHookImageTriplet is not reached in that case.
            if (ordered.Count == 0)
                return (null, null, null);

            var last = ordered.Count - 1;
            // Rounding works as in the stills case. Two nodes give last 1, and 0.5 rounds to 1, so
            // the middle anchor equals the last.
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
