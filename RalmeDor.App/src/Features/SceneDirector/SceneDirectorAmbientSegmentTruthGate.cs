/*
 * Checks that a segment plan, render plan, bake manifest and playlist agree before ambient
 * playback runs in strict baked mode. Null inputs are replaced with defaults, then each rule adds
 * a failure message. Counts must match across plan, manifest and playlist, and the manifest and
 * playlist must carry the same plan hashes. Each request needs paths, version hashes, a usable
 * duration and a source offset equal to its start, and every segment needs a materialized input
 * and a baked output. The report passes only with no failures; warnings never block it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace RalmeDor.App.Features.SceneDirector;
/// <summary>
/// Failures and Warnings are de-duplicated ignoring case. StrictBakedReady combines the manifest's
/// own flag with the playlist's all-baked flag.
/// </summary>
public sealed class SceneDirectorAmbientSegmentTruthGateReport
{
    public bool Passed { get; init; }
    public int RequestCount { get; init; }
    public int PlaylistItemCount { get; init; }
    public int MaterializedInputReadyCount { get; init; }
    public int ReadyOutputCount { get; init; }
    public bool StrictBakedReady { get; init; }
    public string ManifestHash { get; init; } = string.Empty;
    public string PlaylistHash { get; init; } = string.Empty;
    public IReadOnlyList<string> Failures { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}
internal static class SceneDirectorAmbientSegmentTruthGate
{
    public static SceneDirectorAmbientSegmentTruthGateReport Evaluate(
        SceneDirectorAtmosphereSegmentPlan? segmentPlan,
        SceneDirectorAmbientRenderPlan? renderPlan,
        SceneDirectorAmbientSegmentBakeManifest? manifest,
        SceneDirectorAmbientSegmentPlaylist? playlist)
    {
        segmentPlan ??= new SceneDirectorAtmosphereSegmentPlan();
        renderPlan ??= new SceneDirectorAmbientRenderPlan();
        manifest ??= new SceneDirectorAmbientSegmentBakeManifest();
        playlist ??= new SceneDirectorAmbientSegmentPlaylist();
        var failures = new List<string>();
        var warnings = new List<string>();
        if (segmentPlan.Segments.Count != manifest.RequestCount)
            failures.Add("Segment/request count mismatch");
        if (manifest.RequestCount != playlist.ItemCount)
            failures.Add("Request/playlist count mismatch");
        // Plan hashes are compared ignoring case, both between the plans and the manifest and
        // between the manifest and the playlist.
        if (!string.Equals(segmentPlan.PlanHash, manifest.SegmentPlanHash, StringComparison.OrdinalIgnoreCase))
            failures.Add("Manifest does not reference the segment plan hash");
        if (!string.Equals(renderPlan.PlanHash, manifest.RenderPlanHash, StringComparison.OrdinalIgnoreCase))
            failures.Add("Manifest does not reference the render plan hash");
        if (!string.Equals(manifest.SegmentPlanHash, playlist.SegmentPlanHash, StringComparison.OrdinalIgnoreCase))
            failures.Add("Playlist does not reference the same segment plan hash");
        if (!string.Equals(manifest.RenderPlanHash, playlist.RenderPlanHash, StringComparison.OrdinalIgnoreCase))
            failures.Add("Playlist does not reference the same render plan hash");
        // This manifest-level flag and the per-request drift check below both fail when offsets
        // stray, giving one summary failure plus one failure naming each request.
        if (!manifest.AllRequestsHaveSegmentStartAsSourceOffset)
            failures.Add("At least one ambient bake request does not use segment start as SourceOffset");
        foreach (var request in manifest.Requests)
        {
            if (string.IsNullOrWhiteSpace(request.MaterializedInputPath))
                failures.Add("Bake request missing materialized input path: " + request.RequestId);
            if (string.IsNullOrWhiteSpace(request.ExpectedOutputPath))
                failures.Add("Bake request missing expected ambient output path: " + request.RequestId);
            if (string.IsNullOrWhiteSpace(request.ShaderVersionHash))
                failures.Add("Bake request missing shader version hash: " + request.RequestId);
            if (string.IsNullOrWhiteSpace(request.MaterialVersionHash))
                failures.Add("Bake request missing material version hash: " + request.RequestId);
            if (string.IsNullOrWhiteSpace(request.MapVersionHash))
                failures.Add("Bake request missing map version hash: " + request.RequestId);
            // Duration must exceed 0.01 s, so a request of exactly 0.01 s fails here even though
            // the renderer clamps short slides to that value.
            if (request.DurationSeconds <= 0.01)
                failures.Add("Bake request has invalid duration: " + request.RequestId);
            // Tolerance is half a millisecond: a start of 12.0000 s with an offset of 12.0004 s
            // passes, while 12.0006 s fails.
            if (Math.Abs(request.SourceOffsetSeconds - request.SegmentStartSeconds) > 0.0005)
                failures.Add("Bake request SourceOffset drift: " + request.RequestId);
        }
        if (renderPlan.HasAtmosphere && manifest.RequestCount == 0)
            failures.Add("Render plan has atmosphere but no bake requests.");
        // These two rules apply only when requests exist, so an empty manifest does not fail them;
        // the atmosphere rule above covers that case.
        if (manifest.RequestCount > 0 && manifest.MaterializedInputReadyCount != manifest.RequestCount)
            failures.Add("StrictBaked blocked: not every clean-base segment input is materialized.");
        if (manifest.RequestCount > 0 && manifest.ReadyOutputCount != manifest.RequestCount)
            failures.Add("StrictBaked blocked: not every ambient segment has a baked GPU output.");
        // Together with the empty-source check below, this ties the gate to the playlist builder,
        // which leaves PlaybackSourcePath empty whenever the baked file was missing at build time.
        if (playlist.ItemCount > 0 && !playlist.AllItemsUseBakedOutput)
            failures.Add("StrictBaked blocked: playlist contains non-baked fallback items.");
        if (playlist.Items.Any(x => string.IsNullOrWhiteSpace(x.PlaybackSourcePath)))
            failures.Add("StrictBaked blocked: playlist item missing baked playback source.");
        // The idle state is only a warning and does not change Passed.
        if (manifest.RequestCount == 0 && !renderPlan.HasAtmosphere)
            warnings.Add("No atmosphere ranges found; ambient segment baking is idle.");
        // Distinct keeps one copy of a repeated message, for example when two requests share a
        // RequestId and are both missing a path.
        return new SceneDirectorAmbientSegmentTruthGateReport
        {
            Passed = failures.Count == 0,
            ManifestHash = manifest.ManifestHash,
            PlaylistHash = playlist.PlaylistHash,
            RequestCount = manifest.RequestCount,
            PlaylistItemCount = playlist.ItemCount,
            MaterializedInputReadyCount = manifest.MaterializedInputReadyCount,
            ReadyOutputCount = manifest.ReadyOutputCount,
            StrictBakedReady = manifest.StrictBakedReady && playlist.AllItemsUseBakedOutput,
            Failures = failures.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            Warnings = warnings.Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
        };
    }
}
