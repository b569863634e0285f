/*
 * Checks a ranking timeline plan before rendering and throws on the first bad segment: missing,
 * empty or unreadable file, or a still with no duration. Then it passes settings.MaxSegments and
 * the plan to RankingSmokeGuards.
 */
using System;
using System.IO;

using RalmeDor.Core.Models;

using RalmeDor.Core.Obdemex.Models.Ranking;
using RalmeDor.Core.Media.Ranking.Guards;
namespace RalmeDor.App.Services.Rendering.Ranking;

public static class RankingMediaContractValidator
{
    public static void ValidateInputsOrThrow(RankingTimelinePlan plan, RankingCpuRenderFlow.RenderSettings settings)
    {
        // Enforce media contract: Still segments must have a meaningful duration.
        // (Prevents render hangs / ffmpeg loop misuse.)
        foreach (var ts in plan.Segments)
        {
            var seg = ts.Segment;

            if (string.IsNullOrWhiteSpace(seg.SourcePath))
                throw new InvalidOperationException("[RC_INPUT_MISSING] Segment source path is null/empty.");

            if (!File.Exists(seg.SourcePath))
                throw new FileNotFoundException(
                    "[RC_INPUT_NOT_FOUND] Source file not found.",
                    seg.SourcePath);

            // Fail fast: avoid corrupted/empty downloads + locked files.
            var fi = new FileInfo(seg.SourcePath);
            // Zero-byte files are rejected before FFmpeg sees them.
            if (fi.Length == 0) throw new InvalidOperationException("[RC_INPUT_EMPTY] Source file is empty: " + seg.SourcePath);

            try
            {
                // Opening with FileShare.Read fails if another handle holds the file open for
                // writing. The stream closes at once, and any exception here becomes
                // RC_INPUT_LOCKED with the original as inner exception.
                using var _ = new FileStream(seg.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("[RC_INPUT_LOCKED] Source file is locked: " + seg.SourcePath, ex);
            }

            // Only images are checked for duration. DurationSeconds is end minus start clamped at
            // zero, so an inverted trim also fails here.
            if (seg.MediaKind == RankingMediaKind.Image &&
                seg.DurationSeconds <= 0d)
            {
                throw new InvalidOperationException(
                    "[RC_STILL_SEGMENT_INVALID] Still segment duration must be greater than zero. "
                    + "Path=" + seg.SourcePath);
            }
        }

        // Guard: segment count + duration sanity
        RankingSmokeGuards.EnsureSegmentCountLimit(plan, settings.MaxSegments);
        // Runs only after every segment has passed the per-file checks.
        RankingSmokeGuards.EnsureDurationSanity(plan);
    }
}
