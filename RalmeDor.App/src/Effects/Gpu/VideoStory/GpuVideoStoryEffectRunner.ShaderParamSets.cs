/*
 * Turns a video-story layer's parameter dictionary into the data the GPU stack pass consumes: a
 * 24-slot shader parameter set, a contract envelope and a shared shader data context. Scene
 * Director effects (ids beginning "VS|SD.Local.", "VS|SD.Ambient." or "VS|SD.Beat.") are routed to
 * dedicated builders by exact id or by keyword, while every other effect reads its slots from
 * named keys over the spec's defaults. RebuildVisualApplicationFields fills derived fields in the
 * same dictionary that the parameter builders later read. Per-effect weights, the blend-mode
 * choice, runtime compilation of beat shaders and throttled coverage logging support the same
 * path.
 */
using System;
using Serilog;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.App.Features.VisualEffects;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

public static partial class GpuVideoStoryEffectRunner
{
    /// <summary>
    /// Writes one throttled information line summarising the visual probe evidence attached to a
    /// stack layer plan, for diagnosing whether real image analysis or a fallback fed the effect.
    /// </summary>
    private static void LogVisualEvidenceCoverage(
        StackLayerRuntimePlan plan,
        string source,
        string stage,
        bool success,
        bool fallbackUsed,
        string failureReason)
    {
        // A null plan writes nothing, so callers can pass a plan that failed to resolve.
        if (plan == null)
        {
            return;
        }

        var values = plan.LayerParams;
        var effectId = plan.Spec?.EffectId ?? plan.Layer?.EffectId ?? "<none>";
        var markerHash = Get(values, "sceneDirectorLayerEventHash", 0d);
        // Each score is the larger of its "visualProbe" and "sdProbe" variants. For example,
        // visualProbeConfidence 0.4 and sdProbeConfidence 0.7 log a confidence of 0.700.
        var confidence = Math.Max(Get(values, "visualProbeConfidence", 0d), Get(values, "sdProbeConfidence", 0d));
        var edgeEnergy = Math.Max(Get(values, "visualProbeEdgeEnergy", 0d), Get(values, "sdProbeEdgeEnergy", 0d));
        var brightLineScore = Math.Max(Get(values, "visualProbeBrightLineScore", 0d), Get(values, "sdProbeBrightLineScore", 0d));
        var darkPocketScore = Math.Max(Get(values, "visualProbeDarkPocketScore", 0d), Get(values, "sdProbeDarkPocketScore", 0d));
        var flowScore = Math.Max(Get(values, "visualProbeFlowScore", 0d), Get(values, "sdProbeFlowScore", 0d));
        // Unlike the scores, the flags prefer the "visualProbe" key and read the "sdProbe" key
        // only as the fallback value; the result counts as true at 0.5 or more.
        var realImageAnalysis = Get(values, "visualProbeRealImageAnalysis", Get(values, "sdProbeRealImageAnalysis", 0d)) >= 0.5;
        var runtimeMaskedRgba = Get(values, "visualProbeRuntimeMaskedRgba", Get(values, "sdProbeRuntimeMaskedRgba", 0d)) >= 0.5;
        // The key holds every field that separates one outcome from another: effect, event hash
        // with no decimals, stage, source, success, fallback and reason. A change in any of them
        // is therefore logged at once rather than being hidden by the 20-second window.
        var throttleKey = $"VS:VisualEvidenceCoverage:{effectId}:{markerHash:0}:{stage}:{source}:{success}:{fallbackUsed}:{failureReason}";
        if (!RalmeDor.Core.Infrastructure.LogThrottle.ShouldLog(throttleKey, TimeSpan.FromSeconds(20), out var suppressed))
        {
            return;
        }
        // When a line is let through after a quiet period, the number of lines dropped in that
        // window is reported first at debug level.
        if (suppressed > 0)
        {
            Log.Debug("[GPU_LOG_THROTTLE_SUMMARY] Key={Key} Suppressed={Suppressed} WindowSec={WindowSec}", throttleKey, suppressed, 20);
        }

        Log.Information(
            "[VISUAL_EVIDENCE_COVERAGE] Scope=RenderStack Effect={Effect} Source={Source} Stage={Stage} Success={Success} RealImageAnalysis={RealImageAnalysis} RuntimeMaskedRgba={RuntimeMaskedRgba} FallbackUsed={FallbackUsed} Reason={Reason} Confidence={Confidence:F3} Edge={Edge:F3} BrightLine={BrightLine:F3} Dark={Dark:F3} Flow={Flow:F3} Window={Start:F3}s->{End:F3}s",
            effectId,
            source ?? "<none>",
            stage ?? "<none>",
            success,
            realImageAnalysis,
            runtimeMaskedRgba,
            fallbackUsed,
            string.IsNullOrWhiteSpace(failureReason) ? plan.RuntimeMaskedProbeReason ?? "<none>" : failureReason,
            confidence,
            edgeEnergy,
            brightLineScore,
            darkPocketScore,
            flowScore,
            plan.StartSec,
            plan.EndSec);
    }

