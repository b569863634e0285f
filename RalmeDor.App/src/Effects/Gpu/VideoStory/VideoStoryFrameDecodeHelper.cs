using System.Diagnostics;
using System.Globalization;
using RalmeDor.Core.Helpers;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

/// <summary>
/// CPU decode of a slide's video clip into output-sized frames through ffmpeg: the clip is read
/// from its start offset for the slide's duration, resampled to the output frame rate and
/// cover-fitted to the output size. A clip shorter than the slide holds its last frame.
/// </summary>
public static class VideoStoryFrameDecodeHelper
{
    /// <summary>
    /// Every frame counts as active, so every frame stays RGBA.
    /// </summary>
    public static Task<List<FrameContainer>> DecodeVideoFramesAsync(
        VideoMediaSource video,
        SlideRenderInfo slide,
        RenderJob job,
        int targetFrameCount,
        CancellationToken ct)
        => DecodeAsync(video, slide, job, targetFrameCount, _ => true, ct);

    /// <summary>
    /// Frames the predicate marks active stay RGBA for the effect passes; the others are converted
    /// to NV12 at once, ready for the encoder.
    /// </summary>
    public static Task<List<FrameContainer>> DecodeVideoFramesMixedForEncoderAsync(
        VideoMediaSource video,
        SlideRenderInfo slide,
        RenderJob job,
        int targetFrameCount,
        Func<int, bool> isActiveFrame,
        CancellationToken ct)
        => DecodeAsync(video, slide, job, targetFrameCount, isActiveFrame ?? (_ => true), ct);

