/*
 * Wraps an async stream of GPU frame packets so that it yields exactly the expected number of
 * packets, or throws. A source packet with a GPU frame that passes the authority policy is passed
 * through. A CPU-only RGBA packet is first uploaded to a D3D11 surface and then passed through.
 * Near the end, a packet without a GPU frame is replaced by a reference clone of the last
 * passed-through packet. Packets beyond the expected count are disposed, a short source is padded
 * with clones up to a larger limit, and counters are logged once coverage completes.
 */
using System.Runtime.CompilerServices;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;
using Serilog;
using Vortice.Direct3D11;

namespace RalmeDor.App.RenderEngineV2.NativeGpu;

/// <summary>
/// Keeps the Surface Stream GPU-first without letting an assembler see a short or
/// alternating packet stream. Ordinary CPU-only packets are uploaded as RGBA and
/// become pure NV12 encoder surfaces. Only a tiny gap is tail-held;
/// large missing coverage still fails before the assembler can turn it into a slideshow.
/// </summary>
internal static class NativeGpuSurfacePacketCoverageNormalizer
{
    /// <summary>
    /// In-stream holds are allowed only when at most this many frames remain, counting the current
    /// one: with 100 expected, 96 emitted gives 4 and holds, while 95 emitted gives 5 and fails.
    /// </summary>
    private const int MaxTailHoldFrames = 4;

    // After the source has ended, the last GPU packet may be repeated for up to ~3 seconds at 30fps.
    private const int MaxEndOfStreamTailHoldFrames = 90;

    /// <summary>
    /// As an async iterator, nothing here runs, including the null check, until the first
    /// MoveNextAsync; the attribute merges a WithCancellation token into ct.
    /// </summary>
    public static async IAsyncEnumerable<GpuFramePacket> NormalizeAsync(
        IAsyncEnumerable<GpuFramePacket> source,
        Guid jobId,
        int expectedFrames,
        [EnumeratorCancellation] CancellationToken ct)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        // Zero or negative counts still demand one frame, so an empty source with no prior GPU
        // packet ends in the stream-short exception.
        expectedFrames = Math.Max(1, expectedFrames);

        int emitted = 0;
        int sourceCount = 0;
        int missingSource = 0;
        int uploadedCpuOnly = 0;
        int extraDisposed = 0;
        int tailHeld = 0;
        int mismatchObserved = 0;

        // Most recent passed-through packet; it has already been handed to the consumer, and every
        // clone takes references from it, so its GPU resources must still be resident when a clone
        // is made.
        GpuFramePacket? last = null;

        await foreach (var packet in source.WithCancellation(ct).ConfigureAwait(false))
        {
            ct.ThrowIfCancellationRequested();
            sourceCount++;

            // Once coverage is reached, the source is still drained, but each extra packet is
            // disposed instead of being yielded.
            if (emitted >= expectedFrames)
            {
                extraDisposed++;
                packet?.Dispose();
                continue;
            }

            GpuFramePacket? usable = packet;

            // Hold only a tiny window.
            if (usable?.HasGpuFrame != true && CanTailHold(expectedFrames, emitted, last))
            {
                // A non-GPU packet inside the hold window is discarded without attempting an
                // upload.
                usable?.Dispose();
                tailHeld++;
                emitted++;
                // emitted was incremented first, so emitted - 1 is this frame's zero-based index.
                yield return CloneGpuReference(last!, emitted - 1, "NativeSurfacePacketTailHold.BeforeCpuUpload");
                continue;
            }

            // CPU-only RGBA packets are upgraded here into GPU-resident RGBA surfaces.
            // That lets the rest of the Surface Stream make one real GPU NV12 conversion
            // and keep the assembler on the encoder-surface path.
            if (usable?.HasGpuFrame != true && TryUploadCpuPacketToSurface(usable!, emitted, out var uploaded, out var reason))
            {
                // A null packet reaches here only as a failed upload, because
                // TryUploadCpuPacketToSurface returns false when CpuFrame is null.
                usable?.Dispose();
                usable = uploaded;
                uploadedCpuOnly++;
                Serilog.Log.ForContext(typeof(NativeGpuSurfacePacketCoverageNormalizer)).Debug(
                    "[NATIVE_GPU_SURFACE_PACKET_CPU_UPLOAD] Job={JobId} SourceIndex={SourceIndex} Frame={Frame} Reason={Reason}",
                    jobId, sourceCount, emitted, reason);
            }

            if (usable?.HasGpuFrame == true)
            {
                // Only packets that still lack a GPU frame after the upload attempt skip this
                // policy check; a rejection disposes the packet and ends enumeration with an
                // exception.
                if (!GpuFrameAuthorityPolicy.CanUseGpuSurfaceForNativeEncode(usable, out var staleReason))
                {
                    // Do not leak a stale GPU surface into the encoder.
                    mismatchObserved++;
                    usable.Dispose();
                    throw new InvalidOperationException(
                        "[NATIVE_GPU_SURFACE_PACKET_STALE_GPU_REJECTED] " +
                        $"Job={jobId} SourceIndex={sourceCount} Emitted={emitted} Reason={staleReason} Action=FallbackToCurrentAssemblerBridge");
                }

                // last is updated only for passed-through packets and not for clones, so
                // consecutive holds all reference the same real packet.
                last = usable;
                emitted++;
                yield return usable;
                continue;
            }

            // Counts packets that still have no GPU frame after the upload attempt.
            missingSource++;
            if (CanTailHold(expectedFrames, emitted, last))
            {
                usable?.Dispose();
                tailHeld++;
                emitted++;
                yield return CloneGpuReference(last!, emitted - 1, "NativeSurfacePacketTailHold.SourceCpuOnly");
                continue;
            }

            // The packet is disposed before throwing, while packets already yielded remain with
            // the consumer.
            usable?.Dispose();
            throw new InvalidOperationException(
                "[NATIVE_GPU_SURFACE_PACKET_COVERAGE_GAP] " +
                $"Job={jobId} SourceIndex={sourceCount} Emitted={emitted} Expected={expectedFrames} Missing={missingSource} " +
                "Reason=GPU-resident surface packet missing before the tiny tail-hold window; refusing fake zero-copy output.");
        }

