/*
 * Builds directional-wind material bindings from a source RGBA frame, runs one pixel-shader kernel
 * across a slide's frames within a time window with a fade-out, maps effect ids and their aliases
 * to executable shader specs, and blends shader output onto a base frame. Both binding builders
 * write diagnostic keys back into the parameter dictionary they read from, so later readers of
 * those keys can tell whether the material pass was prepared. Spec resolution tries the
 * scene-director alias table first, then the family shader profile catalog, then a legacy table.
 * Blending either sends the shader output through a replace-and-polish path or mixes it with an
 * alpha that each blend mode caps.
 */
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.App.Effects.Gpu.VideoStory.Quality;
using RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.App.Features.VisualEffects;

namespace RalmeDor.App.Effects.Gpu.VideoStory
{
    public static partial class GpuVideoStoryEffectRunner
    {
        /// <summary>
        /// Plan-based builder for the directional-wind pro material. A null result means there is
        /// no binding set. That happens when the inputs fail the checks, when the effect is not a
        /// wind candidate, or when anything inside throws; exceptions are logged as a warning and
        /// never leave this method.
        /// </summary>
        private static MaterialBindingSet TryBuildDirectionalWindProMaterialBindings(
            StackLayerRuntimePlan plan,
            byte[] sourceRgba,
            int width,
            int height,
            string probeSource)
        {
            // The buffer must be exactly 4 bytes per pixel. For example, 1920x1080 requires
            // 1920*1080*4 = 8,294,400 bytes; any other length returns null before any work is
            // done.
            if (plan == null || sourceRgba == null || sourceRgba.Length != width * height * 4) return null;
            if (!IsDirectionalWindProMaterialCandidate(plan.Spec?.EffectId)) return null;
            try
            {
                // This is the plan's own dictionary, not a copy. Stamp and the sd* assignments
                // below therefore write into the plan's layer parameters.
                var values = plan.LayerParams;
                var target = BuildDirectionalWindTargetScope(values);
                // Event id fallback chain: the SceneDirectorEventId metadata, then EventId, then a
                // stable id built from the effect id and the plan's start and end seconds.
                // Arguments are evaluated before the call, so the stable id is computed even when
                // metadata supplies the value.
                var eventId = ReadStringMeta(plan.Layer?.StringMetadata, "SceneDirectorEventId", ReadStringMeta(plan.Layer?.StringMetadata, "EventId", StableHeroFxTextId(plan.Spec.EffectId, plan.StartSec, plan.EndSec)));
                // Metadata can override the target hash. Otherwise it is derived from the target
                // scope and the payload hash, in the same way as the slide overload.
                var targetHash = ReadStringMeta(plan.Layer?.StringMetadata, "SceneDirectorTargetHash", ReadStringMeta(plan.Layer?.StringMetadata, "TargetHash", BuildDirectionalWindTargetHash(values, target)));
                // The revision is read from sceneDirectorTargetRevision, then targetRevision,
                // defaulting to 1, and rounded with Math.Round's to-even rule. For example, 2.5
                // becomes 2, and 0.4 becomes 0, which the next line lifts to 1.
                var targetRevision = (int)Math.Round(Get(values, "sceneDirectorTargetRevision", Get(values, "targetRevision", 1)));
                if (targetRevision < 1) targetRevision = 1;
                var family = HeroFxGraphV2Definitions.ResolveFamily(plan.Spec.EffectId);
                var proContract = HeroFxProContractCatalog.Resolve(plan.Spec.EffectId, family);
                // The continuity plan is resolved from the effect id, the parameters, the probe
                // source and the media time (default 0). Its IsVideoFrame flag decides whether
                // textures are resolved for a video frame, which also receives the plan, or for a
                // still image.
                var ambientContinuityPlan = AmbientVideoContinuityPlanner.Resolve(plan.Spec.EffectId, values, probeSource, Get(values, "sdAmbientVideoMediaTimeSeconds", 0));
                AmbientVideoContinuityPlanner.Stamp(values, ambientContinuityPlan);
                var generatedMaps = ambientContinuityPlan.IsVideoFrame
                    ? DirectionalWindProTextureCoordinator.ResolveForVideoFrame(sourceRgba, width, height, target, eventId, targetHash, targetRevision, plan.Spec.EffectId, ambientContinuityPlan)
                    : DirectionalWindProTextureCoordinator.ResolveForImage(sourceRgba, width, height, target, eventId, targetHash, targetRevision, plan.Spec.EffectId);
                // Final-quality output is assumed unless the probe source contains "Preview" or
                // "Fast" according to the Contains helper. For example, a source containing
                // "Preview" yields false.
                var finalBackend = !Contains(probeSource, "Preview") && !Contains(probeSource, "Fast");
                var sharedContext = BuildSharedShaderDataContextForPlan(plan, sourceRgba, width, height, probeSource, generatedMaps, finalBackend);
                var bindings = HeroFxProMaterialBindingSetBuilder.BuildWithRuntimeMaster(
                    generatedMaps,
                    proContract,
                    finalBackend,
                    sharedContext);
                // These diagnostics are written only after the binding set was built. If an
                // exception is thrown earlier, the catch returns null and leaves these keys as
                // they were.
                values["sdDirectionalWindProMaterialPassReady"] = 1d;
                values["sdDirectionalWindProMaterialBindingHash"] = StableHeroFxV2Hash(bindings.DebugLabel);
                values["sdDirectionalWindProTextureSetConfidence"] = generatedMaps.Confidence;
                values["sdDirectionalWindProTextureSetHash"] = StableHeroFxV2Hash(generatedMaps.DiagnosticHash);
                // The log key combines event, target hash and probe source, so each combination is
                // throttled separately over a 10-second window.
                if (LogThrottle.ShouldLog($"SD_DIRECTIONAL_WIND_PRO_BINDING_READY|{eventId}|{targetHash}|{probeSource}", TimeSpan.FromSeconds(10), out var suppressed))
                {
                    Log.Information("[SD_DIRECTIONAL_WIND_PRO_BINDING_READY] Source={Source} Event={EventId} TargetHash={TargetHash} Size={W}x{H} MapHash={MapHash} Confidence={Confidence:0.###} Slots=t1,t2,t3,t4,t7 Owner=SceneDirector Render=Executor",
                        probeSource, eventId, targetHash, width, height, generatedMaps.DiagnosticHash, generatedMaps.Confidence);
                }
                return bindings;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[SD_DIRECTIONAL_WIND_PRO_BINDING_FALLBACK] Effect={EffectId} Source={Source} Reason={Reason}",
                    plan.Spec?.EffectId ?? "<none>", probeSource, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Slide-based counterpart of the plan overload. It differs in four ways. It accepts the
        /// slide's effect id or the kernel suffix as the wind candidate. It takes the event id from
        /// the slide's Id. It always derives the target hash. It uses the kernel suffix wherever
        /// the slide has no effect id.
        /// </summary>
        private static MaterialBindingSet TryBuildDirectionalWindProMaterialBindings(
            SlideRenderInfo slide,
            byte[] sourceRgba,
            int width,
            int height,
            string kernelSuffix,
            string probeSource)
        {
            // Same 4-bytes-per-pixel rule as the plan overload; a length mismatch returns null.
            if (slide == null || sourceRgba == null || sourceRgba.Length != width * height * 4) return null;
            // The method proceeds if either string qualifies, so a slide whose effect id is not a
            // wind id can still qualify through a wind kernel suffix.
            if (!IsDirectionalWindProMaterialCandidate(slide.EffectId) &&
                !IsDirectionalWindProMaterialCandidate(kernelSuffix)) return null;
            try
            {
                // With no slide parameters, a fresh case-insensitive dictionary is used. The
                // stamped diagnostics then live only in this local dictionary and are not stored
                // back on the slide.
                var values = slide.EffectParams ?? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                var target = BuildDirectionalWindTargetScope(values);
                // A blank slide Id falls back to a stable id over the span from 0 to the slide
                // duration, keyed by the effect id or the kernel suffix.
                var eventId = string.IsNullOrWhiteSpace(slide.Id) ? StableHeroFxTextId(slide.EffectId ?? kernelSuffix, 0, slide.DurationSeconds) : slide.Id;
                // No metadata override exists on this path, so the hash always comes from the
                // scope values and the payload hash.
                var targetHash = BuildDirectionalWindTargetHash(values, target);
                var targetRevision = (int)Math.Round(Get(values, "sceneDirectorTargetRevision", Get(values, "targetRevision", 1)));
                if (targetRevision < 1) targetRevision = 1;
                var family = HeroFxGraphV2Definitions.ResolveFamily(slide.EffectId ?? kernelSuffix);
                var proContract = HeroFxProContractCatalog.Resolve(slide.EffectId ?? kernelSuffix, family);
                // This is the same fallback used for the family and contract lookups above. From
                // here on it is held in a local so the later calls receive the same id.
                var effectId = slide.EffectId ?? kernelSuffix;
                var ambientContinuityPlan = AmbientVideoContinuityPlanner.Resolve(effectId, values, probeSource, Get(values, "sdAmbientVideoMediaTimeSeconds", 0));
                AmbientVideoContinuityPlanner.Stamp(values, ambientContinuityPlan);
                var generatedMaps = ambientContinuityPlan.IsVideoFrame
                    ? DirectionalWindProTextureCoordinator.ResolveForVideoFrame(sourceRgba, width, height, target, eventId, targetHash, targetRevision, effectId, ambientContinuityPlan)
                    : DirectionalWindProTextureCoordinator.ResolveForImage(sourceRgba, width, height, target, eventId, targetHash, targetRevision, effectId);
                var finalBackend = !Contains(probeSource, "Preview") && !Contains(probeSource, "Fast");
                var sharedContext = BuildSharedShaderDataContextForSlide(slide, effectId, sourceRgba, width, height, probeSource, generatedMaps, finalBackend);
                var bindings = HeroFxProMaterialBindingSetBuilder.BuildWithRuntimeMaster(
                    generatedMaps,
                    proContract,
                    finalBackend,
                    sharedContext);
                values["sdDirectionalWindProMaterialPassReady"] = 1d;
                values["sdDirectionalWindProMaterialBindingHash"] = StableHeroFxV2Hash(bindings.DebugLabel);
                values["sdDirectionalWindProTextureSetConfidence"] = generatedMaps.Confidence;
                values["sdDirectionalWindProTextureSetHash"] = StableHeroFxV2Hash(generatedMaps.DiagnosticHash);
                if (LogThrottle.ShouldLog($"SD_DIRECTIONAL_WIND_PRO_BINDING_READY|{eventId}|{targetHash}|{probeSource}", TimeSpan.FromSeconds(10), out var suppressed))
                {
                    Log.Information("[SD_DIRECTIONAL_WIND_PRO_BINDING_READY] Source={Source} Event={EventId} TargetHash={TargetHash} Size={W}x{H} MapHash={MapHash} Confidence={Confidence:0.###} Slots=t1,t2,t3,t4,t7 Owner=SceneDirector Render=Executor",
                        probeSource, eventId, targetHash, width, height, generatedMaps.DiagnosticHash, generatedMaps.Confidence);
                }
                return bindings;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[SD_DIRECTIONAL_WIND_PRO_BINDING_FALLBACK] Effect={EffectId} Source={Source} Reason={Reason}",
                    slide.EffectId ?? kernelSuffix, probeSource, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// An id qualifies when it contains either fragment. For example, "VS|SD.Ambient.Wind"
        /// contains "Ambient.Wind" and "VS|SD.Local.DirectionalWind" contains "DirectionalWind".
        /// </summary>
        private static bool IsDirectionalWindProMaterialCandidate(string effectId)
        {
            return Contains(effectId, "Ambient.Wind") ||
                   Contains(effectId, "DirectionalWind");
        }

        /// <summary>
        /// Each scope value reads a primary key, then a second key, then a default. With no keys at
        /// all the scope is kind 2, centred at (0.5, 0.5), with radius 0.92 and a size of 1.0 by
        /// 1.0.
        /// </summary>
        private static HeroFxGraphV2TargetScope BuildDirectionalWindTargetScope(Dictionary<string, double> values)
        {
            var targetKind = (float)Get(values, "targetKind", Get(values, "sceneDirectorTargetKind", 2d));
            var centerX = (float)Get(values, "centerX", Get(values, "sceneDirectorTargetCenterX", 0.5));
            var centerY = (float)Get(values, "centerY", Get(values, "sceneDirectorTargetCenterY", 0.5));
            var radius = (float)Get(values, "radius", Get(values, "targetRadius", 0.92));
            var width = (float)Get(values, "targetWidth", Get(values, "sceneDirectorTargetWidth", 1.0));
            var height = (float)Get(values, "targetHeight", Get(values, "sceneDirectorTargetHeight", 1.0));
            // Floors keep the scope wide: radius is at least 0.7, and width and height are at
            // least 0.82. For example, targetWidth 0.5 becomes 0.82, while a radius of 0.95 is
            // kept.
            return new HeroFxGraphV2TargetScope(targetKind, centerX, centerY, Math.Max(radius, 0.7f), Math.Max(width, 0.82f), Math.Max(height, 0.82f));
        }

        private static string BuildDirectionalWindTargetHash(Dictionary<string, double> values, HeroFxGraphV2TargetScope scope)
        {
            // Builds a colon-separated key from the centre and size, each with three decimals,
            // followed by the payload hash as a whole number. The default scope with no payload
            // gives "directional-wind-fullfield:0.500:0.500:1.000:1.000:0". The decimal separator
            // follows the current culture.
            return "directional-wind-fullfield:" +
                   scope.CenterX.ToString("0.000") + ":" +
                   scope.CenterY.ToString("0.000") + ":" +
                   scope.Width.ToString("0.000") + ":" +
                   scope.Height.ToString("0.000") + ":" +
                   Get(values, "sdAmbientLayerPayloadHash", Get(values, "ambientLayerPayloadHash", 0)).ToString("0");
        }

        /// <summary>
        /// Returns one output frame per input frame. Frames outside the start/end window are passed
        /// on unchanged. Each frame inside the window is run through the GPU kernel with a constant
        /// buffer built from its progress, intensity, fade, seed and time, plus eight parameters
        /// from paramProvider.
        /// </summary>
        public static async Task<IReadOnlyList<FrameContainer>> RunSingleAsync(
            GpuPixelKernelExecutor gpu,
            string kernelSuffix,
            SlideRenderInfo slide,
            RenderJob job,
            CancellationToken ct,
            float defaultIntensity,
            Func<float, float, float, float, float, float, (float p04, float p05, float p06, float p07, float p10, float p11, float p12, float p13)> paramProvider)
        {
            // Only video and image sources are accepted; any other source type throws before any
            // frames are fetched.
            if (slide.PrimarySource is not VideoMediaSource && slide.PrimarySource is not ImageMediaSource)
                throw new InvalidOperationException("[VS_GPU_ERROR] Expected VideoMediaSource or ImageMediaSource.");

            var p = slide.EffectParams;
            // A non-positive output frame rate falls back to 30 fps here. That fps value drives
            // the per-frame timing below.
            var fps = job.OutputSettings.FrameRate; if (fps <= 0) fps = 30.0;
            var start = Get(p, "startSec", 0.0);
            // When no endSec is given, the window ends at the slide duration, with a floor of 0.01
            // seconds.
            var end = Get(p, "endSec", Math.Max(0.01, slide.DurationSeconds));
            var fadeOut = Get(p, "fadeOutSec", 0.8);

            // An empty or inverted window, ending no more than 1 ms after it starts, skips the GPU
            // and returns the pass-through result.
            if (end <= start + 0.001)
            {
                return await PassThroughAsync(slide, job, ct).ConfigureAwait(false);
            }

            // Requested frame count is the output frame rate times the duration, rounded. For
            // example, 30 fps times 2.5 s gives 75. This reads the raw output rate, so a zero rate
            // gives 0, which the floor lifts to 1.
            int desiredFramesSingle = (int)Math.Round(job.OutputSettings.FrameRate * slide.DurationSeconds);
            if (desiredFramesSingle < 1) desiredFramesSingle = 1;

            var frames = await GetFramesOrSynthesizeImageAsync(gpu, slide, job, desiredFramesSingle, ct).ConfigureAwait(false);

            int w = job.OutputSettings.Width;
            int h = job.OutputSettings.Height;
            // checked makes an int overflow of the byte count throw instead of wrapping. Every
            // input frame must match this size exactly.
            int bytes = checked(w * h * 4);

            // The seed comes from the parameters, with 1337 as the default, and is the same for
            // every frame of the run.
            float seed = ResolveSeed(p, 1337.0);

            var outFrames = new List<FrameContainer>(frames.Count);

            var runSingleLogKey = "VS:GpuRunSingle:" + kernelSuffix;
            var runSingleWindow = TimeSpan.FromSeconds(60);
            // Logging is throttled per kernel suffix over 60 seconds. When logging resumes, a
            // summary of how many messages were suppressed is written before the debug line.
            if (LogThrottle.ShouldLog(runSingleLogKey, runSingleWindow, out int suppressedRunSingle))
            {
                if (suppressedRunSingle > 0) Log.Information("[GPU_LOG_THROTTLE_SUMMARY] Key={Key} Suppressed={Suppressed} WindowSec={WindowSec}", runSingleLogKey, suppressedRunSingle, runSingleWindow.TotalSeconds);
                Log.Debug("[VS_GPU_RUN_SINGLE] Kernel={Kernel} Frames={Frames} Window={S:F3}-{E:F3} FadeOut={F:F3}",
                    kernelSuffix, frames.Count, start, end, fadeOut);
            }

            for (int i = 0; i < frames.Count; i++)
            {
                // Cancellation is checked before each GPU run. When it fires, the exception
                // propagates and frames already produced are not returned.
                ct.ThrowIfCancellationRequested();

                var fr = frames[i];
                var src = fr.Frame;

                byte[] inPix = src.Data;
                // A single wrongly sized frame aborts the whole run with an exception; nothing is
                // skipped or padded.
                if (inPix == null || inPix.Length != bytes)
                    throw new InvalidOperationException("[VS_GPU_ERROR] Bad frame size.");

                // Time is derived from the frame index, not the frame timestamp. At 30 fps, frame
                // 45 is at 1.5 s. Both ends of the window are inclusive.
                double absSec = i / fps;
                if (absSec < start || absSec > end)
                {
                    // Frames outside the window keep their original container, including its index
                    // and count.
                    outFrames.Add(fr);
                    continue;
                }

                // Progress is the normalised position in the window. For example, with start 1,
                // end 3 and a frame at 2 s it is 0.5; the clamp guards the bounds.
                float progress = (float)((absSec - start) / (end - start));
                if (progress < 0f) progress = 0f; else if (progress > 1f) progress = 1f;

                float fade = 1.0f;
                // Fading applies only in the last fadeOut seconds, and a fadeOut of 0.001 or less
                // disables it. For example, with end 3, fadeOut 0.8 and a frame at 2.6 s, fade =
                // (3 - 2.6) / 0.8 = 0.5.
                if (fadeOut > 0.001 && absSec > (end - fadeOut))
                {
                    fade = (float)((end - absSec) / fadeOut);
                    if (fade < 0f) fade = 0f; else if (fade > 1f) fade = 1f;
                }

                // Intensity is re-read every frame; when the parameters lack the key, the caller's
                // default is used.
                float intensity = (float)Get(p, "intensity", defaultIntensity);

                // The provider's eight outputs go to constant-buffer slots p04-p07 and p10-p13,
                // alongside the standard values.
                var pr = paramProvider(progress, intensity, fade, seed, (float)absSec, (float)fps);

                byte[] cb = GpuStoryCbV1.Build(
                    w, h,
                    progress,
                    intensity,
                    fade,
                    seed,
                    (float)absSec,
                    pr.p04, pr.p05, pr.p06, pr.p07,
                    pr.p10, pr.p11, pr.p12, pr.p13
                );

                // The kernel output is wrapped as a new RGBA frame that keeps the source
                // timestamp, in a container indexed i of frames.Count.
                var raw = new RawFrame(gpu.Run(inPix, w, h, kernelSuffix, cb), w, h, "rgba", src.Timestamp);
                outFrames.Add(new FrameContainer(i, frames.Count, raw));
            }

            return outFrames;
        }

        /// <summary>
        /// Resolution order is scene-director aliases, then the family shader profile catalog, then
        /// the legacy table. A blank id or "VS|PassThrough" (any case) yields false with a null
        /// spec.
        /// </summary>
        private static bool TryResolveStackExecutableSpec(string effectId, out StackExecutableSpec spec)
        {
            spec = null;
            if (string.IsNullOrWhiteSpace(effectId) || string.Equals(effectId, "VS|PassThrough", StringComparison.OrdinalIgnoreCase))
                return false;

            // Scene-director aliases take priority, so an id present in both tables uses the
            // scene-director spec.
            if (TryResolveSceneDirectorExecutableSpec(effectId, out spec) && spec != null)
                return true;

            if (FamilyShaderProfileCatalog.TryGet(effectId, out var familySpec) && familySpec != null)
            {
                // The family profile is copied field by field into a new executable spec.
                spec = new StackExecutableSpec
                {
                    EffectId = familySpec.EffectId,
                    KernelSuffix = familySpec.KernelSuffix,
                    DefaultIntensity = familySpec.DefaultIntensity,
                    DefaultParams = familySpec.DefaultParams,
                    BlendMode = familySpec.BlendMode,
                    ContractVersion = familySpec.ContractVersion,
                    PrefersSafetyWindow = familySpec.PrefersSafetyWindow
                };
                return true;
            }

            // The legacy table decides both the result and the spec when nothing earlier matched.
            return LegacyStackSpecs.TryGetValue(effectId, out spec);
        }

        /// <summary>
        /// Each alias group maps to one canonical effect id, kernel suffix, default intensity,
        /// sixteen default shader parameters and a blend mode. Matching is exact and
        /// case-insensitive, and the first matching group wins. Ids with no match fall through to
        /// the beat spec lookup.
        /// </summary>
        private static bool TryResolveSceneDirectorExecutableSpec(string effectId, out StackExecutableSpec spec)
        {
            spec = null;

            // For example, "scene.toy.unstable-light" resolves to the canonical
            // "VS|SD.Local.UnstableLight", which uses Replace blending.
            if (MatchesEffectAlias(effectId,
                    "VS|GMAD.LightFlickerLocal",
                    "scene.toy.unstable-light",
                    "VS|SD.Local.UnstableLight"))
            {
                spec = CreateSceneDirectorExecutableSpec(
                    "VS|SD.Local.UnstableLight",
                    "VS.SD.UnstableLight.ps",
                    1.08f,
                    new StoryShaderParamSet(1.02f, 0.30f, 0.18f, 0.92f, 0.50f, 0.50f, 0.10f, 0.50f, 0.50f, 0.08f, 0.0f, 0.14f, 0f, 0f, 0f, 0.52f),
                    StoryShaderBlendMode.Replace);
                return true;
            }

            if (MatchesEffectAlias(effectId,
                    "VS|GMAD.AuraPulse",
                    "scene.toy.power-surge",
                    "VS|SD.Local.PowerSurge"))
            {
                spec = CreateSceneDirectorExecutableSpec(
                    "VS|SD.Local.PowerSurge",
                    "VS.SD.PowerSurge.ps",
                    1.16f,
                    new StoryShaderParamSet(1.30f, 0.52f, 0.26f, 1.00f, 0.50f, 0.50f, 0.18f, 0.50f, 0.50f, 0.15f, 0.0f, 0.10f, 0.04f, 0f, 0f, 0.48f),
                    StoryShaderBlendMode.AdditiveEnergy);
                return true;
            }

            if (MatchesEffectAlias(effectId,
                    "VS|GMAD.ShadowCreep",
                    "scene.toy.ominous-pulse",
                    "VS|SD.Local.OminousPulse"))
            {
                spec = CreateSceneDirectorExecutableSpec(
                    "VS|SD.Local.OminousPulse",
                    "VS.SD.OminousPulse.ps",
                    1.05f,
                    new StoryShaderParamSet(1.22f, 0.30f, 0.26f, 1.00f, 0.50f, 0.50f, 0.18f, 0.50f, 0.50f, 0.15f, 0.0f, 0f, 0f, 0f, 0.22f, 0.56f),
                    StoryShaderBlendMode.SoftLock);
                return true;
            }

            if (MatchesEffectAlias(effectId,
                    "VS|GMAD.ParticleCarry",
                    "scene.toy.dust-burst",
                    "VS|SD.Local.DustBurst"))
            {
                spec = CreateSceneDirectorExecutableSpec(
                    "VS|SD.Local.DustBurst",
                    "VS.SD.DustBurst.ps",
                    1.10f,
                    new StoryShaderParamSet(0.52f, 0.24f, 0.26f, 1.00f, 0.50f, 0.50f, 0.24f, 0.50f, 0.50f, 0.18f, 0.0f, 0f, 0f, 0.24f, 0f, 0.16f),
                    StoryShaderBlendMode.AlphaMix);
                return true;
            }

            if (MatchesEffectAlias(effectId,
                    "VS|GMAD.ApertureCreep",
                    "scene.toy.reveal-pulse",
                    "VS|SD.Local.RevealPulse"))
            {
                spec = CreateSceneDirectorExecutableSpec(
                    "VS|SD.Local.RevealPulse",
                    "VS.SD.RevealPulse.ps",
                    1.08f,
                    new StoryShaderParamSet(1.18f, 0.82f, 0.26f, 1.00f, 0.50f, 0.50f, 0.16f, 0.50f, 0.50f, 0.12f, 0.0f, 0.08f, 0f, 0f, 0f, 0.58f),
                    StoryShaderBlendMode.ScreenLight);
                return true;
            }

            // The ambient groups here and below use IntegratedComposite, which ApplyBlendMode
            // sends down the same polish path as Replace rather than alpha blending.
            if (MatchesEffectAlias(effectId,
                    "VS|SD.Ambient.Dust",
                    "VS|SD.Local.AmbientDust",
                    "scene.atmosphere.dust",
                    "scene.toy.ambient-dust"))
            {
                spec = CreateSceneDirectorExecutableSpec(
                    "VS|SD.Ambient.Dust",
                    "VS.SD.AmbientDust.ps",
                    0.92f,
                    new StoryShaderParamSet(0.82f, 0.64f, 0.40f, 0.57f, 0.58f, 0.50f, 0.50f, 1.0f, 0.78f, 0.36f, 0.64f, 0.48f, 0.58f, 0.36f, 0.36f, 0.50f),
                    StoryShaderBlendMode.IntegratedComposite);
                return true;
            }

            if (MatchesEffectAlias(effectId,
                    "VS|SD.Ambient.HeatHaze",
                    "VS|SD.Local.HeatHaze",
                    "scene.atmosphere.heat-haze",
                    "scene.toy.heat-haze"))
            {
                spec = CreateSceneDirectorExecutableSpec(
                    "VS|SD.Ambient.HeatHaze",
                    "VS.SD.HeatHaze.ps",
                    0.90f,
                    new StoryShaderParamSet(0.84f, 0.62f, 0.42f, 0.58f, 0.34f, 0.50f, 0.50f, 1.0f, 0.52f, 0.40f, 0.66f, 0.36f, 0.36f, 0.22f, 0.34f, 0.50f),
                    StoryShaderBlendMode.IntegratedComposite);
                return true;
            }

            if (MatchesEffectAlias(effectId,
                    "VS|SD.Ambient.FrostLens",
                    "VS|SD.Local.FrostLens",
                    "scene.atmosphere.frost-lens",
                    "scene.toy.frost-lens"))
            {
                spec = CreateSceneDirectorExecutableSpec(
                    "VS|SD.Ambient.FrostLens",
                    "VS.SD.FrostLens.ps",
                    0.88f,
                    new StoryShaderParamSet(0.82f, 0.62f, 0.42f, 0.64f, 0.34f, 0.50f, 0.50f, 1.0f, 0.58f, 0.44f, 0.42f, 0.40f, 0.16f, 0.54f, 0.22f, 0.50f),
                    StoryShaderBlendMode.IntegratedComposite);
                return true;
            }

            // All five wind aliases resolve to the canonical "VS|SD.Ambient.Wind" spec.
            if (MatchesEffectAlias(effectId,
                    "VS|SD.Ambient.Wind",
                    "VS|SD.Ambient.DirectionalWind",
                    "VS|SD.Local.DirectionalWind",
                    "scene.atmosphere.wind",
                    "scene.toy.directional-wind"))
            {
                spec = CreateSceneDirectorExecutableSpec(
                    "VS|SD.Ambient.Wind",
                    "VS.SD.DirectionalWind.ps",
                    0.86f,
                    new StoryShaderParamSet(0.76f, 0.58f, 0.50f, 0.62f, 0.48f, 0.50f, 0.50f, 1.0f, 0.42f, 0.36f, 0.52f, 0.36f, 0.42f, 0.28f, 0.40f, 0.50f),
                    StoryShaderBlendMode.IntegratedComposite);
                return true;
            }

            if (MatchesEffectAlias(effectId,
                    "scene.toy.attention-sweep",
                    "AttentionSweep",
                    "VS|SD.Local.AttentionSweep"))
            {
                spec = CreateSceneDirectorExecutableSpec(
                    "VS|SD.Local.AttentionSweep",
                    "VS.SD.AttentionSweep.ps",
                    1.06f,
                    new StoryShaderParamSet(0.58f, 0.22f, 0.72f, 0.58f, 0.68f, 0.50f, 0.50f, 0.22f, 0.50f, 0.50f, 0.16f, 0.55f, 0.62f, 0.34f, 0.18f, 0.48f),
                    StoryShaderBlendMode.AlphaMix);
                return true;
            }

            // The canonical id uses the SD.Local name while the kernel suffix keeps the GMAD name,
            // so the id and the shader file name differ here, as in the next two groups.
            if (MatchesEffectAlias(effectId,
                    "VS|GMAD.ReflectionMismatch",
                    "VS|SD.Local.ReflectionGlitch"))
            {
                spec = CreateSceneDirectorExecutableSpec(
                    "VS|SD.Local.ReflectionGlitch",
                    "VS.GMAD.ReflectionMismatch.ps",
                    0.92f,
                    new StoryShaderParamSet(1.02f, 0.82f, 0.26f, 1.00f, 0.50f, 0.50f, 0.20f, 0.50f, 0.50f, 0.16f, 0.08f, 0f, 0f, 0f, 0f, 0.44f),
                    StoryShaderBlendMode.AlphaMix);
                return true;
            }

            if (MatchesEffectAlias(effectId,
                    "VS|GMAD.SurfaceRipple",
                    "VS|SD.Local.SurfaceRipple"))
            {
                spec = CreateSceneDirectorExecutableSpec(
                    "VS|SD.Local.SurfaceRipple",
                    "VS.GMAD.SurfaceRipple.ps",
                    0.88f,
                    new StoryShaderParamSet(1.0f, 0.9f, 0.26f, 1.00f, 0.50f, 0.50f, 0.22f, 0.50f, 0.50f, 0.18f, 0.04f, 0f, 0f, 0f, 0f, 0.48f),
                    StoryShaderBlendMode.AlphaMix);
                return true;
            }

            if (MatchesEffectAlias(effectId,
                    "VS|GMAD.LocalBlink",
                    "VS|SD.Local.LocalBlink"))
            {
                spec = CreateSceneDirectorExecutableSpec(
                    "VS|SD.Local.LocalBlink",
                    "VS.GMAD.LocalBlink.ps",
                    0.90f,
                    new StoryShaderParamSet(1.18f, 0.24f, 0.26f, 1.00f, 0.50f, 0.50f, 0.12f, 0.50f, 0.50f, 0.10f, 0f, 0f, 0f, 0f, 0f, 0.18f),
                    StoryShaderBlendMode.AlphaMix);
                return true;
            }

            // Beat-driven scene-director specs are the last source tried before giving up.
            if (TryResolveBeatSceneDirectorExecutableSpec(effectId, out spec) && spec != null)
                return true;

            return false;
        }

        /// <summary>
        /// Every spec built here has contract version 1 and does not prefer a safety window.
        /// </summary>
        private static StackExecutableSpec CreateSceneDirectorExecutableSpec(
            string effectId,
            string kernelSuffix,
            float defaultIntensity,
            StoryShaderParamSet defaultParams,
            StoryShaderBlendMode blendMode)
        {
            return new StackExecutableSpec
            {
                EffectId = effectId,
                KernelSuffix = kernelSuffix,
                DefaultIntensity = defaultIntensity,
                DefaultParams = defaultParams,
                BlendMode = blendMode,
                ContractVersion = 1,
                PrefersSafetyWindow = false
            };
        }

        /// <summary>
        /// Linear scan using ordinal case-insensitive equality. A null effect id matches none of
        /// the given aliases.
        /// </summary>
        private static bool MatchesEffectAlias(string effectId, params string[] aliases)
        {
            for (int i = 0; i < aliases.Length; i++)
            {
                if (string.Equals(effectId, aliases[i], StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Replace and IntegratedComposite return the polished replace output and never compute an
        /// alpha. Every other mode computes an alpha from intensity and fade, and below 0.001
        /// returns the base frame itself rather than a copy.
        /// </summary>
        private static byte[] ApplyBlendMode(byte[] baseRgba, byte[] shaderRgba, StoryShaderBlendMode blendMode, float intensityWeight, float fade, string effectId = null, int frameIndex = 0)
        {
            if (blendMode == StoryShaderBlendMode.Replace || blendMode == StoryShaderBlendMode.IntegratedComposite)
                return StoryEffectLookProcessor.PolishReplaceOutput(baseRgba, shaderRgba, effectId, frameIndex);

            float alpha = ResolveBlendAlpha(blendMode, intensityWeight, fade, effectId);
            if (alpha <= 0.001f)
                return baseRgba;

            // The scene-director flag is passed to Blend as well as used for the alpha, so both
            // steps can treat those effects differently.
            bool sceneDirector = IsSceneDirectorStackEffectId(effectId);
            return StoryEffectLookProcessor.Blend(baseRgba, shaderRgba, blendMode, alpha, sceneDirector, effectId, frameIndex);
        }

        /// <summary>
        /// Weight is intensity clamped to 0..cap, where the cap is 1.85 for scene-director effects
        /// and 1.0 otherwise, multiplied by fade clamped to 0..1. Each mode then scales that weight
        /// and caps the result. For example, a scene-director AlphaMix with intensity 1.1 and fade
        /// 1 gives 1.1 * 0.88 = 0.968, capped to 0.68.
        /// </summary>
        private static float ResolveBlendAlpha(StoryShaderBlendMode blendMode, float intensityWeight, float fade, string effectId = null)
        {
            bool sceneDirector = IsSceneDirectorStackEffectId(effectId);
            float cap = sceneDirector ? 1.85f : 1.0f;
            float weight = Math.Clamp(intensityWeight, 0f, cap) * Math.Clamp(fade, 0f, 1f);
            if (sceneDirector)
            {
                return blendMode switch
                {
                    StoryShaderBlendMode.AdditiveEnergy => Math.Min(weight * 0.50f, 0.42f),
                    StoryShaderBlendMode.ScreenLight => Math.Min(weight * 0.52f, 0.44f),
                    StoryShaderBlendMode.MaxLight => Math.Min(weight * 0.42f, 0.36f),
                    StoryShaderBlendMode.SoftLock => Math.Min(weight * 0.82f, 0.62f),
                    StoryShaderBlendMode.AlphaMix => Math.Min(weight * 0.88f, 0.68f),
                    _ => Math.Min(weight, 0.75f)
                };
            }

            // Other effects use smaller gains and ceilings. For example, AlphaMix with intensity
            // 0.5 and fade 0.5 gives 0.25 * 0.78 = 0.195. Any remaining mode returns the weight as
            // is, which is at most 1.0.
            return blendMode switch
            {
                StoryShaderBlendMode.AdditiveEnergy => Math.Min(weight * 0.28f, 0.22f),
                StoryShaderBlendMode.ScreenLight => Math.Min(weight * 0.36f, 0.28f),
                StoryShaderBlendMode.MaxLight => Math.Min(weight * 0.30f, 0.24f),
                StoryShaderBlendMode.SoftLock => Math.Min(weight * 0.70f, 0.42f),
                StoryShaderBlendMode.AlphaMix => Math.Min(weight * 0.78f, 0.52f),
                _ => weight
            };
        }
    }
}
