/*
 * Holds plain counts of native surface frames and contract outcomes. Summary formats them as two
 * slash-separated groups.
 */
namespace RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;

public sealed class NativeGpuSurfaceRuntimeSnapshot
{
    public int NativeSurfaceFramesCreated { get; set; }

    public int NativeSurfaceFramesResident { get; set; }

    public int NativeSurfaceFramesEncoderReady { get; set; }

    public int NativeSurfaceFramesLegacyReadbackRequired { get; set; }

    public int NativeSurfaceFramesDisposed { get; set; }

    public int NativeSurfaceContractFramesAccepted { get; set; }

    public int NativeSurfaceContractEncoderReadyFrames { get; set; }

    public int NativeSurfaceContractReadbackBridgeFrames { get; set; }

    public int NativeSurfaceContractRejectedFrames { get; set; }

    /// <summary>
    /// For example, created 10, resident 8, encoder-ready 6, readback-required 2 and disposed 2
    /// print "nativeSurface created/resident/encoderReady/readbackRequired/disposed 10/8/6/2/2;".
    /// The contract group follows in the same style.
    /// </summary>
    public string Summary =>
        $"nativeSurface created/resident/encoderReady/readbackRequired/disposed " +
        $"{NativeSurfaceFramesCreated}/{NativeSurfaceFramesResident}/" +
        $"{NativeSurfaceFramesEncoderReady}/{NativeSurfaceFramesLegacyReadbackRequired}/" +
        $"{NativeSurfaceFramesDisposed}; " +
        $"contract accepted/encoderReady/readbackBridge/rejected " +
        $"{NativeSurfaceContractFramesAccepted}/{NativeSurfaceContractEncoderReadyFrames}/" +
        $"{NativeSurfaceContractReadbackBridgeFrames}/{NativeSurfaceContractRejectedFrames}";
}
