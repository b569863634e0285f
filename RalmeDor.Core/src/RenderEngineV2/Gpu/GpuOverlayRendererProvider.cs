using Serilog;

namespace RalmeDor.Core.RenderEngineV2.Gpu;

/// <summary>
/// Process-wide state of the GPU overlay path. Once the backend finds it cannot composite
/// overlays (for example its shader is missing), it is marked unavailable with the reason; the
/// first reason is kept and logged once.
/// </summary>
public static class GpuOverlayRendererProvider
{
    private static readonly object Sync = new();
    private static string? _unavailableReason;

    public static void MarkUnavailable(string reason)
    {
        lock (Sync)
        {
            if (_unavailableReason != null)
            {
                return;
            }

            _unavailableReason = string.IsNullOrWhiteSpace(reason) ? "Unavailable" : reason;
        }

        Log.ForContext("Component", nameof(GpuOverlayRendererProvider))
            .Warning("[GPU_OVERLAY_UNAVAILABLE] Reason={Reason}", _unavailableReason);
    }
}
