/*
 * Stabilizes per-frame anchor fields by keeping one tracking state per anchor kind for each stream
 * key. Stabilize keeps the most confident anchor of each kind and starts a track for each new
 * kind. It updates tracks that were seen again and lets unseen tracks add predicted anchors. It
 * then scores tracking quality and builds a new field with those counts. One lock guards the
 * streams and the shared track-id counter, and only the 24 most recently used streams are kept.
 */
using RalmeDor.Core.RenderEngineV2.Gpu;

namespace RalmeDor.App.Effects.Gpu.MotionAnchor;

internal static class GpuMotionAnchorTracker
{
    private const int MaxStreams = 24;
    private static readonly object Sync = new();
    private static readonly Dictionary<string, StreamTracks> Streams = new(StringComparer.OrdinalIgnoreCase);
    private static int NextTrackId = 1000;

    public static GpuMotionAnchorFrameField Stabilize(GpuMotionAnchorFrameField raw)
    {
        // A null field becomes Empty. A field with no anchors or a blank key is returned unchanged
        // and its tracks are not touched.
        if (raw is null || raw.Anchors.Count == 0 || string.IsNullOrWhiteSpace(raw.StreamKey)) return raw ?? GpuMotionAnchorFrameField.Empty;
        lock (Sync)
        {
            if (!Streams.TryGetValue(raw.StreamKey, out var stream))
                Streams[raw.StreamKey] = stream = new StreamTracks();
            var outputs = new List<GpuMotionAnchor>(raw.Anchors.Count + 4);
            var observed = new HashSet<GpuMotionAnchorKind>();
            foreach (var anchor in raw.Anchors.OrderByDescending(a => a.Confidence))
            {
                // Anchors are sorted by descending confidence, so only the most confident anchor
                // of each kind is used. Anchors of kind Count are skipped.
                if (anchor.Kind == GpuMotionAnchorKind.Count || observed.Contains(anchor.Kind)) continue;
                observed.Add(anchor.Kind);
                if (!stream.Tracks.TryGetValue(anchor.Kind, out var track))
                {
                    track = new GpuMotionAnchorTrackingState(NextTrackId++, anchor, raw.TimestampSeconds);
                    stream.Tracks[anchor.Kind] = track;
                    // A first sighting is reported at 72% confidence and not marked as predicted.
                    outputs.Add(anchor.WithTracking(track.TrackId, anchor.Confidence * 0.72, false));
                }
                else outputs.Add(track.Update(anchor, raw.TimestampSeconds));
            }
            var predicted = 0;
            // Only kinds missing from this frame are asked for a prediction, and each ghost counts
            // toward the prediction penalty.
            foreach (var track in stream.Tracks.Values.ToList())
            {
                if (!observed.Contains(track.Kind) && track.TryPredict(raw.TimestampSeconds, out var ghost))
                {
                    outputs.Add(ghost);
                    predicted++;
                }
            }
            stream.LastAccessUtc = DateTime.UtcNow;
            TrimIfNeeded();
            var role = outputs.Count(a => IsRoleAnchor(a.Kind));
            var trackingQuality = ResolveTrackingQuality(outputs, predicted, raw.UsedTemporalHistory);
            GpuResourceRuntimeCounters.MotionAnchorV2Field(outputs.Count, predicted, role, trackingQuality);
            // Field confidence is raised to at least 35% of tracking quality and never lowered.
            return new GpuMotionAnchorFrameField(raw.StreamKey, raw.TimestampSeconds, outputs, raw.MotionEnergy, raw.DetailEnergy,
                Math.Max(raw.FieldConfidence, trackingQuality * 0.35), raw.UsedTemporalHistory, raw.TileColumns, raw.TileRows,
                trackingQuality, predicted, role);
        }
    }

    /// <summary>
    /// For 4 anchors averaging 0.6, 3 important roles, 1 prediction and temporal history, the score
    /// is 0.432 + 0.0825 + 0.10 − 0.045 = 0.5695.
    /// </summary>
    private static double ResolveTrackingQuality(IReadOnlyList<GpuMotionAnchor> anchors, int predicted, bool temporal)
    {
        if (anchors.Count == 0) return 0;
        var confidence = anchors.Average(a => Math.Max(a.Confidence, a.TrackingConfidence));
        var roleCoverage = anchors.Count(IsImportantRole) / 8.0;
        // Each predicted anchor costs 0.045, capped at 0.24 from six on.
        var predictionPenalty = Math.Min(0.24, predicted * 0.045);
        return Math.Clamp(confidence * 0.72 + roleCoverage * 0.22 + (temporal ? 0.10 : 0.02) - predictionPenalty, 0, 1);
    }

    private static bool IsImportantRole(GpuMotionAnchor a) => IsRoleAnchor(a.Kind) && a.Confidence > 0.04;
    /// <summary>
    /// Core, EnergyCenter, Step and Swipe are not role anchors.
    /// </summary>
    private static bool IsRoleAnchor(GpuMotionAnchorKind kind) =>
        kind == GpuMotionAnchorKind.Subject ||
        kind == GpuMotionAnchorKind.Head ||
        kind == GpuMotionAnchorKind.LeftHand ||
        kind == GpuMotionAnchorKind.RightHand ||
        kind == GpuMotionAnchorKind.LeftFoot ||
        kind == GpuMotionAnchorKind.RightFoot ||
        kind == GpuMotionAnchorKind.ObjectPrimary;

    /// <summary>
    /// An evicted stream loses its tracks. Its next frame starts fresh tracks with new ids at
    /// reduced confidence.
    /// </summary>
    private static void TrimIfNeeded()
    {
        if (Streams.Count <= MaxStreams) return;
        foreach (var stale in Streams.OrderBy(x => x.Value.LastAccessUtc).Take(Streams.Count - MaxStreams).Select(x => x.Key).ToList())
            Streams.Remove(stale);
    }

    private sealed class StreamTracks
    {
        public Dictionary<GpuMotionAnchorKind, GpuMotionAnchorTrackingState> Tracks { get; } = [];
        public DateTime LastAccessUtc { get; set; } = DateTime.UtcNow;
    }
}
