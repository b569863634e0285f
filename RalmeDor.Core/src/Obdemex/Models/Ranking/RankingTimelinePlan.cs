/*
 * Holds a card's ordered timeline segments and turns them into a validated, independent Snapshot.
 * FreezeOrThrow first checks that the segments run contiguously from 0, then links their Prev/Next
 * references, then deep-copies them. ApplyDeterministicCut works the other way: it takes a
 * timeline range, maps it onto the card's ranking slots by rank number, and trims, drops or splits
 * those slots before renumbering them. It leaves the plan itself untouched, so afterwards the plan
 * no longer matches the card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.RenderEngineV2.Ranking;

namespace RalmeDor.Core.Obdemex.Models.Ranking;

public sealed class RankingTimelinePlan
{
    public Guid CardId { get; }
    public IReadOnlyList<RankingTimelineSegment> Segments { get; }
    public IReadOnlyList<RankingOverlayPayload> OverlayPayloads { get; set; }
    public string FontFilePath { get; set; }
    public double TitleFontSize { get; set; }

    /// <summary>
    /// The sum is rounded to milliseconds and floored at 0.0001, so segments of 2.0004 s and 3.0 s
    /// give 5.0, and the result is never zero.
    /// </summary>
    public double TotalDurationSeconds =>
        Math.Max(0.0001, NormalizeTime(Segments.Sum(x => x.DurationSeconds)));

    /// <summary>
    /// Slots are changed in place as the loop reaches them, while card.RankingSlots is replaced
    /// only at the end.
    /// </summary>
    public static void ApplyDeterministicCut(
        ObdemexCardData card,
        RankingTimelinePlan plan,
        double cutStartSeconds,
        double cutEndSeconds)
    {
        if (card?.RankingSlots == null || plan?.Segments == null)
            throw new InvalidOperationException("[RC_CUT_PLAN_NULL] Card or plan is null.");

        // Orders the two bounds and clamps them at 0: (5, 2) becomes 2..5, and (-3, -1) becomes
        // 0..0, which returns without any change.
        var s = Math.Max(0.0, Math.Min(cutStartSeconds, cutEndSeconds));
        var e = Math.Max(0.0, Math.Max(cutStartSeconds, cutEndSeconds));
        if ((e - s) < 0.0001) return; // no cut

        var newSlots = new List<RankingSlot>();

        foreach (var seg in plan.Segments)
        {
            // Segments are matched to slots by RankNumber, taking the first match and throwing
            // when there is none.
            var slot = card.RankingSlots.FirstOrDefault(x => x.RankNumber == seg.Segment.RankNumber);
            if (slot == null)
                throw new InvalidOperationException($"[RC_CUT_SLOT_NOT_FOUND] Rank={seg.Segment.RankNumber}");

            var segT0 = seg.StartTimeSeconds;
            var segT1 = seg.EndTimeSeconds;

            var overlapStart = Math.Max(s, segT0);
            var overlapEnd = Math.Min(e, segT1);

            // The segment lies outside the cut, so its slot is kept unchanged.
            if (overlapEnd <= overlapStart + 1e-9)
            {
                newSlots.Add(slot);
                continue;
            }

            // Fully inside removed range -> drop this slot
            if (overlapStart <= segT0 + 1e-9 && overlapEnd >= segT1 - 1e-9)
                continue;

            var srcStart = seg.Segment.TrimStartSeconds;
            var srcEnd = seg.Segment.TrimEndSeconds;

            // Maps timeline time to source time one to one: for a segment at timeline 4..7 with a
            // source trim of 10..13, timeline 5 maps to 11.
            double TimeToSource(double timelineSeconds) => srcStart + (timelineSeconds - segT0);

            // Cut range covers the beginning: keep tail
            if (overlapStart <= segT0 + 1e-9)
            {
                // A cut of 3..5 on that segment gives overlap 4..5, so the slot now starts at
                // source 11 and keeps its end at 13.
                var newSrcStart = TimeToSource(overlapEnd);
                slot.TrimStartSeconds = newSrcStart;

                // guard trim end if available
                if (srcEnd > 0 && slot.TrimStartSeconds > srcEnd)
                    slot.TrimStartSeconds = srcEnd;

                newSlots.Add(slot);
                continue;
            }

            // Cut range covers the end: keep head
            if (overlapEnd >= segT1 - 1e-9)
            {
                // A cut of 6..9 on segment 4..7 with source 10..13 gives overlap 6..7, so the slot
                // ends at source 12.
                var newSrcEnd = TimeToSource(overlapStart);
                slot.TrimEndSeconds = newSrcEnd;
                // Clamped so the slot never ends before it starts.
                if (slot.TrimEndSeconds < slot.TrimStartSeconds)
                    slot.TrimEndSeconds = slot.TrimStartSeconds;

                newSlots.Add(slot);
                continue;
            }

            // Cut in the middle: keep head part and add tail part as a new slot (cloned)
            {
                // A cut of 5..6 on segment 4..7 with source 10..13 leaves a head at 10..11 and a
                // tail at 12..13; the tail's end comes from the plan segment's trim, not from the
                // slot.
                var newSrcEnd = TimeToSource(overlapStart);
                var tailSrcStart = TimeToSource(overlapEnd);

                // update original slot head
                slot.TrimEndSeconds = newSrcEnd;
                if (slot.TrimEndSeconds < slot.TrimStartSeconds)
                    slot.TrimEndSeconds = slot.TrimStartSeconds;

                newSlots.Add(slot);

                // clone tail as new slot
                var tailSlot = new RankingSlot
                {
                    RankNumber = slot.RankNumber + 1, // will be renumbered later
                    SlotId = Guid.NewGuid(),
                    OwnerCardId = card.Id,
                    Source = slot.Source,
                    SourcePathOrUrl = slot.SourcePathOrUrl,
                    SourceType = slot.SourceType,
                    TrimStartSeconds = tailSrcStart,
                    TrimEndSeconds = srcEnd,
                    OptionalTitle = slot.OptionalTitle
                };

// Owner is set both in the initializer and through AttachToCard.
tailSlot.AttachToCard(card.Id);
                // The tail goes straight after its head, so playback order is kept when ranks are
                // reassigned.
                newSlots.Add(tailSlot);
            }
        }

        // renumber 1..N deterministically
        for (int i = 0; i < newSlots.Count; i++)
            newSlots[i].RankNumber = i + 1;

        // Slots that match no plan segment are not in newSlots, so they drop off the card here;
        // the plan's Segments keep their old timing and rank numbers.
        card.RankingSlots = newSlots;
    }


    /// <summary>
    /// Only an empty card id and an empty list are rejected; contiguity is checked later by
    /// EnsureMonotonicChainOrThrow. The list is stored as passed in.
    /// </summary>
    public RankingTimelinePlan(Guid cardId, IReadOnlyList<RankingTimelineSegment> segments)
    {
        if (cardId == Guid.Empty)
            throw new InvalidOperationException("[RC_TIMELINE_INVALID_OWNER] CardId is empty");

        if (segments == null || segments.Count == 0)
            throw new InvalidOperationException("[RC_TIMELINE_EMPTY] No segments");

        CardId = cardId;
        Segments = segments;
    }
    /// <summary>
    /// Created only inside this assembly, which makes FreezeOrThrow its source, and carries just
    /// the card id and the copied segments.
    /// </summary>
    public sealed class Snapshot
    {
        public Guid CardId { get; }
        public IReadOnlyList<RankingTimelineSegment> Segments { get; }

        internal Snapshot(Guid cardId, IReadOnlyList<RankingTimelineSegment> segments)
        {
            CardId = cardId;
            Segments = segments;
        }
    }
    /// <summary>
    /// Segments 0..2, 2..5 pass; 0..2, 2.5..5 throws a gap error, and 0.5..2 as the first segment
    /// throws. Zero-length segments are allowed, and the tolerance is 1e-9 s.
    /// </summary>
    public void EnsureMonotonicChainOrThrow()
    {
        if (Segments == null || Segments.Count == 0)
            throw new InvalidOperationException("[RC_TIMELINE_EMPTY] No segments");

        double expectedStart = 0.0;

        for (int i = 0; i < Segments.Count; i++)
        {
            var s = Segments[i];
            if (s == null)
                throw new InvalidOperationException("[RC_TIMELINESEG_NULL] Segment is null");

            // Enforce segment time invariants
            s.EnsureTimelineInvariantOrThrow();

            // First segment must start at 0 (zero-based timeline)
            if (i == 0)
            {
                if (Math.Abs(s.StartTimeSeconds - 0.0) > 1e-9)
                    throw new InvalidOperationException("[RC_TIMELINE_NOT_ZERO_BASED] First segment must start at 0");
            }
            else
            {
                // Exact contiguity: current.Start must equal previous.End
                if (Math.Abs(s.StartTimeSeconds - expectedStart) > 1e-9)
                    throw new InvalidOperationException("[RC_TIMELINE_GAP_OR_OVERLAP] Non-contiguous chain");
            }

            expectedStart = s.EndTimeSeconds;
        }
    }
    /// <summary>
    /// Writes Prev/Next onto the plan's own segment objects, then checks that each link agrees on
    /// its shared boundary time.
    /// </summary>
    public void BuildChainOrThrow()
    {
        if (Segments == null || Segments.Count == 0)
            throw new InvalidOperationException("[RC_CHAIN_EMPTY] No segments");

        for (int i = 0; i < Segments.Count; i++)
        {
            var seg = Segments[i];
            var prev = i > 0 ? Segments[i - 1] : null;
            var next = i < Segments.Count - 1 ? Segments[i + 1] : null;
            seg.Prev = prev;
            seg.Next = next;
        }

        foreach (var seg in Segments)
        {
            seg.EnsureChainLinksOrThrow();
        }
    }
    /// <summary>
    /// Validation runs before linking, so a broken chain throws before any references are written.
    /// </summary>
    public Snapshot FreezeOrThrow()
    {
        // Enforce chain + deep copy (immutable snapshot)
        EnsureMonotonicChainOrThrow();
        BuildChainOrThrow();

        var copies = new List<RankingTimelineSegment>(Segments.Count);

        foreach (var seg in Segments)
        {
            // The copied RankingSegment gets a fresh OwnerSlotId of Guid.Empty, because the
            // constructor does not carry the owner across.
            var rs = seg.Segment;

            // Deep copy RankingSegment (immutable)
            var copiedRs = new RankingSegment(
                rs.RankNumber,
                rs.SourcePath,
                rs.TrimStartSeconds,
                rs.TrimEndSeconds,
                rs.MediaKind);

            // Create a new timeline segment wrapper with copied timing + rebuild chain refs
            var copied = new RankingTimelineSegment(
                copiedRs,
                seg.StartTimeSeconds,
                seg.EndTimeSeconds);

            copies.Add(copied);
        }

        // Rebuild prev/next refs on the copied list
        for (int i = 0; i < copies.Count; i++)
        {
            var cur = copies[i];
            var prev = i > 0 ? copies[i - 1] : null;
            var next = i < copies.Count - 1 ? copies[i + 1] : null;
            cur.Prev = prev;
            cur.Next = next;
        }

        foreach (var c in copies)
            c.EnsureChainLinksOrThrow();

        // OverlayPayloads, FontFilePath and TitleFontSize are not part of the snapshot.
        return new Snapshot(CardId, copies);
    }

    private static double NormalizeTime(double seconds)
    {
        // Rounds to three decimals with midpoints away from zero, which is millisecond precision.
        return Math.Round(seconds, 3, MidpointRounding.AwayFromZero);
    }
}
