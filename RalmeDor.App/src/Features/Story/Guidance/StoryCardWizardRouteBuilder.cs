/*
 * Build turns a card's state into an eight-step guided route and decides which step is current,
 * which steps are blocked, and why. Completion flags come from StoryCardGuidanceRules, and a video
 * source switches the titles, actions and optional steps to the finished-video workflow. The first
 * required unfinished step sets the required index. A stored preferred step from
 * StoryCardWizardPersistence can then move the current step, either outright if pinned or, for a
 * suggestion, only up to the required index. A final pass marks the current step, its pulse, and
 * the blocked steps with a reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.App.Features.CreatorFlow;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using IOFile = System.IO.File;

namespace RalmeDor.App.Features.Story.Guidance;

public sealed class StoryCardWizardRouteBuilder
{
    private readonly StoryCardWizardPersistence _persistence;
    public StoryCardWizardRouteBuilder(StoryCardWizardPersistence persistence) => _persistence = persistence;

    public List<StoryCardWizardStep> Build(ObdemexCardData? card)
    {
        var story = card?.VideoStory;
        // The preset key is read through a separate session persistence object created here, not
        // through _persistence. The preset stays null for a null card or when Resolve returns
        // null, and the step texts below then fall back to their default wording.
        var sessions = new CreatorFlowSessionPersistence();
        var presets = new CreatorFlowPresetRegistry();
        var preset = card == null ? null : presets.Resolve(sessions.GetPresetKey(card.Id));
        var videoSourceMode = StoryCardGuidanceRules.HasVideoSource(card, story);
        var rawVideoMode = StoryCardGuidanceRules.HasRawVideoSource(story);
        var hasStoryIntent = StoryCardGuidanceRules.HasStoryText(story);
        // A source counts as chosen when a video source exists, story text exists, or at least one
        // visual is available.
        var hasSourceSelection = videoSourceMode || hasStoryIntent || StoryCardGuidanceRules.GetAvailableVisualCount(card, story) > 0;
        var hasStorySteps = StoryCardGuidanceRules.HasMinimumStoryImages(card, story, out var storyReadyImages);
        var hasNarrationPlan = StoryCardGuidanceRules.HasNarrationReady(story);
        var hasOpening = StoryCardGuidanceRules.HasOpeningReady(card, story);
        // The preview step uses only the fresh-preview flag for completion, while the plain
        // preview flag only changes its wording.
        var hasFreshPreview = StoryCardGuidanceRules.HasFreshPreview(story);
        var hasPreview = StoryCardGuidanceRules.HasPreview(story, card?.OutputPath);
        // A render counts only when the output path is set and the file exists on disk, so a
        // deleted export makes the render step incomplete again.
        var hasRender = !string.IsNullOrWhiteSpace(card?.OutputPath) && IOFile.Exists(card!.OutputPath!);
        var hasOptionalPolish = HasOptionalPolish(card, story);
        // In video-source mode the video alone satisfies the story, narration and source flags,
        // and the story and narration steps become optional. Note that sourceOptional governs the
        // narration step, not the source step.
        var hasStoryAnchor = hasStoryIntent || videoSourceMode;
        var hasNarrationOrRawAudio = videoSourceMode || hasNarrationPlan;
        var sourceOptional = videoSourceMode;
        var storyOptional = videoSourceMode;

        // Each Index must equal the step's position in this list, because the Index found for the
        // required step is later used to index steps directly.
        var steps = new List<StoryCardWizardStep>
        {
            new()
            {
                // The source step is never optional, so a card with nothing chosen stops the route
                // here.
                Index = 0,
                Key = "source",
                Title = "Step 1 · Choose the source",
                Detail = rawVideoMode ? "Raw Video Source is active. Video 1 is the main Short timeline." : "Pick the workflow: story + images, 3-image reveal, or one finished MP4 as the main Short source.",
                WhyText = "The source decides what is optional later. A finished MP4 does not need story text or ElevenLabs before Scene Director can polish it.",
                ButtonText = rawVideoMode ? "Open video source" : "Choose source",
                ActionKey = rawVideoMode ? "open_video_source" : "open_preset",
                Surface = CreatorFlowSurface.StoryCard,
                IsCompleted = hasSourceSelection
            },
            new()
            {
                Index = 1,
                Key = "story",
                Title = videoSourceMode ? "Step 2 · Story intent is optional" : "Step 2 · Define the story",
                Detail = videoSourceMode
                    ? "Finished-video mode can render without story text. Add text only when you want captions, narration, or a clearer intent note."
                    : preset?.StoryHint ?? "Write the hook and the main lines in plain creator language before you polish anything.",
                WhyText = videoSourceMode
                    ? "For video-source mode, the MP4 is already the timeline. Story text becomes helpful metadata, not a blocker."
                    : preset == null ? "This locks the promise of the short first, so every later choice has a job." : $"This starter path keeps the card focused on {preset.FocusHint.ToLowerInvariant()} from the first line onward.",
                ButtonText = videoSourceMode ? "Open story text" : "Open story",
                ActionKey = "open_story",
                Surface = CreatorFlowSurface.StoryCard,
                IsCompleted = hasStoryAnchor,
                IsOptional = storyOptional
            },
            new()
            {
                Index = 2,
                Key = "images",
                Title = videoSourceMode ? "Step 3 · Add the main video" : StoryCardGuidanceRules.BuildWizardVisualTitle(story),
                Detail = videoSourceMode
                    ? "Use one MP4 as the main Short source. Keep original video sound, add custom narration, or render it silent."
                    : StoryCardGuidanceRules.BuildWizardVisualDetail(story, storyReadyImages),
                WhyText = videoSourceMode
                    ? "Video 1 sets the length and pace. Scene Director only adds visual polish on top."
                    : StoryCardGuidanceRules.BuildWizardVisualWhy(story, preset?.ImageHint),
                ButtonText = videoSourceMode ? "Open video source" : "Open Asset Commander",
                ActionKey = videoSourceMode ? "open_video_source" : "open_assets",
                Surface = CreatorFlowSurface.AssetCommander,
                IsCompleted = hasStorySteps
            },
            new()
            {
                Index = 3,
                Key = "narration",
                Title = videoSourceMode ? "Step 4 · Choose sound" : "Step 4 · Lock the voice timing",
                Detail = videoSourceMode
                    ? "Keep the original video sound, add custom narration, or leave the clip silent. ElevenLabs is optional here."
                    : "Create voice timing so the spoken pace becomes real and transcript timing can be checked.",
                WhyText = videoSourceMode
                    ? "Video-source mode should not block just because no generated narration exists. Sound is a creative choice."
                    : preset?.TimingHint ?? "Voice timing is the truth for how fast the short feels, and it is the source for transcript alignment.",
                ButtonText = videoSourceMode ? "Open sound setup" : "Create timing",
                ActionKey = videoSourceMode ? "open_voice" : "open_narration",
                Surface = videoSourceMode ? CreatorFlowSurface.StoryCard : CreatorFlowSurface.Voice,
                IsCompleted = hasNarrationOrRawAudio,
                IsOptional = sourceOptional
            },
            new()
            {
                Index = 4,
                Key = "director",
                Title = videoSourceMode ? "Step 5 · Polish in Scene Director" : "Step 5 · Create voice + timing",
                Detail = videoSourceMode
                    ? "Open Scene Director to place effects, local lighting, transitions, and the final camera-motion choice on the real video."
                    : "Let the app build the first seconds so the short opens with purpose, not guesswork.",
                WhyText = videoSourceMode
                    ? "Scene Director is only the visual polish layer. The video keeps its own length and pace."
                    : preset == null ? "This is where the app turns your setup into a stronger scroll-stopper." : $"This is where the {preset.PlanFamilyHint.ToLowerInvariant()} becomes real.",
                ButtonText = videoSourceMode ? "Open Scene Director" : "Create voice + timing",
                ActionKey = videoSourceMode ? "open_scene_director" : "open_hook",
                Surface = videoSourceMode ? CreatorFlowSurface.StoryCard : CreatorFlowSurface.Voice,
                IsCompleted = hasOpening
            },
            new()
            {
                Index = 5,
                Key = "preview",
                Title = videoSourceMode ? "Step 6 · Check the Scene Director preview" : "Step 6 · Check one preview",
                Detail = hasFreshPreview
                    ? "A fresh preview exists. Use it to make one confidence pass before export."
                    : hasPreview
                        ? "Refresh the preview once so it matches the current setup before you export."
                        : videoSourceMode
                            ? "Open Scene Director once so the preview and look are fresh."
                            : "Build or review a preview once before you commit to the final export.",
                WhyText = "A quick preview catches bad pacing or misplaced effects before render time is wasted.",
                ButtonText = hasFreshPreview ? "Review preview" : videoSourceMode ? "Open Scene Director" : "Refresh preview",
                ActionKey = hasFreshPreview ? "open_preview" : videoSourceMode ? "open_scene_director" : "rebuild_preview",
                Surface = videoSourceMode && !hasFreshPreview ? CreatorFlowSurface.StoryCard : CreatorFlowSurface.Simulation,
                IsCompleted = hasFreshPreview
            },
            new()
            {
                Index = 6,
                Key = "polish",
                Title = "Step 7 · Optional polish",
                Detail = hasOptionalPolish
                    ? "Optional polish already exists here. You can still skip straight to render."
                    : videoSourceMode
                        ? "Optional now: custom narration, ambient layer, or extra support clips. Skip if the video already works."
                        : "Optional now: support clips or background music. Skip this if the main story already works.",
                WhyText = "Polish should support the story, never replace it.",
                ButtonText = "Open polish",
                ActionKey = "open_voice",
                Surface = CreatorFlowSurface.StoryCard,
                IsCompleted = hasOptionalPolish,
                IsOptional = true
            },
            new()
            {
                Index = 7,
                Key = "render",
                Title = "Step 8 · Render the final video",
                Detail = hasRender ? "A render already exists. Review it and render again only if you changed something important." : "The required steps are done. Stay in control, review what you have, then export.",
                WhyText = "The guide stops here so the final export still feels like your decision.",
                ButtonText = hasRender ? "Open render" : "Render final",
                ActionKey = hasRender ? "open_render" : "ready_render",
                Surface = CreatorFlowSurface.Render,
                IsCompleted = hasRender
            }
        };

        // The required index is the Index of the first step that is neither optional nor
        // completed, or 7 (render) when none is left. Example: in video-source mode with no main
        // video, source is complete and story is optional, so images at 2 becomes required.
        var requiredIndex = steps.Where(x => !x.IsOptional && !x.IsCompleted).Select(x => x.Index).DefaultIfEmpty(steps.Count - 1).First();
        var currentIndex = requiredIndex;
        // When even render is complete, the current step stays on that last step.
        if (requiredIndex == steps.Count - 1 && steps[requiredIndex].IsCompleted)
        {
            currentIndex = Math.Max(0, steps.Count - 1);
        }

        if (card != null)
        {
            // The preference is read only for a real card; a null card always lands on the
            // required index.
            var preferredKey = _persistence.GetPreferredStepKey(card.Id);
            if (!string.IsNullOrWhiteSpace(preferredKey))
            {
                // Keys are matched case-insensitively, and an unknown stored key leaves the
                // current step unchanged.
                var preferredIndex = steps.FindIndex(x => string.Equals(x.Key, preferredKey, StringComparison.OrdinalIgnoreCase));
                if (preferredIndex >= 0)
                {
                    var preferredStep = steps[preferredIndex];
                    // An exact pin, as set by MoveBack or Skip, wins outright, even over a
                    // completed or blocked step.
                    if (_persistence.ShouldPreferExactStep(card.Id))
                    {
                        currentIndex = preferredIndex;
                    }
                    else if (preferredStep.IsOptional || !preferredStep.IsCompleted)
                    {
                        // A suggestion beyond the required index is replaced by the required index
                        // unless that index is render. Example: with required 2, a preferred
                        // preview (5) gives 2, while a preferred story (1) gives 1. A suggested
                        // step that is required and already completed is ignored.
                        currentIndex = preferredIndex > requiredIndex && requiredIndex < steps.Count - 1 ? requiredIndex : preferredIndex;
                    }
                }
            }
        }

        for (var i = 0; i < steps.Count; i++)
        {
            var step = steps[i];
            step.IsCurrent = i == currentIndex;
            // Pulse highlights only a current step that still needs work.
            step.Pulse = step.IsCurrent && !step.IsCompleted;
            // Blocking ignores completion: any required step after the required index is blocked
            // even if already done, while optional steps are never blocked.
            step.IsBlocked = !step.IsOptional && i > requiredIndex && requiredIndex < i;
            if (step.IsBlocked)
            {
                // The reason names the required step that holds things up, not the blocked step
                // itself. The images case depends on the mode, and keys without a case get an
                // empty reason.
                step.BlockReason = steps[requiredIndex].Key switch
                {
                    "source" => "Choose the Short source first so the guide knows which workflow is active.",
                    "story" => "Finish the story first, unless you switch to a finished-video source.",
                    "images" when !videoSourceMode => "Place the missing key image first before moving on.",
                    "images" => "Reconnect the main video first.",
                    "narration" => "Lock the voice timing first so pacing has a source of truth.",
                    "director" => videoSourceMode ? "Open Scene Director once so effects and preview are tied to the real video timeline." : "Create the voice + timing plan first so preview and render match the story.",
                    "preview" => "Check a preview once before you jump to export.",
                    _ => string.Empty
                };
            }
        }

        return steps;
    }

    private static bool HasOptionalPolish(ObdemexCardData? card, VideoStoryCardData? story)
    {
        // Without story data no polish counts, even if the card has a source script path.
        if (story == null) return false;
        // Ambient audio counts only when it is enabled and has a non-blank path. A null clip list
        // compares as false on the next check.
        var hasAmbient = story.Audio?.EnableAmbient == true && !string.IsNullOrWhiteSpace(story.Audio?.AmbientAudioPath);
        var hasCustomNarration = StoryCardGuidanceRules.HasCustomNarrationAudio(story);
        var hasClips = story.Clips?.Count > 0;
        // hasMusic is true whenever the card has a non-blank SourceScriptPath.
        var hasMusic = !string.IsNullOrWhiteSpace(card?.SourceScriptPath);
        var hasLook = StoryCardGuidanceRules.HasSceneDirectorWork(story);
        // Any single signal is enough to mark the optional polish step complete.
        return hasAmbient || hasCustomNarration || hasClips || hasMusic || hasLook;
    }
}
