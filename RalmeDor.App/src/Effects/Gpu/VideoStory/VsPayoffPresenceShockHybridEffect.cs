/*
 * Renders a slide with the VS.PayoffPresenceShock pixel shader on the GPU. It falls back to the
 * registered VS|PassThrough effect when there is no executor, no hardware support, no runtime
 * shader compile, or when the GPU run throws. The GPU run goes through RunSingleAsyncV2, which
 * gets shader values from a callback that reads the slide's EffectParams with fixed defaults.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Jobs;
using Serilog;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

public sealed class VsPayoffPresenceShockHybridEffect : ISlideEffect
{
    private static readonly ILogger Log = Serilog.Log.ForContext<VsPayoffPresenceShockHybridEffect>();
    private readonly GpuPixelKernelExecutor _gpu;
    private readonly ISlideEffect _cpuFallback;
    private const string KernelSuffix = "VS.PayoffPresenceShock.ps";
    private const string SourceFileName = "VS.PayoffPresenceShock.hlsl";

    public VsPayoffPresenceShockHybridEffect(GpuPixelKernelExecutor gpu)
    {
        _gpu = gpu;
        // Resolved once, in the constructor, and shared by all three fallback paths in
        // RenderAsync.
        _cpuFallback = EffectRegistry.ResolveOrThrow("VS|PassThrough");
    }

    public async Task<IReadOnlyList<FrameContainer>> RenderAsync(SlideRenderInfo slide, RenderJob job, CancellationToken cancellationToken = default)
    {
        // Without an executor or hardware support, the slide goes straight to the fallback and no
        // shader compile is attempted.
        if (_gpu is null || !GpuCapabilityCheck.HasHardwareSupport)
        {
            Log.Information("[VS_PRESENCE_SHOCK][CPU_FALLBACK] Reason=GPU unavailable");
            return await _cpuFallback.RenderAsync(slide, job, cancellationToken).ConfigureAwait(false);
        }

        // Asks for the kernel to be compiled from its HLSL source. A false result sends the slide
        // to the fallback before any GPU work starts.
        if (!RuntimePixelShaderCompiler.EnsureCompiled(KernelSuffix, SourceFileName))
        {
             Log.Warning("[VS_PRESENCE_SHOCK][CPU_FALLBACK] Reason=Runtime shader compile unavailable");
             return await _cpuFallback.RenderAsync(slide, job, cancellationToken).ConfigureAwait(false);
        }

        try
        {
            // The await sits inside the try, so failures raised while the runner is working are
            // caught below, not only failures thrown before its first await.
            return await GpuVideoStoryEffectRunner.RunSingleAsyncV2(
                _gpu, KernelSuffix, slide, job, cancellationToken,
                defaultIntensity: 1.12f,
                paramProvider: (p, i, f, s, t, fps) =>
                {
                    // Each value is read from slide.EffectParams by its exact key, with a fixed
                    // default when the key or the whole dictionary is missing. The callback's own
                    // arguments are not read. The defaults include dirY −0.06 and dirX 0.
                    var splitStrength = (float)(slide.EffectParams is not null && slide.EffectParams.TryGetValue("splitStrength", out var sp) ? sp : 0.012);
                    var warpStrength = (float)(slide.EffectParams is not null && slide.EffectParams.TryGetValue("warpStrength", out var wp) ? wp : 0.028);
                    var ringWidth = (float)(slide.EffectParams is not null && slide.EffectParams.TryGetValue("ringWidth", out var rw) ? rw : 0.12);
                    var ringSoftness = (float)(slide.EffectParams is not null && slide.EffectParams.TryGetValue("ringSoftness", out var rs) ? rs : 0.16);
                    var centerX = (float)(slide.EffectParams is not null && slide.EffectParams.TryGetValue("centerX", out var cx) ? cx : 0.5);
                    var centerY = (float)(slide.EffectParams is not null && slide.EffectParams.TryGetValue("centerY", out var cy) ? cy : 0.44);
                    var radius = (float)(slide.EffectParams is not null && slide.EffectParams.TryGetValue("radius", out var rad) ? rad : 0.18);
                    var chromaStrength = (float)(slide.EffectParams is not null && slide.EffectParams.TryGetValue("chromaStrength", out var cs) ? cs : 0.018);
                    var flashStrength = (float)(slide.EffectParams is not null && slide.EffectParams.TryGetValue("flashStrength", out var fs) ? fs : 0.24);
                    var settleStrength = (float)(slide.EffectParams is not null && slide.EffectParams.TryGetValue("settleStrength", out var ss) ? ss : 0.16);
                    var bloomStrength = (float)(slide.EffectParams is not null && slide.EffectParams.TryGetValue("bloomStrength", out var bs) ? bs : 0.22);
                    var shockStrength = (float)(slide.EffectParams is not null && slide.EffectParams.TryGetValue("shockStrength", out var sk) ? sk : 0.032);
                    var dirX = (float)(slide.EffectParams is not null && slide.EffectParams.TryGetValue("directionalBiasX", out var bx) ? bx : 0.0);
                    var dirY = (float)(slide.EffectParams is not null && slide.EffectParams.TryGetValue("directionalBiasY", out var by) ? by : -0.06);
                    var holdStrength = (float)(slide.EffectParams is not null && slide.EffectParams.TryGetValue("holdStrength", out var hs) ? hs : 0.18);
                    var grainStrength = (float)(slide.EffectParams is not null && slide.EffectParams.TryGetValue("grainStrength", out var gs) ? gs : 0.1);
                    // Arguments follow StoryShaderParamSet's order, the same order
                    // BuildBaseParamSet uses. No visual evidence adjustment is applied here.
                    return new StoryShaderParamSet(
                        splitStrength, warpStrength, ringWidth, ringSoftness,
                        centerX, centerY, radius, chromaStrength, flashStrength,
                        settleStrength, bloomStrength, shockStrength, dirX, dirY,
                        holdStrength, grainStrength);
                }).ConfigureAwait(false);
        }
        catch (System.Exception ex)
        {
            // Any exception type from the GPU path is logged as a warning. The slide is then
            // rendered through the fallback with the same cancellation token.
            Log.Warning(ex, "[VS_PRESENCE_SHOCK][CPU_FALLBACK] Reason=GPU failed -> fallback");
            return await _cpuFallback.RenderAsync(slide, job, cancellationToken).ConfigureAwait(false);
        }
    }
}
