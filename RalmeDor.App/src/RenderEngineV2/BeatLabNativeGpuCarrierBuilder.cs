/*
 * Builds an MP4 from a list of source windows by decoding each output frame on the GPU, converting
 * it to an NV12 encoder surface and passing it to a Media Foundation writer, then checking the
 * file before recording it on the card data. TryBuildNativeCarrier checks the inputs, turns the
 * windows into per-window frame plans, and waits synchronously while the writer pulls packets
 * lazily from ReadPacketsAsync, so decode and encode run one frame at a time. The finished file
 * must pass a size check, a frame-coverage check and a low-resolution brightness probe. If a check
 * fails or an exception is thrown, the output file is deleted and the method returns false with a
 * short reason so the caller can fall back. ReadPacketsAsync keeps one running frame counter that
 * sets both the output timestamps and which frames get the costly surface scans.
 */
using System.Diagnostics;
using System.IO;
using RalmeDor.Core;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using RalmeDor.App.Features.BeatMusic;
using RalmeDor.App.Features.BeatMusic.GpuAnalysis;
using RalmeDor.App.RenderEngineV2.NativeGpu;
using RalmeDor.App.RenderEngineV2.NativeGpu.MediaFoundation;
using SharpGen.Runtime;
using Vortice.Direct3D11;

namespace RalmeDor.App.RenderEngineV2;

