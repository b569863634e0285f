using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using RalmeDor.App.Features.BeatMusic;
using RalmeDor.App.Features.BeatMusic.GpuAnalysis;
using RalmeDor.Core.Helpers;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using RalmeDor.Core.Services;

namespace RalmeDor.App.RenderEngineV2;

/// <summary>
/// Final carrier of a Beat Lab selected mix at output size: the source windows of the variant
/// picked in Beat Lab are cut, scaled and joined by FFmpeg into one silent MP4 under
/// Temp/BeatMusicFinalCarrier, and recorded on the card as its final carrier. The summary names
/// the CPU source-window build, which is what the carrier lock accepts as a final carrier; with
/// OBVOVO_BEATLAB_NATIVE_CARRIER=1 the native GPU build is tried first and names itself.
/// </summary>
internal static class BeatLabFinalCarrierHqRenderer
{
    private const string SourceTag = "StableCpuSourceWindowsV3";
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext(typeof(BeatLabFinalCarrierHqRenderer));
    private static readonly TimeSpan EncodeTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Returns true when the card holds a final carrier of the current windows, size and fps,
    /// building it first when it does not. Any failure returns false and leaves the card as it was.
    /// </summary>
    public static bool TryEnsureFinalCarrier(Guid cardId, BeatMusicCardData data, int width, int height, int fps)
    {
        if (data is null || width <= 0 || height <= 0) return false;
        fps = Math.Max(1, fps);

        // The recipe locked in Beat Lab wins; the active remix candidate is the fallback.
        var windows = data.BeatLabSelectedVariantSourceWindows?.Count > 0
            ? data.BeatLabSelectedVariantSourceWindows
            : data.ActiveRemixCandidate?.SourceWindows ?? new List<BeatMusicCandidateSourceWindow>();
        var usable = windows
            .Where(x => x != null && !string.IsNullOrWhiteSpace(x.SourcePath) && File.Exists(x.SourcePath))
            .OrderBy(x => x.TimelineStartSeconds)
            .ToList();
        var plans = BeatNativeGpuCarrierTimebaseV3.Build(usable, fps);
        if (plans.Count == 0)
        {
            Log.Warning("[BEAT_LAB_FINAL_CARRIER_HQ_SKIPPED] Card={CardId} Reason=NoUsableSourceWindows Windows={Windows}", cardId, windows.Count);
            return false;
        }

        string summary = BuildSummary(plans, data.BeatLabSelectedVariantRecipe, width, height, fps);
        if (!string.IsNullOrWhiteSpace(data.BeatLabFinalCarrierPath)
            && File.Exists(data.BeatLabFinalCarrierPath)
            && string.Equals(data.BeatLabFinalCarrierSourceSummary, summary, StringComparison.Ordinal))
        {
            Log.Information("[BEAT_LAB_FINAL_CARRIER_HQ_REUSED] Card={CardId} Path={Path}", cardId, Path.GetFileName(data.BeatLabFinalCarrierPath));
            return true;
        }

        string? ffmpeg = FfmpegHelper.GetResolvedFfmpegPath() ?? SettingsService.Current?.FfmpegPath;
        if (string.IsNullOrWhiteSpace(ffmpeg))
        {
            Log.Warning("[BEAT_LAB_FINAL_CARRIER_HQ_SKIPPED] Card={CardId} Reason=FfmpegMissing", cardId);
            return false;
        }

        string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp", "BeatMusicFinalCarrier", cardId.ToString("N"));
        string outputPath = Path.Combine(folder, $"final_carrier_{width}x{height}_{fps}fps.mp4");

        // The native D3D11 surface carrier is tried first only where the carrier lock accepts it
        // (OBVOVO_BEATLAB_NATIVE_CARRIER=1); when it fails, or Direct3D is absent, FFmpeg builds
        // the carrier below.
        if (string.Equals(Environment.GetEnvironmentVariable("OBVOVO_BEATLAB_NATIVE_CARRIER"), "1", StringComparison.OrdinalIgnoreCase))
        {
            if (BeatLabNativeGpuCarrierBuilder.TryBuildNativeCarrier(data, usable, outputPath, width, height, fps, out var nativeReason))
                return true;
            Log.Information("[BEAT_LAB_FINAL_CARRIER_NATIVE_FALLBACK] Card={CardId} Reason={Reason} Action=FfmpegBuild", cardId, nativeReason);
        }

        try
        {
            Directory.CreateDirectory(folder);
            TryDelete(outputPath);

            var psi = new ProcessStartInfo
            {
                FileName = ffmpeg,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            foreach (string arg in BuildArguments(plans, outputPath, width, height, fps))
                psi.ArgumentList.Add(arg);

            using var process = Process.Start(psi) ?? throw new InvalidOperationException("ffmpeg did not start");
            var stderr = process.StandardError.ReadToEndAsync();
            _ = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(EncodeTimeout))
            {
                try { process.Kill(true); } catch { }
                Log.Warning("[BEAT_LAB_FINAL_CARRIER_HQ_FAIL] Card={CardId} Reason=Timeout", cardId);
                TryDelete(outputPath);
                return false;
            }

            // A file of 4096 bytes or less is a header without frames.
            if (process.ExitCode != 0 || !File.Exists(outputPath) || new FileInfo(outputPath).Length <= 4096)
            {
                Log.Warning("[BEAT_LAB_FINAL_CARRIER_HQ_FAIL] Card={CardId} ExitCode={Code} Err={Err}", cardId, process.ExitCode, Tail(stderr.Result));
                TryDelete(outputPath);
                return false;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[BEAT_LAB_FINAL_CARRIER_HQ_FAIL] Card={CardId}", cardId);
            TryDelete(outputPath);
            return false;
        }

        double duration = plans.Sum(x => x.DurationSeconds);
        data.BeatLabFinalCarrierPath = outputPath;
        data.BeatLabFinalCarrierBuiltAtUtc = DateTime.UtcNow;
        data.BeatLabFinalCarrierSourceSummary = summary;
        data.BeatLabLockedCarrierDurationSeconds = Math.Clamp(duration, 0.35, 120.0);
        BeatAnalysisSourceIdentityV1.RegisterDerivedCarrier(outputPath, plans.Select(x => x.Window).ToList(), data.BeatLabLockedCarrierDurationSeconds);
        Log.Information("[BEAT_LAB_FINAL_CARRIER_HQ_BUILT] Card={CardId} Windows={Windows} Duration={Duration:0.000} Size={Width}x{Height} Fps={Fps} Output={Output}",
            cardId, plans.Count, duration, width, height, fps, Path.GetFileName(outputPath));
        return true;
    }

    private static List<string> BuildArguments(IReadOnlyList<BeatNativeGpuCarrierSegmentPlan> plans, string outputPath, int width, int height, int fps)
    {
        var inv = CultureInfo.InvariantCulture;
        var args = new List<string> { "-y", "-hide_banner", "-loglevel", "error" };
        var filter = new StringBuilder();
        for (int i = 0; i < plans.Count; i++)
        {
            var plan = plans[i];
            string dur = plan.DurationSeconds.ToString("0.######", inv);
            if (IsImage(plan.Window))
            {
                args.AddRange(new[] { "-loop", "1", "-framerate", fps.ToString(inv), "-t", dur, "-i", plan.Window.SourcePath });
            }
            else
            {
                args.AddRange(new[] { "-ss", plan.SourceStartSeconds.ToString("0.######", inv), "-t", dur, "-i", plan.Window.SourcePath });
            }

            // Each window fills the frame (cover, centre crop) and is cut to its exact frame count.
            filter.Append(inv, $"[{i}:v]scale={width}:{height}:force_original_aspect_ratio=increase,crop={width}:{height},setsar=1,fps={fps},trim=end_frame={plan.FrameCount},setpts=PTS-STARTPTS,format=yuv420p[v{i}];");
        }

        for (int i = 0; i < plans.Count; i++) filter.Append(inv, $"[v{i}]");
        filter.Append(inv, $"concat=n={plans.Count}:v=1:a=0[vout]");

        args.AddRange(new[]
        {
            "-filter_complex", filter.ToString(),
            "-map", "[vout]", "-an",
            "-c:v", "libx264", "-preset", "medium", "-crf", "16", "-pix_fmt", "yuv420p",
            "-r", fps.ToString(inv), "-movflags", "+faststart",
            outputPath
        });
        return args;
    }

    private static bool IsImage(BeatMusicCandidateSourceWindow window)
    {
        if (string.Equals(window.Kind, "Image", StringComparison.OrdinalIgnoreCase)) return true;
        string ext = Path.GetExtension(window.SourcePath).ToLowerInvariant();
        return ext is ".png" or ".jpg" or ".jpeg" or ".webp" or ".bmp";
    }

    /// <summary>
    /// Names the build, the size, the variant and a fingerprint of the windows, so a carrier is
    /// reused only while all of them are unchanged.
    /// </summary>
    private static string BuildSummary(IReadOnlyList<BeatNativeGpuCarrierSegmentPlan> plans, string? variant, int width, int height, int fps)
    {
        var inv = CultureInfo.InvariantCulture;
        string windows = string.Join("|", plans.Select(x => string.Create(inv, $"{x.Window.SourcePath}@{x.SourceStartSeconds:0.000}+{x.FrameCount}")));
        string fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(windows)))[..12];
        return string.Create(inv, $"{SourceTag}={plans.Count}; {width}x{height}@{fps}fps; Variant={variant}; Windows={fingerprint}");
    }

    private static string Tail(string text)
    {
        text = (text ?? string.Empty).Trim();
        return text.Length > 400 ? text[^400..] : text;
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }
}
