/*
 * Finds an ffmpeg executable, caches whether it was found, and uses the chosen executable to read
 * audio durations and to save a video's first frame. The probes look in a fixed order: first the
 * FfmpegPath setting (a file or a folder), then an ffmpeg folder under the application base
 * directory, and for CheckStatusAsync the PATH as well. The outcome goes into static fields that
 * every caller shares, and the status/done pair is written under a lock. EnsureAvailableAsync can
 * also download and extract a portable archive when saved consent allows. If writing under the
 * base directory is denied, it switches to a per-user folder. The frame and duration helpers read
 * the path a probe stored, so a probe must run before they can launch anything.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.Models;
using RalmeDor.Core.Services;
using Serilog;
using System.Net.Http;
using System.IO.Compression;

namespace RalmeDor.Core.Helpers
{
    /// <summary>
    /// Helper untuk memeriksa dan memvalidasi keberadaan FFmpeg
    /// </summary>
    public static class FfmpegHelper
    {
        /// <summary>
        /// Flag apakah pengecekan sudah dilakukan
        /// </summary>
        private static bool _ffmpegCheckDone = false;

        /// <summary>
        /// Cache hasil pengecekan terakhir
        /// </summary>
        private static FfmpegStatus _cachedStatus = FfmpegStatus.UnknownError;

        /// <summary>
        /// Executable that the frame and duration helpers launch. It holds a full file path, or the
        /// bare name "ffmpeg" when only the PATH check succeeded. It is null until a probe finds
        /// something and again after a reset.
        /// </summary>
        private static string? _resolvedFfmpegPath;

        /// <summary>
        /// Held while the cached status and the done flag are written, so the two change together,
        /// and while a reset clears all three cached values.
        /// </summary>
        private static readonly object _lock = new();

        /// <summary>
        /// Runs once, before the first use of any member, and only writes a startup log entry.
        /// </summary>
        static FfmpegHelper()
        {
            Log.Information("[FFMPEG_HELPER_INIT] Initialized");
        }

        /// <summary>
        /// Returns whatever the last successful probe stored and never probes itself, so the result
        /// stays null until CheckStatusAsync, EnsureAvailableAsync or the fallback install sets it.
        /// </summary>
        public static string? GetResolvedFfmpegPath()
            => _resolvedFfmpegPath;

        /// <summary>
        /// Tries a fixed list of layouts under the folder and returns the first file that exists.
        /// For folder C:\x it tries C:\x\ffmpeg.exe, then C:\x\bin\ffmpeg.exe,
        /// C:\x\ffmpeg\bin\ffmpeg.exe, C:\x\tools\ffmpeg.exe and C:\x\tools\bin\ffmpeg.exe. A blank
        /// or missing folder, or any I/O exception, gives null.
        /// </summary>
        private static string? TryResolveExeFromFolder(string? folder, string exeName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folder)) return null;
                if (!Directory.Exists(folder)) return null;

                var candidates = new[]
                {
                    Path.Combine(folder!, exeName),
                    Path.Combine(folder!, "bin", exeName),
                    Path.Combine(folder!, "ffmpeg", "bin", exeName),
                    Path.Combine(folder!, "tools", exeName),
                    Path.Combine(folder!, "tools", "bin", exeName),
                };

                // The first match wins, so an exe at the folder root is preferred over one in a
                // bin subfolder.
                foreach (var c in candidates)
                {
                    if (!string.IsNullOrWhiteSpace(c) && File.Exists(c))
                        return c;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Copies ffprobe.exe into the directory that holds the given ffmpeg executable, so ffprobe
        /// can be found beside ffmpeg. It does nothing when the ffmpeg path has no directory part
        /// (such as the bare name "ffmpeg"), when ffprobe is already there, or when the source is
        /// blank or missing. A failed copy is logged as a warning and is never thrown.
        /// </summary>
        private static void EnsureFfprobeNextTo(string? ffmpegExePath, string? ffprobeSourcePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ffmpegExePath)) return;
                var ffmpegDir = Path.GetDirectoryName(ffmpegExePath);
                if (string.IsNullOrWhiteSpace(ffmpegDir)) return;

                var ffprobeDst = Path.Combine(ffmpegDir, "ffprobe.exe");
                // An ffprobe.exe already in place is left as it is, even when a different source
                // is offered.
                if (File.Exists(ffprobeDst)) return;

                if (string.IsNullOrWhiteSpace(ffprobeSourcePath) || !File.Exists(ffprobeSourcePath))
                    return;

                File.Copy(ffprobeSourcePath, ffprobeDst, overwrite: true);
                Log.Information("[FFPROBE_COPY_OK] Copied ffprobe.exe next to ffmpeg. Target={Target}", ffprobeDst);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[FFPROBE_COPY_FAIL] Failed to copy ffprobe.exe next to ffmpeg. Ffmpeg={Ffmpeg}", ffmpegExePath);
            }
        }

        /// <summary>
        /// Looks for an ffprobe.exe shipped with the app in three subfolders of the base directory,
        /// in the order ffmpeg, tools, tools\ffmpeg. It returns the first one found, or null when
        /// none exists or a path call throws.
        /// </summary>
        private static string? TryLocateBundledFfprobe()
        {
            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var a = Path.Combine(baseDir, "ffmpeg", "ffprobe.exe");
                if (File.Exists(a)) return a;

                var b = Path.Combine(baseDir, "tools", "ffprobe.exe");
                if (File.Exists(b)) return b;

                var c = Path.Combine(baseDir, "tools", "ffmpeg", "ffprobe.exe");
                if (File.Exists(c)) return c;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Reset cached status so Preflight can run checks again
        /// </summary>
        public static void ResetCachedStatus()
        {
            // Clears all three cached values together, so the next CheckStatusAsync runs the full
            // probe instead of returning the old result.
            lock (_lock)
            {
                _ffmpegCheckDone = false;
                _cachedStatus = FfmpegStatus.UnknownError;
                _resolvedFfmpegPath = null;
            }
            Log.Information("[FFMPEG_CACHE_RESET]");

        }

        /// <summary>
        /// A download is allowed only when the settings object exists and its consent flag is set.
        /// Any exception while reading the settings counts as no consent.
        /// </summary>
        private static bool IsCoreFfmpegAutoDownloadAllowed()
        {
            try
            {
                return SettingsService.Current != null &&
                       SettingsService.Current.ToolchainConsentAccepted;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Memeriksa status keberadaan FFmpeg di sistem
        /// </summary>
        /// <returns>Status keberadaan FFmpeg</returns>
        public static async Task<FfmpegStatus> CheckStatusAsync()
        {
            // Return cached status if already checked
            if (_ffmpegCheckDone)
            {
                // Only a cached Missing result is looked at again. If the settings now point at an
                // existing file, the cache is cleared and the full probe below runs. Every other
                // cached status, errors included, is returned until ResetCachedStatus is called.
                if (_cachedStatus == FfmpegStatus.Missing)
                {
                    var p = SettingsService.Current.FfmpegPath;
                    if (!string.IsNullOrWhiteSpace(p) && File.Exists(p))
                    {
                        ResetCachedStatus();
                    }
                    else
                    {
                        return _cachedStatus;
                    }
                }
                else
                {
                    return _cachedStatus;
                }
            }

            try
            {
                // The probe runs on the thread pool because the file checks and the PATH process
                // launch block. The order is configured file, configured folder, app-local ffmpeg
                // folder, then PATH, and the first hit returns Available.
                var result = await Task.Run(async () =>
                {
                    var configured = SettingsService.Current.FfmpegPath;
                    if (!string.IsNullOrWhiteSpace(configured))
                    {
                        if (File.Exists(configured))
                        {
                            // A configured file is accepted as long as it exists, and the setting
                            // is left unchanged.
                            _resolvedFfmpegPath = configured;
                            var bundledFfprobe = TryLocateBundledFfprobe();
                            EnsureFfprobeNextTo(configured, bundledFfprobe);
                            EngineLog.Info("FFmpeg found via settings", ("Path", configured));
                            return FfmpegStatus.Available;
                        }

                        // A configured folder is resolved to an exe inside it, and the setting is
                        // replaced by that exe path in memory only. This method never saves
                        // settings.
                        if (Directory.Exists(configured))
                        {
                            var resolvedExe = TryResolveExeFromFolder(configured, "ffmpeg.exe");
                            if (!string.IsNullOrWhiteSpace(resolvedExe) && File.Exists(resolvedExe))
                            {
                                _resolvedFfmpegPath = resolvedExe;
                                SettingsService.Current.FfmpegPath = resolvedExe;
                                var bundledFfprobe = TryLocateBundledFfprobe();
                                EnsureFfprobeNextTo(resolvedExe, bundledFfprobe);
                                EngineLog.Info("FFmpeg resolved from folder", ("Folder", configured), ("Exe", resolvedExe));
                                return FfmpegStatus.Available;
                            }
                        }
                    }

                    // Example: with base directory C:\app this checks C:\app\ffmpeg\ffmpeg.exe.
                    // When found, it also overwrites the in-memory setting, replacing any
                    // configured value that failed the checks above.
                    var localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg", "ffmpeg.exe");
                    if (File.Exists(localPath))
                    {
                        _resolvedFfmpegPath = localPath;
                        SettingsService.Current.FfmpegPath = localPath;
                        var bundledFfprobe = TryLocateBundledFfprobe();
                        EnsureFfprobeNextTo(localPath, bundledFfprobe);
                        EngineLog.Info("FFmpeg found locally", ("Path", localPath));
                        return FfmpegStatus.Available;
                    }

                    // Only this branch stores the bare command name, which later launches hand to
                    // the operating system's executable search. No ffprobe copy is tried, because
                    // there is no directory to copy into.
                    if (await IsFfmpegInPathAsync().ConfigureAwait(false))
                    {
                        _resolvedFfmpegPath = "ffmpeg";
                        EngineLog.Info("FFmpeg detected in PATH");
                        return FfmpegStatus.Available;
                    }

                    EngineLog.Warn("FFmpeg missing");
                    return FfmpegStatus.Missing;
                }).ConfigureAwait(false);

                // The done flag is set for every outcome, Missing included, so repeated calls skip
                // the probe.
                lock (_lock)
                {
                    _cachedStatus = result;
                    _ffmpegCheckDone = true;
                }
                return result;
            }
            catch (UnauthorizedAccessException)
            {
                // Permission errors and other failures are cached as well, so they stay until
                // ResetCachedStatus. Only Missing gets the settings re-check at the top.
                lock (_lock)
                {
                    _cachedStatus = FfmpegStatus.PermissionDenied;
                    _ffmpegCheckDone = true;
                }
                return FfmpegStatus.PermissionDenied;
            }
            catch (HttpRequestException)
            {
                lock (_lock)
                {
                    _cachedStatus = FfmpegStatus.NetworkError;
                    _ffmpegCheckDone = true;
                }
                return FfmpegStatus.NetworkError;
            }
            catch (Exception ex)
            {
                // The log entry is written before the cache changes, so it shows the done flag and
                // resolved path as they were when the probe threw.
                Log.Error(ex, "[FFMPEG_CHECK_FAIL] Cached={Cached} ResolvedPath={Path}", _ffmpegCheckDone, _resolvedFfmpegPath);
                lock (_lock)
                {
                    _cachedStatus = FfmpegStatus.UnknownError;
                    _ffmpegCheckDone = true;
                }
                return FfmpegStatus.UnknownError;
            }
        }


        /// <summary>
        /// Pastikan FFmpeg tersedia; kalau tidak ada maka download portable build.
        /// </summary>
        public static async Task<bool> EnsureAvailableAsync()
        {
            // Unlike CheckStatusAsync, this never returns a cached status and never queries the
            // PATH. It saves settings once it settles on a path, and it can install ffmpeg.
            try
            {
                var current = SettingsService.Current.FfmpegPath;

                // A configured value that is neither an existing file nor a folder containing
                // ffmpeg falls through to the local check and then the download steps.
                if (!string.IsNullOrWhiteSpace(current))
                {
                    string? configuredExe = null;
                    if (File.Exists(current)) configuredExe = current;
                    else if (Directory.Exists(current))
                    {
                        configuredExe = TryResolveExeFromFolder(current, "ffmpeg.exe");
                    }

                    if (!string.IsNullOrWhiteSpace(configuredExe) && File.Exists(configuredExe))
                    {
                        // The resolved path, the ffprobe copy and the saved setting all use the
                        // normalized exe path. For a folder setting, that is the exe found inside
                        // it.
                        _resolvedFfmpegPath = configuredExe;
                        var ffprobe = TryLocateBundledFfprobe();
                        EnsureFfprobeNextTo(configuredExe, ffprobe);

                        SettingsService.Current.FfmpegPath = configuredExe;
                        // A failed save is logged and ignored; the in-memory path is still used
                        // and true is returned.
                        try { await SettingsService.Current.SaveAsync().ConfigureAwait(false); }
                        catch (Exception ex) { Log.Error(ex, "[FFMPEG_SAVE_FAIL] Phase=ConfiguredDetect Path={Path}", SettingsService.Current.FfmpegPath); }

                        lock (_lock)
                        {
                            _cachedStatus = FfmpegStatus.Available;
                            _ffmpegCheckDone = true;
                        }
                        Log.Information("[FFMPEG_CHECK] Using configured FFmpegPath from settings: {Path}", configuredExe);
                        return true;
                    }

                    Log.Warning("[FFMPEG_INVALID_PATH] Configured FFmpegPath not found. Will continue probing local/PATH only. Path={Path}", current);
                    current = string.Empty;
                }

                // The local install layout puts ffmpeg.exe and ffprobe.exe together in
                // <base>\ffmpeg, and a download extracts into that same folder.
                var appBaseDir = AppDomain.CurrentDomain.BaseDirectory;
                var ffmpegDir = Path.Combine(appBaseDir, "ffmpeg");
                var ffmpegExe = Path.Combine(ffmpegDir, "ffmpeg.exe");

                if (File.Exists(ffmpegExe))
                {
                    _resolvedFfmpegPath = ffmpegExe;
                    var localFfprobeExe = Path.Combine(ffmpegDir, "ffprobe.exe");

                    lock (_lock)
                    {
                        _cachedStatus = FfmpegStatus.Available;
                        _ffmpegCheckDone = true;
                    }

                    // The setting is replaced only when it is blank or points at nothing. A
                    // configured folder that exists but has no ffmpeg in it stays as it is.
                    if (string.IsNullOrWhiteSpace(SettingsService.Current.FfmpegPath) ||
                        (!File.Exists(SettingsService.Current.FfmpegPath) && !Directory.Exists(SettingsService.Current.FfmpegPath)))
                    {
                        SettingsService.Current.FfmpegPath = ffmpegExe;
                        try { await SettingsService.Current.SaveAsync().ConfigureAwait(false); }
                        catch (Exception ex) { Log.Error(ex, "[FFMPEG_SAVE_FAIL] Phase=LocalDetect Path={Path}", SettingsService.Current.FfmpegPath); }
                    }

                    // Copies the local ffprobe next to whatever the setting now names. When that
                    // is the local exe itself, ffprobe is already there and no copy happens.
                    if (!string.IsNullOrWhiteSpace(SettingsService.Current.FfmpegPath) && File.Exists(localFfprobeExe))
                    {
                        EnsureFfprobeNextTo(SettingsService.Current.FfmpegPath, localFfprobeExe);
                    }

                    Log.Information("[FFMPEG_CHECK] FFmpeg already available at {Path}", ffmpegExe);
                    return true;
                }

                // Reaching this line means no executable was found. Without consent the method
                // returns false and leaves the cache untouched, so no Missing status is recorded
                // here.
                if (!IsCoreFfmpegAutoDownloadAllowed())
                {
                    Log.Warning("[FFMPEG_AUTO_DOWNLOAD_BLOCKED_NO_CONSENT] Core helper will not download FFmpeg without saved user consent. Use Tool Setup/SelfHeal or the render preflight gate.");
                    return false;
                }

                if (!Directory.Exists(ffmpegDir))
                    Directory.CreateDirectory(ffmpegDir);

                var zipPath = Path.Combine(ffmpegDir, "ffmpeg.zip");
                var ffmpegUrl = "https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip";

                Log.Information("[FFMPEG_DOWNLOAD] Downloading portable FFmpeg after saved user consent...");

                // The whole archive is held in memory before it is written, and the client times
                // out after 25 seconds. An error status surfaces as HttpRequestException, while a
                // timeout falls to the general catch below.
                using (var http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromSeconds(25);

                    var bytes = await http.GetByteArrayAsync(ffmpegUrl).ConfigureAwait(false);
                    await File.WriteAllBytesAsync(zipPath, bytes).ConfigureAwait(false);
                }

                Log.Information("[FFMPEG_EXTRACT] Extracting FFmpeg archive...");
                // Extraction overwrites existing files, so running it again over a partial install
                // replaces that install.
                ZipFile.ExtractToDirectory(zipPath, ffmpegDir, overwriteFiles: true);

                // A zip that cannot be deleted is only logged; the install carries on.
                try { File.Delete(zipPath); }
                catch (Exception ex) { Log.Verbose(ex, "[FFMPEG_ZIP_DELETE_FAIL] Path={Path}", zipPath); }

                // Binaries may sit in nested folders after extraction, so the whole tree is
                // searched, and the first match in enumeration order is copied up to the fixed
                // location.
                var exeCandidates = Directory.GetFiles(ffmpegDir, "ffmpeg.exe", SearchOption.AllDirectories);
                var ffprobeCandidates = Directory.GetFiles(ffmpegDir, "ffprobe.exe", SearchOption.AllDirectories);

                if (exeCandidates.Length > 0)
                {
                    // The copy is skipped when the match already is the target, since File.Copy
                    // onto the same path would throw.
                    if (!string.Equals(exeCandidates[0], ffmpegExe, StringComparison.OrdinalIgnoreCase))
                        File.Copy(exeCandidates[0], ffmpegExe, overwrite: true);

                    var ffprobeDest = Path.Combine(ffmpegDir, "ffprobe.exe");
                    if (ffprobeCandidates.Length > 0)
                    {
                        if (!string.Equals(ffprobeCandidates[0], ffprobeDest, StringComparison.OrdinalIgnoreCase))
                            File.Copy(ffprobeCandidates[0], ffprobeDest, overwrite: true);

                        Log.Information("[FFPROBE_INSTALL_OK] ffprobe installed at {Path}", ffprobeDest);
                    }
                    else
                    {
                        Log.Warning("[FFPROBE_MISSING_POST_EXTRACT] ffprobe.exe not found in extracted archive. Probe will fail unless user installs ffprobe.");
                    }

                    // If the settings name an existing exe somewhere else, the new ffprobe is also
                    // copied beside that exe.
                    if (!string.IsNullOrWhiteSpace(SettingsService.Current.FfmpegPath) &&
                        File.Exists(SettingsService.Current.FfmpegPath) &&
                        File.Exists(ffprobeDest))
                    {
                        EnsureFfprobeNextTo(SettingsService.Current.FfmpegPath, ffprobeDest);
                    }

                    // An existing configured exe is kept; only a blank or missing setting is
                    // pointed at the freshly installed copy.
                    if (string.IsNullOrWhiteSpace(SettingsService.Current.FfmpegPath) ||
                        !File.Exists(SettingsService.Current.FfmpegPath))
                    {
                        SettingsService.Current.FfmpegPath = ffmpegExe;
                    }

                    try { await SettingsService.Current.SaveAsync().ConfigureAwait(false); }
                    catch (Exception ex) { Log.Error(ex, "[FFMPEG_SAVE_FAIL] Phase=PostDownload Path={Path}", SettingsService.Current.FfmpegPath); }

                    // The resolved path follows the setting, which can differ from the ffmpegExe
                    // path reported in the success log below.
                    _resolvedFfmpegPath = SettingsService.Current.FfmpegPath;

                    lock (_lock)
                    {
                        _cachedStatus = FfmpegStatus.Available;
                        _ffmpegCheckDone = true;
                    }

                    Log.Information("[FFMPEG_INSTALL_SUCCESS] FFmpeg installed successfully at {Path}", ffmpegExe);
                    return true;
                }

                // The archive was extracted but held no ffmpeg.exe. The method returns false
                // without caching a status.
                Log.Error("[FFMPEG_MISSING_POST_EXTRACT] Extraction finished, but no executable was found. Fix: Check archive structure or manual install.");
                return false;
            }
            catch (UnauthorizedAccessException ex)
            {
                // Permission denied at any step above switches to a per-user folder under local
                // application data, and the install is retried there. That covers creating the
                // folder, writing the zip, extracting and copying.
                var fallbackDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Obvovo",
                    "Tools",
                    "ffmpeg"
                );

                try
                {
                    Directory.CreateDirectory(fallbackDir);
                    Log.Warning("[FFMPEG_FALLBACK] Permission denied in base directory. Using fallback {Dir}", fallbackDir);
                    // Only a successful fallback updates the cache. A failed one leaves the
                    // earlier cache state as it was.
                    var fallbackOk = await EnsureAvailableFromFallbackAsync(fallbackDir).ConfigureAwait(false);
                    if (fallbackOk)
                    {
                        lock (_lock)
                        {
                            _cachedStatus = FfmpegStatus.Available;
                            _ffmpegCheckDone = true;
                        }
                    }
                    return fallbackOk;
                }
                catch (Exception fallbackEx)
                {
                    Log.Error(fallbackEx, "[FFMPEG_FALLBACK_FAIL] Fallback directory creation failed. Fix: Check permissions or free space.");
                    return false;
                }
            }
            catch (HttpRequestException ex)
            {
                // Network errors return false without caching any status, so a later call tries
                // again.
                Log.Error(ex, "[FFMPEG_DOWNLOAD_FAIL] Network error during FFmpeg download. Fix: Check internet connection.");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[FFMPEG_UNEXPECTED_ERROR] Unexpected error while ensuring FFmpeg. Fix: Restart Obvovo or reinstall FFmpeg.");
                return false;
            }
        }


        /// <summary>
        /// Runs ffmpeg with only an input file, which makes it print stream details to stderr, and
        /// reads the first Duration: value. The exit code is not checked; only the stderr text
        /// matters. A blank executable, a missing file, a start failure, unparsable text or any
        /// exception gives 0.
        /// </summary>
        public static double ProbeAudioDurationSeconds(string ffmpegExe, string audioPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ffmpegExe)) return 0;
                if (string.IsNullOrWhiteSpace(audioPath) || !File.Exists(audioPath)) return 0;

                var psi = new ProcessStartInfo
                {
                    FileName = ffmpegExe,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                };
                psi.ArgumentList.Add("-i");
                psi.ArgumentList.Add(audioPath);

                using (var p = new Process { StartInfo = psi, EnableRaisingEvents = false })
                {
                    if (!p.Start()) return 0;
                    string stderr = p.StandardError.ReadToEnd();
                    // drain stdout to avoid blocking process exit
                    _ = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();

                    // The search ignores case and stops at the first Duration: marker.
                    var markerIdx = stderr.IndexOf("Duration:", StringComparison.OrdinalIgnoreCase);
                    if (markerIdx < 0) return 0;

                    // Example: stderr "Duration: 00:00:55.44, start: 0.000" gives the tail
                    // "00:00:55.44, start: 0.000". The text before the first comma, "00:00:55.44",
                    // then parses to 55.44 seconds.
                    var tail = stderr.Substring(markerIdx + "Duration:".Length).Trim();
                    // format: 00:00:55.44,
                    var firstComma = tail.Split(',')[0].Trim();
                    // Input of the form hh:mm:ss.ff parses, so 01:02:03.50 gives 3723.5. A value
                    // such as N/A fails to parse, and the method returns 0.
                    if (TimeSpan.TryParse(firstComma, out var ts))
                        return ts.TotalSeconds;

                    return 0;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Accepts the bare name "ffmpeg" without a file check, because that name is launched
        /// through the executable search; a full path must still exist. Returns 0 when no probe has
        /// resolved a path yet.
        /// </summary>
        public static double ProbeAudioDurationSeconds(string audioPath)
        {
            try
            {
                var exe = GetResolvedFfmpegPath();
                if (string.IsNullOrWhiteSpace(exe)) return 0;
                if (!string.Equals(exe, "ffmpeg", StringComparison.OrdinalIgnoreCase) && !File.Exists(exe)) return 0;
                return ProbeAudioDurationSeconds(exe, audioPath);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Installs into the given per-user folder. It reuses an ffmpeg.exe already at the folder
        /// root; otherwise it streams the archive to disk with a 3-minute timeout, extracts it, and
        /// copies the first ffmpeg.exe found up to the root. It copies no ffprobe, and every
        /// exception is logged and returned as false.
        /// </summary>
        private static async Task<bool> EnsureAvailableFromFallbackAsync(string targetDir)
        {
            try
            {
                var exePath = Path.Combine(targetDir, "ffmpeg.exe");
                if (File.Exists(exePath))
                {
                    // Reusing an existing exe updates the setting in memory only; nothing is saved
                    // in this branch.
                    SettingsService.Current.FfmpegPath = exePath;
                    _resolvedFfmpegPath = exePath;
                    Log.Information("[FFMPEG_FALLBACK_AVAILABLE] Path={Path}", exePath);
                    return true;
                }

                var zipPath = Path.Combine(targetDir, "ffmpeg.zip");
                var ffmpegUrl = "https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip";

                Log.Information("[FFMPEG_FALLBACK_DOWNLOAD] Url={Url}", ffmpegUrl);

                using (var http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromMinutes(3);
                    // ResponseHeadersRead lets the body be copied to the file as it arrives
                    // instead of being buffered whole. EnsureSuccessStatusCode turns an error
                    // status into an exception, which is caught below.
                    using (var resp = await http.GetAsync(ffmpegUrl, HttpCompletionOption.ResponseHeadersRead))
                    {
                        resp.EnsureSuccessStatusCode();

                        using (var stream = await resp.Content.ReadAsStreamAsync())
                        using (var fs = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            await stream.CopyToAsync(fs);
                        }
                    }
                }

                EngineLog.Info("Extracting fallback FFmpeg archive...");
                ZipFile.ExtractToDirectory(zipPath, targetDir, overwriteFiles: true);

                if (File.Exists(zipPath))
                    File.Delete(zipPath);

                // FirstOrDefault gives null when the extracted tree holds no ffmpeg.exe.
                var exeCandidate = Directory.GetFiles(targetDir, "ffmpeg.exe", SearchOption.AllDirectories).FirstOrDefault();

                if (!string.IsNullOrWhiteSpace(exeCandidate))
                {
                    if (!string.Equals(exeCandidate, exePath, StringComparison.OrdinalIgnoreCase))
                        File.Copy(exeCandidate, exePath, overwrite: true);

                    SettingsService.Current.FfmpegPath = exePath;
                    _resolvedFfmpegPath = exePath;
                    // A failed save is not caught separately here. It reaches the outer catch and
                    // makes the method return false, even though the in-memory setting and the
                    // resolved path have already changed.
                    await SettingsService.Current.SaveAsync();

                    Log.Information("[FFMPEG_FALLBACK_INSTALL_OK] Path={Path}", exePath);
                    return true;
                }

                EngineLog.Error("Fallback extraction finished, but ffmpeg.exe was not found");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[FFMPEG_FALLBACK_FAIL] TargetDir={Dir}", targetDir);
                return false;
            }
        }

        /// <summary>
        /// Writes the frame at time zero of the video to the output path, overwriting any existing
        /// file (-y); the image format follows the output path's extension. It returns true only
        /// when ffmpeg exits with 0 and the output file exists. It uses the resolved path from an
        /// earlier probe and returns false when none is set.
        /// </summary>
        public static async Task<bool> ExtractFirstVideoFrameAsync(string videoPath, string outputPngPath, CancellationToken ct)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
                    return false;

                var ffmpegPath = GetResolvedFfmpegPath();
                if (string.IsNullOrWhiteSpace(ffmpegPath))
                    return false;

                if (!string.Equals(ffmpegPath, "ffmpeg", StringComparison.OrdinalIgnoreCase) && !File.Exists(ffmpegPath))
                    return false;

                // -ss 0 before -i seeks the input to its start, -frames:v 1 stops after one frame,
                // and scale=iw:ih keeps the source width and height. A null output path is passed
                // as an empty argument, and since File.Exists(null) is false, the result is false.
                var args = new[] { "-y", "-ss", "0", "-i", videoPath, "-frames:v", "1", "-vf", "scale=iw:ih", outputPngPath ?? string.Empty };

                var psi = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                foreach (var arg in args)
                    psi.ArgumentList.Add(arg);

                using var proc = new Process { StartInfo = psi, EnableRaisingEvents = false };
                if (!proc.Start())
                    return false;

                // Cancelling kills ffmpeg and its child processes. The registration is disposed
                // when the method ends, so a later cancel does nothing.
                using var reg = ct.Register(() =>
                {
                    try { if (!proc.HasExited) proc.Kill(true); } catch { }
                });

                // Both pipes are drained in the background, so ffmpeg cannot block on a full
                // buffer while the method waits for it to exit. Their text is discarded.
                _ = proc.StandardOutput.ReadToEndAsync();
                _ = proc.StandardError.ReadToEndAsync();

                // On cancel, WaitForExitAsync throws OperationCanceledException, which the catch
                // below turns into false.
                await proc.WaitForExitAsync(ct).ConfigureAwait(false);
                return proc.ExitCode == 0 && File.Exists(outputPngPath);
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Memeriksa apakah FFmpeg tersedia di PATH sistem
        /// </summary>
        /// <returns>True jika FFmpeg tersedia di PATH</returns>
        private static async Task<bool> IsFfmpegInPathAsync()
        {
            // Launches "ffmpeg -version" by bare name, so the operating system's executable
            // search, PATH included, picks the file. A launch failure means not found, and only a
            // zero exit code means found.
            try
            {
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = "ffmpeg",
                    Arguments = "-version",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using var process = new Process
                {
                    StartInfo = processStartInfo,
                    EnableRaisingEvents = false
                };

                try
                {
                    if (!process.Start())
                        return false;
                }
                catch (Exception processStartEx)
                {
                    Log.Verbose(processStartEx, "[FFMPEG_PATH_CHECK_FAIL]");
                    return false;
                }

                // Waits at most 5 seconds. On timeout the process tree is killed and the result is
                // false, whether or not the kill succeeds.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                {
                    var waitTask = process.WaitForExitAsync(cts.Token);

                    try
                    {
                        await waitTask.ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        try
                        {
                            if (!process.HasExited)
                                process.Kill(entireProcessTree: true);
                        }
                        catch (Exception killEx)
                        {
                            Log.Verbose(killEx, "[FFMPEG_PATH_CHECK_FAIL]");
                            return false;
                        }
                        return false;
                    }

                    // The exit code is logged before it decides the result, so a nonzero code
                    // shows up in the engine log.
                    EngineLog.Info("ffmpeg -version exit code", ("Code", process.ExitCode));
                    return process.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                Log.Verbose(ex, "[FFMPEG_PATH_CHECK_FAIL]");
                return false;
            }
        }
    }
}
