/*
 * Gathers the media and narration inputs for a video story render and then settles its timeline,
 * beat mode and effect plan. InitializeVideoStoryInputs fills the shared VideoStoryBuildContext
 * with narration text, clips, adaptive media units and image slides, and chooses between image
 * sources and video source mode. PrepareVideoStoryTimelineState then reads those fields, including
 * the slides and clips that only the first method fills here, so it depends on that method having
 * run on the same context. Beat, slide and hook changes are written to the render overlay
 * (RenderVs) and context.Job, while SourceVs is only read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalmeDor.App.Features.Story.Integration;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.App.Services;
using RalmeDor.Core.Obdemex;
using RalmeDor.Core.Obdemex.HookEngine.DeliveryV2;
using RalmeDor.Core.Obdemex.HookEngine.MasterOnly;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using Serilog;

namespace RalmeDor.App.RenderEngineV2;

public partial class AppRenderEngineConnector
{
	/// <summary>
	/// Fills the context from SourceVs and RenderVs and throws InvalidOperationException when image
	/// mode is chosen but no valid image slide exists.
	/// </summary>
	private void InitializeVideoStoryInputs(VideoStoryBuildContext context)
	{
		ObdemexCardData card = context.Card;
		VideoStoryCardData sourceVs = context.SourceVs;
		context.OrderedLines = GetEffectiveRenderNarrationLines(card, sourceVs);
		// Trims each ordered line, drops blank ones and joins the rest with a blank line between
		// them, so lines " A ", "" and "B" give "A\n\nB".
		context.NarrationText = string.Join("\n\n", (from l in context.OrderedLines.Select((VideoStoryLineData l) => (l.Text ?? string.Empty).Trim())
			where !string.IsNullOrWhiteSpace(l)
			select l).ToList());
		context.ValidClips = sourceVs.EnumerateValidClips().ToList();
		List<string> rawStoryImages = sourceVs.GetOrderedStillImagePaths(includeOverflow: true).ToList();
		List<StoryMediaUnit> cardSlideUnits = ResolveCardVideoSlideMediaUnits(card, sourceVs);
		// Card video slide units are put on the render overlay before the unit queries below, so
		// those queries see the overlay after the change.
		if (cardSlideUnits.Count > 0)
		{
			ApplyCardVideoSlideUnitsToRenderOverlay(context.RenderVs, cardSlideUnits);
		}
		// Raw video source units are kept only if non-null, renderable and backed by an existing
		// source file, then sorted by OrderIndex.
		List<StoryMediaUnit> rawVideoUnits = (from x in context.RenderVs.GetRawVideoSourceMediaUnits(includeSceneBacked: true)
			where x != null && x.IsRenderable && x.HasExistingSourcePath()
			orderby x.OrderIndex
			select x).ToList();
		// The preferred adaptive units, under the same filter, are used only when no raw video
		// unit passes it, so raw video always wins when present.
		context.AdaptiveMediaUnits = ((rawVideoUnits.Count > 0) ? rawVideoUnits : (from x in context.RenderVs.GetPreferredAdaptiveStoryMediaUnits(includeSceneBacked: true)
			where x != null && x.IsRenderable && x.HasExistingSourcePath()
			orderby x.OrderIndex
			select x).ToList());
		context.AdaptiveVideoUnits = context.AdaptiveMediaUnits.Where((StoryMediaUnit x) => x.IsVideoClip).ToList();
		// Ordered story images take precedence over card slides; each gets a new Id and a fixed 3
		// s duration, so four images give a 12 s image timeline.
		if (rawStoryImages.Count > 0)
		{
			foreach (string path in rawStoryImages)
			{
				context.ValidImageSlides.Add(new ObdemexSlide
				{
					Id = Guid.NewGuid(),
					ImagePath = path,
					DurationSeconds = 3.0
				});
			}
			Log.Information("[VS_BUILD_SYNTH_IMAGE_SOURCES] Card={CardId} Count={Count} StoryImages={StoryImages} Meta={Meta}", card.Id, context.ValidImageSlides.Count, rawStoryImages.Count, sourceVs.MetamorphosisEnabled);
		}
		else
		{
			// Fallback when there are no story images: card slides that are non-null and whose
			// ImagePath names an existing file; a null Slides list yields an empty result.
			context.ValidImageSlides = ((card.Slides ?? new List<ObdemexSlide>()).Where((ObdemexSlide sl) => sl != null && !string.IsNullOrWhiteSpace(sl.ImagePath) && File.Exists(sl.ImagePath))).ToList();
		}
		// Both flags look only at adaptive video units, so a story with only still-image units is
		// never in video source mode.
		bool hasDirectVideoClips = context.RenderVs.HasRawVideoSource(includeSceneBacked: true) && context.AdaptiveVideoUnits.Count > 0;
		bool hasCardVideoSlideSources = context.AdaptiveVideoUnits.Any((StoryMediaUnit x) => string.Equals(x.OriginSummary, "CardVideoSlide", StringComparison.OrdinalIgnoreCase));
		// Image sources are used only when there is no adaptive video unit; when video units exist
		// but neither flag below holds, the mode is logged as VideoSequence.
		context.UseImageSources = context.AdaptiveVideoUnits.Count <= 0;
		context.VideoSourceMode = hasDirectVideoClips || hasCardVideoSlideSources;
		context.Job.PreserveVideoTimeline = context.VideoSourceMode;
		// Runs after the source mode and PreserveVideoTimeline are set, since the guard receives
		// the context in that state.
		EnforceRawVideoOriginalAudioGuard(context);
		Log.Information("[VS_BUILD_INPUTS] Card={CardId} Clips={ClipCount} AdaptiveUnits={AdaptiveUnits} AdaptiveVideoUnits={AdaptiveVideoUnits} CardSlides={CardSlideCount} Meta={Meta} StoryImages={StoryImages} UseImages={UseImages}", card.Id, context.ValidClips.Count, context.AdaptiveMediaUnits.Count, context.AdaptiveVideoUnits.Count, card.Slides?.Count ?? 0, sourceVs.MetamorphosisEnabled, rawStoryImages.Count, context.UseImageSources);
		if (context.UseImageSources)
		{
			// Image mode with zero slides leaves nothing to render, so the build stops here
			// instead of producing an empty timeline.
			if (context.ValidImageSlides.Count <= 0)
			{
				throw new InvalidOperationException("[VS_BUILD_NO_CLIPS] VideoStory has no renderable clips and no valid image slides. Fix=Add at least one valid video clip OR add slides with ImagePath.");
			}
			Log.Information("[VS_BUILD_SOURCE_MODE] Card={CardId} Mode=Images Slides={Count}", card.Id, context.ValidImageSlides.Count);
		}
		else
		{
			Log.Information("[VS_BUILD_SOURCE_MODE] Card={CardId} Mode={Mode} Units={Count} TimelineSec={Timeline:F3} BaseMotion={BaseMotion}", card.Id, context.VideoSourceMode ? "RawVideoSource" : "VideoSequence", context.AdaptiveVideoUnits.Count, context.AdaptiveVideoUnits.Sum((StoryMediaUnit x) => x.ResolvedDurationSeconds), context.VideoSourceMode ? SceneDirectorBaseMotionModeHelper.GetLabel(SceneDirectorBaseMotionModeHelper.Resolve(context.RenderVs)) : SceneDirectorBaseMotionModeHelper.GetLabel(SceneDirectorBaseMotionModeHelper.Resolve(context.RenderVs)));
		}
	}

	/// <summary>
	/// Decides authoritative duration, hook authority, beat mode, the master timeline length and
	/// the effect plan, mutating the context and the render overlay.
	/// </summary>
	private void PrepareVideoStoryTimelineState(VideoStoryBuildContext context)
	{
		ObdemexCardData card = context.Card;
		VideoStoryCardData sourceVs = context.SourceVs;
		VideoStoryCardData renderVs = context.RenderVs;
		// First pass: video source mode takes its length from the video units and drops any hook
		// plan; otherwise the story's authoritative duration and hook authority plan apply.
		if (context.VideoSourceMode)
		{
			context.AuthoritativeDurationSeconds = ResolveVideoSourceTimelineSeconds(context);
			context.AuthorityPlan = null;
			context.HookExecutionAuthority = false;
			context.Job.PreserveVideoTimeline = true;
		}
		else
		{
			context.AuthoritativeDurationSeconds = ResolveAuthoritativeVideoStoryDurationSeconds(sourceVs);
			context.AuthorityPlan = EnsureHookAuthorityOwnership(sourceVs);
			context.HookExecutionAuthority = context.AuthorityPlan != null && HasHookExecutionPlan(context.AuthorityPlan);
		}
		Log.Information("[VS_BUILD_RENDER_OVERLAY] Card={CardId} OrderedImages={OrderedImages} PersistedBeatMode={PersistedBeatMode} Action=RenderOverlayCreated", card.Id, renderVs.GetOrderedStillImageCount(includeOverflow: true), sourceVs.BeatMarkersEnabled);
		// Same raw-first, adaptive-fallback selection as in InitializeVideoStoryInputs, recomputed
		// here against the render overlay.
		List<StoryMediaUnit> rawVideoUnits = (from x in renderVs.GetRawVideoSourceMediaUnits(includeSceneBacked: true)
			where x != null && x.IsRenderable && x.HasExistingSourcePath()
			orderby x.OrderIndex
			select x).ToList();
		List<StoryMediaUnit> adaptiveUnits = ((rawVideoUnits.Count > 0) ? rawVideoUnits : (from x in renderVs.GetPreferredAdaptiveStoryMediaUnits(includeSceneBacked: true)
			where x != null && x.IsRenderable && x.HasExistingSourcePath()
			orderby x.OrderIndex
			select x).ToList());
		if (adaptiveUnits.Count > 0)
		{
			context.AdaptiveMediaUnits = adaptiveUnits;
			context.AdaptiveVideoUnits = adaptiveUnits.Where((StoryMediaUnit x) => x.IsVideoClip).ToList();
			context.UseImageSources = context.AdaptiveVideoUnits.Count <= 0;
			// The adaptive unit lists are recomputed from the render overlay and replace the
			// earlier ones only when this pass finds units. Video source mode is then derived from
			// direct video or card video slides, as in InitializeVideoStoryInputs.
			context.VideoSourceMode = (renderVs.HasRawVideoSource(includeSceneBacked: true) && context.AdaptiveVideoUnits.Count > 0) || context.AdaptiveVideoUnits.Any((StoryMediaUnit x) => string.Equals(x.OriginSummary, "CardVideoSlide", StringComparison.OrdinalIgnoreCase));
		}
		// Repeated because VideoSourceMode may have just changed; a story that becomes
		// video-sourced here loses the AuthorityPlan set in the first pass and takes its duration
		// from the new unit list.
		if (context.VideoSourceMode)
		{
			context.AuthoritativeDurationSeconds = ResolveVideoSourceTimelineSeconds(context);
			context.AuthorityPlan = null;
			context.HookExecutionAuthority = false;
			context.Job.PreserveVideoTimeline = true;
			Log.Information("[VS_VIDEO_SOURCE_MODE] Card={CardId} TimelineSec={Duration:F3} BaseMotion=Off HookMode=Light", card.Id, context.AuthoritativeDurationSeconds);
		}
		if (context.HookExecutionAuthority)
		{
			Log.Information("[HOOK_EXECUTION_PLAN_INPUT] Mode={Mode} DeliveryPack={DeliveryPack} DeliveryClass={DeliveryClass} Fingerprint={Fingerprint} Owner={Owner}", "RENDER", context.AuthorityPlan.DeliveryPackId.ToString(), context.AuthorityPlan.PrimaryDeliveryClass.ToString(), context.AuthorityPlan.HookExecutionPlan.Fingerprint ?? string.Empty, context.AuthorityPlan.HookExecutionPlan.ImmutableOwner.ToString());
		}
		context.DerivedBeatPlanFromHook = false;
		// Video source mode turns off beats and the reveal eligibility so the original video
		// timeline is kept unchanged.
		if (context.VideoSourceMode)
		{
			context.HookPlanDerivationReason = "VideoSourceMode";
			context.NlrsEligibility = (false, "Video source mode keeps the original video timeline.");
			context.EffectiveBeatEnabled = false;
			context.BeatMode = false;
		}
		else
		{
			// Without hook authority the reason starts as the authority miss reason and is then
			// replaced by the reason from the hook suggestion attempt.
			context.HookPlanDerivationReason = (context.HookExecutionAuthority ? "DisabledForHookExecutionPlan" : ResolveHookAuthorityMissReason(renderVs));
			if (!context.HookExecutionAuthority)
			{
				context.DerivedBeatPlanFromHook = TryHydrateBeatPlanFromHookSuggestion(renderVs, context.AuthoritativeDurationSeconds, out string reason);
				context.HookPlanDerivationReason = reason;
				if (context.DerivedBeatPlanFromHook)
				{
					Log.Information("[VS_BUILD_HOOK_PLAN_DERIVED] Card={CardId} Reason={Reason} Overlay=RenderOnly Beat1={Beat1:F3} Beat2={Beat2:F3} Beat3={Beat3} Duration={Duration:F3}", card.Id, context.HookPlanDerivationReason, renderVs.Beat1StartSeconds, renderVs.Beat2StartSeconds ?? 0.0, renderVs.Beat3StartSeconds?.ToString("F3") ?? "null", context.AuthoritativeDurationSeconds);
				}
				else if (!HasEffectiveBeatStructure(sourceVs) && HasAnyHookPlanCandidate(sourceVs) && !string.Equals(context.HookPlanDerivationReason, "AlreadyConfigured", StringComparison.OrdinalIgnoreCase))
				{
					Log.Warning("[VS_BUILD_HOOK_AUTHORITY_REQUIRED] Card={CardId} Reason={Reason} Fix=Apply or select an authority-locked Hook plan before render.", card.Id, context.HookPlanDerivationReason);
				}
			}
			// Eligibility is evaluated before the next call because that call reads
			// context.NlrsEligibility.
			context.NlrsEligibility = StoryRevealIntegrationService.Shared.EvaluateEligibility(renderVs, context.AuthoritativeDurationSeconds);
			ApplyOrderedNarrationStructureTruthToRenderOverlay(context);
			// Beats count as enabled under hook authority, with an existing beat structure, or
			// when reveal eligibility holds even though the beat markers are off.
			context.EffectiveBeatEnabled = context.HookExecutionAuthority || HasEffectiveBeatStructure(renderVs) || context.NlrsEligibility.Eligible;
			if (!context.HookExecutionAuthority && context.NlrsEligibility.Eligible && !renderVs.BeatMarkersEnabled)
			{
				Log.Information("[VS_RENDER_DERIVED_BEATMODE] Card={CardId} DerivedBeatMode=true Duration={Duration:F3} Reason={Reason}", card.Id, context.AuthoritativeDurationSeconds, context.NlrsEligibility.Reason);
			}
			if (!context.HookExecutionAuthority)
			{
				EnsureVideoStoryBeatPlanReady(renderVs, context.EffectiveBeatEnabled);
			}
			// Beat mode also needs a duration above 0.01 s, so a zero-length story never enters
			// beat mode.
			context.BeatMode = context.AuthoritativeDurationSeconds > 0.01 && (context.HookExecutionAuthority || context.EffectiveBeatEnabled);
		}
		context.SceneDirectorTimelineBuild = RequiresSceneDirectorTimelineBuild(renderVs, context.UseImageSources);
		context.TimelineBuildMode = context.BeatMode || context.SceneDirectorTimelineBuild;
		context.ProjectedSceneDirectorDurationSeconds = (context.SceneDirectorTimelineBuild ? ResolveProjectedSceneDirectorDurationSeconds(renderVs) : 0.0);
		context.SceneDirectorHookMotionOnly = IsSceneDirectorHookMotionOnlyPreview(renderVs);
		Log.Information("[VS_BUILD_BEATMODE] Card={CardId} BeatMode={BeatMode} BeatEnabled={BeatEnabled} EffectiveBeatEnabled={EffectiveBeatEnabled} NarrationDuration={NarrationDuration:F3} StoryEnd={StoryEnd:F3} Authoritative={Authoritative:F3} NlrsEligible={NlrsEligible} NlrsReason={NlrsReason}", card.Id, context.BeatMode, renderVs.BeatMarkersEnabled, context.EffectiveBeatEnabled, renderVs.NarrationDurationSeconds, renderVs.StoryEndSeconds, context.AuthoritativeDurationSeconds, context.NlrsEligibility.Eligible, context.NlrsEligibility.Reason);
		if (context.SceneDirectorTimelineBuild && !context.BeatMode)
		{
			Log.Information("[SCENE_DIRECTOR_RENDER_TIMELINE_MODE] Card={CardId} Requested=true ProjectedDuration={ProjectedDuration:F3} LegacyTimeline={LegacyTimeline:F3}", card.Id, context.ProjectedSceneDirectorDurationSeconds, renderVs.GetTotalTimelineDurationSeconds());
		}
		// In timeline build mode the longest of authoritative, projected scene director and
		// overlay timeline wins: 20, 18 and 15 s give 20 s; otherwise the overlay timeline alone
		// is used.
		context.MasterTimelineSeconds = (context.TimelineBuildMode ? Math.Max(context.AuthoritativeDurationSeconds, Math.Max(context.ProjectedSceneDirectorDurationSeconds, renderVs.GetTotalTimelineDurationSeconds())) : renderVs.GetTotalTimelineDurationSeconds());
		// In video source mode with a known duration the overlay timeline is ignored and the video
		// length, or the projected scene director length if larger, is used.
		if (context.VideoSourceMode && context.AuthoritativeDurationSeconds > 0.001)
		{
			context.MasterTimelineSeconds = (context.TimelineBuildMode ? Math.Max(context.AuthoritativeDurationSeconds, context.ProjectedSceneDirectorDurationSeconds) : context.AuthoritativeDurationSeconds);
		}
		// When image mode would otherwise produce no length, the slide durations are summed, for
		// example four 3 s slides give 12 s.
		if (!context.TimelineBuildMode && context.UseImageSources && context.MasterTimelineSeconds <= 0.001)
		{
			context.MasterTimelineSeconds = context.ValidImageSlides.Sum((ObdemexSlide s) => s.DurationSeconds);
		}
		if (!context.TimelineBuildMode && context.UseImageSources && context.AuthoritativeDurationSeconds > 0.05 && context.ValidImageSlides.Count > 0)
		{
			double legacyTimeline = context.ValidImageSlides.Sum((ObdemexSlide s) => s.DurationSeconds);
			// Stretches slides only when they fall more than 1 s short: four 3 s slides (12 s)
			// against 20 s become 5 s each and the master becomes 20 s; against 12.5 s nothing
			// changes.
			if (legacyTimeline + 1.0 < context.AuthoritativeDurationSeconds)
			{
				double perSlide = context.AuthoritativeDurationSeconds / context.ValidImageSlides.Count;
				foreach (ObdemexSlide slide in context.ValidImageSlides)
				{
					slide.DurationSeconds = perSlide;
				}
				context.MasterTimelineSeconds = context.AuthoritativeDurationSeconds;
				Log.Warning("[VS_BUILD_IMAGE_TIMELINE_STRETCH] Card={CardId} LegacyTimeline={Legacy:F3} Authoritative={Authoritative:F3} Slides={Slides} PerSlide={PerSlide:F3}", card.Id, legacyTimeline, context.AuthoritativeDurationSeconds, context.ValidImageSlides.Count, perSlide);
			}
		}
		// Clamps the master timeline so later planning never receives a negative length.
		if (context.MasterTimelineSeconds < 0.0)
		{
			context.MasterTimelineSeconds = 0.0;
		}
		if (context.BeatMode)
		{
			// A second hydration attempt uses the final master timeline and runs only when the
			// first attempt did not already derive a plan.
			if (!context.HookExecutionAuthority && !context.DerivedBeatPlanFromHook && TryHydrateBeatPlanFromHookSuggestion(renderVs, context.MasterTimelineSeconds, out string hydrateReason))
			{
				Log.Information("[VS_BUILD_HOOK_HYDRATE] Card={CardId} Reason={Reason} Beat1={Beat1} Beat2={Beat2} Beat3={Beat3} GlobalEffect={GlobalEffect} PreHook={PreHook}", card.Id, hydrateReason, (renderVs.Beat1StartSeconds > 0.05) ? renderVs.Beat1StartSeconds.ToString("F3") : "null", renderVs.Beat2StartSeconds?.ToString("F3") ?? "null", renderVs.Beat3StartSeconds?.ToString("F3") ?? "null", renderVs.GlobalEffectId ?? "<null>", renderVs.PreHookEffectId ?? "<null>");
			}
			if (!context.HookExecutionAuthority)
			{
				// Here beats are forced on, unlike the earlier call that passed
				// EffectiveBeatEnabled.
				EnsureVideoStoryBeatPlanReady(renderVs, true);
			}
		}
		// An effect plan is compiled only in timeline build mode; otherwise it stays null.
		context.EffectPlan = (context.TimelineBuildMode ? VideoStoryPreviewPlanCompiler.BuildFullRenderPlan(renderVs, context.MasterTimelineSeconds) : null);
		AlignSceneDirectorRenderPlanToMasterTimeline(context);
		context.AuthorityLockedPlan = context.AuthorityPlan != null && IsAuthorityLockedHookPlan(context.AuthorityPlan);
		// Under an authority-locked hook plan in beat mode with at least three slides, a missing
		// plan or one not ready at sequence scale stops the build.
		if (context.BeatMode && context.AuthorityLockedPlan && context.ValidImageSlides.Count >= 3 && (context.EffectPlan == null || !context.EffectPlan.SequenceScaleReady))
		{
			throw new InvalidOperationException($"[HOOK_EXECUTION_CHAIN_BREAK] Card={card.Id} StoryImages={context.ValidImageSlides.Count} returned a non-sequence render plan under hook authority. Fix=Ensure HookExecutionPlan remains sequence-first through the render compiler.");
		}
		if (context.BeatMode)
		{
			LogBuildPlanProof(context);
		}
	}

	/// <summary>
	/// Sums the video unit lengths, using the resolved duration and falling back to the source
	/// duration when that is 0.001 s or less; resolved 4.0 s plus a unit with none but a 2.5 s
	/// source gives 6.5 s.
	/// </summary>
	private static double ResolveVideoSourceTimelineSeconds(VideoStoryBuildContext context)
	{
		if (context == null)
		{
			return 0.0;
		}
		double duration = 0.0;
		foreach (StoryMediaUnit unit in context.AdaptiveVideoUnits ?? new List<StoryMediaUnit>())
		{
			if (unit != null && unit.IsRenderable)
			{
				double unitDuration = ((unit.ResolvedDurationSeconds > 0.001) ? unit.ResolvedDurationSeconds : unit.SourceDurationSeconds);
				if (unitDuration > 0.001)
				{
					duration += unitDuration;
				}
			}
		}
		if (duration > 0.001)
		{
			return duration;
		}
		// Clip target durations are used only when no video unit contributed a length; a null
		// context returns 0.
		foreach (VideoStoryClipData clip in context.ValidClips ?? new List<VideoStoryClipData>())
		{
			if (clip != null && clip.TargetDurationSeconds > 0.001)
			{
				duration += clip.TargetDurationSeconds;
			}
		}
		return Math.Max(0.0, duration);
	}

	/// <summary>
	/// Changes nothing on the overlay: with at least three ordered images and reveal eligibility it
	/// only logs whether stored beats or narration line durations already exist, and it returns
	/// early under hook authority or without an overlay.
	/// </summary>
	private static void ApplyOrderedNarrationStructureTruthToRenderOverlay(VideoStoryBuildContext context)
	{
		if (context == null || context.HookExecutionAuthority)
		{
			return;
		}
		VideoStoryCardData renderVs = context.RenderVs;
		if (renderVs == null)
		{
			return;
		}
		int orderedImages = renderVs.GetOrderedStillImageCount(includeOverflow: true);
		if (orderedImages >= 3 && context.NlrsEligibility.Eligible)
		{
			bool storedBeats = renderVs.Beat1StartSeconds > 0.05 || (renderVs.Beat2StartSeconds.HasValue && renderVs.Beat2StartSeconds.Value > 0.05) || (renderVs.Beat3StartSeconds.HasValue && renderVs.Beat3StartSeconds.Value > 0.05);
			bool lineDurations = renderVs.GetNarrationLines().Any((VideoStoryLineData line) => line.DurationSeconds > 0.05);
			Log.Warning("[VS_RENDER_ORDERED_TIMING_LATE_HEAL_BLOCKED] Card={CardId} OrderedCount={OrderedCount} StoredBeats={StoredBeats} LineDurations={LineDurations} Action=NoLateBeatMutation", context.Card.Id, orderedImages, storedBeats, lineDurations);
		}
	}
}
