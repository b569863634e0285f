using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using RalmeDor.Core.Obdemex.Enums;
using RalmeDor.Core.Obdemex.Models.Lyric;

namespace RalmeDor.Core.Obdemex.Models.VideoStory;

/// <summary>
/// Story-card data: clips, narration lines, ordered stills and primary videos, the three story
/// beats with their effects and transitions, audio, captions and director settings.
/// </summary>
public partial class VideoStoryCardData
{
    /// <summary>Estimated speaking rate used when a line has no measured voice duration.</summary>
    public const double EstimatedWordsPerSecond = 2.5;

    public ObservableCollection<VideoStoryClipData> Clips { get; set; } = new();
    public ObservableCollection<VideoStoryLineData> StoryLines { get; set; } = new();
    public ObservableCollection<string> OrderedStillImagePaths { get; set; } = new();
    public ObservableCollection<string> OrderedPrimaryVideoPaths { get; set; } = new();
    public ObservableCollection<string> AdditionalImagePaths { get; set; } = new();
    public List<LyricLine> LyricLines { get; set; } = new();

    // Three-image layout (start, middle, end): older cards store their own; otherwise the first,
    // second and third ordered stills (hook, build and payoff).
    private string? _imageStartPath;
    private string? _imageMidPath;
    private string? _imageEndPath;
    public string? ImageStartPath { get => _imageStartPath ?? GetOrderedStillOrNull(0); set => _imageStartPath = value; }
    public string? ImageMidPath { get => _imageMidPath ?? GetOrderedStillOrNull(1); set => _imageMidPath = value; }
    public string? ImageEndPath { get => _imageEndPath ?? GetOrderedStillOrNull(2); set => _imageEndPath = value; }

    private string? GetOrderedStillOrNull(int index) => GetOrderedStillImagePaths(includeFallback: false).ElementAtOrDefault(index);

    public string? BackgroundVideoPath { get; set; }
    public string? FirstFramePreviewPath { get; set; }
    public string? ThumbnailPath { get; set; }

    public VideoStoryAudioSettings Audio { get; set; } = new();
    public VideoStoryCaptionSettings? Captions { get; set; }
    public VideoStoryMicroLifeSettings? MicroLife { get; set; }
    public VideoStoryDirectorMotionSettings? DirectorMotion { get; set; }
    public VideoStoryDirectorSectionSettings? DirectorTease { get; set; }
    public VideoStoryDirectorSectionSettings? DirectorReveal { get; set; }
    public VideoStoryDirectorSectionSettings? DirectorPayoff { get; set; }
    public VideoStoryLaneRevealState LaneReveal { get; set; } = new();
    public VideoStoryPlaybackState? Playback { get; set; }
    public VideoStoryTransportCapsule? TransportCapsule { get; set; }
    public VideoStoryTemplateStamp? LastTemplateApplied { get; set; }
    public bool DirectorRandomnessEnabled { get; set; }
    public int DirectorSeed { get; set; }
    public bool DirectorSeedLocked { get; set; }
    public int TransitionSeed { get; set; }

    public double NarrationDurationSeconds { get; set; }
    public double StoryEndSeconds { get; set; }
    public double UiVideoTimelineSeconds { get; set; }

    public VideoStoryBeatRequirementMode BeatRequirementMode { get; set; } = VideoStoryBeatRequirementMode.AllThree;
    public bool BeatMarkersEnabled { get; set; }
    public bool ActionWarmTransition { get; set; }
    public bool MetamorphosisEnabled { get; set; }

    public string? GlobalEffectId { get; set; }
    public string? PreHookEffectId { get; set; }
    public double PreHookDurationSec { get; set; }
    public double PreHookIntensity { get; set; } = 1.0;

    public double Beat1StartSeconds { get; set; }
    public double? Beat2StartSeconds { get; set; }
    public double? Beat3StartSeconds { get; set; }

