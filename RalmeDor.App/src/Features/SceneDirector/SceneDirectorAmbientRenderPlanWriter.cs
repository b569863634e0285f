/*
 * Writes a render plan as indented JSON beside the base preview file, with the preview's file name
 * stem plus ".ambient.renderplan.json", then writes the preview/final contract through
 * SceneDirectorAmbientPreviewFinalPlanContractWriter and logs both results. The plan's JSON file
 * path is returned, or an empty string when the runtime flag is off, the base path is blank, or no
 * directory can be taken from it.
 */
using System.IO;
using System.Text.Json;
using RalmeDor.Core.RenderEngineV2.Gpu;
using Serilog;

namespace RalmeDor.App.Features.SceneDirector;

internal static class SceneDirectorAmbientRenderPlanWriter
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static string Write(Guid cardId, string? basePreviewPath, SceneDirectorAmbientRenderPlan plan)
    {
        if (!SceneDirectorAmbientRuntimeFlags.ShouldWriteRoadbookPlanArtifacts)
        {
            return string.Empty;
        }

        if (string.IsNullOrWhiteSpace(basePreviewPath))
        {
            return string.Empty;
        }

        // A bare file name such as "clip.mp4" has an empty directory, so nothing is written for
        // it.
        var directory = Path.GetDirectoryName(basePreviewPath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            return string.Empty;
        }

        Directory.CreateDirectory(directory);
        // For example "C:\out\clip.mp4" becomes "C:\out\clip.ambient.renderplan.json"; an existing
        // file there is overwritten.
        var path = Path.Combine(
            directory,
            Path.GetFileNameWithoutExtension(basePreviewPath) + ".ambient.renderplan.json");
        File.WriteAllText(path, JsonSerializer.Serialize(plan, JsonOptions));
        // Runs only after the plan file is written; it reports the contract file path through the
        // out parameter, and its Passed flag is logged below.
        var parity = SceneDirectorAmbientPreviewFinalPlanContractWriter.Write(
            cardId,
            basePreviewPath,
            plan,
            out var contractPath);
        Log.Information(
            "[SD_AMBIENT_RENDER_PLAN_WRITTEN] Card={CardId} Path={Path} PlanHash={PlanHash} SharedIdentity={SharedIdentity} PreviewPlan={PreviewPlan} FinalPlan={FinalPlan} ContractHash={ContractHash} TrackHash={TrackHash} SegmentPlanHash={SegmentPlanHash} Items={Items} Quality={QualityTier} Contract={ContractPath} ParityPassed={ParityPassed}",
            cardId,
            path,
            plan.PlanHash,
            plan.SharedPlanIdentityHash,
            plan.PreviewPlanHash,
            plan.FinalPlanHash,
            plan.PreviewFinalContractHash,
            plan.TrackHash,
            plan.SegmentPlanHash,
            plan.Items.Count,
            plan.QualityTier,
            Path.GetFileName(contractPath),
            parity.Passed);
        Log.Information(
            "[SD_AMBIENT_PREVIEW_FINAL_PLAN_SEEDED] Card={CardId} PlanHash={PlanHash} SharedIdentity={SharedIdentity} PreviewPlan={PreviewPlan} FinalPlan={FinalPlan} Role={Role} SourceOffsetRule=SegmentStart Owner=SceneDirector RenderRole=Executor",
            cardId,
            plan.PlanHash,
            plan.SharedPlanIdentityHash,
            plan.PreviewPlanHash,
            plan.FinalPlanHash,
            plan.PlanRole);
        return path;
    }
}
