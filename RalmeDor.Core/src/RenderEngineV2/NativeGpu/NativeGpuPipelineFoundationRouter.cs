using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.NativeGpu.BeatCard;
using RalmeDor.Core.RenderEngineV2.NativeGpu.EffectGraph;
using RalmeDor.Core.RenderEngineV2.NativeGpu.Encoder;
using RalmeDor.Core.RenderEngineV2.NativeGpu.FinalAudit;
using RalmeDor.Core.RenderEngineV2.NativeGpu.FinalOutput;
using RalmeDor.Core.RenderEngineV2.NativeGpu.HeroFx;
using RalmeDor.Core.RenderEngineV2.NativeGpu.Preview;
using RalmeDor.Core.RenderEngineV2.NativeGpu.StoryVideo;
using RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;
using RalmeDor.Core.RenderEngineV2.NativeGpu.VideoDecode;
using Serilog;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu;

/// <summary>
/// Chooses between the registered native GPU executor and the current renderer for one job. The
/// native executor runs only when it reports it can render the complete output and every contract
/// category (B-J) allows native main; otherwise, or when the native run fails, the current
/// renderer runs through the fallback callback unless fallback is forbidden.
/// </summary>
public static class NativeGpuPipelineFoundationRouter
{
    public static async Task RunAsync(
        RenderJob job,
        CancellationToken cancellationToken,
        Func<RenderJob, CancellationToken, Action<double, string>, Task> fallback,
        Action<double, string> reportProgress)
    {
        if (job == null) throw new ArgumentNullException(nameof(job));
        if (fallback == null) throw new ArgumentNullException(nameof(fallback));
        cancellationToken.ThrowIfCancellationRequested();

        var settings = NativeGpuPipelineRuntimeSettings.Resolve(job);
        if (!settings.Enabled)
        {
            job.NativeGpuPipelineDecision = NativeGpuPipelineDecision.Disabled(job, settings.FallbackAllowed);
            await fallback(job, cancellationToken, reportProgress).ConfigureAwait(false);
            return;
        }

        if (!NativeGpuPipelineExecutorRegistry.TryGet(out var executor) || executor == null)
        {
            await FallbackOrFailAsync(job, settings, "No native GPU executor is registered.", string.Empty, false, cancellationToken, fallback, reportProgress).ConfigureAwait(false);
            return;
        }

        var capability = executor.Evaluate(job) ?? new NativeGpuExecutorCapability
        {
            ExecutorName = executor.Name,
            Reason = "Executor returned no capability."
        };

        job.NativeGpuSurfaceContract = NativeGpuSurfaceContractValidator.Evaluate(job, executor);
        job.NativeGpuVideoDecodeContract = NativeGpuVideoDecodeContractValidator.Evaluate(job, executor);
        job.NativeGpuEffectGraphContract = NativeGpuEffectGraphContractValidator.Evaluate(job, executor);
        job.NativeGpuEncoderBoundaryContract = NativeGpuEncoderBoundaryContractValidator.Evaluate(job, executor);
        job.NativeGpuBeatCardMainPathContract = NativeGpuBeatCardMainPathContractValidator.Evaluate(job, executor);
        job.NativeGpuStoryVideoAdoptionContract = NativeGpuStoryVideoAdoptionContractValidator.Evaluate(job, executor);
        job.NativeGpuHeroFxProContract = NativeGpuHeroFxProContractValidator.Evaluate(job, executor);
        job.NativeGpuPreviewSystemContract = NativeGpuPreviewSystemContractValidator.Evaluate(job, executor);
        job.NativeGpuFinalOutputBackendContract = NativeGpuFinalOutputBackendContractValidator.Evaluate(job, executor, capability);
        job.NativeGpuFinalAuditContract = NativeGpuFinalAuditContractValidator.Evaluate(job, executor, capability);

        var blocked = new List<string>();
        if (!capability.CanRenderCompleteOutput) blocked.Add("Executor: " + (string.IsNullOrWhiteSpace(capability.Reason) ? "cannot render complete output" : capability.Reason));
        if (job.NativeGpuSurfaceContract?.CanRunNativeMain != true) blocked.Add("B-Surface");
        if (job.NativeGpuVideoDecodeContract?.CanRunNativeMain != true) blocked.Add("C-VideoDecode");
        if (job.NativeGpuEffectGraphContract?.CanRunNativeMain != true) blocked.Add("D-EffectGraph");
        if (job.NativeGpuEncoderBoundaryContract?.CanRunNativeMain != true) blocked.Add("E-EncoderBoundary");
        if (job.NativeGpuBeatCardMainPathContract?.CanRunNativeMain != true) blocked.Add("F-BeatCard");
        if (job.NativeGpuStoryVideoAdoptionContract?.CanRunNativeMain != true) blocked.Add("G-StoryVideo");
        if (job.NativeGpuHeroFxProContract?.CanRunNativeMain != true) blocked.Add("H-HeroFx");
        if (job.NativeGpuPreviewSystemContract?.CanRunNativeMain != true) blocked.Add("I-Preview");
        if (job.NativeGpuFinalAuditContract?.CanRunNativeMain != true) blocked.Add("J-FinalAudit");

        if (blocked.Count > 0)
        {
            await FallbackOrFailAsync(job, settings, "Native GPU contracts not ready: " + string.Join(", ", blocked) + ".", executor.Name, true, cancellationToken, fallback, reportProgress).ConfigureAwait(false);
            return;
        }

        job.NativeGpuPipelineDecision = NativeGpuPipelineDecision.NativeMain(
            job,
            settings.GlobalFlagEnabled,
            settings.JobFlagEnabled,
            settings.FallbackAllowed,
            executor.Name,
            surfaceContractSummary: job.NativeGpuSurfaceContract?.BuildSummary() ?? string.Empty,
            videoDecodeContractSummary: job.NativeGpuVideoDecodeContract?.BuildSummary() ?? string.Empty,
            effectGraphContractSummary: job.NativeGpuEffectGraphContract?.BuildSummary() ?? string.Empty,
            encoderBoundaryContractSummary: job.NativeGpuEncoderBoundaryContract?.BuildSummary() ?? string.Empty,
            readyCategories: capability.ReadyCategories,
            pendingCategories: capability.PendingCategories);
        Log.Information("[NATIVE_GPU_MAIN_SELECTED] Job={JobId} Executor={Executor}", job.JobId, executor.Name);

        try
        {
            await executor.ExecuteAsync(job, cancellationToken, reportProgress).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (settings.FallbackAllowed)
        {
            Log.Warning(ex, "[NATIVE_GPU_RUNTIME_FALLBACK] Job={JobId} Executor={Executor}", job.JobId, executor.Name);
            job.NativeGpuPipelineDecision.UsedCurrentRendererFallback = true;
            job.NativeGpuPipelineDecision.RuntimeFailure = ex.Message;
            await fallback(job, cancellationToken, reportProgress).ConfigureAwait(false);
        }
    }

    private static async Task FallbackOrFailAsync(
        RenderJob job,
        NativeGpuPipelineRuntimeSettings settings,
        string reason,
        string executorName,
        bool executorRegistered,
        CancellationToken cancellationToken,
        Func<RenderJob, CancellationToken, Action<double, string>, Task> fallback,
        Action<double, string> reportProgress)
    {
        if (!settings.FallbackAllowed)
        {
            job.NativeGpuPipelineDecision = NativeGpuPipelineDecision.FailedNoFallback(job, settings.GlobalFlagEnabled, settings.JobFlagEnabled, reason);
            throw new InvalidOperationException("[NATIVE_GPU_NO_FALLBACK] " + reason);
        }

        job.NativeGpuPipelineDecision = NativeGpuPipelineDecision.Fallback(
            job,
            settings.GlobalFlagEnabled,
            settings.JobFlagEnabled,
            settings.FallbackAllowed,
            reason,
            executorName,
            executorRegistered,
            surfaceContractSummary: job.NativeGpuSurfaceContract?.BuildSummary() ?? string.Empty);
        Log.Information("[NATIVE_GPU_FALLBACK_CURRENT_RENDERER] Job={JobId} Reason={Reason}", job.JobId, reason);
        await fallback(job, cancellationToken, reportProgress).ConfigureAwait(false);
    }
}
