/*
 * Validates a ranking card, or a single slot, before rendering and returns a
 * RankingPreflightResult instead of throwing. The card path checks the card kind and its READY
 * slots, builds the plan through RankingPlanBuilder, applies a 600 s smoke limit and hashes the
 * plan with fixed profile strings. The slot path builds a one-segment plan itself: it reads image
 * files directly and resolves other sources through the ISourceProvider. Both paths turn
 * exceptions into failure results.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using RalmeDor.Core.Obdemex.Models.Ranking;
using RalmeDor.Core.Media.Ranking.Guards;
using RalmeDor.Core.Media.Sources;

namespace RalmeDor.Core.Media.Ranking.Preflight
{
    // Buoc giua planner va renderer. Chan loi tao ffmpeg command.
    public sealed class RankingPreflightValidator
    {
        private static ILogger Log => Serilog.Log.Logger.ForContext<RankingPreflightValidator>();

        /// <summary>
        /// Checks run in order and the first failure is returned; slots that are not in the Ready
        /// state are not checked here.
        /// </summary>
        public async Task<RankingPreflightResult> PreflightAsync(
            RalmeDor.Core.Obdemex.Models.ObdemexCardData card,
            RalmeDor.Core.Media.Sources.ISourceProvider provider,
            CancellationToken ct)
        {
            try
            {
                // Card-level guards (hard requirements)
                if (card == null) return RankingPreflightResult.Fail(new PreflightError { Code = PreflightErrorCode.Unknown, Message = "Card is null." });

                if (card.Kind != RalmeDor.Core.Obdemex.Models.ObdemexCardKind.Ranking)
                    return RankingPreflightResult.Fail(new PreflightError { Code = PreflightErrorCode.UnsupportedFormat, Message = "Card.Kind is not Ranking." });

                if (card.RankingSlots == null || card.RankingSlots.Count < 1)
                    return RankingPreflightResult.Fail(new PreflightError { Code = PreflightErrorCode.MissingSource, Message = "Need at least 1 ranking slot." });
                // Slot-level checks (READY only)
                foreach (var s in card.RankingSlots)
                {
                    // A null slot fails the whole card, even when the other slots are valid.
                    if (s == null) return RankingPreflightResult.Fail(new PreflightError { Code = PreflightErrorCode.Unknown, Message = "Slot is null." });

                    if (s.State == RankingSlot.RankingSlotState.Ready)
                    {
                        // A reference comparison: only the SourceRef.Empty instance counts as
                        // missing, not a separate but equal value.
                        if (ReferenceEquals(s.Source, RalmeDor.Core.Media.Sources.SourceRef.Empty))
                            return RankingPreflightResult.Fail(new PreflightError { Code = PreflightErrorCode.MissingSource, RankNumber = s.RankNumber, SlotId = s.SlotId == Guid.Empty ? null : s.SlotId, Message = "Missing source for READY slot." });
                        // Called before MediaKind is read, so the image branch depends on its
                        // outcome.
                        s.RefreshMediaKindFromSource();
                        if (s.MediaKind == RankingMediaKind.Image)
                        {
                            // Still images must be existing local files; any other source type
                            // fails here.
                            if (s.SourceType != RankingSourceType.File || !System.IO.File.Exists(s.SourcePathOrUrl))
                                return RankingPreflightResult.Fail(new PreflightError { Code = PreflightErrorCode.InvalidMedia, RankNumber = s.RankNumber, SlotId = s.SlotId == Guid.Empty ? null : s.SlotId, Message = "Still image file is missing." });
                            // Header defaults of 2.6 s for stills and 3 s for the video fallback
                            // apply when RankingHeader is null; a duration of 0.05 s or less is
                            // rejected.
                            if (s.GetEffectiveDuration(card.RankingHeader?.DefaultStillDurationSeconds ?? 2.6, card.RankingHeader?.DefaultVideoFallbackDurationSeconds ?? 3) <= 0.05)
                                return RankingPreflightResult.Fail(new PreflightError { Code = PreflightErrorCode.ZeroDuration, RankNumber = s.RankNumber, SlotId = s.SlotId == Guid.Empty ? null : s.SlotId, Message = "Still image duration is invalid." });
                        }
                    }
                }

                // Build plan (planner would throw RC_* errors)
                var plan = await RankingPlanBuilder.BuildAsync(card, provider, ct).ConfigureAwait(false);

                // Smoke guards sanity
                var smokeErr = RankingSmokeGuards.ValidatePlanSmoke(plan, maxTotalDurationSeconds: 600);
                // The smoke limit passed above is a fixed 600 s, and a failure returns before any
                // hash is built.
                if (smokeErr != null) return RankingPreflightResult.Fail(smokeErr);

                // Determinism hash
                var hasher = new RalmeDor.Core.Media.Ranking.Determinism.RankingDeterminismHasher();
                // Both profile strings are constants, so hashes differ between cards only through
                // the plan and the ffmpeg signature.
                var hash = await hasher.BuildAsync(plan, "RankingNormalizationProfile:v2-image-first", "RankingCpuRenderFlow:v2-image-first", ct).ConfigureAwait(false);

                Log.Information("[RC_PREFLIGHT_OK] Card={CardId} Segments={Count} Duration={Dur:0.###}", card.Id, plan.Segments.Count, plan.TotalDurationSeconds);

                return RankingPreflightResult.Success(plan, hash);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported as a failure result with code Unknown, not rethrown.
                return RankingPreflightResult.Fail(new PreflightError { Code = PreflightErrorCode.Unknown, Message = "Preflight cancelled." });
            }
            catch (SourceErrorException sourceError)
            {
                // Preserve stable id if present
                return RankingPreflightResult.Fail(new PreflightError
                {
                    Code = PreflightErrorCode.InvalidMedia,
                    StableId = sourceError.StableId,
                    Message = sourceError.Message
                });
            }
            catch (Exception ex)
            {
                // Any other failure: generic code with the message.
                return RankingPreflightResult.Fail(new PreflightError { Code = PreflightErrorCode.Unknown, Message = ex.Message });
            }
        }
        // Backward-compatible selected-slot preflight; does not require unrelated ranking slots.
        public async Task<RankingPreflightResult> PreflightAsync(
            RalmeDor.Core.Obdemex.Models.Ranking.RankingSlot slot,
            RalmeDor.Core.Media.Sources.ISourceProvider provider,
            CancellationToken ct)
        {
            // Unlike the card path, the slot's state is not checked, and no smoke guard runs.
            try
            {
                if (slot == null) return RankingPreflightResult.Fail(new PreflightError { Code = PreflightErrorCode.Unknown, Message = "Slot is null." });
                // Image slot: local file only, no ffprobe/video provider.
                slot.RefreshMediaKindFromSource();
                // Image slots skip the provider entirely; only file existence is checked, not the
                // source type.
                if (slot.MediaKind == RalmeDor.Core.Obdemex.Models.Ranking.RankingMediaKind.Image)
                {
                    if (!System.IO.File.Exists(slot.SourcePathOrUrl))
                        return RankingPreflightResult.Fail(new PreflightError { Code = PreflightErrorCode.InvalidMedia, Message = "Still image file is missing." });
                    // TrimEnd is used as the whole length when it exceeds TrimStart; otherwise the
                    // suggested duration is used, with a floor of 0.2 s. Trims of 1..3 give 3 s,
                    // and no trim with a 0.1 s suggestion gives 0.2 s.
                    var imgDuration = slot.TrimEndSeconds > slot.TrimStartSeconds ? slot.TrimEndSeconds : Math.Max(0.2, slot.SuggestedDisplayDurationSeconds);
                    // The image segment always starts at 0, so TrimStart does not shift it.
                    var imgSegment = new RalmeDor.Core.Obdemex.Models.Ranking.RankingSegment(slot.RankNumber, slot.SourcePathOrUrl, 0, imgDuration, RalmeDor.Core.Obdemex.Models.Ranking.RankingMediaKind.Image);
                    if (slot.SlotId != Guid.Empty) imgSegment.AttachToSlot(slot.SlotId);
                    var imgTimeline = new RalmeDor.Core.Obdemex.Models.Ranking.RankingTimelineSegment(imgSegment, 0, imgSegment.DurationSeconds);
                    // Without an owner card a new Guid is used, so the card_id line, and with it
                    // the hash, differs on every call.
                    var imgPlan = new RalmeDor.Core.Obdemex.Models.Ranking.RankingTimelinePlan(slot.OwnerCardId == Guid.Empty ? Guid.NewGuid() : slot.OwnerCardId, new[] { imgTimeline });
                    var imgHasher = new RalmeDor.Core.Media.Ranking.Determinism.RankingDeterminismHasher();
                    var imgHash = await imgHasher.BuildAsync(imgPlan, "RankingNormalizationProfile:v2-image-first", "RankingCpuRenderFlow:v2-image-first", ct).ConfigureAwait(false);
                    return RankingPreflightResult.Success(imgPlan, imgHash);
                }
                var resolved = await provider.ResolveAsync(slot.Source, ct).ConfigureAwait(false);
                // Missing media info counts as zero duration and fails below.
                var duration = resolved.MediaInfo?.DurationSeconds ?? 0;
                if (duration <= 0) return RankingPreflightResult.Fail(new PreflightError { Code = PreflightErrorCode.ZeroDuration, Message = "Resolved source has zero duration." });

                // An unset trim end defaults to the source duration. With a duration of 12, trims
                // of 2..0 give 2..12, while a TrimStart of 15 gives an end of 12 and fails as
                // InvalidTrim.
                var trimEnd = slot.TrimEndSeconds > slot.TrimStartSeconds ? slot.TrimEndSeconds : duration;
                if (trimEnd <= slot.TrimStartSeconds)
                    return RankingPreflightResult.Fail(new PreflightError { Code = PreflightErrorCode.InvalidTrim, Message = "TrimEnd must be greater than TrimStart." });

                // The video segment uses the provider's local path, not the slot's original path
                // or URL.
                var segment = new RalmeDor.Core.Obdemex.Models.Ranking.RankingSegment(slot.RankNumber, resolved.LocalPath, slot.TrimStartSeconds, trimEnd, RalmeDor.Core.Obdemex.Models.Ranking.RankingMediaKind.Video);
                if (slot.SlotId != Guid.Empty) segment.AttachToSlot(slot.SlotId);

                // The single segment spans the timeline from 0 to its own duration.
                var timeline = new RalmeDor.Core.Obdemex.Models.Ranking.RankingTimelineSegment(segment, 0, segment.DurationSeconds);
                var plan = new RalmeDor.Core.Obdemex.Models.Ranking.RankingTimelinePlan(slot.OwnerCardId == Guid.Empty ? Guid.NewGuid() : slot.OwnerCardId, new[] { timeline });

                var hasher = new RalmeDor.Core.Media.Ranking.Determinism.RankingDeterminismHasher();
                var hash = await hasher.BuildAsync(plan, "RankingNormalizationProfile:v2-image-first", "RankingCpuRenderFlow:v2-image-first", ct).ConfigureAwait(false);

                return RankingPreflightResult.Success(plan, hash);
            }
            catch (Exception ex)
            {
                // Every exception, cancellation included, becomes an Unknown failure carrying the
                // exception message.
                return RankingPreflightResult.Fail(new PreflightError { Code = PreflightErrorCode.Unknown, Message = ex.Message });
            }
        }
    }
}
