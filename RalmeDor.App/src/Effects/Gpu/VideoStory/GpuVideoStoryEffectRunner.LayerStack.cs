/*
 * Runs a slide's decoded effect stack over its frames and decides which GPU paths that stack may
 * use. RunLayerStackAsync first tries the GPU surface chain. If that yields nothing, it falls back
 * to a per-frame loop: for each layer it resolves an executable spec and a time window, then runs
 * the kernel, blends, smooths and writes each frame back in place. The slide's EffectParams
 * dictionary is the shared state; the probe, coverage and shader-context helpers read and write
 * flags in it, with values of 0.5 or more treated as set. The remaining predicates choose the Deep
 * Motion owner, the BaseMotion underlay, and the NV12 fast path or mixed-decode path, and every
 * log goes through keyed LogThrottle windows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.App.Effects.Gpu.VideoStory.Quality;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;
using RalmeDor.App.Features.VisualEffects;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;
using Serilog;

namespace RalmeDor.App.Effects.Gpu.VideoStory
{
    public static partial class GpuVideoStoryEffectRunner
    {
        /// <summary>
        /// One static logger serves every declaration of this partial class, with the runner type
        /// as the source context.
        /// </summary>
        private static readonly ILogger Log = Serilog.Log.ForContext(typeof(GpuVideoStoryEffectRunner));

        // Motion contract fields, including BaseMotion/Legacy Motion params that already live in EffectParams.

        private static void StampSharedShaderDataContextForMotion(
            SlideRenderInfo slide,
            string effectId,
            byte[] sourceRgba,
            int width,
            int height,
            string probeSource)
        {
            // Stamps only motion-family effects whose buffer is exactly tightly packed RGBA; for
            // example, 1920x1080 must be 8,294,400 bytes. A null buffer, a padded buffer or an
            // unrelated effect returns without touching the slide.
            if (!IsMotionShaderDataCandidate(effectId)
                || sourceRgba == null
                || sourceRgba.Length != width * height * 4)
            {
                return;
            }

            // Live runtime frames can reuse the last RawFrame.Data
            // when a caller does not resize/copy on every tick. SharedShaderDataContext
            // is single-slide runtime state, so each live GPU pass must restamp it.
            // Fast Preview already creates its preview context before effect params are
            // captured; rerunning it here would copy the background frame every preview tick.
            bool forceRecompute = !probeSource.Contains("Preview", StringComparison.OrdinalIgnoreCase)
                && !probeSource.Contains("Fast", StringComparison.OrdinalIgnoreCase);

            // A probe source such as "LiveGpu" forces a rebuild; "FastPreview" or anything
            // containing "Preview" or "Fast" does not, so a slide already marked ready keeps its
            // context.
            BuildSharedShaderDataContextForSlide(
                slide,
                effectId,
                sourceRgba,
                width,
                height,
                probeSource,
                sourceMask: null,
                forceRecompute: forceRecompute);
        }

        /// <summary>
        /// The motion stamp's form of the slide context build. Without forceRecompute a slide that
        /// already carries a stamped context keeps it; otherwise the context is built again, at
        /// final quality, since only passes outside Preview and Fast force it. The source mask is
        /// the support-map set the context reads (none for a motion stamp).
        /// </summary>
        private static void BuildSharedShaderDataContextForSlide(
            SlideRenderInfo slide,
            string effectId,
            byte[] sourceRgba,
            int width,
            int height,
            string probeSource,
            bool forceRecompute,
            HeroFxProSupportMapTextureSet? sourceMask)
        {
            // Only the presence of the ready key is tested, not its value, so even a stored 0
            // counts as ready. A null slide or null params falls through to the build.
            if (!forceRecompute && slide?.EffectParams?.ContainsKey("sharedShaderDataReady") == true)
                return;

            // forceRecompute doubles as the finalQuality argument, so forced passes build at final
            // quality and unforced first builds do not.
            BuildSharedShaderDataContextForSlide(slide, effectId, sourceRgba, width, height, probeSource, sourceMask, finalQuality: forceRecompute);
        }

        /// <summary>
        /// A null or blank ID never qualifies. Otherwise the ID matches on the "VS|Motion." prefix
        /// or on a case-insensitive substring, so "VS|BaseMotion.DeepMotion" matches through
        /// "BaseMotion".
        /// </summary>
        private static bool IsMotionShaderDataCandidate(string effectId)
        {
            if (string.IsNullOrWhiteSpace(effectId))
                return false;

            return effectId.StartsWith("VS|Motion.", StringComparison.OrdinalIgnoreCase)
                || effectId.Contains("BaseMotion", StringComparison.OrdinalIgnoreCase)
                || effectId.Contains("DeepMotion", StringComparison.OrdinalIgnoreCase)
                || effectId.Contains("DeepMotionFlow", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the physical path for image and video sources. It returns an empty string, never
        /// null, for a null slide, a missing source, a null path or any other source type.
        /// </summary>
        private static string TryResolveSourcePath(SlideRenderInfo slide)
        {
            if (slide?.PrimarySource == null)
                return string.Empty;

            return slide.PrimarySource switch
            {
                ImageMediaSource image => image.PhysicalPath ?? string.Empty,
                VideoMediaSource video => video.PhysicalPath ?? string.Empty,
                _ => string.Empty
            };
        }

        /// <summary>
        /// Thin pass-through that writes the context's diagnostic values into the given params
        /// dictionary.
        /// </summary>
        private static void StampSharedShaderContext(
            Dictionary<string, double> values,
            SharedShaderDataContext context)
        {
            SharedShaderDataContextDiagnostics.Stamp(values, context);
        }

        // Runtime masked-ROI probe for the active GPU kernel path.
        // This intentionally runs on the actually-executed RGBA frame right before
        // GPU pass execution, so visual-probe diagnostics reflect rendered frames
        // rather than only the original thumbnail/bitmap source.
        private static void EnsureSingleEffectVisualProbe(SlideRenderInfo slide, byte[] rgba, int width, int height, string source)
        {
            // Single-pixel-wide or single-pixel-high frames are rejected, as are null slides and
            // null buffers.
            if (slide == null || rgba == null || width <= 1 || height <= 1)
                return;

            if (!VisualProbeParamWriter.IsVisualEvidenceEligibleEffect(slide.EffectId))
                return;

            // A missing dictionary is created case-insensitive so the probe keys below match
            // regardless of case. An existing dictionary keeps whatever comparer it already has.
            slide.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var values = slide.EffectParams;

            // Either runtime marker means this slide's params already carry a runtime probe, so
            // the method returns without analysing or logging again.
            if (Get(values, "visualProbeRuntimeMaskedRgba", 0.0) >= 0.5 ||
                Get(values, "sdRuntimeRoiProbeApplied", 0.0) >= 0.5)
            {
                return;
            }

            // User ownership or an explicit invalidation flag both stop existing real-image
            // evidence from being reused.
            bool userOwned = Get(values, "sceneDirectorUserOwned", 0.0) >= 0.5 ||
                             Get(values, "sceneDirectorInvalidateVisualEvidence", 0.0) >= 0.5;

            // Existing real-image evidence is kept as is: universal defaults are seeded and
            // coverage is logged as a success with no runtime analysis.
            if (!userOwned &&
                (Get(values, "visualProbeRealImageAnalysis", 0.0) >= 0.5 ||
                 Get(values, "sdProbeRealImageAnalysis", 0.0) >= 0.5))
            {
                VisualProbeParamWriter.SeedUniversalDefaults(slide.EffectId, values);
                LogSingleVisualEvidenceCoverage(slide, source, "ExistingVisualEvidence", success: true, fallbackUsed: false, reason: string.Empty);
                return;
            }

            // For user-owned slides, the real-analysis flags are cleared and invalidation is set
            // before the fresh runtime analysis replaces the old evidence.
            if (userOwned)
            {
                values["sceneDirectorInvalidateVisualEvidence"] = 1.0;
                values["sdProbeRealImageAnalysis"] = 0.0;
                values["visualProbeRealImageAnalysis"] = 0.0;
            }

            // Analysis runs on the frame about to be rendered, capped at 4096 samples, and is
            // given the params dictionary.
            var result = SceneDirectorRgbaIntelligenceProbe.AnalyzeMaskedRgba(
                rgba,
                width,
                height,
                values,
                maxSamples: 4096);

            // On failure the fallback and failed flags are set and coverage is logged. Universal
            // defaults are not seeded on this path.
            if (!result.Success)
            {
                values["visualProbeFallbackUsed"] = 1.0;
                values["visualProbeFailed"] = 1.0;
                LogSingleVisualEvidenceCoverage(slide, source, "RuntimeMaskedRgba", success: false, fallbackUsed: true, reason: result.FallbackReason);
                return;
            }

            // The runtime probe results are written first, and defaults are seeded afterwards on
            // the same dictionary.
            SceneDirectorRgbaIntelligenceProbe.TryWriteRuntimeProbeTo(values, result);
            VisualProbeParamWriter.SeedUniversalDefaults(slide.EffectId, values);
            LogSingleVisualEvidenceCoverage(slide, source, "RuntimeMaskedRgba", success: true, fallbackUsed: false, reason: string.Empty);

            // The detail log is throttled per effect and source in 45-second windows, and the
            // number of suppressed entries is reported once the window reopens.
            var logKey = $"VS:SingleVisualProbe:{slide.EffectId}:{source}";
            if (LogThrottle.ShouldLog(logKey, TimeSpan.FromSeconds(45), out int suppressed))
            {
                if (suppressed > 0)
                {
                    Log.Debug(
                        "[GPU_LOG_THROTTLE_SUMMARY] Key={Key} Suppressed={Suppressed} WindowSec={WindowSec}",
                        logKey,
                        suppressed,
                        45);
                }
                Log.Debug(
                    "[VS_SINGLE_VISUAL_PROBE] Effect={Effect} Source={Source} Confidence={Confidence:F3} Edge={Edge:F3} BrightLine={BrightLine:F3} Dark={Dark:F3} Flow={Flow:F3}",
                    slide.EffectId ?? "<none>",
                    source ?? "RuntimeFrame",
                    result.Snapshot.Confidence,
                    result.Snapshot.EdgeEnergy,
                    result.Snapshot.BrightLineScore,
                    result.DarkPocketScore,
                    result.FlowScore);
            }
        }

        /// <summary>
        /// Each metric logged is the larger of its visualProbe and sdProbe values; for example,
        /// confidences of 0.2 and 0.6 log as 0.6. The two boolean flags instead use the sdProbe
        /// value only as the default for the visualProbe lookup.
        /// </summary>
        private static void LogSingleVisualEvidenceCoverage(
            SlideRenderInfo slide,
            string source,
            string stage,
            bool success,
            bool fallbackUsed,
            string reason)
        {
            // Only a null slide is guarded here; the params dictionary is passed to Get as is.
            if (slide == null) return;

            var values = slide.EffectParams;
            double confidence = Math.Max(Get(values, "visualProbeConfidence", 0.0), Get(values, "sdProbeConfidence", 0.0));
            double edge = Math.Max(Get(values, "visualProbeEdgeEnergy", 0.0), Get(values, "sdProbeEdgeEnergy", 0.0));
            double bright = Math.Max(Get(values, "visualProbeBrightLineScore", 0.0), Get(values, "sdProbeBrightLineScore", 0.0));
            double dark = Math.Max(Get(values, "visualProbeDarkPocketScore", 0.0), Get(values, "sdProbeDarkPocketScore", 0.0));
            double flow = Math.Max(Get(values, "visualProbeFlowScore", 0.0), Get(values, "sdProbeFlowScore", 0.0));
            bool real = Get(values, "visualProbeRealImageAnalysis", Get(values, "sdProbeRealImageAnalysis", 0.0)) >= 0.5;
            bool runtimePass = Get(values, "visualProbeRuntimeMaskedRgba", Get(values, "sdProbeRuntimeMaskedRgba", 0.0)) >= 0.5;
            // The key includes the outcome, the fallback flag and the reason, so each distinct
            // result is throttled separately in 20-second windows.
            string key = $"VS:SingleVisualEvidenceCoverage:{slide.Id}:{slide.EffectId}:{stage}:{source}:{success}:{fallbackUsed}:{reason}";
            if (!LogThrottle.ShouldLog(key, TimeSpan.FromSeconds(20), out int suppressed)) return;
            if (suppressed > 0)
                Log.Debug("[GPU_LOG_THROTTLE_SUMMARY] Key={Key} Suppressed={Suppressed} WindowSec={WindowSec}", key, suppressed, 20);
            Log.Information(
                "[VISUAL_EVIDENCE_COVERAGE] Scope=SingleEffect Slide={SlideId} Effect={Effect} Source={Source} Stage={Stage} Success={Success} RealImageAnalysis={RealImageAnalysis} RuntimeMaskedRgba={RuntimeMaskedRgba} FallbackUsed={FallbackUsed} Reason={Reason} Confidence={Confidence:F3} Edge={Edge:F3} BrightLine={BrightLine:F3} Dark={Dark:F3} Flow={Flow:F3}",
                slide.Id ?? "<none>",
                slide.EffectId ?? "<none>",
                source ?? "<none>",
                stage ?? "<none>",
                success,
                real,
                runtimePass,
                fallbackUsed,
                string.IsNullOrWhiteSpace(reason) ? "<none>" : reason,
                confidence,
                edge,
                bright,
                dark,
                flow);
        }

        /// <summary>
        /// Beat runtime kernels are always ensured first, whatever the effect. AttentionSweep is
        /// then compiled from its HLSL file under the spec's kernel suffix.
        /// </summary>
        private static void TryEnsureRuntimeCompiledKernel(StackExecutableSpec spec)
        {
            // All SceneDirector Beat V2 FX are resolved first through
            // the emitted runtime-source table; do not compile tiny single-effect stubs for those IDs.
            TryEnsureSceneDirectorBeatRuntimeCompiledKernel(spec.KernelSuffix);

            // The ID comparison is case-insensitive, so any casing of the AttentionSweep ID
            // triggers the compile.
            if (string.Equals(spec.EffectId, "VS|SD.Local.AttentionSweep", StringComparison.OrdinalIgnoreCase))
            {
                RuntimePixelShaderCompiler.EnsureCompiled(
                    spec.KernelSuffix,
                    @"SceneDirector\VS.SD.AttentionSweep.hlsl");
            }
        }

        /// <summary>
        /// Returns true only when decoding succeeds and at least one layer exists. An empty decoded
        /// payload is still assigned to the out parameter even though the result is false.
        /// </summary>
        private static bool TryGetEffectStackPayload(SlideRenderInfo slide, out VideoStoryEffectStackPayload payload)
        {
            payload = null;
            // With a null slide the out payload stays null.
            if (slide == null) return false;
            if (!VideoStoryEffectStackPayloadCodec.TryDecode(slide.EffectStackPayloadJson, out payload) || payload == null)
                return false;
            return payload.Layers.Count > 0;
        }

        /// <summary>
        /// Applies the stack to the slide's frames and returns them. The surface chain takes
        /// priority; the legacy loop only runs when that chain returns null and the slide is not a
        /// Beat Lab overlay.
        /// </summary>
        private static async Task<IReadOnlyList<FrameContainer>> RunLayerStackAsync(
            GpuPixelKernelExecutor gpu,
            SlideRenderInfo slide,
            RenderJob job,
            CancellationToken ct,
            VideoStoryEffectStackPayload payload)
        {
            // A non-null surface-chain result is returned unchanged, and the legacy loop below is
            // skipped.
            var surfaceChainResult = await TryRunLayerStackSurfaceChainAsync(gpu, slide, job, ct, payload).ConfigureAwait(false);
            if (surfaceChainResult != null)
            {
                return surfaceChainResult;
            }
            // Beat Lab overlays must not degrade to the legacy stack, so a null chain result
            // becomes an exception instead of a fallback.
            if (IsBeatLabOverlayRuntime(slide))
            {
                Log.Error("[BEAT_LAB_SURFACE_CHAIN_REQUIRED_FAIL] Owner={Owner} Action=AbortInsteadOfLegacyStack Reason=SurfaceChainReturnedNull", payload.OwnerEffectId);
                throw new InvalidOperationException("[BEAT_LAB_SURFACE_CHAIN_REQUIRED_FAIL] Beat Lab FX requires the GPU surface-chain; legacy CPU/PassThrough fallback is blocked.");
            }

            // At 30 fps and 4.2 s this gives 126 frames, and the result is never below 1. A frame
            // rate of 0 therefore still requests one frame.
            int expectedFrameCount = Math.Max(1, (int)Math.Round(job.OutputSettings.FrameRate * slide.DurationSeconds));
            var frames = new List<FrameContainer>(
                await GetFramesOrSynthesizeImageAsync(gpu, slide, job, expectedFrameCount, ct).ConfigureAwait(false));
            // An empty frame list is returned as is, and no stack-run log is written.
            if (frames.Count == 0) return frames;

            int w = job.OutputSettings.Width;
            int h = job.OutputSettings.Height;
            // checked arithmetic makes an oversized output throw OverflowException instead of
            // wrapping; 1920x1080 gives 8,294,400 bytes.
            int expectedBytes = checked(w * h * 4);
            // This fps only drives the timing below; a non-positive frame rate falls back to 30
            // for that purpose.
            double fps = job.OutputSettings.FrameRate > 0 ? job.OutputSettings.FrameRate : 30.0;
            // A payload duration of 0.0001 s or less falls back to the slide's duration.
            double localDuration = payload.LocalDurationSeconds > 0.0001 ? payload.LocalDurationSeconds : slide.DurationSeconds;
            float seed = ResolveSeed(slide.EffectParams, 1337.0);
            // Counts only the layers that changed at least one frame.
            int appliedLayerCount = 0;

            // Layers run in payload order and each one reads frames already rewritten by the
            // earlier layers, so reordering the payload changes the output.
            foreach (var layer in payload.Layers)
            {
                ct.ThrowIfCancellationRequested();

                // The resolver returns the layer's ID unchanged and only adds logging for Deep
                // Motion carrier layers.
                var layerEffectId = ResolveStackEffectIdForDeepMotion(slide, layer.EffectId, payload.OwnerEffectId, "LegacyStackFrame");
                // A layer without an executable spec is skipped with a warning and does not count
                // as applied.
                if (!TryResolveStackExecutableSpec(layerEffectId, out var spec) || spec == null)
                {
                    Log.Warning(
                        "[VS_STACK_LAYER_SKIP] Owner={Owner} LayerEffect={LayerEffect} ResolvedLayerEffect={ResolvedLayerEffect} Reason=NoExecutableSpec",
                        payload.OwnerEffectId,
                        layer.EffectId ?? "<null>",
                        layerEffectId ?? "<null>");
                    continue;
                }
                // Each layer gets its own params composed from the slide params, the layer and the
                // spec.
                var layerParams = ComposeLayerEffectParams(slide.EffectParams, layer, spec);
                // Deep Motion classic-flow opacity is handled by HeroFxGraph V2.
                // Do not mutate flowOpacity here, otherwise canonical flowSignal
                // may disappear before the graph validation stage.

                double startSec = Math.Clamp(localDuration * Math.Clamp(layer.StartOffsetNormalized, 0.0, 1.0), 0.0, localDuration);
                // With a 4 s local duration, normalized offsets of 0.25 and 1.2 clamp to a window
                // from 1.0 s to 4.0 s.
                double endSec = Math.Clamp(localDuration * Math.Clamp(layer.EndOffsetNormalized, 0.0, 1.0), 0.0, localDuration);
                // Explicit startSec and endSec params override this computed window, and
                // fadeOutSec is filled in when it is absent.
                NormalizeLayerWindow(layerParams, ref startSec, ref endSec);
                // Windows no longer than 0.5 ms are skipped silently and do not count as applied.
                if (endSec <= startSec + 0.0005) continue;

                // The kernel is ensured once per layer, before its frame loop starts.
                TryEnsureRuntimeCompiledKernel(spec);

                bool changed = false;
                // A fresh smoother per layer keeps temporal state from carrying over between
                // layers.
                var smoother = new StoryTemporalFrameSmoother(spec.EffectId);
                // An exception anywhere in the loop abandons the rest of this layer. Frames
                // already replaced keep this layer's output, but the layer is not counted as
                // applied.
                try
                {
                    for (int i = 0; i < frames.Count; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        var current = frames[i];
                        var rgba = current.Frame.Data;
                        // A frame of the wrong size throws; the catch below turns this into a
                        // skipped layer.
                        if (rgba == null || rgba.Length != expectedBytes)
                            throw new InvalidOperationException("[VS_STACK_BAD_FRAME] Invalid RGBA frame size.");

                        // Time comes from the frame index, not from the frame timestamp, and both
                        // window ends are inclusive. For example, frame 45 at 30 fps is 1.5 s.
                        double t = i / fps;
                        if (t < startSec || t > endSec) continue;

                        var stackPlan = new StackLayerRuntimePlan
                        {
                            Layer = layer,
                            Spec = spec,
                            LayerParams = layerParams,
                            StartSec = startSec,
                            EndSec = endSec
                        };
                        // The masked region-of-interest probe runs on the exact bytes this layer
                        // is about to process.
                        TryApplyRuntimeMaskedRoiProbe(stackPlan, rgba, w, h, "LegacyStackFrame");
                        BuildLayerPass(w, h, fps, t, startSec, endSec, seed, layer, spec, layerParams, out var cb, out float fade, out var contract);
                        var output = gpu.Run(rgba, w, h, spec.KernelSuffix, cb);
                        // Blend weight combines the contract's intensity weight with the fade-out
                        // factor.
                        var blended = ApplyBlendMode(rgba, output, ResolveBlendMode(layerParams, spec), contract.IntensityWeight, fade, spec.EffectId, i);
                        // The delta is recorded between the input and the blended result before
                        // smoothing is applied.
                        RecordHeroFxGraphV2RealDeltaForLayer(layerParams, spec.EffectId, rgba, blended, w, h, t, "LegacyStackFrame");
                        // Smoothing receives the frame index so it can track successive frames
                        // within this layer.
                        blended = smoother.Apply(blended, i);
                        // The replacement keeps the original index, total and timestamp, and tags
                        // the buffer as "rgba".
                        frames[i] = new FrameContainer(
                            current.Index,
                            current.Total,
                            new RawFrame(blended, w, h, "rgba", current.Frame.Timestamp));
                        changed = true;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex,
                        "[VS_STACK_LAYER_GPU_FAIL] Owner={Owner} LayerEffect={LayerEffect} Kernel={Kernel} Action=SkipLayer",
                        payload.OwnerEffectId,
                        layer.EffectId,
                        spec.KernelSuffix);
                    continue;
                }

                if (changed)
                    appliedLayerCount++;
            }

            // Logged once per run after all layers, even when no layer applied.
            LogStackRun(payload, appliedLayerCount, localDuration, "[VS_STACK_RUN]");
            return frames;
        }



        /// <summary>
        /// Force-off and suppression flags override every later rule. Scene Director routing comes
        /// next, then Video Source with a BaseMotion intensity above 0.0001, and finally the owner
        /// check.
        /// </summary>
        private static bool ShouldRunBaseMotionUnderlayForStack(SlideRenderInfo slide, VideoStoryEffectStackPayload payload)
        {
            if (slide == null || payload == null) return false;

            var values = slide.EffectParams;
            if (Get(values, "baseMotionForceOff", 0.0) > 0.5) return false;
            if (Get(values, "baseMotionUnderlaySuppressed", 0.0) > 0.5) return false;

            // Scene-aware recommendations explicitly route camera life to BaseMotion.
            if (Get(values, "sceneDirectorVideoSourceFinalBaseMotion", 0.0) > 0.5) return true;
            // Either Scene Director flag alone enables the underlay.
            if (Get(values, "sceneDirectorCarrierPreservedHookMotion", 0.0) > 0.5) return true;

            // Video Source should use the same BaseMotion underlay as other V1 FX.
            // If the user explicitly chooses a motion/cartoon/parallax source, restore the base camera motion
            // below the selected carrier, matching effects such as Hidden Fires.
            bool videoSource = Get(values, "videoSourceMode", 0.0) > 0.5;
            if (videoSource && Get(values, "baseMotionIntensity", 0.0) > 0.0001)
                return true;

            // Carrier effects such as Playful Motion should keep their BaseMotion bed.
            return IsMotionStackOwner(payload.OwnerEffectId, slide.EffectId);
        }

        /// <summary>
        /// True when either the owner or the slide effect is a classic Cine carrier or exactly
        /// "VS|Motion.Stack", compared case-insensitively.
        /// </summary>
        private static bool IsMotionStackOwner(string ownerEffectId, string slideEffectId)
        {
            return IsClassicMotionCarrier(ownerEffectId)
                            || IsClassicMotionCarrier(slideEffectId)
                            || string.Equals(ownerEffectId, "VS|Motion.Stack", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(slideEffectId, "VS|Motion.Stack", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the constant buffer for one frame of one layer. The steps run in this order:
        /// fade, quality-contract clamp of the intensity (defaulting to the spec's intensity),
        /// parameter set, sanitizer, motion quality bridge, contract envelope, buffer.
        /// </summary>
        private static void BuildLayerPass(
            int w,
            int h,
            double fps,
            double t,
            double startSec,
            double endSec,
            float seed,
            VideoStoryEffectStackLayerPayload layer,
            StackExecutableSpec spec,
            Dictionary<string, double> layerParams,
            out byte[] cb,
            out float fade,
            out StoryShaderContractEnvelope contract)
        {
            // Progress within the layer window. For example, a window from 1 s to 4 s at t = 2.5
            // gives 0.5; the 0.001 floor avoids division by zero on empty windows.
            float motionT = (float)((t - startSec) / Math.Max(0.001, endSec - startSec));
            motionT = Math.Clamp(motionT, 0f, 1f);

            fade = ResolveLayerFade(t, endSec, layerParams);
            var effectQualityContract = StoryEffectQualityContractResolver.Resolve(
                spec.EffectId,
                layerParams,
                spec.KernelSuffix);
            float layerIntensity = effectQualityContract.ClampIntensity(
                (float)Get(layerParams, "intensity", spec.DefaultIntensity));
            var paramSet = BuildStackParamSet(
                layerParams,
                spec,
                motionT,
                layerIntensity,
                fade,
                seed,
                (float)t,
                (float)fps);
            paramSet = StoryEffectParamSanitizer.Apply(
                spec.EffectId,
                paramSet,
                effectQualityContract);
            paramSet = MotionShaderQualityBridge.Apply(spec.EffectId, paramSet, layerParams);
            contract = BuildContractEnvelope(layerParams, layer, spec);
            // The same clamped intensity, fade, seed and time feed both the parameter set and the
            // buffer header.
            cb = GpuStoryCbV2.Build(
                w, h,
                progress: motionT,
                intensity: layerIntensity,
                fade: fade,
                seed: seed,
                time: (float)t,
                p: paramSet,
                contract: contract);
        }

        /// <summary>
        /// Params win over the computed window when present; otherwise the computed bounds are
        /// written back so later steps see them.
        /// </summary>
        private static void NormalizeLayerWindow(
            Dictionary<string, double> layerParams,
            ref double startSec,
            ref double endSec)
        {
            if (!layerParams.ContainsKey("startSec")) layerParams["startSec"] = startSec;
            else startSec = layerParams["startSec"];

            if (!layerParams.ContainsKey("endSec")) layerParams["endSec"] = endSec;
            else endSec = layerParams["endSec"];

            // The default fade-out is 35% of the window, capped at 0.35 s. A 0.6 s window gets
            // 0.21 s and a 3 s window gets 0.35 s.
            if (!layerParams.ContainsKey("fadeOutSec"))
            {
                double dur = Math.Max(0.001, endSec - startSec);
                layerParams["fadeOutSec"] = Math.Min(0.35, dur * 0.35);
            }
        }

        /// <summary>
        /// Fade stays at 1 until the last fadeOutSec of the window, then falls linearly to 0 at
        /// endSec. For example, with an end of 4 s and a 0.35 s fade, t = 3.825 gives 0.5.
        /// </summary>
        private static float ResolveLayerFade(
            double t,
            double endSec,
            Dictionary<string, double> layerParams)
        {
            // The 0.18 s default applies only when fadeOutSec is absent; NormalizeLayerWindow
            // fills it in for stack layers.
            double fadeOut = Get(layerParams, "fadeOutSec", 0.18);
            // A fade-out of 0.001 s or less disables fading entirely.
            if (fadeOut <= 0.001 || t <= endSec - fadeOut) return 1f;
            return Math.Clamp((float)((endSec - t) / fadeOut), 0f, 1f);
        }

        private static void LogStackRun(
            VideoStoryEffectStackPayload payload,
            int appliedLayerCount,
            double localDuration,
            string tag)
        {
            // The key includes the layer and applied counts, so a run with a different applied
            // count logs immediately.
            var logKey = $"VS:StackRun:{payload.OwnerEffectId}:{payload.Layers.Count}:{appliedLayerCount}";
            var window = TimeSpan.FromSeconds(30);
            if (!LogThrottle.ShouldLog(logKey, window, out int suppressed)) return;
            if (suppressed > 0)
                Log.Debug("[GPU_LOG_THROTTLE_SUMMARY] Key={Key} Suppressed={Suppressed} WindowSec={WindowSec}", logKey, suppressed, window.TotalSeconds);
            Log.Debug("{Tag} Owner={Owner} Layers={LayerCount} Applied={Applied} Duration={Duration:F3}s",
                tag,
                payload.OwnerEffectId,
                payload.Layers.Count,
                appliedLayerCount,
                localDuration);
        }

        /// <summary>
        /// Rewrites the owner to BaseMotion Deep Motion when a Deep Motion slide, outside Video
        /// Source or skipped mode, has a classic carrier owner or a DeepMotionFlow plan. All other
        /// cases return the original owner.
        /// </summary>
        private static string ResolveEffectiveStackOwnerForDeepMotion(
            SlideRenderInfo slide,
            VideoStoryEffectStackPayload payload,
            List<StackLayerRuntimePlan> plans,
            string source)
        {
            string originalOwner = payload?.OwnerEffectId ?? "<none>";
            if (slide == null || payload == null || !IsDeepMotionSlide(slide))
                return originalOwner;

            var values = slide.EffectParams;
            if (Get(values, "videoSourceMode", 0.0) > 0.5 ||
                Get(values, "sceneDirectorDeepMotionVideoSkipped", 0.0) > 0.5)
            {
                return originalOwner;
            }

            bool carrierOwner = IsClassicMotionCarrier(originalOwner);
            // A null plan list counts as having no flow layer.
            bool flowInStack = plans?.Any(x => string.Equals(x.Spec?.EffectId, "VS|Motion.DeepMotionFlow", StringComparison.OrdinalIgnoreCase)) == true;
            if (!carrierOwner && !flowInStack)
                return originalOwner;

            // HeroFxGraph V2: Deep Motion camera ownership is BaseMotion-only.
            // Do not let classic Cine flow effects continue even as de-emphasized support signals.
            const string effective = "VS|BaseMotion.DeepMotion";
            // The log is throttled per slide, original owner and source in 12-second windows.
            string key = $"DEEP_MOTION_EFFECTIVE_CARRIER|{slide.Id}|{originalOwner}|{source}";
            if (LogThrottle.ShouldLog(key, TimeSpan.FromSeconds(12), out int suppressed))
            {
                if (suppressed > 0) Log.Debug("[GPU_LOG_THROTTLE_SUMMARY] Key={Key} Suppressed={Suppressed} WindowSec={WindowSec}", key, suppressed, 12);
                Log.Information("[DEEP_MOTION_EFFECTIVE_CARRIER] Slide={SlideId} OriginalOwner={OriginalOwner} EffectiveOwner={EffectiveOwner} FlowSuppressed={FlowSuppressed} Source={Source} Reason=BaseMotionOwnsCameraMotion",
                    slide.Id ?? "<none>", originalOwner, effective, flowInStack, source ?? "<none>");
            }
            return effective;
        }

        /// <summary>
        /// Always returns the given effect ID unchanged; for carrier layers on eligible Deep Motion
        /// slides it only logs that the skip decision lies elsewhere.
        /// </summary>
        private static string ResolveStackEffectIdForDeepMotion(
            SlideRenderInfo slide,
            string effectId,
            string ownerEffectId,
            string source)
        {
            if (slide == null || string.IsNullOrWhiteSpace(effectId) || !IsDeepMotionSlide(slide)) return effectId;

            var v = slide.EffectParams;
            if (Get(v, "videoSourceMode", 0.0) > 0.5 || Get(v, "sceneDirectorDeepMotionVideoSkipped", 0.0) > 0.5)
                return effectId;

            if (IsDeepMotionCarrierLayer(effectId))
            {
                string keep = $"DEEP_MOTION_CARRIER_RESOLVE_KEEP|{slide.Id}|{effectId}|{source}";
                if (LogThrottle.ShouldLog(keep, TimeSpan.FromSeconds(12), out int suppressed))
                {
                    if (suppressed > 0) Log.Debug("[GPU_LOG_THROTTLE_SUMMARY] Key={Key} Suppressed={Suppressed} WindowSec={WindowSec}", keep, suppressed, 12);
                    Log.Information("[DEEP_MOTION_CARRIER_RESOLVE_KEEP] Slide={SlideId} Owner={Owner} Effect={Effect} Source={Source} Reason=SkipDecisionMovedToSurfacePlans",
                        slide.Id ?? "<none>", ownerEffectId ?? "<none>", effectId, source ?? "<none>");
                }
            }
            return effectId;
        }

        /// <summary>
        /// Exact, case-insensitive match against the three Cine carrier IDs.
        /// </summary>
        private static bool IsClassicMotionCarrier(string effectId)
        {
            return string.Equals(effectId, "VS|Motion.CineAnchorFlow", StringComparison.OrdinalIgnoreCase)
                || string.Equals(effectId, "VS|Motion.CineHookPulse", StringComparison.OrdinalIgnoreCase)
                || string.Equals(effectId, "VS|Motion.CinePayoffLock", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The carrier set plus DeepMotionFlow.
        /// </summary>
        private static bool IsDeepMotionCarrierLayer(string effectId)
        {
            return IsClassicMotionCarrier(effectId)
                || string.Equals(effectId, "VS|Motion.DeepMotionFlow", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns false for every frame, so no proof samples are taken.
        /// </summary>
        private static bool ShouldTakeGpuResidentNv12ProofSample(int frameIndex, int frameCount)
        {
            // Proof samples stay on the per-frame pure-GPU path only.
            // Whole-clip GPU-chain rendering still needs a dedicated multi-frame GPU chain implementation.
            return false;
        }

        /// <summary>
        /// Requires a non-Beat owner, at least one of the three NV12 backend flags, all five
        /// streaming and zero-copy flags, and positive even dimensions for NV12 chroma subsampling.
        /// For example, 1920x1080 passes but 1921x1080 does not.
        /// </summary>
        private static bool ShouldUseGpuResidentNv12FastPath(RenderJob job, string effectiveOwnerEffectId, int width, int height)
        {
            var settings = job?.OutputSettings;
            if (settings == null) return false;
            if (IsBeatFxOwner(effectiveOwnerEffectId)) return false;
            if (!settings.EnableNativeGpuTrueSurfaceMp4Backend && !settings.RequireNativeGpuNv12EncoderSurface && !settings.RequireNativeGpuFinalOutputNv12Handoff) return false;
            if (!settings.EnableStreamingRenderCore || !settings.EnableActiveGpuFrameContract || !settings.PreferGpuResidentIntermediateFrames || !settings.PreferGpuNv12OutputPrep || !settings.EnableZeroCopyPath) return false;
            return width > 0 && height > 0 && (width & 1) == 0 && (height & 1) == 0;
        }

        private static bool TryUseMixedDirectNv12VideoSourceDecode(
            SlideRenderInfo slide,
            RenderJob job,
            bool baseMotionUnderlayEnabled,
            List<StackLayerRuntimePlan> plans,
            double fps,
            int targetFrameCount,
            CancellationToken ct,
            out Task<List<FrameContainer>> decodeTask)
        {
            // The out task is a completed empty list before any early return, so callers can await
            // it safely even when this method returns false.
            decodeTask = Task.FromResult(new List<FrameContainer>());
            // Only video primary sources can take the mixed decode.
            if ((slide?.PrimarySource as VideoMediaSource) == null) return false;
            var settings = job?.OutputSettings;
            if (settings == null) return false;
            if (!settings.EnableMixedRgbaNv12VideoSourceDecode)
            {
                LogMixedDecodeSkip(job, targetFrameCount, 0, targetFrameCount, "SettingDisabled");
                return false;
            }
            // Each skip log records the frame split; a value of all frames in the active slot
            // marks a reason that forces RGBA on every frame.
            if (baseMotionUnderlayEnabled)
            {
                // BaseMotion underlay operates over the full sampled frame and cannot consume a
                // NV12 video-source frame without converting it first. Use the RGBA resident path.
                LogMixedDecodeSkip(job, targetFrameCount, targetFrameCount, 0, "BaseMotionUnderlayRequiresRgbaEveryFrame");
                return false;
            }
            if (plans == null || plans.Count == 0)
            {
                LogMixedDecodeSkip(job, targetFrameCount, 0, targetFrameCount, "NoStackPlansInSurfaceChain");
                return false;
            }
            // A Beat FX match on either the spec ID or the raw layer ID blocks the mixed decode.
            if (plans.Any(x => IsBeatFxOwner(x.Spec?.EffectId) || IsBeatFxOwner(x.Layer?.EffectId)))
            {
                // The GPU beat kernels sample current/previous/future RGBA to derive
                // continuous beat motion. NV12 is only valid for inactive/passthrough frames;
                // using it here creates isolated-frame or alternating-color behavior.
                LogMixedDecodeSkip(job, targetFrameCount, targetFrameCount, 0, "BeatFxRequiresContinuousColorCarrierNoNv12MixedDecode");
                return false;
            }
            if (!settings.EnableDirectNv12VideoPassThroughDecode || !settings.EnableStreamingRenderCore || !settings.PreferGpuNv12OutputPrep)
            {
                LogMixedDecodeSkip(job, targetFrameCount, 0, targetFrameCount, "DirectNv12EncoderPathDisabled");
                return false;
            }

            // Active frames fall inside at least one plan window; only the remaining inactive
            // frames can stay NV12.
            int activeFrames = CountStackActiveFrames(plans, fps, targetFrameCount);
            int inactiveFrames = Math.Max(0, targetFrameCount - activeFrames);
            // When every frame is active, mixed decoding brings no benefit, so the RGBA path is
            // kept.
            if (inactiveFrames <= 0)
            {
                LogMixedDecodeSkip(job, targetFrameCount, activeFrames, inactiveFrames, "NoInactiveFramesFullClipHeroFxRequiresRgba");
                return false;
            }
            // For example, 150 frames with 90 active leaves 60 inactive, logged as a ratio of
            // 40.0%.
            Log.Information(
                "[VS_STACK_MIXED_DECODE_PLAN] JobId={JobId} Frames={Frames} ActiveRgba={ActiveRgba} InactiveDirectNv12={InactiveNv12} Ratio={InactiveRatio:P1} Reason=Inactive video-source frames bypass CPU RGBA bridge and stay encoder-ready NV12.",
                job.JobId,
                targetFrameCount,
                activeFrames,
                inactiveFrames,
                targetFrameCount <= 0 ? 0.0 : inactiveFrames / (double)targetFrameCount);

            // The predicate converts each frame index to seconds through fps and reports whether
            // that time falls in any plan window.
            decodeTask = VideoStoryFrameDecodeHelper.DecodeVideoFramesMixedForEncoderAsync(
                (VideoMediaSource)slide.PrimarySource,
                slide,
                job,
                targetFrameCount,
                frameIndex => IsStackFrameInAnyPlan(plans, frameIndex / fps),
                ct);
            // True here means the returned task performs the mixed decode rather than holding the
            // placeholder empty list.
            return true;
        }
    }
}
