using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.Core.Helpers;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector.Shared;

/// <summary>
/// Builds an H.264 MP4 copy of a video that the stage's media element cannot play, once per
/// source file, and returns its path (null when ffmpeg is missing or the build fails).
/// </summary>
public static class SceneDirectorPlayableVideoProxyService
{
    public static async Task<string?> GetOrCreateProxyAsync(string sourcePath, string cardId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return null;
        }

        var info = new FileInfo(sourcePath);
        // The key covers the lowercased full path, size and last-write ticks, so any change to the
        // source file gives a new proxy name. 24 hex characters are the first 12 bytes of the
        // hash.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(info.FullName.ToLowerInvariant() + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks)))[..24];
        // An empty or blank card id files proxies under "shared".
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalmeDor", "SceneDirectorProxies", string.IsNullOrWhiteSpace(cardId) ? "shared" : cardId);
        var proxyPath = Path.Combine(dir, key + ".mp4");
        // An existing proxy is returned without running ffmpeg again.
        if (File.Exists(proxyPath))
        {
            return proxyPath;
        }

        var ffmpegPath = FfmpegHelper.GetResolvedFfmpegPath();
        if (string.IsNullOrWhiteSpace(ffmpegPath))
        {
            return null;
        }

        Directory.CreateDirectory(dir);
        // ffmpeg writes to a temp file that is moved into place only on success. A partial file
        // therefore never sits at proxyPath, where the check above would take it as finished.
        var tempPath = proxyPath + ".tmp.mp4";
        var psi = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };
        // ArgumentList passes each element as one argument, so paths with spaces need no quoting.
        foreach (var arg in new[] { "-y", "-i", info.FullName, "-c:v", "libx264", "-preset", "veryfast", "-pix_fmt", "yuv420p", "-c:a", "aac", "-movflags", "+faststart", tempPath })
        {
            psi.ArgumentList.Add(arg);
        }

        try
        {
            using var proc = new Process { StartInfo = psi };
            if (!proc.Start())
            {
                return null;
            }

            // Cancelling kills ffmpeg and its child processes. Errors are ignored because the
            // process may already have exited.
            using var reg = ct.Register(() =>
            {
                try { if (!proc.HasExited) proc.Kill(true); } catch { }
            });
            // Both output pipes are drained so that ffmpeg cannot stall on a full pipe buffer.
            _ = proc.StandardOutput.ReadToEndAsync();
            _ = proc.StandardError.ReadToEndAsync();
            await proc.WaitForExitAsync(ct).ConfigureAwait(false);
            if (proc.ExitCode != 0 || !File.Exists(tempPath))
            {
                return null;
            }

            File.Move(tempPath, proxyPath, true);
            return proxyPath;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        finally
        {
            // The temp file is removed on every path. After a successful move it no longer exists.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
        }
    }
}
