/*
 * One line of story text with a role, order, optional target clip and voice audio; whitespace-only
 * text counts as empty.
 */
using RalmeDor.Core.Obdemex.Enums;

namespace RalmeDor.Core.Obdemex.Models.VideoStory;

public class VideoStoryLineData
{
    public string Text { get; set; } = string.Empty;
    public VideoStoryLineRole Role { get; set; }
    public int OrderIndex { get; set; }
    public int? TargetClipIndex { get; set; }
    public string? VoiceAudioPath { get; set; }
    public double DurationSeconds { get; set; }

    public bool IsEmpty() => string.IsNullOrWhiteSpace(Text);
}
