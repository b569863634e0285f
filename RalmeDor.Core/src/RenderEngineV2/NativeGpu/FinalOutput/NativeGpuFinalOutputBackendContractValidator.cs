/*
 * Decides which final-output report a render job gets, going from cheap early exits to provider
 * calls. A null job, a disabled core setting, or an executor that is not a final-output provider
 * each yields a Missing report. Otherwise the provider builds a core report, and ValidateCore
 * checks it against the job's Require settings. Only when the core can still continue and the
 * encoder bridge is enabled does the provider build a bridge report from the core report, which
 * ValidateEncoderBridge then checks and returns instead. Both checks act only through Block, so
 * each failed requirement adds its own error and the last one sets Reason.
 */
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.FinalOutput;

/// <summary>
/// Validator for NativeGpuRenderJobMain final-output contracts.
/// It validates the frame/timing core and, when requested, the encoder/MP4 bridge readiness.
/// Every failed requirement blocks the report and records its own error.
/// </summary>
public static class NativeGpuFinalOutputBackendContractValidator
{
    public static NativeGpuFinalOutputBackendContractReport Evaluate(RenderJob job, INativeGpuPipelineExecutor executor, NativeGpuExecutorCapability capability)
    {
        if (job == null)
        {
            return NativeGpuFinalOutputBackendContractReport.Missing("RenderJob is null.");
        }

        // The != true test also sends jobs with null OutputSettings to the Missing report.
        if (job.OutputSettings?.EnableNativeGpuFinalOutputBackendCore != true)
        {
            return NativeGpuFinalOutputBackendContractReport.Missing("EnableNativeGpuFinalOutputBackendCore is false.");
        }

        if (executor is not INativeGpuFinalOutputBackendProvider provider)
        {
            return NativeGpuFinalOutputBackendContractReport.Missing("Executor '" + executor.Name + "' does not implement INativeGpuFinalOutputBackendProvider.");
        }

        // A null provider result is replaced by a Missing report, which cannot continue, so it is
        // returned right after the core check.
        var coreReport = provider.EvaluateFinalOutputBackendCore(job, capability)
                         ?? NativeGpuFinalOutputBackendContractReport.Missing("Final output backend provider returned no core report.");

        ValidateCore(job, coreReport);
        // Any failed core requirement has called Block, which makes this false.
        if (!coreReport.CanContinueToEncoderBridge)
        {
            return coreReport;
        }

        if (job.OutputSettings?.EnableNativeGpuFinalOutputEncoderMp4Bridge == true)
        {
            // The core report is handed to the provider, and what the provider returns becomes the
            // result instead of the core report.
            var bridgeReport = provider.EvaluateFinalOutputBackendEncoderBridge(job, capability, coreReport)
                               ?? NativeGpuFinalOutputBackendContractReport.Missing("Final output backend provider returned no encoder bridge report.");
            ValidateEncoderBridge(job, bridgeReport);
            return bridgeReport;
        }

        return coreReport;
    }

    /// <summary>
    /// Every requirement is checked rather than stopping at the first failure, and a requirement
    /// counts only when its setting is explicitly true; null OutputSettings skips all checks.
    /// </summary>
    private static void ValidateCore(RenderJob job, NativeGpuFinalOutputBackendContractReport report)
    {
        var output = job.OutputSettings;
        if (output?.RequireNativeGpuFinalOutputTimingTruth == true && !report.TimingTruthReady)
        {
            report.Block("Native final output core requires one FPS/duration/timestamp truth, but timing truth was not ready.");
        }

        if (output?.RequireNativeGpuFinalOutputSurfaceQueue == true && !report.SurfaceQueueReady)
        {
            report.Block("Native final output core requires a GPU surface queue plan, but surface queue proof was not ready.");
        }

        if (output?.RequireNativeGpuFinalOutputFrameStreamPlan == true && !report.FrameStreamPlanReady)
        {
            report.Block("Native final output core requires a final frame stream plan, but the plan was not ready.");
        }

        if (output?.RequireNativeGpuFinalOutputAudioSyncMetadata == true && !report.AudioSyncMetadataReady)
        {
            report.Block("Native final output core requires audio sync metadata, but audio sync proof was not ready.");
        }
    }

    private static void ValidateEncoderBridge(RenderJob job, NativeGpuFinalOutputBackendContractReport report)
    {
        var output = job.OutputSettings;
        if (output?.RequireNativeGpuFinalOutputHardwareEncoder == true && !report.HardwareEncoderReady)
        {
            report.Block("Native final output encoder bridge requires a working hardware encoder, but the hardware encoder is unavailable.");
        }

        if (output?.RequireNativeGpuFinalOutputNv12Handoff == true && !report.NativeNv12HandoffReady)
        {
            report.Block("Native final output encoder bridge requires NV12 handoff, but NV12 handoff is not ready.");
        }

        // This check runs the other way round: it fires only when the Allow setting is explicitly
        // false and the bridge plan requires the rawvideo bridge. Null settings, or a null plan,
        // never block here.
        if (output?.AllowNativeGpuFinalOutputFfmpegRawvideoBridge == false && (report.EncoderBridgePlan?.FfmpegRawvideoBridgeRequired ?? false))
        {
            report.Block("Native final output encoder bridge requires the explicit FFmpeg rawvideo bridge, but that bridge is disabled.");
        }

        if (output?.RequireNativeGpuFinalOutputAudioMuxCompatibility == true && !report.AudioMuxCompatibilityReady)
        {
            report.Block("Native final output encoder bridge requires audio mux compatibility, but audio mux proof is not ready.");
        }

        if (output?.RequireNativeGpuFinalOutputValidationPlan == true && !report.OutputValidationPlanReady)
        {
            report.Block("Native final output encoder bridge requires an MP4 output validation plan, but no validation plan is ready.");
        }
    }
}
