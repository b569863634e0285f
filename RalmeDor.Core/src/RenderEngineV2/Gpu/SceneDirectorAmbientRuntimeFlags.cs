using RalmeDor.Core.RenderEngineV2.Diagnostics;

namespace RalmeDor.Core.RenderEngineV2.Gpu;

/// <summary>
/// Process-wide switches for the Scene Director ambient (atmosphere) bake and proof path. The
/// bake runtime and baked routing are on; proof exports, the hard quality gate and verbose logs
/// are opt-in. Artifact writing also follows the diagnostic report setting.
/// </summary>
public static class SceneDirectorAmbientRuntimeFlags
{
    public const string DisabledReason = "SceneDirectorAmbientRuntimeDisabled";

    public static bool EnableAmbientSegmentBakeRuntime { get; set; } = true;
    public static bool EnableAmbientFinalBakedSourceRouting { get; set; } = true;
    public static bool EnableStrictBakedAmbientPreview { get; set; }
    public static bool EnableHardAmbientQualityGate { get; set; }
    public static bool EnableAmbientAcceptancePackFiles { get; set; }
    public static bool EnableAmbientProofFrameExport { get; set; }
    public static bool EnableAmbientPreviewFinalPlanDiagnostics { get; set; }
    public static bool EnableVerboseAmbientProofLogs { get; set; }

    /// <summary>
    /// Bake artifacts are written only while the bake runtime runs and diagnostic reports are on.
    /// </summary>
    public static bool ShouldWriteBakeArtifacts => EnableAmbientSegmentBakeRuntime && RenderDiagnosticsPathResolver.JsonReportsEnabled;

    /// <summary>
    /// Plan (roadbook) files are diagnostics: written with the preview/final plan diagnostics.
    /// </summary>
    public static bool ShouldWriteRoadbookPlanArtifacts => EnableAmbientPreviewFinalPlanDiagnostics && RenderDiagnosticsPathResolver.JsonReportsEnabled;
}
