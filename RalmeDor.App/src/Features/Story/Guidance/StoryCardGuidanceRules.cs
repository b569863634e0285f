/*
 * Static checks and label builders that decide whether each creator-flow step of a story card is
 * satisfied and what the visual step should say. Most checks take the card and its video story and
 * first ask whether a video source is present, which switches from the image flow (one or three
 * stills, narration, locked hook plan) to a video flow that needs only the video. Disk access
 * happens only when a requireExistingFiles flag is true, except for preview checks, which always
 * need the file. The label builders branch the same way (raw video, single image, three-image
 * flow), and the three-image texts are keyed by the missing slot number that HasMinimumStoryImages
 * reports.
 */
using System;
using System.IO;
using System.Linq;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Guidance;

public static class StoryCardGuidanceRules
{
    /// <summary>
    /// A null story, or one whose narration lines are all blank or whitespace, has no story text.
    /// </summary>
    public static bool HasStoryText(VideoStoryCardData? story)
    {
        if (story is null)
            return false;

        return story.GetNarrationLines().Any(x => !string.IsNullOrWhiteSpace(x.Text));
    }

    /// <summary>
    /// missingSlot is the first empty slot, counted from 1, or 0 when the minimum is met. With
    /// three required and two available, it returns false with slot 3.
    /// </summary>
    public static bool HasMinimumStoryImages(ObdemexCardData? card, VideoStoryCardData? story, out int missingSlot)
    {
        // Reset first so that every true return reports no gap.
        missingSlot = 0;
        // Any video source satisfies the visual requirement outright.
        if (HasVideoSource(card, story, false))
            return true;

        // Paths are counted without checking the disk, so a path to a deleted file still counts as
        // a visual here.
        var requiredVisualCount = GetRequiredVisualCount(story);
        var availableVisualCount = GetAvailableVisualCount(card, story, requireExistingFiles: false);

        // Single-image flow: one visual is enough.
        if (requiredVisualCount <= 1)
        {
            if (availableVisualCount >= 1)
                return true;

            missingSlot = 1;
            return false;
        }

        // The three-image flow checks slots in order, e.g. one available visual fails at the
        // second check and reports slot 2.
        if (availableVisualCount < 1)
        {
            missingSlot = 1;
            return false;
        }

        if (availableVisualCount < 2)
        {
            missingSlot = 2;
            return false;
        }

        if (availableVisualCount < 3)
        {
            missingSlot = 3;
            return false;
        }

        // Three or more visuals meet the requirement; extra visuals change nothing.
        return true;
    }

    public static bool HasMinimumStoryImages(VideoStoryCardData? story, out int missingSlot) =>
        HasMinimumStoryImages(null, story, out missingSlot);

    /// <summary>
    /// Three visuals when metamorphosis is on, otherwise one.
    /// </summary>
    public static int GetRequiredVisualCount(VideoStoryCardData? story) =>
        story?.MetamorphosisEnabled == true ? 3 : 1;

    /// <summary>
    /// Only the story's raw video overrides metamorphosis here; a video path on the card alone does
    /// not turn the three-image flow off.
    /// </summary>
    public static bool UsesThreeImageFlow(VideoStoryCardData? story) =>
        !HasRawVideoSource(story, false) && GetRequiredVisualCount(story) >= 3;

    public static int GetAvailableVisualCount(ObdemexCardData? card, VideoStoryCardData? story, bool requireExistingFiles = false)
    {
        // A video counts as exactly one visual regardless of images.
        if (HasVideoSource(card, story, requireExistingFiles))
            return 1;

        // A null story counts as zero stills, leaving the card's slides as the only source.
        var storyImageCount = story?.GetOrderedStillImageCount(requireExistingFiles) ?? 0;
        var cardImageSlideCount = CountCardImageSlides(card, requireExistingFiles);
        if (storyImageCount > 0)
        {
            // Takes the larger of story stills and card slides, e.g. 2 stills and 3 slides gives
            // 3.
            return storyImageCount > cardImageSlideCount ? storyImageCount : cardImageSlideCount;
        }

        return cardImageSlideCount;
    }

