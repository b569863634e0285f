/*
 * Picks the best available source for a look audition and returns it as a snapshot. The order is
 * an existing still media source, then a still preview file found from the story, then an existing
 * media source even if it is video, and last a demo fallback with no path. Story previews are
 * tried as a fresh Scene Director base preview, then a fresh hook engine preview, then the
 * preferred cinematic adaptive anchor. Each is accepted only if it has a still image extension and
 * exists on disk.
 */
using System.IO;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.SceneDirector.LookAudition;

public sealed class SceneDirectorLookAuditionSnapshotService
{
    public SceneDirectorLookAuditionSnapshot Capture(
        VideoStoryCardData? story,
        SceneDirectorMediaSource? mediaSource,
        SceneDirectorLookPreviewMode mode,
        SceneDirectorTargetBinding? selectedTarget = null)
    {
        // A default mode counts as none chosen. It becomes SelectedTarget when a target is given
        // and CurrentShot otherwise. The resolved mode only decides whether the snapshot requests
        // a target crop.
        var requestedMode = mode == default(SceneDirectorLookPreviewMode)
            ? selectedTarget is not null ? SceneDirectorLookPreviewMode.SelectedTarget : SceneDirectorLookPreviewMode.CurrentShot
            : mode;

        if (mediaSource is not null && mediaSource.Exists() && !mediaSource.IsVideo)
        {
            return new SceneDirectorLookAuditionSnapshot(
                mediaSource.Path,
                mediaSource.DisplayLabel,
                false,
                false,
                selectedTarget,
                requestedMode == SceneDirectorLookPreviewMode.SelectedTarget);
        }

        // A still from the story is preferred over a video source, so a video scene previews from
        // a still frame when one is found.
        var fallbackStill = ResolveFallbackStillPreview(story);
        if (!string.IsNullOrWhiteSpace(fallbackStill) && File.Exists(fallbackStill))
        {
            return new SceneDirectorLookAuditionSnapshot(
                fallbackStill,
                mediaSource?.IsVideo == true ? "current scene still" : "story preview",
                false,
                false,
                selectedTarget,
                requestedMode == SceneDirectorLookPreviewMode.SelectedTarget);
        }

        if (mediaSource is not null && mediaSource.Exists())
        {
            return new SceneDirectorLookAuditionSnapshot(
                mediaSource.Path,
                mediaSource.DisplayLabel,
                mediaSource.IsVideo,
                false,
                selectedTarget,
                requestedMode == SceneDirectorLookPreviewMode.SelectedTarget);
        }

        // The demo fallback never requests a crop, whatever the mode.
        return new SceneDirectorLookAuditionSnapshot(null, "demo preview", false, true, selectedTarget, false);
    }

    private static string? ResolveFallbackStillPreview(VideoStoryCardData? story)
    {
        if (story is null)
        {
            return null;
        }

        if (story.SceneDirectorBasePreviewFresh &&
            IsStillPath(story.SceneDirectorBasePreviewPath) &&
            File.Exists(story.SceneDirectorBasePreviewPath))
        {
            return story.SceneDirectorBasePreviewPath;
        }

        // When HookEngine is null, the ?? false makes the test fail at once, so the later
        // HookEngine member reads only run on a non-null engine.
        if ((story.HookEngine?.LastPreviewFresh ?? false) &&
            IsStillPath(story.HookEngine.LastPreviewPath) &&
            File.Exists(story.HookEngine.LastPreviewPath))
        {
            return story.HookEngine.LastPreviewPath;
        }

        var fallbackAnchor = story.ResolvePreferredAdaptiveAnchorPath(cinematicOnly: true);
        return IsStillPath(fallbackAnchor) && File.Exists(fallbackAnchor) ? fallbackAnchor : null;
    }

    private static bool IsStillPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // The extension check ignores case: "shot.PNG" passes, while "clip.mp4" and paths with no
        // extension fail.
        var extension = Path.GetExtension(path)?.ToLowerInvariant();
        return extension is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".webp";
    }
}
