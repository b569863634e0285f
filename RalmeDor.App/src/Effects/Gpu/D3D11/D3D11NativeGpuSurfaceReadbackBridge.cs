/*
 * Copies a GPU-resident BGRA8 or RGBA8 texture from a native surface frame into a CPU-side
 * RawFrame using the executor's D3D11 device and context. CanReadback checks the frame's format,
 * texture and size, and ReadbackToRawFrame repeats that check before copying. A size policy then
 * runs for boundary names containing "Beat" and throws when a frame is too large for an allowed
 * boundary. The staging-resource cache is shared across readbacks and released on Dispose.
 */
using System;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;
using Vortice.Direct3D11;
using Vortice.DXGI;
using ILogger = Serilog.ILogger;
using ObvovoLog = RalmeDor.Core.Diagnostics.ObvovoLogThrottle;

namespace RalmeDor.App.Effects.Gpu.D3D11
{
    /// <summary>
    /// D3D11 implementation of the native GPU surface readback bridge.
    /// </summary>
    internal sealed class D3D11NativeGpuSurfaceReadbackBridge : INativeGpuSurfaceReadbackBridge, IDisposable
    {
        private readonly GpuD3D11ShaderExecutor _executor;
        /// <summary>
        /// Built on the executor's device and passed to every readback call; this bridge owns it
        /// and disposes it.
        /// </summary>
        private readonly GpuD3D11ResourceCache _resources;
        private bool _disposed;

        public D3D11NativeGpuSurfaceReadbackBridge(GpuD3D11ShaderExecutor executor)
        {
            _executor = executor ?? throw new ArgumentNullException(nameof(executor));
            _resources = new GpuD3D11ResourceCache(_executor.Device);
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, which is reported through reason;
        /// reason stays empty only when every check passes.
        /// </summary>
        public bool CanReadback(NativeGpuSurfaceFrame frame, out string reason)
        {
            reason = string.Empty;
            if (frame is null)
            {
                reason = "Frame is null.";
                return false;
            }
            if (frame.Metadata.PixelFormat != NativeGpuSurfacePixelFormat.Bgra8 &&
                frame.Metadata.PixelFormat != NativeGpuSurfacePixelFormat.Rgba8)
            {
                reason = $"Only RGBA8/BGRA8 readback is supported by this bridge; got {frame.Metadata.PixelFormat}.";
                return false;
            }

            // Accepts a bare ID3D11Texture2D or either lease type; any other resource object is
            // rejected.
            var texture = ResolveTexture(frame.NativeResource);
            if (texture is null)
            {
                reason = "Frame does not carry a D3D11 ID3D11Texture2D/lease resource.";
                return false;
            }

            var desc = texture.Description;
            // Bgra8 must map to B8G8R8A8_UNorm and Rgba8 to R8G8B8A8_UNorm, so an RGBA texture
            // labelled Bgra8 fails here.
            var expectedFormat = frame.Metadata.PixelFormat == NativeGpuSurfacePixelFormat.Bgra8
                ? Format.B8G8R8A8_UNorm
                : Format.R8G8B8A8_UNorm;
            if (desc.Format != expectedFormat)
            {
                reason = $"Expected {expectedFormat}; got {desc.Format}.";
                return false;
            }
            // Texture dimensions are unsigned and are cast to int to compare with the metadata.
            if ((int)desc.Width != frame.Metadata.Width || (int)desc.Height != frame.Metadata.Height)
            {
                reason = $"Texture shape {desc.Width}x{desc.Height} does not match metadata {frame.Metadata.Width}x{frame.Metadata.Height}.";
                return false;
            }
            return true;
        }

        public RawFrame ReadbackToRawFrame(NativeGpuSurfaceFrame frame, string boundaryName)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(D3D11NativeGpuSurfaceReadbackBridge));
            // Validation comes before the policy check so that the policy only sees frames with a
            // resolvable texture and a supported format.
            if (!CanReadback(frame, out string reason))
                throw new InvalidOperationException("[D3D11_NATIVE_SURFACE_READBACK_REJECTED] " + reason);

            EnforceBeatHotPathReadbackPolicy(frame, boundaryName);

            // CanReadback has just confirmed that this resolves to a texture.
            var texture = ResolveTexture(frame.NativeResource)!;
            if (frame.Metadata.PixelFormat == NativeGpuSurfacePixelFormat.Bgra8)
            {
                var pixels = GpuTextureUtils.ReadBackBgraFromBgraTexture(
                    _executor.Device,
                    _executor.Context,
                    _resources,
                    texture,
                    frame.Metadata.Width,
                    frame.Metadata.Height);
                // The format tag "bgra" or "rgba" matches the branch, and the frame keeps the
                // source timestamp.
                return new RawFrame(pixels, frame.Metadata.Width, frame.Metadata.Height, "bgra", frame.Metadata.Timestamp);
            }

