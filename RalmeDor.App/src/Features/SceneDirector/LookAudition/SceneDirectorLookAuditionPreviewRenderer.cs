/*
 * Builds a short run of replay frames for a look over a snapshot, and a string key that identifies
 * such a preview. RenderFramesAsync asks the poster service for 16 frames at evenly spaced phases
 * from 0 to 1. It checks cancellation before each frame and yields now and then, so the calling
 * thread is not held for the whole loop. It then logs the frame count through a throttling gate.
 */
using System.Windows.Media;
using RalmeDor.App.Features.SceneDirector.Diagnostics;

namespace RalmeDor.App.Features.SceneDirector.LookAudition;

public sealed class SceneDirectorLookAuditionPreviewRenderer
{
    private const int FrameCount = 16;
    private readonly SceneDirectorLookAuditionPosterService _posterService = new();
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext("Component", nameof(SceneDirectorLookAuditionPreviewRenderer));

    public async Task<IReadOnlyList<ImageSource>> RenderFramesAsync(
        SceneDirectorLookAuditionSnapshot snapshot,
        SceneDirectorLookAuditionItem item,
        CancellationToken cancellationToken)
    {
        // Null inputs and placeholder items give an empty list instead of frames.
        if (snapshot is null || item is null || item.IsPlaceholder)
        {
            return Array.Empty<ImageSource>();
        }

        var frames = new List<ImageSource>(FrameCount);
        for (var i = 0; i < FrameCount; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Phase runs from 0 to 1 inclusive: frame 0 is 0.0, frame 5 is 5/15, about 0.333, and
            // frame 15 is 1.0.
            var phase = i / (double)(FrameCount - 1);
            frames.Add(_posterService.CreateReplayFrame(snapshot, item, phase));
            // Yields on frames 0, 4, 8 and 12, which is four times per render.
            if (i % 4 == 0)
            {
                await Task.Yield();
            }
        }

        LogThrottled("SD_LOOK_AUDITION_PREVIEW_RENDERED", item.LookId, frames.Count);
        return frames;
    }

    /// <summary>
    /// Joins source path, video flag, mode, target geometry, look id and accent with "|". The
    /// geometry is formatted with the invariant culture, so the key does not change with locale.
    /// Null parts become fixed placeholder text.
    /// </summary>
    public static string BuildCacheKey(
        SceneDirectorLookAuditionSnapshot snapshot,
        SceneDirectorLookAuditionItem item,
        SceneDirectorLookPreviewMode previewMode)
        => string.Join("|",
            snapshot?.SourcePath ?? "demo",
            snapshot?.IsVideo ?? false,
            previewMode,
            snapshot?.SelectedTarget is { } target
                ? FormattableString.Invariant($"{target.XNorm},{target.YNorm},{target.WidthNorm},{target.HeightNorm},{target.RadiusNorm}")
                : "none",
            item?.LookId ?? "look",
            item?.AccentHex ?? "#47DEFF");

    private static void LogThrottled(string tag, string key, int frames)
    {
        if (!SceneDirectorLogGate.ShouldLog(tag, key, TimeSpan.FromSeconds(10), out var suppressed))
        {
            return;
        }

        SceneDirectorLogGate.WriteSuppressedSummary(Log, tag, key, suppressed, TimeSpan.FromSeconds(10));
        Log.Debug("[{Tag}] Look={LookId} Frames={Frames}", tag, key, frames);
    }
}
