/*
 * Holds a time span in seconds with a confidence value. The duration never goes negative, a window
 * is valid only with positive length starting at zero or later, and an invalid window reports a
 * midpoint of 0.
 */
using System;
using System.Linq;

namespace RalmeDor.Core.Obdemex.HookEngine;

public sealed class TimingWindow
{
    /// <summary>
    /// 0.0–1.0.
    /// </summary>
    public double Confidence { get; set; } = 0.5;

    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    public double DurationSeconds => Math.Max(0, EndSeconds - StartSeconds);

    public bool IsValid => EndSeconds > StartSeconds && StartSeconds >= 0;

    public static TimingWindow Empty => new TimingWindow
    {
        StartSeconds = 0, EndSeconds = 0, Confidence = 0
    };

    /// <summary>
    /// Clamps both bounds to zero or more and the confidence to 0–1, but does not reorder the
    /// bounds, so FromBounds(5, 2) gives an invalid window.
    /// </summary>
    public static TimingWindow FromBounds(double startSeconds, double endSeconds, double confidence = 0.5)
    {
        return new TimingWindow
        {
            StartSeconds = Math.Max(0, startSeconds),
            EndSeconds = Math.Max(0, endSeconds),
            Confidence = Math.Max(0, Math.Min(1, confidence))
        };
    }

    public double MidpointSeconds()
    {
        if (!IsValid) return 0;
        return StartSeconds + (EndSeconds - StartSeconds) * 0.5;
    }
}
