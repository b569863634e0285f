/*
 * Immutable records that grade how a video's movement fits its music and describe each planned
 * dance move relative to the nearest beat.
 */
using System;

namespace RalmeDor.App.Features.BeatMusic
{
    internal sealed record BeatMusicVideoMusicFit(
        BeatMusicChoreographySyncMode SyncMode,
        double Confidence,
        double MoveRatePerSecond,
        double BeatRatePerSecond,
        double BeatMatchRatio,
        string Reason)
    {
        /// <summary>
        /// Beat snapping is allowed only in Sync or Accent mode.
        /// </summary>
        public bool AllowsBeatSnap => SyncMode is BeatMusicChoreographySyncMode.Sync or BeatMusicChoreographySyncMode.Accent;
        public bool IsMismatch => SyncMode == BeatMusicChoreographySyncMode.Mismatch;
    }

    internal sealed record BeatMusicChoreographyMoment(
        BeatMusicDanceMoment Move,
        double MoveTimeSeconds,
        double PlannedTimeSeconds,
        double NearestBeatSeconds,
        double BeatDistanceSeconds,
        double VisualStrength,
        double MusicStrength,
        double SyncConfidence,
        BeatMusicDanceTargetRegion TargetRegion,
        bool ShouldSnapToBeat,
        bool IsMusicPeak,
        string Reason)
    {
        /// <summary>
        /// The weights sum to 1, so inputs in 0..1 stay in range. For example, 1, 0.5 and 0.5 give
        /// 0.42+0.14+0.15=0.71.
        /// </summary>
        public double Score => Math.Clamp(
            VisualStrength * 0.42 +
            MusicStrength * 0.28 +
            SyncConfidence * 0.30,
            0,
            1);
    }
}
