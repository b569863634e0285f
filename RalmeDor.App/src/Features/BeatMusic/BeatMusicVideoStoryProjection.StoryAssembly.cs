/*
 * Turns a Beat Card into the video story that the render consumes, and holds the numeric and
 * naming helpers used along the way. ApplyToCard fills in any missing analysis and variants and
 * applies the selected plan. It then checks that media exists, writes manifests and builds a
 * render package. BuildVideoStory turns that package into story settings, media lists and beat
 * effects. The remaining helpers map effect families and tiers to scales, slice long user-locked
 * effects across video cuts, derive per-segment ids, and stamp beat timing onto local effect
 * events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

using RalmeDor.App.Features.BeatMusic.BeatFxPro;
using RalmeDor.Core.Obdemex.Enums;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.BeatMusic;

/// <summary>
/// BeatFxPro: projects V2 Music Sync / Energy Reactive plans into Scene Director Live Effects.
/// </summary>
internal static partial class BeatMusicVideoStoryProjection
{
    /// <summary>
    /// Gives a particle scale for an effect family by interpolating across tier. Unlisted families
    /// use the default row. For example, "Sparks" at tier 0.5 gives 0.82 + (1.34 - 0.82) * 0.5 =
    /// 1.08.
    /// </summary>
    private static double ResolveHeroParticleScale(string family, double tier)
    {
        return family switch
        {
            "BodySlam" => InterpolateTier(0.64, 0.98, 1.56, tier),
            "Orbit" => InterpolateTier(0.40, 0.68, 1.00, tier),
            "Sparks" => InterpolateTier(0.82, 1.34, 1.96, tier),
            "Glow" => InterpolateTier(0.18, 0.34, 0.58, tier),
            "Flash" => InterpolateTier(0.16, 0.30, 0.50, tier),
            "Ripple" => InterpolateTier(0.48, 0.78, 1.18, tier),
            _ => InterpolateTier(0.26, 0.52, 0.88, tier)
        };
    }

    /// <summary>
    /// Same tier curve as the particle scale, with its own low, mid and high values per family. For
    /// example, "Glow" at tier 2 returns 1.62.
    /// </summary>
    private static double ResolveHeroAfterglowScale(string family, double tier)
    {
        return family switch
        {
            "BodySlam" => InterpolateTier(0.50, 0.84, 1.30, tier),
            "Orbit" => InterpolateTier(0.68, 1.02, 1.46, tier),
            "Sparks" => InterpolateTier(0.34, 0.62, 0.92, tier),
            "Glow" => InterpolateTier(0.72, 1.12, 1.62, tier),
            "Flash" => InterpolateTier(0.30, 0.54, 0.86, tier),
            "Ripple" => InterpolateTier(0.38, 0.68, 1.02, tier),
            _ => InterpolateTier(0.34, 0.64, 0.98, tier)
        };
    }

    /// <summary>
    /// Minimum visibility per family and tier. Its values stay below 0.61 for any tier, because
    /// InterpolateTier clamps tier to 0..2.
    /// </summary>
    private static double ResolveHeroVisibilityFloor(string family, double tier)
    {
        return family switch
        {
            "BodySlam" => InterpolateTier(0.38, 0.48, 0.60, tier),
            "Orbit" => InterpolateTier(0.22, 0.30, 0.40, tier),
            "Sparks" => InterpolateTier(0.20, 0.29, 0.40, tier),
            "Glow" => InterpolateTier(0.24, 0.32, 0.42, tier),
            "Flash" => InterpolateTier(0.18, 0.26, 0.36, tier),
            "Ripple" => InterpolateTier(0.22, 0.32, 0.44, tier),
            _ => InterpolateTier(0.20, 0.28, 0.38, tier)
        };
    }

    /// <summary>
    /// Encodes the family as a number so it can travel in numeric parameter maps. Any unlisted
    /// name, including a differently cased one, maps to 0.
    /// </summary>
    private static double ResolveHeroFamilyCode(string family)
    {
        return family switch
        {
            "BodySlam" => 1.0,
            "Orbit" => 2.0,
            "Sparks" => 3.0,
            "Glow" => 4.0,
            "Flash" => 5.0,
            "Ripple" => 6.0,
            _ => 0.0
        };
    }

    /// <summary>
    /// Piecewise-linear curve through three points: tier 0 gives low, 1 gives mid and 2 gives high.
    /// Tiers outside 0..2 are clamped. For example, low 0.64, mid 0.98, high 1.56 at tier 1.5 gives
    /// 0.98 + 0.58 * 0.5 = 1.27.
    /// </summary>
    private static double InterpolateTier(double low, double mid, double high, double tier)
    {
        // Clamping keeps the result inside the low..high span even for out-of-range tiers.
        tier = Math.Clamp(tier, 0d, 2d);
        if (tier <= 1d)
        {
            return low + ((mid - low) * tier);
        }

        return mid + ((high - mid) * (tier - 1d));
    }

    /// <summary>
    /// Entry point that prepares the card, writes the built story onto card.VideoStory and also
    /// returns it. It throws if the card or its Beat data is null.
    /// </summary>
    public static VideoStoryCardData ApplyToCard(ObdemexCardData card)
    {
        if (card == null) throw new ArgumentNullException(nameof(card));
        var data = card.BeatMusic ?? throw new InvalidOperationException("Beat Card data is missing.");
        data.EnsureDefaults();
        // Analysis runs only once per card. When the stored audio duration is 0.1 s or less, the
        // target short duration is used as the analysis length instead.
        if (!data.IsAnalyzed)
            BeatMusicComposerService.ApplyAnalysis(data, BeatMusicBeatAnalyzer.Analyze(data.MusicAudioPath, data.AudioDurationSeconds > 0.1 ? data.AudioDurationSeconds : data.TargetShortDurationSeconds));
        if (!data.VariantsCreated)
            BeatMusicComposerService.CreateVariants(data);
        // Reads the summary left by an earlier preparation. If it mentions the V2 deck, the
        // variant reroll and candidate-to-slot steps below are skipped so that the V2 plan is not
        // overwritten.
        bool v2DeckActive = (data.LastPreparedHandoffSummary ?? string.Empty).Contains("Beat Preview Deck V2", StringComparison.OrdinalIgnoreCase);
        // A requested FX overlay lock takes precedence over both the V2 check and the reroll path.
        if (BeatLabSelectedMixCarrierLock.IsFxOverlayLockRequested(data))
        {
            BeatLabSelectedMixCarrierLock.TryApply(data, data.SelectedVariant);
        }
        else if (!v2DeckActive)
        {
            BeatMusicVariantRerollPlanner.ApplyToData(data, data.SelectedVariant);
            RalmeDor.App.Features.BeatMusic.Brain.BeatMusicBeatBrainCoordinator.ApplyActiveCandidateToSlots(data);
        }

        // Validation runs after the plan is applied but before any file is written. Missing audio
        // or media therefore aborts before the manifest and package are produced.
        ValidateReady(data);
        RalmeDor.App.Features.BeatMusic.Brain.BeatMusicBrainManifestWriter.Write(card.Id, data);
        var package = RalmeDor.App.Features.BeatMusic.RenderSafety.BeatMusicRenderMaterializer.Materialize(card.Id, data);
        // The final proof is written from the same package that the story is built from, so both
        // reflect one materialization.
        BeatMusicVariantFinalProofWriter.Write(card.Id, data, package);
        var story = BuildVideoStory(data, package);
        card.VideoStory = story;
        var summary = package.BuildSummary();
        // The prefix marks a locked preparation. The whole summary is read back by the V2 check on
        // the next call.
        data.LastPreparedHandoffSummary = BeatLabSelectedMixCarrierLock.IsLocked(data) ? "BeatLabFxOverlayLock: " + summary : summary;
        return story;
    }

    /// <summary>
    /// Fails fast with user-facing messages. It needs an existing audio file and at least one clip
    /// or image path that exists on disk at call time.
    /// </summary>
    private static void ValidateReady(BeatMusicCardData data)
    {
        if (string.IsNullOrWhiteSpace(data.MusicAudioPath) || !File.Exists(data.MusicAudioPath)) throw new InvalidOperationException("Add your own music/audio before rendering.");
        if (!data.ClipPaths.Any(File.Exists) && !data.ImagePaths.Any(File.Exists)) throw new InvalidOperationException("Add at least one clip or image before rendering.");
    }

    private static VideoStoryCardData BuildVideoStory(BeatMusicCardData data, RalmeDor.App.Features.BeatMusic.RenderSafety.BeatMusicRenderPackage package)
    {
        // A floor of 1 s keeps the beat ratios and story end positive when the package reports
        // zero or a negative length.
        var dur = Math.Max(1d, package.TargetDurationSeconds);
        var story = new VideoStoryCardData
        {
            Audio = new VideoStoryAudioSettings
            {
                AmbientAudioPath = package.ResolveAudioPathForRender(),
                EnableAmbient = true,
                PreviewWithAudio = true,
                DuckingAmount = 0
            },
            BeatMarkersEnabled = true,
            BeatRequirementMode = VideoStoryBeatRequirementMode.AllowFallback,
            Beat1StartSeconds = 0,
            Beat2StartSeconds = ResolveBeat(data, dur, 0.42),
            Beat3StartSeconds = ResolveBeat(data, dur, 0.84),
            NarrationDurationSeconds = dur,
            StoryEndSeconds = dur,
            SceneDirectorBaseMotionMode = SceneDirectorBaseMotionMode.Off,
            PreHookEffectId = "VS|PassThrough",
            Beat1EffectId = "VS|PassThrough",
            Beat2EffectId = "VS|PassThrough",
            Beat3EffectId = "VS|PassThrough",
            Beat1EffectDurationSeconds = 0,
            Beat2EffectDurationSeconds = 0,
            Beat3EffectDurationSeconds = 0,
            SceneDirectorEnabled = true,
            SceneDirectorRenderOverrideEnabled = true,
            SceneDirectorProjectionSummary = package.BuildSummary() + " Beat Card prepared media and FX inputs; Scene Director committed layer owns beat visuals; RenderEngineV2 executes."
        };

        // Order matters: media lists are set first, then the structure timing map is applied, and
        // the Scene Director beat effects are added last.
        ApplyMedia(data, package, story);
        BeatMusicStructureTimingMapWriter.WriteAndApply(package, story);
        ApplySceneDirectorBeatEffects(data, story, dur, package);
        return story;
    }

    /// <summary>
    /// Splits package slots into video slots and image slots whose render files exist, each ordered
    /// by start and then by end. Images are used only when no video slot survives.
    /// </summary>
    private static void ApplyMedia(BeatMusicCardData data, RalmeDor.App.Features.BeatMusic.RenderSafety.BeatMusicRenderPackage package, VideoStoryCardData story)
    {
        var video = package.MediaSlots
            .Where(x => x.PreparedAsVideo && File.Exists(x.RenderPath))
            .OrderBy(x => x.TimelineStartSeconds)
            .ThenBy(x => x.TimelineEndSeconds)
            .ToList();
        var image = package.MediaSlots
            .Where(x => !x.PreparedAsVideo && x.RenderKind.Equals("Image", StringComparison.OrdinalIgnoreCase) && File.Exists(x.RenderPath))
            .OrderBy(x => x.TimelineStartSeconds)
            .ThenBy(x => x.TimelineEndSeconds)
            .ToList();

        // The clip list is replaced on every call, so clips from earlier preparations are dropped.
        story.Clips = new System.Collections.ObjectModel.ObservableCollection<VideoStoryClipData>();
        if (video.Count > 0)
        {
            // Overlay carrier mode needs the contract to be active and exactly one video. With two
            // or more videos it falls back to normal sequencing.
            bool overlayVideoCarrier = BeatLabTrueOverlayCarrierContract.IsActive(data)
                && video.Count == 1;
            story.PrimaryVideoSequenceEnabled = true;
            story.RawVideoSourceEnabled = overlayVideoCarrier;
            story.RawVideoUseOriginalAudio = false;
            story.SetOrderedPrimaryVideoPaths(video.Select(x => x.RenderPath));
            // In overlay mode no stills are listed. Otherwise each video contributes its structure
            // carrier path, in the same order as the videos.
            if (overlayVideoCarrier) story.SetOrderedStillImagePaths(Array.Empty<string>());
            else story.SetOrderedStillImagePaths(video.Select(x => x.ResolveStructureCarrierPath()));
            int i = 0;
            foreach (var slot in video)
            {
                story.Clips.Add(new VideoStoryClipData
                {
                    OrderIndex = i++,
                    VideoPath = slot.RenderPath,
                    TargetDurationSeconds = Math.Max(0.35, slot.DurationSeconds),
                    PlaybackSpeed = 1,
                    UseOriginalAudio = false,
                    LoopMode = VideoStoryLoopMode.None,
                    EffectId = null
                });
            }
            if (overlayVideoCarrier)
            {
                var overlaySlot = video[0];
                // Only user-owned effect events are counted for the overlay stamp.
                var overlayEventCount = package.EffectEvents.Count(x => x.IsUserOwned);
                BeatLabTrueOverlayCarrierContract.StampStory(
                    story,
                    data,
                    overlaySlot.RenderPath,
                    Math.Max(0.35, overlaySlot.DurationSeconds),
                    overlayEventCount);
            }
        }
        else
        {
            story.PrimaryVideoSequenceEnabled = false;
            story.RawVideoSourceEnabled = false;
            story.RawVideoUseOriginalAudio = false;
            story.SetOrderedPrimaryVideoPaths(Array.Empty<string>());
            // If there are no images either, the still list is left unset here, while video flags
            // and paths are cleared.
            if (image.Count > 0)
            {
                story.SetOrderedStillImagePaths(image.Select(x => x.RenderPath));
            }
        }
    }

    /// <summary>
    /// Some V2-native Live FX plans are deliberately whole-clip signature evidence.
    /// Scene Director remains the execution engine, but a timeline-owned FullClip
    /// ColorTrailPro burst is split along the already prepared, non-overlapping V2
    /// video-render clips so the effect presents as a short run of taste samples
    /// instead of one long intrusive wash over another clip.
    /// </summary>
    private static bool ShouldSliceAcrossBeatVideoSegments(
        BeatFxProEvent proEvent,
        IReadOnlyList<SceneDirectorVideoEvent> videoSegments,
        double duration)
    {
        // Slicing needs at least two segments to cut across.
        if (videoSegments == null || videoSegments.Count <= 1)
        {
            return false;
        }

        if (!proEvent.IsUserOwned || !proEvent.UserLocked)
        {
            return false;
        }

        // Do not globally rewrite every FullClip effect. Only the user-locked
        // ColorTrailPro FullClip burst is sliced across V2 clip cuts.
        if (!proEvent.EffectId.Contains("ColorTrailPro", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (!proEvent.Reason.Contains("UserDurationMode=FullClip", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The event must cover more than 1 s once clipped to 0..duration. For example, with
        // duration 10 and an event from 9.5 to 12, min(10, 12) - 9.5 = 0.5, so it is not sliced.
        return Math.Min(duration, proEvent.EndTimeSeconds) - Math.Max(0d, proEvent.StartTimeSeconds) > 1.0d;
    }

    /// <summary>
    /// Returns the segments that overlap the clipped event window by more than 0.08 s, ordered by
    /// start. For example, an event from 2 to 5 and a segment from 4.95 to 8 overlap by 0.05, so
    /// that segment is excluded.
    /// </summary>
    private static IEnumerable<SceneDirectorVideoEvent> ResolveOverlappingVideoSegments(
        IReadOnlyList<SceneDirectorVideoEvent> videoSegments,
        BeatFxProEvent proEvent,
        double duration)
    {
        double start = Math.Max(0d, proEvent.StartTimeSeconds);
        double end = Math.Min(duration, proEvent.EndTimeSeconds);
        return videoSegments
            .Where(x => Math.Min(end, x.EndTimeSeconds) > Math.Max(start, x.StartTimeSeconds) + 0.08)
            .OrderBy(x => x.StartTimeSeconds);
    }

    /// <summary>
    /// XORs the two GUIDs byte by byte, so each effect and segment pair always gives the same id.
    /// Because XOR is symmetric, swapping the arguments gives the same result.
    /// </summary>
    private static Guid DeriveSegmentEventId(Guid effectId, Guid segmentId)
    {
        byte[] eventBytes = effectId.ToByteArray();
        byte[] segmentBytes = segmentId.ToByteArray();
        for (int index = 0; index < eventBytes.Length && index < segmentBytes.Length; index++)
        {
            eventBytes[index] ^= segmentBytes[index];
        }
        return new Guid(eventBytes);
    }

    /// <summary>
    /// Stamps the median beat interval and the beat nearest to the event start
    /// as the beat phase of a local effect event.
    /// </summary>
    private static void StampBeatGrid(SceneDirectorLocalEffectEvent local, BeatMusicCardData data, double duration)
    {
        // Only beats inside 0..duration count, sorted so that adjacent pairs give forward
        // intervals.
        var beats = data.BeatMarkers.Select(x => x.TimeSeconds)
            .Where(x => x >= 0 && x <= duration)
            .OrderBy(x => x)
            .ToList();
        if (beats.Count < 2) return;

        // Gaps outside 0.16 to 1.5 s are dropped, so doubled or missed beats do not distort the
        // median.
        var intervals = beats.Zip(beats.Skip(1), (a, b) => b - a)
            .Where(x => x >= 0.16 && x <= 1.5)
            .OrderBy(x => x)
            .ToList();
        if (intervals.Count == 0) return;

        // For an even count this takes the upper middle value. For example, [0.4, 0.5, 0.6, 0.7]
        // gives index 2, which is 0.6.
        double interval = intervals[intervals.Count / 2];
        // The phase is the beat nearest the event start. On a tie the earlier beat wins, because
        // the list is already ascending and OrderBy is stable.
        double phase = beats.OrderBy(x => Math.Abs(x - local.StartTimeSeconds)).FirstOrDefault();
        // The same values go to both the render parameters and the projection metadata.
        local.NumericParams["BeatFxApproxBeatInterval"] = interval;
        local.NumericParams["BeatFxBeatPhase"] = phase;
        local.ProjectionNumericMetadata["BeatFxApproxBeatInterval"] = interval;
        local.ProjectionNumericMetadata["BeatFxBeatPhase"] = phase;
    }

    /// <summary>
    /// Bounds are inclusive, so a time on a shared edge matches both slots. The slot with the
    /// highest evidence score wins, and null is returned when none covers the time.
    /// </summary>
    private static BeatMusicMediaSlot? ResolveSlotAt(BeatMusicCardData data, double timeSeconds)
    {
        return data.MediaSlots
            .Where(x => timeSeconds >= x.StartSeconds && timeSeconds <= x.EndSeconds)
            .OrderByDescending(x => x.EvidenceScore)
            .FirstOrDefault();
    }

    private static double Clamp01(double value)
    {
        // Any non-finite input, including positive infinity, becomes the neutral 0.5 rather than a
        // bound.
        if (double.IsNaN(value) || double.IsInfinity(value)) return 0.5;
        return Math.Max(0d, Math.Min(1d, value));
    }

    /// <summary>
    /// Picks the marker nearest duration * fallbackRatio, ignoring the first and last 0.25 s. For
    /// example, duration 10 and ratio 0.42 give a target of 4.2, and beats 4.0 and 4.5 give 4.0.
    /// </summary>
    private static double ResolveBeat(BeatMusicCardData data, double duration, double fallbackRatio)
    {
        double target = duration * fallbackRatio;
        var candidate = data.BeatMarkers.Select(x => x.TimeSeconds)
            .Where(x => x > 0.25 && x < duration - 0.25)
            .OrderBy(x => Math.Abs(x - target))
            .FirstOrDefault();
        // FirstOrDefault yields 0 when no marker qualifies, and 0 then means "use the target".
        // Qualifying markers are always above 0.25, so a real beat is never confused with this
        // case.
        return candidate > 0 ? candidate : target;
    }
    private static string NormalizeEffectId(string? effectId)
    {
        // Null, empty or whitespace ids fall back to the punch effect.
        if (!string.IsNullOrWhiteSpace(effectId)) return effectId!;
        return "VS|SD.Beat.Punch";
    }

    /// <summary>
    /// Groups display names into six beat toy ids. Matching is exact and case-sensitive, so "flash"
    /// or any unknown name becomes BeatPunch.
    /// </summary>
    private static string NormalizeToyId(string name)
    {
        switch (name)
        {
            case "Impact Flash":
            case "Flash":
            case "Color Pulse":
            case "Neon Trace":
            case "Shadow Pop":
            case "Vignette Slam":
            case "Scene Pop":
            case "Hip Color Trail":
            case "Clean Pose Glow":
                return "BeatFlash";
            case "Shake":
            case "Camera Snap":
            case "Glitch Tear":
            case "Chromatic Split":
            case "Foot Step Spark":
            case "Body Bounce Slam":
                return "BeatShake";
            case "Echo Trail":
            case "Bass Blur":
            case "Bass Warp":
            case "Core Orbit Glow":
            case "Arm Swipe Trail":
            case "Color Trail Pro":
            case "Blur":
            case "Directional Smear":
                return "BeatBlur";
            case "Freeze Hit":
            case "Frame Chop":
            case "Hold":
                return "BeatHold";
            case "Beat Zoom":
            case "Pull":
            case "Pullback":
                return "BeatPull";
            default:
                return "BeatPunch";
        }
    }
}
