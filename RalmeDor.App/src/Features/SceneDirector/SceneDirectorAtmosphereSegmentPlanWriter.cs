/*
 * Saves a segment plan as indented JSON beside the base preview, then rebuilds an atmosphere track
 * from the plan's ranges, builds and writes the ambient render plan, optionally bakes segments,
 * runs a smoke check and logs both outcomes. Nothing is written unless one of two runtime flags is
 * on, and every early exit returns an empty string; otherwise the plan file's path is returned.
 * The order matters: the render plan is built from the rebuilt track, and both the bake and the
 * smoke check consume that render plan.
 */
using System.IO;
using System.Text.Json;
using RalmeDor.Core.RenderEngineV2.Gpu;

namespace RalmeDor.App.Features.SceneDirector;

internal static class SceneDirectorAtmosphereSegmentPlanWriter
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static string Write(Guid cardId, string basePreviewPath, SceneDirectorAtmosphereSegmentPlan plan)
    {
        // Work goes ahead when either flag is set; with both off nothing is written and callers
        // get an empty path.
        if (!SceneDirectorAmbientRuntimeFlags.ShouldWriteRoadbookPlanArtifacts &&
            !SceneDirectorAmbientRuntimeFlags.EnableAmbientSegmentBakeRuntime)
        {
            return string.Empty;
        }

        if (string.IsNullOrWhiteSpace(basePreviewPath))
        {
            return string.Empty;
        }

        var directory = Path.GetDirectoryName(basePreviewPath);
        // A bare file name has no directory part, so nothing is written in that case.
        if (string.IsNullOrWhiteSpace(directory))
        {
            return string.Empty;
        }

        Directory.CreateDirectory(directory);
        // For a preview at clips/card.mp4 the plan lands at clips/card.atmosphere.segments.json,
        // replacing any earlier file there.
        var planPath = Path.Combine(directory, Path.GetFileNameWithoutExtension(basePreviewPath) + ".atmosphere.segments.json");
        File.WriteAllText(planPath, JsonSerializer.Serialize(plan, JsonOptions));

        // The track comes from the plan's own ranges, so SourceEventCount here equals the range
        // count and not the number of source events.
        var track = new SceneDirectorAtmosphereTrack
        {
            TrackHash = plan.TrackHash,
            TotalDurationSeconds = plan.TotalDurationSeconds,
            SourceEventCount = plan.TrackRanges.Count,
            HasUserOwnedRanges = plan.TrackRanges.Any(x => x.UserOwned),
            Ranges = plan.TrackRanges
        };
        var ambientPlan = SceneDirectorAmbientRenderPlanBuilder.Build(
            basePreviewPath,
            track,
            plan,
            "SharedPreviewFinalTruth");
        var ambientPlanPath = SceneDirectorAmbientRenderPlanWriter.Write(cardId, basePreviewPath, ambientPlan);
        var bakeManifestPath = string.Empty;
        var playlistPath = string.Empty;
        // With baking off, a report marked passed whose only warning is the disabled reason is
        // used, and both output paths stay empty, so the log shows blank file names.
        var bakeTruthReport = SceneDirectorAmbientRuntimeFlags.EnableAmbientSegmentBakeRuntime
            ? SceneDirectorAmbientSegmentBakeWriter.Write(cardId, basePreviewPath, plan, ambientPlan, out bakeManifestPath, out playlistPath)
            : new SceneDirectorAmbientSegmentTruthGateReport
            {
                Passed = true,
                Warnings = [SceneDirectorAmbientRuntimeFlags.DisabledReason]
            };
        // The smoke result is only logged; a failing check does not stop the method from returning
        // the plan path.
        var smokeReport = SceneDirectorAmbientTruthSmokeTest.Evaluate(track, plan, ambientPlan);

        Serilog.Log.Information(
            "[SD_ATMOSPHERE_SEGMENT_PLAN_WRITTEN] Card={CardId} Path={Path} PlanHash={PlanHash} TrackHash={TrackHash} Segments={Segments} Duration={Duration:F3}s SourceOffsetRule=SegmentStart Quality={QualityTier} AmbientRenderPlan={AmbientRenderPlan} BakeManifest={BakeManifest} Playlist={Playlist} BakeTruthPassed={BakeTruthPassed}",
            cardId,
            planPath,
            plan.PlanHash,
            plan.TrackHash,
            plan?.Segments?.Count ?? 0,
            plan?.TotalDurationSeconds ?? 0,
            ambientPlan.QualityTier,
            Path.GetFileName(ambientPlanPath),
            Path.GetFileName(bakeManifestPath),
            Path.GetFileName(playlistPath),
            bakeTruthReport.Passed);
        Serilog.Log.Information(
            "[SD_AMBIENT_TRUTH_SMOKE] Card={CardId} Stage=SegmentPlanWriter Passed={Passed} PlanHash={PlanHash} TrackHash={TrackHash} SegmentPlanHash={SegmentPlanHash} TrackRanges={Ranges} Segments={Segments} Items={Items} Failures={Failures} Warnings={Warnings}",
            cardId,
            smokeReport.Passed,
            smokeReport.RenderPlanHash,
            smokeReport.TrackHash,
            smokeReport.SegmentPlanHash,
            smokeReport.TrackRangeCount,
            smokeReport.SegmentCount,
            smokeReport.RenderPlanItemCount,
            string.Join(",", smokeReport.Failures),
            string.Join(",", smokeReport.Warnings));
        return planPath;
    }
}
