/*
 * Runs one ambient-effect bake for a card and reports whether it succeeded. It keeps the enabled
 * ambient local-effect events and checks that the clean base preview exists. It then builds a
 * segment plan, a track and a render plan, and passes them to the segment bake writer. Finally it
 * reads the written playlist back from disk to decide whether the bake passed. Both public
 * overloads funnel into the private worker, and the result separates a skip (Attempted false), a
 * block (Attempted true with a failure) and a full attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.IO;
using Serilog;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.RenderEngineV2.Gpu;

namespace RalmeDor.App.Features.SceneDirector;

internal static class SceneDirectorAmbientBakeRuntimeCoordinator
{
    private static readonly ILogger Log = Serilog.Log.ForContext("Component", "SceneDirectorAmbientBakeRuntimeCoordinator");
    /// <summary>
    /// Case-insensitive matching lets playlist JSON property names differ in casing from the
    /// model's properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static SceneDirectorAmbientBakeRuntimeResult EnsureBaked(
        string cardId,
        string basePreviewPath,
        IEnumerable<SceneDirectorEventBase> events,
        double totalDurationSeconds,
        string reason,
        Guid? focusEventId = null)
    {
        // An unparsable or null string id becomes Guid.Empty, but the caller's original text is
        // kept as the log label; only a null id falls back to the parsed Guid's "D" form.
        var parsedCardId = ParseCardId(cardId);
        return EnsureBaked(parsedCardId, cardId ?? parsedCardId.ToString("D"), basePreviewPath, events, totalDurationSeconds, reason, focusEventId);
    }

    public static SceneDirectorAmbientBakeRuntimeResult EnsureBaked(
        Guid cardId,
        string basePreviewPath,
        IEnumerable<SceneDirectorEventBase> events,
        double totalDurationSeconds,
        string reason,
        Guid? focusEventId = null)
    {
        return EnsureBaked(cardId, cardId.ToString("D"), basePreviewPath, events, totalDurationSeconds, reason, focusEventId);
    }

    private static SceneDirectorAmbientBakeRuntimeResult EnsureBaked(
        Guid cardId,
        string cardLabel,
        string basePreviewPath,
        IEnumerable<SceneDirectorEventBase> events,
        double totalDurationSeconds,
        string reason,
        Guid? focusEventId)
    {
        // A blank reason is replaced so every log line and result carries a reason.
        var normalizedReason = string.IsNullOrWhiteSpace(reason) ? "Ambient runtime bake" : reason.Trim();
        // The runtime flag is checked before any event or file work; when it is off, the result is
        // a skip with Attempted left false.
        if (!SceneDirectorAmbientRuntimeFlags.EnableAmbientSegmentBakeRuntime)
        {
            Log.Debug(
                "[SD_AMBIENT_BAKE_TRIGGER_SKIPPED] Card={CardId} Reason={Reason} Detail={Detail}",
                cardLabel,
                normalizedReason,
                SceneDirectorAmbientRuntimeFlags.DisabledReason);
            return SceneDirectorAmbientBakeRuntimeResult.Skipped(SceneDirectorAmbientRuntimeFlags.DisabledReason);
        }

        // Nulls and disabled events are dropped first, then only local-effect events accepted by
        // the ambient rules remain; the Cast back to the base type lets the list feed
        // ResolveDuration and the planner directly.
        var ambientEvents = (events ?? Array.Empty<SceneDirectorEventBase>())
            .Where(x => x is not null && x.IsEnabled)
            .OfType<SceneDirectorLocalEffectEvent>()
            .Where(SceneDirectorAmbientLayerRules.IsAmbientEvent)
            .Cast<SceneDirectorEventBase>()
            .ToList();
        // Having nothing to bake is a skip, not a failure.
        if (ambientEvents.Count == 0)
        {
            return SceneDirectorAmbientBakeRuntimeResult.Skipped("No ambient events on timeline.");
        }

        // A missing base preview counts as a block: Attempted is true and the reason also becomes
        // the FailureSummary.
        if (string.IsNullOrWhiteSpace(basePreviewPath) || !File.Exists(basePreviewPath))
        {
            Log.Warning(
                "[SD_AMBIENT_BAKE_TRIGGER_BLOCKED] Card={CardId} Reason={Reason} Detail=CleanBasePreviewMissing Base={BasePreview}",
                cardLabel,
                normalizedReason,
                basePreviewPath ?? "<null>");
            return SceneDirectorAmbientBakeRuntimeResult.Blocked("Clean base preview is missing.");
        }

        var duration = ResolveDuration(totalDurationSeconds, ambientEvents);
        var plan = SceneDirectorAtmosphereSegmentPlanner.Build(basePreviewPath, ambientEvents, duration);
        // SourceEventCount counts the planner's track ranges, which can differ from
        // ambientEvents.Count, and HasUserOwnedRanges is true if any range is user owned.
        var track = new SceneDirectorAtmosphereTrack
        {
            TrackHash = plan.TrackHash,
            TotalDurationSeconds = plan.TotalDurationSeconds,
            SourceEventCount = plan.TrackRanges.Count,
            HasUserOwnedRanges = plan.TrackRanges.Any(x => x.UserOwned),
            Ranges = plan.TrackRanges,
        };
        // The render plan is derived from the same plan and track, so both describe one segment
        // layout.
        var renderPlan = SceneDirectorAmbientRenderPlanBuilder.Build(basePreviewPath, track, plan, "SharedPreviewFinalTruth");

        Log.Information(
            "[SD_AMBIENT_BAKE_TRIGGERED] Card={CardId} Reason={Reason} FocusEvent={FocusEvent} AmbientEvents={Events} Segments={Segments} Duration={Duration:F3}s Base={BasePreview} Plan={PlanHash}",
            cardLabel,
            normalizedReason,
            focusEventId?.ToString("D") ?? "<all>",
            ambientEvents.Count,
            plan.Segments.Count,
            plan.TotalDurationSeconds,
            basePreviewPath,
            plan.PlanHash);

        // The writer returns its report and hands back the manifest and playlist paths through out
        // parameters; readiness is then checked against the playlist file on disk, not just the
        // report.
        var report = SceneDirectorAmbientSegmentBakeWriter.Write(
            cardId,
            basePreviewPath,
            plan,
            renderPlan,
            out var manifestPath,
            out var playlistPath);

        var playlist = ReadPlaylist(playlistPath);
        var focusReady = IsFocusReady(playlist, focusEventId);
        // Passing needs all three: the writer's report passed, strict baked output is ready, and
        // the focus check succeeds; an unreadable playlist makes focusReady false and so fails the
        // bake.
        var passed = report.Passed && report.StrictBakedReady && focusReady;

        // PlaylistItems logs the parsed playlist's count and falls back to the report's count when
        // the playlist could not be read.
        Log.Information(
            "[SD_AMBIENT_BAKE_TRIGGER_COMPLETED] Card={CardId} Reason={Reason} Passed={Passed} StrictBaked={StrictBaked} FocusReady={FocusReady} Requests={Requests} ReadyOutputs={ReadyOutputs} PlaylistItems={PlaylistItems} Manifest={Manifest} Playlist={Playlist} Failures={Failures} Warnings={Warnings}",
            cardLabel,
            normalizedReason,
            passed,
            report.StrictBakedReady,
            focusReady,
            report.RequestCount,
            report.ReadyOutputCount,
            playlist?.ItemCount ?? report.PlaylistItemCount,
            Path.GetFileName(manifestPath),
            Path.GetFileName(playlistPath),
            string.Join(",", report.Failures),
            string.Join(",", report.Warnings));

        return new SceneDirectorAmbientBakeRuntimeResult
        {
            Attempted = true,
            Passed = passed,
            StrictBakedReady = report.StrictBakedReady,
            FocusEventReady = focusReady,
            Reason = normalizedReason,
            ManifestPath = manifestPath,
            PlaylistPath = playlistPath,
            RequestCount = report.RequestCount,
            ReadyOutputCount = report.ReadyOutputCount,
            FailureSummary = string.Join(",", report.Failures),
            WarningSummary = string.Join(",", report.Warnings),
        };
    }

    /// <summary>
    /// Returns null for a blank path, a missing file, blank file text or any exception; exceptions
    /// are logged as a warning, so callers see only "no playlist".
    /// </summary>
    private static SceneDirectorAmbientSegmentPlaylist? ReadPlaylist(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return null;
            }

            var json = SceneDirectorAmbientBakeFileIo.ReadAllTextWithRetry(path, "RuntimePlaylist");
            return string.IsNullOrWhiteSpace(json)
                ? null
                : JsonSerializer.Deserialize<SceneDirectorAmbientSegmentPlaylist>(json, JsonOptions);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[SD_AMBIENT_BAKE_PLAYLIST_READ_FAILED] Path={Path}", path ?? "<null>");
            return null;
        }
    }

    /// <summary>
    /// An absent or empty playlist, or one not fully baked, is never ready. Without a focus event
    /// (null or Guid.Empty) a fully baked playlist is enough. Otherwise some item must match the
    /// event id, use baked output and have its playback file present on disk.
    /// </summary>
    private static bool IsFocusReady(SceneDirectorAmbientSegmentPlaylist? playlist, Guid? focusEventId)
    {
        if (playlist is null || playlist.ItemCount == 0 || !playlist.AllItemsUseBakedOutput)
        {
            return false;
        }

        if (focusEventId is null || focusEventId == Guid.Empty)
        {
            return true;
        }

        return playlist.Items.Any(x =>
            x.EventId == focusEventId.Value &&
            x.UsesBakedOutput &&
            File.Exists(x.PlaybackSourcePath));
    }

    /// <summary>
    /// A caller total above 0.05 s wins. Otherwise the latest event end is used, with each event
    /// treated as at least 0.05 s long. For example, total 0 with events (start 2, end 1) and
    /// (start 0, end 3) gives max(2.05, 3) = 3.
    /// </summary>
    private static double ResolveDuration(double totalDurationSeconds, IReadOnlyList<SceneDirectorEventBase> ambientEvents)
    {
        if (totalDurationSeconds > 0.05)
        {
            return totalDurationSeconds;
        }

        return ambientEvents.Count == 0
            ? 0.0
            : ambientEvents.Max(x => Math.Max(x.EndTimeSeconds, x.StartTimeSeconds + 0.05));
    }

    private static Guid ParseCardId(string? cardId)
    {
        return Guid.TryParse(cardId, out var parsed)
            ? parsed
            : Guid.Empty;
    }
}

/// <summary>
/// Outcome of one EnsureBaked call; paths and summaries default to empty strings rather than null.
/// </summary>
internal sealed class SceneDirectorAmbientBakeRuntimeResult
{
    /// <summary>
    /// False only for skips; blocks and full attempts set it true.
    /// </summary>
    public bool Attempted { get; init; }
    /// <summary>
    /// True only when the writer passed, strict baked output is ready and the focus event is ready.
    /// </summary>
    public bool Passed { get; init; }
    public bool StrictBakedReady { get; init; }
    public bool FocusEventReady { get; init; }
    public string Reason { get; init; } = string.Empty;
    public string ManifestPath { get; init; } = string.Empty;
    public string PlaylistPath { get; init; } = string.Empty;
    public int RequestCount { get; init; }
    public int ReadyOutputCount { get; init; }
    public string FailureSummary { get; init; } = string.Empty;
    public string WarningSummary { get; init; } = string.Empty;

    /// <summary>
    /// Sets only Reason, so Attempted and Passed stay false and the summaries stay empty.
    /// </summary>
    public static SceneDirectorAmbientBakeRuntimeResult Skipped(string reason)
    {
        return new SceneDirectorAmbientBakeRuntimeResult { Reason = reason };
    }

    /// <summary>
    /// Marks the call as attempted and repeats the reason as the failure summary; Passed stays
    /// false.
    /// </summary>
    public static SceneDirectorAmbientBakeRuntimeResult Blocked(string reason)
    {
        return new SceneDirectorAmbientBakeRuntimeResult { Attempted = true, Reason = reason, FailureSummary = reason };
    }
}
