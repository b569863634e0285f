/*
 * Turns beat-pack names into default tuning values and builds beat specs that composite in place.
 * It also decides whether a slide gets a 2.5D image-motion depth profile and copies the profile's
 * values into the parameter dictionaries of matching stack layers. It picks and compiles the
 * base-motion kernel, runs a single GPU effect over a slide's frames, and builds each stack
 * layer's parameter dictionary. RunSingleAsyncV2 first hands off to the layer-stack runner when a
 * stack payload exists. Failing that, it passes frames through for an empty window, tries the
 * static-image chain, and otherwise renders frame by frame. ComposeLayerEffectParams writes keys
 * in a fixed order, so later steps read values written by earlier ones.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.App.Effects.Gpu.VideoStory.Transitions;
using RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;
using Serilog;
using RalmeDor.Core.RenderEngineV2.Media;
using RalmeDor.App.RenderEngineV2.VideoStory;


namespace RalmeDor.App.Effects.Gpu.VideoStory
{
    public static partial class GpuVideoStoryEffectRunner
    {
        /// <summary>
        /// Matches the name with an exact, case-sensitive string switch, so different casing,
        /// unknown names and null all fall to the default case. Each case only passes its ten
        /// literal values to the constructor in order, with no further computation.
        /// </summary>
        private static BeatPackSpecDefaults ResolveBeatPackDefaults(string name)
        {
            switch (name)
            {
                case "Drop Slam":
                    return new BeatPackSpecDefaults(2.70f, 2.88f, 1.05f, 1.30f, 0.52f, 0.36f, 0.54f, 0.62f, 0.48f, 0.54f);
                case "Camera Snap":
                    return new BeatPackSpecDefaults(2.20f, 2.18f, 0.88f, 0.86f, 0.36f, 0.20f, 0.22f, 0.48f, 0.26f, 0.88f);
                case "Beat Zoom":
                    return new BeatPackSpecDefaults(2.36f, 2.18f, 1.00f, 0.92f, 0.46f, 0.30f, 0.22f, 0.48f, 0.30f, 0.30f);
                case "Bass Warp":
                    return new BeatPackSpecDefaults(2.58f, 2.42f, 1.00f, 1.26f, 0.52f, 0.28f, 0.34f, 0.58f, 0.42f, 0.34f);
                case "Echo Trail":
                    return new BeatPackSpecDefaults(2.14f, 1.96f, 0.94f, 0.72f, 0.62f, 0.12f, 0.24f, 0.42f, 0.20f, 0.24f);
                case "Neon Trace":
                    return new BeatPackSpecDefaults(2.28f, 2.04f, 0.82f, 0.88f, 0.52f, 0.12f, 0.70f, 0.64f, 0.16f, 0.24f);
                case "Chromatic Split":
                    return new BeatPackSpecDefaults(2.40f, 2.14f, 0.88f, 0.92f, 0.34f, 0.18f, 0.40f, 0.58f, 0.24f, 0.72f);
                case "Glitch Tear":
                    return new BeatPackSpecDefaults(1.82f, 1.78f, 0.76f, 0.62f, 0.30f, 0.14f, 0.24f, 0.36f, 0.14f, 0.54f);
                case "Frame Chop":
                    return new BeatPackSpecDefaults(1.48f, 1.26f, 0.62f, 0.36f, 0.30f, 0.04f, 0.10f, 0.36f, 0.12f, 0.08f);
                case "Color Pulse":
                    return new BeatPackSpecDefaults(1.62f, 1.44f, 0.82f, 0.42f, 0.42f, 0.08f, 0.44f, 0.26f, 0.12f, 0.12f);
                case "Vignette Slam":
                    return new BeatPackSpecDefaults(2.18f, 1.96f, 0.96f, 1.06f, 0.50f, 0.14f, 0.22f, 0.68f, 0.82f, 0.16f);
                case "Lens Push":
                    return new BeatPackSpecDefaults(2.38f, 2.28f, 1.00f, 1.12f, 0.44f, 0.32f, 0.22f, 0.52f, 0.32f, 0.24f);
                case "Directional Smear":
                    return new BeatPackSpecDefaults(2.12f, 1.94f, 0.94f, 0.78f, 0.46f, 0.12f, 0.18f, 0.42f, 0.18f, 0.32f);
                case "Shadow Pop":
                    return new BeatPackSpecDefaults(2.08f, 1.88f, 0.94f, 0.96f, 0.44f, 0.10f, 0.18f, 0.72f, 0.78f, 0.16f);
                case "Scene Pop":
                    return new BeatPackSpecDefaults(2.16f, 1.96f, 1.00f, 0.82f, 0.34f, 0.18f, 0.26f, 0.58f, 0.18f, 0.22f);
                case "Impact Flash":
                    return new BeatPackSpecDefaults(1.74f, 1.68f, 0.82f, 0.88f, 0.42f, 0.12f, 0.78f, 0.32f, 0.18f, 0.18f);
                case "Bass Blur":
                    return new BeatPackSpecDefaults(1.78f, 1.62f, 0.86f, 0.82f, 0.52f, 0.14f, 0.20f, 0.24f, 0.25f, 1.00f);
                case "Freeze Hit":
                    return new BeatPackSpecDefaults(1.50f, 1.28f, 0.70f, 0.58f, 0.48f, 0.08f, 0.12f, 0.42f, 0.18f, 0.08f);
                case "Pullback":
                    return new BeatPackSpecDefaults(1.72f, 1.48f, 0.88f, 0.82f, 0.66f, 0.22f, 0.12f, 0.30f, 0.34f, 0.52f);
                case "Color Trail Pro":
                    return new BeatPackSpecDefaults(2.62f, 2.38f, 0.96f, 1.02f, 0.78f, 0.10f, 0.92f, 0.58f, 0.12f, 0.24f);
                case "Hip Color Trail":
                    return new BeatPackSpecDefaults(2.04f, 1.92f, 0.78f, 0.86f, 0.52f, 0.10f, 0.66f, 0.48f, 0.14f, 0.20f);
                case "Core Orbit Glow":
                    return new BeatPackSpecDefaults(2.02f, 1.86f, 0.82f, 0.82f, 0.62f, 0.12f, 0.56f, 0.48f, 0.18f, 0.14f);
                case "Foot Step Spark":
                    return new BeatPackSpecDefaults(1.92f, 1.66f, 0.70f, 0.96f, 0.34f, 0.12f, 0.62f, 0.42f, 0.10f, 0.34f);
                case "Arm Swipe Trail":
                    return new BeatPackSpecDefaults(2.00f, 1.88f, 0.74f, 0.86f, 0.52f, 0.10f, 0.46f, 0.40f, 0.12f, 0.22f);
                case "Body Bounce Slam":
                    return new BeatPackSpecDefaults(1.88f, 1.80f, 0.78f, 0.96f, 0.36f, 0.12f, 0.36f, 0.44f, 0.20f, 0.54f);
                case "Clean Pose Glow":
                    return new BeatPackSpecDefaults(1.30f, 1.18f, 0.72f, 0.42f, 0.40f, 0.04f, 0.38f, 0.40f, 0.18f, 0.06f);
                default:
                    return new BeatPackSpecDefaults(2.10f, 2.35f, 0.92f, 1.08f, 0.56f, 0.18f, 0.36f, 0.45f, 0.32f, 0.42f);
            }
        }



        /// <summary>
        /// Always returns true, so the result carries no failure information; the spec comes back
        /// through the out parameter. mode01 is placed in two slots of the parameter set, the fifth
        /// and twelfth. The sixth to tenth slots are fixed at 0.5, 0.5, 1, 0 and 0. Every beat spec
        /// built here uses IntegratedComposite blending.
        /// </summary>
        private static bool CreateBeatSpec(
            string effectId,
            string kernelSuffix,
            float defaultIntensity,
            float mode01,
            float strength,
            float spread,
            float slam,
            float duration,
            float recoil,
            float flash,
            float contrast,
            float vignette,
            float shake,
            out StackExecutableSpec spec)
        {
            spec = CreateSceneDirectorExecutableSpec(
                effectId,
                kernelSuffix,
                defaultIntensity,
                new StoryShaderParamSet(
                    strength,
                    spread,
                    slam,
                    duration,
                    mode01,
                    0.5f,
                    0.5f,
                    1f,
                    0f,
                    0f,
                    recoil,
                    mode01,
                    flash,
                    contrast,
                    vignette,
                    shake),
                StoryShaderBlendMode.IntegratedComposite);
            return true;
        }

        /// <summary>
        /// Returns null in three cases: the slide is not opted into image motion depth, there are
        /// no source pixels, or the estimator marks its result as not usable. Callers therefore
        /// only have to check for null. width and height are passed to the estimator without being
        /// checked here.
        /// </summary>
        private static GpuImageMotionDepthProfile TryEstimateImageMotionDepthProfile(
            SlideRenderInfo slide,
            byte[] sourceRgba,
            int width,
            int height,
            string source)
        {
            if (!ShouldUseImageMotionDepth(slide) || sourceRgba == null)
                return null;

            var profile = GpuImageMotionDepthProfileEstimator.Estimate(
                sourceRgba,
                width,
                height,
                source);
            return profile.IsUsable ? profile : null;
        }

        /// <summary>
        /// The checks run in a fixed order, so the earlier ones take priority. Video-source mode
        /// and the explicit disable flag both turn the feature off, even when the explicit 2.5D
        /// flag is set. For example, videoSourceMode 1 with gpuImageMotion2_5D 1 returns false. A
        /// flag counts as set when its value is above 0.5, and a missing key falls back to 0, which
        /// reads as unset.
        /// </summary>
        private static bool ShouldUseImageMotionDepth(SlideRenderInfo slide)
        {
            if (slide?.EffectParams == null)
                return false;

            if (Get(slide.EffectParams, "videoSourceMode", 0.0) > 0.5)
                return false;

            if (Get(slide.EffectParams, "gpuImageMotionDisabled", 0.0) > 0.5)
                return false;

            if (Get(slide.EffectParams, "gpuImageMotion2_5D", 0.0) > 0.5)
                return true;

            // With no explicit flag, the feature turns on for slides whose base-motion mode rounds
            // to 4, or whose effect id passes the motion-stack owner test.
            return IsDeepMotionSlide(slide) ||
                   IsMotionStackOwner(slide.EffectId, slide.EffectId);
        }

        /// <summary>
        /// Changes each matching plan's LayerParams in place; the plans are not copied. Null plans
        /// and plans without parameters or a spec are skipped, so the list can contain gaps.
        /// </summary>
        private static void ApplyImageMotionDepthProfileToPlans(
            List<StackLayerRuntimePlan> plans,
            GpuImageMotionDepthProfile profile,
            string source)
        {
            // This does nothing unless the profile is usable, so callers can pass the
            // possibly-null result of TryEstimateImageMotionDepthProfile directly.
            if (plans == null ||
                plans.Count == 0 ||
                profile == null ||
                !profile.IsUsable)
            {
                return;
            }

            // applied counts only the layers that were actually written, and that count is what
            // the counter and the log report.
            int applied = 0;
            foreach (var plan in plans)
            {
                // Only layers whose effect id passes ShouldFeedImageMotionDepth are
                // overwritten. Their centerX/centerY/radius are replaced by the detected subject.
                if (plan?.LayerParams == null ||
                    plan.Spec == null ||
                    !ShouldFeedImageMotionDepth(plan.Spec.EffectId))
                {
                    continue;
                }

                ApplyImageMotionDepthProfileValues(plan.LayerParams, profile);
                applied++;
            }

            // When no layer matched, nothing is counted or logged.
            if (applied <= 0)
                return;

            GpuResourceRuntimeCounters.ImageMotionDepthParamsApplied(applied);
            // The log throttle key includes the source, so each source is throttled separately
            // over a 10-second window, and a null source shares its key with an empty one. When
            // earlier messages were suppressed, a Debug summary with their count is written before
            // the Information line.
            if (RalmeDor.Core.Infrastructure.LogThrottle.ShouldLog(
                "GPU_IMAGE_MOTION_PARAMS|" + (source ?? ""),
                TimeSpan.FromSeconds(10),
                out var suppressed))
            {
                if (suppressed > 0)
                    Log.Debug("[GPU_LOG_THROTTLE_SUMMARY] Key={Key} Suppressed={Suppressed} WindowSec={WindowSec}", "GPU_IMAGE_MOTION_PARAMS|" + (source ?? ""), suppressed, 10);
                Log.Information(
                    "[SD_BASE_MOTION_PROCESS] Source={Source} Applied={Applied} Mode=CleanCameraV1 Confidence={Confidence:F3} GhostRisk={GhostRisk:F3} AutoTame={AutoTame} Subject=({X:F3},{Y:F3}) Radius={Radius:F3} LayerConfidence={LayerConfidence:F3} Separation={Separation:F3} EdgeDensity={EdgeDensity:F3} RawParallax={RawParallax:F3} Parallax=({PX:F3},{PY:F3}) Budgets=Parallax:{ParallaxBudget:F3},Layer:{LayerBudget:F3},Camera:{CameraBudget:F3},Blur:{BlurBudget:F3},EdgeGuard:{EdgeGuard:F3} FG={FG:F3} BG={BG:F3}",
                    source ?? "<none>",
                    applied,
                    profile.Confidence,
                    profile.GhostRisk,
                    profile.AutoTameReason,
                    profile.SubjectX,
                    profile.SubjectY,
                    profile.SubjectRadius,
                    profile.LayerConfidence,
                    profile.LayerSeparation,
                    profile.EdgeDensity,
                    profile.RawParallaxMagnitude,
                    profile.ParallaxX,
                    profile.ParallaxY,
                    profile.RecommendedParallaxScale,
                    profile.RecommendedLayerBlendScale,
                    profile.RecommendedCameraPushScale,
                    profile.RecommendedMotionBlurScale,
                    profile.EdgeGuardStrength,
                    profile.ForegroundDepth,
                    profile.BackgroundDepth);
            }
        }

        /// <summary>
        /// The two prefix tests and the two substring tests ignore case, so "vs|motion.drift"
        /// matches the first prefix. Two Scene Director local effects are matched by exact id, also
        /// ignoring case. A null or whitespace id never matches.
        /// </summary>
        private static bool ShouldFeedImageMotionDepth(string effectId)
        {
            if (string.IsNullOrWhiteSpace(effectId))
                return false;

            return effectId.StartsWith("VS|Motion.", StringComparison.OrdinalIgnoreCase) ||
                   effectId.StartsWith("VS|SD.Ambient.", StringComparison.OrdinalIgnoreCase) ||
                   effectId.Contains("BaseMotion", StringComparison.OrdinalIgnoreCase) ||
                   effectId.Contains("DeepMotion", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(effectId, "VS|SD.Local.RevealPulse", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(effectId, "VS|SD.Local.AttentionSweep", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Overwrites keys in values without checking profile or values for null. The subject and
        /// secondary circles are copied directly. The derived values are written twice: once into
        /// the generic slots paramQ to paramX and once under named gpuImageMotion keys. Parallax is
        /// scaled by its budget and is not clamped.
        /// </summary>
        private static void ApplyImageMotionDepthProfileValues(
            Dictionary<string, double> values,
            GpuImageMotionDepthProfile profile)
        {
            values["centerX"] = profile.SubjectX;
            values["centerY"] = profile.SubjectY;
            values["radius"] = profile.SubjectRadius;
            values["secondaryX"] = profile.SecondaryX;
            values["secondaryY"] = profile.SecondaryY;
            values["secondaryRadius"] = profile.SecondaryRadius;
            double parallaxX = profile.ParallaxX * profile.RecommendedParallaxScale;
            double parallaxY = profile.ParallaxY * profile.RecommendedParallaxScale;
            // Layer blend is separation times its budget, clamped to 0.22 to 0.82. For example,
            // separation 0.5 times budget 0.4 gives 0.2, which is raised to 0.22.
            double layerBlend = Math.Clamp(profile.LayerSeparation * profile.RecommendedLayerBlendScale, 0.22, 0.82);
            // A higher ghost risk raises the subject lock. For example, lock 0.6 with risk 0.5
            // gives 0.6 + 0.09 = 0.69, which lies inside the 0.46 to 0.90 range.
            double subjectLock = Math.Clamp(
                profile.SubjectLock + (profile.GhostRisk * 0.18),
                0.46,
                0.90);
            // A higher ghost risk shrinks the foreground depth. For example, depth 0.7 with risk
            // 0.5 gives 0.7 × (0.88 − 0.09) = 0.553, which lies inside 0.24 to 0.78.
            double foregroundDepth = Math.Clamp(
                profile.ForegroundDepth * (0.88 - (profile.GhostRisk * 0.18)),
                0.24,
                0.78);
            // The background depth shrinks in the same way but with a steeper risk factor. For
            // example, depth 0.8 with risk 0.5 gives 0.8 × (0.86 − 0.11) = 0.6, which lies inside
            // 0.30 to 0.82.
            double backgroundDepth = Math.Clamp(
                profile.BackgroundDepth * (0.86 - (profile.GhostRisk * 0.22)),
                0.30,
                0.82);
            values["paramQ"] = profile.Confidence;
            values["paramR"] = subjectLock;
            values["paramS"] = layerBlend;
            values["paramT"] = parallaxX;
            values["paramU"] = parallaxY;
            values["paramV"] = foregroundDepth;
            values["paramW"] = backgroundDepth;
            // The atmosphere value is scaled by the motion-blur budget, the same product written
            // under gpuImageMotionAtmosphereDepth below.
            values["paramX"] = profile.AtmosphereDepth * profile.RecommendedMotionBlurScale;
            values["gpuImageMotionDepthConfidence"] = profile.Confidence;
            values["gpuImageMotionSubjectLock"] = subjectLock;
            values["gpuImageMotionLayerSeparation"] = layerBlend;
            values["gpuImageMotionParallaxX"] = parallaxX;
            values["gpuImageMotionParallaxY"] = parallaxY;
            values["gpuImageMotionForegroundDepth"] = foregroundDepth;
            values["gpuImageMotionBackgroundDepth"] = backgroundDepth;
            values["gpuImageMotionAtmosphereDepth"] = profile.AtmosphereDepth * profile.RecommendedMotionBlurScale;

            values["gpuImageMotionGhostRisk"] = profile.GhostRisk;
            values["gpuImageMotionRawParallaxMagnitude"] = profile.RawParallaxMagnitude;
            values["gpuImageMotionParallaxBudget"] = profile.RecommendedParallaxScale;
            values["gpuImageMotionLayerBlendBudget"] = profile.RecommendedLayerBlendScale;
            values["gpuImageMotionCameraPushBudget"] = profile.RecommendedCameraPushScale;
            values["gpuImageMotionMotionBlurBudget"] = profile.RecommendedMotionBlurScale;
            values["gpuImageMotionEdgeGuardStrength"] = profile.EdgeGuardStrength;
            // This flag comes only from the 0.48 ghost-risk threshold; it does not read the
            // profile's AutoTameReason.
            values["gpuImageMotionAutoTameApplied"] = profile.GhostRisk >= 0.48f ? 1.0 : 0.0;
            values["gpuImageMotionHorizonBias"] = profile.HorizonBias;
            values["gpuImageMotionEdgeDensity"] = profile.EdgeDensity;
            values["gpuImageMotionCenterConfidence"] = profile.CenterConfidence;
            values["gpuImageMotionForegroundWeight"] = profile.ForegroundWeight;
            values["gpuImageMotionBackgroundWeight"] = profile.BackgroundWeight;
            values["gpuImageMotionParallaxDirectionConfidence"] = profile.ParallaxDirectionConfidence;
            values["gpuImageMotionHeroLockStrength"] = profile.HeroLockStrength;
            values["gpuImageMotionLayerConfidence"] = profile.LayerConfidence;
            values["gpuImageMotionLayerMode"] = 4.0;
        }

        /// <summary>
        /// Rounds with Math.Round's default to-even rule, so any value from 3.5 to 4.5 counts as
        /// mode 4. For example, 3.5 and 4.5 both round to 4, while 4.6 rounds to 5 and does not
        /// count.
        /// </summary>
        private static bool IsDeepMotionSlide(SlideRenderInfo slide)
        {
            if (slide?.EffectParams == null)
                return false;

            return (int)Math.Round(Get(slide.EffectParams, "sceneDirectorBaseMotionMode", 0.0)) == 4;
        }

        /// <summary>
        /// Compiles the chosen kernel before returning its suffix. A caller that uses the returned
        /// suffix straight away therefore never skips the compile step.
        /// </summary>
        private static string ResolveBaseMotionKernelSuffix(SlideRenderInfo slide)
        {
            var kernelSuffix = IsDeepMotionSlide(slide) ? DeepMotionKernelSuffix : BaseMotionKernelSuffix;
            TryEnsureBaseMotionRuntimeCompiledKernel(kernelSuffix);
            return kernelSuffix;
        }

        /// <summary>
        /// Only three suffixes have a shader source file; any other suffix, or a blank one, returns
        /// without compiling anything. The third, literal suffix is never returned by
        /// ResolveBaseMotionKernelSuffix.
        /// </summary>
        private static void TryEnsureBaseMotionRuntimeCompiledKernel(string kernelSuffix)
        {
            if (string.IsNullOrWhiteSpace(kernelSuffix))
                return;

            var shaderSourcePath = kernelSuffix switch
            {
                BaseMotionKernelSuffix => "VS.BaseMotion.hlsl",
                DeepMotionKernelSuffix => "VS.BaseMotion.DeepMotion.hlsl",
                "VS.DeepMotionFlow.ps" => "VS.DeepMotionFlow.hlsl",
                _ => null,
            };
            if (!string.IsNullOrWhiteSpace(shaderSourcePath))
                RuntimePixelShaderCompiler.EnsureCompiled(kernelSuffix, shaderSourcePath!);
        }

        /// <summary>
        /// paramProvider receives, in order, progress t, intensity, fade gate, seed, local seconds
        /// and fps, and returns that frame's shader parameters. Frames outside the effect window
        /// come back as the same container objects that were passed in. The result always has as
        /// many entries as there are source frames.
        /// </summary>
        public static async Task<IReadOnlyList<FrameContainer>> RunSingleAsyncV2(GpuPixelKernelExecutor gpu, string kernelSuffix, SlideRenderInfo slide, RenderJob job, CancellationToken ct, float defaultIntensity, Func<float, float, float, float, float, float, StoryShaderParamSet> paramProvider)
        {
            // Only video and image sources are accepted; any other source type throws before any
            // kernel work starts.
            if (slide.PrimarySource is not VideoMediaSource && slide.PrimarySource is not ImageMediaSource) throw new InvalidOperationException("[VS_GPU_ERROR] Expected VideoMediaSource or ImageMediaSource.");

            // The beat kernel is compiled before the stack check, so this happens on the stack
            // path as well.
            TryEnsureSceneDirectorBeatRuntimeCompiledKernel(kernelSuffix);

            // When the slide carries a stack payload, the whole render is handed to
            // RunLayerStackAsync. The timing and intensity logic below is not used on that path.
            if (TryGetEffectStackPayload(slide, out var payload))
            {
                return await RunLayerStackAsync(gpu, slide, job, ct, payload).ConfigureAwait(false);
            }

            var p = slide.EffectParams;

            // A frame rate of zero or less falls back to 30 fps for the time calculations below.
            double fps = job.OutputSettings.FrameRate; if (fps <= 0) fps = 30.0;
            double startSec = Get(p, "startSec", 0.0);
            // Without an endSec key, the window ends at the slide's duration, with a floor of 0.01
            // s.
            double endSec = Get(p, "endSec", Math.Max(0.01, slide.DurationSeconds));
            double fadeOutSec = Get(p, "fadeOutSec", 0.8);

            // A window of 1 ms or less passes the frames through unchanged. This also keeps the
            // divisor in the progress calculation away from zero.
            if (endSec <= startSec + 0.001) return await PassThroughAsync(slide, job, ct).ConfigureAwait(false);

            // The static-image single-surface chain gets the first chance to render. Its frames
            // are used only when it reports success and returns a non-null list; otherwise
            // processing continues to the frame loop.
            if (TryRunImageStaticSourceSingleSurfaceChain(
                gpu,
                kernelSuffix,
                slide,
                job,
                ct,
                defaultIntensity,
                startSec,
                endSec,
                fadeOutSec,
                paramProvider,
                out var staticImageSurfaceFrames) &&
                staticImageSurfaceFrames != null)
            {
                return staticImageSurfaceFrames;
            }

            // Uses the raw output frame rate, rounded and at least 1. For example, 30 fps over 2.5
            // s gives 75 frames.
            int expectedFrameCount = (int)Math.Round(job.OutputSettings.FrameRate * slide.DurationSeconds);
            if (expectedFrameCount < 1)
                expectedFrameCount = 1;
            var frames = await GetFramesOrSynthesizeImageAsync(gpu, slide, job, expectedFrameCount, ct).ConfigureAwait(false);
            int w = job.OutputSettings.Width;
            int h = job.OutputSettings.Height;
            // Four bytes per RGBA pixel; for example, 1920 × 1080 needs 8,294,400 bytes. The
            // checked multiply throws OverflowException instead of wrapping around for very large
            // sizes.
            int expected = checked(w * h * 4);
            // 1337 is passed to ResolveSeed as the fallback seed.
            float seed = ResolveSeed(p, 1337);
            var result = new List<FrameContainer>(frames.Count);
            for (int i = 0; i < frames.Count; i++)
            {
                // Cancellation is checked once per frame, so an abort takes effect between GPU
                // passes.
                ct.ThrowIfCancellationRequested();
                var frame = frames[i].Frame; byte[] rgba = frame.Data;
                // A single frame of the wrong size aborts the whole run; nothing is resized.
                if (rgba == null || rgba.Length != expected) throw new InvalidOperationException("[VS_GPU_ERROR] Bad frame size.");
                // Time comes from the frame index rather than the frame's timestamp. For example,
                // frame 45 at 30 fps is 1.5 s.
                double localSec = i / fps;
                if (localSec < startSec || localSec > endSec) { result.Add(frames[i]); continue; }
                // t is the normalized progress through the window, clamped to 0 to 1. For example,
                // with a window from 1 s to 3 s, the frame at 2 s gets t = 0.5.
                float t = (float)((localSec - startSec) / (endSec - startSec)); if (t < 0) t = 0; if (t > 1) t = 1;
                // The gate falls linearly to 0 over the final fadeOutSec seconds. For example,
                // with the window ending at 3 s and fadeOutSec 0.8, the frame at 2.6 s gets (3 −
                // 2.6) / 0.8 = 0.5. When fadeOutSec is 0.001 or less, the gate stays at 1.
                float gate = 1f; if (fadeOutSec > 0.001 && localSec > endSec - fadeOutSec) { gate = (float)((endSec - localSec) / fadeOutSec); if (gate < 0) gate = 0; if (gate > 1) gate = 1; }
                // These hooks run every frame on that frame's input pixels, labelled DynamicFrame,
                // before the shader parameters for the frame are built.
                EnsureSingleEffectVisualProbe(slide, rgba, w, h, "DynamicFrame");
                StampSharedShaderDataContextForMotion(slide, slide.EffectId ?? kernelSuffix, rgba, w, h, "DynamicFrame");
                ApplyAmbientVideoContinuityPolicy(slide, localSec, "DynamicFrame");
                // Intensity is read from the slide parameters on every frame, falling back to the
                // caller's default.
                float intensity = (float)Get(p, "intensity", defaultIntensity);
                // The parameters pass through three steps in order: the caller's provider, then
                // the visual-probe enhancement, then the motion quality bridge. The result is
                // packed into the constant buffer together with the frame's timing values.
                StoryShaderParamSet shaderParamSet = VisualProbeParamWriter.EnhanceParamSet(
                    slide.EffectId,
                    paramProvider(t, intensity, gate, seed, (float)localSec, (float)fps),
                    p);
                shaderParamSet = MotionShaderQualityBridge.Apply(slide.EffectId, shaderParamSet, p);
                var cb = GpuStoryCbV2.Build(w, h, t, intensity, gate, seed, (float)localSec, shaderParamSet);
                MaterialBindingSet? singleMaterialBinding = TryBuildAmbientProMaterialBindings(
                    slide,
                    rgba,
                    w,
                    h,
                    kernelSuffix,
                    "DynamicFrame");
                // With no material binding, the plain kernel runs; otherwise the same kernel and
                // constant buffer run as a material surface pass that carries the binding.
                var outBytes = singleMaterialBinding == null
                    ? gpu.Run(rgba, w, h, kernelSuffix, cb)
                    : gpu.RunMaterialPass(
                        rgba,
                        w,
                        h,
                        new GpuMaterialSurfacePass(
                            kernelSuffix,
                            cb,
                            slide.EffectId ?? kernelSuffix,
                            singleMaterialBinding));
                // The output frame keeps the input frame's timestamp and is tagged as rgba. Its
                // container records index i out of the total source frame count.
                var raw = new RawFrame(outBytes, w, h, "rgba", frame.Timestamp);
                result.Add(new FrameContainer(i, frames.Count, raw));
            }
            return result;
        }

        /// <summary>
        /// Builds a new, case-insensitive dictionary, so the slide's dictionary is never changed.
        /// Layer keys override slide keys whatever their case. Intensity is the slide or spec
        /// intensity times the clamped layer weight. For example, 0.8 × 0.5 = 0.4, which Scene
        /// Director layers then multiply by their own factor.
        /// </summary>
        private static Dictionary<string, double> ComposeLayerEffectParams(
            Dictionary<string, double>? slideParams,
            VideoStoryEffectStackLayerPayload layer,
            StackExecutableSpec spec)
        {
            // When copying with the case-insensitive comparer, the Dictionary constructor throws
            // ArgumentException if the slide has two keys that differ only in case.
            var composed = slideParams == null
                ? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, double>(slideParams, StringComparer.OrdinalIgnoreCase);

            // The slide's timing keys are removed so that a layer never inherits the slide's time
            // window. A layer can still set these keys itself in the next step.
            composed.Remove("startSec");
            composed.Remove("endSec");
            composed.Remove("fadeOutSec");

            if (layer.EffectParams != null)
            {
                foreach (var kv in layer.EffectParams)
                    composed[kv.Key] = kv.Value;
            }

            var sceneDirectorStackLayer = IsSceneDirectorStackSpec(spec);
            // A weight of zero or less counts as 1, and the result is clamped to 0 to 4. For
            // example, a weight of 6 becomes 4.
            var layerIntensityWeight = Math.Clamp(layer.IntensityWeight <= 0 ? 1.0 : layer.IntensityWeight, 0.0, 4.0);
            var parentIntensity = Get(composed, "intensity", spec.DefaultIntensity);
            parentIntensity *= layerIntensityWeight;
            if (sceneDirectorStackLayer)
                parentIntensity *= ResolveSceneDirectorLayerIntensityMultiplier(spec.EffectId);

            composed["intensity"] = parentIntensity;
            composed["familyStackExecutionOrder"] = layer.ExecutionOrder;
            composed["familyStackLayerRole"] = (int)layer.Role;
            // The layer's contract version is used when it is positive; otherwise the spec's
            // version is used.
            composed["shaderContractVersion"] = layer.ContractVersion > 0 ? layer.ContractVersion : spec.ContractVersion;
            // Scene Director layers always use the resolved stack mode. Other layers use their own
            // blend mode when it is positive, or when the layer is a Base layer, so a Base layer
            // with mode 0 keeps 0. All remaining layers fall back to the spec's mode.
            var stackBlendMode = sceneDirectorStackLayer
                ? ResolveSceneDirectorStackBlendMode(spec)
                : layer.BlendMode > 0 || layer.Role == VideoStoryEffectStackLayerRole.Base
                    ? (StoryShaderBlendMode)layer.BlendMode
                    : spec.BlendMode;
            composed["shaderBlendMode"] = (int)stackBlendMode;
            composed["shaderLayerFlags"] = layer.LayerFlags;
            composed["shaderWindowStartNormalized"] = layer.StartOffsetNormalized;
            composed["shaderWindowEndNormalized"] = layer.EndOffsetNormalized;
            // Scene Director layers store the larger of the clamped weight and the effect's
            // visibility weight. Other layers store the raw layer weight, which is not clamped and
            // may be zero or less.
            composed["shaderLayerIntensityWeight"] = sceneDirectorStackLayer
                ? Math.Max(layerIntensityWeight, ResolveSceneDirectorLayerVisibilityWeight(spec.EffectId))
                : layer.IntensityWeight;
            composed["shaderSafetyWindowPreferred"] = spec.PrefersSafetyWindow ? 1.0 : 0.0;
            // Called after all the layer and stack keys above have been written to the dictionary.
            VisualProbeParamWriter.SeedUniversalDefaults(spec.EffectId, composed);

            if (sceneDirectorStackLayer)
            {
                composed["sceneDirectorStackQualityBridge"] = 1.0;
                composed["sceneDirectorStackResolvedBlendMode"] = (int)stackBlendMode;
                // Each target value prefers the short key and then the sceneDirector-prefixed key,
                // with 0 as the final fallback. The radius instead falls back to targetRadius and
                // then 0.12.
                var beatTargetKind = (float)Get(
                    composed,
                    "targetKind",
                    Get(composed, "sceneDirectorTargetKind", 0.0));
                var beatTargetWidth = (float)Get(
                    composed,
                    "targetWidth",
                    Get(composed, "sceneDirectorTargetWidth", 0.0));
                var beatTargetHeight = (float)Get(
                    composed,
                    "targetHeight",
                    Get(composed, "sceneDirectorTargetHeight", 0.0));
                var beatTargetRadius = (float)Get(
                    composed,
                    "radius",
                    Get(composed, "targetRadius", 0.12));
                // Video sources (videoSourceMode above 0.5) use the raw-video profile; stills use the
                // image story profile.
                var sourceProfile = Get(composed, "videoSourceMode", 0.0) > 0.5
                    ? SceneDirectorEffectSourceProfile.RawVideo
                    : SceneDirectorEffectSourceProfile.ImageStory;
                var lightweightIntelligence = SceneDirectorLightweightIntelligenceEstimator.Estimate(
                    spec.EffectId,
                    composed,
                    beatTargetKind,
                    beatTargetWidth,
                    beatTargetHeight,
                    beatTargetRadius,
                    sourceProfile);
                // The steps run in a fixed order: the contract resolver receives the dictionary
                // after the estimator's values are written. The support feed then receives both
                // that dictionary and the contract.
                SceneDirectorLightweightIntelligenceEstimator.WriteTo(composed, lightweightIntelligence);
                var applicationContract = SceneDirectorEffectApplicationContractResolver.Resolve(
                    spec.EffectId,
                    composed,
                    beatTargetKind,
                    beatTargetWidth,
                    beatTargetHeight,
                    beatTargetRadius);
                SceneDirectorEffectApplicationContractWriter.WriteTo(composed, applicationContract);
                var supportFeed = SceneDirectorEffectSupportFeedResolver.Resolve(
                    composed,
                    applicationContract,
                    beatTargetKind,
                    beatTargetWidth,
                    beatTargetHeight,
                    beatTargetRadius);
                SceneDirectorEffectSupportFeedResolver.WriteTo(composed, supportFeed);
            }

            // The caller receives a dictionary that belongs to this layer alone, so changing it
            // does not affect the slide or any other layer.
            return composed;
        }
    }
}
