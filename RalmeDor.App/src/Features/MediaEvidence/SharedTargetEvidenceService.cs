/*
 * Answers target-evidence requests for whole media, video segments, beat-dance windows and
 * stories, and always returns a non-null MediaTargetEvidenceProfile. Media and segment requests
 * delegate to SharedMediaEvidenceResolver.Shared and take the map's TargetEvidence. Beat-dance
 * requests first read SharedTargetEvidenceRegistry under "BeatDance". On a miss or a forced
 * refresh they run the dance analyzer, then read the registry again, because the analyzer's own
 * return value is not used. Skipped or failed requests become empty profiles that carry one
 * diagnostic line.
 */
using System;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.MicroAnimation;
using RalmeDor.Core.Media.Evidence;

namespace RalmeDor.App.Features.MediaEvidence;

internal sealed class SharedTargetEvidenceService
{
    /// <summary>
    /// Each service instance keeps its own resolver, and ResolveBestTarget only forwards to it.
    /// </summary>
    private readonly SharedTargetEvidenceResolver _targetResolver = new();

    public static SharedTargetEvidenceService Shared { get; } = new();

    public MediaTargetEvidenceProfile AnalyzeMediaTargets(
        string sourcePath,
        int nodeIndex = 0,
        string? storyText = null,
        bool forceRefresh = false)
    {
        var map = SharedMediaEvidenceResolver.Shared.AnalyzeMedia(
            sourcePath,
            nodeIndex,
            storyText,
            forceRefresh);
        // A map without target evidence yields an empty profile rather than null.
        return map.TargetEvidence ?? new MediaTargetEvidenceProfile();
    }

    public MediaTargetEvidenceProfile AnalyzeVideoSegmentTargets(
        string sourcePath,
        int nodeIndex,
        double startSeconds,
        double endSeconds,
        bool forceRefresh = false)
    {
        var map = SharedMediaEvidenceResolver.Shared.AnalyzeVideoSegment(
            sourcePath,
            nodeIndex,
            startSeconds,
            endSeconds,
            forceRefresh);
        return map.TargetEvidence ?? new MediaTargetEvidenceProfile();
    }

    public MediaTargetEvidenceProfile AnalyzeBeatDanceTargets(
        string sourcePath,
        double startSeconds,
        double durationSeconds,
        bool forceRefresh = false)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return BuildEmpty("Beat dance shared target request skipped: missing source path.");
        }

        // Start -3 becomes 0 and duration 0.2 becomes 0.5. The same clamped window is used for the
        // cache read, the analyzer run and the read-back, so the registry keys match.
        var safeStart = Math.Max(0, startSeconds);
        var safeDuration = Math.Max(0.5, durationSeconds);

        if (!forceRefresh &&
            TryReadPublishedDanceTargets(sourcePath, safeStart, safeDuration, out var cached))
        {
            return cached;
        }

        try
        {
            // The return value is discarded; a result counts only if the analyzer publishes it to
            // the registry read below.
            BeatMusic.BeatMusicDanceMomentAnalyzer.AnalyzeWindow(sourcePath, safeStart, safeDuration);
        }
        catch (Exception ex)
        {
            // Only the exception type name reaches the diagnostic, not its message.
            return BuildEmpty("Beat dance shared target request failed: " + ex.GetType().Name);
        }

        // A second miss after a successful run is reported as a diagnostic, not an exception.
        return TryReadPublishedDanceTargets(sourcePath, safeStart, safeDuration, out var published)
            ? published
            : BuildEmpty("Beat dance analyzer ran, but no shared target profile was published.");
    }

    public MediaTargetEvidenceProfile AnalyzeStoryTargets(
        VideoStoryCardData? story,
        GmadResolvedAction? resolution)
    {
        if (story is null)
        {
            return BuildEmpty("Story shared target request skipped: missing story.");
        }

        if (resolution is null)
        {
            return BuildEmpty("Story shared target request skipped: missing resolution.");
        }

        try
        {
            // Any exception from the story detector is turned into an empty profile, so callers
            // see no throw from this method.
            return Features.Story.Detection.VisualTargetAvailabilityService.Shared.DetectSharedTargetProfile(story, resolution);
        }
        catch (Exception ex)
        {
            return BuildEmpty("Story shared target request failed: " + ex.GetType().Name);
        }
    }

    public SharedTargetResolution ResolveBestTarget(SharedTargetResolveRequest request)
        => _targetResolver.Resolve(request);

    public bool TryReadPublishedDanceTargets(
        string sourcePath,
        double startSeconds,
        double durationSeconds,
        out MediaTargetEvidenceProfile profile)
    {
        // Registry entries are keyed by the "BeatDance" category together with the path and
        // window.
        return SharedTargetEvidenceRegistry.TryRead(
            "BeatDance",
            sourcePath,
            startSeconds,
            durationSeconds,
            out profile);
    }

    public bool TryReadPublishedMotionPeaks(
        string sourcePath,
        double startSeconds,
        double durationSeconds,
        out MediaTargetEvidenceProfile profile)
    {
        // Reads the "BeatMotionPeak" category, which nothing in this class writes.
        return SharedTargetEvidenceRegistry.TryRead(
            "BeatMotionPeak",
            sourcePath,
            startSeconds,
            durationSeconds,
            out profile);
    }

    private static MediaTargetEvidenceProfile BuildEmpty(string diagnostic)
    {
        var profile = new MediaTargetEvidenceProfile();
        // A blank diagnostic leaves the profile's Diagnostics empty.
        if (!string.IsNullOrWhiteSpace(diagnostic))
        {
            profile.Diagnostics.Add(diagnostic);
        }

        return profile;
    }
}
