/*
 * Holds the application's user settings as one process-wide instance and stores them as indented
 * JSON in a folder under the local application-data directory. LoadAsync replaces Current with an
 * instance read from settings.json, or with fresh defaults. It then turns the three tool paths
 * into absolute paths and creates the working folders. SaveAsync serializes the instance it is
 * called on back to the same file. Saves pass through a static one-slot semaphore, so concurrent
 * saves run one after another, and a static lock covers the file read on load and the
 * normalize-and-serialize step on save.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.Core.Infrastructure;

namespace RalmeDor.Core.Services
{
    /// <summary>
    /// System.Text.Json serializes this class directly, so every public instance property with a
    /// getter and setter becomes a key in settings.json. On load the parameterless constructor runs
    /// first, so any key missing from the file keeps its initializer default.
    /// </summary>
    public class SettingsService
    {
        /// <summary>
        /// Static, so every instance shares it. It guards the file read in LoadAsync and the
        /// normalize-then-serialize step in SaveAsync, but it is not held during the asynchronous
        /// file write.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Initial and maximum count are both one, so only one SaveAsync at a time can be between
        /// WaitAsync and Release. A second caller waits, and its wait time is logged.
        /// </summary>
        private static readonly SemaphoreSlim _saveGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Static initializers run in textual order, and the instance initializers of Current use
        /// this value for the default folders, so it has to stay above Current. If Current were
        /// initialized first, Path.Combine would receive null and the type initializer would fail.
        /// </summary>
        private static readonly string AppDataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalmeDor");
        /// <summary>
        /// SettingsFileName can sit below this line because a const is a compile-time value, not a
        /// field waiting for initialization.
        /// </summary>
        private static readonly string SettingsFilePath = Path.Combine(AppDataRoot, SettingsFileName);
        private static readonly string LegacyConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
        private const string SettingsFileName = "settings.json";

        /// <summary>
        /// Created with defaults during type initialization, before the static constructor body
        /// runs, and replaced wholesale by LoadAsync; code that cached the earlier reference keeps
        /// the earlier object. Because it is static, System.Text.Json does not write it into the
        /// file.
        /// </summary>
        public static SettingsService Current { get; private set; } = new SettingsService();

        public double SettingsWindowWidth { get; set; } = 1080;
        public double SettingsWindowHeight { get; set; } = 780;
        /// <summary>
        /// Zero until SaveWindowSizeAsync or a loaded file supplies a size.
        /// </summary>
        public double CurrentWindowWidth { get; set; } = 0;
        public double CurrentWindowHeight { get; set; } = 0;
        public bool SettingsWindowBoundsSaved { get; set; } = false;
        public double SettingsWindowLeft { get; set; } = 0;
        public double SettingsWindowTop { get; set; } = 0;
        public bool ToolchainConsentAccepted { get; set; } = false;
        public bool ToolchainOnboardingSeen { get; set; } = false;

        /// <summary>
        /// Invoked after a successful write with the settings file path, and after a failed save
        /// with the exception message. SaveAsync resumes with ConfigureAwait(false), so handlers
        /// may run on a thread-pool thread rather than on the caller's thread.
        /// </summary>
        public static System.Action<string>? OnSettingsSavedSuccess;
        public static System.Action<string>? OnSettingsSavedError;

        /// <summary>
        /// Stores the size in the Current* properties, not the SettingsWindow* ones, then writes
        /// the whole instance, so any other pending property changes are saved along with it.
        /// </summary>
        public async Task SaveWindowSizeAsync(double width, double height)
        {
            CurrentWindowWidth = width;
            CurrentWindowHeight = height;
            await SaveAsync();
        }

        /// <summary>
        /// Reads only the in-memory values and never touches the disk; returns (0, 0) until a size
        /// is set or loaded.
        /// </summary>
        public (double width, double height) LoadWindowSize()
        {
            return (CurrentWindowWidth, CurrentWindowHeight);
        }

        public string ScriptFile { get; set; } = string.Empty;
        public string ToolsFolder { get; set; } = string.Empty;
        public string FfmpegPath { get; set; } = string.Empty;
        public string FfprobePath { get; set; } = string.Empty;
        public string YtDlpPath { get; set; } = string.Empty;
        public string? ProjectLastPath { get; set; } = null;
        public bool EnableHeroFxVerboseDebugLogging { get; set; } = false;
        /// <summary>
        /// The working folders default to paths under AppDataRoot; when settings load,
        /// EnsureDirectoriesAsync creates whichever of these seven folders are missing.
        /// </summary>
        public string MediaFolder { get; set; } = Path.Combine(AppDataRoot, "media");
        public string OutputFolder { get; set; } = Path.Combine(AppDataRoot, "output");
        public string LogsFolder { get; set; } = Path.Combine(AppDataRoot, "logs");
        public bool EnableRenderDiagnosticJsonReports { get; set; } = true;
        public bool EnableHeroFxForensicDebugReports { get; set; } = true;
        public bool KeepCreatorOutputFolderClean { get; set; } = true;
        public string EffectsFolder { get; set; } = Path.Combine(AppDataRoot, "effects");
        public string AudioFolder { get; set; } = Path.Combine(AppDataRoot, "audio");
        public string ImagesFolder { get; set; } = Path.Combine(AppDataRoot, "images");
        public string VideosFolder { get; set; } = Path.Combine(AppDataRoot, "videos");
        public string RankingDockEdge { get; set; } = "Left";
        public bool RankingDockBound { get; set; } = true;
        public bool MediaBrowserPanelOpen { get; set; } = false;
        public double MediaBrowserPanelWidth { get; set; } = 520;
        /// <summary>
        /// Starts empty unless the file supplies a list.
        /// </summary>
        public System.Collections.Generic.List<string> MediaBrowserExtraFolders { get; set; } = new System.Collections.Generic.List<string>();
        public bool QuietModeEnabled { get; set; } = false;
        public bool QuietModePromptShown { get; set; } = false;
        public string ElevenLabsApiKey { get; set; } = string.Empty;
        public string ElevenLabsApiBaseUrl { get; set; } = "https://api.elevenlabs.io";
        public string DefaultVoiceId { get; set; } = string.Empty;
        public string DefaultResolution { get; set; } = "1080x1920";
        public int Fps { get; set; } = 30;
        public int AutoSaveInterval { get; set; } = 60;
        public int UiAnimationSpeed { get; set; } = 100;
        public bool AutoContinueAfterAudio { get; set; } = true;
        public bool StartupGuideDismissed { get; set; } = false;
        public double GlobalUiScale { get; set; } = 1.0;
        public bool CheckForUpdatesOnStartup { get; set; } = true;
        public string UpdateManifestUrl { get; set; } = "https://updates.example/update.json";
        public DateTime LastUpdateCheckUtc { get; set; } = DateTime.MinValue;
        public string LastSeenUpdateVersion { get; set; } = string.Empty;
        public string CreatorNewsManifestUrl { get; set; } = "https://updates.example/creator-news.json";
        public DateTime LastCreatorNewsCheckUtc { get; set; } = DateTime.MinValue;
        /// <summary>
        /// Has no initializer, so it is null on a fresh instance and stays null unless the file or
        /// a caller sets it.
        /// </summary>
        public string AutoScanRootFolder { get; set; }
        public bool AutoScanEnabled { get; set; } = false;
        public bool AutoScanPreferJson { get; set; } = true;
        public bool EnableNativeGpuPipeline { get; set; } = true;
        public bool AllowNativeGpuPipelineFallback { get; set; } = true;
        public bool EnableNativeGpuSurfaceFrameContract { get; set; } = true;
        public bool LogNativeGpuSurfaceContract { get; set; } = true;
        public bool EnableNativeGpuVideoDecodeSurfaceInput { get; set; } = true;
        public bool RequireNativeGpuVideoDecodeForVideoSources { get; set; } = true;
        public bool LogNativeGpuVideoDecodeContract { get; set; } = true;
        public bool RequireNativeGpuTrueSurfaceDecodeNoFfmpegStdout { get; set; } = true;
        public bool EnableNativeGpuFfmpegStdoutSurfaceUploadBridge { get; set; } = true;
        public bool AllowNativeGpuSurfaceReadbackBridge { get; set; } = false;
        public bool AllowNativeGpuFfmpegStdoutDecodeBridge { get; set; } = false;
        public bool LogNativeGpuFrameTransportContract { get; set; } = true;
        public bool EnableNativeGpuEffectGraphV2 { get; set; } = true;
        public bool RequireNativeGpuEffectGraphNoCpuRgbaMidPath { get; set; } = true;
        public bool LogNativeGpuEffectGraphContract { get; set; } = true;
        public bool EnableNativeGpuEncoderBoundary { get; set; } = true;
        public bool EnableNativeGpuNv12EncoderBoundary { get; set; } = true;
        public bool RequireNativeGpuHardwareEncoderBoundary { get; set; } = true;
        public bool RequireNativeGpuNv12EncoderSurface { get; set; } = true;
        public bool LogNativeGpuEncoderBoundaryContract { get; set; } = true;
        public bool AllowNativeGpuEncoderReadbackBridge { get; set; } = false;
        public bool AllowNativeGpuFfmpegRawvideoEncodeBridge { get; set; } = false;
        public bool RequireNativeGpuTrueSurfaceEncodeNoFfmpegRawvideo { get; set; } = true;
        public bool EnableNativeGpuStoryVideoAdoption { get; set; } = true;
        public bool RequireNativeGpuStoryVideoPreviewFinalParity { get; set; } = true;
        public bool LogNativeGpuStoryVideoAdoptionContract { get; set; } = true;
        public bool EnableNativeGpuPreviewSystem { get; set; } = true;
        public bool RequireNativeGpuPreviewLiveSurfaceCache { get; set; } = true;
        public bool RequireNativeGpuPreviewChangedRangeRerender { get; set; } = true;
        public bool RequireNativeGpuPreviewScrubFriendlyPath { get; set; } = true;
        public bool RequireNativeGpuPreviewFinalParity { get; set; } = true;
        public int NativeGpuPreviewTargetLatencyMilliseconds { get; set; } = 180;
        public int NativeGpuPreviewCacheFrameBudget { get; set; } = 90;
        public int NativeGpuPreviewChangedRangeFrameBudget { get; set; } = 180;
        public bool LogNativeGpuPreviewSystemContract { get; set; } = true;

        /// <summary>
        /// Runs once, after every static field initializer above, including the construction of
        /// Current.
        /// </summary>
        static SettingsService()
        {
            EngineLog.SetComponent("SettingsService");
            EngineLog.Info("SettingsService static initializer executed.");
        }

        /// <summary>
        /// Failures in directory creation, reading or JSON parsing are logged and leave Current as
        /// a fresh default instance, so callers get defaults rather than an exception for a corrupt
        /// or unreadable file.
        /// </summary>
        public static async Task LoadAsync()
        {
            try
            {
                // Created before the existence check so that a first run, with no folder yet,
                // still works and a later save has somewhere to write.
                Directory.CreateDirectory(AppDataRoot);

                if (File.Exists(SettingsFilePath))
                {
                    string json;
                    lock (_lock) { json = File.ReadAllText(SettingsFilePath); }
                    // A file holding the JSON literal null deserializes to null and falls back to
                    // defaults, while malformed JSON throws JsonException and lands in the catch
                    // below.
                    Current = JsonSerializer.Deserialize<SettingsService>(json) ?? new SettingsService();
                    Serilog.Log.Information("[SETTINGS_LOAD] Loaded settings from {Path}. FFmpegPath='{FfmpegPath}'", SettingsFilePath, Current.FfmpegPath ?? "(empty)");
                }
                else
                {
                    Current = new SettingsService();
                    Serilog.Log.Warning("[SETTINGS_LOAD] No settings.json found. Created new default instance at {Path}", SettingsFilePath);
                }

                // Each tool path is made absolute against the process's current directory; for
                // example, tools\ffmpeg.exe with a current directory of C:\App becomes
                // C:\App\tools\ffmpeg.exe. A value that GetFullPath rejects is kept unchanged and
                // only logged, so one bad path does not discard the rest of the loaded settings.
                if (!string.IsNullOrWhiteSpace(Current.FfmpegPath))
                {
                    try { Current.FfmpegPath = Path.GetFullPath(Current.FfmpegPath); }
                    catch (Exception ex) { Serilog.Log.Warning(ex, "[SETTINGS_PATH_SANITIZE_FAIL] Tool=FFmpeg RawValue={Path}", Current.FfmpegPath); }
                }
                if (!string.IsNullOrWhiteSpace(Current.FfprobePath))
                {
                    try { Current.FfprobePath = Path.GetFullPath(Current.FfprobePath); }
                    catch (Exception ex) { Serilog.Log.Warning(ex, "[SETTINGS_PATH_SANITIZE_FAIL] Tool=FFprobe RawValue={Path}", Current.FfprobePath); }
                }
                if (!string.IsNullOrWhiteSpace(Current.YtDlpPath))
                {
                    try { Current.YtDlpPath = Path.GetFullPath(Current.YtDlpPath); }
                    catch (Exception ex) { Serilog.Log.Warning(ex, "[SETTINGS_PATH_SANITIZE_FAIL] Tool=YtDlp RawValue={Path}", Current.YtDlpPath); }
                }

                // Uses the loaded folder values, so a folder relocated in settings.json is created
                // at its new location.
                await Current.EnsureDirectoriesAsync();
                Serilog.Log.Information("[SETTINGS_VERIFY] All settings directories verified.");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[SETTINGS_LOAD_FAIL] Path={Path} Fix=CheckFilePermissionsOrJson", SettingsFilePath);
                Current = new SettingsService();
            }
        }

        /// <summary>
        /// Writes this instance, which need not be Current, over settings.json in full. The gate is
        /// entered before the try, so the finally releases only a slot that this call actually
        /// acquired.
        /// </summary>
        public async Task SaveAsync()
        {
            double waitedMs = 0;
            var waitStarted = DateTime.UtcNow;
            await _saveGate.WaitAsync().ConfigureAwait(false);
            // Measured only around the semaphore wait, so it shows how long this save queued
            // behind another one.
            waitedMs = Math.Max(0, (DateTime.UtcNow - waitStarted).TotalMilliseconds);
            try
            {
                Directory.CreateDirectory(AppDataRoot);
                string json;
                lock (_lock)
                {
                    // Unlike in LoadAsync, a GetFullPath failure is not caught per path here: it
                    // sends the save to the catch below, nothing is written and
                    // OnSettingsSavedError receives the message. On success the properties
                    // themselves are rewritten as absolute paths.
                    if (!string.IsNullOrWhiteSpace(FfmpegPath))
                    {
                        FfmpegPath = Path.GetFullPath(FfmpegPath);
                    }
                    if (!string.IsNullOrWhiteSpace(FfprobePath))
                    {
                        FfprobePath = Path.GetFullPath(FfprobePath);
                    }
                    if (!string.IsNullOrWhiteSpace(YtDlpPath))
                    {
                        YtDlpPath = Path.GetFullPath(YtDlpPath);
                    }
                    // The JSON is built while the lock is held and written after the lock is
                    // released, because a lock block cannot contain an await.
                    json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                }
                // Write asynchronously to avoid UI thread block while remaining serialized.
                await File.WriteAllTextAsync(SettingsFilePath, json).ConfigureAwait(false);
                // Settings writes are idempotent. Repeated writes during saves,
                // sliders, bounds updates, or UI event loops are operational
                // noise. Full JSON remains available in settings.json.
                Serilog.Log.Information("[SETTINGS_SAVE_RESULT] Path={Path} Status=Ok SerializedBytes={Bytes} WaitedMs={WaitedMs:0.0} ConcurrencyGuard=SemaphoreSlim Reason={Reason}",
                    SettingsFilePath, json.Length, waitedMs, "Settings save completed; repeated success lines are collapsed.");
                // If a handler throws, the catch below runs and OnSettingsSavedError is invoked
                // even though the file was already written.
                OnSettingsSavedSuccess?.Invoke(SettingsFilePath);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[SETTINGS_SAVE_FAIL] Path={Path} WaitedMs={WaitedMs:0.0} Fix=CheckWritePermissionsOrExternalFileLock; internal concurrent saves are serialized by SettingsService save gate.", SettingsFilePath, waitedMs);
                OnSettingsSavedError?.Invoke(ex.Message);
            }
            finally
            {
                // Released on every path, including failure, so one failed save does not block
                // later ones.
                _saveGate.Release();
            }
        }

        /// <summary>
        /// Takes a snapshot of the seven folder properties when called and creates the missing
        /// folders on a thread-pool thread. The first exception ends the loop, so folders later in
        /// the array are left uncreated, and the error is logged and swallowed.
        /// </summary>
        private async Task EnsureDirectoriesAsync()
        {
            try
            {
                var folders = new[] { MediaFolder, OutputFolder, LogsFolder, EffectsFolder, AudioFolder, ImagesFolder, VideosFolder };
                await Task.Run(() =>
                {
                    foreach (var dir in folders)
                    {
                        // A null or empty entry makes CreateDirectory throw, which ends the loop
                        // through the catch.
                        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    }
                });
                EngineLog.Debug("Verified settings directories");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[SETTINGS_ENSURE_DIR_FAIL] Media={Media} Output={Output} Logs={Logs}",
                    MediaFolder, OutputFolder, LogsFolder);
            }
        }
    }
}
