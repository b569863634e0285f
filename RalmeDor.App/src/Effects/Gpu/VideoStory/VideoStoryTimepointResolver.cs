namespace RalmeDor.App.Effects.Gpu.VideoStory;

/// <summary>
/// Turns a layer's timing params into frame counts at the output frame rate.
/// </summary>
public static class VideoStoryTimepointResolver
{
    /// <summary>
    /// The delay comes from "delayFrames" when set, else from "delaySec" at the given frame rate,
    /// else the caller's default. It is rounded and never below one frame, so a two-input kernel
    /// always reads an earlier frame. A non-positive frame rate counts as 30.
    /// </summary>
    public static int ResolveDelayFrames(IReadOnlyDictionary<string, double>? p, double fps, int defaultDelayFrames)
    {
        if (fps <= 0 || !double.IsFinite(fps)) fps = 30.0;

        double frames = defaultDelayFrames;
        if (p != null && p.TryGetValue("delayFrames", out var delayFrames) && double.IsFinite(delayFrames))
            frames = delayFrames;
        else if (p != null && p.TryGetValue("delaySec", out var delaySec) && double.IsFinite(delaySec))
            frames = delaySec * fps;

        return Math.Max(1, (int)Math.Round(frames));
    }
}
