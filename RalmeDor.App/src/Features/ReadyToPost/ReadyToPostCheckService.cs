/*
 * Decides whether a card is ready to render. It collects issues at three severities and folds them
 * into a Green, Amber or Red result. Evaluate handles a null card, a card that is not a Story
 * Card, and missing story data with early returns. Otherwise it computes readiness flags once from
 * StoryCardGuidanceRules and passes them to five check methods. Each check appends to one shared
 * issue list in a fixed order. Build then takes the first blocker, or failing that the first
 * warning, to set the result's severity, summary and primary action. So the order in which the
 * checks run decides which problem the user is pointed to first.
 */
using System.Collections.Generic;
using System.Linq;
using RalmeDor.App.Features.Captions;
using RalmeDor.App.Features.Story.Guidance;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Services;

namespace RalmeDor.App.Features.ReadyToPost
{
    public sealed class ReadyToPostCheckService
    {
        /// <summary>
        /// Returns Red for a null card or missing story data, Green for a card that is not a Story
        /// Card, and otherwise a result built from every check. Every path adds at least one issue
        /// before returning.
        /// </summary>
        public ReadyToPostResult Evaluate(ObdemexCardData? card)
        {
            var issues = new List<ReadyToPostIssue>();

            if (card is null)
            {
                issues.Add(Blocker("No card selected", "Choose a Story Card before rendering.", "open_story", "Open card"));
                // The override title and summary replace Build's defaults, but the blocker still
                // supplies the primary action key and text.
                return Build(issues, "Ready check needs a card", "Obvovo needs an active card before it can render.");
            }

            if (card.Kind != ObdemexCardKind.VideoStory)
            {
                issues.Add(Info("Ready check skipped", "This check is built for Story Cards. This card can keep its current render path."));
                // Constructed directly as Green with no primary action, so a card that is not a
                // Story Card is never blocked by this check.
                return new ReadyToPostResult(ReadyToPostSeverity.Green, "Ready check not needed here", "This is not a Story Card, so Obvovo will not block this render.", issues, string.Empty, string.Empty);
            }

            var story = card.VideoStory;
            if (story is null)
            {
                issues.Add(Blocker("Story Card data is missing", "Create or reload the Story Card before rendering.", "open_story", "Open story"));
                return Build(issues, "Story Card needs repair", "The card shell exists, but the Story Card content is missing.");
            }

            // rawVideoMode reads the story's setting, while hasRawVideo checks that a source is
            // actually present. With the mode on but no main video chosen, the visual check
            // blocks.
            var rawVideoMode = story.RawVideoSourceEnabled;
            var hasRawVideo = StoryCardGuidanceRules.HasRawVideoSource(story);
            var hasAnyVideoSource = StoryCardGuidanceRules.HasVideoSource(card, story);
            var hasStoryText = StoryCardGuidanceRules.HasStoryText(story);
            var hasNarrationReady = StoryCardGuidanceRules.HasNarrationReady(story);
            var hasHookPlan = StoryCardGuidanceRules.HasHookPlan(story);
            var hasPreview = StoryCardGuidanceRules.HasPreview(story, card.OutputPath);
            var hasFreshPreview = StoryCardGuidanceRules.HasFreshPreview(story);
            var hasSceneDirectorWork = StoryCardGuidanceRules.HasSceneDirectorWork(story);
            // Captions count as on when either burn-in or sidecar export is enabled. A null
            // Captions object gives false.
            var hasCaptionsOn = story.Captions?.BurnInEnabled == true || story.Captions?.ExportSidecars == true;

            // The order here is what Build sees. A visual blocker therefore outranks a timing
            // blocker, and the Scene Director warning outranks caption and output-folder warnings.
            AddVisualChecks(card, story, issues, rawVideoMode, hasRawVideo, hasAnyVideoSource);
            AddNarrationAndTimingChecks(story, issues, rawVideoMode, hasRawVideo, hasAnyVideoSource, hasStoryText, hasNarrationReady, hasHookPlan);
            AddSceneDirectorChecks(story, issues, rawVideoMode, hasAnyVideoSource, hasSceneDirectorWork, hasPreview, hasFreshPreview);
            AddCaptionChecks(story, issues, hasCaptionsOn, hasNarrationReady, rawVideoMode);
            AddRenderTargetChecks(issues);

            if (issues.Count == 0)
            {
                issues.Add(Info("Everything important is ready", "Story, visuals, timing, captions and render path look ready."));
            }

            return Build(issues);
        }

