/*
 * Decodes a short run of frames from a video file at a small size on the shared D3D11 device and
 * reads each one back to CPU memory as raw RGBA. A decode request is built from the caller's
 * start, rate and count. Frames are then pulled from the decoder's async stream one at a time,
 * checked, read back and time-stamped. The call succeeds only with at least two frames, and every
 * failure returns false with a reason instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Serilog;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.App.RenderEngineV2.NativeGpu;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.NativeGpu.VideoInput;

namespace RalmeDor.App.Features.BeatMusic.GpuAnalysis;

internal static class BeatGpuTinyFrameSamplerV2
{
    private static readonly ILogger Log = Serilog.Log.ForContext(typeof(BeatGpuTinyFrameSamplerV2));

    public static bool TryReadRgbaFrames(
        string videoPath,
        int width,
        int height,
        double fps,
        double sourceStartSeconds,
        int frameCount,
        string purpose,
        out List<BeatGpuTinyFrame> frames,
        out string reason)
    {
        // Both outs are initialised first so the gate checks below can return at once.
        frames = new List<BeatGpuTinyFrame>();
        reason = string.Empty;

        // When the hot-path policy blocks the call, it supplies its own reason.
        if (!BeatGpuHotPathPolicy.IsEnabled(out reason)) return false;
        if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath)) { reason = "missing video path"; return false; }
        if (width <= 0 || height <= 0 || fps <= 0 || frameCount <= 0) { reason = "invalid tiny-frame request"; return false; }

        try
        {
            // Duration covers frameCount frames at the given rate with a 0.05 s floor: 60 frames
            // at 30 fps ask for 2 s, while 1 frame at 30 fps gives 0.033 s, raised to 0.05 s.
            // Rates below 1 are treated as 1 here and in the timestamps.
            var request = new NativeGpuVideoSurfaceDecodeRequest
            {
                Job = new RenderJob { Name = "BeatGpuTinyAnalysis", CardKind = RalmeDor.Core.Obdemex.Models.ObdemexCardKind.SilentPlayer },
                VideoPath = videoPath,
                Width = width,
                Height = height,
                FrameRate = fps,
                SourceStartSeconds = Math.Max(0, sourceStartSeconds),
                DurationSeconds = Math.Max(0.05, frameCount / Math.Max(1, fps)),
                FrameCount = frameCount,
                SourceId = "BeatGpuAnalysis:" + Path.GetFileName(videoPath),
                Purpose = purpose + ":BeatAnalysisGpuDecodeUnshapedVpScale"
            };

            var decoder = new D3D11NativeGpuVideoSurfaceDecoder();
            if (!decoder.CanDecode(request, out reason)) return false;

            // One readback bridge serves every frame and is disposed when the method exits.
            using var readback = new D3D11NativeGpuSurfaceReadbackBridge(GpuD3D11SharedContext.Instance.Executor);
            // The async stream is driven synchronously, so the calling thread blocks on each
            // MoveNextAsync.
            var enumerator = decoder.DecodeAsync(request, System.Threading.CancellationToken.None).GetAsyncEnumerator();
            try
            {
                var index = 0;
                // Stops after frameCount frames even if the decoder yields more, or earlier if the
                // stream ends.
                while (frames.Count < frameCount && enumerator.MoveNextAsync().AsTask().GetAwaiter().GetResult())
                {
                    // Each decoded frame is disposed at the end of its iteration, after its
                    // readback.
                    using var decoded = enumerator.Current;
                    if (!decoded.IsGpuResident) { reason = "decoded frame is not GPU-resident"; return false; }
                    if (!readback.CanReadback(decoded.Surface, out var readbackReason)) { reason = "decoded frame not GPU-readable RGBA: " + readbackReason; return false; }
                    var raw = readback.ReadbackToRawFrame(decoded.Surface, request.Purpose);
                    // Data must hold at least width*height*4 bytes, four per RGBA pixel; 64x36,
                    // for example, needs 9216.
                    if (raw.Width != width || raw.Height != height || raw.Data.Length < width * height * 4)
                    {
                        reason = $"tiny surface shape mismatch {raw.Width}x{raw.Height}; expected {width}x{height}";
                        return false;
                    }

                    // Timestamps count from the first sampled frame, not from sourceStartSeconds:
                    // index 15 at 30 fps is 0.5 s.
                    var time = frameCount <= 1 ? 0 : index / Math.Max(1, fps);
                    frames.Add(new BeatGpuTinyFrame(time, raw.Data, raw.Width, raw.Height));
                    index++;
                }
            }
            finally
            {
                // Runs on success and on every early return so the decoder's stream is released.
                enumerator.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }

            // A single frame is rejected, so a request with frameCount 1 can never succeed.
            if (frames.Count < 2)
            {
                reason = "D3D11 sampler produced too few frames.";
                return false;
            }

            Log.Information(
                "[BEAT_D3D11_TINY_FRAME_SAMPLER_V2] Source={Source} Purpose={Purpose} Frames={Frames} Size={Width}x{Height} Fps={Fps:0.###} SourceStart={Start:0.000} NativeSurfaceDecode=true TinyReadback=true OpenCvVideoCapture=false FullFrameCpuDecode=false",
                Path.GetFileName(videoPath),
                purpose,
                frames.Count,
                width,
                height,
                fps,
                sourceStartSeconds);
            reason = "D3D11 true-surface tiny frame sampler succeeded.";
            return true;
        }
        catch (Exception ex)
        {
            reason = ex.GetType().Name + ": " + ex.Message;
            Log.Warning(ex, "[BEAT_D3D11_TINY_FRAME_SAMPLER_FALLBACK_V2] Source={Source} Purpose={Purpose} Reason={Reason} OpenCvFallback=true", Path.GetFileName(videoPath), purpose, reason);
            // Frames read before the exception are discarded, so this path returns an empty list.
            frames.Clear();
            return false;
        }
    }
}
