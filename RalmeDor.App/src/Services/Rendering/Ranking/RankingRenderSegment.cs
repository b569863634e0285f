/*
 * Holds one immutable clip for the renderer: rank, source path, trim window and media kind, which
 * defaults to Video.
 */
using System;

using RalmeDor.Core.Obdemex.Models.Ranking;
namespace RalmeDor.App.Services.Rendering.Ranking;

public sealed class RankingRenderSegment
{
    public int RankNumber { get; }
    public string SourcePath { get; }
    public double TrimStartSeconds { get; }
    public double TrimEndSeconds { get; }

    public RankingMediaKind MediaKind { get; }

    /// <summary>
    /// Negative spans clamp to zero: start 5 and end 3 give 0, while start 2 and end 7.5 give 5.5.
    /// </summary>
    public double DurationSeconds => Math.Max(0.0, TrimEndSeconds - TrimStartSeconds);

    public RankingRenderSegment(
        int rankNumber,
        string sourcePath,
        double trimStartSeconds,
        double trimEndSeconds,
        RankingMediaKind mediaKind = RankingMediaKind.Video)
    {
        RankNumber = rankNumber;
        // Only the path is checked; trim values are stored as given.
        SourcePath = sourcePath ?? throw new ArgumentNullException(nameof(sourcePath));
        TrimStartSeconds = trimStartSeconds;
        TrimEndSeconds = trimEndSeconds;
        MediaKind = mediaKind;
    }
}
