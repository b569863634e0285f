using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using RalmeDor.Core.RenderEngineV2.Frames;

namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// Encodes rendered ambient frames to an MP4 by piping their RGBA bytes into FFmpeg as raw
/// video. Frames without CPU pixels are skipped.
/// </summary>
internal static class SceneDirectorAmbientSegmentOutputWriter
{
    public static void WriteMp4(
        IReadOnlyList<FrameContainer> frames,
        int width,
        int height,
        double frameRate,
        string outputPath,
        string? ffmpegPath,
        CancellationToken cancellationToken)
    {
        // Invalid arguments return without encoding and without throwing, so no output file is
        // created.
        if (frames == null || frames.Count == 0 || string.IsNullOrWhiteSpace(outputPath) ||
            string.IsNullOrWhiteSpace(ffmpegPath) || width <= 0 || height <= 0)
        {
            return;
        }

        string? folder = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardError = true
        };
        foreach (var arg in new[]
                 {
                     "-y", "-hide_banner", "-loglevel", "error",
                     "-f", "rawvideo", "-pix_fmt", "rgba",
                     "-s", width.ToString(CultureInfo.InvariantCulture) + "x" + height.ToString(CultureInfo.InvariantCulture),
                     "-r", (frameRate > 0 ? frameRate : 30).ToString("0.###", CultureInfo.InvariantCulture),
                     "-i", "-",
                     "-an", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-preset", "veryfast",
                     outputPath
                 })
        {
            startInfo.ArgumentList.Add(arg);
        }

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("FFmpeg did not start.");
        // Stderr is read concurrently, so FFmpeg cannot block on a full stderr pipe while frames
        // are still being written.
        var errorTask = process.StandardError.ReadToEndAsync();
        // RGBA uses 4 bytes per pixel: 1920x1080 is 8,294,400 bytes per frame.
        int frameBytes = width * height * 4;
        // Disposing stdin ends FFmpeg's input; this must happen before WaitForExit, or the wait
        // would never return.
        using (var input = process.StandardInput.BaseStream)
        {
            foreach (var frame in frames)
            {
                cancellationToken.ThrowIfCancellationRequested();
                byte[]? data = frame?.Frame?.Data;
                // Short or missing frames are dropped, so the video can have fewer frames than the
                // list; longer buffers contribute only their first frameBytes.
                if (data == null || data.Length < frameBytes)
                {
                    continue;
                }

                input.Write(data, 0, frameBytes);
            }
        }

        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException("FFmpeg encode failed: " + errorTask.GetAwaiter().GetResult().Trim());
        }
    }
}
