/*
 * Carries what a render result review needs for one finished card: identifiers, before and after
 * video paths and labels, the publish draft, badges and edit routes. The computed properties check
 * the file system on each read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalmeDor.App.Publishing.Models;

namespace RalmeDor.App.Features.Output.ResultReview;

public sealed class RenderResultReviewContext
{
    public Guid CardId { get; set; }

    public Guid JobId { get; set; }

    public RenderResultReviewCardKind CardKind { get; set; }

    public string CardTitle { get; set; } = string.Empty;

    public string OutputVideoPath { get; set; } = string.Empty;

    public string? BeforeVideoPath { get; set; }

    public double BeforeStartSeconds { get; set; }

    public string BeforeLabel { get; set; } = "Before";

    public string AfterLabel { get; set; } = "Obvovo result";

    public string? SourceLabel { get; set; } = string.Empty;

    public string ResultSummary { get; set; } = string.Empty;

    public PublishDraft Draft { get; set; } = new();

    public IReadOnlyList<RenderResultBadge> Badges { get; set; } = Array.Empty<RenderResultBadge>();

    public IReadOnlyList<RenderResultReviewEditRoute> EditRoutes { get; set; } = Array.Empty<RenderResultReviewEditRoute>();

    public bool HasValidBefore =>
        !string.IsNullOrWhiteSpace(BeforeVideoPath) &&
        File.Exists(BeforeVideoPath);

    /// <summary>
    /// Unlike the readiness scorer, this counts only the draft's own SRT and VTT paths; publish
    /// pack files are not checked.
    /// </summary>
    public bool HasCaptions =>
        (!string.IsNullOrWhiteSpace(Draft?.CaptionsPath) && File.Exists(Draft.CaptionsPath)) ||
        (!string.IsNullOrWhiteSpace(Draft?.VttCaptionsPath) && File.Exists(Draft.VttCaptionsPath));

    /// <summary>
    /// A draft whose DraftId is empty counts as no draft.
    /// </summary>
    public bool HasPublishDraft => Draft != null && Draft.DraftId != Guid.Empty;

    public string? SnapshotPath { get; set; }

    /// <summary>
    /// Joins the non-blank badge labels with a comma and space; null or empty Badges give an empty
    /// string.
    /// </summary>
    public string BadgeSummary => Badges is { Count: > 0 }
        ? string.Join(", ", Badges.Select(x => x.Label).Where(x => !string.IsNullOrWhiteSpace(x)))
        : string.Empty;
}
