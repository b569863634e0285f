/*
 * Declares final-output backend evaluation and a surface-to-MP4 encoder backend.
 */
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.FinalOutput;

public interface INativeGpuFinalOutputBackendProvider
{
    NativeGpuFinalOutputBackendContractReport EvaluateFinalOutputBackendCore(
        RenderJob job,
        NativeGpuExecutorCapability capability);

    /// <summary>
    /// Takes a report of the type EvaluateFinalOutputBackendCore returns, so the core evaluation
    /// runs first and its result is passed in.
    /// </summary>
    NativeGpuFinalOutputBackendContractReport EvaluateFinalOutputBackendEncoderBridge(
        RenderJob job,
        NativeGpuExecutorCapability capability,
        NativeGpuFinalOutputBackendContractReport coreReport);
}

public interface INativeGpuSurfaceMp4EncoderBackend
{
    string Name { get; }

    /// <summary>
    /// Returns the cause in reason when it cannot encode the request.
    /// </summary>
    bool CanEncode(NativeGpuSurfaceMp4EncodeRequest request, out string reason);

    Task<NativeGpuSurfaceMp4EncodeResult> EncodeAsync(
        NativeGpuSurfaceMp4EncodeRequest request,
        CancellationToken cancellationToken);
}
