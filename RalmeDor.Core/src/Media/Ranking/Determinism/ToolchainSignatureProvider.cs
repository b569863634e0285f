/*
 * Produces a text signature of the ffmpeg installation for the determinism hash. It checks
 * availability through FfmpegHelper, runs the resolved binary with -version and keeps the first
 * non-empty output line, prefixed with "ffmpeg:". Every failure path returns a fixed marker string
 * instead of throwing, so callers always get a value to hash.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using RalmeDor.Core.Helpers;

namespace RalmeDor.Core.Media.Ranking.Determinism
{
    internal sealed class ToolchainSignatureProvider
    {
        private static ILogger Log => Serilog.Log.Logger.ForContext<ToolchainSignatureProvider>();

        public async Task<string> GetSignatureAsync(CancellationToken ct)
        {
            // Returns a stable, low-noise signature tied to ffmpeg binary presence + version string.
            // If ffmpeg missing -> deterministic "missing" signature (so behavior stays predictable).
            try
            {
                var ok = await FfmpegHelper.EnsureAvailableAsync().ConfigureAwait(false);
                if (!ok)
                    return "ffmpeg:missing";

                var ffmpegPath = FfmpegHelper.GetResolvedFfmpegPath();
                if (string.IsNullOrWhiteSpace(ffmpegPath))
                    return "ffmpeg:path-null";

                // Get short version line: "ffmpeg version ..." (first line)
                var psi = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = "-version",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8,
                    StandardErrorEncoding = System.Text.Encoding.UTF8
                };

                using var proc = new Process { StartInfo = psi };
                // When Start returns false, the marker holds only the file name, not the full
                // path.
                if (!proc.Start())
                    return "ffmpeg:start-fail:" + Path.GetFileName(ffmpegPath);

                // Both streams are read before waiting for exit, so a full stdout or stderr pipe
                // cannot block ffmpeg.
                var stdoutTask = proc.StandardOutput.ReadToEndAsync();
                var stderrTask = proc.StandardError.ReadToEndAsync();

                await proc.WaitForExitAsync(ct).ConfigureAwait(false);

                var stdout = await stdoutTask.ConfigureAwait(false) ?? string.Empty;

                // Trim also strips a carriage return left by Windows line endings, so "ffmpeg
                // version X\r" becomes "ffmpeg version X".
                var firstLine = stdout.Split('\n')[0].Trim();
                if (string.IsNullOrWhiteSpace(firstLine))
                {
                    // stderr is read only when the first line of stdout is blank.
                    var stderr = await stderrTask.ConfigureAwait(false) ?? string.Empty;
                    firstLine = stderr.Split('\n')[0].Trim();
                }

                // No version line: fall back to the file name.
                if (string.IsNullOrWhiteSpace(firstLine))
                    return "ffmpeg:unknown:" + Path.GetFileName(ffmpegPath);

                return $"ffmpeg:{firstLine}";
            }
            catch (OperationCanceledException)
            {
                // Cancellation, including cancellation during WaitForExitAsync, yields a fixed
                // marker rather than an exception.
                return "ffmpeg:cancelled";
            }
            catch (Exception ex)
            {
                // Other errors are logged and reduced to one marker, so different failures hash
                // the same.
                Log.Warning(ex, "[TOOLCHAIN_SIG_FAIL]");
                return "ffmpeg:error";
            }
        }
    }
}
