/*
 * Describes one audio clip placed on the timeline: a source range, a start and end time, and gain,
 * fade, loop and mute settings. It defaults to -3 dB gain and short fades.
 */
namespace RalmeDor.Core.RenderEngineV2.Jobs;

public sealed class SceneDirectorAudioClip
{
    public string? Label { get; set; }
    public string SourcePath { get; set; } = string.Empty;
    public string Role { get; set; } = "Sound";
    public double StartTimeSeconds { get; set; }
    public double EndTimeSeconds { get; set; }
    public double SourceInSeconds { get; set; }
    public double SourceOutSeconds { get; set; }
    public double GainDb { get; set; } = -3.0;
    public double FadeInSeconds { get; set; } = 0.02;
    public double FadeOutSeconds { get; set; } = 0.05;
    public bool LoopEnabled { get; set; }
    public bool Mute { get; set; }
}
