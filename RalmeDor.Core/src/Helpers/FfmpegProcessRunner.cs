/*
 * Runs an ffmpeg executable with the given arguments and reads its standard output and standard
 * error line by line on two background tasks. It returns both texts with the exit code. Each
 * stderr line is also forwarded to an optional callback; an exception thrown by the callback is
 * logged and does not stop reading. Cancellation kills the whole process tree and rethrows
 * OperationCanceledException, and other failures are logged and rethrown unchanged.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace RalmeDor.Core.Helpers
{
    public static class FfmpegProcessRunner
    {
        /// <summary>
        /// Success is true only for exit code 0, and null stream texts are stored as empty strings
        /// so callers never receive null.
        /// </summary>
        public sealed class Result
        {
            public int ExitCode { get; }
            public string StdOut { get; }
            public string StdErr { get; }
            public bool Success => ExitCode == 0;

            public Result(int exitCode, string stdout, string stderr)
            {
                ExitCode = exitCode;
                StdOut = stdout ?? string.Empty;
                StdErr = stderr ?? string.Empty;
            }
        }

        /// <summary>
        /// A blank executable path throws before anything is started, while null arguments are
        /// accepted and passed as an empty string.
        /// </summary>
        public static async Task<Result> RunAsync(string ffmpegExePath, string arguments, Action<string> onStdErrLine, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(ffmpegExePath))
                throw new InvalidOperationException("[FFMPEG_RUNNER_MISSING] ffmpegExePath is empty.");

            var psi = new ProcessStartInfo
            {
                FileName = ffmpegExePath,
                Arguments = arguments ?? string.Empty,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };

            var stdout = new StringBuilder(16 * 1024);
            var stderr = new StringBuilder(16 * 1024);

            using var p = new Process { StartInfo = psi, EnableRaisingEvents = true };

            try
            {
                Log.Information("[FFMPEG_RUN_START] Exe={Exe} Args={Args}", ffmpegExePath, arguments);

                if (!p.Start())
                    throw new InvalidOperationException("[FFMPEG_RUN_START_FAIL] Process.Start() returned false.");

                // The callback is registered only after Start succeeds, so HasExited and Kill act
                // on a live process. Disposing the registration when the try scope ends stops a
                // later cancellation from reaching the disposed process.
                using var reg = ct.Register(() =>
                {
                    try
                    {
                        if (!p.HasExited)
                        {
                            Log.Warning("[FFMPEG_RUN_CANCEL] Killing ffmpeg process...");
                            p.Kill(entireProcessTree: true);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "[FFMPEG_RUN_CANCEL_KILL_FAIL]");
                    }
                });

                // Both redirected pipes are drained at the same time because a full, unread pipe
                // can block ffmpeg and the wait would never end. The token passed to Task.Run only
                // prevents a task from starting if cancellation has already been requested.
                var outTask = Task.Run(async () =>
                {
                    while (!p.StandardOutput.EndOfStream)
                    {
                        var line = await p.StandardOutput.ReadLineAsync().ConfigureAwait(false);
                        if (line == null) break;
                        stdout.AppendLine(line);
                    }
                }, ct);

                var errTask = Task.Run(async () =>
                {
                    while (!p.StandardError.EndOfStream)
                    {
                        var line = await p.StandardError.ReadLineAsync().ConfigureAwait(false);
                        if (line == null) break;
                        stderr.AppendLine(line);
                        try
                        {
                            // The stderr line is appended before the callback runs, so the
                            // captured text is complete even if the callback fails.
                            onStdErrLine?.Invoke(line);
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, "[FFMPEG_RUN_STDERR_CALLBACK_FAIL]");
                        }
                    }
                }, ct);

                // The output readers are awaited before WaitForExitAsync, so every line has been
                // captured before the exit code is read into the result.
                await Task.WhenAll(outTask, errTask).ConfigureAwait(false);
                await p.WaitForExitAsync(ct).ConfigureAwait(false);

                Log.Information("[FFMPEG_RUN_DONE] ExitCode={Exit}", p.ExitCode);
                return new Result(p.ExitCode, stdout.ToString(), stderr.ToString());
            }
            catch (OperationCanceledException)
            {
                // After a cancellation triggers the kill, the streams close and the wait throws,
                // and that exception reaches the caller through this rethrow.
                Log.Warning("[FFMPEG_RUN_CANCELED]");
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[FFMPEG_RUN_FAIL] Exe={Exe}", ffmpegExePath);
                throw;
            }
        }
    }
}
