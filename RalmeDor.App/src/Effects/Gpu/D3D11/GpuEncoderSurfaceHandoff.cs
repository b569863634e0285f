using System;
using Serilog;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.NativeGpu;
using RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace RalmeDor.App.Effects.Gpu.D3D11;

/// <summary>
/// GPU-main encoder boundary helper.
/// Once a frame is renderable and healthy, an encoder-ready GPU surface may be attached.
/// The internal GPU residents remain rendering-format-only. This helper promotes renderable
/// RGBA/BGRA frames to true DXGI NV12 surfaces before MediaFoundation encode; no fake NV12 wrappers.
/// </summary>
internal static class GpuEncoderSurfaceHandoff
{
    private static readonly ILogger Log = global::Serilog.Log.ForContext(typeof(GpuEncoderSurfaceHandoff));

    /// <summary>
    /// Attaches an encoder-ready GPU NV12 surface for a finished frame.
    /// This is the preferred boundary once RenderEngineV2 owns the frame.
    /// </summary>
    public static bool TryAttachPreferredEncoderSurface(
        GpuFramePacket packet,
        ID3D11Texture2D texture,
        TimeSpan timestamp,
        TimeSpan duration,
        long frameIndex,
        string debugName,
        out string? reason)
    {
        // Reason starts empty rather than null on every path, and is set to a message on each
        // failure.
        reason = string.Empty;

        if (packet is null)
        {
            reason = "Packet is null.";
            return false;
        }

        if (texture is null)
        {
            reason = "Texture is null.";
            return false;
        }

        Texture2DDescription desc;
        try
        {
            // A zero native pointer means the COM object is released; reading Description on it
            // would fault.
            if (texture.NativePointer == IntPtr.Zero)
            {
                reason = "Texture native pointer is zero/disposed.";
                return false;
            }

            // The description is captured once so that the success and failure logs below report
            // the same format and size.
            desc = texture.Description;
        }
        catch (Exception descriptionEx)
        {
            reason = $"Texture description could not be read before NV12 handoff: {descriptionEx.GetType().Name}: {descriptionEx.Message}";
            Log.Warning(descriptionEx,
                "[GPU_ENCODER_NV12_SURFACE_HANDOFF_TEXTURE_INVALID] Debug={DebugName}",
                debugName);
            return false;
        }

        // Zero-sized textures are rejected before any NV12 surface is created.
        if (desc.Width == 0 || desc.Height == 0)
        {
            reason = "Texture has invalid dimensions.";
            return false;
        }

        try
        {
            // GPU-main strict mode: renderable RGBA/BGRA frames are explicitly converted into DXGI NV12 textures.
            // They are distinct from the internal resident texture and do not wrap fake NV12.
            D3D11GpuRgbaToNv12EncoderSurfaceConverter converter = new(GpuD3D11SharedContext.Instance.Executor);
            // A true result with a null surface is treated as failure, so the packet never
            // receives a null surface.
            if (!converter.TryConvertToEncoderSurface(
                    texture,
                    timestamp,
                    duration,
                    frameIndex,
                    debugName: string.IsNullOrWhiteSpace(debugName) ? "GpuEncoderSurfaceHandoff" : debugName.Trim(),
                    out NativeGpuSurfaceFrame? encoderSurface,
                    out reason) ||
                encoderSurface is null)
            {
                // Prefixes the converter's own reason so the log shows both the handoff step and
                // the cause.
                reason = "Could not create a real DXGI NV12 encoder surface. " + reason;
                return false;
            }

            packet.SetPreferredEncoderSurfaceFrame(
                encoderSurface,
                "GPU-main encoder boundary: renderable RGBA/BGRA was converted to a true DXGI NV12 surface before MediaFoundation encode.");

            // The throttle key includes the source format, so each distinct format logs
            // independently.
            ObvovoLogThrottle.Debug(
                Log,
                "GPU_ENCODER_NV12_SURFACE_HANDOFF_ATTACHED|" + desc.Format,
                $"[GPU_ENCODER_NV12_SURFACE_HANDOFF_ATTACHED] SourceFormat={{Format}} EncoderFormat=NV12 Size={{W}}x{{H}} FrameIndex={{FrameIndex}} Debug={{DebugName}}",
                desc.Format,
                desc.Width,
                desc.Height,
                frameIndex,
                debugName);
            return true;
        }
        catch (Exception ex)
        {
            // Only the message is returned; the full exception goes to the warning log.
            reason = ex.Message;
            Log.Warning(ex,
                "[GPU_ENCODER_NV12_SURFACE_HANDOFF_ATTACH_FAIL] Format={Format} Size={W}x{H} Debug={DebugName}",
                desc.Format,
                desc.Width,
                desc.Height,
                debugName);
            return false;
        }
    }

    /// <summary>
    /// Only NV12 counts as encoder-ready; RGBA/BGRA must go through the converter first.
    /// </summary>
    public static bool IsSupportedEncoderSurfaceFormat(Format format)
    {
        return format == Format.NV12;
    }
}
