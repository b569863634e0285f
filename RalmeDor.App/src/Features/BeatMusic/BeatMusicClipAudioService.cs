using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using NAudio.Wave;
using RalmeDor.Core.Helpers;

namespace RalmeDor.App.Features.BeatMusic;

/// <summary>A clip whose own sound could drive the beat card.</summary>
internal sealed record BeatMusicClipAudioOffer(string ClipPath, double DurationSeconds);

/// <summary>
/// Sound for a beat card that has clips but no music: finds a clip with an audio stream, extracts
/// that sound to a WAV with ffmpeg, or writes a silent WAV for movement-only edits. Files go to
/// the card's preview folder.
/// </summary>
internal static class BeatMusicClipAudioService
{
    private const int SilentSampleRate = 44100;

    /// <summary>Order-sensitive hash of the clip list, so a new clip set asks again.</summary>
    public static string BuildClipDecisionFingerprint(IEnumerable<string> clipPaths)
    {
        var text = string.Join("|", (clipPaths ?? Array.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(Describe));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16].ToLowerInvariant();
    }

    public static async Task<BeatMusicClipAudioOffer?> FindFirstClipWithAudioAsync(IEnumerable<string> clipPaths, CancellationToken ct = default)
    {
        // Missing files are skipped. If ffmpeg is unavailable every probe is empty, so the result
        // is null.
        foreach (var path in (clipPaths ?? Array.Empty<string>()).Where(File.Exists))
        {
            ct.ThrowIfCancellationRequested();
            // The probe is a blocking process call. The token only stops it before it starts, not
            // while ffmpeg runs.
            var probe = await Task.Run(() => ProbeFfmpeg(path), ct).ConfigureAwait(false);
            // Run with only "-i", ffmpeg prints the stream list on stderr. Any line containing
            // "Audio:" counts as a sound track.
            if (probe.Contains("Audio:", StringComparison.OrdinalIgnoreCase))
            {
                return new BeatMusicClipAudioOffer(path, ParseDuration(probe));
            }
        }

        return null;
    }

    public static async Task<string> ExtractClipAudioAsync(Guid cardId, string clipPath, CancellationToken ct = default)
    {
        var ffmpeg = ResolveFfmpeg();
        if (ffmpeg.Length == 0)
        {
            throw new InvalidOperationException("FFmpeg is needed to use the clip's sound.");
        }

        var folder = ResolveAudioFolder(cardId);
        // The name is keyed by the clip's fingerprint, so an unchanged clip reuses its earlier
        // extraction.
        var output = Path.Combine(folder, "clip_audio_" + BuildClipDecisionFingerprint(new[] { clipPath }) + ".wav");
        // 44 bytes is a bare WAV header. A file that size or smaller has no samples and is
        // extracted again.
        if (File.Exists(output) && new FileInfo(output).Length > 44)
        {
            return output;
        }

        var psi = new ProcessStartInfo
        {
            FileName = ffmpeg,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };
        // "-y" overwrites a leftover file and "-vn" drops video. The output is 16-bit stereo at
        // 44.1 kHz, the same format as the silent WAV.
        foreach (var arg in new[] { "-y", "-i", clipPath, "-vn", "-ac", "2", "-ar", "44100", "-c:a", "pcm_s16le", output })
        {
            psi.ArgumentList.Add(arg);
        }

        using var process = Process.Start(psi) ?? throw new InvalidOperationException("FFmpeg did not start.");
        // Both pipes are drained while waiting, so ffmpeg cannot stall on a full pipe before it
        // exits.
        var stderr = process.StandardError.ReadToEndAsync(ct);
        _ = process.StandardOutput.ReadToEndAsync(ct);
        await process.WaitForExitAsync(ct).ConfigureAwait(false);
        if (process.ExitCode != 0 || !File.Exists(output))
        {
            // Only the last stderr line goes into the message, which is usually ffmpeg's actual
            // error.
            throw new InvalidOperationException("Clip sound could not be extracted: " + LastLine(await stderr.ConfigureAwait(false)));
        }

        return output;
    }

