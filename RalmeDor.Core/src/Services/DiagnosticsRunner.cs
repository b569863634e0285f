/*
 * Builds a plain-text health report by running five checks in a fixed order (configuration file,
 * FFmpeg status, settings folders, network reachability and cache sizes), each writing its own
 * section to one shared StreamWriter. Each check catches its own exceptions and writes a warning
 * line, so a failure in one section still lets the later ones run. The folder check reloads
 * settings and creates any missing folders, and the cache check calls
 * CacheManager.EnsureDirectories, so running diagnostics can change what is on disk. Only a
 * failure to open or finish the report reaches RunAsync's own handler, which logs it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using RalmeDor.Core.Helpers;
using RalmeDor.Core.Models;

namespace RalmeDor.Core.Services
{
    /// <summary>
    /// Runs a diagnostics scan of config, folders, FFmpeg, network and cache health
    /// and writes the results to a report file.
    /// </summary>
    public static class DiagnosticsRunner
    {
        private static readonly string ReportDir =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "Diagnostics");

        /// <summary>
        /// The timestamp is fixed when the class is first used, so repeated RunAsync calls in the
        /// same process write to the same file name.
        /// </summary>
        private static readonly string ReportFile =
            Path.Combine(ReportDir, $"diagnostics_{DateTime.Now:yyyyMMdd_HHmmss}.log");

        public static async Task RunAsync(bool writeReport = true)
        {
            try
            {
                Directory.CreateDirectory(ReportDir);
                // append: false truncates any existing file with that name, so only the latest
                // run's text remains.
                var writer = new StreamWriter(ReportFile, append: false);

                await writer.WriteLineAsync("──────────────────────────────────────────────");
                await writer.WriteLineAsync("   Obvovo Diagnostics Report");
                await writer.WriteLineAsync("──────────────────────────────────────────────");
                await writer.WriteLineAsync($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                await writer.WriteLineAsync();

                // Order matters: CheckFoldersAsync reloads settings, and CheckCacheAsync runs
                // after it and reads SettingsService.Current. An exception thrown while writing a
                // check's warning line escapes to the catch below.
                await CheckConfigAsync(writer);
                await CheckFFmpegAsync(writer);
                await CheckFoldersAsync(writer);
                await CheckNetworkAsync(writer);
                await CheckCacheAsync(writer);

                await writer.WriteLineAsync("──────────────────────────────────────────────");
                await writer.WriteLineAsync("Diagnostics complete.");

                // Close flushes the buffered text; the success log entry is written only when
                // every step got this far.
                writer.Close();
                await LoggerService.LogInfoAsync("DiagnosticsRunner", $"Diagnostics report written to: {ReportFile}");
            }
            catch (Exception ex)
            {
                await LoggerService.LogErrorAsync("DiagnosticsRunner", $"Diagnostics failed: {ex.Message}", ex);
            }
        }

        private static async Task CheckConfigAsync(StreamWriter writer)
        {
            try
            {
                await writer.WriteLineAsync("[CONFIGURATION]");
                // Only checks that the file exists beside the executable; its contents are not
                // read.
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
                if (File.Exists(path))
                    await writer.WriteLineAsync("✅ Found config.json at " + path);
                else
                    await writer.WriteLineAsync("❌ Missing config.json");
                await writer.WriteLineAsync();
            }
            catch (Exception ex)
            {
                await writer.WriteLineAsync("⚠️ Config check failed: " + ex.Message);
            }
        }

        private static async Task CheckFFmpegAsync(StreamWriter writer)
        {
            try
            {
                await writer.WriteLineAsync("[FFMPEG]");
                var status = await FfmpegHelper.CheckStatusAsync();
                // The default branch reports any status value not listed here by its name.
                switch (status)
                {
                    case FfmpegStatus.Available:
                        await writer.WriteLineAsync("✅ FFmpeg available and working.");
                        break;
                    case FfmpegStatus.Missing:
                        await writer.WriteLineAsync("❌ FFmpeg not found or not accessible.");
                        break;
                    case FfmpegStatus.PermissionDenied:
                        await writer.WriteLineAsync("❌ FFmpeg found but access denied.");
                        break;
                    case FfmpegStatus.NetworkError:
                        await writer.WriteLineAsync("⚠️ FFmpeg check failed due to network issues.");
                        break;
                    case FfmpegStatus.Corrupted:
                        await writer.WriteLineAsync("❌ FFmpeg installation appears corrupted.");
                        break;
                    default:
                        await writer.WriteLineAsync($"⚠️ Unknown FFmpeg state: {status}");
                        break;
                }
                await writer.WriteLineAsync();
            }
            catch (Exception ex)
            {
                await writer.WriteLineAsync("⚠️ FFmpeg check failed: " + ex.Message);
            }
        }

        private static async Task CheckFoldersAsync(StreamWriter writer)
        {
            try
            {
                await writer.WriteLineAsync("[DIRECTORIES]");
                // Blocks until settings are reloaded so that Current reflects the file on disk.
                SettingsService.LoadAsync().Wait();
                var s = SettingsService.Current;

                var folders = new[] { s.MediaFolder, s.OutputFolder, s.LogsFolder, s.AudioFolder, s.EffectsFolder };

                foreach (var f in folders)
                {
                    if (Directory.Exists(f))
                        await writer.WriteLineAsync($"✅ {f}");
                    else
                    {
                        // A failed creation throws to the catch below, so the remaining folders in
                        // the list go unreported.
                        Directory.CreateDirectory(f);
                        await writer.WriteLineAsync($"ℹ️ Created missing folder: {f}");
                    }
                }

                await writer.WriteLineAsync();
            }
            catch (Exception ex)
            {
                await writer.WriteLineAsync("⚠️ Folder check failed: " + ex.Message);
            }
        }

        private static async Task CheckNetworkAsync(StreamWriter writer)
        {
            try
            {
                await writer.WriteLineAsync("[NETWORK]");
                // A timeout after 5 seconds surfaces as TaskCanceledException, not
                // HttpRequestException, so it is reported by the outer catch as a failed check
                // rather than as no connection.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                try
                {
                    var resp = await client.GetAsync("https://api.elevenlabs.io");
                    // Only a 2xx response counts as OK; any other status is written out with its
                    // code.
                    if (resp.IsSuccessStatusCode)
                        await writer.WriteLineAsync("✅ Internet connection: OK");
                    else
                        await writer.WriteLineAsync($"❌ ElevenLabs not reachable (Status {resp.StatusCode})");
                }
                catch (HttpRequestException)
                {
                    await writer.WriteLineAsync("❌ No Internet connection or blocked by firewall.");
                }

                await writer.WriteLineAsync();
            }
            catch (Exception ex)
            {
                await writer.WriteLineAsync("⚠️ Network check failed: " + ex.Message);
            }
        }

        private static async Task CheckCacheAsync(StreamWriter writer)
        {
            try
            {
                await writer.WriteLineAsync("[CACHE]");
                // After this call the Exists checks normally pass; the 0 branch is taken only when
                // creation failed, since EnsureDirectories logs and continues.
                CacheManager.EnsureDirectories();
                var sizeCache = Directory.Exists(SettingsService.Current.AudioFolder)
                    ? GetFolderSize(SettingsService.Current.AudioFolder)
                    : 0;
                // Same folder as CacheManager's temp path, rebuilt here from the base directory.
                var sizeTemp = Directory.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp"))
                    ? GetFolderSize(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp"))
                    : 0;

                await writer.WriteLineAsync($"ℹ️ Audio cache size: {sizeCache:0.00} MB");
                await writer.WriteLineAsync($"ℹ️ Temp cache size: {sizeTemp:0.00} MB");
                await writer.WriteLineAsync();
            }
            catch (Exception ex)
            {
                await writer.WriteLineAsync("⚠️ Cache check failed: " + ex.Message);
            }
        }

        private static double GetFolderSize(string folder)
        {
            try
            {
                long size = 0;
                foreach (var f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                    size += new FileInfo(f).Length;
                // Bytes are converted to MB as in CacheManager; any error yields 0, so "0.00 MB"
                // can also mean the folder could not be read.
                return size / 1024f / 1024f;
            }
            catch { return 0; }
        }
    }
}
