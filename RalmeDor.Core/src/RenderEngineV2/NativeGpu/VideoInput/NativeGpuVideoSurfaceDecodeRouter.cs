/*
 * Describes a request to decode a video range into GPU surfaces and picks a decoder for it from a
 * process-wide registry. Decoders are registered by name. TryResolve validates the request, offers
 * it to each decoder in registration order and returns the first one that accepts; otherwise it
 * returns a reason listing why each one declined. LogResolution records the outcome in one log
 * entry.
 */
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.VideoInput;

public sealed class NativeGpuVideoSurfaceDecodeRequest
{
    public RenderJob Job { get; init; } = null!;
    public string VideoPath { get; init; } = string.Empty;
    public string SourceId { get; init; } = string.Empty;
    public string Purpose { get; init; } = "FinalRender";
    public int Width { get; init; }
    public int Height { get; init; }
    public double FrameRate { get; init; }
    public double SourceStartSeconds { get; init; }
    public double DurationSeconds { get; init; }
    public int FrameCount { get; init; }

    /// <summary>
    /// Only the job, path, size, frame rate and frame count are checked; start and duration pass
    /// through as given.
    /// </summary>
    public bool IsValid(out string reason)
    {
        if (Job == null) { reason = "RenderJob is null."; return false; }
        if (string.IsNullOrWhiteSpace(VideoPath)) { reason = "VideoPath is empty."; return false; }
        if (Width <= 0 || Height <= 0 || FrameRate <= 0 || FrameCount <= 0) { reason = "Invalid dimensions, frame rate or frame count."; return false; }
        reason = "OK";
        return true;
    }
}

public static class NativeGpuVideoSurfaceDecodeRouter
{
    private static readonly List<INativeGpuVideoSurfaceDecoder> Decoders = new();
    private static readonly object Sync = new object();

    public static int RegisteredCount { get { lock (Sync) return Decoders.Count; } }

    public static void Register(INativeGpuVideoSurfaceDecoder decoder)
    {
        if (decoder == null) throw new ArgumentNullException(nameof(decoder));
        lock (Sync)
        {
            // A decoder with the same name, ignoring case, is replaced, and the new one moves to
            // the end of the search order.
            Decoders.RemoveAll(x => string.Equals(x.Name, decoder.Name, StringComparison.OrdinalIgnoreCase));
            Decoders.Add(decoder);
        }
    }

    public static bool TryResolve(NativeGpuVideoSurfaceDecodeRequest request, out INativeGpuVideoSurfaceDecoder? decoder, out string reason)
    {
        decoder = null;
        if (request == null) { reason = "Decode request is null."; return false; }
        if (!request.IsValid(out reason)) return false;
        var failures = new List<string>();
        // CanDecode runs while the lock is held, so registration on other threads waits until
        // resolution ends.
        lock (Sync)
        {
            foreach (var candidate in Decoders)
            {
                try
                {
                    if (candidate.CanDecode(request, out reason))
                    {
                        decoder = candidate;
                        reason = "Resolved native GPU surface decoder: " + candidate.Name;
                        return true;
                    }
                    failures.Add(candidate.Name + ": " + reason);
                }
                catch (Exception ex) { failures.Add(candidate.Name + ": " + ex.GetType().Name + ": " + (ex.InnerException?.Message ?? ex.Message)); }
            }
        }
        // An empty failure list here means no decoder is registered, since every candidate either
        // returns or adds a failure.
        reason = failures.Count == 0
            ? "No native GPU surface decoder is registered for this input. FFmpeg stdout remains fallback/legacy only."
            : "Registered native GPU surface decoders are not ready: " + string.Join(" | ", failures);
        return false;
    }

    public static void LogResolution(NativeGpuVideoSurfaceDecodeRequest? request, bool resolved, string reason)
    {
        // Every request field is read null-safely, so logging works even for a null or invalid
        // request.
        Serilog.Log.Information("[NATIVE_GPU_VIDEO_SURFACE_DECODE_ROUTER] Job={JobId} Resolved={Resolved} Registered={Registered} Video={Video} Frames={Frames} Size={Width}x{Height} Fps={Fps:F3} Reason={Reason}",
            request?.Job?.JobId, resolved, RegisteredCount, request?.VideoPath ?? string.Empty, request?.FrameCount ?? 0, request?.Width ?? 0, request?.Height ?? 0, request?.FrameRate ?? 0, reason ?? string.Empty);
    }
}
