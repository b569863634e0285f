/*
 * Writes Serilog entries tagged [RCE_TELEMETRY] for ranking card events through one static class
 * logger. Each method dereferences card directly, so card must not be null, while its nested
 * ranking data may be.
 */
using System;
using System.Linq;
using Serilog;
using RalmeDor.Core.Obdemex.Models;

namespace RalmeDor.App.Services.Ranking
{
    public sealed class RankingTelemetryEmitter
    {
        private static readonly ILogger Log = Serilog.Log.ForContext<RankingTelemetryEmitter>();

        public void ShellBound(ObdemexCardData card) => Log.Information("[RCE_TELEMETRY][SHELL_BOUND] Card={CardId} Slots={Slots}", card.Id, card.RankingSlots?.Count ?? 0);
        public void SuggestionApplied(ObdemexCardData card, string title) => Log.Information("[RCE_TELEMETRY][SUGGESTION_APPLIED] Card={CardId} Suggestion={Suggestion}", card.Id, title);
        public void Refresh(ObdemexCardData card)
        {
            // Collects the keys of variants marked for batch. The array is empty when the header
            // or its summaries are missing.
            string[] batch = card.RankingHeader?.VariantSummaries?.Where(x => x.IsSelectedForBatch).Select(x => x.Key).ToArray() ?? Array.Empty<string>();
            Log.Debug("[RCE_TELEMETRY][REFRESH] Card={CardId} ActiveVariant={Variant} Batch={Batch}", card.Id, card.RankingHeader?.ActiveVariantKey ?? "n/a", string.Join(",", batch));
        }
    }
}
