/*
 * Gathers the flags and total duration seen across the extract, plan and execution stages into one
 * flat record for the truth audit. Every property is set by the caller, and no property is derived
 * from another. BuildSummary shows seven of the flags as Name=value pairs.
 */
namespace RalmeDor.Core.Obdemex.MicroAnimation.Truth;

/// <summary>
/// GMAD 真相审计输入快照。
/// 汇总 GMAD extract 到 plan 到 execution 三个阶段暴露出的真实布尔和时长。
/// </summary>
public sealed class GmadTruthSourceSnapshot
{
    public bool HasNarrationText { get; set; }
    public bool HasScriptLines { get; set; }
    public bool HasTimingApproval { get; set; }

    public bool HasSelectedFamily { get; set; }
    public bool UsedFamilyFallback { get; set; }

    public bool HasVisualTarget { get; set; }
    public bool UsedTargetFallback { get; set; }

    public bool HasPreviewPlan { get; set; }
    public bool PreviewCanShowActionWindow { get; set; }

    public bool HasRenderPlan { get; set; }
    public bool HasRenderParityFingerprint { get; set; }
    /// <summary>
    /// This flag defaults to false, so a snapshot without a fingerprint also reads as not matching
    /// unless the caller sets it.
    /// </summary>
    public bool RenderParityMatches { get; set; }

    public bool HasRenderableExecutor { get; set; }
    public bool HasDedicatedVisibleExecutor { get; set; }

    public bool HasStartImage { get; set; }
    public bool HasMidImage { get; set; }
    public bool HasEndImage { get; set; }

    public bool IsAmbientOnly { get; set; }

    public double TotalDurationSeconds { get; set; }

    public string BuildSummary()
    {
        // Leaves out the fallback, image, plan, ambient and duration fields. Booleans print as
        // True or False, for example "Narration=True; Script=False".
        return $"Narration={HasNarrationText}; Script={HasScriptLines}; Family={HasSelectedFamily}; Target={HasVisualTarget}; Executor={HasRenderableExecutor}; Preview={PreviewCanShowActionWindow}; Parity={RenderParityMatches}";
    }
}
