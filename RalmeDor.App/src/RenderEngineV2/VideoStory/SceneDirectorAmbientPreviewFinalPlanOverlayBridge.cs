/*
 * Stamps the ambient Scene Director segments of a video story effect plan with identity hashes
 * taken from one shared ambient render plan, so that preview and final render can be checked
 * against the same plan. Stamp keeps only the prepared segments whose events are ambient. It
 * builds an atmosphere segment plan, a track, a render plan, a contract and a parity report, may
 * request a bake, and reads the baked segment playlist from disk. StampSegment then writes numeric
 * and text metadata to each ambient segment and its layers. In final render with baked-source
 * routing on, each segment is switched to a pass-through effect. With diagnostics on, the plan
 * summaries are extended and the outcome is logged.
 */
using RalmeDor.App.Features.SceneDirector;
using System.IO;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.RenderEngineV2.Gpu;
using System.Globalization;
using System.Text.Json;
using Serilog;

namespace RalmeDor.App.RenderEngineV2.VideoStory;

internal static class SceneDirectorAmbientPreviewFinalPlanOverlayBridge
{
    /// <summary>
    /// Works in place on the prepared segments and on plan. renderPlan selects final or preview
    /// mode, but the final-only execution policy also needs the baked-source routing flag.
    /// </summary>
    public static void Stamp(VideoStoryCardData story, VideoStoryEffectPlan plan, bool renderPlan, IReadOnlyList<(SceneDirectorEventBase Event, VideoStoryEffectSegment? Segment)> preparedSegments)
    {
        if (story == null || plan == null || preparedSegments == null || preparedSegments.Count == 0)
            return;
        var ambient = preparedSegments.Where(x => x.Event is SceneDirectorLocalEffectEvent l && SceneDirectorAmbientLayerRules.IsAmbientEvent(l)).ToList();
        if (ambient.Count == 0)
            return;
        bool gpuParitySelected = SceneDirectorAmbientRuntimeFlags.EnableAmbientFinalBakedSourceRouting;
        bool exportEvidenceEnabled = SceneDirectorAmbientRuntimeFlags.EnableAmbientPreviewFinalPlanDiagnostics;
        // With both flags off, nothing is stamped, even when ambient segments exist.
        if (!gpuParitySelected && !exportEvidenceEnabled)
            return;
        var events = ambient.Select(x => x.Event).ToList();
        double duration = ResolveDuration(story, plan, ambient);
        // The segment plan, track, render plan, contract and parity report are built in this order
        // because each one consumes the one before. The track's SourceEventCount is the number of
        // track ranges, not the number of events.
        var segmentPlan = SceneDirectorAtmosphereSegmentPlanner.Build(story.SceneDirectorBasePreviewPath, events, duration);
        var track = new SceneDirectorAtmosphereTrack { TrackHash = segmentPlan.TrackHash, TotalDurationSeconds = segmentPlan.TotalDurationSeconds, SourceEventCount = segmentPlan.TrackRanges.Count, HasUserOwnedRanges = segmentPlan.TrackRanges.Any(x => x.UserOwned), Ranges = segmentPlan.TrackRanges };
        var renderPlanValue = SceneDirectorAmbientRenderPlanBuilder.Build(story.SceneDirectorBasePreviewPath, track, segmentPlan, "SharedPreviewFinalTruth");
        var contract = SceneDirectorAmbientPreviewFinalPlanContractBuilder.Build(renderPlanValue);
        var parity = SceneDirectorAmbientPreviewFinalParityVerifier.Evaluate(renderPlanValue, contract);
        // The bake is requested only when the bake runtime flag is on. Otherwise a skipped result
        // carrying the disabled reason is used, and its Passed value only decides the warning
        // below.
        var bake = SceneDirectorAmbientRuntimeFlags.EnableAmbientSegmentBakeRuntime
            ? SceneDirectorAmbientBakeRuntimeCoordinator.EnsureBaked(Guid.Empty, story.SceneDirectorBasePreviewPath, events, duration, renderPlan ? "FinalRenderPlan" : "PreviewRenderPlan")
            : SceneDirectorAmbientBakeRuntimeResult.Skipped(SceneDirectorAmbientRuntimeFlags.DisabledReason);
        // The playlist file is read only when routing or strict baked preview is on. A null
        // playlist means no segment can match a baked item.
        var playlist = gpuParitySelected || SceneDirectorAmbientRuntimeFlags.EnableStrictBakedAmbientPreview ? TryReadStrictBakedPlaylist(story.SceneDirectorBasePreviewPath) : null;
        // The finalRender argument is true only for a render plan with routing on. For example, a
        // preview plan with routing on stamps mode 1 and keeps its layers.
        foreach (var pair in ambient)
            StampSegment(pair.Segment!, renderPlanValue, contract, playlist, renderPlan && gpuParitySelected);
        if (exportEvidenceEnabled && !bake.Passed)
            Log.Warning("[SD_AMBIENT_PREVIEW_FINAL_BAKE_NOT_READY] Mode={Mode} Passed={Passed} StrictBaked={StrictBaked} Requests={Requests} ReadyOutputs={ReadyOutputs} Reason={Reason} Failures={Failures}", renderPlan ? "RENDER" : "PREVIEW", bake.Passed, bake.StrictBakedReady, bake.RequestCount, bake.ReadyOutputCount, bake.Reason ?? "<none>", bake.FailureSummary ?? string.Empty);
        // Summaries and the stamped log are written only with diagnostics on. With routing alone,
        // work stops once the segments are stamped.
        if (!exportEvidenceEnabled)
            return;
        AppendSummary(plan, renderPlan, renderPlanValue, contract, parity);
        Log.Information("[SD_AMBIENT_PREVIEW_FINAL_OVERLAY_STAMPED] Mode={Mode} Passed={Passed} Events={Events} Segments={Segments} SharedIdentity={SharedIdentity} PreviewPlan={PreviewPlan} FinalPlan={FinalPlan} ContractHash={ContractHash} Failures={Failures} Warnings={Warnings}", renderPlan ? "RENDER" : "PREVIEW", parity.Passed, ambient.Count, renderPlanValue.SegmentCount, renderPlanValue.SharedPlanIdentityHash, renderPlanValue.PreviewPlanHash, renderPlanValue.FinalPlanHash, contract.ContractHash, string.Join(",", parity.Failures), string.Join(",", parity.Warnings));
    }

