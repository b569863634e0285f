/*
 * Builds a diagnostic report on how video frames moved between GPU surfaces, CPU memory and FFmpeg
 * pipes during one render job. From reads the job's native GPU decision, output settings and final
 * output contract together with a snapshot of GPU runtime counters. It copies those counters into
 * the report, decides whether the run was a full GPU path, and then picks a role and a reason
 * through an ordered chain of checks. BuildSummary turns the finished report into one log line.
 */
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Assembler;
using RalmeDor.Core.RenderEngineV2.NativeGpu.FinalOutput;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu;

public sealed class NativeGpuFrameTransportReport
{
    /// <summary>
    /// Set when the report object is constructed, in UTC.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public bool GlobalNativeEnabled { get; set; }
    public bool JobRequestedNative { get; set; }
    public bool NativeMainSelected { get; set; }
    /// <summary>
    /// From always sets this to the negation of NativeMainSelected, so a job with no decision
    /// counts as hybrid.
    /// </summary>
    public bool HybridMainSelected { get; set; }
    /// <summary>
    /// From never assigns this, so reports it builds keep the default true.
    /// </summary>
    public bool FfmpegAllowedForHybrid { get; set; } = true;
    public bool FfmpegStdoutDecodeBridgeAllowedInNative { get; set; } = true;
    public bool FfmpegRawvideoEncodeBridgeAllowedInNative { get; set; } = true;
    /// <summary>
    /// The require and allow flags are only recorded; the role checks in From do not read them.
    /// </summary>
    public bool TrueSurfaceDecodeRequired { get; set; }
    public bool TrueSurfaceEncodeRequired { get; set; }
    public bool FfmpegDecodeBridgeUsedOrExpected { get; set; }
    public bool FfmpegEncodeBridgeUsedOrExpected { get; set; }
    public bool CurrentAssemblerBridgeUsedOrExpected { get; set; }
    public bool FullGpuPath { get; set; }

    public int ExpectedDecodeFrames { get; set; }
    public int ExpectedEncodeFrames { get; set; }
    /// <summary>
    /// From fills this with the same counter as TrueSurfaceDecodeFrames.
    /// </summary>
    public int DecodeSurfaceFrames { get; set; }
    public int DecodeCpuStdoutFrames { get; set; }
    public int DecodeCpuUploadBridgeFrames { get; set; }
    public int TrueSurfaceDecodeFrames { get; set; }
    public int EffectInputSurfaceFrames { get; set; }
    /// <summary>
    /// CPU upload bridge frames are counted both here and in DecodeCpuUploadBridgeFrames.
    /// </summary>
    public int EffectInputCpuUploadFrames { get; set; }
    public int EncoderSurfaceFrames { get; set; }
    public int EncoderSurfaceSamples { get; set; }
    public int EncoderMemorySamples { get; set; }
    public int EncoderRawPipeFrames { get; set; }
    public int ProductionReadbackFrames { get; set; }
    public int GpuCpuMismatchFrames { get; set; }
    /// <summary>
    /// Holds the enum member name as text, not the enum value.
    /// </summary>
    public string SelectedRole { get; set; } = NativeGpuFrameTransportRole.Unknown.ToString();
    public string Reason { get; set; } = string.Empty;

