/*
 * Hands a CPU RGBA frame, such as one read from FFmpeg's standard output, to a single registered
 * uploader that turns it into a GPU surface. Register installs the uploader process-wide and
 * replaces any earlier one. TryUploadRgbaToSurface checks the job gates, the frame size and the
 * uploader's readiness in order, and reports the first failure through reason instead of throwing.
 */
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;
using Serilog;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.VideoInput;

public static class NativeGpuCpuFrameSurfaceUploadRouter
{
    private static readonly object Sync = new();
    private static readonly ILogger Log = Serilog.Log.ForContext(typeof(NativeGpuCpuFrameSurfaceUploadRouter));
    /// <summary>
    /// Read and written only under Sync; it is null until Register is called, and every upload
    /// fails until then.
    /// </summary>
    private static INativeGpuCpuFrameSurfaceUploader? _uploader;

    public static void Register(INativeGpuCpuFrameSurfaceUploader uploader)
    {
        if (uploader == null) throw new ArgumentNullException(nameof(uploader));
        lock (Sync)
        {
            _uploader = uploader;
        }
        Log.Information("[NATIVE_GPU_SURFACE_UPLOAD_BRIDGE_REGISTERED] Uploader={Uploader}", uploader.Name);
    }

    public static bool TryUploadRgbaToSurface(RenderJob? job, byte[] rgba, int width, int height, TimeSpan timestamp, long frameIndex, string? sourceId, string? debugName, out NativeGpuSurfaceFrame? surface, out string reason)
    {
        surface = null;
        reason = string.Empty;
        if (job == null)
        {
            reason = "RenderJob is null.";
            return false;
        }

        var os = job.OutputSettings;
        if (os == null)
        {
            reason = "Output settings missing.";
            return false;
        }

        // The global hard gate is checked before any job flag, so job settings alone cannot enable
        // the bridge.
        var nativeEnabled = NativeGpuPipelineRuntimeSettings.Resolve(job).Enabled;
        if (!nativeEnabled)
        {
            reason = "Native GPU global hard gate is disabled.";
            return false;
        }

        if (!os.EnableNativeGpuVideoDecodeSurfaceInput || !os.EnableNativeGpuFfmpegStdoutSurfaceUploadBridge)
        {
            reason = "Native surface upload bridge disabled.";
            return false;
        }

        if (!os.AllowNativeGpuFfmpegStdoutDecodeBridge)
        {
            reason = "FFmpeg stdout decode bridge is not allowed for this Native GPU job.";
            return false;
        }

        // The buffer must hold exactly four bytes per pixel: 1920 by 1080 needs 8,294,400 bytes,
        // and a buffer one byte longer or shorter is refused.
        if (rgba == null || rgba.Length != width * height * 4)
        {
            reason = "Input is not a valid RGBA frame.";
            return false;
        }

        INativeGpuCpuFrameSurfaceUploader? uploader;
        // The reference is copied under the lock and used outside it, so a slow upload does not
        // block Register.
        lock (Sync) uploader = _uploader;
        if (uploader == null)
        {
            reason = "No native GPU CPU-frame surface uploader registered.";
            return false;
        }

        // On refusal, the uploader's own reason is passed back unchanged.
        if (!uploader.CanUpload(job, width, height, "rgba", out reason))
            return false;

        try
        {
            surface = uploader.UploadRgba(job, rgba, width, height, timestamp, frameIndex, sourceId, debugName);
            reason = "FFmpeg stdout frame uploaded into GPU surface bridge. Decode is still a visible bridge; effect input can now start from a resident surface.";
            RalmeDor.Core.Diagnostics.ObvovoLogThrottle.Debug(Log, "NATIVE_GPU_SURFACE_UPLOAD_BRIDGE_FRAME",
                "[NATIVE_GPU_SURFACE_UPLOAD_BRIDGE_FRAME] Job={JobId} Uploader={Uploader} Frame={Frame} Size={Width}x{Height} Source={Source} Reason={Reason}",
                job.JobId, uploader.Name, frameIndex, width, height, sourceId ?? string.Empty, reason);
            return true;
        }
        catch (Exception ex)
        {
            // Uploader exceptions do not escape: the message becomes the reason, surface stays
            // null, and the warning log keeps the full exception.
            reason = ex.Message;
            Log.Warning(ex, "[NATIVE_GPU_SURFACE_UPLOAD_BRIDGE_FAIL] Job={JobId} Frame={Frame} Size={Width}x{Height} Source={Source} Reason={Reason}",
                job.JobId, frameIndex, width, height, sourceId ?? string.Empty, reason);
            return false;
        }
    }
}