    public static bool HasNarrationReady(VideoStoryCardData? story)
    {
        if (story is null)
            return false;

        // Original sound of a raw video counts as narration.
        if (HasRawVideoSource(story, false) && story.RawVideoUseOriginalAudio)
            return true;

        // A custom audio path counts without checking that the file exists.
        if (HasCustomNarrationAudio(story, false))
            return true;

        // Durations at or below 0.25 s count as no narration.
        if (story.NarrationDurationSeconds > 0.25)
            return true;

        // With no recorded narration duration, the estimate from the story text decides, under the
        // same 0.25 s threshold.
        return story.GetEstimatedVoiceDurationSeconds() > 0.25;
    }

    /// <summary>
    /// Every link in the chain must be present and the plan locked; a null anywhere gives false.
    /// </summary>
    public static bool HasHookPlan(VideoStoryCardData? story) =>
        story?.HookEngine?.AppliedPlan?.HookAuthorityLocked == true;

    public static bool HasOpeningReady(ObdemexCardData? card, VideoStoryCardData? story)
    {
        // For video sources, scene director work, a fresh scene director preview (file not
        // checked) or a locked hook plan all count as a ready opening.
        if (HasVideoSource(card, story, false))
            return HasSceneDirectorWork(story) || HasSceneDirectorPreview(story, false) || HasHookPlan(story);
        return HasHookPlan(story);
    }

    /// <summary>
    /// Fresh previews require the file to exist on disk; a scene director preview is checked before
    /// the hook engine preview.
    /// </summary>
    public static bool HasFreshPreview(VideoStoryCardData? story)
    {
        if (HasSceneDirectorPreview(story, requireExistingFiles: true))
            return true;
        // All four conditions must hold: engine present, preview marked fresh, non-blank path and
        // an existing file.
        return story?.HookEngine is not null &&
               story.HookEngine.LastPreviewFresh &&
               !string.IsNullOrWhiteSpace(story.HookEngine.LastPreviewPath) &&
               File.Exists(story.HookEngine.LastPreviewPath);
    }

    /// <summary>
    /// Falls back to a rendered output file on disk when no fresh preview exists.
    /// </summary>
    public static bool HasPreview(VideoStoryCardData? story, string? outputPath = null)
    {
        if (HasFreshPreview(story))
            return true;

        return !string.IsNullOrWhiteSpace(outputPath) && File.Exists(outputPath);
    }

    /// <summary>
    /// outputPath is not used by either branch.
    /// </summary>
    public static bool CanRender(ObdemexCardData? card, VideoStoryCardData? story, string? outputPath = null)
    {
        // A null story cannot render, even when the card itself carries a video path.
        if (story is null)
            return false;

        // Video-source cards skip story text, narration and hook plan checks.
        if (HasVideoSource(card, story, false))
            return HasMinimumStoryImages(card, story, out _);

        // Image flow also needs a locked hook plan before rendering.
        return HasStoryText(story)
            && HasMinimumStoryImages(card, story, out _)
            && HasNarrationReady(story)
            && HasHookPlan(story);
    }

    /// <summary>
    /// Without a card, only the story's own raw video counts as a video source.
    /// </summary>
    public static bool CanRender(VideoStoryCardData? story, string? outputPath = null) => CanRender(null, story, outputPath);

    /// <summary>
    /// Raw video is checked before the image mode, so it wins even when metamorphosis is on.
    /// </summary>
    public static string BuildVisualStepTitle(VideoStoryCardData? story)
    {
        if (HasRawVideoSource(story, false))
            return "Video source";
        if (!UsesThreeImageFlow(story))
            return "Visual";
        return "Images";
    }

