/*
 * Merges pose-detected and zone-detected dance moments into one time-ordered list of move peaks.
 * Poses are visited from coolest down, and each pose claims at most one unused zone moment within
 * 0.22 s; a matched pair becomes a fused moment. An unmatched pose is kept only if it is cool or
 * confident enough. Zone moments left unclaimed are then added with derived scores, except
 * Fallback kinds. The pooled list goes through BeatMusicBodyPartCompetitionV1.Apply, then Select
 * spaces and caps it, and a summary is logged. matchedZones is shared by both passes, so no zone
 * is used twice.
 */
using System.IO;
using Serilog;
using RalmeDor.App.Features.BeatMusic.Brain;
using RalmeDor.Core.Diagnostics;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatMusicCoolMoveFusionV1
{
    /// <summary>
    /// Builds a Serilog logger tagged with this class's type on each access.
    /// </summary>
    private static ILogger Log => Serilog.Log.ForContext(typeof(BeatMusicCoolMoveFusionV1));

    /// <summary>
    /// Returns at most 18 moments ordered by time. Zone moments are tracked by their position in
    /// zoneMoments.
    /// </summary>
    public static IReadOnlyList<BeatMusicDanceMoment> Fuse(
        string videoPath,
        IReadOnlyList<BeatMusicDanceMoment> zoneMoments,
        IReadOnlyList<BeatMusicDanceMoment> poseMoments,
        double durationSeconds)
    {
        var fused = new List<BeatMusicDanceMoment>();
        // Positions in zoneMoments already paired with a pose. The zone pass below skips them, so
        // each zone contributes at most once.
        var matchedZones = new HashSet<int>();

        // The coolest poses go first, so they get first pick of nearby zones. A weaker pose at the
        // same time may find its best zone already taken.
        foreach (var pose in poseMoments.OrderByDescending(x => x.EffectiveCoolness))
        {
            var zoneIndex = FindBestZoneMatch(pose, zoneMoments, matchedZones);
            if (zoneIndex >= 0)
            {
                matchedZones.Add(zoneIndex);
                fused.Add(FusePair(pose, zoneMoments[zoneIndex]));
            }
            else if (pose.EffectiveCoolness >= 0.34 || pose.PoseConfidence >= 0.30)
            {
                // An unmatched pose survives only with EffectiveCoolness of at least 0.34 or
                // PoseConfidence of at least 0.30; any other is dropped. Its readability is
                // floored at 0.38.
                fused.Add(pose with
                {
                    Reason = pose.Reason + "; pose-only peak accepted",
                    MotionReadability = Math.Max(pose.MotionReadability, 0.38),
                    PeakSource = BeatMusicMovePeakSource.Pose
                });
            }
        }

        for (var i = 0; i < zoneMoments.Count; i++)
        {
            if (matchedZones.Contains(i))
                continue;

            var zone = zoneMoments[i];
            if (zone.Kind == BeatMusicDanceMoveKind.Fallback)
                continue;

            // Minor moves and zones under 0.45 confidence lose 0.1 from the derived coolness.
            // Example: strength 0.5, confidence 0.6, rhythm 0.5 and not minor gives 0.14 + 0.204 +
            // 0.10 = 0.444. That value is kept only if it is above the zone's own CoolnessScore.
            var minor = zone.IsMinorMove || zone.Confidence < 0.45;
            // The derived scores use Math.Max, so they can raise the zone's values but never lower
            // them.
            fused.Add(zone with
            {
                PeakSource = BeatMusicMovePeakSource.Zone,
                AnchorTargetId = string.IsNullOrWhiteSpace(zone.AnchorTargetId) ? ResolveAnchor(zone) : zone.AnchorTargetId,
                PeakQuality = Math.Max(zone.PeakQuality, zone.Confidence * 0.58 + zone.Strength * 0.28),
                MotionReadability = Math.Max(zone.MotionReadability, zone.Confidence * 0.62),
                CoolnessScore = Math.Max(zone.CoolnessScore, zone.Strength * 0.28 + zone.Confidence * 0.34 + zone.RhythmScore * 0.20 - (minor ? 0.1 : 0)),
                BodyPartPriorityScore = BodyPartPriority(zone),
                MovePhase = BeatMusicMovePhase.Peak
            });
        }

        // The pooled moments are passed to BeatMusicBodyPartCompetitionV1.Apply with the label
        // fusion before selection.
        var competed = BeatMusicBodyPartCompetitionV1.Apply(videoPath, fused, durationSeconds, "fusion");
        var selected = Select(competed, durationSeconds).ToList();
        // The average is guarded because Enumerable.Average throws on an empty sequence.
        ObvovoLogThrottle.Information(Log, "BEAT_COOL_MOVE_FUSION_V1", "[BEAT_COOL_MOVE_FUSION_V1] Source={Source} Zone={Zone} Pose={Pose} Fused={Fused} Competed={Competed} Selected={Selected} Mix={Mix} AvgCool={AvgCool:0.00}",
            Path.GetFileName(videoPath), zoneMoments.Count, poseMoments.Count, fused.Count, competed.Count, selected.Count, Mix(selected), selected.Count == 0 ? 0 : selected.Average(x => x.EffectiveCoolness));
        return selected;
    }

    /// <summary>
    /// Scores each unused zone within 0.22 s of the pose as 0.45 minus the time gap. It adds 0.25
    /// for the same kind or 0.12 for the same family, 0.14 for the same region, and 0.08 times zone
    /// confidence.
    /// </summary>
    private static int FindBestZoneMatch(BeatMusicDanceMoment pose, IReadOnlyList<BeatMusicDanceMoment> zones, HashSet<int> used)
    {
        var best = -1;
        // Starting at 0 means only positive scores are recorded. Because the comparison is strict,
        // equal scores keep the earlier zone.
        var bestScore = 0.0;

        for (var i = 0; i < zones.Count; i++)
        {
            if (used.Contains(i))
                continue;

            var zone = zones[i];
            var timeDiff = Math.Abs(zone.TimeSeconds - pose.TimeSeconds);
            if (timeDiff > 0.22)
                continue;

            var kindScore = zone.Kind == pose.Kind ? 0.25 : SameFamily(zone.Kind, pose.Kind) ? 0.12 : 0.0;
            var regionScore = zone.TargetRegion == pose.TargetRegion ? 0.14 : 0.0;
            var score = 0.45 - timeDiff + kindScore + regionScore + zone.Confidence * 0.08;
            if (score > bestScore)
            {
                best = i;
                bestScore = score;
            }
        }

        // Example: a zone 0.10 s away with unrelated kind and region and confidence 0.5 scores
        // 0.39 and matches. The same zone 0.20 s away scores 0.29, so the method returns -1.
        return bestScore >= 0.34 ? best : -1;
    }

    /// <summary>
    /// Keeps the pose's time, kind and region, since they are not overwritten. Takes the zone's
    /// directional motion and risk values. Shared reliability, isolation and proof scores take the
    /// larger of the two.
    /// </summary>
    private static BeatMusicDanceMoment FusePair(BeatMusicDanceMoment pose, BeatMusicDanceMoment zone)
    {
        // The weights sum to 1.0. Example: pose coolness 0.8, zone confidence 0.5, rhythm 0.4 and
        // strength 0.6 give 0.528 + 0.08 + 0.04 + 0.048 = 0.696.
        var coolness = Math.Clamp(pose.EffectiveCoolness * 0.66 + zone.Confidence * 0.16 + zone.RhythmScore * 0.10 + zone.Strength * 0.08, 0, 1);

        return pose with
        {
            Strength = Math.Clamp(pose.Strength * 0.78 + zone.Strength * 0.22, 0, 1),
            Confidence = Math.Clamp(pose.Confidence * 0.70 + zone.Confidence * 0.30 + 0.06, 0, 1),
            Reason = pose.Reason + "; fused with zone evidence: " + zone.Reason,
            UpperMotion = zone.UpperMotion,
            CenterMotion = zone.CenterMotion,
            LowerMotion = zone.LowerMotion,
            LeftMotion = zone.LeftMotion,
            RightMotion = zone.RightMotion,
            CoreMotion = Math.Max(pose.CoreMotion, zone.CoreMotion),
            FeetMotion = Math.Max(pose.FeetMotion, zone.FeetMotion),
            RhythmScore = Math.Max(pose.RhythmScore, zone.RhythmScore),
            FlashRisk = zone.FlashRisk,
            RaisedArmsRisk = zone.RaisedArmsRisk,
            FeetReliability = Math.Max(pose.FeetReliability, zone.FeetReliability),
            HandReliability = Math.Max(pose.HandReliability, zone.HandReliability),
            PeakSource = BeatMusicMovePeakSource.Fusion,
            AnchorTargetId = string.IsNullOrWhiteSpace(pose.AnchorTargetId) ? ResolveAnchor(zone) : pose.AnchorTargetId,
            PeakQuality = Math.Max(pose.PeakQuality, zone.Confidence * 0.62),
            MotionReadability = Math.Clamp(zone.Confidence * 0.50 + pose.MotionReadability * 0.50, 0, 1),
            CoolnessScore = coolness,
            BodyIsolationScore = Math.Max(pose.BodyIsolationScore, zone.BodyIsolationScore),
            HandProofScore = Math.Max(pose.HandProofScore, zone.HandProofScore),
            BodyPartPriorityScore = Math.Max(pose.BodyPartPriorityScore, BodyPartPriority(zone)),
            MovePhase = BeatMusicMovePhase.Peak
        };
    }

    /// <summary>
    /// Picks greedily in ranked order: competition score, then coolness, then confidence.
    /// Higher-ranked moments therefore claim time slots and per-kind quota first. The result is
    /// re-sorted by time.
    /// </summary>
    private static IEnumerable<BeatMusicDanceMoment> Select(IReadOnlyList<BeatMusicDanceMoment> items, double duration)
    {
        var selected = new List<BeatMusicDanceMoment>();
        // Example: an 11 s clip gives 0.5 s. Clips under 6.6 s get 0.30 s and clips over 12.76 s
        // get 0.58 s.
        var minGap = Math.Clamp(duration / 22.0, 0.30, 0.58);

        foreach (var item in items.OrderByDescending(BeatMusicBodyPartCompetitionV1.CompetitionScore)
                                  .ThenByDescending(x => x.EffectiveCoolness)
                                  .ThenByDescending(x => x.Confidence))
        {
            if (item.IsFallbackBacked)
                continue;
            if (item.Kind == BeatMusicDanceMoveKind.ArmWave && !BeatMusicBodyPartCompetitionV1.HasHandProof(item))
                continue;
            // A moment closer than minGap to a selected one is skipped, unless both kinds are
            // fast-repeatable and at least 0.20 s apart.
            if (selected.Any(x => Math.Abs(x.TimeSeconds - item.TimeSeconds) < minGap && !BothFastRepeatable(x, item)))
                continue;
            // Allows at most 3 moments per kind, or 4 for fast-repeatable kinds.
            if (selected.Count(x => x.Kind == item.Kind) >= (BeatMusicDanceMotionLibrary.Resolve(item.Kind).IsFastRepeatable ? 4 : 3))
                continue;

            selected.Add(item);
            // Caps the output at 18 moments.
            if (selected.Count >= 18)
                break;
        }

        return selected.OrderBy(x => x.TimeSeconds);
    }

    private static bool BothFastRepeatable(BeatMusicDanceMoment a, BeatMusicDanceMoment b)
    {
        return BeatMusicDanceMotionLibrary.Resolve(a.Kind).IsFastRepeatable &&
               BeatMusicDanceMotionLibrary.Resolve(b.Kind).IsFastRepeatable &&
               Math.Abs(a.TimeSeconds - b.TimeSeconds) >= 0.20;
    }

    /// <summary>
    /// The first matching rule wins, so a moment counted as core gets 0.16 even if it also counts
    /// as foot.
    /// </summary>
    private static double BodyPartPriority(BeatMusicDanceMoment moment)
    {
        if (BeatMusicBodyPartCompetitionV1.IsCore(moment))
            return 0.16;
        if (BeatMusicBodyPartCompetitionV1.IsFoot(moment))
            return 0.13;
        if (moment.Kind == BeatMusicDanceMoveKind.Clap)
            return 0.06;
        if (moment.Kind == BeatMusicDanceMoveKind.ArmWave)
            return -0.06;
        return 0;
    }

    /// <summary>
    /// Groups kinds into foot, core and hand families. A kind outside these families matches only
    /// itself.
    /// </summary>
    private static bool SameFamily(BeatMusicDanceMoveKind a, BeatMusicDanceMoveKind b)
    {
        if (a == b)
            return true;
        if (IsFoot(a) && IsFoot(b))
            return true;
        if (IsCore(a) && IsCore(b))
            return true;
        if (IsHand(a) && IsHand(b))
            return true;
        return false;
    }

    private static bool IsFoot(BeatMusicDanceMoveKind k) => k == BeatMusicDanceMoveKind.FootworkShuffle || k is BeatMusicDanceMoveKind.BounceStep or BeatMusicDanceMoveKind.EnergyLift;
    private static bool IsCore(BeatMusicDanceMoveKind k) => k is BeatMusicDanceMoveKind.SpinFlash or BeatMusicDanceMoveKind.ZoomImpactFrame or BeatMusicDanceMoveKind.WhipPan or BeatMusicDanceMoveKind.HipHop or BeatMusicDanceMoveKind.RhythmicSway;
    private static bool IsHand(BeatMusicDanceMoveKind k) => k == BeatMusicDanceMoveKind.Clap || k == BeatMusicDanceMoveKind.ArmWave;

    /// <summary>
    /// Maps the target region to an anchor name. Upper body and arms give Clap only for the Clap
    /// kind. Regions not listed give Auto.
    /// </summary>
    private static string ResolveAnchor(BeatMusicDanceMoment moment) => moment.TargetRegion switch
    {
        BeatMusicDanceTargetRegion.Core or BeatMusicDanceTargetRegion.Hips => "Core",
        BeatMusicDanceTargetRegion.UpperBody or BeatMusicDanceTargetRegion.Arms => moment.Kind == BeatMusicDanceMoveKind.Clap ? "Clap" : "Swipe",
        BeatMusicDanceTargetRegion.LowerBody or BeatMusicDanceTargetRegion.Feet => "Feet",
        BeatMusicDanceTargetRegion.Background => "Background",
        _ => "Auto"
    };

    /// <summary>
    /// Formats Kind:count pairs for the log line, most frequent first, e.g. Clap:3,BounceStep:2.
    /// </summary>
    private static string Mix(IReadOnlyList<BeatMusicDanceMoment> moments)
    {
        return string.Join(",", moments.GroupBy(x => x.Kind)
            .OrderByDescending(x => x.Count())
            .Select(x => $"{x.Key}:{x.Count()}"));
    }
}