    public string? Beat1EffectId { get; set; }
    public string? Beat2EffectId { get; set; }
    public string? Beat3EffectId { get; set; }
    public double Beat1EffectDurationSeconds { get; set; }
    public double Beat2EffectDurationSeconds { get; set; }
    public double Beat3EffectDurationSeconds { get; set; }
    public double Beat1FadeOutSeconds { get; set; }
    public double Beat2FadeOutSeconds { get; set; }
    public double Beat3FadeOutSeconds { get; set; }

    public string? Beat1TransitionEffectId { get; set; }
    public string? Beat2TransitionEffectId { get; set; }
    public double Beat1TransitionDurationSec { get; set; }
    public double Beat2TransitionDurationSec { get; set; }
    public double Beat1TransitionFadeOutSec { get; set; }
    public double Beat2TransitionFadeOutSec { get; set; }
    public double Beat1TransitionIntensity { get; set; } = 1.0;
    public double Beat2TransitionIntensity { get; set; } = 1.0;

    public bool RawVideoSourceEnabled { get; set; }
    public bool RawVideoUseOriginalAudio { get; set; }
    public bool PrimaryVideoSequenceEnabled { get; set; }

    // Beat Lab carrier mode: a finished video carrier is played as is and effects are overlaid.
    public bool BeatLabFxOverlayOnly { get; set; }
    public bool BeatLabCarrierLocked { get; set; }
    public bool BeatLabNoCarrierRecut { get; set; }
    public bool BeatLabNoCarrierRetiming { get; set; }
    public bool BeatLabNoEffectSegmentDecode { get; set; }
    public string? BeatLabSelectedCarrierPath { get; set; }
    public double BeatLabCarrierDurationSeconds { get; set; }
    public double BeatLabUserRequestedDurationSeconds { get; set; }

    public SceneDirectorBaseMotionMode SceneDirectorBaseMotionMode { get; set; } = SceneDirectorBaseMotionMode.Off;
    public bool SceneDirectorVideoSourceBaseMotionFinalRenderEnabled { get; set; }
    public string? SceneDirectorBasePreviewPath { get; set; }
    public bool SceneDirectorBasePreviewFresh { get; set; }
    public string? SceneDirectorBasePreviewFingerprint { get; set; }
    public string? SceneDirectorBasePreviewInputFingerprint { get; set; }
    public string? SceneDirectorBasePreviewTimingMapPath { get; set; }
    public string? SceneDirectorBasePreviewTimingSummary { get; set; }
    public bool SceneDirectorBasePreviewUseHookMotionOnly { get; set; }
    public Dictionary<string, SceneDirectorBaseMotionPreviewCacheEntry>? SceneDirectorBaseMotionPreviewCache { get; set; }

    public VideoStoryCaptionSettings EnsureCaptions()
    {
        Captions ??= VideoStoryCaptionSettings.CreateDefaults();
        return Captions;
    }

    /// <summary>Lines that are not null and hold text.</summary>
    public IEnumerable<VideoStoryLineData> EnumerateValidLines()
    {
        return (StoryLines ?? Enumerable.Empty<VideoStoryLineData>())
            .Where(line => line != null && !line.IsEmpty());
    }

    /// <summary>The narration lines in story order.</summary>
    public IReadOnlyList<VideoStoryLineData> GetNarrationLines()
    {
        return EnumerateValidLines().OrderBy(line => line.OrderIndex).ToList();
    }

    /// <summary>
    /// Sum of the measured line durations; a line without one is estimated from its word count.
    /// </summary>
    public double GetEstimatedVoiceDurationSeconds()
    {
        double total = 0;
        foreach (var line in GetNarrationLines())
        {
            if (line.DurationSeconds > 0)
            {
                total += line.DurationSeconds;
                continue;
            }

            int words = line.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
            total += words / EstimatedWordsPerSecond;
        }

        return total;
    }