    /// <summary>
    /// Finds the segment's render-plan item by comparing the event id in 32-digit hex ("N") form
    /// with segment.Id. Without a match, the segment hash and payload hash are stamped as empty
    /// strings.
    /// </summary>
    private static void StampSegment(VideoStoryEffectSegment segment, SceneDirectorAmbientRenderPlan plan, SceneDirectorAmbientPreviewFinalPlanContract contract, SceneDirectorAmbientSegmentPlaylist? playlist, bool finalRender)
    {
        segment.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        segment.StringMetadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var item = plan.Items.FirstOrDefault(x => x.EventId.ToString("N").Equals(segment.Id, StringComparison.OrdinalIgnoreCase));
        var hash = item?.SegmentHash ?? string.Empty;
        var payload = item?.AmbientLayerPayloadHash ?? string.Empty;
        // The baked lookup runs before StampText, so its hash match reads any segment hash left by
        // an earlier stamping, not the one written just below.
        var baked = ResolveBakedPlaylistItem(playlist, segment, item?.EventId ?? Guid.Empty);
        StampNumeric(segment.EffectParams, plan, finalRender, baked != null);
        StampText(segment.StringMetadata, plan, contract, hash, payload, baked, finalRender);
        // In final mode this clears EffectLayers, so the loop below finds no layers and only the
        // segment itself carries the stamps.
        ApplyFinalStrictBakedExecutionPolicy(segment, finalRender, baked);
        if (segment.EffectLayers == null)
            return;
        // Null layers are skipped. Each remaining layer gets the same values as its segment,
        // including the strict baked flag.
        foreach (var layer in segment.EffectLayers.Where(x => x != null))
        {
            layer.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            layer.StringMetadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            StampNumeric(layer.EffectParams, plan, finalRender, baked != null);
            StampText(layer.StringMetadata, plan, contract, hash, payload, baked, finalRender);
        }
    }

