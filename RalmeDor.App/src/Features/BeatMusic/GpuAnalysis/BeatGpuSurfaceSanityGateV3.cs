/*
 * Checks that a GPU frame holds a usable picture by shrinking it to a 160x90 RGBA texture on the
 * shared D3D11 device, then measuring its mean luma and a self-difference. The encoder path first
 * requires a non-empty NV12 texture with encoder-ready metadata. It converts that texture into a
 * 160x90 probe through the video-processor bridge and passes the probe to the RGBA check. Both
 * methods report through BeatGpuSurfaceSanityReport and turn any exception into a failed report
 * instead of throwing.
 */
using System;
using Serilog;
using Vortice.Direct3D11;
using Vortice.DXGI;
using RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;
using RalmeDor.App.Effects.Gpu.D3D11;

namespace RalmeDor.App.Features.BeatMusic.GpuAnalysis;

internal static class BeatGpuSurfaceSanityGateV3
{
    private static readonly ILogger Log = Serilog.Log.ForContext(typeof(BeatGpuSurfaceSanityGateV3));

    /// <summary>
    /// Returns true only when every gate passes. On the success path the report is the one produced
    /// by the RGBA check of the probe.
    /// </summary>
    public static bool TryValidateEncoderSurfaceFrame(NativeGpuSurfaceFrame? frame, int frameIndex, string stage, out BeatGpuSurfaceSanityReport report)
    {
        // Preset to a failure so the first early return carries the missing-surface reason.
        report = new BeatGpuSurfaceSanityReport(false, 0, 0, "missing encoder surface");
        if (frame is null || frame.IsDisposed || !frame.IsGpuResident) return false;

        // The native resource may be a raw texture or one of two lease wrappers; any other type
        // resolves to null.
        var texture = ResolveTexture(frame.NativeResource);
        if (texture is null)
        {
            report = new BeatGpuSurfaceSanityReport(false, 0, 0, "encoder surface has no ID3D11Texture2D");
            return false;
        }

        var description = texture.Description;
        // Zero-sized and non-NV12 textures are rejected here, before any GPU work is issued.
        if (description.Width == 0 || description.Height == 0 || description.Format != Format.NV12)
        {
            report = new BeatGpuSurfaceSanityReport(false, 0, 0, $"encoder surface is not valid NV12. Format={description.Format}");
            return false;
        }

        if (!frame.IsEncoderReady)
        {
            report = new BeatGpuSurfaceSanityReport(false, 0, 0, "surface metadata is not encoder-ready");
            return false;
        }

        try
        {
            var executor = GpuD3D11SharedContext.Instance.Executor;
            // The probe is already 160x90, so the RGBA check analyses it directly without a second
            // scale pass. It is disposed when this block ends.
            using var probe = GpuTextureUtils.CreateRenderTargetRgba(executor.Device, 160, 90);
            if (!D3D11VideoProcessorNv12Bridge.TryConvert(executor.Device, executor.Context, texture, probe, out var error))
            {
                report = new BeatGpuSurfaceSanityReport(false, 0, 0, "NV12->RGBA probe failed: " + error);
                return false;
            }

            // The stage suffix lets log lines from this probe be told apart from direct RGBA
            // checks.
            var pass = TryValidateRgbaSurface(probe, frameIndex, stage + ".Nv12Probe", out report);
            // Unlike the RGBA check, this logs on every call, whether it passes or fails.
            Log.Information(
                "[BEAT_GPU_ENCODER_SURFACE_SANITY_GATE_V3] Stage={Stage} Frame={Frame} Pass={Pass} Format={Format} Size={Width}x{Height} Luma={Luma:0.000} Reason={Reason}",
                stage,
                frameIndex,
                pass,
                description.Format,
                description.Width,
                description.Height,
                report.LumaMean,
                report.Reason);
            return pass;
        }
        catch (Exception ex)
        {
            report = new BeatGpuSurfaceSanityReport(false, 0, 0, ex.GetType().Name + ": " + ex.Message);
            Log.Warning(ex, "[BEAT_GPU_ENCODER_SURFACE_SANITY_FAIL_V3] Stage={Stage} Frame={Frame}", stage, frameIndex);
            return false;
        }
    }

    /// <summary>
    /// Maps the frame's native resource to its ID3D11Texture2D. Unrecognised types return null,
    /// which the caller reports as a surface with no texture.
    /// </summary>
    private static ID3D11Texture2D? ResolveTexture(object? resource)
    {
        return resource switch
        {
            ID3D11Texture2D direct => direct,
            GpuTextureLease lease => lease.Texture,
            GpuRenderTargetSurfaceLease surface => surface.Texture,
            _ => null
        };
    }

    /// <summary>
    /// Passes when the 160x90 picture is neither near black nor near white and stays stable when
    /// compared with itself.
    /// </summary>
    public static bool TryValidateRgbaSurface(ID3D11Texture2D? texture, int frameIndex, string stage, out BeatGpuSurfaceSanityReport report)
    {
        report = new BeatGpuSurfaceSanityReport(false, 0, 0, "missing texture");
        if (texture is null) return false;

        try
        {
            var executor = GpuD3D11SharedContext.Instance.Executor;
            var analysisTexture = texture;
            // Created on every call, even when the input is already 160x90 and this copy goes
            // unused.
            using var downsampled = GpuTextureUtils.CreateRenderTargetRgba(executor.Device, 160, 90);

            // Example: a 1920x1080 texture is scaled into the 160x90 target, while a 160x90 input
            // is analysed as it is.
            if (texture.Description.Width != 160 || texture.Description.Height != 90)
            {
                if (!D3D11VideoProcessorNv12Bridge.TryConvert(executor.Device, executor.Context, texture, downsampled, out var conversionError))
                {
                    report = new BeatGpuSurfaceSanityReport(false, 0, 0, "downscale failed: " + conversionError);
                    return false;
                }
                analysisTexture = downsampled;
            }

            // The same texture is given as both frames, so Total measures how far the frame
            // differs from itself and should be near zero.
            if (!BeatGpuZoneMotionAnalyzerV3.TryAnalyzePair(analysisTexture, analysisTexture, 0, out var sample, out var error))
            {
                report = new BeatGpuSurfaceSanityReport(false, 0, 0, error);
                return false;
            }

            var luma = sample.CurrentLumaMean;
            var selfDiff = sample.Total;
            // Luma 0.5 with self-diff 0.001 passes. Luma 0.010 or 0.990 fails whatever the diff.
            var pass = luma > 0.012 && luma < 0.985 && selfDiff < 0.006;
            report = new BeatGpuSurfaceSanityReport(pass, luma, selfDiff, pass ? "surface sane" : "luma/self-diff outside safe range");
            // Failures always log. Passes log only for frames 0 to 2 and every 90th frame (90,
            // 180, …).
            if (!pass || frameIndex < 3 || frameIndex % 90 == 0)
            {
                Log.Information(
                    "[BEAT_GPU_SURFACE_SANITY_GATE_V3] Stage={Stage} Frame={Frame} Pass={Pass} Luma={Luma:0.000} SelfDiff={Diff:0.000} Reason={Reason}",
                    stage,
                    frameIndex,
                    pass,
                    luma,
                    selfDiff,
                    report.Reason);
            }
            return pass;
        }
        catch (Exception ex)
        {
            report = new BeatGpuSurfaceSanityReport(false, 0, 0, ex.GetType().Name + ": " + ex.Message);
            Log.Warning(ex, "[BEAT_GPU_SURFACE_SANITY_GATE_FAIL_V3] Stage={Stage} Frame={Frame}", stage, frameIndex);
            return false;
        }
    }
}
