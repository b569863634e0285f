namespace RalmeDor.App.Effects.Gpu.MotionAnchor;

/// <summary>
/// Body and scene anchors a frame's motion field can carry. Count is the number of kinds, not a
/// kind.
/// </summary>
public enum GpuMotionAnchorKind
{
    Subject,
    Head,
    Core,
    LeftHand,
    RightHand,
    LeftFoot,
    RightFoot,
    ObjectPrimary,
    EnergyCenter,
    Swipe,
    Step,
    /// <summary>
    /// Count must stay last so that it equals the number of real kinds; add new kinds above it.
    /// </summary>
    Count
}

/// <summary>
/// One anchor in normalized frame coordinates with its velocity per frame step.
/// </summary>
public sealed record GpuMotionAnchor(
    GpuMotionAnchorKind Kind,
    double X,
    double Y,
    double Radius,
    double Confidence,
    double VelocityX = 0,
    double VelocityY = 0,
    int TrackId = 0,
    double TrackingConfidence = 0,
    bool IsPredicted = false)
{
    /// <summary>
    /// Length of the velocity in normalized units per frame step, e.g. (0.03, 0.04) gives 0.05.
    /// </summary>
    public double VelocityMagnitude => Math.Sqrt(VelocityX * VelocityX + VelocityY * VelocityY);

    public GpuMotionAnchor WithTracking(int trackId, double trackingConfidence, bool predicted)
        => this with { TrackId = trackId, TrackingConfidence = Math.Clamp(trackingConfidence, 0, 1), IsPredicted = predicted };

    /// <summary>
    /// A placeholder at the frame centre with radius 0.18 and confidence 0.
    /// </summary>
    public static GpuMotionAnchor Missing(GpuMotionAnchorKind kind) => new(kind, 0.5, 0.5, 0.18, 0);
}

/// <summary>
/// The anchors found in one frame of a stream, with the frame's motion and detail energy.
/// </summary>
public sealed class GpuMotionAnchorFrameField
{
    /// <summary>
    /// Empty has no anchors, so IsUsable is false.
    /// </summary>
    public static GpuMotionAnchorFrameField Empty { get; } = new(string.Empty, 0, Array.Empty<GpuMotionAnchor>(), 0, 0, 0, false, 0, 0);

    public GpuMotionAnchorFrameField(
        string streamKey,
        double timestampSeconds,
        IReadOnlyList<GpuMotionAnchor> anchors,
        double motionEnergy,
        double detailEnergy,
        double fieldConfidence,
        bool usedTemporalHistory,
        int tileColumns,
        int tileRows,
        double trackingQuality = 0,
        int predictedAnchorCount = 0,
        int roleAnchorCount = 0)
    {
        StreamKey = streamKey ?? string.Empty;
        TimestampSeconds = timestampSeconds;
        Anchors = anchors ?? Array.Empty<GpuMotionAnchor>();
        MotionEnergy = motionEnergy;
        DetailEnergy = detailEnergy;
        FieldConfidence = fieldConfidence;
        UsedTemporalHistory = usedTemporalHistory;
        TileColumns = tileColumns;
        TileRows = tileRows;
        TrackingQuality = trackingQuality;
        PredictedAnchorCount = predictedAnchorCount;
        RoleAnchorCount = roleAnchorCount;
    }

    public string StreamKey { get; }
    public double TimestampSeconds { get; }
    public IReadOnlyList<GpuMotionAnchor> Anchors { get; }
    public double MotionEnergy { get; }
    public double DetailEnergy { get; }
    public double FieldConfidence { get; }
    public bool UsedTemporalHistory { get; }
    public int TileColumns { get; }
    public int TileRows { get; }
    public double TrackingQuality { get; }
    public int PredictedAnchorCount { get; }
    public int RoleAnchorCount { get; }

    /// <summary>
    /// A field is usable only with at least one anchor plus some detection or tracking confidence.
    /// </summary>
    public bool IsUsable => Anchors.Count > 0 && (FieldConfidence > 0 || TrackingQuality > 0);

    public bool TryGet(GpuMotionAnchorKind kind, out GpuMotionAnchor anchor)
    {
        // When a kind occurs more than once, the anchor with the higher of its two confidences
        // wins, and ties keep list order. The result is null when the kind is absent.
        anchor = Anchors.Where(a => a.Kind == kind)
            .OrderByDescending(a => Math.Max(a.Confidence, a.TrackingConfidence))
            .FirstOrDefault()!;
        return anchor != null;
    }

