/*
 * Produces the frame list for a video story slide and builds hero FX surface graph passes. For
 * video sources it tries native GPU decode first, then throws if the job demands native GPU, and
 * otherwise falls back to a cached or direct CPU decode. For image sources it decodes once to RGBA
 * at output size, then repeats that buffer as static frames or animates it with a GPU batch,
 * falling back to per-frame CPU synthesis. Base motion intensity comes from the slide's effect
 * params, defaults per effect id and per-family floors, clamped to 0..1.65.
 */
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;
using RalmeDor.App.Effects.Gpu.VideoStory.Transitions;
using System.Runtime.InteropServices;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

public static partial class GpuVideoStoryEffectRunner
{
    /// <summary>
    /// Ensures the runtime-compiled kernel for the suffix before the pass is built. `role` fills
    /// the pass role, the output kind and the graph pass kind alike. The output contract hash
    /// depends only on effectId, label and index, so the same triple always yields the same hash.
    /// </summary>
    private static GpuKernelSurfacePass BuildHeroFxGraphPass(
        string kernelSuffix,
        byte[] cb,
        string effectId,
        int index,
        int role,
        string label,
        bool writesField,
        bool readsField,
        bool readsOriginal,
        bool readsSubjectMask = false,
        bool writesSubjectMask = false)
    {
        TryEnsureHeroFxRuntimeCompiledKernel(kernelSuffix);

        var pass = new GpuKernelSurfacePass(
            kernelFileSuffix: kernelSuffix,
            constantBufferData: cb,
            debugLabel: "HeroFXC:" + label + ":" + effectId,
            heroFxPassIndex: index,
            heroFxPassRole: role,
            heroFxOutputKind: role,
            heroFxOutputContractHash: StableHeroFxSurfaceGraphHash(effectId, label, index),
            heroFxSemanticOutput: true,
            requiresSurfaceChain: true);

        // The surface-graph flags declare which shared surfaces (original source, field, subject
        // mask) this pass reads or writes; the mask flags default to false for callers that omit
        // them.
        return pass.WithHeroFxSurfaceGraph(
            passKind: role,
            readsOriginalSource: readsOriginal,
            readsFieldSurface: readsField,
            writesFieldSurface: writesField,
            readsSubjectMaskSurface: readsSubjectMask,
            writesSubjectMaskSurface: writesSubjectMask);
    }

    /// <summary>
    /// Returns the layer's string metadata value for `key` when it is present and not blank; a null
    /// layer, null metadata, a missing key or a whitespace value all yield `fallback`. The
    /// `numeric` argument is not read.
    /// </summary>
    private static string GetString(
        IReadOnlyDictionary<string, double> numeric,
        VideoStoryEffectStackLayerPayload layer,
        string key,
        string fallback)
    {
        if (layer?.StringMetadata is not null &&
            layer.StringMetadata.TryGetValue(key, out var value) &&
            !string.IsNullOrWhiteSpace(value))
            return value;

        return fallback;
    }
    /// <summary>
    /// Folds each UTF-16 character of the composed text into a 64-bit value by XOR then multiply,
    /// with unchecked wraparound. The result is deterministic across runs because it does not use
    /// string.GetHashCode.
    /// </summary>
    private static double StableHeroFxSurfaceGraphHash(string effectId, string label, int index)
    {
        ulong hash = 1469598103934665603UL;
        var text = $"HeroFxSurfaceGraphC|{effectId}|{label}|{index}";

        for (int i = 0; i < text.Length; i++)
        {
            hash ^= text[i];
            hash *= 1099511628211UL;
        }

        // Masking to the low 53 bits keeps the value exactly representable in a double before
        // dividing by 1000, so the result lies in roughly 0..9.0e12.
        return (hash & 0x1FFFFFFFFFFFFFUL) / 1000.0;
    }

