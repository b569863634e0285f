namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// Quick consistency check of one ambient plan chain: the track, its segment plan and the render
/// plan must describe the same ranges and reference each other's hashes.
/// </summary>
internal static class SceneDirectorAmbientTruthSmokeTest
{
    public static SceneDirectorAmbientTruthSmokeReport Evaluate(
        SceneDirectorAtmosphereTrack? track,
        SceneDirectorAtmosphereSegmentPlan? segmentPlan,
        SceneDirectorAmbientRenderPlan? renderPlan)
    {
        // Null inputs are compared as empty plans instead of throwing.
        track ??= new SceneDirectorAtmosphereTrack();
        segmentPlan ??= new SceneDirectorAtmosphereSegmentPlan();
        renderPlan ??= new SceneDirectorAmbientRenderPlan();
        var failures = new List<string>();
        var warnings = new List<string>();

        if (track.Ranges.Count != segmentPlan.Segments.Count)
            failures.Add("TrackRangeSegmentCountMismatch");
        if (segmentPlan.Segments.Count != renderPlan.Items.Count)
            failures.Add("SegmentRenderItemCountMismatch");
        // Hashes are compared ignoring case.
        if (!string.Equals(track.TrackHash, segmentPlan.TrackHash, StringComparison.OrdinalIgnoreCase))
            failures.Add("SegmentPlanTrackHashMismatch");
        if (!string.Equals(track.TrackHash, renderPlan.TrackHash, StringComparison.OrdinalIgnoreCase))
            failures.Add("RenderPlanTrackHashMismatch");
        if (!string.Equals(segmentPlan.PlanHash, renderPlan.SegmentPlanHash, StringComparison.OrdinalIgnoreCase))
            failures.Add("RenderPlanSegmentPlanHashMismatch");
        // Every segment must be read from the source at its own timeline start, within half a
        // millisecond.
        if (segmentPlan.Segments.Any(x => Math.Abs(x.SourceOffsetSeconds - x.StartSeconds) > 0.0005))
            failures.Add("SourceOffsetNotSegmentStart");
        // An empty track and a missing clean base are warnings only; they never make the check
        // fail.
        if (track.Ranges.Count == 0)
            warnings.Add("NoAmbientRanges");
        if (string.IsNullOrWhiteSpace(segmentPlan.CleanBasePreviewPath))
            warnings.Add("CleanBasePreviewMissing");

        // The check passes exactly when no failure was recorded.
        return new SceneDirectorAmbientTruthSmokeReport(
            failures.Count == 0,
            failures,
            warnings,
            track.Ranges.Count,
            segmentPlan.Segments.Count,
            renderPlan.Items.Count,
            renderPlan.PlanHash,
            track.TrackHash,
            segmentPlan.PlanHash);
    }
}