    public static async Task<double> ResolveDurationAsync(string clipPath, CancellationToken ct = default)
    {
        var info = await BeatMusicMediaInfoCache.GetAsync(clipPath, ct).ConfigureAwait(false);
        return info.DurationSeconds;
    }

    /// <summary>Writes (or reuses) a silent stereo WAV of the given length, at least one second.</summary>
    public static string CreateSilentAudio(Guid cardId, double durationSeconds)
    {
        // NaN or infinity becomes 1 s, and the result is held to 1–600 s.
        var seconds = Math.Clamp(double.IsFinite(durationSeconds) ? durationSeconds : 1, 1, 600);
        var folder = ResolveAudioFolder(cardId);
        // Example: 2.5 s gives "silent_2_500.wav". Equal lengths to the millisecond share one
        // file.
        var path = Path.Combine(folder, "silent_" + seconds.ToString("0.000", CultureInfo.InvariantCulture).Replace('.', '_') + ".wav");
        if (File.Exists(path))
        {
            return path;
        }

        var format = new WaveFormat(SilentSampleRate, 16, 2);
        // One second of zeros: 44100 × 2 channels × 2 bytes = 176,400 bytes.
        var silence = new byte[format.AverageBytesPerSecond];
        var total = (long)Math.Round(seconds * format.AverageBytesPerSecond);
        // Trims to whole 4-byte frames. Example: 1.0001 s gives 176,417.64, rounded to 176,418,
        // trimmed to 176,416.
        total -= total % format.BlockAlign;
        using (var writer = new WaveFileWriter(path, format))
        {
            // Writes at most one second of zeros per call until the total is used up.
            while (total > 0)
            {
                var count = (int)Math.Min(silence.Length, total);
                writer.Write(silence, 0, count);
                total -= count;
            }
        }

        return path;
    }

    private static string ResolveAudioFolder(Guid cardId)
    {
        var folder = Path.Combine(BeatMusicVariantPreviewCacheLifecycle.ResolveCardPreviewFolder(cardId), "Audio");
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Returns ffmpeg's stderr text, or empty when ffmpeg is missing, fails to start or throws.
    /// Callers read empty as "no audio".
    /// </summary>
    private static string ProbeFfmpeg(string path)
    {
        var ffmpeg = ResolveFfmpeg();
        if (ffmpeg.Length == 0)
        {
            return string.Empty;
        }

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = ffmpeg,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            psi.ArgumentList.Add("-hide_banner");
            psi.ArgumentList.Add("-i");
            psi.ArgumentList.Add(path);
            using var process = Process.Start(psi);
            if (process is null)
            {
                return string.Empty;
            }

            var stderr = process.StandardError.ReadToEnd();
            _ = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return stderr;
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "[BEAT_CLIP_AUDIO_PROBE_FAIL] Clip={Clip}", Path.GetFileName(path));
            return string.Empty;
        }
    }

    private static double ParseDuration(string probe)
    {
        var index = probe.IndexOf("Duration:", StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return 0;
        }

        // Example: "Duration: 00:01:23.45, start: …" gives 83.45. "N/A" or a missing field gives
        // 0.
        var text = probe[(index + "Duration:".Length)..].Split(',')[0].Trim();
        return TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out var span) ? span.TotalSeconds : 0;
    }

    private static string ResolveFfmpeg()
    {
        var exe = FfmpegHelper.GetResolvedFfmpegPath();
        if (string.IsNullOrWhiteSpace(exe))
        {
            return string.Empty;
        }

        // A bare "ffmpeg" is left to the PATH lookup. Any other value must exist on disk.
        return string.Equals(exe, "ffmpeg", StringComparison.OrdinalIgnoreCase) || File.Exists(exe) ? exe : string.Empty;
    }

    private static string Describe(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? $"{info.FullName}:{info.Length}:{info.LastWriteTimeUtc.Ticks}" : path;
        }
        catch
        {
            return path;
        }
    }

    private static string LastLine(string text)
        => (text ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? string.Empty;
}