    /// <summary>
    /// Refreshes the derived application fields inside values in place. Universal probe defaults
    /// are seeded for every effect, and Scene Director effects also get a resolved application
    /// contract and support feed.
    /// </summary>
    private static void RebuildVisualApplicationFields(
        string effectId,
        Dictionary<string, double> values)
    {
        // Seeding runs before the Scene Director check, so non-Scene-Director effects get the
        // defaults and nothing else.
        VisualProbeParamWriter.SeedUniversalDefaults(effectId, values);
        if (!IsSceneDirectorStackEffectId(effectId))
        {
            return;
        }

        // Each target input prefers the generic key, then the "sceneDirector"-prefixed key, then a
        // constant. With neither key present, kind, width and height are 0 and the radius is 0.12.
        var targetKind = (float)Get(
            values,
            "targetKind",
            Get(values, "sceneDirectorTargetKind", 0d));
        var targetWidth = (float)Get(
            values,
            "targetWidth",
            Get(values, "sceneDirectorTargetWidth", 0d));
        var targetHeight = (float)Get(
            values,
            "targetHeight",
            Get(values, "sceneDirectorTargetHeight", 0d));
        var radiusInput = (float)Get(
            values,
            "radius",
            Get(values, "targetRadius", 0.12d));
        var contract = RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorEffectApplicationContractResolver.Resolve(
            effectId,
            values,
            targetKind,
            targetWidth,
            targetHeight,
            radiusInput);
        // The contract is written into values before the support feed is resolved, so that resolve
        // receives the dictionary with the contract fields already present, along with the
        // contract object itself.
        RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorEffectApplicationContractWriter.WriteTo(values, contract);
        var supportFeed = RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorEffectSupportFeedResolver.Resolve(
            values,
            contract,
            targetKind,
            targetWidth,
            targetHeight,
            radiusInput);
        RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorEffectSupportFeedResolver.WriteTo(
            values,
            supportFeed);
    }

