using System.Diagnostics;
using System.Globalization;
using System.IO;
using RalmeDor.Core.Helpers;
using RalmeDor.Core.Services;

namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// Cuts the clean base preview into one input file per bake request, read from the segment
/// start for the segment duration. An input that already exists is reused.
/// </summary>
internal static class SceneDirectorAmbientSegmentMaterializer
{
    /// <summary>
    /// An existing input must be larger than this to be reused; a smaller file is rebuilt.
    /// </summary>
    private const long MinimumUsableBytes = 512;

    public static SceneDirectorAmbientSegmentBakeResult MaterializeCleanBaseInputs(SceneDirectorAmbientSegmentBakeManifest? manifest)
    {
        manifest ??= new SceneDirectorAmbientSegmentBakeManifest();
        var items = new List<SceneDirectorAmbientSegmentBakeResultItem>();
        var warnings = new List<string>();
        var failures = new List<string>();
        string ffmpegPath = ResolveFfmpegPath();
        bool ffmpegAvailable = !string.IsNullOrWhiteSpace(ffmpegPath) && File.Exists(ffmpegPath);

        // Zero requests is only a warning, but AllBakedOutputsReady is then still false.
        if (manifest.RequestCount == 0)
        {
            warnings.Add("No ambient bake requests.");
        }
        else if (string.IsNullOrWhiteSpace(manifest.CleanBasePreviewPath) || !File.Exists(manifest.CleanBasePreviewPath))
        {
            failures.Add("Clean base preview is missing.");
        }
        else
        {
            // Ordering by start, then event id, keeps the item order and the result hash
            // independent of manifest order.
            foreach (var request in manifest.Requests.OrderBy(x => x.SegmentStartSeconds).ThenBy(x => x.EventId))
            {
                items.Add(MaterializeOne(manifest.CleanBasePreviewPath, request, ffmpegPath, ffmpegAvailable));
            }
        }

        foreach (var failed in items.Where(x => x.State == "Failed"))
        {
            failures.Add("Materialize failed for " + failed.RequestId + ": " + failed.Reason);
        }

        int created = items.Count(x => x.State == "Created");
        int reused = items.Count(x => x.State == "Reused");
        return new SceneDirectorAmbientSegmentBakeResult
        {
            ResultHash = SceneDirectorAmbientPlanHash.Build("AmbientSegmentMaterialize", manifest.ManifestHash, ffmpegPath, items.Count, created, reused, items.Count - created - reused),
            ManifestHashBefore = manifest.ManifestHash,
            FfmpegPath = ffmpegPath,
            FfmpegAvailable = ffmpegAvailable,
            RequestCount = manifest.RequestCount,
            AttemptedCount = items.Count,
            CreatedCount = created,
            ReusedCount = reused,
            FailedCount = items.Count - created - reused,
            AllBakedOutputsReady = manifest.RequestCount > 0 && created + reused == manifest.RequestCount,
            Items = items,
            Warnings = warnings,
            Failures = failures
        };
    }

    private static SceneDirectorAmbientSegmentBakeResultItem MaterializeOne(
        string cleanBasePath,
        SceneDirectorAmbientSegmentBakeRequest request,
        string ffmpegPath,
        bool ffmpegAvailable)
    {
        string output = request.MaterializedInputPath;
        // Reuse is checked before FFmpeg availability, so existing inputs are still reused when
        // FFmpeg is missing.
        if (!string.IsNullOrWhiteSpace(output) && File.Exists(output) && new FileInfo(output).Length > MinimumUsableBytes)
        {
            return Item(request, cleanBasePath, output, "Reused", string.Empty);
        }

        if (string.IsNullOrWhiteSpace(output))
        {
            return Item(request, cleanBasePath, output, "Failed", "No materialized input path.");
        }

        if (!ffmpegAvailable)
        {
            return Item(request, cleanBasePath, output, "Failed", "FFmpeg unavailable.");
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            // A negative start becomes 0, and the duration is at least 0.05 s. Invariant culture
            // always gives a dot separator: 12.3456 s becomes "12.346".
            string start = Math.Max(0, request.SegmentStartSeconds).ToString("0.000", CultureInfo.InvariantCulture);
            string duration = Math.Max(0.05, request.DurationSeconds).ToString("0.000", CultureInfo.InvariantCulture);
            var startInfo = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };
            // "-ss" before "-i" seeks in the input, and "-an" drops audio. ArgumentList passes
            // each path as one argument, so spaces need no quoting.
            foreach (var arg in new[] { "-y", "-hide_banner", "-loglevel", "error", "-ss", start, "-i", cleanBasePath, "-t", duration, "-an", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-preset", "veryfast", output })
            {
                startInfo.ArgumentList.Add(arg);
            }

            using var process = Process.Start(startInfo);
            if (process == null)
            {
                return Item(request, cleanBasePath, output, "Failed", "FFmpeg did not start.");
            }

            // Stderr is drained before waiting; otherwise a full stderr pipe could block FFmpeg,
            // and the wait would never end.
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            // Unlike reuse, a fresh output only has to exist; its size is not checked against the
            // minimum.
            return process.ExitCode == 0 && File.Exists(output)
                ? Item(request, cleanBasePath, output, "Created", string.Empty)
                : Item(request, cleanBasePath, output, "Failed", string.IsNullOrWhiteSpace(error) ? "FFmpeg exit " + process.ExitCode : error.Trim());
        }
        catch (Exception ex)
        {
            // Any exception, including from directory creation, becomes a Failed item instead of
            // stopping the other requests.
            return Item(request, cleanBasePath, output, "Failed", ex.Message);
        }
    }

    private static SceneDirectorAmbientSegmentBakeResultItem Item(SceneDirectorAmbientSegmentBakeRequest request, string input, string output, string state, string reason)
    {
        return new SceneDirectorAmbientSegmentBakeResultItem
        {
            RequestId = request.RequestId,
            EventId = request.EventId,
            EffectId = request.EffectId,
            SegmentHash = request.SegmentHash,
            StartSeconds = request.SegmentStartSeconds,
            DurationSeconds = request.DurationSeconds,
            SourceOffsetSeconds = request.SourceOffsetSeconds,
            InputPath = input,
            OutputPath = output,
            State = state,
            Reason = reason,
            OutputBytes = File.Exists(output) ? new FileInfo(output).Length : 0L
        };
    }

    /// <summary>
    /// The helper's path wins over the settings path; the empty string when neither points to an
    /// existing file.
    /// </summary>
    private static string ResolveFfmpegPath()
    {
        string? resolved = FfmpegHelper.GetResolvedFfmpegPath();
        if (!string.IsNullOrWhiteSpace(resolved) && File.Exists(resolved)) return resolved;
        string fromSettings = SettingsService.Current?.FfmpegPath ?? string.Empty;
        return !string.IsNullOrWhiteSpace(fromSettings) && File.Exists(fromSettings) ? fromSettings : string.Empty;
    }
}
