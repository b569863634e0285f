using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.Core.Helpers;

namespace RalmeDor.App.Publishing.Services;

public sealed partial class PublishPackThumbnailExtractor
{
    private const int FinisherVariantCount = 4;

    /// <summary>
    /// Cover variants for the thumbnail finisher: one still from each quarter of the video's 5–95 %
    /// span, at a point the seed picks, so another seed gives other frames. They are written to
    /// thumbnail_finisher/thumbnail_finisher_{seed}_{n}.png next to the video; a video of 1 s or
    /// less gives its opening frame only. A missing video or FFmpeg gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<string>> CreateFinisherVariantsAsync(string videoPath, int seed, CancellationToken ct)
    {
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
            return result;

        var folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(videoPath))!, "thumbnail_finisher");
        Directory.CreateDirectory(folder);
        await FfmpegHelper.CheckStatusAsync().ConfigureAwait(false);
        var durationSeconds = FfmpegHelper.ProbeAudioDurationSeconds(videoPath);

        var random = new Random(seed);
        var count = durationSeconds > 1 ? FinisherVariantCount : 1;
        for (var i = 0; i < count; i++)
        {
            var seconds = durationSeconds > 1
                ? Math.Min(durationSeconds * (0.05 + 0.9 * (i + random.NextDouble()) / count), durationSeconds - 0.12)
                : 0.05;
            var output = Path.Combine(folder, $"thumbnail_finisher_{seed:00}_{i + 1}.png");
            await TryExtractTimedFrameAsync(videoPath, seconds, output, result, ct).ConfigureAwait(false);
        }

        return result;
    }
}
