/*
 * Cleans and sizes the audio cache, temp folder and output folder used by the rest of the
 * services, logging through LoggerService rather than throwing. RunFullCleanupAsync and
 * CleanupTempAsync both funnel into CleanupDirectoryAsync, which deletes files by age and size and
 * then prunes the oldest files under a size cap. ValidateCacheIntegrityAsync deletes small or
 * empty files without an age check, and ClearAllAsync wipes the audio and temp folders outright.
 * Each entry point calls EnsureDirectories first (ClearAllAsync calls it after deleting) so the
 * folders exist before any scan. ComputeHash is a standalone helper that turns a string into a hex
 * digest.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System;

namespace RalmeDor.Core.Services
{
    /// <summary>
    /// Centralized cache and temp file management.
    /// Handles cleanup, validation, and pruning across all caches.
    /// </summary>
    public static class CacheManager
    {
        /// <summary>
        /// Folder paths are copied from SettingsService.Current once, when the class is first used,
        /// so later settings changes are not seen here; the temp folder always sits beside the
        /// executable.
        /// </summary>
        private static readonly string AudioCache = SettingsService.Current.AudioFolder;
        private static readonly string OutputFolder = SettingsService.Current.OutputFolder;
        private static readonly string TempFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp");

        /// <summary>
        /// CleanupDirectoryAsync compares this against each folder on its own, not their sum, and
        /// prunes down to 50 MB below it, i.e. 450 MB.
        /// </summary>
        private const double MaxCacheSizeMB = 500; // hard cap for total cache footprint
        private const int MaxFileAgeDays = 14;

        /// <summary>
        /// Ensures all cache directories exist before operations start.
        /// </summary>
        public static void EnsureDirectories()
        {
            // Failures are only logged; callers carry on, and CleanupDirectoryAsync copes with a
            // folder that still does not exist by returning 0.
            try
            {
                Directory.CreateDirectory(AudioCache);
                Directory.CreateDirectory(OutputFolder);
                Directory.CreateDirectory(TempFolder);
                LoggerService.LogDebug("CacheManager", "Verified cache directories.");
            }
            catch (Exception ex)
            {
                LoggerService.LogError("CacheManager", $"Failed to create cache directories: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Generates a lowercase hex SHA256 hash for a given string.
        /// </summary>
        public static string ComputeHash(string input)
        {
            // SHA-256 gives 32 bytes, so the result is always 64 lowercase hex characters;
            // BitConverter produces "AB-CD-..." and the dashes are stripped. A null input throws
            // from GetBytes and is not caught here.
            using var sha = SHA256.Create();
            var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
            return BitConverter.ToString(bytes).Replace("-", "").ToLower();
        }

        /// <summary>
        /// Clears outdated and oversized files from audio and temp caches.
        /// </summary>
        public static async Task RunFullCleanupAsync()
        {
            try
            {
                await LoggerService.LogInfoAsync("CacheManager", "Starting full cache cleanup...");
                EnsureDirectories();

                // Only the audio and temp folders are cleaned; the output folder is left alone by
                // this pass.
                int removedAudio = await CleanupDirectoryAsync(AudioCache);
                int removedTemp = await CleanupDirectoryAsync(TempFolder);

                // Measured after cleanup and includes files in subfolders.
                double totalSize = GetDirectorySizeMB(AudioCache) + GetDirectorySizeMB(TempFolder);

                await LoggerService.LogInfoAsync("CacheManager",
                    $"Cache cleanup completed. Removed {removedAudio + removedTemp} files. Remaining size: {totalSize:0.00} MB");
            }
            catch (Exception ex)
            {
                await LoggerService.LogErrorAsync("CacheManager", $"Cache cleanup failed: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Clears temporary working files from the temp folder.
        /// </summary>
        public static async Task<int> CleanupTempAsync()
        {
            try
            {
                EnsureDirectories();
                int removed = await CleanupDirectoryAsync(TempFolder);
                await LoggerService.LogInfoAsync("CacheManager", $"Temp cleanup done: {removed} files removed.");
                return removed;
            }
            catch (Exception ex)
            {
                await LoggerService.LogErrorAsync("CacheManager", $"Temp cleanup failed: {ex.Message}", ex);
                // Returns 0 on failure even if some files were already removed before the
                // exception.
                return 0;
            }
        }

        /// <summary>
        /// Deletes files older than 14 days or corrupted (<512 bytes).
        /// Also enforces max folder size cap of 500 MB.
        /// </summary>
        private static async Task<int> CleanupDirectoryAsync(string folder)
        {
            if (!Directory.Exists(folder))
                return 0;

            int removedCount = 0;
            try
            {
                // Only top-level files are checked; files in subfolders are never aged out or
                // deleted here.
                var files = Directory.GetFiles(folder);
                foreach (var file in files)
                {
                    try
                    {
                        var fi = new FileInfo(file);
                        // Uses local time; for example, a file last written 15 days ago is older
                        // than now minus 14 days and is removed.
                        bool isExpired = fi.LastWriteTime < DateTime.Now.AddDays(-MaxFileAgeDays);
                        // Anything under 512 bytes, including zero-length files, counts as corrupt
                        // regardless of age.
                        bool isCorrupt = fi.Length < 512;

                        if (isExpired || isCorrupt)
                        {
                            File.Delete(file);
                            removedCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A file that cannot be read or deleted is logged and skipped, so the
                        // remaining files are still processed.
                        await LoggerService.LogWarningAsync("CacheManager", $"Failed to delete {file}: {ex.Message}");
                    }
                }

                // Check total folder size
                double totalSize = GetDirectorySizeMB(folder);
                // Example: a folder at 520 MB exceeds 500, so the oldest files are deleted one by
                // one until it is at or below 450 MB.
                if (totalSize > MaxCacheSizeMB)
                {
                    await LoggerService.LogWarningAsync("CacheManager", $"Cache size exceeds {MaxCacheSizeMB} MB ({totalSize:0.00} MB). Removing oldest files...");

                    var fileInfos = Directory.GetFiles(folder)
                        .Select(f => new FileInfo(f))
                        .OrderBy(f => f.LastWriteTime)
                        .ToList();

                    foreach (var fi in fileInfos)
                    {
                        // Not guarded per file: a failed delete here jumps to the outer catch,
                        // which returns the count so far.
                        File.Delete(fi.FullName);
                        removedCount++;
                        // The whole folder, subfolders included, is re-measured after every
                        // deletion; if subfolder files keep it above 450 MB, the loop simply runs
                        // out of top-level files.
                        totalSize = GetDirectorySizeMB(folder);
                        if (totalSize <= (MaxCacheSizeMB - 50)) // free up 50 MB buffer
                            break;
                    }
                }

                return removedCount;
            }
            catch (Exception ex)
            {
                await LoggerService.LogErrorAsync("CacheManager", $"Error while cleaning {folder}: {ex.Message}", ex);
                return removedCount;
            }
        }

        /// <summary>
        /// Scans and removes invalid cache entries (smaller than 512 bytes).
        /// </summary>
        public static async Task<int> ValidateCacheIntegrityAsync()
        {
            int removed = 0;
            try
            {
                EnsureDirectories();
                // Audio is limited to *.mp3 and output to empty *.srt, but every top-level temp file is
                // checked regardless of type.
                var allFiles = Directory.GetFiles(AudioCache, "*.mp3")
                    .Concat(Directory.GetFiles(OutputFolder, "*.srt").Where(f => new FileInfo(f).Length == 0))
                    .Concat(Directory.GetFiles(TempFolder))
                    .ToList();

                // Empty .srt files are always under 512 bytes, so each one collected is deleted;
                // if any of the three folders is missing, GetFiles throws and nothing is removed.
                foreach (var file in allFiles)
                {
                    try
                    {
                        var fi = new FileInfo(file);
                        // No age check here, unlike CleanupDirectoryAsync; only size decides.
                        if (fi.Length < 512) // corrupt or empty
                        {
                            File.Delete(file);
                            removed++;
                            await LoggerService.LogWarningAsync("CacheManager", $"Removed corrupt cache file: {file}");
                        }
                    }
                    catch (Exception ex)
                    {
                        await LoggerService.LogWarningAsync("CacheManager", $"Failed to validate {file}: {ex.Message}");
                    }
                }

                await LoggerService.LogInfoAsync("CacheManager", $"Cache integrity check complete. {removed} files removed.");
            }
            catch (Exception ex)
            {
                await LoggerService.LogErrorAsync("CacheManager", $"Integrity check failed: {ex.Message}", ex);
            }
            // Returns the number already deleted even when the outer catch ran.
            return removed;
        }

        /// <summary>
        /// Returns the total size of a folder in megabytes.
        /// </summary>
        private static double GetDirectorySizeMB(string folder)
        {
            try
            {
                if (!Directory.Exists(folder)) return 0;
                // Byte total divided twice by 1024; for example, 524,288,000 bytes gives 500.0.
                // Any exception returns 0, which makes the cap check in CleanupDirectoryAsync skip
                // pruning.
                return Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                    .Sum(f => new FileInfo(f).Length) / 1024f / 1024f;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Clears all cached audio and temp files.
        /// </summary>
        public static async Task ClearAllAsync()
        {
            try
            {
                // Recursive delete also removes subfolders; the output folder is kept, and
                // EnsureDirectories then recreates the two folders empty.
                if (Directory.Exists(AudioCache)) Directory.Delete(AudioCache, true);
                if (Directory.Exists(TempFolder)) Directory.Delete(TempFolder, true);
                EnsureDirectories();
                await LoggerService.LogInfoAsync("CacheManager", "All caches cleared manually by user.");
            }
            catch (Exception ex)
            {
                await LoggerService.LogErrorAsync("CacheManager", $"Failed to clear caches: {ex.Message}", ex);
            }
        }
    }
}
