/*
 * Keeps a time-sampled track of named target points and blends a point for any requested time. It
 * also provides a static contract that marks a story, its video events and its local effect events
 * as effect overlays on one locked carrier video. Resolve maps the target id to its canonical
 * name, clamps the time to the track, finds the two samples around that time and interpolates
 * between them. StampStory points the story at the single carrier path. StampVideoSegment and
 * StampLocalFxOverlay write matching flags into event dictionaries only when IsActive holds, while
 * StampStory does not check IsActive.
 */
using System;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.BeatMusic;

/// <summary>
/// Unset coordinates default to 0.5 and 0.56, and Source defaults to "Fallback", which does not
/// count as model-backed.
/// </summary>
internal sealed class BeatLabTargetPoint
{
    public string TargetId { get; init; } = string.Empty;
    public double X { get; init; } = 0.5;
    public double Y { get; init; } = 0.56;
    public double Confidence { get; init; }
    /// <summary>
    /// Resolve picks between differing Source values by confidence, and any value starting with
    /// "Pose" (in any case) counts toward ModelBacked.
    /// </summary>
    public string Source { get; init; } = "Fallback";
    public double VelocityX { get; init; }
    public double VelocityY { get; init; }
    public double AccelerationX { get; init; }
    public double AccelerationY { get; init; }
    public double MotionEnergy { get; init; }
    public double Impact { get; init; }
    public bool IsPredicted { get; init; }
    public string EventTag { get; init; } = string.Empty;
}

internal sealed class BeatLabTargetTrackSample
{
    public double TimeSeconds { get; init; }
    /// <summary>
    /// Keys compare case-insensitively, but NormalizeTargetId matches case-sensitively, so "hips"
    /// is looked up as "hips" and is not mapped to "Core".
    /// </summary>
    public System.Collections.Generic.Dictionary<string, BeatLabTargetPoint> Points { get; } = new(StringComparer.OrdinalIgnoreCase);
}

internal sealed class BeatLabTargetTrack
{
    public string PreviewPath { get; init; } = string.Empty;
    public double DurationSeconds { get; init; }
    /// <summary>
    /// Resolve's search takes the first sample whose time is at or after the requested time, so it
    /// expects samples in ascending TimeSeconds order.
    /// </summary>
    public System.Collections.Generic.List<BeatLabTargetTrackSample> Samples { get; } = new();

    /// <summary>
    /// ModelBacked is true if any point in any sample has a pose source, and ModelBackedPointCount
    /// counts such points across all samples.
    /// </summary>
    public bool ModelBacked => Samples.Any(x => x.Points.Values.Any(p => IsPoseSource(p.Source)));
    public int ModelBackedPointCount => Samples.Sum(x => x.Points.Values.Count(p => IsPoseSource(p.Source)));

    /// <summary>
    /// Returns null for an empty track or a blank id. A one-sample track returns the stored point
    /// itself, whatever the time.
    /// </summary>
    public BeatLabTargetPoint? Resolve(string targetId, double timeSeconds)
    {
        if (Samples.Count == 0 || string.IsNullOrWhiteSpace(targetId))
        {
            return null;
        }

        var normalized = NormalizeTargetId(targetId);
        if (Samples.Count == 1)
        {
            return Samples[0].Points.TryGetValue(normalized, out var single) ? single : null;
        }

        // A negative DurationSeconds collapses the range to zero, so every request resolves at
        // time 0.
        var time = Math.Clamp(timeSeconds, 0.0, Math.Max(0.0, DurationSeconds));
        // With samples at 0, 1 and 2 and time 1.5, right is 2 and left is 1. When no sample
        // reaches the time, the last two samples are used and t clamps to 1.
        var right = Samples.FindIndex(x => x.TimeSeconds >= time);
        if (right < 0)
        {
            right = Samples.Count - 1;
        }

        // When right is 0, left is also 0, so both endpoints are the same point and the blend
        // reproduces it.
        var left = Math.Max(0, right - 1);
        // If the earlier sample lacks the target, the later sample's point is returned unblended,
        // or null if it lacks the target too.
        if (!Samples[left].Points.TryGetValue(normalized, out var a))
        {
            return Samples[right].Points.TryGetValue(normalized, out var fallback) ? fallback : null;
        }

        // If only the later sample lacks the target, the earlier point is returned as is.
        if (!Samples[right].Points.TryGetValue(normalized, out var b))
        {
            return a;
        }

        // The 0.001 floor keeps the division finite when left equals right or two samples share a
        // timestamp.
        var span = Math.Max(0.001, Samples[right].TimeSeconds - Samples[left].TimeSeconds);
        // Example: left at 1.0, right at 2.0 and time 1.25 gives t = 0.25, so an X moving from 0.4
        // to 0.8 becomes 0.5.
        var t = Math.Clamp((time - Samples[left].TimeSeconds) / span, 0.0, 1.0);
        return new BeatLabTargetPoint
        {
            TargetId = normalized,
            X = Lerp(a.X, b.X, t),
            Y = Lerp(a.Y, b.Y, t),
            Confidence = Lerp(a.Confidence, b.Confidence, t),
            Source = a.Source == b.Source ? a.Source : (a.Confidence >= b.Confidence ? a.Source : b.Source),
            VelocityX = Lerp(a.VelocityX, b.VelocityX, t),
            VelocityY = Lerp(a.VelocityY, b.VelocityY, t),
            AccelerationX = Lerp(a.AccelerationX, b.AccelerationX, t),
            AccelerationY = Lerp(a.AccelerationY, b.AccelerationY, t),
            MotionEnergy = Lerp(a.MotionEnergy, b.MotionEnergy, t),
            Impact = Lerp(a.Impact, b.Impact, t),
            IsPredicted = a.IsPredicted && b.IsPredicted,
            EventTag = string.IsNullOrWhiteSpace(b.EventTag) ? a.EventTag : b.EventTag
        };
    }

