/*
 * A lazily created singleton reads the script file and media folder paths from the current
 * settings and watches each with a FileSystemWatcher. It turns bursts of file events into single
 * OnScriptChanged or OnMediaChanged notifications. Each watcher event starts a one-shot 300 ms
 * timer, and the timer's Elapsed handler, not the watcher callback, raises the public event. Paths
 * that are blank or don't exist get no watcher, and setup failures are logged instead of thrown.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace RalmeDor.Core.Services
{
    /// <summary>
    /// Watches the active script file’s folder and the selected media folder for changes
    /// and raises events to refresh the Script / Media tables.
    /// </summary>
    public sealed class WatcherService
    {
        private static WatcherService? _instance;
        private FileSystemWatcher? _scriptWatcher;
        private FileSystemWatcher? _mediaWatcher;

        /// <summary>
        /// Built on first access, and the constructor starts watching whatever paths the settings
        /// hold at that moment.
        /// </summary>
        public static WatcherService Instance => _instance ??= new WatcherService();

        public event Action? OnScriptChanged;
        public event Action? OnMediaChanged;

        private readonly System.Timers.Timer _debounceScript = new(300); // ms
        private readonly System.Timers.Timer _debounceMedia = new(300);  // ms

        private WatcherService()
        {
            // With AutoReset off, each timer fires once per Start, so a burst of file events gives
            // one notification instead of one every 300 ms.
            _debounceScript.AutoReset = false;
            _debounceMedia.AutoReset = false;

            // No SynchronizingObject is set, so Elapsed runs on a thread-pool thread and
            // subscribers are called off the UI thread.
            _debounceScript.Elapsed += (s, e) =>
            {
                LoggerService.LogInfo("Watcher", "Script change confirmed (debounced) → triggering");
                OnScriptChanged?.Invoke();
            };

            _debounceMedia.Elapsed += (s, e) =>
            {
                LoggerService.LogInfo("Watcher", "Media folder change confirmed (debounced) → triggering");
                OnMediaChanged?.Invoke();
            };

            Initialize();
        }

        private void Initialize()
        {
            try
            {
                // Paths are read from SettingsService.Current on every call, so a rebuild uses
                // whatever the settings hold then.
                var scriptPath = SettingsService.Current.ScriptFile;
                var mediaPath = SettingsService.Current.ImagesFolder;

                // Watch the actual script file in its folder
                if (!string.IsNullOrWhiteSpace(scriptPath) && File.Exists(scriptPath))
                {
                    SetupScriptWatcher(scriptPath);
                }

                if (!string.IsNullOrWhiteSpace(mediaPath) && Directory.Exists(mediaPath))
                {
                    SetupMediaWatcher(mediaPath);
                }
            }
            catch (Exception ex)
            {
                LoggerService.LogError("Watcher", "Failed to initialize watchers.", ex);
            }
        }

        private void SetupScriptWatcher(string scriptPath)
        {
            try
            {
                // The null-forgiving operator is used here because Initialize calls this only
                // after File.Exists has confirmed the path.
                var dir = Path.GetDirectoryName(scriptPath)!;
                var file = Path.GetFileName(scriptPath);

                LoggerService.LogInfo("Watcher", $"Watching script file: {scriptPath}");

                // Passing the file name as the filter limits events to that one file within its
                // folder.
                _scriptWatcher = new FileSystemWatcher(dir, file)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite

                };

                _scriptWatcher.Changed += (_, __) => _debounceScript.Start();
                _scriptWatcher.Renamed += (_, __) => _debounceScript.Start();

                _scriptWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                LoggerService.LogError("Watcher", "Failed to setup script watcher", ex);
            }
        }

        private void SetupMediaWatcher(string mediaFolder)
        {
            try
            {
                LoggerService.LogInfo("Watcher", $"Watching media folder: {mediaFolder}");

                // A "*.*" filter with subdirectories off covers every file directly in the folder
                // but none in nested folders.
                _mediaWatcher = new FileSystemWatcher(mediaFolder)
                {
                    IncludeSubdirectories = false,
                    Filter = "*.*",
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
                };

                // All four kinds of change feed the same timer, so mixed creates, deletes and
                // renames arriving together collapse into one refresh.
                _mediaWatcher.Created += (_, __) => _debounceMedia.Start();
                _mediaWatcher.Deleted += (_, __) => _debounceMedia.Start();
                _mediaWatcher.Changed += (_, __) => _debounceMedia.Start();
                _mediaWatcher.Renamed += (_, __) => _debounceMedia.Start();

                _mediaWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                LoggerService.LogError("Watcher", "Failed to setup media watcher", ex);
            }
        }

        /// <summary>
        /// Re-initialize watchers when new folders are selected.
        /// </summary>
        public void UpdateWatchedPaths(string scriptPath, string mediaFolder)
        {
            // Disposing first stops the old watchers from starting the timers, and Initialize then
            // builds new ones from the current settings.
            _scriptWatcher?.Dispose();
            _mediaWatcher?.Dispose();
            Initialize();
        }
    }
}
