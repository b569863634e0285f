using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.Core.Helpers;
using RalmeDor.Core.RenderEngineV2.Jobs;
using Serilog;

namespace RalmeDor.Core.RenderEngineV2.Assembler;

/// <summary>
/// Burns an SRT into the job's rendered MP4 with FFmpeg's subtitles filter, styled by the
/// caption style key. The new file replaces the output in place; with KeepCaptionBurnBackup the
/// uncaptioned file is kept beside it as .nocaptions.mp4.
/// </summary>
public sealed class BurnedInSubtitleAssembler
{
    /// <summary>
    /// Share of the frame height kept free at the bottom when the safe-zone guard is on.
    /// </summary>
    private const double SafeZoneRatio = 0.13;

    /// <summary>
    /// Returns false without throwing when FFmpeg, the video or the SRT is missing, or FFmpeg
    /// fails; the output is left untouched then.
    /// </summary>
    public async Task<bool> BurnAsync(RenderJob job, string srtPath, CancellationToken cancellationToken)
    {
        if (job == null) throw new ArgumentNullException(nameof(job));
        var output = job.OutputSettings;
        string? videoPath = output?.OutputPath;
        if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath) || string.IsNullOrWhiteSpace(srtPath) || !File.Exists(srtPath))
            return false;

        string? ffmpeg = FfmpegHelper.GetResolvedFfmpegPath();
        if (string.IsNullOrWhiteSpace(ffmpeg) && await FfmpegHelper.EnsureAvailableAsync().ConfigureAwait(false))
            ffmpeg = FfmpegHelper.GetResolvedFfmpegPath();
        if (string.IsNullOrWhiteSpace(ffmpeg))
            return false;

        int width = output!.Width > 0 ? output.Width : 1080;
        int height = output.Height > 0 ? output.Height : 1920;
        string dir = Path.GetDirectoryName(Path.GetFullPath(videoPath)) ?? Directory.GetCurrentDirectory();
        string name = Path.GetFileNameWithoutExtension(videoPath);
        string tempPath = Path.Combine(dir, name + ".captioned.tmp.mp4");

        string filter = "subtitles=filename='" + EscapeFilterPath(srtPath) + "'"
            + ":original_size=" + width.ToString(CultureInfo.InvariantCulture) + "x" + height.ToString(CultureInfo.InvariantCulture)
            + ":force_style='" + BuildForceStyle(output.CaptionStyleKey, height, output.CaptionSafeZoneGuardEnabled) + "'";
        string args = $"-y -i \"{videoPath}\" -vf \"{filter}\" -c:v libx264 -preset fast -crf 18 -c:a copy \"{tempPath}\"";

        var psi = new ProcessStartInfo
        {
            FileName = ffmpeg,
            Arguments = args,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };

        using var process = new Process { StartInfo = psi };
        process.Start();
        var stderr = process.StandardError.ReadToEndAsync();
        _ = process.StandardOutput.ReadToEndAsync();
        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { if (!process.HasExited) process.Kill(true); } catch { }
            TryDelete(tempPath);
            throw;
        }

        if (process.ExitCode != 0 || !File.Exists(tempPath))
        {
            Log.Warning("[CAPTION_BURN_FFMPEG_FAIL] JobId={JobId} Exit={Exit} Error={Error}", job.JobId, process.ExitCode, await stderr.ConfigureAwait(false));
            TryDelete(tempPath);
            return false;
        }

        if (output.KeepCaptionBurnBackup)
            File.Move(videoPath, Path.Combine(dir, name + ".nocaptions.mp4"), overwrite: true);
        File.Move(tempPath, videoPath, overwrite: true);
        Log.Information("[CAPTION_BURN_OK] JobId={JobId} Output={Output} Style={Style}", job.JobId, videoPath, output.CaptionStyleKey);
        return true;
    }

    /// <summary>
    /// ASS colours are &amp;HAABBGGRR. Margins are in output pixels because original_size is the
    /// frame size.
    /// </summary>
    private static string BuildForceStyle(string? styleKey, int height, bool safeZoneGuard)
    {
        int fontSize = Math.Max(24, height / 28);
        int marginV = safeZoneGuard ? (int)Math.Round(height * SafeZoneRatio) : Math.Max(20, height / 40);
        string key = (styleKey ?? string.Empty).Trim().ToLowerInvariant();
        return key switch
        {
            "yellow_punch" => $"FontName=Arial,FontSize={fontSize + fontSize / 6},Bold=1,PrimaryColour=&H0000FFFF,OutlineColour=&H00000000,BorderStyle=1,Outline=4,Shadow=0,Alignment=2,MarginV={marginV}",
            "cinematic_lower" => $"FontName=Georgia,FontSize={fontSize - fontSize / 6},PrimaryColour=&H00F0F0F0,OutlineColour=&H80000000,BorderStyle=1,Outline=1,Shadow=1,Alignment=2,MarginV={Math.Max(20, marginV - height / 20)}",
            _ => $"FontName=Arial,FontSize={fontSize},PrimaryColour=&H00FFFFFF,OutlineColour=&H00000000,BorderStyle=1,Outline=3,Shadow=0,Alignment=2,MarginV={marginV}"
        };
    }

    private static string EscapeFilterPath(string path)
        => Path.GetFullPath(path).Replace('\\', '/').Replace(":", "\\:").Replace("'", "\\'");

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
