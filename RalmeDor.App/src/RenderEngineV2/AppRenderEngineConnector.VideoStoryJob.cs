/*
 * Turns a VideoStory card into a render job. It rejects missing data and a running hook
 * generation, then copies the ambient, ducking and SceneDirector audio settings onto the job. Next
 * it builds a context holding the card's story and a render overlay, and builds the slides into
 * that context before assigning them to the job. Helpers compute beat-image boundary times from
 * effect-plan segments and, under a SceneDirector visual override, merge cuts that would leave
 * windows that are too short. Other helpers adopt the card's own videos as raw video units when
 * the story has no sequence, and force original audio at normal speed for raw video renders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RalmeDor.Core.Helpers;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.RenderEngineV2.Jobs;
using System.Linq;
using RalmeDor.Core.Obdemex.Enums;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.RenderEngineV2;

public partial class AppRenderEngineConnector
{
    /// <summary>
    /// Returns ascending boundary times that always include 0 and the floored duration. Example
    /// without the override: with a duration of 10 and segments [2,5] and [5,10], raw becomes
    /// {0,10,2,5,5}. AddBoundary rejects the 10, and Distinct plus ordering give {0,2,5,10}.
    /// </summary>
    private static List<double> BuildBeatImageBoundariesForVideoStoryBuild(
        VideoStoryEffectPlan effectPlan,
        double masterTimelineSeconds,
        bool sceneDirectorVisualOverrideActive)
    {
        // The 1 ms floor means a zero or negative timeline still yields one window, [0, 0.001],
        // instead of an empty or inverted list.
        double safeDuration = Math.Max(0.001, masterTimelineSeconds);

        // Both endpoints are seeded here because AddBoundary rejects any value within epsilon of
        // either end.
        var raw = new List<double> { 0.0, safeDuration };

        foreach (var segment in effectPlan.OrderedSegments)
        {
            if (segment is null)
                continue;

            // In override mode, segments that are neither structure carriers nor qualifying
            // transitions contribute no cuts.
            if (sceneDirectorVisualOverrideActive &&
                !IsRelevantSceneDirectorBoundarySegment(segment))
            {
                continue;
            }

            AddBoundary(raw, segment.StartSeconds, safeDuration);
            AddBoundary(raw, segment.EndSeconds, safeDuration);
        }

        // This branch removes only exact duplicates, so near-equal times such as 2.0 and 2.0000001
        // both survive. Epsilon merging happens only in the coalescing path.
        if (!sceneDirectorVisualOverrideActive)
        {
            return raw
                .Distinct()
                .OrderBy(v => v)
                .ToList();
        }

        var coalesced = CoalesceSceneDirectorBoundaries(raw, safeDuration);
        // The coalesced list has one value when the duration lies within epsilon of zero, because
        // 0 and the end merge into that one value. The fallback restores a single full window.
        if (coalesced.Count < 2)
            return new List<double> { 0.0, safeDuration };

        return coalesced;
    }

    /// <summary>
    /// Structure-only carriers always qualify. Any other segment qualifies only if it is a
    /// SceneDirector visual Transition that lasts at least the minimum window.
    /// </summary>
    private static bool IsRelevantSceneDirectorBoundarySegment(VideoStoryEffectSegment segment)
    {
        if (VideoStoryEffectPlanResolver.IsStructureOnlyCarrier(segment))
            return true;

        if (!VideoStoryEffectPlanResolver.IsSceneDirectorVisualSegment(segment))
            return false;

        return segment.Role == VideoStoryEffectRole.Transition &&
               segment.DurationSeconds >= SceneDirectorMinimumWindowSeconds;
    }

    /// <summary>
    /// Rejects non-finite values and values within epsilon of the start or the end, so a near-zero
    /// or near-end time never duplicates a seeded endpoint.
    /// </summary>
    private static void AddBoundary(List<double> target, double value, double masterTimelineSeconds)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return;

        if (value <= SceneDirectorBoundaryEpsilonSeconds)
            return;

        if (value >= masterTimelineSeconds - SceneDirectorBoundaryEpsilonSeconds)
            return;

        target.Add(value);
    }

    /// <summary>
    /// Clamps and sorts the values, merges near-equal ones, then greedily drops inner cuts that
    /// would create a window shorter than SceneDirectorMinimumWindowSeconds. The first and last
    /// distinct values are kept as the outer edges.
    /// </summary>
    private static List<double> CoalesceSceneDirectorBoundaries(List<double> raw, double masterTimelineSeconds)
    {
        var ordered = raw
            .Where(v => !double.IsNaN(v) && !double.IsInfinity(v))
            .Select(v => Math.Clamp(v, 0.0, masterTimelineSeconds))
            .OrderBy(v => v)
            .ToList();

        var distinct = new List<double>();
        foreach (var value in ordered)
        {
            // Each value is compared with the last kept value, not with its raw neighbour. The
            // first value of a close run survives, and a value is kept once it is more than
            // epsilon past the last kept one.
            if (distinct.Count == 0 || Math.Abs(distinct[distinct.Count - 1] - value) > SceneDirectorBoundaryEpsilonSeconds)
                distinct.Add(value);
        }

        if (distinct.Count <= 2)
            return distinct;

        // previous is the last accepted boundary, while next is the following distinct value
        // whether or not it will be accepted. Example: in {0, 1.0, 1.05, 3.0, 10}, 1.0 is dropped
        // because its after-gap of 0.05 is too short. 1.05 is then checked against 0 and 3.0, and
        // is kept if those larger gaps meet the minimum.
        var filteredInner = new List<double> { distinct[0] };
        for (int i = 1; i < distinct.Count - 1; i++)
        {
            double candidate = distinct[i];
            double previous = filteredInner[filteredInner.Count - 1];
            double next = distinct[i + 1];
            double beforeGap = candidate - previous;
            double afterGap = next - candidate;
            // This gap is the distance to the timeline end, checked in addition to the gap to the
            // next distinct value.
            double lastSliverGap = masterTimelineSeconds - candidate;

            // This is deliberately timing-conservative: no windows are created under 120ms.
            // It only merges tiny SceneDirector subcut pieces back into the surrounding automatic beat window.
            if (beforeGap < SceneDirectorMinimumWindowSeconds ||
                afterGap < SceneDirectorMinimumWindowSeconds ||
                lastSliverGap < SceneDirectorMinimumWindowSeconds)
            {
                // A dropped candidate is never revisited. The next candidate measures its
                // before-gap from the last accepted boundary, which widens that gap.
                continue;
            }

            filteredInner.Add(candidate);
        }

        // The loop never visits the final distinct value, so it is appended here to close the last
        // window.
        if (Math.Abs(filteredInner[filteredInner.Count - 1] - distinct[distinct.Count - 1]) > SceneDirectorBoundaryEpsilonSeconds)
        {
            filteredInner.Add(distinct[distinct.Count - 1]);
        }

        return filteredInner
            .Distinct()
            .OrderBy(v => v)
            .ToList();
    }

    /// <summary>
    /// Both guards throw before any job field is written. The slides exist only on the context
    /// until the final assignment, so an exception thrown while building leaves job.Slides
    /// untouched.
    /// </summary>
    private void BuildVideoStoryJob(ObdemexCardData card, RenderJob job)
    {
        var vs = card.VideoStory;
        if (vs is null)
            throw new InvalidOperationException("[VS_BUILD_NO_DATA] Card.Kind=VideoStory but VideoStory data is null.");

        if (vs.HookEngine?.IsGenerating == true)
            throw new InvalidOperationException("[VS_HOOK_BUSY_RENDER_BLOCKED] Hook Engine generation is still running. Fix=Wait until Generate finishes and the authority plan is applied before rendering.");

        ConfigureVideoStoryAudio(job, card, vs);

        Log.Information(
            "[VS_DIRECTOR_OWNER] Card={CardId} Meta={Meta} Route=UnifiedDirectorPlan",
            card.Id,
            vs.MetamorphosisEnabled);

        var context = CreateVideoStoryBuildContext(card, job, vs);
        BuildVideoStorySlides(context);
        job.Slides = context.Slides;
    }

    /// <summary>
    /// On any exception, ambient audio is switched off and the clip list is emptied.
    /// DuckingAmountDb keeps whatever value was assigned before the failure, which is -6 dB when
    /// Audio is null.
    /// </summary>
    private static void ConfigureVideoStoryAudio(RenderJob job, ObdemexCardData card, VideoStoryCardData vs)
    {
        try
        {
            job.EnableAmbient = vs.Audio is not null && vs.Audio.EnableAmbient;
            job.AmbientAudioPath = vs.Audio?.AmbientAudioPath;
            job.DuckingAmountDb = vs.Audio?.DuckingAmount ?? -6.0;
            job.SceneDirectorAudioClips = CollectSceneDirectorAudioClips(vs);

            Serilog.Log.Information(
                "[VS_JOB_AUDIO] Card={CardId} AmbientEnabled={Enabled} AmbientPath={Path} DuckDb={DuckDb} SoundClips={SoundClips}",
                card.Id,
                job.EnableAmbient,
                job.AmbientAudioPath ?? "(null)",
                job.DuckingAmountDb,
                job.SceneDirectorAudioClips.Count);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(
                ex,
                "[VS_JOB_AUDIO_MAP_FAIL] Card={CardId} Fix=Check VideoStory.Audio settings.",
                card.Id);

            job.EnableAmbient = false;
            job.AmbientAudioPath = null;
            job.SceneDirectorAudioClips = Array.Empty<SceneDirectorAudioClip>();
        }
    }

    private static IReadOnlyList<SceneDirectorAudioClip> CollectSceneDirectorAudioClips(VideoStoryCardData vs)
    {
        // When a committed snapshot exists, its timeline is used instead of vs.SceneDirector.
        // Either a null timeline or an empty event list yields no clips.
        var timeline = vs.SceneDirectorCommittedSnapshot?.Timeline ?? vs.SceneDirector;
        if (timeline?.Events is null || timeline.Events.Count == 0)
            return Array.Empty<SceneDirectorAudioClip>();

        // Keeps enabled, unmuted audio events that have a source path and are not raw-video
        // original-audio tracks, ordered by start time.
        return timeline.Events
            .OfType<Core.Obdemex.Models.SceneDirector.SceneDirectorAudioEvent>()
            .Where(x => x.IsEnabled && !x.Mute && !string.IsNullOrWhiteSpace(x.SourcePath))
            .Where(x => !IsRawVideoOriginalAudioMonitorTrack(x))
            .OrderBy(x => x.StartTimeSeconds)
            .Select(x =>
            {
                // NormalizeAudio runs on the object returned by the clone utility rather than on
                // the timeline event x. The resulting clip gets the role "Sound" when the event's
                // role is blank.
                var clone = (Core.Obdemex.Models.SceneDirector.SceneDirectorAudioEvent)Core.Obdemex.SceneDirector.SceneDirectorEventCloneUtility.Clone(x);
                clone.NormalizeAudio();

                return new SceneDirectorAudioClip
                {
                    SourcePath = clone.SourcePath,
                    Label = clone.Label,
                    Role = string.IsNullOrWhiteSpace(clone.Role) ? "Sound" : clone.Role,
                    StartTimeSeconds = clone.StartTimeSeconds,
                    EndTimeSeconds = clone.EndTimeSeconds,
                    SourceInSeconds = clone.SourceInSeconds,
                    SourceOutSeconds = clone.SourceOutSeconds,
                    GainDb = clone.GainDb,
                    FadeInSeconds = clone.FadeInSeconds,
                    FadeOutSeconds = clone.FadeOutSeconds,
                    LoopEnabled = clone.LoopEnabled,
                    Mute = clone.Mute
                };
            })
            .ToList();
    }

    private static bool IsRawVideoOriginalAudioMonitorTrack(Core.Obdemex.Models.SceneDirector.SceneDirectorAudioEvent audio)
    {
        if (audio is null)
            return false;

        // The metadata match is case-insensitive, so "True" and "TRUE" also exclude the event. The
        // log reason ties the skip to the raw video original audio policy.
        if (audio.ProjectionStringMetadata.TryGetValue("RawVideoOriginalAudio", out var value) &&
            string.Equals(value, "true", StringComparison.OrdinalIgnoreCase))
        {
            Log.Information(
                "[SD_RAW_VIDEO_ORIGINAL_AUDIO_TRACK_SKIPPED_SD_MIX] EventId={EventId} Source={Source} Reason=FinalRenderUsesRawVideoOriginalAudioGuard",
                audio.EventId,
                audio.SourcePath ?? "<none>");
            return true;
        }

        return false;
    }

    private VideoStoryBuildContext CreateVideoStoryBuildContext(
        ObdemexCardData card,
        RenderJob job,
        VideoStoryCardData vs)
    {
        // SourceVs is the card's story, and RenderVs is whatever CloneVideoStoryForRenderOverlay
        // returns for it. The inputs are initialized before the timeline state is prepared on the
        // same context.
        var ctx = new VideoStoryBuildContext
        {
            Card = card,
            Job = job,
            SourceVs = vs,
            RenderVs = CloneVideoStoryForRenderOverlay(vs),
            Slides = new List<SlideRenderInfo>()
        };

        InitializeVideoStoryInputs(ctx);
        PrepareVideoStoryTimelineState(ctx);

        return ctx;
    }

    private static void EnforceRawVideoOriginalAudioGuard(AppRenderEngineConnector.VideoStoryBuildContext context)
    {
        // The guard acts only in video source mode when RawVideoUseOriginalAudio is set on the
        // render overlay.
        if (context?.RenderVs is null || !context.VideoSourceMode)
            return;

        bool forceOriginalAudio = context.RenderVs.RawVideoUseOriginalAudio;
        if (!forceOriginalAudio)
        {
            return;
        }

        int forced = 0;

        // Only video-clip units whose source file exists are changed, to original audio, speed 1.0
        // and no loop. The logged count covers these units and excludes the clips changed below.
        foreach (var unit in context.AdaptiveVideoUnits)
        {
            if (unit is null || !unit.IsVideoClip || !unit.HasExistingSourcePath())
                continue;

            unit.UseOriginalAudio = true;
            unit.PlaybackSpeed = 1.0;
            unit.LoopMode = VideoStoryLoopMode.None;
            forced++;
        }

        if (context.RenderVs.Clips is not null)
        {
            foreach (var clip in context.RenderVs.Clips)
            {
                // Clips are likewise skipped unless their video file exists on disk.
                if (clip is null || string.IsNullOrWhiteSpace(clip.VideoPath) || !System.IO.File.Exists(clip.VideoPath))
                    continue;

                clip.UseOriginalAudio = true;
                clip.PlaybackSpeed = 1.0;
                clip.LoopMode = VideoStoryLoopMode.None;
            }
        }

        Log.Information(
            "[SD_RAW_VIDEO_ORIGINAL_AUDIO_PRESERVED] Card={CardId} Units={Units} KeepOriginalAudio=true Policy=RawVideoSourceFinalRender",
            context.Card?.Id,
            forced);
    }

    /// <summary>
    /// Adopts the card's MediaPath, then each active slide's VideoPath, as raw video units, but
    /// only when the story has no still images, raw video units or adaptive video units. Files that
    /// are missing, not video, or repeated are skipped.
    /// </summary>
    private static List<StoryMediaUnit> ResolveCardVideoSlideMediaUnits(ObdemexCardData card, VideoStoryCardData story)
    {
        var results = new List<StoryMediaUnit>();
        if (card is null || story is null)
            return results;

        // includeDisabled is true, so even disabled stills or units block adoption.
        bool hasStillSequence = story.GetOrderedStillImagePaths(includeDisabled: true).Any();
        bool hasRawVideoSequence = story
            .GetRawVideoSourceMediaUnits(includeDisabled: true)
            .Any(x => x is not null && x.IsVideoClip && x.HasExistingSourcePath() && x.ResolvedDurationSeconds > 0.001);
        bool hasAdaptiveVideoSequence = story
            .GetPreferredAdaptiveStoryMediaUnits(includeDisabled: true)
            .Any(x => x is not null && x.IsVideoClip && x.HasExistingSourcePath() && x.ResolvedDurationSeconds > 0.001);

        // HARD RULE #2: still images / panning owns the render.
        // A Card video may remain stored as the background/source, but it must not
        // hijack or silently become the animated render unit when a still sequence exists.
        if (hasStillSequence || hasRawVideoSequence || hasAdaptiveVideoSequence)
        {
            return results;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void TryAddVideoUnit(string? rawPath, string source)
        {
            if (string.IsNullOrWhiteSpace(rawPath) || !IsRenderVideoPath(rawPath))
                return;
            if (!File.Exists(rawPath))
                return;
            // Duplicates are detected by full path, ignoring case, so the same file reached
            // through two spellings is added once.
            if (!seen.Add(Path.GetFullPath(rawPath)))
                return;

            // OrderIndex equals the unit's position in results. The duration comes from the probe
            // and is 0 when probing fails.
            results.Add(new StoryMediaUnit
            {
                SourcePath = rawPath,
                Category = StoryMediaCategory.LoopingVideo1,
                SourceType = StoryMediaSourceType.VideoClip,
                LoopMode = VideoStoryLoopMode.None,
                DisplayName = Path.GetFileNameWithoutExtension(rawPath),
                OrderIndex = results.Count,
                IsEnabled = true,
                IsHiddenFromManagement = false,
                IsUserHidden = false,
                UseAsPrimaryCandidate = true,
                AllowAutoUse = true,
                ResolvedDurationSeconds = ProbeVideoDurationSecondsForRender(rawPath)
            });
            Log.Information(
                "[VS_BUILD_CARD_VIDEO_SOURCE_ADOPTED] Card={CardId} Source={Source} Path={Path} ReasonNoStill=true",
                card.Id,
                source,
                rawPath);
        }

        TryAddVideoUnit(card.MediaPath, "card video");
        if (card.Slides is not null)
        {
            foreach (var slide in card.Slides.Where(s => s is not null && s.IsActive))
            {
                TryAddVideoUnit(slide.VideoPath, "card video slide");
            }
        }

        if (results.Count > 0)
        {
            Log.Information(
                "[VS_BUILD_CARD_VIDEO_SOURCE_ADOPTED] Card={CardId} Count={Count} First={First}",
                card.Id,
                results.Count,
                results[0].SourcePath);
        }

        return results;
    }

    /// <summary>
    /// Marks the overlay as a primary raw-video sequence in unit order. Each unit then reuses the
    /// clip whose full path matches, ignoring case, or appends a new clip.
    /// </summary>
    private static void ApplyCardVideoSlideUnitsToRenderOverlay(
        VideoStoryCardData renderVs,
        IReadOnlyList<StoryMediaUnit>? cardVideoSlideUnits)
    {
        if (renderVs is null || cardVideoSlideUnits is null || cardVideoSlideUnits.Count == 0)
            return;

        renderVs.PrimaryVideoSequenceEnabled = true;
        renderVs.RawVideoSourceEnabled = true;
        renderVs.RawVideoUseOriginalAudio = renderVs.RawVideoUseOriginalAudio;
        renderVs.SetOrderedPrimaryVideoPaths(cardVideoSlideUnits.Select(x => x.SourcePath));

        renderVs.Clips ??= new System.Collections.ObjectModel.ObservableCollection<VideoStoryClipData>();
        foreach (var unit in cardVideoSlideUnits)
        {
            if (unit is null || string.IsNullOrWhiteSpace(unit.SourcePath))
                continue;

            var clip = renderVs.Clips.FirstOrDefault(x =>
                x is not null &&
                !string.IsNullOrWhiteSpace(x.VideoPath) &&
                string.Equals(SafeFullPath(x.VideoPath), SafeFullPath(unit.SourcePath), StringComparison.OrdinalIgnoreCase));

            if (clip is null)
            {
                // A new clip always uses original audio. A matched existing clip instead takes the
                // overlay's RawVideoUseOriginalAudio flag.
                renderVs.Clips.Add(new VideoStoryClipData
                {
                    OrderIndex = renderVs.Clips.Count,
                    VideoPath = unit.SourcePath,
                    TargetDurationSeconds = unit.SourceDurationSeconds,
                    PlaybackSpeed = 1.0,
                    UseOriginalAudio = true,
                    LoopMode = VideoStoryLoopMode.None
                });
            }
            else
            {
                clip.TargetDurationSeconds = unit.SourceDurationSeconds;
                clip.PlaybackSpeed = 1.0;
                clip.UseOriginalAudio = renderVs.RawVideoUseOriginalAudio;
                clip.LoopMode = VideoStoryLoopMode.None;
            }
        }
    }

    /// <summary>
    /// When GetFullPath throws, the trimmed input is returned, so the clip matching above still
    /// compares paths instead of failing. A null path gives an empty string.
    /// </summary>
    private static string SafeFullPath(string path)
    {
        try { return Path.GetFullPath(path); }
        catch { return path?.Trim() ?? string.Empty; }
    }

    /// <summary>
    /// Returns 0 for a blank or missing path, for any probe exception, and for durations of 1 ms or
    /// less.
    /// </summary>
    private static double ProbeVideoDurationSecondsForRender(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return 0.0;

            var seconds = FfmpegHelper.ProbeAudioDurationSeconds(path);
            return seconds > 0.001 ? seconds : 0.0;
        }
        catch
        {
            return 0.0;
        }
    }

    /// <summary>
    /// Matches the lowercased extension against a fixed set of video types. A path with no
    /// extension yields an empty string and is rejected.
    /// </summary>
    private static bool IsRenderVideoPath(string path)
    {
        string ext = Path.GetExtension(path)?.ToLowerInvariant() ?? string.Empty;
        return ext is ".mp4" or ".mov" or ".m4v" or ".avi" or ".wmv" or ".mkv" or ".webm";
    }
}
