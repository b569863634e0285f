/*
 * Chooses the one media file the Scene Director should work on for a card and its story. It walks
 * a fixed priority list of candidate paths and returns the first that names an existing file, or
 * null when none does. Every candidate goes through TryCreateExisting, which trims the path,
 * checks the file system and wraps the result in a SceneDirectorMediaSource with a display label
 * and a video flag taken from the extension. Resolving the clean base preview can also write to
 * the story, marking its cached base preview stale.
 */
using System;
using System.IO;
using System.Linq;
using Serilog;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.SceneDirector;

public static class SceneDirectorMediaResolver
{
    private static readonly ILogger Log = Serilog.Log.ForContext(typeof(SceneDirectorMediaResolver));

    public static SceneDirectorMediaSource Resolve(ObdemexCardData card, VideoStoryCardData story)
    {
        if (card is null) throw new ArgumentNullException(nameof(card));
        if (story is null) throw new ArgumentNullException(nameof(story));

        // A raw video source beats every generated preview. This is the only branch that logs
        // which source won.
        if (story.HasRawVideoSource(true) &&
            TryCreateExisting(story.GetRawVideoSourcePath(true), "raw video source", out var rawVideoSource))
        {
            Log.Information(
                "[SD_RAW_VIDEO_MEDIA_RESOLVED] Source=RawVideo Path={Path} Policy=PreferRawVideoOverGeneratedPreview",
                rawVideoSource?.Path ?? "<none>");
            return rawVideoSource;
        }

        if (TryCreateExisting(ResolveSceneDirectorBasePreviewPath(story), "scene director clean base", out var basePreviewSource))
            return basePreviewSource;

        if (TryCreateExisting(card.MediaPath, "card video", out var cardVideoSource)) return cardVideoSource;

        // Units are tried in the order the story returns them, and null units are skipped. For
        // each unit, its own source file is tried before its visual anchor image, and both are
        // tried before the next unit.
        foreach (var unit in story.GetPreferredAdaptiveStoryMediaUnits(true).Where(x => x is not null))
        {
            if (TryCreateExisting(
                unit.SourcePath,
                unit.IsVideoClip ? "story video · " + unit.DisplayName : "story image · " + unit.DisplayName,
                out var adaptiveUnitSource)) return adaptiveUnitSource;
            if (TryCreateExisting(unit.ResolveVisualAnchorPath(), "story image · " + unit.DisplayName, out var adaptiveAnchorSource)) return adaptiveAnchorSource;
        }

        if (TryCreateExisting(story.ResolvePreferredAdaptiveAnchorPath(true), "story anchor", out var preferredAnchorSource)) return preferredAnchorSource;
        if (TryCreateExisting(card.ImagePath, "card image", out var cardImageSource)) return cardImageSource;
        // The remaining fallbacks run in this order: the fresh live hook preview, the newest
        // full-timeline temp preview, the final render output, and finally the newest temp preview
        // of any kind.
        if (TryCreateExisting(ResolveCurrentHookPreviewPath(story), "live story preview", out var livePreviewSource)) return livePreviewSource;
        if (TryCreateExisting(GetLatestGeneratedPreviewPath(card, requireFullTimeline: true), "story preview", out var fullPreviewSource)) return fullPreviewSource;
        if (TryCreateExisting(card.OutputPath, "final render", out var outputSource)) return outputSource;
        if (TryCreateExisting(GetLatestGeneratedPreviewPath(card, requireFullTimeline: false), "working preview", out var workingPreviewSource)) return workingPreviewSource;
        return null;
    }

    /// <summary>
    /// Yields the hook engine's last preview path only when the hook state exists, that preview is
    /// marked fresh and the path is not blank. Otherwise it returns null so Resolve falls through.
    /// </summary>
    private static string ResolveCurrentHookPreviewPath(VideoStoryCardData story)
    {
        var state = story.HookEngine;
        if (state is null) return null;
        if (!state.LastPreviewFresh) return null;
        if (string.IsNullOrWhiteSpace(state.LastPreviewPath)) return null;
        return state.LastPreviewPath;
    }

    private static string ResolveSceneDirectorBasePreviewPath(VideoStoryCardData story)
    {
        if (story is null) return null;
        if (!story.SceneDirectorBasePreviewFresh) return null;
        if (string.IsNullOrWhiteSpace(story.SceneDirectorBasePreviewPath)) return null;
        // A base preview flagged fresh is still rejected when the motion-mode helper says it does
        // not match the current mode. In that case the story is changed: the fresh flag is cleared
        // and a summary naming the mode label is stored, so later calls stop at the freshness
        // check above.
        if (!SceneDirectorBaseMotionModeHelper.HasCurrentFreshPreviewForMode(story))
        {
            story.SceneDirectorBasePreviewFresh = false;
            story.SceneDirectorBasePreviewTimingSummary =
                "Scene Director base preview was rebuilt because the stored preview cache is stale for " +
                SceneDirectorBaseMotionModeHelper.GetLabel(story.SceneDirectorBaseMotionMode) +
                " motion.";
            return null;
        }

        return story.SceneDirectorBasePreviewPath;
    }

    private static string GetLatestGeneratedPreviewPath(ObdemexCardData card, bool requireFullTimeline)
    {
        if (card is null) return null;

        // Temp previews live under the app base directory in Temp/VideoStoryPreview, in a folder
        // named by the card id as 32 hex digits without hyphens.
        var tempDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp", "VideoStoryPreview", card.Id.ToString("N"));
        if (!Directory.Exists(tempDir)) return null;

        var candidates = Directory.GetFiles(tempDir, "preview_*.mp4").Where(File.Exists);
        if (requireFullTimeline)
            candidates = candidates.Where(IsFullTimelinePreviewPath);

        // The newest file by UTC last write time wins, and an empty candidate set yields null.
        return candidates
            .OrderByDescending(file => File.GetLastWriteTimeUtc(file))
            .FirstOrDefault();
    }
    /// <summary>
    /// A name counts as full-timeline when it contains "full", "timeline" or "story" in any letter
    /// case. For example, preview_full_01.mp4 qualifies and preview_03.mp4 does not.
    /// </summary>
    private static bool IsFullTimelinePreviewPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var name = Path.GetFileName(path);
        return name.IndexOf("full", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("timeline", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("story", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool TryCreateExisting(string path, string label, out SceneDirectorMediaSource source)
    {
        source = null;
        if (string.IsNullOrWhiteSpace(path)) return false;

        // Only surrounding whitespace is removed, and the trimmed path is what gets checked and
        // stored. A relative path is resolved against the current directory.
        var expanded = path.Trim();
        if (!File.Exists(expanded)) return false;

        source = new SceneDirectorMediaSource(expanded, label, IsVideoPath(expanded));
        return true;
    }

    private static bool IsVideoPath(string path)
    {
        // Lowercasing makes the match case-insensitive. A file with no extension gives an empty
        // string and is treated as an image.
        var ext = Path.GetExtension(path)?.ToLowerInvariant();
        return ext is ".mp4" or ".mov" or ".m4v" or ".avi" or ".wmv" or ".mkv" or ".webm";
    }
}
