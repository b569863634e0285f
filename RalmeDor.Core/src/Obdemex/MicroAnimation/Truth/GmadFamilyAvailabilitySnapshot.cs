namespace RalmeDor.Core.Obdemex.MicroAnimation.Truth;

/// <summary>
/// 每个 GmadActionFamily 的 per-family 真相可达性状态。
/// GMAD Truth Contract 评分 / 审计 / 决策所依据的结构化输入。
/// </summary>
public sealed class GmadFamilyAvailabilitySnapshot
{
    /// <summary>GMAD 行为族。</summary>
    public GmadActionFamily Family { get; set; } = GmadActionFamily.None;

    /// <summary>该动作族的真相状态。</summary>
    public GmadFamilyAvailabilityState FamilyState { get; set; }

    /// <summary>此族是否存在适配的执行器（排除回退）。</summary>
    public GmadExecutorAvailabilityState ExecutorAvailability { get; set; }

    /// <summary>视觉目标是否解析到可执行锚。</summary>
    public GmadVisualTargetCertaintyState TargetCertainty { get; set; }

    /// <summary>Preview 是否在该时点真实承载此族。</summary>
    public GmadPreviewVisibilityState PreviewVisibility { get; set; }

    /// <summary>渲染信任。</summary>
    public GmadRenderTrustState RenderTrust { get; set; }

    /// <summary>该族是否可安全执行。</summary>
    public bool IsRenderable { get; set; }

    /// <summary>是否仅由 AmbientCarry 回退能力覆盖，不计为真实动作。</summary>
    public bool IsFallbackOnly { get; set; }

    /// <summary>是否必须由专属执行器完成（fallback 不可消化）。</summary>
    public bool RequiresDedicatedExecutor { get; set; }

    /// <summary>规划状态；有助于调试审计层。</summary>
    public GmadPlanStatus PlanStatus { get; set; } = GmadPlanStatus.NoCue;

    /// <summary>结构化缺陷原因（调试字段）。</summary>
    public string Reason { get; set; } = string.Empty;

    /// <summary>人看一行简短摘要。</summary>
    public string Summary { get; set; } = string.Empty;
}
