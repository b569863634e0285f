/*
 * Runs HLSL pixel-shader kernels over RGBA frames on a D3D11 device and returns the result as RGBA
 * bytes, as NV12 frames, or as frame packets whose GPU handle owns the final render target. Input
 * comes either from CPU byte arrays, which are uploaded, or from a texture already carried by an
 * incoming packet. The GPU work runs under one lock object, so the shared device context, the
 * resource cache and the temporal-history cache are used by one call at a time. Multi-pass chains
 * alternate between two rented render targets, and HeroFX surface-graph chains add Field and
 * SubjectMask scratch surfaces. Every pass gets a constant buffer of at least 160 bytes, 16-byte
 * aligned, and can be probed after drawing so that magenta or all-zero output is replaced from its
 * source.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using RalmeDor.Core.RenderEngineV2.Gpu;
using Serilog;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace RalmeDor.App.Effects.Gpu.D3D11
{
    using RenderEngineV2 = RalmeDor.Core.RenderEngineV2;

    /// <summary>
    /// Small reusable GPU kernel runtime.
    /// Input: RGBA bytes
    /// Output: RGBA bytes
    /// Kernel: HLSL pixel shader with (b0) constant buffer.
    /// </summary>
    public sealed class GpuPixelKernelExecutor : IDisposable
    {
        /// <summary>
        /// Mirrors the kernel's b0 constant buffer as 40 consecutive floats. With Pack = 4 and only
        /// float fields there is no inner padding, so Marshal.SizeOf gives 40 × 4 = 160 bytes,
        /// matching StoryCbV2SizeBytes. Each field's position is the float slot index used by
        /// ReadFloat and WriteFloat: Progress 0, Intensity 1, Fade 2, Seed 3, Time 4, ResolutionX
        /// 5, ResolutionY 6, ParamA 7, and ParamF and ParamG at 12 and 13.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct EffectParamsV2Fallback
        {
            /// <summary>
            /// Slots 0 to 6 are the frame-level values that the 32-byte legacy rebase sets one by
            /// one. Fade is forced to 1 rather than copied.
            /// </summary>
            public float Progress;
            public float Intensity;
            public float Fade;
            public float Seed;
            public float Time;
            public float ResolutionX;
            public float ResolutionY;
            /// <summary>
            /// ParamA (slot 7) receives the rebased legacy intensity, floored at 0.05, when a
            /// 32-byte block is converted. Otherwise it defaults to 1.
            /// </summary>
            public float ParamA;
            public float ParamB;
            public float ParamC;
            public float ParamD;
            public float ParamE;
            public float ParamF;
            public float ParamG;
            public float ParamH;
            public float ParamI;
            public float ParamJ;
            public float ParamK;
            public float ParamL;
            public float ParamM;
            public float ParamN;
            public float ParamO;
            public float ParamP;
            public float ParamQ;
            public float ParamR;
            public float ParamS;
            public float ParamT;
            public float ParamU;
            public float ParamV;
            public float ParamW;
            public float ParamX;
            /// <summary>
            /// Slots 31 to 39 are only given values by the default buffer in this class.
            /// ContractVersion defaults to 2, the normalized window to 0..1, and
            /// LayerIntensityWeight to 1.
            /// </summary>
            public float LayerRole;
            public float LayerBlendMode;
            public float LayerExecutionOrder;
            public float ContractVersion;
            public float LayerFlags;
            public float WindowStartNormalized;
            public float WindowEndNormalized;
            public float LayerIntensityWeight;
            /// <summary>
            /// The fortieth float. Without it the block would be 39 × 4 = 156 bytes, which is not a
            /// multiple of 16.
            /// </summary>
            public float Padding;
        }

        /// <summary>
        /// Performs the fullscreen draws and supplies the Device and immediate Context used for
        /// uploads, copies, clears and readbacks. It is passed in by the caller and is not disposed
        /// by this class.
        /// </summary>
        private readonly GpuD3D11ShaderExecutor _executor;
        /// <summary>
        /// Supplies compiled shader bytecode by kernel suffix. GetOrLoad is called on every pass,
        /// and _resources turns the bytes into a pixel shader keyed by the same suffix.
        /// </summary>
        private readonly GpuKernelRegistry _kernels;
        /// <summary>
        /// Cache of pixel shaders, samplers, constant buffers and pooled render-target surfaces,
        /// created on the executor's device. Rented leases are disposed back through it, and the
        /// cache itself is disposed with this executor.
        /// </summary>
        private readonly GpuD3D11ResourceCache _resources;
        /// <summary>
        /// Per-key history textures that outlive a single call. A temporal pass in one frame reads
        /// what the same key stored in an earlier frame, so frame order matters for any key.
        /// Disposed with this executor.
        /// </summary>
        private readonly GpuTemporalHistorySurfaceCache _temporalHistory;
        /// <summary>
        /// The rendering and conversion methods take this lock around their GPU work. C# lock is
        /// reentrant, so fallback paths that call another locked method from inside the lock
        /// proceed on the same thread without blocking.
        /// </summary>
        private readonly object _gpuGate = new();
        private static readonly ILogger Log = Serilog.Log.ForContext<GpuPixelKernelExecutor>();
        /// <summary>
        /// Set once by Dispose and checked by ThrowIfDisposed before GPU work starts.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Kernel suffix of the overlay shader. It is also passed, together with the HLSL source
        /// name below, to RuntimePixelShaderCompiler.EnsureCompiled before the overlay runs.
        /// </summary>
        private const string OverlayShader = "Overlay.AlphaComposite.ps";
        private const string OverlayShaderSource = "Overlay.AlphaComposite.hlsl";
        /// <summary>
        /// Minimum constant-buffer size in bytes. Every normalized buffer is at least this long and
        /// equals the EffectParamsV2Fallback layout size.
        /// </summary>
        private const int StoryCbV2SizeBytes = 160;
        /// <summary>
        /// A constant buffer of exactly this many bytes is treated as the old eight-float block and
        /// rebased field by field instead of being padded.
        /// </summary>
        private const int LegacyEffectParams32SizeBytes = 32;
        private const int StoryCbV1SizeBytes = 64;

        /// <summary>
        /// Both dependencies are required. The resource and history caches are created on the
        /// executor's device, so every texture they hand out belongs to the same device that
        /// performs the draws.
        /// </summary>
        public GpuPixelKernelExecutor(GpuD3D11ShaderExecutor executor, GpuKernelRegistry kernels)
        {
            _executor = executor ?? throw new ArgumentNullException(nameof(executor));
            _kernels = kernels ?? throw new ArgumentNullException(nameof(kernels));
            _resources = new GpuD3D11ResourceCache(_executor.Device);
            _temporalHistory = new GpuTemporalHistorySurfaceCache(_executor.Device);
        }

        /// <summary>
        /// Single-texture pass from CPU bytes to CPU bytes: it validates the size, uploads the
        /// input, draws into a rented render target, reads the target back, logs a sample check and
        /// applies zero-frame protection. Input validation runs before the disposed check, so a
        /// size error is reported even on a disposed instance. The using declarations release the
        /// upload, output surface and constant buffer when the try block ends, after the readback
        /// has copied the pixels into a byte array.
        /// </summary>
        public byte[] Run(
            byte[] inputRgba,
            int width,
            int height,
            string kernelFileSuffix,
            byte[]? constantBufferData = null)
        {
            ValidateSingleInput(inputRgba, width, height, kernelFileSuffix);
            ThrowIfDisposed();

            lock (_gpuGate)
            {
                try
                {
                    // BeginTrace writes the throttled start line and reports whether this call may
                    // also emit the begin, done and OK debug lines. As a result, only one call per
                    // kernel in each 120-second window is traced in detail.
                    bool traceKernel = BeginTrace(kernelFileSuffix, width, height, inputRgba.Length, constantBufferData, dual: false);

                    // Bytecode is fetched on every call. GetPixelShader is keyed by the suffix, so
                    // the same kernel maps to the same cached shader object.
                    byte[] pixelDxbc = _kernels.GetOrLoad(kernelFileSuffix);
                    var pixelShader = _resources.GetPixelShader(kernelFileSuffix, pixelDxbc);
                    using var uploadLease = new GpuInputTextureUploader(_executor.Device).UploadRgbaToSrv(inputRgba, width, height);
                    using var outputSurface = _resources.RentRenderTargetRgbaSurface(width, height);
                    var sampler = _resources.GetLinearClampSampler();
                    // NormalizeConstantBuffer always returns at least 160 bytes, 16-byte aligned.
                    // A null or empty argument yields the default payload with ResolutionX and
                    // ResolutionY set to this width and height.
                    using var userConst = _resources.RentConstantBuffer(
                        NormalizeConstantBuffer(kernelFileSuffix, width, height, constantBufferData));

                    if (traceKernel) Log.Debug("[GPU_PASS_BEGIN] Kernel={Kernel}", kernelFileSuffix);
                    _executor.RunFullscreenPass(
                        outputSurface.RenderTargetView,
                        pixelShader,
                        uploadLease.ShaderResourceView,
                        sampler,
                        userConst.Buffer,
                        width,
                        height);
                    if (traceKernel) Log.Debug("[GPU_PASS_DONE] Kernel={Kernel}", kernelFileSuffix);
                    // Counts one completed single-texture draw. It is reached only if the draw did
                    // not throw.
                    RenderEngineV2.Gpu.GpuResourceRuntimeCounters.SinglePass();

                    // Legacy byte-array API remains CPU-boundary only. Do not use it inside the product packet graph.
                    byte[] outRgba = GpuTextureUtils.ReadBackRgbaFromRgbaTexture(
                        _executor.Device,
                        _executor.Context,
                        _resources,
                        outputSurface.Texture,
                        width,
                        height);

                    // Only logs: a byte-count mismatch or an all-zero sample never throws here.
                    // The checked product guards the size computation against int overflow.
                    ValidateOutputSample(kernelFileSuffix, width, height, outRgba, checked(width * height * 4), traceKernel);
                    // If the readback is all zero while the input is not, the caller gets a fresh
                    // copy of the input instead. In every other case the readback array itself is
                    // returned.
                    return ProtectByteOutputFromZeroFrame(kernelFileSuffix, "SinglePass", inputRgba, outRgba, width, height);
                }
                catch (Exception ex)
                {
                    // Every failure inside the lock, from bytecode loading to readback, is logged
                    // with kernel and size and then rethrown unchanged.
                    Log.Error(ex, "[GPU_KERNEL_FAIL] Kernel={Kernel} Size={W}x{H}", kernelFileSuffix, width, height);
                    throw;
                }
            }
        }

        /// <summary>
        /// Same flow as Run, with a second input bound as the kernel's second texture. Both inputs
        /// must be exactly width × height × 4 bytes. Zero-frame protection compares against
        /// inputRgba0 only, so a black result with a non-black first input returns a copy of the
        /// first input.
        /// </summary>
        public byte[] RunDual(
            byte[] inputRgba0,
            byte[] inputRgba1,
            int width,
            int height,
            string kernelFileSuffix,
            byte[]? constantBufferData = null)
        {
            ValidateDualInput(inputRgba0, inputRgba1, width, height, kernelFileSuffix);
            ThrowIfDisposed();

            lock (_gpuGate)
            {
                try
                {
                    bool traceKernel = BeginTrace(kernelFileSuffix, width, height, inputRgba0.Length, constantBufferData, dual: true);

                    byte[] pixelDxbc = _kernels.GetOrLoad(kernelFileSuffix);
                    var pixelShader = _resources.GetPixelShader(kernelFileSuffix, pixelDxbc);
                    // One uploader serves both inputs. Each UploadRgbaToSrv call yields its own
                    // lease, and each lease is released separately by its using declaration.
                    var uploader = new GpuInputTextureUploader(_executor.Device);

                    using var uploadLease0 = uploader.UploadRgbaToSrv(inputRgba0, width, height);
                    using var uploadLease1 = uploader.UploadRgbaToSrv(inputRgba1, width, height);
                    using var outputSurface = _resources.RentRenderTargetRgbaSurface(width, height);
                    var sampler = _resources.GetLinearClampSampler();
                    using var userConst = _resources.RentConstantBuffer(
                        NormalizeConstantBuffer(kernelFileSuffix, width, height, constantBufferData));

                    if (traceKernel) Log.Debug("[GPU_PASS_BEGIN_DUAL] Kernel={Kernel}", kernelFileSuffix);
                    _executor.RunFullscreenPass(
                        outputSurface.RenderTargetView,
                        pixelShader,
                        uploadLease0.ShaderResourceView,
                        uploadLease1.ShaderResourceView,
                        sampler,
                        userConst.Buffer,
                        width,
                        height);
                    if (traceKernel) Log.Debug("[GPU_PASS_DONE_DUAL] Kernel={Kernel}", kernelFileSuffix);
                    // Counted only after the dual draw returned without an exception.
                    RenderEngineV2.Gpu.GpuResourceRuntimeCounters.DualPass();

                    // Legacy byte-array API remains CPU-boundary only. Do not use it inside the product packet graph.
                    byte[] outRgba = GpuTextureUtils.ReadBackRgbaFromRgbaTexture(
                        _executor.Device,
                        _executor.Context,
                        _resources,
                        outputSurface.Texture,
                        width,
                        height);

                    ValidateOutputSample(kernelFileSuffix, width, height, outRgba, checked(width * height * 4), traceKernel);
                    if (traceKernel) Log.Debug("[GPU_KERNEL_OK_DUAL] Kernel={Kernel} Size={W}x{H}", kernelFileSuffix, width, height);
                    return ProtectByteOutputFromZeroFrame(kernelFileSuffix, "DualPass", inputRgba0, outRgba, width, height);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "[GPU_KERNEL_FAIL_DUAL] Kernel={Kernel} Size={W}x{H}", kernelFileSuffix, width, height);
                    throw;
                }
            }
        }

        /// <summary>
        /// Repeat calls do nothing once _disposed is set. Only the two caches created by the
        /// constructor are released here; the executor and kernel registry supplied by the caller
        /// are left to their owner.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _temporalHistory.Dispose();
            _resources.Dispose();
        }

        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(GpuPixelKernelExecutor));
        }

        /// <summary>
        /// Disposes the argument when it is non-null and discards any exception thrown by its
        /// Dispose.
        /// </summary>
        private static void SafeDispose(IDisposable? disposable)
        {
            try { disposable?.Dispose(); } catch { }
        }

        /// <summary>
        /// Runs an ordered pass list on an uploaded frame and returns a packet whose GPU handle
        /// owns the final render target. Zero passes produce an upload-only packet. A list
        /// containing any HeroFX surface-graph pass is routed as a whole to the surface-graph path.
        /// Otherwise pass 0 writes surface A, pass 1 writes B, pass 2 writes A again, and so on, so
        /// an odd count ends in A and an even count in B.
        /// </summary>
        public GpuFramePacket RunReplaceChainToFramePacket(
            byte[] inputRgba,
            int width,
            int height,
            IReadOnlyList<GpuKernelSurfacePass> passes,
            TimeSpan timestamp,
            string debugName,
            bool includeLegacyCpuBoundaryFrame = true)
        {
            // The label fills the kernel-name slot of validation, which only requires it to be
            // non-blank and is otherwise used in messages.
            ValidateSingleInput(inputRgba, width, height, "SurfaceChainFramePacket");
            if (passes is null) throw new ArgumentNullException(nameof(passes));
            ThrowIfDisposed();

            if (passes.Count == 0)
            {
                // Returned before the lock is taken. UploadRgbaNoPassPacket takes _gpuGate itself.
                return UploadRgbaNoPassPacket(inputRgba, width, height, timestamp, debugName);
            }

            // HeroFX semantic multipass must not use the ordinary local RT ping-pong path.
            // The SurfaceGraph route owns named Field/SubjectMask/temporal resources and keeps output equal to the original footage.
            if (passes.Any(static p => p.HeroFxSurfaceGraphEnabled))
            {
                // Any() inspects every pass, so one HeroFX-flagged pass sends the entire list,
                // including ordinary passes, to the surface-graph path.
                return RunHeroFxSurfaceGraphChainToFramePacket(inputRgba, width, height, passes, timestamp, debugName, includeLegacyCpuBoundaryFrame);
            }

            lock (_gpuGate)
            {
                // The upload lease lives only until the lock block ends. The returned packet never
                // points at it, because pass 0 always renders into a rented surface.
                using var uploadLease = new GpuInputTextureUploader(_executor.Device).UploadRgbaToSrv(inputRgba, width, height);

                GpuRenderTargetSurfaceLease? surfaceA = null;
                GpuRenderTargetSurfaceLease? surfaceB = null;
                GpuRenderTargetSurfaceLease? retainedOutput = null;

                try
                {
                    surfaceA = _resources.RentRenderTargetRgbaSurface(width, height);
                    // With one pass no second surface is rented and target refers to surfaceA as
                    // well. This is harmless because the swap loop never runs for a single pass.
                    surfaceB = passes.Count > 1 ? _resources.RentRenderTargetRgbaSurface(width, height) : null;

                    var current = surfaceA;
                    var target = surfaceB ?? surfaceA;

                    RenderEngineV2.Gpu.GpuResourceRuntimeCounters.SurfaceChainStarted(passes.Count);
                    RenderEngineV2.Gpu.GpuResourceRuntimeCounters.SurfaceBatchStarted(passes.Count);
                    // The upload texture is handed to the pass as its probe source. The probe
                    // copies it over the output if the pass writes magenta or an all-zero frame.
                    RunSurfacePassFromSrv(uploadLease.ShaderResourceView, current, width, height, passes[0], uploadLease.Texture);
                    for (int i = 1; i < passes.Count; i++)
                    {
                        // Each later pass reads the surface the previous pass wrote and writes the
                        // other one. The swap then makes the freshly written surface current, so a
                        // pass never samples the texture it is rendering into.
                        RunSurfacePassFromSrv(current.ShaderResourceView, target, width, height, passes[i], current.Texture);
                        var previous = current;
                        current = target;
                        target = previous;
                    }

                    byte[]? legacyCpuBoundary = null;
                    // The CPU readback is optional. When it is skipped, the packet is GPU-only and
                    // no pixel data crosses back to the CPU.
                    if (includeLegacyCpuBoundaryFrame)
                    {
                        // Legacy/final-disk-output boundary only. Preview and native encode should consume the resident surface.
                        RenderEngineV2.Gpu.GpuResourceRuntimeCounters.SurfaceChainReadback();
                        legacyCpuBoundary = GpuTextureUtils.ReadBackRgbaFromRgbaTexture(
                            _executor.Device,
                            _executor.Context,
                            _resources,
                            current.Texture,
                            width,
                            height);
                    }

                    // Ownership handoff: the surface that holds the final result becomes
                    // retainedOutput, the other surface is returned to the cache now, and both
                    // locals are nulled so the finally block cannot release either again.
                    retainedOutput = current;
                    if (!ReferenceEquals(surfaceA, retainedOutput))
                    {
                        surfaceA?.Dispose();
                    }
                    if (!ReferenceEquals(surfaceB, retainedOutput))
                    {
                        surfaceB?.Dispose();
                    }
                    surfaceA = null;
                    surfaceB = null;

                    var outputTexture = retainedOutput.Texture;
                    // FromSurfaceLease receives the lease with ownsNativeResource true.
                    // retainedOutput is cleared only after this call returns, so if the call
                    // throws, the finally block still releases the surface.
                    var gpuHandle = D3D11GpuFrameHandleFactory.FromSurfaceLease(
                        retainedOutput,
                        timestamp,
                        string.IsNullOrWhiteSpace(debugName) ? "SurfaceChainFramePacket" : debugName,
                        ownsNativeResource: true);
                    retainedOutput = null;

                    // With a readback, the packet carries both the CPU frame and the GPU handle
                    // and is marked as matching. Without one, it is GPU-only with the
                    // GpuResidentOnly stage name.
                    GpuFramePacket packet = legacyCpuBoundary is null
                        ? GpuFramePacket.FromGpu(gpuHandle, true, "SurfaceChain.GpuResidentOnly")
                        : GpuFramePacket.FromBoth(
                            new RenderEngineV2.Frames.RawFrame(legacyCpuBoundary, width, height, "rgba", timestamp),
                            gpuHandle,
                            true,
                            "SurfaceChain.GpuResidentWithEncodeBoundary",
                            "Legacy CPU boundary was materialized for fallback, but native encode should prefer the resident D3D11 surface.",
                            true);

                    // The same output texture is offered to the encoder handoff, with duration
                    // TimeSpan.Zero and frame index -1. A refused handoff is only logged under a
                    // throttle key, and the packet is returned either way.
                    TryAttachPreferredEncoderSurface(packet, outputTexture, width, height, timestamp, TimeSpan.Zero, -1L, debugName);

                    return packet;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "[GPU_SURFACE_PACKET_FAIL] Passes={Passes} Size={W}x{H}", passes.Count, width, height);
                    throw;
                }
                finally
                {
                    // These are non-null only when an exception occurred before the matching
                    // ownership step. On success all three are already null when this block runs.
                    retainedOutput?.Dispose();
                    surfaceA?.Dispose();
                    surfaceB?.Dispose();
                }
            }
        }

        /// <summary>
        /// Same chain, but pass 0 reads a texture already carried by the source packet instead of
        /// uploading CPU bytes. fallbackRgba is used only when no RGBA/BGRA texture is found, when
        /// zero passes meet a packet with no GPU resource, or when the GPU attempt throws. Every
        /// fallback requires fallbackRgba to be exactly width × height × 4 bytes.
        /// </summary>
        public GpuFramePacket RunReplaceChainToFramePacketFromPacket(
            GpuFramePacket sourcePacket,
            byte[]? fallbackRgba,
            int width,
            int height,
            IReadOnlyList<GpuKernelSurfacePass> passes,
            TimeSpan timestamp,
            string debugName,
            bool includeLegacyCpuBoundaryFrame = true)
        {
            if (sourcePacket is null) throw new ArgumentNullException(nameof(sourcePacket));
            if (passes is null) throw new ArgumentNullException(nameof(passes));
            ThrowIfDisposed();

            if (passes.Count == 0)
            {
                // The CPU boundary comes from PreferredEncoderInputFrame when present, otherwise
                // from CpuFrame. It is null when neither carries bytes, and it is restamped with
                // the given timestamp.
                var cpuBoundary = ResolveCpuBoundaryForPacket(sourcePacket, timestamp);

                // Keep a native/preferred-encoder reference when the producer already has one.
                // If only CPU RGBA exists, let the ffmpeg fallback path consume it; never request a GPU GetData()/PackToNv12 here.
                var preferredEncoderFrame = sourcePacket.PreferredEncoderSurfaceFrame;
                // Zero-pass precedence is: a GPU-resident preferred encoder surface, then
                // GpuFrame, then a GPU-resident NativeSurfaceFrame, and last a fresh CPU upload of
                // fallbackRgba. The first match returns.
                if (preferredEncoderFrame is { IsGpuResident: true })
                {
                    var nativeReference = preferredEncoderFrame.CreateReference("SurfaceChain.PacketNoPassesPreferredEncoderSurface");
                    GpuFramePacket preferredOnly = cpuBoundary is not null
                        ? GpuFramePacket.FromNativeSurfaceWithCpuBoundary(
                            cpuBoundary,
                            nativeReference,
                            ownsGpuFrame: true,
                            "SurfaceChain.PacketNoPassesPreferredEncoderSurfaceWithCpuBoundary",
                            "No-pass packet preserved the existing CPU boundary for FFmpeg fallback while keeping the encoder-ready surface.",
                            gpuFrameMatchesCpuFrame: true)
                        : GpuFramePacket.FromNativeSurface(nativeReference, ownsGpuFrame: true, "SurfaceChain.PacketNoPassesPreferredEncoderSurface");
                    // The preferred encoder slot gets its own second reference from the same
                    // source frame, separate from the reference used as the packet's native
                    // surface.
                    preferredOnly.SetPreferredEncoderSurfaceFrame(
                        sourcePacket.PreferredEncoderSurfaceFrame.CreateReference("SurfaceChain.PacketNoPassesPreferredEncoderSurface.Preferred"),
                        "No-pass packet preserved the existing encoder-ready NV12 surface.");
                    return preferredOnly;
                }

                if (sourcePacket.GpuFrame is not null)
                {
                    // The GPU handle is a copy of the source handle marked as not owning its
                    // resource, and the packet is built with ownsGpuFrame false, so the source
                    // packet keeps ownership of the texture.
                    var gpuReference = CloneHandleReference(sourcePacket, timestamp, debugName);
                    return cpuBoundary is null
                        ? GpuFramePacket.FromGpu(gpuReference, ownsGpuFrame: false, "SurfaceChain.PacketNoPasses")
                        : GpuFramePacket.FromBoth(
                            cpuBoundary,
                            gpuReference,
                            ownsGpuFrame: false,
                            "SurfaceChain.PacketNoPassesGpuWithCpuBoundary",
                            "No-pass packet preserved the existing CPU boundary for FFmpeg fallback.",
                            gpuFrameMatchesCpuFrame: true);
                }

                if (sourcePacket.NativeSurfaceFrame is { IsGpuResident: true })
                {
                    var nativeReference = sourcePacket.NativeSurfaceFrame.CreateReference("SurfaceChain.PacketNoPassesNativeSurface");
                    return cpuBoundary is null
                        ? GpuFramePacket.FromNativeSurface(nativeReference, ownsGpuFrame: true, "SurfaceChain.PacketNoPassesNativeSurface")
                        : GpuFramePacket.FromNativeSurfaceWithCpuBoundary(cpuBoundary, nativeReference, ownsGpuFrame: true, "SurfaceChain.PacketNoPassesNativeSurfaceWithCpuBoundary", "No-pass packet preserved the existing CPU boundary for FFmpeg fallback while keeping the native surface.", gpuFrameMatchesCpuFrame: true);
                }

                // Reached only when the source packet has no usable GPU resource. The uploaded
                // packet's debug name gains the ".NoPassCpuUpload" suffix.
                var rgba = RequireFallbackRgba(fallbackRgba, width, height, "SurfaceChain.PacketNoPassesCpuFallback");
                return UploadRgbaNoPassPacket(rgba.Data, width, height, timestamp, debugName + ".NoPassCpuUpload");
            }

            if (passes.Any(static p => p.HeroFxSurfaceGraphEnabled))
            {
                // The HeroFX check comes before texture resolution because the surface-graph
                // packet method resolves the input texture and falls back on its own.
                return RunHeroFxSurfaceGraphChainToFramePacketFromPacket(sourcePacket, fallbackRgba, width, height, passes, timestamp, debugName, includeLegacyCpuBoundaryFrame);
            }

            // Preferred input path: if the incoming packet already carries a safe RGBA/BGRA D3D11
            // texture, use that real upstream frame as pass-0 input. Do not re-upload CPU RGBA in the
            // common path. CPU RGBA remains only as an explicit fallback/test boundary.
            if (!TryResolveD3D11ShaderInputTexture(sourcePacket, out var sourceTexture, out var rejectionReason))
            {
                Log.Debug("[GPU_SURFACE_PACKET_INPUT_FALLBACK_UPLOAD] Source={Source} Reason={Reason}; falling back to CPU RGBA upload.",
                    sourcePacket.SourceStage,
                    rejectionReason);

                // Falls back to the byte-array chain, which uploads fallbackRgba and runs the same
                // passes. This happens before this method takes the lock; the nested method locks
                // for itself.
                var rgba = RequireFallbackRgba(fallbackRgba, width, height, "SurfaceChainFramePacketFromPacketFallback");
                return RunReplaceChainToFramePacket(rgba.Data, width, height, passes, timestamp, debugName, includeLegacyCpuBoundaryFrame);
            }

            lock (_gpuGate)
            {
                ID3D11ShaderResourceView? sourceSrv = null;
                GpuRenderTargetSurfaceLease? surfaceA = null;
                GpuRenderTargetSurfaceLease? surfaceB = null;
                GpuRenderTargetSurfaceLease? retainedOutput = null;

                try
                {
                    // The incoming frame texture is retained by upstream ownership. Do not dispose it here.
                    sourceSrv = VorticeD3D11Factory.CreateShaderResourceView(_executor.Device, sourceTexture);

                    // Surface A is rented so that it cannot be the source texture, and B so that
                    // it can be neither the source nor A. Otherwise a pass could sample the
                    // texture it is writing.
                    surfaceA = RentRenderTargetRgbaSurfaceNoAlias(width, height, sourceTexture, null, debugName + ".SurfaceA");
                    surfaceB = passes.Count > 1 ? RentRenderTargetRgbaSurfaceNoAlias(width, height, sourceTexture, surfaceA.Texture, debugName + ".SurfaceB") : null;

                    var current = surfaceA;
                    var target = surfaceB ?? surfaceA;

                    RenderEngineV2.Gpu.GpuResourceRuntimeCounters.SurfaceChainStarted(passes.Count);
                    RenderEngineV2.Gpu.GpuResourceRuntimeCounters.SurfaceBatchStarted(passes.Count);
                    // Pass 0 samples the upstream texture through the view created above. The same
                    // upstream texture is also the probe's copy source for that pass.
                    RunSurfacePassFromSrv(sourceSrv, current, width, height, passes[0], sourceTexture);
                    for (int i = 1; i < passes.Count; i++)
                    {
                        RunSurfacePassFromSrv(current.ShaderResourceView, target, width, height, passes[i], current.Texture);
                        var previous = current;
                        current = target;
                        target = previous;
                    }

                    byte[]? legacyCpuBoundary = null;
                    if (includeLegacyCpuBoundaryFrame)
                    {
                        RenderEngineV2.Gpu.GpuResourceRuntimeCounters.SurfaceChainReadback();
                        legacyCpuBoundary = GpuTextureUtils.ReadBackRgbaFromRgbaTexture(
                            _executor.Device,
                            _executor.Context,
                            _resources,
                            current.Texture,
                            width,
                            height);
                    }

                    // Same ownership handoff as in the byte-input chain: the final surface goes to
                    // the handle and the other surface goes back to the cache.
                    retainedOutput = current;
                    if (!ReferenceEquals(surfaceA, retainedOutput)) surfaceA?.Dispose();
                    if (!ReferenceEquals(surfaceB, retainedOutput)) surfaceB?.Dispose();
                    surfaceA = null;
                    surfaceB = null;

                    var outputTexture = retainedOutput.Texture;
                    var gpuHandle = D3D11GpuFrameHandleFactory.FromSurfaceLease(
                        retainedOutput,
                        timestamp,
                        string.IsNullOrWhiteSpace(debugName) ? "SurfaceChainFramePacketFromGpuInput" : debugName,
                        ownsNativeResource: true);
                    retainedOutput = null;

                    GpuFramePacket packet;
                    if (legacyCpuBoundary is null)
                    {
                        // Throttled per boundary type, so the GPU-only case and the readback case
                        // each log under their own key.
                        Core.Diagnostics.ObvovoLogThrottle.Debug(
                            Log,
                            "GPU_SURFACE_PACKET_INPUT_CHAIN_OK|GpuOnly",
                            "[GPU_SURFACE_PACKET_INPUT_CHAIN_OK] Source={Source} Output={Output} Passes={Passes} Boundary=GpuOnly",
                            sourcePacket.SourceStage,
                            debugName,
                            passes.Count);
                        packet = GpuFramePacket.FromGpu(gpuHandle, ownsGpuFrame: true, "SurfaceChain.GpuInputResidentOnly");
                    }
                    else
                    {
                        Core.Diagnostics.ObvovoLogThrottle.Debug(
                            Log,
                            "GPU_SURFACE_PACKET_INPUT_CHAIN_OK|LegacyCpuReadback",
                            "[GPU_SURFACE_PACKET_INPUT_CHAIN_OK] Source={Source} Output={Output} Passes={Passes} Boundary=LegacyCpuReadback",
                            sourcePacket.SourceStage,
                            debugName,
                            passes.Count);
                        packet = GpuFramePacket.FromBoth(
                            new RenderEngineV2.Frames.RawFrame(legacyCpuBoundary, width, height, "rgba", timestamp),
                            gpuHandle,
                            ownsGpuFrame: true,
                            "SurfaceChain.GpuInputResidentWithEncodeBoundary",
                            "Legacy CPU boundary exists, but native encode should prefer the resident D3D11 surface.",
                            true);
                    }

                    TryAttachPreferredEncoderSurface(packet, outputTexture, width, height, timestamp, TimeSpan.Zero, -1L, debugName);
                    return packet;
                }
                catch (Exception ex)
                {
                    // Any exception in the GPU-input path, including an alias-guard failure, is
                    // logged as a warning and retried through a CPU upload of fallbackRgba. The
                    // nested call takes _gpuGate again, which the reentrant lock allows. The
                    // finally block runs only after that retry returns, so the failed attempt's
                    // view and surfaces are held until then.
                    Log.Warning(ex,
                        "[GPU_SURFACE_PACKET_INPUT_CHAIN_FAIL] Source={Source} Passes={Passes} Size={W}x{H} Action=CpuUploadFallback",
                        sourcePacket.SourceStage,
                        passes.Count,
                        width,
                        height);

                    // If fallbackRgba is missing or the wrong size, ValidateSingleInput throws
                    // here. That exception replaces the original one, which then survives only in
                    // the warning log.
                    var rgba = RequireFallbackRgba(fallbackRgba, width, height, "SurfaceChainFramePacketFromPacketExceptionFallback");
                    return RunReplaceChainToFramePacket(rgba.Data, width, height, passes, timestamp, debugName, includeLegacyCpuBoundaryFrame);
                }
                finally
                {
                    // The view created for the source is always released. The source texture
                    // itself is borrowed from the upstream packet and is never disposed here.
                    try { ((IDisposable?)sourceSrv)?.Dispose(); } catch { }
                    retainedOutput?.Dispose();
                    surfaceA?.Dispose();
                    surfaceB?.Dispose();
                }
            }
        }

        /// <summary>
        /// Builds a packet with no effect applied. The bytes are uploaded into a video-processor
        /// input texture that the packet's GPU handle owns, the same byte array is kept as the CPU
        /// boundary, and that texture is then offered to the encoder handoff.
        /// </summary>
        private GpuFramePacket UploadRgbaNoPassPacket(byte[] inputRgba, int width, int height, TimeSpan timestamp, string debugName)
        {
            lock (_gpuGate)
            {
                var uploader = new GpuInputTextureUploader(_executor.Device);
                var texture = uploader.UploadRgbaToVideoProcessorInputTexture(inputRgba, width, height);
                try
                {
                    var ownedTexture = texture;
                    var handle = D3D11GpuFrameHandleFactory.FromTexture(
                        ownedTexture,
                        timestamp,
                        string.IsNullOrWhiteSpace(debugName) ? "SurfaceChain.NoPassesGpuUpload" : debugName,
                        ownsNativeResource: true,
                        gpuFrameMatchesCpuFrame: false);
                    // Once the handle owns the texture the local is nulled. The catch below
                    // therefore disposes the texture only if the handle was never created.
                    texture = null;

                    var packet = GpuFramePacket.FromBoth(
                        new RenderEngineV2.Frames.RawFrame(inputRgba, width, height, "rgba", timestamp),
                        handle,
                        ownsGpuFrame: true,
                        "SurfaceChain.NoPassesGpuUploadWithCpuBoundary",
                        "No-pass surface upload preserved the existing RGBA boundary so FFmpeg rawvideo fallback can encode safely.",
                        gpuFrameMatchesCpuFrame: true);

                    TryAttachPreferredEncoderSurface(packet, ownedTexture, width, height, timestamp, TimeSpan.Zero, -1L, debugName + ".NoPassEncoderSurface");

                    return packet;
                }
                catch
                {
                    try { ((IDisposable?)texture)?.Dispose(); } catch { }
                    throw;
                }
            }
        }

        /// <summary>
        /// The pool can return a surface whose texture is one of the forbidden inputs. Rejected
        /// leases are held rather than released while retrying, and up to four rentals are tried.
        /// Example: if the first rental is forbiddenA and the second is clean, the first is
        /// released and the second returned. If all four alias, every rejected lease is released
        /// and InvalidOperationException is thrown.
        /// </summary>
        private GpuRenderTargetSurfaceLease RentRenderTargetRgbaSurfaceNoAlias(
            int width,
            int height,
            ID3D11Texture2D forbiddenA,
            ID3D11Texture2D? forbiddenB,
            string debugName)
        {
            List<GpuRenderTargetSurfaceLease>? rejected = new(4);

            try
            {
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    var candidate = _resources.RentRenderTargetRgbaSurface(width, height);
                    // A null forbiddenB never matches, so one-texture callers pass null for it.
                    if (!SameNativeTexture(candidate.Texture, forbiddenA) &&
                        !SameNativeTexture(candidate.Texture, forbiddenB))
                    {
                        // Return rejected first-level candidates to the cache behind us by disposing only our lease wrapper state.
                        foreach (var item in rejected)
                        {
                            item.Dispose();
                        }
                        return candidate;
                    }

                    rejected.Add(candidate);
                }

                throw new InvalidOperationException(
                    $"[GPU_D3D11_RESOURCE_ALIAS_GUARD] Could not rent a non-aliased render target. Debug={debugName} Size={width}x{height} Reason=Input texture and output render target must never be the same D3D11 resource.");
            }
            catch
            {
                // Releases the rejected leases on any exception, including the alias-guard
                // exception thrown just above and a failure inside RentRenderTargetRgbaSurface.
                foreach (var item in rejected)
                {
                    item.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// Identity is compared by native COM pointer, not by wrapper reference, so two wrapper
        /// objects over one texture count as the same. A null argument or a zero pointer never
        /// counts as a match.
        /// </summary>
        private static bool SameNativeTexture(ID3D11Texture2D? left, ID3D11Texture2D? right)
        {
            if (left is null || right is null) return false;
            var leftPtr = left.NativePointer;
            var rightPtr = right.NativePointer;
            return leftPtr != IntPtr.Zero && leftPtr == rightPtr;
        }

        /// <summary>
        /// Checks sources in this order: GpuFrame (format only), NativeSurfaceFrame (CanShaderRead
        /// plus format), then PreferredEncoderSurfaceFrame (CanShaderRead plus format). The
        /// resolved texture is borrowed. On return the reason text is never empty, whether the
        /// result is true or false.
        /// </summary>
        private static bool TryResolveD3D11ShaderInputTexture(GpuFramePacket packet, out ID3D11Texture2D texture, out string reason)
        {
            texture = null!;
            reason = string.Empty;

            // Never sample a preferred-encoder NV12 surface as if it were RGBA.
            // Prefer only RGBA/BGRA resources for normal effect pass input.
            if (packet.GpuFrame?.NativeResource is not null &&
                IsShaderInputTextureFormat(packet.GpuFrame.PixelFormat) &&
                TryResolveNativeTexture(packet.GpuFrame.NativeResource, out texture))
            {
                reason = "Using GpuFrame RGBA/BGRA texture as shader input.";
                return true;
            }

            if (packet.NativeSurfaceFrame?.NativeResource is not null &&
                packet.NativeSurfaceFrame.CanShaderRead &&
                IsShaderInputTextureFormat(packet.NativeSurfaceFrame.Metadata.PixelFormat.ToString()) &&
                TryResolveNativeTexture(packet.NativeSurfaceFrame.NativeResource, out texture))
            {
                reason = "Using NativeSurfaceFrame RGBA/BGRA texture as shader input.";
                return true;
            }

            if (packet.PreferredEncoderSurfaceFrame?.NativeResource is not null)
            {
                var preferredFormat = packet.PreferredEncoderSurfaceFrame.Metadata.PixelFormat.ToString();
                if (packet.PreferredEncoderSurfaceFrame.CanShaderRead &&
                    IsShaderInputTextureFormat(preferredFormat) &&
                    TryResolveNativeTexture(packet.PreferredEncoderSurfaceFrame.NativeResource, out texture))
                {
                    reason = "Using preferred encoder surface as shader input because it is RGBA/BGRA.";
                    return true;
                }

                // A preferred encoder surface reaches this branch when its format is not
                // RGBA/BGRA, for example NV12, or when it cannot be shader-read. The message is
                // kept as the rejection reason for the caller's log.
                reason =
                    $"Preferred encoder surface is not a safe shader input. Format={preferredFormat}; expected RGBA/BGRA. " +
                    "This prevents NV12 encoder surfaces from being sampled by normal RGBA effect shaders.";
            }

            if (string.IsNullOrWhiteSpace(reason))
            {
                reason = "No safe RGBA/BGRA D3D11 shader input texture found on packet.";
            }

            return false;
        }

        /// <summary>
        /// Accepts exactly three shapes of native resource: a raw texture, a render-target lease or
        /// a texture lease. Anything else returns false with a null texture, and the resolved
        /// texture is never disposed here.
        /// </summary>
        private static bool TryResolveNativeTexture(object native, out ID3D11Texture2D texture)
        {
            texture = null!;

            // GpuFrame/NativeSurface/PreferredEncoder sources may each own or borrow a texture.
            // This helper never disposes the resolved texture.
            if (native is ID3D11Texture2D directTexture)
            {
                texture = directTexture;
                return true;
            }

            if (native is GpuRenderTargetSurfaceLease surface)
            {
                texture = surface.Texture;
                return true;
            }

            if (native is GpuTextureLease textureLease)
            {
                texture = textureLease.Texture;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Example: "R8G8B8A8_UNorm" normalizes to "r8g8b8a8unorm" and passes, while "NV12" becomes
        /// "nv12" and fails. Matching is by substring, so any name containing "rgba" or "bgra",
        /// such as "Rgba16Float", also passes. Blank or null input fails.
        /// </summary>
        private static bool IsShaderInputTextureFormat(string? format)
        {
            if (string.IsNullOrWhiteSpace(format))
                return false;

            // Normalize formats produced by encoder/native snapshots.
            // Only allow content-shader sampling surfaces here.
            var normalized = format
                .Replace("_", "", StringComparison.Ordinal)
                .Replace("-", "", StringComparison.Ordinal)
                .Replace(" ", "", StringComparison.Ordinal)
                .ToLowerInvariant();

            return normalized.Contains("rgba", StringComparison.Ordinal) ||
                   normalized.Contains("bgra", StringComparison.Ordinal) ||
                   normalized.Contains("rgba8", StringComparison.Ordinal) ||
                   normalized.Contains("bgra8", StringComparison.Ordinal) ||
                   normalized.Contains("r8g8b8a8", StringComparison.Ordinal) ||
                   normalized.Contains("b8g8r8a8", StringComparison.Ordinal);
        }

        private static RenderEngineV2.Frames.RawFrame? ResolveCpuBoundaryForPacket(GpuFramePacket packet, TimeSpan timestamp)
        {
            // PreferredEncoderInputFrame wins over CpuFrame. The new RawFrame keeps the source's
            // data, size and pixel format but takes the given timestamp.
            var source = packet.PreferredEncoderInputFrame ?? packet.CpuFrame;
            if (source?.Data is null || source.Data.Length == 0) return null;

            return new RenderEngineV2.Frames.RawFrame(source.Data, source.Width, source.Height, source.PixelFormat, timestamp);
        }

        /// <summary>
        /// A null fallback is validated as an empty array, so it fails as an ArgumentException
        /// reporting 0 bytes rather than as a null argument. The boundary label appears in messages
        /// in place of a kernel name. The returned frame has TimeSpan.Zero, and callers use only
        /// its Data.
        /// </summary>
        private static RenderEngineV2.Frames.RawFrame RequireFallbackRgba(byte[]? fallbackRgba, int width, int height, string boundary)
        {
            ValidateSingleInput(fallbackRgba ?? Array.Empty<byte>(), width, height, boundary);
            return new RenderEngineV2.Frames.RawFrame(fallbackRgba!, width, height, "rgba", TimeSpan.Zero);
        }

        private static void TryAttachPreferredEncoderSurface(GpuFramePacket? packet, ID3D11Texture2D? texture, int width, int height, TimeSpan timestamp, TimeSpan duration, long frameIndex, string? debugName)
        {
            // Uses "SurfaceChain.PreferredEncoderSurface" when the debug name is blank. A false
            // result is logged under a shared throttle key and is not reported to the caller.
            if (!GpuEncoderSurfaceHandoff.TryAttachPreferredEncoderSurface(packet, texture, timestamp, duration, frameIndex, string.IsNullOrWhiteSpace(debugName) ? "SurfaceChain.PreferredEncoderSurface" : debugName, out var skipReason))
            {
                Core.Diagnostics.ObvovoLogThrottle.Debug(Log,
                    "GPU_ENCODER_SURFACE_HANDOFF_SKIPPED|SurfaceChain",
                    "[GPU_ENCODER_SURFACE_HANDOFF_SKIPPED] Debug={DebugName} Size={W}x{H} Reason={Reason}",
                    debugName,
                    width,
                    height,
                    skipReason);
            }
        }

        /// <summary>
        /// Copies the source handle field by field, with the new timestamp and, when it is not
        /// blank, the new debug name. OwnsNativeResource is forced to false, so the copy shares
        /// NativeResource and SharedHandle without claiming them. It throws when the packet has no
        /// GpuFrame; its caller checks GpuFrame first.
        /// </summary>
        private static GpuFrameHandle CloneHandleReference(GpuFramePacket sourcePacket, TimeSpan timestamp, string debugName)
        {
            var source = sourcePacket.GpuFrame;
            if (source is null) throw new InvalidOperationException("[GPU_FRAME_PACKET_HANDLE_MISSING] Source packet does not carry a GpuFrameHandle.");

            return new GpuFrameHandle
            {
                BackendName = source.BackendName,
                PixelFormat = source.PixelFormat,
                ResourceKind = source.ResourceKind,
                DebugName = string.IsNullOrWhiteSpace(debugName) ? source.DebugName : debugName,
                Width = source.Width,
                Height = source.Height,
                Timestamp = timestamp,
                NativeResource = source.NativeResource,
                SharedHandle = source.SharedHandle,
                OwnsNativeResource = false,
                CanShaderRead = source.CanShaderRead,
                CanRenderTargetWrite = source.CanRenderTargetWrite,
                CanEncoderRead = source.CanEncoderRead,
                RequiresCpuReadbackForLegacyPipe = source.RequiresCpuReadbackForLegacyPipe,
                EstimatedFrameBytes = source.EstimatedFrameBytes,
                ContractVersion = source.ContractVersion
            };
        }


        /// <summary>
        /// Emitter boundaries are encoded by pass kind. A kind-1 pass that writes the Field surface
        /// opens an emitter; a kind-8 pass that writes neither named surface closes it. The chain
        /// loops count both to check that each planned emitter started and reached its composite.
        /// </summary>
        private static bool IsHeroFxSurfaceGraphEmitterStart(GpuKernelSurfacePass pass)
            => pass.HeroFxSurfaceGraphEnabled && pass.HeroFxWritesFieldSurface && pass.HeroFxSurfaceGraphPassKind == 1;

        private static bool IsHeroFxSurfaceGraphEmitterComposite(GpuKernelSurfacePass pass)
            => pass.HeroFxSurfaceGraphEnabled && !pass.HeroFxWritesFieldSurface && !pass.HeroFxWritesSubjectMaskSurface && pass.HeroFxSurfaceGraphPassKind == 8;

        /// <summary>
        /// The number of emitter-start passes, used as the planned emitter count. A null or empty
        /// list gives 0.
        /// </summary>
        private static int CountHeroFxSurfaceGraphEmitters(IReadOnlyList<GpuKernelSurfacePass> passes)
        {
            if (passes is null || passes.Count == 0) return 0;
            int count = 0;
            for (int i = 0; i < passes.Count; i++)
            {
                if (IsHeroFxSurfaceGraphEmitterStart(passes[i])) count++;
            }
            return count;
        }

        /// <summary>
        /// Counts HeroFX-flagged passes of any kind. The result feeds only the plan log.
        /// </summary>
        private static int CountHeroFxSurfaceGraphPasses(IReadOnlyList<GpuKernelSurfacePass> passes)
        {
            if (passes is null || passes.Count == 0) return 0;
            int count = 0;
            for (int i = 0; i < passes.Count; i++)
            {
                if (passes[i].HeroFxSurfaceGraphEnabled) count++;
            }
            return count;
        }

        /// <summary>
        /// Logs only when more than one emitter is planned, deep diagnostics are enabled, and the
        /// key (normalized process, emitter count, pass count, size) has not logged within the last
        /// five minutes.
        /// </summary>
        private static void LogHeroFxMultiEmitterPlan(string debugName, IReadOnlyList<GpuKernelSurfacePass> passes, int plannedEmitters, int width, int height)
        {
            if (plannedEmitters <= 1) return;
            if (!Core.Diagnostics.ObvovoLogEventFilter.DeepDiagnosticsEnabled) return;
            if (!Core.Infrastructure.LogThrottle.ShouldLog(
                    "HEROFX_MULTI_EMITTER_PLAN_V1|" + NormalizeHeroFxEmitterProcess(debugName) + "|" + plannedEmitters.ToString() + "|" + passes.Count.ToString() + "|" + width.ToString() + "x" + height.ToString(),
                    TimeSpan.FromMinutes(5),
                    out _))
            {
                return;
            }

            Log.Information("[HEROFX_MULTI_EMITTER_PLAN_V1] Debug={Debug} Process={Process} ActiveEmitters={ActiveEmitters} HeroFxPasses={HeroFxPasses} TotalPasses={TotalPasses} Size={W}x{H} Contract=AccumulateEachEmitter LogMode=DeepDiagnostics",
                string.IsNullOrWhiteSpace(debugName) ? "<none>" : debugName,
                NormalizeHeroFxEmitterProcess(debugName),
                plannedEmitters,
                CountHeroFxSurfaceGraphPasses(passes),
                passes.Count,
                width,
                height);
        }

        /// <summary>
        /// Pass means every planned emitter both started and was composited, and the chain holds an
        /// output. Example: 3 planned, 3 started, 2 completed gives a warning with MissingStarted 0
        /// and MissingAccumulated 1. With one or no planned emitter nothing is logged.
        /// </summary>
        private static void LogHeroFxMultiEmitterComposite(string debugName, int plannedEmitters, int startedEmitters, int completedEmitters, bool hasCurrent, int width, int height)
        {
            if (plannedEmitters <= 1) return;
            var process = NormalizeHeroFxEmitterProcess(debugName);
            bool pass = startedEmitters == plannedEmitters && completedEmitters == plannedEmitters && hasCurrent;
            TimeSpan compositeEvery = Core.Diagnostics.ObvovoLogEventFilter.DeepDiagnosticsEnabled ? TimeSpan.FromSeconds(6) : TimeSpan.FromMinutes(30);
            // The throttle key includes the pass/fail outcome, so a failure is not hidden by a
            // recent success for the same process and size. The window is 6 seconds with deep
            // diagnostics and 30 minutes otherwise.
            if (!Core.Infrastructure.LogThrottle.ShouldLog("HEROFX_MULTI_EMITTER_PROCESS|" + process + "|" + plannedEmitters.ToString() + "|" + width.ToString() + "x" + height.ToString() + "|pass=" + pass.ToString(), compositeEvery, out _))
            {
                return;
            }

            if (pass)
            {
                Log.Information("[HEROFX_MULTI_EMITTER_PROCESS] Process={Process} ActiveEmitters={ActiveEmitters} StartedEmitters={StartedEmitters} AccumulatedEmitters={AccumulatedEmitters} OutputReady={OutputReady} Size={W}x{H} Contract=NoEmitterMayResetToOriginal Result=Pass LogPolicy=ProcessOnce NoPerFrame=true",
                    process, plannedEmitters, startedEmitters, completedEmitters, hasCurrent, width, height);
            }
            else
            {
                Log.Warning("[HEROFX_MULTI_EMITTER_PROCESS_FAIL] Process={Process} ActiveEmitters={ActiveEmitters} StartedEmitters={StartedEmitters} AccumulatedEmitters={AccumulatedEmitters} OutputReady={OutputReady} Size={W}x{H} MissingStarted={MissingStarted} MissingAccumulated={MissingAccumulated} Reason=Emitter chain did not accumulate every planned emitter; check pass ordering and HeroFxSurfaceGraphPassKind start/composite pairing.",
                    process, plannedEmitters, startedEmitters, completedEmitters, hasCurrent, width, height, Math.Max(0, plannedEmitters - startedEmitters), Math.Max(0, plannedEmitters - completedEmitters));
            }
        }
        private static string NormalizeHeroFxEmitterProcess(string? debugName)
        {
            if (string.IsNullOrWhiteSpace(debugName)) return "<none>";
            string name = debugName.Trim();
            int lastColon = name.LastIndexOf(':');
            if (lastColon > 0 && lastColon < name.Length - 1)
            {
                string maybeIndex = name.Substring(lastColon + 1);
                bool digitsOnly = true;
                for (int i = 0; i < maybeIndex.Length; i++)
                {
                    if (!char.IsDigit(maybeIndex[i]))
                    {
                        digitsOnly = false;
                        break;
                    }
                }
                if (digitsOnly) name = name.Substring(0, lastColon);
            }
            return string.IsNullOrWhiteSpace(name) ? "<none>" : name;
        }
        /// <summary>
        /// Uploads the bytes and runs the surface-graph core on the uploaded texture. Validation
        /// and the disposed check repeat here because this method is also reached from the packet
        /// variant's fallback. The upload lease is released when the lock block ends, after the
        /// core has returned its packet.
        /// </summary>
        private GpuFramePacket RunHeroFxSurfaceGraphChainToFramePacket(
            byte[] inputRgba,
            int width,
            int height,
            IReadOnlyList<GpuKernelSurfacePass> passes,
            TimeSpan timestamp,
            string debugName,
            bool includeLegacyCpuBoundaryFrame)
        {
            ValidateSingleInput(inputRgba, width, height, "HeroFxSurfaceGraphFramePacket");
            if (passes is null) throw new ArgumentNullException(nameof(passes));
            ThrowIfDisposed();

            lock (_gpuGate)
            {
                using var uploadLease = new GpuInputTextureUploader(_executor.Device).UploadRgbaToSrv(inputRgba, width, height);
                return RunHeroFxSurfaceGraphChainToFramePacketCore(
                    uploadLease.ShaderResourceView,
                    uploadLease.Texture,
                    width,
                    height,
                    passes,
                    timestamp,
                    debugName,
                    includeLegacyCpuBoundaryFrame,
                    "HeroFxSurfaceGraph.CpuInputResident");
            }
        }
        /// <summary>
        /// Resolves an RGBA/BGRA texture on the packet and runs the core on it through a temporary
        /// view. If no such texture exists, or the core throws, it uploads fallbackRgba and runs
        /// the CPU variant instead. In the throw case the nested call reacquires _gpuGate under the
        /// reentrant lock, and the view is released only after that call returns.
        /// </summary>
        private GpuFramePacket RunHeroFxSurfaceGraphChainToFramePacketFromPacket(
            GpuFramePacket sourcePacket,
            byte[]? fallbackRgba,
            int width,
            int height,
            IReadOnlyList<GpuKernelSurfacePass> passes,
            TimeSpan timestamp,
            string debugName,
            bool includeLegacyCpuBoundaryFrame)
        {
            if (sourcePacket is null) throw new ArgumentNullException(nameof(sourcePacket));
            if (passes is null) throw new ArgumentNullException(nameof(passes));
            ThrowIfDisposed();

            if (!TryResolveD3D11ShaderInputTexture(sourcePacket, out var sourceTexture, out var rejectionReason))
            {
                Log.Debug("[HEROFX_SURFACEGRAPH_PACKET_INPUT_FALLBACK_UPLOAD] Source={Source} Reason={Reason}; falling back to CPU RGBA upload.",
                    sourcePacket.SourceStage,
                    rejectionReason);
                var rgba = RequireFallbackRgba(fallbackRgba, width, height, "HeroFxSurfaceGraphFramePacketFromPacketFallback");
                return RunHeroFxSurfaceGraphChainToFramePacket(rgba.Data, width, height, passes, timestamp, debugName, includeLegacyCpuBoundaryFrame);
            }

            lock (_gpuGate)
            {
                ID3D11ShaderResourceView? sourceSrv = null;
                try
                {
                    sourceSrv = VorticeD3D11Factory.CreateShaderResourceView(_executor.Device, sourceTexture);
                    return RunHeroFxSurfaceGraphChainToFramePacketCore(
                        sourceSrv,
                        sourceTexture,
                        width,
                        height,
                        passes,
                        timestamp,
                        debugName,
                        includeLegacyCpuBoundaryFrame,
                        "HeroFxSurfaceGraph.GpuInputResident");
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[HEROFX_SURFACEGRAPH_PACKET_INPUT_CHAIN_FAIL] Source={Source} Passes={Passes} Size={W}x{H} Action=CpuUploadFallback", sourcePacket.SourceStage, passes.Count, width, height);
                    var rgba = RequireFallbackRgba(fallbackRgba, width, height, "HeroFxSurfaceGraphFramePacketFromPacketExceptionFallback");
                    return RunHeroFxSurfaceGraphChainToFramePacket(rgba.Data, width, height, passes, timestamp, debugName, includeLegacyCpuBoundaryFrame);
                }
                finally
                {
                    try { ((IDisposable?)sourceSrv)?.Dispose(); } catch { }
                }
            }
        }

        /// <summary>
        /// Runs the HeroFX pass list over five named resources: the original source, two chain
        /// surfaces, Field and SubjectMask. Passes that write Field or SubjectMask leave the chain
        /// untouched; every other pass writes the chain target and swaps. It does not lock, so
        /// callers hold _gpuGate. The returned packet owns a chain surface when the chain was
        /// written or seeded by a copy, and otherwise borrows the source texture.
        /// </summary>
        private GpuFramePacket RunHeroFxSurfaceGraphChainToFramePacketCore(
            ID3D11ShaderResourceView originalSourceSrv,
            ID3D11Texture2D? originalSourceTexture,
            int width,
            int height,
            IReadOnlyList<GpuKernelSurfacePass> passes,
            TimeSpan timestamp,
            string debugName,
            bool includeLegacyCpuBoundaryFrame,
            string sourceStage)
        {
            GpuRenderTargetSurfaceLease? surfaceA = null;
            GpuRenderTargetSurfaceLease? surfaceB = null;
            GpuRenderTargetSurfaceLease? fieldSurface = null;
            GpuRenderTargetSurfaceLease? subjectMaskSurface = null;
            GpuRenderTargetSurfaceLease? retainedOutput = null;

            try
            {
                var forbidden = originalSourceTexture;
                // Each new surface is checked against the source and every surface rented before
                // it, so none of the five resources share a native texture.
                surfaceA = RentRenderTargetRgbaSurfaceNoAliasMany(width, height, debugName + ".HeroFx.SurfaceA", forbidden);
                surfaceB = RentRenderTargetRgbaSurfaceNoAliasMany(width, height, debugName + ".HeroFx.SurfaceB", forbidden, surfaceA.Texture);
                fieldSurface = RentRenderTargetRgbaSurfaceNoAliasMany(width, height, debugName + ".HeroFx.Field", forbidden, surfaceA.Texture, surfaceB.Texture);
                subjectMaskSurface = RentRenderTargetRgbaSurfaceNoAliasMany(width, height, debugName + ".HeroFx.SubjectMask", forbidden, surfaceA.Texture, surfaceB.Texture, fieldSurface.Texture);

                var current = surfaceA;
                var target = surfaceB;
                // Stays false until a pass writes the chain. Until then, passes read the original
                // source as their current input.
                bool hasCurrent = false;
                // These flags reset at each emitter start. A pass therefore gets the Field or
                // SubjectMask view only if that surface was written within the same emitter;
                // otherwise it gets null and RunHeroFxSurfaceGraphPass substitutes another view.
                bool fieldSurfaceWasWrittenInCurrentEmitter = false;
                bool subjectMaskSurfaceWasWrittenInCurrentEmitter = false;

                RenderEngineV2.Gpu.GpuResourceRuntimeCounters.SurfaceChainStarted(passes.Count);
                RenderEngineV2.Gpu.GpuResourceRuntimeCounters.SurfaceBatchStarted(passes.Count);

                // Throttled per size and pass count to once every 30 seconds. Emitters here is the
                // count of kind-1 Field-writing passes.
                if (Core.Infrastructure.LogThrottle.ShouldLog("HEROFX_SURFACEGRAPH_RUNTIME_PACKET|" + width.ToString() + "x" + height.ToString() + "|passes=" + passes.Count.ToString(), TimeSpan.FromSeconds(30), out _))
                {
                    Log.Debug("[HEROFX_SURFACEGRAPH_RUNTIME_PACKET] Enabled=true NamedSurfaces=5 Passes={Passes} Emitters={Emitters} Size={W}x{H} SubjectMaskV1=true Debug={Debug}",
                        passes.Count,
                        CountHeroFxSurfaceGraphEmitters(passes),
                        width,
                        height,
                        debugName);
                }

                int plannedEmitters = CountHeroFxSurfaceGraphEmitters(passes);
                int startedEmitters = 0;
                int completedEmitters = 0;
                LogHeroFxMultiEmitterPlan(debugName, passes, plannedEmitters, width, height);
                for (int i = 0; i < passes.Count; i++)
                {
                    var pass = passes[i];

                    if (IsHeroFxSurfaceGraphEmitterStart(pass))
                    {
                        fieldSurfaceWasWrittenInCurrentEmitter = false;
                        subjectMaskSurfaceWasWrittenInCurrentEmitter = false;
                        startedEmitters++;
                    }

                    // Example for [kind-1 Field writer, kind-8 composite]. The first pass reads
                    // the source, writes Field and sets the Field flag. The second reads the
                    // source again because the chain is still empty, receives the Field view,
                    // writes surface B, marks the chain current and counts one completed emitter.
                    var readSrv = hasCurrent ? current.ShaderResourceView : originalSourceSrv;
                    var outputSurface = pass.HeroFxWritesFieldSurface
                        ? fieldSurface
                        : (pass.HeroFxWritesSubjectMaskSurface ? subjectMaskSurface : target);

                    RunHeroFxSurfaceGraphPass(
                        originalSourceSrv,
                        readSrv,
                        fieldSurfaceWasWrittenInCurrentEmitter ? fieldSurface.ShaderResourceView : null,
                        subjectMaskSurfaceWasWrittenInCurrentEmitter ? subjectMaskSurface.ShaderResourceView : null,
                        outputSurface,
                        width,
                        height,
                        pass,
                        hasCurrent ? current.Texture : originalSourceTexture);

                    if (pass.HeroFxWritesFieldSurface)
                    {
                        fieldSurfaceWasWrittenInCurrentEmitter = true;
                    }
                    else if (pass.HeroFxWritesSubjectMaskSurface)
                    {
                        subjectMaskSurfaceWasWrittenInCurrentEmitter = true;
                    }
                    else
                    {
                        hasCurrent = true;
                        // Only a composite-kind pass that writes the chain counts as a completed
                        // emitter. Other chain writers make the chain current but do not count.
                        if (IsHeroFxSurfaceGraphEmitterComposite(pass)) completedEmitters++;
                        var previous = current;
                        current = target;
                        target = previous;
                    }
                }

                LogHeroFxMultiEmitterComposite(debugName, plannedEmitters, startedEmitters, completedEmitters, hasCurrent, width, height);

                // When no pass wrote the chain, the source is copied into the current chain
                // surface if their descriptions match, so the result can still be an owned
                // surface. Otherwise the output stays the source texture.
                if (!hasCurrent && originalSourceTexture is not null && CanCopyTexture(originalSourceTexture, current.Texture))
                {
                    _executor.Context.CopyResource(current.Texture, originalSourceTexture);
                    hasCurrent = true;
                }

                // Both the optional readback and the encoder handoff use this texture: the chain
                // result when one exists, else the source.
                var outputTexture = hasCurrent ? current.Texture : originalSourceTexture;
                byte[]? legacyCpuBoundary = null;
                if (includeLegacyCpuBoundaryFrame)
                {
                    RenderEngineV2.Gpu.GpuResourceRuntimeCounters.SurfaceChainReadback();
                    legacyCpuBoundary = GpuTextureUtils.ReadBackRgbaFromRgbaTexture(
                        _executor.Device,
                        _executor.Context,
                        _resources,
                        outputTexture,
                        width,
                        height);
                }

                // If no pass wrote the chain and the source could not be copied into a ping-pong
                // surface, there is no output surface to keep. The packet then
                // points at the source texture, and both ping-pong surfaces return to the cache in
                // finally.
                retainedOutput = hasCurrent ? current : null;
                // Ownership handoff like the plain chain: the other chain surface goes back to the
                // cache, and both locals are nulled so the finally block skips them.
                if (retainedOutput is not null)
                {
                    if (!ReferenceEquals(surfaceA, retainedOutput)) surfaceA?.Dispose();
                    if (!ReferenceEquals(surfaceB, retainedOutput)) surfaceB?.Dispose();
                    surfaceA = null;
                    surfaceB = null;
                }

                GpuFrameHandle gpuHandle;
                bool ownsNativeResource;
                string resultStage;

                if (retainedOutput is not null)
                {
                    outputTexture = retainedOutput.Texture;
                    gpuHandle = D3D11GpuFrameHandleFactory.FromSurfaceLease(
                        retainedOutput,
                        timestamp,
                        string.IsNullOrWhiteSpace(debugName) ? "HeroFxSurfaceGraphFramePacket" : debugName,
                        ownsNativeResource: true);
                    // Cleared right after FromSurfaceLease returns. If that call throws, the
                    // finally block still releases the surface.
                    retainedOutput = null;
                    ownsNativeResource = true;
                    resultStage = sourceStage;
                }
                else
                {
                    // No composite pass produced an output; keep the packet tied to the
                    // resident source texture without taking ownership of it.
                    outputTexture = originalSourceTexture!;
                    gpuHandle = D3D11GpuFrameHandleFactory.FromTexture(
                        originalSourceTexture!,
                        timestamp,
                        string.IsNullOrWhiteSpace(debugName) ? "HeroFxSurfaceGraphOriginalSource" : debugName,
                        ownsNativeResource: false,
                        gpuFrameMatchesCpuFrame: true);
                    ownsNativeResource = false;
                    // The stage name gains ".OriginalSource" so consumers can tell that this
                    // packet borrows the input rather than owning a rendered result.
                    resultStage = sourceStage + ".OriginalSource";
                }

                GpuFramePacket packet;
                if (legacyCpuBoundary is null)
                {
                    // ownsNativeResource is false when the packet refers to the borrowed source
                    // texture and true when it refers to a rendered chain surface.
                    packet = GpuFramePacket.FromGpu(gpuHandle, ownsNativeResource, resultStage);
                }
                else
                {
                    packet = GpuFramePacket.FromBoth(
                        new RenderEngineV2.Frames.RawFrame(legacyCpuBoundary, width, height, "rgba", timestamp),
                        gpuHandle,
                        ownsNativeResource,
                        resultStage + ".WithLegacyCpuBoundary",
                        "Legacy CPU boundary was materialized for fallback, but native encode should prefer the resident D3D11 surface.",
                        true);
                }

                TryAttachPreferredEncoderSurface(packet, outputTexture, width, height, timestamp, TimeSpan.Zero, -1L, debugName + ".HeroFxPreferredEncoderSurface");
                return packet;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[HEROFX_SURFACEGRAPH_PACKET_FAIL] Passes={Passes} Size={W}x{H} Debug={Debug}", passes.Count, width, height, debugName);
                throw;
            }
            finally
            {
                // Field and SubjectMask are always released here because they never leave this
                // method. The chain surfaces are released only if they were not handed to the
                // packet.
                retainedOutput?.Dispose();
                subjectMaskSurface?.Dispose();
                fieldSurface?.Dispose();
                surfaceA?.Dispose();
                surfaceB?.Dispose();
            }
        }


        /// <summary>
        /// Same guard as RentRenderTargetRgbaSurfaceNoAlias, but with any number of forbidden
        /// textures and up to eight rentals; the core passes at most four forbidden textures. Null
        /// entries never match. Every rejected lease is released on success and on failure.
        /// </summary>
        private GpuRenderTargetSurfaceLease RentRenderTargetRgbaSurfaceNoAliasMany(int width, int height, string debugName, params ID3D11Texture2D?[] forbidden)
        {
            List<GpuRenderTargetSurfaceLease> rejected = new(8);
            try
            {
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    var candidate = _resources.RentRenderTargetRgbaSurface(width, height);
                    bool bad = false;
                    if (forbidden is not null)
                    {
                        for (int i = 0; i < forbidden.Length; i++)
                        {
                            if (SameNativeTexture(candidate.Texture, forbidden[i]))
                            {
                                bad = true;
                                break;
                            }
                        }
                    }

                    if (!bad)
                    {
                        foreach (var item in rejected) item.Dispose();
                        return candidate;
                    }

                    rejected.Add(candidate);
                }

                throw new InvalidOperationException("[GPU_D3D11_RESOURCE_ALIAS_GUARD] Could not rent a non-aliased HeroFX render target. Debug=" + debugName + " Size=" + width + "x" + height);
            }
            catch
            {
                foreach (var item in rejected) item.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Single pass with material bindings, from bytes to bytes. Validation reads
        /// pass?.KernelFileSuffix, so a null pass with a wrong-size input reports the size error,
        /// while a null pass with a valid input throws ArgumentNullException. Unlike Run, there is
        /// no tracing or output-size logging; only zero-frame protection is applied.
        /// </summary>
        public byte[] RunMaterialPass(byte[] inputRgba, int width, int height, GpuMaterialSurfacePass pass)
        {
            ValidateSingleInput(inputRgba, width, height, pass?.KernelFileSuffix ?? "MaterialPass");
            if (pass is null) throw new ArgumentNullException(nameof(pass));
            ThrowIfDisposed();

            lock (_gpuGate)
            {
                try
                {
                    byte[] pixelDxbc = _kernels.GetOrLoad(pass.KernelFileSuffix);
                    var pixelShader = _resources.GetPixelShader(pass.KernelFileSuffix, pixelDxbc);
                    using var uploadLease = new GpuInputTextureUploader(_executor.Device).UploadRgbaToSrv(inputRgba, width, height);
                    using var outputSurface = _resources.RentRenderTargetRgbaSurface(width, height);
                    var sampler = _resources.GetLinearClampSampler();
                    using var userConst = _resources.RentConstantBuffer(
                        NormalizeConstantBuffer(pass.KernelFileSuffix, width, height, pass.ConstantBufferData));

                    // The material bindings go to the executor together with the source view,
                    // sampler and constant buffer.
                    _executor.RunFullscreenMaterialPass(
                        outputSurface.RenderTargetView,
                        pixelShader,
                        uploadLease.ShaderResourceView,
                        pass.MaterialBindings,
                        sampler,
                        userConst.Buffer,
                        width,
                        height);

                    byte[] outRgba = GpuTextureUtils.ReadBackRgbaFromRgbaTexture(
                        _executor.Device,
                        _executor.Context,
                        _resources,
                        outputSurface.Texture,
                        width,
                        height);

                    // Black output from non-black input is replaced by a copy of inputRgba; the
                    // pass's DebugLabel is used for the log.
                    return ProtectByteOutputFromZeroFrame(pass.KernelFileSuffix, pass.DebugLabel, inputRgba, outRgba, width, height);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "[GPU_MATERIAL_PASS_FAIL] Label={Label} Kernel={Kernel} Size={W}x{H}", pass.DebugLabel, pass.KernelFileSuffix, width, height);
                    throw;
                }
            }
        }

        /// <summary>
        /// Zero passes return the very input array. One pass goes through RunMaterialPass. Two or
        /// more alternate between two rented surfaces with per-pass probing, then do one readback
        /// with zero-frame protection against the original input.
        /// </summary>
        public byte[] RunMaterialReplaceChain(byte[] inputRgba, int width, int height, IReadOnlyList<GpuMaterialSurfacePass> passes)
        {
            ValidateSingleInput(inputRgba, width, height, "MaterialSurfaceChain");
            if (passes is null) throw new ArgumentNullException(nameof(passes));
            ThrowIfDisposed();

            if (passes.Count == 0)
            {
                return inputRgba;
            }

            if (passes.Count == 1)
            {
                return RunMaterialPass(inputRgba, width, height, passes[0]);
            }

            lock (_gpuGate)
            {
                using var uploadLease = new GpuInputTextureUploader(_executor.Device).UploadRgbaToSrv(inputRgba, width, height);

                using var surfaceA = _resources.RentRenderTargetRgbaSurface(width, height);
                using var surfaceB = _resources.RentRenderTargetRgbaSurface(width, height);

                var current = surfaceA;
                var target = surfaceB;

                try
                {
                    RenderEngineV2.Gpu.GpuResourceRuntimeCounters.SurfaceBatchStarted(passes.Count);
                    // The first pass reads the upload. Each later pass reads the previous output
                    // and writes the other surface, and the swap leaves the last written surface
                    // in current.
                    RunMaterialPassFromSrv(uploadLease.ShaderResourceView, current, width, height, passes[0], uploadLease.Texture);
                    for (int i = 1; i < passes.Count; i++)
                    {
                        RunMaterialPassFromSrv(current.ShaderResourceView, target, width, height, passes[i], current.Texture);
                        var previous = current;
                        current = target;
                        target = previous;
                    }

                    byte[] outRgba = GpuTextureUtils.ReadBackRgbaFromRgbaTexture(
                        _executor.Device,
                        _executor.Context,
                        _resources,
                        current.Texture,
                        width,
                        height);

                    return ProtectByteOutputFromZeroFrame("MaterialSurfaceChain", "MaterialReplaceChain", inputRgba, outRgba, width, height);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "[GPU_MATERIAL_SURFACE_BATCH_FAIL] Passes={Passes} Size={W}x{H}", passes.Count, width, height);
                    throw;
                }
            }
        }

        /// <summary>
        /// Shared step of the material chain; the caller holds _gpuGate. The probe may overwrite
        /// the target from sourceTexture before the pass counter is incremented.
        /// </summary>
        private void RunMaterialPassFromSrv(ID3D11ShaderResourceView sourceSrv, GpuRenderTargetSurfaceLease target, int width, int height, GpuMaterialSurfacePass pass, ID3D11Texture2D? sourceTexture = null)
        {
            byte[] pixelDxbc = _kernels.GetOrLoad(pass.KernelFileSuffix);
            var pixelShader = _resources.GetPixelShader(pass.KernelFileSuffix, pixelDxbc);
            var sampler = _resources.GetLinearClampSampler();
            using var userConst = _resources.RentConstantBuffer(
                NormalizeConstantBuffer(pass.KernelFileSuffix, width, height, pass.ConstantBufferData));

            _executor.RunFullscreenMaterialPass(
                target.RenderTargetView,
                pixelShader,
                sourceSrv,
                pass.MaterialBindings,
                sampler,
                userConst.Buffer,
                width,
                height);

            ProbeSurfaceOutputAndProtect(sourceTexture, target, pass.KernelFileSuffix, pass.DebugLabel, width, height);
            RenderEngineV2.Gpu.GpuResourceRuntimeCounters.SurfacePass();
        }

        // Keeps the bulk surface GPU-resident: uploaded source -> effect surface chain ->
        // GPU RGBA->NV12 conversion of the final surface.
        public RenderEngineV2.Frames.RawFrame RunReplaceChainToNv12Frame(
            byte[] inputRgba,
            int width,
            int height,
            IReadOnlyList<GpuKernelSurfacePass> passes,
            TimeSpan timestamp,
            string debugName)
        {
            ValidateSingleInput(inputRgba, width, height, "SurfaceChainNv12");
            if (passes is null) throw new ArgumentNullException(nameof(passes));
            ThrowIfDisposed();

            lock (_gpuGate)
            {
                using var uploadLease = new GpuInputTextureUploader(_executor.Device).UploadRgbaToSrv(inputRgba, width, height);
                // The converter is created per call over the shared executor, cache and kernel
                // registry. ConvertTextureToFrame produces the NV12 RawFrame returned to the
                // caller.
                var converter = new GpuRgbaToPackedNv12Converter(_executor, _resources, _kernels);

                // With no passes the uploaded texture is converted directly. This is counted as
                // produced from a CPU-boundary upload, not from a resident surface.
                if (passes.Count == 0)
                {
                    RenderEngineV2.Gpu.GpuResourceRuntimeCounters.GpuPackedNv12ProducedFromCpuBoundaryUpload();
                    return converter.ConvertTextureToFrame(uploadLease.Texture, width, height, timestamp, string.IsNullOrWhiteSpace(debugName) ? "InputToNv12" : debugName);
                }

                // One surface for a single pass, two for longer chains. Both are released in the
                // finally block once the conversion has returned or failed.
                GpuRenderTargetSurfaceLease? surfaceA = _resources.RentRenderTargetRgbaSurface(width, height);
                GpuRenderTargetSurfaceLease? surfaceB = passes.Count > 1 ? _resources.RentRenderTargetRgbaSurface(width, height) : null;

                var current = surfaceA;
                var target = surfaceB ?? surfaceA;

                try
                {
                    RenderEngineV2.Gpu.GpuResourceRuntimeCounters.SurfaceChainStarted(passes.Count);
                    RenderEngineV2.Gpu.GpuResourceRuntimeCounters.SurfaceBatchStarted(passes.Count);
                    RunSurfacePassFromSrv(uploadLease.ShaderResourceView, current, width, height, passes[0], uploadLease.Texture);

                    for (int i = 1; i < passes.Count; i++)
                    {
                        RunSurfacePassFromSrv(current.ShaderResourceView, target, width, height, passes[i], current.Texture);
                        var previous = current;
                        current = target;
                        target = previous;
                    }

                    // Counted as a resident-surface conversion because the chain result never left
                    // the GPU before conversion.
                    RenderEngineV2.Gpu.GpuResourceRuntimeCounters.GpuPackedNv12ProducedFromResidentSurface();
                    return converter.ConvertTextureToFrame(
                        current.Texture,
                        width,
                        height,
                        timestamp,
                        string.IsNullOrWhiteSpace(debugName) ? "SurfaceBatchToNv12" : debugName);
                }
                catch (Exception ex)
                {
                    // Only failures inside the pass chain or the conversion reach this counter;
                    // upload and rental happen before the try.
                    RenderEngineV2.Gpu.GpuResourceRuntimeCounters.GpuPackedNv12ProducerFailed();
                    Log.Error(ex, "[GPU_SURFACE_BATCH_NV12_FAIL] Passes={Passes} Size={W}x{H}", passes.Count, width, height);
                    throw;
                }
                finally
                {
                    surfaceA?.Dispose();
                    surfaceB?.Dispose();
                }
            }
        }

        // Prefer the already resident GPU/native texture when the incoming packet describes the
        // exact current RGBA buffer. If that is not available, upload the current RGBA CPU boundary
        // and convert it on the GPU.
        public RenderEngineV2.Frames.RawFrame ConvertRgbaFrameToNv12Frame(RenderEngineV2.Frames.RawFrame frame, string debugName)
        {
            // The policy's normalized format must equal "rgba", ignoring case. Anything else is
            // rejected before any upload, with the original format string in the message.
            if (frame is null) throw new ArgumentNullException(nameof(frame));
            var format = RenderEngineV2.Gpu.GpuFrameFormatPolicy.Normalize(frame.PixelFormat);
            if (!string.Equals(format, "rgba", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("[GPU_NV12_PRODUCER_BAD_INPUT_FORMAT] Expected=rgba Actual=" + frame.PixelFormat);
            }

            return ConvertRgbaBytesToNv12Frame(frame.Data, frame.Width, frame.Height, frame.Timestamp, debugName);
        }

        /// <summary>
        /// The failure counter covers only the lock body. Validation and disposed errors are thrown
        /// before the try and are not counted. The success counter is incremented after the
        /// conversion returns.
        /// </summary>
        public RenderEngineV2.Frames.RawFrame ConvertRgbaBytesToNv12Frame(byte[] inputRgba, int width, int height, TimeSpan timestamp, string debugName)
        {
            ValidateSingleInput(inputRgba, width, height, "RgbaToNv12Frame");
            ThrowIfDisposed();

            try
            {
                lock (_gpuGate)
                {
                    using var uploadLease = new GpuInputTextureUploader(_executor.Device).UploadRgbaToSrv(inputRgba, width, height);
                    var converter = new GpuRgbaToPackedNv12Converter(_executor, _resources, _kernels);
                    var result = converter.ConvertTextureToFrame(
                        uploadLease.Texture,
                        width,
                        height,
                        timestamp,
                        string.IsNullOrWhiteSpace(debugName) ? "RgbaUploadToNv12" : debugName);
                    RenderEngineV2.Gpu.GpuResourceRuntimeCounters.GpuPackedNv12ProducedFromCpuBoundaryUpload();
                    return result;
                }
            }
            catch
            {
                RenderEngineV2.Gpu.GpuResourceRuntimeCounters.GpuPackedNv12ProducerFailed();
                throw;
            }
        }

        /// <summary>
        /// Resolves any texture from the packet, with no format check, and hands it to the encoder
        /// handoff using the packet's own timestamp and frame index -1. It returns false when no
        /// texture is found or the handoff declines; the skip reason is discarded. No lock is
        /// taken.
        /// </summary>
        public bool TryAttachPreferredEncoderSurface(RenderEngineV2.Gpu.GpuFramePacket packet, string debugName)
        {
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            if (!TryResolveD3D11Texture(packet, out var texture)) return false;

            return GpuEncoderSurfaceHandoff.TryAttachPreferredEncoderSurface(packet, texture, packet.Timestamp, TimeSpan.Zero, -1L, string.IsNullOrWhiteSpace(debugName) ? "GpuPacket.PreferredEncoderSurface" : debugName, out _);
        }

        /// <summary>
        /// The resident path requires HasGpuFrame, GpuFrameMatchesCpuFrame and a resolvable
        /// texture. Otherwise fallbackRgbaFrame is converted, and it must be in "rgba" format. An
        /// exception on the resident path is counted and rethrown, not retried through the
        /// fallback. usedResidentSurface is true only when the resident conversion succeeded.
        /// </summary>
        public RenderEngineV2.Frames.RawFrame ConvertGpuPacketToNv12Frame(
            RenderEngineV2.Gpu.GpuFramePacket packet,
            RenderEngineV2.Frames.RawFrame fallbackRgbaFrame,
            string debugName,
            out bool usedResidentSurface)
        {
            if (packet is null) throw new ArgumentNullException(nameof(packet));
            if (fallbackRgbaFrame is null) throw new ArgumentNullException(nameof(fallbackRgbaFrame));
            ThrowIfDisposed();
            usedResidentSurface = false;

            if (packet.HasGpuFrame && packet.GpuFrameMatchesCpuFrame && TryResolveD3D11Texture(packet, out var texture))
            {
                try
                {
                    lock (_gpuGate)
                    {
                        var converter = new GpuRgbaToPackedNv12Converter(_executor, _resources, _kernels);
                        var result = converter.ConvertTextureToFrame(
                            texture,
                            packet.Width,
                            packet.Height,
                            packet.Timestamp,
                            string.IsNullOrWhiteSpace(debugName) ? "GpuPacketSurfaceToNv12" : debugName);
                        RenderEngineV2.Gpu.GpuResourceRuntimeCounters.GpuPackedNv12ProducedFromResidentSurface();
                        usedResidentSurface = true;
                        return result;
                    }
                }
                catch
                {
                    RenderEngineV2.Gpu.GpuResourceRuntimeCounters.GpuPackedNv12ProducerFailed();
                    throw;
                }
            }

            return ConvertRgbaFrameToNv12Frame(fallbackRgbaFrame, debugName);
        }

        /// <summary>
        /// Resolves any texture for NV12 conversion, preferring GpuFrame, then NativeSurfaceFrame,
        /// then the encoder surface. The texture is borrowed and never disposed here.
        /// </summary>
        private static bool TryResolveD3D11Texture(RenderEngineV2.Gpu.GpuFramePacket packet, out ID3D11Texture2D texture)
        {
            texture = null!;
            // The ?? chain picks the first non-null NativeResource and type-checks only that one.
            // If it is of another type, later sources are not tried and the method returns false.
            var native = packet.GpuFrame?.NativeResource ?? packet.NativeSurfaceFrame?.NativeResource ?? packet.PreferredEncoderSurfaceFrame?.NativeResource;
            if (native is ID3D11Texture2D direct)
            {
                texture = direct;
                return true;
            }

            if (native is GpuRenderTargetSurfaceLease surface)
            {
                texture = surface.Texture;
                return true;
            }

            if (native is GpuTextureLease lease)
            {
                texture = lease.Texture;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Composites an overlay over a base image with a runtime-compiled shader. If compilation
        /// or lookup fails, the overlay provider is marked unavailable before the exception, so
        /// callers can stop requesting GPU overlays. The pass runs through RunDual with base as the
        /// first input, so zero-frame protection returns a copy of the base.
        /// </summary>
        public byte[] RunAlphaOverlay(
            byte[] baseRgba,
            byte[] overlayRgba,
            int width,
            int height)
        {
            ValidateDualInput(baseRgba, overlayRgba, width, height, OverlayShader);
            ThrowIfDisposed();

            if (!RuntimePixelShaderCompiler.EnsureCompiled(OverlayShader, OverlayShaderSource))
            {
                RenderEngineV2.Gpu.GpuOverlayRendererProvider.MarkUnavailable("Overlay alpha composite shader could not be compiled or found.");
                throw new InvalidOperationException("[GPU_OVERLAY_SHADER_UNAVAILABLE] Overlay alpha composite shader is unavailable.");
            }

            // A null constant buffer gives the default 160-byte payload with this frame's
            // resolution.
            byte[] outRgba = RunDual(baseRgba, overlayRgba, width, height, OverlayShader, constantBufferData: null);
            RenderEngineV2.Gpu.GpuResourceRuntimeCounters.GpuOverlayCompositeFrame();
            Log.Debug("[GPU_ALPHA_OVERLAY_OK] Size={W}x{H}", width, height);
            return outRgba;
        }


        /// <summary>
        /// Returns a fully populated 160-byte payload; only ResolutionX and ResolutionY depend on
        /// the arguments. It serves null or empty buffers directly and is the base for rebased and
        /// padded buffers, so any slot the caller did not supply keeps these defaults.
        /// </summary>
        private static byte[] BuildDefaultConstantBuffer(int width, int height)
        {
            return SerializeStoryCb(new EffectParamsV2Fallback
            {
                Progress = 0.0f,
                Intensity = 1.0f,
                Fade = 1.0f,
                Seed = 0.0f,
                Time = 0.0f,
                ResolutionX = width,
                ResolutionY = height,
                ParamA = 1.0f,
                ParamB = 0.5f,
                ParamC = 0.5f,
                ParamD = 0.5f,
                ParamE = 0.0f,
                ParamF = 0.5f,
                ParamG = 0.5f,
                ParamH = 0.22f,
                ParamI = 0.0f,
                ParamJ = 0.0f,
                ParamK = 0.35f,
                ParamL = 0.0f,
                ParamM = 0.18f,
                ParamN = 0.16f,
                ParamO = 0.12f,
                ParamP = 0.25f,
                ParamQ = 0.0f,
                ParamR = 0.0f,
                ParamS = 0.0f,
                ParamT = 0.0f,
                ParamU = 0.0f,
                ParamV = 0.0f,
                ParamW = 0.08f,
                ParamX = 0.08f,
                LayerRole = 0.0f,
                LayerBlendMode = 0.0f,
                LayerExecutionOrder = 0.0f,
                ContractVersion = 2.0f,
                LayerFlags = 0.0f,
                WindowStartNormalized = 0.0f,
                WindowEndNormalized = 1.0f,
                LayerIntensityWeight = 1.0f,
                Padding = 0.0f
            });
        }

        /// <summary>
        /// Three cases. Null or empty input returns the default. Exactly 32 bytes is rebased slot
        /// by slot. Any other length becomes Align16(max(length, 160)) bytes. Examples: 160 or 176
        /// bytes come back unchanged as the same array; 100 bytes give 160 bytes with the caller's
        /// 100 over the defaults; 170 bytes give 176, where bytes 170 to 175 are zero.
        /// </summary>
        private static byte[] NormalizeConstantBuffer(string kernelFileSuffix, int width, int height, byte[]? constantBufferData)
        {
            if (constantBufferData is null || constantBufferData.Length == 0)
                return BuildDefaultConstantBuffer(width, height);

            // Early kernels allocated only the 32-byte EffectParams block; rebase it onto the 160-byte v2 payload.
            if (constantBufferData.Length == LegacyEffectParams32SizeBytes)
            {
                var normalized32 = BuildDefaultConstantBuffer(width, height);
                // Old slot 0 keeps its role as Progress, old slot 4 becomes Time, and old slot 7
                // becomes Seed. Fade is forced to 1 whatever the old block held.
                WriteFloat(normalized32, 0, ReadFloat(constantBufferData, 0));
                // SafeIntensity turns 0, negatives, NaN and infinity into 1 and clamps other
                // values to 0.01..4, so an old intensity of 10 arrives as 4.
                WriteFloat(normalized32, 1, SafeIntensity(ReadFloat(constantBufferData, 1)));
                WriteFloat(normalized32, 2, 1.0f);
                WriteFloat(normalized32, 3, ReadFloat(constantBufferData, 7));
                WriteFloat(normalized32, 4, ReadFloat(constantBufferData, 4));
                // A non-positive or non-finite legacy resolution falls back to the actual width or
                // height of this call.
                WriteFloat(normalized32, 5, SafeDimension(ReadFloat(constantBufferData, 5), width));
                WriteFloat(normalized32, 6, SafeDimension(ReadFloat(constantBufferData, 6), height));
                // ParamA gets the same safe intensity floored at 0.05. For example, an old
                // intensity of 0.02 gives Intensity 0.02 but ParamA 0.05.
                WriteFloat(normalized32, 7, Math.Max(0.05f, SafeIntensity(ReadFloat(constantBufferData, 1))));
                // The old slots 2 and 3 land in v2 slots 12 and 13 (ParamF and ParamG), clamped to
                // 0..1. NaN falls back to 0.5, and 1.7 becomes 1.0.
                WriteFloat(normalized32, 12, Clamp01OrDefault(ReadFloat(constantBufferData, 2), 0.5f));
                WriteFloat(normalized32, 13, Clamp01OrDefault(ReadFloat(constantBufferData, 3), 0.5f));
                Log.Warning("[GPU_CB_LEGACY32_REBASED] Kernel={Kernel} Provided=32 Normalized=160 Mapping=OldEffectParamsToStoryCbV2 ParamA=Intensity Center=ParamF/ParamG", kernelFileSuffix);
                return normalized32;
            }

            // Example: 170 bytes gives max(170, 160) = 170, aligned to 176; 120 bytes gives 160.
            int alignedLength = Align16(Math.Max(constantBufferData.Length, StoryCbV2SizeBytes));
            // A buffer that is already aligned and at least 160 bytes is returned as is, with no
            // copy.
            if (constantBufferData.Length == alignedLength)
                return constantBufferData;

            var normalized = BuildDefaultConstantBuffer(width, height);
            // Grows the 160-byte default with zeros when the aligned size is larger, so default
            // slots keep their values and the bytes beyond slot 39 start at zero.
            if (normalized.Length < alignedLength)
                Array.Resize(ref normalized, alignedLength);
            Buffer.BlockCopy(constantBufferData, 0, normalized, 0, constantBufferData.Length);
            // Every input that reaches this point is either shorter than 160 bytes or not a
            // multiple of 16, so the warning is logged for each padded buffer.
            if (constantBufferData.Length < StoryCbV2SizeBytes || constantBufferData.Length % 16 != 0)
                Log.Warning("[GPU_CB_NORMALIZED] Kernel={Kernel} Provided={Provided} Normalized={Normalized} MinStoryCb={Min} Reason=ShaderABI16BytePadding", kernelFileSuffix, constantBufferData.Length, normalized.Length, StoryCbV2SizeBytes);
            return normalized;
        }

        /// <summary>
        /// Marshals the struct through a temporary unmanaged block into a managed array of at least
        /// 160 bytes. fDeleteOld is false because the block is freshly allocated, and the block is
        /// freed in finally even if marshaling throws.
        /// </summary>
        private static byte[] SerializeStoryCb(EffectParamsV2Fallback p)
        {
            int size = Marshal.SizeOf<EffectParamsV2Fallback>();
            var bytes = new byte[Math.Max(size, StoryCbV2SizeBytes)];
            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(p, ptr, false);
                Marshal.Copy(ptr, bytes, 0, size);
                return bytes;
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                    Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// A slot outside the buffer reads as 0 instead of throwing. Example: slot 7 of a 32-byte
        /// block is bytes 28 to 31, the last slot in range. Bytes are read in host byte order, as
        /// BitConverter does.
        /// </summary>
        private static float ReadFloat(byte[] data, int index)
        {
            int offset = checked(index * 4);
            if (offset + 4 > data.Length) return 0.0f;
            return BitConverter.ToSingle(data, offset);
        }

        /// <summary>
        /// Does no range check of its own. Callers write slots 0 to 13 into buffers of at least 160
        /// bytes.
        /// </summary>
        private static void WriteFloat(byte[] data, int index, float value)
        {
            int offset = checked(index * 4);
            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, data, offset, 4);
        }

        /// <summary>
        /// Examples: NaN, infinity, 0 and -2 all give 1; 0.005 gives 0.01; 2.5 stays 2.5; 10 gives
        /// 4.
        /// </summary>
        private static float SafeIntensity(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return 1.0f;
            if (value <= 0.0f) return 1.0f;
            return Math.Clamp(value, 0.01f, 4.0f);
        }

        /// <summary>
        /// A zero, negative, NaN or infinite value gives the integer fallback. Any positive finite
        /// value is kept without rounding.
        /// </summary>
        private static float SafeDimension(float value, int fallback)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0.0f) return fallback;
            return value;
        }

        /// <summary>
        /// NaN or infinity gives the fallback. Finite values are clamped, so -0.3 becomes 0 and 1.7
        /// becomes 1.
        /// </summary>
        private static float Clamp01OrDefault(float value, float fallback)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return fallback;
            return Math.Clamp(value, 0.0f, 1.0f);
        }

        /// <summary>
        /// Rounds up to a multiple of 16: 1 becomes 16, 160 stays 160, 161 becomes 176. Zero or
        /// negative input gives 16.
        /// </summary>
        private static int Align16(int value)
        {
            if (value <= 0) return 16;
            return (value + 15) & ~15;
        }

        /// <summary>
        /// Zero detection is delegated to GpuShaderRuntimeAudit.IsZeroFrame. Black output from
        /// black input passes through unchanged. When the output is replaced, the caller receives a
        /// new array copied from the input, never the input array itself.
        /// </summary>
        private byte[] ProtectByteOutputFromZeroFrame(string kernelFileSuffix, string debugName, byte[] inputRgba, byte[] outputRgba, int width, int height)
        {
            if (!GpuShaderRuntimeAudit.IsZeroFrame(outputRgba, width, height)) return outputRgba;

            // Never replace a truly empty/neutral input. Some APIs intentionally pass 1x1 or transparent probes.
            if (GpuShaderRuntimeAudit.IsZeroFrame(inputRgba, width, height)) return outputRgba;

            GpuShaderRuntimeAudit.LogZeroProtection(kernelFileSuffix, debugName, width, height, "ReturnedSourceFrameInsteadOfBlackShaderOutput");
            var copy = new byte[inputRgba.Length];
            Buffer.BlockCopy(inputRgba, 0, copy, 0, inputRgba.Length);
            return copy;
        }

        /// <summary>
        /// Post-pass check that reads the render target back to the CPU when the audit requests it,
        /// then repairs the surface in place. Magenta leaks are either copied over from the source
        /// or cleared. All-zero output is copied from the source when the two are compatible. Field
        /// outputs are cleared instead of copied and skip the zero check. Exceptions are logged and
        /// swallowed, and a null source or target skips the probe entirely.
        /// </summary>
        private void ProbeSurfaceOutputAndProtect(ID3D11Texture2D? sourceTexture, GpuRenderTargetSurfaceLease target, string kernelFileSuffix, string debugName, int width, int height)
        {
            if (sourceTexture is null || target is null) return;
            if (!GpuShaderRuntimeAudit.ShouldProbeSurfaceOutput(kernelFileSuffix, width, height)) return;

            try
            {
                byte[] outRgba = GpuTextureUtils.ReadBackRgbaFromRgbaTexture(_executor.Device, _executor.Context, _resources, target.Texture, width, height);
                if (GpuShaderRuntimeAudit.HasMagentaLeak(outRgba, width, height, out int magentaCount))
                {
                    // Never allow diagnostic/invalid magenta pixels into the live video.
                    // If the shader emits the magenta-leak color, replace the output deterministically.
                    // Sparse HeroFX field maps are intentionally neutral, so they are cleared instead of
                    // receiving a copy of the source.
                    bool preserveNonSourceField = IsHeroFxFieldSurfaceOutput(kernelFileSuffix, debugName);
                    string action = preserveNonSourceField
                        ? "ClearedSparseHeroFxFieldSurfaceToTransparentBlack"
                        : "CopiedSourceTextureAfterMagentaLeak";
                    // Non-field output with a compatible source is copied from the source.
                    // Non-field output without a compatible source is cleared and logged as an
                    // unsafe copy. A field output is always cleared.
                    if (!preserveNonSourceField && CanCopyTexture(sourceTexture, target.Texture))
                    {
                        _executor.Context.CopyResource(target.Texture, sourceTexture);
                    }
                    else
                    {
                        _executor.Context.ClearRenderTargetView(target.RenderTargetView, new Color4(0.0f, 0.0f, 0.0f, 0.0f));
                        if (!preserveNonSourceField)
                        {
                            action = "ClearedMagentaSurfaceToTransparentBlackBecauseSourceCopyWasUnsafe";
                        }
                    }
                    // Flush submits the queued copy or clear before the neutralization is logged
                    // and the method returns.
                    _executor.Context.Flush();
                    GpuShaderRuntimeAudit.LogMagentaLeakNeutralized(kernelFileSuffix, debugName, width, height, magentaCount, action);
                    return;
                }

                // HeroFX Field/SubjectMask maps can legitimately contain a very small number of
                // bright anchor samples. Do not count those as "zero" and do not copy the original
                // source over the surface.
                if (IsHeroFxFieldSurfaceOutput(kernelFileSuffix, debugName))
                {
                    Serilog.Log.Debug("[HEROFX_FIELD_ZERO_PROTECTION_BYPASSED] Kernel={Kernel} Debug={Debug} Size={W}x{H} Reason=FieldMapsMayBeSparseDoNotCopySource MagentaLeak=false", kernelFileSuffix, debugName, width, height);
                    return;
                }

                // The count comes from the audit's multi-region sample. Any non-zero sample
                // accepts the surface as it is.
                int nonZeroCount = GpuShaderRuntimeAudit.CountNonZeroMultiRegion(outRgba, width, height);
                if (nonZeroCount > 0)
                {
                    GpuShaderRuntimeAudit.LogSurfaceProbeOk(kernelFileSuffix, debugName, width, height, nonZeroCount);
                    return;
                }

                if (CanCopyTexture(sourceTexture, target.Texture))
                {
                    // If a GPU pass writes all zero samples in the multi-region probe,
                    // do not forward that black frame. Preserve valid upstream content instead.
                    _executor.Context.CopyResource(target.Texture, sourceTexture);
                    _executor.Context.Flush();
                    GpuShaderRuntimeAudit.LogZeroProtection(kernelFileSuffix, debugName, width, height, "CopiedSourceTextureToTargetAfterZeroSurfaceProbe");
                }
                else
                {
                    // An all-zero surface whose source cannot be copied is left black and only
                    // logged.
                    GpuShaderRuntimeAudit.LogZeroProtection(kernelFileSuffix, debugName, width, height, "ZeroSurfaceDetectedButSourceFormatCouldNotBeCopiedSafely");
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[GPU_SHADER_SURFACE_PROBE_FAIL] Kernel={Kernel} Debug={Debug} Size={W}x{H} Action=ContinueWithoutProbe", kernelFileSuffix, debugName, width, height);
            }
        }

        /// <summary>
        /// Decides by name alone: any case-insensitive match on "AnchorField" or ":Field:" in the
        /// kernel suffix or debug label. Example: a label "Fire:Field:2" matches, while "FieldBlur"
        /// does not.
        /// </summary>
        private static bool IsHeroFxFieldSurfaceOutput(string kernelFileSuffix, string debugName)
        {
            string haystack = (kernelFileSuffix ?? string.Empty) + " " + (debugName ?? string.Empty);
            return haystack.IndexOf("HeroFx.AnchorField", StringComparison.OrdinalIgnoreCase) >= 0
                || haystack.IndexOf(":Field:", StringComparison.OrdinalIgnoreCase) >= 0
                || haystack.IndexOf("AnchorField", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// CopyResource requires matching resources, so this compares width, height, format, array
        /// size and mip level count. A description read that throws counts as not copyable.
        /// </summary>
        private static bool CanCopyTexture(ID3D11Texture2D source, ID3D11Texture2D target)
        {
            try
            {
                var sourceDesc = source.Description;
                var targetDesc = target.Description;
                return sourceDesc.Width == targetDesc.Width
                    && sourceDesc.Height == targetDesc.Height
                    && sourceDesc.Format == targetDesc.Format
                    && sourceDesc.ArraySize == targetDesc.ArraySize
                    && sourceDesc.MipLevels == targetDesc.MipLevels;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// One kernel, one uploaded image, many constant buffers. Each frame redraws the same
        /// output surface with its own normalized buffer and reads it back before the next draw
        /// overwrites it. An empty list returns an empty array before the disposed check. This path
        /// applies neither the per-pass probe nor zero-frame protection.
        /// </summary>
        public IReadOnlyList<byte[]> RunStaticSourceFrames(
            byte[] inputRgba,
            int width,
            int height,
            string kernelFileSuffix,
            IReadOnlyList<byte[]> frameConstantBuffers)
        {
            ValidateSingleInput(inputRgba, width, height, kernelFileSuffix);
            if (frameConstantBuffers is null) throw new ArgumentNullException(nameof(frameConstantBuffers));
            if (frameConstantBuffers.Count == 0) return Array.Empty<byte[]>();
            ThrowIfDisposed();

            lock (_gpuGate)
            {
                try
                {
                    byte[] pixelDxbc = _kernels.GetOrLoad(kernelFileSuffix);
                    var pixelShader = _resources.GetPixelShader(kernelFileSuffix, pixelDxbc);
                    var sampler = _resources.GetLinearClampSampler();
                    using var uploadLease = new GpuInputTextureUploader(_executor.Device).UploadRgbaToSrv(inputRgba, width, height);
                    using var outputSurface = _resources.RentRenderTargetRgbaSurface(width, height);

                    var outputs = new List<byte[]>(frameConstantBuffers.Count);
                    RenderEngineV2.Gpu.GpuResourceRuntimeCounters.StaticImageSourceRun(frameConstantBuffers.Count);
                    RenderEngineV2.Gpu.GpuResourceRuntimeCounters.SurfaceBatchStarted(frameConstantBuffers.Count);
                    for (int frameIndex = 0; frameIndex < frameConstantBuffers.Count; frameIndex++)
                    {
                        using var userConst = _resources.RentConstantBuffer(
                            NormalizeConstantBuffer(kernelFileSuffix, width, height, frameConstantBuffers[frameIndex]));

                        _executor.RunFullscreenPass(
                            outputSurface.RenderTargetView,
                            pixelShader,
                            uploadLease.ShaderResourceView,
                            sampler,
                            userConst.Buffer,
                            width,
                            height);
                        // The single output surface is reused across frames, so the readback below
                        // must happen before the next draw.
                        RenderEngineV2.Gpu.GpuResourceRuntimeCounters.SinglePass();

                        // Compatibility/diagnostic boundary only. Main static-source product path uses
                        // RunStaticSourceReplaceChainFramePackets and keeps frames GPU-resident.
                        outputs.Add(GpuTextureUtils.ReadBackRgbaFromRgbaTexture(
                            _executor.Device,
                            _executor.Context,
                            _resources,
                            outputSurface.Texture,
                            width,
                            height));
                    }

                    return outputs;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "[GPU_STATIC_SOURCE_BATCH_FAIL] Kernel={Kernel} Frames={Frames} Size={W}x{H}", kernelFileSuffix, frameConstantBuffers.Count, width, height);
                    throw;
                }
            }
        }

        /// <summary>
        /// Byte-array wrapper over the packet method. With preparePreferredNv12 false every packet
        /// carries a CPU readback, which RequireCpuFrame returns. Each packet is disposed right
        /// after its Data reference is taken, and the list keeps those byte arrays.
        /// </summary>
        public IReadOnlyList<byte[]> RunStaticSourceReplaceChainFrames(
            byte[] inputRgba,
            int width,
            int height,
            IReadOnlyList<IReadOnlyList<GpuKernelSurfacePass>> framePasses)
        {
            var packets = RunStaticSourceReplaceChainFramePackets(inputRgba, width, height, framePasses, timestamps: null, preparePreferredNv12: false);
            var rgba = new List<byte[]>(packets.Count);
            foreach (var packet in packets)
            {
                using (packet)
                {
                    rgba.Add(packet.RequireCpuFrame("StaticSourceReplaceChainFrames.LegacyRgba").Data);
                }
            }

            return rgba;
        }

        /// <summary>
        /// Uploads once and renders every frame's pass list from that upload through the same two
        /// surfaces. Each result is copied into its own rented surface before the next frame
        /// overwrites A and B. preparePreferredNv12 true skips every CPU readback, so a failed GPU
        /// copy makes the batch throw; false adds a CPU boundary to each packet. On any failure,
        /// packets already built are disposed.
        /// </summary>
        public IReadOnlyList<GpuFramePacket> RunStaticSourceReplaceChainFramePackets(
            byte[] inputRgba,
            int width,
            int height,
            IReadOnlyList<IReadOnlyList<GpuKernelSurfacePass>> framePasses,
            IReadOnlyList<TimeSpan>? timestamps,
            bool preparePreferredNv12)
        {
            ValidateSingleInput(inputRgba, width, height, "StaticSourceSurfaceChainPackets");
            if (framePasses is null) throw new ArgumentNullException(nameof(framePasses));
            if (framePasses.Count == 0) return Array.Empty<GpuFramePacket>();
            ThrowIfDisposed();

            lock (_gpuGate)
            {
                var uploader = new GpuInputTextureUploader(_executor.Device);
                using var uploadLease = uploader.UploadRgbaToSrv(inputRgba, width, height);
                using var surfaceA = _resources.RentRenderTargetRgbaSurface(width, height);
                using var surfaceB = _resources.RentRenderTargetRgbaSurface(width, height);
                // Created only when NV12 preparation is requested. Its presence is what
                // TryAttachPreferredNv12FromTexture checks.
                var converter = preparePreferredNv12
                    ? new GpuRgbaToPackedNv12Converter(_executor, _resources, _kernels)
                    : null;

                var outputs = new List<GpuFramePacket>(framePasses.Count);
                try
                {
                    RenderEngineV2.Gpu.GpuResourceRuntimeCounters.StaticImageSourceRun(framePasses.Count);

                    for (int frameIndex = 0; frameIndex < framePasses.Count; frameIndex++)
                    {
                        // A missing timestamp list, or one shorter than the frame count, yields
                        // TimeSpan.Zero for the uncovered frames.
                        var timestamp = ResolveStaticTimestamp(timestamps, frameIndex);
                        var passes = framePasses[frameIndex];

                        if (passes is null || passes.Count == 0)
                        {
                            // Clone gives each no-pass frame its own copy of the input bytes, so
                            // consumers of one packet cannot change another's CPU frame.
                            var cpu = preparePreferredNv12 ? null : new RenderEngineV2.Frames.RawFrame((byte[])inputRgba.Clone(), width, height, "rgba", timestamp);
                            var packetFromTexture = TryCreateStaticSourceGpuPacket(cpu, uploadLease.Texture, width, height, timestamp, frameIndex, "StaticSource.NoPasses");
                            // If the GPU copy failed but a CPU frame exists, the frame becomes a
                            // CPU-only packet. Without either, the exception on the next line is
                            // thrown.
                            var packet = packetFromTexture ?? (cpu is null ? null : GpuFramePacket.FromCpu(cpu, "StaticSource.NoPasses"));
                            if (packet is null) throw new InvalidOperationException("[GPU_STATIC_SOURCE_PACKET_MISSING] Could not create GPU packet for no-pass static source frame.");
                            TryAttachPreferredNv12FromTexture(packet, converter, uploadLease.Texture, width, height, timestamp, "StaticSource.NoPasses:Nv12");
                            outputs.Add(packet);
                            continue;
                        }

                        // Each frame restarts at surface A. Alternation within a frame is the same
                        // as in the other chains.
                        var current = surfaceA;
                        var target = surfaceB;
                        RenderEngineV2.Gpu.GpuResourceRuntimeCounters.SurfaceChainStarted(passes.Count);
                        RenderEngineV2.Gpu.GpuResourceRuntimeCounters.SurfaceBatchStarted(passes.Count);
                        RunSurfacePassFromSrv(uploadLease.ShaderResourceView, current, width, height, passes[0], uploadLease.Texture);

                        for (int passIndex = 1; passIndex < passes.Count; passIndex++)
                        {
                            RunSurfacePassFromSrv(current.ShaderResourceView, target, width, height, passes[passIndex], current.Texture);
                            var previous = current;
                            current = target;
                            target = previous;
                        }

                        // GPU-resident model: do not read final static-source/effect surfaces back into a RawFrame
                        // while producing product frames. CPU readback remains a fallback/preview boundary only.
                        RenderEngineV2.Frames.RawFrame? cpuBoundary = null;
                        if (!preparePreferredNv12)
                        {
                            RenderEngineV2.Gpu.GpuResourceRuntimeCounters.SurfaceChainReadback();
                            cpuBoundary = new RenderEngineV2.Frames.RawFrame(
                                GpuTextureUtils.ReadBackRgbaFromRgbaTexture(_executor.Device, _executor.Context, _resources, current.Texture, width, height),
                                width,
                                height,
                                "rgba",
                                timestamp);
                        }

                        // The final chain surface is copied into a new owned surface, so A and B
                        // stay free for the next frame.
                        var surfacePacket = TryCreateStaticSourceGpuPacket(cpuBoundary, current.Texture, width, height, timestamp, frameIndex, "StaticSource.SurfaceChainPacket") ?? (cpuBoundary is null ? null : GpuFramePacket.FromCpu(cpuBoundary, "StaticSource.SurfaceChainPacket"));
                        if (surfacePacket is null) throw new InvalidOperationException("[GPU_STATIC_SOURCE_PACKET_MISSING] Could not create GPU packet for static-source surface frame.");
                        TryAttachPreferredNv12FromTexture(surfacePacket, converter, current.Texture, width, height, timestamp, "StaticSource.SurfaceChain:Nv12");
                        outputs.Add(surfacePacket);
                    }

                    return outputs;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "[GPU_STATIC_SOURCE_SURFACE_PACKET_BATCH_FAIL] Frames={Frames} Size={W}x{H}", framePasses.Count, width, height);
                    foreach (var packet in outputs)
                    {
                        packet.Dispose();
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Copies the given texture into a freshly rented render target owned by the packet's
        /// handle, optionally pairs it with a CPU boundary, and attaches the encoder surface using
        /// the real frame index. Any failure is logged as a warning and returns null instead of
        /// throwing.
        /// </summary>
        private GpuFramePacket? TryCreateStaticSourceGpuPacket(
            RenderEngineV2.Frames.RawFrame? cpuBoundary,
            ID3D11Texture2D sourceTexture,
            int width,
            int height,
            TimeSpan timestamp,
            int frameIndex,
            string debugName)
        {
            GpuRenderTargetSurfaceLease? retained = null;
            try
            {
                // The shared no-pass texture is an upload owner, so it cannot safely
                // escape as a packet. Promote it to one fresh retained RT and let the
                // packet own that handoff surface.
                retained = _resources.RentRenderTargetRgbaSurface(width, height);
                _executor.Context.CopyResource(retained.Texture, sourceTexture);
                var retainedOutputTexture = retained.Texture;

                var handle = D3D11GpuFrameHandleFactory.FromSurfaceLease(
                    retained,
                    timestamp,
                    debugName,
                    ownsNativeResource: true);
                // Ownership has passed to the handle, so the catch below must not release this
                // lease.
                retained = null;

                GpuFramePacket packet = cpuBoundary is null
                    ? GpuFramePacket.FromGpu(handle, ownsGpuFrame: true, debugName + ".GpuResidentOnly")
                    : GpuFramePacket.FromBoth(
                        cpuBoundary,
                        handle,
                        ownsGpuFrame: true,
                        debugName + ".GpuResidentWithCpuBoundary",
                        "Static source still provides a CPU boundary for preview/legacy consumers; native final output should consume the copied resident D3D11 surface.",
                        true);

                if (!GpuEncoderSurfaceHandoff.TryAttachPreferredEncoderSurface(
                        packet,
                        retainedOutputTexture,
                        timestamp,
                        TimeSpan.Zero,
                        frameIndex,
                        debugName + ".PreferredEncoderSurface",
                        out var skipReason))
                {
                    // A refused encoder handoff is logged per frame at debug level, and the packet
                    // is still returned.
                    Log.Debug("[GPU_STATIC_SOURCE_ENCODER_SURFACE_SKIPPED] Frame={Frame} Debug={DebugName} Reason={Reason}", frameIndex, debugName, skipReason);
                }

                return packet;
            }
            catch (Exception ex)
            {
                // Non-null only when the failure came before the handle took the lease. In that
                // case the rented surface goes back to the cache.
                retained?.Dispose();
                Log.Warning(ex, "[GPU_STATIC_SOURCE_PACKET_SURFACE_COPY_FAIL] Frame={Frame} Debug={DebugName} Size={W}x{H}", frameIndex, debugName, width, height);
                return null;
            }
        }

        /// <summary>
        /// Returns the timestamp at frameIndex when the list exists and covers that index,
        /// otherwise TimeSpan.Zero.
        /// </summary>
        private static TimeSpan ResolveStaticTimestamp(IReadOnlyList<TimeSpan>? timestamps, int frameIndex)
        {
            if (timestamps is not null && frameIndex >= 0 && frameIndex < timestamps.Count)
            {
                return timestamps[frameIndex];
            }

            return TimeSpan.Zero;
        }

        /// <summary>
        /// Does not convert anything or change the packet. With a converter present it only writes
        /// a throttled debug line per frame size; with a null converter it returns immediately.
        /// </summary>
        private static void TryAttachPreferredNv12FromTexture(
            GpuFramePacket packet,
            GpuRgbaToPackedNv12Converter? converter,
            ID3D11Texture2D texture,
            int width,
            int height,
            TimeSpan timestamp,
            string debugName)
        {
            if (converter is null) return;

            // The native GPU surface sample is the authority for NV12 output;
            // no separate packed NV12 readback is produced here.
            Core.Diagnostics.ObvovoLogThrottle.Debug(
                Log,
                "GPU_STATIC_SOURCE_PACKED_NV12_READBACK_SKIPPED|" + width + "x" + height,
                "[GPU_STATIC_SOURCE_PACKED_NV12_READBACK_SKIPPED] DebugName={DebugName} Size={W}x{H} Reason=NativeGpuSurfaceSampleIsMainAuthority",
                debugName,
                width,
                height);
        }


        /// <summary>
        /// Byte-array chain. Zero passes return the same input array. Any HeroFX-flagged pass
        /// routes the list to the surface-graph chain. One pass goes through RunMaterialPass or
        /// Run, so its result matches those methods, including zero-frame protection. Two or more
        /// passes alternate surfaces and read back the final one, relying on the per-pass probe
        /// rather than byte-level protection.
        /// </summary>
        public byte[] RunReplaceChain(
            byte[] inputRgba,
            int width,
            int height,
            IReadOnlyList<GpuKernelSurfacePass> passes)
        {
            ValidateSingleInput(inputRgba, width, height, "SurfaceChain");
            if (passes is null) throw new ArgumentNullException(nameof(passes));
            ThrowIfDisposed();

            if (passes.Count == 0)
            {
                // Explicit zero-pass contract: the source image remains the product frame.
                return inputRgba;
            }

            if (passes.Any(static p => p.HeroFxSurfaceGraphEnabled))
            {
                return RunHeroFxSurfaceGraphChain(inputRgba, width, height, passes);
            }

            // Keep legacy single-pass callers byte-compatible.
            if (passes.Count == 1)
            {
                var singlePass = passes[0];
                if (singlePass.HasMaterialBindings)
                {
                    // The surface pass is re-wrapped as a material pass with the same suffix,
                    // constant buffer, label and bindings.
                    return RunMaterialPass(inputRgba, width, height, new GpuMaterialSurfacePass(
                        singlePass.KernelFileSuffix,
                        singlePass.ConstantBufferData,
                        singlePass.DebugLabel,
                        singlePass.MaterialBindings));
                }

                return Run(inputRgba, width, height, singlePass.KernelFileSuffix, singlePass.ConstantBufferData);
            }

            lock (_gpuGate)
            {
                var uploader = new GpuInputTextureUploader(_executor.Device);
                using var uploadLease = uploader.UploadRgbaToSrv(inputRgba, width, height);

                using var surfaceA = _resources.RentRenderTargetRgbaSurface(width, height);
                using var surfaceB = _resources.RentRenderTargetRgbaSurface(width, height);

                var current = surfaceA;
                var target = surfaceB;

                try
                {
                    RenderEngineV2.Gpu.GpuResourceRuntimeCounters.SurfaceChainStarted(passes.Count);
                    RenderEngineV2.Gpu.GpuResourceRuntimeCounters.SurfaceBatchStarted(passes.Count);
                    // Pass 0 reads the upload. The loop then alternates, so the final result is in
                    // current when the loop ends.
                    RunSurfacePassFromSrv(uploadLease.ShaderResourceView, current, width, height, passes[0], uploadLease.Texture);
                    for (int i = 1; i < passes.Count; i++)
                    {
                        RunSurfacePassFromSrv(current.ShaderResourceView, target, width, height, passes[i], current.Texture);
                        var previous = current;
                        current = target;
                        target = previous;
                    }

                    RenderEngineV2.Gpu.GpuResourceRuntimeCounters.SurfaceChainReadback();
                    return GpuTextureUtils.ReadBackRgbaFromRgbaTexture(
                        _executor.Device,
                        _executor.Context,
                        _resources,
                        current.Texture,
                        width,
                        height);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "[GPU_SURFACE_BATCH_FAIL] Passes={Passes} Size={W}x{H}", passes.Count, width, height);
                    throw;
                }
            }
        }

        /// <summary>
        /// Precedence is temporal history, then material bindings, then a plain pass. A pass with
        /// both temporal history and material bindings runs the temporal form without its bindings.
        /// The caller holds _gpuGate, and every failure is logged with the kernel name and
        /// rethrown.
        /// </summary>
        private void RunSurfacePassFromSrv(ID3D11ShaderResourceView sourceSrv, GpuRenderTargetSurfaceLease target, int width, int height, GpuKernelSurfacePass pass, ID3D11Texture2D? sourceTexture = null)
        {
            try
            {
                byte[] pixelDxbc = _kernels.GetOrLoad(pass.KernelFileSuffix);
                var pixelShader = _resources.GetPixelShader(pass.KernelFileSuffix, pixelDxbc);
                var sampler = _resources.GetLinearClampSampler();
                using var userConst = _resources.RentConstantBuffer(
                    NormalizeConstantBuffer(pass.KernelFileSuffix, width, height, pass.ConstantBufferData));

                if (pass.UsesTemporalHistory)
                {
                    RunTemporalHistorySurfacePass(sourceSrv, target, pixelShader, sampler, userConst.Buffer, width, height, pass);
                }
                else if (pass.HasMaterialBindings)
                {
                    _executor.RunFullscreenMaterialPass(
                        target.RenderTargetView,
                        pixelShader,
                        sourceSrv,
                        pass.MaterialBindings,
                        sampler,
                        userConst.Buffer,
                        width,
                        height);
                }
                else
                {
                    _executor.RunFullscreenPass(
                        target.RenderTargetView,
                        pixelShader,
                        sourceSrv,
                        sampler,
                        userConst.Buffer,
                        width,
                        height);
                }

                // The probe runs after the draw and may overwrite the target before the pass is
                // counted.
                ProbeSurfaceOutputAndProtect(sourceTexture, target, pass.KernelFileSuffix, pass.DebugLabel, width, height);
                RenderEngineV2.Gpu.GpuResourceRuntimeCounters.SurfacePass();
                LogHeroFxSurfaceProduct(pass, width, height);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[GPU_SURFACE_PASS_FAIL] Kernel={Kernel} Size={W}x{H}", pass.KernelFileSuffix, width, height);
                throw;
            }
        }

        /// <summary>
        /// The second texture is the history stored for this key at this size, or the current input
        /// when the pass resets or nothing is stored. After the draw, the target's content is
        /// stored under the key, so the next call with the same key reads this output. Only a reset
        /// is counted as a cache miss; a lookup that finds nothing is reported only through
        /// TemporalHistoryStageExecuted(false).
        /// </summary>
        private void RunTemporalHistorySurfacePass(
            ID3D11ShaderResourceView sourceSrv,
            GpuRenderTargetSurfaceLease target,
            ID3D11PixelShader ps,
            ID3D11SamplerState sampler,
            ID3D11Buffer constantBuffer,
            int width,
            int height,
            GpuKernelSurfacePass pass)
        {
            var historySrv = pass.TemporalHistoryReset ? null : _temporalHistory.TryGetSrv(pass.TemporalHistoryKey, width, height);
            bool hit = historySrv is not null;

            // A reset has no historySrv. Passing sourceSrv as HistorySrv makes
            // reset identical to the current frame.
            if (pass.TemporalHistoryReset) RenderEngineV2.Gpu.GpuResourceRuntimeCounters.TemporalHistoryCacheMiss();

            _executor.RunFullscreenPass(
                target.RenderTargetView,
                ps,
                sourceSrv,
                historySrv ?? sourceSrv,
                sampler,
                constantBuffer,
                width,
                height);

            // Stored only after the draw, so during the draw the history texture still holds the
            // previous frame's result.
            _temporalHistory.StoreFrom(
                pass.TemporalHistoryKey,
                target.Texture,
                width,
                height,
                _executor.Context);

            RenderEngineV2.Gpu.GpuResourceRuntimeCounters.TemporalHistoryStageExecuted(hit);

            // Throttled per key and kernel to once every 10 seconds.
            if (Core.Infrastructure.LogThrottle.ShouldLog("GPU_TEMPORAL_HISTORY_STAGE|" + pass.TemporalHistoryKey + "|" + pass.KernelFileSuffix, TimeSpan.FromSeconds(10), out _))
            {
                Log.Debug("[GPU_TEMPORAL_HISTORY_STAGE] Key={Key} Kernel={Kernel} Hit={Hit} Reset={Reset} Strength={Strength:F3} Decay={Decay:F3} Size={W}x{H}",
                    pass.TemporalHistoryKey,
                    pass.KernelFileSuffix,
                    hit,
                    pass.TemporalHistoryReset,
                    pass.TemporalHistoryStrength,
                    pass.TemporalHistoryDecay,
                    width,
                    height);
            }
        }

        /// <summary>
        /// Byte-array form of the surface-graph core. Field and SubjectMask are cleared to
        /// transparent black before the loop and again at every emitter start. The four surfaces
        /// are rented directly from the cache. When no pass wrote the chain, the uploaded texture
        /// itself is read back.
        /// </summary>
        private byte[] RunHeroFxSurfaceGraphChain(
            byte[] inputRgba,
            int width,
            int height,
            IReadOnlyList<GpuKernelSurfacePass> passes)
        {
            lock (_gpuGate)
            {
                var uploader = new GpuInputTextureUploader(_executor.Device);
                using var uploadLease = uploader.UploadRgbaToSrv(inputRgba, width, height);
                using var surfaceA = _resources.RentRenderTargetRgbaSurface(width, height);
                using var surfaceB = _resources.RentRenderTargetRgbaSurface(width, height);
                using var fieldSurface = _resources.RentRenderTargetRgbaSurface(width, height);
                using var subjectMaskSurface = _resources.RentRenderTargetRgbaSurface(width, height);

                var current = surfaceA;
                var target = surfaceB;
                bool hasCurrent = false;
                bool fieldSurfaceWasWrittenInCurrentEmitter = false;
                bool subjectMaskSurfaceWasWrittenInCurrentEmitter = false;

                try
                {
                    RenderEngineV2.Gpu.GpuResourceRuntimeCounters.SurfaceChainStarted(passes.Count);
                    RenderEngineV2.Gpu.GpuResourceRuntimeCounters.SurfaceBatchStarted(passes.Count);

                    int plannedEmitters = CountHeroFxSurfaceGraphEmitters(passes);
                    Log.Debug("[HEROFX_SURFACEGRAPH_RUNTIME] Enabled=true NamedSurfaces=5 Passes={Passes} Emitters={Emitters} Size={W}x{H} SubjectMaskV1=true", passes.Count, plannedEmitters, width, height);
                    int startedEmitters = 0;
                    int completedEmitters = 0;
                    LogHeroFxMultiEmitterPlan("ByteArrayChain", passes, plannedEmitters, width, height);
                    // Field and SubjectMask start transparent black even when the list does not
                    // begin with an emitter-start pass.
                    ClearHeroFxNamedSurface(fieldSurface, "InitialField", width, height);
                    ClearHeroFxNamedSurface(subjectMaskSurface, "InitialSubjectMask", width, height);

                    for (int i = 0; i < passes.Count; i++)
                    {
                        var pass = passes[i];
                        if (IsHeroFxSurfaceGraphEmitterStart(pass))
                        {
                            fieldSurfaceWasWrittenInCurrentEmitter = false;
                            subjectMaskSurfaceWasWrittenInCurrentEmitter = false;

                            // Every emitter resets its own neutral Field/SubjectMask scratch
                            // block before writing, so later emitters do not inherit stale values.
                            ClearHeroFxNamedSurface(fieldSurface, "EmitterFieldReset", width, height);
                            ClearHeroFxNamedSurface(subjectMaskSurface, "EmitterSubjectMaskReset", width, height);
                            startedEmitters++;
                        }
                        // Until a pass writes the chain, passes read the upload. After that they
                        // read the latest chain surface.
                        var readSrv = hasCurrent ? current.ShaderResourceView : uploadLease.ShaderResourceView;
                        var outputSurface = pass.HeroFxWritesFieldSurface
                            ? fieldSurface
                            : (pass.HeroFxWritesSubjectMaskSurface ? subjectMaskSurface : target);

                        RunHeroFxSurfaceGraphPass(
                            uploadLease.ShaderResourceView,
                            readSrv,
                            fieldSurfaceWasWrittenInCurrentEmitter ? fieldSurface.ShaderResourceView : null,
                            subjectMaskSurfaceWasWrittenInCurrentEmitter ? subjectMaskSurface.ShaderResourceView : null,
                            outputSurface,
                            width,
                            height,
                            pass,
                            hasCurrent ? current.Texture : uploadLease.Texture);

                        if (pass.HeroFxWritesFieldSurface)
                        {
                            fieldSurfaceWasWrittenInCurrentEmitter = true;
                        }
                        else if (pass.HeroFxWritesSubjectMaskSurface)
                        {
                            subjectMaskSurfaceWasWrittenInCurrentEmitter = true;
                        }
                        else
                        {
                            hasCurrent = true;
                            // Only composite-kind chain writers count as completed emitters; the
                            // swap happens for every chain writer.
                            if (IsHeroFxSurfaceGraphEmitterComposite(pass)) completedEmitters++;
                            var previous = current;
                            current = target;
                            target = previous;
                        }
                    }

                    LogHeroFxMultiEmitterComposite("ByteArrayChain", plannedEmitters, startedEmitters, completedEmitters, hasCurrent, width, height);

                    // With no chain output this reads back the upload texture. Otherwise it reads
                    // the last chain surface written.
                    var outputTexture = hasCurrent ? current.Texture : uploadLease.Texture;
                    RenderEngineV2.Gpu.GpuResourceRuntimeCounters.SurfaceChainReadback();
                    return GpuTextureUtils.ReadBackRgbaFromRgbaTexture(
                        _executor.Device,
                        _executor.Context,
                        _resources,
                        outputTexture,
                        width,
                        height);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "[HEROFX_SURFACEGRAPH_FAIL] Passes={Passes} Size={W}x{H}", passes.Count, width, height);
                    throw;
                }
            }
        }

        /// <summary>
        /// Clears to (0, 0, 0, 0) and ignores a null surface. The log line is throttled per label
        /// and size to once every 30 seconds.
        /// </summary>
        private void ClearHeroFxNamedSurface(GpuRenderTargetSurfaceLease surface, string label, int width, int height)
        {
            if (surface is null) return;
            _executor.Context.ClearRenderTargetView(surface.RenderTargetView, new Color4(0.0f, 0.0f, 0.0f, 0.0f));
            if (Core.Infrastructure.LogThrottle.ShouldLog("HEROFX_SURFACE_NEUTRAL_CLEAR|" + label + "|" + width + "x" + height, TimeSpan.FromSeconds(30), out _))
            {
                Log.Debug("[HEROFX_SURFACE_NEUTRAL_CLEAR] Surface={Surface} Size={W}x{H} Clear=TransparentBlack", label, width, height);
            }
        }

        /// <summary>
        /// Runs one surface-graph pass. It resolves the shader and constant buffer, builds the
        /// input view list from the pass's read flags, draws into the target, stores temporal
        /// history if the pass uses it, then probes the output. The caller decides which surface is
        /// the target and which Field and SubjectMask views are valid.
        /// </summary>
        private void RunHeroFxSurfaceGraphPass(
            ID3D11ShaderResourceView originalSourceSrv,
            ID3D11ShaderResourceView currentSrv,
            ID3D11ShaderResourceView? fieldSrv,
            ID3D11ShaderResourceView? subjectMaskSrv,
            GpuRenderTargetSurfaceLease target,
            int width,
            int height,
            GpuKernelSurfacePass pass,
            ID3D11Texture2D? probeSourceTexture)
        {
            byte[] pixelDxbc = _kernels.GetOrLoad(pass.KernelFileSuffix);
            var pixelShader = _resources.GetPixelShader(pass.KernelFileSuffix, pixelDxbc);
            var sampler = _resources.GetLinearClampSampler();
            using var userConst = _resources.RentConstantBuffer(
                NormalizeConstantBuffer(pass.KernelFileSuffix, width, height, pass.ConstantBufferData));

            // The history lookup is skipped when the pass does not use history or asks for a
            // reset.
            var historySrv = pass.UsesTemporalHistory && !pass.TemporalHistoryReset
                ? _temporalHistory.TryGetSrv(pass.TemporalHistoryKey, width, height)
                : null;
            bool hit = historySrv is not null;
            if (pass.UsesTemporalHistory && pass.TemporalHistoryReset) RenderEngineV2.Gpu.GpuResourceRuntimeCounters.TemporalHistoryCacheMiss();
            // List positions: 0 is the main input (original source if the pass reads it, else the
            // current chain); 1 is Field, falling back to current; 2 is always the original
            // source; 3 is empty; 4 is SubjectMask, falling back to Field and then current; 5 is
            // history, falling back to current. Positions the pass does not read stay null.
            var shaderResources = new List<ID3D11ShaderResourceView?>
            {
                pass.HeroFxReadsOriginalSource ? originalSourceSrv : currentSrv,
                pass.HeroFxReadsFieldSurface ? (fieldSrv ?? currentSrv) : null,
                originalSourceSrv,
                null,
                pass.HeroFxReadsSubjectMaskSurface ? (subjectMaskSrv ?? fieldSrv ?? currentSrv) : null,
                pass.UsesTemporalHistory ? (historySrv ?? currentSrv) : null
            };

            _executor.RunFullscreenHeroFxSurfaceGraphPass(
                target.RenderTargetView,
                pixelShader,
                shaderResources,
                sampler,
                userConst.Buffer,
                width,
                height,
                pass.DebugLabel);

            // Store only after the fullscreen pass has finished with the render target.
            // HistorySrv must remain the previous composite/color signal.
            if (pass.UsesTemporalHistory)
            {
                _temporalHistory.StoreFrom(
                    pass.TemporalHistoryKey,
                    target.Texture,
                    width,
                    height,
                    _executor.Context);
                RenderEngineV2.Gpu.GpuResourceRuntimeCounters.TemporalHistoryStageExecuted(hit);
                if (Core.Infrastructure.LogThrottle.ShouldLog(
                        "HEROFX_TEMPORAL_HISTORY_STAGE|" + pass.TemporalHistoryKey + "|" + pass.KernelFileSuffix,
                        TimeSpan.FromSeconds(30),
                        out _))
                {
                    Log.Debug(
                        "[HEROFX_TEMPORAL_HISTORY_STAGE] Key={Key} Kernel={Kernel} Hit={Hit} Reset={Reset} Stored=true Strength={Strength:F3} Decay={Decay:F3} LocalOnly=true Size={W}x{H}",
                        pass.TemporalHistoryKey,
                        pass.KernelFileSuffix,
                        hit,
                        pass.TemporalHistoryReset,
                        pass.TemporalHistoryStrength,
                        pass.TemporalHistoryDecay,
                        width,
                        height);
                }

                if (hit && !pass.TemporalHistoryReset &&
                    Core.Infrastructure.LogThrottle.ShouldLog(
                        "HEROFX_TEMPORAL_HISTORY_REUSE|" + pass.TemporalHistoryKey + "|" + pass.KernelFileSuffix,
                        TimeSpan.FromSeconds(30),
                        out _))
                {
                    Log.Debug(
                        "[HEROFX_TEMPORAL_HISTORY_REUSE] Key={Key} Kernel={Kernel} Hit=true Reset=false Stored=true Strength={Strength:F3} Decay={Decay:F3} LocalOnly=true Size={W}x{H}",
                        pass.TemporalHistoryKey,
                        pass.KernelFileSuffix,
                        pass.TemporalHistoryStrength,
                        pass.TemporalHistoryDecay,
                        width,
                        height);
                }
            }

            // The probe runs after the history store, so history keeps the raw shader output even
            // if the probe then replaces the target.
            ProbeSurfaceOutputAndProtect(probeSourceTexture, target, pass.KernelFileSuffix, pass.DebugLabel, width, height);
            RenderEngineV2.Gpu.GpuResourceRuntimeCounters.SurfacePass();
            // Throttled per kernel and pass index to once every 30 seconds, and only for semantic
            // HeroFX passes.
            if (pass.HeroFxSurfaceGraphEnabled && pass.HeroFxSemanticOutput &&
                Core.Infrastructure.LogThrottle.ShouldLog(
                    "HEROFX_MASTERF_PASS_ACTUAL|" + pass.KernelFileSuffix + "|" + pass.HeroFxPassIndex.ToString(),
                    TimeSpan.FromSeconds(30),
                    out _))
            {
                Log.Debug("[HEROFX_MASTERF_PASS_ACTUAL] Kernel={Kernel} Label={Label} PassIndex={Index} Role={Role} FieldRead={FieldRead} FieldWrite={FieldWrite} SubjectRead={SubjectRead} SubjectWrite={SubjectWrite} TemporalRead={TemporalRead} TemporalWrite={TemporalWrite} OriginalRead={OriginalRead} Size={W}x{H}",
                    pass.KernelFileSuffix,
                    pass.DebugLabel,
                    pass.HeroFxPassIndex,
                    pass.HeroFxPassRole,
                    pass.HeroFxReadsFieldSurface,
                    pass.HeroFxWritesFieldSurface,
                    pass.HeroFxReadsSubjectMaskSurface,
                    pass.HeroFxWritesSubjectMaskSurface,
                    pass.HeroFxReadsTemporalHistorySurface,
                    pass.HeroFxWritesTemporalHistorySurface,
                    pass.HeroFxReadsOriginalSource,
                    width,
                    height);
            }
            LogHeroFxSurfaceProduct(pass, width, height);
        }

        /// <summary>
        /// Logs only semantic HeroFX outputs, throttled per kernel, pass index and role to once
        /// every 30 seconds. It is called from both pass runners.
        /// </summary>
        private static void LogHeroFxSurfaceProduct(GpuKernelSurfacePass pass, int width, int height)
        {
            if (!pass.HeroFxSemanticOutput) return;
            if (!Core.Infrastructure.LogThrottle.ShouldLog($"GPU_HEROFX_MULTIPASS_PRODUCT|{pass.KernelFileSuffix}|{pass.HeroFxPassIndex}|{pass.HeroFxPassRole}", TimeSpan.FromSeconds(30), out _)) return;

            Log.Debug(
                "[GPU_HEROFX_MULTIPASS_PRODUCT] Label={Label} Kernel={Kernel} PassIndex={PassIndex} Role={Role} OutputKind={OutputKind} OutputHash={OutputHash} Size={W}x{H}",
                pass.DebugLabel,
                pass.KernelFileSuffix,
                pass.HeroFxPassIndex,
                pass.HeroFxPassRole,
                pass.HeroFxOutputKind,
                pass.HeroFxOutputContractHash,
                width,
                height);
        }


        /// <summary>
        /// Single-kernel wrapper around the replace chain. The CPU boundary defaults to off here,
        /// unlike the chain methods, where it defaults to on. A blank debugName is replaced by the
        /// kernel suffix for the packet name.
        /// </summary>
        public GpuFramePacket RunToFramePacket(
            byte[] inputRgba,
            int width,
            int height,
            string kernelFileSuffix,
            byte[]? constantBufferData,
            TimeSpan timestamp,
            string debugName,
            bool includeLegacyCpuBoundaryFrame = false)
        {
            return RunReplaceChainToFramePacket(
                inputRgba,
                width,
                height,
                new[] { new GpuKernelSurfacePass(kernelFileSuffix, constantBufferData, debugName) },
                timestamp,
                string.IsNullOrWhiteSpace(debugName) ? kernelFileSuffix : debugName,
                includeLegacyCpuBoundaryFrame);
        }

        /// <summary>
        /// Uploads both inputs and runs the locked helper. The upload leases are released when the
        /// lock block ends, after the helper has rendered into its own rented surface.
        /// </summary>
        public GpuFramePacket RunDualToFramePacket(
            byte[] inputRgba0,
            byte[] inputRgba1,
            int width,
            int height,
            string kernelFileSuffix,
            byte[]? constantBufferData,
            TimeSpan timestamp,
            string debugName,
            bool includeLegacyCpuBoundaryFrame = false)
        {
            ValidateDualInput(inputRgba0, inputRgba1, width, height, kernelFileSuffix);
            ThrowIfDisposed();

            lock (_gpuGate)
            {
                var uploader = new GpuInputTextureUploader(_executor.Device);
                using var uploadLease0 = uploader.UploadRgbaToSrv(inputRgba0, width, height);
                using var uploadLease1 = uploader.UploadRgbaToSrv(inputRgba1, width, height);

                return RunDualToFramePacketFromTexturesLocked(
                    uploadLease0.Texture,
                    uploadLease1.Texture,
                    uploadLease0.ShaderResourceView,
                    uploadLease1.ShaderResourceView,
                    width,
                    height,
                    kernelFileSuffix,
                    constantBufferData,
                    timestamp,
                    debugName,
                    includeLegacyCpuBoundaryFrame);
            }
        }

        /// <summary>
        /// Resolves a GpuFrame or NativeSurfaceFrame texture from each packet, with no format
        /// check. If the first packet fails, the second is not tried, and both RGBA fallbacks are
        /// then required. On the GPU path, exceptions are not caught here; they propagate after the
        /// two views are released.
        /// </summary>
        public GpuFramePacket RunDualToFramePacketFromPackets(
            GpuFramePacket? source0,
            GpuFramePacket? source1,
            byte[]? fallbackRgba0,
            byte[]? fallbackRgba1,
            int width,
            int height,
            string kernelFileSuffix,
            byte[]? constantBufferData,
            TimeSpan timestamp,
            string debugName,
            bool includeLegacyCpuBoundaryFrame = false)
        {
            if (source0 is null) throw new ArgumentNullException(nameof(source0));
            if (source1 is null) throw new ArgumentNullException(nameof(source1));
            ThrowIfDisposed();

            if (!TryResolveShaderReadableTexture(source0, out var texture0) ||
                !TryResolveShaderReadableTexture(source1, out var texture1))
            {
                if (fallbackRgba0 is null || fallbackRgba1 is null)
                    throw new InvalidOperationException("[GPU_DUAL_PACKET_SOURCE_MISSING] Dual transition pass requires two shader-readable GPU packets or two RGBA fallbacks.");

                // The fallback debug name gains ".FallbackUpload". The byte-array form validates
                // the fallback sizes.
                return RunDualToFramePacket(fallbackRgba0, fallbackRgba1, width, height, kernelFileSuffix, constantBufferData, timestamp, debugName + ".FallbackUpload", includeLegacyCpuBoundaryFrame);
            }

            lock (_gpuGate)
            {
                ID3D11ShaderResourceView? srv0 = null;
                ID3D11ShaderResourceView? srv1 = null;
                try
                {
                    srv0 = VorticeD3D11Factory.CreateShaderResourceView(_executor.Device, texture0);
                    srv1 = VorticeD3D11Factory.CreateShaderResourceView(_executor.Device, texture1);
                    return RunDualToFramePacketFromTexturesLocked(
                        texture0,
                        texture1,
                        srv0,
                        srv1,
                        width,
                        height,
                        kernelFileSuffix,
                        constantBufferData,
                        timestamp,
                        debugName,
                        includeLegacyCpuBoundaryFrame);
                }
                finally
                {
                    // Each view is released separately, so a failure disposing the first does not
                    // skip the second. The textures are borrowed from the source packets.
                    try { ((IDisposable?)srv0)?.Dispose(); } catch { }
                    try { ((IDisposable?)srv1)?.Dispose(); } catch { }
                }
            }
        }

        /// <summary>
        /// Callers must already hold _gpuGate, and both callers do. The output is rented so that it
        /// aliases neither input, and it passes into the packet's handle like the chain outputs.
        /// </summary>
        private GpuFramePacket RunDualToFramePacketFromTexturesLocked(
            ID3D11Texture2D texture0,
            ID3D11Texture2D texture1,
            ID3D11ShaderResourceView srv0,
            ID3D11ShaderResourceView srv1,
            int width,
            int height,
            string kernelFileSuffix,
            byte[]? constantBufferData,
            TimeSpan timestamp,
            string debugName,
            bool includeLegacyCpuBoundaryFrame)
        {
            // Never render into a transition RT that aliases either incoming source texture.
            GpuRenderTargetSurfaceLease? output = null;
            try
            {
                // No CPU buffer exists here, so the trace receives width × height × 4 as the
                // per-input byte count; 1920 × 1080 gives 8,294,400. The checked product throws on
                // overflow.
                bool traceKernel = BeginTrace(kernelFileSuffix, width, height, checked(width * height * 4), constantBufferData, dual: true);

                byte[] pixelDxbc = _kernels.GetOrLoad(kernelFileSuffix);
                var pixelShader = _resources.GetPixelShader(kernelFileSuffix, pixelDxbc);
                output = RentRenderTargetRgbaSurfaceNoAlias(width, height, texture0, texture1, debugName + ".DualOut");
                var sampler = _resources.GetLinearClampSampler();
                using var userConst = _resources.RentConstantBuffer(
                    NormalizeConstantBuffer(kernelFileSuffix, width, height, constantBufferData));

                if (traceKernel) Log.Debug("[GPU_PASS_BEGIN_DUAL_PACKET] Kernel={Kernel}", kernelFileSuffix);
                _executor.RunFullscreenPass(
                    output.RenderTargetView,
                    pixelShader,
                    srv0,
                    srv1,
                    sampler,
                    userConst.Buffer,
                    width,
                    height);
                if (traceKernel) Log.Debug("[GPU_PASS_DONE_DUAL_PACKET] Kernel={Kernel}", kernelFileSuffix);
                RenderEngineV2.Gpu.GpuResourceRuntimeCounters.DualPass();

                byte[]? legacyCpuBoundary = null;
                if (includeLegacyCpuBoundaryFrame)
                {
                    RenderEngineV2.Gpu.GpuResourceRuntimeCounters.SurfaceChainReadback();
                    legacyCpuBoundary = GpuTextureUtils.ReadBackRgbaFromRgbaTexture(
                        _executor.Device,
                        _executor.Context,
                        _resources,
                        output.Texture,
                        width,
                        height);
                }

                var outputTexture = output.Texture;
                var gpuHandle = D3D11GpuFrameHandleFactory.FromSurfaceLease(
                    output,
                    timestamp,
                    string.IsNullOrWhiteSpace(debugName) ? kernelFileSuffix + ".GpuDualPacket" : debugName,
                    ownsNativeResource: true);
                // The handle now owns the surface, so the finally block must skip it.
                output = null;

                GpuFramePacket packet;
                if (legacyCpuBoundary is null)
                {
                    packet = GpuFramePacket.FromGpu(gpuHandle, ownsGpuFrame: true, "Transition.DualGpuPacket");
                }
                else
                {
                    packet = GpuFramePacket.FromBoth(
                        new RenderEngineV2.Frames.RawFrame(legacyCpuBoundary, width, height, "rgba", timestamp),
                        gpuHandle,
                        ownsGpuFrame: true,
                        "Transition.DualGpuPacketWithCpuBoundary",
                        "Transition preview/current fallback requested CPU pixels while preserving the GPU packet.",
                        true);
                }

                TryAttachPreferredEncoderSurface(packet, outputTexture, width, height, timestamp, TimeSpan.Zero, -1L, debugName + ".PreferredEncoderSurface");
                return packet;
            }
            catch (Exception ex)
            {
                Log.Warning(ex,
                    "[GPU_DUAL_PACKET_FAIL] Kernel={Kernel} Size={W}x{H} Debug={Debug}",
                    kernelFileSuffix,
                    width,
                    height,
                    debugName);
                throw;
            }
            finally
            {
                // Non-null only when a failure came before the handoff, in which case the output
                // surface returns to the cache.
                output?.Dispose();
            }
        }

        /// <summary>
        /// Like TryResolveD3D11Texture but without the preferred encoder surface. It checks neither
        /// format nor CanShaderRead, and it type-checks only the first non-null NativeResource.
        /// </summary>
        private static bool TryResolveShaderReadableTexture(GpuFramePacket packet, out ID3D11Texture2D texture)
        {
            texture = null!;
            var native = packet.GpuFrame?.NativeResource ?? packet.NativeSurfaceFrame?.NativeResource;
            if (native is ID3D11Texture2D directTexture)
            {
                texture = directTexture;
                return true;
            }

            if (native is GpuRenderTargetSurfaceLease surface)
            {
                texture = surface.Texture;
                return true;
            }

            if (native is GpuTextureLease lease)
            {
                texture = lease.Texture;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Example: 1920 × 1080 needs 8,294,400 bytes. A null array throws first, then
        /// ValidateCommon rejects non-positive sizes and a blank label. The checked product throws
        /// OverflowException when width × height × 4 exceeds int.MaxValue, as 40000 × 40000 does.
        /// </summary>
        private static void ValidateSingleInput(byte[] inputRgba, int width, int height, string kernelFileSuffix)
        {
            if (inputRgba is null) throw new ArgumentNullException(nameof(inputRgba));
            ValidateCommon(width, height, kernelFileSuffix);

            int expected = checked(width * height * 4);
            if (inputRgba.Length != expected)
            {
                throw new ArgumentException(
                    $"[GPU_KERNEL_INPUT_SIZE_MISMATCH] Expected {expected} bytes, got {inputRgba.Length}.",
                    nameof(inputRgba));
            }
        }

        /// <summary>
        /// Both buffers must have the same width × height × 4 length. The (t0) and (t1) tags in
        /// messages tell which buffer was wrong.
        /// </summary>
        private static void ValidateDualInput(byte[] inputRgba0, byte[] inputRgba1, int width, int height, string kernelFileSuffix)
        {
            if (inputRgba0 is null) throw new ArgumentNullException(nameof(inputRgba0));
            if (inputRgba1 is null) throw new ArgumentNullException(nameof(inputRgba1));
            ValidateCommon(width, height, kernelFileSuffix);

            int expected = checked(width * height * 4);
            if (inputRgba0.Length != expected)
            {
                throw new ArgumentException(
                    $"[GPU_KERNEL_INPUT_SIZE_MISMATCH] (t0) Expected {expected} bytes, got {inputRgba0.Length}.",
                    nameof(inputRgba0));
            }

            if (inputRgba1.Length != expected)
            {
                throw new ArgumentException(
                    $"[GPU_KERNEL_INPUT_SIZE_MISMATCH] (t1) Expected {expected} bytes, got {inputRgba1.Length}.",
                    nameof(inputRgba1));
            }
        }

        /// <summary>
        /// Only the label's presence is checked. Callers without a kernel pass a descriptive label
        /// in its place.
        /// </summary>
        private static void ValidateCommon(int width, int height, string kernelFileSuffix)
        {
            if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
            if (string.IsNullOrWhiteSpace(kernelFileSuffix)) throw new ArgumentException("Kernel suffix is required.", nameof(kernelFileSuffix));
        }

        /// <summary>
        /// Throttles per-kernel start logs to one per 120-second window, with separate keys for
        /// single and dual runs. When logging resumes after suppression, the number of suppressed
        /// calls is logged first. The return value tells the caller whether this call may log its
        /// own begin and done lines.
        /// </summary>
        private static bool BeginTrace(
            string kernelFileSuffix,
            int width,
            int height,
            int inputBytes,
            byte[]? constantBufferData,
            bool dual)
        {
            // True for any user buffer of at least 32 bytes. It is only reported and does not
            // affect normalization.
            bool hasUserCb = constantBufferData is not null && constantBufferData.Length >= LegacyEffectParams32SizeBytes;

            // Per-kernel start logs are throttled per kernel so log files stay small.
            string throttleKey = dual ? "GPU:KernelDual:" + kernelFileSuffix : "GPU:Kernel:" + kernelFileSuffix;
            var window = TimeSpan.FromSeconds(120);
            if (!Core.Infrastructure.LogThrottle.ShouldLog(throttleKey, window, out int suppressed))
            {
                return false;
            }
            if (suppressed > 0)
            {
                Log.Information("[GPU_LOG_THROTTLE_SUMMARY] Key={Key} Suppressed={Suppressed} WindowSec={WindowSec}", throttleKey, suppressed, window.TotalSeconds);
            }

            Log.Debug(dual
                ? "[GPU_KERNEL_START_DUAL] Kernel={Kernel} Size={W}x{H} BytesEach={Bytes} HasUserCB={HasUserCB}"
                : "[GPU_KERNEL_START] Kernel={Kernel} Size={W}x{H} Bytes={Bytes} HasUserCB={HasUserCB}",
                kernelFileSuffix,
                width,
                height,
                inputBytes,
                hasUserCb);

            return true;
        }

        /// <summary>
        /// Only logs. A length mismatch logs an error and skips the sample check. An all-zero
        /// sample logs a warning even when tracing is off. The OK line appears only for traced
        /// calls.
        /// </summary>
        private static void ValidateOutputSample(
            string kernelFileSuffix,
            int width,
            int height,
            byte[] outRgba,
            int expected,
            bool traceKernel)
        {
            if (outRgba.Length != expected)
            {
                Log.Error("[GPU_OUTPUT_SIZE_MISMATCH] Kernel={Kernel} Size={W}x{H} OutBytes={Bytes} Expected={Expected}",
                    kernelFileSuffix,
                    width,
                    height,
                    outRgba.Length,
                    expected);
                return;
            }

            int nonZeroSample = GpuShaderRuntimeAudit.CountNonZeroMultiRegion(outRgba, width, height);
            if (nonZeroSample == 0)
            {
                Log.Warning("[GPU_KERNEL_OUT_ZERO_FRAME] Kernel={Kernel} Size={W}x{H} Regions=top-left,center,bottom-right Reason=No non-zero bytes found in multi-region validation.", kernelFileSuffix, width, height);
            }
            else if (traceKernel)
            {
                Log.Debug("[GPU_KERNEL_OK] Kernel={Kernel} Size={W}x{H} NonZeroSample={NonZero}", kernelFileSuffix, width, height, nonZeroSample);
            }
        }
    }
}
