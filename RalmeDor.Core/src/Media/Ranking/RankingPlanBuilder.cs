/*
 * Checks a ranking card's slots before its timeline plan is built. Slots are visited in ascending
 * order, and image slots are skipped. Each other slot is resolved through the provider and must
 * yield a local path. Its trim start must also fall before the probed duration when one is known.
 * Only when every slot passes does the card build its plan, which is logged and returned.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.Core.Media.Sources;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.Ranking;
using Serilog;

namespace RalmeDor.Core.Media.Ranking
{
    /// <summary>
    /// Checks that every video slot's source resolves to a probed local file whose length covers the
    /// trim start, then lays the card's segments end to end.
    /// </summary>
    public static class RankingPlanBuilder
    {
        private static ILogger Log => Serilog.Log.Logger.ForContext(typeof(RankingPlanBuilder));

        public static async Task<RankingTimelinePlan> BuildAsync(ObdemexCardData card, ISourceProvider provider, CancellationToken ct)
        {
            if (card == null) throw new ArgumentNullException(nameof(card));
            if (provider == null) throw new ArgumentNullException(nameof(provider));

            foreach (var slot in card.OrderedSlotsAscending)
            {
                // Cancellation is checked once per slot, before any resolve starts.
                ct.ThrowIfCancellationRequested();
                if (slot == null) continue;

                slot.RefreshMediaKindFromSource();
                // Stills are read straight from disk and need no probe.
                if (slot.MediaKind == RankingMediaKind.Image) continue;

                var resolved = await provider.ResolveAsync(slot.Source, ct).ConfigureAwait(false);
                // A null result or blank local path stops the whole build with InvalidRef, naming
                // the rank and the source's stable id.
                if (resolved == null || string.IsNullOrWhiteSpace(resolved.LocalPath))
                    throw new SourceErrorException(SourceErrorCode.InvalidRef, $"Source did not resolve. Rank={slot.RankNumber}.", slot.Source.StableId);

                // A missing or zero duration skips the trim check, so an untimed source passes;
                // with duration 12, a trim start of 12 throws and 11.9 passes.
                var duration = resolved.MediaInfo?.DurationSeconds ?? 0;
                if (duration > 0 && slot.TrimStartSeconds >= duration)
                    throw new InvalidOperationException($"[RC_TRIM_INVALID] Rank={slot.RankNumber} Start={slot.TrimStartSeconds:0.###} is past the media end {duration:0.###}");
            }

            var plan = card.BuildRankingTimelinePlanOrThrow();
            Log.Information("[RC_PLAN_BUILT] Card={CardId} Segments={Count}", card.Id, plan.Segments.Count);
            return plan;
        }
    }
}
