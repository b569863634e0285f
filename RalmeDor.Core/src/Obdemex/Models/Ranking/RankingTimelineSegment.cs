/*
 * One ranked clip placed on the output timeline, holding its start and end time and Prev/Next
 * links to its neighbours. Times are fixed at construction, while the links are set afterwards by
 * the owning plan and then checked by EnsureChainLinksOrThrow.
 */
using System;

namespace RalmeDor.Core.Obdemex.Models.Ranking;

public sealed class RankingTimelineSegment
{
    public RankingSegment Segment { get; }
    public double StartTimeSeconds { get; }
    public double EndTimeSeconds { get; }

    // Deterministic linked-list chain
    public RankingTimelineSegment Prev { get; internal set; }
    public RankingTimelineSegment Next { get; internal set; }

    /// <summary>
    /// Equal start and end give a duration of 0, because the constructor allows zero-length
    /// segments here, unlike RankingSegment.
    /// </summary>
    public double DurationSeconds => Math.Max(0.0, EndTimeSeconds - StartTimeSeconds);

    public RankingTimelineSegment(
        RankingSegment segment,
        double startTimeSeconds,
        double endTimeSeconds)
    {
        if (segment == null)
            throw new ArgumentNullException(nameof(segment));

        if (startTimeSeconds < 0 || endTimeSeconds < 0)
            throw new InvalidOperationException("[RC_TIMELINESEG_NEGATIVE_TIME] Negative time");

        if (endTimeSeconds < startTimeSeconds)
            throw new InvalidOperationException("[RC_TIMELINESEG_INVALID_RANGE] End < Start");

        Segment = segment;
        StartTimeSeconds = startTimeSeconds;
        EndTimeSeconds = endTimeSeconds;
    }

    /// <summary>
    /// Checks only for negative times; the End &gt;= Start rule is enforced by the constructor, and
    /// the times cannot change after it.
    /// </summary>
    public void EnsureTimelineInvariantOrThrow()
    {
        if (StartTimeSeconds < 0 || EndTimeSeconds < 0)
            throw new InvalidOperationException("[RC_TIMELINESEG_NEGATIVE_TIME] Negative time");
    }

    /// <summary>
    /// A null neighbour is skipped, and the check does not confirm that Prev.Next points back to
    /// this segment.
    /// </summary>
    public void EnsureChainLinksOrThrow()
    {
        // Prev <-> this must be consistent
        if (Prev != null && Math.Abs(Prev.EndTimeSeconds - StartTimeSeconds) > 1e-9)
            throw new InvalidOperationException("[RC_CHAIN_PREV_MISMATCH] Prev.End != This.Start");

        // Next <-> this must be consistent
        if (Next != null && Math.Abs(Next.StartTimeSeconds - EndTimeSeconds) > 1e-9)
            throw new InvalidOperationException("[RC_CHAIN_NEXT_MISMATCH] This.End != Next.Start");
    }

}