    private static async Task<List<FrameContainer>> DecodeAsync(
        VideoMediaSource video,
        SlideRenderInfo slide,
        RenderJob job,
        int targetFrameCount,
        Func<int, bool> isActiveFrame,
        CancellationToken ct)
    {
        if (video == null || string.IsNullOrWhiteSpace(video.PhysicalPath))
            throw new InvalidOperationException("[VS_GPU_ERROR] VideoMediaSource path missing.");
        if (job?.OutputSettings == null)
            throw new InvalidOperationException("[VS_GPU_ERROR] OutputSettings missing.");

        string ffmpeg = FfmpegHelper.GetResolvedFfmpegPath()
                        ?? throw new InvalidOperationException("[VS_VIDEO_DECODE] ffmpeg was not found.");
        int width = job.OutputSettings.Width;
        int height = job.OutputSettings.Height;
        // A frame rate of zero or below falls back to 30 fps.
        double fps = job.OutputSettings.FrameRate > 0 ? job.OutputSettings.FrameRate : 30.0;
        // At least one frame is always produced, even for a zero or negative target.
        int frameCount = Math.Max(1, targetFrameCount);
        // checked makes an oversized frame throw OverflowException rather than give a wrong buffer
        // size. For example, 1920x1080 needs 8,294,400 bytes.
        int frameBytes = checked(width * height * 4);
        // Without a positive slide duration, the read length comes from the frames: 90 frames at
        // 30 fps read 3 s.
        double duration = slide?.DurationSeconds > 0 ? slide.DurationSeconds : frameCount / fps;

        var psi = new ProcessStartInfo
        {
            FileName = ffmpeg,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // Negative start offsets are clamped to 0.
        foreach (var arg in BuildArguments(video.PhysicalPath, Math.Max(0, video.StartOffsetSeconds), duration, fps, width, height))
            psi.ArgumentList.Add(arg);

        var frames = new List<FrameContainer>(frameCount);
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("[VS_VIDEO_DECODE] ffmpeg did not start.");
        // Stderr is drained concurrently so ffmpeg cannot block on a full error pipe while stdout
        // is being read.
        var stderr = process.StandardError.ReadToEndAsync(ct);
        try
        {
            var stdout = process.StandardOutput.BaseStream;
            byte[] last = null;
            while (frames.Count < frameCount)
            {
                // Each frame gets a new array. The frame is built on it, and last may pass it to
                // padding frames, so it must not be reused for the next read.
                var buffer = new byte[frameBytes];
                int read = 0;
                while (read < frameBytes)
                {
                    // A read can return fewer bytes than asked for; the loop continues until the
                    // frame is whole or the stream ends.
                    int n = await stdout.ReadAsync(buffer.AsMemory(read, frameBytes - read), ct).ConfigureAwait(false);
                    if (n == 0) break;
                    read += n;
                }

                // A partial trailing frame is dropped and ends decoding.
                if (read < frameBytes)
                    break;

                last = buffer;
                frames.Add(CreateFrame(buffer, frames.Count, frameCount, width, height, fps, isActiveFrame));
            }

            // When no full frame was read, the code waits for exit so the stderr text in the
            // exception is complete.
            if (last == null)
            {
                await process.WaitForExitAsync(ct).ConfigureAwait(false);
                throw new InvalidOperationException("[VS_VIDEO_DECODE] ffmpeg returned no frames: " + (await stderr.ConfigureAwait(false)).Trim());
            }

            // A clip shorter than the slide repeats its last decoded frame until frameCount is
            // reached.
            while (frames.Count < frameCount)
                frames.Add(CreateFrame(last, frames.Count, frameCount, width, height, fps, isActiveFrame));
        }
        finally
        {
            // Stops ffmpeg when reading ends early through enough frames, cancellation or an
            // error. If the process exits between the check and Kill, the
            // InvalidOperationException is ignored.
            if (!process.HasExited)
            {
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            }
        }

        return frames;
    }

    /// <summary>
    /// Invariant formatting keeps a decimal point whatever the locale. Scaling with increase and
    /// then cropping gives a cover fit. Audio is dropped, and raw RGBA goes to stdout.
    /// </summary>
    public static IReadOnlyList<string> BuildArguments(string path, double startSeconds, double durationSeconds, double fps, int width, int height)
    {
        var inv = CultureInfo.InvariantCulture;
        return new[]
        {
            "-v", "error",
            "-ss", startSeconds.ToString("0.###", inv),
            "-t", durationSeconds.ToString("0.###", inv),
            "-i", path,
            "-vf", $"fps={fps.ToString("0.###", inv)},scale={width}:{height}:force_original_aspect_ratio=increase,crop={width}:{height}",
            "-an",
            "-f", "rawvideo",
            "-pix_fmt", "rgba",
            "pipe:1"
        };
    }

    private static FrameContainer CreateFrame(byte[] rgba, int index, int total, int width, int height, double fps, Func<int, bool> isActiveFrame)
    {
        var timestamp = TimeSpan.FromSeconds(index / fps);
        // NV12 is used only for inactive frames with even width and height, because chroma is
        // taken per 2x2 block. Odd sizes stay RGBA.
        bool nv12 = !isActiveFrame(index) && (width & 1) == 0 && (height & 1) == 0;
        var raw = nv12
            ? new RawFrame(RgbaToNv12(rgba, width, height), width, height, "nv12", timestamp)
            : new RawFrame(rgba, width, height, "rgba", timestamp);
        return new FrameContainer(index, total, raw);
    }

    /// <summary>
    /// BT.709 limited range: a full Y plane, then one interleaved U/V pair per 2x2 block from the
    /// block's average colour.
    /// </summary>
    public static byte[] RgbaToNv12(byte[] rgba, int width, int height)
    {
        // The Y plane holds w*h bytes and the UV plane holds half that: 1920x1080 gives 3,110,400
        // bytes.
        var nv12 = new byte[width * height * 3 / 2];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int i = (y * width + x) * 4;
                // White (255,255,255) gives about 235 and black gives 16, the limited-range
                // bounds.
                double luma = 16 + 0.1826 * rgba[i] + 0.6142 * rgba[i + 1] + 0.0620 * rgba[i + 2];
                nv12[y * width + x] = (byte)Math.Clamp((int)Math.Round(luma), 0, 255);
            }
        }

        int uvOffset = width * height;
        for (int y = 0; y < height; y += 2)
        {
            for (int x = 0; x < width; x += 2)
            {
                double r = 0, g = 0, b = 0;
                for (int dy = 0; dy < 2; dy++)
                {
                    for (int dx = 0; dx < 2; dx++)
                    {
                        // This reads row y+1 and column x+1, so it relies on the even sizes that
                        // CreateFrame checks.
                        int i = ((y + dy) * width + x + dx) * 4;
                        r += rgba[i];
                        g += rgba[i + 1];
                        b += rgba[i + 2];
                    }
                }

                r /= 4; g /= 4; b /= 4;
                // Each UV row holds width bytes: width/2 U,V pairs for one pair of Y rows.
                int o = uvOffset + (y / 2) * width + x;
                // The U and V coefficients each sum to zero, so grey pixels give exactly 128.
                nv12[o] = (byte)Math.Clamp((int)Math.Round(128 - 0.1006 * r - 0.3386 * g + 0.4392 * b), 0, 255);
                nv12[o + 1] = (byte)Math.Clamp((int)Math.Round(128 + 0.4392 * r - 0.3989 * g - 0.0403 * b), 0, 255);
            }
        }

        return nv12;
    }
}
