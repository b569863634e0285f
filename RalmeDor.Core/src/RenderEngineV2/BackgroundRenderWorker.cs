using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using RalmeDor.Core;
using RalmeDor.Core.Services;
using Serilog;

namespace RalmeDor.Core.RenderEngineV2
{
    /// <summary>
    /// Legacy render worker that produced FFmpeg renders for cards.
    /// Disabled; RenderEngineV2 pipeline is the active render path.
    /// </summary>
    public static class BackgroundRenderWorker
    {
        /// <summary>
        /// Guard is not synchronized; two threads calling Initialize at once may both log the
        /// warning.
        /// </summary>
        private static bool _initialized = false;

        /// <summary>
        /// Logs once that the worker is disabled.
        /// RenderEngineV2 pipeline is the active render path.
        /// </summary>
        public static void Initialize()
        {
            // Repeat calls return without logging, so the warning appears at most once per process
            // in single-threaded use.
            if (_initialized)
                return;

            _initialized = true;
            Log.Warning(
                "[RENDER_WORKER_DISABLED] BackgroundRenderWorker is disabled to prevent dummy renders. Use RenderEngineV2 pipeline instead.");
        }

        /// <summary>
        /// Legacy handler for a render request (card state -> Queued).
        /// Runs an FFmpeg render synchronously.
        /// DEPRECATED: Use RenderEngineV2 pipeline instead.
        /// </summary>
        private static void OnRenderRequested(Guid cardId)
        {
            // All errors are logged and swallowed; callers get no result or exception from this
            // method.
            try
            {
                Log.Information("[RENDER_WORKER] Render start requested. Card={CardId}", cardId);

                // Get output directory
                var outputDir = SettingsService.Current.OutputFolder;
                // A blank output folder setting falls back to a folder on the user's desktop.
                if (string.IsNullOrWhiteSpace(outputDir))
                    outputDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "ObvovoOutput");

                // Create output directory if needed
                Directory.CreateDirectory(outputDir);

                // Build output path
                var outputPath = Path.Combine(outputDir, $"card_{cardId}.mp4");

                // Get FFmpeg path
                var ffmpegPath = SettingsService.Current.FfmpegPath;
                // Without a usable executable the render is abandoned with an error log; nothing
                // is written.
                if (string.IsNullOrWhiteSpace(ffmpegPath) || !File.Exists(ffmpegPath))
                {
                    Log.Error("[RENDER_WORKER] FFmpeg path invalid. Card={CardId} Path={Path}", cardId, ffmpegPath);
                    return;
                }

                // Build minimal FFmpeg command: create a 3-second black test video
                var args = "-y -f lavfi -i color=c=black:s=1920x1080:d=3 -r 30 -pix_fmt yuv420p \"" + outputPath + "\"";

                var psi = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = args,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                };

                using var proc = new Process();
                proc.StartInfo = psi;

                // Only stderr is drained; stdout is redirected but never read, so heavy stdout
                // output could fill the pipe and block the process.
                var stderr = new StringBuilder();
                proc.ErrorDataReceived += (_, e) =>
                {
                    if (!string.IsNullOrWhiteSpace(e.Data))
                        stderr.AppendLine(e.Data);
                };

                proc.Start();
                // BeginErrorReadLine must follow Start, and reading asynchronously keeps stderr
                // from filling its pipe while waiting.
                proc.BeginErrorReadLine();
                // Blocks the calling thread with no timeout until the process exits.
                proc.WaitForExit();

                if (proc.ExitCode != 0)
                {
                    Log.Error("[RENDER_WORKER] FFmpeg failed. Card={CardId} ExitCode={ExitCode} Error={Error}",
                        cardId, proc.ExitCode, stderr.ToString());
                    return;
                }

                Log.Information("[RENDER_WORKER] Legacy render finished successfully. Card={CardId} File={File}",
                    cardId, outputPath);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[RENDER_WORKER] Fatal error during legacy render. Card={CardId}", cardId);
            }
        }
    }
}
