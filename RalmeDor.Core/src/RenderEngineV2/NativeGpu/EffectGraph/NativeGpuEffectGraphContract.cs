/*
 * Holds the planned passes of a GPU effect graph with per-frame budgets and two path flags, and
 * checks them against those limits for Category D. The derived counts are recomputed from Passes
 * on every read, and both ValidateForCategoryD and BuildSummary rely on them.
 */
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.EffectGraph;

public sealed class NativeGpuEffectGraphContract
{
    public string Version { get; set; } = "NativeGpuEffectGraphContract.V2";
    public List<NativeGpuEffectGraphPass> Passes { get; } = new();
    public int MaxPassesPerFrame { get; set; } = 8;
    public int MaxCostUnitsPerFrame { get; set; } = 24;
    public bool SurfaceChainOnly { get; set; } = true;
    public bool CpuRgbaMidPathForbidden { get; set; } = true;
    /// <summary>
    /// A pass that needs both temporal and motion history is counted once.
    /// </summary>
    public int TemporalPasses => Passes.Count(x => x.RequiresTemporalHistory || x.RequiresMotionHistory);
    public int MaskedPasses => Passes.Count(x => x.RequiresMaskInput);
    public int BlendPasses => Passes.Count(x => x.BlendMode != NativeGpuEffectGraphBlendMode.Replace);
    /// <summary>
    /// Negative per-pass estimates count as zero, so costs 5, -3 and 10 total 15; a negative value
    /// cannot offset other passes against the budget.
    /// </summary>
    public int TotalCostUnits => Passes.Sum(x => System.Math.Max(0, x.EstimatedCostUnits));

    /// <summary>
    /// Checks run in a fixed order and the first failure sets reason and returns false: the two
    /// flags, then an empty list, the pass count, the total cost, and finally each pass's own
    /// check, where only the first invalid pass is reported. For example, nine passes against a
    /// budget of eight fail on count before cost is looked at.
    /// </summary>
    public bool ValidateForCategoryD(out string reason)
    {
        if (!SurfaceChainOnly)
        {
            reason = "Effect graph is not surface-chain-only.";
            return false;
        }
        if (!CpuRgbaMidPathForbidden)
        {
            reason = "CPU/RGBA mid-path is not forbidden.";
            return false;
        }
        if (Passes.Count == 0)
        {
            reason = "No effect graph passes were planned for a graph-required job.";
            return false;
        }
        if (Passes.Count > MaxPassesPerFrame)
        {
            reason = $"Effect graph pass count {Passes.Count} exceeds budget {MaxPassesPerFrame}.";
            return false;
        }
        if (TotalCostUnits > MaxCostUnitsPerFrame)
        {
            reason = $"Effect graph cost {TotalCostUnits} exceeds budget {MaxCostUnitsPerFrame}.";
            return false;
        }
        var invalid = Passes.FirstOrDefault(x => !x.IsValidForCategoryD());
        if (invalid != null)
        {
            reason = "Invalid pass: " + invalid.BuildSummary();
            return false;
        }
        reason = "Native GPU Effect Graph V2 contract validates for Category D.";
        return true;
    }

    public string BuildSummary()
    {
        return $"passes={Passes.Count}; temporal={TemporalPasses}; masks={MaskedPasses}; blend={BlendPasses}; cost={TotalCostUnits}/{MaxCostUnitsPerFrame}; surfaceOnly={SurfaceChainOnly}; noCpuMidPath={CpuRgbaMidPathForbidden}";
    }
}