/// <summary>
/// BeatLab optional carrier builder. It is a parallel v2 pipeline: it does not call the
/// old rawvideo-stdin/FFmpeg MP4 carrier builder. Success requires a real encoded MP4.
/// </summary>
internal static class BeatLabNativeGpuCarrierBuilder
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext(typeof(BeatLabNativeGpuCarrierBuilder));

    /// <summary>
    /// Returns true only after the writer finishes, the file is larger than 4096 bytes, it has all
    /// but at most two of the expected frames, and the brightness probe passes. Only then are the
    /// path, build time, summary and locked duration written to data and the carrier registered.
    /// The reason is set on every exit path, on success as well as on failure.
    /// </summary>
    public static bool TryBuildNativeCarrier(
        BeatMusicCardData data,
        IReadOnlyList<BeatMusicCandidateSourceWindow> windows,
        string outputPath,
        int width,
        int height,
        int fps,
        out string reason)
    {
        reason = string.Empty;
        if (data is null || windows is null || windows.Count == 0) { reason = "Native carrier requires at least one source window."; return false; }
        // The policy sets the out reason itself, so a disabled hot path returns whatever text the
        // policy gave.
        if (!BeatGpuHotPathPolicy.IsEnabled(out reason)) return false;
        if (string.IsNullOrWhiteSpace(outputPath) || !outputPath.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)) { reason = "invalid output path"; return false; }
        // Every source file is checked before the try block, so a missing input never deletes an
        // existing output.
        if (windows.Any(x => string.IsNullOrWhiteSpace(x.SourcePath) || !File.Exists(x.SourcePath))) { reason = "one or more source windows are missing files"; return false; }

        try
        {
            var plans = BeatNativeGpuCarrierTimebaseV3.Build(windows, fps);
            if (plans.Count == 0 || plans.Any(x => x.FrameCount <= 0)) { reason = "one or more source windows have invalid duration/timebase"; return false; }
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath) ?? ".");
            // Deleting any earlier file here means the later File.Exists and size checks only see
            // output from this run.
            TryDelete(outputPath);

            var expectedDurationSeconds = plans.Sum(x => x.DurationSeconds);
            var expectedFrames = plans.Sum(x => x.FrameCount);
            var bitrate = ResolveBitrate(width, height, fps);
            using var writer = new MediaFoundationMp4SurfaceWriter(outputPath, width, height, fps, bitrate);
            // The packet sequence is lazy, so each frame is decoded only when the writer asks for
            // it. Because CancellationToken.None is passed, this call cannot be cancelled and
            // blocks until encoding ends or throws.
            var stats = writer.EncodeAsync(ReadPacketsAsync(plans, width, height, fps, CancellationToken.None), CancellationToken.None).GetAwaiter().GetResult();
            if (!File.Exists(outputPath) || new FileInfo(outputPath).Length <= 4096) { reason = "native surface writer produced no usable MP4"; return false; }
            // Up to two missing frames are allowed. For example, 100 expected frames need at least
            // 98 samples, while 2 expected frames need Math.Max(1, 0) = 1.
            if (stats.SurfaceSampleFrames < Math.Max(1, expectedFrames - 2)) { reason = "native surface writer frame coverage too low: " + stats.SurfaceSampleFrames.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + expectedFrames.ToString(System.Globalization.CultureInfo.InvariantCulture); TryDelete(outputPath); return false; }
            if (!TryProbeEncodedOutput(outputPath, expectedDurationSeconds, fps, out var probeReason))
            {
                reason = "native carrier output probe failed: " + probeReason;
                TryDelete(outputPath);
                return false;
            }

            data.BeatLabFinalCarrierPath = outputPath;
            data.BeatLabFinalCarrierBuiltAtUtc = DateTime.UtcNow;
            data.BeatLabFinalCarrierSourceSummary =
                "NativeGpuSurfaceCarrierV2=" + windows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                "; " + width.ToString(System.Globalization.CultureInfo.InvariantCulture) + "x" + height.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                "@" + fps.ToString(System.Globalization.CultureInfo.InvariantCulture) + "fps" +
                "; CpuSegmentEncode=false" +
                "; SurfaceSamples=" + stats.SurfaceSampleFrames.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The stored and registered duration is clamped to 0.35–120 s, even if the planned sum
            // falls outside that range.
            data.BeatLabLockedCarrierDurationSeconds = Math.Clamp(expectedDurationSeconds, 0.35, 120.0);
            BeatAnalysisSourceIdentityV1.RegisterDerivedCarrier(outputPath, windows, data.BeatLabLockedCarrierDurationSeconds);
            Log.Information("[BEAT_LAB_NATIVE_GPU_CARRIER_BUILDER_V2] Built=true Mode=D3D11DecodeToMfSurfaceWriter Windows={Windows} Frames={Frames} SurfaceSamples={SurfaceSamples} Size={Width}x{Height} Fps={Fps} Output={Output} CpuSegmentEncode=false RawvideoPipe=false SafeNoGreenBlack=true",
                windows.Count, expectedFrames, stats.SurfaceSampleFrames, width, height, fps, Path.GetFileName(outputPath));
            reason = "native D3D11 surface carrier built";
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions thrown inside ReadPacketsAsync reach this point through the writer, so
            // failures in decode, texture, sanity or NV12 steps all end here and the output is
            // removed.
            reason = BuildShortFallbackReason(ex);
            Log.Warning("[BEAT_LAB_NATIVE_GPU_CARRIER_FALLBACK_CPU] Reason={Reason} ExceptionType={ExceptionType} Windows={Windows} Output={Output} Action=CpuFallback",
                reason, ex.GetType().Name, windows.Count, Path.GetFileName(outputPath));
            TryDelete(outputPath);
            return false;
        }
    }

    /// <summary>
    /// Produces one packet per planned output frame, segment after segment. Each frame is a
    /// separate single-frame decode request at its exact source time. Any failure throws, which
    /// ends the sequence. The converter is disposed when the enumeration finishes or is abandoned.
    /// </summary>
    private static async IAsyncEnumerable<RalmeDor.Core.RenderEngineV2.Gpu.GpuFramePacket> ReadPacketsAsync(IReadOnlyList<BeatNativeGpuCarrierSegmentPlan> plans, int width, int height, int fps, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var decoder = new D3D11NativeGpuVideoSurfaceDecoder();
        using var converter = new RalmeDor.App.Effects.Gpu.D3D11.D3D11GpuRgbaToNv12EncoderSurfaceConverter(RalmeDor.App.Effects.Gpu.D3D11.GpuD3D11SharedContext.Instance.Executor);
        long globalFrame = 0;
        // Each frame lasts 1/fps seconds, and fps at or below zero is treated as 1.
        var duration = TimeSpan.FromSeconds(1.0 / Math.Max(1, fps));
        for (var segment = 0; segment < plans.Count; segment++)
        {
            var plan = plans[segment];
            var window = plan.Window;
            for (var localFrame = 0; localFrame < plan.FrameCount; localFrame++)
            {
                ct.ThrowIfCancellationRequested();
                // Source time is the window start plus the local frame offset. For example, start
                // 10.0 s at 30 fps with localFrame 15 gives 10.5 s.
                var sourceSeconds = plan.SourceStartSeconds + (localFrame / Math.Max(1d, fps));
                // Output time comes from the running global counter, so segments join without
                // gaps. After a 30-frame first segment at 30 fps, the next segment's first frame
                // is stamped 1.0 s.
                var globalSeconds = globalFrame / Math.Max(1d, fps);
                var request = new RalmeDor.Core.RenderEngineV2.NativeGpu.VideoInput.NativeGpuVideoSurfaceDecodeRequest
                {
                    Job = new RalmeDor.Core.RenderEngineV2.Jobs.RenderJob { Name = "BeatLabNativeGpuCarrier", CardKind = RalmeDor.Core.Obdemex.Models.ObdemexCardKind.BeatMusic },
                    VideoPath = window.SourcePath ?? string.Empty,
                    Width = width,
                    Height = height,
                    FrameRate = fps,
                    SourceStartSeconds = sourceSeconds,
                    DurationSeconds = 1.0 / Math.Max(1, fps),
                    FrameCount = 1,
                    SourceId = "BeatLabCarrier:" + segment.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + localFrame.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Purpose = "BeatLabNativeCarrier:ExactFrameByTime:GpuDecodeUnshapedVpScale"
                };
                // Decodability is checked again for every frame. A refusal throws instead of
                // skipping, so the output never silently drops a frame.
                if (!decoder.CanDecode(request, out var reason))
                    throw new InvalidOperationException("[BEAT_LAB_NATIVE_GPU_CARRIER_DECODE_UNAVAILABLE] " + reason);

                RalmeDor.Core.RenderEngineV2.NativeGpu.VideoInput.NativeGpuDecodedSurfaceFrame? decoded = null;
                // Only the first decoded frame is taken. Breaking out of the loop disposes the
                // decoder's async enumerator.
                await foreach (var frame in decoder.DecodeAsync(request, ct).ConfigureAwait(false))
                {
                    decoded = frame;
                    break;
                }

                if (decoded is null)
                    throw new InvalidOperationException("[BEAT_LAB_NATIVE_GPU_CARRIER_FRAME_MISSING] Segment=" + segment.ToString(System.Globalization.CultureInfo.InvariantCulture) + " LocalFrame=" + localFrame.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // Any surface whose resource is not one of the known texture kinds resolves to
                // null and is treated as missing.
                var texture = ResolveTexture(decoded.Surface.NativeResource);
                if (texture == null)
                {
                    decoded.Dispose();
                    throw new InvalidOperationException("[BEAT_LAB_NATIVE_GPU_CARRIER_TEXTURE_MISSING] Decoded surface has no D3D11 texture.");
                }
                // Full RGBA surface scan is expensive on the hot path. Sample the first
                // three frames and then every 90 frames during native carrier builds.
                if (globalFrame < 3 || globalFrame % 90 == 0)
                {
                    // The decoded frame is disposed before each throw in this loop, because
                    // nothing else owns it yet.
                    if (!BeatGpuSurfaceSanityGateV3.TryValidateRgbaSurface(texture, (int)globalFrame, "BeatLabNativeCarrier.RgbaBeforeNv12", out var rgbaSanity))
                    {
                        decoded.Dispose();
                        throw new InvalidOperationException("[BEAT_LAB_NATIVE_GPU_CARRIER_SURFACE_SANITY_FAIL] " + rgbaSanity.Reason);
                    }
                }
                var timestamp = TimeSpan.FromSeconds(globalSeconds);
                if (!converter.TryConvertToEncoderSurface(texture, timestamp, duration, globalFrame, "BeatLabNativeCarrier:" + globalFrame.ToString(System.Globalization.CultureInfo.InvariantCulture), out var encoderSurface, out var convertReason) || encoderSurface is null)
                {
                    decoded.Dispose();
                    throw new InvalidOperationException("[BEAT_LAB_NATIVE_GPU_CARRIER_NV12_FAIL] " + convertReason);
                }
                // The NV12 check uses the same schedule as the RGBA check, so frames 0, 1, 2, 90,
                // 180 and so on are checked at both stages.
                if (globalFrame < 3 || globalFrame % 90 == 0)
                {
                    if (!BeatGpuSurfaceSanityGateV3.TryValidateEncoderSurfaceFrame(encoderSurface, (int)globalFrame, "BeatLabNativeCarrier.Nv12BeforeWriter", out var nv12Sanity))
                    {
                        encoderSurface.Dispose();
                        decoded.Dispose();
                        throw new InvalidOperationException("[BEAT_LAB_NATIVE_GPU_CARRIER_NV12_SANITY_FAIL] " + nv12Sanity.Reason);
                    }
                }
                // On success the decoded frame is not disposed here. Its surface goes to the
                // packet along with the NV12 surface set as the preferred encoder input.
                var packet = RalmeDor.Core.RenderEngineV2.Gpu.GpuFramePacket.FromNativeSurface(decoded.Surface, true, "BeatLabNativeGpuCarrier.RgbaSurface");
                packet.SetPreferredEncoderSurfaceFrame(encoderSurface, "BeatLabNativeGpuCarrier.D3D11RgbaToNv12");
                Log.Debug("[BEAT_NATIVE_GPU_CARRIER_FRAME_TIMEBASE_V3] Segment={Segment} LocalFrame={LocalFrame} GlobalFrame={GlobalFrame} SourceTime={SourceTime:0.000} OutputTime={OutputTime:0.000} ExactFrameByTime=true", segment, localFrame, globalFrame, sourceSeconds, globalSeconds);
                // The counter is increased before yielding, so it is already correct for the next
                // frame when the consumer resumes the enumerator.
                globalFrame++;
                yield return packet;
                await Task.Yield();
                decoded = null;
            }
        }
    }

    /// <summary>
    /// Reads a few 160x90 RGBA frames from the start of the encoded file and rejects output whose
    /// average brightness is near black or near white. Any exception becomes a failure reason
    /// instead of being thrown.
    /// </summary>
    private static bool TryProbeEncodedOutput(string outputPath, double duration, int fps, out string reason)
    {
        reason = string.Empty;
        try
        {
            var probeSeconds = Math.Clamp(duration, 0.35, 1.5);
            var probeFps = Math.Clamp(fps, 4, 8);
            // For example, a 5 s duration at 30 fps gives probeSeconds 1.5 and probeFps 8, so 12
            // frames, clamped to 10. A 0.2 s duration at 24 fps gives 0.35 s × 8 = 2.8, rounded up
            // to 3.
            var probeFrames = Math.Clamp((int)Math.Ceiling(probeSeconds * probeFps), 3, 10);
            if (!BeatGpuTinyFrameSamplerV2.TryReadRgbaFrames(
                outputPath,
                160,
                90,
                probeFps,
                0,
                probeFrames,
                "BeatLabNativeCarrier.OutputProbe",
                out var frames,
                out reason))
            {
                return false;
            }

            var lumas = new List<double>();
            foreach (var frame in frames)
            {
                var rgba = frame.Rgba;
                // Null or short buffers are skipped instead of failing the probe, but at least two
                // readable frames are still required below.
                if (rgba is null || rgba.Length < 160 * 90 * 4)
                    continue;
                double sum = 0;
                var count = 0;
                for (var i = 0; i + 3 < rgba.Length; i += 4)
                {
                    var r = rgba[i] / 255.0;
                    var g = rgba[i + 1] / 255.0;
                    var b = rgba[i + 2] / 255.0;
                    // These are the Rec. 709 luma weights, applied directly to the 8-bit channel
                    // values scaled to 0–1.
                    sum += (0.2126 * r) + (0.7152 * g) + (0.0722 * b);
                    count++;
                }
                if (count > 0)
                    lumas.Add(sum / count);
            }

            if (lumas.Count < 2)
            {
                reason = "output probe produced too few readable frames";
                return false;
            }

            var avg = lumas.Average();
            var min = lumas.Min();
            var max = lumas.Max();
            // Only the mean across frames is tested. Min and max are just logged, so one black
            // frame among bright ones still passes.
            if (avg <= 0.012 || avg >= 0.985)
            {
                reason = "output luma outside safe range avg=" + avg.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
                return false;
            }

            Log.Information("[BEAT_LAB_NATIVE_GPU_CARRIER_OUTPUT_PROBE_V3] Output={Output} Frames={Frames} LumaAvg={Avg:0.000} LumaMin={Min:0.000} LumaMax={Max:0.000} Pass=true",
                Path.GetFileName(outputPath), lumas.Count, avg, min, max);
            return true;
        }
        catch (Exception ex)
        {
            reason = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Takes the D3D11 texture out of a plain texture, a texture lease or a render-target lease.
    /// </summary>
    private static ID3D11Texture2D? ResolveTexture(object? resource) => resource switch
    {
        ID3D11Texture2D texture => texture,
        RalmeDor.App.Effects.Gpu.D3D11.GpuTextureLease lease => lease.Texture,
        RalmeDor.App.Effects.Gpu.D3D11.GpuRenderTargetSurfaceLease renderTarget => renderTarget.Texture,
        _ => null
    };

    private static int ResolveBitrate(int width, int height, int fps)
    {
        var pixels = Math.Max(1, width * height);
        var scale = pixels >= 1_900_000 ? 0.135 : 0.110;
        // Bitrate is pixels × fps × a factor, with fps below 24 counted as 24. For example,
        // 1920x1080 at 30 fps is 2,073,600 pixels, which uses factor 0.135 and gives 8,398,080
        // bit/s, inside the 4M–24M clamp.
        return Math.Clamp((int)Math.Round(pixels * Math.Max(24, fps) * scale), 4_000_000, 24_000_000);
    }

    private static double ResolveDuration(BeatMusicCandidateSourceWindow window)
    {
        var timeline = window.TimelineEndSeconds - window.TimelineStartSeconds;
        var source = window.SourceEndSeconds - window.SourceStartSeconds;
        // If both spans are longer than 0.04 s, the shorter one wins. For example, a 2.0 s
        // timeline with a 1.5 s source gives 1.5. If neither is longer than 0.04 s, the result is
        // 0.
        if (timeline > 0.04 && source > 0.04) return Math.Min(timeline, source);
        if (timeline > 0.04) return timeline;
        if (source > 0.04) return source;
        return 0;
    }

    private static string BuildShortFallbackReason(Exception ex)
    {
        // Keep user-facing and rolling-log status stable. Do not embed HRESULT objects,
        // native reference numbers, or long multi-line messages in the fallback reason.
        var text = (ex.Message ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        // This code is checked before the broader "negotiate" match, so it keeps its own fixed
        // token.
        if (text.Contains("0xC00D36B4", StringComparison.OrdinalIgnoreCase)) return "MF_D3D11_TYPE_NEGOTIATION_0xC00D36B4";
        if (text.Contains("negotiate", StringComparison.OrdinalIgnoreCase)) return "MF_D3D11_TYPE_NEGOTIATION_FAILED";
        // Longer messages are cut off. A 200-character message becomes its first 160 characters
        // plus "...".
        if (text.Length > 160) text = text.Substring(0, 160) + "...";
        // An empty or whitespace-only message falls back to just the exception type name.
        return string.IsNullOrWhiteSpace(text) ? ex.GetType().Name : ex.GetType().Name + ": " + text;
    }

    private static void TryDelete(string path)
    {
        // Deletion is best effort. A locked file stays in place, and the caller keeps its original
        // failure reason.
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }
}
