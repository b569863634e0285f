/*
 * Converts an NV12 texture into a new color texture on the same device, owned by the caller, using
 * a video processor. It tries BGRA8 first and RGBA8 only when BGRA8 fails. Each attempt creates a
 * target, runs D3D11VideoProcessorNv12Bridge on the device's immediate context and flushes. A
 * failed attempt disposes its target and records a reason, and if both attempts fail the exception
 * carries both reasons. Calls share that immediate context, so they must not overlap with other
 * use of it.
 */
using System;
using RalmeDor.Core.Diagnostics;
using Serilog;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace RalmeDor.App.Effects.Gpu.D3D11
{
    /// <summary>
    /// Converts a D3D11 NV12 texture into a GPU-owned BGRA (or RGBA) shader surface.
    /// No CPU frame readback.
    /// </summary>
    internal sealed class GpuNv12DecodeSurfaceToRgbaBridge : IDisposable
    {
        private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<GpuNv12DecodeSurfaceToRgbaBridge>();

        private readonly ID3D11Device _device;
        private readonly ID3D11DeviceContext _context;
        private bool _disposed;

        /// <summary>
        /// The object must wrap to a device; otherwise ArgumentException is thrown before the main
        /// constructor runs.
        /// </summary>
        public GpuNv12DecodeSurfaceToRgbaBridge(object device)
            : this(VorticeD3D11Factory.TryWrapDevice(device) ?? throw new ArgumentException("Object does not expose an ID3D11Device native pointer.", nameof(device)))
        {
        }

        public GpuNv12DecodeSurfaceToRgbaBridge(ID3D11Device device)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
            // Every conversion and flush goes through this context.
            _context = _device.ImmediateContext;
        }

        /// <summary>
        /// Wraps the object and hands it to the typed overload; an unwrappable object throws
        /// ArgumentException.
        /// </summary>
        public ID3D11Texture2D ConvertToOwnedRgbaTexture(object nv12Texture, int width, int height, string debugName, int sourceSubresourceIndex = 0)
        {
            ID3D11Texture2D source = VorticeD3D11Factory.TryWrapTexture2D(nv12Texture)
                ?? throw new ArgumentException("Object does not expose an ID3D11Texture2D native pointer.", nameof(nv12Texture));
            return ConvertToOwnedRgbaTexture(source, width, height, debugName, sourceSubresourceIndex);
        }

        public ID3D11Texture2D ConvertToOwnedRgbaTexture(ID3D11Texture2D nv12Texture, int width, int height, string debugName, int sourceSubresourceIndex = 0)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(GpuNv12DecodeSurfaceToRgbaBridge));
            if (nv12Texture == null) throw new ArgumentNullException(nameof(nv12Texture));

            Texture2DDescription sourceDesc = nv12Texture.Description;
            // The format is checked before the dimensions, so a non-NV12 source fails here
            // whatever size is requested.
            if (sourceDesc.Format != Format.NV12)
                throw new InvalidOperationException($"[GPU_NV12_DECODE_BRIDGE_BAD_FORMAT] Expected={Format.NV12} Actual={sourceDesc.Format}");
            // The exception names width even when only height is invalid.
            if (width <= 0 || height <= 0)
                throw new ArgumentOutOfRangeException(nameof(width), "NV12 decode bridge requires positive dimensions.");

            // Preferred path: output as BGRA8.
            if (TryConvertWithVideoProcessor(nv12Texture, width, height, sourceSubresourceIndex, Format.B8G8R8A8_UNorm, debugName, out ID3D11Texture2D? bgraOut, out string bgraReason)
                && bgraOut != null)
            {
                LogSuccess(debugName, width, height, "BGRA8", sourceSubresourceIndex);
                return bgraOut;
            }

            // RGBA fallback: used only if BGRA fails.
            if (TryConvertWithVideoProcessor(nv12Texture, width, height, sourceSubresourceIndex, Format.R8G8B8A8_UNorm, debugName, out ID3D11Texture2D? rgbaOut, out string rgbaReason)
                && rgbaOut != null)
            {
                LogSuccess(debugName, width, height, "RGBA8", sourceSubresourceIndex);
                return rgbaOut;
            }

            // Each reason is either the message from TryConvert or the message of an exception
            // caught during that attempt.
            throw new InvalidOperationException($"[GPU_NV12_DECODE_TO_COLOR_FAIL] D3D11 VideoProcessor could not convert NV12 to shader color surface. BGRA={bgraReason} RGBA={rgbaReason} Name={debugName}");
        }

        private bool TryConvertWithVideoProcessor(
            ID3D11Texture2D sourceNv12,
            int width,
            int height,
            int sourceSubresourceIndex,
            Format outputFormat,
            string debugName,
            out ID3D11Texture2D? output,
            out string reason)
        {
            // Outputs are reset first so every failing path leaves output null.
            output = null;
            reason = string.Empty;

            try
            {
                output = CreateColorTarget(width, height, outputFormat);
                // On failure the target made for this attempt is disposed, so a failed BGRA
                // attempt leaves no texture behind before the RGBA try.
                if (!D3D11VideoProcessorNv12Bridge.TryConvert(_device, _context, sourceNv12, output, sourceSubresourceIndex, out reason))
                {
                    output.Dispose();
                    output = null;
                    return false;
                }

                // Submits the queued conversion to the GPU before the texture is returned, without
                // waiting for it to finish.
                _context.Flush();
                return true;
            }
            catch (Exception ex)
            {
                // Also covers a failure in CreateColorTarget, when output is still null.
                try { output?.Dispose(); } catch { }
                output = null;
                reason = ex.Message;
                Log.Warning(ex, "[GPU_NV12_DECODE_VIDEO_PROCESSOR_FAIL] Name={Name} OutputFormat={Format} Reason={Reason}", debugName, outputFormat, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Bound as render target and shader resource so the conversion can write it and shaders
        /// can then sample it.
        /// </summary>
        private ID3D11Texture2D CreateColorTarget(int width, int height, Format format)
        {
            Texture2DDescription desc = new()
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = format,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.None,
                MiscFlags = ResourceOptionFlags.None
            };
            return VorticeD3D11Factory.CreateTexture2D(_device, desc);
        }

        private static void LogSuccess(string debugName, int width, int height, string outputFormat, int sourceSubresourceIndex)
        {
            // The throttle key is built from output format and size, so each format and size
            // combination is tracked separately.
            ObvovoLogThrottle.Debug(Log, "GPU_NV12_DECODE_SURFACE_TO_COLOR_OK|" + outputFormat + "|" + width + "x" + height, "[GPU_NV12_DECODE_SURFACE_TO_RGBA_OK] Name={Name} Size={W}x{H} SourceFormat=NV12 OutputFormat={OutputFormat} SourceSubresource={Subresource} Mode=D3D11VideoProcessor CpuBoundary=false", debugName, width, height, outputFormat, sourceSubresourceIndex);
        }

        /// <summary>
        /// Only sets the flag, leaving device and context untouched. Later conversions throw
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
        }
    }
}