    public static string BuildVisualReadyChip(VideoStoryCardData? story, bool ready)
    {
        if (HasRawVideoSource(story, false))
            return ready ? "Main video ready" : "Main video missing";
        if (UsesThreeImageFlow(story))
        {
            return ready ? "3 key images ready" : "Images still missing";
        }

        return ready ? "Main visual ready" : "Main visual missing";
    }

    /// <summary>
    /// Slot numbers outside 1 to 3, including 0, fall to the generic text.
    /// </summary>
    public static string BuildVisualNextTitle(VideoStoryCardData? story, int missingSlot)
    {
        if (HasRawVideoSource(story, false))
            return "Add Video 1 as the main Short source";
        if (!UsesThreeImageFlow(story))
            return "Add the main visual";

        return missingSlot switch
        {
            1 => "Add the hook image",
            2 => "Add the build image",
            3 => "Add the payoff image",
            _ => "Add the next image"
        };
    }

    /// <summary>
    /// Uses the same slot mapping as BuildVisualNextTitle so title and detail describe the same
    /// image.
    /// </summary>
    public static string BuildVisualNextDetail(VideoStoryCardData? story, int missingSlot)
    {
        if (HasRawVideoSource(story, false))
            return "Drop one MP4 into Video 1 and keep the raw-video checkbox on. Scene Director can add effects on top later.";
        if (!UsesThreeImageFlow(story))
            return "Pick the main still image that the short should loop and build around.";

        return missingSlot switch
        {
            1 => "Pick the first visual that makes people stop scrolling.",
            2 => "Pick the middle visual that raises curiosity.",
            3 => "Pick the final visual that delivers the reveal.",
            _ => "The story still needs another required image."
        };
    }

    public static string BuildWizardVisualTitle(VideoStoryCardData? story)
    {
        if (HasRawVideoSource(story, false))
            return "Step 3 · Add the main video";
        if (!UsesThreeImageFlow(story))
            return "Step 3 · Place the main visual";
        return "Step 3 · Place the three key images";
    }

    /// <summary>
    /// In single-image mode any nonzero missingSlot means the one visual is still missing.
    /// </summary>
    public static string BuildWizardVisualDetail(VideoStoryCardData? story, int missingSlot)
    {
        if (HasRawVideoSource(story, false))
            return "Use one MP4 as the main Short source. Keep original video sound, add custom narration, or render it silent.";
        if (!UsesThreeImageFlow(story))
        {
            return missingSlot > 0
                ? "Pick the main image that the short should loop and build around."
                : "The main still image is already in place.";
        }

        return missingSlot switch
        {
            1 => "Pick the first image that stops the scroll.",
            2 => "Pick the middle image that raises curiosity.",
            3 => "Pick the final image that delivers the payoff.",
            _ => "Hook, build, and payoff images are all in place."
        };
    }

    /// <summary>
    /// A null preset hint falls back to the generic hook, build, payoff text.
    /// </summary>
    public static string BuildWizardVisualWhy(VideoStoryCardData? story, string? presetHint)
    {
        if (HasRawVideoSource(story, false))
            return "Video 1 sets the length and pace. Scene Director only adds visual polish on top.";
        if (!UsesThreeImageFlow(story))
            return "Single-image mode still needs one strong visual. The looped still becomes the anchor for the whole short.";
        return presetHint ?? "The guide uses a simple visual arc: hook, build, payoff.";
    }

    /// <summary>
    /// File existence is checked only when requireExistingFiles is true; otherwise a video
    /// extension on the path is enough.
    /// </summary>
    public static bool HasVideoSource(ObdemexCardData? card, VideoStoryCardData? story, bool requireExistingFiles = false)
    {
        // Checks run in order: story raw video, card MediaPath, card VideoPath, then slides; the
        // first hit returns.
        if (HasRawVideoSource(story, requireExistingFiles))
            return true;

        if (IsExistingVideoPath(card?.MediaPath, requireExistingFiles))
            return true;

        if (IsExistingVideoPath(card?.VideoPath, requireExistingFiles))
            return true;

        // Any one slide with a video path is enough.
        if (card?.Slides?.Any(slide => slide is not null && IsExistingVideoPath(slide.VideoPath, requireExistingFiles)) == true)
            return true;

        return false;
    }

