/*
 * One generated variant of a ranking plan: its mode, tone, audience and goal keys, its texts, a
 * batch-selection flag and lock state, and estimates. The defaults match RankingHeader's defaults
 * for variant key, mode, tone, audience, goal, slot count and footer CTA.
 */
using System;

namespace RalmeDor.Core.Obdemex.Models.Ranking;

public class RankingVariantSummary
{
    public string Key { get; set; } = "Variant A";
    public string Label { get; set; } = "Variant A";
    public string ModeKey { get; set; } = "Ranking";
    public string ToneKey { get; set; } = "Cinematic";
    public string AudienceKey { get; set; } = "General";
    public string GoalKey { get; set; } = "Retention";
    public int SuggestedSlotCount { get; set; } = 5;
    public string Subtitle { get; set; } = string.Empty;
    public string HookLine { get; set; } = string.Empty;
    public string FooterCta { get; set; } = "Comment your #1.";
    public string Script { get; set; } = string.Empty;
    public string PackagingSummary { get; set; } = string.Empty;
    public string ViewerReaction { get; set; } = string.Empty;
    public bool IsSelectedForBatch { get; set; } = false;
    /// <summary>
    /// Captured when the object is created; nothing here refreshes it when other properties change.
    /// </summary>
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    public bool IsLocked { get; set; }
    public double EstimatedReadiness { get; set; }
    /// <summary>
    /// Defaults to 18 seconds until an estimate is assigned.
    /// </summary>
    public double EstimatedDurationSeconds { get; set; } = 18.0;
}
