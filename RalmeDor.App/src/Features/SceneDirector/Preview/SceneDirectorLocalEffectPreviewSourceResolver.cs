/*
 * Picks the image or video that a local effect's preview plays over, trying several sources in a
 * fixed order and taking the first that names an existing file. TryResolve checks its inputs and
 * works out the event start and a preview duration. It then tries the fresh base preview video,
 * the timing map node nearest the event, the story's adaptive media units laid end to end, and
 * finally the story's preferred visual anchor. Each route fills a source record with a path, a
 * video flag, a start offset into the media and a duration hint, and logs which route won.
 */
using System;
using System.IO;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.SceneDirector.Preview;

public sealed class SceneDirectorLocalEffectPreviewSourceResolver
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext("Component", nameof(SceneDirectorLocalEffectPreviewSourceResolver));

    /// <summary>
    /// Returns true with a non-null source when any route succeeds. Otherwise source is null and
    /// reason explains the failure. A null story or event stops early with a warning. The preview
    /// state only widens the duration hint, and the duration helper accepts it as null.
    /// </summary>
    public bool TryResolve(
        VideoStoryCardData story,
        SceneDirectorLocalEffectEvent localEvent,
        SceneDirectorPreviewState preview,
        out SceneDirectorLocalEffectPreviewSource? source,
        out string reason)
    {
        source = null;
        // Both out values are assigned up front, as C# requires before any return.
        reason = "Local effect preview source resolver did not run.";

        if (story == null)
        {
            reason = "Story data is missing.";
            Diagnostics.SceneDirectorLogGate.Warning(
                Log,
                "SD_LOCAL_EFFECT_PREVIEW_SOURCE_RESOLVER_NO_STORY",
                "missing-story",
                TimeSpan.FromSeconds(20),
                "[SD_LOCAL_EFFECT_PREVIEW_SOURCE_RESOLVER_NO_STORY] Reason={Reason}",
                reason);
            return false;
        }

        if (localEvent == null)
        {
            reason = "Local effect event is missing.";
            Diagnostics.SceneDirectorLogGate.Warning(
                Log,
                "SD_LOCAL_EFFECT_PREVIEW_SOURCE_RESOLVER_NO_EVENT",
                "missing-event",
                TimeSpan.FromSeconds(20),
                "[SD_LOCAL_EFFECT_PREVIEW_SOURCE_RESOLVER_NO_EVENT] Reason={Reason}",
                reason);
            return false;
        }

        // Negative starts become 0, and the end is forced to be at least 0.05 s past the start;
        // e.g. start -1 and end 0 give 0 to 0.05.
        var eventStart = Math.Max(0, localEvent.StartTimeSeconds);
        var eventEnd = Math.Max(eventStart + 0.05, localEvent.EndTimeSeconds);
        var durationSeconds = ResolvePreviewDurationSeconds(localEvent, preview);

        Diagnostics.SceneDirectorLogGate.Debug(
            Log,
            "SD_PREVIEW_SOURCE_RESOLVE",
            $"{localEvent.EventId:N}:{localEvent.EffectId}:{eventStart:0.0}:{story.SceneDirectorBasePreviewFresh}",
            TimeSpan.FromSeconds(8),
            "[SD_PREVIEW_SOURCE_RESOLVE] Kind=LocalEffect EventId={EventId} Effect={EffectId} Toy={ToyId} Start={Start:F3}s End={End:F3}s BasePreviewFresh={BasePreviewFresh}",
            localEvent.EventId,
            localEvent.EffectId ?? "<none>",
            localEvent.ToyId ?? "<none>",
            eventStart,
            eventEnd,
            story.SceneDirectorBasePreviewFresh);

        // Atmosphere effects try the base preview video before the timing map, so they play over
        // the whole base preview rather than one node's source file.
        if (IsAtmosphereEffect(localEvent)
            && TryResolveCleanBasePreviewVideo(story, localEvent, eventStart, durationSeconds, out source, out reason))
        {
            return true;
        }

        if (TryResolveFromTimingMap(story, localEvent, eventStart, durationSeconds, out source, out reason))
        {
            return true;
        }

        // For other effects, the base preview is the second choice after the timing map.
        if (TryResolveCleanBasePreviewVideo(story, localEvent, eventStart, durationSeconds, out source, out reason))
        {
            return true;
        }

        if (TryResolveFromAdaptiveUnits(story, localEvent, eventStart, durationSeconds, out source, out reason))
        {
            return true;
        }

        if (TryResolveAnchorFallback(story, localEvent, durationSeconds, out source, out reason))
        {
            return true;
        }

        // Each route overwrites reason, so a single summary replaces the last route's message
        // here.
        reason = "No image/video source could be resolved for local effect preview.";
        Diagnostics.SceneDirectorLogGate.Warning(
            Log,
            "SD_PREVIEW_SOURCE_UNRESOLVED",
            $"{localEvent.EventId:N}:{localEvent.EffectId}:{reason}",
            TimeSpan.FromSeconds(10),
            "[SD_PREVIEW_SOURCE_UNRESOLVED] Kind=LocalEffect EventId={EventId} Effect={EffectId} Toy={ToyId} Reason={Reason} NextStep={NextStep}",
            localEvent.EventId,
            localEvent.EffectId ?? "<none>",
            localEvent.ToyId ?? "<none>",
            reason,
            "Build a fresh Scene Director base preview or ensure the story has valid image/video media units.");
        return false;
    }

    /// <summary>
    /// Succeeds only when the story marks its base preview fresh and the path names an existing
    /// file. The offset is the event's own start time, so the video is read on the story's
    /// timeline. The image fallback is null because this source is always video.
    /// </summary>
    private static bool TryResolveCleanBasePreviewVideo(
        VideoStoryCardData story,
        SceneDirectorLocalEffectEvent localEvent,
        double eventStart,
        double duration,
        out SceneDirectorLocalEffectPreviewSource? source,
        out string reason)
    {
        source = null;
        reason = string.Empty;
        var path = story.SceneDirectorBasePreviewPath;
        if (!story.SceneDirectorBasePreviewFresh || string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            reason = "Fresh Scene Director clean base preview video is missing.";
            return false;
        }

        source = new SceneDirectorLocalEffectPreviewSource(
            "SceneDirectorBasePreview",
            path,
            "Scene Director clean base preview",
            true,
            eventStart,
            duration,
            null,
            "CleanBasePreviewVideo");
        LogResolvedPreviewSource(localEvent, source, "CleanBasePreviewVideo");
        return true;
    }

    /// <summary>
    /// Loads the timing map from the story's path and picks the node whose time span lies closest
    /// to the effect's midpoint, ignoring nodes without a source path.
    /// </summary>
    private static bool TryResolveFromTimingMap(
        VideoStoryCardData story,
        SceneDirectorLocalEffectEvent localEvent,
        double eventStart,
        double duration,
        out SceneDirectorLocalEffectPreviewSource? source,
        out string reason)
    {
        source = null;
        reason = string.Empty;

        if (!SceneDirectorBasePreviewTimingMapService.TryLoad(
                story.SceneDirectorBasePreviewTimingMapPath,
                out var timingMap))
        {
            reason = "BasePreviewTimingMap is missing or not readable.";
            return false;
        }

        if (timingMap.Nodes == null || timingMap.Nodes.Count == 0)
        {
            reason = "BasePreviewTimingMap has no nodes.";
            return false;
        }

        // The midpoint lies half the duration past the start, at least 0.01 s; e.g. start 3.0 and
        // duration 1.6 give 3.8.
        var midpoint = eventStart + Math.Max(0.01, duration * 0.5);
        var node = timingMap.Nodes
            .Where(x => x != null && !string.IsNullOrWhiteSpace(x.SourcePath))
            .OrderBy(x =>
            {
                if (midpoint < x.StartSeconds)
                {
                    return x.StartSeconds - midpoint;
                }

                if (midpoint > x.EndSeconds)
                {
                    return midpoint - x.EndSeconds;
                }

                return 0;
            })
            .FirstOrDefault();

        // Only the nearest node is checked for an existing file. If that file is gone, the route
        // fails rather than trying the next nearest node.
        if (node == null || string.IsNullOrWhiteSpace(node.SourcePath) || !File.Exists(node.SourcePath))
        {
            reason = "BasePreviewTimingMap has no node with an existing source file near the effect time.";
            return false;
        }

        // Video nodes are entered at the event's distance past the node start, never below 0.
        // Still images get offset 0 and also serve as their own image fallback. A missing token or
        // slide id falls back to a label built from the node's order index, and the display label
        // is one-based.
        var isVideo = IsSupportedVideo(node.SourcePath);
        var offset = isVideo ? Math.Max(0, eventStart - node.StartSeconds) : 0;
        source = new SceneDirectorLocalEffectPreviewSource(
            string.IsNullOrWhiteSpace(node.Token) ? $"Node:{node.OrderIndex}" : node.Token,
            node.SourcePath,
            string.IsNullOrWhiteSpace(node.SlideId) ? $"Node {node.OrderIndex + 1}" : node.SlideId,
            isVideo,
            offset,
            duration,
            isVideo ? null : node.SourcePath,
            "BasePreviewTimingMapNode");
        LogResolvedPreviewSource(localEvent, source, "BasePreviewTimingMapNode");

        return true;
    }

    /// <summary>
    /// Lays the story's adaptive media units end to end in OrderIndex order and selects the one
    /// whose span contains the event start.
    /// </summary>
    private static bool TryResolveFromAdaptiveUnits(
        VideoStoryCardData story,
        SceneDirectorLocalEffectEvent localEvent,
        double eventStart,
        double duration,
        out SceneDirectorLocalEffectPreviewSource? source,
        out string reason)
    {
        source = null;
        reason = string.Empty;
        var units = story.GetPreferredAdaptiveStoryMediaUnits(requireSourcePath: true)
            .Where(x => x != null)
            .OrderBy(x => x.OrderIndex)
            .ToList();

        if (units.Count == 0)
        {
            reason = "Story has no valid adaptive media units.";
            return false;
        }

        var cursor = 0d;
        StoryMediaUnit? selected = null;
        var selectedEnd = 0d;
        foreach (var unit in units)
        {
            // Units without a positive resolved duration borrow the preview duration, and each
            // span is at least 0.05 s. E.g. units of 4 s and 0 s with duration 1.6 span 0–4 and
            // 4–5.6, so an event at 5.0 selects the second unit.
            var unitDuration = unit.ResolvedDurationSeconds > 0
                ? unit.ResolvedDurationSeconds
                : duration;
            var unitStart = cursor;
            var unitEnd = unitStart + Math.Max(0.05, unitDuration);
            if (eventStart >= unitStart && eventStart < unitEnd)
            {
                selected = unit;
                // selectedEnd holds the selected unit's start time, and the video offset below is
                // measured from it.
                selectedEnd = unitStart;
                break;
            }

            cursor = unitEnd;
        }

        // When the event lies past every span, the first unit is used and selectedEnd stays 0, so
        // a video offset equals the event start.
        selected ??= units.FirstOrDefault();
        if (selected == null)
        {
            reason = "Adaptive media unit selection failed.";
            return false;
        }

        // A video clip whose source file exists is played directly. Anything else uses the unit's
        // visual anchor path.
        var sourcePath = selected.IsVideoClip && selected.HasExistingSourcePath()
            ? selected.SourcePath
            : selected.ResolveVisualAnchorPath();

        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            reason = "Selected adaptive media unit has no usable source or visual anchor.";
            return false;
        }

        // The source counts as video only when the unit is a clip and the chosen path has a
        // supported video extension. Otherwise the offset is 0.
        var isVideo = selected.IsVideoClip && IsSupportedVideo(sourcePath);
        var previewOffset = isVideo ? Math.Max(0, eventStart - selectedEnd) : 0;
        source = new SceneDirectorLocalEffectPreviewSource(
            $"MediaUnit:{selected.OrderIndex}",
            sourcePath,
            selected.DisplayName,
            isVideo,
            previewOffset,
            duration,
            selected.ResolveVisualAnchorPath(),
            selected.IsVideoClip ? "AdaptiveVideoUnit" : "AdaptiveStillUnit");
        LogResolvedPreviewSource(localEvent, source, "AdaptiveMediaUnit");

        return true;
    }

    /// <summary>
    /// Last resort: the story's preferred adaptive anchor, played from offset 0 and treated as
    /// video only by its extension.
    /// </summary>
    private static bool TryResolveAnchorFallback(
        VideoStoryCardData story,
        SceneDirectorLocalEffectEvent localEvent,
        double duration,
        out SceneDirectorLocalEffectPreviewSource? source,
        out string reason)
    {
        source = null;
        reason = string.Empty;
        var anchorPath = story.ResolvePreferredAdaptiveAnchorPath(requireFile: true);
        if (string.IsNullOrWhiteSpace(anchorPath) || !File.Exists(anchorPath))
        {
            reason = "Preferred adaptive visual anchor is missing.";
            return false;
        }

        source = new SceneDirectorLocalEffectPreviewSource(
            "PreferredAdaptiveAnchor",
            anchorPath,
            "story visual anchor",
            IsSupportedVideo(anchorPath),
            0,
            duration,
            anchorPath,
            "PreferredAdaptiveAnchor");
        LogResolvedPreviewSource(localEvent, source, "PreferredAdaptiveAnchor");
        return true;
    }

    /// <summary>
    /// Every successful route reports through here, so the winning route, offset and duration hint
    /// appear together in the debug log.
    /// </summary>
    private static void LogResolvedPreviewSource(
        SceneDirectorLocalEffectEvent localEvent,
        SceneDirectorLocalEffectPreviewSource source,
        string route)
    {
        Diagnostics.SceneDirectorLogGate.Debug(
            Log,
            "SD_PREVIEW_SOURCE_RESOLVED",
            $"{localEvent.EventId:N}:{source.SourceKind}:{source.SourceToken}:{source.IsVideo}",
            TimeSpan.FromSeconds(12),
            "[SD_PREVIEW_SOURCE_RESOLVED] Kind=LocalEffect EventId={EventId} Effect={EffectId} Route={Route} Token={Token} IsVideo={IsVideo} Offset={Offset:F3}s Duration={Duration:F3}s SourceKind={SourceKind}",
            localEvent.EventId,
            localEvent.EffectId ?? "<none>",
            route ?? "<none>",
            source.SourceToken ?? "<none>",
            source.IsVideo,
            source.StartOffsetSeconds,
            source.DurationHintSeconds,
            source.SourceKind ?? "<none>");
    }

    /// <summary>
    /// Takes the largest of the event's stated duration, its start-to-end span and the preview
    /// state's span, then clamps by effect kind: 0.8–8 s for atmosphere, 0.25–1.6 s for others.
    /// E.g. a 2 s event that is not atmosphere yields 1.6.
    /// </summary>
    private static double ResolvePreviewDurationSeconds(
        SceneDirectorLocalEffectEvent localEvent,
        SceneDirectorPreviewState? preview)
    {
        var duration = Math.Max(localEvent.DurationSeconds, localEvent.EndTimeSeconds - localEvent.StartTimeSeconds);
        if (preview != null)
        {
            duration = Math.Max(duration, preview.PreviewEndTimeSeconds - preview.PreviewStartTimeSeconds);
        }

        // Math.Max propagates NaN, so a NaN input lands here too and is replaced by 1.1 s before
        // clamping.
        if (!double.IsFinite(duration) || duration <= 0.01)
        {
            duration = 1.1;
        }

        return IsAtmosphereEffect(localEvent)
            ? Math.Clamp(duration, 0.8, 8.0)
            : Math.Clamp(duration, 0.25, 1.6);
    }

    /// <summary>
    /// An effect counts as atmosphere when any of three case-insensitive tests holds: the effect id
    /// prefix, a toy id containing the word, or the family string parameter.
    /// </summary>
    private static bool IsAtmosphereEffect(SceneDirectorLocalEffectEvent localEvent)
    {
        if (localEvent == null)
        {
            return false;
        }

        var family = localEvent.StringParams != null
                     && localEvent.StringParams.TryGetValue("SceneDirectorEffectFamily", out var rawFamily)
            ? rawFamily
            : string.Empty;

        return (!string.IsNullOrWhiteSpace(localEvent.EffectId)
                && localEvent.EffectId.StartsWith("VS|SD.Ambient.", StringComparison.OrdinalIgnoreCase))
               || (!string.IsNullOrWhiteSpace(localEvent.ToyId)
                   && localEvent.ToyId.IndexOf("Atmosphere", StringComparison.OrdinalIgnoreCase) >= 0)
               || string.Equals(family, "Atmosphere", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Decides by file extension alone, compared in lower case. A path without a listed extension
    /// is not treated as video.
    /// </summary>
    private static bool IsSupportedVideo(string path)
    {
        var extension = Path.GetExtension(path)?.ToLowerInvariant();
        return extension is ".mp4" or ".mov" or ".m4v" or ".mkv" or ".webm" or ".avi";
    }
}
