/*
 * Streams raw RGBA frames into an external ffmpeg process that encodes them to an H.264 MP4 file.
 * The process is started lazily by the first WriteFrameAsync, after a license check, and the stdin
 * stream, process handle and started flag are shared state guarded by _sync. Callers write whole
 * frames of Width×Height×4 bytes, then call FinalizeAsync, which closes stdin so ffmpeg sees end
 * of input and waits for its exit code; Dispose then releases the stream and process handle.
 * Ffmpeg's stderr is drained on a background task and logged at debug level.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace RalmeDor.Core.RenderEngineV2.Assembler
{
    /// <summary>
    /// Spawns ffmpeg, writes raw frames to stdin and finalizes.
    /// </summary>
    public class FfmpegPipeWriter : IDisposable
    {
        private readonly string _ffmpegPath;
        /// <summary>
        /// Held by reference, so StartProcess's write to OutputPath is visible to whoever supplied
        /// this object.
        /// </summary>
        private readonly RenderOutputSettings _settings;
        private Process? _process;
        private Stream? _stdin;
        /// <summary>
        /// Set only after a successful start, cleared by FinalizeAsync and Dispose; once cleared,
        /// the next WriteFrameAsync launches a new ffmpeg process.
        /// </summary>
        private bool _started;
        private readonly object _sync = new();
        
        public FfmpegPipeWriter(string ffmpegPath, RenderOutputSettings settings)
        {
            // A non-null but blank path also raises ArgumentNullException here.
            if (string.IsNullOrWhiteSpace(ffmpegPath)) throw new ArgumentNullException(nameof(ffmpegPath));
            _ffmpegPath = ffmpegPath;
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public Task WriteFrameAsync(byte[] frameBytes, CancellationToken cancellationToken = default)
        {
            if (frameBytes == null) throw new ArgumentNullException(nameof(frameBytes));

            // The lock makes concurrent first writes start only one ffmpeg process.
            lock (_sync)
            {
                if (!_started)
                {
                    StartProcess();
                }
            }

            // Checked after the start, so a cancelled token on the very first frame still launches
            // ffmpeg before throwing.
            cancellationToken.ThrowIfCancellationRequested();

            var s = _stdin;
            if (s == null) throw new InvalidOperationException("FFmpeg stdin is not available.");

            // Four bytes per pixel: 1920×1080 gives 8,294,400 bytes; checked turns an overflowing
            // size into an OverflowException instead of a wrapped value.
            int expected = checked(_settings.Width * _settings.Height * 4); // RGBA bytes per frame
            // The size check runs before anything is written, so a wrong-sized buffer never
            // reaches ffmpeg as a partial frame.
            if (frameBytes.Length != expected)
            {
                Log.Error("[FFMPEG_PIPE][FRAME_SIZE_MISMATCH] Expected={Expected} Actual={Actual} WxH={W}x{H}. Fix: ensure encoder uses same resolution as frame source.",
                    expected, frameBytes.Length, _settings.Width, _settings.Height);
                throw new InvalidOperationException($"[FFMPEG_PIPE] Frame size mismatch. Expected={expected} Actual={frameBytes.Length} (WxH={_settings.Width}x{_settings.Height}).");
            }

            // The stream's task is returned directly, so write errors such as a broken pipe
            // surface only when the caller awaits it.
            return s.WriteAsync(frameBytes, 0, frameBytes.Length, cancellationToken);
        }

        public Task<int> FinalizeAsync(CancellationToken cancellationToken = default)
        {
            Process? p;
            Stream? s;
            lock (_sync)
            {
                p = _process;
                s = _stdin;
                // Returns exit code 0 without doing anything when no process was started or it was
                // already finalized.
                if (!_started || p == null) return Task.FromResult(0);
                // Clearing the flag inside the lock means a second concurrent FinalizeAsync takes
                // the early return instead of closing stdin again.
                _started = false;
            }

            try
            {
                // A close failure is only logged so that waiting for the exit still happens.
                if (s != null) s.Close(); // close stdin to signal EOF to ffmpeg
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[FFMPEG_PIPE] Error closing stdin");
            }

            // If the token is already cancelled, Task.Run yields a cancelled task rather than -1;
            // cancellation while waiting returns -1 and leaves ffmpeg running.
            return Task.Run(() =>
            {
                try
                {
                    if (cancellationToken.CanBeCanceled)
                    {
                        // With a cancellable token the exit is polled every 50 ms so cancellation
                        // can be noticed; otherwise WaitForExit blocks the pool thread.
                        while (!p.HasExited)
                        {
                            if (cancellationToken.IsCancellationRequested) cancellationToken.ThrowIfCancellationRequested();
                            Thread.Sleep(50);
                        }
                    }
                    else
                    {
                        p.WaitForExit();
                    }

                    return p.ExitCode;
                }
                catch (OperationCanceledException)
                {
                    // Return -1 to indicate cancelled
                    return -1;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Errors are swallowed and the process is not waited on or killed; disposing the Process
        /// object only releases its handle.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                try { _stdin?.Dispose(); } catch { }
                try { _process?.Dispose(); } catch { }
                _stdin = null;
                _process = null;
                _started = false;
            }
        }

        /// <summary>
        /// Called only from WriteFrameAsync while _sync is held.
        /// </summary>
        private void StartProcess()
        {
            // License gate - fail-closed: pipe export denied on License failure
            try
            {
                string denyReason;
                if (!Licensing.LicenseService.Instance.IsFeatureAllowed(Licensing.LicenseFeatures.Export, out denyReason))
                {
                    Log.Warning("[LIC_GATE_EXPORT_BLOCK] Reason={Reason}", denyReason);
                    throw new InvalidOperationException(denyReason);
                }
            }
            catch (InvalidOperationException) { throw; }
            catch (Exception ex)
            {
                Log.Error(ex, "[LIC_GATE_EXPORT_FAILCLOSED] License check failed. Export disabled.");
                throw new InvalidOperationException("License check failed. Export is disabled.");
            }

            Log.Warning("[LEGACY_RENDER_PIPE_ACTIVE] FfmpegPipeWriter is a legacy raw-frame pipe. Preferred active path is FinalAssemblerNode + FfmpegAssembler. Output={Output}",
                _settings.OutputPath ?? string.Empty);

            // Build ffmpeg arguments for rawvideo RGBA input
            string w = _settings.Width.ToString();
            string h = _settings.Height.ToString();
            // Invariant culture keeps a dot as the decimal separator, e.g. 29.97 stays "29.97"
            // rather than "29,97", which ffmpeg would not parse as a rate.
            string fps = _settings.FrameRate.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Default output path if not provided
            string output = string.IsNullOrWhiteSpace(_settings.OutputPath) ? Path.Combine(Directory.GetCurrentDirectory(), $"render_{Guid.NewGuid():N}.mp4") : _settings.OutputPath;

            // "-i -" reads frames from stdin; for 1280×720 at 30 fps this gives "-s 1280x720 -r
            // 30", and -y overwrites an existing file; the path is quoted so spaces survive.
            string args = $"-f rawvideo -pix_fmt rgba -s {w}x{h} -r {fps} -i - -c:v libx264 -preset fast -crf 20 -y \"{output}\"";

            var startInfo = new ProcessStartInfo
            {
                FileName = _ffmpegPath,
                Arguments = args,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                RedirectStandardOutput = false,
                CreateNoWindow = true
            };

            var p = new Process { StartInfo = startInfo, EnableRaisingEvents = false };

            try
            {
                p.Start();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[FFMPEG_PIPE] Failed to start ffmpeg process");
                throw;
            }

            // Read stderr in background to avoid blocking
            _ = Task.Run(async () =>
            {
                try
                {
                    string error = await p.StandardError.ReadToEndAsync().ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        Log.Debug("[FFMPEG_PIPE][STDERR] {ErrorOutput}", error);
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "[FFMPEG_PIPE] Error reading ffmpeg stderr");
                }
            });

            // State is assigned only after Start succeeds, so a failed start leaves _started false
            // and the next write tries again.
            _process = p;
            _stdin = p.StandardInput.BaseStream;
            _started = true;
            // Writes the resolved path, generated or given, back into the shared settings.
            _settings.OutputPath = output;

            Log.Information("[FFMPEG_PIPE] Started ffmpeg process: {Args}", args);
            Log.Information("[FFMPEG_PIPE] Settings WxH={W}x{H} FPS={Fps} Output={Out}", _settings.Width, _settings.Height, _settings.FrameRate, _settings.OutputPath);
        }
    }
}
