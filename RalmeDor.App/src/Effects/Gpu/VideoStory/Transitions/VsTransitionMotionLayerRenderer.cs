/*
 * Turns an effect's parameter dictionary into settings for a transition's motion layer and renders
 * that layer either as RGBA bytes or as a GPU frame packet. FromEffectParams reads one of two key
 * sets: the base layer uses baseMotion and shared keys, and the target layer first tries
 * target-prefixed keys and then falls back to other keys. RenderFrame tries the VS.BaseMotion
 * pixel shader when an executor and hardware support exist; on any exception it logs a warning and
 * synthesizes the frame on the CPU from the image file. RenderFramePacket has no CPU path and
 * requires an executor. Both methods skip motion when intensity is at or below 0.0001.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.Diagnostics;

namespace RalmeDor.App.Effects.Gpu.VideoStory.Transitions;

/// <summary>
/// Stores the seventeen motion values exactly as given, with no clamping or NaN checks, so the
/// shader or synthesizer receives whatever the parameter dictionary held.
/// </summary>
internal readonly struct TransitionMotionLayerSettings
{
    public TransitionMotionLayerSettings(
        float intensity,
        float strength,
        float noiseScale,
        float speed,
        float lifeProfile,
        float lifeAmount,
        float centerX,
        float centerY,
        float radius,
        float secondaryX,
        float secondaryY,
        float secondaryRadius,
        float particleAmount,
        float lightPulseAmount,
        float shadowAmount,
        float sourceDrift,
        float destDrift)
    {
        Intensity = intensity;
        Strength = strength;
        NoiseScale = noiseScale;
        Speed = speed;
        LifeProfile = lifeProfile;
        LifeAmount = lifeAmount;
        CenterX = centerX;
        CenterY = centerY;
        Radius = radius;
        SecondaryX = secondaryX;
        SecondaryY = secondaryY;
        SecondaryRadius = secondaryRadius;
        ParticleAmount = particleAmount;
        LightPulseAmount = lightPulseAmount;
        ShadowAmount = shadowAmount;
        SourceDrift = sourceDrift;
        DestDrift = destDrift;
    }

    public float Intensity { get; }
    public float Strength { get; }
    public float NoiseScale { get; }
    public float Speed { get; }
    public float LifeProfile { get; }
    public float LifeAmount { get; }
    public float CenterX { get; }
    public float CenterY { get; }
    public float Radius { get; }
    public float SecondaryX { get; }
    public float SecondaryY { get; }
    public float SecondaryRadius { get; }
    public float ParticleAmount { get; }
    public float LightPulseAmount { get; }
    public float ShadowAmount { get; }
    public float SourceDrift { get; }
    public float DestDrift { get; }
}

internal static class VsTransitionMotionLayerRenderer
{
    /// <summary>
    /// The same name is passed to EnsureCompiled together with its HLSL file and then to the
    /// executor as the kernel to run, so both uses must stay in step.
    /// </summary>
    private const string BaseMotionKernelSuffix = "VS.BaseMotion.ps";

    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext(typeof(VsTransitionMotionLayerRenderer));

    public static TransitionMotionLayerSettings FromEffectParams(
        IReadOnlyDictionary<string, double> p,
        bool targetLayer)
    {
        // The base layer reads single keys with fixed defaults, so a missing baseMotionIntensity
        // yields 0.28.
        if (!targetLayer)
        {
            return new TransitionMotionLayerSettings(
                intensity: (float)Get(p, "baseMotionIntensity", 0.28),
                strength: (float)Get(p, "baseMotionStrength", 0.72),
                noiseScale: (float)Get(p, "baseMotionNoiseScale", 0.86),
                speed: (float)Get(p, "baseMotionSpeed", 0.10),
                lifeProfile: (float)Get(p, "baseMotionLifeProfile", 0.0),
                lifeAmount: (float)Get(p, "baseMotionLifeAmount", 0.0),
                centerX: (float)Get(p, "baseMotionCenterX", 0.5),
                centerY: (float)Get(p, "baseMotionCenterY", 0.5),
                radius: (float)Get(p, "baseMotionRadius", 0.22),
                secondaryX: (float)Get(p, "secondaryX", 0.5),
                secondaryY: (float)Get(p, "secondaryY", 0.5),
                secondaryRadius: (float)Get(p, "secondaryRadius", 0.16),
                particleAmount: (float)Get(p, "particleAmount", 0.0),
                lightPulseAmount: (float)Get(p, "lightPulseAmount", 0.0),
                shadowAmount: (float)Get(p, "shadowAmount", 0.0),
                sourceDrift: (float)Get(p, "sourceDrift", 0.0),
                destDrift: (float)Get(p, "destDrift", 0.0));
        }

        // Every target value tries its target-prefixed key first and then a fallback key; with
        // only baseMotionIntensity = 0.5 present, intensity is 0.5, and with neither key present
        // it is 0.32. The target's primary center and radius come from the secondary keys, and its
        // secondary point comes from anchorX and anchorY, so the base layer's secondary spot
        // becomes the target layer's main one.
        return new TransitionMotionLayerSettings(
            intensity: (float)Get(p, "targetMotionIntensity", Get(p, "baseMotionIntensity", 0.32)),
            strength: (float)Get(p, "targetMotionStrength", Get(p, "baseMotionStrength", 0.78)),
            noiseScale: (float)Get(p, "targetMotionNoiseScale", Get(p, "baseMotionNoiseScale", 0.88)),
            speed: (float)Get(p, "targetMotionSpeed", Get(p, "baseMotionSpeed", 0.11)),
            lifeProfile: (float)Get(p, "targetMotionLifeProfile", Get(p, "lifeProfile", 0.0)),
            lifeAmount: (float)Get(p, "targetMotionLifeAmount", Get(p, "lifeAmount", 0.0)),
            centerX: (float)Get(p, "targetMotionCenterX", Get(p, "secondaryX", 0.5)),
            centerY: (float)Get(p, "targetMotionCenterY", Get(p, "secondaryY", 0.5)),
            radius: (float)Get(p, "targetMotionRadius", Get(p, "secondaryRadius", 0.18)),
            secondaryX: (float)Get(p, "targetSecondaryX", Get(p, "anchorX", 0.5)),
            secondaryY: (float)Get(p, "targetSecondaryY", Get(p, "anchorY", 0.5)),
            secondaryRadius: (float)Get(p, "targetSecondaryRadius", Get(p, "baseMotionRadius", 0.22)),
            particleAmount: (float)Get(p, "targetParticleAmount", Get(p, "particleAmount", 0.0)),
            lightPulseAmount: (float)Get(p, "targetLightPulseAmount", Get(p, "pulseAmount", Get(p, "lightPulseAmount", 0.0))),
            shadowAmount: (float)Get(p, "targetShadowAmount", Get(p, "shadowAmount", 0.0)),
            sourceDrift: (float)Get(p, "targetSourceDrift", Get(p, "sourceDrift", 0.0)),
            destDrift: (float)Get(p, "targetDestDrift", Get(p, "destDrift", 0.0)));
    }

    public static byte[] RenderFrame(
        GpuPixelKernelExecutor? gpu,
        string imagePath,
        byte[] baseRgba,
        int width,
        int height,
        float progress,
        float timeSec,
        float totalDurationSec,
        int seed,
        TransitionMotionLayerSettings settings,
        CancellationToken ct)
    {
        // Returns the caller's own array rather than a copy, so with no motion the output and
        // input are the same buffer.
        if (settings.Intensity <= 0.0001f) return baseRgba;

        if (gpu != null && GpuCapabilityCheck.HasHardwareSupport)
        {
            try
            {
                // Intensity travels in the header arguments and the other sixteen settings go to
                // StoryShaderParamSet positionally, so their order must match that constructor's
                // parameter order.
                var paramsCb = GpuStoryCbV2.Build(
                    width,
                    height,
                    progress,
                    settings.Intensity,
                    1f,
                    seed,
                    timeSec,
                    new StoryShaderParamSet(
                        settings.Strength,
                        settings.NoiseScale,
                        settings.Speed,
                        settings.LifeProfile,
                        settings.LifeAmount,
                        settings.CenterX,
                        settings.CenterY,
                        settings.Radius,
                        settings.SecondaryX,
                        settings.SecondaryY,
                        settings.SecondaryRadius,
                        settings.ParticleAmount,
                        settings.LightPulseAmount,
                        settings.ShadowAmount,
                        settings.SourceDrift,
                        settings.DestDrift));

                // Compiles the kernel on demand before Run, so the first call may carry the
                // compile cost.
                RuntimePixelShaderCompiler.EnsureCompiled(BaseMotionKernelSuffix, "VS.BaseMotion.hlsl");
                return gpu.Run(baseRgba, width, height, BaseMotionKernelSuffix, paramsCb);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so control falls through to the CPU
                // synthesizer below.
                Log.Warning(ex, "[VS_TRANSITION_LAYER_GPU_FALLBACK] Path={Path} Kernel={Kernel}", imagePath, BaseMotionKernelSuffix);
            }
        }

        // The CPU path rereads the image from imagePath and uses only time, duration, intensity
        // and seed; baseRgba, progress and the other settings do not affect it, and ct is used
        // only here.
        return VsImageMotionSynthesizer.SynthesizeFrameRgbaCover(
            imagePath,
            width,
            height,
            timeSec,
            Math.Max(0.001f, totalDurationSec),
            settings.Intensity,
            seed,
            ct);
    }

    public static RalmeDor.Core.RenderEngineV2.Gpu.GpuFramePacket RenderFramePacket(
        GpuPixelKernelExecutor? gpu,
        byte[] baseRgba,
        int width,
        int height,
        float progress,
        float timeSec,
        int seed,
        TransitionMotionLayerSettings settings,
        TimeSpan timestamp,
        string? debugName,
        bool includeLegacyCpuBoundaryFrame = false)
    {
        // Unlike RenderFrame, this method cannot fall back to the CPU, so a missing executor is an
        // argument error.
        if (gpu == null)
            throw new ArgumentNullException(nameof(gpu));

        if (settings.Intensity <= 0.0001f)
        {
            // An empty pass chain still produces a packet from baseRgba, keeping the return type
            // uniform when motion is off; a debug name of "Intro" becomes "Intro.NoMotion".
            return gpu.RunReplaceChainToFramePacket(
                baseRgba,
                width,
                height,
                Array.Empty<GpuKernelSurfacePass>(),
                timestamp,
                string.IsNullOrWhiteSpace(debugName) ? "TransitionMotionLayer.NoMotion" : debugName + ".NoMotion",
                includeLegacyCpuBoundaryFrame);
        }

        var paramsCb = GpuStoryCbV2.Build(
            width,
            height,
            progress,
            settings.Intensity,
            1f,
            seed,
            timeSec,
            new StoryShaderParamSet(
                settings.Strength,
                settings.NoiseScale,
                settings.Speed,
                settings.LifeProfile,
                settings.LifeAmount,
                settings.CenterX,
                settings.CenterY,
                settings.Radius,
                settings.SecondaryX,
                settings.SecondaryY,
                settings.SecondaryRadius,
                settings.ParticleAmount,
                settings.LightPulseAmount,
                settings.ShadowAmount,
                settings.SourceDrift,
                settings.DestDrift));

        RuntimePixelShaderCompiler.EnsureCompiled(BaseMotionKernelSuffix, "VS.BaseMotion.hlsl");
        // A blank debugName becomes "TransitionMotionLayer.BaseMotion", and "Intro" becomes
        // "Intro.BaseMotion".
        return gpu.RunToFramePacket(
            baseRgba,
            width,
            height,
            BaseMotionKernelSuffix,
            paramsCb,
            timestamp,
            string.IsNullOrWhiteSpace(debugName) ? "TransitionMotionLayer.BaseMotion" : debugName + ".BaseMotion",
            includeLegacyCpuBoundaryFrame);
    }

    /// <summary>
    /// A null dictionary or a missing key yields the fallback; a stored value is returned as is,
    /// even NaN.
    /// </summary>
    private static double Get(IReadOnlyDictionary<string, double>? p, string key, double fallback)
    {
        if (p == null) return fallback;
        return p.TryGetValue(key, out var v) ? v : fallback;
    }
}