    /// <summary>
    /// `index` counts float slots, not bytes: index 3 writes bytes 12..15 and needs a buffer of at
    /// least 16 bytes. A write that would run past the end is silently dropped, and `checked`
    /// throws OverflowException on a huge index instead of wrapping.
    /// </summary>
    private static void WriteFloat(byte[] data, int index, float value)
    {
        var offset = checked(index * sizeof(float));
        if (offset + sizeof(float) > data.Length)
            return;

        Buffer.BlockCopy(BitConverter.GetBytes(value), 0, data, offset, sizeof(float));
    }
    /// <summary>
    /// OutputSettings must be present for both branches. For video the order is: native GPU frames;
    /// a hard failure when native decode is required; the shared CPU decode cache for low-res Beat
    /// Variant previews; then a plain CPU decode.
    /// </summary>
    private static async Task<IReadOnlyList<FrameContainer>> GetFramesOrSynthesizeImageAsync(
        GpuPixelKernelExecutor gpu,
        SlideRenderInfo slide, RenderJob job, int targetFrameCount, CancellationToken ct)
    {
        if (job.OutputSettings is null)
            throw new InvalidOperationException("[VS_GPU_ERROR] OutputSettings missing.");

        if (slide.PrimarySource is VideoMediaSource vid)
        {
            var nativeGpuFrames = await TryGetBeatLabGpuVideoSourceFramesAsync(
                gpu,
                vid,
                slide,
                job,
                targetFrameCount,
                "LayerStackVideoSource",
                ct).ConfigureAwait(false);

            // A null or empty GPU result counts as "no native frames", so the method falls through
            // to the requirement check and then to the CPU paths.
            if (nativeGpuFrames is not null && nativeGpuFrames.Count > 0)
                return nativeGpuFrames;

            if (ShouldRequireNativeGpuVideoSource(slide, job))
                throw new InvalidOperationException(
                    "[BEAT_LAB_GPU_FRAME_SOURCE_REQUIRED] Beat Lab video/effect frames must use native GPU surface decode. CPU RGBA VideoStoryFrameDecodeHelper fallback is blocked for this path.");

            if (IsBeatVariantRealFxLowResPreview(job))
            {
                // The decode delegate runs only if the cache has no entry. It captures the same
                // `ct`, so cancellation reaches the underlying decode.
                return await BeatVariantCpuDecodeFallbackCache.GetOrDecodeAsync(
                    vid,
                    slide,
                    job,
                    targetFrameCount,
                    () => VideoStoryFrameDecodeHelper.DecodeVideoFramesAsync(vid, slide, job, targetFrameCount, ct),
                    ct).ConfigureAwait(false);
            }

            return await VideoStoryFrameDecodeHelper.DecodeVideoFramesAsync(vid, slide, job, targetFrameCount, ct).ConfigureAwait(false);
        }

        // Anything that is neither video nor an image with a non-blank path is rejected here.
        if (slide.PrimarySource is not ImageMediaSource img || string.IsNullOrWhiteSpace(img.PhysicalPath))
            throw new InvalidOperationException("[VS_GPU_ERROR] ImageMediaSource path missing.");

        var w = job.OutputSettings.Width;
        var h = job.OutputSettings.Height;
        // A frame rate of zero or less falls back to 30 fps, and at least one frame is always
        // produced for images.
        var fps = job.OutputSettings.FrameRate > 0 ? job.OutputSettings.FrameRate : 30.0;
        if (targetFrameCount < 1)
            targetFrameCount = 1;

        var seed = ResolveSeed(slide.EffectParams, 1337);
        var baseMotion = ResolveBaseMotionIntensity(slide);
        LogBaseMotionRuntime(slide, baseMotion);

        // One CPU decode, then GPU motion synthesis per output frame.
        var baseRgba = VsTransitionImageLoader.LoadImageAsRgbaCover(img.PhysicalPath, w, h);
        // The loader must return exactly width×height×4 bytes. For example, 1920×1080 needs
        // 8,294,400 bytes; any mismatch throws instead of letting later stages read out of bounds.
        if (baseRgba.Length != checked(w * h * 4))
            throw new InvalidOperationException("[VS_GPU_BASEMOTION_BAD_SOURCE] Loaded image RGBA size does not match output size.");

        // Intensities at or below 0.0001 are treated as no motion, so every frame reuses the one
        // decoded buffer.
        if (baseMotion <= 0.0001f)
            return BuildStaticImageFrames(baseRgba, w, h, fps, targetFrameCount, ct);

        // The GPU batch is used only when it reports success and returns a non-null list.
        // Otherwise the CPU synthesizer rebuilds each frame from the image path, not from
        // `baseRgba`.
        if (TryRenderImageBaseMotionGpuBatch(
                gpu,
                slide,
                job,
                img,
                baseRgba,
                targetFrameCount,
                seed,
                baseMotion,
                ct,
                out var gpuFrames) &&
            gpuFrames is not null)
        {
            return gpuFrames;
        }

        return BuildCpuBaseMotionFrames(
            img.PhysicalPath,
            w,
            h,
            fps,
            slide.DurationSeconds,
            targetFrameCount,
            baseMotion,
            seed,
            ct);
    }
    internal static IReadOnlyList<FrameContainer> BuildStaticImageFrames(
        byte[] baseRgba,
        int width,
        int height,
        double fps,
        int frameCount,
        CancellationToken ct)
    {
        var frames = new List<FrameContainer>(frameCount);

        for (int i = 0; i < frameCount; i++)
        {
            ct.ThrowIfCancellationRequested();

            float offsetSeconds = (float)(i / fps);

            // The same `baseRgba` array is handed to every RawFrame. Timestamps are i/fps: at 30
            // fps, frame 45 is stamped 1.5 s.
            frames.Add(new FrameContainer(
                index: i,
                total: frameCount,
                frame: new RawFrame(
                    data: baseRgba,
                    width: width,
                    height: height,
                    pixelFormat: "rgba",
                    timestamp: TimeSpan.FromSeconds(offsetSeconds))));
        }

        return frames;
    }
    /// <summary>
    /// Each frame is synthesized independently at time i/fps over the slide duration, using the
    /// same intensity and seed. The float seed is truncated to int for the synthesizer.
    /// </summary>
    private static IReadOnlyList<FrameContainer> BuildCpuBaseMotionFrames(
        string imagePath,
        int width,
        int height,
        double fps,
        double durationSeconds,
        int frameCount,
        float baseMotionIntensity,
        float seed,
        CancellationToken ct)
    {
        var frames = new List<FrameContainer>(frameCount);
        // Duration is floored at 1 ms so that a zero or negative slide duration never reaches the
        // synthesizer.
        float durationSec = (float)Math.Max(0.001, durationSeconds);

        for (int i = 0; i < frameCount; i++)
        {
            ct.ThrowIfCancellationRequested();

            float offsetSeconds = (float)(i / fps);

            var rgba = VsImageMotionSynthesizer.SynthesizeFrameRgbaCover(
                imagePath,
                width,
                height,
                offsetSeconds,
                durationSec,
                baseMotionIntensity,
                (int)seed,
                ct);

            frames.Add(new FrameContainer(
                index: i,
                total: frameCount,
                frame: new RawFrame(
                    data: rgba,
                    width: width,
                    height: height,
                    pixelFormat: "rgba",
                    timestamp: TimeSpan.FromSeconds(offsetSeconds))));
        }

        return frames;
    }
    // ── Helpers ───────────────────────────────────────────────────────────────

