using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.RenderEngineV2.Assembler;
using RalmeDor.Core.RenderEngineV2.Diagnostics;

namespace RalmeDor.Core.RenderEngineV2.Gpu;

/// <summary>
/// One pipeline stage of a job: whether it was needed, asked to run on the GPU, and what it did.
/// </summary>
public sealed class GpuPipelineStageStatus
{
    public GpuPipelineStageKind Stage { get; set; }
    public bool Required { get; set; }
    public bool GpuRequested { get; set; }
    public bool GpuAvailable { get; set; }
    public bool UsedGpu { get; set; }
    public bool UsedCpuFallback { get; set; }
    public string BackendName { get; set; } = string.Empty;
    public string KernelOrEncoder { get; set; } = string.Empty;
    public string Decision { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public int FrameCount { get; set; }
}

/// <summary>
/// Per-job GPU-first pipeline report: one status per stage, kept in pipeline order.
/// </summary>
public sealed class GpuPipelineReport
{
    private readonly List<GpuPipelineStageStatus> _stages = new();

    public IReadOnlyList<GpuPipelineStageStatus> Stages => _stages;
    public bool ActiveGpuFrameContractRequested { get; set; }
    public bool GpuNv12OutputPrepRequested { get; set; }
    public string PreferredEncoderInputPixelFormat { get; set; } = "rgba";

    public bool HasGpuWork => _stages.Any(x => x.UsedGpu);
    public bool HasCpuFallback => _stages.Any(x => x.UsedCpuFallback);
    public bool HasReadback => _stages.Any(x => x.Stage == GpuPipelineStageKind.Readback && x.Required);

    /// <summary>
    /// Full path means every required stage ran on the GPU and no readback was needed.
    /// </summary>
    public bool FullGpuPath => _stages.Any(x => x.Required)
        && _stages.Where(x => x.Required).All(x => x.UsedGpu && !x.UsedCpuFallback)
        && !HasReadback;

    public string FirstFallbackReason => _stages.FirstOrDefault(x => x.UsedCpuFallback)?.Reason ?? string.Empty;

    public string Summary => _stages.Count == 0
        ? "No GPU pipeline stages reported."
        : string.Join("; ", _stages.Select(x =>
            $"{x.Stage}={(x.UsedGpu ? "GPU" : x.UsedCpuFallback ? "CPU fallback" : x.Required ? "CPU" : "Skipped")}"));

    /// <summary>
    /// Seeds one planned stage per pipeline step from the output settings; nothing has run yet.
    /// </summary>
    public static GpuPipelineReport Create(RenderOutputSettings? settings)
    {
        var report = new GpuPipelineReport
        {
            ActiveGpuFrameContractRequested = settings?.EnableActiveGpuFrameContract ?? false,
            GpuNv12OutputPrepRequested = settings?.PreferGpuNv12OutputPrep ?? false,
            PreferredEncoderInputPixelFormat = string.IsNullOrWhiteSpace(settings?.PreferredEncoderInputPixelFormat)
                ? "rgba"
                : settings.PreferredEncoderInputPixelFormat
        };

        report.UpsertStage(Planned(GpuPipelineStageKind.Decode, settings?.EnableGpuVideoDecode ?? false));
        report.UpsertStage(Planned(GpuPipelineStageKind.Effects, (settings?.EnableGpuEffectIsland ?? false) || (settings?.PreferGpuEffects ?? false)));
        report.UpsertStage(Planned(GpuPipelineStageKind.Overlay, settings?.EnableGpuOverlay ?? false));
        string accel = (settings?.HardwareAcceleration ?? "auto").Trim().ToLowerInvariant();
        report.UpsertStage(Planned(GpuPipelineStageKind.Encode, accel is not ("none" or "cpu" or "software")));
        return report;
    }

    /// <summary>
    /// Replaces the status of the same stage, or adds it; stages stay sorted in pipeline order.
    /// </summary>
    public void UpsertStage(GpuPipelineStageStatus status)
    {
        if (status == null) return;
        _stages.RemoveAll(x => x.Stage == status.Stage);
        _stages.Add(status);
        _stages.Sort((a, b) => a.Stage.CompareTo(b.Stage));
    }

    /// <summary>
    /// Stages that asked for the GPU and have not run yet learn whether a D3D11 device exists.
    /// </summary>
    public void AttachHardware(RenderHardwareProbeResult? hardware)
    {
        if (hardware == null) return;
        foreach (var stage in _stages)
        {
            if (stage.GpuRequested && !stage.UsedGpu)
                stage.GpuAvailable = hardware.Direct3DDeviceAvailable;
        }
    }

    private static GpuPipelineStageStatus Planned(GpuPipelineStageKind stage, bool gpuRequested) => new()
    {
        Stage = stage,
        Required = stage != GpuPipelineStageKind.Decode,
        GpuRequested = gpuRequested,
        Decision = "Planned"
    };
}
