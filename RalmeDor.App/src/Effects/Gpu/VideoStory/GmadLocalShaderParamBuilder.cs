/*
 * Builds the story shader parameter set for ten local effect variants. Each public builder differs
 * only in the primary gain, secondary gain and extra base it passes to BuildCommon. BuildCommon
 * reads placement and amount parameters from the slide's effect parameters, raises them with
 * visual probe scores and packs them positionally into a StoryShaderParamSet. Missing parameters
 * fall back to fixed defaults, and most amount-like values are clamped to 0..1.
 */
using System;
using System.Collections.Generic;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

internal static class GmadLocalShaderParamBuilder
{
    public static StoryShaderParamSet BuildBlink(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => BuildCommon(slide, progress, intensity, fade, seed, time, fps, 1.18f, 0.24f, 0.18f);

    public static StoryShaderParamSet BuildSmile(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => BuildCommon(slide, progress, intensity, fade, seed, time, fps, 1.14f, 0.34f, 0.34f);

    public static StoryShaderParamSet BuildReflectionMismatch(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => BuildCommon(slide, progress, intensity, fade, seed, time, fps, 1.02f, 0.82f, 0.44f);

    public static StoryShaderParamSet BuildLightFlicker(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => BuildCommon(slide, progress, intensity, fade, seed, time, fps, 1.48f, 0.44f, 0.52f);

    public static StoryShaderParamSet BuildShadowCreep(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => BuildCommon(slide, progress, intensity, fade, seed, time, fps, 1.22f, 0.30f, 0.56f);

    public static StoryShaderParamSet BuildAuraPulse(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => BuildCommon(slide, progress, intensity, fade, seed, time, fps, 1.30f, 0.52f, 0.48f);

    public static StoryShaderParamSet BuildApertureCreep(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => BuildCommon(slide, progress, intensity, fade, seed, time, fps, 1.18f, 0.82f, 0.58f);

    public static StoryShaderParamSet BuildSurfaceRipple(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => BuildCommon(slide, progress, intensity, fade, seed, time, fps, 1.00f, 0.90f, 0.48f);

    public static StoryShaderParamSet BuildCrackVein(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => BuildCommon(slide, progress, intensity, fade, seed, time, fps, 1.34f, 0.56f, 0.70f);

    public static StoryShaderParamSet BuildParticleCarry(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => BuildCommon(slide, progress, intensity, fade, seed, time, fps, 0.52f, 0.24f, 0.16f);

    private static StoryShaderParamSet BuildCommon(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps, float primaryGain, float secondaryGain, float extra)
    {
        var p = slide.EffectParams;
        var cx = Get(p, "centerX", 0.5f);
        var cy = Get(p, "centerY", 0.5f);
        var r = Get(p, "radius", 0.18f);
        var cx2 = Get(p, "secondaryX", cx);
        var cy2 = Get(p, "secondaryY", cy);
        // By default the secondary radius is 0.82 of the primary radius, but at least 0.06. With
        // the default radius of 0.18 this gives 0.1476.
        var r2 = Get(p, "secondaryRadius", Math.Max(0.06f, r * 0.82f));
        var drift = Math.Max(Get(p, "sourceDrift", 0f), Get(p, "destDrift", 0f));
        // pulse is read as a multiplier around 1, so pulse 1.3 contributes 0.3 unless
        // lightPulseAmount is larger.
        var pulse = Math.Max(Get(p, "pulse", 1f) - 1f, Get(p, "lightPulseAmount", 0f));
        var life = Get(p, "lifeAmount", 0f);
        var particle = Get(p, "particleAmount", 0f);
        var shadow = Get(p, "shadowAmount", 0f);
        var edgeBoost = Get(p, "edgeBoost", 0.26f);
        var noise = Get(p, "noiseScale", 1f);
        // Each probe score takes the visualProbe key first, then the sdProbe key, then the
        // default, and is clamped to 0..1. Detail density defaults to the edge energy, which
        // itself defaults to edgeBoost.
        var visualEdge = GetVisual(p, "visualProbeEdgeEnergy", "sdProbeEdgeEnergy", edgeBoost);
        var visualBrightLine = GetVisual(p, "visualProbeBrightLineScore", "sdProbeBrightLineScore", 0.18f);
        var visualDarkPocket = GetVisual(p, "visualProbeDarkPocketScore", "sdProbeDarkPocketScore", shadow);
        var visualFlow = GetVisual(p, "visualProbeFlowScore", "sdProbeFlowScore", 0.14f);
        var visualDetail = GetVisual(p, "visualProbeDetailDensity", "sdProbeDetailDensity", visualEdge);
        var visualHighlightRisk = GetVisual(p, "visualProbeHighlightRisk", "sdProbeHighlightRisk", 0f);
        // For non-negative intensity, the result is never below 92% of the caller's value. When
        // the slide has no intensity entry, the caller's value is used unchanged.
        var requestedIntensity = Math.Max(Get(p, "intensity", intensity), intensity * 0.92f);
        edgeBoost = Clamp01(Math.Max(edgeBoost, visualEdge * 0.74f + visualBrightLine * 0.18f));
        pulse = Clamp01(pulse + visualBrightLine * 0.12f + visualFlow * 0.08f);
        life = Clamp01(life + visualDetail * 0.10f + visualFlow * 0.06f);
        particle = Clamp01(particle + visualDetail * 0.08f + visualDarkPocket * 0.08f);
        shadow = Clamp01(shadow + visualDarkPocket * 0.22f + visualHighlightRisk * 0.04f);
        requestedIntensity *= 1f + Clamp01(visualEdge * 0.12f + visualBrightLine * 0.10f + visualDarkPocket * 0.08f);
        // Primary amount, secondary gain, noise scale, drift and the final extra term are not
        // clamped. The extra term grows with progress, fade and edge energy; for example, Blink at
        // progress 1, fade 0 and edge 0 gives 0.18 + 0.12 = 0.30.
        return new StoryShaderParamSet((primaryGain * requestedIntensity), secondaryGain + visualFlow * 0.08f, edgeBoost, noise + visualDetail * 0.12f, cx, cy, r, cx2, cy2, r2, drift + visualFlow * 0.06f, pulse, life, particle, shadow, extra + progress * 0.12f + fade * 0.04f + visualEdge * 0.06f);
    }

    private static float GetVisual(Dictionary<string, double>? p, string primaryKey, string fallbackKey, float def)
    {
        if (p != null && p.TryGetValue(primaryKey, out var primary))
            return Clamp01((float)primary);
        if (p != null && p.TryGetValue(fallbackKey, out var fallback))
            return Clamp01((float)fallback);
        return Clamp01(def);
    }

    /// <summary>
    /// Raw lookup without clamping. A null dictionary or a missing key returns def.
    /// </summary>
    private static float Get(Dictionary<string, double>? p, string key, float def)
        => p != null && p.TryGetValue(key, out var v) ? (float)v : def;

    /// <summary>
    /// NaN and infinities map to 0 rather than to a bound.
    /// </summary>
    private static float Clamp01(float value)
        => float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Clamp(value, 0f, 1f);
}
