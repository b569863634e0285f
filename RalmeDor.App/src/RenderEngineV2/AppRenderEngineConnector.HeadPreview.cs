/*
 * Turns the first headSeconds of a video story card into still-image preview slides, and decides
 * which effect each stretch of time gets. The head builder cuts the range from zero to headSeconds
 * at every plan segment edge that falls inside it. It resolves an effect for each window through
 * ResolveVideoStoryTimelineEffectForInstance and picks image paths from the segment's primary and
 * secondary phase keys. Neighbouring windows with the same effect, paths and payload are merged
 * into one slide. Effect resolution weighs a manual clip override, the winning plan segment, a
 * structure-only carrier and the plan's default motion effect, and BuildSegmentResolution turns a
 * chosen segment into an image-safe effect id, local parameters and an optional stack payload.
 * Phase images come from the story's still images first and then from the card's slide images,
 * with duplicates removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Serilog;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;

namespace RalmeDor.App.RenderEngineV2;

public partial class AppRenderEngineConnector
{
    /// <summary>
    /// Returns slides whose durations add up to the head windows that found an existing primary
    /// image. It throws only when no window yields a slide and no Start image exists either.
    /// Example: a 3 s head with segments 0–1.2 and 1.2–4 gives the boundaries {0, 1.2, 3} and the
    /// windows 0–1.2 and 1.2–3.
    /// </summary>
    private List<SlideRenderInfo> BuildVideoStoryHeadPreviewSlides(ObdemexCardData card, VideoStoryCardData story, double headSeconds)
    {
        var slides = new List<SlideRenderInfo>(16);
        // Clamping to 1 ms keeps a zero or negative head from producing an empty plan and an empty
        // boundary set.
        var plan = VideoStoryPreviewPlanCompiler.BuildHeadPlan(story, Math.Max(0.001d, headSeconds));
        // These units are filtered once and handed to every source-path resolver below. They must
        // be non-null, renderable and have an existing source file, and they are ordered by
        // OrderIndex.
        var adaptiveMediaUnits = story
            .GetPreferredAdaptiveStoryMediaUnits(treatBlackAsRenderable: true)
            .Where(x => x != null && x.IsRenderable && x.HasExistingSourcePath())
            .OrderBy(x => x.OrderIndex)
            .ToList();
        // Computed once in timeline-build mode and reused for every window, so all windows share
        // the same scene-director routing decision.
        var sceneDirectorVisualOverride = IsSceneDirectorVisualOverridePlan(story, plan, timelineBuildMode: true);

        // The sorted set drops duplicate edges and keeps them in ascending order, and it is seeded
        // with the two ends of the head range.
        var boundaries = new System.Collections.Generic.SortedSet<double> { 0d, Math.Max(0.001d, headSeconds) };
        foreach (var segment in plan.OrderedSegments)
        {
            // Only edges strictly inside the head are added, so a segment running past the head is
            // cut at headSeconds and contributes no boundary beyond it.
            if (segment.StartSeconds > 0 && segment.StartSeconds < headSeconds) boundaries.Add(segment.StartSeconds);
            if (segment.EndSeconds > 0 && segment.EndSeconds < headSeconds) boundaries.Add(segment.EndSeconds);
        }
        var boundaryList = boundaries.ToList();
        boundaryList.Sort();

        // These hold the merge key of the last slide added, so the next window can be compared
        // against it.
        string? prevEffectId = null;
        string? prevPathA = null;
        string? prevPathB = null;
        string? prevPayload = null;
        SlideRenderInfo? currentMergedSlide = null;
        // Walks each pair of adjacent boundaries as a half-open window.
        for (var i = 0; i < boundaryList.Count - 1; i++)
        {
            var localStart = boundaryList[i];
            var localEnd = boundaryList[i + 1];
            // Windows shorter than half a millisecond are skipped and add no duration to any
            // slide.
            if (localEnd <= localStart + 0.0005d) continue;
            // Beat mode is on and no clip is passed, so the manual clip override branch in the
            // resolver can never be taken here.
            var resolved = ResolveVideoStoryTimelineEffectForInstance(story, plan, null, true, localStart, localEnd - localStart);
            var activeSegment = ResolveActiveSegmentForVideoStoryBuild(resolved, plan, localStart, localEnd - localStart, sceneDirectorVisualOverride);
            var sceneDirectorSourceRoutingSegment = ResolveSceneDirectorSourceRoutingSegment(resolved, activeSegment, sceneDirectorVisualOverride);
            // The segment that chooses the images is taken from the scene-director routing
            // segment, then the structure carrier, then the active segment. With none of these the
            // window is skipped, and a later matching window can still merge into the previous
            // slide across that gap.
            var effectiveSegmentForSource = sceneDirectorSourceRoutingSegment ?? resolved.StructureCarrier ?? activeSegment;
            if (effectiveSegmentForSource == null) continue;

            var previewEffectId = resolved.EffectId;
            var previewEffectParams = resolved.EffectParams;
            var previewStackPayload = resolved.EffectStackPayloadJson;
            // Video-only effects cannot run on a still, so this replaces them with a fixed motion
            // effect and clears its parameters and stack payload.
            if (VideoStoryEffectCatalog.IsVideoOnly(previewEffectId))
            {
                Log.Warning("[VS_PREVIEW_IMAGE_EFFECT_FALLBACK] Card={CardId} Effect={Effect} Action=FallbackToRevealPrimary", card.Id, previewEffectId);
                previewEffectId = "VS|Motion.CineAnchorFlow";
                previewEffectParams = null;
                previewStackPayload = null;
            }

            string? effectivePathA;
            string? effectivePathB;
            // A transition needs two distinct existing images, unless the source segment is a
            // structure-only carrier, which takes the single-image path below.
            var isTransition = VideoStoryEffectCatalog.IsTransition(previewEffectId);
            if (isTransition && !VideoStoryEffectPlanResolver.IsStructureOnlyCarrier(effectiveSegmentForSource))
            {
                // The transition is abandoned when resolution fails, when either path is blank or
                // missing on disk, or when both paths name the same file ignoring case.
                if (!TryResolveSceneDirectorTransitionCompatibleSourcePaths(
                        card,
                        story,
                        adaptiveMediaUnits,
                        effectiveSegmentForSource,
                        out effectivePathA,
                        out effectivePathB)
                    || string.IsNullOrWhiteSpace(effectivePathA)
                    || !File.Exists(effectivePathA)
                    || string.IsNullOrWhiteSpace(effectivePathB)
                    || !File.Exists(effectivePathB)
                    || string.Equals(effectivePathA, effectivePathB, StringComparison.OrdinalIgnoreCase))
                {
                    // This check only picks the log message: a duplicate source is reported apart
                    // from the other failures, and both then take the same fallback.
                    if (!string.IsNullOrWhiteSpace(effectivePathA)
                        && !string.IsNullOrWhiteSpace(effectivePathB)
                        && string.Equals(effectivePathA, effectivePathB, StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Warning(
                            "[VS_PREVIEW_TRANSITION_DUPLICATE_SOURCE] Card={CardId} Effect={EffectId} Phase={Phase} PrimaryPhase={PrimaryPhase} SecondaryPhase={SecondaryPhase} Action=FallbackToMotion",
                            card.Id,
                            previewEffectId,
                            effectiveSegmentForSource.Phase,
                            effectiveSegmentForSource.PrimaryPhaseKey ?? "<null>",
                            effectiveSegmentForSource.SecondaryPhaseKey ?? "<null>");
                    }
                    else
                    {
                        Log.Warning(
                            "[VS_PREVIEW_TRANSITION_FALLBACK] Card={CardId} Effect={EffectId} Phase={Phase} PrimaryPhase={PrimaryPhase} SecondaryPhase={SecondaryPhase} Action=FallbackToMotion",
                            card.Id,
                            previewEffectId,
                            effectiveSegmentForSource.Phase,
                            effectiveSegmentForSource.PrimaryPhaseKey ?? "<null>",
                            effectiveSegmentForSource.SecondaryPhaseKey ?? "<null>");
                    }

                    // The fallback uses the plan's neutral default motion effect on the primary
                    // phase image alone, with no second source.
                    previewEffectId = NormalizeSceneDirectorNeutralFallback(plan.DefaultMotionEffectId);
                    previewEffectParams = null;
                    previewStackPayload = null;
                    effectivePathA = ResolveHeadPreviewCompatiblePhasePath(
                        card,
                        story,
                        adaptiveMediaUnits,
                        effectiveSegmentForSource.PrimaryPhaseKey);
                    effectivePathB = null;
                }
            }
            else
            {
                // For non-transitions both phase paths are resolved independently, and the
                // secondary may come back null when its phase key is blank.
                effectivePathA = ResolveHeadPreviewCompatiblePhasePath(
                    card,
                    story,
                    adaptiveMediaUnits,
                    effectiveSegmentForSource.PrimaryPhaseKey);
                effectivePathB = ResolveHeadPreviewCompatiblePhasePath(
                    card,
                    story,
                    adaptiveMediaUnits,
                    effectiveSegmentForSource.SecondaryPhaseKey);
            }

            // Without an existing primary image the window produces nothing and does not reset the
            // merge key.
            if (string.IsNullOrWhiteSpace(effectivePathA) || !File.Exists(effectivePathA)) continue;

            // The effect id and both paths are compared ignoring case, with a null secondary path
            // treated as empty, and the payload is compared ordinally. EffectParams are not part
            // of the key, so a merged slide keeps the parameters of its first window.
            var canMerge = currentMergedSlide != null
                && string.Equals(prevEffectId, previewEffectId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(prevPathA, effectivePathA, StringComparison.OrdinalIgnoreCase)
                && string.Equals(prevPathB ?? string.Empty, effectivePathB ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                && string.Equals(prevPayload ?? string.Empty, previewStackPayload ?? string.Empty, StringComparison.Ordinal);
            if (canMerge)
            {
                // Example: windows 0–1.2 and 1.2–3 with the same key become one slide lasting 3 s
                // instead of two slides.
                currentMergedSlide!.DurationSeconds += (localEnd - localStart);
                continue;
            }

            // Ids are built from the card id in N format plus the index of the window that opened
            // the slide, so the ids within one card differ from each other.
            var previewSlide = new SlideRenderInfo
            {
                Id = $"VS-PREV-{card.Id:N}-{i}",
                PrimarySource = new ImageMediaSource($"VS-PREV-A-{card.Id:N}-{i}", effectivePathA!),
                DurationSeconds = localEnd - localStart,
                EffectId = previewEffectId,
                EffectParams = previewEffectParams,
                EffectStackPayloadJson = previewStackPayload
            };
            // A secondary source is attached only when its file exists, so a non-transition slide
            // with no second image renders from the primary alone.
            if (!string.IsNullOrWhiteSpace(effectivePathB) && File.Exists(effectivePathB))
                previewSlide.SecondarySource = new ImageMediaSource($"VS-PREV-B-{card.Id:N}-{i}", effectivePathB);

            slides.Add(previewSlide);
            prevEffectId = previewEffectId;
            prevPathA = effectivePathA;
            prevPathB = effectivePathB;
            prevPayload = previewStackPayload;
            currentMergedSlide = previewSlide;
        }

        // When no window produced a slide, a single slide built from the Start phase image covers
        // the whole clamped head with the default motion effect. If even that image is missing,
        // the method throws.
        if (slides.Count == 0)
        {
            var fallback = ResolveHeadPreviewCompatiblePhasePath(card, story, adaptiveMediaUnits, "Start");
            if (!string.IsNullOrWhiteSpace(fallback) && File.Exists(fallback))
            {
                slides.Add(new SlideRenderInfo
                {
                    Id = $"VS-PREV-FALLBACK-{card.Id:N}",
                    PrimarySource = new ImageMediaSource($"VS-PREV-FALLBACK-A-{card.Id:N}", fallback),
                    DurationSeconds = Math.Max(0.001d, headSeconds),
                    EffectId = NormalizeSceneDirectorNeutralFallback(plan.DefaultMotionEffectId),
                    EffectParams = null
                });
            }
            else
            {
                throw new InvalidOperationException("[VS_PREVIEW_NO_SOURCE] No start preview source available. Fix=Set Metamorphosis images / adaptive units or add slides.");
            }
        }

        return slides;
    }

    /// <summary>
    /// Prefers the scene-director transition-compatible path for the phase, accepted only if the
    /// file exists. Otherwise it falls back to the ordered still images, whose result is not
    /// checked for existence here.
    /// </summary>
    private static string? ResolveHeadPreviewCompatiblePhasePath(
        ObdemexCardData card,
        VideoStoryCardData story,
        IReadOnlyList<StoryMediaUnit>? adaptiveMediaUnits,
        string? phaseKey)
    {
        var transitionCompatiblePath = ResolveSceneDirectorTransitionCompatiblePhasePath(
            card,
            story,
            adaptiveMediaUnits,
            phaseKey);
        if (!string.IsNullOrWhiteSpace(transitionCompatiblePath) && File.Exists(transitionCompatiblePath))
            return transitionCompatiblePath;
        return ResolveVideoStoryPhaseImage(card, story, phaseKey);
    }

    /// <summary>
    /// Maps a phase key to one of the ordered stills and returns null for a blank key or when no
    /// stills exist. A key of the form "Node:n" selects image n, clamped to the list, and an
    /// unparsable node number gives the first image. Start, Mid or Middle, and End are handled
    /// below, and any other key gives the first image.
    /// </summary>
    private static string? ResolveVideoStoryPhaseImage(ObdemexCardData card, VideoStoryCardData story, string? phaseKey)
    {
        if (string.IsNullOrWhiteSpace(phaseKey))
            return null;

        var ordered = ResolveOrderedStillImagePaths(card, story);
        if (ordered.Count == 0)
            return null;

        if (phaseKey.StartsWith("Node:", StringComparison.OrdinalIgnoreCase))
        {
            // The prefix and the count are already checked, so -1 here can only mean that the
            // number after the prefix did not parse.
            var nodeIndex = ResolveNodeIndexFromPhaseKey(phaseKey, ordered.Count);
            return nodeIndex < 0 ? ordered[0] : ordered[nodeIndex];
        }

        // With four or more images, Mid and Middle pick the second image (index 1), not the centre
        // one. Start picks the first and End the last.
        if (ordered.Count >= 4)
        {
            if (string.Equals(phaseKey, "Start", StringComparison.OrdinalIgnoreCase))
                return ordered[0];
            if (string.Equals(phaseKey, "Mid", StringComparison.OrdinalIgnoreCase)
                || string.Equals(phaseKey, "Middle", StringComparison.OrdinalIgnoreCase))
                return ordered[Math.Min(1, ordered.Count - 1)];
            if (string.Equals(phaseKey, "End", StringComparison.OrdinalIgnoreCase))
                return ordered[^1];
            return ordered[0];
        }

        // With one to three images the index is spread over the list. Example: with 3 images, Mid
        // gives round(2 × 0.5) = 1 and End gives 2. With 2 images, Mid rounds 0.5 away from zero
        // to 1.
        if (string.Equals(phaseKey, "Start", StringComparison.OrdinalIgnoreCase))
            return ordered[ResolveRepresentativeImageIndex(ordered.Count, 0d)];
        if (string.Equals(phaseKey, "Mid", StringComparison.OrdinalIgnoreCase)
            || string.Equals(phaseKey, "Middle", StringComparison.OrdinalIgnoreCase))
            return ordered[ResolveRepresentativeImageIndex(ordered.Count, 0.5d)];
        if (string.Equals(phaseKey, "End", StringComparison.OrdinalIgnoreCase))
            return ordered[ResolveRepresentativeImageIndex(ordered.Count, 1d)];
        return ordered[0];
    }

    /// <summary>
    /// Story still paths come first in the order the story gives them. After them come the card
    /// slide images that exist on disk, made absolute before the duplicate check. Duplicates are
    /// found by a case-insensitive string match, and story paths are compared as returned, without
    /// being made absolute.
    /// </summary>
    private static List<string> ResolveOrderedStillImagePaths(ObdemexCardData card, VideoStoryCardData story)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in story?.GetOrderedStillImagePaths(treatBlackAsRenderable: true) ?? Array.Empty<string>())
        {
            if (seen.Add(path))
                result.Add(path);
        }

        foreach (var slide in card?.Slides ?? new List<ObdemexSlide>())
        {
            var path = slide?.ImagePath;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                continue;

            path = Path.GetFullPath(path);
            if (seen.Add(path))
                result.Add(path);
        }

        return result;
    }

    /// <summary>
    /// Maps a position from 0 to 1 onto an index and clamps the input to that range. Example: 4
    /// images at 0.5 give 3 × 0.5 = 1.5, which rounds away from zero to 2. A count of 0 or 1 gives
    /// 0.
    /// </summary>
    private static int ResolveRepresentativeImageIndex(int count, double normalized)
    {
        if (count <= 1)
            return 0;

        var clamped = normalized < 0d ? 0d : (normalized > 1d ? 1d : normalized);
        var raw = (int)Math.Round((count - 1) * clamped, MidpointRounding.AwayFromZero);
        if (raw < 0) return 0;
        if (raw >= count) return count - 1;
        return raw;
    }

    /// <summary>
    /// Reads the integer after the five-character "Node:" prefix. It returns -1 for an empty list,
    /// a blank or unprefixed key, or text that does not parse. A negative number maps to 0 and a
    /// number past the end maps to the last index, so "Node:7" over 3 images gives 2.
    /// </summary>
    private static int ResolveNodeIndexFromPhaseKey(string phaseKey, int count)
    {
        if (count <= 0 || string.IsNullOrWhiteSpace(phaseKey))
            return -1;
        if (!phaseKey.StartsWith("Node:", StringComparison.OrdinalIgnoreCase))
            return -1;
        if (!int.TryParse(phaseKey[5..], out var parsed))
            return -1;
        if (parsed < 0)
            return 0;
        if (parsed >= count)
            return count - 1;
        return parsed;
    }

    /// <summary>
    /// Chooses the effect for one time instance, in this order: a manual clip override, then the
    /// winning plan segment, then a structure-only carrier, then the default motion effect. Plan
    /// segments are looked up only in beat mode. The scene-director owner is beat mode combined
    /// with a scene-director render source, and it ignores clip overrides entirely. A
    /// hook-execution plan in beat mode that finds no segment throws unless the scene director owns
    /// it.
    /// </summary>
    private static ResolvedVideoStoryEffect ResolveVideoStoryTimelineEffectForInstance(
        VideoStoryCardData story,
        VideoStoryEffectPlan plan,
        VideoStoryClipData? clip,
        bool beatMode,
        double instanceStartSeconds,
        double instanceDurationSeconds)
    {
        // A null story is replaced with an empty instance so the clip and validity calls below
        // have something to query.
        story ??= new VideoStoryCardData();
        var safeStart = instanceStartSeconds;
        // Only the end used for lookups is clamped to 1 ms. The raw duration is still passed to
        // the builders below.
        var safeEnd = safeStart + Math.Max(0.001d, instanceDurationSeconds);

        var sceneDirectorOwner = beatMode && IsSceneDirectorRenderSource(story, plan);
        var hasManualClipOverride = clip != null
                                    && !string.IsNullOrWhiteSpace(clip.EffectId)
                                    && !VideoStoryEffectCatalog.IsPassThrough(clip.EffectId);
        // Clip parameters are built whenever a clip exists, but they are used only if the clip
        // override wins.
        var clipParams = clip != null ? TryBuildVideoStoryEffectParams(clip, story) : null;
        VideoStoryEffectSegment? planSegment = null;
        VideoStoryEffectSegment? structureCarrier = null;
        if (beatMode)
        {
            // The scene-director owner uses its own winning-segment search, and it alone also
            // looks for an overlapping structure carrier.
            planSegment = sceneDirectorOwner
                ? VideoStoryEffectPlanResolver.FindWinningSegmentForSceneDirectorOverride(plan, safeStart, safeEnd)
                : VideoStoryEffectPlanResolver.FindWinningSegment(plan, safeStart, safeEnd);
            structureCarrier = sceneDirectorOwner
                ? ResolveActiveStructureCarrierForInstance(plan, safeStart, safeEnd)
                : null;
        }

        if (hasManualClipOverride)
        {
            if (sceneDirectorOwner)
            {
                Log.Information(
                    "[SCENE_DIRECTOR_RENDER_CLIP_OVERRIDE_SKIPPED] Effect={Effect} Start={Start:F3}s End={End:F3}s Reason=SceneDirectorVisualOwner",
                    clip!.EffectId,
                    safeStart,
                    safeEnd);
            }
            else
            {
            // This counts any valid clip in the story, not just this clip, so a hook-execution
            // plan accepts overrides only when the story has at least one valid clip.
            var hasMeaningfulManualClipOverride = story.EnumerateValidClips().Any();
            if (IsHookExecutionSource(plan) && !hasMeaningfulManualClipOverride)
            {
                Log.Warning(
                    "[HOOK_EXECUTION_OVERRIDE_REJECTED] Effect={Effect} Start={Start:F3}s End={End:F3}s Source={Source}",
                    clip!.EffectId,
                    safeStart,
                    safeEnd,
                    plan?.PlanSource ?? "<null>");
                // If no segment exists, the rejected override falls through the steps below. The
                // condition at the override-acceptance step then fails, and in beat mode this ends
                // at the hook-execution exception further down.
                if (planSegment != null)
                {
                    return BuildSegmentResolution(
                        plan,
                        planSegment,
                        structureCarrier,
                        safeStart,
                        instanceDurationSeconds,
                        "HookExecutionPlan",
                        usedStructureFallback: false,
                        usedUnexpectedDefaultFallback: false);
                }
            }
            else if (IsHookExecutionSource(plan) && hasMeaningfulManualClipOverride)
            {
                Log.Information(
                    "[VS_MANUAL_CLIP_OVERRIDE_APPLIED] Effect={Effect} Start={Start:F3}s End={End:F3}s Source={Source}",
                    clip!.EffectId,
                    safeStart,
                    safeEnd,
                    plan?.PlanSource ?? "<null>");
            }

            // A segment that protects its transition window keeps its own effect even when a valid
            // clip override is present.
            if (planSegment != null && planSegment.ProtectTransitionWindow)
            {
                Log.Warning(
                    "[VS_PLAN_OVERRIDE_REJECTED] Effect={Effect} Start={Start:F3}s End={End:F3}s ProtectedRole={Role}",
                    clip!.EffectId,
                    safeStart,
                    safeEnd,
                    planSegment.Role);
                return BuildSegmentResolution(
                    plan,
                    planSegment,
                    structureCarrier,
                    safeStart,
                    instanceDurationSeconds,
                    "HookExecutionPlan",
                    usedStructureFallback: false,
                    usedUnexpectedDefaultFallback: false);
            }

            // The override applies only where no segment exists or the segment allows overrides.
            // The clip's effect id is turned into an image-safe id, with the segment's fallback
            // used when it cannot be applied as is.
            if ((planSegment == null || planSegment.AllowClipOverride)
                && !(IsHookExecutionSource(plan) && !hasMeaningfulManualClipOverride))
            {
                var fallbackId = ResolveFallbackForSegment(plan, planSegment, sceneDirectorOverride: false);
                var normalizedClipEffectId = NormalizeVideoStoryImageSafeEffectId(clip!.EffectId, fallbackId);
                return new ResolvedVideoStoryEffect
                {
                    EffectId = normalizedClipEffectId,
                    EffectParams = clipParams,
                    EffectStackPayloadJson = null,
                    ResolvedSegment = planSegment,
                    StructureCarrier = structureCarrier,
                    SelectedOwnerClass = "ClipOverride"
                };
            }
            }
        }

        // A winning segment that is only a structure carrier is not rendered as a normal segment
        // when the scene director owns the instance, and it takes the carrier fallback instead.
        if (planSegment != null && sceneDirectorOwner && VideoStoryEffectPlanResolver.IsStructureOnlyCarrier(planSegment))
            return BuildStructureCarrierFallbackResolution(plan, planSegment, safeStart, instanceDurationSeconds);

        if (planSegment != null)
            return BuildSegmentResolution(
                plan,
                planSegment,
                structureCarrier,
                safeStart,
                instanceDurationSeconds,
                sceneDirectorOwner ? "SceneDirectorVisual" : "HookExecutionPlan",
                usedStructureFallback: false,
                usedUnexpectedDefaultFallback: false);

        // Reached only when no plan segment won, so an overlapping carrier still gives the scene
        // director a structured result.
        if (beatMode && sceneDirectorOwner && structureCarrier != null)
            return BuildStructureCarrierFallbackResolution(plan, structureCarrier, safeStart, instanceDurationSeconds);

        if (beatMode && IsHookExecutionSource(plan))
        {
            if (sceneDirectorOwner)
            {
                // The scene director gets the neutral default, flagged as unexpected and logged as
                // an error, instead of the exception that other hook-execution plans hit.
                Log.Error(
                    "[SCENE_DIRECTOR_RENDER_SEGMENT_UNRESOLVED] Start={Start:F3}s End={End:F3}s DefaultEffect={Effect} Action=NoNearestCarrierRepair",
                    safeStart,
                    safeEnd,
                    NormalizeSceneDirectorNeutralFallback(plan?.DefaultMotionEffectId));
                return new ResolvedVideoStoryEffect
                {
                    EffectId = NormalizeSceneDirectorNeutralFallback(plan?.DefaultMotionEffectId),
                    EffectParams = null,
                    EffectStackPayloadJson = null,
                    ResolvedSegment = null,
                    StructureCarrier = null,
                    UsedUnexpectedDefaultFallback = true,
                    SelectedOwnerClass = "SceneDirectorUnresolvedSegment"
                };
            }

            throw new InvalidOperationException(
                $"[HOOK_EXECUTION_SEGMENT_MISSING] No winning HookExecution segment was found for {safeStart:0.000}->{safeEnd:0.000}s.");
        }

        // The final default uses the neutral motion effect, keeps any carrier found, and is
        // flagged as unexpected only when the scene director owns the instance.
        return new ResolvedVideoStoryEffect
        {
            EffectId = NormalizeSceneDirectorNeutralFallback(plan?.DefaultMotionEffectId),
            EffectParams = null,
            EffectStackPayloadJson = null,
            ResolvedSegment = null,
            StructureCarrier = structureCarrier,
            SelectedOwnerClass = sceneDirectorOwner ? "SceneDirectorDefaultFallback" : "CompatibilityFallback",
            UsedUnexpectedDefaultFallback = sceneDirectorOwner
        };
    }

    /// <summary>
    /// Turns a chosen segment into a resolved effect for one instance. The segment is first
    /// sanitized for the instance, and the original is kept if sanitizing returns null. A blank
    /// effect id becomes the neutral default motion effect. The fallback effect counts as a
    /// scene-director one when ownerClass starts with "SceneDirector". Parameters are made local to
    /// the instance window, and a stack payload is encoded only when
    /// ShouldEncodeSceneDirectorStackPayload allows it.
    /// </summary>
    private static ResolvedVideoStoryEffect BuildSegmentResolution(
        VideoStoryEffectPlan? plan,
        VideoStoryEffectSegment segment,
        VideoStoryEffectSegment? structureCarrier,
        double instanceStartSeconds,
        double instanceDurationSeconds,
        string ownerClass,
        bool usedStructureFallback,
        bool usedUnexpectedDefaultFallback)
    {
        var sanitizedSegment = SceneDirectorTransitionCleanCorridorRuntime.SanitizeForInstance(
            plan,
            segment,
            instanceStartSeconds,
            instanceDurationSeconds,
            out var cleanCorridorReport) ?? segment;
        var effectId = NormalizeVideoStoryImageSafeEffectId(
            string.IsNullOrWhiteSpace(sanitizedSegment.EffectId)
                ? NormalizeSceneDirectorNeutralFallback(plan?.DefaultMotionEffectId)
                : sanitizedSegment.EffectId,
            ResolveFallbackForSegment(plan, sanitizedSegment, ownerClass.StartsWith("SceneDirector", StringComparison.OrdinalIgnoreCase)));
        var effectParams = VideoStoryEffectPlanResolver.BuildLocalEffectParams(
            sanitizedSegment,
            instanceStartSeconds,
            instanceDurationSeconds);
        if (effectParams != null)
        {
            // Carrier data comes from the passed structure carrier, or else from the segment as it
            // was before sanitizing.
            StampStructureCarrierParams(effectParams, structureCarrier ?? segment);
            // The clean-corridor counters are recorded only when sanitizing changed something, and
            // only if local parameters were produced.
            if (cleanCorridorReport.Changed)
            {
                effectParams["sceneDirectorTransitionCleanCorridorRuntime"] = 1d;
                effectParams["sceneDirectorTransitionCleanCorridorRemovedLayers"] = cleanCorridorReport.RemovedLayers;
                effectParams["sceneDirectorTransitionCleanCorridorTrimmedLayers"] = cleanCorridorReport.TrimmedLayers;
                effectParams["sceneDirectorTransitionCleanCorridorViolations"] = cleanCorridorReport.ViolationsAfterTrim;
            }
        }

        string? effectStackPayloadJson = null;
        if (ShouldEncodeSceneDirectorStackPayload(sanitizedSegment))
            effectStackPayloadJson = VideoStoryEffectStackPayloadCodec.EncodeLocalSegment(sanitizedSegment, instanceStartSeconds, instanceDurationSeconds, effectId);

        return new ResolvedVideoStoryEffect
        {
            EffectId = effectId,
            EffectParams = effectParams,
            EffectStackPayloadJson = effectStackPayloadJson,
            ResolvedSegment = sanitizedSegment,
            StructureCarrier = structureCarrier,
            UsedStructureFallback = usedStructureFallback,
            UsedUnexpectedDefaultFallback = usedUnexpectedDefaultFallback,
            SelectedOwnerClass = ownerClass
        };
    }

    /// <summary>
    /// Picks the structure-only carrier that overlaps the interval most, breaking ties by longer
    /// duration and then by earlier start. Example: for the interval 1–3, a carrier at 0–2 (1 s
    /// overlap) beats one at 2.5–6 (0.5 s overlap).
    /// </summary>
    private static VideoStoryEffectSegment? ResolveActiveStructureCarrierForInstance(
        VideoStoryEffectPlan? plan,
        double instanceStartSeconds,
        double instanceEndSeconds)
    {
        if (plan == null || plan.Segments.Count == 0)
            return null;

        return plan.Segments
            .Where(s => s != null)
            .Where(VideoStoryEffectPlanResolver.IsStructureOnlyCarrier)
            .Where(s => s.Overlaps(instanceStartSeconds, instanceEndSeconds))
            .OrderByDescending(s => ResolveOverlapSeconds(s, instanceStartSeconds, instanceEndSeconds))
            .ThenByDescending(s => s.DurationSeconds)
            .ThenBy(s => s.StartSeconds)
            .FirstOrDefault();
    }

    /// <summary>
    /// A segment that is not a structure-only carrier always gets a payload, and a null segment
    /// never does.
    /// </summary>
    private static bool ShouldEncodeSceneDirectorStackPayload(VideoStoryEffectSegment? segment)
    {
        if (segment == null)
            return false;
        if (!VideoStoryEffectPlanResolver.IsStructureOnlyCarrier(segment))
            return true;

        // A carrier may become a stack payload only when it still exposes real visual layers.
        return HasSceneDirectorVisualLayers(segment);
    }

    /// <summary>
    /// A layer counts as visual when its parameters hold sceneDirectorVisualOwner at 1 or more. A
    /// missing or empty layer list gives false.
    /// </summary>
    private static bool HasSceneDirectorVisualLayers(VideoStoryEffectSegment? segment)
    {
        if (segment?.EffectLayers == null || segment.EffectLayers.Count == 0)
            return false;

        return segment.EffectLayers.Any(layer =>
            layer?.EffectParams != null
            && layer.EffectParams.TryGetValue("sceneDirectorVisualOwner", out var owner)
            && owner >= 1d);
    }

    /// <summary>
    /// Writes the carrier's time span, hashes of its phase keys, its layer count and a visual-layer
    /// flag into the effect parameters. A blank phase key is stored as 0. string.GetHashCode is
    /// randomized per process on .NET, so these hash values match only within one run.
    /// </summary>
    private static void StampStructureCarrierParams(
        Dictionary<string, double>? values,
        VideoStoryEffectSegment? carrier)
    {
        if (values == null || carrier == null)
            return;

        values["sceneDirectorCarrierStartSec"] = carrier.StartSeconds;
        values["sceneDirectorCarrierEndSec"] = carrier.EndSeconds;
        values["sceneDirectorCarrierPrimaryHash"] = string.IsNullOrWhiteSpace(carrier.PrimaryPhaseKey)
            ? 0d
            : carrier.PrimaryPhaseKey.GetHashCode(StringComparison.OrdinalIgnoreCase);
        values["sceneDirectorCarrierSecondaryHash"] = string.IsNullOrWhiteSpace(carrier.SecondaryPhaseKey)
            ? 0d
            : carrier.SecondaryPhaseKey.GetHashCode(StringComparison.OrdinalIgnoreCase);
        values["sceneDirectorCarrierPhaseHash"] = carrier.Phase.ToString().GetHashCode(StringComparison.OrdinalIgnoreCase);
        values["sceneDirectorStructureCarrierLayerCount"] = carrier.EffectLayers?.Count ?? 0;
        values["sceneDirectorStructureCarrierHasVisualLayers"] = HasSceneDirectorVisualLayers(carrier) ? 1d : 0d;
    }

    /// <summary>
    /// Returns the length of the intersection, or 0 when the ranges do not meet. Example: a segment
    /// at 2–5 against the interval 4–8 gives 1.
    /// </summary>
    private static double ResolveOverlapSeconds(VideoStoryEffectSegment segment, double intervalStart, double intervalEnd)
    {
        var start = Math.Max(intervalStart, segment.StartSeconds);
        var end = Math.Min(intervalEnd, segment.EndSeconds);
        return Math.Max(0d, end - start);
    }
    /// <summary>
    /// Returns how much of the active unit remains after cursorSec. The unit's start is the sum of
    /// the durations of the renderable units before it, with durations of 1 ms or less counted as
    /// zero. Example: units of 2 s and 3 s with the second active and the cursor at 3.5 give an end
    /// of 5 and 1.5 s remaining.
    /// </summary>
    internal static double ResolveCurrentAdaptiveUnitRenderableDurationForHeadOverlay(
        IReadOnlyList<StoryMediaUnit> adaptiveVideoUnits,
        StoryMediaUnit activeUnit,
        double cursorSec)
    {
        if (adaptiveVideoUnits == null || adaptiveVideoUnits.Count == 0)
            return Math.Max(0d, activeUnit.ResolvedDurationSeconds);

        double elapsedBeforeActiveUnit = 0d;
        foreach (var unit in adaptiveVideoUnits)
        {
            if (unit == null || !unit.IsRenderable)
                continue;

            var unitDuration = unit.ResolvedDurationSeconds > 1e-3 ? unit.ResolvedDurationSeconds : 0d;
            var unitEnd = elapsedBeforeActiveUnit + unitDuration;
            // The active unit is matched by reference, so an equal but different instance is not
            // found and the loop ends in the full-duration fallback.
            if (ReferenceEquals(unit, activeUnit))
            {
                if (unitDuration <= 1e-3)
                    return 0d;

                var remaining = unitEnd - cursorSec;
                // A cursor at or past the unit's end, within 1 ms, gives 0 rather than a negative
                // value.
                return remaining > 1e-3 ? remaining : 0d;
            }

            elapsedBeforeActiveUnit = unitEnd;
        }

        return Math.Max(0d, activeUnit.ResolvedDurationSeconds);
    }
}
