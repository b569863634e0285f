using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.Ranking;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;
using Serilog;

namespace RalmeDor.Core.RenderEngineV2.Ranking;

/// <summary>
/// Builds ranking RenderJob slides from validated ranking slots.
/// </summary>
public static class RankingRenderJobBuilder
{
    /// <summary>
    /// Replaces job.Slides wholesale with one slide per non-null ranking slot. Throws before
    /// touching the job when the card fails ranking validation, a slot has no source value, or a
    /// local source file is missing.
    /// </summary>
    public static void Build(ObdemexCardData card, RenderJob job)
    {
        if (card == null)
            throw new ArgumentNullException(nameof(card));
        if (job == null)
            throw new ArgumentNullException(nameof(job));

        var slides = new List<SlideRenderInfo>();

        // ── Validate before building ──
        if (!card.ValidateRanking(out var validationError))
        {
            // Logs before throwing so the card id and validation reason stay in the log even when
            // the caller swallows the exception.
            Log.Error("[RANKING_JOB_INVALID] Card={CardId} Reason={Reason}. Fix: Ensure RankingSlots >= 2 and valid trim ranges.",
                card.Id, validationError);
            throw new InvalidOperationException($"[RANKING_JOB_INVALID] Card={card.Id}. {validationError}");
        }

        // Build the shared overlay payload
        var overlayEntries = (card.RankingSlots ?? new List<RankingSlot>())
            .OrderBy(s => s.RankNumber)
            .Select(slot => {
                // A blank slot color falls back to the default color for that rank number. The slide
                // loop below uses the same rule, so the list entry and the highlighted rank agree.
                var color = string.IsNullOrWhiteSpace(slot.RankColorHex) ? GetDefaultRankColor(slot.RankNumber) : slot.RankColorHex;
                var text = !string.IsNullOrWhiteSpace(slot.OptionalTitle) ? slot.OptionalTitle! : string.Empty;
                return new RankingOverlayPayload.RankingOverlayEntry { RankNumber = slot.RankNumber, RankColorHex = color, RankText = text };
            })
            .ToArray();

        // Build one slide per ranking slot, ordered ascending rank
        foreach (var slot in card.OrderedSlotsAscending)
        {
            // Null slots are skipped silently, so the slide count can be lower than the slot
            // count.
            if (slot == null)
                continue;

            // This is only a presence check. Only LocalFile sources are checked on disk below, so
            // other kinds pass as long as a value is set.
            if (string.IsNullOrWhiteSpace(slot.Source.Value))
            {
                Log.Error("[RANKING_JOB_SOURCE_MISSING] Card={CardId} Rank={Rank}.", card.Id, slot.RankNumber);
                throw new RalmeDor.Core.Media.Sources.SourceErrorException(
                    RalmeDor.Core.Media.Sources.SourceErrorCode.None,
                    $"Missing source path or URL. Rank={slot.RankNumber}.",
                    slot.Source.StableId,
                    null);
            }

            if (slot.Source.Kind == RalmeDor.Core.Media.Sources.SourceRefKind.LocalFile && !File.Exists(slot.Source.Value))
            {
                Log.Error("[RANKING_JOB_FILE_MISSING] Card={CardId} Rank={Rank} Path={Path}.",
                    card.Id, slot.RankNumber, slot.Source.Value);
                throw new FileNotFoundException(
                    $"[RANKING_JOB_FILE_MISSING] Rank={slot.RankNumber}. Missing file: {slot.Source.Value}",
                    slot.Source.Value);
            }

            var color = string.IsNullOrWhiteSpace(slot.RankColorHex)
                ? GetDefaultRankColor(slot.RankNumber)
                : slot.RankColorHex;

            // The slide id and the source id are both derived from the rank, so two slots with
            // the same rank produce duplicate ids. A duration of zero or less falls back to 3.0
            // seconds, which is the same as the SlideRenderInfo default.
            var slide = new SlideRenderInfo
            {
                Id = $"RANK-{slot.RankNumber}",
                Text = null,
                DurationSeconds = slot.Duration > 0 ? slot.Duration : 3.0,
                PrimarySource = new VideoMediaSource(
                    id: $"RANK-{slot.RankNumber}",
                    physicalPath: slot.Source.Value,
                    startOffsetSeconds: 0,
                    durationHintSeconds: null),
                EffectId = "EpicZoom",
            };

            // Ranking overlay behavior — controlled by HasRankingOverlay
            if (card.HasRankingOverlay)
            {
                // The header image is optional. A missing RankingHeader leaves HeaderImagePath
                // null rather than throwing.
                slide.RankingOverlay = new RankingOverlayPayload
                {
                    HeaderImagePath = card.RankingHeader?.TitleOverlayImagePath,
                    Entries = overlayEntries,
                    RankNumber = slot.RankNumber,
                    RankColorHex = color,
                    RankText = string.IsNullOrWhiteSpace(slot.OptionalTitle) ? string.Empty : slot.OptionalTitle!,
                };
            }
            else
            {
                Log.Information("[RANKING_OVERLAY_SKIPPED] Card={CardId} Reason=HasRankingOverlayFalse",
                    card.Id);
            }

            slides.Add(slide);
            Log.Information("[RANKING_JOB_SLIDE_ADDED] Card={CardId} Rank={Rank} Duration={Dur}s Source={Source}",
                card.Id, slot.RankNumber, slide.DurationSeconds, slot.SourcePathOrUrl);
        }

        // Assigned only after every slot has passed its checks, so a throw part-way leaves the
        // job's earlier slides untouched.
        job.Slides = slides;

        // The total comes from the card's own figure, not from summing the slide durations, so it
        // can differ when a slot falls back to 3.0 seconds.
        Log.Information("[RANKING_JOB_BUILT] Card={CardId} Slides={Slides} TotalDuration={Total}s",
            card.Id, slides.Count, card.TotalDurationSeconds_Ranking);
    }

    private static string GetDefaultRankColor(int rankNumber) => RankingColors.GetDefaultRankColor(rankNumber);
}
