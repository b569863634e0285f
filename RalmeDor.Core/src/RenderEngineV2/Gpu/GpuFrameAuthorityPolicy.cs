/*
 * Decides whether a packet's GPU surface still shows the same frame as its CPU boundary frame. A
 * packet counts as stale only when it holds both sides and has been flagged as mismatched. The
 * boolean check feeds a reasoned yes/no answer for native encode and a guard that throws before a
 * preferred encoder surface is attached.
 */
using System;

namespace RalmeDor.Core.RenderEngineV2.Gpu;

/// <summary>
/// Central truth table for GPU/CPU frame authority. Native encode may use a
/// decoder surface only when its companion CPU boundary still points to the
/// same material frame.
/// </summary>
public static class GpuFrameAuthorityPolicy
{
    /// <summary>
    /// A null packet, or a packet with only a GPU frame or only a CPU frame, is never stale.
    /// Staleness needs a GPU-resident frame, a CPU frame and a cleared match flag, all at once.
    /// </summary>
    public static bool HasStaleGpuSurface(GpuFramePacket? packet)
    {
        return packet is { HasGpuFrame: true, HasCpuFrame: true, GpuFrameMatchesCpuFrame: false };
    }

    /// <summary>
    /// The checks run in a fixed order (null, then no resident GPU frame, then staleness), so the
    /// reason text names the first failure found; it is true only when a resident surface exists
    /// and is not stale.
    /// </summary>
    public static bool CanUseGpuSurfaceForNativeEncode(GpuFramePacket? packet, out string reason)
    {
        if (packet == null)
        {
            reason = "Packet is null.";
            return false;
        }

        if (!packet.HasGpuFrame)
        {
            reason = "Packet has no GPU-resident frame.";
            return false;
        }

        if (HasStaleGpuSurface(packet))
        {
            // The stale message includes the packet's source stage and both stored reasons, so a
            // log line shows which stage changed the CPU frame.
            reason =
                "GPU surface is stale because the CPU boundary frame was changed after the GPU surface was produced. " +
                $"Source={packet.SourceStage} CpuReason={packet.CpuMaterializationReason} " +
                $"PreferredSurfaceReason={packet.PreferredEncoderSurfaceReason}";
            return false;
        }

        reason = "GPU surface is authoritative for the current frame.";
        return true;
    }

    public static void ThrowIfPreferredEncoderSurfaceWouldBeStale(GpuFramePacket? packet, string reason)
    {
        if (packet == null)
        {
            throw new ArgumentNullException(nameof(packet));
        }

        if (!HasStaleGpuSurface(packet))
        {
            return;
        }

        throw new InvalidOperationException(
            "[GPU_FRAME_PACKET_ENCODER_SURFACE_STALE] Refusing to attach a preferred encoder surface while CPU and GPU frame authorities disagree. " +
            $"Reason={(string.IsNullOrWhiteSpace(reason) ? "<none>" : reason)}");
    }
}
