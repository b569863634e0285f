/*
 * Checks whether a video file can be decoded straight into D3D11 GPU surfaces through Media
 * Foundation and, if so, streams the decoded frames. CanDecode runs a series of checks in order
 * and reports the first failure through reason: the request itself, whether the file exists, the
 * extension, Media Foundation availability, and a trial device-manager bridge on the shared D3D11
 * device. DecodeAsync repeats those checks, then passes the request to a source-reader decoder
 * bound to the same shared device and forwards its frames, logging the start and the count
 * produced.
 */
using System.IO;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.App.RenderEngineV2.NativeGpu.MediaFoundation;
using RalmeDor.Core.RenderEngineV2.NativeGpu.VideoInput;
using CoreLog = Serilog.Log;

namespace RalmeDor.App.RenderEngineV2.NativeGpu;

internal sealed class D3D11NativeGpuVideoSurfaceDecoder : INativeGpuVideoSurfaceDecoder
{
    private static readonly Serilog.ILogger Log = CoreLog.ForContext<D3D11NativeGpuVideoSurfaceDecoder>();

    public string Name => "D3D11.MediaFoundation.TrueSurfaceDecoder";

    public bool CanDecode(NativeGpuVideoSurfaceDecodeRequest request, out string reason)
    {
        if (request == null)
        {
            reason = "Decode request is null.";
            return false;
        }

        if (!request.IsValid(out reason))
            return false;

        if (!File.Exists(request.VideoPath))
        {
            reason = "Video file does not exist: " + request.VideoPath;
            return false;
        }

        if (!IsSupportedContainer(request.VideoPath))
        {
            reason = "MediaFoundation D3D11 surface decoder supports MP4/MOV/M4V/H264/H265/AVI/WMV inputs only.";
            return false;
        }

        if (!D3D11NativeGpuMediaFoundationServices.IsAvailable(out reason))
            return false;

        // The bridge is only a trial that proves the shared device can be wrapped, so it is
        // disposed at once on success. On failure, reason keeps the text set by TryCreate.
        if (!MediaFoundationD3D11DeviceManagerBridge.TryCreate(
                GpuD3D11SharedContext.Instance.Executor.Device,
                out MediaFoundationD3D11DeviceManagerBridge? bridge,
                out reason) ||
            bridge == null)
        {
            return false;
        }

        bridge.Dispose();
        reason = "MediaFoundation D3D11 true-surface decoder is available.";
        return true;
    }

    public async IAsyncEnumerable<NativeGpuDecodedSurfaceFrame> DecodeAsync(
        NativeGpuVideoSurfaceDecodeRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Because this is an async iterator, the check and the exception run on the first
        // MoveNextAsync, not when DecodeAsync is called.
        if (!CanDecode(request, out string reason))
            throw new InvalidOperationException("[NATIVE_GPU_TRUE_SURFACE_DECODE_NOT_AVAILABLE] " + reason);

        var reader = new MediaFoundationSourceReaderD3D11SurfaceDecoder(
            GpuD3D11SharedContext.Instance.Executor.Device);

        int produced = 0;

        Log.Information(
            "[NATIVE_GPU_VIDEO_TRUE_SURFACE_DECODE_ACTIVE] Backend={Backend} Path={Path} Frames={Frames} Size={Width}x{Height} Fps={Fps:F3} CpuBoundary=false FFmpegStdout=false",
            Name,
            request.VideoPath,
            request.FrameCount,
            request.Width,
            request.Height,
            request.FrameRate);

        await foreach (NativeGpuDecodedSurfaceFrame? frame in reader
                           .DecodeAsync(request, cancellationToken)
                           .ConfigureAwait(false))
        {
            // Checks cancellation after every frame, so the consumer stops promptly even if the
            // inner reader does not check.
            cancellationToken.ThrowIfCancellationRequested();
            produced++;
            yield return frame;
        }

        // Runs only when the inner stream ends normally, so cancellation or a decode exception
        // skips this log.
        Log.Information(
            "[NATIVE_GPU_VIDEO_TRUE_SURFACE_DECODE_DONE] Backend={Backend} Frames={Frames} CpuBoundary=false FFmpegStdout=false Path={Path}",
            Name,
            produced,
            request.VideoPath);
    }

    private static bool IsSupportedContainer(string path)
    {
        // The extension is lower-cased, so "clip.MOV" becomes ".mov" and is accepted. A path with
        // no extension yields an empty string and is rejected.
        string ext = Path.GetExtension(path)?.ToLowerInvariant() ?? string.Empty;

        return ext == ".mp4" ||
               ext == ".m4v" ||
               ext == ".mov" ||
               ext == ".avi" ||
               ext == ".wmv" ||
               ext == ".h264" ||
               ext == ".h265" ||
               ext == ".hevc";
    }
}