        /// <summary>
        /// Runs the full evaluation and hands it back through result. Returns true only for a Red
        /// outcome; Amber warnings let rendering go ahead.
        /// </summary>
        public bool BlocksRender(ObdemexCardData? card, out ReadyToPostResult result)
        {
            result = Evaluate(card);
            return result.BlocksRender;
        }

        /// <summary>
        /// Adds exactly one issue per call. In raw video mode only the main video counts. Otherwise
        /// any video source is enough, and story images are required only when there is no video
        /// source.
        /// </summary>
        private static void AddVisualChecks(ObdemexCardData card, VideoStoryCardData story, List<ReadyToPostIssue> issues, bool rawVideoMode, bool hasRawVideo, bool hasAnyVideoSource)
        {
            if (rawVideoMode)
            {
                if (!hasRawVideo)
                {
                    issues.Add(Blocker("Main video missing", "Choose Video 1 as the main Short source, or turn Raw Video Source off.", "open_video_source", "Choose video"));
                    return;
                }

                issues.Add(Info("Main video ready", "Video 1 is the timeline source. Story text is optional in this mode."));
                return;
            }

            if (hasAnyVideoSource)
            {
                issues.Add(Info("Video source ready", "A video source is available for this Story Card."));
                return;
            }

            // currentImages comes back from the guidance rules and feeds both the blocker's title
            // and its detail text.
            if (!StoryCardGuidanceRules.HasMinimumStoryImages(card, story, out var currentImages))
            {
                issues.Add(Blocker(
                    StoryCardGuidanceRules.BuildVisualNextTitle(story, currentImages),
                    StoryCardGuidanceRules.BuildVisualNextDetail(story, currentImages),
                    "open_assets_images",
                    "Add images"));
                return;
            }

            issues.Add(Info("Visuals ready", StoryCardGuidanceRules.UsesThreeImageFlow(story) ? "Hook, build and payoff images are in place." : "The main visual is in place."));
        }

        /// <summary>
        /// Cards with a video source only ever get warnings here. Image-based cards need text or
        /// narration, then narration, then a hook plan. Each missing step is a blocker and returns
        /// at once, so at most one issue is added. For example, an image card with story text but
        /// no narration gets only "Voice timing missing".
        /// </summary>
        private static void AddNarrationAndTimingChecks(
            VideoStoryCardData story,
            List<ReadyToPostIssue> issues,
            bool rawVideoMode,
            bool hasRawVideo,
            bool hasAnyVideoSource,
            bool hasStoryText,
            bool hasNarrationReady,
            bool hasHookPlan)
        {
            if (hasAnyVideoSource)
            {
                // With neither text nor narration, the wording depends on whether raw video mode
                // keeps the original audio.
                if (!hasStoryText && !hasNarrationReady)
                {
                    issues.Add(Warning(
                        "No story text on this card",
                        rawVideoMode && story.RawVideoUseOriginalAudio
                            ? "This is fine for raw video. Obvovo will use the video timeline and original sound."
                            : "This can render as a video-first Short. Add story text or voice only if you want narration and captions.",
                        "open_story",
                        "Add story"));
                    return;
                }

                // Raw video mode never gets the timing-plan warning. A video-source card with
                // narration ready but no story text gets no issue at all from this method.
                if (hasStoryText && !hasHookPlan && !rawVideoMode)
                {
                    issues.Add(Warning(
                        "Timing plan not locked yet",
                        "The video can render, but voice timing helps Obvovo place captions and recipe moments more cleanly.",
                        "open_hook",
                        "Create voice + timing"));
                }

                return;
            }

            if (!hasStoryText && !hasNarrationReady)
            {
                issues.Add(Blocker(
                    "Voice or story missing",
                    "Add story text, or choose your own story audio so Obvovo knows the spoken pace.",
                    "open_story",
                    "Add story"));
                return;
            }

            if (!hasNarrationReady)
            {
                issues.Add(Blocker(
                    "Voice timing missing",
                    "Create voice + timing before rendering. This lets Obvovo place cuts, captions and effects on the right moments.",
                    "open_hook",
                    "Create voice + timing"));
                return;
            }

            if (!hasHookPlan)
            {
                issues.Add(Blocker(
                    "Timing plan missing",
                    "Create voice + timing before rendering. Hook keeps the story structure and pacing locked.",
                    "open_hook",
                    "Create voice + timing"));
                return;
            }

            issues.Add(Info("Voice timing ready", "Narration and timing are ready for render."));
        }

