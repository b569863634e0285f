/*
 * Picks, for each step of a video-story build, the active image slide or video clip, a slide
 * identifier and a duration, and attaches narration to one slide. Structure-only carrier segments
 * in the effect plan steer image choice: the carrier covering the cursor is used first, otherwise
 * the final carrier is stretched across the timeline tail, and a carrier becomes an image index
 * through its boundary start order parameter or its phase key, clamped to the slide list.
 * ResolveVideoStoryIterationSources moves state.BeatImageBoundaryIndex forward, writes
 * state.ClipIndex and then asks ResolveIterationDuration for the slot length. Narration goes only
 * to slides handled while state.NarrationAssigned is still false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Serilog;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.App.RenderEngineV2.VideoStory;

namespace RalmeDor.App.RenderEngineV2
{
    public partial class AppRenderEngineConnector
    {
        /// <summary>
        /// Resolves one Scene Director structure carrier image overlay for the current visual cursor.
        /// </summary>
        private static bool TryResolveSceneDirectorCurrentStructureImagePath(
            VideoStoryBuildContext context,
            double cursorSec,
            out string imagePath,
            out string routingSource,
            out VideoStoryEffectSegment carrier)
        {
            // Outputs are reset before any early return, so a false result means an empty path.
            // The carrier and routing source stay set when a carrier was found but its image could
            // not be used.
            imagePath = string.Empty;
            routingSource = "Unresolved";
            carrier = null;

            // Without an effect plan or at least one image slide there is nothing to route.
            if (context?.EffectPlan == null || context.ValidImageSlides == null || context.ValidImageSlides.Count == 0)
            {
                return false;
            }

            carrier = ResolveCurrentStructureCarrierForImageRouting(context.EffectPlan, cursorSec);
            routingSource = carrier == null ? "Unresolved" : "CurrentStructureCarrier";

            // The tail extension is tried only when no carrier covers the cursor, so a live
            // carrier always wins over the final one.
            if (carrier == null &&
                TryResolveTailStructureCarrierForImageRouting(
                    context.EffectPlan,
                    cursorSec,
                    context.MasterTimelineSeconds,
                    out VideoStoryEffectSegment tailCarrier))
            {
                carrier = tailCarrier;
                routingSource = "SceneDirectorTailCarrierExtension";
            }

            if (carrier == null)
            {
                return false;
            }

            // A true result yields an index already clamped into the slide range. The range check
            // below adds a second guard.
            if (!TryResolveImageIndexFromSceneDirectorCarrier(
                    carrier,
                    context.ValidImageSlides.Count,
                    out int imageIndex))
            {
                return false;
            }

            if (imageIndex < 0 || imageIndex >= context.ValidImageSlides.Count)
            {
                return false;
            }

            ObdemexSlide slide = context.ValidImageSlides[imageIndex];
            // The slide must still exist on disk at resolve time. A missing file returns false
            // even though a carrier was matched.
            if (slide == null || string.IsNullOrWhiteSpace(slide.ImagePath) || !File.Exists(slide.ImagePath))
            {
                return false;
            }

            imagePath = slide.ImagePath;
            return true;
        }

        private static VideoStoryEffectSegment ResolveCurrentStructureCarrierForImageRouting(
            VideoStoryEffectPlan effectPlan,
            double cursorSec)
        {
            if (effectPlan == null)
            {
                return null;
            }

            // Negative cursors count as zero. The window is half-open and shifted 1 ms forward: a
            // carrier spanning 2.0–5.0 matches cursor 1.9995 (1.9995 + 0.001 ≥ 2.0) but not 4.9995
            // (5.0 is not > 5.0005). Among overlapping carriers the longest wins, and ties go to
            // the earliest start.
            double cursor = Math.Max(0d, cursorSec);
            return effectPlan.Segments
                .Where(x => x != null)
                .Where(IsStructureOnlyCarrierSegment)
                .Where(x => x.StartSeconds <= cursor + 0.001 && x.EndSeconds > cursor + 0.001)
                .OrderByDescending(x => x.EndSeconds - x.StartSeconds)
                .ThenBy(x => x.StartSeconds)
                .FirstOrDefault();
        }

        /// <summary>
        /// Extends the final Scene Director structure carrier through current/master tail.
        /// This does not alter durations, transitions, subtitles, effects, or boundaries.
        /// It only prevents the last image/video context from being re-decided per tail visual.
        /// </summary>
        private static bool TryResolveTailStructureCarrierForImageRouting(
            VideoStoryEffectPlan effectPlan,
            double cursorSec,
            double masterTimelineSeconds,
            out VideoStoryEffectSegment carrier)
        {
            carrier = null;
            if (effectPlan == null)
            {
                return false;
            }

            // Negative cursors count as zero, the same as in the current-carrier lookup.
            double cursor = Math.Max(0d, cursorSec);

            // The final carrier is the one ending latest. A tie is broken by the latest start.
            VideoStoryEffectSegment finalCarrier = effectPlan.Segments
                .Where(x => x != null)
                .Where(IsStructureOnlyCarrierSegment)
                .OrderByDescending(x => x.EndSeconds)
                .ThenByDescending(x => x.StartSeconds)
                .FirstOrDefault();

            if (finalCarrier == null)
            {
                return false;
            }

            // The extension starts only once the cursor is within 1 ms of the final carrier's end.
            // Before that point, the current-carrier lookup is the path that applies.
            if (cursor < finalCarrier.EndSeconds - 0.001)
            {
                return false;
            }

            // The master timeline length bounds the tail when it is finite and above 1 ms.
            // Otherwise the later of the final carrier's end and the plan's total duration is
            // used.
            double upperBound = (masterTimelineSeconds > 0.001 &&
                                 !double.IsNaN(masterTimelineSeconds) &&
                                 !double.IsInfinity(masterTimelineSeconds))
                ? masterTimelineSeconds
                : Math.Max(finalCarrier.EndSeconds, effectPlan.TotalDurationSeconds);

            // With the final carrier ending at 10.0 and a 12.0 s master timeline, a cursor of 11.5
            // reuses the carrier, while 12.5 is past the bound and returns false.
            if (upperBound > 0.001 && cursor > upperBound + 0.001)
            {
                return false;
            }

            carrier = finalCarrier;
            return true;
        }

        /// <summary>
        /// Three decimals in invariant culture, so 1.5 becomes "1.500" whatever the machine locale.
        /// </summary>
        private static string FormatSecondsInvariant(double value)
        {
            return value.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static VideoStoryIterationSources ResolveVideoStoryIterationSources(
            VideoStoryBuildContext context,
            VideoStoryBuildState state)
        {
            // In timeline mode the clip/media is resolved by the master cursor, not the accumulated
            // iteration index, so a short image-backed video still supplies its SlideId, duration and
            // handoff keys to the visual timeline. Segmented-render mode keeps the loop-index selection.
            StoryMediaUnit activeMediaUnit = null;
            VideoStoryClipData clip = null;
            ObdemexSlide imgSlide = null;
            if (!context.UseImageSources)
            {
                // Segmented mode indexes the media units directly by the loop counter. Timeline
                // mode searches by the master cursor and reports the matched unit's position.
                int resolvedMediaIndex = state.ClipIndex;
                activeMediaUnit = context.TimelineBuildMode
                    ? ResolveVideoMediaUnitAtCursor(context.AdaptiveVideoUnits, state.CursorSec, out resolvedMediaIndex)
                    : context.AdaptiveVideoUnits[state.ClipIndex];

                // The unit's own ClipIndex is preferred, so unit and clip lists may be ordered
                // differently. An out-of-range index leaves clip null.
                int clipLookupIndex = activeMediaUnit?.ClipIndex ?? resolvedMediaIndex;
                if (clipLookupIndex >= 0 && clipLookupIndex < context.ValidClips.Count)
                {
                    clip = context.ValidClips[clipLookupIndex];
                }
            }
            else
            {
                // Resolve active image slide constraints (timeline-mode: index driven by the scene boundary)
                int imgSlideIndexForIteration = state.ClipIndex;
                if (context.TimelineBuildMode)
                {
                    if (context.BeatImageBoundaries != null && context.BeatImageBoundaries.Count > 1)
                    {
                        // Steps past every boundary at or before the cursor, with 0.5 ms
                        // tolerance. The index only moves forward, so the shared state must see
                        // cursors in rising order. Boundaries [0, 3, 6] with cursor 3.0 move the
                        // index to 1.
                        while (state.BeatImageBoundaryIndex < context.BeatImageBoundaries.Count - 1 &&
                               context.BeatImageBoundaries[state.BeatImageBoundaryIndex + 1] <= state.CursorSec + 0.0005)
                        {
                            state.BeatImageBoundaryIndex++;
                        }

                        // A Scene Director carrier at the cursor may replace the boundary index.
                        // When no override applies, the boundary index comes back unchanged.
                        imgSlideIndexForIteration = ResolveSceneDirectorImageIndexForTimelineBuild(
                            context,
                            state,
                            state.BeatImageBoundaryIndex);
                    }
                    else
                    {
                        // With one or no boundary there is no step to take, so fallback index 0 is
                        // offered to the Scene Director resolution.
                        imgSlideIndexForIteration = ResolveSceneDirectorImageIndexForTimelineBuild(context, state, 0);
                    }
                }

                // The chosen index is clamped into the slide list before use.
                if (imgSlideIndexForIteration < 0)
                {
                    imgSlideIndexForIteration = 0;
                }

                if (imgSlideIndexForIteration >= context.ValidImageSlides.Count)
                {
                    imgSlideIndexForIteration = context.ValidImageSlides.Count - 1;
                }

                // Writing the index back means the slide identifier below and the next iteration
                // both see the resolved image, not the loop counter.
                state.ClipIndex = imgSlideIndexForIteration;

                imgSlide = context.ValidImageSlides[imgSlideIndexForIteration];
                // An unusable image stops the whole build with a tagged exception rather than
                // skipping the slide.
                if (imgSlide == null || string.IsNullOrWhiteSpace(imgSlide.ImagePath) || !File.Exists(imgSlide.ImagePath))
                {
                    throw new InvalidOperationException($"[VS_BUILD_IMAGE_SLIDE_INVALID] Invalid image slide encountered. Fix=Verify slide ImagePath exists.");
                }
            }

            // Timeline ids add the cursor in whole milliseconds, truncated, so one image reused at
            // several cursors gets distinct ids. ClipIndex 2 at 1.5 s gives "VS-IMG-2-T1500".
            string slideId = context.TimelineBuildMode
                ? (context.UseImageSources
                    ? $"VS-IMG-{state.ClipIndex}-T{(int)(state.CursorSec * 1000)}"
                    : $"VS-CLIP-{state.ClipIndex}-T{(int)(state.CursorSec * 1000)}")
                : (context.UseImageSources
                    ? $"VS-IMG-{state.ClipIndex}"
                    : $"VS-CLIP-{state.ClipIndex}");

            // This call may move state.BeatImageBoundaryIndex again, so it must follow the index
            // resolution above.
            double durationEstimate = ResolveIterationDuration(
                context, state, activeMediaUnit, clip, imgSlide);

            return new VideoStoryIterationSources
            {
                ActiveMediaUnit = activeMediaUnit,
                Clip = clip,
                ImageSlide = imgSlide,
                SlideId = slideId,
                DurationSeconds = durationEstimate
            };
        }

        /// <summary>
        /// Resolves the classified video media unit (its SlideId, duration and handoff keys) active at
        /// the master <paramref name="cursorSec"/>. Returns the interval containing the cursor, or the
        /// last video unit when the cursor sits past all renderable units. Returns null when the project
        /// has no video units.
        /// </summary>
        private static StoryMediaUnit ResolveVideoMediaUnitAtCursor(
            IReadOnlyList<StoryMediaUnit> adaptiveVideoUnits,
            double cursorSec,
            out int unitIndex)
        {
            // Zero is reported when the list is null or empty.
            unitIndex = 0;
            if (adaptiveVideoUnits == null || adaptiveVideoUnits.Count == 0)
            {
                return null;
            }

            double cursor = Math.Max(0d, cursorSec);
            // Renderable units are laid end to end from zero. Null and non-renderable units take
            // no time.
            double t = 0d;
            for (int i = 0; i < adaptiveVideoUnits.Count; i++)
            {
                StoryMediaUnit unit = adaptiveVideoUnits[i];
                if (unit == null || !unit.IsRenderable)
                {
                    continue;
                }

                // The resolved duration is preferred over the source duration, and every unit gets
                // at least 1 ms so that t always advances.
                double dur = unit.ResolvedDurationSeconds > 0.001 ? unit.ResolvedDurationSeconds : unit.SourceDurationSeconds;
                if (dur <= 0.001)
                {
                    dur = 0.001;
                }

                double start = t;
                double end = t + dur;
                // Intervals are shifted 0.5 ms early. With units of 2.0 s and 3.0 s, cursor 2.4
                // falls in the second unit (2.0–5.0) and reports its list position.
                if (cursor >= start - 0.0005 && cursor < end - 0.0005)
                {
                    unitIndex = i;
                    return unit;
                }

                t = end;
            }

            // Cursor is past the last video unit: the last video unit carries the tail timing.
            unitIndex = Math.Max(0, adaptiveVideoUnits.Count - 1);
            return adaptiveVideoUnits[unitIndex];
        }

        private static int ResolveSceneDirectorImageIndexForTimelineBuild(
            VideoStoryBuildContext context,
            VideoStoryBuildState state,
            int boundaryIndexFallback)
        {
            // Without an active Scene Director override on image sources, the fallback goes back
            // unclamped. The caller clamps it.
            if (context == null || !context.SceneDirectorVisualOverrideActiveForBuild || !context.UseImageSources)
            {
                return boundaryIndexFallback;
            }

            int imageCount = context.ValidImageSlides?.Count ?? 0;
            if (imageCount <= 0)
            {
                return 0;
            }

            VideoStoryEffectPlan plan = context.EffectPlan;
            // With no segments the boundary index is used, clamped to the image count.
            if (plan == null || plan.Segments.Count == 0)
            {
                return ClampSceneDirectorImageIndex(boundaryIndexFallback, imageCount);
            }

            double cursor = Math.Max(0d, state.CursorSec);
            // Unlike the half-open routing lookup, this window tolerates 1 ms at both ends, so a
            // carrier ending exactly at the cursor still matches. A carrier spanning 2.0–5.0
            // matches cursor 5.0005, and the longer carrier wins where two meet.
            VideoStoryEffectSegment carrier = plan.Segments
                .Where(x => x != null)
                .Where(IsStructureOnlyCarrierSegment)
                .Where(x => x.StartSeconds <= cursor + 0.001 && x.EndSeconds >= cursor - 0.001)
                .OrderByDescending(x => x.EndSeconds - x.StartSeconds)
                .ThenBy(x => x.StartSeconds)
                .FirstOrDefault();

            // A matched carrier's index wins. Otherwise the boundary index is clamped and used.
            if (TryResolveImageIndexFromSceneDirectorCarrier(carrier, imageCount, out int imageIndex))
            {
                return imageIndex;
            }

            return ClampSceneDirectorImageIndex(boundaryIndexFallback, imageCount);
        }

        private static bool TryResolveImageIndexFromSceneDirectorCarrier(
            VideoStoryEffectSegment carrier,
            int imageCount,
            out int imageIndex)
        {
            imageIndex = 0;
            if (carrier == null || imageCount <= 0)
            {
                return false;
            }

            // The numeric boundary start order takes precedence over the phase key. It is rounded
            // half away from zero and then clamped: 1.5 gives 2, and 7 with five images gives 4.
            if (carrier.EffectParams != null &&
                carrier.EffectParams.TryGetValue("sceneDirectorBoundaryStartOrder", out double boundaryStartOrder) &&
                !double.IsNaN(boundaryStartOrder) &&
                !double.IsInfinity(boundaryStartOrder))
            {
                imageIndex = ClampSceneDirectorImageIndex((int)Math.Round(boundaryStartOrder, MidpointRounding.AwayFromZero), imageCount);
                return true;
            }

            // Without a usable start order, the phase key decides, and a null or empty key returns
            // false.
            return TryResolveImageIndexFromSceneDirectorPhaseKey(carrier.PrimaryPhaseKey, imageCount, out imageIndex);
        }

        private static bool TryResolveImageIndexFromSceneDirectorPhaseKey(
            string phaseKey,
            int imageCount,
            out int imageIndex)
        {
            imageIndex = 0;
            if (imageCount <= 0 || string.IsNullOrWhiteSpace(phaseKey))
            {
                return false;
            }

            // Accepted keys, ignoring surrounding whitespace and case, are "Node:<n>", "Start",
            // "Mid"/"Middle" and "End". Anything else, or a Node suffix that is not an integer,
            // returns false.
            string trimmed = phaseKey.Trim();
            const string nodePrefix = "Node:";
            if (trimmed.StartsWith(nodePrefix, StringComparison.OrdinalIgnoreCase))
            {
                if (!int.TryParse(trimmed.Substring(nodePrefix.Length), out int nodeIndex))
                {
                    return false;
                }

                // The node number is clamped, so "Node:9" with four images selects index 3.
                imageIndex = ClampSceneDirectorImageIndex(nodeIndex, imageCount);
                return true;
            }

            if (string.Equals(trimmed, "Start", StringComparison.OrdinalIgnoreCase))
            {
                imageIndex = 0;
                return true;
            }

            if (string.Equals(trimmed, "Mid", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, "Middle", StringComparison.OrdinalIgnoreCase))
            {
                // Mid picks the second image when there are at least two and the only image when
                // there is one: counts 1, 2 and 5 give 0, 1 and 1.
                imageIndex = imageCount <= 2 ? (imageCount - 1) : 1;
                return true;
            }

            if (string.Equals(trimmed, "End", StringComparison.OrdinalIgnoreCase))
            {
                imageIndex = imageCount - 1;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Restricts index to 0..imageCount-1, and returns 0 when there are no images.
        /// </summary>
        private static int ClampSceneDirectorImageIndex(int index, int imageCount)
        {
            if (imageCount <= 0)
            {
                return 0;
            }

            if (index < 0)
            {
                return 0;
            }

            if (index >= imageCount)
            {
                return imageCount - 1;
            }

            return index;
        }

        private static double ResolveIterationDuration(
            VideoStoryBuildContext context,
            VideoStoryBuildState state,
            StoryMediaUnit activeMediaUnit,
            VideoStoryClipData clip,
            ObdemexSlide imgSlide)
        {
            // Three seconds is kept whenever no branch below finds a positive duration.
            double durationEstimate = 3.0; // default fallback

            // Scene boundaries drive image timing here. The slide lasts until the next boundary,
            // at least 1 ms. For example, a cursor at 4.2 with the next boundary at 6.0 gives 1.8.
            // On the last boundary the 3 s default remains, capped by the master time left.
            if (context.TimelineBuildMode && context.UseImageSources && context.BeatImageBoundaries != null && context.BeatImageBoundaries.Count > 1)
            {
                // This repeats the forward advance. When reached from
                // ResolveVideoStoryIterationSources with the same cursor, the index is already
                // current and the loop takes no step.
                while (state.BeatImageBoundaryIndex < context.BeatImageBoundaries.Count - 1 &&
                        context.BeatImageBoundaries[state.BeatImageBoundaryIndex + 1] <= state.CursorSec + 0.0005)
                {
                    state.BeatImageBoundaryIndex++;
                }

                if (state.BeatImageBoundaryIndex < context.BeatImageBoundaries.Count - 1)
                {
                    durationEstimate = Math.Max(0.001, context.BeatImageBoundaries[state.BeatImageBoundaryIndex + 1] - state.CursorSec);
                }
                else
                {
                    // A cursor past the master end makes the tail negative, which the 1 ms floor
                    // then replaces. Master 20.0 with cursor 18.5 gives 1.5.
                    double remainingTail = context.MasterTimelineSeconds - state.CursorSec;
                    if (remainingTail < durationEstimate)
                    {
                        durationEstimate = Math.Max(0.001, remainingTail);
                    }
                }
            }
            else
            {
                if (!context.UseImageSources)
                {
                    // For Scene Director video in timeline mode, the slot runs to the next
                    // effect-segment edge within the unit's remaining source window. With no
                    // window it falls back to the unit's resolved duration, else the default.
                    if (context.TimelineBuildMode && context.SceneDirectorVisualOverrideActiveForBuild && activeMediaUnit != null)
                    {
                        double availableSourceWindow = ResolveVideoMediaSourceWindowSeconds(
                            context.AdaptiveVideoUnits,
                            activeMediaUnit,
                            state.CursorSec);

                        if (availableSourceWindow > 0.001)
                        {
                            durationEstimate = ResolveNextSceneDirectorVideoBoundaryDuration(
                                context,
                                state.CursorSec,
                                availableSourceWindow);
                        }
                        else if (activeMediaUnit.ResolvedDurationSeconds > 0.001)
                        {
                            durationEstimate = activeMediaUnit.ResolvedDurationSeconds;
                        }
                    }
                    else if (activeMediaUnit != null && activeMediaUnit.ResolvedDurationSeconds > 0.001)
                    {
                        // A classified video media unit supplies its own effective duration, so a short
                        // video keeps its real slot length instead of inheriting a fixed image duration.
                        durationEstimate = activeMediaUnit.ResolvedDurationSeconds;
                    }
                    else if (clip != null)
                    {
                        // A clip without a positive target duration gets the 3 s default.
                        durationEstimate = clip.TargetDurationSeconds > 0 ? clip.TargetDurationSeconds : 3.0;
                    }
                }
                else
                {
                    // An image slide's own duration is used only when above 1 ms.
                    if (imgSlide != null && imgSlide.DurationSeconds > 0.001)
                    {
                        durationEstimate = imgSlide.DurationSeconds;
                    }
                }

                // Timeline mode caps the slot at the master time left: master 30.0, cursor 28.0
                // and estimate 5.0 give 2.0, with 1 ms as the floor.
                if (context.TimelineBuildMode)
                {
                    double remaining = context.MasterTimelineSeconds - state.CursorSec;
                    if (remaining < durationEstimate)
                    {
                        durationEstimate = Math.Max(0.001, remaining);
                    }
                }
            }

            return durationEstimate;
        }

        /// <summary>
        /// Returns the distance to the nearest segment start or end that lies more than 1 ms after
        /// the cursor and more than 1 ms before the cap. Cursor 4.0 and cap 3.0 put the end at 7.0.
        /// A segment spanning 3.0–5.5 lowers it to 5.5, and a segment starting at 6.0 is then
        /// ignored, giving 1.5. An empty plan returns the cap, at least 1 ms.
        /// </summary>
        private static double ResolveNextSceneDirectorVideoBoundaryDuration(
            VideoStoryBuildContext context,
            double cursorSec,
            double maxDurationSeconds)
        {
            if (context?.EffectPlan?.Segments == null || context.EffectPlan.Segments.Count == 0)
            {
                return Math.Max(0.001, maxDurationSeconds);
            }

            double cursor = Math.Max(0d, cursorSec);
            double maxEnd = cursor + Math.Max(0.001, maxDurationSeconds);
            double candidateEnd = maxEnd;

            foreach (VideoStoryEffectSegment segment in context.EffectPlan.Segments)
            {
                if (segment == null)
                {
                    continue;
                }

                if (segment.StartSeconds > cursor + 0.001 && segment.StartSeconds < candidateEnd - 0.001)
                {
                    candidateEnd = segment.StartSeconds;
                }

                if (segment.EndSeconds > cursor + 0.001 && segment.EndSeconds < candidateEnd - 0.001)
                {
                    candidateEnd = segment.EndSeconds;
                }
            }

            return Math.Max(0.001, candidateEnd - cursor);
        }

        private static void ApplyNarrationToVideoStorySlide(
            VideoStoryBuildContext context,
            VideoStoryBuildState state,
            SlideRenderInfo info)
        {
            // Custom narration audio counts only when enabled, its path is non-blank and the file
            // exists at this moment.
            string customAudio = context.RenderVs.Audio?.UseCustomNarrationAudio == true &&
                                 !string.IsNullOrWhiteSpace(context.RenderVs.Audio?.CustomNarrationAudioPath) &&
                                 File.Exists(context.RenderVs.Audio.CustomNarrationAudioPath)
                ? context.RenderVs.Audio.CustomNarrationAudioPath
                : null;

            bool hasText = !string.IsNullOrWhiteSpace(context.NarrationText);
            bool hasCustomAudio = !string.IsNullOrWhiteSpace(customAudio);

            // Narration goes to the first slide that reaches here while NarrationAssigned is
            // false. Later slides fall through to the clearing at the end.
            if (!state.NarrationAssigned && (hasText || hasCustomAudio))
            {
                string presetKey = context.RenderVs.Audio?.NarrationPresetKey ?? string.Empty;
                // The preset is logged and resolved before the branch, so this happens even on the
                // custom-audio path, where the override goes unused.
                RalmeDor.Core.Services.TTS.StoryVoicePresetRegistry.LogPresetSelection(
                    context.Card.Id.ToString(),
                    presetKey);
                var presetOverride = RalmeDor.Core.Services.TTS.StoryVoicePresetRegistry.ResolveOverrideOrNull(presetKey);
                // Directives are stripped from the narration text into separate display text, TTS
                // text and voice settings.
                var preprocessed = RalmeDor.Core.Services.TTS.StoryTtsDirectivePreprocessor.Preprocess(context.NarrationText ?? string.Empty);

                if (hasCustomAudio)
                {
                    // Custom audio keeps the preprocessed display and TTS texts, with blanks
                    // stored as null. It clears voice settings and points TtsAudioPath at the
                    // supplied file.
                    info.Text = string.IsNullOrWhiteSpace(preprocessed.DisplayText) ? null : preprocessed.DisplayText;
                    info.TtsInputTextOverride = string.IsNullOrWhiteSpace(preprocessed.TtsText) ? null : preprocessed.TtsText;
                    info.TtsVoiceSettingsOverride = null;
                    info.TtsAudioPath = customAudio;
                    state.NarrationAssigned = true;

                    Log.Information(
                        "[VS_TTS_MASTER_CUSTOM_AUDIO] Card={CardId} Slide={SlideId} Audio={Audio} Duration={Duration:F3}s DisplayLen={DisplayLen} TextPresent={TextPresent}",
                        context.Card.Id,
                        info.Id,
                        customAudio,
                        context.RenderVs.NarrationDurationSeconds,
                        preprocessed.DisplayText?.Length ?? 0,
                        hasText);
                    return;
                }

                // Without custom audio, the preset override is merged with in-text directives for
                // synthesis, and any audio path is cleared.
                info.Text = preprocessed.DisplayText;
                info.TtsInputTextOverride = preprocessed.TtsText;
                info.TtsVoiceSettingsOverride = RalmeDor.Core.Services.TTS.StoryVoicePresetRegistry.MergePresetWithDirectives(
                    presetOverride,
                    preprocessed.VoiceSettingsOverride,
                    preprocessed.EmotionDirectiveSpecified);
                info.TtsAudioPath = null;
                state.NarrationAssigned = true;

                Log.Information(
                    "[VS_TTS_MASTER_ASSIGNED] Card={CardId} Slide={SlideId} PresetKey={PresetKey} DisplayLen={DisplayLen} TtsLen={TtsLen}",
                    context.Card.Id,
                    info.Id,
                    presetKey,
                    preprocessed.DisplayText?.Length ?? 0,
                    preprocessed.TtsText?.Length ?? 0);
                Log.Debug(
                    "[VS_TTS_DIRECTIVES] Card={CardId} PauseCount={PauseCount} VoiceTags={VoiceTags} EmotionSpecified={EmotionSpecified}",
                    context.Card.Id,
                    preprocessed.PauseTokenCount,
                    preprocessed.VoiceDirectiveCount,
                    preprocessed.EmotionDirectiveSpecified);
                return;
            }

            // Slides after the assigned one, or builds with neither text nor custom audio, get all
            // four narration fields cleared.
            info.Text = null;
            info.TtsInputTextOverride = null;
            info.TtsVoiceSettingsOverride = null;
            info.TtsAudioPath = null;
        }
    }
}
