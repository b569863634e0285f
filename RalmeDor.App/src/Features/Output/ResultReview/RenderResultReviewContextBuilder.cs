/*
 * Turns a finished render of a card into the data a result-review screen needs, and into a
 * versioned snapshot of that data. Build rejects a null card or an output that is not an existing
 * file. It then maps the card kind, finds a "before" video to compare against, and derives badges,
 * a summary, labels and edit routes from the kind and the card's story or beat data. BuildSnapshot
 * takes that context plus the same card and flattens it, checking caption files and re-running the
 * story or beat lookups against the disk at snapshot time. Every path goes through
 * ResolveExistingFullPath, so a path that is blank, invalid or not an existing file counts as
 * absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalmeDor.App.Publishing.Models;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Output.ResultReview;

public sealed class RenderResultReviewContextBuilder
{
    /// <summary>
    /// Shared by all static helpers; every entry carries a Component property set to the class name
    /// so review-context logs can be filtered together.
    /// </summary>
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext("Component", nameof(RenderResultReviewContextBuilder));

    /// <summary>
    /// Returns null, rather than throwing, when there is no card or no render file on disk, so
    /// callers only need a null check before showing the review.
    /// </summary>
    public RenderResultReviewContext? Build(
        ObdemexCardData? card,
        Guid jobId,
        string? outputPath,
        PublishDraft? draft)
    {
        if (card == null)
        {
            return null;
        }

        // The raw output path may be relative or stale; the full path returned here is what the
        // draft and the context store, so later steps never see the caller's original string.
        var fullOutputPath = ResolveExistingFullPath(outputPath);
        if (string.IsNullOrWhiteSpace(fullOutputPath))
        {
            Log.Debug(
                "[RESULT_REVIEW_CONTEXT_SKIP] Card={CardId} Reason=OutputMissing Output={Output}",
                card.Id,
                outputPath ?? string.Empty);
            return null;
        }

        // A missing draft is created here, with a new id and the caption sidecars that the
        // subtitle assembler wrote next to the output (same name, .srt/.vtt) when they exist.
        // Either way the card id and output path are written onto the draft, so a passed-in draft
        // is changed and always points at this render.
        draft ??= new PublishDraft
        {
            DraftId = Guid.NewGuid(),
            CardId = card.Id,
            OutputVideoPath = fullOutputPath,
            CaptionsPath = ExistingOrNull(Path.ChangeExtension(fullOutputPath, ".srt")),
            VttCaptionsPath = ExistingOrNull(Path.ChangeExtension(fullOutputPath, ".vtt"))
        };

        draft.CardId = card.Id;
        draft.OutputVideoPath = fullOutputPath;

        // The kind is resolved once and passed to every helper, so each must treat Unknown like
        // the standard fallback; Ranking and Standard also take the generic branches everywhere
        // except the fallback title.
        var cardKind = ResolveCardKind(card.Kind);
        // The before-source has to be resolved first because both the badges and the summary
        // depend on whether a comparison path was found.
        var before = ResolveBefore(card, cardKind);
        var badges = BuildBadges(card, cardKind, draft, before.Path);
        var routes = BuildRoutes(card, cardKind);

        var context = new RenderResultReviewContext
        {
            CardId = card.Id,
            JobId = jobId,
            CardKind = cardKind,
            CardTitle = string.IsNullOrWhiteSpace(card.Title)
                ? ResolveFallbackTitle(cardKind)
                : card.Title.Trim(),
            OutputVideoPath = fullOutputPath,
            BeforeVideoPath = before.Path,
            BeforeStartSeconds = before.StartSeconds,
            BeforeLabel = before.Label,
            AfterLabel = ResolveAfterLabel(cardKind),
            SourceLabel = before.SourceLabel,
            ResultSummary = BuildResultSummary(card, cardKind, before.Path, badges),
            Draft = draft,
            Badges = badges,
            EditRoutes = routes
        };

        Log.Information(
            "[RESULT_REVIEW_CONTEXT_BUILT] Card={CardId} Kind={Kind} Before={Before} Output={Output} Routes={Routes}",
            context.CardId,
            context.CardKind,
            context.BeforeVideoPath ?? string.Empty,
            context.OutputVideoPath,
            context.EditRoutes?.Count ?? 0);

        return context;
    }

    /// <summary>
    /// Despite the nullable return type, this method returns a snapshot for any context; the card
    /// argument is read only for the story or beat sub-snapshot and should be the card the context
    /// was built from.
    /// </summary>
    public RenderResultSnapshot? BuildSnapshot(RenderResultReviewContext context, ObdemexCardData card)
    {
        var snapshot = new RenderResultSnapshot
        {
            Version = 1,
            CreatedAtUtc = DateTime.UtcNow,
            CardId = context.CardId,
            JobId = context.JobId,
            CardKind = context.CardKind.ToString(),
            CardTitle = context.CardTitle ?? string.Empty,
            OutputVideoPath = context.OutputVideoPath ?? string.Empty,
            BeforeVideoPath = context.BeforeVideoPath,
            BeforeStartSeconds = context.BeforeStartSeconds,
            BeforeLabel = context.BeforeLabel ?? string.Empty,
            AfterLabel = context.AfterLabel ?? string.Empty,
            CaptionsPath = ExistingOrNull(context.Draft?.CaptionsPath),
            VttCaptionsPath = ExistingOrNull(context.Draft?.VttCaptionsPath),
            PublishDraftPath = null,
            Badges = (context.Badges ?? Array.Empty<RenderResultBadge>())
                .Select(x => x.Label)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList(),
            Warnings = context.Draft?.Warnings?.Where(x => !string.IsNullOrWhiteSpace(x)).ToList()
                ?? new List<string>()
        };

        // At most one sub-snapshot is filled: a story card without story data, or a ranking,
        // standard or unknown card, gets neither Story nor Beat.
        if (context.CardKind == RenderResultReviewCardKind.StoryCard &&
            card.VideoStory != null)
        {
            snapshot.Story = BuildStorySnapshot(card.VideoStory);
        }
        else if (context.CardKind == RenderResultReviewCardKind.BeatCard &&
                 card.BeatMusic != null)
        {
            snapshot.Beat = BuildBeatSnapshot(card.BeatMusic);
        }

        return snapshot;
    }

    /// <summary>
    /// Any card kind not listed, including values added to the enum later, maps to Unknown and so
    /// gets the generic route, summary and labels.
    /// </summary>
    private static RenderResultReviewCardKind ResolveCardKind(ObdemexCardKind kind)
    {
        return kind switch
        {
            ObdemexCardKind.VideoStory => RenderResultReviewCardKind.StoryCard,
            ObdemexCardKind.BeatMusic => RenderResultReviewCardKind.BeatCard,
            ObdemexCardKind.Ranking => RenderResultReviewCardKind.RankingCard,
            ObdemexCardKind.Standard => RenderResultReviewCardKind.StandardCard,
            _ => RenderResultReviewCardKind.Unknown
        };
    }

    /// <summary>
    /// Story and beat cards have their own lookup chains; every other kind tries the card's video
    /// path, then its media path, and keeps the "Source media" source label even when neither file
    /// exists.
    /// </summary>
    private static BeforeResult ResolveBefore(ObdemexCardData card, RenderResultReviewCardKind cardKind)
    {
        if (cardKind == RenderResultReviewCardKind.StoryCard)
        {
            return ResolveStoryBefore(card.VideoStory);
        }

        if (cardKind == RenderResultReviewCardKind.BeatCard)
        {
            return ResolveBeatBefore(card.BeatMusic);
        }

        var fallback = ResolveExistingFullPath(card.VideoPath) ?? ResolveExistingFullPath(card.MediaPath);
        return new BeforeResult(
            fallback,
            string.IsNullOrWhiteSpace(fallback) ? "Before unavailable" : "Original source",
            "Source media");
    }

    /// <summary>
    /// Tries three sources in priority order: the base-motion preview, the raw video source, then
    /// the first adaptive media unit that is a video clip with an existing file; only the first hit
    /// is used.
    /// </summary>
    private static BeforeResult ResolveStoryBefore(VideoStoryCardData? story)
    {
        if (story == null)
        {
            return new BeforeResult(null, "Before unavailable", "Story source unavailable");
        }

        var basePreview = ResolveExistingFullPath(story.SceneDirectorBasePreviewPath);
        if (!string.IsNullOrWhiteSpace(basePreview))
        {
            // The freshness flag changes only the wording; a stale preview is still used as the
            // comparison when its file exists.
            var label = story.SceneDirectorBasePreviewFresh ? "Base motion" : "Base motion preview";
            var sourceLabel = story.SceneDirectorBasePreviewFresh
                ? "Base motion before final polish"
                : "Last available base motion preview before final polish";
            return new BeforeResult(basePreview, label, sourceLabel);
        }

        var rawVideo = ResolveExistingFullPath(story.GetRawVideoSourcePath(allowGeneratedArtifactFallback: true));
        if (!string.IsNullOrWhiteSpace(rawVideo))
        {
            return new BeforeResult(rawVideo, "Original clip", "Raw clip before Obvovo polish");
        }

        // Reading the adaptive media units may throw; the exception is logged at debug level and
        // the method falls through to the "unavailable" result instead of failing the whole
        // review.
        try
        {
            var firstVideo = story.GetPreferredAdaptiveStoryMediaUnits(allowGeneratedArtifactFallback: true)
                .FirstOrDefault(x => x != null && x.IsVideoClip && File.Exists(x.SourcePath));
            if (firstVideo != null)
            {
                return new BeforeResult(Path.GetFullPath(firstVideo.SourcePath), "Source clip", "First video source before final polish");
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[RESULT_REVIEW_STORY_BEFORE_RESOLVE_FAIL]");
        }

        return new BeforeResult(null, "Before unavailable", "No video before-source was available");
    }

    /// <summary>
    /// The original uploaded clip is preferred because it is the only source that carries a start
    /// offset; the three previews that follow are compared from their beginning.
    /// </summary>
    private static BeforeResult ResolveBeatBefore(BeatMusicCardData? beat)
    {
        if (beat == null)
        {
            return new BeforeResult(null, "Before unavailable", "Beat source unavailable");
        }

        if (TryResolveOriginalBeatVideo(beat, out var originalClip, out var originalStart, out var originalResolveSource))
        {
            // Offsets up to 0.05 s are treated as the clip start and not mentioned; 12.34567 s
            // becomes " · starts at 12.346s" because the format keeps at most three decimals.
            var jump = originalStart > 0.05 ? $" · starts at {originalStart:0.###}s" : string.Empty;
            return new BeforeResult(
                originalClip,
                "Original clip",
                $"Uploaded clip before Obvovo beat result{jump} · {originalResolveSource}",
                originalStart);
        }

        var selectedPreview = ResolveExistingFullPath(beat.BeatLabSelectedVariantPreviewPath);
        if (!string.IsNullOrWhiteSpace(selectedPreview))
        {
            return new BeforeResult(
                selectedPreview,
                "Selected preview",
                "No original source window was available; comparing against the selected preview.");
        }

        var committedPreview = ResolveExistingFullPath(beat.BeatLabCommittedMixPreviewPath);
        if (!string.IsNullOrWhiteSpace(committedPreview))
        {
            return new BeforeResult(
                committedPreview,
                "Beat Lab preview",
                "No original source window was available; comparing against the Beat Lab preview.");
        }

        var lastPreview = ResolveExistingFullPath(beat.LastPreviewPath);
        if (!string.IsNullOrWhiteSpace(lastPreview))
        {
            return new BeforeResult(
                lastPreview,
                "Preview",
                "No original source window was available; comparing against the last generated preview.");
        }

        return new BeforeResult(null, "Before unavailable", "No video before-source was available");
    }

    /// <summary>
    /// Badge order is fixed: comparison first, then kind-specific badges, then captions, and "Final
    /// MP4 ready" always last.
    /// </summary>
    private static IReadOnlyList<RenderResultBadge> BuildBadges(
        ObdemexCardData card,
        RenderResultReviewCardKind cardKind,
        PublishDraft draft,
        string? beforePath)
    {
        var badges = new List<RenderResultBadge>();

        if (!string.IsNullOrWhiteSpace(beforePath))
        {
            badges.Add(new RenderResultBadge("Before/After ready", "A comparison source was found.", "success"));
        }

        if (cardKind == RenderResultReviewCardKind.StoryCard)
        {
            // This tests the stored base-preview path string and the fresh flag only, so it can
            // differ from which source ResolveStoryBefore picked.
            if (card.VideoStory?.SceneDirectorBasePreviewFresh == true &&
                !string.IsNullOrWhiteSpace(card.VideoStory.SceneDirectorBasePreviewPath))
            {
                badges.Add(new RenderResultBadge("Base motion compared", "Base motion can be compared against final polish.", "success"));
            }

            if (card.VideoStory?.SceneDirectorRenderOverrideEnabled == true)
            {
                badges.Add(new RenderResultBadge("Scene Director polish", "Scene Director state is active for the final result.", "info"));
            }
        }
        else if (cardKind == RenderResultReviewCardKind.BeatCard)
        {
            var beat = card.BeatMusic;
            if (!string.IsNullOrWhiteSpace(beat?.BeatLabSelectedVariantRecipe))
            {
                badges.Add(new RenderResultBadge("4-version result", "Selected variant recipe is preserved.", "success"));
            }

            if (!string.IsNullOrWhiteSpace(beat?.BeatLabCommittedMixSignature))
            {
                badges.Add(new RenderResultBadge("Beat Lab mix", "Committed Beat Lab mix is preserved.", "success"));
            }

            // Counts effect chips that are user-owned or user-locked; a null chip list counts as
            // zero, so no badge is added.
            if ((beat?.EffectChips?.Count(x => x.IsUserOwned || x.UserLocked) ?? 0) > 0)
            {
                badges.Add(new RenderResultBadge("Manual FX preserved", "User-owned effects stay attached to the card.", "success"));
            }
        }

        if (HasCaptionFile(draft))
        {
            badges.Add(new RenderResultBadge("Captions ready", "SRT or VTT sidecar was found.", "success"));
        }

        // Added unconditionally; when reached through Build, the output file has already been
        // confirmed to exist.
        badges.Add(new RenderResultBadge("Final MP4 ready", "The final render file exists.", "success"));
        return badges;
    }

    /// <summary>
    /// Story and beat cards get three routes each and every other kind gets one; all routes share
    /// the same true flag and empty string, differing only in kind, texts and the dotted key.
    /// </summary>
    private static IReadOnlyList<RenderResultReviewEditRoute> BuildRoutes(
        ObdemexCardData card,
        RenderResultReviewCardKind cardKind)
    {
        var routes = new List<RenderResultReviewEditRoute>();

        if (cardKind == RenderResultReviewCardKind.StoryCard)
        {
            routes.Add(new RenderResultReviewEditRoute(
                RenderResultReviewEditRouteKind.StoryEditEffects,
                "Edit effects / polish",
                "Open the Story Card for Scene Director polish without rebuilding from scratch.",
                true,
                string.Empty,
                "story.effects"));
            routes.Add(new RenderResultReviewEditRoute(
                RenderResultReviewEditRouteKind.StoryChangeBaseMotion,
                "Change base motion",
                "Continue from the saved Story Card state and adjust base motion.",
                true,
                string.Empty,
                "story.baseMotion"));
            routes.Add(new RenderResultReviewEditRoute(
                RenderResultReviewEditRouteKind.StoryCaptionsPublish,
                "Captions / publish text",
                "Open publish-related editing for this rendered result.",
                true,
                string.Empty,
                "story.captionsPublish"));
        }
        else if (cardKind == RenderResultReviewCardKind.BeatCard)
        {
            routes.Add(new RenderResultReviewEditRoute(
                RenderResultReviewEditRouteKind.BeatOpenFourVariants,
                "Try another version",
                "Go back to the Beat Card options with your current work preserved.",
                true,
                string.Empty,
                "beat.fourVariants"));
            routes.Add(new RenderResultReviewEditRoute(
                RenderResultReviewEditRouteKind.BeatOpenBeatLab,
                "Fine-tune effects",
                "Open Beat Lab on the same card state instead of starting over.",
                true,
                string.Empty,
                "beat.beatLab"));
            routes.Add(new RenderResultReviewEditRoute(
                RenderResultReviewEditRouteKind.BeatChangeSegment,
                "Change clip / music segment",
                "Focus the Beat Card so segment and source choices can be adjusted.",
                true,
                string.Empty,
                "beat.segment"));
        }
        else
        {
            routes.Add(new RenderResultReviewEditRoute(
                RenderResultReviewEditRouteKind.GenericFocusCard,
                "Focus card",
                "Return to the source card with its settings preserved.",
                true,
                string.Empty,
                "generic.focus"));
        }

        return routes;
    }

    /// <summary>
    /// Each stored path is checked on disk again, so a file that vanished since the review was
    /// built is saved as null; the committed snapshot object itself is reduced to a presence flag.
    /// </summary>
    private static StoryResultSnapshot BuildStorySnapshot(VideoStoryCardData story)
    {
        return new StoryResultSnapshot
        {
            RawVideoSourcePath = ExistingOrNull(story.GetRawVideoSourcePath(allowGeneratedArtifactFallback: true)),
            SceneDirectorBasePreviewPath = ExistingOrNull(story.SceneDirectorBasePreviewPath),
            SceneDirectorBasePreviewFresh = story.SceneDirectorBasePreviewFresh,
            SceneDirectorCommittedSnapshotPresent = story.SceneDirectorCommittedSnapshot != null,
            SceneDirectorRenderOverrideEnabled = story.SceneDirectorRenderOverrideEnabled,
            SceneDirectorProjectionSummary = story.SceneDirectorProjectionSummary ?? string.Empty
        };
    }

    private static BeatResultSnapshot BuildBeatSnapshot(BeatMusicCardData beat)
    {
        // The original-clip lookup runs again instead of reusing the context's before path,
        // because the context may show a preview as its before video.
        var hasOriginal = TryResolveOriginalBeatVideo(
            beat,
            out var originalClip,
            out var originalStart,
            out var originalResolveSource);

        return new BeatResultSnapshot
        {
            OriginalClipPath = hasOriginal ? originalClip : null,
            OriginalClipStartSeconds = originalStart,
            OriginalClipResolveSource = originalResolveSource,
            MusicAudioPath = ExistingOrNull(beat.MusicAudioPath),
            SelectedVariant = beat.SelectedVariant ?? string.Empty,
            BeatLabSelectedVariantRecipe = beat.BeatLabSelectedVariantRecipe ?? string.Empty,
            BeatLabSelectedVariantPreviewPath = ExistingOrNull(beat.BeatLabSelectedVariantPreviewPath) ?? string.Empty,
            BeatLabCommittedMixPreviewPath = ExistingOrNull(beat.BeatLabCommittedMixPreviewPath) ?? string.Empty,
            BeatLabCommittedMixSignature = beat.BeatLabCommittedMixSignature ?? string.Empty,
            BeatLabDraftRevision = beat.BeatLabDraftRevision,
            EffectChipCount = beat.EffectChips?.Count ?? 0,
            UserOwnedEffectCount = beat.EffectChips?.Count(x => x.IsUserOwned || x.UserLocked) ?? 0
        };
    }

    /// <summary>
    /// The badges parameter is not read; the text depends only on the kind, the before path and the
    /// story's fresh flag.
    /// </summary>
    private static string BuildResultSummary(
        ObdemexCardData card,
        RenderResultReviewCardKind cardKind,
        string? beforePath,
        IReadOnlyList<RenderResultBadge> badges)
    {
        if (cardKind == RenderResultReviewCardKind.StoryCard)
        {
            // The base-motion wording needs both a before path and a fresh base preview; otherwise
            // a story card gets the generic story text.
            if (!string.IsNullOrWhiteSpace(beforePath))
            {
                if (card.VideoStory?.SceneDirectorBasePreviewFresh == true)
                {
                    return "Compare base motion against the final Obvovo polish, then decide whether to publish or continue editing.";
                }
            }

            return "Review the finished Story Short and continue from the same card if it still needs polish.";
        }

        if (cardKind == RenderResultReviewCardKind.BeatCard)
        {
            return "Compare the original clip with the Obvovo version, then post it or keep polishing.";
        }

        return "Review the finished Obvovo result, then publish, rerender, or return to the source card.";
    }

    private static string ResolveAfterLabel(RenderResultReviewCardKind cardKind)
    {
        return cardKind switch
        {
            RenderResultReviewCardKind.StoryCard => "Obvovo final",
            RenderResultReviewCardKind.BeatCard => "Obvovo beat result",
            _ => "Obvovo result"
        };
    }

    /// <summary>
    /// Ranking cards get their own fallback title but share the generic after label in
    /// ResolveAfterLabel.
    /// </summary>
    private static string ResolveFallbackTitle(RenderResultReviewCardKind cardKind)
    {
        return cardKind switch
        {
            RenderResultReviewCardKind.StoryCard => "Story Short",
            RenderResultReviewCardKind.BeatCard => "Beat Short",
            RenderResultReviewCardKind.RankingCard => "Ranking Short",
            _ => "Obvovo Short"
        };
    }

    /// <summary>
    /// Either sidecar is enough, and both are checked on disk now, so draft paths naming deleted
    /// files do not count.
    /// </summary>
    private static bool HasCaptionFile(PublishDraft? draft)
    {
        return !string.IsNullOrWhiteSpace(ExistingOrNull(draft?.CaptionsPath)) ||
               !string.IsNullOrWhiteSpace(ExistingOrNull(draft?.VttCaptionsPath));
    }

    /// <summary>
    /// Returns the full path of the first candidate that exists, skipping blank or invalid entries;
    /// a null sequence yields null instead of throwing.
    /// </summary>
    private static string? FirstExisting(IEnumerable<string?> paths)
    {
        foreach (var candidate in paths ?? Enumerable.Empty<string?>())
        {
            var full = ResolveExistingFullPath(candidate);
            if (!string.IsNullOrWhiteSpace(full))
            {
                return full;
            }
        }

        return null;
    }

    /// <summary>
    /// Fallback chain, first hit wins: selected variant source windows, then the preview state
    /// whose name matches the selected variant (case-insensitive), then the active remix
    /// candidate's windows, then media slots, then plain clip paths; each attempt overwrites the
    /// out values.
    /// </summary>
    private static bool TryResolveOriginalBeatVideo(
        BeatMusicCardData beat,
        out string path,
        out double startSeconds,
        out string resolveSource)
    {
        path = string.Empty;
        startSeconds = 0d;
        resolveSource = string.Empty;

        if (TryResolveOriginalBeatWindow(
                beat.BeatLabSelectedVariantSourceWindows,
                "selected variant source window",
                out path,
                out startSeconds,
                out resolveSource))
        {
            return true;
        }

        // A null state list or no matching name gives a null state, which the window helper treats
        // as an empty set of windows.
        var selectedState = beat.VariantPreviewStates?.FirstOrDefault(
            x => string.Equals(x.Name, beat.SelectedVariant, StringComparison.OrdinalIgnoreCase));

        if (TryResolveOriginalBeatWindow(
                selectedState?.SourceWindows,
                "selected variant state window",
                out path,
                out startSeconds,
                out resolveSource))
        {
            return true;
        }

        if (TryResolveOriginalBeatWindow(
                beat.ActiveRemixCandidate?.SourceWindows,
                "active remix source window",
                out path,
                out startSeconds,
                out resolveSource))
        {
            return true;
        }

        if (TryResolveOriginalBeatSlot(beat.MediaSlots, out path, out startSeconds, out resolveSource))
        {
            return true;
        }

        var clipPath = FirstExistingOriginalBeatPath(beat.ClipPaths);
        if (!string.IsNullOrWhiteSpace(clipPath))
        {
            path = clipPath;
            // Plain clip paths carry no timing, so the comparison starts at the beginning of the
            // file.
            startSeconds = 0d;
            resolveSource = "clip path";
            return true;
        }

        return false;
    }

    private static bool TryResolveOriginalBeatWindow(
        IEnumerable<BeatMusicCandidateSourceWindow>? windows,
        string sourceName,
        out string path,
        out double startSeconds,
        out string resolveSource)
    {
        path = string.Empty;
        startSeconds = 0d;
        resolveSource = string.Empty;

        // Picks the earliest window on the timeline with ties broken by source start. For windows
        // at timeline 4 s and 0 s, the 0 s one wins if its source qualifies; windows whose source
        // is not an original video are skipped, not treated as failure.
        var window = (windows ?? Array.Empty<BeatMusicCandidateSourceWindow>())
            .Where(x => x != null)
            .OrderBy(x => x.TimelineStartSeconds)
            .ThenBy(x => x.SourceStartSeconds)
            .FirstOrDefault(x => IsOriginalBeatVideoPath(x.SourcePath));

        if (window == null)
        {
            return false;
        }

        path = ResolveExistingFullPath(window.SourcePath) ?? string.Empty;
        // A negative source start is clamped, so -0.2 s becomes 0 s.
        startSeconds = Math.Max(0d, window.SourceStartSeconds);
        resolveSource = sourceName;
        return !string.IsNullOrWhiteSpace(path);
    }

    private static bool TryResolveOriginalBeatSlot(
        IEnumerable<BeatMusicMediaSlot>? slots,
        out string path,
        out double startSeconds,
        out string resolveSource)
    {
        path = string.Empty;
        startSeconds = 0d;
        resolveSource = string.Empty;

        // Same selection rule as the window helper, with slot start and source offset in place of
        // the timeline and source start.
        var slot = (slots ?? Array.Empty<BeatMusicMediaSlot>())
            .Where(x => x != null)
            .OrderBy(x => x.StartSeconds)
            .ThenBy(x => x.SourceOffsetSeconds)
            .FirstOrDefault(x => IsOriginalBeatVideoPath(x.SourcePath));

        if (slot == null)
        {
            return false;
        }

        path = ResolveExistingFullPath(slot.SourcePath) ?? string.Empty;
        startSeconds = Math.Max(0d, slot.SourceOffsetSeconds);
        resolveSource = "media slot source";
        return !string.IsNullOrWhiteSpace(path);
    }

    /// <summary>
    /// Returns the first candidate that is an existing original video file, in the order given, and
    /// ignores later entries.
    /// </summary>
    private static string? FirstExistingOriginalBeatPath(IEnumerable<string?> paths)
    {
        foreach (var candidate in paths ?? Enumerable.Empty<string?>())
        {
            if (!IsOriginalBeatVideoPath(candidate))
            {
                continue;
            }

            return ResolveExistingFullPath(candidate);
        }

        return null;
    }

    private static bool IsOriginalBeatVideoPath(string? path)
    {
        var full = ResolveExistingFullPath(path);
        if (string.IsNullOrWhiteSpace(full))
        {
            return false;
        }

        // The extension is lower-cased first, so "clip.MOV" passes; anything outside the six
        // listed video types, such as an audio file, is rejected.
        var extension = Path.GetExtension(full).ToLowerInvariant();
        if (extension is not ".mp4" and not ".mov" and not ".mkv" and not ".webm" and not ".m4v" and not ".avi")
        {
            return false;
        }

        // The file must exist, have a video extension and not look generated; all three are needed
        // so a rendered preview is never offered as the original clip.
        return !LooksLikeGeneratedBeatPath(full);
    }

    private static bool LooksLikeGeneratedBeatPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Backslashes are turned into forward slashes so the folder checks match Windows and Unix
        // paths alike; for example "C:\x\Temp\BeatMusicPreview\a.mp4" contains
        // "/Temp/BeatMusicPreview/".
        var normalized = path.Replace('\\', '/');
        var fileName = Path.GetFileName(normalized);

        // Folder markers are matched against the whole path, while the name markers are matched
        // only against the file name, all case-insensitively.
        return normalized.Contains("/Temp/BeatMusicFinalCarrier/", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("/Temp/BeatMusicPreview/", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("/VariantOverlay/", StringComparison.OrdinalIgnoreCase)
               || fileName.Contains("Selected_Mix", StringComparison.OrdinalIgnoreCase)
               || fileName.Contains("Locked_Carrier", StringComparison.OrdinalIgnoreCase)
               || fileName.Contains("beat_lab_fastmix", StringComparison.OrdinalIgnoreCase)
               || fileName.Contains("beat_preview", StringComparison.OrdinalIgnoreCase)
               || fileName.Contains("Variant_", StringComparison.OrdinalIgnoreCase);
    }

    private static string? ExistingOrNull(string? path)
        => ResolveExistingFullPath(path);

    /// <summary>
    /// Relative paths are resolved against the process's current directory; any exception from path
    /// handling is swallowed and reported as null, so callers only ever see a full existing path or
    /// null.
    /// </summary>
    private static string? ResolveExistingFullPath(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            var full = Path.GetFullPath(path);
            return File.Exists(full) ? full : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Path is null when nothing was found; Label feeds BeforeLabel and SourceLabel explains the
    /// choice. StartSeconds stays 0 except for an original beat clip.
    /// </summary>
    private sealed record BeforeResult(
        string? Path,
        string Label,
        string SourceLabel,
        double StartSeconds = 0d);
}
