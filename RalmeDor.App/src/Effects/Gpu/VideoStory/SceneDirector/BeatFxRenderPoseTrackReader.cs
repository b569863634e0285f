using System;
using System.Collections.Generic;
using System.Globalization;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

/// <summary>
/// One pose-track position at a render time, with three earlier positions as the trail tail.
/// PathPoints is the number of track samples; PathEnergy the distance travelled along the tail.
/// </summary>
internal readonly record struct BeatFxRenderPoseTrackPoint(
    double X,
    double Y,
    double VelocityX,
    double VelocityY,
    double Confidence,
    double MotionEnergy,
    double Impact,
    double Tail1X,
    double Tail1Y,
    double Tail2X,
    double Tail2Y,
    double Tail3X,
    double Tail3Y,
    int PathPoints,
    double PathEnergy);

/// <summary>
/// Reads the render pose track that Beat Lab stamps on a beat event (BeatFxPoseTrackT00, X00, Y00,
/// ...) and interpolates it at a render time.
/// </summary>
internal static class BeatFxRenderPoseTrackReader
{
    private const double TailLagSeconds = 0.08;

    /// <summary>
    /// False unless the track is enabled and holds at least two samples. A time before the first
    /// sample is read as local to the event (added to the event start); times outside the track are
    /// held at its ends.
    /// </summary>
    public static bool TryResolve(Dictionary<string, double>? values, double timeSeconds, out BeatFxRenderPoseTrackPoint point)
    {
        point = default;
        if (values == null || Read(values, "BeatFxRenderPoseTrackEnabled", 0) < 0.5) return false;
        int count = (int)Math.Round(Read(values, "BeatFxPoseTrackSampleCount", 0));
        if (count < 2 || !values.ContainsKey(Key("T", 0)) || !values.ContainsKey(Key("T", count - 1))) return false;

        double first = Read(values, Key("T", 0), 0);
        double t = double.IsFinite(timeSeconds) ? timeSeconds : first;
        if (t < first - 0.001) t += Read(values, "BeatFxPoseTrackEventStart", 0);
        var head = Sample(values, count, t);
        var tail1 = Sample(values, count, t - TailLagSeconds);
        var tail2 = Sample(values, count, t - TailLagSeconds * 2);
        var tail3 = Sample(values, count, t - TailLagSeconds * 3);
        double pathEnergy = Distance(head, tail1) + Distance(tail1, tail2) + Distance(tail2, tail3);
        point = new BeatFxRenderPoseTrackPoint(
            head.X, head.Y, head.Vx, head.Vy, head.C, head.Motion, head.Impact,
            tail1.X, tail1.Y, tail2.X, tail2.Y, tail3.X, tail3.Y,
            count, pathEnergy);
        return true;
    }

    private static double Distance((double X, double Y, double Vx, double Vy, double C, double Motion, double Impact) a, (double X, double Y, double Vx, double Vy, double C, double Motion, double Impact) b)
        => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    private static (double X, double Y, double Vx, double Vy, double C, double Motion, double Impact) Sample(Dictionary<string, double> values, int count, double t)
    {
        int hi = 1;
        while (hi < count - 1 && Read(values, Key("T", hi), 0) < t) hi++;
        int lo = hi - 1;
        double t0 = Read(values, Key("T", lo), 0);
        double t1 = Read(values, Key("T", hi), t0);
        double f = t1 - t0 > 1e-6 ? Math.Clamp((t - t0) / (t1 - t0), 0, 1) : 0;
        double Lerp(string name, double fallback) => Read(values, Key(name, lo), fallback) + (Read(values, Key(name, hi), fallback) - Read(values, Key(name, lo), fallback)) * f;
        return (Math.Clamp(Lerp("X", 0.5), 0, 1), Math.Clamp(Lerp("Y", 0.5), 0, 1), Math.Clamp(Lerp("Vx", 0), -1, 1), Math.Clamp(Lerp("Vy", 0), -1, 1),
            Math.Clamp(Lerp("C", 0), 0, 1), Math.Clamp(Lerp("Motion", 0), 0, 1), Math.Clamp(Lerp("Impact", 0), 0, 1));
    }

    private static string Key(string name, int index) => "BeatFxPoseTrack" + name + index.ToString("00", CultureInfo.InvariantCulture);

    private static double Read(Dictionary<string, double> values, string key, double fallback)
        => values.TryGetValue(key, out var value) && double.IsFinite(value) ? value : fallback;
}