    /// <summary>Clips that are not skipped for a missing video or a bad target duration.</summary>
    public IEnumerable<VideoStoryClipData> EnumerateValidClips()
    {
        return (Clips ?? Enumerable.Empty<VideoStoryClipData>())
            .Where(clip => !VideoStoryGuards.ShouldSkipClip(clip, out _));
    }

    public bool HasAnyRenderableClip() => EnumerateValidClips().Any();

    /// <summary>
    /// The story end when set; otherwise the longest of the narration and the clip durations.
    /// </summary>
    public double GetTotalTimelineDurationSeconds()
    {
        if (StoryEndSeconds > 0)
        {
            return StoryEndSeconds;
        }

        double clips = EnumerateValidClips().Sum(clip => clip.TargetDurationSeconds);
        return Math.Max(Math.Max(0, NarrationDurationSeconds), clips);
    }

    /// <summary>
    /// Beat 3 is needed unless the requirement mode asks only for beats 1 and 2; a music timeline
    /// that already placed beat 3 keeps it when the override is allowed.
    /// </summary>
    public bool RequiresThirdStoryBeat(bool allowMusicTimelineOverride = false)
    {
        if (BeatRequirementMode != VideoStoryBeatRequirementMode.Beat1And2)
        {
            return true;
        }

        return allowMusicTimelineOverride && Beat3StartSeconds.HasValue;
    }

    public bool IsBeatLabTrueOverlayCarrierMode()
    {
        return BeatLabFxOverlayOnly
            && BeatLabCarrierLocked
            && !string.IsNullOrWhiteSpace(BeatLabSelectedCarrierPath);
    }

    // ─── Ordered stills ───────────────────────────────────────────────────

    /// <summary>
    /// The ordered still images; cards without an ordered list fall back to the legacy start,
    /// middle and end images and the additional images. Blank entries are skipped, and with
    /// requireExistingFile only files that exist are kept.
    /// </summary>
    public IReadOnlyList<string> GetOrderedStillImagePaths(
        bool requireExistingFile = false,
        bool includeDisabled = false,
        bool includeOverflow = false,
        bool treatBlackAsRenderable = false,
        bool followGlobalStoryOrder = true,
        bool includeFallback = true,
        bool includeMotionPlayableAssets = false,
        bool includeHookImage = true,
        bool enforceSceneDirectorImageOrder = true,
        bool includeDeferredExternalDrafts = false)
    {
        IEnumerable<string?> source = OrderedStillImagePaths ?? Enumerable.Empty<string>();
        if (!source.Any(p => !string.IsNullOrWhiteSpace(p)) && includeFallback)
        {
            source = new[] { _imageStartPath, _imageMidPath, _imageEndPath }
                .Concat(AdditionalImagePaths ?? Enumerable.Empty<string>());
        }

        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in source)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            string path = raw.Trim();
            if (requireExistingFile && !File.Exists(path))
            {
                continue;
            }

