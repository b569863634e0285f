/*
 * Scans a root folder recursively for short definitions and can keep rescanning it while files
 * change. AutoScanEngine.Scan lists every nested folder in a numeric-then-name order and asks
 * ShortDefinitionLoader for one definition per folder. It collects the non-null results into a
 * ShortBatchDefinition, which it also keeps as LastBatch. AutoScanFolderWatcher pushes filtered
 * FileSystemWatcher events into a queue. A background loop drains that queue after a debounce,
 * runs Scan, and raises OnBatchUpdated only when a fingerprint of the new batch differs from the
 * last one announced.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace RalmeDor.Core.AutoScan
{
    /// <summary>
    /// AutoScan engine for filesystem-based Shorts.
    /// Supports:
    ///   • Recursive folder scan
    ///   • JSON/TXT loader
    ///   • Broken item skipping
    ///   • Live FileSystemWatcher mode
    /// </summary>
    public class AutoScanEngine
    {
        private readonly ShortDefinitionLoader _loader = new();

        public bool PreferJson { get; set; } = true;

        /// <summary>
        /// Last scan result.
        /// </summary>
        public ShortBatchDefinition? LastBatch { get; private set; }

        /// <summary>
        /// Perform full AutoScan on a folder.
        /// </summary>
        public async Task<ShortBatchDefinition> ScanAsync(string rootFolder, CancellationToken cancellationToken = default)
        {
            // Runs the synchronous Scan on a thread-pool thread. The same token guards the start
            // of that work and is checked by Scan between folders.
            return await Task.Run(() => Scan(rootFolder, cancellationToken), cancellationToken)
                             .ConfigureAwait(false);
        }

        /// <summary>
        /// Synchronous version (used for UI refresh).
        /// </summary>
        public ShortBatchDefinition Scan(string rootFolder, CancellationToken cancellationToken = default)
        {
            var result = new ShortBatchDefinition
            {
                RootFolder = rootFolder
            };

            try
            {
                // A missing root is not treated as an error: an empty batch is stored as LastBatch
                // and returned.
                if (!Directory.Exists(rootFolder))
                {
                    Log.Warning("[AUTOSCAN_ENGINE] Root folder does not exist: {Folder}", rootFolder);
                    LastBatch = result;
                    return result;
                }

                Log.Information("[AUTOSCAN_ENGINE] Starting recursive scan in {Folder}", rootFolder);

                // Numeric + deterministic order
                List<string> allFolders;

                try
                {
                    // Every folder at any depth is a candidate, ordered by its own leaf name.
                    // Names that parse as integers sort numerically; the rest get int.MaxValue, so
                    // they follow all numeric ones and are ordered case-insensitively. For example
                    // 10, 2, intro, Abc becomes 2, 10, Abc, intro, and 007 sorts as 7. Distinct
                    // keeps the first occurrence, so this order survives.
                    allFolders = Directory
                        .GetDirectories(rootFolder, "*", SearchOption.AllDirectories)
                        .Select(path =>
                        {
                            var name = Path.GetFileName(path);
                            // handle non-numeric safely
                            return new { Path = path, Name = name, Number = int.TryParse(name, out int number) ? number : int.MaxValue };
                        })
                        .OrderBy(x => x.Number)
                        .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                        .Select(x => x.Path)
                        .Distinct() // protect against symlink / NAS duplication
                        .ToList();

                    Log.Information("[AUTOSCAN_ENGINE] Folder order resolved numerically. Count={Count}", allFolders.Count);
                }
                catch (Exception exSort)
                {
                    Log.Error(exSort, "[AUTOSCAN_ENGINE] Failed to enumerate or sort subfolders in {Folder}", rootFolder);
                    // If listing fails, the scan ends with an empty batch, stored as LastBatch
                    // just as in the missing-root case.
                    LastBatch = result;
                    return result;
                }

                int loaded = 0;
                int valid = 0;

                foreach (var folder in allFolders)
                {
                    // Cancellation is checked once per folder. On cancel the loop breaks, and the
                    // partial batch is still stamped, stored and returned.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        Log.Warning("[AUTOSCAN_ENGINE] Scan cancelled in folder {Folder}", folder);
                        break;
                    }

                    // A null from the loader leaves the folder out. Invalid definitions are still
                    // added and only counted, so consumers such as AutoScanCardFactory must filter
                    // on IsValid.
                    var shortDef = _loader.LoadSingle(folder, PreferJson);
                    if (shortDef == null)
                        continue;

                    result.Shorts.Add(shortDef);
                    loaded++;

                    if (shortDef.IsValid) valid++;
                }

                result.Touch();
                LastBatch = result;

                Log.Information("[AUTOSCAN_ENGINE] Scan finished. Root={Root}, Shorts={Shorts}, Valid={Valid}",
                    rootFolder, loaded, valid);
            }
            catch (Exception ex)
            {
                // Any other exception is logged, and whatever had been collected is returned.
                Log.Error(ex, "[AUTOSCAN_ENGINE] Unexpected error while scanning root folder {Folder}", rootFolder);
            }

            return result;
        }
    }

    /// <summary>
    /// Watches filesystem for changes and triggers AutoScan.
    /// Never throws inside UI thread.
    /// </summary>
    public class AutoScanFolderWatcher : IDisposable
    {
        private FileSystemWatcher? _watcher;
        private readonly AutoScanEngine _engine;

        /// <summary>
        /// Filled from FileSystemWatcher callback threads and drained by the event loop. The queued
        /// paths are discarded unread; each entry only signals that a rescan is due.
        /// </summary>
        private readonly ConcurrentQueue<string> _eventQueue = new();
        /// <summary>
        /// Allows one Scan at a time. The event loop tries it without waiting and skips the round
        /// if it is held.
        /// </summary>
        private readonly SemaphoreSlim _scanGate = new(1, 1);

        private CancellationTokenSource? _cts;
        private Task? _eventLoopTask;

        private DateTime _lastScanTime = DateTime.MinValue;
        /// <summary>
        /// Minimum gap between the starts of two rescans; events that arrive sooner stay queued
        /// until it has passed.
        /// </summary>
        private static readonly TimeSpan DebounceTime = TimeSpan.FromSeconds(1.2);

        /// <summary>
        /// Fingerprint of the last batch announced through OnBatchUpdated; starting at 0 means the
        /// first scan is normally reported.
        /// </summary>
        private int _lastBatchHash = 0;

        /// <summary>
        /// Raised on the background event loop's thread, not on the thread that called Start, so UI
        /// subscribers must marshal back themselves.
        /// </summary>
        public event Action<ShortBatchDefinition>? OnBatchUpdated;

        public AutoScanFolderWatcher(AutoScanEngine engine)
        {
            _engine = engine;
        }

        public void Start(string folder)
        {
            // Calling Stop first makes Start restartable, because any previous watcher and loop
            // are torn down before the new folder is watched.
            Stop();

            if (!Directory.Exists(folder))
            {
                Log.Warning("[AUTOSCAN_WATCHER] Root folder does not exist: {Folder}", folder);
                return;
            }

            try
            {
                _watcher = new FileSystemWatcher(folder)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName
                                 | NotifyFilters.DirectoryName
                                 | NotifyFilters.Size
                                 | NotifyFilters.LastWrite,
                    Filter = "*.*",
                    EnableRaisingEvents = true
                };

                _watcher.Changed += OnFsEvent;
                _watcher.Created += OnFsEvent;
                _watcher.Deleted += OnFsEvent;
                _watcher.Renamed += OnFsEvent;

                Log.Information("[AUTOSCAN_WATCHER] Watching folder (recursive): {Folder}", folder);

                _cts = new CancellationTokenSource();
                _eventLoopTask = Task.Run(() => EventLoop(folder, _cts.Token));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[AUTOSCAN_WATCHER_START_FAIL] Folder={Folder} Phase=InitializeWatcher", folder);
                Stop(); // cleanup partial watcher
            }
        }

        public void Stop()
        {
            try
            {
                // Disposing the watcher first stops new events before the loop's token is
                // cancelled. The loop task is only dropped, not awaited.
                _watcher?.Dispose();
                _watcher = null;

                if (_cts != null)
                {
                    _cts.Cancel();
                    _cts.Dispose();
                    _cts = null;
                }

                _eventLoopTask = null;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[AUTOSCAN_WATCHER_STOP_FAIL] Phase=DisposeOrCancel");
            }
        }

        private void OnFsEvent(object? sender, FileSystemEventArgs e)
        {
            try
            {
                if (e == null)
                    return;

                // Windows NotifyFilter enables Changed events for attribute/security changes too.
                // Those can look like file size causing full AutoScan refresh even when the project did not change.
                // Keep Changed enabled, but accept only script*.txt filenames.
                if (e.ChangeType == WatcherChangeTypes.Changed)
                {
                    // For example, script.txt and Script_02.TXT pass, while Changed events for
                    // notes.txt or image.png are dropped. Created, Deleted and Renamed events skip
                    // this test.
                    var changedName = Path.GetFileName(e.FullPath ?? string.Empty);
                    var acceptScriptChanged =
                        !string.IsNullOrWhiteSpace(changedName) &&
                        changedName.StartsWith("script", StringComparison.OrdinalIgnoreCase) &&
                        changedName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);

                    if (!acceptScriptChanged)
                    {
                        Log.Debug("[AUTOSCAN_WATCHER] Ignored Changed event. Path={Path}", e.FullPath);
                        return;
                    }

                    Log.Debug("[AUTOSCAN_WATCHER] Accepted script Changed event. Path={Path}", e.FullPath);
                }

                // The temp-name check applies to every event type and looks only at the final file
                // name; for a rename, that is the new name.
                var path = e.FullPath ?? string.Empty;
                var name = Path.GetFileName(path);
                if (string.IsNullOrWhiteSpace(name))
                    return;

                // Ignore temp/partial writes and editor scratch files.
                // These do not contain final script content and trigger repeated false rescans.
                if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".temp", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".swp", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith("~", StringComparison.OrdinalIgnoreCase))
                {
                    Log.Debug("[AUTOSCAN_WATCHER] Ignored temp file event. File={File}", name);
                    return;
                }

                _eventQueue.Enqueue(path);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[AUTOSCAN_WATCHER] OnFsEvent failed.");
            }
        }

        private async Task EventLoop(string folder, CancellationToken token)
        {
            // The loop polls every 100 ms while the queue is empty. Once something is queued, it
            // waits in 300 ms steps until 1.2 s have passed since the last scan started, then
            // clears the whole queue so a burst yields one rescan. Example: with a scan at 10.0 s
            // and events at 10.5 s and 10.7 s, one rescan follows shortly after 11.2 s.
            while (!token.IsCancellationRequested)
            {
                if (_eventQueue.IsEmpty)
                {
                    await Task.Delay(100, token);
                    continue;
                }

                var now = DateTime.UtcNow;
                if (now - _lastScanTime < DebounceTime)
                {
                    await Task.Delay(300, token);
                    continue;
                }

                // Clear queue
                while (_eventQueue.TryDequeue(out _)) { }

                // The timestamp is set before the gate check, so a skipped round also restarts the
                // debounce.
                _lastScanTime = now;

                if (!await _scanGate.WaitAsync(0, token))
                {
                    Log.Debug("[AUTOSCAN_WATCHER] Scan already running → skip");
                    continue;
                }

                try
                {
                    Log.Debug("[AUTOSCAN_WATCHER] Change detected → rescanning {Folder}", folder);

                    // Scan runs on this loop's thread with the Stop token, so Stop interrupts it
                    // between folders.
                    var batch = _engine.Scan(folder, token);

                    // Builds an order-sensitive fingerprint from the root, the valid count, and
                    // each short's Id and folder paths, using multipliers 17 and 31 in wrapping
                    // int arithmetic. A rescan whose values all match raises no event. String hash
                    // codes are only compared within one process run.
                    int hash = 17;
                    hash = hash * 31 + (batch.RootFolder?.GetHashCode() ?? 0);
                    hash = hash * 31 + batch.ValidCount;
                    foreach (var s in batch.Shorts)
                    {
                        hash = hash * 31 + (s.Id?.GetHashCode() ?? 0);
                        hash = hash * 31 + (s.SourceFolder?.GetHashCode() ?? 0);
                        hash = hash * 31 + (s.SourceScriptPath?.GetHashCode() ?? 0);
                    }

                    if (hash == _lastBatchHash)
                    {
                        Log.Debug("[AUTOSCAN_WATCHER] Batch unchanged → event suppressed");
                        continue;
                    }

                    _lastBatchHash = hash;

                    OnBatchUpdated?.Invoke(batch);
                    Log.Information("[AUTOSCAN_WATCHER] Batch updated → Shorts={Count}", batch.Shorts.Count);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "[AUTOSCAN_WATCHER_REFRESH_FAIL] Folder={Folder} LastBatchHash={LastHash}", folder, _lastBatchHash);
                }
                finally
                {
                    // Runs on every way out of the try, including the unchanged-batch continue and
                    // an exception from a subscriber.
                    _scanGate.Release();
                }

                await Task.Delay(100, token);
            }
        }

        public void Dispose()
        {
            // Stop runs first, so the loop is cancelled before the semaphore is disposed.
            Stop();
            _scanGate.Dispose();
        }
    }
}