    /// <summary>
    /// Makes sure a beat pixel shader is compiled at runtime before it is used. Any suffix that is
    /// blank or does not start with "VS.SD.Beat" (case-insensitive) is left alone.
    /// </summary>
    private static void TryEnsureSceneDirectorBeatRuntimeCompiledKernel(string kernelSuffix)
    {
        if (string.IsNullOrWhiteSpace(kernelSuffix))
        {
            return;
        }

        if (!kernelSuffix.StartsWith("VS.SD.Beat", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The HLSL source path is derived from the kernel name. For example, "VS.SD.Beat.Flash.ps"
        // maps to "SceneDirector/VS.SD.Beat.Flash.hlsl". Replace is case-insensitive and changes
        // every ".ps" in the suffix.
        var sourcePath = "SceneDirector/" + kernelSuffix.Replace(".ps", ".hlsl", StringComparison.OrdinalIgnoreCase);
        RuntimePixelShaderCompiler.EnsureCompiled(kernelSuffix, sourcePath);
    }

    /// <summary>
    /// Chooses a beat shader parameter builder by keyword and falls back to the impact-flash
    /// builder. Checks run in order and the first match wins, so specific names must stay above the
    /// broad ones. "VS|SD.Beat.ImpactFlash" is matched by the ImpactFlash test before the generic
    /// "Flash" test, and "VS|SD.Beat.BassBlur" passes every earlier test and lands on "Blur", which
    /// maps to the bass-warp builder.
    /// </summary>
    private static StoryShaderParamSet BuildBeatPackParamSet(
        string effectId,
        SlideRenderInfo proxySlide,
        float progress,
        float intensity,
        float fade,
        float seed,
        float time,
        float fps)
    {
        // Matching is a case-insensitive substring test, so "HipColorTrail" does not trigger this
        // branch because it lacks "Pro". It reaches its own HipTrail branch further down.
        if (ContainsBeatPack(effectId, "ColorTrailPro"))
        {
            return RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder.BuildBeatColorTrailPro(
                proxySlide, progress, intensity, fade, seed, time, fps);
        }

        if (ContainsBeatPack(effectId, "BassWarp"))
        {
            return RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder.BuildBeatBassWarp(
                proxySlide, progress, intensity, fade, seed, time, fps);
        }

        if (ContainsBeatPack(effectId, "LensPush", "CameraSnap"))
        {
            return RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder.BuildBeatLensPush(
                proxySlide, progress, intensity, fade, seed, time, fps);
        }

        if (ContainsBeatPack(effectId, "BeatZoom"))
        {
            return RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder.BuildBeatZoom(
                proxySlide, progress, intensity, fade, seed, time, fps);
        }

        if (ContainsBeatPack(effectId, "DirectionalSmear", "EchoTrail"))
        {
            return RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder.BuildBeatDirectionalSmear(
                proxySlide, progress, intensity, fade, seed, time, fps);
        }

        if (ContainsBeatPack(effectId, "ChromaticSplit", "GlitchTear"))
        {
            return RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder.BuildBeatChromaticSplit(
                proxySlide, progress, intensity, fade, seed, time, fps);
        }

        if (ContainsBeatPack(effectId, "ShadowPop"))
        {
            return RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder.BuildBeatShadowPop(
                proxySlide, progress, intensity, fade, seed, time, fps);
        }

        if (ContainsBeatPack(effectId, "VignetteSlam"))
        {
            return RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder.BuildBeatVignettePulse(
                proxySlide, progress, intensity, fade, seed, time, fps);
        }

        if (ContainsBeatPack(effectId, "NeonTrace"))
        {
            return RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder.BuildBeatNeonTrace(
                proxySlide, progress, intensity, fade, seed, time, fps);
        }

        if (ContainsBeatPack(effectId, "DropSlam", "Drop Slam"))
        {
            return RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder.BuildBeatDropSlam(
                proxySlide, progress, intensity, fade, seed, time, fps);
        }

        // ColorPulse, ImpactFlash, the generic Flash and the Hold/FreezeHit/FrameChop group all
        // share the impact-flash builder, as does the final fallback.
        if (ContainsBeatPack(effectId, "ColorPulse"))
        {
            return RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder.BuildBeatImpactFlash(
                proxySlide, progress, intensity, fade, seed, time, fps);
        }

        if (ContainsBeatPack(effectId, "ImpactFlash", "Impact Flash", "ScenePop"))
        {
            return RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder.BuildBeatImpactFlash(
                proxySlide, progress, intensity, fade, seed, time, fps);
        }

        if (ContainsBeatPack(effectId, "HipColorTrail"))
        {
            return RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder.BuildBeatHipTrail(
                proxySlide, progress, intensity, fade, seed, time, fps);
        }

        if (ContainsBeatPack(effectId, "CoreOrbitGlow"))
        {
            return RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder.BuildBeatCoreOrbit(
                proxySlide, progress, intensity, fade, seed, time, fps);
        }

        if (ContainsBeatPack(effectId, "FootStepSpark"))
        {
            return RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder.BuildBeatStepSpark(
                proxySlide, progress, intensity, fade, seed, time, fps);
        }

        if (ContainsBeatPack(effectId, "ArmSwipeTrail"))
        {
            return RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder.BuildBeatArmSwipe(
                proxySlide, progress, intensity, fade, seed, time, fps);
        }

        if (ContainsBeatPack(effectId, "BodyBounceSlam"))
        {
            return RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder.BuildBeatBodyBounce(
                proxySlide, progress, intensity, fade, seed, time, fps);
        }

        if (ContainsBeatPack(effectId, "CleanPoseGlow"))
        {
            return RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder.BuildBeatPoseGlow(
                proxySlide, progress, intensity, fade, seed, time, fps);
        }

        // The broad keywords from here down ("Flash", "Blur", "Pull", "Hold", "Shake") would also
        // match many of the named packs above, which is why they are tested last.
        if (ContainsBeatPack(effectId, "Flash"))
        {
            return RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder.BuildBeatImpactFlash(
                proxySlide, progress, intensity, fade, seed, time, fps);
        }

        if (ContainsBeatPack(effectId, "Blur", "BassBlur"))
        {
            return RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder.BuildBeatBassWarp(
                proxySlide, progress, intensity, fade, seed, time, fps);
        }

        if (ContainsBeatPack(effectId, "Pull", "Pullback"))
        {
            return RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder.BuildBeatLensPush(
                proxySlide, progress, intensity, fade, seed, time, fps);
        }

        if (ContainsBeatPack(effectId, "Hold", "FreezeHit", "FrameChop"))
        {
            return RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder.BuildBeatImpactFlash(
                proxySlide, progress, intensity, fade, seed, time, fps);
        }

        if (ContainsBeatPack(effectId, "Shake", "CameraSnap"))
        {
            return RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder.BuildBeatLensPush(
                proxySlide, progress, intensity, fade, seed, time, fps);
        }

        return RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder.BuildBeatImpactFlash(
            proxySlide, progress, intensity, fade, seed, time, fps);
    }

    /// <summary>
    /// Returns true if effectId contains any non-blank key, ignoring case. effectId must be
    /// non-null; the only caller in this file checks that before calling.
    /// </summary>
    private static bool ContainsBeatPack(string effectId, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (!string.IsNullOrWhiteSpace(key) &&
                effectId.Contains(key, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds the parameter set for one stack layer. Scene Director ids get their dedicated
    /// builders; every other id reads the 24 slots from values over the spec defaults, and the
    /// probe writer then adjusts the result for that effect.
    /// </summary>
    private static StoryShaderParamSet BuildStackParamSet(
        Dictionary<string, double> values,
        StackExecutableSpec spec,
        float progress,
        float intensity,
        float fade,
        float seed,
        float time,
        float fps)
    {
        if (TryBuildSceneDirectorStackParamSet(values, spec, progress, intensity, fade, seed, time, fps, out var sceneDirectorParams))
        {
            return sceneDirectorParams;
        }

        return VisualProbeParamWriter.EnhanceParamSet(
            spec.EffectId,
            BuildParamSet(values, spec.DefaultParams),
            values);
    }

    /// <summary>
    /// Returns false without building anything when the spec is not a Scene Director effect, or
    /// when it is a "Local" or "Ambient" id with no dedicated builder here. The caller then uses
    /// the generic slot mapping. Every "Beat" id returns true because of the keyword fallback at
    /// the end.
    /// </summary>
    private static bool TryBuildSceneDirectorStackParamSet(
        Dictionary<string, double> values,
        StackExecutableSpec spec,
        float progress,
        float intensity,
        float fade,
        float seed,
        float time,
        float fps,
        out StoryShaderParamSet paramSet)
    {
        paramSet = default;
        if (!IsSceneDirectorStackSpec(spec)) return false;

        // The builders take a slide, so a proxy slide is built from the layer values. Duration is
        // endSec minus startSec with a floor of 0.001: startSec 2.0 and endSec 3.5 give 1.5,
        // missing keys give 1.0 - 0.0 = 1.0, and an end at or before the start gives 0.001, never
        // zero or negative.
        var proxySlide = new SlideRenderInfo
        {
            EffectId = spec.EffectId,
            EffectParams = values,
            DurationSeconds = Math.Max(0.001, Get(values, "endSec", 1.0) - Get(values, "startSec", 0.0))
        };

        // Exact, case-insensitive id matches come first. An id that matches none of them is
        // handled only if it is a beat id.
        if (string.Equals(spec.EffectId, "VS|SD.Local.UnstableLight", StringComparison.OrdinalIgnoreCase))
        {
            paramSet = RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder
                .BuildUnstableLight(proxySlide, progress, intensity, fade, seed, time, fps);
            return true;
        }

        if (string.Equals(spec.EffectId, "VS|SD.Local.PowerSurge", StringComparison.OrdinalIgnoreCase))
        {
            paramSet = RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder
                .BuildPowerSurge(proxySlide, progress, intensity, fade, seed, time, fps);
            return true;
        }

        if (string.Equals(spec.EffectId, "VS|SD.Local.OminousPulse", StringComparison.OrdinalIgnoreCase))
        {
            paramSet = RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder
                .BuildOminousPulse(proxySlide, progress, intensity, fade, seed, time, fps);
            return true;
        }

        if (string.Equals(spec.EffectId, "VS|SD.Local.DustBurst", StringComparison.OrdinalIgnoreCase))
        {
            paramSet = RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder
                .BuildDustBurst(proxySlide, progress, intensity, fade, seed, time, fps);
            return true;
        }

        if (string.Equals(spec.EffectId, "VS|SD.Local.RevealPulse", StringComparison.OrdinalIgnoreCase))
        {
            paramSet = RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder
                .BuildRevealPulse(proxySlide, progress, intensity, fade, seed, time, fps);
            return true;
        }

        if (string.Equals(spec.EffectId, "VS|SD.Local.AttentionSweep", StringComparison.OrdinalIgnoreCase))
        {
            paramSet = RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder
                .BuildAttentionSweep(proxySlide, progress, intensity, fade, seed, time, fps);
            return true;
        }

        if (string.Equals(spec.EffectId, "VS|SD.Ambient.Dust", StringComparison.OrdinalIgnoreCase))
        {
            paramSet = RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder
                .BuildAmbientDust(proxySlide, progress, intensity, fade, seed, time, fps);
            return true;
        }

        if (string.Equals(spec.EffectId, "VS|SD.Ambient.HeatHaze", StringComparison.OrdinalIgnoreCase))
        {
            paramSet = RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder
                .BuildHeatHaze(proxySlide, progress, intensity, fade, seed, time, fps);
            return true;
        }

        if (string.Equals(spec.EffectId, "VS|SD.Ambient.FrostLens", StringComparison.OrdinalIgnoreCase))
        {
            paramSet = RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder
                .BuildFrostLens(proxySlide, progress, intensity, fade, seed, time, fps);
            return true;
        }

        // Two ids, Wind and DirectionalWind, share the directional-wind builder.
        if (string.Equals(spec.EffectId, "VS|SD.Ambient.Wind", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(spec.EffectId, "VS|SD.Ambient.DirectionalWind", StringComparison.OrdinalIgnoreCase))
        {
            paramSet = RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder
                .BuildDirectionalWind(proxySlide, progress, intensity, fade, seed, time, fps);
            return true;
        }

        // These six exact beat ids are mapped directly and skip the keyword search. Punch, Flash
        // and Hold go to impact flash, Shake and Pull to lens push, and Blur to bass warp.
        if (string.Equals(spec.EffectId, "VS|SD.Beat.Punch", StringComparison.OrdinalIgnoreCase))
        {
            paramSet = RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder
                .BuildBeatImpactFlash(proxySlide, progress, intensity, fade, seed, time, fps);
            return true;
        }

        if (string.Equals(spec.EffectId, "VS|SD.Beat.Shake", StringComparison.OrdinalIgnoreCase))
        {
            paramSet = RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder
                .BuildBeatLensPush(proxySlide, progress, intensity, fade, seed, time, fps);
            return true;
        }

        if (string.Equals(spec.EffectId, "VS|SD.Beat.Flash", StringComparison.OrdinalIgnoreCase))
        {
            paramSet = RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder
                .BuildBeatImpactFlash(proxySlide, progress, intensity, fade, seed, time, fps);
            return true;
        }

        if (string.Equals(spec.EffectId, "VS|SD.Beat.Blur", StringComparison.OrdinalIgnoreCase))
        {
            paramSet = RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder
                .BuildBeatBassWarp(proxySlide, progress, intensity, fade, seed, time, fps);
            return true;
        }

        if (string.Equals(spec.EffectId, "VS|SD.Beat.Hold", StringComparison.OrdinalIgnoreCase))
        {
            paramSet = RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder
                .BuildBeatImpactFlash(proxySlide, progress, intensity, fade, seed, time, fps);
            return true;
        }

        if (string.Equals(spec.EffectId, "VS|SD.Beat.Pull", StringComparison.OrdinalIgnoreCase))
        {
            paramSet = RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.SceneDirectorLocalShaderParamBuilder
                .BuildBeatLensPush(proxySlide, progress, intensity, fade, seed, time, fps);
            return true;
        }

        // Any other beat id goes to the keyword search, which always returns a parameter set, so
        // beat ids never fall through to the generic mapping.
        if (!string.IsNullOrWhiteSpace(spec.EffectId) && spec.EffectId.StartsWith("VS|SD.Beat.", StringComparison.OrdinalIgnoreCase))
        {
            paramSet = BuildBeatPackParamSet(spec.EffectId, proxySlide, progress, intensity, fade, seed, time, fps);
            return true;
        }

        return false;
    }

    private static bool IsSceneDirectorStackSpec(StackExecutableSpec spec)
    {
        return spec != null && IsSceneDirectorStackEffectId(spec.EffectId);
    }

    /// <summary>
    /// Case-insensitive prefix test for the three Scene Director id families; null or blank ids are
    /// not Scene Director effects.
    /// </summary>
    private static bool IsSceneDirectorStackEffectId(string effectId)
    {
        return !string.IsNullOrWhiteSpace(effectId) &&
               (effectId.StartsWith("VS|SD.Local.", StringComparison.OrdinalIgnoreCase) ||
                effectId.StartsWith("VS|SD.Ambient.", StringComparison.OrdinalIgnoreCase) ||
                effectId.StartsWith("VS|SD.Beat.", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Per-effect intensity multiplier for Scene Director layers. The six named Local effects get
    /// between 1.08 and 1.28, every Beat id gets 2.18, and Ambient ids or any other id get 1.0.
    /// </summary>
    private static double ResolveSceneDirectorLayerIntensityMultiplier(string effectId)
    {
        if (string.Equals(effectId, "VS|SD.Local.AttentionSweep", StringComparison.OrdinalIgnoreCase))
        {
            return 1.08d;
        }

        if (string.Equals(effectId, "VS|SD.Local.PowerSurge", StringComparison.OrdinalIgnoreCase))
        {
            return 1.08d;
        }

        if (string.Equals(effectId, "VS|SD.Local.DustBurst", StringComparison.OrdinalIgnoreCase))
        {
            return 1.28d;
        }

        if (string.Equals(effectId, "VS|SD.Local.RevealPulse", StringComparison.OrdinalIgnoreCase))
        {
            return 1.16d;
        }

        if (string.Equals(effectId, "VS|SD.Local.OminousPulse", StringComparison.OrdinalIgnoreCase))
        {
            return 1.12d;
        }

        if (string.Equals(effectId, "VS|SD.Local.UnstableLight", StringComparison.OrdinalIgnoreCase))
        {
            return 1.1d;
        }

        if (!string.IsNullOrWhiteSpace(effectId) && effectId.StartsWith("VS|SD.Beat.", StringComparison.OrdinalIgnoreCase))
        {
            return 2.18d;
        }

        return 1.0d;
    }

    /// <summary>
    /// Per-effect visibility weight. Ambient ids are checked by prefix before the Local exact
    /// matches; the two groups cannot overlap, so the order does not change any result. Beat ids
    /// get the largest weight, 2.35, and unknown ids get 1.0.
    /// </summary>
    private static double ResolveSceneDirectorLayerVisibilityWeight(string effectId)
    {
        if (string.Equals(effectId, "VS|SD.Local.AttentionSweep", StringComparison.OrdinalIgnoreCase))
        {
            return 1.22d;
        }

        if (string.Equals(effectId, "VS|SD.Local.PowerSurge", StringComparison.OrdinalIgnoreCase))
        {
            return 1.18d;
        }

        if (!string.IsNullOrWhiteSpace(effectId) && effectId.StartsWith("VS|SD.Ambient.", StringComparison.OrdinalIgnoreCase))
        {
            return 1.04d;
        }

        if (string.Equals(effectId, "VS|SD.Local.DustBurst", StringComparison.OrdinalIgnoreCase))
        {
            return 1.45d;
        }

        if (string.Equals(effectId, "VS|SD.Local.RevealPulse", StringComparison.OrdinalIgnoreCase))
        {
            return 1.35d;
        }

        if (string.Equals(effectId, "VS|SD.Local.OminousPulse", StringComparison.OrdinalIgnoreCase))
        {
            return 1.28d;
        }

        if (string.Equals(effectId, "VS|SD.Local.UnstableLight", StringComparison.OrdinalIgnoreCase))
        {
            return 1.30d;
        }

        if (!string.IsNullOrWhiteSpace(effectId) && effectId.StartsWith("VS|SD.Beat.", StringComparison.OrdinalIgnoreCase))
        {
            return 2.35d;
        }

        return 1.0d;
    }

    /// <summary>
    /// Scene Director specs always use IntegratedComposite, whatever blend mode the spec declares.
    /// Other specs keep their own mode. spec must be non-null here, because the non-Scene-Director
    /// branch reads spec.BlendMode.
    /// </summary>
    private static StoryShaderBlendMode ResolveSceneDirectorStackBlendMode(StackExecutableSpec spec)
    {
        if (IsSceneDirectorStackSpec(spec))
        {
            return StoryShaderBlendMode.IntegratedComposite;
        }

        return spec.BlendMode;
    }

    /// <summary>
    /// Fills slots A to X, each from the first of its listed keys present in values, else from the
    /// matching default. For example, values holding "strength"=0.7 and no "paramA" give A = 0.7;
    /// if "paramA" is also present it wins because it is listed first.
    /// </summary>
    private static StoryShaderParamSet BuildParamSet(
        Dictionary<string, double> values,
        StoryShaderParamSet defaults)
    {
        return new StoryShaderParamSet(
            Read(values, defaults.A, "paramA", "strength", "pulse"),
            Read(values, defaults.B, "paramB", "noiseScale", "zoom"),
            Read(values, defaults.C, "paramC", "speed", "edgeBoost"),
            Read(values, defaults.D, "paramD", "lifeProfile"),
            Read(values, defaults.E, "paramE", "lifeAmount"),
            Read(values, defaults.F, "paramF", "centerX"),
            Read(values, defaults.G, "paramG", "centerY"),
            Read(values, defaults.H, "paramH", "radius"),
            Read(values, defaults.I, "paramI", "secondaryX"),
            Read(values, defaults.J, "paramJ", "secondaryY"),
            Read(values, defaults.K, "paramK", "secondaryRadius"),
            Read(values, defaults.L, "paramL", "particleAmount"),
            Read(values, defaults.M, "paramM", "lightPulseAmount"),
            Read(values, defaults.N, "paramN", "shadowAmount"),
            Read(values, defaults.O, "paramO", "sourceDrift"),
            Read(values, defaults.P, "paramP", "destDrift"),
            Read(values, defaults.Q, "paramQ", "shaderWindowStartNormalized"),
            Read(values, defaults.R, "paramR", "shaderWindowEndNormalized"),
            Read(values, defaults.S, "paramS", "shaderLayerIntensityWeight"),
            Read(values, defaults.T, "paramT", "familyStackExecutionOrder"),
            Read(values, defaults.U, "paramU", "familyStackLayerRole"),
            Read(values, defaults.V, "paramV", "shaderBlendMode"),
            Read(values, defaults.W, "paramW", "shaderContractVersion"),
            Read(values, defaults.X, "paramX", "shaderLayerFlags"));
    }

    /// <summary>
    /// Returns the first non-blank key found in values, narrowed from double to float, or the
    /// fallback if values is null or no key is present.
    /// </summary>
    private static float Read(
        Dictionary<string, double> values,
        float fallback,
        params string[] keys)
    {
        if (values == null)
        {
            return fallback;
        }

        foreach (var key in keys)
        {
            if (!string.IsNullOrWhiteSpace(key) &&
                values.TryGetValue(key, out var value))
            {
                return (float)value;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Packs the layer's contract fields. A value in layerParams overrides the layer or spec value;
    /// otherwise the layer or spec value is the default passed to Get.
    /// </summary>
    private static StoryShaderContractEnvelope BuildContractEnvelope(
        Dictionary<string, double> layerParams,
        VideoStoryEffectStackLayerPayload layer,
        StackExecutableSpec spec)
    {
        return new StoryShaderContractEnvelope(
            (int)Math.Round(Get(layerParams, "shaderContractVersion", spec.ContractVersion)),
            ResolveBlendMode(layerParams, spec),
            (int)layer.Role,
            layer.ExecutionOrder,
            (float)Clamp01Video(Get(layerParams, "shaderWindowStartNormalized", layer.StartOffsetNormalized)),
            (float)Clamp01Video(Get(layerParams, "shaderWindowEndNormalized", layer.EndOffsetNormalized)),
            (float)Math.Clamp(Get(layerParams, "shaderLayerIntensityWeight", layer.IntensityWeight), 0.0, 4.0),
            (float)Get(layerParams, "shaderLayerFlags", layer.LayerFlags));
    }

    /// <summary>
    /// Reads a blend-mode override from layerParams, using the spec's mode as the default. A
    /// rounded value from 0 to 6 is cast to the enum; anything else, such as 7 or -1, falls back to
    /// the spec's mode. For example, 2.6 rounds to 3 and is used.
    /// </summary>
    private static StoryShaderBlendMode ResolveBlendMode(
        Dictionary<string, double> layerParams,
        StackExecutableSpec spec)
    {
        var value = (int)Math.Round(Get(layerParams, "shaderBlendMode", (int)spec.BlendMode));
        return value is >= 0 and <= 6
            ? (StoryShaderBlendMode)value
            : spec.BlendMode;
    }

    /// <summary>
    /// Creates the runtime shader data context for a stack plan, stamps its resolved diagnostics
    /// into the plan's layer parameters, then logs it. A null plan or spec yields the effect id
    /// "Unknown".
    /// </summary>
    private static RalmeDor.App.Features.VisualEffects.SharedShaderDataContext BuildSharedShaderDataContextForPlan(
        StackLayerRuntimePlan plan,
        byte[] sourceRgba,
        int width,
        int height,
        string probeSource,
        RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.HeroFxProSupportMapTextureSet textureSet,
        bool finalQuality)
    {
        // The context is created with runtimeImageReady false and no source path; the probe source
        // is passed on as the mask publication requester.
        var context = RalmeDor.App.Features.VisualEffects.SharedShaderDataContextFactory.CreateRuntime(
            plan?.Spec?.EffectId ?? "Unknown",
            "GpuVideoStory.StackMaterialBinding",
            sourceRgba,
            width,
            height,
            textureSet,
            finalQuality,
            runtimeImageReady: false,
            sourcePath: null,
            maskPublicationRequesterSource: probeSource);

        // Stamp receives plan?.LayerParams, which is null when plan is null.
        RalmeDor.App.Features.VisualEffects.SharedShaderDataContextDiagnostics.Stamp(plan?.LayerParams, context);
        RalmeDor.App.Features.VisualEffects.SharedShaderDataContextDiagnostics.LogResolved(context);
        return context;
    }

    /// <summary>
    /// Slide version of the plan builder. It tags the binding as slide material, resolves a source
    /// path from the slide and stamps diagnostics into the slide's effect parameters.
    /// </summary>
    private static RalmeDor.App.Features.VisualEffects.SharedShaderDataContext BuildSharedShaderDataContextForSlide(
        SlideRenderInfo slide,
        string effectId,
        byte[] sourceRgba,
        int width,
        int height,
        string probeSource,
        RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.HeroFxProSupportMapTextureSet textureSet,
        bool finalQuality)
    {
        var context = RalmeDor.App.Features.VisualEffects.SharedShaderDataContextFactory.CreateRuntime(
            effectId,
            "GpuVideoStory.SlideMaterialBinding",
            sourceRgba,
            width,
            height,
            textureSet,
            finalQuality,
            runtimeImageReady: false,
            sourcePath: TryResolveSourcePath(slide),
            maskPublicationRequesterSource: probeSource);

        if (slide != null)
        {
            // A missing parameter dictionary is created, with case-insensitive keys, before
            // stamping, so the diagnostics always have a place to go. A null slide skips stamping
            // but is still logged.
            slide.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            RalmeDor.App.Features.VisualEffects.SharedShaderDataContextDiagnostics.Stamp(slide.EffectParams, context);
        }
        // Logging runs whether or not a slide was given, so every resolved context is reported
        // once.
        RalmeDor.App.Features.VisualEffects.SharedShaderDataContextDiagnostics.LogResolved(context);
        return context;
    }
}
