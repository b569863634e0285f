/*
 * Plans, materializes and bakes the ambient segments for a base preview, then writes the manifest,
 * playlist, materialize result and bake result as JSON next to it and returns the truth-gate
 * report. Write holds a lock per base path, and inside it WriteCore runs in a fixed order: plan,
 * materialize, bake, re-plan, build the playlist, evaluate the gate, then write and log.
 */
using System;
using System.IO;
using System.Text.Json;
using RalmeDor.Core.RenderEngineV2.Gpu;

namespace RalmeDor.App.Features.SceneDirector;

internal static class SceneDirectorAmbientSegmentBakeWriter
{
    /// <summary>
    /// Indented JSON keeps the four artifact files readable on disk.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Both out paths stay empty whenever no files are written, so callers should check them before
    /// reading.
    /// </summary>
    public static SceneDirectorAmbientSegmentTruthGateReport Write(
        Guid cardId,
        string? basePreviewPath,
        SceneDirectorAtmosphereSegmentPlan segmentPlan,
        SceneDirectorAmbientRenderPlan renderPlan,
        out string manifestPath,
        out string playlistPath)
    {
        // All calls for the same base preview path lock the same sync root, so they run one at a
        // time and their artifact files do not interleave.
        lock (SceneDirectorAmbientBakeFileIo.GetSyncRootForBasePath(basePreviewPath))
            return WriteCore(cardId, basePreviewPath, segmentPlan, renderPlan, out manifestPath, out playlistPath);
    }

