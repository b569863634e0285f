/*
 * Builds the ordered slide list for a video story render and resolves the per-clip effect
 * parameters those slides carry. BuildVideoStorySlides loops while ShouldContinueVideoStoryBuild
 * allows. Each pass resolves sources and an effect payload and creates a slide info. The pass then
 * either extends the previous image slide through TryMergeVideoStorySlide or narrates, appends and
 * records a new slide before advancing the shared VideoStoryBuildState. FinalizeVideoStorySlides
 * then checks narration count, rejects an empty result and trims the last slide in beat mode. The
 * static helpers turn clip timing and JSON into effect parameter dictionaries, add filmic contract
 * flags and route scene director ambient baked output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using RalmeDor.Core.Models;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.Enums;
using RalmeDor.Core.Obdemex.Services;
using RalmeDor.Core.Obdemex;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.App.RenderEngineV2.VideoStory;
using Serilog;

namespace RalmeDor.App.RenderEngineV2
{
    public partial class AppRenderEngineConnector
    {
        // ---------------------------------------------------------
        // HELPER: Safely parse the dynamic EffectParameterMap string
        // ---------------------------------------------------------
        private static Dictionary<string, double> TryBuildVideoStoryEffectParams(VideoStoryClipData clip, VideoStoryCardData story)
        {
            // A null clip yields null, the same value used for "no parameters". A null story is
            // swapped for an empty card so the Beat3StartSeconds and StoryEndSeconds reads below
            // cannot throw.
            if (clip == null) return null;
            story ??= new VideoStoryCardData();
            // Keys are case-insensitive, so a derived "startSec" and a JSON "StartSec" collapse
            // into one entry instead of coexisting.
            var dict = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            // Any failure while resolving the timing window is logged and swallowed, and the JSON
            // map below still runs on whatever dict already holds.
            try
            {
                HookPlan resolvedHookPlan =
                    RalmeDor.App.Features.Story.Integration.HookV2.HookAuthorityStateResolver
                        .ResolveAppliedAuthorityPlan(story, allowUpgrade: false);
                // Authority counts as active only when the plan is locked and carries an execution
                // plan. A null plan makes the null-conditional comparison false.
                bool hookAuthorityActive =
                    resolvedHookPlan?.HookAuthorityLocked == true &&
                    resolvedHookPlan.HookExecutionPlan != null;

                // Under active hook authority a Beat3Window clip gets no startSec or endSec at
                // all. The warning is the only effect, and the clip still falls through to JSON
                // parsing.
                if (hookAuthorityActive &&
                    clip.EffectTimingMode == VideoStoryEffectTimingMode.Beat3Window)
                {
                    Serilog.Log.Warning(
                        "[VS_FX_BEAT_WINDOW_BLOCKED] Clip={Clip} TimingMode={TimingMode} Fix=Do not derive clip windows from Beat3 when HookExecutionPlan is the active render owner.",
                        clip.DisplayName,
                        clip.EffectTimingMode);
                }
                else if (clip.EffectTimingMode == VideoStoryEffectTimingMode.Beat3Window)
                {
                    // A window is derived only when Beat3 is set and the story end is above 0.01
                    // s. Otherwise the missing-marker warning fires and no timing keys are added.
                    if (story.Beat3StartSeconds.HasValue && story.StoryEndSeconds > 0.01)
                    {
                        // The window opens 0.2 s after Beat3 and closes 0.3 s before the story
                        // end. For example, Beat3 10.0 and end 20.0 give a window of 10.2 to 19.7.
                        double start = story.Beat3StartSeconds.Value + 0.2;
                        double end = story.StoryEndSeconds - 0.3;
                        // Both ends are clamped into [0, StoryEndSeconds]. Beat3 19.9 with end
                        // 20.0 gives a start of 20.0 (clamped from 20.1) and an end of 19.7.
                        start = Math.Max(0.0, Math.Min(start, story.StoryEndSeconds));
                        end = Math.Max(0.0, Math.Min(end, story.StoryEndSeconds));

                        // The window must be longer than 0.02 s. The 20.0 to 19.7 case above fails
                        // this test, so only the invalid-window warning is logged and nothing is
                        // written.
                        if (end > start + 0.02)
                        {
                            dict["startSec"] = start;
                            dict["endSec"] = end;
                            Serilog.Log.Information(
                                "[VS_FX_BEAT3_WINDOW] Clip={Clip} Start={Start:F3}s End={End:F3}s Beat3={Beat3:F3}s EndStory={StoryEnd:F3}s",
                                clip.DisplayName,
                                start,
                                end,
                                story.Beat3StartSeconds.Value,
                                story.StoryEndSeconds);
                        }
                        else
                        {
                            Serilog.Log.Warning(
                                "[VS_FX_BEAT3_WINDOW_INVALID] Clip={Clip} Start={Start:F3}s End={End:F3}s Fix=Set Beat3 earlier or ensure StoryEnd is valid.",
                                clip.DisplayName,
                                start,
                                end);
                        }
                    }
                    else
                    {
                        Serilog.Log.Warning(
                            "[VS_FX_BEAT3_WINDOW_MISSING] Clip={Clip} Beat3={Beat3} StoryEnd={End:F3}s Fix=Open Beat Markers and set Beat3.",
                            clip.DisplayName,
                            story.Beat3StartSeconds.HasValue ? story.Beat3StartSeconds.Value.ToString("F3") : "<unset>",
                            story.StoryEndSeconds);
                    }
                }
                else
                {
                    // Seconds mode: use the existing numeric values.
                    if (clip.EffectStartSeconds > 0.0)
                    {
                        // Values of zero or below count as unset and leave the key absent, so a
                        // window meant to start at exactly 0 s is not written here.
                        dict["startSec"] = clip.EffectStartSeconds;
                    }

                    if (clip.EffectEndSeconds > 0.0)
                    {
                        dict["endSec"] = clip.EffectEndSeconds;
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[VS_FX_WINDOW_RESOLVE_FAIL] Clip={Clip} Fix=Check beat markers and timing mode.", clip.DisplayName);
            }

            // Existing clip-specific JSON still wins over generated defaults.
            if (string.IsNullOrWhiteSpace(clip.EffectParameterMap))
            {
                // With no JSON, an empty dictionary collapses to null so callers only need to test
                // for one "no params" value.
                return dict.Count == 0 ? null : dict;
            }

            try
            {
                // Malformed JSON throws into the catch below. The using declaration disposes the
                // document when the method returns.
                using var doc = JsonDocument.Parse(clip.EffectParameterMap);

                // An array or scalar root is ignored, and the timing keys gathered above are
                // returned unchanged.
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return dict.Count == 0 ? null : dict;
                }

                // Only numeric properties are copied, and they overwrite derived timing keys. For
                // example, {"startSec":1.5,"mode":"x"} replaces startSec with 1.5 and drops
                // "mode", because strings, booleans and nested objects are skipped.
                foreach (JsonProperty prop in doc.RootElement.EnumerateObject())
                {
                    if (prop.Value.ValueKind == JsonValueKind.Number &&
                        prop.Value.TryGetDouble(out double val))
                    {
                        dict[prop.Name] = val;
                    }
                }
            }
            catch (Exception ex)
            {
                // A parse failure leaves the timing-derived entries intact, and they are still
                // returned below.
                Serilog.Log.Warning(ex, "[VS_FX_PARAM_PARSE_FAIL] Could not parse EffectParameterMap JSON. Clip={Clip} Fix=Ensure JSON contains numeric values only.", clip.DisplayName);
            }

            return dict.Count == 0 ? null : dict;
        }

        /// <summary>
        /// Returns the input instance unchanged, possibly null, when there is no filmic contract or
        /// the plan source mentions SCENE_DIRECTOR. Otherwise it copies the input into a new
        /// case-insensitive dictionary and writes the filmic keys there. Booleans become 1.0 or
        /// 0.0, and confidence is clamped to [0, 1], so 1.4 becomes 1.0 and -0.2 becomes 0.0.
        /// </summary>
        private static Dictionary<string, double> MergeFilmicEffectParams(
            Dictionary<string, double> effectParams,
            RalmeDor.App.RenderEngineV2.VideoStory.VideoStoryEffectPlan effectPlan,
            RalmeDor.App.RenderEngineV2.VideoStory.VideoStoryEffectSegment activeSegment)
        {
            if (effectPlan == null || !effectPlan.FilmicContractAvailable)
            {
                return effectParams;
            }

            // This is a case-insensitive substring match, so any PlanSource containing
            // "scene_director" anywhere skips all filmic keys.
            if (!string.IsNullOrWhiteSpace(effectPlan.PlanSource) &&
                effectPlan.PlanSource.IndexOf("SCENE_DIRECTOR", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return effectParams;
            }

            // The copy leaves the caller's dictionary untouched, and a null input starts an empty
            // one, so the result is never null past this point.
            Dictionary<string, double> merged = effectParams == null
                ? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, double>(effectParams, StringComparer.OrdinalIgnoreCase);

            AddOrUpdateFilmicParam(merged, "filmicContractAvailable", 1.0);
            AddOrUpdateFilmicParam(merged, "filmicConfidence", Math.Clamp(effectPlan.FilmicConfidenceScore, 0.0, 1.0));
            AddOrUpdateFilmicParam(merged, "filmicProtectedZoneCount", effectPlan.FilmicProtectedZoneCount);
            AddOrUpdateFilmicParam(merged, "filmicLateRevealZoneCount", effectPlan.FilmicLateRevealZoneCount);
            AddOrUpdateFilmicParam(merged, "filmicPreferThresholdGuidance", effectPlan.FilmicPreferThresholdGuidance ? 1.0 : 0.0);
            AddOrUpdateFilmicParam(merged, "filmicPreferReflectionCrosscheck", effectPlan.FilmicPreferReflectionCrosscheck ? 1.0 : 0.0);

            // The late-reveal guard is written only while a segment is active and its phase is
            // neither Payoff nor OutroHold. With no active segment, neither this key nor the final
            // lock is added.
            if (effectPlan.FilmicProtectLateRevealFromHook &&
                activeSegment != null &&
                activeSegment.Phase != RalmeDor.App.RenderEngineV2.VideoStory.VideoStoryScenePhase.Payoff &&
                activeSegment.Phase != RalmeDor.App.RenderEngineV2.VideoStory.VideoStoryScenePhase.OutroHold)
            {
                AddOrUpdateFilmicParam(merged, "filmicLateRevealGuard", 1.0);
            }

            // The readable final lock applies only during Payoff, the phase the guard above leaves
            // out, so one segment can never receive both keys.
            if (effectPlan.FilmicRequireReadableFinalLock &&
                activeSegment != null &&
                activeSegment.Phase == RalmeDor.App.RenderEngineV2.VideoStory.VideoStoryScenePhase.Payoff)
            {
                AddOrUpdateFilmicParam(merged, "filmicReadableFinalLock", 1.0);
            }

            return merged;
        }

        /// <summary>
        /// Both outputs are reset first, so a false return never leaves stale values. The method
        /// succeeds only when the runtime flag is on, the active segment's metadata names a file
        /// that exists on disk, and the segment is marked as using baked output with "true" in any
        /// case.
        /// </summary>
        private static bool TryResolveSceneDirectorAmbientBakedSource(
            VideoStoryEffectPayload payload,
            double cursorSeconds,
            out string bakedPath,
            out double bakedOffsetSeconds)
        {
            bakedPath = string.Empty;
            bakedOffsetSeconds = 0.0;
            if (!RalmeDor.Core.RenderEngineV2.Gpu.SceneDirectorAmbientRuntimeFlags.EnableAmbientFinalBakedSourceRouting)
            {
                return false;
            }

            // A null payload, segment or metadata map all lead to a null meta and a false return.
            Dictionary<string, string> meta = payload?.ActiveSegment?.StringMetadata;
            if (meta == null ||
                !meta.TryGetValue("SceneDirectorAmbientBakedOutputPath", out string candidate) ||
                string.IsNullOrWhiteSpace(candidate) ||
                !File.Exists(candidate))
            {
                return false;
            }

            if (!meta.TryGetValue("SceneDirectorAmbientSegmentUsesBakedOutput", out string uses) ||
                !uses.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The offset is the cursor minus the segment start, floored at 0. A cursor of 12.5
            // with a start of 10.0 gives 2.5, and a cursor before the start gives 0. A missing
            // start reads as 0, so the offset equals the cursor.
            double segStart = ReadSeconds(meta, "SceneDirectorAmbientSegmentStartSeconds");
            bakedPath = candidate;
            bakedOffsetSeconds = Math.Max(0.0, cursorSeconds - segStart);
            Log.Information(
                "[SD_AMBIENT_FINAL_USED_BAKED_SEGMENT] Segment={SegmentId} Source={Source} Cursor={Cursor:F3}s Offset={Offset:F3}s Effect={EffectId} Owner=SceneDirector Render=Executor",
                payload?.ActiveSegment?.Id ?? "<none>",
                bakedPath,
                cursorSeconds,
                bakedOffsetSeconds,
                payload?.ActiveSegment?.EffectId ?? payload?.EffectId ?? "<none>");
            return true;
        }

        /// <summary>
        /// Parses with the invariant culture and float styles, so "2.5" reads the same on any
        /// machine locale. A missing or unparseable value returns 0, and a negative value is
        /// floored to 0.
        /// </summary>
        private static double ReadSeconds(Dictionary<string, string> meta, string key)
        {
            if (!meta.TryGetValue(key, out string value) ||
                !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
            {
                return 0.0;
            }

            return Math.Max(0.0, parsed);
        }

        // =============================================================
        // VIDEO STORY BUILD
        // =============================================================
        private void BuildVideoStorySlides(VideoStoryBuildContext context)
        {
            // A new state object is created per call, so the cursor, clip index, loop counter and
            // merge memory never carry over between builds.
            VideoStoryBuildState state = new VideoStoryBuildState();

            // The override flag is computed once before the loop and stored on the context, where
            // the boundary build below and later per-iteration steps can read it.
            context.SceneDirectorVisualOverrideActiveForBuild =
                IsSceneDirectorVisualOverridePlan(context.RenderVs, context.EffectPlan, context.TimelineBuildMode);

            if (context.TimelineBuildMode && context.UseImageSources && context.EffectPlan != null)
            {
                // Beat image boundaries are rebuilt only in timeline mode with image sources and a
                // plan. In any other mode the existing context value is left as it is.
                context.BeatImageBoundaries =
                    BuildBeatImageBoundariesForVideoStoryBuild(
                        context.EffectPlan,
                        context.MasterTimelineSeconds,
                        context.SceneDirectorVisualOverrideActiveForBuild);
            }

            while (ShouldContinueVideoStoryBuild(context, state))
            {
                VideoStoryIterationSources sources = ResolveVideoStoryIterationSources(context, state);
                VideoStoryEffectPayload payload = ResolveVideoStoryEffectPayload(context, state, sources);

                SlideRenderInfo info = CreateVideoStorySlideInfo(context, state, sources, payload);

                // On a merge, TryMergeVideoStorySlide has already advanced the state, so this
                // branch must not advance again. A new slide is recorded as the merge target after
                // it is added, so the next pass compares against it.
                if (!TryMergeVideoStorySlide(context, state, info, payload, sources.DurationSeconds))
                {
                    ApplyNarrationToVideoStorySlide(context, state, info);
                    context.Slides.Add(info);
                    UpdateVideoStoryMergeState(state, info, payload);
                    AdvanceVideoStoryState(context, state, sources.DurationSeconds);
                }
            }

            // Finalization runs once after the loop, on the complete slide list.
            FinalizeVideoStorySlides(context);
        }

        /// <summary>
        /// In clip mode the loop stops when the index reaches the image or video unit count. In
        /// timeline mode the clip index is not checked here, and the cursor and an empty source
        /// list decide instead.
        /// </summary>
        private static bool ShouldContinueVideoStoryBuild(VideoStoryBuildContext context, VideoStoryBuildState state)
        {
            if (!context.TimelineBuildMode)
            {
                return context.UseImageSources
                    ? context.ValidImageSlides.Count > 0 && state.ClipIndex < context.ValidImageSlides.Count
                    : context.AdaptiveVideoUnits.Count > 0 && state.ClipIndex < context.AdaptiveVideoUnits.Count;
            }

            // The 0.0001 s tolerance keeps accumulated float error, such as a cursor of 29.99999
            // against a 30 s timeline, from spawning a sliver slide.
            if (state.CursorSec >= context.MasterTimelineSeconds - 0.0001)
            {
                return false;
            }

            if (!context.UseImageSources && context.AdaptiveVideoUnits.Count == 0)
            {
                return false;
            }

            if (context.UseImageSources && context.ValidImageSlides.Count == 0)
            {
                return false;
            }

            return true;
        }

        private static void AdvanceVideoStoryState(VideoStoryBuildContext context, VideoStoryBuildState state, double durationSeconds)
        {
            if (context.TimelineBuildMode)
            {
                // Only timeline mode moves the cursor. The clip index advances in every mode
                // except timeline mode with image sources.
                state.CursorSec += durationSeconds;
            }

            if (!context.TimelineBuildMode || !context.UseImageSources)
            {
                state.ClipIndex++;
            }

            // Merged slices also pass through here, so the counter counts every iteration, and the
            // 5001st advance throws.
            state.Safety++;
            if (state.Safety > 5000)
            {
                throw new InvalidOperationException("[VS_TIMELINE_LOOP_GUARD] Too many clip instances. Fix=Check narration duration and clip target durations.");
            }
        }

        private static void FinalizeVideoStorySlides(VideoStoryBuildContext context)
        {
            // Null slides are skipped in the count. The warning below only logs, so several voiced
            // slides never stop the build.
            int voicedSlideCount = context.Slides.Count(s => s != null && !string.IsNullOrWhiteSpace(s.Text));
            Log.Information("[VS_BUILD_AUDIO_MASTER_CHECK] Card={CardId} VoicedSlides={VoicedSlides} TotalSlides={Slides}", context.Card.Id, voicedSlideCount, context.Slides.Count);
            if (voicedSlideCount > 1)
            {
                Log.Warning("[VS_BUILD_AUDIO_MASTER_VIOLATION] Card={CardId} VoicedSlides={VoicedSlides} Fix=Only the first slide may carry narration text.", context.Card.Id, voicedSlideCount);
            }

            // The empty check comes after the narration log, so that log line is still written
            // before the exception.
            if (context.Slides.Count == 0)
            {
                throw new InvalidOperationException($"[VS_BUILD_EMPTY_RESULT] BuildJobFromCard created zero slides. Fix=Check BeatMode, useImageSources, valid clips, and valid image slides. Card={context.Card.Id}");
            }

            // The trim applies only in beat mode with a positive master length.
            if (context.BeatMode && context.MasterTimelineSeconds > 0.001)
            {
                // For example, a 30.0 s target and a 30.4 s build give a 0.4 s overflow, and a 2.0
                // s last slide becomes 1.6 s. A 0.3 s last slide would drop to the 0.001 floor and
                // leave the total still over the target.
                double builtTotal = context.Slides.Sum(s => s.DurationSeconds);
                double overflow = builtTotal - context.MasterTimelineSeconds;

                if (overflow > 0.001 && context.Slides.Count > 0)
                {
                    SlideRenderInfo last = context.Slides[context.Slides.Count - 1];
                    double oldDur = last.DurationSeconds;
                    double newDur = Math.Max(0.001, oldDur - overflow);
                    Log.Warning("[VS_BUILD_DURATION_CLAMP] Card={CardId} BuiltTotal={Built:F3} Target={Target:F3} Overflow={Overflow:F3} LastSlideOld={Old:F3} LastSlideNew={New:F3}", context.Card.Id, builtTotal, context.MasterTimelineSeconds, overflow, oldDur, newDur);
                    last.DurationSeconds = newDur;
                }
                else if (overflow < -0.050 && context.Slides.Count > 0)
                {
                    // A shortfall beyond 50 ms is only logged and never padded. Gaps of 50 ms or
                    // less stay silent.
                    Log.Warning("[VS_BUILD_DURATION_SHORT] Card={CardId} BuiltTotal={Built:F3} Target={Target:F3} Gap={Gap:F3}", context.Card.Id, builtTotal, context.MasterTimelineSeconds, Math.Abs(overflow));
                }
            }
        }

        /// <summary>
        /// A merge requires timeline image mode, a previous slide, and the same effect id and
        /// primary path, compared case-insensitively. The secondary path must also match, with null
        /// equal to empty. The stack payload must then match exactly, or the current payload must
        /// have no stack JSON and be a merge-safe scene director transition slice.
        /// </summary>
        private static bool TryMergeVideoStorySlide(
            VideoStoryBuildContext context,
            VideoStoryBuildState state,
            SlideRenderInfo info,
            VideoStoryEffectPayload payload,
            double durationSeconds)
        {
            // LastMergedImageSlide is null before the first append, so the first pass can never
            // merge.
            bool canMerge = context.TimelineBuildMode &&
                            context.UseImageSources &&
                            state.LastMergedImageSlide != null &&
                            string.Equals(state.LastMergedEffectId, payload.EffectId, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(state.LastMergedPrimaryPath, payload.PrimaryImagePath, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(state.LastMergedSecondaryPath ?? string.Empty, payload.TransitionSecondaryPath ?? string.Empty, StringComparison.OrdinalIgnoreCase);

            // The stack payload is compared ordinally, so differences in JSON letter case block a
            // merge, unlike the paths above.
            bool stackPayloadMatch = string.Equals(
                state.LastMergedEffectStackPayload ?? string.Empty,
                payload.EffectStackPayloadJson ?? string.Empty,
                StringComparison.Ordinal);

            bool sameBoundarySceneDirectorTransition = canMerge
                && string.IsNullOrWhiteSpace(payload.EffectStackPayloadJson)
                && IsMergeSafeSceneDirectorTransitionSlice(payload);

            if (!canMerge || (!stackPayloadMatch && !sameBoundarySceneDirectorTransition))
            {
                return false;
            }

            // The freshly built info is discarded, and only its duration is folded into the
            // previous slide.
            state.LastMergedImageSlide.DurationSeconds += durationSeconds;
            if (sameBoundarySceneDirectorTransition && !stackPayloadMatch)
            {
                Log.Information(
                    "[VS_SD_TRANSITION_SLICE_MERGED_NO_RESET] Card={CardId} Slide={SlideId} AddedDur={AddedDur:F3} NewDur={NewDur:F3} Effect={Effect} Boundary={Boundary} Primary={Primary} Secondary={Secondary} Reason=SameBoundaryTransitionIgnoreLocalStackPayload",
                    context.Card.Id,
                    state.LastMergedImageSlide.Id,
                    durationSeconds,
                    state.LastMergedImageSlide.DurationSeconds,
                    payload.EffectId,
                    ResolveMergeBoundaryKey(payload.ActiveSegment),
                    payload.PrimaryImagePath,
                    payload.TransitionSecondaryPath ?? "<none>");
            }
            else
            {
                Log.Debug("[VS_BUILD_SEGMENT_MERGED] Card={CardId} Slide={SlideId} AddedDur={AddedDur:F3} NewDur={NewDur:F3} Effect={Effect} Primary={Primary} Secondary={Secondary}", context.Card.Id, state.LastMergedImageSlide.Id, durationSeconds, state.LastMergedImageSlide.DurationSeconds, payload.EffectId, payload.PrimaryImagePath, payload.TransitionSecondaryPath ?? "<none>");
            }
            // State is advanced here because the caller skips its own advance when this returns
            // true.
            AdvanceVideoStoryState(context, state, durationSeconds);
            return true;
        }

        /// <summary>
        /// A slice qualifies only with an active Transition segment and a catalog transition effect
        /// id. It also needs both image paths and an owner flag of at least 1.0 plus both boundary
        /// order keys. The order values are not compared with the previous slide here.
        /// </summary>
        private static bool IsMergeSafeSceneDirectorTransitionSlice(VideoStoryEffectPayload payload)
        {
            VideoStoryEffectSegment segment = payload.ActiveSegment;
            if (segment == null)
            {
                return false;
            }

            if (segment.Role != VideoStoryEffectRole.Transition)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(payload.EffectId) ||
                !VideoStoryEffectCatalog.IsTransition(payload.EffectId))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(payload.PrimaryImagePath) ||
                string.IsNullOrWhiteSpace(payload.TransitionSecondaryPath))
            {
                return false;
            }

            if (segment.EffectParams == null)
            {
                return false;
            }

            return segment.EffectParams.TryGetValue("sceneDirectorVisualOwner", out double visualOwner)
                && visualOwner >= 1.0
                && segment.EffectParams.TryGetValue("sceneDirectorBoundaryStartOrder", out _)
                && segment.EffectParams.TryGetValue("sceneDirectorBoundaryEndOrder", out _);
        }

        /// <summary>
        /// Builds a log label only. Orders 3.0 and 4.0 give "Order:3-&gt;4", and the "0" format
        /// rounds, so 2.6 shows as 3. Otherwise the phase keys are used, with "-" for null.
        /// </summary>
        private static string ResolveMergeBoundaryKey(VideoStoryEffectSegment segment)
        {
            if (segment == null)
            {
                return "<none>";
            }

            if (segment.EffectParams != null
                && segment.EffectParams.TryGetValue("sceneDirectorBoundaryStartOrder", out double startOrder)
                && segment.EffectParams.TryGetValue("sceneDirectorBoundaryEndOrder", out double endOrder))
            {
                return $"Order:{startOrder:0}->{endOrder:0}";
            }

            return $"{segment.PrimaryPhaseKey ?? "-"}->{segment.SecondaryPhaseKey ?? "-"}";
        }

        /// <summary>
        /// Called only for slides that were appended, so a run of merged slices keeps pointing at
        /// the first slide of that run while its duration grows.
        /// </summary>
        private static void UpdateVideoStoryMergeState(VideoStoryBuildState state, SlideRenderInfo info, VideoStoryEffectPayload payload)
        {
            state.LastMergedImageSlide = info;
            state.LastMergedEffectId = payload.EffectId;
            state.LastMergedPrimaryPath = payload.PrimaryImagePath;
            state.LastMergedSecondaryPath = payload.TransitionSecondaryPath;
            state.LastMergedEffectStackPayload = payload.EffectStackPayloadJson;
        }
    }
}