    /// <summary>
    /// Accepts a null job, since every read through it uses null-conditional access with defaults.
    /// The counters are read first, FullGpuPath is computed from them, and the role is chosen last.
    /// </summary>
    public static NativeGpuFrameTransportReport From(RenderJob job, GpuResourceRuntimeSnapshot runtime)
    {
        // A null snapshot is replaced with a default one, so the counter reads below need no null
        // checks.
        runtime ??= new GpuResourceRuntimeSnapshot();
        var settings = job?.OutputSettings;
        var decision = job?.NativeGpuPipelineDecision;
        var finalContract = job?.NativeGpuFinalOutputBackendContract;

        bool global = decision?.GlobalFlagEnabled ?? false;
        // Either source is enough, so a job with no decision but the settings flag on still counts
        // as requested.
        bool requested = decision?.JobFlagEnabled == true || (settings?.EnableNativeGpuPipeline ?? false);
        bool nativeMain = decision?.NativeMainSelected ?? false;
        bool hybridMain = !nativeMain;
        bool currentBridge = finalContract?.CurrentAssemblerBridgeUsed == true;

        // Any nonzero stdout or hardware-to-CPU decode counter marks the decode bridge as used.
        bool ffmpegDecode = runtime.NativeFfmpegStdoutBridgeFrames > 0
            || runtime.VideoDecodeRawRgbaStdoutFrames > 0
            || runtime.VideoDecodeHardwareToCpuRgbaFrames > 0;

        // The contract's current assembler bridge flag alone marks the encode bridge, even when
        // every encode counter is zero.
        bool ffmpegEncode = runtime.NativeMemoryEncodeSamples > 0
            || runtime.EncoderPipeInputBytes > 0
            || runtime.EncoderPipeDirectNv12Frames > 0
            || runtime.EncoderPipeCpuConvertedNv12Frames > 0
            || runtime.EncoderPipeDirectRgbaFrames > 0
            || currentBridge;

        // A negative planned count is clamped to 0, and 0 means no decode coverage is expected,
        // the image or static-source case.
        int expectedDecode = Math.Max(0, runtime.NativeVideoDecodeSurfaceFramesPlanned);
        int expectedEncode = ResolveExpectedEncodeFrames(job, runtime);

        var report = new NativeGpuFrameTransportReport
        {
            GlobalNativeEnabled = global,
            JobRequestedNative = requested,
            NativeMainSelected = nativeMain,
            HybridMainSelected = hybridMain,
            FfmpegStdoutDecodeBridgeAllowedInNative = settings?.AllowNativeGpuFfmpegStdoutDecodeBridge ?? true,
            FfmpegRawvideoEncodeBridgeAllowedInNative = (settings?.AllowNativeGpuFfmpegRawvideoEncodeBridge ?? true) && (settings?.AllowNativeGpuFinalOutputFfmpegRawvideoBridge ?? true),
            TrueSurfaceDecodeRequired = settings?.RequireNativeGpuTrueSurfaceDecodeNoFfmpegStdout ?? false,
            TrueSurfaceEncodeRequired = settings?.RequireNativeGpuTrueSurfaceEncodeNoFfmpegRawvideo ?? false,
            FfmpegDecodeBridgeUsedOrExpected = ffmpegDecode,
            FfmpegEncodeBridgeUsedOrExpected = ffmpegEncode,
            CurrentAssemblerBridgeUsedOrExpected = currentBridge,

            ExpectedDecodeFrames = expectedDecode,
            ExpectedEncodeFrames = expectedEncode,
            TrueSurfaceDecodeFrames = runtime.NativeTrueSurfaceDecodeFrames,
            DecodeSurfaceFrames = runtime.NativeTrueSurfaceDecodeFrames,
            DecodeCpuStdoutFrames = runtime.NativeFfmpegStdoutBridgeFrames + runtime.VideoDecodeRawRgbaStdoutFrames,
            DecodeCpuUploadBridgeFrames = runtime.NativeCpuUploadBridgeFrames,
            EffectInputSurfaceFrames = runtime.GpuFramePacketsWithResidentSurface,
            EffectInputCpuUploadFrames = runtime.GpuFramePacketsCpuOnly + runtime.NativeCpuUploadBridgeFrames,
            EncoderSurfaceFrames = runtime.NativeEncoderBoundaryNv12SurfacesReady,
            EncoderSurfaceSamples = runtime.NativeSurfaceEncodeSamples,
            EncoderMemorySamples = runtime.NativeMemoryEncodeSamples,
            EncoderRawPipeFrames = runtime.EncoderPipeDirectNv12Frames + runtime.EncoderPipeCpuConvertedNv12Frames + runtime.EncoderPipeDirectRgbaFrames,
            ProductionReadbackFrames = runtime.NativeEncodeReadbackFrames + runtime.Readbacks + runtime.SurfaceChainReadbacks,
            GpuCpuMismatchFrames = runtime.GpuFramePacketsGpuCpuMismatch,
        };

        // A nonpositive expectation always passes. With 120 decode frames expected and 118 true
        // surface frames, this is false.
        bool trueDecodeEnough = expectedDecode <= 0 || report.TrueSurfaceDecodeFrames >= expectedDecode;
        bool surfaceEncodeEnough = expectedEncode <= 0 || report.EncoderSurfaceSamples >= expectedEncode;
        // Needs at least one encoder surface sample even when no encode frames were expected. Any
        // nonzero memory sample, raw pipe frame or readback rules out the full path.
        report.FullGpuPath = nativeMain
            && trueDecodeEnough
            && surfaceEncodeEnough
            && report.EncoderSurfaceSamples > 0
            && !report.FfmpegDecodeBridgeUsedOrExpected
            && report.DecodeCpuUploadBridgeFrames <= 0
            && !report.CurrentAssemblerBridgeUsedOrExpected
            && report.EncoderMemorySamples <= 0
            && report.EncoderRawPipeFrames <= 0
            && report.ProductionReadbackFrames <= 0;

        // The first matching check wins. The global gate is tested before nativeMain, so a native
        // main decision with the global flag off still ends up blocked or hybrid.
        if (!global && requested)
        {
            report.SelectedRole = NativeGpuFrameTransportRole.BlockedByHardGlobalFlag.ToString();
            report.Reason = "Job/card requested Native GPU, but the global hard gate is disabled. Hybrid/FFmpeg remains main.";
            return report;
        }

        if (!global)
        {
            report.SelectedRole = NativeGpuFrameTransportRole.HybridMainFfmpegAllowed.ToString();
            report.Reason = "Native GPU is globally disabled. FFmpeg is allowed because Hybrid/legacy renderer is main.";
            return report;
        }

        // Reached only with the global flag on. The reason text changes according to whether any
        // decode frames were expected.
        if (nativeMain && report.FullGpuPath)
        {
            report.SelectedRole = NativeGpuFrameTransportRole.NativeMainSurfaceTransport.ToString();
            report.Reason = expectedDecode <= 0
                ? "Full GPU path confirmed for this image/static-source run: GPU effect surface packets and D3D11 surface samples into MediaFoundation output without memory encode/readback."
                : "Full GPU path confirmed: true D3D11 surface decode, GPU effect surface packets, and D3D11 surface samples into MediaFoundation output.";
            return report;
        }

        // The decode bridge cases come before the encode cases, so a run with both is reported
        // only as a decode bridge.
        if (nativeMain && report.FfmpegDecodeBridgeUsedOrExpected)
        {
            report.SelectedRole = NativeGpuFrameTransportRole.NativeVisibleFfmpegDecodeBridge.ToString();
            report.Reason = "Native GPU is main, but FFmpeg/stdout or CPU decode bridge is still present. This run is not full GPU residency.";
            return report;
        }

        // Shares the decode bridge role with the branch above and differs only in its reason.
        if (nativeMain && report.DecodeCpuUploadBridgeFrames > 0)
        {
            report.SelectedRole = NativeGpuFrameTransportRole.NativeVisibleFfmpegDecodeBridge.ToString();
            report.Reason = "Native GPU is main, but CPU upload bridge frames are still present. This run is not full GPU residency.";
            return report;
        }

        // Memory samples, pipe bytes, raw pipe frames or the assembler flag all land here.
        if (nativeMain && report.FfmpegEncodeBridgeUsedOrExpected)
        {
            report.SelectedRole = NativeGpuFrameTransportRole.NativeVisibleFfmpegEncodeBridge.ToString();
            report.Reason = "Native GPU is main, but memory-sample/raw/current-assembler encode transport is still present. This run is not zero-copy output.";
            return report;
        }


        // Readbacks are tested only after the encode bridge, and they get the same role.
        if (nativeMain && report.ProductionReadbackFrames > 0)
        {
            report.SelectedRole = NativeGpuFrameTransportRole.NativeVisibleFfmpegEncodeBridge.ToString();
            report.Reason = "Native GPU is main, but production readbacks are still present. This run is not zero-copy output.";
            return report;
        }

        // The role stays surface transport and the reason carries the numbers. With 120 expected
        // and 90 samples it ends "ExpectedEncodeFrames=120 SurfaceEncodeSamples=90."
        if (nativeMain && !surfaceEncodeEnough)
        {
            report.SelectedRole = NativeGpuFrameTransportRole.NativeMainSurfaceTransport.ToString();
            report.Reason = "Native GPU main emitted surface samples, but surface encode coverage is incomplete. ExpectedEncodeFrames="
                + expectedEncode.ToString() + " SurfaceEncodeSamples=" + report.EncoderSurfaceSamples.ToString() + ".";
            return report;
        }

        // Mismatch packets are not part of FullGpuPath, so a full path run with mismatches has
        // already taken the earlier branch. Here they change only the reason.
        if (nativeMain && report.GpuCpuMismatchFrames > 0)
        {
            report.SelectedRole = NativeGpuFrameTransportRole.NativeMainSurfaceTransport.ToString();
            report.Reason = "Native GPU main observed CPU-boundary mismatch packets, but the final encode proof is judged by surface-sample coverage, memory samples, raw pipe frames and production readbacks.";
            return report;
        }

        // Covers the remaining native main cases, such as short true decode coverage or zero
        // encoder surface samples with nothing expected.
        if (nativeMain)
        {
            report.SelectedRole = NativeGpuFrameTransportRole.NativeMainSurfaceTransport.ToString();
            report.Reason = "Native GPU main is surface-first for the captured counters, but full decode/effect/encode proof is incomplete.";
            return report;
        }

        // Reached only when the global flag is on and native main was not selected. It uses the
        // decision's fallback reason when one is present.
        report.SelectedRole = NativeGpuFrameTransportRole.NativeFallbackCurrentRenderer.ToString();
        report.Reason = decision?.FallbackReason ?? "Current renderer is selected.";
        return report;
    }