    private static SceneDirectorAmbientSegmentTruthGateReport WriteCore(
        Guid cardId,
        string? basePreviewPath,
        SceneDirectorAtmosphereSegmentPlan segmentPlan,
        SceneDirectorAmbientRenderPlan renderPlan,
        out string manifestPath,
        out string playlistPath)
    {
        // The out paths are cleared first so that every early return leaves them empty.
        manifestPath = string.Empty;
        playlistPath = string.Empty;

        // When baking is off or artifacts are not to be written, a passing report carrying the
        // disabled reason is returned and nothing touches disk.
        if (!SceneDirectorAmbientRuntimeFlags.EnableAmbientSegmentBakeRuntime ||
            !SceneDirectorAmbientRuntimeFlags.ShouldWriteBakeArtifacts)
        {
            return new SceneDirectorAmbientSegmentTruthGateReport
            {
                Passed = true,
                Warnings = new[] { SceneDirectorAmbientRuntimeFlags.DisabledReason }
            };
        }

        // Without a base path, or without a folder for it, the gate is evaluated with no manifest
        // or playlist and nothing is written.
        if (string.IsNullOrWhiteSpace(basePreviewPath))
            return SceneDirectorAmbientSegmentTruthGate.Evaluate(segmentPlan, renderPlan, null, null);

        string? folder = Path.GetDirectoryName(basePreviewPath);
        if (string.IsNullOrWhiteSpace(folder))
            return SceneDirectorAmbientSegmentTruthGate.Evaluate(segmentPlan, renderPlan, null, null);
        // The preview folder must exist before any artifact path under it is written.
        Directory.CreateDirectory(folder);

        manifestPath = SceneDirectorAmbientSegmentBakeArtifacts.ResolveManifestPath(basePreviewPath);
        playlistPath = SceneDirectorAmbientSegmentBakeArtifacts.ResolvePlaylistPath(basePreviewPath);
        string materializePath = SceneDirectorAmbientSegmentBakeArtifacts.ResolveMaterializePath(basePreviewPath);
        string resultPath = SceneDirectorAmbientSegmentBakeArtifacts.ResolveBakeResultPath(basePreviewPath);

        // This first plan supplies the cache root, the materialized-input root and the requests to
        // materialize. Both roots are created before the materializer writes into them.
        var pre = SceneDirectorAmbientSegmentBakePlanner.Build(segmentPlan, renderPlan);
        if (!string.IsNullOrWhiteSpace(pre.CacheRoot)) Directory.CreateDirectory(pre.CacheRoot);
        if (!string.IsNullOrWhiteSpace(pre.MaterializedInputRoot)) Directory.CreateDirectory(pre.MaterializedInputRoot);

        var materialization = SceneDirectorAmbientSegmentMaterializer.MaterializeCleanBaseInputs(pre);
        // The planner is called again after materializing, so the bake sees inputs that now exist.
        // It is rebuilt once more after the bake, so the written manifest and its ready counts
        // reflect the outputs just produced.
        var result = SceneDirectorAmbientSegmentBakeService.Bake(SceneDirectorAmbientSegmentBakePlanner.Build(segmentPlan, renderPlan));
        var manifest = SceneDirectorAmbientSegmentBakePlanner.Build(segmentPlan, renderPlan);
        var playlist = SceneDirectorAmbientSegmentPlaylistBuilder.Build(manifest);
        var gate = SceneDirectorAmbientSegmentTruthGate.Evaluate(segmentPlan, renderPlan, manifest, playlist);

        // The manifest and playlist are written before the two result files.
        SceneDirectorAmbientBakeFileIo.WriteJsonAtomicWithRetry(manifestPath, manifest, JsonOptions, "Manifest");
        SceneDirectorAmbientBakeFileIo.WriteJsonAtomicWithRetry(playlistPath, playlist, JsonOptions, "Playlist");
        // ManifestHashAfter is stamped just before each result is written, so both files record
        // the manifest hash after the bake.
        materialization.ManifestHashAfter = manifest.ManifestHash;
        result.ManifestHashAfter = manifest.ManifestHash;
        SceneDirectorAmbientBakeFileIo.WriteJsonAtomicWithRetry(materializePath, materialization, JsonOptions, "MaterializeResult");
        SceneDirectorAmbientBakeFileIo.WriteJsonAtomicWithRetry(resultPath, result, JsonOptions, "BakeResult");

        // AllInputsReady in this log comes from the rebuilt manifest, not from the materialize
        // result.
        Serilog.Log.Information(
            "[SD_AMBIENT_SEGMENT_MATERIALIZER] Card={CardId} Path={Path} FfmpegAvailable={FfmpegAvailable} Requests={Requests} Created={Created} Reused={Reused} Failed={Failed} AllInputsReady={AllInputsReady} ResultHash={ResultHash} Warnings={Warnings} Failures={Failures}",
            cardId, materializePath, materialization.FfmpegAvailable, materialization.RequestCount,
            materialization.CreatedCount, materialization.ReusedCount, materialization.FailedCount,
            manifest.AllMaterializedInputsReady,
            materialization.ResultHash,
            string.Join(",", materialization.Warnings),
            string.Join(",", materialization.Failures));

        Serilog.Log.Information(
            "[SD_AMBIENT_SEGMENT_BAKE_MANIFEST_WRITTEN] Card={CardId} Path={Path} ManifestHash={ManifestHash} SegmentPlanHash={SegmentPlanHash} RenderPlanHash={RenderPlanHash} Requests={Requests} MaterializedInputs={MaterializedInputs} ReadyOutputs={ReadyOutputs} CacheRoot={CacheRoot} MaterializedInputRoot={MaterializedInputRoot} PayloadSet={PayloadSet}",
            cardId, manifestPath, manifest.ManifestHash, manifest.SegmentPlanHash, manifest.RenderPlanHash,
            manifest.RequestCount, manifest.MaterializedInputReadyCount, manifest.ReadyOutputCount,
            manifest.CacheRoot, manifest.MaterializedInputRoot, manifest.AmbientLayerPayloadSetHash);

        Serilog.Log.Information(
            "[SD_AMBIENT_SEGMENT_BAKE_RESULT_WRITTEN] Card={CardId} Path={Path} ResultHash={ResultHash} Requests={Requests} Created={Created} Reused={Reused} Failed={Failed} AllBaked={AllBaked} Failures={Failures}",
            cardId, resultPath, result.ResultHash, result.RequestCount, result.CreatedCount, result.ReusedCount,
            result.FailedCount, result.AllBakedOutputsReady, string.Join(",", result.Failures));

        Serilog.Log.Information(
            "[SD_AMBIENT_SEGMENT_PLAYLIST_WRITTEN] Card={CardId} Path={Path} PlaylistHash={PlaylistHash} Items={Items} MaterializedInputs={MaterializedInputs} BakedOutputs={BakedOutputs} SourceOffsetRule=SegmentStart",
            cardId, playlistPath, playlist.PlaylistHash, playlist.ItemCount,
            playlist.MaterializedInputCount, playlist.BakedOutputCount);

        // This log repeats the fields of the returned gate report.
        Serilog.Log.Information(
            "[SD_AMBIENT_SEGMENT_TRUTH_GATE] Card={CardId} Passed={Passed} StrictBaked={StrictBaked} ManifestHash={ManifestHash} PlaylistHash={PlaylistHash} Requests={Requests} PlaylistItems={PlaylistItems} MaterializedInputs={MaterializedInputs} ReadyOutputs={ReadyOutputs} Failures={Failures} Warnings={Warnings}",
            cardId, gate.Passed, gate.StrictBakedReady, gate.ManifestHash, gate.PlaylistHash,
            gate.RequestCount, gate.PlaylistItemCount, gate.MaterializedInputReadyCount,
            gate.ReadyOutputCount, string.Join(",", gate.Failures), string.Join(",", gate.Warnings));

        // The gate is returned only after every file is written and logged; a failing gate does
        // not stop any of the writes.
        return gate;
    }
}
