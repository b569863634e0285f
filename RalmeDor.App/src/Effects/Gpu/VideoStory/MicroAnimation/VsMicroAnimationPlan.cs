namespace RalmeDor.App.Effects.Gpu.VideoStory.MicroAnimation;

public enum VsMicroAnimationKind
{
    None,
    Blink,
    Smile,
    MouthOpen,
    ApertureOpen,
    StepLean
}

/// <summary>
/// One small local warp over a time window: where it sits (normalized centre and radius), when
/// it plays and how strongly.
/// </summary>
public sealed class VsMicroAnimationPlan
{
    public VsMicroAnimationKind Kind { get; init; }
    public double CenterX { get; init; } = 0.5;
    public double CenterY { get; init; } = 0.5;
    public double Radius { get; init; } = 0.08;
    public double StartSeconds { get; init; }
    public double EndSeconds { get; init; }
    public double VisibilityGain { get; init; } = 1.0;

    /// <summary>
    /// Strength at a time: zero outside the window, rising to the gain at its middle and falling
    /// back by its end (half a sine).
    /// </summary>
    public double ResolveAmount(double timeSeconds)
    {
        double length = EndSeconds - StartSeconds;
        if (length <= 0 || timeSeconds < StartSeconds || timeSeconds > EndSeconds)
            return 0;

        double u = (timeSeconds - StartSeconds) / length;
        return Math.Clamp(Math.Sin(Math.PI * u) * VisibilityGain, 0, 1);
    }
}

/// <summary>
/// Skips plans that could not show: no kind, no window, no gain or a region too small to see.
/// </summary>
public static class VsMicroAnimationVisibilityGate
{
    private const double MinimumRadius = 0.01;

    public static bool ShouldApply(VsMicroAnimationPlan? plan, out string reason)
    {
        if (plan == null || plan.Kind == VsMicroAnimationKind.None) { reason = "NoMicroAnimation"; return false; }
        if (plan.EndSeconds <= plan.StartSeconds) { reason = "EmptyWindow"; return false; }
        if (plan.VisibilityGain <= 0) { reason = "ZeroGain"; return false; }
        if (plan.Radius < MinimumRadius) { reason = "RegionTooSmall"; return false; }
        reason = "Visible";
        return true;
    }
}
