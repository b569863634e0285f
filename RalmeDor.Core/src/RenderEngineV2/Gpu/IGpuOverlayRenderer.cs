/*
 * Applies ranking and text overlays to raw frames; each Apply method is paired with a Can check
 * taking the same payload and frame, in reversed argument order.
 */
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Ranking;

namespace RalmeDor.Core.RenderEngineV2.Gpu;

public interface IGpuOverlayRenderer
{
    string BackendName { get; }
    string CapabilitySummary { get; }
    bool CanRenderRankingOverlay(RankingOverlayPayload payload, RawFrame frame);
    RawFrame ApplyRankingOverlay(RawFrame frame, RankingOverlayPayload payload);
    bool CanRenderTextOverlay(GpuTextOverlayPayload payload, RawFrame frame);
    RawFrame ApplyTextOverlay(RawFrame frame, GpuTextOverlayPayload payload);
}
