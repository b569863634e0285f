/*
 * Carries one frame through the render pipeline in up to five forms: a CPU RawFrame, a GPU handle,
 * a native surface, a CPU frame preferred as encoder input and a GPU surface preferred by the
 * encoder. Factory methods fix the frame's starting form. CPU consumers then call RequireCpuFrame
 * or RequireEncoderInputFrame, and the encoder calls ResolveBestEncoderSurface.
 * GpuFrameMatchesCpuFrame records whether the GPU side still shows the CPU frame:
 * ReplaceCpuBoundaryFrame updates it and drops preferred encoder data that no longer fits, and
 * stale packets yield no encoder surface. Most state changes are reported to
 * GpuResourceRuntimeCounters.
 */
using System;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;

namespace RalmeDor.Core.RenderEngineV2.Gpu;

public sealed class GpuFramePacket : IDisposable
{
    private bool _disposed;

    /// <summary>
    /// Private so that every packet is made through a factory method, each of which has already
    /// checked its arguments for null.
    /// </summary>
    private GpuFramePacket(RawFrame? cpuFrame, GpuFrameHandle? gpuFrame, NativeGpuSurfaceFrame? nativeSurfaceFrame, bool ownsGpuFrame, string sourceStage, string cpuMaterializationReason, bool gpuFrameMatchesCpuFrame)
    {
        CpuFrame = cpuFrame;
        GpuFrame = gpuFrame;
        NativeSurfaceFrame = nativeSurfaceFrame;
        OwnsGpuFrame = ownsGpuFrame;
        // A blank source stage becomes "unknown", which keeps error messages and logs readable.
        SourceStage = string.IsNullOrWhiteSpace(sourceStage) ? "unknown" : sourceStage.Trim();
        CpuMaterializationReason = string.IsNullOrWhiteSpace(cpuMaterializationReason) ? string.Empty : cpuMaterializationReason.Trim();
        // Because && binds tighter than ||, the match flag is forced to true when either side is
        // missing, so only packets holding both a CPU frame and a GPU form can start out stale.
        GpuFrameMatchesCpuFrame = gpuFrame == null && nativeSurfaceFrame == null || cpuFrame == null || gpuFrameMatchesCpuFrame;
        Gpu.GpuResourceRuntimeCounters.GpuFramePacketCreated(HasGpuFrame, HasCpuFrame, !GpuFrameMatchesCpuFrame);
    }

    public RawFrame? CpuFrame { get; private set; }

    /// <summary>
    /// A CPU frame already in the format the encoder wants, which RequireEncoderInputFrame returns
    /// ahead of CpuFrame when the formats agree.
    /// </summary>
    public RawFrame? PreferredEncoderInputFrame { get; private set; }

    /// <summary>
    /// The packet disposes this surface on replacement, on invalidation and in Dispose, whatever
    /// OwnsGpuFrame says.
    /// </summary>
    public NativeGpuSurfaceFrame? PreferredEncoderSurfaceFrame { get; private set; }

    public GpuFrameHandle? GpuFrame { get; }

    public NativeGpuSurfaceFrame? NativeSurfaceFrame { get; }

    public bool OwnsGpuFrame { get; }

    public string SourceStage { get; }

    public string CpuMaterializationReason { get; private set; }
        = string.Empty;

    public string PreferredEncoderInputReason { get; private set; }
        = string.Empty;

    public string PreferredEncoderSurfaceReason { get; private set; }
        = string.Empty;

    public bool GpuFrameMatchesCpuFrame { get; private set; }

    public bool HasCpuFrame => CpuFrame != null;

    public bool HasPreferredEncoderInputFrame => PreferredEncoderInputFrame != null;

    public bool HasPreferredEncoderSurfaceFrame => PreferredEncoderSurfaceFrame?.IsGpuResident == true;

