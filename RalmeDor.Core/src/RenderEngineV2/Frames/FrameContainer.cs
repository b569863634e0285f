using System;
using RalmeDor.Core.RenderEngineV2.Gpu;

namespace RalmeDor.Core.RenderEngineV2.Frames
{
    public class FrameContainer
    {
        public RawFrame Frame { get; set; } = new RawFrame();

        public FrameContainer() { }

        // Backward-compatible construction path. Existing CPU callers keep working.
        public FrameContainer(int index, int total, RawFrame frame)
            : this(index, total, frame, null)
        {
        }

        // GPU-aware construction path used by V2 CUDA/NVENC diagnostic wiring.
        // This keeps the existing CPU RawFrame property semantics intact while allowing
        // the packet to carry a GPU-resident CUDA frame handle for future fast-path work.
        // If the packet is GPU-only, Frame can be metadata-only with empty data.
        public FrameContainer(int index, int total, RawFrame frame, GpuFramePacket gpuPacket)
        {
            // Valid indexes run from 0 to total - 1; total 30 allows 0..29.
            if (index < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(index), "Index cannot be negative.");
            }

            if (total <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(total), "Total number of frames must be greater than zero.");
            }

            if (index >= total)
            {
                throw new ArgumentOutOfRangeException(nameof(index), "Index must be less than total number of frames.");
            }

            // Frame is never null after construction: a null frame becomes an empty-data shell
            // sized from the packet, or a default RawFrame when the packet is also null.
            Frame = frame ?? BuildMetadataFrameFromPacket(gpuPacket);
            GpuPacket = gpuPacket;
            Index = index;
            Total = total;
        }

        public static FrameContainer FromGpuPacket(
            int index,
            int total,
            GpuFramePacket packet)
        {
            if (packet == null)
            {
                throw new ArgumentNullException(nameof(packet));
            }

            // The packet's CPU frame is reused only when it holds bytes; otherwise Frame is a
            // metadata shell.
            return new FrameContainer(index, total, ResolveContainerFrameFromPacket(packet), packet);
        }

        /// <summary>
        /// Setters are unchecked; the constructor's range rule is not enforced after construction.
        /// </summary>
        public int Index { get; set; }
        public int Total { get; set; }

        // Optional GPU/CUDA side-channel packet. CPU RawFrame remains the safe compatibility lane.
        public GpuFramePacket GpuPacket { get; set; }

        public bool HasGpuPacket => GpuPacket != null;
        public bool HasGpuResidentFrame => GpuPacket?.HasGpuFrame == true;
        /// <summary>
        /// An empty-data metadata shell counts as having no CPU pixels.
        /// </summary>
        public bool HasCpuPixelFrame => Frame?.Data != null && Frame.Data.Length > 0;
        /// <summary>
        /// A packet without a GPU frame does not make an empty-data container renderable.
        /// </summary>
        public bool HasRenderablePayload => HasCpuPixelFrame || GpuPacket?.HasGpuFrame == true;

        // Explicit CPU boundary helper. This is the only safe place to convert a CPU-only
        // container into a GPU-capable container. Callers should invoke this only at stages
        // already documented as CPU/CUDA boundary events, never from inside CUDA kernels or NVENC.
        public GpuFramePacket GetOrCreatePacket(string sourceStage)
        {
            if (GpuPacket != null)
            {
                // An existing packet is returned unchanged, even when GPU-only; sourceStage is
                // then unused.
                return GpuPacket;
            }

            // A metadata shell has no bytes to wrap, so this fails instead of creating a packet
            // from empty data.
            if (!HasCpuPixelFrame)
            {
                throw new InvalidOperationException(
                    "[GPU_FRAME_CONTAINER_CPU_FRAME_MISSING] Cannot materialize a CPU-only GpuFramePacket from a GPU-only metadata shell. Stage=" + sourceStage);
            }

            GpuPacket = GpuFramePacket.FromCpu(Frame, sourceStage);
            return GpuPacket;
        }

        public void ReplaceFrameAfterCpuBoundary(RawFrame frame, string reason)
        {
            Frame = frame ?? throw new ArgumentNullException(nameof(frame));
            // Keeps the packet's CPU frame matched to Frame; does nothing when no packet exists.
            GpuPacket?.ReplaceCpuBoundaryFrame(Frame, reason, false);
        }

        // Legacy GPU packet-only containers (for example telemetry visual handoff)
        // must never inject a synthetic 1920x1080 all-black RawFrame. Downstream
        // transition code treats that as real CPU pixels and can overwrite the
        // selected CUDA contortion output, causing invariant violations.
        // If a GPU-only user/process attempts CPU pixel access, that boundary
        // must fail/materialize explicitly from an observed packet; construction
        // here must remain metadata-only.
        private static RawFrame ResolveContainerFrameFromPacket(GpuFramePacket packet)
        {
            if (packet.CpuFrame?.Data != null && packet.CpuFrame.Data.Length > 0)
            {
                return packet.CpuFrame;
            }

            return BuildMetadataFrameFromPacket(packet);
        }

        private static RawFrame BuildMetadataFrameFromPacket(GpuFramePacket packet)
        {
            if (packet == null)
            {
                return new RawFrame();
            }

            return new RawFrame
            {
                Data = Array.Empty<byte>(),
                Width = packet.Width,
                Height = packet.Height,
                PixelFormat = packet.PixelFormat,
                Timestamp = packet.Timestamp
            };
        }
    }
}