            {
                var pixels = GpuTextureUtils.ReadBackRgbaFromRgbaTexture(
                    _executor.Device,
                    _executor.Context,
                    _resources,
                    texture,
                    frame.Metadata.Width,
                    frame.Metadata.Height);
                return new RawFrame(pixels, frame.Metadata.Width, frame.Metadata.Height, "rgba", frame.Metadata.Timestamp);
            }
        }

        /// <summary>
        /// Only boundaries containing "Beat" are limited. For example, "BeatAnalysisStep" at
        /// 384x640 passes, while the same name at 1920x1080 logs a warning and throws.
        /// </summary>
        private static void EnforceBeatHotPathReadbackPolicy(NativeGpuSurfaceFrame frame, string? boundaryName)
        {
            // A null boundary becomes empty, so it never matches "Beat" and skips the policy.
            var normalizedBoundary = boundaryName ?? string.Empty;
            var width = frame.Metadata.Width;
            var height = frame.Metadata.Height;

            bool beatHotPath = normalizedBoundary.Contains("Beat", StringComparison.OrdinalIgnoreCase);
            if (!beatHotPath)
            {
                return;
            }

            // The pixel count is used only for logging, and negative sizes are clamped to zero.
            var pixels = Math.Max(0, width) * Math.Max(0, height);
            // Width and height caps apply to each side separately: 360x640 passes, but 640x360
            // fails this clause.
            bool poseTrackReadback =
                normalizedBoundary.Contains("BeatPoseTrack", StringComparison.OrdinalIgnoreCase) &&
                width <= 360 &&
                height <= 640;
            bool allowedAnalysisReadback =
                (normalizedBoundary.Contains("BeatAnalysis", StringComparison.OrdinalIgnoreCase) ||
                 normalizedBoundary.Contains("BeatDanceMotion", StringComparison.OrdinalIgnoreCase) ||
                 normalizedBoundary.Contains("BeatGpuMotion", StringComparison.OrdinalIgnoreCase)) &&
                width <= 384 &&
                height <= 640;
            // This is the only large allowance, up to 1280 on each side.
            bool explicitBeatLabPreviewEncodeBoundary =
                normalizedBoundary.Contains("BeatLabPreviewFfmpegEncodeBoundary", StringComparison.OrdinalIgnoreCase) &&
                width <= 1280 &&
                height <= 1280;
            if (poseTrackReadback || allowedAnalysisReadback || explicitBeatLabPreviewEncodeBoundary)
            {
                // The throttle key joins the event tag with the boundary name, so each boundary is
                // keyed apart.
                ObvovoLog.Information(Log, "BEAT_GPU_READBACK_POLICY_ALLOWED_V1|" + normalizedBoundary,
                    "[BEAT_GPU_READBACK_POLICY_ALLOWED_V1] Boundary={Boundary} Size={Width}x{Height} Pixels={Pixels} Reason=TinyAnalysisOrExplicitBeatLabPreviewEncodeBoundary",
                    normalizedBoundary,
                    width,
                    height,
                    pixels);
                return;
            }

            ObvovoLog.Warning(Log, "BEAT_GPU_READBACK_POLICY_REJECTED_V1|" + normalizedBoundary,
                "[BEAT_GPU_READBACK_POLICY_REJECTED_V1] Boundary={Boundary} Size={Width}x{Height} Pixels={Pixels} Reason=Beat hotpath full-frame CPU readback is not allowed; keep frame GPU-resident or add an explicit tiny analysis boundary.",
                normalizedBoundary,
                width,
                height,
                pixels);
            // The exception message repeats the boundary and size so callers can see what was
            // rejected.
            throw new InvalidOperationException("[BEAT_GPU_READBACK_POLICY_REJECTED_V1] " + normalizedBoundary + " " + width + "x" + height);
        }

        public void Dispose()
        {
            // Repeated calls do nothing, so the cache is disposed once.
            if (_disposed) return;
            _disposed = true;
            _resources.Dispose();
        }

        /// <summary>
        /// Leases are unwrapped to the texture they hold, and anything else yields null.
        /// </summary>
        private static ID3D11Texture2D? ResolveTexture(object? resource) => resource switch
        {
            ID3D11Texture2D texture => texture,
            GpuTextureLease lease => lease.Texture,
            GpuRenderTargetSurfaceLease lease => lease.Texture,
            _ => null
        };

        private static readonly ILogger Log = Serilog.Log.ForContext<D3D11NativeGpuSurfaceReadbackBridge>();
    }
}
