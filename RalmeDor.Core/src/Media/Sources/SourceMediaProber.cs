/*
 * Turns a local file into SourceMediaInfo by trying a video probe, then an audio probe when the
 * video gives no positive duration. Blank paths, missing files and the listed image extensions
 * return null without probing.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.Core.RenderEngineV2.Media;

namespace RalmeDor.Core.Media.Sources;

/// <summary>
/// Probes a local file with ffprobe through the media loader: the video stream first, then the
/// audio stream. Images and files that cannot be probed give null.
/// </summary>
public sealed class SourceMediaProber
{
    private readonly MediaLoader _loader = new();

    public async Task<SourceMediaInfo?> ProbeAsync(string localPath, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath)) return null;

        var ext = Path.GetExtension(localPath).ToLowerInvariant();
        // The extension is lower-cased first, so photo.JPG also returns null.
        if (ext is ".png" or ".jpg" or ".jpeg" or ".webp" or ".bmp") return null;

        var video = await _loader.ProbeVideoAsync(new FileMediaSource("probe", MediaType.Video, localPath), ct).ConfigureAwait(false);
        if (video != null && video.Duration > TimeSpan.Zero)
        {
            return new SourceMediaInfo
            {
                DurationSeconds = video.Duration.TotalSeconds,
                Width = video.Width,
                Height = video.Height,
                FrameRate = video.FrameRate,
                HasVideo = true
            };
        }

        // Files with no usable video duration land here; only duration and HasAudio are set, so
        // size and frame rate stay zero, meaning unknown.
        var audio = await _loader.ProbeAudioAsync(new FileMediaSource("probe", MediaType.Audio, localPath), ct).ConfigureAwait(false);
        if (audio != null && audio.Duration > TimeSpan.Zero)
        {
            return new SourceMediaInfo { DurationSeconds = audio.Duration.TotalSeconds, HasAudio = true };
        }

        return null;
    }
}
