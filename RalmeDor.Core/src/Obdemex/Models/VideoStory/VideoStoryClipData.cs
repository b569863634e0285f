/*
 * Holds one clip's settings as plain mutable properties, with defaults of normal speed, looping
 * and absolute effect timing, plus two checks a caller can run before using the clip.
 */
using System;
using System.IO;
using RalmeDor.Core.Obdemex.Enums;

namespace RalmeDor.Core.Obdemex.Models.VideoStory;

/// <summary>
/// One video clip of a story card, with its slot length, playback and optional effect window.
/// </summary>
public class VideoStoryClipData
{
    public string VideoPath { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? ThumbnailPath { get; set; }
    public int OrderIndex { get; set; }
    public double TargetDurationSeconds { get; set; }
    public double PlaybackSpeed { get; set; } = 1.0;
    public bool UseOriginalAudio { get; set; }
    public VideoStoryLoopMode LoopMode { get; set; } = VideoStoryLoopMode.Loop;

    public string? EffectId { get; set; }
    public VideoStoryEffectTimingMode EffectTimingMode { get; set; } = VideoStoryEffectTimingMode.Absolute;
    public double EffectStartSeconds { get; set; }
    public double EffectEndSeconds { get; set; }
    /// <summary>Effect parameters as a JSON object text.</summary>
    public string? EffectParameterMap { get; set; }

    /// <summary>
    /// Checks the disk at call time, so the answer can change if the file is moved or deleted
    /// later.
    /// </summary>
    public bool HasValidVideoPath()
    {
        return !string.IsNullOrWhiteSpace(VideoPath) && File.Exists(VideoPath);
    }

    /// <summary>
    /// Accepts only a finite number above zero; for example 0, -2, NaN and positive infinity all
    /// return false.
    /// </summary>
    public bool HasValidTargetDuration()
    {
        return TargetDurationSeconds > 0 && !double.IsNaN(TargetDurationSeconds) && !double.IsInfinity(TargetDurationSeconds);
    }
}