        // After the source ends, up to 90 missing frames are padded; with 300 expected, 220
        // emitted yields 80 clones, while 200 emitted throws on the first pass because 100 exceeds
        // the limit.
        while (emitted < expectedFrames)
        {
            if (!CanEndOfStreamTailHold(expectedFrames, emitted, last))
            {
                throw new InvalidOperationException(
                    "[NATIVE_GPU_SURFACE_PACKET_STREAM_SHORT] " +
                    $"Job={jobId} Emitted={emitted} Expected={expectedFrames} Missing={expectedFrames - emitted} " +
                    "Reason=Surface stream ended before planned coverage and no safe GPU tail frame is available.");
            }

            tailHeld++;
            emitted++;
            yield return CloneGpuReference(last!, emitted - 1, "NativeSurfacePacketTailHold.SourceEnded");
        }

        // Reached only when emitted equals expectedFrames.
        Serilog.Log.ForContext(typeof(NativeGpuSurfacePacketCoverageNormalizer))
            .Information(
                "[NATIVE_GPU_SURFACE_PACKET_COVERAGE_OK] Job={JobId} Expected={Expected} Emitted={Emitted} SourcePackets={SourcePackets} " +
                "MissingSource={Missing} CpuOnlyUploaded={UploadedCpuOnly} TailHeld={TailHeld} ExtraDisposed={Extra} GpuCpuMismatchObserved={Mismatch}",
                jobId, expectedFrames, emitted, sourceCount, missingSource, uploadedCpuOnly, tailHeld, extraDisposed, mismatchObserved);
    }

    /// <summary>
    /// Returns false with a reason for a missing or empty CPU buffer, for a non-RGBA format, or for
    /// any exception raised during the upload.
    /// </summary>
    private static bool TryUploadCpuPacketToSurface(
        GpuFramePacket packet,
        int frameIndex,
        out GpuFramePacket? uploaded,
        out string reason)
    {
        uploaded = null;
        reason = string.Empty;

        var cpu = packet?.CpuFrame;
        if (cpu?.Data == null || cpu.Data.Length == 0)
        {
            reason = "No CPU frame to upload.";
            return false;
        }

        // The format is normalized before an ordinal case-insensitive comparison with "rgba".
        if (!string.Equals(GpuFrameFormatPolicy.Normalize(cpu.PixelFormat), "rgba", StringComparison.OrdinalIgnoreCase))
        {
            reason = "CPU frame is not RGBA. Format=" + cpu.PixelFormat;
            return false;
        }

        try
        {
            // A new uploader is built for each frame on the shared D3D11 device.
            var uploader = new D3D11NativeGpuCpuFrameSurfaceUploader(GpuD3D11SharedContext.Instance.Executor.Device);
            var surface = uploader.UploadRgba(
                destination: null,
                rgba: cpu.Data,
                width: cpu.Width,
                height: cpu.Height,
                timestamp: cpu.Timestamp,
                frameIndex: frameIndex,
                sourceStage: packet?.SourceStage ?? "CpuOnlyPacket",
                stream: "NativeSurfaceNormalizer.CpuRgbaUpload.Frame" + frameIndex);

            // With ownsGpuFrame set to true, the new packet takes ownership of the uploaded
            // surface, and the CPU frame travels with it as its boundary.
            uploaded = GpuFramePacket.FromNativeSurfaceWithCpuBoundary(
                cpu,
                surface,
                ownsGpuFrame: true,
                sourceStage: "NativeSurfaceNormalizer.CpuRgbaUpload",
                cpuMaterializationReason: "CPU-only frame was uploaded once to keep the Native GPU surface stream continuous.");

            // Prepare a pure NV12 encoder surface for these pure-GPU packets.
            var texture = VorticeD3D11Factory.TryWrapTexture2D(surface.NativeResource);
            if (texture != null)
            {
                GpuEncoderSurfaceHandoff.TryAttachPreferredEncoderSurface(
                    uploaded,
                    texture,
                    cpu.Timestamp,
                    TimeSpan.Zero,
                    frameIndex,
                    "NativeSurfaceNormalizer.CpuUpload.Frame" + frameIndex,
                    out _);
            }

            reason = "CPU RGBA uploaded to GPU and prepared as an NV12 encoder surface.";
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions are turned into a false result, so the caller sees this as a plain upload
            // miss.
            reason = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// missing counts the remaining frames including the one about to be emitted, so it is at least
    /// 1 whenever it is called inside the loop.
    /// </summary>
    private static bool CanTailHold(int expectedFrames, int emitted, GpuFramePacket? lastGpu)
    {
        if (lastGpu?.HasGpuFrame != true) return false;
        var missing = expectedFrames - emitted;
        return missing > 0 && missing <= MaxTailHoldFrames;
    }

    private static bool CanEndOfStreamTailHold(int expectedFrames, int emitted, GpuFramePacket? lastGpu)
    {
        if (lastGpu?.HasGpuFrame != true) return false;
        var missing = expectedFrames - emitted;
        return missing > 0 && missing <= MaxEndOfStreamTailHoldFrames;
    }

    /// <summary>
    /// Tries the preferred encoder surface, then the native surface, then the plain GPU frame, and
    /// uses the first that is GPU-resident. The two surface paths create fresh references that the
    /// new packet owns. The GpuFrame path shares the same object with ownsGpuFrame false, so
    /// disposing the clone does not release it.
    /// </summary>
    private static GpuFramePacket CloneGpuReference(GpuFramePacket source, int frameIndex, string stage)
    {
        var cpuBoundary = ResolveCpuBoundary(source, frameIndex);

        if (source.PreferredEncoderSurfaceFrame?.IsGpuResident == true)
        {
            var surface = source.PreferredEncoderSurfaceFrame.CreateReference(stage + ".PreferredEncoderSurface.Frame" + frameIndex);
            var packet = cpuBoundary == null
                ? GpuFramePacket.FromNativeSurface(surface, ownsGpuFrame: true, sourceStage: stage + ".Frame" + frameIndex)
                : GpuFramePacket.FromNativeSurfaceWithCpuBoundary(cpuBoundary, surface, ownsGpuFrame: true, sourceStage: stage + ".Frame" + frameIndex + ".WithCpuBoundary", cpuMaterializationReason: "Tail-held GPU surface preserved the existing CPU boundary for fallback assemblers.");
            // A second, separate reference to the preferred surface is attached as the packet's
            // own preferred encoder surface, in addition to the one it was built from.
            packet.SetPreferredEncoderSurfaceFrame(source.PreferredEncoderSurfaceFrame.CreateReference(stage + ".PreferredEncoderSurface.Frame" + frameIndex + ".Preferred"), "Tail-held packet preserved the preferred encoder surface reference.");
            return packet;
        }

        if (source.NativeSurfaceFrame?.IsGpuResident == true)
        {
            var surface = source.NativeSurfaceFrame.CreateReference(stage + ".NativeSurface.Frame" + frameIndex);
            return cpuBoundary == null
                ? GpuFramePacket.FromNativeSurface(surface, ownsGpuFrame: true, sourceStage: stage + ".Frame" + frameIndex)
                : GpuFramePacket.FromNativeSurfaceWithCpuBoundary(cpuBoundary, surface, ownsGpuFrame: true, sourceStage: stage + ".Frame" + frameIndex + ".NativeWithCpuBoundary", cpuMaterializationReason: "Tail-held native surface preserved the existing CPU boundary for fallback assemblers.");
        }

        if (source.GpuFrame?.IsGpuResident == true)
        {
            return cpuBoundary == null
                ? GpuFramePacket.FromGpu(source.GpuFrame, ownsGpuFrame: false, sourceStage: stage + ".Frame" + frameIndex)
                : GpuFramePacket.FromBoth(cpuBoundary, source.GpuFrame, ownsGpuFrame: false, sourceStage: stage + ".Frame" + frameIndex + ".GpuWithCpuBoundary", cpuMaterializationReason: "Tail-held GPU frame preserved the existing CPU boundary for fallback assemblers.");
        }

        // Reached when none of the three GPU frames on the last packet is still resident.
        throw new InvalidOperationException("[NATIVE_GPU_SURFACE_PACKET_TAIL_CLONE_FAILED] Last GPU packet no longer has a live GPU resource.");
    }

    /// <summary>
    /// Prefers the encoder input frame over the CPU frame, and builds a new RawFrame from the same
    /// Data array, dimensions, format and timestamp; returns null when neither frame holds any
    /// bytes.
    /// </summary>
    private static RawFrame? ResolveCpuBoundary(GpuFramePacket source, int frameIndex)
    {
        // Keep the already-valid CPU boundary when the previous packet has one.
        var raw = source.PreferredEncoderInputFrame ?? source.CpuFrame;
        if (raw?.Data == null || raw.Data.Length == 0) return null;
        return new RawFrame(raw.Data, raw.Width, raw.Height, raw.PixelFormat, raw.Timestamp);
    }
}
