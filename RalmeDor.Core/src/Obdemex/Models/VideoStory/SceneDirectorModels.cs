/*
 * Holds one story media item, either a still image or a video clip, with its trim segment,
 * playback options and capability flags. Small helpers derive an effective duration, an existing
 * image to use as a visual anchor, and a display name from those fields. A separate settings class
 * carries story audio choices: ambient track, custom narration file, ducking amount and narration
 * preset.
 */
using System;
using System.IO;
using RalmeDor.Core.Obdemex.Enums;

namespace RalmeDor.Core.Obdemex.Models.VideoStory;

public sealed class StoryMediaUnit
{
    /// <summary>
    /// Each new instance gets a fresh identifier unless one is assigned afterwards.
    /// </summary>
    public Guid UnitId { get; set; } = Guid.NewGuid();
    public int OrderIndex { get; set; }
    public StoryMediaSourceType SourceType { get; set; } = StoryMediaSourceType.StillImage;
    public string SourcePath { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string RepresentativeFramePath { get; set; }
    public string ThumbnailPath { get; set; }
    public string OriginSummary { get; set; } = string.Empty;
    public string EffectId { get; set; }
    public double SourceDurationSeconds { get; set; }
    public double SegmentStartSeconds { get; set; }
    public double SegmentEndSeconds { get; set; }
    public double PlaybackSpeed { get; set; } = 1.0;
    public bool UseOriginalAudio { get; set; }
    public VideoStoryLoopMode LoopMode { get; set; } = VideoStoryLoopMode.Off;
    public bool CanLoop { get; set; }
    public bool CanApplyMotion { get; set; }
    public bool CanApplyOverlayEffects { get; set; }
    public bool CanTransition { get; set; }
    public bool IsRenderable { get; set; }
    public int? ClipIndex { get; set; }
    public int? StillIndex { get; set; }
    public StoryMediaCategory Category { get; set; }
    public bool IsEnabled { get; set; } = true;
    public bool IsHiddenFromManagement { get; set; }
    public bool IsUserHidden { get; set; }
    public bool UseAsPrimaryCandidate { get; set; }
    public bool AllowAutoUse { get; set; }

    /// <summary>
    /// Both flags derive from SourceType; a source type other than these two is neither a still nor
    /// a clip.
    /// </summary>
    public bool IsStillImage => SourceType == StoryMediaSourceType.StillImage;
    public bool IsVideoClip => SourceType == StoryMediaSourceType.VideoClip;
    /// <summary>
    /// The segment length wins when the end is after the start; otherwise a positive source
    /// duration is used, and otherwise 0. Example: a 2.0–5.5 segment gives 3.5 regardless of source
    /// duration, while start and end both at 4 fall back to the source duration. The setter writes
    /// SourceDurationSeconds, so on a unit with a valid segment it does not change what the getter
    /// returns.
    /// </summary>
    public double ResolvedDurationSeconds
    {
        get
        {
            if (SegmentEndSeconds > SegmentStartSeconds)
                return SegmentEndSeconds - SegmentStartSeconds;
            return SourceDurationSeconds > 0 ? SourceDurationSeconds : 0;
        }
        set => SourceDurationSeconds = value;
    }

    public bool HasExistingSourcePath()
    {
        return !string.IsNullOrWhiteSpace(SourcePath) && File.Exists(SourcePath);
    }

    /// <summary>
    /// Tries the representative frame, then the thumbnail, then the source itself but only for
    /// still images, and returns the absolute path of the first file that exists. A video clip with
    /// neither frame nor thumbnail yields null.
    /// </summary>
    public string? ResolveVisualAnchorPath()
    {
        if (!string.IsNullOrWhiteSpace(RepresentativeFramePath) && File.Exists(RepresentativeFramePath))
            return Path.GetFullPath(RepresentativeFramePath);
        if (!string.IsNullOrWhiteSpace(ThumbnailPath) && File.Exists(ThumbnailPath))
            return Path.GetFullPath(ThumbnailPath);
        if (IsStillImage && !string.IsNullOrWhiteSpace(SourcePath) && File.Exists(SourcePath))
            return Path.GetFullPath(SourcePath);
        return null;
    }

    /// <summary>
    /// Returns Label first, then the source file name, then a fixed fallback, which the catch also
    /// returns if reading the file name throws. The setter writes Label, so assigning a name
    /// overrides the file name.
    /// </summary>
    public string DisplayName
    {
        get
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(Label))
                    return Label;
                if (!string.IsNullOrWhiteSpace(SourcePath))
                    return Path.GetFileName(SourcePath);
                return "Story Media";
            }
            catch
            {
                return "Story Media";
            }
        }
        set => Label = value;
    }
}

public class VideoStoryAudioSettings
{
    public const double DefaultDuckingAmount = -6.0;

    public string? AmbientAudioPath { get; set; }
    public bool EnableAmbient { get; set; }
    public bool PreviewWithAudio { get; set; }
    public bool UseCustomNarrationAudio { get; set; }
    public string? CustomNarrationAudioPath { get; set; }
    public double DuckingAmount { get; set; } = DefaultDuckingAmount;
    public string NarrationPresetKey { get; set; } = string.Empty;
}
