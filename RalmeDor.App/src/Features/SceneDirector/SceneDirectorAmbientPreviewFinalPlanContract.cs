/*
 * Builds a serializable preview/final contract from an ambient render plan, checks it for parity,
 * and can write it as JSON beside the preview file. Write drives the flow. The builder copies the
 * plan's hashes plus a sorted copy of its items and computes a contract hash over them. The parity
 * verifier then compares plan and contract. Runtime flags decide whether the JSON file is written
 * and whether the result is logged. The parity report is returned in every case, even when nothing
 * is written.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Serilog;
using RalmeDor.Core.RenderEngineV2.Gpu;

namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// Compact, serializable contract shared by preview and final ambient rendering.
/// </summary>
public sealed class SceneDirectorAmbientPreviewFinalPlanContract
{
    public const string ContractVersion = "sd-ambient-preview-final-contract-v1";

    public string SchemaVersion { get; init; } = ContractVersion;

    public string ContractHash { get; init; } = string.Empty;

    public string RenderPlanHash { get; init; } = string.Empty;

    public string SharedPlanIdentityHash { get; init; } = string.Empty;

    public string PreviewPlanHash { get; init; } = string.Empty;

    public string FinalPlanHash { get; init; } = string.Empty;

    public string TrackHash { get; init; } = string.Empty;

    public string SegmentPlanHash { get; init; } = string.Empty;

    public string EventSetHash { get; init; } = string.Empty;

    public string LayerSetHash { get; init; } = string.Empty;

    public string CleanBaseAssetId { get; init; } = string.Empty;

    public string QualityTier { get; init; } = "SharedPreviewFinalTruth";

    public bool PreviewFinalMatchRequired { get; init; } = true;

    /// <summary>
    /// The builder never sets this or FinalMustKeepIdentity, so both stay true in built contracts.
    /// </summary>
    public bool FastPreviewMayReduceFidelity { get; init; } = true;

    public bool FinalMustKeepIdentity { get; init; } = true;

    public int EventCount { get; init; }

    public int SegmentCount { get; init; }

    public int ItemCount { get; init; }

    public IReadOnlyList<SceneDirectorAmbientPreviewFinalPlanItem> Items { get; init; }
        = Array.Empty<SceneDirectorAmbientPreviewFinalPlanItem>();
}

/// <summary>
/// Snapshot of a render plan item that carries only its timing, caching, target, parameter and
/// output fields. The payload, bake state and timing source are left out.
/// </summary>
public sealed class SceneDirectorAmbientPreviewFinalPlanItem
{
    public Guid EventId { get; init; }

    public string EffectId { get; init; } = string.Empty;

    public string SegmentHash { get; init; } = string.Empty;

    public string CacheKey { get; init; } = string.Empty;

    public double StartSeconds { get; init; }

    public double EndSeconds { get; init; }

    public double SourceOffsetSeconds { get; init; }

    public string TargetHash { get; init; } = string.Empty;

    public string ParamHash { get; init; } = string.Empty;

    public string ExpectedOutputPath { get; init; } = string.Empty;

    public bool UserOwned { get; init; }
}

internal static class SceneDirectorAmbientPreviewFinalPlanContractBuilder
{
    public static SceneDirectorAmbientPreviewFinalPlanContract Build(
        SceneDirectorAmbientRenderPlan renderPlan)
    {
        renderPlan ??= new SceneDirectorAmbientRenderPlan();

        // Items are ordered by start time and then by event id, so neither the contract nor its
        // hash depends on the order the plan lists them in. Items with equal keys keep their plan
        // order.
        var items = renderPlan.Items
            .OrderBy(x => x.StartSeconds)
            .ThenBy(x => x.EventId)
            .Select(x => new SceneDirectorAmbientPreviewFinalPlanItem
            {
                EventId = x.EventId,
                EffectId = x.EffectId,
                SegmentHash = x.SegmentHash,
                CacheKey = x.CacheKey,
                StartSeconds = x.StartSeconds,
                EndSeconds = x.EndSeconds,
                SourceOffsetSeconds = x.SourceOffsetSeconds,
                TargetHash = x.TargetHash,
                ParamHash = x.ParamHash,
                ExpectedOutputPath = x.ExpectedOutputPath,
                UserOwned = x.UserOwned
            })
            .ToList();

        var contractHash = BuildContractHash(renderPlan, items);

        // ItemCount comes from the copied list, so it equals the plan's item count. EventCount is
        // the number of event ids, not the number of items.
        return new SceneDirectorAmbientPreviewFinalPlanContract
        {
            ContractHash = contractHash,
            RenderPlanHash = renderPlan.PlanHash,
            SharedPlanIdentityHash = renderPlan.SharedPlanIdentityHash,
            PreviewPlanHash = renderPlan.PreviewPlanHash,
            FinalPlanHash = renderPlan.FinalPlanHash,
            TrackHash = renderPlan.TrackHash,
            SegmentPlanHash = renderPlan.SegmentPlanHash,
            EventSetHash = renderPlan.EventSetHash,
            LayerSetHash = renderPlan.LayerSetHash,
            CleanBaseAssetId = renderPlan.CleanBaseAssetId,
            QualityTier = renderPlan.QualityTier,
            PreviewFinalMatchRequired = renderPlan.PreviewFinalMatchRequired,
            EventCount = renderPlan.EventIds.Count,
            SegmentCount = renderPlan.SegmentCount,
            ItemCount = items.Count,
            Items = items
        };
    }

    /// <summary>
    /// Hashes the contract version and ten plan-level values, then ten fields per item in sorted
    /// order. UserOwned, the counts and the match flag are not included, so changing only those
    /// leaves ContractHash the same.
    /// </summary>
    private static string BuildContractHash(
        SceneDirectorAmbientRenderPlan plan,
        IReadOnlyList<SceneDirectorAmbientPreviewFinalPlanItem> items)
    {
        var tokens = new List<object?>
        {
            SceneDirectorAmbientPreviewFinalPlanContract.ContractVersion,
            plan.PlanHash,
            plan.SharedPlanIdentityHash,
            plan.PreviewPlanHash,
            plan.FinalPlanHash,
            plan.TrackHash,
            plan.SegmentPlanHash,
            plan.EventSetHash,
            plan.LayerSetHash,
            plan.CleanBaseAssetId,
            plan.QualityTier
        };

        // Item fields are appended flat. The per-token newline separator keeps neighbouring fields
        // from merging, and doubles are rounded to six decimals by the hash normalizer.
        foreach (var item in items)
        {
            tokens.Add(item.EventId);
            tokens.Add(item.EffectId);
            tokens.Add(item.SegmentHash);
            tokens.Add(item.CacheKey);
            tokens.Add(item.StartSeconds);
            tokens.Add(item.EndSeconds);
            tokens.Add(item.SourceOffsetSeconds);
            tokens.Add(item.TargetHash);
            tokens.Add(item.ParamHash);
            tokens.Add(item.ExpectedOutputPath);
        }

        return SceneDirectorAmbientPlanHash.Build(tokens.ToArray());
    }
}

internal static class SceneDirectorAmbientPreviewFinalPlanContractWriter
{
    /// <summary>
    /// Indented output keeps the written contract file readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static SceneDirectorAmbientPreviewFinalParityReport Write(
        Guid cardId,
        string? basePreviewPath,
        SceneDirectorAmbientRenderPlan renderPlan,
        out string contractPath)
    {
        // Assigned first so that every return path leaves the out parameter empty unless a file is
        // actually written.
        contractPath = string.Empty;

        var contract = SceneDirectorAmbientPreviewFinalPlanContractBuilder.Build(renderPlan);
        // Parity is computed before any flag check, so callers get a report even when artifact
        // writing is off.
        var parity = SceneDirectorAmbientPreviewFinalParityVerifier.Evaluate(renderPlan, contract);

        if (!SceneDirectorAmbientRuntimeFlags.ShouldWriteRoadbookPlanArtifacts)
        {
            return parity;
        }

        if (!string.IsNullOrWhiteSpace(basePreviewPath))
        {
            var dir = Path.GetDirectoryName(basePreviewPath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
                // For a preview at renders/scene01.mp4, the contract goes to
                // renders/scene01.ambient.previewfinal.contract.json. An existing file at that
                // path is overwritten.
                contractPath = Path.Combine(
                    dir,
                    Path.GetFileNameWithoutExtension(basePreviewPath) + ".ambient.previewfinal.contract.json");

                File.WriteAllText(contractPath, JsonSerializer.Serialize(contract, JsonOptions));
            }
        }

        // This check sits after the artifact-writing check, so diagnostics are logged only when
        // artifact writing is enabled as well.
        if (!SceneDirectorAmbientRuntimeFlags.EnableAmbientPreviewFinalPlanDiagnostics)
        {
            return parity;
        }

        // Failures and warnings are each joined with commas into one field, and only the file name
        // of the contract is logged.
        Log.Information(
            "[SD_AMBIENT_PREVIEW_FINAL_PLAN_MATCH] Card={CardId} Passed={Passed} ContractHash={ContractHash} SharedIdentity={SharedIdentity} PreviewPlan={PreviewPlan} FinalPlan={FinalPlan} Items={Items} Path={Path} Failures={Failures} Warnings={Warnings}",
            cardId,
            parity.Passed,
            parity.ContractHash,
            parity.SharedPlanIdentityHash,
            parity.PreviewPlanHash,
            parity.FinalPlanHash,
            parity.ItemCount,
            string.IsNullOrWhiteSpace(contractPath) ? "<none>" : Path.GetFileName(contractPath),
            string.Join(",", parity.Failures),
            string.Join(",", parity.Warnings));

        return parity;
    }
}
