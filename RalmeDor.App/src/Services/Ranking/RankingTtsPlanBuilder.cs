/*
 * Builds a one-line AI voice consent summary from a ranking header and a plan from
 * RankingTtsPlanningService. It returns an empty string when either argument is null and a fixed
 * notice when voice is off. Otherwise it joins the plan's figures with a cache note and an
 * approval note.
 */
using RalmeDor.Core.Obdemex.Models.Ranking;

namespace RalmeDor.App.Services.Ranking
{
    public sealed class RankingTtsPlanBuilder
    {
        public string BuildConsentSummary(RankingHeader header, RankingTtsPlanningService.RankingTtsPlan plan)
        {
            if (header == null || plan == null)
            {
                return string.Empty;
            }

            if (!plan.Enabled)
            {
                return "AI voice is off. The shell will stay in caption-only or manual-audio mode unless the user turns voice back on.";
            }

            string cacheLine = plan.CanReuseCache
                ? "Stable segments are likely reusable, so a tiny script tweak should not always force full cost again."
                : "Expect a fresh generation pass if the script changes materially.";

            // Approval needs a consent time and an approved estimate no lower than the current
            // estimate minus 0.01. Approved 1.50 against 1.505 passes, but 1.40 against 1.51 does
            // not; "u" prints a sortable timestamp.
            string approvalLine = header.TtsConsentTimestamp.HasValue && header.LastApprovedTtsCreditEstimate >= plan.EstimatedCredits - 0.01
                ? $"Estimate approved at {header.TtsConsentTimestamp.Value:u}."
                : "Estimate not approved yet.";

            return $"Voice provider: {plan.ProviderKey} • voice: {plan.VoiceKey} • chars: {plan.CharacterCount} • segments: {plan.EstimatedSegments} • est. credits: {plan.EstimatedCredits:0.##} • {cacheLine} • {approvalLine}";
        }
    }
}
