using System.IO;
using RalmeDor.App.Effects.Gpu.D3D11;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace RalmeDor.App.Features.BeatMusic.GpuAnalysis;

/// <summary>
/// Reads zone motion for a clip window on the GPU: tiny 160x90 frames come from the native
/// surface decoder, each frame goes back up as a texture, and every consecutive pair runs through
/// the zone reduction shader. Sample times are relative to the window start.
/// </summary>
internal static class BeatGpuMotionSamplerV3
{
    private const int Width = 160;
    private const int Height = 90;

    public static bool TryReadMotionSamples(
        string videoPath,
        double sourceStartSeconds,
        double durationSeconds,
        int sampleCount,
        out List<BeatGpuZoneMotionSample> samples,
        out string reason)
    {
        samples = new List<BeatGpuZoneMotionSample>();
        if (sampleCount < 2 || durationSeconds <= 0.05)
        {
            reason = "motion window too short";
            return false;
        }

        // One extra frame so that sampleCount pairs come out of the window.
        var fps = sampleCount / durationSeconds;
        if (!BeatGpuTinyFrameSamplerV2.TryReadRgbaFrames(videoPath, Width, Height, fps, sourceStartSeconds, sampleCount + 1, "BeatGpuMotionSamplerV3", out var frames, out reason))
        {
            return false;
        }

        var device = GpuD3D11SharedContext.Instance.Executor.Device;
        var description = new Texture2DDescription
        {
            Width = Width,
            Height = Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.R8G8B8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Immutable,
            BindFlags = BindFlags.ShaderResource
        };

        ID3D11Texture2D? previous = null;
        try
        {
            foreach (var frame in frames)
            {
                var current = VorticeD3D11Factory.CreateTexture2DFromBytes(device, description, frame.Rgba, Width * 4);
                if (previous != null)
                {
                    if (!BeatGpuZoneMotionAnalyzerV3.TryAnalyzePair(previous, current, frame.TimeSeconds, out var sample, out reason) || sample is null)
                    {
                        current.Dispose();
                        return false;
                    }

                    samples.Add(sample);
                }

                previous?.Dispose();
                previous = current;
            }
        }
        finally
        {
            previous?.Dispose();
        }

        reason = $"GPU zone motion for {samples.Count} frame pairs of {Path.GetFileName(videoPath)}";
        return samples.Count > 0;
    }
}
