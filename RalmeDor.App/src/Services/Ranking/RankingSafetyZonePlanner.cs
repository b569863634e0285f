/*
 * Grades how safe a ranking card's layout is for vertical Shorts and returns a confidence label
 * with guidance text. Strong needs no missing visuals, no flagged placeholders and at least three
 * slots. Otherwise, one or zero missing visuals gives Medium and more gives Risk.
 */
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.Ranking;

namespace RalmeDor.App.Services.Ranking;

public sealed class RankingSafetyZonePlanner
{
    public SafetyPlan Build(ObdemexCardData card, IReadOnlyList<RankingSlot> slots, RankingSubtitleStylePlanner.SubtitlePlan subtitlePlan)
    {
        // A null slot list is treated as empty, which gives Medium.
        var safeSlots = slots ?? Array.Empty<RankingSlot>();
        var missingAssets = safeSlots.Count(x => !x.HasUsableLocalSource);
        var placeholders = safeSlots.Count(x => x.IsPlaceholder);
        var strong = missingAssets == 0 && placeholders == 0 && safeSlots.Count >= 3;
        // Only missing visuals separate Medium from Risk. So 5 slots with 1 missing is Medium, and
        // 2 fully ready slots are also Medium.
        var label = strong ? "Strong" : missingAssets <= 1 ? "Medium" : "Risk";
        // A null subtitle plan counts as not recommending burned captions.
        var captionsHint = subtitlePlan?.BurnedCaptionsRecommended == true
            ? "captions in the lower safe band"
            : "hook text above the lower third";
        return new SafetyPlan
        {
            ConfidenceLabel = label,
            IsStrong = strong,
            ShortSummary = strong
                ? $"Vertical-safe {label.ToLowerInvariant()} • top title / lower captions"
                : $"Vertical-safe {label.ToLowerInvariant()} • keep overlays away from edges",
            Summary = $"Vertical-safe confidence: {label}. Keep the main title in the upper zone, put {captionsHint}, keep side padding generous, and avoid critical text in the lowest edge area used by Shorts UI."
        };
    }

    public sealed class SafetyPlan
    {
        public bool IsStrong { get; init; }
        public string ConfidenceLabel { get; init; } = "Medium";
        public string Summary { get; init; } = string.Empty;
        public string ShortSummary { get; init; } = string.Empty;
    }
}