            if (seen.Add(path))
            {
                result.Add(path);
            }
        }

        return result;
    }

    public int GetOrderedStillImageCount(
        bool requireExistingFile = false,
        bool includeOverflow = false,
        bool includeHookImage = true,
        bool followGlobalStoryOrder = true,
        bool enforceSceneDirectorImageOrder = true,
        bool includeDeferredExternalDrafts = false)
    {
        return GetOrderedStillImagePaths(requireExistingFile, includeOverflow: includeOverflow, includeHookImage: includeHookImage).Count;
    }

    /// <summary>Replaces the ordered still list; blank entries are dropped.</summary>
    public void SetOrderedStillImagePaths(IEnumerable<string> paths)
    {
        var list = (paths ?? Enumerable.Empty<string>())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim())
            .ToList();
        // A new collection, so a render clone that shares the old one never changes the card.
        OrderedStillImagePaths = new ObservableCollection<string>(list);
    }

    /// <summary>
    /// Metamorphosis morphs through the ordered stills, so it needs the mode on and at least two.
    /// </summary>
    public bool HasOrderedMetamorphosisSourceSequence(bool includeCanonicalCards = false)
    {
        return MetamorphosisEnabled && GetOrderedStillImageCount() >= 2;
    }

    // ─── Ordered primary videos ───────────────────────────────────────────

    public IReadOnlyList<string> GetOrderedPrimaryVideoPaths(bool skipEmpty = true)
    {
        return (OrderedPrimaryVideoPaths ?? Enumerable.Empty<string>())
            .Where(p => !skipEmpty || !string.IsNullOrWhiteSpace(p))
            .Select(p => p ?? string.Empty)
            .ToList();
    }

    public int GetOrderedPrimaryVideoCount() => GetOrderedPrimaryVideoPaths(true).Count;

    /// <summary>
    /// With includeReserveSlot, an empty slot that the editor keeps for the next video counts too.
    /// </summary>
    public bool HasOrderedPrimaryVideoSequence(bool includeReserveSlot = true)
    {
        return GetOrderedPrimaryVideoPaths(skipEmpty: !includeReserveSlot).Count > 0;
    }

    public void SetOrderedPrimaryVideoPaths(IEnumerable<string> paths)
    {
        var list = (paths ?? Enumerable.Empty<string>())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim())
            .ToList();
        // A new collection, so a render clone that shares the old one never changes the card.
        OrderedPrimaryVideoPaths = new ObservableCollection<string>(list);
    }

    // ─── Raw video source ─────────────────────────────────────────────────

    /// <summary>
    /// The first primary video, else the background video. With allowGeneratedArtifactFallback,
    /// the Scene Director base-motion preview stands in when neither is set.
    /// </summary>
    public string? GetRawVideoSourcePath(bool requireFile = false, bool allowGeneratedArtifactFallback = false)
    {
        var candidates = GetOrderedPrimaryVideoPaths(true).Cast<string?>().Append(BackgroundVideoPath);
        if (allowGeneratedArtifactFallback)
        {
            candidates = candidates.Append(SceneDirectorBasePreviewPath);
        }

        foreach (var path in candidates)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            if (requireFile && !File.Exists(path))
            {
                continue;
            }

            return path;
        }

        return null;
    }

    /// <summary>
    /// True when raw video mode or the primary video sequence is on and a source path exists.
    /// includeSceneBacked does not change the answer; it chooses the units that
    /// GetRawVideoSourceMediaUnits returns.
    /// </summary>
    public bool HasRawVideoSource(bool requireFile = false, bool includeSceneBacked = false)
    {
        bool enabled = RawVideoSourceEnabled || PrimaryVideoSequenceEnabled;
        return enabled && GetRawVideoSourcePath(requireFile) != null;
    }

    /// <summary>
    /// With includeSceneBacked, one unit per Scene Director raw video event, playing that event's
    /// source window; otherwise, or when there is no such event, one video unit per primary video
    /// (or the background video when there is none).
    /// </summary>
    public IReadOnlyList<StoryMediaUnit> GetRawVideoSourceMediaUnits(
        bool requireFile = false,
        bool includeSceneBacked = false,
        bool includeDisabled = false,
        bool prepareForRender = false)
    {
        var units = includeSceneBacked ? GetSceneBackedRawVideoMediaUnits(requireFile, includeDisabled) : new List<StoryMediaUnit>();
        if (units.Count > 0)
        {
            return units;
        }

        var paths = GetOrderedPrimaryVideoPaths(true).ToList();
        if (paths.Count == 0 && !string.IsNullOrWhiteSpace(BackgroundVideoPath))
        {
            paths.Add(BackgroundVideoPath);
        }

        foreach (var path in paths)
        {
            if (requireFile && !File.Exists(path))
            {
                continue;
            }

            units.Add(CreateVideoUnit(path, units.Count));
        }

        return units;
    }

    /// <summary>All ordered stills followed by the raw videos, as story media units.</summary>
    public IReadOnlyList<StoryMediaUnit> GetOrderedStoryMediaUnits(bool requireExistingFile = false)
    {
        var units = new List<StoryMediaUnit>();
        var stills = GetOrderedStillImagePaths(requireExistingFile);
        for (int i = 0; i < stills.Count; i++)
        {
            units.Add(CreateStillUnit(stills[i], units.Count, i));
        }

        foreach (var video in GetRawVideoSourceMediaUnits(requireExistingFile))
        {
            video.OrderIndex = units.Count;
            units.Add(video);
        }

        return units;
    }

    /// <summary>
    /// The raw videos when raw video mode is on, otherwise the ordered stills.
    /// </summary>
    public IReadOnlyList<StoryMediaUnit> GetPreferredAdaptiveStoryMediaUnits(
        bool requireExistingFile = false,
        bool includeSceneBacked = false,
        bool includeDisabled = false,
        bool treatBlackAsRenderable = false,
        bool includeJsonFallback = true,
        bool requireSourcePath = false,
        bool includeMotionPlayableAssets = false,
        bool allowGeneratedArtifactFallback = false)
    {
        if (HasRawVideoSource(requireExistingFile, includeSceneBacked))
        {
            var videos = GetRawVideoSourceMediaUnits(requireExistingFile, includeSceneBacked, includeDisabled);
            if (videos.Count > 0)
            {
                return videos;
            }
        }

        var units = new List<StoryMediaUnit>();
        var stills = GetOrderedStillImagePaths(requireExistingFile, includeDisabled);
        for (int i = 0; i < stills.Count; i++)
        {
            units.Add(CreateStillUnit(stills[i], units.Count, i));
        }

        if (units.Count == 0 && allowGeneratedArtifactFallback)
        {
            string? generated = GetRawVideoSourcePath(requireExistingFile, allowGeneratedArtifactFallback: true);
            if (generated != null)
            {
                units.Add(CreateVideoUnit(generated, 0));
            }
        }

        return units;
    }

    /// <summary>
    /// The visual anchor (frame, thumbnail or still) of the first preferred unit that has one;
    /// cinematicOnly skips the first-frame preview fallback.
    /// </summary>
    public string? ResolvePreferredAdaptiveAnchorPath(bool requireFile = false, bool cinematicOnly = false)
    {
        foreach (var unit in GetPreferredAdaptiveStoryMediaUnits(requireFile))
        {
            string? anchor = unit.ResolveVisualAnchorPath();
            if (anchor != null)
            {
                return anchor;
            }
        }

        if (!cinematicOnly && !string.IsNullOrWhiteSpace(FirstFramePreviewPath)
            && (!requireFile || File.Exists(FirstFramePreviewPath)))
        {
            return FirstFramePreviewPath;
        }

        return null;
    }

    private static StoryMediaUnit CreateStillUnit(string path, int orderIndex, int stillIndex)
    {
        return new StoryMediaUnit
        {
            OrderIndex = orderIndex,
            SourceType = StoryMediaSourceType.StillImage,
            SourcePath = path,
            StillIndex = stillIndex,
            CanApplyMotion = true,
            CanApplyOverlayEffects = true,
            CanTransition = true,
            IsRenderable = true,
            IsEnabled = true
        };
    }

    private StoryMediaUnit CreateVideoUnit(string path, int orderIndex)
    {
        return new StoryMediaUnit
        {
            OrderIndex = orderIndex,
            SourceType = StoryMediaSourceType.VideoClip,
            Category = StoryMediaCategory.LoopingVideo1,
            SourcePath = path,
            UseOriginalAudio = RawVideoUseOriginalAudio,
            CanLoop = true,
            CanApplyOverlayEffects = true,
            CanTransition = true,
            IsRenderable = true,
            IsEnabled = true,
            UseAsPrimaryCandidate = true,
            AllowAutoUse = true
        };
    }
}