    /// <summary>
    /// Takes the largest of five frame counts, floored at 0. With 300 expected, 298 written and no
    /// plan, the result is 300. With a null job, only the runtime planned count remains.
    /// </summary>
    private static int ResolveExpectedEncodeFrames(RenderJob job, GpuResourceRuntimeSnapshot runtime)
        => Math.Max(0, Math.Max(
            job?.FrameStream?.Stats.ExpectedFrameCount ?? 0,
            Math.Max(job?.FrameStream?.Stats.FramesWritten ?? 0,
                Math.Max(job?.NativeGpuFinalOutputBackendContract?.Plan?.PlannedFrameCount ?? 0,
                    Math.Max(job?.NativeGpuFinalOutputBackendContract?.PlannedFrames ?? 0,
                        runtime.NativeEncoderBoundaryFramesPlanned)))));

    /// <summary>
    /// Writes one semicolon-separated line, with each bridge field shown as used/allowed.
    /// CreatedUtc, HybridMainSelected, FfmpegAllowedForHybrid and DecodeSurfaceFrames are left out.
    /// </summary>
    public string BuildSummary()
    {
        return $"Role={SelectedRole}; FullGpuPath={FullGpuPath}; GlobalNative={GlobalNativeEnabled}; JobRequested={JobRequestedNative}; NativeMain={NativeMainSelected}; " +
               $"ExpectedDecode={ExpectedDecodeFrames}; TrueSurfaceDecode={TrueSurfaceDecodeFrames}; DecodeStdoutCpu={DecodeCpuStdoutFrames}; CpuUploadBridge={DecodeCpuUploadBridgeFrames}; " +
               $"EffectSurface={EffectInputSurfaceFrames}; EffectCpuUpload={EffectInputCpuUploadFrames}; ExpectedEncode={ExpectedEncodeFrames}; EncoderSurface={EncoderSurfaceFrames}; " +
               $"EncoderSurfaceSamples={EncoderSurfaceSamples}; EncoderMemorySamples={EncoderMemorySamples}; EncoderRawPipe={EncoderRawPipeFrames}; Readbacks={ProductionReadbackFrames}; GpuCpuMismatch={GpuCpuMismatchFrames}; " +
               $"FfmpegDecodeBridge={FfmpegDecodeBridgeUsedOrExpected}/{FfmpegStdoutDecodeBridgeAllowedInNative}; " +
               $"FfmpegEncodeBridge={FfmpegEncodeBridgeUsedOrExpected}/{FfmpegRawvideoEncodeBridgeAllowedInNative}; CurrentAssemblerBridge={CurrentAssemblerBridgeUsedOrExpected}; " +
               $"RequireTrueDecode={TrueSurfaceDecodeRequired}; RequireTrueEncode={TrueSurfaceEncodeRequired}; Reason={Reason}";
    }
}
