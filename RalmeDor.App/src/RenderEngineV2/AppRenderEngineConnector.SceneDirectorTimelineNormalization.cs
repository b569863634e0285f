/*
 * Scene Director timing is normalized, transition source images are resolved for video story
 * renders, and a render job is built that hands off an already verified full preview video. The
 * duration helper picks a target length. The scaling helpers then multiply plan scalars, segment
 * bounds, and timing-named effect parameters and string metadata by one factor, clamping each
 * value to the target. The stamp helper appends source, target and factor to the plan
 * fingerprints. Transition resolution tries integer boundary orders before phase keys and
 * renderable media units before ordered still images, and it succeeds only with two existing,
 * different files.
 */
using Serilog;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.Enums;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.SceneDirector;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace RalmeDor.App.RenderEngineV2
{
    public partial class AppRenderEngineConnector
    {
        /// <summary>
        /// Takes the largest of three candidates: the latest finite segment end, the plan's own
        /// total, and the projected length, where the last two count only above 0.05 s. For
        /// example, segment ends of 9.8, a plan total of 10 and a projection of 0.03 give 10.
        /// Negative segment ends never win because the running maximum starts at zero.
        /// </summary>
        private static double ResolveSceneDirectorPlanDurationSeconds(
            VideoStoryEffectPlan plan,
            double projectedSeconds)
        {
            double segmentDuration = 0.0;
            VideoStoryEffectSegment[] segments = plan.Segments
                .Where(x => x != null)
                .ToArray();

            foreach (VideoStoryEffectSegment segment in segments)
            {
                // NaN or infinite ends are skipped so that one corrupt segment cannot turn the
                // whole duration into NaN or infinity.
                if (!double.IsNaN(segment.EndSeconds) && !double.IsInfinity(segment.EndSeconds))
                    segmentDuration = Math.Max(segmentDuration, segment.EndSeconds);
            }

            double currentPlanDuration = plan.TotalDurationSeconds > 0.05
                ? plan.TotalDurationSeconds
                : 0.0;
            double projection = projectedSeconds > 0.05
                ? projectedSeconds
                : 0.0;

            return Math.Max(segmentDuration, Math.Max(currentPlanDuration, projection));
        }

        /// <summary>
        /// Every beat and compiled transition time on the plan goes through the same
        /// scale-and-clamp rule, so the plan stays consistent with its scaled segments. Null
        /// optional times stay null rather than becoming zero.
        /// </summary>
        private static void ScalePlanScalarTimes(
            VideoStoryEffectPlan plan,
            double scale,
            double targetSeconds)
        {
            plan.Beat1Seconds = ScaleSeconds(plan.Beat1Seconds, scale, targetSeconds);
            plan.Beat2Seconds = ScaleNullableSeconds(plan.Beat2Seconds, scale, targetSeconds);
            plan.Beat3Seconds = ScaleNullableSeconds(plan.Beat3Seconds, scale, targetSeconds);
            plan.StoredBeat2Seconds = ScaleNullableSeconds(plan.StoredBeat2Seconds, scale, targetSeconds);
            plan.StoredBeat3Seconds = ScaleNullableSeconds(plan.StoredBeat3Seconds, scale, targetSeconds);
            plan.CompiledTransition1StartSeconds = ScaleNullableSeconds(plan.CompiledTransition1StartSeconds, scale, targetSeconds);
            plan.CompiledTransition1EndSeconds = ScaleNullableSeconds(plan.CompiledTransition1EndSeconds, scale, targetSeconds);
            plan.CompiledTransition2StartSeconds = ScaleNullableSeconds(plan.CompiledTransition2StartSeconds, scale, targetSeconds);
            plan.CompiledTransition2EndSeconds = ScaleNullableSeconds(plan.CompiledTransition2EndSeconds, scale, targetSeconds);
        }

        /// <summary>
        /// Rescales one segment's bounds, then its timing-named parameters and metadata, and then
        /// those of each non-null layer. All of these use the same factor and target as the plan
        /// scalars.
        /// </summary>
        private static void ScaleSegmentTimeline(
            VideoStoryEffectSegment segment,
            double scale,
            double targetSeconds)
        {
            segment.StartSeconds = ScaleSeconds(segment.StartSeconds, scale, targetSeconds);
            segment.EndSeconds = ScaleSeconds(segment.EndSeconds, scale, targetSeconds);

            // Scaling plus clamping can collapse a segment, for example when both ends clamp to
            // the target. The end is then pushed 1 ms past the start, but never beyond the target.
            // A segment whose start already sits at the target therefore keeps zero length.
            if (segment.EndSeconds <= segment.StartSeconds + 0.001)
            {
                segment.EndSeconds = Math.Min(
                    targetSeconds,
                    segment.StartSeconds + 0.001);
            }

            ScaleSceneDirectorTimingValues(segment.EffectParams, scale, targetSeconds);
            ScaleSceneDirectorTimingMetadata(segment.StringMetadata, scale, targetSeconds);

            if (segment.EffectLayers == null)
                return;

            foreach (VideoStoryEffectLayer layer in segment.EffectLayers
                .Where(x => x != null))
            {
                ScaleSceneDirectorTimingValues(layer.EffectParams, scale, targetSeconds);
                ScaleSceneDirectorTimingMetadata(layer.StringMetadata, scale, targetSeconds);
            }
        }

        private static double? ScaleNullableSeconds(
            double? value,
            double scale,
            double targetSeconds)
        {
            // A missing value passes through as null, so optional beats that were never set do not
            // become zero.
            if (!value.HasValue)
                return null;

            return ScaleSeconds(value.Value, scale, targetSeconds);
        }

        /// <summary>
        /// Non-finite and non-positive inputs become 0. Any other value is multiplied and clamped
        /// to between 0 and the target, with the upper bound held at no less than 1 ms. For
        /// example, 4 s with a scale of 1.5 and a target of 5 gives 6, which is clamped to 5.
        /// </summary>
        private static double ScaleSeconds(
            double value,
            double scale,
            double targetSeconds)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return 0.0;

            if (value <= 0.0)
                return 0.0;

            return Math.Clamp(value * scale, 0.0, Math.Max(0.001, targetSeconds));
        }

        private static void ScaleSceneDirectorTimingValues(
            Dictionary<string, double> values,
            double scale,
            double targetSeconds)
        {
            if (values == null || values.Count == 0)
                return;

            // The keys are copied to an array first because assigning through the indexer while
            // enumerating the live key collection would invalidate the enumerator.
            foreach (string key in values.Keys.ToArray())
            {
                if (!ShouldScaleSceneDirectorTimingKey(key))
                    continue;

                values[key] = ScaleSeconds(values[key], scale, targetSeconds);
            }
        }

        private static void ScaleSceneDirectorTimingMetadata(
            Dictionary<string, string> values,
            double scale,
            double targetSeconds)
        {
            if (values == null || values.Count == 0)
                return;

            // The keys are snapshotted for the same reason as the numeric dictionary, since
            // entries are rewritten in place.
            foreach (string key in values.Keys.ToArray())
            {
                if (!ShouldScaleSceneDirectorTimingKey(key))
                    continue;

                // Only values that parse as invariant-culture floats are touched, and any other
                // text under a timing-like key is left exactly as it was.
                if (!double.TryParse(
                    values[key],
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out double value))
                {
                    continue;
                }

                // The result is written back with three decimals in invariant culture. For
                // example, "2.5" with a scale of 2 and a target of 10 becomes "5.000".
                values[key] = ScaleSeconds(
                    value,
                    scale,
                    targetSeconds).ToString(
                        "0.000",
                        CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Decides by substring which parameter names hold seconds. Blank names and names ending in
        /// "Order" are excluded first, so that integer ordering values such as the boundary orders
        /// read later are never multiplied as if they were times.
        /// </summary>
        private static bool ShouldScaleSceneDirectorTimingKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return false;

            if (key.EndsWith("Order", StringComparison.OrdinalIgnoreCase))
                return false;

            return key.Contains("StartSec", StringComparison.OrdinalIgnoreCase)
                || key.Contains("EndSec", StringComparison.OrdinalIgnoreCase)
                || key.Contains("TimeSec", StringComparison.OrdinalIgnoreCase)
                || key.Contains("OffsetSeconds", StringComparison.OrdinalIgnoreCase)
                || key.Contains("DurationOverride", StringComparison.OrdinalIgnoreCase)
                || key.Contains("SegmentStartSec", StringComparison.OrdinalIgnoreCase);
        }

        private static void StampScaledPlanFingerprint(
            VideoStoryEffectPlan plan,
            double sourceSeconds,
            double targetSeconds,
            double scale)
        {
            string stamp = string.Format(
                CultureInfo.InvariantCulture,
                "|SDTimelineTruth:{0:0.000}->{1:0.000}@{2:0.000000}",
                sourceSeconds,
                targetSeconds,
                scale);

            plan.PlanFingerprint =
                (plan.PlanFingerprint ?? string.Empty) + stamp;
            plan.CompiledTimelineFingerprint =
                (plan.CompiledTimelineFingerprint ?? string.Empty) + stamp;
            // An empty summary gets the marker without its leading separator, so it does not start
            // with a bare pipe.
            plan.PlanSummary =
                string.IsNullOrWhiteSpace(plan.PlanSummary)
                    ? stamp.TrimStart('|')
                    : plan.PlanSummary + stamp;
        }

        /// <summary>
        /// Finds the pair of files a transition segment blends between. It tries boundary orders
        /// first, then phase keys. Both outputs are null whenever it returns false.
        /// </summary>
        private static bool TryResolveSceneDirectorTransitionCompatibleSourcePaths(
            ObdemexCardData card,
            VideoStoryCardData story,
            IReadOnlyList<StoryMediaUnit> adaptiveMediaUnits,
            VideoStoryEffectSegment segment,
            out string primaryPath,
            out string secondaryPath)
        {
            primaryPath = null;
            secondaryPath = null;
            if (segment == null)
                return false;

            if (TryResolveSceneDirectorTransitionAnchorPathsByBoundaryOrder(
                card,
                story,
                adaptiveMediaUnits,
                segment,
                out primaryPath,
                out secondaryPath))
            {
                return true;
            }

            string primaryPhaseKey;
            string secondaryPhaseKey;
            // When either phase key is blank, the fallback decides whether there is anything to
            // resolve, and a failed fallback ends the lookup with false.
            if (string.IsNullOrWhiteSpace(segment.PrimaryPhaseKey) ||
                string.IsNullOrWhiteSpace(segment.SecondaryPhaseKey))
            {
                if (!TryResolveSceneDirectorTransitionPhaseFallback(
                    segment,
                    out primaryPhaseKey,
                    out secondaryPhaseKey))
                {
                    return false;
                }
            }
            else
            {
                primaryPhaseKey = segment.PrimaryPhaseKey;
                secondaryPhaseKey = segment.SecondaryPhaseKey;
            }

            // Keys are canonicalized here so that variants such as "middle" or "Node:-2" map to
            // the same lookup entries as their standard forms.
            primaryPhaseKey = CanonicalizeSceneDirectorPhaseKey(primaryPhaseKey);
            secondaryPhaseKey = CanonicalizeSceneDirectorPhaseKey(secondaryPhaseKey);
            primaryPath = ResolveSceneDirectorTransitionCompatiblePhasePath(
                card,
                story,
                adaptiveMediaUnits,
                primaryPhaseKey);
            secondaryPath = ResolveSceneDirectorTransitionCompatiblePhasePath(
                card,
                story,
                adaptiveMediaUnits,
                secondaryPhaseKey);

            // Resolving both phases to the same file, or to a missing one, counts as failure,
            // because a transition needs two different existing sources.
            bool distinctResolved =
                HasDistinctSceneDirectorTransitionSources(primaryPath, secondaryPath);

            if (!distinctResolved)
            {
                primaryPath = null;
                secondaryPath = null;
            }

            return distinctResolved;
        }

        /// <summary>
        /// Compares full, case-insensitive paths. As a result, relative and absolute spellings of
        /// one file, or paths that differ only in case, count as the same source.
        /// </summary>
        private static bool HasDistinctSceneDirectorTransitionSources(
            string primaryPath,
            string secondaryPath)
        {
            if (string.IsNullOrWhiteSpace(primaryPath) || !File.Exists(primaryPath) ||
                string.IsNullOrWhiteSpace(secondaryPath) || !File.Exists(secondaryPath))
            {
                return false;
            }

            string primaryFull = Path.GetFullPath(primaryPath);
            string secondaryFull = Path.GetFullPath(secondaryPath);
            return !string.Equals(
                primaryFull,
                secondaryFull,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the integer start and end boundary orders from the effect parameters. These must be
        /// non-negative and strictly increasing, so a start of 2 and an end of 2 is rejected.
        /// </summary>
        private static bool TryResolveSceneDirectorTransitionAnchorPathsByBoundaryOrder(
            ObdemexCardData card,
            VideoStoryCardData story,
            IReadOnlyList<StoryMediaUnit> adaptiveMediaUnits,
            VideoStoryEffectSegment segment,
            out string primaryPath,
            out string secondaryPath)
        {
            primaryPath = null;
            secondaryPath = null;

            if (segment.EffectParams == null)
                return false;

            if (!TryReadSceneDirectorBoundaryOrder(
                    segment.EffectParams,
                    "sceneDirectorBoundaryStartOrder",
                    out int startOrder) ||
                !TryReadSceneDirectorBoundaryOrder(
                    segment.EffectParams,
                    "sceneDirectorBoundaryEndOrder",
                    out int endOrder))
            {
                return false;
            }

            if (startOrder < 0 || endOrder <= startOrder)
                return false;

            primaryPath = ResolveSceneDirectorTransitionCompatibleOrderPath(
                card,
                story,
                adaptiveMediaUnits,
                startOrder);
            secondaryPath = ResolveSceneDirectorTransitionCompatibleOrderPath(
                card,
                story,
                adaptiveMediaUnits,
                endOrder);

            // The flag is true only when both paths are set and equal ignoring case. The final
            // check therefore succeeds only for two existing files whose path strings differ.
            bool distinctResolved =
                !string.IsNullOrWhiteSpace(primaryPath) &&
                !string.IsNullOrWhiteSpace(secondaryPath) &&
                string.Equals(primaryPath, secondaryPath, StringComparison.OrdinalIgnoreCase);
            bool distinctImageResolved =
                !string.IsNullOrWhiteSpace(primaryPath) &&
                File.Exists(primaryPath) &&
                !string.IsNullOrWhiteSpace(secondaryPath) &&
                File.Exists(secondaryPath) &&
                !distinctResolved;

            if (!distinctImageResolved)
            {
                primaryPath = null;
                secondaryPath = null;
            }

            return distinctImageResolved;
        }

        /// <summary>
        /// When any renderable media units exist, only they are consulted: an out-of-range order or
        /// a missing anchor file yields null with no fall back to still images. Without units, the
        /// still-image list is indexed strictly, with no clamping.
        /// </summary>
        private static string ResolveSceneDirectorTransitionCompatibleOrderPath(
            ObdemexCardData card,
            VideoStoryCardData story,
            IReadOnlyList<StoryMediaUnit> adaptiveMediaUnits,
            int order)
        {
            List<StoryMediaUnit> renderableUnits = ResolveSceneDirectorRenderableUnits(
                adaptiveMediaUnits);
            if (renderableUnits.Count > 0)
            {
                if (order >= 0 && order < renderableUnits.Count)
                {
                    string unitPath = renderableUnits[order].ResolveVisualAnchorPath();
                    if (!string.IsNullOrWhiteSpace(unitPath) && File.Exists(unitPath))
                        return unitPath;
                }

                return null;
            }

            List<string> ordered = ResolveOrderedStillImagePaths(card, story);
            if (ordered.Count == 0)
                return null;

            int strictOrder = ResolveSceneDirectorStrictTransitionIndex(order, ordered.Count);
            if (strictOrder < 0 || strictOrder >= ordered.Count)
                return null;

            return ordered[strictOrder];
        }

        /// <summary>
        /// Unlike the clamp helper, an index outside the range 0 to count-1 yields -1 rather than
        /// being pulled to the nearest end. An order that overshoots the list therefore fails
        /// instead of reusing the last image.
        /// </summary>
        private static int ResolveSceneDirectorStrictTransitionIndex(int index, int count)
        {
            if (count <= 0)
                return -1;

            if (index < 0 || index >= count)
                return -1;

            return index;
        }

        /// <summary>
        /// Resolves a phase key to a file. It tries the renderable units first, and when that gives
        /// no existing file, it falls through to the ordered still images. Node indexes are clamped
        /// here, so "Node:9" with three images picks the last image.
        /// </summary>
        private static string ResolveSceneDirectorTransitionCompatiblePhasePath(
            ObdemexCardData card,
            VideoStoryCardData story,
            IReadOnlyList<StoryMediaUnit> adaptiveMediaUnits,
            string phaseKey)
        {
            phaseKey = CanonicalizeSceneDirectorPhaseKey(phaseKey);
            if (string.IsNullOrWhiteSpace(phaseKey))
                return null;

            List<StoryMediaUnit> renderableUnits = ResolveSceneDirectorRenderableUnits(
                adaptiveMediaUnits);
            if (renderableUnits.Count > 0)
            {
                int unitIndex = ResolveSceneDirectorUnitIndexFromPhaseKey(
                    phaseKey,
                    renderableUnits.Count);
                if (unitIndex >= 0)
                {
                    string unitPath = renderableUnits[unitIndex].ResolveVisualAnchorPath();
                    if (!string.IsNullOrWhiteSpace(unitPath) && File.Exists(unitPath))
                        return unitPath;
                }
            }

            List<string> ordered = ResolveOrderedStillImagePaths(card, story);
            if (ordered.Count == 0)
                return null;

            int index = ResolveSceneDirectorUnitIndexFromPhaseKey(phaseKey, ordered.Count);
            if (index < 0)
                return null;

            return ordered[index];
        }

        /// <summary>
        /// A null list counts as empty, and unrenderable units are dropped. Indexes used by the
        /// callers address positions in this sorted list, not raw OrderIndex values.
        /// </summary>
        private static List<StoryMediaUnit> ResolveSceneDirectorRenderableUnits(
            IReadOnlyList<StoryMediaUnit> adaptiveMediaUnits)
        {
            return (adaptiveMediaUnits ?? Array.Empty<StoryMediaUnit>())
                .Where(x => x != null && x.IsRenderable)
                .OrderBy(x => x.OrderIndex)
                .ToList();
        }

        /// <summary>
        /// Returns an empty string for blank input and for a "Node:" suffix that does not parse as
        /// an integer. Negative node numbers become "Node:0", "Middle" becomes "Mid", and the three
        /// named phases get fixed casing. Any other text is only trimmed.
        /// </summary>
        private static string CanonicalizeSceneDirectorPhaseKey(string phaseKey)
        {
            if (string.IsNullOrWhiteSpace(phaseKey))
                return string.Empty;

            string normalized = phaseKey.Trim();
            if (normalized.StartsWith("Node:", StringComparison.OrdinalIgnoreCase))
            {
                if (!int.TryParse(
                    normalized.Substring("Node:".Length),
                    out int nodeIndex))
                {
                    return string.Empty;
                }

                return "Node:" + Math.Max(0, nodeIndex).ToString();
            }

            if (string.Equals(normalized, "Middle", StringComparison.OrdinalIgnoreCase))
                return "Mid";

            if (string.Equals(normalized, "Mid", StringComparison.OrdinalIgnoreCase))
                return "Mid";
            if (string.Equals(normalized, "Start", StringComparison.OrdinalIgnoreCase))
                return "Start";
            if (string.Equals(normalized, "End", StringComparison.OrdinalIgnoreCase))
                return "End";

            return normalized;
        }

        /// <summary>
        /// Returns -1 when the count is zero, the key is blank, or the key is unrecognized. "Start"
        /// maps to 0 and "End" maps to the last index.
        /// </summary>
        private static int ResolveSceneDirectorUnitIndexFromPhaseKey(
            string phaseKey,
            int count)
        {
            if (count <= 0 || string.IsNullOrWhiteSpace(phaseKey))
                return -1;

            if (phaseKey.StartsWith("Node:", StringComparison.OrdinalIgnoreCase))
            {
                if (!int.TryParse(
                    phaseKey.Substring("Node:".Length),
                    out int nodeIndex))
                {
                    return -1;
                }

                return ClampSceneDirectorTransitionIndex(nodeIndex, count);
            }

            // With four or more items, "Mid" means the second item rather than the middle one, so
            // with six units it picks index 1.
            if (count >= 4)
            {
                if (string.Equals(phaseKey, "Start", StringComparison.OrdinalIgnoreCase))
                    return 0;
                if (string.Equals(phaseKey, "Mid", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(phaseKey, "Middle", StringComparison.OrdinalIgnoreCase))
                {
                    return ClampSceneDirectorTransitionIndex(1, count);
                }
                if (string.Equals(phaseKey, "End", StringComparison.OrdinalIgnoreCase))
                    return count - 1;

                return -1;
            }

            if (string.Equals(phaseKey, "Start", StringComparison.OrdinalIgnoreCase))
                return 0;
            if (string.Equals(phaseKey, "Mid", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(phaseKey, "Middle", StringComparison.OrdinalIgnoreCase))
            {
                // With fewer than four items, "Mid" is the rounded midpoint, rounding away from
                // zero. Three items give 1, two give 1 (from 0.5), and one gives 0.
                return ClampSceneDirectorTransitionIndex(
                    (int)Math.Round((count - 1) * 0.5, MidpointRounding.AwayFromZero),
                    count);
            }
            if (string.Equals(phaseKey, "End", StringComparison.OrdinalIgnoreCase))
                return count - 1;

            return -1;
        }

        /// <summary>
        /// Pulls an index into the range 0 to count-1 and returns -1 only for an empty collection.
        /// </summary>
        private static int ClampSceneDirectorTransitionIndex(int index, int count)
        {
            if (count <= 0)
                return -1;

            if (index < 0)
                return 0;

            if (index >= count)
                return count - 1;

            return index;
        }

        /// <summary>
        /// Takes the still-image-only path: boundary orders must be strictly increasing and fall
        /// inside the ordered image list, and both files must exist. Unlike the compatible variant,
        /// it does not check that the two paths differ.
        /// </summary>
        private static bool TryResolveSceneDirectorTransitionImagePaths(
            ObdemexCardData card,
            VideoStoryCardData story,
            VideoStoryEffectSegment segment,
            out string primaryPath,
            out string secondaryPath)
        {
            primaryPath = null;
            secondaryPath = null;

            if (segment?.EffectParams == null)
                return false;

            if (!TryReadSceneDirectorBoundaryOrder(
                    segment.EffectParams,
                    "sceneDirectorBoundaryStartOrder",
                    out int startOrder) ||
                !TryReadSceneDirectorBoundaryOrder(
                    segment.EffectParams,
                    "sceneDirectorBoundaryEndOrder",
                    out int endOrder))
            {
                return false;
            }

            List<string> ordered = ResolveOrderedStillImagePaths(card, story);
            if (ordered.Count == 0)
                return false;

            if (startOrder < 0 || endOrder <= startOrder ||
                startOrder >= ordered.Count || endOrder >= ordered.Count)
            {
                return false;
            }

            primaryPath = ordered[startOrder];
            secondaryPath = ordered[endOrder];
            return !string.IsNullOrWhiteSpace(primaryPath) &&
                   File.Exists(primaryPath) &&
                   !string.IsNullOrWhiteSpace(secondaryPath) &&
                   File.Exists(secondaryPath);
        }

        /// <summary>
        /// The dictionary must be non-null, since its callers check this beforehand. Values round
        /// away from zero, so 2.5 gives 3 and -0.4 gives 0, which is accepted. A missing key or a
        /// non-finite value fails with -1.
        /// </summary>
        private static bool TryReadSceneDirectorBoundaryOrder(
            Dictionary<string, double> values,
            string key,
            out int order)
        {
            order = -1;
            if (!values.TryGetValue(key, out double value) ||
                double.IsNaN(value) ||
                double.IsInfinity(value))
            {
                return false;
            }

            order = (int)Math.Round(value, MidpointRounding.AwayFromZero);
            return order >= 0;
        }

        private static bool TryResolveSceneDirectorTransitionPhaseFallback(
            VideoStoryEffectSegment segment,
            out string primaryPhaseKey,
            out string secondaryPhaseKey)
        {
            primaryPhaseKey = string.Empty;
            secondaryPhaseKey = string.Empty;
            return false;
        }

        /// <summary>
        /// Returns null at each unmet precondition: the card must be a video story with the render
        /// override on, the motion mode must be the compiled plan, a committed projection must
        /// contain events, and the full preview file must exist.
        /// </summary>
        private RenderJob TryBuildVerifiedSceneDirectorPreviewRenderJob(ObdemexCardData card)
        {
            if (card == null || card.Kind != ObdemexCardKind.VideoStory)
                return null;

            VideoStoryCardData story = card.VideoStory;
            if (story == null)
                return null;

            if (!story.SceneDirectorRenderOverrideEnabled)
                return null;

            SceneDirectorBaseMotionMode verifiedMotionMode =
                SceneDirectorBaseMotionModeHelper.Resolve(story);
            string verifiedModeLabel =
                SceneDirectorBaseMotionModeHelper.GetLabel(verifiedMotionMode);
            string committedPreviewSummary =
                story.SceneDirectorBasePreviewTimingSummary ?? string.Empty;
            // A summary with no motion mode entry is accepted. A summary that names a mode must
            // name the mode resolved now, so a preview committed under a different mode is not
            // reused.
            bool committedSummaryMatchesMode =
                !committedPreviewSummary.Contains(
                    "BaseMotionMode=",
                    StringComparison.OrdinalIgnoreCase) ||
                committedPreviewSummary.Contains(
                    "BaseMotionMode=" + verifiedModeLabel,
                    StringComparison.OrdinalIgnoreCase);
            if (verifiedMotionMode != SceneDirectorBaseMotionMode.CompiledPlan ||
                !committedSummaryMatchesMode)
            {
                Log.Information(
                    "[SD_VERIFIED_PREVIEW_REJECTED] Card={CardId} Reason=BaseMotionModeRequiresLivePlan Mode={Mode} SummaryMatchesMode={SummaryMatchesMode} Action=BuildRenderPlanFromStory",
                    card.Id,
                    verifiedMotionMode,
                    committedSummaryMatchesMode);
                return null;
            }

            SceneDirectorProjectedPlan projectedPlan =
                ResolveCommittedProjectedSceneDirectorPlan(story);
            if (projectedPlan == null || projectedPlan.RenderEventCount <= 0)
                return null;

            string fullVerifiedPreviewPath =
                ResolveVerifiedSceneDirectorFullPreviewPath(card, story);
            if (string.IsNullOrWhiteSpace(fullVerifiedPreviewPath) ||
                !File.Exists(fullVerifiedPreviewPath))
            {
                return null;
            }

            // The shell, audio and output settings are applied in this order before the slide list
            // is replaced, so only the slides and possibly the audio path differ from a normal
            // story job.
            RenderJob job = CreateRenderJobShell(card);
            ConfigureVideoStoryAudio(job, card, story);
            ApplyRenderOutputSettings(card, job);

            // Length is the longest of the projected Scene Director duration, the narration and
            // the story end.
            double durationSeconds = Math.Max(
                ResolveProjectedSceneDirectorDurationSeconds(story),
                Math.Max(story.NarrationDurationSeconds, story.StoryEndSeconds));
            // When none of those sources gives a usable length, the latest event start or end is
            // used, with a floor of 6 s. For example, events ending at 4.2 s give 6.
            if (durationSeconds <= 0.05)
            {
                durationSeconds = Math.Max(
                    6.0,
                    projectedPlan.RenderEvents.Max(x =>
                        Math.Max(x.StartTimeSeconds, x.EndTimeSeconds)));
            }

            // The committed preview audio replaces the job's audio only when that file exists.
            // Otherwise the audio set by ConfigureVideoStoryAudio stays.
            string committedAudioPath = ResolveSceneDirectorPreviewAudioPath(
                story,
                plan: null);
            if (!string.IsNullOrWhiteSpace(committedAudioPath) &&
                File.Exists(committedAudioPath))
            {
                job.AudioPath = committedAudioPath;
            }

            job.Name = string.IsNullOrWhiteSpace(job.Name)
                ? "SceneDirectorVerifiedPreview"
                : job.Name + "_SceneDirectorVerifiedPreview";
            job.Slides = new[]
            {
                new SlideRenderInfo
                {
                    // A single looping pass-through slide carries the whole preview video for the
                    // full duration. The video's own audio track is not used, so sound comes from
                    // the job's audio path.
                    Id = $"SD-VERIFIED-PREVIEW-{card.Id:N}",
                    PrimarySource = new VideoMediaSource(
                        $"SD-VERIFIED-PREVIEW-SRC-{card.Id:N}",
                        fullVerifiedPreviewPath,
                        0.0,
                        durationSeconds),
                    DurationSeconds = durationSeconds,
                    PlaybackSpeed = 1.0,
                    LoopMode = VideoStoryLoopMode.Loop,
                    UseOriginalAudio = false,
                    EffectId = "VS|PassThrough"
                }
            };
            // Not a preview job: the motion is already baked into the preview video that this final
            // render hands off.
            NativeGpuStoryVideoPerformancePolicy.ApplyFinalRenderPolicy(
                card,
                job,
                "SceneDirectorVerifiedPreviewHandoff",
                isPreviewJob: false);

            // Logs the handoff with "<null>" standing in for a missing audio path, so the entry
            // always shows whether audio was attached.
            Log.Information(
                "[SD_VERIFIED_PREVIEW_RENDER_HANDOFF] Card={CardId} Preview={Preview} ProjectionEvents={ProjectionEvents} Duration={Duration:F3}s Audio={Audio}",
                card.Id,
                fullVerifiedPreviewPath,
                projectedPlan.RenderEventCount,
                durationSeconds,
                job.AudioPath ?? "<null>");

            return job;
        }
    }
}
