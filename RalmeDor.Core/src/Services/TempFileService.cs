/*
 * Manages scratch files and folders under a Temp directory next to the application binaries. Files
 * made by CreateTempFile or registered with Track go into a concurrent bag, which
 * CleanupSessionAsync deletes and then empties. Folders from CreateTempFolder are not tracked;
 * they leave the disk only through CleanupOldFilesAsync, which removes anything last written more
 * than 24 hours ago. GetTempStats sums the size of everything under the Temp directory.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace RalmeDor.Core.Services
{
    public static class TempFileService
    {
        /// <summary>
        /// ConcurrentBag permits duplicate entries and adds from several threads at once; cleanup
        /// tolerates duplicates because each path is checked with File.Exists before deletion.
        /// </summary>
        private static readonly ConcurrentBag<string> TrackedFiles = new();
        private static readonly string TempRoot;

        /// <summary>
        /// If creating the directory throws here, the type initializer fails and every later use of
        /// the class throws TypeInitializationException.
        /// </summary>
        static TempFileService()
        {
            TempRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp");
            Directory.CreateDirectory(TempRoot);
        }

        /// <summary>Creates a unique temp file with optional extension (e.g. ".png").</summary>
        public static string CreateTempFile(string extension = ".tmp")
        {
            try
            {
                // Accepts extensions with or without the dot, so png becomes .png. A null
                // extension throws at StartsWith, and the exception is logged and rethrown below.
                if (!extension.StartsWith(".")) extension = "." + extension;
                // Format N yields 32 hex digits with no hyphens, so a name is those 32 characters
                // followed by the extension.
                string fileName = $"{Guid.NewGuid():N}{extension}";
                string path = Path.Combine(TempRoot, fileName);
                // Creates an empty file and closes the handle at once, reserving the name while
                // leaving the file free for other code to open.
                using (File.Create(path)) { }
                TrackedFiles.Add(path);
                LoggerService.LogDebug("TempFileService", $"Created temp file: {Path.GetFileName(path)}");
                return path;
            }
            catch (Exception ex)
            {
                LoggerService.LogError("TempFileService", "Failed to create temp file.", ex);
                throw;
            }
        }

        /// <summary>Creates a unique temp folder for frame/audio work.</summary>
        public static string CreateTempFolder(string namePrefix = "session")
        {
            try
            {
                // For example, the prefix frames gives frames_ followed by 32 hex digits. The
                // folder is not added to TrackedFiles, so CleanupSessionAsync never removes it.
                string folderName = $"{namePrefix}_{Guid.NewGuid():N}";
                string path = Path.Combine(TempRoot, folderName);
                Directory.CreateDirectory(path);
                LoggerService.LogDebug("TempFileService", $"Created temp folder: {path}");
                return path;
            }
            catch (Exception ex)
            {
                LoggerService.LogError("TempFileService", "Failed to create temp folder.", ex);
                throw;
            }
        }

        /// <summary>Adds an external file path to the session list.</summary>
        public static void Track(string filePath)
        {
            // Only existing files are tracked. The duplicate check compares exact strings with a
            // linear LINQ scan, and the check and the add are two separate steps.
            if (File.Exists(filePath) && !TrackedFiles.Contains(filePath))
            {
                TrackedFiles.Add(filePath);
                LoggerService.LogDebug("TempFileService", $"Tracking temp file: {filePath}");
            }
        }

        /// <summary>Deletes one file immediately.</summary>
        public static void Delete(string filePath)
        {
            try
            {
                // Does not remove the path from TrackedFiles; session cleanup later skips it
                // because the file no longer exists. Failures are logged as warnings and not
                // rethrown.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    LoggerService.LogDebug("TempFileService", $"Deleted temp file: {filePath}");
                }
            }
            catch (Exception ex)
            {
                LoggerService.LogWarning("TempFileService", $"Failed to delete temp file {filePath}: {ex.Message}");
            }
        }

        /// <summary>Deletes all tracked files.</summary>
        public static async Task CleanupSessionAsync()
        {
            try
            {
                int deleted = 0;
                // Enumerating a ConcurrentBag walks a snapshot taken when the loop starts, so adds
                // from other threads during the loop do not disturb it.
                foreach (var file in TrackedFiles)
                {
                    try
                    {
                        // The deleted count includes only files that still existed. A file that
                        // fails to delete is logged and then dropped from tracking by the Clear
                        // below, so session cleanup does not retry it.
                        if (File.Exists(file)) { File.Delete(file); deleted++; }
                    }
                    catch (Exception ex)
                    {
                        await LoggerService.LogWarningAsync("TempFileService", $"Could not delete temp file {file}: {ex.Message}");
                    }
                }
                TrackedFiles.Clear();
                await LoggerService.LogInfoAsync("TempFileService", $"Session temp cleanup complete. Removed {deleted} files.");
            }
            catch (Exception ex)
            {
                await LoggerService.LogErrorAsync("TempFileService", $"Session cleanup failed: {ex.Message}", ex);
            }
        }

        /// <summary>Removes temp files and folders older than 24 hours from disk.</summary>
        public static async Task CleanupOldFilesAsync()
        {
            try
            {
                var dir = new DirectoryInfo(TempRoot);
                if (!dir.Exists) return;

                int removed = 0;
                // Compares local time with the local LastWriteTime. Run at 09:00, it removes a
                // file last written at 08:59 the previous day and keeps one written at 09:01 the
                // previous day.
                var cutoff = DateTime.Now.AddHours(-24);

                // Files are checked recursively first. Afterwards only top-level folders are
                // judged, by their own LastWriteTime, and a qualifying folder is deleted with all
                // its contents, including any newer files inside it.
                foreach (var file in dir.GetFiles("*", SearchOption.AllDirectories))
                {
                    if (file.LastWriteTime < cutoff)
                    {
                        try
                        {
                            file.Delete();
                            removed++;
                        }
                        catch (Exception ex)
                        {
                            await LoggerService.LogWarningAsync("TempFileService", $"Failed to delete old temp file {file.Name}: {ex.Message}");
                        }
                    }
                }

                foreach (var subDir in dir.GetDirectories())
                {
                    if (subDir.LastWriteTime < cutoff)
                    {
                        try
                        {
                            subDir.Delete(recursive: true);
                        }
                        catch (Exception ex)
                        {
                            await LoggerService.LogWarningAsync("TempFileService", $"Failed to delete old temp folder {subDir.Name}: {ex.Message}");
                        }
                    }
                }

                await LoggerService.LogInfoAsync("TempFileService", $"Old temp cleanup done. Removed ~{removed} files/folders.");
            }
            catch (Exception ex)
            {
                await LoggerService.LogErrorAsync("TempFileService", $"Old temp cleanup failed: {ex.Message}", ex);
            }
        }

        /// <summary>Returns simple runtime stats about temp folder usage.</summary>
        public static (int totalFiles, double totalSizeMB) GetTempStats()
        {
            try
            {
                if (!Directory.Exists(TempRoot))
                    return (0, 0);

                var allFiles = Directory.GetFiles(TempRoot, "*", SearchOption.AllDirectories);
                long totalBytes = 0;
                // FileInfo.Length throws for a file deleted after the listing, which sends the
                // whole call to the catch and returns (0, 0).
                foreach (var file in allFiles)
                    totalBytes += new FileInfo(file).Length;

                // Divides in float, then widens to double and rounds to two places: 1,572,864
                // bytes gives 1.5, and 3,145,728 gives 3.0.
                double mb = totalBytes / 1024f / 1024f;
                return (allFiles.Length, Math.Round(mb, 2));
            }
            catch (Exception ex)
            {
                LoggerService.LogError("TempFileService", $"Failed to get temp stats: {ex.Message}", ex);
                return (0, 0);
            }
        }
    }
}