    /// <summary>
    /// Unlisted ids pass through unchanged, and the resolved point carries the normalized id rather
    /// than the requested one.
    /// </summary>
    private static string NormalizeTargetId(string value)
        => value switch
        {
            "Hips" or "CoreHips" or "Belly" => "Core",
            "LeftArm" => "LeftHand",
            "RightArm" => "RightHand",
            "Arms" or "Arm" or "Hand" => "Swipe",
            "Foot" or "FeetCenter" => "Feet",
            "Hands" => "Clap",
            _ => value
        };

    private static bool IsPoseSource(string source)
        => !string.IsNullOrWhiteSpace(source) && source.StartsWith("Pose", StringComparison.OrdinalIgnoreCase);

    private static double Lerp(double a, double b, double t)
        => a + ((b - a) * t);
}
/// <summary>
/// Stamps story and event objects with flags and metadata saying effects render over a fixed
/// carrier timeline without cutting or retiming it.
/// </summary>
internal static class BeatLabTrueOverlayCarrierContract
{
    public const string ContractName = "BeatLabTrueOverlayCarrier";

    /// <summary>
    /// Either the selected-mix carrier lock or a look-deck source activates the event stamping.
    /// </summary>
    public static bool IsActive(BeatMusicCardData? data)
        => BeatLabSelectedMixCarrierLock.IsLocked(data)
           || BeatMusicVariantLookDeckV1.IsLookDeckSource(data);

    /// <summary>
    /// Does nothing for a null story, null data or blank path. A duration of 0.25 or less falls
    /// back to the card's locked carrier duration, and the result is clamped to 0.35–120, so 200
    /// becomes 120.
    /// </summary>
    public static void StampStory(VideoStoryCardData? story, BeatMusicCardData? data, string carrierPath, double durationSeconds, int userFxCount)
    {
        if (story == null || data == null || string.IsNullOrWhiteSpace(carrierPath))
        {
            return;
        }

        var duration = Math.Clamp(durationSeconds > .25 ? durationSeconds : data.BeatLabLockedCarrierDurationSeconds, .35, 120);
        story.BeatLabFxOverlayOnly = true;
        story.BeatLabCarrierLocked = true;
        story.BeatLabNoCarrierRecut = true;
        story.BeatLabNoCarrierRetiming = true;
        story.BeatLabNoEffectSegmentDecode = true;
        story.BeatLabSelectedCarrierPath = carrierPath;
        story.BeatLabCarrierDurationSeconds = duration;
        // The card's target short duration is used when above 0.25, otherwise the clamped carrier
        // duration.
        story.BeatLabUserRequestedDurationSeconds = data.TargetShortDurationSeconds > .25 ? data.TargetShortDurationSeconds : duration;
        story.RawVideoSourceEnabled = true;
        story.PrimaryVideoSequenceEnabled = true;
        story.RawVideoUseOriginalAudio = false;
        story.SceneDirectorBaseMotionMode = SceneDirectorBaseMotionMode.OriginalVideo;
        story.NarrationDurationSeconds = duration;
        story.StoryEndSeconds = duration;
        // The carrier path replaces the whole primary video list, and still images are cleared.
        story.SetOrderedPrimaryVideoPaths(new[] { carrierPath });
        story.SetOrderedStillImagePaths(Array.Empty<string>());

        // Only the file name of the carrier is logged. StructureSegments=1 and the other true
        // flags are fixed text in the template.
        Serilog.Log.Information(
            "[BEAT_LAB_TRUE_VIDEO_CARRIER_PROOF] CarrierPath={CarrierPath} Duration={Duration:0.000} RawVideoSourceEnabled={RawVideoSourceEnabled} PrimaryVideoSequenceEnabled={PrimaryVideoSequenceEnabled} StructureSegments=1 FxOverlayOnly=true UserFx={UserFx} NoCarrierRecut=true NoCarrierRetiming=true NoEffectSegmentDecode=true",
            System.IO.Path.GetFileName(carrierPath),
            duration,
            story.RawVideoSourceEnabled,
            story.PrimaryVideoSequenceEnabled,
            userFxCount);
    }

