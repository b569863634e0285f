/*
 * Describes a clip of a source video placed on the timeline, with the part of the source it uses
 * given by in and out points. NormalizeVideo repairs the timeline range, then the source window,
 * keeps the window inside a known source duration, and fills an empty label.
 */
using System;
using System.Text.Json.Serialization;

namespace RalmeDor.Core.Obdemex.Models.SceneDirector;

public sealed class SceneDirectorVideoEvent : SceneDirectorEventBase
{
    public SceneDirectorVideoEvent()
    {
        Kind = SceneDirectorEventKind.Video;
    }

    public string SourcePath { get; set; } = string.Empty;
    public bool IsPrimaryRawVideoSource { get; set; } = true;
    public string? ProxyVideoPath { get; set; }
    public double SourceInSeconds { get; set; }
    public double SourceOutSeconds { get; set; }
    public double SourceDurationSeconds { get; set; }
    public int TrackIndex { get; set; }

    /// <summary>
    /// Computed from the in and out points and never negative, so it is left out of JSON.
    /// </summary>
    [JsonIgnore]
    public double SourceWindowSeconds => Math.Max(0.0, SourceOutSeconds - SourceInSeconds);

    /// <summary>
    /// A bad in point becomes 0, and a bad out point becomes in plus the event duration. With a
    /// known duration the window is clamped: duration 10, in 3, out 15 gives in 3, out 10, a
    /// 7-second window.
    /// </summary>
    public void NormalizeVideo()
    {
        NormalizeTimeRange(0.05);

        if (double.IsNaN(SourceInSeconds) || double.IsInfinity(SourceInSeconds) || SourceInSeconds < 0.0)
        {
            SourceInSeconds = 0.0;
        }

        if (double.IsNaN(SourceOutSeconds) || double.IsInfinity(SourceOutSeconds) || SourceOutSeconds <= SourceInSeconds)
        {
            SourceOutSeconds = SourceInSeconds + DurationSeconds;
        }

        if (SourceDurationSeconds > 0.01)
        {
            SourceInSeconds = Math.Clamp(SourceInSeconds, 0.0, Math.Max(0.0, SourceDurationSeconds - 0.01));
            SourceOutSeconds = Math.Clamp(SourceOutSeconds, SourceInSeconds + 0.01, SourceDurationSeconds);
        }

        // This catches a window that is still empty, for example when DurationSeconds is 0; the
        // out point is then set at least 0.05 after the in point.
        if (SourceOutSeconds <= SourceInSeconds)
        {
            SourceOutSeconds = SourceInSeconds + Math.Max(0.05, DurationSeconds);
        }

        if (EndTimeSeconds <= StartTimeSeconds)
        {
            EndTimeSeconds = StartTimeSeconds + Math.Max(0.05, SourceWindowSeconds);
        }

        Label = string.IsNullOrWhiteSpace(Label) ? "Original video" : Label.Trim();
        // A null path, as deserialization can leave it, is replaced with an empty string.
        SourcePath = SourcePath ?? string.Empty;
    }
}
