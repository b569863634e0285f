/*
 * Describes an audio clip on the timeline: where it sits, which window of the source media it
 * plays, and its gain, fades, loop, mute and track. NormalizeAudio first repairs the timeline
 * range, then the source window, and then gain, fades and role.
 */
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using System;
using System.Text.Json.Serialization;

namespace RalmeDor.Core.Obdemex.Models.SceneDirector;

public sealed class SceneDirectorAudioEvent : SceneDirectorEventBase
{
    public string SourcePath { get; set; } = string.Empty;
    public string Role { get; set; } = "Sound";
    public double GainDb { get; set; } = -3.0;
    public double FadeInSeconds { get; set; } = 0.02;
    public double FadeOutSeconds { get; set; } = 0.05;
    
    public string? ProxyWavePath { get; set; }
    public double SourceInSeconds { get; set; }
    public double SourceOutSeconds { get; set; }
    public double SourceDurationSeconds { get; set; }
    public bool LoopEnabled { get; set; }
    public bool Mute { get; set; }
    public int TrackIndex { get; set; }

    /// <summary>
    /// Zero whenever SourceOutSeconds is at or before SourceInSeconds. Not serialized.
    /// </summary>
    [JsonIgnore]
    public double SourceWindowSeconds => Math.Max(0, SourceOutSeconds - SourceInSeconds);

    public SceneDirectorAudioEvent()
    {
        Kind = SceneDirectorEventKind.Audio;
    }

    public void NormalizeAudio()
    {
        // Runs first because DurationSeconds, taken from the repaired range, supplies the default
        // source window length.
        NormalizeTimeRange(minimumDurationSeconds: 0.05);

        if (double.IsNaN(SourceInSeconds) || double.IsInfinity(SourceInSeconds) || SourceInSeconds < 0)
        {
            SourceInSeconds = 0;
        }

        if (double.IsNaN(SourceOutSeconds) || double.IsInfinity(SourceOutSeconds) || SourceOutSeconds <= SourceInSeconds)
        {
            // For example, in 2 on a clip spanning timeline 10 to 13 gives out 5.
            SourceOutSeconds = SourceInSeconds + DurationSeconds;
        }

        // Only when a source duration above 0.01 is known, both points are kept inside the source
        // with at least 0.01 s between them.
        if (SourceDurationSeconds > 0.01)
        {
            SourceInSeconds = Math.Clamp(SourceInSeconds, 0, Math.Max(0, SourceDurationSeconds - 0.01));
            SourceOutSeconds = Math.Clamp(SourceOutSeconds, SourceInSeconds + 0.01, SourceDurationSeconds);
        }

        if (double.IsNaN(GainDb) || double.IsInfinity(GainDb))
        {
            GainDb = -3.0;
        }

        // A non-finite gain is first reset to -3, then the gain is held within -48 to +12 dB.
        GainDb = Math.Clamp(GainDb, -48.0, 12.0);
        FadeInSeconds = ClampFinite(FadeInSeconds, 0, 5.0);
        FadeOutSeconds = ClampFinite(FadeOutSeconds, 0, 5.0);
        Role = string.IsNullOrWhiteSpace(Role) ? "Sound" : Role.Trim();
    }

    /// <summary>
    /// A non-finite value becomes min, not the property's default.
    /// </summary>
    private static double ClampFinite(double value, double min, double max)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return min;
        }

        return Math.Clamp(value, min, max);
    }
}
