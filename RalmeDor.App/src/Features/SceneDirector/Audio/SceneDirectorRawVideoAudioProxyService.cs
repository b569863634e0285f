using System.Diagnostics;
using System.IO;
using System.Threading;
using RalmeDor.Core.Helpers;
using Serilog;

namespace RalmeDor.App.Features.SceneDirector.Audio;

/// <summary>
/// Extracts a raw video's own sound into a wave file the timeline can monitor, once per source
/// file version. Proxies live under the local app data folder, one folder per card.
/// </summary>
public static class SceneDirectorRawVideoAudioProxyService
{
    private const long MinimumUsableBytes = 44;
    private static readonly ILogger Log = Serilog.Log.ForContext("Component", nameof(SceneDirectorRawVideoAudioProxyService));

    /// <summary>
    /// The name carries a hash of the source path, length and write time, so a replaced source
    /// gets a new proxy.
    /// </summary>
    public static string BuildProxyPath(string sourcePath, string cardId)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return string.Empty;
        }

        long length = 0;
        long ticks = 0;
        string fullPath = sourcePath;
        try
        {
            fullPath = Path.GetFullPath(sourcePath);
            var info = new FileInfo(fullPath);
            if (info.Exists)
            {
                length = info.Length;
                ticks = info.LastWriteTimeUtc.Ticks;
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[SD_RAW_AUDIO_PROXY_PATH_PROBE_FAILED] Source={Source}", sourcePath);
        }

        string hash = SceneDirectorAmbientPlanHash.Build("RawVideoAudioProxy", fullPath.ToUpperInvariant(), length, ticks);
        string name = Path.GetFileNameWithoutExtension(fullPath);
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '_');
        }

        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalmeDor",
            "SceneDirector",
            "AudioProxies",
            string.IsNullOrWhiteSpace(cardId) ? "card" : cardId.Trim());
        return Path.Combine(folder, $"{name}_{hash[..12]}.wav");
    }

    /// <summary>
    /// Returns the proxy path once the wave exists, or an empty string when the source is missing
    /// or FFmpeg cannot extract its sound.
    /// </summary>
    public static async Task<string> GetOrCreateProxyAsync(string sourcePath, string cardId, CancellationToken cancellationToken)
    {
        string proxyPath = BuildProxyPath(sourcePath, cardId);
        if (string.IsNullOrWhiteSpace(proxyPath) || string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return string.Empty;
        }

        if (File.Exists(proxyPath) && new FileInfo(proxyPath).Length > MinimumUsableBytes)
        {
            return proxyPath;
        }

        string? ffmpeg = FfmpegHelper.GetResolvedFfmpegPath();
        if (string.IsNullOrWhiteSpace(ffmpeg) || !File.Exists(ffmpeg))
        {
            return string.Empty;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(proxyPath)!);
        string temp = proxyPath + ".tmp.wav";
        var startInfo = new ProcessStartInfo
        {
            FileName = ffmpeg,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        foreach (var arg in new[] { "-y", "-hide_banner", "-loglevel", "error", "-i", sourcePath, "-vn", "-ac", "2", "-ar", "48000", "-c:a", "pcm_s16le", temp })
        {
            startInfo.ArgumentList.Add(arg);
        }

        try
        {
            using var process = Process.Start(startInfo);
            if (process == null)
            {
                return string.Empty;
            }

            string error = await process.StandardError.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            if (process.ExitCode != 0 || !File.Exists(temp) || new FileInfo(temp).Length <= MinimumUsableBytes)
            {
                Log.Warning("[SD_RAW_AUDIO_PROXY_FAILED] Source={Source} Exit={Exit} Error={Error}", sourcePath, process.ExitCode, error.Trim());
                return string.Empty;
            }

            File.Move(temp, proxyPath, overwrite: true);
            return proxyPath;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[SD_RAW_AUDIO_PROXY_FAILED] Source={Source}", sourcePath);
            return string.Empty;
        }
        finally
        {
            if (File.Exists(temp))
            {
                try { File.Delete(temp); } catch (IOException) { }
            }
        }
    }
}