    /// <summary>
    /// Final render always ends with the pass-through effect and no layers. A found bake and a
    /// missing bake differ only in the execution-source label and in which numeric flag is set.
    /// </summary>
    private static void ApplyFinalStrictBakedExecutionPolicy(VideoStoryEffectSegment segment, bool finalRender, SceneDirectorAmbientSegmentPlaylistItem? baked)
    {
        if (!finalRender || segment == null) return;
        segment.StringMetadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        segment.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        if (baked != null)
        {
            segment.StringMetadata["SceneDirectorAmbientFinalExecutionSource"] = "StrictBakedSegment";
            segment.EffectParams["sceneDirectorAmbientFinalUsesBakedSegment"] = 1d;
            segment.EffectId = "VS|PassThrough";
            segment.EffectLayers?.Clear();
            return;
        }
        // Never run the legacy live ambient shader in final render. A missing
        // bake must fail visibly/diagnostically instead of silently changing
        // the render path and causing preview/export divergence.
        segment.StringMetadata["SceneDirectorAmbientFinalExecutionSource"] = "BlockedMissingStrictBakedSegment";
        segment.EffectParams["sceneDirectorAmbientFinalBlockedMissingBake"] = 1d;
        segment.EffectId = "VS|PassThrough";
        segment.EffectLayers?.Clear();
    }

    /// <summary>
    /// Hashes are stored as doubles through StableDouble so that consumers reading only numbers can
    /// compare identities. Render mode is 2 for final and 1 for preview. The strict baked flag is 1
    /// only when a usable playlist item was found.
    /// </summary>
    private static void StampNumeric(Dictionary<string, double> values, SceneDirectorAmbientRenderPlan plan, bool finalRender, bool hasStrictBakedOutput)
    {
        values["sceneDirectorAmbientSharedPlan"] = 1;
        values["sceneDirectorAmbientPreviewFinalMatchRequired"] = 1;
        values["sceneDirectorAmbientRenderMode"] = finalRender ? 2 : 1;
        values["sceneDirectorAmbientRenderPlanHash"] = StableDouble(plan.PlanHash);
        values["sceneDirectorAmbientSharedIdentityHash"] = StableDouble(plan.SharedPlanIdentityHash);
        values["sceneDirectorAmbientPreviewPlanHash"] = StableDouble(plan.PreviewPlanHash);
        values["sceneDirectorAmbientFinalPlanHash"] = StableDouble(plan.FinalPlanHash);
        values["sceneDirectorAmbientContractHash"] = StableDouble(plan.PreviewFinalContractHash);
        values["sceneDirectorAmbientStrictBaked"] = hasStrictBakedOutput ? 1 : 0;
    }

