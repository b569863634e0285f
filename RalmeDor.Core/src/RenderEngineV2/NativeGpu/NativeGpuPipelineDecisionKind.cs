/*
 * Pipeline decision outcomes, explicit 0–4; unset reads as Unknown.
 */
namespace RalmeDor.Core.RenderEngineV2.NativeGpu;

public enum NativeGpuPipelineDecisionKind
{
    Unknown = 0,
    DisabledCurrentRendererMain = 1,
    NativeMainSelected = 2,
    FallbackToCurrentRenderer = 3,
    FailedNoFallbackAllowed = 4
}
