/*
 * Classifies the consumer of a render job's frames and, from that class, decides whether frames
 * must reach it as CPU pixels. An explicit request stored in the output settings wins first; after
 * that, preview, ambient-bake and assembler heuristics run in turn, and a native surface encoder
 * is the default. ForceCpuBoundary writes that explicit request into the settings, so a later
 * ResolveConsumerKind call on the same settings returns the chosen kind.
 */
using System;
using RalmeDor.Core.RenderEngineV2.Assembler;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.Gpu;

/// <summary>
/// Central compatibility policy for GPU-resident frame boundaries.
/// GPU-resident packets are only a valid end state when the consumer is genuinely
/// native-surface capable. Preview, ambient, and current/hybrid FFmpeg still require
/// materialized CPU pixels at their boundary.
/// </summary>
public static class GpuFrameBoundaryCompatibility
{
    /// <summary>
    /// Returns false for NativeSurfaceEncoder and for any kind outside the listed five; the reason
    /// comes straight from ResolveConsumerKind.
    /// </summary>
    public static bool RequiresCpuBoundaryFrames(RenderJob? job, out string reason)
    {
        GpuFrameBoundaryConsumerKind kind = ResolveConsumerKind(job, out reason);
        return kind is GpuFrameBoundaryConsumerKind.WpfPreview
            or GpuFrameBoundaryConsumerKind.AmbientBake
            or GpuFrameBoundaryConsumerKind.CurrentAssemblerFfmpeg
            or GpuFrameBoundaryConsumerKind.HybridEncoderFfmpeg
            or GpuFrameBoundaryConsumerKind.ForcedCpuBoundary;
    }

    /// <summary>
    /// The first matching branch wins. For example, a job named "Slide preview" with the h264 codec
    /// and the native pipeline enabled still resolves to WpfPreview, because the preview test runs
    /// before the native pipeline flag is read.
    /// </summary>
    public static GpuFrameBoundaryConsumerKind ResolveConsumerKind(RenderJob? job, out string reason)
    {
        reason = string.Empty;
        // A null job and a job without output settings take the same path.
        if (job?.OutputSettings == null)
        {
            reason = "Output settings missing; keep legacy CPU boundary safe.";
            return GpuFrameBoundaryConsumerKind.ForcedCpuBoundary;
        }

        RenderOutputSettings settings = job.OutputSettings;
        // The explicit flag overrides every heuristic below. The kind is read back from its stored
        // string, and a null or unparsable string becomes ForcedCpuBoundary.
        if (settings.RequireCpuFrameBoundaryForLegacyConsumer)
        {
            reason = string.IsNullOrWhiteSpace(settings.FrameBoundaryReason)
                ? "Caller explicitly requested materialized CPU frame boundaries."
                : settings.FrameBoundaryReason.Trim();
            return ParseKind(settings.FrameBoundaryConsumerKind, GpuFrameBoundaryConsumerKind.ForcedCpuBoundary);
        }

        string codec = settings.VideoCodec ?? string.Empty;
        string container = settings.ContainerFormat ?? string.Empty;
        string name = job.Name ?? string.Empty;

        // These are case-insensitive substring tests, so a codec such as "h264-Preview" or a name
        // such as "MyPreviewJob" matches. The container, by contrast, must equal "raw" exactly,
        // ignoring case.
        if (Contains(codec, "preview") || Contains(name, "preview") || string.Equals(container, "raw", StringComparison.OrdinalIgnoreCase))
        {
            reason = "Preview/raw consumers still require RGBA CPU pixels for WPF playback or raw inspection.";
            return GpuFrameBoundaryConsumerKind.WpfPreview;
        }

        // Reached only when no preview token matched, so a name that contains both tokens resolves
        // to WpfPreview.
        if (Contains(codec, "ambient-bake") || Contains(name, "ambientsegmentbake"))
        {
            reason = "Ambient segment bake writes RGBA frames into a rawvideo FFmpeg pipe.";
            return GpuFrameBoundaryConsumerKind.AmbientBake;
        }

        // The assembler flag can be set by ForceCpuBoundary, so this branch can stay active once
        // the explicit request flag is cleared.
        if (!settings.EnableNativeGpuPipeline || settings.ForceCurrentAssemblerCpuBoundaries)
        {
            reason = "Current/Hybrid assembler fallback requires materializable frames for FFmpeg rawvideo.";
            return GpuFrameBoundaryConsumerKind.CurrentAssemblerFfmpeg;
        }

        reason = "Native surface encoder may consume GPU-resident packets without legacy CPU pixels.";
        return GpuFrameBoundaryConsumerKind.NativeSurfaceEncoder;
    }

    /// <summary>
    /// Null settings are ignored. Otherwise the method sets the explicit-request flag and stores
    /// the kind as its enum name, which ParseKind reads back case-insensitively. A blank reason is
    /// replaced by that kind name.
    /// </summary>
    public static void ForceCpuBoundary(RenderOutputSettings? settings, GpuFrameBoundaryConsumerKind kind, string reason)
    {
        if (settings == null)
        {
            return;
        }

        settings.RequireCpuFrameBoundaryForLegacyConsumer = true;
        settings.FrameBoundaryConsumerKind = kind.ToString();
        settings.FrameBoundaryReason = string.IsNullOrWhiteSpace(reason) ? kind.ToString() : reason.Trim();

        // Only the assembler kind also sets the assembler flag, which keeps the assembler branch of
        // ResolveConsumerKind true even if the explicit request is cleared later.
        if (kind == GpuFrameBoundaryConsumerKind.CurrentAssemblerFfmpeg)
        {
            settings.ForceCurrentAssemblerCpuBoundaries = true;
        }
    }

    private static bool Contains(string value, string token)
    {
        return value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static GpuFrameBoundaryConsumerKind ParseKind(string? raw, GpuFrameBoundaryConsumerKind fallback)
    {
        // Enum.TryParse also accepts numeric strings, so a digit string becomes that enum value;
        // anything it cannot parse gives the fallback.
        return Enum.TryParse(raw, ignoreCase: true, out GpuFrameBoundaryConsumerKind value) ? value : fallback;
    }
}
