/*
 * Locates yt-dlp and, on Windows only, provides a node.exe in the same folder.
 * EnsureAvailableAsync must succeed before GetResolvedYtDlpPath is called; it caches the first
 * path found, checking the settings first and then PATH. EnsureNodeJsNextToYtDlpAsync reuses an
 * existing node.exe or downloads the newest LTS zip listed in the nodejs.org index. It extracts
 * node.exe under a temporary name, moves it into place and runs it with --version. A semaphore
 * serializes installs, and the check is repeated after acquiring it, so concurrent callers do not
 * download twice.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using RalmeDor.Core.Services;

namespace RalmeDor.Core.Helpers
{
    public static class YtDlpHelper
    {
        /// <summary>
        /// Set once by EnsureAvailableAsync and then reused for the life of the process.
        /// </summary>
        private static string? _resolvedPath;
        private static string? _resolvedNodePath;
        private static readonly SemaphoreSlim _nodeInstallLock = new(1, 1);

        public static async Task EnsureAvailableAsync()
        {
            // Once a path is cached, later calls return immediately without checking that the file
            // still exists.
            if (_resolvedPath != null) return;

            var cfg = SettingsService.Current.YtDlpPath;
            // The configured path is used only when it names an existing file; otherwise the PATH
            // probe runs.
            if (!string.IsNullOrWhiteSpace(cfg) && File.Exists(cfg))
            {
                _resolvedPath = cfg;
                Log.Information("[YTDLP_OK] Using yt-dlp from SettingsService: {Path}", _resolvedPath);
                return;
            }

            // A PATH hit yields the bare executable name, not a full path, so later process starts
            // resolve it through PATH again.
            var fromPath = await TryResolveFromPathAsync().ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(fromPath))
            {
                _resolvedPath = fromPath;
                Log.Information("[YTDLP_OK] Using yt-dlp from PATH: {Path}", _resolvedPath);
                return;
            }

            throw new InvalidOperationException("[YTDLP_MISSING] yt-dlp is not available. Fix: install yt-dlp or set SettingsService.Current.YtDlpPath.");
        }

        public static string GetResolvedYtDlpPath()
        {
            if (_resolvedPath == null)
                throw new InvalidOperationException("[YTDLP_NOT_INITIALIZED] Call EnsureAvailableAsync() first.");

            return _resolvedPath;
        }

        public static async Task<string> EnsureNodeJsNextToYtDlpAsync(string ytDlpExePath, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(ytDlpExePath))
                throw new ArgumentException("ytDlpExePath is null or empty.", nameof(ytDlpExePath));

            var dir = Path.GetDirectoryName(ytDlpExePath);
            if (string.IsNullOrWhiteSpace(dir))
                throw new InvalidOperationException("[YTDLP_NODE_DIR_FAIL] Could not resolve yt-dlp directory.");

            // Only the Windows x64 zip is handled, so other platforms throw before anything is
            // downloaded.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                throw new InvalidOperationException("[YTDLP_NODE_OS_UNSUPPORTED] Auto-install Node.js is only implemented for Windows.");

            var nodePath = Path.Combine(dir, "node.exe");
            // Fast path without the lock; the same check is repeated under the lock below.
            if (File.Exists(nodePath))
            {
                _resolvedNodePath = nodePath;
                Log.Information("[YTDLP_NODE_OK] Using Node.js next to yt-dlp: {Path}", nodePath);
                return nodePath;
            }

            await _nodeInstallLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Another caller may have finished installing while this one waited for the
                // semaphore.
                if (File.Exists(nodePath))
                {
                    _resolvedNodePath = nodePath;
                    Log.Information("[YTDLP_NODE_OK] Using Node.js next to yt-dlp: {Path}", nodePath);
                    return nodePath;
                }

                Log.Warning("[YTDLP_NODE_MISSING] Node.js not found next to yt-dlp. Installing to: {Path}", nodePath);

                var version = await ResolveLatestLtsNodeVersionAsync(ct).ConfigureAwait(false);

                var fileName = $"node-v{version}-win-x64.zip";
                var url = $"https://nodejs.org/dist/v{version}/{fileName}";

                // The temporary files sit in the target folder, so the move stays on one volume;
                // leftovers from an earlier failed run are deleted first.
                var tmpZip = Path.Combine(dir, fileName + ".download");
                var tmpExe = Path.Combine(dir, "node.exe.download");

                if (File.Exists(tmpZip)) File.Delete(tmpZip);
                if (File.Exists(tmpExe)) File.Delete(tmpExe);

                await DownloadFileAsync(url, tmpZip, ct).ConfigureAwait(false);
                ExtractNodeExeFromZipOrThrow(tmpZip, tmpExe, version);

                // File.Move without overwrite throws if the target exists, so any existing
                // node.exe is removed first.
                if (File.Exists(nodePath))
                    File.Delete(nodePath);

                File.Move(tmpExe, nodePath);

                if (File.Exists(tmpZip))
                    File.Delete(tmpZip);

                // The check runs the file at its final path, so the exit code of the installed
                // copy decides success.
                await ValidateNodeExeOrThrowAsync(nodePath, ct).ConfigureAwait(false);

                _resolvedNodePath = nodePath;
                Log.Information("[YTDLP_NODE_INSTALL_OK] Node.js installed next to yt-dlp. Version={Version} Path={Path}", version, nodePath);
                return nodePath;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[YTDLP_NODE_INSTALL_FAIL] Failed to install Node.js next to yt-dlp.");
                throw new InvalidOperationException(
                    "[YTDLP_NODE_INSTALL_FAIL] Failed to install Node.js next to yt-dlp. Fix: install Node.js manually or ensure node.exe is present next to yt-dlp.exe.", ex);
            }
            finally
            {
                // Released in finally, so a failed install does not leave later callers waiting
                // forever.
                _nodeInstallLock.Release();
            }
        }

        /// <summary>
        /// Entries whose "lts" value is false or null are skipped, and any other value counts as
        /// LTS. A leading "v" is removed before versions are compared, so "v20.11.1" beats
        /// "v18.19.0" and "20.11.1" is returned.
        /// </summary>
        private static async Task<string> ResolveLatestLtsNodeVersionAsync(CancellationToken ct)
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

            var json = await http.GetStringAsync("https://nodejs.org/dist/index.json", ct).ConfigureAwait(false);

            using var doc = JsonDocument.Parse(json);

            string? best = null;
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                if (!el.TryGetProperty("lts", out var ltsProp))
                    continue;

                if (ltsProp.ValueKind == JsonValueKind.False || ltsProp.ValueKind == JsonValueKind.Null)
                    continue;

                if (!el.TryGetProperty("version", out var verProp))
                    continue;

                var v = verProp.GetString();
                if (string.IsNullOrWhiteSpace(v))
                    continue;

                if (v.StartsWith("v", StringComparison.OrdinalIgnoreCase))
                    v = v.Substring(1);

                if (best == null || CompareSemVer(v, best) > 0)
                    best = v;
            }

            if (best == null)
                throw new InvalidOperationException("[YTDLP_NODE_VERSION_FAIL] Could not resolve latest LTS Node.js version from nodejs.org.");

            return best;
        }

        /// <summary>
        /// Compares the first three dot-separated parts as integers; a missing or non-numeric part
        /// counts as 0. For example, "20.11.1" against "20.9.0" gives a positive result because 11
        /// &gt; 9, whereas plain string order would rank "9" higher.
        /// </summary>
        private static int CompareSemVer(string a, string b)
        {
            var pa = a.Split('.');
            var pb = b.Split('.');

            int ai(int i) => (i < pa.Length && int.TryParse(pa[i], out var v)) ? v : 0;
            int bi(int i) => (i < pb.Length && int.TryParse(pb[i], out var v)) ? v : 0;

            for (int i = 0; i < 3; i++)
            {
                var x = ai(i);
                var y = bi(i);
                if (x != y) return x.CompareTo(y);
            }

            return 0;
        }

        /// <summary>
        /// The two-minute timeout covers the whole request, EnsureSuccessStatusCode throws on a
        /// non-success status, and FileMode.Create truncates any existing file.
        /// </summary>
        private static async Task DownloadFileAsync(string url, string outPath, CancellationToken ct)
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };

            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();

            await using var fs = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None);
            await resp.Content.CopyToAsync(fs, ct).ConfigureAwait(false);

            var fi = new FileInfo(outPath);
            Log.Information("[YTDLP_NODE_DL_OK] Downloaded Node.js package. Bytes={Bytes} Path={Path}", fi.Length, outPath);
        }

        /// <summary>
        /// Takes the first entry under the versioned top folder whose name ends in node.exe, e.g.
        /// "node-v20.11.1-win-x64/node.exe", and writes it to the temporary path.
        /// </summary>
        private static void ExtractNodeExeFromZipOrThrow(string zipPath, string outExePath, string version)
        {
            using var zip = ZipFile.OpenRead(zipPath);

            var target = $"node-v{version}-win-x64/";
            ZipArchiveEntry? entry = null;

            foreach (var e in zip.Entries)
            {
                if (e.FullName.StartsWith(target, StringComparison.OrdinalIgnoreCase) &&
                    e.FullName.EndsWith("node.exe", StringComparison.OrdinalIgnoreCase))
                {
                    entry = e;
                    break;
                }
            }

            if (entry == null)
                throw new InvalidOperationException("[YTDLP_NODE_ZIP_LAYOUT_FAIL] node.exe not found in downloaded Node.js zip.");

            entry.ExtractToFile(outExePath, overwrite: true);
        }

        /// <summary>
        /// Only the exit code of "node --version" is checked; its output is not compared with the
        /// expected version.
        /// </summary>
        private static async Task ValidateNodeExeOrThrowAsync(string nodeExePath, CancellationToken ct)
        {
            var psi = new ProcessStartInfo
            {
                FileName = nodeExePath,
                Arguments = "--version",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var proc = Process.Start(psi);
            if (proc == null)
                throw new InvalidOperationException("[YTDLP_NODE_START_FAIL] Failed to start node.exe.");

            await proc.WaitForExitAsync(ct).ConfigureAwait(false);
            if (proc.ExitCode != 0)
                throw new InvalidOperationException("[YTDLP_NODE_BAD_EXIT] node.exe returned non-zero exit code.");
        }

        /// <summary>
        /// Runs on the thread pool because WaitForExit blocks. A start failure such as a missing
        /// executable, or a non-zero exit, yields null.
        /// </summary>
        private static Task<string?> TryResolveFromPathAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    var exe = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "yt-dlp.exe" : "yt-dlp";

                    var psi = new ProcessStartInfo
                    {
                        FileName = exe,
                        Arguments = "--version",
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    using var p = Process.Start(psi);
                    if (p == null) return null;

                    if (!p.WaitForExit(3000))
                    {
                        // The executable was found and launched but is slow to answer.
                        try { p.Kill(true); } catch { }
                        return exe;
                    }
                    if (p.ExitCode == 0)
                        return exe;
                }
                catch { }

                return null;
            });
        }
    }
}
