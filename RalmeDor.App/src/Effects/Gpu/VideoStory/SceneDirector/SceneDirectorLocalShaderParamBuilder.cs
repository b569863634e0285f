/*
 * Turns a slide's EffectParams dictionary into StoryShaderParamSet values for three families of
 * GPU shader effects: ambient full-frame layers, beat-synchronised effects and local target
 * effects. Each builder first resolves a SceneDirectorShaderGeometry from the dictionary. It then
 * reads parameters through ReadAny or Read01, where an ordered alias list sets precedence and a
 * fallback covers missing keys, clamps every value, and packs the results into the sixteen base
 * slots and the extended slots in the order its kernel expects. Ambient builders work on a
 * whole-frame copy of the dictionary. Local builders, and AddHardLocalGeometry, write support,
 * graph, budget and assessment fields back into the slide's own dictionary, so the order of those
 * calls decides what later stages can read. The first-class beat builders log a one-time identity
 * record per effect family, guarded by static int flags that are switched with
 * Interlocked.Exchange.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Serilog;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Diagnostics;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

/// <summary>
/// Static builder that turns a slide's EffectParams into StoryShaderParamSet values for ambient,
/// local and beat shader effects; every number read from the dictionary is clamped before it
/// reaches a slot.
/// </summary>
internal static class SceneDirectorLocalShaderParamBuilder
{
    /// <summary>
    /// One flag per effect family, flipped 0 to 1 with Interlocked.Exchange so the render identity
    /// line is written only once per process, even when frames are built on several threads.
    /// </summary>
    private static int _beatBassWarpFirstClassIdentityLogged;
    private static int _beatChromaticSplitFirstClassIdentityLogged;
    /// <summary>
    /// The six flags from _beatHipTrailFirstClassIdentityLogged to
    /// _beatPoseGlowFirstClassIdentityLogged are not named inside any logger. Each dance builder
    /// passes its own flag by ref into BuildBeatDanceFirstClass, which hands it on to
    /// LogBeatDanceFirstClassIdentityOnce. Each remaining flag belongs to one named Log…Once
    /// method. No code here sets a flag back to 0, so once a family has logged, later renders in
    /// the same process log nothing for it.
    /// </summary>
    private static int _beatHipTrailFirstClassIdentityLogged;
    private static int _beatCoreOrbitFirstClassIdentityLogged;
    private static int _beatStepSparkFirstClassIdentityLogged;
    private static int _beatArmSwipeFirstClassIdentityLogged;
    private static int _beatBodyBounceFirstClassIdentityLogged;
    private static int _beatPoseGlowFirstClassIdentityLogged;
    private static int _beatDirectionalSmearFirstClassIdentityLogged;
    private static int _beatDropSlamFirstClassIdentityLogged;
    private static int _beatImpactFlashFirstClassIdentityLogged;
    private static int _beatLensPushFirstClassIdentityLogged;
    private static int _beatNeonTraceFirstClassIdentityLogged;
    private static int _beatShadowPopFirstClassIdentityLogged;
    private static int _beatVignetteSlamFirstClassIdentityLogged;
    /// <summary>
    /// Ambient dust layer. The ambient builders share one pipeline: copy the dictionary as a
    /// whole-frame target, resolve geometry and contract from that copy, let
    /// SceneDirectorAmbientLayerPayloadBuilder turn the local intensity and a variant-packed seed
    /// into a payload, then pass payload fields through the Ambient* floors or F into the base
    /// slots. Progress and fade reach the result only through SeedMicroOffset.
    /// </summary>
    public static StoryShaderParamSet BuildAmbientDust(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        // The 1f, 1f arguments have no effect; see EnsureAmbientGeometry.
        var source = EnsureAmbientGeometry(slide.EffectParams, 1f, 1f);
        // With the whole-frame copy, ResolveGeometry sees targetKind 2, width and height 1 and
        // visible radius 1, and the ambient flag exempts the copy from the user-owned caps. The
        // shaped radius therefore lands on the rectangle cap of 0.52 and the center on 0.5, 0.5,
        // unless the dictionary sets sceneDirectorPointSeedOnly.
        SceneDirectorShaderGeometry geo = ResolveGeometry(source);
        // The contract is resolved from the same copy and geometry, so it sees a full-frame
        // rectangle and not the slide's local target.
        SceneDirectorEffectApplicationContract contract = ResolveApplicationContract("VS|SD.Ambient.Dust", source, geo);
        // Intensity comes from the intensity or Intensity key of the copy, which still holds every
        // key of the slide, with the caller's intensity as fallback and a final range of
        // 0.05..1.80.
        float localIntensity = ResolveIntensity(source, intensity);
        // The payload seed goes through VariantSeed, so the effect id and the stored variant shape
        // the lane, not only the raw seed.
        var payload = SceneDirectorAmbientLayerPayloadBuilder.Build("VS|SD.Ambient.Dust", source, null, null, null, localIntensity, VariantSeed(source, "VS|SD.Ambient.Dust", SeedMicroOffset(seed, progress, fade)));
        SceneDirectorAmbientLayerPayloadDiagnostics.LogResolved(payload, "ShaderParamBuilder");
        SceneDirectorAmbientDustProProof.Write(source, payload, "ShaderParamBuilder");
        // This stamps the copy made by EnsureAmbientGeometry, not slide.EffectParams.
        StampAtmosphereSourcePreservationPolicy(source, "VS|SD.Ambient.Dust");
        // The eighth slot, where local builders put the visible radius, is a constant 1 here, so
        // the dust covers the frame. Strength, body, depth, lens and texture go through the
        // Ambient* floors, while speed, direction, near density and the last six payload fields
        // pass through F with no clamp. AddHardLocalGeometry receives the copy, so its graph and
        // support writes land there and not in slide.EffectParams.
        return AddHardLocalGeometry(new StoryShaderParamSet(AmbientStrength(payload.Strength, source), AmbientBody(payload.MidDensity, source), F(payload.WorldSpeed), F(payload.Direction01), F(payload.NearDensity), geo.CenterX, geo.CenterY, 1f, AmbientDepth(payload.DepthAmount, source), AmbientLens(payload.LensDensity, source), AmbientTexture(payload.LayerBalance, source), F(payload.CaptionSuppression), F(payload.Turbulence), F(payload.ShadowAmount), F(payload.WorldDrift), F(payload.Seed)), geo, contract, source, "VS|SD.Ambient.Dust");
    }

    /// <summary>
    /// Heat haze runs the same ambient pipeline as dust but writes no pro-proof record. Its slot
    /// layout differs from dust only in slots 4, 5 and 10.
    /// </summary>
    public static StoryShaderParamSet BuildHeatHaze(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        var source = EnsureAmbientGeometry(slide.EffectParams, 1f, 1f);
        SceneDirectorShaderGeometry geo = ResolveGeometry(source);
        SceneDirectorEffectApplicationContract contract = ResolveApplicationContract("VS|SD.Ambient.HeatHaze", source, geo);
        float localIntensity = ResolveIntensity(source, intensity);
        var payload = SceneDirectorAmbientLayerPayloadBuilder.Build("VS|SD.Ambient.HeatHaze", source, null, null, null, localIntensity, VariantSeed(source, "VS|SD.Ambient.HeatHaze", SeedMicroOffset(seed, progress, fade)));
        SceneDirectorAmbientLayerPayloadDiagnostics.LogResolved(payload, "ShaderParamBuilder");
        StampAtmosphereSourcePreservationPolicy(source, "VS|SD.Ambient.HeatHaze");
        // Slot 4 carries warmth from Warmth or ColorWarmth (default 0.5) in place of a direction.
        // Slot 10 takes the larger of Bloom or Glow (default 0.1) and a fixed floor: with no bloom
        // key and proof mode off, that is max(0.1, 0.16) = 0.16.
        return AddHardLocalGeometry(new StoryShaderParamSet(AmbientStrength(payload.Strength, source), AmbientBody(payload.MidDensity, source), F(payload.WorldSpeed), Read01(source, 0.5f, "Warmth", "ColorWarmth"), F(payload.LensDensity), geo.CenterX, geo.CenterY, 1f, AmbientDepth(payload.DepthAmount, source), Math.Max(Read01(source, 0.1f, "Bloom", "Glow"), AmbientProof(source) > 0.5f ? 0.48f : 0.16f), AmbientTexture(payload.LayerBalance, source), F(payload.CaptionSuppression), F(payload.Turbulence), F(payload.ShadowAmount), F(payload.WorldDrift), F(payload.Seed)), geo, contract, source, "VS|SD.Ambient.HeatHaze");
    }

    /// <summary>
    /// Frost lens runs the ambient pipeline as well. Slot 4 carries texture amount, slot 5 far
    /// density through the body floor, slot 9 lens density in place of depth, and slot 10 a glint
    /// value read from Glint or Highlight (default 0.18), raised to 0.22, or to 0.62 in proof mode.
    /// </summary>
    public static StoryShaderParamSet BuildFrostLens(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        var source = EnsureAmbientGeometry(slide.EffectParams, 1f, 1f);
        SceneDirectorShaderGeometry geo = ResolveGeometry(source);
        SceneDirectorEffectApplicationContract contract = ResolveApplicationContract("VS|SD.Ambient.FrostLens", source, geo);
        float localIntensity = ResolveIntensity(source, intensity);
        var payload = SceneDirectorAmbientLayerPayloadBuilder.Build("VS|SD.Ambient.FrostLens", source, null, null, null, localIntensity, VariantSeed(source, "VS|SD.Ambient.FrostLens", SeedMicroOffset(seed, progress, fade)));
        SceneDirectorAmbientLayerPayloadDiagnostics.LogResolved(payload, "ShaderParamBuilder");
        StampAtmosphereSourcePreservationPolicy(source, "VS|SD.Ambient.FrostLens");
        // The body slot blends mid density with 28% of lens density: 0.4 + 0.5 * 0.28 = 0.54
        // before the ambient floor.
        return AddHardLocalGeometry(new StoryShaderParamSet(AmbientStrength(payload.Strength, source), AmbientBody(Clamp01((float)(payload.MidDensity + payload.LensDensity * 0.28)), source), F(payload.WorldSpeed), AmbientTexture(payload.TextureAmount, source), AmbientBody(payload.FarDensity, source), geo.CenterX, geo.CenterY, 1f, AmbientLens(payload.LensDensity, source), Math.Max(Read01(source, 0.18f, "Glint", "Highlight"), AmbientProof(source) > 0.5f ? 0.62f : 0.22f), AmbientTexture(payload.LayerBalance, source), F(payload.CaptionSuppression), F(payload.Turbulence), F(payload.ShadowAmount), F(payload.WorldDrift), F(payload.Seed)), geo, contract, source, "VS|SD.Ambient.FrostLens");
    }

    /// <summary>
    /// Directional wind writes its pro-proof record after the payload log and before the stamp,
    /// like dust. Its slot layout departs most from the other ambient builders.
    /// </summary>
    public static StoryShaderParamSet BuildDirectionalWind(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        var source = EnsureAmbientGeometry(slide.EffectParams, 1f, 1f);
        SceneDirectorShaderGeometry geo = ResolveGeometry(source);
        SceneDirectorEffectApplicationContract contract = ResolveApplicationContract("VS|SD.Ambient.Wind", source, geo);
        float localIntensity = ResolveIntensity(source, intensity);
        var payload = SceneDirectorAmbientLayerPayloadBuilder.Build("VS|SD.Ambient.Wind", source, null, null, null, localIntensity, VariantSeed(source, "VS|SD.Ambient.Wind", SeedMicroOffset(seed, progress, fade)));
        SceneDirectorAmbientLayerPayloadDiagnostics.LogResolved(payload, "ShaderParamBuilder");
        SceneDirectorDirectionalWindProProof.Write(source, payload, "ShaderParamBuilder");
        StampAtmosphereSourcePreservationPolicy(source, "VS|SD.Ambient.Wind");
        // Only slots 1 to 4, the center, the constant radius and the last two slots line up with
        // dust. Slot 5 is a gust value from Gust or Pulse (default 0.34), slot 9 near density,
        // slot 10 texture amount, slot 11 turbulence through the texture floor, slot 12 lens
        // density, slot 13 caption suppression and slot 14 depth.
        return AddHardLocalGeometry(new StoryShaderParamSet(AmbientStrength(payload.Strength, source), AmbientBody(payload.MidDensity, source), F(payload.WorldSpeed), F(payload.Direction01), Read01(source, 0.34f, "Gust", "Pulse"), geo.CenterX, geo.CenterY, 1f, AmbientBody(payload.NearDensity, source), AmbientTexture(payload.TextureAmount, source), AmbientTexture(payload.Turbulence, source), AmbientLens(payload.LensDensity, source), F(payload.CaptionSuppression), AmbientDepth(payload.DepthAmount, source), F(payload.WorldDrift), F(payload.Seed)), geo, contract, source, "VS|SD.Ambient.Wind");
    }

    /// <summary>
    /// Works on a copy with the target forced to the whole frame (kind 2, size 1x1, centered). The
    /// slide's own dictionary therefore keeps its local target, and the ambient geometry never
    /// reaches other effects. The width and height arguments are not read.
    /// </summary>
    private static Dictionary<string, double> EnsureAmbientGeometry(Dictionary<string, double> source, float width, float height)
    {
        // A null dictionary becomes an empty copy. The copy constructor uses the default,
        // case-sensitive comparer whatever comparer the slide's dictionary has, so later reads of
        // the copy match keys by exact case.
        var values = source == null ? new Dictionary<string, double>() : new Dictionary<string, double>(source);
        // Kind 2 with a 1x1 size makes ResolveShapeKind return the rectangle kind directly,
        // because an explicit targetKind of 0 or more wins over inference from width and height.
        values["targetKind"] = 2d;
        values["targetWidth"] = 1d;
        values["targetHeight"] = 1d;
        // Once the anchor radius keys are removed below, sceneDirectorVisibleRadius 1 becomes the
        // visible radius. sceneDirectorFullFrame 1 marks the copy as an ambient layer, which
        // exempts it from the user-owned target caps in ResolveGeometry.
        values["sceneDirectorVisibleRadius"] = 1d;
        values["sceneDirectorFullFrame"] = 1d;
        values["centerX"] = 0.5d;
        values["centerY"] = 0.5d;
        // ResolveGeometry reads these anchor keys ahead of centerX, centerY and
        // sceneDirectorVisibleRadius. They have to go for the 0.5 center and the radius of 1 set
        // above to take effect.
        foreach (string anchorKey in new[] { "HeroFxAnchorX", "AnchorTargetV2X", "BeatFxAnchorX", "HeroFxAnchorY", "AnchorTargetV2Y", "BeatFxAnchorY", "HeroFxAnchorRadius", "AnchorTargetV2Radius" })
        {
            values.Remove(anchorKey);
        }

        return values;
    }

    /// <summary>
    /// Proof debug mode counts as on when the first key present is above 0.5. It raises every
    /// Ambient* floor and pins the profile-seed and support lanes to 0.997.
    /// </summary>
    private static float AmbientProof(Dictionary<string, double> p)
    {
        // The first present key wins even when it holds 0, so an explicit sdAmbientProofDebugMode
        // of 0 hides a later AmbientProofDebugMode of 1. Callers compare the result with 0.5
        // instead of treating it as a bool.
        return ReadAny(p, 0f, "sdAmbientProofDebugMode", "AmbientProofDebugMode", "ambientProofDebug");
    }

    /// <summary>
    /// Writes the atmosphere limits (luma delta 0.055, contrast delta 0.050) into the dictionary
    /// that is later passed to AddHardLocalGeometry. For ambient effects this is the copied
    /// dictionary. A null dictionary is ignored.
    /// </summary>
    private static void StampAtmosphereSourcePreservationPolicy(Dictionary<string, double> p, string effectId)
    {
        if (p == null)
        {
            return;
        }

        // These writes replace any existing values with fixed numbers and read nothing from the
        // slide's own settings. Each ambient builder stamps before calling AddHardLocalGeometry,
        // so the keys are already in the copy when it is handed to the support and graph
        // resolvers.
        p["sdAtmosphereVolumeOverlayOnly"] = 1d;
        p["sdAtmosphereSourcePreserving"] = 1d;
        p["sdAtmosphereNoGlobalGrade"] = 1d;
        p["sdAtmosphereMobileTabletSafe"] = 1d;
        p["sdAtmosphereMaxLumaDelta"] = 0.055d;
        p["sdAtmosphereMaxContrastDelta"] = 0.050d;
        p["sdAtmospherePolicyVersion"] = 4d;
    }

    /// <summary>
    /// Raises weak ambient strength to a visibility floor. Proof mode uses a floor of 0.52 with a
    /// cap of 1.12; otherwise the floor is 0.18 with a cap of 0.92. With raw 0.05 in normal mode
    /// the result is 0.18.
    /// </summary>
    private static float AmbientStrength(double raw, Dictionary<string, double> p)
    {
        bool proof = AmbientProof(p) > 0.5f;
        // A stored floor key replaces the default floor; proof mode tries
        // sdAmbientProofVisibilityFloor first, normal mode sdAmbientPreviewVisibilityFloor. The
        // cap still applies after the floor, so a stored normal-mode floor of 1.0 yields 0.92.
        float floor = proof
            ? ReadAny(p, 0.52f, "sdAmbientProofVisibilityFloor", "sdAmbientPreviewVisibilityFloor", "sdAmbientVisibilityFloor")
            : ReadAny(p, 0.18f, "sdAmbientPreviewVisibilityFloor", "sdAmbientVisibilityFloor");
        return Clamp(Math.Max((float)raw, floor), 0f, proof ? 1.12f : 0.92f);
    }

    /// <summary>
    /// The next four helpers apply the same pattern: the raw value is lifted to a per-slot floor,
    /// which is higher in proof mode, and then clamped to 0..1.
    /// </summary>
    private static float AmbientBody(double raw, Dictionary<string, double> p)
    {
        // Example in normal mode: raw 0.05 becomes 0.16 and raw 0.4 stays 0.4; in proof mode both
        // become 0.54. Each helper re-reads the proof flag from the dictionary on every call.
        return Clamp01(Math.Max((float)raw, AmbientProof(p) > 0.5f ? 0.54f : 0.16f));
    }

    private static float AmbientTexture(double raw, Dictionary<string, double> p)
    {
        return Clamp01(Math.Max((float)raw, AmbientProof(p) > 0.5f ? 0.62f : 0.14f));
    }

    private static float AmbientLens(double raw, Dictionary<string, double> p)
    {
        return Clamp01(Math.Max((float)raw, AmbientProof(p) > 0.5f ? 0.52f : 0.12f));
    }

    private static float AmbientDepth(double raw, Dictionary<string, double> p)
    {
        return Clamp01(Math.Max((float)raw, AmbientProof(p) > 0.5f ? 0.58f : 0.18f));
    }

    /// <summary>
    /// A bare narrowing cast with no clamping. Payload fields passed through F reach the shader
    /// exactly as the payload builder produced them, including values above 1 or below 0.
    /// </summary>
    private static float F(double value)
    {
        return (float)value;
    }

    /// <summary>
    /// The legacy beat entry points below only forward to first-class builders. Several names share
    /// one builder: Punch, Flash, ColorPulse and Hold all render as ImpactFlash.
    /// </summary>
    public static StoryShaderParamSet BuildBeatPunch(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        return BuildBeatImpactFlash(slide, progress, intensity, fade, seed, time, fps);
    }

    /// <summary>
    /// Shake and Pull go through BuildBeatLensPush, so they render as LensPush with isZoomVariant
    /// false.
    /// </summary>
    public static StoryShaderParamSet BuildBeatShake(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        return BuildBeatLensPush(slide, progress, intensity, fade, seed, time, fps);
    }

    public static StoryShaderParamSet BuildBeatFlash(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        return BuildBeatImpactFlash(slide, progress, intensity, fade, seed, time, fps);
    }

    public static StoryShaderParamSet BuildBeatColorPulse(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        return BuildBeatImpactFlash(slide, progress, intensity, fade, seed, time, fps);
    }

    /// <summary>
    /// VignettePulse has no builder of its own and renders with the VignetteSlam first-class kernel
    /// and its defaults.
    /// </summary>
    public static StoryShaderParamSet BuildBeatVignettePulse(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        return BuildBeatVignetteSlamFirstClass(slide, progress, intensity, fade, seed, time, fps);
    }

    public static StoryShaderParamSet BuildBeatShadowPop(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        return BuildBeatShadowPopFirstClass(slide, progress, intensity, fade, seed, time, fps);
    }

    /// <summary>
    /// Zoom is the LensPush kernel with the zoom defaults and a 1 in its extended alias slot.
    /// </summary>
    public static StoryShaderParamSet BuildBeatZoom(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        // Passing true switches every default in BuildBeatLensPushFirstClass to its zoom value,
        // for example spread 0.82 instead of 0.92, hero gain 1.34 instead of 1.52 and zoom amount
        // 0.060 instead of 0.082.
        return BuildBeatLensPushFirstClass(slide, progress, intensity, fade, seed, time, fps, true);
    }

    public static StoryShaderParamSet BuildBeatLensPush(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        return BuildBeatLensPushFirstClass(slide, progress, intensity, fade, seed, time, fps, false);
    }

    public static StoryShaderParamSet BuildBeatBassWarp(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        return BuildBeatBassWarpFirstClass(slide, progress, intensity, fade, seed, time, fps);
    }

    public static StoryShaderParamSet BuildBeatDirectionalSmear(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        return BuildBeatDirectionalSmearFirstClass(slide, progress, intensity, fade, seed, time, fps);
    }

    public static StoryShaderParamSet BuildBeatChromaticSplit(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        return BuildBeatChromaticSplitFirstClass(slide, progress, intensity, fade, seed, time, fps);
    }

    public static StoryShaderParamSet BuildBeatNeonTrace(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        return BuildBeatNeonTraceFirstClass(slide, progress, intensity, fade, seed, time, fps);
    }

    public static StoryShaderParamSet BuildBeatDropSlam(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        return BuildBeatDropSlamFirstClass(slide, progress, intensity, fade, seed, time, fps);
    }

    /// <summary>
    /// Blur goes through BuildBeatBassWarp and renders as BassWarp.
    /// </summary>
    public static StoryShaderParamSet BuildBeatBlur(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        return BuildBeatBassWarp(slide, progress, intensity, fade, seed, time, fps);
    }

    public static StoryShaderParamSet BuildBeatHold(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        return BuildBeatImpactFlash(slide, progress, intensity, fade, seed, time, fps);
    }

    public static StoryShaderParamSet BuildBeatPull(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        return BuildBeatLensPush(slide, progress, intensity, fade, seed, time, fps);
    }

    public static StoryShaderParamSet BuildBeatHipTrail(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        return BuildBeatHipTrailFirstClass(slide, progress, intensity, fade, seed, time, fps);
    }

    public static StoryShaderParamSet BuildBeatCoreOrbit(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        return BuildBeatCoreOrbitFirstClass(slide, progress, intensity, fade, seed, time, fps);
    }

    public static StoryShaderParamSet BuildBeatStepSpark(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        return BuildBeatStepSparkFirstClass(slide, progress, intensity, fade, seed, time, fps);
    }

    public static StoryShaderParamSet BuildBeatArmSwipe(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        return BuildBeatArmSwipeFirstClass(slide, progress, intensity, fade, seed, time, fps);
    }

    public static StoryShaderParamSet BuildBeatBodyBounce(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        return BuildBeatBodyBounceFirstClass(slide, progress, intensity, fade, seed, time, fps);
    }

    public static StoryShaderParamSet BuildBeatPoseGlow(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        return BuildBeatPoseGlowFirstClass(slide, progress, intensity, fade, seed, time, fps);
    }

    /// <summary>
    /// Shared beat builder for dance modes. Mode 10 is the body-slam path: it re-anchors on the
    /// tracked pose and enforces minimum punch values. Mode is packed into the output as mode / 11.
    /// </summary>
    private static StoryShaderParamSet BuildDanceBeat(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float seed, float time, float mode, float baseIntensity, float defaultSpread, float defaultImpact, float radiusScale, float flashBoost, float blurBoost, float chromaticBoost, float contrastBoost, float vignetteBoost, float shakeBoost)
    {
        // The slide's dictionary is read in place, not copied. Every value below comes from
        // ReadAny or Read01 on it, with the method arguments as fallbacks.
        Dictionary<string, double> p = slide.EffectParams;
        SceneDirectorShaderGeometry geo = ResolveGeometry(p);
        // The mode is a float, so it is compared with a tolerance instead of ==.
        bool bodySlamAnchor = Math.Abs(mode - 10f) < 0.01f;
        if (bodySlamAnchor)
        {
            // Only the slam path replaces the geometry; every other mode keeps the geometry
            // resolved from the dictionary. The render time is used for nothing else in this
            // method.
            geo = ResolveBodySlamAnchorGeometry(p, geo, time);
        }

        // Spread comes from the first of four case variants and is held to 0..1; the tighter
        // 0.12..1 clamp happens only when the set is packed.
        float spread = Read01(p, defaultSpread, "Spread", "spread", "Size", "size");
        // heroGain is the effect's base intensity unless a punch-scale or strength key is set, and
        // it is held to 0.18..2.85.
        float heroGain = Clamp(ReadAny(p, baseIntensity, "BeatFxHeroPunchScale", "BeatFxStrength", "BeatStrength", "beatStrength"), 0.18f, 2.85f);
        float visibilityScale = Clamp(ReadAny(p, 1f, "BeatFxHeroVisibilityScale", "BeatFxLocalVisibilityBoostV2", "sdVisibilityBoost"), 0.7f, 2.2f);
        float radiusScaleLive = Clamp(ReadAny(p, 1f, "BeatFxHeroRadiusScale"), 0.72f, 1.56f);
        float flashScale = Clamp(ReadAny(p, 1f, "BeatFxHeroFlashScale"), 0.6f, 2.1f);
        float distortionScale = Clamp(ReadAny(p, 1f, "BeatFxHeroDistortionScale"), 0.4f, 1.9f);
        float particleScale = Clamp(ReadAny(p, 1f, "BeatFxHeroParticleScale"), 0.3f, 2.2f);
        float afterglowScale = Clamp(ReadAny(p, 1f, "BeatFxHeroAfterglowScale"), 0.3f, 1.95f);
        // Impact is multiplied by the distortion scale before its clamp: a stored impact of 1.2
        // with distortion 1.5 gives 1.8.
        float impact = Clamp(ReadAny(p, defaultImpact, "BeatFxSlam", "Impact", "impact", "Shock", "shock") * distortionScale, 0.04f, 2.3f);
        // Duration in seconds defaults to 0.42. Its final clamp at packing time depends on the
        // mode: 1.65 on the slam path and 1.2 otherwise.
        float duration = Clamp(ReadAny(p, 0.42f, "Duration", "duration"), 0.1f, 3.2f);
        // Example: intensity 1, heroGain 1.5 and visibility 1 give 1 * 1.5 * 1.18 = 1.77, inside
        // 0.18..4.2.
        float localIntensity = Clamp(ResolveIntensity(p, intensity) * heroGain * (1.08f + visibilityScale * 0.1f), 0.18f, 4.2f);
        // The radius is at least 0.16 before scaling. radiusScale 1 with spread 0.5 gives a factor
        // of 1.46.
        float radius = VisibleRadiusForShader(geo, Math.Max(geo.Radius, 0.16f) * (radiusScale + spread * 0.92f) * radiusScaleLive, 0.14f, 1.42f);
        // Directions are held to -0.75..0.75 on each axis, and a missing key means no direction
        // (0).
        float dirX = Clamp(ReadAny(p, 0f, "BeatFxDirectionX"), -0.75f, 0.75f);
        float dirY = Clamp(ReadAny(p, 0f, "BeatFxDirectionY"), -0.75f, 0.75f);
        float recoil = Clamp(ReadAny(p, 0.12f, "BeatFxRecoil"), 0f, 1.35f);
        // Each boost is added after the scaled user value and before the clamp: the default flash
        // 0.22 at scale 1 with flashBoost 0.3 gives 0.52.
        float flash = Clamp(ReadAny(p, 0.22f, "BeatFxFlash", "Glow", "glow", "EdgeGlow", "edgeGlow") * flashScale + flashBoost, 0f, 2.35f);
        float contrast = Clamp(ReadAny(p, 0.24f, "BeatFxContrast", "Clarity", "clarity", "Contrast", "contrast") * visibilityScale + contrastBoost, 0f, 2.2f);
        float vignette = Clamp(ReadAny(p, 0.08f, "BeatFxVignette", "Shadow", "shadow", "BackgroundHold", "backgroundHold") * afterglowScale + vignetteBoost, 0f, 1.65f);
        float shake = Clamp(ReadAny(p, 0.08f, "BeatFxShake") * distortionScale + shakeBoost, 0f, 2.1f);
        float blur = Clamp(ReadAny(p, 0.14f, "BeatFxBlur") * distortionScale + blurBoost, 0f, 2.35f);
        float chromatic = Clamp(ReadAny(p, 0.04f, "BeatFxChromatic") * distortionScale + chromaticBoost, 0f, 1.65f);

        // The four motionFx inputs default to 0, so they change the look only when the motion
        // pipeline has written them. glowLimit is read with ReadAny, not Read01, so it is not held
        // to 0..1 before it serves as the flash floor.
        float beatEnvelope = Read01(p, 0f, "motionFxBeatEnvelope");
        float sparkDensity = Read01(p, 0f, "motionFxSparkDensity");
        float smear = Read01(p, 0f, "motionFxSmear");
        float glowLimit = ReadAny(p, 0.18f, "motionFxGlowLimit");
        // Flash is at least the motion glow limit plus an envelope bump. A glow limit of 0.18
        // therefore lifts a user flash of 0 to 0.18 or more.
        flash = Clamp(Math.Max(flash, glowLimit + beatEnvelope * 0.08f) + particleScale * sparkDensity * 0.06f, 0f, 2.35f);
        // Smear adds up to 0.22 blur and spark density up to 0.06 contrast, plus 0.04 contrast per
        // unit of visibility scale: visibility 1 adds 0.04.
        blur = Clamp(blur + smear * 0.22f, 0f, 2.35f);
        contrast = Clamp(contrast + sparkDensity * 0.06f + visibilityScale * 0.04f, 0f, 2.2f);

        // This repeats the bodySlamAnchor test on the float mode, so the minimum values below
        // apply exactly when the geometry was re-anchored.
        if (Math.Abs(mode - 10f) < 0.01f)
        {
            // "Rich" and "boosted" tiers choose the minimum slam values. heroGain 2.1 counts as
            // rich even at low intensity.
            bool richBeat = heroGain >= 2.05f || localIntensity >= 2.3f;
            bool boostedBeat = heroGain >= 1.35f || localIntensity >= 1.85f;
            // Each Math.Max only raises a value, so user settings above the tier minimum pass
            // through unchanged. Example: a boosted beat with impact 0.9 becomes 1.24, while
            // impact 1.5 stays 1.5.
            duration = Math.Max(duration, richBeat ? 0.56f : boostedBeat ? 0.50f : 0.46f);
            impact = Math.Max(impact, richBeat ? 1.58f : boostedBeat ? 1.24f : 1.04f);
            localIntensity = Math.Max(localIntensity, richBeat ? 2.42f : boostedBeat ? 1.94f : 1.62f);
            // The body-slam radius is forced into the tight band 0.086..0.162 around the anchor,
            // whatever was computed above.
            radius = Clamp(radius, 0.086f, 0.162f);
            flash = Math.Max(flash, richBeat ? 1.18f : boostedBeat ? 0.88f : 0.68f);
            contrast = Math.Max(contrast, richBeat ? 1.04f : 0.64f);
            // Shake, blur and chromatic get both a minimum and a lower ceiling on the slam path,
            // so the look stays centered on the subject.
            shake = Clamp(Math.Max(shake, richBeat ? 0.46f : 0.30f), 0f, richBeat ? 0.68f : 0.48f);
            blur = Clamp(Math.Max(blur, richBeat ? 0.32f : 0.18f), 0f, richBeat ? 0.54f : 0.32f);
            chromatic = Clamp(Math.Max(chromatic, richBeat ? 0.24f : 0.12f), 0f, richBeat ? 0.78f : 0.36f);
            vignette = Math.Max(vignette, richBeat ? 0.12f : 0.06f);
        }

        // Output strength grows with impact: 1.0 intensity with impact 1.2 gives 1.0 * (1.04 +
        // 1.008) = 2.05 outside slam mode and 1.0 * 1.328 = 1.33 in slam mode.
        return AddDanceBeatGeometry(new StoryShaderParamSet(
            bodySlamAnchor ? Clamp(localIntensity * (0.92f + impact * 0.34f), 0.18f, 3.2f) : Clamp(localIntensity * (1.04f + impact * 0.84f), 0.18f, 4.2f),
            Clamp(spread, 0.12f, 1f),
            Clamp(impact, 0.12f, 2.2f),
            Clamp(duration, 0.16f, Math.Abs(mode - 10f) < 0.01f ? 1.65f : 1.2f),
            Clamp01(progress),
            geo.CenterX, geo.CenterY, radius,
            dirX, dirY, Clamp(recoil, 0f, 1f),
            Clamp01(mode / 11f), Clamp(flash, 0f, 2.35f), Clamp(contrast, 0f, 2.2f), Clamp(vignette, 0f, 1.65f), Clamp(shake, 0f, 2.1f)), geo, blur, chromatic);
    }

    /// <summary>
    /// Generic full-scene beat builder. Mode is packed as mode / 5. effectId and seed are accepted
    /// but not read.
    /// </summary>
    private static StoryShaderParamSet BuildBeat(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, string effectId, float progress, float intensity, float seed, float mode, float baseIntensity, float defaultSpread, float defaultImpact)
    {
        Dictionary<string, double> p = slide.EffectParams;
        SceneDirectorShaderGeometry geo = ResolveGeometry(p);
        float spread = Read01(p, defaultSpread, "Spread", "spread", "Size", "size");
        // heroGain floors at 0.12 here against 0.18 in the dance builder, while both cap it at
        // 2.85.
        float heroGain = Clamp(ReadAny(p, baseIntensity, "BeatFxHeroPunchScale", "BeatFxStrength", "BeatStrength", "beatStrength"), 0.12f, 2.85f);
        float visibilityScale = Clamp(ReadAny(p, 1f, "BeatFxHeroVisibilityScale", "BeatFxLocalVisibilityBoostV2", "sdVisibilityBoost"), 0.7f, 2.2f);
        float radiusScale = Clamp(ReadAny(p, 1f, "BeatFxHeroRadiusScale"), 0.72f, 1.58f);
        float flashScale = Clamp(ReadAny(p, 1f, "BeatFxHeroFlashScale"), 0.6f, 2.1f);
        float distortionScale = Clamp(ReadAny(p, 1f, "BeatFxHeroDistortionScale"), 0.4f, 1.9f);
        // Impact reads the same alias chain as the dance builder. The defaultImpact argument
        // applies only when none of the five keys exists.
        float impact = Clamp(ReadAny(p, defaultImpact, "BeatFxSlam", "Impact", "impact", "Shock", "shock") * distortionScale, 0.04f, 2.3f);
        float duration = Clamp(ReadAny(p, 0.36f, "Duration", "duration"), 0.1f, 3.2f);
        // Example: intensity 1 with baseIntensity 1.2 and visibility 1 gives 1 * 1.2 * 1.08 =
        // 1.296, inside 0.08..3.8.
        float localIntensity = Clamp(ResolveIntensity(p, intensity) * heroGain * (1.0f + visibilityScale * 0.08f), 0.08f, 3.8f);
        // Full-scene beats start from a radius of at least 0.24 and grow it: 0.24 * (1.55 + 0.5 *
        // 0.72) = 0.458 at spread 0.5.
        float radius = VisibleRadiusForShader(geo, Math.Max(geo.Radius, 0.24f) * (1.55f + spread * 0.72f) * radiusScale, 0.18f, 1.36f);
        // Full-scene directions are held to ±0.65, a little tighter than the dance range of ±0.75.
        float dirX = Clamp(ReadAny(p, 0f, "BeatFxDirectionX"), -0.65f, 0.65f);
        float dirY = Clamp(ReadAny(p, 0f, "BeatFxDirectionY"), -0.65f, 0.65f);
        float recoil = Clamp(ReadAny(p, 0.14f, "BeatFxRecoil"), 0f, 1.35f);
        float flash = Clamp(ReadAny(p, 0.18f, "BeatFxFlash", "Glow", "glow", "EdgeGlow", "edgeGlow") * flashScale, 0f, 2.2f);
        float contrast = Clamp(ReadAny(p, 0.22f, "BeatFxContrast", "Clarity", "clarity", "Contrast", "contrast") * visibilityScale, 0f, 2.1f);
        // Unlike flash and contrast, vignette is not scaled by any hero scale in this builder.
        float vignette = Clamp(ReadAny(p, 0.12f, "BeatFxVignette", "Shadow", "shadow", "BackgroundHold", "backgroundHold"), 0f, 1.6f);
        float shake = Clamp(ReadAny(p, 0.1f, "BeatFxShake") * distortionScale, 0f, 2f);
        float blur = Clamp(ReadAny(p, 0.18f, "BeatFxBlur") * distortionScale, 0f, 2.1f);
        float chromatic = Clamp(ReadAny(p, 0.05f, "BeatFxChromatic") * distortionScale, 0f, 1.5f);

        float beatEnvelope = Read01(p, 0f, "motionFxBeatEnvelope");
        float pressure = Read01(p, 0f, "motionFxPressure");
        float smear = Read01(p, 0f, "motionFxSmear");
        // The glow limit defaults to 0.14 here against 0.18 in the dance builder, and the envelope
        // bump is 0.07 per unit against 0.08.
        flash = Clamp(Math.Max(flash, ReadAny(p, 0.14f, "motionFxGlowLimit") + beatEnvelope * 0.07f), 0f, 2.2f);
        // Pressure adds up to 0.1 contrast, and smear then adds up to 0.3 blur, each before its
        // own clamp.
        contrast = Clamp(contrast + pressure * 0.1f, 0f, 2.1f);
        blur = Clamp(blur + smear * 0.3f, 0f, 2.1f);
        // Mode is packed as mode / 5, so mode 2 becomes 0.4 and any mode of 5 or more packs as 1.
        // Strength example: local intensity 1.296 with impact 1.2 gives 1.296 * (0.88 + 0.744) =
        // 2.10.
        return AddBeatFullSceneGeometry(new StoryShaderParamSet(
            Clamp(localIntensity * (0.88f + impact * 0.62f), 0.08f, 3.8f),
            Clamp(spread, 0.1f, 1f),
            Clamp(impact, 0.08f, 2.1f),
            Clamp(duration, 0.14f, 1.1f),
            Clamp01(progress),
            geo.CenterX, geo.CenterY, radius,
            dirX, dirY, Clamp(recoil, 0f, 1f),
            Clamp01(mode / 5f), Clamp(flash, 0f, 2.2f), Clamp(contrast, 0f, 2.1f), Clamp(vignette, 0f, 1.6f), Clamp(shake, 0f, 2f)), geo, blur, chromatic);
    }

    /// <summary>
    /// Raises five BeatFx keys to their bias floors, then calls BuildBeat. Because BuildBeat reads
    /// slide.EffectParams, the boosted copy is swapped in temporarily. The finally block restores
    /// the original even if BuildBeat throws.
    /// </summary>
    private static StoryShaderParamSet BuildBeatOverlay(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, string effectId, float progress, float intensity, float seed, float mode, float baseIntensity, float defaultSpread, float defaultImpact, float flashBias, float contrastBias, float vignetteBias, float shakeBias, float chromaticBias)
    {
        // p may be null. The copy then starts empty, and each bias read below returns 0, so every
        // boosted key equals its bias.
        Dictionary<string, double> p = slide.EffectParams;
        // The copy is case-insensitive, unlike a default dictionary: any stored key that differs
        // only by case makes the copy constructor throw.
        var boosted = new Dictionary<string, double>(p ?? new Dictionary<string, double>(), StringComparer.OrdinalIgnoreCase)
        {
            ["BeatFxFlash"] = Math.Max(ReadAny(p, 0f, "BeatFxFlash"), flashBias),
            ["BeatFxContrast"] = Math.Max(ReadAny(p, 0f, "BeatFxContrast"), contrastBias),
            ["BeatFxVignette"] = Math.Max(ReadAny(p, 0f, "BeatFxVignette"), vignetteBias),
            ["BeatFxShake"] = Math.Max(ReadAny(p, 0f, "BeatFxShake"), shakeBias),
            ["BeatFxChromatic"] = Math.Max(ReadAny(p, 0f, "BeatFxChromatic"), chromaticBias)
        };
        // Each of the five keys becomes the larger of its stored value (0 if missing) and its
        // bias: a stored BeatFxFlash of 0.1 with flashBias 0.3 becomes 0.3, while 0.5 stays 0.5.
        // These BeatFx keys lead BuildBeat's alias chains, so once written they shadow any Glow,
        // Clarity, Shadow or similar alias in the copy.
        Dictionary<string, double> original = slide.EffectParams;
        // BuildBeat reads its parameters only from slide.EffectParams, so assigning the boosted
        // copy here is how the biases reach it.
        slide.EffectParams = boosted;
        try
        {
            return BuildBeat(slide, effectId, progress, intensity, seed, mode, baseIntensity, defaultSpread, defaultImpact);
        }
        finally
        {
            slide.EffectParams = original;
        }
    }

    /// <summary>
    /// Body-slam anchor: a live pose track at the render time overrides the configured anchor and
    /// secondary point, and confidence and motion only ever rise. The returned geometry is kind 1
    /// (radius shape) with no width or height.
    /// </summary>
    private static SceneDirectorShaderGeometry ResolveBodySlamAnchorGeometry(Dictionary<string, double> values, SceneDirectorShaderGeometry geo, float timeSeconds)
    {
        // Without a live pose, the anchor falls back through three anchor keys to the geometry
        // center, and the secondary point through two keys to the geometry's secondary point. Each
        // coordinate is held to 0..1.
        float anchorX = Clamp01(ReadAny(values, geo.CenterX, "HeroFxAnchorX", "AnchorTargetV2X", "BeatFxAnchorX"));
        float anchorY = Clamp01(ReadAny(values, geo.CenterY, "HeroFxAnchorY", "AnchorTargetV2Y", "BeatFxAnchorY"));
        float secondaryX = Clamp01(ReadAny(values, geo.SecondaryX, "HeroFxSecondaryAnchorX", "secondaryX"));
        float secondaryY = Clamp01(ReadAny(values, geo.SecondaryY, "HeroFxSecondaryAnchorY", "secondaryY"));
        float confidence = Clamp(ReadAny(values, 0f, "BeatFxBindingConfidence", "BeatFxTargetConfidence"), 0f, 1f);
        float motion = Clamp(ReadAny(values, 0f, "BeatFxMotionEvidence", "BeatFxRenderPoseTrackMotion", "gpuMotionAnchorMotionEnergy"), 0f, 1f);
        // TryResolve samples the pose track at the render time. When it fails, the stored anchor
        // values above stay in force; when it succeeds, the pose's first tail point replaces the
        // secondary point.
        if (BeatFxRenderPoseTrackReader.TryResolve(values, timeSeconds, out BeatFxRenderPoseTrackPoint renderPose))
        {
            anchorX = Clamp01((float)renderPose.X);
            anchorY = Clamp01((float)renderPose.Y);
            secondaryX = Clamp01((float)renderPose.Tail1X);
            secondaryY = Clamp01((float)renderPose.Tail1Y);
            confidence = Math.Max(confidence, (float)renderPose.Confidence);
            motion = Math.Max(motion, (float)renderPose.MotionEnergy);
        }

        // The radius is computed after the pose has raised confidence and motion, so a confident,
        // moving pose can widen it. Example for the returned geometry: radius 0.1 gives a
        // secondary radius of 0.072 and a search radius of max(0.145, 0.09) = 0.145.
        float radius = ResolveBodySlamAnchorRadius(values, geo, confidence, motion);
        // Secondary radius is 72% of the main radius, held to 0.03..0.11. Search radius is at
        // least 145% of the main radius, held to 0.07..0.22.
        return new SceneDirectorShaderGeometry(anchorX, anchorY, radius, secondaryX, secondaryY, Clamp(radius * 0.72f, 0.03f, 0.11f), 1f, 0f, 0f, Clamp(Math.Max(radius * 1.45f, 0.09f), 0.07f, 0.22f), radius, false);
    }

    /// <summary>
    /// A live anchor radius above 0.005 wins and is scaled by tier and motion. Otherwise the radius
    /// is built from tier, confidence and motion, then capped at 62% of the geometry radius (but at
    /// least 0.072).
    /// </summary>
    private static float ResolveBodySlamAnchorRadius(Dictionary<string, double> values, SceneDirectorShaderGeometry geo, float confidence, float motion)
    {
        // A tier of 1.75 or more counts as the top tier and switches both the scale factor and the
        // clamp bands below.
        float strengthTier = Clamp(ReadAny(values, 1f, "BeatFxStrengthTier"), 0f, 2f);
        // A manual target counts as on at 0.5 or more. It shrinks only the built radius, not a
        // live anchor radius.
        float manualTarget = ReadAny(values, 0f, "BeatFxManualTarget");
        float liveAnchorRadius = ReadAny(values, 0f, "HeroFxAnchorRadius", "AnchorTargetV2Radius", "BeatFxAnchorShockwaveRadius", "AnchorShockwaveRadius");
        if (liveAnchorRadius > 0.005f)
        {
            float liveTier = strengthTier >= 1.75f ? 1.18f : 1f;
            float liveMotion = 1f + motion * 0.12f;
            // Example: live radius 0.1, tier 1 and motion 0.5 give 0.1 * 1 * 1.06 = 0.106, inside
            // 0.06..0.132. At tier 2 the same input gives 0.125, inside 0.092..0.172.
            return Clamp(liveAnchorRadius * liveTier * liveMotion, strengthTier >= 1.75f ? 0.092f : 0.06f, strengthTier >= 1.75f ? 0.172f : 0.132f);
        }

        // Example: tier 1, confidence 0.5 and motion 0.5 give 0.06 + 0.024 + 0.005 + 0.005 =
        // 0.094. A manual target scales that to 0.081.
        float baseRadius = 0.06f + strengthTier * 0.024f + confidence * 0.01f + motion * 0.01f;
        if (manualTarget >= 0.5f)
        {
            baseRadius *= 0.86f;
        }

        // The cap follows the geometry resolved from the dictionary: a geometry radius of 0.1
        // gives max(0.062, 0.072) = 0.072, so a built 0.094 drops to 0.072, which the final clamp
        // keeps at tier 1.
        baseRadius = Math.Min(baseRadius, Math.Max(geo.Radius * 0.62f, 0.072f));
        return Clamp(baseRadius, strengthTier >= 1.75f ? 0.078f : 0.058f, strengthTier >= 1.75f ? 0.148f : 0.122f);
    }

    /// <summary>
    /// Full-scene beat edge values, looked up by shape kind. Smaller shapes (point) get the largest
    /// values here.
    /// </summary>
    private static StoryShaderParamSet AddBeatFullSceneGeometry(StoryShaderParamSet p, SceneDirectorShaderGeometry geo, float blur, float chromatic)
    {
        // ShapeKind is a float, so the 1.5 and 0.5 thresholds split it into rectangle, radius and
        // point bands; a kind of 1.2, for instance, takes the radius values.
        float punch = geo.ShapeKind >= 1.5f ? 0.055f : geo.ShapeKind >= 0.5f ? 0.075f : 0.090f;
        float core = geo.ShapeKind >= 1.5f ? 0.072f : geo.ShapeKind >= 0.5f ? 0.100f : 0.125f;
        float confidence = geo.ShapeKind >= 1.5f ? 0.38f : geo.ShapeKind >= 0.5f ? 0.56f : 0.70f;
        // The extended slots are, in order: shape kind, target width, target height, punch, core,
        // confidence, blur and chromatic. Blur and chromatic come from the caller and are clamped
        // to 0..1.6 and 0..1.2.
        return p.WithExtended(geo.ShapeKind, geo.TargetWidth, geo.TargetHeight, Clamp(punch, 0.026f, 0.120f), Clamp(core, 0.030f, 0.155f), Clamp(confidence, 0.12f, 0.98f), Clamp(blur, 0f, 1.6f), Clamp(chromatic, 0f, 1.2f));
    }

    /// <summary>
    /// Same lookup as AddBeatFullSceneGeometry with smaller values, so dance beats stay tighter
    /// than full-scene beats.
    /// </summary>
    private static StoryShaderParamSet AddDanceBeatGeometry(StoryShaderParamSet p, SceneDirectorShaderGeometry geo, float blur, float chromatic)
    {
        float punch = geo.ShapeKind >= 1.5f ? 0.030f : geo.ShapeKind >= 0.5f ? 0.042f : 0.055f;
        float core = geo.ShapeKind >= 1.5f ? 0.042f : geo.ShapeKind >= 0.5f ? 0.060f : 0.072f;
        float confidence = geo.ShapeKind >= 1.5f ? 0.24f : geo.ShapeKind >= 0.5f ? 0.36f : 0.46f;
        // Blur and chromatic may go higher here than in full-scene beats, up to 1.95 and 1.45,
        // even though punch, core and confidence are smaller.
        return p.WithExtended(geo.ShapeKind, geo.TargetWidth, geo.TargetHeight, Clamp(punch, 0.022f, 0.095f), Clamp(core, 0.026f, 0.120f), Clamp(confidence, 0.08f, 0.82f), Clamp(blur, 0f, 1.95f), Clamp(chromatic, 0f, 1.45f));
    }

    /// <summary>
    /// BassWarp. Each first-class builder below reads the shared variant, palette, combo and drop
    /// keys, then packs its own kernel layout into the 16 base slots plus the extended slots. Slot
    /// order has to match that kernel.
    /// </summary>
    private static StoryShaderParamSet BuildBeatBassWarpFirstClass(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        Dictionary<string, double> p = slide.EffectParams;
        SceneDirectorShaderGeometry geo = ResolveGeometry(p);
        // Variant and palette are continuous floats held to 0..8, not rounded. They enter the base
        // slots and the seed as they are.
        float visualVariant = Clamp(ReadAny(p, 0f, "BeatFxVisualVariant", "VisualVariant"), 0f, 8f);
        float paletteIndex = Clamp(ReadAny(p, 0f, "BeatFxPaletteIndex", "PaletteIndex"), 0f, 8f);
        float comboTier = Clamp(ReadAny(p, 0f, "BeatFxComboTier", "ComboTier"), 0f, 3f);
        // The warp mode defaults to the visual variant modulo 4, so variants 0..8 cycle through
        // four modes unless a mode is set.
        float warpMode = Clamp(ReadAny(p, visualVariant % 4f, "BeatFxWarpMode", "WarpMode"), 0f, 3f);
        // A combo tier of 2 or more switches the default drop weight from 0.35 to 1.
        float dropWeight = Clamp(ReadAny(p, comboTier >= 2f ? 1f : 0.35f, "BeatFxDropWeight", "DropWeight"), 0f, 1.35f);
        float hueShift = Clamp(ReadAny(p, 0f, "BeatFxHueShift", "ColorHueShift", "HueShift"), -1f, 1f);

        float spread = Read01(p, 0.92f, "Spread", "spread", "Size", "size", "BeatFxSpread");
        // heroGain defaults to 1.46 for this effect and may reach 3.2, above the 2.85 cap of the
        // generic beat builders.
        float heroGain = Clamp(ReadAny(p, 1.46f, "BeatFxHeroPunchScale", "BeatFxStrength", "BeatStrength", "beatStrength"), 0.18f, 3.2f);
        float visibilityScale = Clamp(ReadAny(p, 1f, "BeatFxHeroVisibilityScale", "BeatFxLocalVisibilityBoostV2", "sdVisibilityBoost"), 0.7f, 2.8f);
        float distortionScale = Clamp(ReadAny(p, 1f, "BeatFxHeroDistortionScale"), 0.4f, 2.05f);
        // Motion weight takes the first present of four keys, so a stored BeatFxMotionWeight of 0
        // hides a nonzero motionFxPressure.
        float motionWeight = Clamp(ReadAny(p, 0f, "BeatFxMotionWeight", "BeatFxMotionEvidence", "motionFxPressure", "motionFxBeatEnvelope"), 0f, 1.5f);
        // Distortion scales intensity here as well, so the total stays below 3.35. Example:
        // intensity 1, gain 1.46, distortion 1, combo 0, drop 0.35 gives 1.46 * (1 + 0.08 + 0.056)
        // = 1.66.
        float localIntensity = Clamp(ResolveIntensity(p, intensity) * heroGain * distortionScale * (1.0f + visibilityScale * 0.08f + comboTier * 0.11f + dropWeight * 0.16f + motionWeight * 0.08f), 0.12f, 3.35f);

        // The base radius is the largest of the shaped radius, 72% of the search radius and 0.24.
        float baseRadius = Math.Max(Math.Max(geo.Radius, geo.SearchRadius * 0.72f), 0.24f);
        float radiusScale = Clamp(ReadAny(p, 1f, "BeatFxHeroRadiusScale"), 0.72f, 1.62f);
        // An explicit BeatFxWarpRadius or WarpRadius replaces the computed radius entirely, still
        // held to 0.16..1.55. With the default spread 0.92 and a base of 0.24: 0.24 * (1.42 +
        // 0.423) = 0.442.
        float warpRadius = Clamp(ReadAny(p, baseRadius * (1.42f + spread * 0.46f) * radiusScale, "BeatFxWarpRadius", "WarpRadius"), 0.16f, 1.55f);
        // The edge compression default grows with combo and drop: combo 0 with drop 0.35 gives
        // 0.34 + 0.056 = 0.396, which is then multiplied by the distortion scale.
        float edgeCompression = Clamp(ReadAny(p, 0.34f + comboTier * 0.1f + dropWeight * 0.16f, "BeatFxEdgeCompression", "EdgeCompression") * distortionScale, 0.04f, 1.15f);
        float ringIntensity = Clamp(ReadAny(p, 0.36f + comboTier * 0.14f + dropWeight * 0.18f, "BeatFxRingIntensity", "RingIntensity"), 0.05f, 1.65f);
        float recoil = Clamp(ReadAny(p, 0.18f + comboTier * 0.05f, "BeatFxRecoil", "Recoil"), 0f, 1f);
        float dirX = Clamp(ReadAny(p, 0f, "BeatFxDirectionX", "DirectionX"), -1f, 1f);
        float dirY = Clamp(ReadAny(p, 0f, "BeatFxDirectionY", "DirectionY"), -1f, 1f);
        // Blur, chromatic and confidence here are fixed by shape kind and not read from the
        // dictionary. They fill extended slots 4 to 6.
        float blur = geo.ShapeKind >= 1.5f ? 0.052f : geo.ShapeKind >= 0.5f ? 0.072f : 0.088f;
        float chromatic = geo.ShapeKind >= 1.5f ? 0.070f : geo.ShapeKind >= 0.5f ? 0.098f : 0.128f;
        float confidence = geo.ShapeKind >= 1.5f ? 0.34f : geo.ShapeKind >= 0.5f ? 0.52f : 0.68f;
        // Each field is multiplied by its own prime, so neighbouring variant and palette values
        // move the shader seed apart.
        float profileSeed = seed + visualVariant * 43f + paletteIndex * 17f + warpMode * 23f;

        // This is logged before the set is built, so the once-only record shows the first frame's
        // values.
        LogBeatBassWarpFirstClassIdentityOnce(localIntensity, warpRadius, edgeCompression, ringIntensity, comboTier, warpMode, paletteIndex, dropWeight);
        // Kernel layout: strength, spread, edge compression, ring intensity, visual variant,
        // center, warp radius, direction, recoil, combo tier, warp mode, drop weight, motion
        // weight and palette.
        StoryShaderParamSet output = new(localIntensity, Clamp(spread, 0.1f, 1f), edgeCompression, ringIntensity, visualVariant, geo.CenterX, geo.CenterY, warpRadius, dirX, dirY, recoil, comboTier, warpMode, dropWeight, motionWeight, paletteIndex);
        // The last two extended slots carry the unclamped profile seed and the hue shift. Every
        // beat builder that calls WithExtended directly ends with these same two values.
        return output.WithExtended(geo.ShapeKind, geo.TargetWidth, geo.TargetHeight, Clamp(blur, 0.026f, 0.120f), Clamp(chromatic, 0.030f, 0.155f), Clamp(confidence, 0.12f, 0.98f), profileSeed, hueShift);
    }

    private static void LogBeatBassWarpFirstClassIdentityOnce(float pressure, float radius, float edgeCompression, float ringIntensity, float comboTier, float warpMode, float paletteIndex, float dropWeight)
    {
        // Exchange writes 1 and returns the previous value, so only the single caller that sees 0
        // goes on to log, even when several frames are built concurrently.
        if (Interlocked.Exchange(ref _beatBassWarpFirstClassIdentityLogged, 1) != 0)
        {
            return;
        }

        // The message is a Serilog template. Its named placeholders bind to the trailing arguments
        // by position, so the argument order has to follow the placeholder order.
        ObvovoLogThrottle.Information(Log.ForContext(typeof(SceneDirectorLocalShaderParamBuilder)), "BEAT_FX_RENDER_IDENTITY|BassWarp|FirstClassWave3", "[BEAT_FX_RENDER_IDENTITY] Effect=BassWarp Kernel=VS.SD.BeatBassWarpPro.ps Support=VS.SD.BeatBassWarp.Support.hlsli Builder=BeatBassWarpFirstClass BeatCommonWrapper=False Pressure={Pressure:0.000} Radius={Radius:0.000} EdgeCompression={EdgeCompression:0.000} RingIntensity={RingIntensity:0.000} ComboTier={ComboTier:0.0} WarpMode={WarpMode:0.0} Palette={Palette:0.0} DropWeight={DropWeight:0.000} Pass=True", pressure, radius, edgeCompression, ringIntensity, comboTier, warpMode, paletteIndex, dropWeight);
    }

    private static StoryShaderParamSet BuildBeatChromaticSplitFirstClass(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        Dictionary<string, double> p = slide.EffectParams;
        SceneDirectorShaderGeometry geo = ResolveGeometry(p);
        float visualVariant = Clamp(ReadAny(p, 0f, "BeatFxVisualVariant", "VisualVariant"), 0f, 8f);
        float paletteIndex = Clamp(ReadAny(p, 0f, "BeatFxPaletteIndex", "PaletteIndex"), 0f, 8f);
        float comboTier = Clamp(ReadAny(p, 0f, "BeatFxComboTier", "ComboTier"), 0f, 3f);
        // Drop weight defaults to 0.92 at combo tier 2 or more, and to 0.28 otherwise.
        float dropWeight = Clamp(ReadAny(p, comboTier >= 2f ? 0.92f : 0.28f, "BeatFxDropWeight", "DropWeight"), 0f, 1.35f);
        float hueShift = Clamp(ReadAny(p, 0f, "BeatFxHueShift", "ColorHueShift", "HueShift"), -1f, 1f);
        // The axis defaults to the visual variant modulo 5. The axis range 0..5 allows a sixth
        // value only when it is set explicitly.
        float chromaticAxis = Clamp(ReadAny(p, visualVariant % 5f, "BeatFxChromaticAxis", "ChromaticAxis", "BeatFxAxisMode", "AxisMode"), 0f, 5f);
        float heroGain = Clamp(ReadAny(p, 1.38f, "BeatFxHeroPunchScale", "BeatFxStrength", "BeatStrength", "beatStrength"), 0.16f, 3.05f);
        float visibilityScale = Clamp(ReadAny(p, 1f, "BeatFxHeroVisibilityScale", "BeatFxLocalVisibilityBoostV2", "sdVisibilityBoost"), 0.7f, 2.55f);
        float distortionScale = Clamp(ReadAny(p, 1f, "BeatFxHeroDistortionScale"), 0.4f, 1.95f);
        float spread = Read01(p, 0.78f, "Spread", "spread", "Size", "size", "BeatFxSpread");
        float motionWeight = Clamp(ReadAny(p, 0f, "BeatFxMotionWeight", "BeatFxMotionEvidence", "motionFxPressure", "motionFxBeatEnvelope"), 0f, 1.35f);
        // Example: intensity 1, gain 1.38, combo 0, drop 0.28 and visibility 1 give 1.38 * (1 +
        // 0.0336 + 0.05) = 1.495.
        float localIntensity = Clamp(ResolveIntensity(p, intensity) * heroGain * (1f + comboTier * 0.08f + dropWeight * 0.12f + visibilityScale * 0.05f), 0.10f, 2.95f);
        // The split amount is a tiny UV offset held to 0.0015..0.034. The defaults 0.0105,
        // intensity 1 and distortion 1 give 0.0105 * 0.92 = 0.0097.
        float splitAmount = Clamp(ReadAny(p, 0.0105f + comboTier * 0.0022f + dropWeight * 0.0032f, "BeatFxChromatic", "BeatFxSplitAmount", "SplitAmount", "ChromaticSplit") * distortionScale * (0.7f + localIntensity * 0.22f), 0.0015f, 0.034f);
        // Slice amount uses its own distortion curve, 0.64 + 0.22 * scale: the defaults give
        // 0.2816 * 0.86 = 0.242.
        float sliceAmount = Clamp(ReadAny(p, 0.22f + comboTier * 0.1f + dropWeight * 0.22f, "BeatFxSliceAmount", "SliceAmount", "GlitchTear") * (0.64f + distortionScale * 0.22f), 0.0f, 1.35f);
        // Slice count is a float in 2..10 that defaults to 5 at combo tier 2 or more and to 3
        // otherwise.
        float sliceCount = Clamp(ReadAny(p, comboTier >= 2f ? 5f : 3f, "BeatFxSliceCount", "SliceCount"), 2f, 10f);
        float recoil = Clamp(ReadAny(p, 0.18f + comboTier * 0.06f, "BeatFxRecoil", "Recoil"), 0f, 1.25f);
        // Noise weight with the defaults: 0.30 + 0.28 * 0.54 = 0.451, held to 0..1.65.
        float noiseWeight = Clamp(ReadAny(p, 0.30f + dropWeight * 0.54f + motionWeight * 0.16f, "BeatFxGlitchWeight", "GlitchWeight", "BeatFxNoiseWeight"), 0f, 1.65f);
        float edgeOnly = Clamp(ReadAny(p, comboTier >= 2f ? 0.52f : 0.38f, "BeatFxEdgeOnly", "EdgeOnly"), 0f, 1f);
        float dirX = Clamp(ReadAny(p, 0f, "BeatFxDirectionX", "DirectionX"), -1f, 1f);
        float dirY = Clamp(ReadAny(p, 0f, "BeatFxDirectionY", "DirectionY"), -1f, 1f);
        // The base radius is at least 0.26, and 78% of the search radius can lift it above that.
        float baseRadius = Math.Max(Math.Max(geo.Radius, geo.SearchRadius * 0.78f), 0.26f);
        // With a base of 0.26 and the default spread 0.78: 0.26 * (1.36 + 0.187) = 0.402. An
        // explicit edge or focus radius key replaces this value.
        float radius = Clamp(ReadAny(p, baseRadius * (1.36f + spread * 0.24f), "BeatFxEdgeRadius", "EdgeRadius", "FocusRadius"), 0.18f, 1.48f);
        // The axis is weighted by 31, so variant, palette and axis changes move the seed by
        // different steps.
        float profileSeed = seed + visualVariant * 47f + paletteIndex * 13f + chromaticAxis * 31f;
        LogBeatChromaticSplitFirstClassIdentityOnce(splitAmount, sliceAmount, sliceCount, chromaticAxis, comboTier, dropWeight, noiseWeight, edgeOnly);
        // Split amount leads this layout and local intensity moves to slot 13. The extended slots
        // carry spread, axis and visibility before the seed and hue.
        return new StoryShaderParamSet(splitAmount, sliceAmount, sliceCount, recoil, visualVariant, geo.CenterX, geo.CenterY, radius, dirX, dirY, edgeOnly, comboTier, localIntensity, dropWeight, noiseWeight, paletteIndex)
            .WithExtended(geo.ShapeKind, geo.TargetWidth, geo.TargetHeight, Clamp(spread, 0.1f, 1f), chromaticAxis, Clamp(visibilityScale, 0.7f, 2.55f), profileSeed, hueShift);
    }

    private static void LogBeatChromaticSplitFirstClassIdentityOnce(float splitAmount, float sliceAmount, float sliceCount, float chromaticAxis, float comboTier, float dropWeight, float glitchWeight, float edgeOnly)
    {
        if (Interlocked.Exchange(ref _beatChromaticSplitFirstClassIdentityLogged, 1) != 0)
        {
            return;
        }

        ObvovoLogThrottle.Information(Log.ForContext(typeof(SceneDirectorLocalShaderParamBuilder)), "BEAT_FX_RENDER_IDENTITY|ChromaticSplit|FirstClassWave5", "[BEAT_FX_RENDER_IDENTITY] Effect=ChromaticSplit Kernel=VS.SD.BeatChromaticSplitPro.ps Support=VS.SD.BeatChromaticSplit.Support.hlsli Builder=BeatChromaticSplitFirstClass BeatCommonWrapper=False SplitAmount={SplitAmount:0.0000} SliceAmount={SliceAmount:0.000} SliceCount={SliceCount:0.0} AxisMode={AxisMode:0.0} ComboTier={ComboTier:0.0} DropWeight={DropWeight:0.000} GlitchWeight={GlitchWeight:0.000} EdgeOnly={EdgeOnly:0.000} Pass=True", splitAmount, sliceAmount, sliceCount, chromaticAxis, comboTier, dropWeight, glitchWeight, edgeOnly);
    }

    /// <summary>
    /// Color trail. Without a live pose it follows the geometry center. With a pose at the render
    /// time it follows the tracked point, taking its velocity and tail path where the track is long
    /// enough.
    /// </summary>
    public static StoryShaderParamSet BuildBeatColorTrailPro(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        Dictionary<string, double> p = slide.EffectParams;
        SceneDirectorShaderGeometry geo = ResolveGeometry(p);
        // Every read of liveRenderPose below sits behind hasLiveRenderPose, so a failed lookup
        // leaves the geometry center and the stored keys in charge.
        bool hasLiveRenderPose = BeatFxRenderPoseTrackReader.TryResolve(p, time, out BeatFxRenderPoseTrackPoint liveRenderPose);
        float poseX = hasLiveRenderPose ? (float)liveRenderPose.X : geo.CenterX;
        float poseY = hasLiveRenderPose ? (float)liveRenderPose.Y : geo.CenterY;
        // Target mode defaults to 1 and is a float in 0..8. The emitter radius helpers below
        // branch on its ranges.
        float targetMode = Clamp(ReadAny(p, 1f, "BeatFxColorTrailTargetMode", "BeatFxTargetMode"), 0f, 8f);
        float targetConfidence = Clamp01(ReadAny(p, 0.62f, "BeatFxTrailConfidence", "BeatFxTargetConfidence", "gpuMotionAnchorConfidence"));
        // Background mode is collapsed to exactly 0 or 1 at the 0.5 threshold.
        float backgroundMode = ReadAny(p, 0f, "BeatFxColorTrailBackgroundMode") >= 0.5f ? 1f : 0f;
        // Body mode is target mode 5, tested as a range because the mode is a float.
        bool bodyMode = targetMode >= 5f && targetMode < 6f;
        float tier = Clamp(ReadAny(p, 1f, "BeatFxStrengthTier"), 0f, 2f);
        // This effect reads only two visibility keys and uses a narrower range, 0.8..1.7, than the
        // beat builders.
        float visibilityScale = Clamp(ReadAny(p, 1f, "BeatFxLocalVisibilityBoostV2", "sdVisibilityBoost"), 0.8f, 1.7f);
        float particleBoost = Clamp(ReadAny(p, 1f, "BeatFxParticleDensityBoost"), 0.7f, 1.6f);
        float hotHeadBoost = Clamp(ReadAny(p, 1f, "BeatFxHotHeadBoostV2"), 0.9f, 1.7f);
        float tailBoost = Clamp(ReadAny(p, 1f, "BeatFxTailEnergyBoostV2"), 0.9f, 1.7f);
        // Path points are a count held to 0..32; a live pose can raise it later.
        float pathPoints = Clamp(ReadAny(p, 0f, "BeatFxPoseTrackPathPoints", "BeatFxPoseTrackSampleCount", "motionFxPathPoints"), 0f, 32f);
        float spread = Read01(p, 0.4f, "Spread", "spread", "Size", "size");
        // BeatFxStrength goes through Read01 here, so the default 1.2 becomes 1.0 and strength is
        // never above 1.
        float localIntensity = Clamp(ResolveIntensity(p, intensity) * Read01(p, 1.2f, "BeatFxStrength", "BeatStrength", "beatStrength"), 0.16f, 2.05f);

        // Read01 already holds impact to 0..1, so the later 0.04..1.04 clamp only lifts it to at
        // least 0.04.
        float impact = Clamp(Read01(p, 0.54f, "BeatFxSlam", "Impact", "impact", "Shock", "shock"), 0.04f, 1.04f);
        // Duration defaults to 4.2 s and may run to 60 s, far longer than the beat builders allow.
        // It feeds the backdrop term of trailPower.
        float duration = Clamp(ReadAny(p, 4.2f, "BeatFxEffectDuration", "Duration", "duration"), 0.18f, 60f);
        float lifetimeMode = ReadAny(p, 0f, "BeatFxColorTrailLifetimeMode");
        // A lifetime mode of 0.5 or more raises the default decay from 0.70 to 0.82; any decay is
        // then held to 0.52..0.94.
        float decay = Clamp(Read01(p, lifetimeMode >= 0.5f ? 0.82f : 0.70f, "BeatFxTrailDecay"), 0.52f, 0.94f);
        // Direction falls back through the anchor velocity keys and then paramI and paramJ.
        float dirX = Clamp(ReadAny(p, 0f, "BeatFxDirectionX", "gpuMotionAnchorVelocityX", "paramI"), -1f, 1f);
        float dirY = Clamp(ReadAny(p, 0f, "BeatFxDirectionY", "gpuMotionAnchorVelocityY", "paramJ"), -1f, 1f);

        // These motionFx inputs default to 0 and go through Read01, so each stays within 0..1.
        float trailLength = Read01(p, 0f, "motionFxLength");
        float trailWidth = Read01(p, 0f, "motionFxWidth");
        float trailInertia = Read01(p, 0f, "motionFxInertia");
        float beatEnvelope = Read01(p, 0f, "motionFxBeatEnvelope");
        float sparkDensity = Read01(p, 0f, "motionFxSparkDensity");
        float ribbonEngine = Read01(p, 0f, "motionFxParticleRibbon", "BeatFxColorTrailParticleEngine");
        // Particle count is a float in 1..128 that defaults to 54.
        float particleCount = Clamp(ReadAny(p, 54f, "motionFxParticleCount", "BeatFxColorTrailParticleCount"), 1f, 128f);
        float ribbonLifetime = Read01(p, 0.68f, "motionFxRibbonLifetime", "BeatFxColorTrailParticleLifetime");
        float ribbonWidthScale = Clamp(ReadAny(p, 1f, "motionFxRibbonWidthScale"), 0.25f, 2.5f);
        float ribbonTurbulence = Read01(p, 0.28f, "motionFxRibbonTurbulence", "BeatFxColorTrailParticleDrift", "BeatFxColorTrailParticleCrackle");
        float particleEmission = Read01(p, 0.50f, "motionFxEmissionDensity", "BeatFxColorTrailParticleEmission");
        float microSparkWindow = Read01(p, 0f, "motionFxMicroSparkWindow", "BeatFxColorTrailParticleTwinkle");
        // Each particleTrail value defaults to its ribbon counterpart, but through Read01: a
        // ribbon width scale of 2.5 becomes a particle trail width of 1.
        float particleTrailDensity = Read01(p, particleEmission, "particleTrailDensity");
        float particleTrailLifetime = Read01(p, ribbonLifetime, "particleTrailLifetime");
        float particleTrailWidth = Read01(p, ribbonWidthScale, "particleTrailWidth");
        float particleTrailBeatBurst = Read01(p, beatEnvelope, "particleTrailBeatBurst");
        float particleTrailTwinkle = Read01(p, microSparkWindow, "particleTrailTwinkle");
        float particleTrailGlow = Read01(p, 0.045f, "particleTrailGlow");
        float particleTrailLength = Read01(p, trailLength, "particleTrailLength");
        // Tier above 1.5 adds density, particles and a burst floor. Tier 0.5 or below thins the
        // trail.
        if (tier >= 1.5f)
        {
            // Example at tier 2: a density of 0.5 becomes 0.82 and 54 particles become 98.
            particleTrailDensity = Clamp(particleTrailDensity + 0.32f, 0.05f, 1f);
            particleCount = Clamp(particleCount + 44f, 1f, 128f);
            particleTrailBeatBurst = Math.Max(particleTrailBeatBurst, 0.30f);
            particleTrailGlow = Math.Max(particleTrailGlow, 0.076f);
        }
        else if (tier <= 0.5f)
        {
            // At tier 0.5 or below, a density of 0.5 becomes 0.41 and 54 particles become 42.
            particleTrailDensity = Clamp(particleTrailDensity * 0.82f, 0.04f, 1f);
            particleCount = Clamp(particleCount - 12f, 1f, 128f);
        }

        // Path confidence defaults to the target confidence and path energy to the trail length,
        // so neither needs a key of its own.
        float pathConfidence = Read01(p, targetConfidence, "motionFxPathConfidence");
        float pathEnergy = Read01(p, trailLength, "motionFxPathEnergy");
        // Up to 32 path points add up to 0.08 density: 16 points add 0.04.
        particleTrailDensity = Clamp(particleTrailDensity * particleBoost + pathPoints / 32f * 0.08f, 0.04f, 1f);
        // Example: intensity 1 with the default strength gives 1. With visibility 1, no ribbon,
        // path confidence 0.62 and emission 0.5 it becomes 1 * (1 + 0.062 + 0.04) = 1.102.
        localIntensity = Clamp(localIntensity * visibilityScale * (1f + ribbonEngine * 0.18f + pathConfidence * 0.10f + particleEmission * 0.08f), 0.18f, 2.45f);
        // Without path keys, point 1 is the geometry's secondary point, point 2 the midpoint
        // between the center and point 1, and point 3 repeats point 1.
        float path1X = Clamp01(ReadAny(p, geo.SecondaryX, "motionFxPath1X"));
        float path1Y = Clamp01(ReadAny(p, geo.SecondaryY, "motionFxPath1Y"));
        float path2X = Clamp01(ReadAny(p, (geo.CenterX + path1X) * 0.5f, "motionFxPath2X"));
        float path2Y = Clamp01(ReadAny(p, (geo.CenterY + path1Y) * 0.5f, "motionFxPath2Y"));
        float path3X = Clamp01(ReadAny(p, path1X, "motionFxPath3X"));
        float path3Y = Clamp01(ReadAny(p, path1Y, "motionFxPath3Y"));
        if (hasLiveRenderPose)
        {
            // A live pose can only raise the target confidence, never lower it.
            targetConfidence = Math.Max(targetConfidence, (float)liveRenderPose.Confidence);
            // Velocity replaces the direction only when it is measurable (|vx| + |vy| > 0.001).
            if (Math.Abs(liveRenderPose.VelocityX) + Math.Abs(liveRenderPose.VelocityY) > 0.001d)
            {
                dirX = Clamp((float)liveRenderPose.VelocityX, -1f, 1f);
                dirY = Clamp((float)liveRenderPose.VelocityY, -1f, 1f);
            }

            // While the direction is still near zero, the normal source falls back to the offset
            // of the pose from the geometry center.
            float normalSourceX = Math.Abs(dirX) + Math.Abs(dirY) > 0.004f ? dirX : poseX - geo.CenterX;
            float normalSourceY = Math.Abs(dirX) + Math.Abs(dirY) > 0.004f ? dirY : poseY - geo.CenterY;
            // The tracked tail is used only when there are at least 4 points and either measurable
            // energy or 12+ points. Shorter tracks get a synthetic tail that runs opposite to the
            // motion.
            if (liveRenderPose.PathPoints >= 4 && (liveRenderPose.PathEnergy > 0.012d || liveRenderPose.PathPoints >= 12))
            {
                path1X = Clamp01((float)liveRenderPose.Tail1X);
                path1Y = Clamp01((float)liveRenderPose.Tail1Y);
                path2X = Clamp01((float)liveRenderPose.Tail2X);
                path2Y = Clamp01((float)liveRenderPose.Tail2Y);
                path3X = Clamp01((float)liveRenderPose.Tail3X);
                path3Y = Clamp01((float)liveRenderPose.Tail3Y);
                pathEnergy = Math.Max(pathEnergy, (float)liveRenderPose.PathEnergy);
                // A 12-point track with almost no energy still reports 0.105 path energy, so the
                // trail is not treated as empty.
                pathEnergy = Math.Max(pathEnergy, liveRenderPose.PathPoints >= 12 ? 0.105f : 0f);
                pathPoints = Math.Max(pathPoints, liveRenderPose.PathPoints);
                trailLength = Math.Max(trailLength, (float)liveRenderPose.PathEnergy);
                particleTrailBeatBurst = Math.Max(particleTrailBeatBurst, (float)liveRenderPose.Impact);
            }
            else
            {
                // The divisor is never below 0.0001, so a zero vector does not produce NaN. In
                // that case the normal collapses to a zero vector and the tail sits on the pose.
                float normalLength = Math.Max(0.0001f, (float)Math.Sqrt(normalSourceX * normalSourceX + normalSourceY * normalSourceY));
                // The normal points against the motion, so the synthetic tail trails behind the
                // pose.
                float normalX = -normalSourceX / normalLength;
                float normalY = -normalSourceY / normalLength;
                // The synthetic tail length is held to 0.07..0.31. The three path points sit at
                // 38%, 70% and 100% of it, and the middle point has a 0.012 sideways offset.
                float liveTrail = Clamp(0.09f + trailLength * 0.12f + normalLength * 0.17f + ribbonEngine * 0.045f, 0.07f, 0.31f);
                path1X = Clamp01(poseX + normalX * liveTrail * 0.38f);
                path1Y = Clamp01(poseY + normalY * liveTrail * 0.38f);
                path2X = Clamp01(poseX + normalX * liveTrail * 0.70f + (-normalY) * 0.012f);
                path2Y = Clamp01(poseY + normalY * liveTrail * 0.70f + normalX * 0.012f);
                path3X = Clamp01(poseX + normalX * liveTrail);
                path3Y = Clamp01(poseY + normalY * liveTrail);
            }

            // Path confidence is raised to the target confidence after the pose has been applied,
            // so a confident pose lifts the path as well.
            pathConfidence = Math.Max(pathConfidence, targetConfidence);
        }

        // The orbit fallback applies to body mode only while background mode is off.
        if (bodyMode && backgroundMode <= 0.5f)
        {
            // A body target with a weak or short path gets a small orbit around the pose instead.
            // The three points are spaced 120 degrees (2.094 radians) apart.
            if (pathEnergy < 0.135f || pathPoints < 12f)
            {
                // The phase advances 0.72 radians per unit of time, makes one full turn over the
                // progress range and is shifted by the seed, so the orbit moves from frame to
                // frame.
                float phase = time * 0.72f + seed * 0.013f + progress * (float)Math.PI * 2f;
                // Example: confidence 0.62 at tier 1 gives 0.013 + 0.00496 + 0.0035 = 0.0215,
                // inside 0.010..0.030.
                float route = Clamp(0.013f + targetConfidence * 0.008f + tier * 0.0035f, 0.010f, 0.030f);
                // The three points use growing elliptical radii, 0.55x0.34, 0.98x0.56 and
                // 1.36x0.76 of route, so the orbit widens toward point 3.
                path1X = Clamp01(poseX + (float)Math.Cos(phase) * route * 0.55f);
                path1Y = Clamp01(poseY + (float)Math.Sin(phase) * route * 0.34f);
                path2X = Clamp01(poseX + (float)Math.Cos(phase + 2.094f) * route * 0.98f);
                path2Y = Clamp01(poseY + (float)Math.Sin(phase + 2.094f) * route * 0.56f);
                path3X = Clamp01(poseX + (float)Math.Cos(phase + 4.188f) * route * 1.36f);
                path3Y = Clamp01(poseY + (float)Math.Sin(phase + 4.188f) * route * 0.76f);
                // These floors keep the orbit populated even without path data: at tier 1, path
                // energy is at least 0.175, density at least 0.67 and the particle count at least
                // 58.
                pathEnergy = Math.Max(pathEnergy, 0.140f + tier * 0.035f);
                pathConfidence = Math.Max(pathConfidence, Math.Min(1f, targetConfidence + 0.10f));
                particleTrailDensity = Math.Max(particleTrailDensity, 0.56f + tier * 0.11f);
                particleCount = Math.Max(particleCount, tier >= 1.5f ? 82f : 58f);
                particleTrailLength = Math.Max(particleTrailLength, 0.52f);
            }
        }

        // If no direction is known yet, it points from the pose toward the secondary point,
        // amplified 1.1 times.
        if (Math.Abs(dirX) + Math.Abs(dirY) < 0.018f)
        {
            // Example: a pose at 0.5, 0.5 with the secondary point at 0.6, 0.5 gives a direction
            // of (0.11, 0).
            dirX = Clamp((ReadAny(p, geo.SecondaryX, "secondaryX") - poseX) * 1.1f, -1f, 1f);
            dirY = Clamp((ReadAny(p, geo.SecondaryY, "secondaryY") - poseY) * 1.1f, -1f, 1f);
        }

        // The emitter radii are in thousandths of the frame and depend on the target mode;
        // background mode has its own pair.
        float minRadius = ResolveEmitterMinRadius(targetMode, backgroundMode);
        float maxRadius = ResolveEmitterMaxRadius(targetMode, backgroundMode);
        // The emitter radius is very small (about 0.0045..0.012). The confidence term adds at most
        // 0.0007.
        float radius = Clamp(minRadius + particleTrailWidth * (maxRadius - minRadius) * 0.46f + (1f - pathConfidence) * 0.0007f, minRadius, maxRadius);
        if (bodyMode)
        {
            // Body mode trims 4% off the radius, within the same min and max.
            radius = Clamp(radius * 0.96f, minRadius, maxRadius);
        }

        // With a real target, the radius is also limited to a mode-specific fraction of the
        // geometry radius. Background mode skips that limit.
        if (geo.Radius > 0.001f && backgroundMode <= 0.5f)
        {
            // Example: a geometry radius of 0.1 caps the radius at 0.009 in mode 1 and at 0.0065
            // in mode 5.
            radius = Clamp(Math.Min(radius, geo.Radius * ResolveGeometryRadiusScale(targetMode)), minRadius, maxRadius);
        }

        if (trailWidth > 0.001f)
        {
            // This step runs only when motionFxWidth is above 0.001. It scales the radius by
            // 0.92..1.10 with the particle trail width.
            radius = Clamp(radius * (0.92f + particleTrailWidth * 0.18f), minRadius, maxRadius);
        }

        // Long effects get up to 0.10 extra trail power: 2.4 s adds 0.10, 1.2 s adds 0.05.
        float backdropFade = Clamp(duration / 24f, 0f, 0.10f);
        // Trail power defaults to 0.62, then adds length, path energy, inertia and the backdrop
        // term, and is held to 0.38..1.35.
        float trailPower = Clamp(ReadAny(p, 0.62f, "BeatFxTrailLength", "BeatFxBlur") + particleTrailLength * 0.46f + pathEnergy * 0.28f + trailInertia * 0.10f + backdropFade, 0.38f, 1.35f);
        // Flash is read through Read01 and capped at 0.32, well below the flash ranges of the beat
        // builders.
        float flash = Clamp(Read01(p, 0.045f, "BeatFxFlash", "Glow", "glow", "EdgeGlow", "edgeGlow") + particleTrailGlow * hotHeadBoost + pathConfidence * 0.01f, 0f, 0.32f);
        // Contrast is capped at 0.18, with only small confidence terms added to the stored or
        // default value.
        float contrast = Clamp(Read01(p, 0.04f, "BeatFxContrast", "Clarity", "clarity", "Contrast", "contrast") + targetConfidence * 0.01f + pathConfidence * 0.006f, 0f, 0.18f);
        float beatSparkGate = ResolveBeatSparkGate(p, time);
        // The spark window is the largest of the beat gate, the envelope and the burst, so any one
        // of them can open it.
        float beatSparkWindow = Math.Max(beatSparkGate, Math.Max(beatEnvelope, particleTrailBeatBurst));
        float spark = Clamp(Read01(p, 0.44f, "BeatFxColorTrailSparks", "BeatFxShake") + particleTrailDensity * 0.24f + impact * 0.012f + pathConfidence * 0.03f, 0f, 1f);
        // Particles show only while the spark window or the twinkle window is open; with all of
        // them at 0, particle visibility is 0.
        float particleVisibility = Clamp(Math.Max(beatSparkWindow, microSparkWindow) * spark, 0f, 1f);
        // Lower confidence adds a little twinkle: confidence 0 gives 0.016 and confidence 1 gives
        // 0.010.
        float microTwinkle = Clamp(0.01f + (1f - targetConfidence) * 0.006f, 0.008f, 0.026f);
        float beatDepth = Clamp(0.012f + flash * 0.006f, 0.010f, 0.034f);
        float ribbonNoise = Clamp(0.14f + impact * 0.035f + ribbonTurbulence * 0.14f + (1f - targetConfidence) * 0.035f, 0.06f, 0.46f);
        // Example for this lane: mode 1 with seed 40 gives 0.113 + 9/31 = 0.403.
        float profileSeed = Clamp01(targetMode * 0.113f + seed % 31f / 31f);
        // Tier 1.5 or more multiplies nebula by 1.22, tier 0.5 or below by 0.84, and any tier
        // between leaves it at 1.
        float skinBoost = tier >= 1.5f ? 1.22f : tier <= 0.5f ? 0.84f : 1f;
        // Example: density 0.6, no path energy or burst, 54 particles, tier 1 and tail boost 1
        // give 0.26 + 0.36 + 0.284 = 0.904.
        float nebula = Clamp((0.26f + particleTrailDensity * 0.60f + pathEnergy * 0.22f + particleTrailBeatBurst * 0.12f + particleCount / 190f) * skinBoost * tailBoost, 0.24f, 1f);
        float chromaticDrift = Clamp(0.12f + particleTrailTwinkle * 0.62f + beatSparkWindow * 0.24f + ribbonTurbulence * 0.10f, 0.08f, 0.92f);
        // The prism seed, nudged by 8% of the ribbon noise, fills the last slot and is held to
        // 0..1.
        float prismSeed = Clamp01(0.34f + targetConfidence * 0.36f + ribbonEngine * 0.10f + nebula * 0.12f + ribbonNoise * 0.04f);
        // This effect uses the longer constructor with three path points, and it bypasses the
        // extended-slot helpers.
        return new StoryShaderParamSet(localIntensity, trailPower, nebula, decay, particleTrailLifetime, poseX, poseY, radius, dirX, dirY, targetConfidence, chromaticDrift, flash, contrast, backgroundMode, particleVisibility, path1X, path1Y, path2X, path2Y, path3X, path3Y, profileSeed, Clamp01(prismSeed + ribbonNoise * 0.08f));
    }

    /// <summary>
    /// Min and max emitter radii by target mode. The radius ranges are ordered, so 5..6 and 6..7
    /// have to be checked before the 7+ case.
    /// </summary>
    private static float ResolveEmitterMinRadius(float targetMode, float backgroundMode)
    {
        // Background mode is checked first and overrides every target mode.
        if (backgroundMode > 0.5f) return 0.006f;
        if (targetMode >= 3f && targetMode < 5f) return 0.0045f;
        if (targetMode >= 5f && targetMode < 6f) return 0.005f;
        if (targetMode >= 6f && targetMode < 7f) return 0.0055f;
        if (targetMode >= 7f) return 0.0045f;
        return 0.005f;
    }

    private static float ResolveEmitterMaxRadius(float targetMode, float backgroundMode)
    {
        if (backgroundMode > 0.5f) return 0.012f;
        if (targetMode >= 3f && targetMode < 5f) return 0.010f;
        if (targetMode >= 5f && targetMode < 6f) return 0.011f;
        if (targetMode >= 6f && targetMode < 7f) return 0.011f;
        if (targetMode >= 7f) return 0.010f;
        return 0.011f;
    }

    /// <summary>
    /// The scale multiplies the geometry radius: mode 3 with a radius of 0.12 caps the emitter at
    /// 0.0096.
    /// </summary>
    private static float ResolveGeometryRadiusScale(float targetMode)
    {
        if (targetMode >= 3f && targetMode < 5f) return 0.080f;
        if (targetMode >= 5f && targetMode < 6f) return 0.065f;
        if (targetMode >= 7f) return 0.075f;
        return 0.090f;
    }

    /// <summary>
    /// Gives 1 at each beat and fades to 0 between 10 and 60 ms away from it. An interval of 35 ms
    /// or less, including a missing value, turns the gate off.
    /// </summary>
    private static float ResolveBeatSparkGate(Dictionary<string, double> p, float time)
    {
        // Intervals above 2 s are treated as 2 s before the phase math.
        float interval = Clamp(ReadAny(p, 0f, "BeatFxApproxBeatInterval"), 0f, 2f);
        if (interval <= 0.035f)
        {
            return 0f;
        }

        float phase = ReadAny(p, 0f, "BeatFxBeatPhase");
        // beatOffset counts beats since the phase time, so its fractional part locates the frame
        // within the current beat. Negative offsets work too, because Floor rounds down.
        float beatOffset = (time - phase) / interval;
        // This is the fraction of the way to the next beat. distance is the time to the nearer
        // beat: interval 0.5, phase 0 and time 1.02 give 0.02 s, so the gate value is 0.896.
        float nearestBeat = beatOffset - (float)Math.Floor(beatOffset);
        float distance = Math.Min(nearestBeat, 1f - nearestBeat) * interval;
        return 1f - SmoothStep(0.010f, 0.060f, distance);
    }

    /// <summary>
    /// Hermite smoothstep. The 0.0001 floor keeps the division finite when both edges are equal.
    /// </summary>
    private static float SmoothStep(float edge0, float edge1, float value)
    {
        float x = Clamp((value - edge0) / Math.Max(edge1 - edge0, 0.0001f), 0f, 1f);
        // The cubic 3x² - 2x³ has zero slope at both edges, so the gate fades in and out without a
        // kink.
        return x * x * (3f - 2f * x);
    }

    /// <summary>
    /// Dance first-class specs. The number arguments are, in order: base amount, spread, impact,
    /// detail, motion, radius scale, mode-specific, default dirX and default dirY.
    /// </summary>
    private static StoryShaderParamSet BuildBeatHipTrailFirstClass(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        // HipTrail's defaults: base amount 1.34 and a mostly horizontal direction of (0.86,
        // 0.020). Its motion default of 0.74 is second only to ArmSwipe among the dance specs.
        return BuildBeatDanceFirstClass(slide, progress, intensity, fade, seed, time, fps, new DanceFirstClassSpec(
            "HipTrail",
            "VS.SD.BeatHipTrail.ps",
            "VS.SD.BeatHipTrail.Support.hlsli",
            "BeatHipTrailFirstClass",
            1.34f, 0.72f, 1.08f, 0.62f, 0.74f, 1.04f, 0.42f, 0.86f, 0.020f), ref _beatHipTrailFirstClassIdentityLogged);
    }

    private static StoryShaderParamSet BuildBeatCoreOrbitFirstClass(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        // CoreOrbit has a default direction of (0.28, -0.42) and a mode-specific default of 0.60,
        // the highest of the six dance specs.
        return BuildBeatDanceFirstClass(slide, progress, intensity, fade, seed, time, fps, new DanceFirstClassSpec(
            "CoreOrbit",
            "VS.SD.BeatCoreOrbit.ps",
            "VS.SD.BeatCoreOrbit.Support.hlsli",
            "BeatCoreOrbitFirstClass",
            1.28f, 0.70f, 0.96f, 0.72f, 0.56f, 1.02f, 0.60f, 0.28f, -0.42f), ref _beatCoreOrbitFirstClassIdentityLogged);
    }

    private static StoryShaderParamSet BuildBeatStepSparkFirstClass(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        // StepSpark has the highest detail default, 0.88, the smallest radius scale, 0.78, and a
        // default direction mostly along negative Y.
        return BuildBeatDanceFirstClass(slide, progress, intensity, fade, seed, time, fps, new DanceFirstClassSpec(
            "StepSpark",
            "VS.SD.BeatStepSpark.ps",
            "VS.SD.BeatStepSpark.Support.hlsli",
            "BeatStepSparkFirstClass",
            1.22f, 0.62f, 1.02f, 0.88f, 0.44f, 0.78f, 0.34f, 0.14f, -0.92f), ref _beatStepSparkFirstClassIdentityLogged);
    }

    private static StoryShaderParamSet BuildBeatArmSwipeFirstClass(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        // ArmSwipe has the highest motion default, 0.82, and a direction mostly along X, (0.78,
        // -0.16).
        return BuildBeatDanceFirstClass(slide, progress, intensity, fade, seed, time, fps, new DanceFirstClassSpec(
            "ArmSwipe",
            "VS.SD.BeatArmSwipe.ps",
            "VS.SD.BeatArmSwipe.Support.hlsli",
            "BeatArmSwipeFirstClass",
            1.30f, 0.68f, 1.00f, 0.72f, 0.82f, 1.00f, 0.48f, 0.78f, -0.16f), ref _beatArmSwipeFirstClassIdentityLogged);
    }

    /// <summary>
    /// BodyBounce is the only dance effect that re-anchors on the tracked body.
    /// </summary>
    private static StoryShaderParamSet BuildBeatBodyBounceFirstClass(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        // BodyBounce has the highest base amount, 1.54, and the highest impact, 1.42. The trailing
        // true selects the body-slam anchor and its tighter radius cap.
        return BuildBeatDanceFirstClass(slide, progress, intensity, fade, seed, time, fps, new DanceFirstClassSpec(
            "BodyBounce",
            "VS.SD.BeatBodyBounce.ps",
            "VS.SD.BeatBodyBounce.Support.hlsli",
            "BeatBodyBounceFirstClass",
            1.54f, 0.74f, 1.42f, 0.76f, 0.58f, 0.92f, 0.54f, 0.08f, -0.36f), ref _beatBodyBounceFirstClassIdentityLogged, true);
    }

    private static StoryShaderParamSet BuildBeatPoseGlowFirstClass(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        // PoseGlow is the softest spec: its base amount 1.04, impact 0.62 and motion 0.22 are the
        // lowest of the six.
        return BuildBeatDanceFirstClass(slide, progress, intensity, fade, seed, time, fps, new DanceFirstClassSpec(
            "PoseGlow",
            "VS.SD.BeatPoseGlow.ps",
            "VS.SD.BeatPoseGlow.Support.hlsli",
            "BeatPoseGlowFirstClass",
            1.04f, 0.54f, 0.62f, 0.82f, 0.22f, 0.86f, 0.16f, 0.10f, -0.18f), ref _beatPoseGlowFirstClassIdentityLogged);
    }

    /// <summary>
    /// Shared dance first-class builder. The caller passes its own once-only flag by ref, so each
    /// dance effect logs separately.
    /// </summary>
    private static StoryShaderParamSet BuildBeatDanceFirstClass(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps, DanceFirstClassSpec spec, ref int identityLogged, bool useBodySlamAnchor = false)
    {
        Dictionary<string, double> p = slide.EffectParams;
        SceneDirectorShaderGeometry geo = ResolveGeometry(p);
        if (useBodySlamAnchor)
        {
            geo = ResolveBodySlamAnchorGeometry(p, geo, time);
        }

        // Dance variants run 0..12, wider than the 0..8 range of the other first-class builders.
        float visualVariant = Clamp(ReadAny(p, 0f, "BeatFxVisualVariant", "VisualVariant"), 0f, 12f);
        float paletteIndex = Clamp(ReadAny(p, 0f, "BeatFxPaletteIndex", "PaletteIndex"), 0f, 8f);
        float comboTier = Clamp(ReadAny(p, 0f, "BeatFxComboTier", "ComboTier"), 0f, 3f);
        // Drop weight defaults to 0.72 at combo tier 2 or more, and to 0.18 otherwise.
        float dropWeight = Clamp(ReadAny(p, comboTier >= 2f ? 0.72f : 0.18f, "BeatFxDropWeight", "DropWeight"), 0f, 1.35f);
        float hueShift = Clamp(ReadAny(p, 0f, "BeatFxHueShift", "ColorHueShift", "HueShift"), -1f, 1f);

        // The spec's base amount is the default gain, held to 0.16..3.15.
        float heroGain = Clamp(ReadAny(p, spec.BaseAmount, "BeatFxHeroPunchScale", "BeatFxStrength", "BeatStrength", "beatStrength"), 0.16f, 3.15f);
        float visibilityScale = Clamp(ReadAny(p, 1f, "BeatFxHeroVisibilityScale", "BeatFxLocalVisibilityBoostV2", "sdVisibilityBoost"), 0.7f, 2.8f);
        float particleScale = Clamp(ReadAny(p, 1f, "BeatFxHeroParticleScale"), 0.3f, 2.3f);
        float distortionScale = Clamp(ReadAny(p, 1f, "BeatFxHeroDistortionScale"), 0.4f, 2.1f);
        float afterglowScale = Clamp(ReadAny(p, 1f, "BeatFxHeroAfterglowScale"), 0.3f, 2f);
        // Example for BodyBounce at intensity 1, combo 0 and visibility 1: 1.54 * (1 + 0.045) =
        // 1.609.
        float localIntensity = Clamp(ResolveIntensity(p, intensity) * heroGain * (1f + comboTier * 0.08f + visibilityScale * 0.045f), 0.08f, 3.4f);
        // Spread uses ReadAny with a floor of 0.08, so a stored 0 becomes 0.08 and not 0.
        float spread = Clamp(ReadAny(p, spec.Spread, "Spread", "spread", "Size", "size", "BeatFxSpread"), 0.08f, 1f);
        // Impact's alias chain ends with BeatFxImpact and does not include Shock, unlike the
        // generic beat builders.
        float impact = Clamp(ReadAny(p, spec.Impact, "BeatFxSlam", "Impact", "impact", "BeatFxImpact") * distortionScale, 0.04f, 2.65f);
        // Detail is scaled by both the particle and the afterglow scale: HipTrail's 0.62 at scales
        // 1.2 and 1.5 gives 1.116.
        float detail = Clamp(ReadAny(p, spec.Detail, "BeatFxDetail", "BeatFxFlash", "Glow", "glow", "SparkleAmount") * particleScale * afterglowScale, 0.02f, 2.25f);
        float motion = Clamp(ReadAny(p, spec.Motion, "BeatFxMotionWeight", "BeatFxMotionEvidence", "motionFxSmear", "motionFxBeatEnvelope"), 0f, 2.2f);

        float dirX = Clamp(ReadAny(p, spec.DefaultDirX, "BeatFxDirectionX", "DirectionX"), -1f, 1f);
        float dirY = Clamp(ReadAny(p, spec.DefaultDirY, "BeatFxDirectionY", "DirectionY"), -1f, 1f);
        // Without a direction, the spec default is used. Its X sign flips on the parity of the
        // rounded seed + variant, which alternates the side between beats.
        if (Math.Abs(dirX) + Math.Abs(dirY) < 0.02f)
        {
            // Math.Round defaults to banker's rounding, so a sum of 2.5 rounds to 2 and keeps the
            // default sign. A negative odd sum gives a remainder of -1, which also flips.
            float flip = (int)Math.Round(seed + visualVariant) % 2 == 0 ? 1f : -1f;
            dirX = spec.DefaultDirX * flip;
            dirY = spec.DefaultDirY;
        }

        float duration = Clamp(ReadAny(p, 0.44f, "Duration", "duration"), 0.14f, 2.6f);
        // The base radius is at least 0.16 and can grow to 78% of the search radius.
        float baseRadius = Math.Max(Math.Max(geo.Radius, geo.SearchRadius * 0.78f), 0.16f);
        // The body-slam anchor caps the radius at 0.72 instead of 1.24, which keeps the effect on
        // the subject.
        float radius = VisibleRadiusForShader(geo, baseRadius * spec.RadiusScale * (1f + spread * 0.24f), 0.07f, useBodySlamAnchor ? 0.72f : 1.24f);
        // The mode-specific value can also come from BeatFxCenterLift or BeatFxTraceWidth, keys
        // that other builders read for their own slots.
        float modeSpecific = Clamp(ReadAny(p, spec.ModeSpecific, "BeatFxModeSpecific", "BeatFxCenterLift", "BeatFxTraceWidth"), 0f, 1.2f);
        // The seed weights variant, palette and combo by 83, 29 and 17.
        float profileSeed = seed + visualVariant * 83f + paletteIndex * 29f + comboTier * 17f;
        LogBeatDanceFirstClassIdentityOnce(ref identityLogged, spec, localIntensity, impact, detail, motion, comboTier, dropWeight);

        // Dance layout: strength, spread, impact, duration, variant, center, radius, direction,
        // motion, combo, detail, drop, palette and mode-specific. The extended slots repeat
        // spread, then add visibility and the larger of search radius and radius before the seed
        // and hue.
        return new StoryShaderParamSet(localIntensity, spread, impact, duration, visualVariant, geo.CenterX, geo.CenterY, radius, dirX, dirY, motion, comboTier, detail, dropWeight, paletteIndex, modeSpecific)
            .WithExtended(geo.ShapeKind, geo.TargetWidth, geo.TargetHeight, spread, visibilityScale, Math.Max(geo.SearchRadius, radius), profileSeed, hueShift);
    }

    /// <summary>
    /// flag is one of the per-effect static fields passed by ref; Interlocked on it gives the same
    /// once-only guarantee as the named loggers.
    /// </summary>
    private static void LogBeatDanceFirstClassIdentityOnce(ref int flag, DanceFirstClassSpec spec, float amount, float impact, float detail, float motion, float comboTier, float dropWeight)
    {
        // Same exchange as in the named loggers, applied to whichever flag the caller passed.
        if (Interlocked.Exchange(ref flag, 1) != 0)
        {
            return;
        }

        // The second argument embeds spec.Effect, so it differs for each dance effect.
        ObvovoLogThrottle.Information(
            Log.ForContext(typeof(SceneDirectorLocalShaderParamBuilder)),
            "BEAT_FX_RENDER_IDENTITY|" + spec.Effect + "|FirstClassWave11",
            "[BEAT_FX_RENDER_IDENTITY] Effect={Effect} Kernel={Kernel} Support={Support} Builder={Builder} BeatCommonWrapper=False Amount={Amount:0.000} Impact={Impact:0.000} Detail={Detail:0.000} Motion={Motion:0.000} ComboTier={ComboTier:0.0} DropWeight={DropWeight:0.000} Pass=True",
            spec.Effect, spec.Kernel, spec.Support, spec.Builder, amount, impact, detail, motion, comboTier, dropWeight);
    }

    private static StoryShaderParamSet BuildBeatDirectionalSmearFirstClass(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        Dictionary<string, double> p = slide.EffectParams;
        SceneDirectorShaderGeometry geo = ResolveGeometry(p);
        float visualVariant = Clamp(ReadAny(p, 0f, "BeatFxVisualVariant", "VisualVariant"), 0f, 8f);
        float paletteIndex = Clamp(ReadAny(p, 0f, "BeatFxPaletteIndex", "PaletteIndex"), 0f, 8f);
        float comboTier = Clamp(ReadAny(p, 0f, "BeatFxComboTier", "ComboTier"), 0f, 3f);
        // Drop weight defaults to 0.86 at combo tier 2 or more, and to 0.24 otherwise.
        float dropWeight = Clamp(ReadAny(p, comboTier >= 2f ? 0.86f : 0.24f, "BeatFxDropWeight", "DropWeight"), 0f, 1.35f);
        float hueShift = Clamp(ReadAny(p, 0f, "BeatFxHueShift", "ColorHueShift", "HueShift"), -1f, 1f);
        float heroGain = Clamp(ReadAny(p, 1.36f, "BeatFxHeroPunchScale", "BeatFxStrength", "BeatStrength", "beatStrength"), 0.16f, 3.05f);
        float visibilityScale = Clamp(ReadAny(p, 1f, "BeatFxHeroVisibilityScale", "BeatFxLocalVisibilityBoostV2", "sdVisibilityBoost"), 0.7f, 2.55f);
        float distortionScale = Clamp(ReadAny(p, 1f, "BeatFxHeroDistortionScale"), 0.4f, 1.95f);
        float spread = Read01(p, 0.86f, "Spread", "spread", "Size", "size", "BeatFxSpread");
        float motionWeight = Clamp(ReadAny(p, 0f, "BeatFxMotionWeight", "BeatFxMotionEvidence", "motionFxPressure", "motionFxBeatEnvelope"), 0f, 1.65f);
        // Example: intensity 1, gain 1.36, combo 0, drop 0.24 and visibility 1 give 1.36 * (1 +
        // 0.0288 + 0.05) = 1.467.
        float localIntensity = Clamp(ResolveIntensity(p, intensity) * heroGain * (1f + comboTier * 0.07f + dropWeight * 0.12f + visibilityScale * 0.05f + motionWeight * 0.08f), 0.10f, 2.95f);
        // Example: defaults at combo 0 and drop 0.24 give 0.01544, and intensity 1 gives 0.01544 *
        // 0.88 = 0.0136. The result is held to 0.0025..0.052.
        float smearLength = Clamp(ReadAny(p, 0.014f + comboTier * 0.004f + dropWeight * 0.006f + motionWeight * 0.003f, "BeatFxSmearLength", "SmearLength", "BeatFxBlur") * distortionScale * (0.7f + localIntensity * 0.18f), 0.0025f, 0.052f);
        // Trail opacity defaults to 0.48 plus combo and motion terms, held to 0.08..1.45.
        float trailOpacity = Clamp(ReadAny(p, 0.48f + comboTier * 0.09f + motionWeight * 0.1f, "BeatFxTrailOpacity", "TrailOpacity"), 0.08f, 1.45f);
        float edgeBoost = Clamp(ReadAny(p, 0.34f + comboTier * 0.08f + dropWeight * 0.08f, "BeatFxEdgeBoost", "EdgeBoost"), 0f, 1.65f);
        // The sample tier follows the combo tier unless it is set explicitly.
        float sampleTier = Clamp(ReadAny(p, comboTier, "BeatFxSampleTier", "SampleCountTier"), 0f, 3f);
        // Chroma edge at combo 0 and drop 0.24: 0.1 + 0.012 = 0.112.
        float chromaticEdge = Clamp(ReadAny(p, 0.1f + comboTier * 0.04f + dropWeight * 0.05f, "BeatFxChromaEdge", "BeatFxChromatic", "ChromaEdge"), 0f, 1.25f);
        // The angle defaults to the variant modulo 6, a small mode number. An explicit value may
        // be up to 360.
        float smearAngle = Clamp(ReadAny(p, visualVariant % 6f, "BeatFxSmearFallbackMode", "SmearAngle", "SmearAngleDeg"), 0f, 360f);
        float dirX = Clamp(ReadAny(p, 0f, "BeatFxDirectionX", "DirectionX"), -1f, 1f);
        float dirY = Clamp(ReadAny(p, 0f, "BeatFxDirectionY", "DirectionY"), -1f, 1f);
        float baseRadius = Math.Max(Math.Max(geo.Radius, geo.SearchRadius * 0.8f), 0.28f);
        // With a base of 0.28 and the default spread 0.86: 0.28 * (1.30 + 0.292) = 0.446.
        float influenceRadius = Clamp(ReadAny(p, baseRadius * (1.30f + spread * 0.34f), "BeatFxInfluenceRadius", "InfluenceRadius", "FocusRadius"), 0.18f, 1.50f);
        // The angle enters the seed at 0.31 per unit, so an angle of 90 adds 27.9.
        float profileSeed = seed + visualVariant * 53f + paletteIndex * 17f + smearAngle * 0.31f;
        LogBeatDirectionalSmearFirstClassIdentityOnce(smearLength, trailOpacity, edgeBoost, sampleTier, dirX, dirY, comboTier, motionWeight);

        // Smear length leads the set, sample tier sits in slot 4 and chroma edge in slot 11. The
        // extended slots carry spread, angle and visibility.
        return new StoryShaderParamSet(smearLength, trailOpacity, edgeBoost, sampleTier, visualVariant, geo.CenterX, geo.CenterY, influenceRadius, dirX, dirY, chromaticEdge, comboTier, localIntensity, dropWeight, motionWeight, paletteIndex)
            .WithExtended(geo.ShapeKind, geo.TargetWidth, geo.TargetHeight, Clamp(spread, 0.1f, 1f), smearAngle, Clamp(visibilityScale, 0.7f, 2.55f), profileSeed, hueShift);
    }

    private static void LogBeatDirectionalSmearFirstClassIdentityOnce(float smearLength, float trailOpacity, float edgeBoost, float sampleTier, float directionX, float directionY, float comboTier, float motionWeight)
    {
        if (Interlocked.Exchange(ref _beatDirectionalSmearFirstClassIdentityLogged, 1) != 0)
        {
            return;
        }

        ObvovoLogThrottle.Information(Log.ForContext(typeof(SceneDirectorLocalShaderParamBuilder)), "BEAT_FX_RENDER_IDENTITY|DirectionalSmear|FirstClassWave5", "[BEAT_FX_RENDER_IDENTITY] Effect=DirectionalSmear Kernel=VS.SD.BeatDirectionalSmearPro.ps Support=VS.SD.BeatDirectionalSmear.Support.hlsli Builder=BeatDirectionalSmearFirstClass BeatCommonWrapper=False SmearLength={SmearLength:0.0000} TrailOpacity={TrailOpacity:0.000} EdgeBoost={EdgeBoost:0.000} SampleTier={SampleTier:0.0} DirectionX={DirectionX:0.000} DirectionY={DirectionY:0.000} ComboTier={ComboTier:0.0} MotionWeight={MotionWeight:0.000} Pass=True", smearLength, trailOpacity, edgeBoost, sampleTier, directionX, directionY, comboTier, motionWeight);
    }

    /// <summary>
    /// DropSlam always runs at combo tier 2 or more and drop weight 0.58 or more, even when the
    /// slide sets lower values.
    /// </summary>
    private static StoryShaderParamSet BuildBeatDropSlamFirstClass(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        Dictionary<string, double> p = slide.EffectParams;
        SceneDirectorShaderGeometry geo = ResolveGeometry(p);
        float visualVariant = Clamp(ReadAny(p, 0f, "BeatFxVisualVariant", "VisualVariant"), 0f, 8f);
        // Palette defaults to 2 here, not 0.
        float paletteIndex = Clamp(ReadAny(p, 2f, "BeatFxPaletteIndex", "PaletteIndex"), 0f, 8f);
        float comboTier = Clamp(System.Math.Max(2f, ReadAny(p, 3f, "BeatFxComboTier", "ComboTier")), 0f, 3f);
        // A stored drop weight below 0.58 is raised to 0.58.
        float dropWeight = Clamp(ReadAny(p, 1f, "BeatFxDropWeight", "DropWeight"), 0.58f, 1.35f);
        float hueShift = Clamp(ReadAny(p, 0f, "BeatFxHueShift", "ColorHueShift", "HueShift"), -1f, 1f);
        float spread = Read01(p, 0.92f, "Spread", "spread", "Size", "size", "BeatFxSpread");
        float heroGain = Clamp(ReadAny(p, 1.62f, "BeatFxHeroPunchScale", "BeatFxStrength", "BeatStrength", "beatStrength"), 0.18f, 3.35f);
        float visibilityScale = Clamp(ReadAny(p, 1f, "BeatFxHeroVisibilityScale", "BeatFxLocalVisibilityBoostV2", "sdVisibilityBoost"), 0.7f, 2.8f);
        float distortionScale = Clamp(ReadAny(p, 1f, "BeatFxHeroDistortionScale"), 0.4f, 2.15f);
        float flashScale = Clamp(ReadAny(p, 1f, "BeatFxHeroFlashScale"), 0.45f, 1.9f);
        float afterglowScale = Clamp(ReadAny(p, 1f, "BeatFxHeroAfterglowScale"), 0.3f, 2f);
        // Example with the defaults and intensity 1: 1.62 * 1 * (1 + 0.18 + 0.06) = 2.009.
        float localIntensity = Clamp(ResolveIntensity(p, intensity) * heroGain * distortionScale * (1f + dropWeight * 0.18f + visibilityScale * 0.06f), 0.18f, 3.4f);
        // With the default combo tier 3, lens amount defaults to 0.88 and chroma to 0.56. With the
        // default drop weight 1, bass defaults to 0.96, vignette to 0.84, flash to 0.54 and
        // background dim to 0.54.
        float lensAmount = Clamp(ReadAny(p, 0.70f + comboTier * 0.06f, "BeatFxLensAmount", "LensAmount", "BeatFxZoom"), 0.08f, 1.6f);
        float bassAmount = Clamp(ReadAny(p, 0.78f + dropWeight * 0.18f, "BeatFxBassAmount", "BassAmount", "BeatFxWarp"), 0.10f, 1.8f);
        float vignetteAmount = Clamp(ReadAny(p, 0.72f + dropWeight * 0.12f, "BeatFxVignette", "VignetteAmount"), 0.08f, 1.7f);
        float chromaAmount = Clamp(ReadAny(p, 0.38f + comboTier * 0.06f, "BeatFxChromatic", "ChromaAmount"), 0f, 1.5f);
        float flashAmount = Clamp(ReadAny(p, 0.44f + dropWeight * 0.10f, "BeatFxFlash", "FlashAmount") * flashScale, 0.04f, 1.6f);
        float backgroundDim = Clamp(ReadAny(p, 0.42f + dropWeight * 0.12f, "BeatFxShadow", "ShadowAmount", "BeatFxBackgroundDim") * afterglowScale, 0f, 1.5f);
        float dirX = Clamp(ReadAny(p, 0f, "BeatFxDirectionX", "DirectionX"), -1f, 1f);
        float dirY = Clamp(ReadAny(p, 0f, "BeatFxDirectionY", "DirectionY"), -1f, 1f);
        float baseRadius = Math.Max(Math.Max(geo.Radius, geo.SearchRadius * 0.82f), 0.30f);
        // With a base of 0.30 and the default spread 0.92: 0.30 * (1.35 + 0.331) = 0.504.
        float slamRadius = Clamp(ReadAny(p, baseRadius * (1.35f + spread * 0.36f), "BeatFxSlamRadius", "DropSlamRadius", "BeatFxWarpRadius"), 0.18f, 1.55f);
        float profileSeed = seed + visualVariant * 71f + paletteIndex * 23f + comboTier * 17f;
        LogBeatDropSlamFirstClassIdentityOnce(localIntensity, lensAmount, bassAmount, vignetteAmount, chromaAmount, flashAmount, comboTier, dropWeight);

        // DropSlam puts local intensity in slot 1 and lens, bass and vignette in slots 2 to 4. Its
        // extended slots hold visibility before spread, the reverse of ImpactFlash.
        return new StoryShaderParamSet(localIntensity, lensAmount, bassAmount, vignetteAmount, visualVariant, geo.CenterX, geo.CenterY, slamRadius, dirX, dirY, chromaAmount, comboTier, flashAmount, dropWeight, backgroundDim, paletteIndex)
            .WithExtended(geo.ShapeKind, geo.TargetWidth, geo.TargetHeight, visibilityScale, Clamp(spread, 0.1f, 1f), System.Math.Max(geo.SearchRadius, slamRadius), profileSeed, hueShift);
    }

    private static void LogBeatDropSlamFirstClassIdentityOnce(float slamPressure, float lensAmount, float bassAmount, float vignetteAmount, float chromaAmount, float flashAmount, float comboTier, float dropWeight)
    {
        if (Interlocked.Exchange(ref _beatDropSlamFirstClassIdentityLogged, 1) != 0)
        {
            return;
        }

        ObvovoLogThrottle.Information(Log.ForContext(typeof(SceneDirectorLocalShaderParamBuilder)), "BEAT_FX_RENDER_IDENTITY|DropSlam|FirstClassWave10", "[BEAT_FX_RENDER_IDENTITY] Effect=DropSlam Kernel=VS.SD.BeatDropSlamPro.ps Support=VS.SD.BeatDropSlam.Support.hlsli Builder=BeatDropSlamFirstClass BeatCommonWrapper=False SlamPressure={SlamPressure:0.000} LensAmount={LensAmount:0.000} BassAmount={BassAmount:0.000} VignetteAmount={VignetteAmount:0.000} ChromaAmount={ChromaAmount:0.000} FlashAmount={FlashAmount:0.000} ComboTier={ComboTier:0.0} DropWeight={DropWeight:0.000} Pass=True", slamPressure, lensAmount, bassAmount, vignetteAmount, chromaAmount, flashAmount, comboTier, dropWeight);
    }

    public static StoryShaderParamSet BuildBeatImpactFlash(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        return BuildBeatImpactFlashFirstClass(slide, progress, intensity, fade, seed, time, fps);
    }

    private static StoryShaderParamSet BuildBeatImpactFlashFirstClass(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        Dictionary<string, double> p = slide.EffectParams;
        SceneDirectorShaderGeometry geo = ResolveGeometry(p);
        float visualVariant = Clamp(ReadAny(p, 0f, "BeatFxVisualVariant", "VisualVariant"), 0f, 8f);
        float paletteIndex = Clamp(ReadAny(p, 0f, "BeatFxPaletteIndex", "PaletteIndex"), 0f, 8f);
        float comboTier = Clamp(ReadAny(p, 0f, "BeatFxComboTier", "ComboTier"), 0f, 3f);
        // Drop weight defaults to 0.82 at combo tier 2 or more, and to 0.20 otherwise.
        float dropWeight = Clamp(ReadAny(p, comboTier >= 2f ? 0.82f : 0.20f, "BeatFxDropWeight", "DropWeight"), 0f, 1.35f);
        float hueShift = Clamp(ReadAny(p, 0f, "BeatFxHueShift", "ColorHueShift", "HueShift"), -1f, 1f);
        float spread = Read01(p, 0.74f, "Spread", "spread", "Size", "size", "BeatFxSpread");
        float heroGain = Clamp(ReadAny(p, 1.32f, "BeatFxHeroPunchScale", "BeatFxStrength", "BeatStrength", "beatStrength"), 0.14f, 2.85f);
        float visibilityScale = Clamp(ReadAny(p, 1f, "BeatFxHeroVisibilityScale", "BeatFxLocalVisibilityBoostV2", "sdVisibilityBoost"), 0.7f, 2.6f);
        float flashScale = Clamp(ReadAny(p, 1f, "BeatFxHeroFlashScale"), 0.45f, 1.85f);
        float motionWeight = Clamp(ReadAny(p, 0f, "BeatFxMotionWeight", "BeatFxMotionEvidence", "motionFxPressure", "motionFxBeatEnvelope"), 0f, 1.35f);
        float localIntensity = Clamp(ResolveIntensity(p, intensity) * heroGain * (1f + comboTier * 0.06f + dropWeight * 0.1f + visibilityScale * 0.04f), 0.08f, 2.75f);
        // Example: combo 0 and drop 0.20 give 0.46 + 0.024 = 0.484, which is then multiplied by
        // the flash scale.
        float flashAmount = Clamp(ReadAny(p, 0.46f + comboTier * 0.07f + dropWeight * 0.12f, "BeatFxFlash", "FlashAmount", "ImpactFlash") * flashScale, 0.04f, 1.55f);
        float edgeAmount = Clamp(ReadAny(p, 0.38f + comboTier * 0.08f + motionWeight * 0.05f, "BeatFxEdgeAmount", "EdgeAmount", "EdgeFlash"), 0f, 1.35f);
        float centerAmount = Clamp(ReadAny(p, 0.28f + comboTier * 0.04f, "BeatFxCenterAmount", "CenterAmount", "CenterFlash"), 0f, 1.15f);
        // The flash length is counted in frames (1..6), not seconds. Combo tier 2 and above
        // defaults to 4 frames.
        float durationFrames = Clamp(ReadAny(p, comboTier >= 2f ? 4f : 2f, "BeatFxDurationFrames", "DurationFrames", "FlashFrames"), 1f, 6f);
        // Color mode defaults to the palette index, so palette 3 with no color key gives color
        // mode 3 and adds 21 to the seed.
        float colorMode = Clamp(ReadAny(p, paletteIndex, "BeatFxFlashColorMix", "FlashColorMix", "ColorMode"), 0f, 8f);
        // Exposure lift with the defaults: 0.24 + 0.016 = 0.256, capped at 0.72.
        float exposureLift = Clamp(ReadAny(p, 0.24f + comboTier * 0.04f + dropWeight * 0.08f, "BeatFxExposureLift", "ExposureLift"), 0f, 0.72f);
        float dirX = Clamp(ReadAny(p, 0f, "BeatFxDirectionX", "DirectionX"), -1f, 1f);
        float dirY = Clamp(ReadAny(p, 0f, "BeatFxDirectionY", "DirectionY"), -1f, 1f);
        float baseRadius = Math.Max(Math.Max(geo.Radius, geo.SearchRadius * 0.76f), 0.25f);
        // With a base of 0.25 and the default spread 0.74: 0.25 * (1.34 + 0.133) = 0.368.
        float focusRadius = Clamp(ReadAny(p, baseRadius * (1.34f + spread * 0.18f), "BeatFxFocusRadius", "FocusRadius", "BeatFxFlashRadius"), 0.16f, 1.42f);
        float profileSeed = seed + visualVariant * 61f + paletteIndex * 13f + colorMode * 7f;
        LogBeatImpactFlashFirstClassIdentityOnce(flashAmount, edgeAmount, centerAmount, durationFrames, colorMode, comboTier, dropWeight, exposureLift);

        // Flash amount leads, and the frame count sits in slot 4, where other layouts put duration
        // or sample tier; local intensity is in slot 13.
        return new StoryShaderParamSet(flashAmount, edgeAmount, centerAmount, durationFrames, visualVariant, geo.CenterX, geo.CenterY, focusRadius, dirX, dirY, colorMode, comboTier, localIntensity, dropWeight, exposureLift, paletteIndex)
            .WithExtended(geo.ShapeKind, geo.TargetWidth, geo.TargetHeight, Clamp(spread, 0.1f, 1f), Clamp(visibilityScale, 0.7f, 2.6f), System.Math.Max(geo.SearchRadius, focusRadius), profileSeed, hueShift);
    }

    private static void LogBeatImpactFlashFirstClassIdentityOnce(float flashAmount, float edgeAmount, float centerAmount, float durationFrames, float colorMode, float comboTier, float dropWeight, float exposureLift)
    {
        if (Interlocked.Exchange(ref _beatImpactFlashFirstClassIdentityLogged, 1) != 0)
        {
            return;
        }

        ObvovoLogThrottle.Information(Log.ForContext(typeof(SceneDirectorLocalShaderParamBuilder)), "BEAT_FX_RENDER_IDENTITY|ImpactFlash|FirstClassWave9", "[BEAT_FX_RENDER_IDENTITY] Effect=ImpactFlash Kernel=VS.SD.BeatImpactFlashPro.ps Support=VS.SD.BeatImpactFlash.Support.hlsli Builder=BeatImpactFlashFirstClass BeatCommonWrapper=False FlashAmount={FlashAmount:0.000} EdgeAmount={EdgeAmount:0.000} CenterAmount={CenterAmount:0.000} DurationFrames={DurationFrames:0.0} ColorMode={ColorMode:0.0} ComboTier={ComboTier:0.0} DropWeight={DropWeight:0.000} ExposureLift={ExposureLift:0.000} Pass=True", flashAmount, edgeAmount, centerAmount, durationFrames, colorMode, comboTier, dropWeight, exposureLift);
    }

    private static StoryShaderParamSet BuildBeatLensPushFirstClass(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps, bool isZoomVariant)
    {
        Dictionary<string, double> p = slide.EffectParams;
        SceneDirectorShaderGeometry geo = ResolveGeometry(p);
        // The zoom variant defaults to visual variant 1, so the zoom and push aliases differ even
        // with no keys set.
        float visualVariant = Clamp(ReadAny(p, isZoomVariant ? 1f : 0f, "BeatFxVisualVariant", "VisualVariant"), 0f, 8f);
        float paletteIndex = Clamp(ReadAny(p, 0f, "BeatFxPaletteIndex", "PaletteIndex"), 0f, 8f);
        float comboTier = Clamp(ReadAny(p, 0f, "BeatFxComboTier", "ComboTier"), 0f, 3f);
        // Drop weight defaults to 0.95 at combo tier 2 or more, and to 0.28 otherwise.
        float dropWeight = Clamp(ReadAny(p, comboTier >= 2f ? 0.95f : 0.28f, "BeatFxDropWeight", "DropWeight"), 0f, 1.35f);
        float hueShift = Clamp(ReadAny(p, 0f, "BeatFxHueShift", "ColorHueShift", "HueShift"), -1f, 1f);
        float spread = Read01(p, isZoomVariant ? 0.82f : 0.92f, "Spread", "spread", "Size", "size", "BeatFxSpread");
        float heroGain = Clamp(ReadAny(p, isZoomVariant ? 1.34f : 1.52f, "BeatFxHeroPunchScale", "BeatFxStrength", "BeatStrength", "beatStrength"), 0.16f, 3.05f);
        float visibilityScale = Clamp(ReadAny(p, 1f, "BeatFxHeroVisibilityScale", "BeatFxLocalVisibilityBoostV2", "sdVisibilityBoost"), 0.7f, 2.55f);
        float distortionScale = Clamp(ReadAny(p, 1f, "BeatFxHeroDistortionScale"), 0.4f, 1.95f);
        float motionWeight = Clamp(ReadAny(p, 0f, "BeatFxMotionWeight", "BeatFxMotionEvidence", "motionFxPressure", "motionFxBeatEnvelope"), 0f, 1.35f);
        // Example at intensity 1 for push: 1.52 * (1 + 0.0336 + 0.06) = 1.662. For zoom: 1.34 *
        // 1.0936 = 1.465.
        float localIntensity = Clamp(ResolveIntensity(p, intensity) * heroGain * (1f + comboTier * 0.07f + dropWeight * 0.12f + visibilityScale * 0.06f), 0.10f, 2.95f);
        // The zoom amount grows with intensity: 0.082 * (0.82 + 1.5 * 0.28) = 0.102 at intensity
        // 1.5.
        float zoomAmount = Clamp(ReadAny(p, isZoomVariant ? 0.060f : 0.082f, "BeatFxZoomAmount", "ZoomAmount", "BeatFxLensPush", "LensPush") * distortionScale * (0.82f + localIntensity * 0.28f), 0.004f, 0.235f);
        // Snapback also reads BeatFxRecoil and Recoil after its own keys.
        float snapback = Clamp(ReadAny(p, isZoomVariant ? 0.34f : 0.48f, "BeatFxSnapback", "Snapback", "BeatFxRecoil", "Recoil"), 0f, 1.25f);
        float lensCurve = Clamp(ReadAny(p, isZoomVariant ? 0.36f : 0.52f, "BeatFxLensCurve", "LensCurve"), 0f, 1.4f);
        float edgeBlur = Clamp(ReadAny(p, isZoomVariant ? 0.12f : 0.18f, "BeatFxEdgeBlur", "EdgeBlur", "BeatFxBlur") * distortionScale, 0f, 1.2f);
        // BeatFxFlash is the last alias for exposure lift, and any value is capped at 0.38.
        float exposureLift = Clamp(ReadAny(p, isZoomVariant ? 0.035f : 0.055f, "BeatFxExposureLift", "ExposureLift", "BeatFxFlash"), 0f, 0.38f);
        float dirX = Clamp(ReadAny(p, 0f, "BeatFxDirectionX", "DirectionX"), -1f, 1f);
        float dirY = Clamp(ReadAny(p, 0f, "BeatFxDirectionY", "DirectionY"), -1f, 1f);
        float baseRadius = Math.Max(Math.Max(geo.Radius, geo.SearchRadius * 0.74f), 0.25f);
        // With a base of 0.25 and the push spread 0.92: 0.25 * (1.48 + 0.202) = 0.421.
        float focusRadius = Clamp(ReadAny(p, baseRadius * (1.48f + spread * 0.22f), "BeatFxFocusRadius", "FocusRadius"), 0.18f, 1.42f);
        // The constant 11 or 29 keeps zoom and push seeds apart even with the same variant and
        // palette.
        float profileSeed = seed + visualVariant * 37f + paletteIndex * 19f + (isZoomVariant ? 11f : 29f);
        LogBeatLensPushFirstClassIdentityOnce(isZoomVariant, zoomAmount, snapback, lensCurve, edgeBlur, localIntensity, comboTier, dropWeight);
        // localIntensity goes into two slots (strength and impact weight), as the kernel layout
        // here expects.
        StoryShaderParamSet output = new(localIntensity, zoomAmount, snapback, lensCurve, visualVariant, geo.CenterX, geo.CenterY, focusRadius, dirX, dirY, edgeBlur, comboTier, localIntensity, dropWeight, exposureLift, paletteIndex);
        return output.WithExtended(geo.ShapeKind, geo.TargetWidth, geo.TargetHeight, Clamp(spread, 0.1f, 1f), isZoomVariant ? 1f : 0f, Clamp(visibilityScale, 0.7f, 2.55f), profileSeed, hueShift);
    }

    /// <summary>
    /// LensPush and Zoom share one flag, so whichever builds first is the only one that logs.
    /// </summary>
    private static void LogBeatLensPushFirstClassIdentityOnce(bool isZoomVariant, float zoomAmount, float snapback, float lensCurve, float edgeBlur, float impactWeight, float comboTier, float dropWeight)
    {
        if (Interlocked.Exchange(ref _beatLensPushFirstClassIdentityLogged, 1) != 0)
        {
            return;
        }

        ObvovoLogThrottle.Information(Log.ForContext(typeof(SceneDirectorLocalShaderParamBuilder)), "BEAT_FX_RENDER_IDENTITY|LensPush|FirstClassWave4", "[BEAT_FX_RENDER_IDENTITY] Effect=LensPush Kernel=VS.SD.BeatLensPushPro.ps Support=VS.SD.BeatLensPush.Support.hlsli Builder=BeatLensPushFirstClass BeatCommonWrapper=False ZoomAmount={ZoomAmount:0.000} Snapback={Snapback:0.000} LensCurve={LensCurve:0.000} EdgeBlur={EdgeBlur:0.000} ImpactWeight={ImpactWeight:0.000} ComboTier={ComboTier:0.0} DropWeight={DropWeight:0.000} ZoomAlias={ZoomAlias} Pass=True", zoomAmount, snapback, lensCurve, edgeBlur, impactWeight, comboTier, dropWeight, isZoomVariant);
    }

    private static StoryShaderParamSet BuildBeatNeonTraceFirstClass(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        Dictionary<string, double> p = slide.EffectParams;
        SceneDirectorShaderGeometry geo = ResolveGeometry(p);
        float visualVariant = Clamp(ReadAny(p, 0f, "BeatFxVisualVariant", "VisualVariant"), 0f, 8f);
        float paletteIndex = Clamp(ReadAny(p, 0f, "BeatFxPaletteIndex", "PaletteIndex"), 0f, 8f);
        float comboTier = Clamp(ReadAny(p, 0f, "BeatFxComboTier", "ComboTier"), 0f, 3f);
        float dropWeight = Clamp(ReadAny(p, comboTier >= 2f ? 0.74f : 0.24f, "BeatFxDropWeight", "DropWeight"), 0f, 1.35f);
        float hueShift = Clamp(ReadAny(p, 0f, "BeatFxHueShift", "ColorHueShift", "HueShift"), -1f, 1f);
        float spread = Read01(p, 0.8f, "Spread", "spread", "Size", "size", "BeatFxSpread");
        float heroGain = Clamp(ReadAny(p, 1.38f, "BeatFxHeroPunchScale", "BeatFxStrength", "BeatStrength", "beatStrength"), 0.16f, 3.05f);
        float visibilityScale = Clamp(ReadAny(p, 1f, "BeatFxHeroVisibilityScale", "BeatFxLocalVisibilityBoostV2", "sdVisibilityBoost"), 0.7f, 2.7f);
        float flashScale = Clamp(ReadAny(p, 1f, "BeatFxHeroFlashScale"), 0.45f, 1.95f);
        float particleScale = Clamp(ReadAny(p, 1f, "BeatFxHeroParticleScale"), 0.3f, 2.25f);
        float afterglowScale = Clamp(ReadAny(p, 1f, "BeatFxHeroAfterglowScale"), 0.3f, 1.95f);
        // Like the dance builder, motion weight here falls back to motionFxSmear where most
        // first-class builders read motionFxPressure.
        float motionWeight = Clamp(ReadAny(p, 0f, "BeatFxMotionWeight", "BeatFxMotionEvidence", "motionFxSmear", "motionFxBeatEnvelope"), 0f, 1.6f);
        float localIntensity = Clamp(ResolveIntensity(p, intensity) * heroGain * (1f + comboTier * 0.08f + motionWeight * 0.12f + visibilityScale * 0.04f), 0.10f, 2.8f);
        // Trace density is a count-like float in 1..12: combo 2 with motion 0.5 gives 4 + 2.5 +
        // 0.8 = 7.3.
        float traceDensity = Clamp(ReadAny(p, 4f + comboTier * 1.25f + motionWeight * 1.6f, "BeatFxTraceDensity", "TraceDensity"), 1f, 12f);
        // Glow is scaled by both the flash and the afterglow scale. At combo 0 and drop 0.24 the
        // default is 0.52 + 0.024 = 0.544.
        float glowAmount = Clamp(ReadAny(p, 0.52f + comboTier * 0.07f + dropWeight * 0.10f, "BeatFxGlow", "Glow", "BeatFxFlash") * flashScale * afterglowScale, 0.04f, 1.8f);
        float sparkleAmount = Clamp(ReadAny(p, 0.34f + motionWeight * 0.16f + comboTier * 0.04f, "BeatFxSparkle", "SparkleAmount") * particleScale, 0f, 1.45f);
        float traceLength = Clamp(ReadAny(p, 0.50f + comboTier * 0.08f + motionWeight * 0.12f, "BeatFxTraceLength", "TraceLength", "BeatFxBlur"), 0.1f, 1.5f);
        // Trace width follows spread: the default 0.8 gives 0.34 + 0.24 = 0.58.
        float traceWidth = Clamp(ReadAny(p, 0.34f + spread * 0.30f, "BeatFxTraceWidth", "TraceWidth", "WidthScale"), 0f, 1f);
        float dirX = Clamp(ReadAny(p, 0f, "BeatFxDirectionX", "DirectionX"), -1f, 1f);
        float dirY = Clamp(ReadAny(p, 0f, "BeatFxDirectionY", "DirectionY"), -1f, 1f);
        float baseRadius = Math.Max(Math.Max(geo.Radius, geo.SearchRadius * 0.72f), 0.25f);
        // With a base of 0.25 and spread 0.8: 0.25 * (1.10 + 0.288) = 0.347.
        float traceRadius = Clamp(ReadAny(p, baseRadius * (1.10f + spread * 0.36f), "BeatFxTraceRadius", "TraceRadius"), 0.14f, 1.38f);
        float profileSeed = seed + visualVariant * 67f + paletteIndex * 19f + comboTier * 11f;
        LogBeatNeonTraceFirstClassIdentityOnce(localIntensity, traceDensity, glowAmount, sparkleAmount, traceLength, comboTier, dropWeight, motionWeight);

        // Trace width fills the last base slot and palette slot 15. Motion weight sits in slot 13,
        // where most other layouts put local intensity.
        return new StoryShaderParamSet(localIntensity, traceDensity, glowAmount, sparkleAmount, visualVariant, geo.CenterX, geo.CenterY, traceRadius, dirX, dirY, traceLength, comboTier, motionWeight, dropWeight, paletteIndex, traceWidth)
            .WithExtended(geo.ShapeKind, geo.TargetWidth, geo.TargetHeight, visibilityScale, Clamp(spread, 0.1f, 1f), System.Math.Max(geo.SearchRadius, traceRadius), profileSeed, hueShift);
    }

    private static void LogBeatNeonTraceFirstClassIdentityOnce(float traceAmount, float traceDensity, float glowAmount, float sparkleAmount, float traceLength, float comboTier, float dropWeight, float motionWeight)
    {
        if (Interlocked.Exchange(ref _beatNeonTraceFirstClassIdentityLogged, 1) != 0)
        {
            return;
        }

        ObvovoLogThrottle.Information(Log.ForContext(typeof(SceneDirectorLocalShaderParamBuilder)), "BEAT_FX_RENDER_IDENTITY|NeonTrace|FirstClassWave10", "[BEAT_FX_RENDER_IDENTITY] Effect=NeonTrace Kernel=VS.SD.BeatNeonTracePro.ps Support=VS.SD.BeatNeonTrace.Support.hlsli Builder=BeatNeonTraceFirstClass BeatCommonWrapper=False TraceAmount={TraceAmount:0.000} TraceDensity={TraceDensity:0.000} GlowAmount={GlowAmount:0.000} SparkleAmount={SparkleAmount:0.000} TraceLength={TraceLength:0.000} ComboTier={ComboTier:0.0} DropWeight={DropWeight:0.000} MotionWeight={MotionWeight:0.000} Pass=True", traceAmount, traceDensity, glowAmount, sparkleAmount, traceLength, comboTier, dropWeight, motionWeight);
    }

    private static StoryShaderParamSet BuildBeatShadowPopFirstClass(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        Dictionary<string, double> p = slide.EffectParams;
        SceneDirectorShaderGeometry geo = ResolveGeometry(p);
        float visualVariant = Clamp(ReadAny(p, 0f, "BeatFxVisualVariant", "VisualVariant"), 0f, 8f);
        // Palette defaults to 3 here, not 0.
        float paletteIndex = Clamp(ReadAny(p, 3f, "BeatFxPaletteIndex", "PaletteIndex"), 0f, 8f);
        float comboTier = Clamp(ReadAny(p, 0f, "BeatFxComboTier", "ComboTier"), 0f, 3f);
        float dropWeight = Clamp(ReadAny(p, comboTier >= 2f ? 0.9f : 0.3f, "BeatFxDropWeight", "DropWeight"), 0f, 1.35f);
        float hueShift = Clamp(ReadAny(p, 0f, "BeatFxHueShift", "ColorHueShift", "HueShift"), -1f, 1f);
        float spread = Read01(p, 0.88f, "Spread", "spread", "Size", "size", "BeatFxSpread");
        float heroGain = Clamp(ReadAny(p, 1.42f, "BeatFxHeroPunchScale", "BeatFxStrength", "BeatStrength", "beatStrength"), 0.16f, 3.05f);
        float visibilityScale = Clamp(ReadAny(p, 1f, "BeatFxHeroVisibilityScale", "BeatFxLocalVisibilityBoostV2", "sdVisibilityBoost"), 0.7f, 2.6f);
        float afterglowScale = Clamp(ReadAny(p, 1f, "BeatFxHeroAfterglowScale"), 0.3f, 1.95f);
        float motionWeight = Clamp(ReadAny(p, 0f, "BeatFxMotionWeight", "BeatFxMotionEvidence", "motionFxPressure", "motionFxBeatEnvelope"), 0f, 1.45f);
        float localIntensity = Clamp(ResolveIntensity(p, intensity) * heroGain * (1f + comboTier * 0.08f + dropWeight * 0.14f + visibilityScale * 0.05f), 0.10f, 2.95f);
        // Background dim defaults to 0.46 + 0.054 = 0.514 at combo 0 and drop 0.3. It is then
        // multiplied by the afterglow scale and floored at 0.05.
        float backgroundDim = Clamp(ReadAny(p, 0.46f + comboTier * 0.10f + dropWeight * 0.18f, "BeatFxBackgroundDim", "BackgroundDim", "BeatFxVignette", "Shadow") * afterglowScale, 0.05f, 1.65f);
        // Subject lift at combo 0 and visibility 1 is 0.235, capped at 0.74.
        float subjectLift = Clamp(ReadAny(p, 0.20f + comboTier * 0.04f + visibilityScale * 0.035f, "BeatFxSubjectLift", "SubjectLift", "BeatFxCenterLift"), 0f, 0.74f);
        // Example: combo 0, drop 0.3 and visibility 1 give 0.57 * 0.97 = 0.553.
        float contrastPop = Clamp(ReadAny(p, 0.54f + comboTier * 0.10f + dropWeight * 0.10f, "BeatFxContrast", "ContrastPop", "Clarity") * (0.88f + visibilityScale * 0.09f), 0f, 1.75f);
        float shadowTint = Clamp(ReadAny(p, 0.50f + comboTier * 0.08f, "BeatFxShadowTint", "ShadowTint", "ColorTint"), 0f, 1.2f);
        float edgePreserve = Clamp(ReadAny(p, 0.54f + motionWeight * 0.12f, "BeatFxEdgePreserve", "EdgePreserve"), 0f, 1f);
        float tintWeight = Clamp(ReadAny(p, 0.48f + dropWeight * 0.18f, "BeatFxTintWeight", "TintWeight"), 0f, 1.2f);
        float dirX = Clamp(ReadAny(p, 0f, "BeatFxDirectionX", "DirectionX"), -1f, 1f);
        float dirY = Clamp(ReadAny(p, 0f, "BeatFxDirectionY", "DirectionY"), -1f, 1f);
        float baseRadius = Math.Max(Math.Max(geo.Radius, geo.SearchRadius * 0.78f), 0.27f);
        // With a base of 0.27 and the default spread 0.88: 0.27 * (1.22 + 0.246) = 0.396.
        float focusRadius = Clamp(ReadAny(p, baseRadius * (1.22f + spread * 0.28f), "BeatFxFocusRadius", "FocusRadius", "BeatFxShadowRadius"), 0.16f, 1.48f);
        float profileSeed = seed + visualVariant * 59f + paletteIndex * 17f + comboTier * 11f;
        LogBeatShadowPopFirstClassIdentityOnce(backgroundDim, subjectLift, contrastPop, shadowTint, comboTier, dropWeight, edgePreserve, tintWeight);

        // Background dim leads the layout, edge preserve sits in slot 11 and tint weight in slot
        // 15.
        return new StoryShaderParamSet(backgroundDim, subjectLift, contrastPop, shadowTint, visualVariant, geo.CenterX, geo.CenterY, focusRadius, dirX, dirY, edgePreserve, comboTier, localIntensity, dropWeight, tintWeight, paletteIndex)
            .WithExtended(geo.ShapeKind, geo.TargetWidth, geo.TargetHeight, Clamp(spread, 0.1f, 1f), Clamp(visibilityScale, 0.7f, 2.6f), System.Math.Max(geo.SearchRadius, focusRadius), profileSeed, hueShift);
    }

    private static void LogBeatShadowPopFirstClassIdentityOnce(float backgroundDim, float subjectLift, float contrastPop, float shadowTint, float comboTier, float dropWeight, float edgePreserve, float tintWeight)
    {
        if (Interlocked.Exchange(ref _beatShadowPopFirstClassIdentityLogged, 1) != 0)
        {
            return;
        }

        ObvovoLogThrottle.Information(Log.ForContext(typeof(SceneDirectorLocalShaderParamBuilder)), "BEAT_FX_RENDER_IDENTITY|ShadowPop|FirstClassWave9", "[BEAT_FX_RENDER_IDENTITY] Effect=ShadowPop Kernel=VS.SD.BeatShadowPopPro.ps Support=VS.SD.BeatShadowPop.Support.hlsli Builder=BeatShadowPopFirstClass BeatCommonWrapper=False BackgroundDim={BackgroundDim:0.000} SubjectLift={SubjectLift:0.000} ContrastPop={ContrastPop:0.000} ShadowTint={ShadowTint:0.000} ComboTier={ComboTier:0.0} DropWeight={DropWeight:0.000} EdgePreserve={EdgePreserve:0.000} TintWeight={TintWeight:0.000} Pass=True", backgroundDim, subjectLift, contrastPop, shadowTint, comboTier, dropWeight, edgePreserve, tintWeight);
    }

    private static StoryShaderParamSet BuildBeatVignetteSlamFirstClass(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        Dictionary<string, double> p = slide.EffectParams;
        SceneDirectorShaderGeometry geo = ResolveGeometry(p);
        float visualVariant = Clamp(ReadAny(p, 0f, "BeatFxVisualVariant", "VisualVariant"), 0f, 8f);
        float paletteIndex = Clamp(ReadAny(p, 0f, "BeatFxPaletteIndex", "PaletteIndex"), 0f, 8f);
        float comboTier = Clamp(ReadAny(p, 0f, "BeatFxComboTier", "ComboTier"), 0f, 3f);
        float dropWeight = Clamp(ReadAny(p, comboTier >= 2f ? 0.85f : 0.22f, "BeatFxDropWeight", "DropWeight"), 0f, 1.35f);
        float hueShift = Clamp(ReadAny(p, 0f, "BeatFxHueShift", "ColorHueShift", "HueShift"), -1f, 1f);
        float spread = Read01(p, 0.96f, "Spread", "spread", "Size", "size", "BeatFxSpread");
        float heroGain = Clamp(ReadAny(p, 1.32f, "BeatFxHeroPunchScale", "BeatFxStrength", "BeatStrength", "beatStrength"), 0.14f, 2.85f);
        float visibilityScale = Clamp(ReadAny(p, 1f, "BeatFxHeroVisibilityScale", "BeatFxLocalVisibilityBoostV2", "sdVisibilityBoost"), 0.7f, 2.55f);
        float afterglowScale = Clamp(ReadAny(p, 1f, "BeatFxHeroAfterglowScale"), 0.3f, 1.95f);
        float motionWeight = Clamp(ReadAny(p, 0f, "BeatFxMotionWeight", "BeatFxMotionEvidence", "motionFxPressure", "motionFxBeatEnvelope"), 0f, 1.35f);
        float localIntensity = Clamp(ResolveIntensity(p, intensity) * heroGain * (1f + comboTier * 0.06f + dropWeight * 0.12f + visibilityScale * 0.05f), 0.10f, 2.75f);
        // Example with the defaults at intensity 1: local intensity is 1.32 * 1.0764 = 1.421, so
        // vignette is 0.56 * (0.78 + 0.313) = 0.612.
        float vignetteAmount = Clamp(ReadAny(p, 0.56f, "BeatFxVignette", "BeatFxEdgeDim", "EdgeDim", "Shadow", "shadow") * afterglowScale * (0.78f + localIntensity * 0.22f), 0.05f, 1.35f);
        // Center lift: 0.18 * (0.72 + 0.12) = 0.151 at visibility 1, capped at 0.52.
        float centerLift = Clamp(ReadAny(p, 0.18f, "BeatFxCenterLift", "CenterLift", "BeatFxFlash", "Glow") * (0.72f + visibilityScale * 0.12f), 0f, 0.52f);
        float softness = Clamp(ReadAny(p, 0.42f, "BeatFxVignetteSoftness", "Softness"), 0.1f, 0.92f);
        // Ring compression at combo 0 and drop 0.22: 0.12 * (0.75 + 0.084) = 0.100.
        float ringCompression = Clamp(ReadAny(p, 0.12f + comboTier * 0.05f, "BeatFxRingCompression", "RingCompression") * (0.75f + dropWeight * 0.38f), 0f, 0.72f);
        float tintAmount = Clamp(ReadAny(p, 0.16f + comboTier * 0.03f, "BeatFxTintAmount", "ColorTint", "TintAmount"), 0f, 0.68f);
        float dirX = Clamp(ReadAny(p, 0f, "BeatFxDirectionX", "DirectionX"), -1f, 1f);
        float dirY = Clamp(ReadAny(p, 0f, "BeatFxDirectionY", "DirectionY"), -1f, 1f);
        float baseRadius = Math.Max(Math.Max(geo.Radius, geo.SearchRadius * 0.82f), 0.30f);
        // With a base of 0.30 and the default spread 0.96: 0.30 * (1.34 + 0.326) = 0.500.
        float focusRadius = Clamp(ReadAny(p, baseRadius * (1.34f + spread * 0.34f), "BeatFxFocusRadius", "FocusRadius", "VignetteRadius"), 0.22f, 1.55f);
        // This seed has only variant and palette terms.
        float profileSeed = seed + visualVariant * 41f + paletteIndex * 23f;
        LogBeatVignetteSlamFirstClassIdentityOnce(vignetteAmount, centerLift, softness, ringCompression, localIntensity, comboTier, dropWeight, tintAmount);

        // The sixth extended slot is the search radius held to 0.05..1.6, not the larger of search
        // and focus radius as in ImpactFlash.
        return new StoryShaderParamSet(vignetteAmount, centerLift, softness, ringCompression, visualVariant, geo.CenterX, geo.CenterY, focusRadius, dirX, dirY, tintAmount, comboTier, localIntensity, dropWeight, motionWeight, paletteIndex)
            .WithExtended(geo.ShapeKind, geo.TargetWidth, geo.TargetHeight, Clamp(spread, 0.1f, 1f), Clamp(visibilityScale, 0.7f, 2.55f), Clamp(geo.SearchRadius, 0.05f, 1.6f), profileSeed, hueShift);
    }

    private static void LogBeatVignetteSlamFirstClassIdentityOnce(float edgeDim, float centerLift, float softness, float ringCompression, float impactWeight, float comboTier, float dropWeight, float tintAmount)
    {
        if (Interlocked.Exchange(ref _beatVignetteSlamFirstClassIdentityLogged, 1) != 0)
        {
            return;
        }

        ObvovoLogThrottle.Information(Log.ForContext(typeof(SceneDirectorLocalShaderParamBuilder)), "BEAT_FX_RENDER_IDENTITY|VignetteSlam|FirstClassWave4", "[BEAT_FX_RENDER_IDENTITY] Effect=VignetteSlam Kernel=VS.SD.BeatVignetteSlamPro.ps Support=VS.SD.BeatVignetteSlam.Support.hlsli Builder=BeatVignetteSlamFirstClass BeatCommonWrapper=False EdgeDim={EdgeDim:0.000} CenterLift={CenterLift:0.000} Softness={Softness:0.000} RingCompression={RingCompression:0.000} ImpactWeight={ImpactWeight:0.000} ComboTier={ComboTier:0.0} DropWeight={DropWeight:0.000} TintAmount={TintAmount:0.000} Pass=True", edgeDim, centerLift, softness, ringCompression, impactWeight, comboTier, dropWeight, tintAmount);
    }

    /// <summary>
    /// Local effects. Each one derives a few drivers, tunes them with image probes and the style
    /// variant, then hands the set to AddHardLocalGeometry. That call writes graph fields into the
    /// slide's dictionary.
    /// </summary>
    public static StoryShaderParamSet BuildOminousPulse(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        Dictionary<string, double> p = slide.EffectParams;
        SceneDirectorShaderGeometry geo = ResolveGeometry(p);
        // The contract is resolved from the slide's own dictionary, the same one
        // AddHardLocalGeometry later writes into.
        SceneDirectorEffectApplicationContract contract = ResolveApplicationContract("VS|SD.Local.OminousPulse", p, geo);
        // Spread and pressure each read only two case variants and default to 0.42 and 0.58.
        float spread = Read01(p, 0.42f, "Spread", "spread");
        float pressure = Read01(p, 0.58f, "Pressure", "pressure");
        float localIntensity = ResolveIntensity(p, intensity);
        float motionPressure = Read01(p, 0f, "motionFxPressure");
        float motionBeat = Read01(p, 0f, "motionFxBeatEnvelope");
        float motionInertia = Read01(p, 0f, "motionFxInertia");
        // Motion pressure and beat add to the configured pressure: 0.58 + 0.5 * 0.18 = 0.67.
        pressure = Clamp01(pressure + motionPressure * 0.18f + motionBeat * 0.06f);
        // Inertia adds up to 0.08 spread.
        spread = Clamp01(spread + motionInertia * 0.08f);
        // The region tuning runs before the variant, so the variant scales values that the probes
        // have already raised.
        ApplyOminousRoiTuning(p, ref spread, ref pressure, ref localIntensity);
        ApplyOminousPulseVariant(p, ref spread, ref pressure, ref localIntensity);
        // Example with a final pressure of 0.67 and intensity 1: strength is 1 * (1.10 + 0.375) =
        // 1.475 and slot 3 is 0.34 + 0.469 = 0.809. Slots 12, 14 and 15 read particles,
        // shadowAmount and sourceDrift, and destDrift goes through VariantSeed into slot 16.
        return AddHardLocalGeometry(new StoryShaderParamSet(
            Clamp(localIntensity * (1.10f + pressure * 0.56f), 0.08f, 1.92f),
            Clamp(0.88f + spread * 1.42f, 0.34f, 2.95f),
            Clamp(0.34f + pressure * 0.70f, 0.04f, 1.45f),
            Clamp01(0.18f + pressure * 0.32f),
            Clamp01(0.42f + pressure * 0.42f),
            geo.CenterX, geo.CenterY, VisibleRadiusForShader(geo, geo.Radius * (1.18f + spread * 0.52f), 0.055f, 0.88f),
            geo.SecondaryX, geo.SecondaryY, geo.SecondaryRadius,
            Clamp01(ReadAny(p, 0.006f + spread * 0.025f, "Particles", "particles", "particleAmount")),
            Clamp01(0.08f + pressure * 0.18f),
            Clamp01(Read(p, "shadowAmount", 0.24f + pressure * 0.54f)),
            Clamp(Read(p, "sourceDrift", spread * 0.07f), 0f, 0.34f),
            VariantSeed(p, "VS|SD.Local.OminousPulse", Clamp(Read(p, "destDrift", spread * 0.08f), 0f, 0.34f))), geo, contract, p, "VS|SD.Local.OminousPulse");
    }

    /// <summary>
    /// Dust burst: the radius factor runs from 1.08 to 1.42 of the target with spread, capped at
    /// 0.86.
    /// </summary>
    public static StoryShaderParamSet BuildDustBurst(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        Dictionary<string, double> p = slide.EffectParams;
        SceneDirectorShaderGeometry geo = ResolveGeometry(p);
        SceneDirectorEffectApplicationContract contract = ResolveApplicationContract("VS|SD.Local.DustBurst", p, geo);
        float spread = Read01(p, 0.68f, "Spread", "spread");
        float particles = Read01(p, 0.78f, "Particles", "particles", "particleAmount");
        float localIntensity = ResolveIntensity(p, intensity);
        float motionSpark = Read01(p, 0f, "motionFxSparkDensity");
        float motionBeat = Read01(p, 0f, "motionFxBeatEnvelope");
        // Spark density adds up to 0.18 particles and the beat envelope up to 0.08.
        particles = Clamp01(particles + motionSpark * 0.18f + motionBeat * 0.08f);
        // Probe tuning runs first, so the variant's floors and multipliers act on the tuned
        // values.
        ApplyDustRoiTuning(p, ref spread, ref particles, ref localIntensity);
        ApplyDustBurstVariant(p, ref spread, ref particles, ref localIntensity);
        // Example after the variant at spread 0.52 and particles 0.72 with local intensity L:
        // strength is L * (0.90 + 0.23) = 1.13 L, and the radius factor is 1.08 + 0.177 = 1.257 of
        // the target radius.
        return AddHardLocalGeometry(new StoryShaderParamSet(
            Clamp(localIntensity * (0.90f + particles * 0.32f), 0.07f, 1.68f),
            Clamp(0.82f + spread * 1.28f, 0.30f, 2.8f),
            Clamp(0.28f + particles * 0.52f, 0.04f, 1.34f),
            Clamp01(0.34f + spread * 0.44f),
            Clamp01(0.18f + spread * 0.30f),
            geo.CenterX, geo.CenterY, VisibleRadiusForShader(geo, geo.Radius * (1.08f + spread * 0.34f), 0.04f, 0.86f),
            geo.SecondaryX, geo.SecondaryY, geo.SecondaryRadius,
            Clamp01(particles),
            Clamp01(0.10f + spread * 0.18f),
            Clamp01(Read(p, "shadowAmount", 0.12f + spread * 0.22f)),
            Clamp(Read(p, "sourceDrift", spread * 0.08f), 0f, 0.34f),
            VariantSeed(p, "VS|SD.Local.DustBurst", Clamp(Read(p, "destDrift", spread * 0.09f), 0f, 0.34f))), geo, contract, p, "VS|SD.Local.DustBurst");
    }

    /// <summary>
    /// Reveal pulse: the radius factor runs from 0.90 to 1.20 of the target with spread, capped at
    /// 0.70.
    /// </summary>
    public static StoryShaderParamSet BuildRevealPulse(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        Dictionary<string, double> p = slide.EffectParams;
        SceneDirectorShaderGeometry geo = ResolveGeometry(p);
        SceneDirectorEffectApplicationContract contract = ResolveApplicationContract("VS|SD.Local.RevealPulse", p, geo);
        float spread = Read01(p, 0.34f, "Spread", "spread");
        float focus = Read01(p, 0.78f, "Focus", "focus");
        float localIntensity = ResolveIntensity(p, intensity);
        ApplyRevealRoiTuning(p, ref spread, ref focus, ref localIntensity);
        ApplyRevealPulseVariant(p, ref spread, ref focus, ref localIntensity);
        // Focus drives most slots here; slot 4 carries focus and slot 5 the clamped progress.
        // Example: focus 0.78 and spread 0.34 give slot 2 = 0.86 + 0.422 + 0.312 = 1.594.
        return AddHardLocalGeometry(new StoryShaderParamSet(
            Clamp(localIntensity * (1.04f + focus * 0.44f), 0.10f, 2.05f),
            Clamp(0.86f + spread * 1.24f + focus * 0.40f, 0.40f, 3.0f),
            Clamp(0.24f + focus * 0.40f, 0.04f, 1.32f),
            Clamp01(focus),
            Clamp01(progress),
            geo.CenterX, geo.CenterY, VisibleRadiusForShader(geo, geo.Radius * (0.90f + spread * 0.30f), 0.04f, 0.70f),
            geo.SecondaryX, geo.SecondaryY, geo.SecondaryRadius,
            Clamp01(0.34f + focus * 0.34f),
            Clamp01(0.18f + focus * 0.38f),
            Clamp01(0.04f + spread * 0.06f),
            Clamp01(0.04f + focus * 0.06f),
            VariantSeed(p, "VS|SD.Local.RevealPulse", SeedMicroOffset(seed, progress, fade))), geo, contract, p, "VS|SD.Local.RevealPulse");
    }

    /// <summary>
    /// Attention sweep: width stays 0.035..0.60 in the output even when the variant widens it.
    /// </summary>
    public static StoryShaderParamSet BuildAttentionSweep(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        Dictionary<string, double> p = slide.EffectParams;
        SceneDirectorShaderGeometry geo = ResolveGeometry(p);
        SceneDirectorEffectApplicationContract contract = ResolveApplicationContract("VS|SD.Local.AttentionSweep", p, geo);
        // Width falls back to Spread when no width key exists.
        float width = Read01(p, 0.22f, "Width", "width", "Spread", "spread");
        float speed = Read01(p, 0.72f, "Speed", "speed");
        float focus = Read01(p, 0.58f, "Focus", "focus");
        // Angle is a 0..1 fraction of a full turn. ApplyAttentionRoiTuning can replace it with the
        // dominant image direction.
        float angle = Read01(p, 0.68f, "Angle", "angle");
        float edgeGlow = Read01(p, 0.55f, "EdgeGlow", "edgeGlow", "Glow", "glow");
        float clarity = Read01(p, 0.62f, "Clarity", "clarity", "Contrast", "contrast");
        float tint = Read01(p, 0.34f, "Tint", "tint");
        float shadow = Read01(p, 0.18f, "BackgroundHold", "backgroundHold", "shadowAmount");
        float localIntensity = ResolveIntensity(p, intensity);
        // The probe tuning runs before the variant, so the variant's width multiplier acts on the
        // tuned width, and the output clamp then holds it to 0.035..0.60.
        ApplyAttentionRoiTuning(p, ref width, ref focus, ref angle, ref edgeGlow, ref clarity, ref localIntensity);
        ApplyAttentionSweepVariant(p, ref width, ref speed, ref focus, ref edgeGlow, ref clarity, ref localIntensity);
        // Example: intensity 1 and focus 0.58 give a strength of 1 * (0.86 + 0.116) = 0.976.
        return AddHardLocalGeometry(new StoryShaderParamSet(
            Clamp(localIntensity * (0.86f + focus * 0.20f), 0.05f, 1.45f),
            Clamp(width, 0.035f, 0.60f),
            Clamp(speed, 0.05f, 1f),
            Clamp01(focus),
            Clamp01(angle),
            geo.CenterX, geo.CenterY, VisibleRadiusForShader(geo, geo.Radius * (1f + focus * 0.20f), 0.05f, 0.86f),
            geo.SecondaryX, geo.SecondaryY, geo.SecondaryRadius,
            Clamp01(edgeGlow),
            Clamp01(clarity),
            Clamp01(tint),
            Clamp01(shadow),
            VariantSeed(p, "VS|SD.Local.AttentionSweep", SeedMicroOffset(seed, progress, fade))), geo, contract, p, "VS|SD.Local.AttentionSweep");
    }

    /// <summary>
    /// Builds the target geometry in normalized 0..1 frame units. Anchor keys come before
    /// centerX/centerY, so a tracked hero anchor overrides the slide center. Shape kind is 0 for a
    /// point, 1 for a radius and 2 for a rectangle.
    /// </summary>
    private static SceneDirectorShaderGeometry ResolveGeometry(Dictionary<string, double> p)
    {
        // Each center coordinate is held to 0..1; with no anchor or center key it is 0.5.
        float cx = Clamp01(ReadAny(p, 0.5f, "HeroFxAnchorX", "AnchorTargetV2X", "BeatFxAnchorX", "centerX"));
        float cy = Clamp01(ReadAny(p, 0.5f, "HeroFxAnchorY", "AnchorTargetV2Y", "BeatFxAnchorY", "centerY"));
        // These first width, height and radius reads feed only the shape-kind inference. The width
        // and height passed on are read again below and may be capped.
        float width = Clamp(ReadAny(p, 0f, "targetWidth", "sceneDirectorTargetWidth", "sceneDirectorSearchWidth"), 0f, 1f);
        float height = Clamp(ReadAny(p, 0f, "targetHeight", "sceneDirectorTargetHeight", "sceneDirectorSearchHeight"), 0f, 1f);
        float kind = ResolveShapeKind(p, width, height, Clamp(ReadAny(p, 0f, "targetRadius", "sceneDirectorTargetRadius", "sceneDirectorSearchRadius"), 0f, 1f));
        // A point-kind target counts as seed-only by default, unless sceneDirectorPointSeedOnly is
        // set explicitly.
        bool pointSeedOnly = ReadAny(p, kind < 0.5f ? 1f : 0f, "sceneDirectorPointSeedOnly") >= 0.5f;
        // A seed-only point defaults its visible radius to 0 and any other shape to 0.18. The
        // anchor radius keys take precedence over the scene-director keys.
        float visibleRadius = Clamp(ReadAny(p, pointSeedOnly ? 0f : 0.18f, "HeroFxAnchorRadius", "AnchorTargetV2Radius", "sceneDirectorVisibleRadius", "visibleRadius"), 0f, 1f);
        // searchRadius never defaults below 0.115, so geometry with only a point seed still has a
        // search area for the callers that scale it.
        float searchRadius = Clamp(ReadAny(p, Math.Max(visibleRadius, 0.115f), "HeroFxFieldRadius", "HeroFxAnchorRadius", "AnchorTargetV2Radius", "sceneDirectorSearchRadius", "searchRadius", "radius"), 0f, 1f);
        float targetWidth = Clamp(ReadAny(p, 0f, "targetWidth", "sceneDirectorTargetWidth", "sceneDirectorSearchWidth"), 0f, 1f);
        float targetHeight = Clamp(ReadAny(p, 0f, "targetHeight", "sceneDirectorTargetHeight", "sceneDirectorSearchHeight"), 0f, 1f);
        // Either the full-frame flag or the ambient-layer flag at 0.5 or more marks an ambient
        // layer.
        bool ambientLayer = ReadAny(p, 0f, "sceneDirectorFullFrame", "sceneDirectorAmbientLayer") >= 0.5f;
        // Either the user-owned flag or the invalidated-evidence flag triggers the caps below.
        bool userOwnedTarget = ReadAny(p, 0f, "sceneDirectorUserOwned", "sceneDirectorVisualEvidenceInvalidated") >= 0.5f;
        // A user-owned or invalidated target is capped to a small region: width 0.30, height 0.24
        // and search radius 0.24. Ambient full-frame layers are exempt, because
        // EnsureAmbientGeometry sets the target to the whole frame.
        if (userOwnedTarget && !ambientLayer)
        {
            targetWidth = Math.Min(targetWidth, 0.30f);
            targetHeight = Math.Min(targetHeight, 0.24f);
            searchRadius = Math.Min(searchRadius, 0.24f);
            if (kind >= 1.5f)
            {
                // Rectangle: an explicit visible radius is capped at 0.16, and a missing one
                // becomes 0.12.
                visibleRadius = visibleRadius > 0f ? Math.Min(visibleRadius, 0.16f) : 0.12f;
            }
            else if (kind >= 0.5f)
            {
                // For the radius kind with no visible radius, the fallback is derived from search:
                // searchRadius 0.20 gives min(0.124, 0.14) = 0.124.
                visibleRadius = visibleRadius > 0f ? Math.Min(visibleRadius, 0.18f) : Math.Min(searchRadius * 0.62f, 0.14f);
            }
        }
        float shapedVisibleRadius;
        // Point targets drop width, height and shaped radius to zero, so later radius math only
        // sees the search or visible radius.
        if (pointSeedOnly || kind < 0.5f)
        {
            kind = 0f;
            targetWidth = 0f;
            targetHeight = 0f;
            shapedVisibleRadius = 0f;
        }
        else if (kind >= 1.5f)
        {
            // For a rectangle with no explicit radius, the radius is 26% of the longer side: a 0.4
            // x 0.2 box gives 0.104.
            shapedVisibleRadius = Clamp(visibleRadius > 0f ? visibleRadius : Math.Max(targetWidth, targetHeight) * 0.26f, 0f, 0.52f);
        }
        else
        {
            // The radius kind discards width and height, so that only rectangles send target
            // dimensions to the shader.
            targetWidth = 0f;
            targetHeight = 0f;
            shapedVisibleRadius = Clamp(visibleRadius > 0f ? visibleRadius : searchRadius * 0.42f, 0f, 0.46f);
        }
        // The secondary point defaults to the primary center and reads only the plain secondaryX
        // and secondaryY keys.
        float secondaryX = Clamp01(Read(p, "secondaryX", cx));
        float secondaryY = Clamp01(Read(p, "secondaryY", cy));
        // When no secondaryRadius is given, it defaults to 72% of the primary radius. It is 0 for
        // a seed-only point.
        float secondaryRadius = pointSeedOnly ? 0f : Clamp(Read(p, "secondaryRadius", Math.Max(0f, shapedVisibleRadius * 0.72f)), 0f, 0.42f);
        // Radius receives the shaped value and VisibleRadius the raw one, so callers that scale
        // Radius work from the shaped size.
        return new SceneDirectorShaderGeometry(cx, cy, shapedVisibleRadius, secondaryX, secondaryY, secondaryRadius, kind, targetWidth, targetHeight, searchRadius, visibleRadius, pointSeedOnly);
    }

    /// <summary>
    /// Finishes local effects. It sets base feather, spill and edge values by shape kind, scales
    /// them with the contract, the graph maps and the support feed, and fills the extended slots.
    /// HeroFxGraphV2Resolver.ResolveAndWrite and EnforceUserAuthority write into values, so the
    /// dictionary passed in is changed.
    /// </summary>
    private static StoryShaderParamSet AddHardLocalGeometry(StoryShaderParamSet p, SceneDirectorShaderGeometry geo, SceneDirectorEffectApplicationContract contract, Dictionary<string, double> values, string effectId)
    {
        float punch;
        float core;
        float confidence;
        // Rectangles start with the smallest punch, core and confidence, and points with the
        // largest.
        if (geo.ShapeKind >= 1.5f)
        {
            punch = 0.052f;
            core = 0.068f;
            confidence = 0.42f;
        }
        else if (geo.ShapeKind >= 0.5f)
        {
            punch = 0.074f;
            core = 0.092f;
            confidence = 0.62f;
        }
        else
        {
            punch = 0.082f;
            core = 0.106f;
            confidence = 0.68f;
        }

        // ResolveShaderSupportFeed also writes support fields into values. It has to run before
        // the graph resolve so those fields are present when the graph reads the same dictionary.
        SceneDirectorShaderSupportFeed supportFeed = ResolveShaderSupportFeed(values, contract, geo.ShapeKind, geo.TargetWidth, geo.TargetHeight, geo.Radius, effectId);
        // A seed-only point gets a search radius of 0 in the target scope, so the graph resolver
        // sees no search area for it.
        var targetScope = new HeroFxGraphV2TargetScope(
            geo.ShapeKind,
            geo.CenterX,
            geo.CenterY,
            geo.PointSeedOnly ? 0f : geo.SearchRadius,
            geo.TargetWidth,
            geo.TargetHeight);
        // The dictionary that was swapped in is not thread-safe. Building the same slide on two
        // threads at once could have one of them see the boosted set.
        HeroFxGraphV2ResolvedPlan graphPlan = HeroFxGraphV2Resolver.ResolveAndWrite(
            effectId,
            values,
            contract,
            SceneDirectorEffectSupportFeedResolver.Resolve(values, contract, geo.ShapeKind, geo.TargetWidth, geo.TargetHeight, geo.Radius),
            targetScope);
        // User-authority enforcement runs after the graph write, on the same dictionary.
        HeroFxGraphV2ParamWriter.EnforceUserAuthority(values);
        // Fusion confidence raises punch, core and confidence, while mask visible risk only trims
        // core.
        float graphConfidence = graphPlan.Maps.FusionConfidence;
        float graphRiskTrim = graphPlan.Maps.MaskVisibleRisk;
        // Punch is scaled by a factor of about 0.90..1.11, then by the feather scale, and held to
        // 0.026..0.112. A rectangle with stability 1 and graph confidence 1 gives 0.052 * 1.11 =
        // 0.0577 times FeatherScale.
        punch = Clamp(punch * (0.90f + contract.TemporalStability * 0.16f + graphConfidence * 0.05f) * supportFeed.FeatherScale, 0.026f, 0.112f);
        // Core example for a radius shape with atmosphere influence 1, locality 1, graph
        // confidence 1 and no risk: 0.092 * (0.80 + 0.24 + 0.09 + 0.07) = 0.110, multiplied by
        // SpillScale.
        core = Clamp(core * (0.80f + contract.AtmosphereInfluence * 0.24f + contract.LocalityLimit * 0.09f + graphConfidence * 0.07f - graphRiskTrim * 0.04f) * supportFeed.SpillScale, 0.030f, 0.142f);
        // Confidence example for a point with feature response 1 and structure 1: 0.68 * 1.20 =
        // 0.816, multiplied by EdgeBreakupScale.
        confidence = Clamp(confidence * (0.78f + contract.FeatureResponse * 0.24f + graphPlan.Maps.Structure * 0.18f) * supportFeed.EdgeBreakupScale, 0.16f, 0.96f);
        // For the ambient whole-frame geometry (kind 2, radius 0.52, size 1x1), the shape terms
        // alone come to 0.62 + 0.380 + 0.19 + 0.23 = 1.42. The seed therefore clamps to 1 unless
        // the contract codes or the salt are negative.
        float profileSeed = Clamp01(geo.ShapeKind * 0.31f + geo.Radius * 0.73f + geo.TargetWidth * 0.19f + geo.TargetHeight * 0.23f + contract.IntegrationProfileCode * 0.037f + contract.IntentCode * 0.011f + supportFeed.ProfileSeedSalt);
        bool ambientProof = AmbientProof(values) > 0.5f;
        // Proof mode pins the seed lane and the support value to 0.997 and bypasses the style
        // runtime.
        float profileSeedLane = ambientProof
            ? 0.997f
            : SceneDirectorProEffectStyleRuntime.PackProfileSeedLane(values, effectId, profileSeed);
        float shaderSupport = ambientProof ? 0.997f : supportFeed.ShaderSupport;
        // The extended slots receive shape kind, width, height, punch, core, confidence, the
        // packed seed lane and the shader support.
        return p.WithExtended(geo.ShapeKind, geo.TargetWidth, geo.TargetHeight, punch, core, confidence, profileSeedLane, shaderSupport);
    }

    /// <summary>
    /// The contract is resolved from the geometry's shape, dimensions and shaped radius, not from
    /// the raw dictionary values.
    /// </summary>
    private static SceneDirectorEffectApplicationContract ResolveApplicationContract(string effectId, Dictionary<string, double> p, SceneDirectorShaderGeometry geo)
    {
        return SceneDirectorEffectApplicationContractResolver.Resolve(effectId, p, geo.ShapeKind, geo.TargetWidth, geo.TargetHeight, geo.Radius);
    }

    /// <summary>
    /// A seed-only point ignores min and caps the result at 0.045 (or max if that is smaller). A
    /// bare point therefore never gets a large visible area from an inflated desired radius.
    /// </summary>
    private static float VisibleRadiusForShader(SceneDirectorShaderGeometry geo, float desired, float min, float max)
    {
        if (geo.PointSeedOnly)
        {
            // Example: a seed-only point with desired 0.3 and max 0.86 gets 0.045; with max 0.04
            // it gets 0.04.
            return Clamp(desired, 0f, Math.Min(max, 0.045f));
        }

        return Clamp(desired, min, max);
    }

    /// <summary>
    /// An explicit targetKind of 0 or more wins. Otherwise positive width and height make a
    /// rectangle (2), a radius alone makes kind 1, and anything else is a point (0). The -1
    /// fallback is what marks the kind as unset.
    /// </summary>
    private static float ResolveShapeKind(Dictionary<string, double> p, float targetWidth, float targetHeight, float targetRadius)
    {
        // An explicit kind above 2 is clamped to 2, and a negative stored value counts as unset.
        float explicitKind = ReadAny(p, -1f, "targetKind", "sceneDirectorTargetKind");
        if (explicitKind >= 0f)
        {
            return Clamp(explicitKind, 0f, 2f);
        }

        if (targetWidth > 0.001f && targetHeight > 0.001f)
        {
            return 2f;
        }

        if (targetRadius > 0.001f)
        {
            return 1f;
        }

        return 0f;
    }

    /// <summary>
    /// The slide's own intensity overrides the caller's value, and both are held to 0.05..1.80.
    /// </summary>
    private static float ResolveIntensity(Dictionary<string, double> p, float fallback)
    {
        // Example: a slide intensity of 2.5 becomes 1.80; with no key, a caller intensity of 0
        // becomes 0.05.
        return Clamp(ReadAny(p, fallback, "intensity", "Intensity"), 0.05f, 1.80f);
    }

    private static float Read01(Dictionary<string, double> p, float fallback, params string[] keys)
    {
        return Clamp01(ReadAny(p, fallback, keys));
    }

    /// <summary>
    /// Returns the first key that is present, so the order of keys sets precedence: for
    /// ("BeatFxFlash", "Glow") a stored BeatFxFlash wins even when it is 0. Null or blank keys are
    /// skipped, and a null dictionary gives the fallback. Lookup follows the dictionary's own
    /// comparer, which is case sensitive unless the caller built it otherwise; that is why many
    /// calls list both "Spread" and "spread".
    /// </summary>
    private static float ReadAny(Dictionary<string, double> p, float fallback, params string[] keys)
    {
        if (p == null || keys == null)
        {
            return fallback;
        }

        for (int i = 0; i < keys.Length; i++)
        {
            if (!string.IsNullOrWhiteSpace(keys[i]) && p.TryGetValue(keys[i], out double value))
            {
                // The double is narrowed to float. A value beyond float range becomes infinity,
                // which Clamp turns into its min and Clamp01 into 0.
                return (float)value;
            }
        }

        return fallback;
    }

    private static float Read(Dictionary<string, double> p, string key, float fallback)
    {
        // Single-key read with the same rules as ReadAny: a present key wins even at 0, and a null
        // dictionary or blank key gives the fallback.
        return p != null && !string.IsNullOrWhiteSpace(key) && p.TryGetValue(key, out double value) ? (float)value : fallback;
    }

    /// <summary>
    /// Mixes seed, progress and fade into a small 0..1 offset. Seed 500 at progress 0.5 and fade 1
    /// gives about 0.090 + 0.06 + 0.04 = 0.19. Taking Abs of the remainder keeps negative seeds in
    /// range.
    /// </summary>
    private static float SeedMicroOffset(float seed, float progress, float fade)
    {
        // A NaN seed makes the sum NaN, which Clamp01 turns into 0.
        return Clamp01((Math.Abs(seed % 997f) / 997f) * 0.18f + progress * 0.12f + fade * 0.04f);
    }

    /// <summary>
    /// Maps NaN and infinity to 0 instead of to a bound.
    /// </summary>
    private static float Clamp01(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return 0f;
        }

        if (value < 0f)
        {
            return 0f;
        }

        if (value > 1f)
        {
            return 1f;
        }

        return value;
    }

    /// <summary>
    /// Maps NaN and infinity to min rather than passing them on, so a bad parameter can never push
    /// a non-finite value into a shader constant.
    /// </summary>
    private static float Clamp(float value, float min, float max)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return min;
        }

        if (value < min)
        {
            return min;
        }

        if (value > max)
        {
            return max;
        }

        return value;
    }

    /// <summary>
    /// Unstable light. Dark, high-range or edge-heavy regions get more flicker chaos.
    /// </summary>
    public static StoryShaderParamSet BuildUnstableLight(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        Dictionary<string, double> p = slide.EffectParams;
        SceneDirectorShaderGeometry geo = ResolveGeometry(p);
        SceneDirectorEffectApplicationContract contract = ResolveApplicationContract("VS|SD.Local.UnstableLight", p, geo);
        float spread = Read01(p, 0.3f, "Spread", "spread");
        float chaos = Read01(p, 0.22f, "Chaos", "chaos");
        // The real-image flag is the first present of four probe keys. It weights the intensity
        // adjustment below.
        float localVisualFamily = Read01(p, 0f, "visualProbeRealImageAnalysis", "sdProbeRealImageAnalysis", "sdProbeRuntimeMaskedRgba", "visualProbeRuntimeMaskedRgba");
        float darkPocketRiskProbe = Read01(p, 0.24f, "visualProbeDarkPocketScore", "sdProbeDarkPocketScore");
        float lumaRangeRiskProbe = Read01(p, 0.4f, "visualProbeLumaRange", "sdProbeLumaRange");
        float edgeEnergyRiskProbe = Read01(p, 0.34f, "visualProbeEdgeEnergy", "sdProbeEdgeEnergy");
        float highlightRiskProbe = Read01(p, 0f, "visualProbeHighlightRisk", "sdProbeHighlightRisk");
        // Chaos has a probe floor: the default probes give 0.18 + 0.072 + 0.072 + 0.034 = 0.358,
        // which beats the default of 0.22.
        chaos = Clamp01(Math.Max(chaos, 0.18f + darkPocketRiskProbe * 0.30f + lumaRangeRiskProbe * 0.18f + edgeEnergyRiskProbe * 0.10f));
        // The real-image probe term can move intensity only within 0.94..1.18.
        float localIntensity = ResolveIntensity(p, intensity) * Clamp(1.0f + localVisualFamily * (darkPocketRiskProbe * 0.12f + edgeEnergyRiskProbe * 0.08f - highlightRiskProbe * 0.08f), 0.94f, 1.18f);
        // The larger of sourceDrift and destDrift feeds the drift slot.
        float sourceDrift = Math.Max(Read(p, "sourceDrift", 0f), Read(p, "destDrift", 0f));
        float particles = Clamp01(ReadAny(p, 0.02f + spread * 0.08f, "particleAmount", "Particles", "particles"));
        float shadow = Clamp01(Read(p, "shadowAmount", spread * 0.05f));
        float motionBeat = Read01(p, 0f, "motionFxBeatEnvelope");
        float motionStability = Read01(p, 0f, "motionFxStability");
        float motionSpark = Read01(p, 0f, "motionFxSparkDensity");
        // A missing stability counts as 0, which adds the full 0.12: the default chaos of 0.358
        // becomes 0.478.
        chaos = Clamp01(chaos + (1f - motionStability) * 0.12f + motionBeat * 0.06f);
        particles = Clamp01(particles + motionSpark * 0.08f);
        var targetScope = new HeroFxGraphV2TargetScope(geo.ShapeKind, geo.CenterX, geo.CenterY, geo.PointSeedOnly ? 0f : geo.SearchRadius, geo.TargetWidth, geo.TargetHeight);
        SceneDirectorEffectSupportFeed supportFeed = SceneDirectorEffectSupportFeedResolver.Resolve(p, contract, geo.ShapeKind, geo.TargetWidth, geo.TargetHeight, geo.PointSeedOnly ? 0f : geo.SearchRadius);
        // This plan feeds only the bad-image classifier. AddHardLocalGeometry resolves its own
        // plan later through ResolveAndWrite.
        HeroFxGraphV2ResolvedPlan graphPlan = HeroFxGraphV2Resolver.Resolve("VS|SD.Local.UnstableLight", p, contract, supportFeed, targetScope);
        // The bad-image assessment is written back to the dictionary. Safe glint mode shrinks
        // spread, chaos, radius, particles, shadow and intensity (to 58%).
        HeroFxGraphV2BadImageAssessment badImageAssessment = HeroFxGraphV2BadImageClassifier.Evaluate(graphPlan.Family, p, graphPlan.Maps, targetScope);
        // Write records the assessment in the slide's dictionary before the variant and
        // AddHardLocalGeometry run, so the assessment is present when they receive that
        // dictionary.
        HeroFxGraphV2BadImageClassifier.Write(p, badImageAssessment);
        // visibleRadius is geo.Radius as is; unlike the other local builders, it does not pass
        // through VisibleRadiusForShader.
        float visibleRadius = geo.Radius;
        if (badImageAssessment.UseSafeGlintMode)
        {
            spread = Math.Min(spread, 0.13f);
            chaos = Math.Min(chaos, 0.34f);
            localIntensity *= 0.58f;
            visibleRadius = Math.Min(visibleRadius, 0.155f);
            particles *= 0.18f;
            shadow *= 0.42f;
        }
        // The variant runs after safe glint mode, so its multipliers scale the already reduced
        // values.
        ApplyUnstableLightVariant(p, ref spread, ref chaos, ref localIntensity, ref particles, ref shadow);
        // This layout has four leading slots before the center, one fewer than the other local
        // builders. Example with chaos 0.478 and intensity 1: strength is 1 * (1.12 + 0.182) =
        // 1.302.
        return AddHardLocalGeometry(new StoryShaderParamSet(
            Clamp(localIntensity * (1.12f + chaos * 0.38f), 0.05f, 1.82f),
            Clamp01(0.28f + spread * 0.56f + darkPocketRiskProbe * 0.08f),
            Clamp01(0.16f + spread * 0.48f + edgeEnergyRiskProbe * 0.07f),
            Clamp(0.72f + spread * 0.92f + chaos * 0.28f, 0.35f, 2.40f),
            geo.CenterX, geo.CenterY, visibleRadius,
            geo.SecondaryX, geo.SecondaryY, geo.SecondaryRadius,
            Clamp(sourceDrift + chaos * 0.08f, 0f, 0.34f),
            Clamp01(Read(p, "pulse", 0.14f + chaos * 0.48f)),
            Clamp01(Read(p, "lifeAmount", 0.06f + chaos * 0.24f)),
            particles,
            shadow,
            VariantSeed(p, "VS|SD.Local.UnstableLight", SeedMicroOffset(seed, progress, fade))), geo, contract, p, "VS|SD.Local.UnstableLight");
    }

    /// <summary>
    /// Power surge: the radius is capped at 0.18 for rectangles and 0.11 otherwise, and shock gets
    /// a probe-driven floor.
    /// </summary>
    public static StoryShaderParamSet BuildPowerSurge(RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
    {
        Dictionary<string, double> p = slide.EffectParams;
        SceneDirectorShaderGeometry geo = ResolveGeometry(p);
        SceneDirectorEffectApplicationContract contract = ResolveApplicationContract("VS|SD.Local.PowerSurge", p, geo);
        float shock = Read01(p, 0.58f, "Shock", "shock");
        float spread = Read01(p, 0.26f, "Spread", "spread");
        float edgeEnergyProbe = Read01(p, 0.34f, "visualProbeEdgeEnergy", "sdProbeEdgeEnergy");
        float brightLineProbe = Read01(p, 0.26f, "visualProbeBrightLineScore", "sdProbeBrightLineScore");
        float flowProbe = Read01(p, 0.18f, "visualProbeFlowScore", "sdProbeFlowScore");
        float featureSupportProbe = Read01(p, 0.36f, "visualProbeFeatureSupport", "sdProbeFeatureSupport");
        float localIntensity = ResolveIntensity(p, intensity);
        float radius = geo.Radius;
        // Glow and branches scale with shock: the default core glow of 0.54 at shock 0.58 gives
        // 0.54 * 1.013 = 0.547.
        float glow = Clamp01((Read01(p, 0.54f, "CoreGlow", "coreGlow") * (0.92f + shock * 0.16f)));
        float branches = Clamp01((Read01(p, 0.46f, "BranchAmount", "branchAmount") * (0.88f + shock * 0.24f)));
        float particles = Clamp01(0.04f + spread * 0.12f + shock * 0.06f);
        float shadow = Clamp01(0.04f + shock * 0.08f);
        float motionBeat = Read01(p, 0f, "motionFxBeatEnvelope");
        float motionEnergy = Read01(p, 0f, "motionFxMotionEnergy");
        float motionSpark = Read01(p, 0f, "motionFxSparkDensity");
        // Motion beat and energy are added before the shock floor below, so a strong beat can lift
        // shock above that floor.
        shock = Clamp01(shock + motionBeat * 0.10f + motionEnergy * 0.08f);
        branches = Clamp01(branches + motionEnergy * 0.12f);
        particles = Clamp01(particles + motionSpark * 0.10f);
        // Radius and spread are capped by shape kind before the variant runs.
        radius = Math.Min(radius, geo.ShapeKind >= 1.5f ? 0.18f : 0.11f);
        spread = Clamp01(Math.Min(spread, geo.ShapeKind >= 1.5f ? 0.38f : 0.24f));
        // The default probes give a shock floor of 0.34 + 0.047 + 0.022 = 0.408.
        shock = Clamp01(Math.Max(shock, 0.34f + brightLineProbe * 0.18f + flowProbe * 0.12f));
        // The default probes give an intensity multiplier of 0.92 + 0.065 + 0.027 = 1.012.
        localIntensity *= Clamp(0.92f + featureSupportProbe * 0.18f + edgeEnergyProbe * 0.08f, 0.82f, 1.18f);
        ApplyPowerSurgeVariant(p, ref shock, ref spread, ref localIntensity, ref glow, ref branches, ref particles, ref shadow);
        // The radius is re-clamped after the variant so a wide variant cannot grow it past 0.22 or
        // 0.12.
        radius = Clamp(radius * (0.92f + spread * 0.18f), 0.028f, geo.ShapeKind >= 1.5f ? 0.22f : 0.12f);
        branches = Clamp01(branches);
        particles = Clamp01(particles);
        shadow = Clamp01(shadow);
        // Writes tight effect budgets into the slide's own dictionary so later stages read them:
        // 14% of pixels for rectangles and 9% otherwise.
        if (p != null)
        {
            p["sdHeroFxMaxAffectedPixelsPercent"] = geo.ShapeKind >= 1.5f ? 14.0 : 9.0;
            p["sdTargetAverageDelta"] = 0.012;
            p["sdTargetMaxDelta"] = 0.070;
            p["sdMaxMaskRisk"] = 0.38;
            p["sdVisibilityFloor"] = 0.14;
            p["sdVisibilityBoost"] = 0.92;
        }

        // The secondary radius is held to 0.016..0.18 here, so even a seed-only point, whose
        // secondary radius is 0, gets 0.016.
        return AddHardLocalGeometry(new StoryShaderParamSet(
            Clamp(localIntensity * (0.96f + shock * 0.24f), 0.06f, 1.58f),
            Clamp(0.42f + spread * 0.72f + shock * 0.20f, 0.18f, 1.48f),
            Clamp(0.10f + shock * 0.22f + edgeEnergyProbe * 0.05f, 0.04f, 0.62f),
            Clamp01(shock),
            Clamp01(progress),
            geo.CenterX, geo.CenterY, VisibleRadiusForShader(geo, radius, 0.028f, geo.ShapeKind >= 1.5f ? 0.22f : 0.12f),
            geo.SecondaryX, geo.SecondaryY, Clamp(geo.SecondaryRadius, 0.016f, 0.18f),
            glow, branches, particles, shadow,
            VariantSeed(p, "VS|SD.Local.PowerSurge", SeedMicroOffset(seed, progress, fade))), geo, contract, p, "VS|SD.Local.PowerSurge");
    }

    /// <summary>
    /// Probe tuning only raises pressure and spread. The intensity multiplier depends on the
    /// real-image flag: with the flag at 0 it is exactly 1, and otherwise it stays within
    /// 0.96..1.24.
    /// </summary>
    private static void ApplyOminousRoiTuning(Dictionary<string, double> p, ref float spread, ref float pressure, ref float localIntensity)
    {
        float localVisualFamily = Read01(p, 0f, "visualProbeRealImageAnalysis", "sdProbeRealImageAnalysis", "sdProbeRuntimeMaskedRgba");
        float darkPocketScore = Read01(p, 0.26f, "visualProbeDarkPocketScore", "sdProbeDarkPocketScore");
        float edgeEnergy = Read01(p, 0.32f, "visualProbeEdgeEnergy", "sdProbeEdgeEnergy");
        float lumaRange = Read01(p, 0.32f, "visualProbeLumaRange", "sdProbeLumaRange");
        float detailDensity = Read01(p, edgeEnergy, "visualProbeDetailDensity", "sdProbeDetailDensity");
        float highlightRisk = Read01(p, 0f, "visualProbeHighlightRisk", "sdProbeHighlightRisk");
        // The default probes give a pressure floor of 0.28 + 0.125 + 0.038 + 0.032 = 0.475, below
        // the 0.58 default. With the other probes at their defaults, only a dark-pocket score
        // above about 0.48 lifts pressure.
        pressure = Clamp01(Math.Max(pressure, 0.28f + darkPocketScore * 0.48f + edgeEnergy * 0.12f + lumaRange * 0.10f));
        // Detail density defaults to edge energy. The defaults give 0.24 + 0.068 + 0.051 = 0.359,
        // below the 0.42 default spread.
        spread = Clamp01(Math.Max(spread, 0.24f + darkPocketScore * 0.26f + detailDensity * 0.16f));
        // Example with the real-image flag at 1, dark pocket 0.5, edge 0.32 and no highlight risk:
        // 1 + 0.09 + 0.026 = 1.116.
        localIntensity *= Clamp(1.0f + localVisualFamily * (darkPocketScore * 0.18f + edgeEnergy * 0.08f - highlightRisk * 0.05f), 0.96f, 1.24f);
    }

    /// <summary>
    /// Like the ominous tuning: particles and spread only rise, and intensity moves only when
    /// real-image analysis is present.
    /// </summary>
    private static void ApplyDustRoiTuning(Dictionary<string, double> p, ref float spread, ref float particles, ref float localIntensity)
    {
        float localVisualFamily = Read01(p, 0f, "visualProbeRealImageAnalysis", "sdProbeRealImageAnalysis", "sdProbeRuntimeMaskedRgba");
        float detailDensity = Read01(p, 0.34f, "visualProbeDetailDensity", "sdProbeDetailDensity");
        float darkPocketScore = Read01(p, 0.22f, "visualProbeDarkPocketScore", "sdProbeDarkPocketScore");
        float edgeEnergy = Read01(p, 0.30f, "visualProbeEdgeEnergy", "sdProbeEdgeEnergy");
        float flowScore = Read01(p, 0.18f, "visualProbeFlowScore", "sdProbeFlowScore");
        // The default probes give a particle floor of 0.24 + 0.116 + 0.040 + 0.036 = 0.431, under
        // the 0.78 default.
        particles = Clamp01(Math.Max(particles, 0.24f + detailDensity * 0.34f + darkPocketScore * 0.18f + edgeEnergy * 0.12f));
        // The default spread floor is 0.30 + 0.040 + 0.054 = 0.394.
        spread = Clamp01(Math.Max(spread, 0.30f + flowScore * 0.22f + detailDensity * 0.16f));
        localIntensity *= Clamp(1.0f + localVisualFamily * (detailDensity * 0.12f + darkPocketScore * 0.10f + flowScore * 0.06f), 0.96f, 1.20f);
    }

    /// <summary>
    /// Like the other region tuning: focus and spread only rise, and intensity moves only with
    /// real-image analysis.
    /// </summary>
    private static void ApplyRevealRoiTuning(Dictionary<string, double> p, ref float spread, ref float focus, ref float localIntensity)
    {
        float localVisualFamily = Read01(p, 0f, "visualProbeRealImageAnalysis", "sdProbeRealImageAnalysis", "sdProbeRuntimeMaskedRgba");
        float featureSupport = Read01(p, 0.4f, "visualProbeFeatureSupport", "sdProbeFeatureSupport");
        float lumaRange = Read01(p, 0.32f, "visualProbeLumaRange", "sdProbeLumaRange");
        float edgeEnergy = Read01(p, 0.30f, "visualProbeEdgeEnergy", "sdProbeEdgeEnergy");
        float highlightRisk = Read01(p, 0f, "visualProbeHighlightRisk", "sdProbeHighlightRisk");
        // The default focus floor is 0.34 + 0.144 + 0.051 = 0.535, under the 0.78 default.
        focus = Clamp01(Math.Max(focus, 0.34f + featureSupport * 0.36f + lumaRange * 0.16f));
        // The default spread floor is 0.18 + 0.048 + 0.048 = 0.276.
        spread = Clamp01(Math.Max(spread, 0.18f + edgeEnergy * 0.16f + featureSupport * 0.12f));
        localIntensity *= Clamp(1.0f + localVisualFamily * (featureSupport * 0.15f + lumaRange * 0.08f - highlightRisk * 0.08f), 0.94f, 1.20f);
    }

    /// <summary>
    /// When the image has a clear dominant direction, it replaces the sweep angle. atan2 is mapped
    /// from -pi..pi to 0..1, so a direction of (1, 0) gives 0.5.
    /// </summary>
    private static void ApplyAttentionRoiTuning(Dictionary<string, double> p, ref float width, ref float focus, ref float angle, ref float edgeGlow, ref float clarity, ref float localIntensity)
    {
        float localVisualFamily = Read01(p, 0f, "visualProbeRealImageAnalysis", "sdProbeRealImageAnalysis", "sdProbeRuntimeMaskedRgba");
        float edgeEnergy = Read01(p, 0.30f, "visualProbeEdgeEnergy", "sdProbeEdgeEnergy");
        float flowScore = Read01(p, 0.18f, "visualProbeFlowScore", "sdProbeFlowScore");
        float featureSupport = Read01(p, 0.40f, "visualProbeFeatureSupport", "sdProbeFeatureSupport");
        float dominantX = ReadSignedProbe(p, "visualProbeDominantDirectionX", "sdProbeDominantDirectionX");
        float dominantY = ReadSignedProbe(p, "visualProbeDominantDirectionY", "sdProbeDominantDirectionY");
        // The default probes give floors of 0.468 for focus, 0.344 for edge glow and 0.432 for
        // clarity.
        focus = Clamp01(Math.Max(focus, 0.30f + featureSupport * 0.42f));
        edgeGlow = Clamp01(Math.Max(edgeGlow, 0.20f + edgeEnergy * 0.48f));
        clarity = Clamp01(Math.Max(clarity, 0.24f + featureSupport * 0.36f + edgeEnergy * 0.16f));
        // With the real-image flag at 0, width shrinks by 8%: 0.22 becomes 0.202. With the flag at
        // 1 and flow 0.18 it becomes 0.22 * 1.018 = 0.224.
        width = Clamp(width * (0.92f + localVisualFamily * (0.08f + flowScore * 0.10f)), 0.035f, 0.60f);
        // The angle is replaced only when the real-image flag is above 0.5 and the direction's |x|
        // + |y| exceeds 0.12.
        if (localVisualFamily > 0.5f && (Math.Abs(dominantX) + Math.Abs(dominantY)) > 0.12f)
        {
            angle = Clamp01(0.5f + (float)Math.Atan2(dominantY, dominantX) / (float)(Math.PI * 2.0));
        }

        localIntensity *= Clamp(1.0f + localVisualFamily * (featureSupport * 0.10f + flowScore * 0.06f), 0.96f, 1.16f);
    }

    /// <summary>
    /// The primary key wins even when its value is 0. Non-finite values become 0.
    /// </summary>
    private static float ReadSignedProbe(Dictionary<string, double> p, string primaryKey, string fallbackKey)
    {
        if (p != null && p.TryGetValue(primaryKey, out double primary))
        {
            // This Clamp is the one-argument overload, which holds the value to -1..1.
            return Clamp((float)primary);
        }

        if (p != null && p.TryGetValue(fallbackKey, out double fallback))
        {
            return Clamp((float)fallback);
        }

        return 0f;
    }

    /// <summary>
    /// Single-argument overload for signed probes. It clamps to [-1, 1] and maps non-finite input
    /// to 0, which is different from Clamp(value, min, max).
    /// </summary>
    private static float Clamp(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return 0f;
        }

        return (float)Math.Max(-1.0, Math.Min(1.0, value));
    }

    /// <summary>
    /// Adapts the effect support feed for the shader. roiSize goes from 0 at radius 0.18 to 1 at
    /// radius 0.64: a radius of 0.41 gives 0.5. Each output is clamped to its own band, so one
    /// extreme feed term cannot zero out or explode a slot.
    /// </summary>
    private static SceneDirectorShaderSupportFeed ResolveShaderSupportFeed(Dictionary<string, double> values, SceneDirectorEffectApplicationContract contract, float targetKind, float targetWidth, float targetHeight, float radius, string effectId)
    {
        // The feed is resolved from the dictionary first, and the support fields built from it are
        // written back before any of the scales below is computed.
        SceneDirectorEffectSupportFeed feed = SceneDirectorEffectSupportFeedResolver.Resolve(values, contract, targetKind, targetWidth, targetHeight, radius);
        SceneDirectorHeroFxSupportFields support = SceneDirectorHeroFxSupportFieldResolver.Resolve(effectId, values, contract, feed);
        SceneDirectorHeroFxSupportFieldResolver.WriteTo(values, support);
        float roiSize = Clamp01((Math.Max(radius, Math.Max(targetWidth, targetHeight) * 0.5f) - 0.18f) / 0.46f);
        // With every feed and support term at 0 the edge cap is 1.0; an edge feed of 1 alone
        // lowers it to 0.93.
        float edgeSpillCap = Clamp(1.0f - feed.EdgeFeed * 0.07f + feed.CutDampen * 0.10f + feed.CaptionGuard * 0.04f + support.MaskSuppression * 0.06f, 0.82f, 1.18f);
        // With all terms at 0 the atmosphere support is 0.96, and an roiSize of 1 takes 0.03 off
        // it.
        float atmoSupport = Clamp(0.96f + support.Atmosphere * 0.20f + support.LightReaction * 0.14f - feed.CaptionGuard * 0.08f - roiSize * 0.03f, 0.82f, 1.34f);
        float depthSupport = Clamp(0.86f + support.Structure * 0.18f + support.EnergyPath * 0.10f - feed.CutDampen * 0.08f, 0.74f, 1.28f);
        // With all terms at 0 the shader support is 0.24.
        float shaderSupport = Clamp01(0.24f + support.CompactShaderSupport * 0.78f + feed.FieldSupport * 0.20f + support.ImageFusion * 0.18f - feed.CaptionGuard * 0.05f);
        float saltSupport = Clamp01(feed.ProfileSeedSalt + support.Structure * 0.05f + support.Temporal * 0.04f + support.LayerSeparation * 0.03f);
        // The five values map in order to FeatherScale, SpillScale, EdgeBreakupScale,
        // ShaderSupport and ProfileSeedSalt. In AddHardLocalGeometry, edgeSpillCap therefore
        // scales punch, atmoSupport scales core and depthSupport scales confidence.
        return new SceneDirectorShaderSupportFeed(edgeSpillCap, atmoSupport, depthSupport, shaderSupport, saltSupport);
    }

    private static float VariantSeed(Dictionary<string, double> values, string effectId, float seed)
    {
        return SceneDirectorProEffectVariantRuntime.PackVariantSeedLane(values, effectId, seed);
    }

    /// <summary>
    /// The variant multipliers come from the style runtime. A few variant codes also add a fixed
    /// bonus to one field.
    /// </summary>
    private static void ApplyPowerSurgeVariant(Dictionary<string, double> values, ref float shock, ref float spread, ref float intensity, ref float glow, ref float branches, ref float particles, ref float shadow)
    {
        // EnsureForShader returns the variant definition for this effect id. Its fields are cast
        // to float and used as multipliers.
        SceneDirectorProEffectVariantDefinition variant = SceneDirectorProEffectVariantRuntime.EnsureForShader(values, "VS|SD.Local.PowerSurge");
        shock = Clamp01(shock * (float)variant.Pulse);
        spread = Clamp01(spread * (float)variant.Width);
        intensity = Clamp(intensity * (0.92f + (float)variant.Motion * 0.10f + (float)variant.Glow * 0.06f), 0.05f, 2.05f);
        // Code 4 adds 0.10 glow, code 2 adds 0.08 branches, code 9 adds 0.07 particles and code 5
        // adds 0.03 shadow, each after the multiplier.
        glow = Clamp01(glow * (float)variant.Glow + (variant.Code == 4 ? 0.10f : 0f));
        branches = Clamp01(branches * (float)variant.Motion + (variant.Code == 2 ? 0.08f : 0f));
        particles = Clamp01(particles * (float)variant.Particles + (variant.Code == 9 ? 0.07f : 0f));
        shadow = Clamp01(shadow * (float)variant.Shadow + (variant.Code == 5 ? 0.03f : 0f));
    }

    private static void ApplyUnstableLightVariant(Dictionary<string, double> values, ref float spread, ref float chaos, ref float intensity, ref float particles, ref float shadow)
    {
        SceneDirectorProEffectVariantDefinition variant = SceneDirectorProEffectVariantRuntime.EnsureForShader(values, "VS|SD.Local.UnstableLight");
        spread = Clamp01(spread * (float)variant.Width);
        // Code 6 adds 0.10 chaos and code 7 adds 0.04 particles, each after the multiplier.
        chaos = Clamp01(chaos * (float)variant.Pulse + (variant.Code == 6 ? 0.10f : 0f));
        intensity = Clamp(intensity * (0.94f + (float)variant.Glow * 0.08f + (float)variant.Motion * 0.05f), 0.04f, 1.95f);
        particles = Clamp01(particles * (float)variant.Particles + (variant.Code == 7 ? 0.04f : 0f));
        shadow = Clamp01(shadow * (float)variant.Shadow);
    }

    private static void ApplyOminousPulseVariant(Dictionary<string, double> values, ref float spread, ref float pressure, ref float intensity)
    {
        SceneDirectorProEffectVariantDefinition variant = SceneDirectorProEffectVariantRuntime.EnsureForShader(values, "VS|SD.Local.OminousPulse");
        spread = Clamp01(spread * (float)variant.Width);
        // Code 6 adds 0.08 pressure after the pulse multiplier.
        pressure = Clamp01(pressure * (float)variant.Pulse + (variant.Code == 6 ? 0.08f : 0f));
        intensity = Clamp(intensity * (0.92f + (float)variant.Motion * 0.06f + (float)variant.Shadow * 0.06f), 0.05f, 2.0f);
    }

    /// <summary>
    /// DustBurst puts spread at 0.52 or more and particles at 0.72 or more before variant scaling.
    /// It is always a dense burst.
    /// </summary>
    private static void ApplyDustBurstVariant(Dictionary<string, double> values, ref float spread, ref float particles, ref float intensity)
    {
        SceneDirectorProEffectVariantDefinition variant = SceneDirectorProEffectVariantRuntime.EnsureForShader(values, "VS|SD.Local.DustBurst");
        // Example: a spread of 0.4 is first raised to 0.52, then multiplied by the variant width;
        // a width of 1.5 gives 0.78.
        spread = Clamp01(Clamp(spread, 0.52f, 1f) * (float)variant.Width);
        particles = Clamp01(Clamp(particles, 0.72f, 1f) * (float)variant.Particles);
        // With the distortion and shadow fields at 1, intensity grows by a factor of 1.12 + 0.08 +
        // 0.04 = 1.24 before the 0.08..1.75 clamp.
        intensity = Clamp(intensity * (1.12f + (float)variant.Distortion * 0.08f + (float)variant.Shadow * 0.04f), 0.08f, 1.75f);
    }

    private static void ApplyRevealPulseVariant(Dictionary<string, double> values, ref float spread, ref float focus, ref float intensity)
    {
        SceneDirectorProEffectVariantDefinition variant = SceneDirectorProEffectVariantRuntime.EnsureForShader(values, "VS|SD.Local.RevealPulse");
        spread = Clamp01(spread * (float)variant.Width);
        // Code 5 adds 0.08 focus after the glow multiplier.
        focus = Clamp01(focus * (float)variant.Glow + (variant.Code == 5 ? 0.08f : 0f));
        intensity = Clamp(intensity * (0.94f + (float)variant.Motion * 0.04f + (float)variant.Glow * 0.06f), 0.05f, 1.85f);
    }

    private static void ApplyAttentionSweepVariant(Dictionary<string, double> values, ref float width, ref float speed, ref float focus, ref float edgeGlow, ref float clarity, ref float intensity)
    {
        SceneDirectorProEffectVariantDefinition variant = SceneDirectorProEffectVariantRuntime.EnsureForShader(values, "VS|SD.Local.AttentionSweep");
        width = Clamp01(width * (float)variant.Width);
        speed = Clamp01(speed * (float)variant.Motion);
        focus = Clamp01(focus * (0.92f + (float)variant.Pulse * 0.08f));
        edgeGlow = Clamp01(edgeGlow * (float)variant.Glow);
        // Only code 2 changes clarity, raising it by 16% before the 0..1 clamp.
        clarity = Clamp01(clarity * (variant.Code == 2 ? 1.16f : 1f));
        intensity = Clamp(intensity * (0.92f + (float)variant.Glow * 0.06f + (float)variant.Motion * 0.05f), 0.04f, 1.6f);
    }

    /// <summary>
    /// Fixed per-effect data for the dance builders: log identity names plus the default values
    /// used when keys are missing.
    /// </summary>
    private readonly struct DanceFirstClassSpec
    {
        /// <summary>
        /// All thirteen values are fixed at construction, and the spec holds no other state.
        /// </summary>
        public DanceFirstClassSpec(string effect, string kernel, string support, string builder, float baseAmount, float spread, float impact, float detail, float motion, float radiusScale, float modeSpecific, float defaultDirX, float defaultDirY)
        {
            Effect = effect;
            Kernel = kernel;
            Support = support;
            Builder = builder;
            BaseAmount = baseAmount;
            Spread = spread;
            Impact = impact;
            Detail = detail;
            Motion = motion;
            RadiusScale = radiusScale;
            ModeSpecific = modeSpecific;
            DefaultDirX = defaultDirX;
            DefaultDirY = defaultDirY;
        }

        public string Effect { get; }
        public string Kernel { get; }
        public string Support { get; }
        public string Builder { get; }
        public float BaseAmount { get; }
        public float Spread { get; }
        public float Impact { get; }
        public float Detail { get; }
        public float Motion { get; }
        public float RadiusScale { get; }
        public float ModeSpecific { get; }
        public float DefaultDirX { get; }
        public float DefaultDirY { get; }
    }

    /// <summary>
    /// Resolved target in normalized frame units. Radius is the shaped visible radius.
    /// VisibleRadius is the raw value before shaping.
    /// </summary>
    private readonly struct SceneDirectorShaderGeometry
    {
        public SceneDirectorShaderGeometry(float centerX, float centerY, float radius, float secondaryX, float secondaryY, float secondaryRadius, float shapeKind, float targetWidth, float targetHeight, float searchRadius, float visibleRadius, bool pointSeedOnly)
        {
            CenterX = centerX;
            CenterY = centerY;
            Radius = radius;
            SecondaryX = secondaryX;
            SecondaryY = secondaryY;
            SecondaryRadius = secondaryRadius;
            ShapeKind = shapeKind;
            TargetWidth = targetWidth;
            TargetHeight = targetHeight;
            SearchRadius = searchRadius;
            VisibleRadius = visibleRadius;
            PointSeedOnly = pointSeedOnly;
        }

        public float CenterX { get; }
        public float CenterY { get; }
        public float Radius { get; }
        public float SecondaryX { get; }
        public float SecondaryY { get; }
        public float SecondaryRadius { get; }
        public float ShapeKind { get; }
        public float TargetWidth { get; }
        public float TargetHeight { get; }
        public float SearchRadius { get; }
        public float VisibleRadius { get; }
        public bool PointSeedOnly { get; }
    }

    /// <summary>
    /// Multipliers for punch (feather), core (spill) and confidence (edge breakup), plus the
    /// support value and the seed salt.
    /// </summary>
    private readonly struct SceneDirectorShaderSupportFeed
    {
        public SceneDirectorShaderSupportFeed(float featherScale, float spillScale, float edgeBreakupScale, float shaderSupport, float profileSeedSalt)
        {
            FeatherScale = featherScale;
            SpillScale = spillScale;
            EdgeBreakupScale = edgeBreakupScale;
            ShaderSupport = shaderSupport;
            ProfileSeedSalt = profileSeedSalt;
        }

        public float FeatherScale { get; }
        public float SpillScale { get; }
        public float EdgeBreakupScale { get; }
        public float ShaderSupport { get; }
        public float ProfileSeedSalt { get; }
    }
}
