/*
 * Checks a render plan against a preview/final contract and returns a report of blocking failures
 * and non-blocking warnings. Evaluate runs every check instead of stopping at the first one, so
 * the report lists all problems at once. Passed is true only when no failure was recorded, and
 * warnings never affect it. The report echoes the contract's hashes and item count, not the
 * plan's.
 */
namespace RalmeDor.App.Features.SceneDirector;

public sealed class SceneDirectorAmbientPreviewFinalParityReport
{
    public bool Passed { get; init; }

    public string ContractHash { get; init; } = string.Empty;

    public string SharedPlanIdentityHash { get; init; } = string.Empty;

    public string PreviewPlanHash { get; init; } = string.Empty;

    public string FinalPlanHash { get; init; } = string.Empty;

    public int ItemCount { get; init; }

    public IReadOnlyList<string> Failures { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

internal static class SceneDirectorAmbientPreviewFinalParityVerifier
{
    public static SceneDirectorAmbientPreviewFinalParityReport Evaluate(
        SceneDirectorAmbientRenderPlan renderPlan,
        SceneDirectorAmbientPreviewFinalPlanContract contract)
    {
        // Null inputs are replaced with empty defaults, so the checks compare empty strings and
        // zero counts instead of throwing.
        renderPlan ??= new SceneDirectorAmbientRenderPlan();
        contract ??= new SceneDirectorAmbientPreviewFinalPlanContract();

        var failures = new List<string>();
        var warnings = new List<string>();

        if (renderPlan.HasAtmosphere && string.IsNullOrWhiteSpace(renderPlan.SharedPlanIdentityHash))
        {
            failures.Add("Shared plan identity hash is missing.");
        }

        // Comparisons ignore case because the values are hex strings. A contract built from this
        // same plan copies these hashes and its item count directly, so only a contract from a
        // different plan fails these checks.
        if (!string.Equals(
            renderPlan.SharedPlanIdentityHash,
            contract.SharedPlanIdentityHash,
            StringComparison.OrdinalIgnoreCase))
        {
            failures.Add("Contract shared identity hash does not match render plan.");
        }

        if (!string.Equals(
            renderPlan.PreviewPlanHash,
            contract.PreviewPlanHash,
            StringComparison.OrdinalIgnoreCase))
        {
            failures.Add("Preview plan hash drift.");
        }

        if (!string.Equals(
            renderPlan.FinalPlanHash,
            contract.FinalPlanHash,
            StringComparison.OrdinalIgnoreCase))
        {
            failures.Add("Final plan hash drift.");
        }

        if (renderPlan.Items.Count != contract.ItemCount)
        {
            failures.Add("Contract item count does not match render plan item count.");
        }

        // Atmosphere-dependent checks apply only when HasAtmosphere is true, so an empty plan
        // without atmosphere can pass.
        if (renderPlan.HasAtmosphere && renderPlan.Items.Count == 0)
        {
            failures.Add("Render plan says atmosphere exists but contains no items.");
        }

        // Each item must use its own start as its source offset, within half a millisecond. With a
        // start of 12.0, an offset of 12.0004 passes and an offset of 12.001 fails.
        if (renderPlan.Items.Any(x =>
            Math.Abs(x.SourceOffsetSeconds - x.StartSeconds) > 0.0005))
        {
            failures.Add("At least one ambient item does not use segment start as SourceOffset.");
        }

        if (renderPlan.HasAtmosphere && string.IsNullOrWhiteSpace(contract.ContractHash))
        {
            failures.Add("Preview/final contract hash is missing.");
        }

        // A missing expected output path only adds a warning and does not change Passed.
        if (renderPlan.Items.Any(x => string.IsNullOrWhiteSpace(x.ExpectedOutputPath)))
        {
            warnings.Add("Some ambient items do not yet have expected bake outputs.");
        }

        return new SceneDirectorAmbientPreviewFinalParityReport
        {
            Passed = failures.Count == 0,
            ContractHash = contract.ContractHash,
            SharedPlanIdentityHash = contract.SharedPlanIdentityHash,
            PreviewPlanHash = contract.PreviewPlanHash,
            FinalPlanHash = contract.FinalPlanHash,
            ItemCount = contract.ItemCount,
            Failures = failures.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            Warnings = warnings.Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
        };
    }
}
