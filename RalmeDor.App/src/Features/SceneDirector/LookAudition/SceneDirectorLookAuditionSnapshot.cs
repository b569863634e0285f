/*
 * Holds a fixed description of what a look audition previews: a trimmed source path or null, a
 * display label, the video and demo-fallback flags, and the selected target. It also picks a
 * status line for the UI from these values.
 */
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.SceneDirector.LookAudition;

public sealed class SceneDirectorLookAuditionSnapshot
{
    public SceneDirectorLookAuditionSnapshot(
        string? sourcePath,
        string label,
        bool isVideo,
        bool usesDemoFallback,
        SceneDirectorTargetBinding? selectedTarget = null,
        bool usedTargetCrop = false)
    {
        SourcePath = string.IsNullOrWhiteSpace(sourcePath) ? null : sourcePath.Trim();
        Label = string.IsNullOrWhiteSpace(label) ? "Demo preview" : label.Trim();
        IsVideo = isVideo;
        UsesDemoFallback = usesDemoFallback;
        SelectedTarget = selectedTarget?.Clone();
        // A crop only counts when a target exists, so UsedTargetCrop stays false without a target
        // even if the caller asked for a crop.
        UsedTargetCrop = usedTargetCrop && SelectedTarget is not null;
    }

    public string? SourcePath { get; }
    public string Label { get; }
    public bool IsVideo { get; }
    public bool UsesDemoFallback { get; }
    public SceneDirectorTargetBinding? SelectedTarget { get; }
    public bool UsedTargetCrop { get; }

    /// <summary>
    /// Checks run in priority order. Demo fallback wins, then a target crop, then a target-mode
    /// request with no target, then video versus still.
    /// </summary>
    public string BuildStatusLine(SceneDirectorLookPreviewMode mode)
    {
        if (UsesDemoFallback)
        {
            return "Scene not ready, using a demo preview.";
        }

        if (UsedTargetCrop)
        {
            return $"Showing selected area from {Label}.";
        }

        if (mode == SceneDirectorLookPreviewMode.SelectedTarget && SelectedTarget is null)
        {
            return "Pick an area to see close-up previews.";
        }

        return IsVideo ? "Showing current scene from video preview." : $"Showing current scene: {Label}.";
    }
}