    /// <summary>
    /// Disposed handles and surfaces are not resident, so they do not count; a packet holding only
    /// a disposed GPU frame reports no GPU frame.
    /// </summary>
    public bool HasGpuFrame => GpuFrame?.IsGpuResident == true || NativeSurfaceFrame?.IsGpuResident == true || PreferredEncoderSurfaceFrame?.IsGpuResident == true;

    public bool HasNativeSurfaceFrame => NativeSurfaceFrame?.IsGpuResident == true || PreferredEncoderSurfaceFrame?.IsGpuResident == true;

    public bool HasAuthoritativeGpuFrame => HasGpuFrame && !GpuFrameAuthorityPolicy.HasStaleGpuSurface(this);

    public bool HasAuthoritativeEncoderSurface => HasPreferredEncoderSurfaceFrame && !GpuFrameAuthorityPolicy.HasStaleGpuSurface(this);

    /// <summary>
    /// Same value as HasGpuFrame; the packet's staleness plays no part here.
    /// </summary>
    public bool IsGpuPreferred => HasGpuFrame;

    public bool IsDisposed => _disposed;

    /// <summary>
    /// The GPU handle is tried first, then the native surface, the preferred surface, the CPU frame
    /// and the preferred input frame; 0 means the packet holds none of them.
    /// </summary>
    public int Width => GpuFrame?.Width ?? NativeSurfaceFrame?.Metadata.Width ?? PreferredEncoderSurfaceFrame?.Metadata.Width ?? CpuFrame?.Width ?? PreferredEncoderInputFrame?.Width ?? 0;

    public int Height => GpuFrame?.Height ?? NativeSurfaceFrame?.Metadata.Height ?? PreferredEncoderSurfaceFrame?.Metadata.Height ?? CpuFrame?.Height ?? PreferredEncoderInputFrame?.Height ?? 0;

    public TimeSpan Timestamp => GpuFrame?.Timestamp ?? NativeSurfaceFrame?.Metadata.Timestamp ?? PreferredEncoderSurfaceFrame?.Metadata.Timestamp ?? CpuFrame?.Timestamp ?? PreferredEncoderInputFrame?.Timestamp ?? TimeSpan.Zero;

    /// <summary>
    /// Unlike Width, Height and Timestamp, this reads the preferred encoder surface first, so once
    /// a surface is attached the reported format can differ from the CPU frame's format.
    /// </summary>
    public string PixelFormat => PreferredEncoderSurfaceFrame?.Metadata.PixelFormat.ToString() ?? GpuFrame?.PixelFormat ?? NativeSurfaceFrame?.Metadata.PixelFormat.ToString() ?? CpuFrame?.PixelFormat ?? PreferredEncoderInputFrame?.PixelFormat ?? string.Empty;

    public static GpuFramePacket FromCpu(RawFrame frame, string sourceStage = "CpuOnly")
    {
        if (frame == null)
        {
            throw new ArgumentNullException(nameof(frame));
        }

        // A CPU-only packet has nothing to be stale against, so it starts out matched and never
        // owns a GPU frame.
        return new GpuFramePacket(frame, null, null, ownsGpuFrame: false, sourceStage, "CPU-only producer.", gpuFrameMatchesCpuFrame: true);
    }

    public static GpuFramePacket FromEncoderInput(
        RawFrame frame,
        string sourceStage = "EncoderInput",
        string reason = "Producer emitted encoder-preferred frame.")
    {
        if (frame == null)
        {
            throw new ArgumentNullException(nameof(frame));
        }

        GpuFramePacket packet = new(
            frame,
            gpuFrame: null,
            nativeSurfaceFrame: null,
            ownsGpuFrame: false,
            sourceStage,
            reason,
            gpuFrameMatchesCpuFrame: true);
        // The same RawFrame serves as both CpuFrame and preferred encoder input, so a format
        // mismatch in RequireEncoderInputFrame still returns this frame through RequireCpuFrame.
        packet.SetPreferredEncoderInputFrame(frame, reason);
        return packet;
    }

