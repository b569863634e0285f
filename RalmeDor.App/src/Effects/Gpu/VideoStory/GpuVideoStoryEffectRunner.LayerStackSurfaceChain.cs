/*
 * Renders a slide's layered effect stack by building a list of GPU kernel passes for each output
 * frame and running those passes on the frame data. TryRunLayerStackSurfaceChainAsync is the entry
 * point. It first builds the layer plans, then tries the still-image path, which uploads one
 * source image and runs every frame's pass list against it. If that path declines or fails, it
 * decodes or synthesizes the frames and applies the passes to each active frame in place. A null
 * result tells the caller to use the legacy stack. Beat Lab slides throw instead of returning
 * null, and after the loop they must pass a check that every frame carries a live D3D11 encoder
 * texture.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.App.Effects.Gpu.VideoStory.Transitions;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;
using RalmeDor.App.RenderEngineV2.VideoStory;
using Vortice.Direct3D11;

namespace RalmeDor.App.Effects.Gpu.VideoStory
{
    public static partial class GpuVideoStoryEffectRunner
    {
        /// <summary>
        /// Does nothing when there is no job. Negative counts are clamped to zero and a null reason
        /// is logged as "Unknown", so the structured log fields are always well formed.
        /// </summary>
        private static void LogMixedDecodeSkip(RenderJob? job, int frames, int activeRgba, int inactiveNv12, string reason)
        {
            if (job == null) return;
            Log.Information(
                "[VS_STACK_MIXED_DECODE_SKIP] JobId={JobId} Frames={Frames} ActiveRgba={ActiveRgba} InactiveDirectNv12={InactiveNv12} Reason={Reason} Note=This is expected when a full-clip HeroFX covers every frame; without native GPU-resident decode, those frames still need RGBA input.",
                job.JobId,
                Math.Max(0, frames),
                Math.Max(0, activeRgba),
                Math.Max(0, inactiveNv12),
                reason ?? "Unknown");
        }

        /// <summary>
        /// Samples frame i at time i / fps and counts the samples that fall inside any plan. For
        /// example, at 30 fps over 90 frames with one plan spanning 1.0–2.0 s, frames 30 through 60
        /// match, giving 31 frames, because both ends are inclusive.
        /// </summary>
        private static int CountStackActiveFrames(List<StackLayerRuntimePlan> plans, double fps, int frameCount)
        {
            int count = 0;
            for (int i = 0; i < frameCount; i++)
            {
                if (IsStackFrameInAnyPlan(plans, i / fps)) count++;
            }
            return count;
        }

        /// <summary>
        /// Returns false for a null or empty plan list, and skips null entries. Each plan's window
        /// is widened by 0.5 ms on both sides, so a frame time computed as i / fps that lands a
        /// hair past a boundary because of floating-point rounding still counts as inside.
        /// </summary>
        private static bool IsStackFrameInAnyPlan(List<StackLayerRuntimePlan> plans, double t)
        {
            if (plans == null || plans.Count == 0) return false;
            for (int i = 0; i < plans.Count; i++)
            {
                StackLayerRuntimePlan plan = plans[i];
                if (plan == null) continue;
                if (t >= plan.StartSec - 0.0005 && t <= plan.EndSec + 0.0005) return true;
            }
            return false;
        }

        /// <summary>
        /// Fast path for slides whose primary source is a still image: the image is loaded once,
        /// and each frame's pass list runs against that single source. It returns false, leaving
        /// frames null, when output settings are missing, when the source is not an image with a
        /// path, or when any step inside the try fails. The caller then continues with the
        /// per-frame chain. Cancellation is rethrown rather than turned into a false result.
        /// </summary>
        private static bool TryRunLayerStackStaticSourceSurfaceChain(
            GpuPixelKernelExecutor gpu,
            SlideRenderInfo slide,
            RenderJob job,
            CancellationToken ct,
            VideoStoryEffectStackPayload payload,
            List<StackLayerRuntimePlan> plans,
            out IReadOnlyList<FrameContainer> frames)
        {
            frames = null;
            if (job.OutputSettings == null) return false;
            ImageMediaSource imageSource = slide.PrimarySource as ImageMediaSource;
            if (imageSource == null || string.IsNullOrWhiteSpace(imageSource.PhysicalPath)) return false;

            // Frame count is the rounded product of frame rate and duration, with a minimum of
            // one. For example, 30 fps × 2.5 s gives 75 frames. A zero frame rate still yields one
            // frame.
            int frameCount = Math.Max(1, (int)Math.Round(job.OutputSettings.FrameRate * slide.DurationSeconds));
            int width = job.OutputSettings.Width;
            int height = job.OutputSettings.Height;
            // The size is computed in checked arithmetic, so oversized dimensions raise
            // OverflowException. This line sits outside the try, so that exception reaches the
            // caller instead of causing a false return.
            int frameSize = checked(width * height * 4);
            // Frame times use a 30 fps fallback when the configured rate is not positive. This
            // keeps the i / fps divisions below finite.
            double fps = job.OutputSettings.FrameRate > 0 ? job.OutputSettings.FrameRate : 30.0;
            float seed = ResolveSeed(slide.EffectParams, 1337.0);
            float baseMotionIntensity = ResolveBaseMotionIntensity(slide);
            try
            {
                LogBaseMotionRuntime(slide, baseMotionIntensity);
                var source = VsTransitionImageLoader.LoadImageAsRgbaCover(imageSource.PhysicalPath, width, height);
                // The loader returns the source cropped to cover the output size. Anything other
                // than exactly width × height × 4 bytes would misalign the per-frame chain, so it
                // is treated as a failure and handled by the catch.
                if (source.Length != frameSize)
                {
                    throw new InvalidOperationException($"[VS_STACK_STATIC_SOURCE_BAD_SOURCE] Loaded image RGBA size does not match output size.");
                }

                // These three steps run once, before the frame loop, against the single loaded
                // image. Anything they change on the plans is already in place when
                // BuildActiveSurfacePasses reads the plans for each frame.
                EnsureRuntimeMaskedRoiProbeForAllPlans(plans, source, width, height, "StaticSourceImage");
                var imageProfile = TryEstimateImageMotionDepthProfile(slide, source, width, height, "StaticSourceImage");
                ApplyImageMotionDepthProfileToPlans(plans, imageProfile, "StaticSourceImage");

                var perFramePasses = new List<IReadOnlyList<GpuKernelSurfacePass>>(frameCount);
                var timestamps = new List<TimeSpan>(frameCount);
                int affected = 0, activePassTotal = 0, baseMotionFrames = 0, stackPassTotal = 0;
                for (int i = 0; i < frameCount; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    float t = (float)(i / fps);
                    // Progress runs from 0 on the first frame to 1 on the last. For example, over
                    // 75 frames, frame 37 gets 37/74 = 0.5. A single-frame slide uses 1 so that
                    // the motion shows its end state.
                    float localProgress = frameCount <= 1 ? 1f : (float)i / (frameCount - 1);
                    // The capacity covers one optional base-motion pass plus at most one pass per
                    // plan.
                    var passes = new List<GpuKernelSurfacePass>(plans.Count + 1);
                    // The base-motion pass goes first in the list, so the stack's layer passes
                    // operate on the moved image.
                    if (baseMotionIntensity > 0.0001f)
                    {
                        var baseBytes = BuildBaseMotionConstantBuffer(slide, job, seed, baseMotionIntensity, localProgress, t, imageProfile);
                        string baseKernel = ResolveBaseMotionKernelSuffix(slide);
                        passes.Add(new GpuKernelSurfacePass(baseKernel, baseBytes, "VS|BaseMotion"));
                        baseMotionFrames++;
                    }

                    var activePasses = BuildActiveSurfacePasses(plans, width, height, fps, t, seed, source, "StaticSourceImage");
                    if (activePasses.Count > 0)
                    {
                        passes.AddRange(activePasses);
                        stackPassTotal += activePasses.Count;
                    }

                    // A frame counts as affected only when it received at least one pass.
                    // activePassTotal sums base-motion and stack passes together, while
                    // stackPassTotal counts stack passes alone.
                    if (passes.Count > 0)
                    {
                        affected++;
                        activePassTotal += passes.Count;
                    }

                    // Every frame gets an entry, even an empty pass list. This keeps
                    // perFramePasses and timestamps index-aligned with frameCount, which is what
                    // the packet count check below relies on.
                    perFramePasses.Add(passes);
                    timestamps.Add(TimeSpan.FromSeconds(t));
                }

                // Whether the executor also prepares an NV12 surface is decided once for the whole
                // slide from the job and output size.
                bool prepareNv12StaticSurface = ShouldPrepareStaticSourcePreferredNv12(job, width, height);
                var packets = gpu.RunStaticSourceReplaceChainFramePackets(source, width, height, perFramePasses, timestamps, prepareNv12StaticSurface);
                // The executor must return one packet per requested frame. A shorter or longer
                // list is thrown so the catch can fall back instead of emitting misnumbered
                // frames.
                if (packets.Count != frameCount)
                {
                    throw new InvalidOperationException($"[VS_STACK_STATIC_SOURCE_COUNT_MISMATCH] Expected={frameCount} Actual={packets.Count}");
                }

                var output = new List<FrameContainer>(frameCount);
                int cpuBoundaryStaticFrames = 0;
                int gpuOnlyPreferredStaticFrames = 0;
                for (int i = 0; i < packets.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var packet = packets[i];
                    // A packet is used as a CPU frame only when its data is a full-size RGBA
                    // buffer. Only those frames feed the real-delta recording, which compares each
                    // output against the shared source. All other packets are wrapped as GPU-only
                    // frames.
                    if (packet.HasCpuFrame && packet.CpuFrame?.Data != null && packet.CpuFrame.Data.Length == frameSize)
                    {
                        cpuBoundaryStaticFrames++;
                        double frameTime = i / fps;
                        RecordHeroFxGraphV2RealDeltaForPlans(
                            plans,
                            source,
                            packet.CpuFrame.Data,
                            width,
                            height,
                            frameTime,
                            "StaticImageOneUpload");

                        output.Add(new FrameContainer(i, frameCount, packet.CpuFrame, packet));
                    }
                    else
                    {
                        gpuOnlyPreferredStaticFrames++;
                        output.Add(FrameContainer.FromGpuPacket(i, frameCount, packet));
                    }
                }
                // The owner is resolved after the frames are produced. It is used only for logging
                // here.
                string effectiveOwner = ResolveEffectiveStackOwnerForDeepMotion(slide, payload, plans, "StaticImageOneUpload");

                Log.Information(
                    "[VS_STACK_STATIC_SOURCE_CHAIN_OK] Slide={SlideId} Owner={Owner} EffectiveOwner={EffectiveOwner} Layers={Layers} Frames={Frames} AffectedFrames={AffectedFrames} Passes={Passes} BaseMotionPasses={BaseMotionPasses} StackPasses={StackPasses} Source=StaticImageOneUpload Readback=NoCpuBoundary PacketProducer=StaticSurfaceGpuResidentPreferredEncoderSurface CpuBoundaryFrames={CpuBoundaryFrames} GpuOnlyFrames={GpuOnlyFrames}",
                    slide.Id ?? "<none>",
                    payload.OwnerEffectId ?? "<none>",
                    effectiveOwner,
                    plans.Count,
                    frameCount,
                    affected,
                    activePassTotal,
                    baseMotionFrames,
                    stackPassTotal,
                    cpuBoundaryStaticFrames,
                    gpuOnlyPreferredStaticFrames);
                LogFinalLocalStackCoverage(
                    "StaticImageOneUpload",
                    slide,
                    payload,
                    plans,
                    affected,
                    activePassTotal,
                    baseMotionFrames,
                    stackPassTotal);

                frames = output;
                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The plans are flagged before returning false, so the next path (the per-frame
                // chain in the caller) sees this failure recorded on the same plan objects.
                MarkHeroFxMultiPassFallbackNotTrusted(plans, "StaticImageOneUpload", ex.Message);

                Log.Warning(
                    ex,
                    "[VS_STACK_STATIC_SOURCE_CHAIN_FALLBACK] Slide={SlideId} Owner={Owner} Action=LegacyStackSurfaceChain Reason={Reason}",
                    slide.Id ?? "<none>",
                    payload.OwnerEffectId ?? "<none>",
                    ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs the effect stack for one slide and returns the frames, with affected frames
        /// replaced by GPU packets. It returns null when the caller should use the legacy stack:
        /// missing output settings, no usable plans and no base motion, or a failure in the frame
        /// loop. For Beat Lab overlay slides, each of those cases throws instead, so a clean
        /// pass-through is never produced silently.
        /// </summary>
        private static async Task<IReadOnlyList<FrameContainer>?> TryRunLayerStackSurfaceChainAsync(
            GpuPixelKernelExecutor gpu,
            SlideRenderInfo slide,
            RenderJob job,
            CancellationToken ct,
            VideoStoryEffectStackPayload payload)
        {
            if (job.OutputSettings == null)
            {
                if (IsBeatLabOverlayRuntime(slide))
                {
                    throw new InvalidOperationException("[BEAT_LAB_SURFACE_CHAIN_REQUIRED_FAIL] Output settings missing; Beat Lab FX refuses silent PassThrough.");
                }
                return null;
            }

            float seed = ResolveSeed(slide.EffectParams, 1337.0);
            float baseMotionIntensity = ResolveBaseMotionIntensity(slide);
            // The base-motion underlay runs only when its intensity is above the small threshold
            // and the stack allows it. This flag later decides whether frames outside every plan
            // window are still processed.
            bool baseMotionUnderlayEnabled = baseMotionIntensity > 0.0001f &&
                                             ShouldRunBaseMotionUnderlayForStack(slide, payload);

            // When no surface plans can be built but the base-motion underlay is enabled, the
            // chain continues with an empty plan list. Every frame then receives only the
            // base-motion pass.
            if (!TryBuildReplaceSurfacePlans(slide, payload, out var plans))
            {
                if (!baseMotionUnderlayEnabled)
                {
                    if (IsBeatLabOverlayRuntime(slide))
                    {
                        throw new InvalidOperationException("[BEAT_LAB_SURFACE_CHAIN_REQUIRED_FAIL] Beat Lab FX payload had no executable GPU surface plans; refusing silent PassThrough.");
                    }
                    return null;
                }

                plans = new List<StackLayerRuntimePlan>();
            }

            // The still-image path is tried first. It returns false for non-image sources and on
            // its own failures, and execution then continues into the per-frame chain with the
            // same plans.
            if (TryRunLayerStackStaticSourceSurfaceChain(gpu, slide, job, ct, payload, plans, out var staticFrames) && staticFrames != null)
            {
                return staticFrames;
            }


            // These values are derived the same way as in the still-image path, so frame timing
            // matches whichever path runs.
            int frameCount = Math.Max(1, (int)Math.Round(job.OutputSettings.FrameRate * slide.DurationSeconds));
            int width = job.OutputSettings.Width;
            int height = job.OutputSettings.Height;
            int frameSize = checked(width * height * 4);
            double fps = job.OutputSettings.FrameRate > 0 ? job.OutputSettings.FrameRate : 30.0;
            IReadOnlyList<FrameContainer> frames;
            // When mixed direct-NV12 decoding applies, its task supplies the frames. Otherwise,
            // frames come from the general source, which may be decoded video or a synthesized
            // image sequence.
            if (TryUseMixedDirectNv12VideoSourceDecode(slide, job, baseMotionUnderlayEnabled, plans, fps, frameCount, ct, out var mixedFramesTask))
            {
                frames = await mixedFramesTask.ConfigureAwait(false);
            }
            else
            {
                frames = await GetFramesOrSynthesizeImageAsync(gpu, slide, job, frameCount, ct).ConfigureAwait(false);
            }
            // The frames are copied into a mutable list, so affected entries can be swapped for
            // new containers without touching the source list.
            var mutableFrames = new List<FrameContainer>(frames);

            // An empty frame list is returned as-is rather than as null, so it does not trigger
            // the legacy fallback.
            if (mutableFrames.Count == 0) return mutableFrames;
            if (baseMotionUnderlayEnabled)
            {
                LogBaseMotionRuntime(slide, baseMotionIntensity);
            }

            int affected = 0;
            int stackOnlyActivePasses = 0;
            int baseMotionPasses = 0;
            int stackPassTotal = 0;
            string effectiveStackOwner = ResolveEffectiveStackOwnerForDeepMotion(slide, payload, plans, "VideoOrDynamicFrameChain");
            // A job that needs CPU-boundary frames disables the GPU-resident NV12 fast path for
            // every frame. The same flag is passed to each pass run.
            bool requiresCpuBoundary = RalmeDor.Core.RenderEngineV2.Gpu.GpuFrameBoundaryCompatibility.RequiresCpuBoundaryFrames(job, out string boundaryReason);
            bool useGpuResidentNv12FastPath = !requiresCpuBoundary && ShouldUseGpuResidentNv12FastPath(job, effectiveStackOwner, width, height);
            int gpuResidentNv12FastPathFrames = 0;
            try
            {
                for (int i = 0; i < mutableFrames.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    double t = i / fps;

                    // Frames outside every plan window keep their original container untouched,
                    // unless the base-motion underlay needs to process every frame.
                    if (!baseMotionUnderlayEnabled && !IsStackFrameInAnyPlan(plans, t)) continue;

                    RawFrame frame = mutableFrames[i].Frame;
                    GpuFramePacket? gpuPacket = mutableFrames[i].GpuPacket;
                    byte[]? rgba = frame.Data;
                    // CPU input counts as usable only when it is a full-size buffer tagged "rgba",
                    // compared case-insensitively. Otherwise the frame must carry a GPU-resident
                    // packet.
                    bool rgbaUsable = rgba != null && rgba.Length == frameSize && string.Equals(frame.PixelFormat, "rgba", StringComparison.OrdinalIgnoreCase);
                    if (!rgbaUsable)
                    {
                        // A frame with neither usable RGBA nor a GPU frame cannot feed the passes.
                        // The throw is caught below, which leads to a Beat Lab abort or a legacy
                        // fallback.
                        if (gpuPacket?.HasGpuFrame != true)
                        {
                            throw new InvalidOperationException("[VS_STACK_SURFACE_BAD_FRAME] Active effect frame did not provide RGBA input or a GPU-resident packet.");
                        }

                    }

                    // Progress here uses the actual number of returned frames rather than the
                    // computed frameCount, so it still reaches 1 on the last frame if the source
                    // yields a different count.
                    float localProgress = mutableFrames.Count <= 1 ? 1f : (float)i / (mutableFrames.Count - 1);

                    var passes = new List<GpuKernelSurfacePass>(plans.Count + (baseMotionUnderlayEnabled ? 1 : 0));
                    if (baseMotionUnderlayEnabled)
                    {
                        // Unlike the still-image path, no image motion-depth profile is passed
                        // here, because there is no single source image to estimate it from.
                        var baseBytes = BuildBaseMotionConstantBuffer(slide, job, seed, baseMotionIntensity, localProgress, (float)t);
                        string baseKernel = ResolveBaseMotionKernelSuffix(slide);
                        passes.Add(new GpuKernelSurfacePass(baseKernel, baseBytes, "VS|BaseMotion"));
                        baseMotionPasses++;
                    }

                    // RGBA is handed to the layer pass builder only when it passed the usability
                    // check above. Otherwise null is passed, and the passes rely on the GPU input
                    // alone.
                    var activePasses = BuildActiveSurfacePasses(
                        plans,
                        width,
                        height,
                        fps,
                        t,
                        seed,
                        rgbaUsable ? rgba : null,
                        "DynamicFrame");
                    if (activePasses.Count > 0)
                    {
                        passes.AddRange(activePasses);
                        stackOnlyActivePasses += activePasses.Count;
                    }

                    if (passes.Count > 0)
                    {
                        // The fast path is used only for frames that are not chosen as proof
                        // samples. Proof-sample frames, and fast-path attempts that return no
                        // usable surface, go through the regular path below with the same pass
                        // list.
                        if (useGpuResidentNv12FastPath && !ShouldTakeGpuResidentNv12ProofSample(i, mutableFrames.Count))
                        {
                            var fastPacket = RunEffectPassesFromBestAvailableInput(
                                gpu,
                                mutableFrames[i],
                                rgba,
                                width,
                                height,
                                passes,
                                frame.Timestamp,
                                $"VideoOrDynamicFrameChain:{effectiveStackOwner}:{i}",
                                requiresCpuBoundary);

                            gpu.TryAttachPreferredEncoderSurface(fastPacket, $"VideoOrDynamicFrameChain:{effectiveStackOwner}:{i}:PreferredEncoderSurface");
                            if (!TryAcceptBeatFxSurfaceOutput(
                                    fastPacket,
                                    mutableFrames[i],
                                    effectiveStackOwner,
                                    i,
                                    $"VideoOrDynamicFrameChain:{effectiveStackOwner}:{i}",
                                    out string fastRejectReason))
                            {
                                // A rejected output is disposed, and the frame keeps its original
                                // container. It is not counted as affected, and the regular path
                                // is not retried for it.
                                fastPacket.Dispose();
                                continue;
                            }


                            // The fast path accepts either an attached encoder surface or a GPU
                            // frame. Only when it has neither is the packet disposed and the frame
                            // rerun through the regular path.
                            if (fastPacket.HasPreferredEncoderSurfaceFrame || fastPacket.HasGpuFrame)
                            {
                                // The old packet is disposed before the container is replaced,
                                // because once the list entry is overwritten nothing else here
                                // still refers to it.
                                DisposeReplacedSourcePacket(mutableFrames[i], fastPacket);
                                mutableFrames[i] = FrameContainer.FromGpuPacket(mutableFrames[i].Index, mutableFrames[i].Total, fastPacket);
                                affected++;
                                stackPassTotal += passes.Count;
                                gpuResidentNv12FastPathFrames++;
                                continue;
                            }

                            fastPacket.Dispose();
                        }

                        var nextPacket = RunEffectPassesFromBestAvailableInput(
                            gpu,
                            mutableFrames[i],
                            rgba,
                            width,
                            height,
                            passes,
                            frame.Timestamp,
                            $"VideoOrDynamicFrameChain:{effectiveStackOwner}:{i}",
                            requiresCpuBoundary);

                        gpu.TryAttachPreferredEncoderSurface(nextPacket, $"VideoOrDynamicFrameChain:{effectiveStackOwner}:{i}:PreferredEncoderSurface");
                        if (!TryAcceptBeatFxSurfaceOutput(
                                nextPacket,
                                mutableFrames[i],
                                effectiveStackOwner,
                                i,
                                $"VideoOrDynamicFrameChain:{effectiveStackOwner}:{i}",
                                out string rejectReason))
                        {
                            nextPacket.Dispose();
                            continue;
                        }

                        // The regular path must return a GPU-resident frame. A packet without one
                        // is thrown into the catch rather than stored.
                        if (!nextPacket.HasGpuFrame)
                        {
                            throw new InvalidOperationException("[VS_STACK_SURFACE_GPU_TRUTH_MISSING] Dynamic stack pass did not return a GPU-resident frame.");
                        }

                        DisposeReplacedSourcePacket(mutableFrames[i], nextPacket);
                        mutableFrames[i] = FrameContainer.FromGpuPacket(mutableFrames[i].Index, mutableFrames[i].Total, nextPacket);
                        affected++;
                        stackPassTotal += passes.Count;
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Frames already replaced earlier in the loop remain in mutableFrames, but they
                // are not returned on this path: Beat Lab slides rethrow with the original message
                // attached, and all other slides return null for the legacy stack.
                MarkHeroFxMultiPassFallbackNotTrusted(plans, "VideoOrDynamicFrameChain", ex.Message);

                if (IsBeatLabOverlayRuntime(slide))
                {
                    Log.Error(
                        ex,
                        "[BEAT_LAB_SURFACE_CHAIN_REQUIRED_FAIL] Owner={Owner} Action=AbortInsteadOfCleanPassThrough Reason={Reason}",
                        payload.OwnerEffectId,
                        ex.Message);
                    throw new InvalidOperationException("[BEAT_LAB_SURFACE_CHAIN_REQUIRED_FAIL] Beat Lab FX surface-chain failed; silent clean/PassThrough output is blocked. " + ex.Message, ex);
                }

                Log.Warning(ex, "[VS_STACK_SURFACE_CHAIN_FAIL] Owner={Owner} Action=FallbackToLegacyStack", payload.OwnerEffectId);
                return null;
            }

            bool beatLabRuntime = IsBeatLabOverlayRuntime(slide);
            bool beatVariantPreview = IsBeatVariantPreviewRuntime(slide, job);

            // The encoder handoff check runs only for full Beat Lab renders. The low-resolution
            // variant preview skips it and only logs the skip.
            if (beatLabRuntime && !beatVariantPreview)
            {
                EnsureBeatLabEncoderSurfaceHandoffForAllFrames(
                    mutableFrames,
                    effectiveStackOwner,
                    width,
                    height,
                    fps);
            }
            else if (beatLabRuntime && beatVariantPreview)
            {
                Log.Information(
                    "[BEAT_VARIANT_PREVIEW_ENCODER_HANDOFF_SKIP] Owner={Owner} Frames={Frames} AffectedFrames={AffectedFrames} Passes={Passes} Reason=Low-res 4-variant preview keeps CPU RGBA boundary for inactive carrier frames; active FX frames remain materialized in returned frame packets.",
                    effectiveStackOwner,
                    mutableFrames.Count,
                    affected,
                    stackPassTotal);
            }

            // Beat Lab slides with at least one plan must have affected at least one frame with at
            // least one pass. Otherwise the output would be an unmodified clip, and the method
            // throws instead of returning it.
            if (beatLabRuntime && plans.Count > 0)
            {
                if (affected <= 0 || stackPassTotal <= 0)
                {
                    Log.Error(
                        "[BEAT_LAB_SURFACE_CHAIN_ZERO_EFFECT_FAIL] Owner={Owner} EffectiveOwner={EffectiveOwner} Layers={Layers} Frames={Frames} Passes={Passes} Action=AbortInsteadOfCleanPassThrough",
                        payload.OwnerEffectId,
                        effectiveStackOwner,
                        plans.Count,
                        affected,
                        stackPassTotal);
                    throw new InvalidOperationException("[BEAT_LAB_SURFACE_CHAIN_ZERO_EFFECT_FAIL] Beat Lab FX produced no affected GPU frames; refusing clean output.");
                }
            }

            Log.Information(
                "[VS_STACK_SURFACE_CHAIN_RUN] Owner={Owner} EffectiveOwner={EffectiveOwner} Layers={Layers} Frames={Frames} Passes={Passes} BaseMotion={BaseMotion} BaseMotionPasses={BaseMotionPasses} StackPasses={StackPasses} GpuResidentNv12FastPath={GpuResidentNv12FastPath} FastPathFrames={FastPathFrames} Source=VideoOrDynamicFrameChain",
                payload.OwnerEffectId,
                effectiveStackOwner,
                plans.Count,
                affected,
                stackPassTotal,
                baseMotionUnderlayEnabled ? "On" : "Off",
                baseMotionPasses,
                stackOnlyActivePasses,
                useGpuResidentNv12FastPath,
                gpuResidentNv12FastPathFrames);
            LogFinalLocalStackCoverage(
                "VideoOrDynamicFrameChain",
                slide,
                payload,
                plans,
                affected,
                stackPassTotal,
                baseMotionPasses,
                stackOnlyActivePasses);

            if (IsBeatLabOverlayRuntime(slide))
            {
                Log.Information(
                    "[BEAT_LAB_ALL_GREEN_EXECUTION_PROOF] EffectOwner={Owner} Frames={Frames} AffectedFrames={AffectedFrames} Passes={Passes} GpuExecuted={GpuExecuted} CpuRgbaDecode=false CpuUpload=false SegmentReplacement=false Source=CarrierTimelineFrame",
                    effectiveStackOwner,
                    mutableFrames.Count,
                    affected,
                    stackPassTotal,
                    affected > 0 && stackPassTotal > 0);
            }

            return mutableFrames;
        }

        /// <summary>
        /// Walks every frame and makes sure its packet carries a live encoder texture. A frame that
        /// already has one is counted as ready. Otherwise the best live color texture is attached
        /// as the encoder surface and then checked again. Every failure throws at once, so reaching
        /// the summary log means each frame was either already ready or prepared.
        /// </summary>
        private static void EnsureBeatLabEncoderSurfaceHandoffForAllFrames(
            IReadOnlyList<FrameContainer> frames,
            string ownerEffectId,
            int width,
            int height,
            double fps)
        {
            if (frames == null || frames.Count == 0) return;

            int alreadyReady = 0;
            int prepared = 0;
            int missing = 0;

            // The frame duration clamps fps to at least 1. For example, 30 fps gives about 33.3
            // ms, while 0.5 fps is clamped to a 1 s duration.
            TimeSpan frameDuration = TimeSpan.FromSeconds(1.0 / Math.Max(1.0, fps));

            for (int i = 0; i < frames.Count; i++)
            {
                GpuFramePacket? packet = frames[i]?.GpuPacket;
                if (packet == null)
                {
                    missing++;
                    throw new InvalidOperationException("[BEAT_LAB_ENCODER_HANDOFF_FRAME_MISSING] Frame=" + i.ToString() + " Owner=" + ownerEffectId);
                }

                if (HasLivePreferredEncoderTexture(packet, out _))
                {
                    alreadyReady++;
                    continue;
                }

                if (!TryResolveLiveColorTextureForEncoder(packet, out ID3D11Texture2D? colorTexture, out string sourceReason))
                {
                    missing++;
                    throw new InvalidOperationException("[BEAT_LAB_ENCODER_HANDOFF_SOURCE_MISSING] Frame=" + i.ToString() + " Owner=" + ownerEffectId + " Reason=" + sourceReason + " Action=AbortBeforeDisposedSurfaceReachesEncoder");
                }

                // A zero packet timestamp is replaced by i / fps. For frame 0 this still gives
                // zero, and for later frames it restores an evenly spaced time.
                TimeSpan timestamp = packet.Timestamp != TimeSpan.Zero
                    ? packet.Timestamp
                    : TimeSpan.FromSeconds(i / Math.Max(1.0, fps));

                string context = "BeatLabSurfaceChain.EncoderHandoff.Frame" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);

                if (!GpuEncoderSurfaceHandoff.TryAttachPreferredEncoderSurface(
                        packet,
                        colorTexture!,
                        timestamp,
                        frameDuration,
                        i,
                        context,
                        out string attachReason))
                {
                    missing++;
                    throw new InvalidOperationException("[BEAT_LAB_ENCODER_HANDOFF_ATTACH_FAIL] Frame=" + i.ToString() + " Owner=" + ownerEffectId + " Reason=" + attachReason + " Source=" + sourceReason);
                }

                // The attach step reporting success is not trusted on its own. The packet is
                // checked again with the same liveness test used at the top of the loop.
                if (!HasLivePreferredEncoderTexture(packet, out string postReason))
                {
                    missing++;
                    throw new InvalidOperationException("[BEAT_LAB_ENCODER_HANDOFF_VERIFY_FAIL] Frame=" + i.ToString() + " Owner=" + ownerEffectId + " Reason=" + postReason);
                }

                prepared++;
            }

            Log.Information(
                "[BEAT_LAB_ENCODER_HANDOFF_COVERAGE_OK] Owner={Owner} Frames={Frames} AlreadyReady={AlreadyReady} Prepared={Prepared} Missing={Missing} Width={Width} Height={Height}",
                ownerEffectId,
                frames.Count,
                alreadyReady,
                prepared,
                missing,
                width,
                height);
        }

        /// <summary>
        /// Returns true only when the packet has an authoritative encoder surface whose native
        /// resource wraps to a D3D11 texture with a nonzero pointer and a positive size. Any
        /// exception thrown while reading the texture description becomes a false result, with the
        /// exception type and message in the reason.
        /// </summary>
        private static bool HasLivePreferredEncoderTexture(GpuFramePacket packet, out string reason)
        {
            reason = string.Empty;
            if (packet == null)
            {
                reason = "PacketNull";
                return false;
            }

            if (!packet.HasAuthoritativeEncoderSurface)
            {
                reason = "NoAuthoritativeEncoderSurface";
                return false;
            }

            ID3D11Texture2D? texture = VorticeD3D11Factory.TryWrapTexture2D(packet.ResolveBestEncoderSurface()?.NativeResource);
            if (texture == null)
            {
                reason = "PreferredTextureNull";
                return false;
            }

            try
            {
                if (texture.NativePointer == IntPtr.Zero)
                {
                    reason = "PreferredTextureDisposed";
                    return false;
                }

                var desc = texture.Description;
                if (desc.Width <= 0 || desc.Height <= 0)
                {
                    reason = "PreferredTextureInvalidSize";
                    return false;
                }
            }
            catch (Exception ex)
            {
                reason = "PreferredTextureInvalid:" + ex.GetType().Name + ":" + ex.Message;
                return false;
            }

            reason = "Ok";
            return true;
        }

        /// <summary>
        /// Candidate textures are tried in a fixed order: the GPU frame, the native surface frame,
        /// and then the preferred encoder surface. The first two must also have a color or NV12
        /// pixel format, while the encoder surface is accepted on liveness alone. Each attempt
        /// overwrites the reason, so on failure a summary of the packet's state replaces it.
        /// </summary>
        private static bool TryResolveLiveColorTextureForEncoder(
            GpuFramePacket packet,
            out ID3D11Texture2D? texture,
            out string reason)
        {
            texture = null;
            reason = string.Empty;

            if (packet == null)
            {
                reason = "PacketNull";
                return false;
            }

            if (TryResolveLiveTexture(packet.GpuFrame?.NativeResource, out texture, out reason))
            {
                if (IsEncoderHandoffColorFormat(packet.GpuFrame?.PixelFormat))
                {
                    reason = "GpuFrame:" + reason;
                    return true;
                }
            }

            if (TryResolveLiveTexture(packet.NativeSurfaceFrame?.NativeResource, out texture, out reason))
            {
                if (IsEncoderHandoffColorFormat(packet.NativeSurfaceFrame?.Metadata.PixelFormat.ToString()))
                {
                    reason = "NativeSurfaceFrame:" + reason;
                    return true;
                }
            }

            if (TryResolveLiveTexture(packet.PreferredEncoderSurfaceFrame?.NativeResource, out texture, out reason))
            {
                reason = "PreferredEncoderSurface:" + reason;
                return true;
            }

            reason =
                "No live D3D11 color/encoder texture on packet. Source=" +
                packet.SourceStage +
                " PixelFormat=" +
                packet.PixelFormat +
                " HasGpuFrame=" +
                packet.HasGpuFrame +
                " HasPreferredEncoderSurface=" +
                packet.HasPreferredEncoderSurfaceFrame;

            return false;
        }

        /// <summary>
        /// The resource is resolved in this order: a texture object itself, the texture held by
        /// either lease type, or a generic wrap of the raw resource. A lease with no texture ends
        /// as "TextureNull". On success the reason records format and size, such as "Format=…
        /// Size=1920x1080".
        /// </summary>
        private static bool TryResolveLiveTexture(object? nativeResource, out ID3D11Texture2D? texture, out string reason)
        {
            texture = null;

            ID3D11Texture2D? wrapped =
                nativeResource as ID3D11Texture2D ??
                (nativeResource is GpuRenderTargetSurfaceLease renderTargetLease ? renderTargetLease.Texture :
                (nativeResource is GpuTextureLease textureLease ? textureLease.Texture :
                VorticeD3D11Factory.TryWrapTexture2D(nativeResource)));

            if (wrapped == null)
            {
                reason = "TextureNull";
                return false;
            }

            try
            {
                // A zero native pointer indicates a released wrapper. Reading its description
                // could fail, so that case is rejected first.
                if (wrapped.NativePointer == IntPtr.Zero)
                {
                    reason = "DisposedNativePointer";
                    return false;
                }

                var desc = wrapped.Description;
                if (desc.Width <= 0 || desc.Height <= 0)
                {
                    reason = "InvalidSize";
                    return false;
                }

                texture = wrapped;
                reason = "Format=" + desc.Format.ToString() + " Size=" + desc.Width.ToString() + "x" + desc.Height.ToString();
                return true;
            }
            catch (Exception ex)
            {
                reason = "TextureInvalid:" + ex.GetType().Name + ":" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns false for null or blank input. Otherwise the format string is normalized and
        /// matched by substring.
        /// </summary>
        private static bool IsEncoderHandoffColorFormat(string? format)
        {
            if (string.IsNullOrWhiteSpace(format))
            {
                return false;
            }

            // Underscores, hyphens and spaces are removed and the text is lowercased. For example,
            // "B8G8R8A8_UNorm" becomes "b8g8r8a8unorm", which matches the "b8g8r8a8" pattern.
            string normalized = format
                .Replace("_", string.Empty, StringComparison.Ordinal)
                .Replace("-", string.Empty, StringComparison.Ordinal)
                .Replace(" ", string.Empty, StringComparison.Ordinal)
                .ToLowerInvariant();

            // The channel-order patterns are listed separately because a DXGI-style name such as
            // "r8g8b8a8unorm" does not contain "rgba". NV12 is accepted alongside the RGBA and
            // BGRA forms.
            return
                normalized.Contains("rgba", StringComparison.Ordinal) ||
                normalized.Contains("bgra", StringComparison.Ordinal) ||
                normalized.Contains("r8g8b8a8", StringComparison.Ordinal) ||
                normalized.Contains("b8g8r8a8", StringComparison.Ordinal) ||
                normalized.Contains("nv12", StringComparison.Ordinal);
        }
    }
}