    public static bool HasRawVideoSource(VideoStoryCardData? story, bool requireExistingFiles = false)
    {
        // A null story has no raw video.
        if (story is null)
            return false;

        // Any exception from the story's own check is treated as no raw video.
        try
        {
            return story.HasRawVideoSource(requireExistingFiles);
        }
        catch
        {
            return false;
        }
    }

    public static bool HasCustomNarrationAudio(VideoStoryCardData? story, bool requireExistingFiles = false)
    {
        // The path is read before the enable flag, so a blank path fails regardless of the flag.
        var path = story?.Audio?.CustomNarrationAudioPath;
        if (string.IsNullOrWhiteSpace(path))
            return false;

        // Only an explicit false disables the path; a null audio setting keeps it enabled.
        if (story?.Audio?.UseCustomNarrationAudio == false)
            return false;

        // When existence is not required, a non-blank enabled path is enough.
        return !requireExistingFiles || File.Exists(path);
    }

    public static bool HasSceneDirectorPreview(VideoStoryCardData? story, bool requireExistingFiles)
    {
        // A blank preview path fails before the freshness flag is looked at.
        if (story is null || string.IsNullOrWhiteSpace(story.SceneDirectorBasePreviewPath))
            return false;

        // The preview must be marked fresh; the file check is applied only on request.
        return story.SceneDirectorBasePreviewFresh &&
               (!requireExistingFiles || File.Exists(story.SceneDirectorBasePreviewPath));
    }

    /// <summary>
    /// Any one of the four signals counts as scene director work.
    /// </summary>
    public static bool HasSceneDirectorWork(VideoStoryCardData? story) =>
        story is not null &&
        (story.SceneDirectorRenderOverrideEnabled ||
         story.SceneDirectorProjectedPlan is not null ||
         story.SceneDirectorCommittedSnapshot is not null ||
         story.HasSceneDirectorTimeline());

    /// <summary>
    /// Counts slides with a usable image path; a null slide list is treated as empty.
    /// </summary>
    private static int CountCardImageSlides(ObdemexCardData? card, bool requireExistingFiles)
    {
        if (card is null)
            return 0;

        var validCount = 0;
        foreach (var slide in card.Slides ?? Enumerable.Empty<ObdemexSlide>())
        {
            // Null slides and slides with a blank image path are skipped rather than counted.
            if (slide is null || string.IsNullOrWhiteSpace(slide.ImagePath))
                continue;
            // With the flag on, a slide whose image file is missing is skipped the same way.
            if (requireExistingFiles && !File.Exists(slide.ImagePath))
                continue;
            validCount++;
        }

        // The card's own ImagePath is a fallback used only when no slide has an image.
        if (validCount > 0)
            return validCount;

        // The card image counts as one visual only if it is non-blank and, when required, exists.
        return !string.IsNullOrWhiteSpace(card.ImagePath) && (!requireExistingFiles || File.Exists(card.ImagePath))
            ? 1
            : 0;
    }

    private static bool IsExistingVideoPath(string? path, bool requireExistingFiles)
    {
        // The extension check runs first, so non-video paths never reach the disk check.
        if (IsVideoFilePath(path) == false)
            return false;
        return !requireExistingFiles || File.Exists(path);
    }

    private static bool IsVideoFilePath(string? path)
    {
        // Null, empty or whitespace paths are never video.
        if (string.IsNullOrWhiteSpace(path))
            return false;

        // Only the extension is checked, case-insensitively, after trimming.
        var extension = Path.GetExtension(path.Trim());
        // Five extensions are accepted, e.g. "clip.MP4 " trims to ".MP4" and matches, while ".m4v"
        // does not.
        return extension.Equals(".mp4", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".mov", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".mkv", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".webm", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".avi", StringComparison.OrdinalIgnoreCase);
    }
}
