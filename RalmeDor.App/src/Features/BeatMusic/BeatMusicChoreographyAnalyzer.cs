/*
 * Turns dance moves detected in a window of the source into a choreography plan that ties each
 * move to the nearest strong music time. Analyze gets and filters the moves, builds the strong
 * music times and the video-to-music fit, then has BuildChoreoMoments score each move against
 * them. BuildChoreoMoments uses Nearest to find each move's music anchor and ResolveMusicStrength
 * to weight it. The plan is handed to the plan writer and logged before it is returned.
 */
namespace RalmeDor.App.Features.BeatMusic
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Serilog;
    using RalmeDor.Core.Diagnostics;
    using RalmeDor.Core.Obdemex.Models.BeatMusic;

    internal static class BeatMusicChoreographyAnalyzer
    {
        private static ILogger Log
            => Serilog.Log.ForContext(typeof(BeatMusicChoreographyAnalyzer));

        /// <summary>
        /// 把检测到的动作升级为可落地的 BeatMusic 编舞计划。
        /// </summary>
        public static BeatMusicChoreographyPlan Analyze( BeatMusicCardData data, string sourcePath, double sourceOffsetSeconds, double durationSeconds, IReadOnlyList< double > beats, IReadOnlyList< double > drops )
        {
            // Moves in the first 0.16 s or the last 0.10 s are dropped, and the rest are sorted by
            // time so the moments come out in playback order.
            List< BeatMusicDanceMoment > rawMoves
                = BeatMusicDanceMomentAnalyzer.AnalyzeWindow( sourcePath, sourceOffsetSeconds, durationSeconds )
                    .Where( x => x.TimeSeconds > 0.16 && x.TimeSeconds < ( durationSeconds - 0.10 ) )
                    .OrderBy( x => x.TimeSeconds )
                    .ToList( );
            List< double > strongMusicTimes
                = BeatMusicVideoMusicFitClassifier.BuildStrongMusicTimes( beats, drops, durationSeconds );
            BeatMusicVideoMusicFit fit
                = BeatMusicVideoMusicFitClassifier.Classify( rawMoves, beats, drops, durationSeconds );
            List< BeatMusicChoreographyMoment > choreoMoments
                = BuildChoreoMoments( rawMoves, strongMusicTimes, drops, fit, durationSeconds ).ToList( );
            string summary
                = $"{fit.SyncMode}; moves={rawMoves.Count}; choreo={choreoMoments.Count}; rate={fit.MoveRatePerSecond:0.00}/{fit.BeatRatePerSecond:0.00}";
            BeatMusicChoreographyPlanWriter.Write(
                data,
                sourcePath,
                durationSeconds,
                new BeatMusicChoreographyPlan( fit, rawMoves, choreoMoments, strongMusicTimes, summary ) );
            ObvovoLogThrottle.Information( Log, "BEAT_CHOREOGRAPHY_ANALYZER_OK", "[BEAT_CHOREOGRAPHY_ANALYZER_OK] Variant={Variant} Source={Source} {Summary}", data.SelectedVariant, System.IO.Path.GetFileName( sourcePath ?? string.Empty ), summary );
            return new BeatMusicChoreographyPlan( fit, rawMoves, choreoMoments, strongMusicTimes, summary );
        }

        /// <summary>
        /// Yields one moment per move, in input order; nothing is computed until the sequence is
        /// enumerated.
        /// </summary>
        private static IEnumerable< BeatMusicChoreographyMoment > BuildChoreoMoments(
            IReadOnlyList< BeatMusicDanceMoment > moves,
            IReadOnlyList< double > strongTimes,
            IReadOnlyList< double > drops,
            BeatMusicVideoMusicFit fit,
            double duration )
        {
            foreach ( BeatMusicDanceMoment move in moves )
            {
                double nearest = Nearest( strongTimes, move.TimeSeconds, duration );
                // When no strong time survives Nearest's filter, nearest is the move's own clamped
                // time, so distance is 0 for every move kept by Analyze.
                double distance = nearest > 0.0 ? Math.Abs( nearest - move.TimeSeconds ) : 999.0;
                double musicStrength = ResolveMusicStrength( nearest, drops, distance );
                // A sync mode not listed gives tolerance 0, so such a move snaps only when it
                // already sits exactly on a strong time.
                double tolerance
                    = fit.SyncMode
                          switch
                          {
                              BeatMusicChoreographySyncMode.MatchedSync => move.IsImpactMove ? 0.20 : 0.15,
                              BeatMusicChoreographySyncMode.HalfTimeSync => move.IsImpactMove ? 0.24 : 0.12,
                              BeatMusicChoreographySyncMode.LooseSync => move.IsImpactMove ? 0.13 : 0.08,
                              _ => 0.0
                          };
                // Snapping needs either a fit that allows it or fit confidence of at least 0.62, a
                // distance within tolerance, and a move that is not minor.
                bool snap
                    = ( fit.AllowsBeatSnap || fit.Confidence >= 0.62 )
                      && distance <= tolerance
                      && !move.IsMinorMove;
                double musicAlignedTime = snap ? nearest : Math.Clamp( move.TimeSeconds, 0.12, duration - 0.10 );
                BeatMusicDanceMotionProfile profile = BeatMusicDanceMotionLibrary.Resolve( move.Kind );
                // Example: fit confidence 0.8, snapped, rhythm 0.5, distance 0.1 gives 0.8 + 0.1 -
                // 0.018 = 0.882; without a snap the fit term falls to 0.576.
                double confidence = Math.Clamp(
                    fit.Confidence * ( snap ? 1.0 : 0.72 )
                    + move.RhythmScore * 0.20
                    - ( Math.Min( distance, 0.50 ) * 0.18 ),
                    0.0,
                    1.0 );
                // The move-strength value weights strength 0.55, confidence 0.35 and rhythm 0.10,
                // clamped to 0..1.
                yield return new BeatMusicChoreographyMoment(
                    move,
                    move.TimeSeconds,
                    Math.Round( musicAlignedTime, 3 ),
                    Math.Round( nearest, 3 ),
                    nearest > 0.0 ? Math.Round( distance, 3 ) : 999.0,
                    Math.Clamp( move.Strength * 0.55 + move.Confidence * 0.35 + move.RhythmScore * 0.10, 0.0, 1.0 ),
                    musicStrength,
                    confidence,
                    profile.TargetRegion,
                    snap,
                    drops.Any( x => Math.Abs( x - nearest ) <= 0.18 ),
                    $"{profile.DisplayName}; {profile.CreatorIntent}; sync={fit.SyncMode}; snap={snap}" );
            }
        }

        /// <summary>
        /// Base strength 0.62, plus 0.26 near a drop, minus 0.85 per second of distance capped at
        /// 0.45 s. Example: drop and 0.1 s gives 0.795; no drop and 0.5 s gives 0.2375.
        /// </summary>
        private static double ResolveMusicStrength( double nearest, IReadOnlyList< double > drops, double distance )
        {
            if ( nearest <= 0.0 )
            {
                return 0.18;
            }

            bool drop = drops.Any( x => Math.Abs( x - nearest ) <= 0.18 );
            return Math.Clamp( 0.62 + ( drop ? 0.26 : 0.0 ) - ( Math.Min( distance, 0.45 ) * 0.85 ), 0.12, 1.0 );
        }

        /// <summary>
        /// Picks the time closest to value among those between 0.08 s and duration minus 0.06 s. If
        /// none qualify, FirstOrDefault yields 0 and value is clamped instead. Duration must be at
        /// least 0.22 s, or Math.Clamp throws because its minimum would exceed its maximum.
        /// </summary>
        private static double Nearest( IReadOnlyList< double > times, double value, double duration )
        {
            double nearest = times
                .Where( x => x > 0.08 && x < ( duration - 0.06 ) )
                .OrderBy( x => Math.Abs( x - value ) )
                .FirstOrDefault( );
            return nearest > 0.0 ? nearest : Math.Clamp( value, 0.12, duration - 0.10 );
        }
    }
}
