using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using RalmeDor.Core.RenderEngineV2.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace RalmeDor.Core.RenderEngineV2.Gpu;

/// <summary>
/// PadToFit is 0, so it is the default scale mode.
/// </summary>
public enum GpuVideoInputScaleMode
{
    PadToFit = 0,
    StretchExact = 1
}

/// <summary>
/// The values follow pipeline order, from Decode at 0 to Readback at 4.
/// </summary>
public enum GpuPipelineStageKind
{
    Decode = 0,
    Effects = 1,
    Overlay = 2,
    Encode = 3,
    Readback = 4
}

public interface IGpuFrameRenderer
{
    /// <summary>
    /// Compatibility bridge for current GPU single-slide/effect lane.
    /// </summary>
    IAsyncEnumerable<RawFrame> RenderAsync(
        SlideRenderInfo slide,
        RenderJob job,
        CancellationToken ct);

    /// <summary>
    /// Native slide packets for selected source-preserving GPU paths.
    /// Implementations that still use the current renderer may return a packet
    /// containing a RawFrame bridge as a staged adapter.
    /// </summary>
    IAsyncEnumerable<GpuFramePacket> RenderPacketsAsync(
        SlideRenderInfo slide,
        RenderJob job,
        CancellationToken ct)
    {
        // The default method wraps each RawFrame from RenderAsync in a packet, so implementers
        // that do not override it get packet output with no extra work.
        return EnumeratePacketBridge(slide, job, ct);

        // This is a local iterator, so the frames are produced only as the caller enumerates them.
        async IAsyncEnumerable<GpuFramePacket> EnumeratePacketBridge(
            SlideRenderInfo innerSlide,
            RenderJob innerJob,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken innerCt)
        {
            // EnumeratorCancellation links this token to the one passed to WithCancellation by the
            // caller, and the same token also goes into RenderAsync.
            await foreach (var frame in RenderAsync(innerSlide, innerJob, innerCt).WithCancellation(innerCt))
            {
                yield return GpuFramePacket.FromCpu(frame);
            }
        }
    }
}
