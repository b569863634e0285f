/*
 * Runs a two-input GPU kernel over a slide's frames, pairing each frame inside a time window with
 * a delayed copy of itself from a ring buffer, and decodes a video source directly into
 * GPU-resident frame containers. TryRunDualAsync reads its window, fade and delay from the slide's
 * effect parameters. For each in-window frame it asks the caller's paramProvider for shader
 * values, which go into a constant buffer together with the timing values.
 * TryGetBeatLabGpuVideoSourceFramesAsync builds one decode request, resolves a decoder through the
 * router and keeps only GPU-resident surfaces. It then pads the list toward the requested count by
 * referencing the last surface. It returns null on soft failures and throws instead where
 * ShouldRequireNativeGpuVideoSource demands a native source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;
using RalmeDor.Core.RenderEngineV2.NativeGpu.VideoInput;
using RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;
using RalmeDor.Core.Infrastructure;
using Serilog;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

public static partial class GpuVideoStoryEffectRunner
{
    private enum GpuProFxGraphRole
    {
        Primary,
        MotionTrail,
        AnchorGlow,
        DirectionalDistortion,
        ImpactPulse,
        FinalGrade
    }

    /// <summary>
    /// Returns input frames unchanged outside [startSec, endSec] and kernel output inside it.
    /// paramProvider receives (progress, intensity, fade, seed, time in seconds, fps) and must
    /// return eight values in the order freq, speed, depth, alpha, stability, jitter, bend,
    /// amplitude.
    /// </summary>
    public static async Task<IReadOnlyList<FrameContainer>> TryRunDualAsync(
        GpuPixelKernelExecutor gpu,
        SlideRenderInfo slide,
        RenderJob job,
        string kernelSuffix,
        CancellationToken ct,
        int defaultDelayFrames,
        float defaultIntensity,
        Func<float, float, float, float, float, float,
            (float, float, float, float, float, float, float, float)> paramProvider)
    {

        // Any other source type throws before frames are fetched or any work is done.
        if (slide.PrimarySource is not VideoMediaSource && slide.PrimarySource is not ImageMediaSource)
            throw new InvalidOperationException("[VS_GPU_ERROR] Expected VideoMediaSource or ImageMediaSource.");

        var p = slide.EffectParams;
        var fps = job.OutputSettings.FrameRate;
        if (fps <= 0) fps = 30.0;

        var start = Get(p, "startSec", 0.0);
        // The window end defaults to the slide duration, with a floor of 0.01 s so a zero-length
        // slide still has a non-empty default window.
        var end = Get(p, "endSec", Math.Max(0.01, slide.DurationSeconds));
        var fadeOut = Get(p, "fadeOutSec", 0.8);

        // An inverted window, or one shorter than 1 ms, skips the kernel entirely and returns the
        // slide as passthrough.
        if (end <= start + 0.001)
        {
            Log.Warning("[VS_GPU_WINDOW_INVALID] Kernel={Kernel} start={S:F3} end={E:F3} -> passthrough", kernelSuffix, start, end);
            return await PassThroughAsync(slide, job, ct).ConfigureAwait(false);
        }

        // Example: 30 fps × 2.5 s gives 75 frames. The clamp keeps at least one frame for very
        // short slides.
        var frameCount = (int)Math.Round(job.OutputSettings.FrameRate * slide.DurationSeconds);
        if (frameCount < 1) frameCount = 1;

        var inputFrames = await GetFramesOrSynthesizeImageAsync(gpu, slide, job, frameCount, ct).ConfigureAwait(false);
        var w = job.OutputSettings.Width;
        var h = job.OutputSettings.Height;
        // RGBA uses four bytes per pixel, so 1920×1080 gives 8,294,400 bytes. The checked block
        // makes an oversized size throw instead of wrapping.
        var frameBytes = checked(w * h * 4);

        var delayFrames = VideoStoryTimepointResolver.ResolveDelayFrames(p, fps, defaultDelayFrames);
        // Ring capacity is the delay plus 8, clamped to 2..240. For example, a delay of 12 gives
        // 20 slots.
        var ring = new TemporalRgbaRingBuffer(Math.Max(2, Math.Min(240, delayFrames + 8)), frameBytes);
        var seed = ResolveSeed(p, 1337);
        var output = new List<FrameContainer>(inputFrames.Count);
        var runDualLogKey = "VS:GpuRunDual:" + kernelSuffix;
        var runDualWindow = TimeSpan.FromSeconds(60);
        // The debug line is emitted at most once per kernel per 60-second window, and any
        // suppressed count is reported first.
        if (LogThrottle.ShouldLog(runDualLogKey, runDualWindow, out var suppressedRunDual))
        {
            if (suppressedRunDual > 0)
                Log.Information("[GPU_LOG_THROTTLE_SUMMARY] Key={Key} Suppressed={Suppressed} WindowSec={WindowSec}", runDualLogKey, suppressedRunDual, runDualWindow.TotalSeconds);

            Log.Debug("[VS_GPU_RUN_DUAL] Kernel={Kernel} Frames={Frames} DelayFrames={Delay} Window={S:F3}-{E:F3} FadeOut={F:F3}",
                kernelSuffix, inputFrames.Count, delayFrames, start, end, fadeOut);
        }

        for (var i = 0; i < inputFrames.Count; i++)
        {
            ct.ThrowIfCancellationRequested();

            var current = inputFrames[i].Frame;
            var currentData = current.Data;
            if (currentData == null || currentData.Length != frameBytes)
                throw new InvalidOperationException("[VS_GPU_ERROR] Bad frame size.");

            // Every frame is written before the window check, so the ring already holds history
            // when the window opens and the first in-window frame can see a real delayed frame.
            ring.Write(currentData);

            // Time comes from the frame index. For example, i = 45 at 30 fps gives 1.5 s.
            var t = i / fps;

            if (t < start || t > end)
            {
                output.Add(inputFrames[i]);
                continue;
            }

            // The lookback is at least one frame. When the ring does not yet hold that much
            // history, the current frame is used as its own previous frame.
            if (!ring.TryGetFramesAgo(Math.Max(1, delayFrames), out var previousData))
                previousData = currentData;

            // Normalised position in the window. For example, start 1, end 3 and t 1.5 give 0.25;
            // the clamp guards the edge frames.
            var progress = (float)((t - start) / (end - start));
            if (progress < 0) progress = 0;
            if (progress > 1) progress = 1;
            var fade = 1f;

            // Fade ramps from 1 to 0 over the last fadeOut seconds. For example, end 3, fadeOut
            // 0.8 and t 2.6 give 0.5.
            if (fadeOut > 0.001 && t > (end - fadeOut))
            {
                fade = (float)((end - t) / fadeOut);
                if (fade < 0) fade = 0;
                if (fade > 1) fade = 1;
            }

            // An "intensity" effect parameter overrides the caller's default, and the same value
            // is passed both to paramProvider and to the constant buffer.
            var defaultIntensityEffective = (float)Get(p, "intensity", defaultIntensity);
            var (freq, speed, depth, alpha, stability, jitter, bend, amplitude) =
                paramProvider(progress, defaultIntensityEffective, fade, seed, (float)t, (float)fps);

            var cb = GpuStoryCbV1.Build(w, h, progress, defaultIntensityEffective, fade, seed, (float)t,
                freq, speed, depth, alpha, stability, jitter, bend, amplitude);

            var outData = gpu.RunDual(currentData, previousData, w, h, kernelSuffix, cb);
            // The output keeps the source frame's timestamp and index, so frame timing is
            // unchanged by the effect.
            var outRaw = new RawFrame(outData, w, h, "rgba", current.Timestamp);
            output.Add(new FrameContainer(i, inputFrames.Count, outRaw));
        }

        return output;
    }

    /// <summary>
    /// Decodes the slide's video into GPU-packet frame containers at output size. It returns null
    /// whenever the caller should obtain frames another way, and throws where a native GPU source
    /// is required.
    /// </summary>
    private static async Task<IReadOnlyList<FrameContainer>> TryGetBeatLabGpuVideoSourceFramesAsync(
        GpuPixelKernelExecutor gpu,
        VideoMediaSource video,
        SlideRenderInfo slide,
        RenderJob job,
        int targetFrameCount,
        string purpose,
        CancellationToken ct)
    {
        // Null inputs return null without throwing, even when a native source would be required.
        if (gpu == null || video == null || slide == null || job?.OutputSettings == null)
            return null;

        var settings = job.OutputSettings;
        var width = Math.Max(1, settings.Width);
        var height = Math.Max(1, settings.Height);
        var frameRate = settings.FrameRate > 0 ? settings.FrameRate : 30.0;
        var frameCount = Math.Max(1, targetFrameCount);
        // Duration is the slide duration, or frameCount / frameRate when the slide has none, and
        // never less than one frame period. For example, 60 frames at 30 fps with no slide
        // duration gives 2 s.
        var durationSeconds = Math.Max(1.0 / Math.Max(1.0, frameRate), slide.DurationSeconds > 0 ? slide.DurationSeconds : frameCount / frameRate);
        var videoPath = video.PhysicalPath;
        var allowCpuRgbaDecode = IsBeatPreviewProFxParityDecodeFallbackAllowed(job);
        var requireNativeGpuVideoSource = ShouldRequireNativeGpuVideoSource(slide, job);
        // A missing or non-existent file only throws when a native source is required; otherwise
        // it returns null.
        if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
        {
            if (requireNativeGpuVideoSource)
                throw new FileNotFoundException("[BEAT_LAB_GPU_FRAME_SOURCE_MISSING] Native GPU video source path is missing.", videoPath ?? string.Empty);

            return null;
        }

        var requestBase = new NativeGpuVideoSurfaceDecodeRequest
        {
            Job = job,
            VideoPath = videoPath,
            Width = width,
            Height = height,
            FrameRate = frameRate,
            SourceStartSeconds = Math.Max(0, video.StartOffsetSeconds),
            DurationSeconds = durationSeconds,
            FrameCount = frameCount,
            SourceId = string.IsNullOrWhiteSpace(video.Id) ? slide.Id : video.Id,
            Purpose = string.IsNullOrWhiteSpace(purpose) ? "BeatLabGpuFrameSource" : purpose
        };

        // The resolution result is logged on both the success path and the failure path.
        if (!NativeGpuVideoSurfaceDecodeRouter.TryResolve(requestBase, out var decoder, out var resolveReason) || decoder == null)
        {
            NativeGpuVideoSurfaceDecodeRouter.LogResolution(requestBase, false, resolveReason);
            if (requireNativeGpuVideoSource)
            {
                Log.Error(
                    "[BEAT_LAB_GPU_FRAME_SOURCE_REQUIRED_FAIL] Job={JobId} Slide={SlideId} Video={Video} Frames={Frames} Size={Width}x{Height} Reason={Reason}",
                    job.JobId,
                    slide.Id,
                    Path.GetFileName(videoPath),
                    frameCount,
                    width,
                    height,
                    resolveReason);

                throw new InvalidOperationException("[BEAT_LAB_GPU_FRAME_SOURCE_REQUIRED_FAIL] " + resolveReason);
            }

            return null;
        }

        NativeGpuVideoSurfaceDecodeRouter.LogResolution(requestBase, true, resolveReason);

        var frames = new List<FrameContainer>(frameCount);

        try
        {
            await foreach (var item in decoder.DecodeAsync(requestBase, ct).ConfigureAwait(false))
            {
                ct.ThrowIfCancellationRequested();
                // Items without a GPU-resident surface are skipped rather than treated as errors,
                // so the result can hold fewer frames than the decoder emitted.
                if (item == null || item.Surface?.IsGpuResident != true)
                    continue;

                // When a shader colour carrier is required, surfaces that fail the carrier check
                // are dropped with a warning and never reach the list.
                if (RequiresBeatLabShaderColorCarrier(slide, job) && !IsSafeShaderColorCarrier(item.Surface, out var rejectReason))
                {
                    Log.Warning(
                        "[BEAT_LAB_GPU_COLOR_CARRIER_REJECTED] Job={JobId} Slide={SlideId} Purpose={Purpose} Decoder={Decoder} FrameIndex={FrameIndex} Format={Format} Reason={Reason} Action=SkipUnsafeSurface",
                        job.JobId,
                        slide.Id,
                        purpose,
                        decoder.Name,
                        item.FrameIndex,
                        item.Surface.Metadata.PixelFormat,
                        rejectReason);

                    continue;
                }

                // The carrier proof is logged only for the first accepted frame, while the list is
                // still empty.
                if (RequiresBeatLabShaderColorCarrier(slide, job) && frames.Count == 0)
                {
                    Log.Information(
                        "[BEAT_LAB_GPU_COLOR_CARRIER_PROOF] Job={JobId} Slide={SlideId} Purpose={Purpose} Decoder={Decoder} ShaderReadable=true Format={Format} CpuBoundary=false Source={Source}",
                        job.JobId,
                        slide.Id,
                        purpose,
                        decoder.Name,
                        item.Surface.Metadata.PixelFormat,
                        Path.GetFileName(videoPath));
                }

                var packet = CreateBeatLabVideoSourcePacket(item.Surface, job, "BeatLabGpuFrameSource:" + decoder.Name + ":ColorCarrier");
                // The index is clamped to the last slot, and the break below stops decoding once
                // frameCount frames are collected.
                frames.Add(FrameContainer.FromGpuPacket(Math.Min(frames.Count, frameCount - 1), frameCount, packet));

                if (frames.Count >= frameCount)
                    break;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException && allowCpuRgbaDecode && !requireNativeGpuVideoSource)
        {
            // Reached only for non-cancellation failures when CPU fallback is allowed and no
            // native source is required; in every other case the exception propagates. Frames
            // collected so far are dropped and null is returned.
            Log.Warning(
                ex,
                "[BEAT_PREVIEW_PROFX_DECODE_FALLBACK_KEEP_EFFECTS] Job={JobId} Slide={SlideId} Purpose={Purpose} Decoder={Decoder} Source={Source} Action=UseCpuRgbaDecodeThenGpuProFx Reason=Preview/BeatLab must keep First-Class ProFX effects even when native video-source decode fails.",
                job.JobId,
                slide.Id,
                purpose,
                decoder.Name,
                Path.GetFileName(videoPath));

            return null;
        }

        // A decoder that resolved but yielded no usable surface throws when a native source is
        // required, and returns null otherwise.
        if (frames.Count == 0)
        {
            if (requireNativeGpuVideoSource)
                throw new InvalidOperationException("[BEAT_LAB_GPU_FRAME_SOURCE_ZERO_FRAMES] Native GPU decoder resolved but emitted no GPU frames.");

            return null;
        }

        // Padding repeats the last surface by reference. For example, 58 decoded frames of 60
        // requested add references labelled Padding:58 and Padding:59. The loop stops early if the
        // last frame has no GPU-resident surface, leaving the list short.
        while (frames.Count < frameCount)
        {
            var paddingSurface = frames[^1].GpuPacket?.NativeSurfaceFrame;
            if (paddingSurface?.IsGpuResident != true)
                break;

            var paddingPacket = CreateBeatLabVideoSourcePacket(
                paddingSurface.CreateReference("BeatLabGpuFrameSource:Padding:" + frames.Count.ToString(CultureInfo.InvariantCulture)),
                job,
                "BeatLabGpuFrameSource:Padding");

            frames.Add(FrameContainer.FromGpuPacket(frames.Count, frameCount, paddingPacket));
        }

        // Logged only after a non-empty result, with both the delivered and requested frame
        // counts.
        Log.Information(
            "[BEAT_LAB_GPU_FRAME_SOURCE_PROOF] Job={JobId} Slide={SlideId} Purpose={Purpose} Decoder={Decoder} Frames={Frames} RequestedFrames={RequestedFrames} Size={Width}x{Height} Fps={Fps:F3} Source={Source} CpuRgbaDecode=false CpuUpload=false FullFrameCpuDecode=false",
            job.JobId,
            slide.Id,
            purpose,
            decoder.Name,
            frames.Count,
            frameCount,
            width,
            height,
            frameRate,
            Path.GetFileName(videoPath));

        return frames;
    }
}
