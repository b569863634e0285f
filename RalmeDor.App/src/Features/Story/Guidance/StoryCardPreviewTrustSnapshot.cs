using System;
using System.Collections.Generic;

namespace RalmeDor.App.Features.Story.Guidance;

/// <summary>
/// What the preview panels show about how far the current preview can be trusted: whether it is
/// still fresh, which arrangement it plays, what changes make it stale, and how to repair it.
/// FreshnessBadge is "Fresh", "Stale" or "Mixed"; the Empty snapshot has no data.
/// </summary>
public sealed record StoryCardPreviewTrustSnapshot(
    string FreshnessHeadline,
    string FreshnessText,
    string TrustHeadline,
    string TrustText,
    string ChangeHeadline,
    string ChangeText,
    string FreshnessBadge,
    string TrustAccentBrush,
    string RepairText,
    bool HasData)
{
    public static StoryCardPreviewTrustSnapshot Empty { get; } =
        new(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, "#38BDF8", string.Empty, false);

    /// <summary>
    /// The trust badge is the freshness badge: the preview is as trustworthy as it is current.
    /// </summary>
    public string TrustBadge => FreshnessBadge;

    public string RepairHeadline => HasData ? "最好的下一步" : string.Empty;

    /// <summary>
    /// Repair buttons offered with the snapshot; none unless a builder supplies them.
    /// </summary>
    public IReadOnlyList<StoryCardRepairAction> Actions { get; init; } = Array.Empty<StoryCardRepairAction>();
}