    /// <summary>
    /// The first kind present in the given order; an empty anchor at the frame centre when none
    /// is.
    /// </summary>
    public GpuMotionAnchor Best(params GpuMotionAnchorKind[] kinds)
    {
        foreach (GpuMotionAnchorKind kind in kinds ?? Array.Empty<GpuMotionAnchorKind>())
        {
            if (TryGet(kind, out GpuMotionAnchor anchor))
                return anchor;
        }

        // The placeholder takes the first requested kind, or Subject when no kind was asked for.
        return GpuMotionAnchor.Missing(kinds is { Length: > 0 } ? kinds[0] : GpuMotionAnchorKind.Subject);
    }
}

/// <summary>
/// One tracked anchor kind of a stream: smooths its position, keeps its velocity and predicts it
/// for a short gap when a frame misses it.
/// </summary>
internal sealed class GpuMotionAnchorTrackingState
{
    private const double MaxPredictionSeconds = 0.5;
    private GpuMotionAnchor _last;
    private double _lastSeconds;
    /// <summary>
    /// The count starts at 1 for the observation passed to the constructor.
    /// </summary>
    private int _hits = 1;

    public GpuMotionAnchorTrackingState(int trackId, GpuMotionAnchor first, double timestampSeconds)
    {
        TrackId = trackId;
        Kind = first.Kind;
        _last = first;
        _lastSeconds = timestampSeconds;
    }

    public int TrackId { get; }
    public GpuMotionAnchorKind Kind { get; }

    public GpuMotionAnchor Update(GpuMotionAnchor observed, double timestampSeconds)
    {
        // The 1 ms floor keeps a repeated or earlier timestamp from dividing by zero or reversing
        // the velocity's sign.
        double dt = Math.Max(1e-3, timestampSeconds - _lastSeconds);
        // Confidence 0 moves the position 35% of the way to the observation, 0.5 moves it 60%, and
        // 1 moves it 85%.
        double blend = Math.Clamp(0.35 + observed.Confidence * 0.5, 0.35, 0.85);
        double x = _last.X + (observed.X - _last.X) * blend;
        double y = _last.Y + (observed.Y - _last.Y) * blend;
        // Velocity is in units per 1/30 s step: moving 0.02 over dt = 1/30 s gives 0.02 per step.
        double vx = (x - _last.X) / dt / 30.0;
        double vy = (y - _last.Y) / dt / 30.0;
        _hits++;
        // The history weight is full after 8 hits, e.g. confidence 0.5 on the 4th hit gives 0.3 +
        // 0.5 * 0.4 = 0.5.
        double tracking = Math.Clamp(observed.Confidence * 0.6 + Math.Min(1.0, _hits / 8.0) * 0.4, 0, 1);
        // Kind and Confidence come from the observation; position, radius and velocity come from
        // the smoothed values.
        _last = observed with
        {
            X = x,
            Y = y,
            Radius = _last.Radius + (observed.Radius - _last.Radius) * blend,
            VelocityX = vx,
            VelocityY = vy,
            TrackId = TrackId,
            TrackingConfidence = tracking,
            IsPredicted = false
        };
        _lastSeconds = timestampSeconds;
        return _last;
    }

    public bool TryPredict(double timestampSeconds, out GpuMotionAnchor ghost)
    {
        ghost = null!;
        double gap = timestampSeconds - _lastSeconds;
        // A timestamp at or before the last observation, or a gap over 0.5 s, gives no prediction.
        if (gap <= 0 || gap > MaxPredictionSeconds)
            return false;

        // A gap of 0.25 s gives 7.5 steps and a fade of 0.5, so confidence drops to a quarter of
        // the last value.
        double steps = gap * 30.0;
        double fade = 1.0 - gap / MaxPredictionSeconds;
        // Prediction leaves _last untouched, so repeated predictions always extrapolate from the
        // last real observation and keep its TrackId.
        ghost = _last with
        {
            X = Math.Clamp(_last.X + _last.VelocityX * steps, 0, 1),
            Y = Math.Clamp(_last.Y + _last.VelocityY * steps, 0, 1),
            Confidence = _last.Confidence * fade * 0.5,
            TrackingConfidence = _last.TrackingConfidence * fade,
            IsPredicted = true
        };
        return true;
    }
}