        /// <summary>
        /// Always adds exactly two issues: one about Scene Director use and one about the preview's
        /// state. Neither can ever block.
        /// </summary>
        private static void AddSceneDirectorChecks(VideoStoryCardData story, List<ReadyToPostIssue> issues, bool rawVideoMode, bool hasAnyVideoSource, bool hasSceneDirectorWork, bool hasPreview, bool hasFreshPreview)
        {
            if (hasSceneDirectorWork)
            {
                issues.Add(Info("Scene Director look ready", "Manual edits and recipe look are protected by Scene Director."));
            }
            else
            {
                issues.Add(Warning(
                    "Scene Director not used yet",
                    "You can render now, but opening Scene Director first usually makes the Short feel more finished.",
                    "open_scene_director",
                    "Open Scene Director"));
            }

            if (!hasPreview)
            {
                issues.Add(Warning(
                    "Preview not checked yet",
                    "Run a quick preview before posting so you catch timing, caption or visual surprises early.",
                    "rebuild_preview",
                    "Run preview"));
                return;
            }

            // A stale preview only warns on image-based cards. In raw video mode, or with any
            // video source, an existing preview is accepted as it is.
            if (!hasFreshPreview && !rawVideoMode && !hasAnyVideoSource)
            {
                issues.Add(Warning(
                    "Preview may need a quick refresh",
                    "The card can render, but a fresh preview is safer after story, image or look changes.",
                    "rebuild_preview",
                    "Refresh preview"));
                return;
            }

            issues.Add(Info("Preview available", "There is a preview or previous output to review."));
        }

        /// <summary>
        /// Stops at the first problem, in the order captions off, safe-zone guard off, then
        /// caption-quality warnings, so exactly one caption issue is added.
        /// </summary>
        private static void AddCaptionChecks(VideoStoryCardData story, List<ReadyToPostIssue> issues, bool hasCaptionsOn, bool hasNarrationReady, bool rawVideoMode)
        {
            // When Captions is missing, defaults stand in. hasCaptionsOn is then false, so the
            // method returns at the captions-off warning.
            var captions = story.Captions ?? VideoStoryCaptionSettings.CreateDefaults();
            var captionQuality = new CaptionQualityCheckService().Evaluate(story);

            if (!hasCaptionsOn)
            {
                issues.Add(Warning(
                    "Captions are off",
                    rawVideoMode && !hasNarrationReady
                        ? "This can be fine for raw video. Turn captions on if the Short has spoken words."
                        : "Shorts usually perform better when viewers can read the story without sound.",
                    "open_captions",
                    "Check captions"));
                return;
            }

            if (!captions.SafeZoneGuardEnabled)
            {
                issues.Add(Warning(
                    "Caption safe zone is off",
                    "Turn the safe zone guard on so captions stay away from Shorts buttons.",
                    "open_captions",
                    "Check captions"));
                return;
            }

            if (captionQuality.Warnings.Count > 0)
            {
                issues.Add(Warning(
                    "Captions need a quick look",
                    captionQuality.Warnings[0],
                    "open_captions",
                    "Check captions"));
                return;
            }

            issues.Add(Info(
                "Captions ready",
                captions.BurnInEnabled
                    ? "Readable captions will be burned into the final video, with SRT/VTT ready for upload."
                    : "Readable caption sidecars will be saved next to the final video."));
        }