    /// <summary>
    /// Writes the full hash strings next to their numeric forms, and always labels the playback
    /// policy StrictBaked. The baked path, item hash, proof path and start and end times are added
    /// only when a baked item exists. Times use three decimals in invariant culture, so 12.5
    /// becomes "12.500". Without a baked item, values written earlier under those keys stay in
    /// place.
    /// </summary>
    private static void StampText(Dictionary<string, string> values, SceneDirectorAmbientRenderPlan plan, SceneDirectorAmbientPreviewFinalPlanContract contract, string segmentHash, string payloadHash, SceneDirectorAmbientSegmentPlaylistItem? baked, bool finalRender)
    {
        values["SceneDirectorAmbientContractVersion"] = "sd-ambient-preview-final-contract-v1";
        values["SceneDirectorAmbientRenderMode"] = finalRender ? "Final" : "Preview";
        values["SceneDirectorAmbientRenderPlanHash"] = plan.PlanHash;
        values["SceneDirectorAmbientSharedIdentityHash"] = plan.SharedPlanIdentityHash;
        values["SceneDirectorAmbientPreviewPlanHash"] = plan.PreviewPlanHash;
        values["SceneDirectorAmbientFinalPlanHash"] = plan.FinalPlanHash;
        values["SceneDirectorAmbientPreviewFinalContractHash"] = contract.ContractHash;
        values["SceneDirectorAmbientTrackHash"] = plan.TrackHash;
        values["SceneDirectorAmbientSegmentPlanHash"] = plan.SegmentPlanHash;
        values["SceneDirectorAmbientEventSetHash"] = plan.EventSetHash;
        values["SceneDirectorAmbientLayerSetHash"] = plan.LayerSetHash;
        values["SceneDirectorAmbientSegmentHash"] = segmentHash;
        values["SceneDirectorAmbientLayerPayloadHash"] = payloadHash;
        values["SceneDirectorPreviewFinalSharedPlan"] = "true";
        values["SceneDirectorPreviewFinalPlanIdentity"] = "SharedAmbientTruth";
        values["SceneDirectorAmbientPlaybackPolicy"] = "StrictBaked";
        if (baked != null)
        {
            values["SceneDirectorAmbientBakedOutputPath"] = baked.PlaybackSourcePath;
            values["SceneDirectorAmbientBakedPlaylistItemHash"] = baked.SegmentHash;
            values["SceneDirectorAmbientBakedProofSummaryPath"] = baked.ProofSummaryPath;
            values["SceneDirectorAmbientSegmentStartSeconds"] = baked.TimelineStartSeconds.ToString("0.000", CultureInfo.InvariantCulture);
            values["SceneDirectorAmbientSegmentEndSeconds"] = baked.TimelineEndSeconds.ToString("0.000", CultureInfo.InvariantCulture);
            values["SceneDirectorAmbientSegmentUsesBakedOutput"] = baked.UsesBakedOutput ? "true" : "false";
        }
    }

    /// <summary>
    /// Appends rather than replaces. An empty PlanSummary becomes just the new summary; otherwise
    /// "; " joins the two. The diagnostic summary gets the Mode suffix only when it starts empty,
    /// and later entries are joined with " | ".
    /// </summary>
    private static void AppendSummary(VideoStoryEffectPlan plan, bool renderPlan, SceneDirectorAmbientRenderPlan sharedPlan, SceneDirectorAmbientPreviewFinalPlanContract contract, SceneDirectorAmbientPreviewFinalParityReport report)
    {
        var summary = $"AmbientSharedPlan={(report.Passed ? "PASS" : "FAIL")}; AmbientItems={sharedPlan.Items.Count}; AmbientIdentity={sharedPlan.SharedPlanIdentityHash}; AmbientContract={contract.ContractHash}";
        plan.PlanSummary = string.IsNullOrWhiteSpace(plan.PlanSummary) ? summary : plan.PlanSummary + "; " + summary;
        plan.DiagnosticLogSummary = string.IsNullOrWhiteSpace(plan.DiagnosticLogSummary) ? "AmbientPreviewFinal=" + summary + "; Mode=" + (renderPlan ? "RENDER" : "PREVIEW") : plan.DiagnosticLogSummary + " | AmbientPreviewFinal=" + summary;
    }