    /// <summary>
    /// ownsGpuFrame defaults to true, so disposing the packet also disposes the handle unless the
    /// caller passes false.
    /// </summary>
    public static GpuFramePacket FromGpu(GpuFrameHandle? frame, bool ownsGpuFrame = true, string sourceStage = "GpuOnly")
    {
        if (frame == null)
        {
            throw new ArgumentNullException(nameof(frame));
        }

        return new GpuFramePacket(null, frame, null, ownsGpuFrame, sourceStage, cpuMaterializationReason: string.Empty, gpuFrameMatchesCpuFrame: true);
    }

    public static GpuFramePacket FromNativeSurface(NativeGpuSurfaceFrame? surfaceFrame, bool ownsGpuFrame = true, string sourceStage = "NativeGpuSurface")
    {
        if (surfaceFrame == null)
        {
            throw new ArgumentNullException(nameof(surfaceFrame));
        }

        return new GpuFramePacket(null, null, surfaceFrame, ownsGpuFrame, sourceStage, cpuMaterializationReason: string.Empty, gpuFrameMatchesCpuFrame: true);
    }

    /// <summary>
    /// gpuFrameMatchesCpuFrame defaults to true. Passing false for a CPU frame that was edited
    /// after decode creates a packet that is already stale, so ResolveBestEncoderSurface returns
    /// null and no preferred surface can be attached.
    /// </summary>
    public static GpuFramePacket FromNativeSurfaceWithCpuBoundary(
        RawFrame? cpuFrame,
        NativeGpuSurfaceFrame? surfaceFrame,
        bool ownsGpuFrame = true,
        string sourceStage = "NativeGpuSurfaceWithCpuBoundary",
        string cpuMaterializationReason = "CPU boundary was provided by the native decoder for overlay/fallback compatibility.",
        bool gpuFrameMatchesCpuFrame = true)
    {
        if (cpuFrame == null)
        {
            throw new ArgumentNullException(nameof(cpuFrame));
        }

        if (surfaceFrame == null)
        {
            throw new ArgumentNullException(nameof(surfaceFrame));
        }

        return new GpuFramePacket(cpuFrame, null, surfaceFrame, ownsGpuFrame, sourceStage, cpuMaterializationReason, gpuFrameMatchesCpuFrame);
    }

    /// <summary>
    /// Like FromNativeSurfaceWithCpuBoundary, but the GPU side is a GpuFrameHandle rather than a
    /// native surface.
    /// </summary>
    public static GpuFramePacket FromBoth(RawFrame? cpuFrame, GpuFrameHandle? gpuFrame, bool ownsGpuFrame = true, string sourceStage = "GpuWithCpuBoundary", string cpuMaterializationReason = "Legacy/encoder boundary requires CPU frame.", bool gpuFrameMatchesCpuFrame = true)
    {
        if (cpuFrame == null)
        {
            throw new ArgumentNullException(nameof(cpuFrame));
        }

        if (gpuFrame == null)
        {
            throw new ArgumentNullException(nameof(gpuFrame));
        }

        return new GpuFramePacket(cpuFrame, gpuFrame, null, ownsGpuFrame, sourceStage, cpuMaterializationReason, gpuFrameMatchesCpuFrame);
    }

    /// <summary>
    /// A stale packet yields no surface even when both surfaces are ready. Otherwise the preferred
    /// surface wins over the decoder's native surface, and each one must be both resident and
    /// encoder-ready.
    /// </summary>
    public NativeGpuSurfaceFrame? ResolveBestEncoderSurface()
    {
        if (GpuFrameAuthorityPolicy.HasStaleGpuSurface(this))
        {
            return null;
        }

        if (PreferredEncoderSurfaceFrame?.IsGpuResident == true && PreferredEncoderSurfaceFrame.IsEncoderReady)
        {
            return PreferredEncoderSurfaceFrame;
        }

        if (NativeSurfaceFrame?.IsGpuResident == true && NativeSurfaceFrame.IsEncoderReady)
        {
            return NativeSurfaceFrame;
        }

        return null;
    }

