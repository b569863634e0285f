using System;
using System.Collections.Generic;
using System.IO;

using RalmeDor.Core.Obdemex.Models;

using RalmeDor.Core.Obdemex.Models.Ranking;
using RalmeDor.Core.Media.Sources;
namespace RalmeDor.App.Services.Rendering.Ranking;

/// <summary>
/// Ranking Mode renderer plan.
/// This is the ONLY input contract for the FFmpeg ranking renderer.
/// No global state. No implicit defaults. Fail-fast validation.
/// </summary>
public sealed class RankingRenderPlan
{
    public Guid CardId { get; }
    public string OutputPath { get; }

    public int Width { get; }
    public int Height { get; }
    public double Fps { get; }

    public string? HeaderImagePath { get; }

    public IReadOnlyList<RankingRenderSegment> Segments { get; }

    private RankingRenderPlan(
        Guid cardId,
        string outputPath,
        int width,
        int height,
        double fps,
        string? headerImagePath,
        IReadOnlyList<RankingRenderSegment> segments)
    {
        CardId = cardId;
        OutputPath = outputPath;
        Width = width;
        Height = height;
        Fps = fps;
        HeaderImagePath = headerImagePath;
        Segments = segments;
    }

    /// <summary>
    /// Build a renderable plan from a ranking card config.
    /// Throws on any ambiguity (fail-fast).
    /// </summary>
    public static RankingRenderPlan BuildFromCardOrThrow(
        ObdemexCardData card,
        string outputPath,
        int width,
        int height,
        double fps)
    {
        if (card == null) throw new ArgumentNullException(nameof(card));
        if (string.IsNullOrWhiteSpace(outputPath)) throw new ArgumentNullException(nameof(outputPath));

        if (width <= 0 || height <= 0)
            throw new InvalidOperationException("[RC_PLAN_INVALID] Width/Height must be > 0.");

        // A zero or negative fps falls back to 30 instead of failing, unlike width and height.
        if (fps <= 0)
            fps = 30.0;

        // 1) Structural validation (already exists in ObdemexCardData)
        if (!card.ValidateRanking(out var reason))
        {
            Serilog.Log.Error("[RC_VALIDATE] Card={CardId} Reason={Reason}. Fix: Ensure at least one playable slot exists. and trims are valid.",
                card.Id, reason);
            throw new InvalidOperationException($"[RC_VALIDATE] Card={card.Id}. {reason}");
        }

        // 2) Build ordered segments from ordered slots
        // We rely on OrderedSlotsAscending to be the single source of truth for ranking order.
        var segs = new List<RankingRenderSegment>();

        // Segment order, and therefore input order in FFmpeg, is the order of
        // OrderedSlotsAscending; null slots are skipped.
        foreach (var slot in card.OrderedSlotsAscending)
        {
            if (slot == null) continue;

            // Only local file sources are supported by the FFmpeg render path.
            if (slot.Source.Kind == SourceRefKind.Url)
            {
                Serilog.Log.Error(
                    "[RC_URL_UNSUPPORTED] Card={CardId} Rank={Rank} Url={Url}. Fix: Implement 6E.2 Download + 6E.3 Cache first.",
                    card.Id, slot.RankNumber, slot.Source.Value);
                throw new SourceErrorException(
                    SourceErrorCode.NotImplemented,
                    $"URL sources are not implemented yet (6E.2+). Card={card.Id} Rank={slot.RankNumber}.",
                    sourceId: slot.Source.StableId);
            }

            // Local file source
            if (string.IsNullOrWhiteSpace(slot.Source.Value) || !File.Exists(slot.Source.Value))
            {
                Serilog.Log.Error(
                    "[RC_FILE_MISSING] Card={CardId} Rank={Rank} Path={Path}. Fix: Ensure local file exists.",
                    card.Id, slot.RankNumber, slot.Source.Value);
                throw new FileNotFoundException(
                    $"[RC_FILE_MISSING] Rank={slot.RankNumber}. Missing file: {slot.Source.Value}",
                    slot.Source.Value);
            }

            // Equal trim points are rejected too, so every segment has a positive duration.
            if (slot.TrimEndSeconds <= slot.TrimStartSeconds)
            {
                Serilog.Log.Error(
                    "[RC_TRIM_INVALID] Card={CardId} Rank={Rank} Start={Start} End={End}. Fix: Ensure TrimEndSeconds > TrimStartSeconds.",
                    card.Id, slot.RankNumber, slot.TrimStartSeconds, slot.TrimEndSeconds);
                throw new InvalidOperationException(
                    $"[RC_TRIM_INVALID] Rank={slot.RankNumber}. TrimEndSeconds must be > TrimStartSeconds.");
            }

            // MediaKind is left at its default, VideoClip, so this plan never holds Still
            // segments.
            segs.Add(new RankingRenderSegment(
                slot.RankNumber,
                slot.Source.Value,
                slot.TrimStartSeconds,
                slot.TrimEndSeconds
            // IMPORTANT: This plan is the video-clip renderer path.
            // Do not silently create Still segments here because SourcePath may be an image,
            // and the image-loop command path can hang FFmpeg.
            ));
        }

        // Reached when every slot was null.
        if (segs.Count < 1)
        {
            Serilog.Log.Error("[RC_SEGMENTS_TOO_FEW] Card={CardId} Segments={Count}. Fix: Need >= 1 segment for a ranking.",
                card.Id, segs.Count);
            throw new InvalidOperationException($"[RC_SEGMENTS_TOO_FEW] Card={card.Id} Segments={segs.Count}.");
        }

        Serilog.Log.Information("[RC_PLAN_BUILT] Card={CardId} Segments={Count} Output={Output}",
            card.Id, segs.Count, outputPath);

        return new RankingRenderPlan(
            card.Id,
            outputPath,
            width,
            height,
            fps,
            card.RankingHeader?.TitleOverlayImagePath,
            segs);
    }
}