    /// <summary>
    /// Returns without change when the event is null or the contract is inactive. Existing values
    /// under these keys are overwritten.
    /// </summary>
    public static void StampVideoSegment(SceneDirectorVideoEvent? video, BeatMusicCardData? data)
    {
        if (video == null || !IsActive(data))
        {
            return;
        }

        video.ProjectionStringMetadata["BeatLabFxOverlayOnly"] = "true";
        video.ProjectionStringMetadata["BeatLabSelectedCarrier"] = "true";
        video.ProjectionStringMetadata["BeatLabNoCarrierRecut"] = "true";
        video.ProjectionStringMetadata["BeatLabNoCarrierRetiming"] = "true";
        video.ProjectionStringMetadata["BeatLabNoEffectSegmentDecode"] = "true";
        // Only three of the five string flags also get a numeric copy.
        video.ProjectionNumericMetadata["BeatLabFxOverlayOnly"] = 1;
        video.ProjectionNumericMetadata["BeatLabSelectedCarrier"] = 1;
        video.ProjectionNumericMetadata["BeatLabNoEffectSegmentDecode"] = 1;
    }

    /// <summary>
    /// Applies the same overlay flags to four dictionaries, with string "true"/"false" mirrored as
    /// numeric 1/0. The two sceneDirector keys are written only as numbers.
    /// </summary>
    public static void StampLocalFxOverlay(SceneDirectorLocalEffectEvent? local, BeatMusicCardData? data)
    {
        if (local == null || !IsActive(data))
        {
            return;
        }

        local.StringParams["BeatLabFxOverlayOnly"] = "true";
        local.StringParams["BeatLabUseCarrierTimelineFrame"] = "true";
        local.StringParams["BeatLabOwnVideoSegment"] = "false";
        local.StringParams["BeatLabNoDynamicFrameReplacement"] = "true";
        local.StringParams["BeatFxVideoUptakeMode"] = "CarrierTimelineOverlay";
        local.StringParams["BeatFxRenderExpectation"] = "OverlayOnLockedCarrier";
        local.StringParams["BeatFxFinalRenderSegmentBound"] = "false";
        local.ProjectionStringMetadata["BeatLabFxOverlayOnly"] = "true";
        local.ProjectionStringMetadata["BeatLabUseCarrierTimelineFrame"] = "true";
        local.ProjectionStringMetadata["BeatLabOwnVideoSegment"] = "false";
        local.ProjectionStringMetadata["BeatLabNoDynamicFrameReplacement"] = "true";
        local.ProjectionStringMetadata["BeatFxVideoUptakeMode"] = "CarrierTimelineOverlay";
        local.ProjectionStringMetadata["BeatFxRenderExpectation"] = "OverlayOnLockedCarrier";
        local.ProjectionStringMetadata["BeatFxFinalRenderSegmentBound"] = "false";
        local.NumericParams["BeatLabFxOverlayOnly"] = 1;
        local.NumericParams["BeatLabUseCarrierTimelineFrame"] = 1;
        local.NumericParams["BeatLabOwnVideoSegment"] = 0;
        local.NumericParams["BeatLabNoDynamicFrameReplacement"] = 1;
        local.NumericParams["BeatFxVideoSegmentBound"] = 0;
        local.NumericParams["BeatFxFinalRenderSegmentBound"] = 0;
        local.NumericParams["sceneDirectorBeatRawVideoOwnsCarrier"] = 0;
        local.NumericParams["sceneDirectorForceVideoFullFrameBeatFx"] = 0;
        local.ProjectionNumericMetadata["BeatLabFxOverlayOnly"] = 1;
        local.ProjectionNumericMetadata["BeatLabUseCarrierTimelineFrame"] = 1;
        local.ProjectionNumericMetadata["BeatLabOwnVideoSegment"] = 0;
        local.ProjectionNumericMetadata["BeatLabNoDynamicFrameReplacement"] = 1;
        local.ProjectionNumericMetadata["BeatFxVideoSegmentBound"] = 0;
        local.ProjectionNumericMetadata["BeatFxFinalRenderSegmentBound"] = 0;
        local.ProjectionNumericMetadata["sceneDirectorBeatRawVideoOwnsCarrier"] = 0;
        local.ProjectionNumericMetadata["sceneDirectorForceVideoFullFrameBeatFx"] = 0;

        Serilog.Log.Information(
            "[BEAT_LAB_FX_OVERLAY_EVENT_CONTRACT] Effect={Effect} Start={Start:0.000} End={End:0.000} OverlayOnly=true OwnVideoSegment=false UsesCarrierTimelineFrame=true NoDynamicFrameReplacement=true",
            local.EffectId ?? local.Label ?? "<none>",
            local.StartTimeSeconds,
            local.EndTimeSeconds);
    }
}
