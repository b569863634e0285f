using System.Globalization;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

/// <summary>
/// How an ambient layer's support maps follow a video: which refresh window the frame's media
/// time falls in, so the maps are rebuilt once per window and hold still between refreshes
/// instead of shimmering every frame. Still images have no windows.
/// </summary>
public sealed class AmbientVideoContinuityPlan
{
    public string EffectId { get; init; } = string.Empty;
    public bool IsVideoFrame { get; init; }
    public double MediaTimeSeconds { get; init; }
    public double RefreshIntervalSeconds { get; init; }
    public int RefreshWindow { get; init; }
    public string ContinuityKey { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
}

public static class AmbientVideoContinuityPlanner
{
    private const double DefaultRefreshSeconds = 0.5;

    public static bool IsAmbientEffect(string? effectId)
        => !string.IsNullOrWhiteSpace(effectId) &&
           effectId.Contains("SD.Ambient.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A frame counts as video when its layer says the source is a video (videoSourceMode or the
    /// stamped media time) and the probe source is not the still-image path. Preview and fast
    /// backends refresh half as often. The refresh interval comes from
    /// sdAmbientVideoRefreshSeconds (0.5 s by default) and stays within 0.1..4 s.
    /// </summary>
    public static AmbientVideoContinuityPlan Resolve(string? effectId, IReadOnlyDictionary<string, double>? values, string? probeSource, double mediaTimeSeconds)
    {
        var id = effectId ?? string.Empty;
        var source = probeSource ?? string.Empty;
        bool stillSource = source.Contains("StaticSourceImage", StringComparison.OrdinalIgnoreCase);
        bool videoSource = Read(values, "videoSourceMode", 0) > 0.5 || Read(values, "sdAmbientVideoSource", 0) > 0.5;
        if (!IsAmbientEffect(id) || stillSource || !videoSource)
        {
            return new AmbientVideoContinuityPlan
            {
                EffectId = id,
                IsVideoFrame = false,
                Reason = !IsAmbientEffect(id) ? "NotAmbient" : stillSource ? "StillImageSource" : "NoVideoSource"
            };
        }

        double interval = Read(values, "sdAmbientVideoRefreshSeconds", DefaultRefreshSeconds);
        if (!double.IsFinite(interval)) interval = DefaultRefreshSeconds;
        interval = Math.Clamp(interval, 0.1, 4.0);
        if (source.Contains("Preview", StringComparison.OrdinalIgnoreCase) || source.Contains("Fast", StringComparison.OrdinalIgnoreCase))
            interval = Math.Min(4.0, interval * 2.0);

        double time = double.IsFinite(mediaTimeSeconds) ? Math.Max(0, mediaTimeSeconds) : 0;
        int window = (int)Math.Floor(time / interval);
        return new AmbientVideoContinuityPlan
        {
            EffectId = id,
            IsVideoFrame = true,
            MediaTimeSeconds = time,
            RefreshIntervalSeconds = interval,
            RefreshWindow = window,
            ContinuityKey = "vw" + window.ToString(CultureInfo.InvariantCulture) + "@" + interval.ToString("0.###", CultureInfo.InvariantCulture),
            Reason = "VideoRefreshWindow"
        };
    }

    public static void Stamp(Dictionary<string, double>? values, AmbientVideoContinuityPlan? plan)
    {
        if (values == null || plan == null)
            return;

        values["sdAmbientVideoContinuityVideoFrame"] = plan.IsVideoFrame ? 1d : 0d;
        values["sdAmbientVideoContinuityWindow"] = plan.RefreshWindow;
        values["sdAmbientVideoContinuityRefreshSeconds"] = plan.RefreshIntervalSeconds;
    }

    private static double Read(IReadOnlyDictionary<string, double>? values, string key, double fallback)
        => values != null && values.TryGetValue(key, out var value) ? value : fallback;
}