    /// <summary>
    /// Throws with the boundary name and source stage when no CPU frame exists; the counter is
    /// updated only on success.
    /// </summary>
    public RawFrame RequireCpuFrame(string boundaryName)
    {
        if (CpuFrame == null)
        {
            throw new InvalidOperationException(
                $"[GPU_FRAME_PACKET_CPU_MISSING] Boundary={boundaryName} Source={SourceStage} PixelFormat={PixelFormat}");
        }

        Gpu.GpuResourceRuntimeCounters.GpuFramePacketReachedCpuBoundary(HasGpuFrame, CpuMaterializationReason);
        return CpuFrame;
    }

    /// <summary>
    /// Both formats are normalized before they are compared, so a request for "yuv420p" matches a
    /// preferred frame tagged "NV12". Any mismatch, or the absence of a preferred frame, falls back
    /// to the CPU frame and its missing-frame exception.
    /// </summary>
    public RawFrame RequireEncoderInputFrame(string boundaryName, string preferredPixelFormat)
    {
        string format = GpuFrameFormatPolicy.Normalize(preferredPixelFormat);
        if (PreferredEncoderInputFrame != null &&
            string.Equals(GpuFrameFormatPolicy.Normalize(PreferredEncoderInputFrame.PixelFormat), format, StringComparison.OrdinalIgnoreCase))
        {
            Gpu.GpuResourceRuntimeCounters.GpuFramePacketPreferredEncoderInputUsed(format, HasGpuFrame);
            return PreferredEncoderInputFrame;
        }

        return RequireCpuFrame(boundaryName);
    }

    public void ReplaceCpuBoundaryFrame(RawFrame frame, string reason, bool gpuFrameMatchesCpuFrame)
    {
        CpuFrame = frame ?? throw new ArgumentNullException(nameof(frame));
        // A blank reason keeps the earlier materialization reason rather than clearing it.
        CpuMaterializationReason = string.IsNullOrWhiteSpace(reason) ? CpuMaterializationReason : reason.Trim();
        // Both stale flags are computed before the match flag is rewritten, so they reflect what
        // was attached when the CPU frame changed.
        bool hadStaleEncoderInput = !gpuFrameMatchesCpuFrame && HasPreferredEncoderInputFrame;
        bool hadStaleEncoderSurface = !gpuFrameMatchesCpuFrame && HasPreferredEncoderSurfaceFrame;
        // Without a GPU frame there is nothing to disagree with, so the packet counts as matched.
        // A later call that passes true also clears an earlier stale state.
        GpuFrameMatchesCpuFrame = (!HasGpuFrame) || gpuFrameMatchesCpuFrame;
        // For example, with a resident GPU frame and false passed in, the match flag becomes false
        // and both preferred encoder forms are dropped. With no GPU frame but a preferred input
        // frame, that input is still dropped because it was prepared from the old CPU frame.
        if (hadStaleEncoderInput || !GpuFrameMatchesCpuFrame)
        {
            InvalidatePreferredEncoderInputFrame("CPU boundary frame changed after preferred encoder input was prepared.");
        }

        if (hadStaleEncoderSurface || !GpuFrameMatchesCpuFrame)
        {
            InvalidatePreferredEncoderSurfaceFrame("CPU boundary frame changed after preferred encoder surface was prepared; stale GPU surface may not be encoded.");
        }

        Gpu.GpuResourceRuntimeCounters.GpuFramePacketCpuBoundaryUpdated(hadStaleEncoderInput || hadStaleEncoderSurface || !GpuFrameMatchesCpuFrame);
    }

