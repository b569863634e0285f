/*
 * An immutable clip reference for one ranked item: a source path, a trimmed range within that
 * source in seconds, and a media kind. The trim range is checked when the object is built. The
 * owning slot id is the only mutable state; it starts empty and is checked by
 * EnsureOwnershipOrThrow.
 */
using System;

namespace RalmeDor.Core.Obdemex.Models.Ranking;

public sealed class RankingSegment
{
    public int RankNumber { get; }
    public string SourcePath { get; }
    public double TrimStartSeconds { get; }
    public double TrimEndSeconds { get; }
    public RankingMediaKind MediaKind { get; }

    // Owner seam: RankingSegment belongs to exactly one RankingSlot
    public Guid OwnerSlotId { get; set; } = Guid.Empty;

    /// <summary>
    /// Accepts any Guid, Guid.Empty included, and overwrites any earlier owner.
    /// </summary>
    public void AttachToSlot(Guid slotId)
    {
        OwnerSlotId = slotId;
    }

    /// <summary>
    /// Throws only while OwnerSlotId is still Guid.Empty.
    /// </summary>
    public void EnsureOwnershipOrThrow()
    {
        if (OwnerSlotId == Guid.Empty)
            throw new InvalidOperationException("[RC_SEGMENT_OWNER_EMPTY] OwnerSlotId is empty");
    }

    /// <summary>
    /// Always positive, because the constructor requires End &gt; Start; a trim of 1.5 to 4.0 gives
    /// 2.5.
    /// </summary>
    public double DurationSeconds => TrimEndSeconds - TrimStartSeconds;

    public RankingSegment(
        int rankNumber,
        string sourcePath,
        double trimStartSeconds,
        double trimEndSeconds,
        RankingMediaKind mediaKind = RankingMediaKind.Video)
    {
        // A start of 0 is allowed, but End must be strictly greater than Start, so a zero-length
        // clip is rejected; trim errors are reported before a null path.
        if (trimStartSeconds < 0)
            throw new InvalidOperationException($"[RC_TRIM_INVALID] Start < 0 (Rank={rankNumber})");

        if (trimEndSeconds <= trimStartSeconds)
            throw new InvalidOperationException($"[RC_TRIM_INVALID] End <= Start (Rank={rankNumber})");

        RankNumber = rankNumber;
        SourcePath = sourcePath ?? throw new ArgumentNullException(nameof(sourcePath));
        TrimStartSeconds = trimStartSeconds;
        TrimEndSeconds = trimEndSeconds;
        MediaKind = mediaKind;
    }
}
