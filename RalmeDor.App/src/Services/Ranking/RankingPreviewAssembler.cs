/*
 * Builds a short text preview for a ranking card. It sorts the slots by rank and then slot id, and
 * counts them as ready or missing by their local-source flag. The runtime estimate comes from
 * EstimateRuntime. The summary has three lines: visual readiness with the runtime, the fixed
 * vertical policy with the TTS provider or "off", and up to three guard warning messages.
 */
using System.Text;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.Ranking;

namespace RalmeDor.App.Services.Ranking;

public sealed class RankingPreviewAssembler
{
    public PreviewSummary Build(
        ObdemexCardData card,
        RankingPackagingAdvisor.PackagingAdvice advice,
        RankingTtsPlanningService.RankingTtsPlan ttsPlan,
        IReadOnlyList<RankingGuardWarning> warnings)
    {
        var slots = (card.RankingSlots ?? new List<RankingSlot>()).OrderBy(x => x.RankNumber).ThenBy(x => x.SlotId).ToList();
        var readyAssets = slots.Count(x => x.HasUsableLocalSource);
        var missingAssets = Math.Max(0, slots.Count - readyAssets);
        var estimated = EstimateRuntime(card, advice, ttsPlan, slots);

        var sb = new StringBuilder();
        // The denominator uses Math.Max(1, ...), so an empty card reads "0/1 visuals ready" rather
        // than "0/0".
        sb.Append($"Preview confidence: {readyAssets}/{Math.Max(1, slots.Count)} visuals ready • est. runtime {estimated:0.#}s.");
        sb.AppendLine();
        sb.Append($"Shorts policy: 1080x1920, concise pacing, safe text density, mobile-safe focus. TTS: {(ttsPlan.Enabled ? ttsPlan.ProviderKey : "off")}.");
        if (warnings.Count > 0)
        {
            sb.AppendLine();
            sb.Append("Guard focus: ");
            // Only the first three warnings are shown, in the order the caller passed them.
            sb.Append(string.Join(" • ", warnings.Take(3).Select(x => x.Message)));
        }
        else
        {
            sb.AppendLine();
            sb.Append("Guard focus: no major red flags right now.");
        }

        return new PreviewSummary
        {
            EstimatedRuntimeSeconds = estimated,
            ReadyAssets = readyAssets,
            MissingAssets = missingAssets,
            Summary = sb.ToString()
        };
    }

    private static double EstimateRuntime(ObdemexCardData card, RankingPackagingAdvisor.PackagingAdvice advice, RankingTtsPlanningService.RankingTtsPlan ttsPlan, IReadOnlyList<RankingSlot> slots)
    {
        // With no slots, the advice target runtime is returned as is, without the one-decimal
        // rounding applied below.
        if (slots.Count == 0)
        {
            return advice.TargetRuntimeSeconds;
        }

        // Use the greater of fixed-card runtime and narration length estimate.
        var fixedCardRuntime = slots.Sum(x => x.GetEffectiveDuration(
            card.RankingHeader?.DefaultStillDurationSeconds ?? 2.6,
            card.RankingHeader?.DefaultVideoFallbackDurationSeconds ?? 3.0));
        // Narration is assumed to run at 13.5 characters per second, so 270 characters gives 20
        // seconds. Five slots of 2.6 s give 13 s, so the larger value of 20 is returned.
        var narrationRuntime = ttsPlan.CharacterCount / 13.5;
        return Math.Round(Math.Max(fixedCardRuntime, narrationRuntime), 1);
    }

    public sealed class PreviewSummary
    {
        public double EstimatedRuntimeSeconds { get; init; }
        public int ReadyAssets { get; init; }
        public int MissingAssets { get; init; }
        public string Summary { get; init; } = string.Empty;
    }
}