    /// <summary>
    /// Returns null when the resolved path is blank, the file is missing, or reading or parsing
    /// throws. JSON property names are matched without regard to case.
    /// </summary>
    private static SceneDirectorAmbientSegmentPlaylist? TryReadStrictBakedPlaylist(string basePreviewPath)
    {
        var playlistPath = SceneDirectorAmbientSegmentBakeArtifacts.ResolvePlaylistPath(basePreviewPath);
        if (string.IsNullOrWhiteSpace(playlistPath) || !File.Exists(playlistPath)) return null;
        try { return JsonSerializer.Deserialize<SceneDirectorAmbientSegmentPlaylist>(File.ReadAllText(playlistPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
        catch { return null; }
    }

    /// <summary>
    /// An item matches by event id, by the stored segment hash, or by segment.Id in either "N" or
    /// hyphenated "D" form. Only items that use baked output and have an existing playback file
    /// remain. The item whose start time is closest to the segment's start wins: with a segment
    /// start of 10.0, an item at 9.8 beats one at 12.0.
    /// </summary>
    private static SceneDirectorAmbientSegmentPlaylistItem? ResolveBakedPlaylistItem(SceneDirectorAmbientSegmentPlaylist? playlist, VideoStoryEffectSegment segment, Guid eventId)
    {
        if (playlist?.Items == null || segment == null) return null;
        return playlist.Items.Where(x => (eventId != Guid.Empty && x.EventId == eventId) || x.SegmentHash == ReadText(segment.StringMetadata, "SceneDirectorAmbientSegmentHash") || x.EventId.ToString("N").Equals(segment.Id ?? string.Empty, StringComparison.OrdinalIgnoreCase) || x.EventId.ToString("D").Equals(segment.Id ?? string.Empty, StringComparison.OrdinalIgnoreCase)).Where(x => x.UsesBakedOutput && !string.IsNullOrWhiteSpace(x.PlaybackSourcePath) && File.Exists(x.PlaybackSourcePath)).OrderBy(x => Math.Abs(x.TimelineStartSeconds - segment.StartSeconds)).FirstOrDefault();
    }

    /// <summary>
    /// A missing map, a missing key or a null value all read as an empty string.
    /// </summary>
    private static string ReadText(Dictionary<string, string>? map, string key)
        => map != null && map.TryGetValue(key, out var value) ? value ?? string.Empty : string.Empty;

    /// <summary>
    /// Prefers the plan duration, then the story timeline duration, each only when above 0.05
    /// seconds. Otherwise the latest end of any ambient segment or event is used. For example, plan
    /// 0, story 0, segment end 8.0 and event end 9.5 give 9.5.
    /// </summary>
    private static double ResolveDuration(VideoStoryCardData story, VideoStoryEffectPlan plan, IReadOnlyList<(SceneDirectorEventBase Event, VideoStoryEffectSegment? Segment)> pairs)
    {
        if (plan.TotalDurationSeconds > .05) return plan.TotalDurationSeconds;
        double fromStory = story.GetTotalTimelineDurationSeconds();
        return fromStory > .05 ? fromStory : pairs.Max(x => Math.Max(x.Segment!.EndSeconds, x.Event.EndTimeSeconds));
    }

    /// <summary>
    /// Computes an FNV-1a style 64-bit hash over upper-cased characters, so "ab" and "AB" give the
    /// same value. Blank input gives 0. Reducing modulo 2^53−1 keeps the result an integer that a
    /// double holds exactly.
    /// </summary>
    private static double StableDouble(string hash)
    {
        if (string.IsNullOrWhiteSpace(hash)) return 0;
        unchecked { ulong h = 14695981039346656037UL; foreach (char c in hash) { h ^= char.ToUpperInvariant(c); h *= 1099511628211UL; } return h % 9007199254740991UL; }
    }

    /// <summary>
    /// Logger tagged with this class name as its Component property. Inside this class the name
    /// hides Serilog's static Log.
    /// </summary>
    private static readonly ILogger Log = Serilog.Log.ForContext("Component", nameof(SceneDirectorAmbientPreviewFinalPlanOverlayBridge));
}