    private static float ResolveBaseMotionIntensity(SlideRenderInfo slide)
    {
        // Underlay is off when the params suppress or force off base motion, or when the effect id
        // is a disabling one; the result is then 0. Otherwise an explicit "baseMotionIntensity"
        // param wins over the computed default. When a selector or focus effect is active, that
        // value is raised to the family floor. Example: "VS|FocusSubject" with a param of 0.2 is
        // lifted to 0.48.
        var p = slide.EffectParams;

        bool selectorActive = Get(p, "baseMotionSelectorActive", 0.0) > 0.5;
        bool selectorSuppressed =
            Get(p, "baseMotionUnderlaySuppressed", 0.0) > 0.5 ||
            Get(p, "baseMotionForceOff", 0.0) > 0.5;

        // Family codes: 1 is depth, 2 is pressure, 3 is fury; any other value selects no family
        // floor.
        int primaryFamily = (int)Math.Round(Get(p, "baseMotionPrimaryFamily", 0));

        bool depthFamily = primaryFamily == 1;
        bool pressureFamily = primaryFamily == 2;
        bool furyFamily = primaryFamily == 3;

        bool focusEffect =
            string.Equals(slide.EffectId, "VS|FocusSubject", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(slide.EffectId, "VS|Motion.CinePayoffLock", StringComparison.OrdinalIgnoreCase);

        bool allowUnderlay = !selectorSuppressed && !EffectDisablesBaseMotionUnderlay(slide.EffectId);

        // `furyFamily` is passed by ref because a focus effect forces it true. The later floor
        // call then applies the fury floor too.
        float defaultIntensity = ResolveDefaultBaseMotionIntensity(
            slide,
            selectorActive,
            focusEffect,
            ref furyFamily,
            pressureFamily,
            depthFamily);

        float rawIntensity = allowUnderlay
            ? (float)Get(p, "baseMotionIntensity", defaultIntensity)
            : 0.0f;

        if (!allowUnderlay)
        {
            rawIntensity = 0.0f;
        }
        else if (selectorActive || focusEffect)
        {
            rawIntensity = ApplyBaseMotionFamilyFloor(
                slide,
                rawIntensity,
                focusEffect,
                furyFamily,
                pressureFamily,
                depthFamily);
        }

        return Math.Clamp(rawIntensity, 0.0f, 1.65f);
    }
    /// <summary>
    /// ReflectionDrift and UncannyParallax get no base motion underlay; the comparison ignores case
    /// and a null id matches neither.
    /// </summary>
    private static bool EffectDisablesBaseMotionUnderlay(string? effectId)
    {
        return
            string.Equals(effectId, "VS|ReflectionDrift", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(effectId, "VS|UncannyParallax", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Starts at 1.0 for blank or unlisted ids. Chosen ids lower it: any "VS|GMAD." prefix 0.72,
    /// CineHookPulse 0.88, CineAnchorFlow 0.78, focus effects 0.48. Disabling ids get 0.
    /// </summary>
    private static float ResolveDefaultBaseMotionIntensity(
        SlideRenderInfo slide,
        bool selectorActive,
        bool focusEffect,
        ref bool furyFamily,
        bool pressureFamily,
        bool depthFamily)
    {
        float intensity = 1.0f;

        if (!string.IsNullOrWhiteSpace(slide.EffectId))
        {
            if (EffectDisablesBaseMotionUnderlay(slide.EffectId))
            {
                intensity = 0.0f;
            }
            else if (slide.EffectId.StartsWith("VS|GMAD.", StringComparison.OrdinalIgnoreCase))
            {
                intensity = 0.72f;
            }
            else if (string.Equals(slide.EffectId, "VS|Motion.CineHookPulse", StringComparison.OrdinalIgnoreCase))
            {
                intensity = 0.88f;
            }
            else if (string.Equals(slide.EffectId, "VS|Motion.CineAnchorFlow", StringComparison.OrdinalIgnoreCase))
            {
                intensity = 0.78f;
            }
            else if (focusEffect)
            {
                intensity = 0.48f;
            }
        }

        // Focus effects are always treated as the fury family from here on, both in this method
        // and in the caller.
        if (focusEffect)
            furyFamily = true;

        if (selectorActive || focusEffect)
        {
            intensity = ApplyBaseMotionFamilyFloor(
                slide,
                intensity,
                focusEffect,
                furyFamily,
                pressureFamily,
                depthFamily);
        }

        return intensity;
    }
    /// <summary>
    /// Floors only raise the value, never lower it. Fury takes precedence over pressure, which
    /// takes precedence over depth. Example: pressure family on CineHookPulse with 0.5 returns
    /// 0.78; on any other effect it returns 0.66.
    /// </summary>
    private static float ApplyBaseMotionFamilyFloor(
        SlideRenderInfo slide,
        float value,
        bool focusEffect,
        bool furyFamily,
        bool pressureFamily,
        bool depthFamily)
    {
        if (furyFamily)
        {
            float furyFloor = string.Equals(slide.EffectId, "VS|Motion.CineHookPulse", StringComparison.OrdinalIgnoreCase)
                ? 0.72f
                : focusEffect ? 0.48f : 0.58f;

            return Math.Max(value, furyFloor);
        }

        if (pressureFamily)
        {
            float pressureFloor = string.Equals(slide.EffectId, "VS|Motion.CineHookPulse", StringComparison.OrdinalIgnoreCase)
                ? 0.78f
                : 0.66f;

            return Math.Max(value, pressureFloor);
        }

        if (depthFamily)
            return Math.Max(value, 0.68f);

        return value;
    }

    private static void LogBaseMotionRuntime(
        SlideRenderInfo slide,
        float intensity)
    {
        var p = slide.EffectParams;

        // The throttle key combines effect id and slide id, so each pair logs at most once per 10
        // s window.
        if (LogThrottle.ShouldLog(
            "VS_BASEMOTION_RUNTIME_PARAMS|" + slide.EffectId + "|" + slide.Id,
            TimeSpan.FromSeconds(10),
            out _))
        {
            Log.Debug(
                "[VS_BASEMOTION_RUNTIME_PARAMS] Slide={SlideId} Effect={EffectId} Mode={Mode} Kernel={Kernel} Selector={Selector} Family={Family} Suppressed={Suppressed} DeepMotionVideoSkipped={DeepMotionVideoSkipped} Intensity={Intensity:F3}",
                slide.Id ?? "<none>",
                slide.EffectId ?? "<none>",
                (int)Math.Round(Get(p, "sceneDirectorBaseMotionMode", 0)),
                ResolveBaseMotionKernelSuffix(slide),
                Get(p, "baseMotionSelectorActive", 0) > 0.5,
                (int)Math.Round(Get(p, "baseMotionPrimaryFamily", 0)),
                Get(p, "baseMotionUnderlaySuppressed", 0) > 0.5 ||
                Get(p, "baseMotionForceOff", 0) > 0.5,
                Get(p, "sceneDirectorDeepMotionVideoSkipped", 0) > 0.5,
                intensity);
        }
    }

    // ResolveSeed: uses pack param seed or default fallback.
    private static float ResolveSeed(Dictionary<string, double> p, double fallback)
    {
        // Because the caller passes 1337 as the fallback, a missing "seed" yields 1337. Only an
        // explicit seed near zero switches to a time-based seed, which differs between runs. A
        // time-based seed that also lands near zero becomes 1337.
        var s = Get(p, "seed", fallback);
        if (Math.Abs(s) < 0.0001)
        {
            s = unchecked((int)DateTime.UtcNow.Ticks ^ Environment.TickCount);
            if (Math.Abs(s) < 0.0001)
                s = 1337;
        }

        return (float)s;
    }

    /// <summary>
    /// Delegates rendering to whichever effect is registered as "VS|PassThrough"; ResolveOrThrow
    /// raises if none is registered.
    /// </summary>
    private static async Task<IReadOnlyList<FrameContainer>> PassThroughAsync(
        SlideRenderInfo slide,
        RenderJob job,
        CancellationToken ct)
    {
        var def = EffectRegistry.ResolveOrThrow("VS|PassThrough");
        return await def.RenderAsync(slide, job, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A null dictionary or a missing key both return `def`.
    /// </summary>
    private static double Get(Dictionary<string, double> p, string key, double def)
        => p is not null && p.TryGetValue(key, out var v) ? v : def;
}
