using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.Core.Services;
using Serilog;

namespace RalmeDor.App.Services.Support
{
    /// <summary>
    /// Result of a render tool check: facts such as "ffmpeg.ok" = "true" and the issues found.
    /// </summary>
    public sealed class ToolchainStatus
    {
        public Dictionary<string, string> Facts { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<string> Issues { get; } = new();
    }

    /// <summary>
    /// Checks and sets up the render tools (FFmpeg + FFprobe) in the tools folder.
    /// </summary>
    public static class ToolchainBootstrapper
    {
        public sealed class SelfHealProgress
        {
            public string ToolId { get; init; } = string.Empty;
            public string Stage { get; init; } = string.Empty;
            public double Percent { get; init; }
            public string? Message { get; init; }
        }

        private static string ExeName(string tool) => OperatingSystem.IsWindows() ? tool + ".exe" : tool;

        public static async Task<ToolchainStatus> VerifyAsync(CancellationToken ct)
        {
            var status = new ToolchainStatus();
            string? ffmpeg = ResolveTool("ffmpeg");
            string? ffprobe = ResolveTool("ffprobe");
            await CheckToolAsync(status, "ffmpeg", ffmpeg, ct).ConfigureAwait(false);
            await CheckToolAsync(status, "ffprobe", ffprobe, ct).ConfigureAwait(false);
            return status;
        }

        /// <summary>
        /// Installs the named tool packages from the tools folder: an FFmpeg zip placed there is
        /// extracted and ffmpeg/ffprobe are copied to the folder, then checked.
        /// </summary>
        public static async Task<ToolchainStatus> RunGuidedSelfHealAsync(string toolsFolder, IEnumerable<string> toolIds, IProgress<SelfHealProgress>? progress, CancellationToken ct)
        {
            var status = new ToolchainStatus();
            foreach (string toolId in toolIds ?? Array.Empty<string>())
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report(new SelfHealProgress { ToolId = toolId, Stage = "Pending" });
                if (!string.Equals(toolId, "ffmpeg_zip", StringComparison.OrdinalIgnoreCase))
                {
                    status.Issues.Add($"Unknown tool package: {toolId}");
                    continue;
                }

                try
                {
                    Directory.CreateDirectory(toolsFolder);
                    string? zip = Directory.EnumerateFiles(toolsFolder, "ffmpeg*.zip", SearchOption.TopDirectoryOnly).FirstOrDefault();
                    if (zip == null)
                    {
                        string message = $"No FFmpeg package found in {toolsFolder}.";
                        status.Issues.Add(message);
                        progress?.Report(new SelfHealProgress { ToolId = toolId, Stage = "Failed", Message = message });
                        continue;
                    }

                    progress?.Report(new SelfHealProgress { ToolId = toolId, Stage = "Extracting" });
                    string extractDir = Path.Combine(toolsFolder, "ffmpeg_extract");
                    if (Directory.Exists(extractDir)) Directory.Delete(extractDir, recursive: true);
                    ZipFile.ExtractToDirectory(zip, extractDir);

                    progress?.Report(new SelfHealProgress { ToolId = toolId, Stage = "Copying" });
                    foreach (string tool in new[] { "ffmpeg", "ffprobe" })
                    {
                        string? found = Directory.EnumerateFiles(extractDir, ExeName(tool), SearchOption.AllDirectories).FirstOrDefault();
                        if (found == null) { status.Issues.Add($"{tool} not found in {Path.GetFileName(zip)}"); continue; }
                        File.Copy(found, Path.Combine(toolsFolder, ExeName(tool)), overwrite: true);
                    }

                    progress?.Report(new SelfHealProgress { ToolId = toolId, Stage = "Validating" });
                    var ffmpegPath = Path.Combine(toolsFolder, ExeName("ffmpeg"));
                    await CheckToolAsync(status, "ffmpeg", File.Exists(ffmpegPath) ? ffmpegPath : null, ct).ConfigureAwait(false);
                    var ffprobePath = Path.Combine(toolsFolder, ExeName("ffprobe"));
                    await CheckToolAsync(status, "ffprobe", File.Exists(ffprobePath) ? ffprobePath : null, ct).ConfigureAwait(false);
                    if (SettingsService.Current != null && File.Exists(ffmpegPath))
                        SettingsService.Current.FfmpegPath = ffmpegPath;
                    progress?.Report(new SelfHealProgress { ToolId = toolId, Stage = status.Issues.Count == 0 ? "Done" : "Failed", Percent = 100 });
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log.Warning(ex, "[TOOLCHAIN_SELFHEAL_FAIL] Tool={Tool}", toolId);
                    status.Issues.Add(ex.Message);
                    progress?.Report(new SelfHealProgress { ToolId = toolId, Stage = "Failed", Message = ex.Message });
                }
            }

            return status;
        }

        private static string? ResolveTool(string tool)
        {
            var folders = new List<string?>();
            string? ffmpegPath = SettingsService.Current?.FfmpegPath;
            if (!string.IsNullOrWhiteSpace(ffmpegPath)) folders.Add(Path.GetDirectoryName(ffmpegPath));
            folders.Add(SettingsService.Current?.ToolsFolder);
            folders.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools"));
            folders.AddRange((Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator));
            foreach (string? folder in folders)
            {
                if (string.IsNullOrWhiteSpace(folder)) continue;
                string candidate = Path.Combine(folder, ExeName(tool));
                if (File.Exists(candidate)) return candidate;
            }

            return null;
        }

        private static async Task CheckToolAsync(ToolchainStatus status, string tool, string? path, CancellationToken ct)
        {
            bool ok = false;
            if (path != null)
            {
                try
                {
                    using var process = Process.Start(new ProcessStartInfo(path, "-version")
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    });
                    if (process != null)
                    {
                        await process.WaitForExitAsync(ct).ConfigureAwait(false);
                        ok = process.ExitCode == 0;
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    status.Issues.Add($"{tool}: {ex.Message}");
                }
            }
            else
            {
                status.Issues.Add($"{tool} not found");
            }

            status.Facts[tool + ".ok"] = ok ? "true" : "false";
            if (path != null) status.Facts[tool + ".path"] = path;
        }
    }
}
