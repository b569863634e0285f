/*
 * Probes video and audio files by running the ffprobe executable as a child process and parsing
 * its text output into a VideoFrameInfo or an AudioTrackInfo. The ffprobe location is worked out
 * again on each run: first from settings, then from folders under the application directory, and
 * finally as a bare command name. Both probe methods check the source path first and share
 * RunFfprobeAsync and the parsing helpers. They return null when the file is missing or the output
 * cannot be used. ValidateSourceAsync only checks that the file exists and never starts ffprobe.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Globalization;
using Serilog;
using RalmeDor.Core.Services;

namespace RalmeDor.Core.RenderEngineV2.Media;

/// <summary>
/// ProbeVideoAsync only builds one of these with a positive Duration. FrameRate is set to 30 when
/// ffprobe reports no usable rate.
/// </summary>
public class VideoFrameInfo
{
    public int Width { get; set; }
    public int Height { get; set; }
    public double FrameRate { get; set; }
    public TimeSpan Duration { get; set; }
}

public class MediaLoader
{
    /// <summary>
    /// Read on every access, so a settings change applies to the next probe. The candidates, in
    /// order, are: the configured ffprobe path; ffprobe.exe beside the ffmpeg path; the ffmpeg path
    /// itself if it names ffprobe.exe; then the ffmpeg, tools and tools/ffmpeg folders under the
    /// application base directory. File-system exceptions are swallowed, so a failing candidate
    /// just falls through to the next.
    /// </summary>
    private static string FfprobePath
    {
        get
        {
            var configured = SettingsService.Current?.FfprobePath;
            if (!string.IsNullOrWhiteSpace(configured))
            {
                try { if (File.Exists(configured)) return configured; } catch { }
            }

            var ffmpegPath = SettingsService.Current?.FfmpegPath;
            if (!string.IsNullOrWhiteSpace(ffmpegPath))
            {
                try
                {
                    var dir = Path.GetDirectoryName(ffmpegPath);
                    if (!string.IsNullOrWhiteSpace(dir))
                    {
                        var probeInDir = Path.Combine(dir, "ffprobe.exe");
                        if (File.Exists(probeInDir)) return probeInDir;
                    }

                    // Covers an FfmpegPath setting that points straight at ffprobe.exe.
                    if (File.Exists(ffmpegPath) && Path.GetFileName(ffmpegPath).Equals("ffprobe.exe", StringComparison.OrdinalIgnoreCase))
                        return ffmpegPath;
                }
                catch { }
            }

            try
            {
                var bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg", "ffprobe.exe");
                if (File.Exists(bundled)) return bundled;
            }
            catch { }

            try
            {
                var toolsProbe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "ffprobe.exe");
                if (File.Exists(toolsProbe)) return toolsProbe;

                var toolsNested = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "ffmpeg", "ffprobe.exe");
                if (File.Exists(toolsNested)) return toolsNested;
            }
            catch { }

            // With shell execution off, Process.Start resolves a bare name through the system
            // search path and throws if it is not found there.
            return "ffprobe";
        }
    }

    /// <summary>
    /// Returns null for a null source, a blank or missing path, empty output, too few lines, a
    /// non-integer width or height, or no positive duration. Cancellation is observed only while
    /// waiting for ffprobe to exit, after its output has been read.
    /// </summary>
    public async Task<VideoFrameInfo?> ProbeVideoAsync(IMediaSource source, CancellationToken ct = default)
    {
        if (source == null || string.IsNullOrWhiteSpace(source.PhysicalPath)) return null;
        var path = source.PhysicalPath;
        if (!File.Exists(path)) return null;

        // The parsing below expects bare values one per line: width, height, frame rate, duration,
        // then the container's duration.
        var args = $"-v error -select_streams v:0 -show_entries stream=width,height,avg_frame_rate,duration:format=duration -of default=noprint_wrappers=1:nokey=1 \"{path}\"";
        var output = await RunFfprobeAsync(args, ct).ConfigureAwait(false);

        if (string.IsNullOrWhiteSpace(output)) return null;

        // Splitting on both CR and LF and dropping empty entries handles Windows line endings, so
        // "1920\r\n1080" gives two lines with no blank between them.
        var lines = output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        // A file with no video stream prints only the container duration, a single line, so it is
        // rejected here.
        if (lines.Length < 4) return null;

        if (!int.TryParse(lines[0], out var width)) return null;
        if (!int.TryParse(lines[1], out var height)) return null;

        // A rate such as "30000/1001" becomes about 29.97. An unusable rate gives 0, which
        // triggers the 30 fps default below.
        var fps = ParseFps(lines[2]);

        var dur = ParseDouble(lines[3]);
        // A stream duration such as "N/A" (Matroska, WebM) parses to 0, and the container's
        // duration is taken instead. Without either the file is rejected.
        if (dur <= 0 && lines.Length > 4) dur = ParseDouble(lines[4]);
        if (dur <= 0) return null;

        return new VideoFrameInfo
        {
            Width = width,
            Height = height,
            FrameRate = fps > 0 ? fps : 30.0,
            Duration = TimeSpan.FromSeconds(dur)
        };
    }

    /// <summary>
    /// Unlike the video probe, a missing file is logged as a warning. A result is still returned
    /// when duration, channels or sample rate cannot be parsed; null comes only from a null source,
    /// a blank or missing path, empty output, or fewer than three lines.
    /// </summary>
    public async Task<AudioTrackInfo?> ProbeAudioAsync(IMediaSource source, CancellationToken ct = default)
    {
        if (source == null || string.IsNullOrWhiteSpace(source.PhysicalPath)) return null;
        var path = source.PhysicalPath;
        if (!File.Exists(path))
        {
            Log.Warning($"[MEDIA_PROBE_MISSING] Path='{path}' SourceType='{source.GetType().Name}'");
            return null;
        }

        // ffprobe prints the fields in its own order (sample_rate, channels, duration), not in the
        // order they are asked for, so each line keeps its key and is read by it. The container's
        // duration comes last.
        var args = $"-v error -select_streams a:0 -show_entries stream=duration,channels,sample_rate:format=duration -of default=noprint_wrappers=1 \"{path}\"";
        var output = await RunFfprobeAsync(args, ct).ConfigureAwait(false);

        if (string.IsNullOrWhiteSpace(output)) return null;

        var lines = output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length < 3) return null;
        // Returns the text after the first line that starts with the key and an equals sign, or an
        // empty string when no line has that key; for example "sample_rate=48000" gives "48000".
        string Field(string key) => lines.FirstOrDefault(l => l.StartsWith(key + "=", StringComparison.Ordinal))?[(key.Length + 1)..] ?? string.Empty;

        // A stream duration of "N/A" falls back to the container's; an unparsable duration becomes
        // zero instead of failing. Channels fall back to 2 and the sample rate to 44100.
        var duration = ParseDouble(Field("duration"));
        // If the stream printed no duration line at all, the first and last matches are the same
        // container line, so this retry simply reads that line again.
        if (duration <= 0) duration = ParseDouble(lines.LastOrDefault(l => l.StartsWith("duration=", StringComparison.Ordinal))?["duration=".Length..] ?? string.Empty);
        if (!int.TryParse(Field("channels"), out var channels)) channels = 2;
        if (!int.TryParse(Field("sample_rate"), out var sampleRate)) sampleRate = 44100;

        return new AudioTrackInfo
        {
            Duration = TimeSpan.FromSeconds(duration),
            Channels = channels,
            SampleRate = sampleRate
        };
    }

    /// <summary>
    /// Completes synchronously and returns true only for a non-null source whose non-blank path
    /// exists as a file. The token is not used.
    /// </summary>
    public Task<bool> ValidateSourceAsync(IMediaSource? source, CancellationToken ct = default)
    {
        if (source == null || string.IsNullOrWhiteSpace(source.PhysicalPath)) return Task.FromResult(false);
        return Task.FromResult(File.Exists(source.PhysicalPath));
    }

    /// <summary>
    /// Returns ffprobe's full standard output decoded as UTF-8 and discards standard error. A start
    /// failure is rethrown as an InvalidOperationException that wraps the original. The exit code
    /// is not checked, so callers judge success only by the text returned.
    /// </summary>
    private static async Task<string> RunFfprobeAsync(string arguments, CancellationToken ct)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = FfprobePath,
            Arguments = $"-hide_banner {arguments}",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8
        };

        using var proc = new Process { StartInfo = startInfo };
        try
        {
            proc.Start();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"[FFPROBE_START_FAIL] Failed to start ffprobe. Path='{startInfo.FileName}'. Fix: Ensure ffprobe.exe exists next to ffmpeg.exe or in RalmeDor\\ffmpeg\\.", ex);
        }
        // Drained alongside stdout so a long error text cannot fill its pipe and block ffprobe.
        var errorDrain = proc.StandardError.ReadToEndAsync();
        // Output is read to the end before waiting for exit, because waiting first could stall
        // once ffprobe fills the stdout pipe.
        var resultUtf8 = await proc.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
        await errorDrain.ConfigureAwait(false);

        await proc.WaitForExitAsync(ct).ConfigureAwait(false);
        return resultUtf8;
    }

    /// <summary>
    /// Invariant culture keeps "29.97" reading as 29.97 on systems that use a comma as the decimal
    /// mark. Unparsable text such as "N/A" yields 0.
    /// </summary>
    private static double ParseDouble(string s)
    {
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    /// <summary>
    /// Divides a "num/den" rate, so "25/1" gives 25. A zero denominator, as in "0/0", fails the
    /// check and falls through to ParseDouble, which returns 0 for that text.
    /// </summary>
    private static double ParseFps(string avgFrameRate)
    {
        if (avgFrameRate.Contains("/"))
        {
            var parts = avgFrameRate.Split('/');
            if (parts.Length == 2 &&
                double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var num) &&
                double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var den) &&
                den != 0)
            {
                return num / den;
            }
        }
        return ParseDouble(avgFrameRate);
    }
}
