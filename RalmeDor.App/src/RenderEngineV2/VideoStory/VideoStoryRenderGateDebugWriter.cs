/*
 * Dumps the render contract before and after gating, plus the gate report, as indented JSON into
 * the logs folder. Dumps are written when an environment switch is on, or when the report has at
 * least one error. Each call writes a timestamped copy of all three files and overwrites a
 * per-card "latest" copy. Any failure is reported through the exception service and not rethrown.
 */
using System;
using System.IO;
using System.Text.Json;
using RalmeDor.Core.Services;

namespace RalmeDor.App.RenderEngineV2.VideoStory;

internal static class VideoStoryRenderGateDebugWriter
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static void TryWrite(VideoStoryRenderContract? before, VideoStoryRenderContract? after, VideoStoryRenderGateReport? report)
    {
        // With the switch off, a null report or one without errors writes nothing.
        if (!IsEnabled() && (report == null || report.ErrorCount <= 0))
        {
            return;
        }

        try
        {
            var logsFolder = SettingsService.Current?.LogsFolder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
            Directory.CreateDirectory(logsFolder);
            // A missing or blank card id uses "unknown". Other ids have invalid file-name
            // characters replaced so they can be embedded in the path.
            var cardToken = SanitizeFileToken(string.IsNullOrWhiteSpace(report?.CardId) ? "unknown" : report!.CardId);
            // UTC to the millisecond. Two dumps for the same card in the same millisecond
            // overwrite each other.
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff");
            var rootBeforePath = Path.Combine(logsFolder, $"scene_director_render_contract_before_{cardToken}_{stamp}.json");
            var rootAfterPath = Path.Combine(logsFolder, $"scene_director_render_contract_after_{cardToken}_{stamp}.json");
            var rootReportPath = Path.Combine(logsFolder, $"scene_director_render_contract_report_{cardToken}_{stamp}.json");
            var beforePath = Path.Combine(logsFolder, $"scene_director_render_contract_before_latest_{cardToken}.json");
            var afterPath = Path.Combine(logsFolder, $"scene_director_render_contract_after_latest_{cardToken}.json");
            var reportPath = Path.Combine(logsFolder, $"scene_director_render_contract_report_latest_{cardToken}.json");

            // Null contracts or a null report are written as the JSON literal null rather than
            // skipped.
            WriteJson(rootBeforePath, before);
            WriteJson(rootAfterPath, after);
            WriteJson(rootReportPath, report);
            WriteJson(beforePath, before);
            WriteJson(afterPath, after);
            WriteJson(reportPath, report);
        }
        catch (Exception ex)
        {
            // Blocks until the report completes, so the caller returns only after the failure is
            // recorded.
            ExceptionService.ReportHandledAsync(ex, "VideoStoryRenderGateDebugWriter.TryWrite")
                .Wait();
        }
    }

    private static bool IsEnabled()
    {
        // Only "1", "true" or "yes" enable dumps, in any letter case. The value is not trimmed, so
        // " 1" does not count.
        var value = Environment.GetEnvironmentVariable("OBVOVO_ENABLE_RENDER_CONTRACT_DUMPS");
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
    }

    private static void WriteJson<T>(string path, T value)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(value, JsonOptions));
    }

    private static string SanitizeFileToken(string value)
    {
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalid, '_');
        }

        // A value left blank after replacement falls back to "unknown".
        return string.IsNullOrWhiteSpace(value) ? "unknown" : value;
    }
}