    /// <summary>
    /// Does nothing when no preferred input is attached, so the reason text and counter change only
    /// on a real invalidation. The frame is unset here, not disposed.
    /// </summary>
    public void InvalidatePreferredEncoderInputFrame(string reason)
    {
        if (PreferredEncoderInputFrame == null)
        {
            return;
        }

        PreferredEncoderInputFrame = null;
        PreferredEncoderInputReason = string.IsNullOrWhiteSpace(reason) ? string.Empty : reason.Trim();
        Gpu.GpuResourceRuntimeCounters.GpuFramePacketPreferredEncoderInputInvalidated();
    }

    /// <summary>
    /// Replaces any earlier preferred input without disposing it. Unlike the surface setter, this
    /// one has no staleness check.
    /// </summary>
    public void SetPreferredEncoderInputFrame(RawFrame frame, string reason)
    {
        PreferredEncoderInputFrame = frame ?? throw new ArgumentNullException(nameof(frame));
        PreferredEncoderInputReason = string.IsNullOrWhiteSpace(reason) ? string.Empty : reason.Trim();
        Gpu.GpuResourceRuntimeCounters.GpuFramePacketPreferredEncoderInputAttached(GpuFrameFormatPolicy.Normalize(frame.PixelFormat), HasGpuFrame);
    }

    public void SetPreferredEncoderSurfaceFrame(NativeGpuSurfaceFrame surfaceFrame, string reason)
    {
        if (surfaceFrame == null)
        {
            throw new ArgumentNullException(nameof(surfaceFrame));
        }

        if (!surfaceFrame.IsGpuResident)
        {
            throw new InvalidOperationException("[GPU_FRAME_PACKET_ENCODER_SURFACE_NOT_RESIDENT] Preferred encoder surface must be GPU resident.");
        }

        // Either the surface's own read flag or its metadata's encoder-ready flag is enough.
        if (!surfaceFrame.CanEncoderRead && !surfaceFrame.Metadata.IsEncoderReady)
        {
            throw new InvalidOperationException("[GPU_FRAME_PACKET_ENCODER_SURFACE_NOT_READY] Preferred encoder surface must be marked encoder-ready.");
        }

        // Runs after the surface checks and before anything changes, so a throw here leaves the
        // current preferred surface in place.
        GpuFrameAuthorityPolicy.ThrowIfPreferredEncoderSurfaceWouldBeStale(this, reason);

        // The outgoing surface is disposed before the new one takes its place, because the packet
        // owns its preferred surface.
        PreferredEncoderSurfaceFrame?.Dispose();
        PreferredEncoderSurfaceFrame = surfaceFrame;
        PreferredEncoderSurfaceReason = string.IsNullOrWhiteSpace(reason) ? string.Empty : reason.Trim();
        Gpu.GpuResourceRuntimeCounters.GpuFramePacketPreferredEncoderSurfaceAttached(surfaceFrame.Metadata.PixelFormat.ToString(), surfaceFrame.CanEncoderRead, HasGpuFrame);
    }

    /// <summary>
    /// Unlike the input invalidation, this disposes the surface before unsetting it, and a packet
    /// without a preferred surface is left unchanged.
    /// </summary>
    public void InvalidatePreferredEncoderSurfaceFrame(string reason)
    {
        if (PreferredEncoderSurfaceFrame == null)
        {
            return;
        }

        PreferredEncoderSurfaceFrame.Dispose();
        PreferredEncoderSurfaceFrame = null;
        PreferredEncoderSurfaceReason = string.IsNullOrWhiteSpace(reason) ? string.Empty : reason.Trim();
        Gpu.GpuResourceRuntimeCounters.GpuFramePacketPreferredEncoderSurfaceInvalidated();
    }

    /// <summary>
    /// The preferred encoder surface is always disposed, while the GPU handle and the native
    /// surface are disposed only when the packet owns them. CPU frames are not disposed here.
    /// Repeated calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        PreferredEncoderSurfaceFrame?.Dispose();
        if (OwnsGpuFrame)
        {
            GpuFrame?.Dispose();
            NativeSurfaceFrame?.Dispose();
        }
    }
}