        /// <summary>
        /// Never adds a blocker. Any exception while reading settings or probing the folder becomes
        /// a warning, so a settings failure cannot stop the evaluation.
        /// </summary>
        private static void AddRenderTargetChecks(List<ReadyToPostIssue> issues)
        {
            try
            {
                var outputFolder = SettingsService.Current?.OutputFolder;
                // A blank setting, including a null SettingsService.Current, means the default
                // output folder and is reported as ready.
                if (string.IsNullOrWhiteSpace(outputFolder))
                {
                    issues.Add(Info("Output folder ready", "Obvovo will use its default local output folder."));
                    return;
                }

                // A missing folder only warns, because render is expected to try creating it.
                if (!System.IO.Directory.Exists(outputFolder))
                {
                    issues.Add(Warning(
                        "Output folder will be created",
                        "The selected output folder does not exist yet. Obvovo will try to create it during render.",
                        "open_settings",
                        "Check settings"));
                    return;
                }

                issues.Add(Info("Output folder ready", "The final MP4 will be saved locally."));
            }
            catch
            {
                issues.Add(Warning("Output folder needs a quick check", "Open settings if render cannot save the final video.", "open_settings", "Check settings"));
            }
        }

        /// <summary>
        /// Severity comes from the first blocker, else the first warning, else Green. That issue's
        /// message and action become the summary and primary action unless overrides are given.
        /// Example: issues [Info, Warning A, Blocker B] give Red with B's message and action, even
        /// though A comes first. Blank action text falls back to "Fix this" or "Check this".
        /// </summary>
        private static ReadyToPostResult Build(IReadOnlyList<ReadyToPostIssue> issues, string? overrideTitle = null, string? overrideSummary = null)
        {
            var blocker = issues.FirstOrDefault(x => x.IsBlocker);
            if (blocker is not null)
            {
                return new ReadyToPostResult(
                    ReadyToPostSeverity.Red,
                    overrideTitle ?? "Needs one fix before render",
                    overrideSummary ?? blocker.Message,
                    issues,
                    blocker.ActionKey,
                    string.IsNullOrWhiteSpace(blocker.ActionText) ? "Fix this" : blocker.ActionText);
            }

            var warning = issues.FirstOrDefault(x => x.IsWarning);
            if (warning is not null)
            {
                return new ReadyToPostResult(
                    ReadyToPostSeverity.Amber,
                    overrideTitle ?? "Can render, but check this",
                    overrideSummary ?? warning.Message,
                    issues,
                    warning.ActionKey,
                    string.IsNullOrWhiteSpace(warning.ActionText) ? "Check this" : warning.ActionText);
            }

            return new ReadyToPostResult(
                ReadyToPostSeverity.Green,
                overrideTitle ?? "Ready to render",
                overrideSummary ?? "Story, visuals, timing and captions look ready.",
                issues,
                string.Empty,
                string.Empty);
        }

        private static ReadyToPostIssue Blocker(string title, string message, string actionKey, string actionText)
        {
            return new ReadyToPostIssue(ReadyToPostIssueSeverity.Blocker, title, message, actionKey, actionText);
        }

        private static ReadyToPostIssue Warning(string title, string message, string actionKey = "", string actionText = "")
        {
            return new ReadyToPostIssue(ReadyToPostIssueSeverity.Warning, title, message, actionKey, actionText);
        }

        /// <summary>
        /// Info issues carry no action key or text, so they never supply a primary action, and
        /// Build skips them anyway.
        /// </summary>
        private static ReadyToPostIssue Info(string title, string message)
        {
            return new ReadyToPostIssue(ReadyToPostIssueSeverity.Info, title, message, string.Empty, string.Empty);
        }
    }
}
