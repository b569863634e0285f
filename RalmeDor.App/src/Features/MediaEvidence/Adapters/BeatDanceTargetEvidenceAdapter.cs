/*
 * Turns beat-dance analyzer moments into a shared media target evidence profile. FromMoments ranks
 * the moments and keeps the top ones. For each kept moment it maps the region and move kind to
 * target and event kinds, resolves a normalized anchor box, and adds a timed target plus a
 * matching point event. BuildTags and the numeric hints carry the moment's risk and reliability
 * figures along with it. Moment times are shifted by the source start, so every time is relative
 * to the source media.
 */
using System.IO;
using RalmeDor.Core.Media.Evidence;

namespace RalmeDor.App.Features.MediaEvidence.Adapters;

/// <summary>
/// Stateless: all helpers are static and build fresh objects, so nothing is shared between calls.
/// </summary>
internal static class BeatDanceTargetEvidenceAdapter
{
    /// <summary>
    /// Returns a new profile on every call. sourceStartSeconds is added to each moment's own time
    /// to place it on the source timeline.
    /// </summary>
    public static MediaTargetEvidenceProfile FromMoments(
        string sourcePath,
        double sourceStartSeconds,
        double durationSeconds,
        IReadOnlyList<RalmeDor.App.Features.BeatMusic.BeatMusicDanceMoment>? moments)
    {
        var profile = new MediaTargetEvidenceProfile();

        // The early return hands back the profile without calling Normalize, holding only this
        // diagnostic.
        if (moments is null || moments.Count == 0)
        {
            profile.Diagnostics.Add("Beat dance shared target bridge: no moments.");
            return profile;
        }

        // Moments are ranked by 62% confidence and 38% strength, and only the top 32 become
        // targets and events.
        foreach (var moment in moments
            .OrderByDescending(x => x.Confidence * 0.62 + x.Strength * 0.38)
            .Take(32))
        {
            // Region and move kind are combined here, so an UpperBody clap becomes a Hands target
            // rather than UpperBody.
            MediaTargetEvidenceKind targetKind = MapTarget(moment.TargetRegion, moment.Kind);
            // The event kind depends on the move kind alone; the region plays no part.
            MediaTargetEvidenceKind eventKind = MapEvent(moment.Kind);
            // Each moment yields one target and one event sharing the same anchor and target kind.
            var anchor = ResolveAnchor(moment.TargetRegion, moment.DirectionX, moment);

            // The target spans 0.10 s before to 0.22 s after the moment, and both ends are clamped
            // at zero. For example, source start 5.0 and moment time 1.0 give 5.90 to 6.22, while
            // start 0 and time 0 give 0.0 to 0.22. TemporalStability starts at 0.42 and gains 0.36
            // per unit of rhythm score, so a rhythm score of 1.0 gives 0.78.
            profile.Targets.Add(new MediaTargetEvidence
            {
                Kind = targetKind,
                SourceKind = MediaTargetEvidenceSourceKind.BeatDanceMoment,
                SourceSystem = "BeatMusicDanceMomentAnalyzer",
                Label = moment.DisplayKind,
                XNorm = anchor.X,
                YNorm = anchor.Y,
                WidthNorm = anchor.Width,
                HeightNorm = anchor.Height,
                RadiusNorm = anchor.Radius,
                StartSeconds = Math.Max(0.0, sourceStartSeconds + moment.TimeSeconds - 0.10),
                EndSeconds = Math.Max(0.0, sourceStartSeconds + moment.TimeSeconds + 0.22),
                Strength = moment.Strength,
                Confidence = moment.Confidence,
                TemporalStability = Math.Clamp(0.42 + moment.RhythmScore * 0.36, 0.0, 1.0),
                IsTemporal = true,
                Reason = "Shared beat dance target: " + moment.Reason,
                Tags = BuildTags(moment),
                NumericHints = new Dictionary<string, double>
                {
                    ["dance.coreMotion"] = moment.CoreMotion,
                    ["dance.feetMotion"] = moment.FeetMotion,
                    ["dance.upperMotion"] = moment.UpperMotion,
                    ["dance.lowerMotion"] = moment.LowerMotion,
                    ["dance.directionX"] = moment.DirectionX,
                    ["dance.verticalImpulse"] = moment.VerticalImpulse,
                    ["dance.rhythmScore"] = moment.RhythmScore,
                    ["dance.flashRisk"] = moment.FlashRisk,
                    ["dance.raisedArmsRisk"] = moment.RaisedArmsRisk,
                    ["dance.feetReliability"] = moment.FeetReliability,
                    ["dance.handReliability"] = moment.HandReliability,
                    ["dance.motionCentroidX"] = moment.MotionCentroidX,
                    ["dance.motionCentroidY"] = moment.MotionCentroidY
                }
            });

            // The event sits at the moment's exact time with no window and records the target kind
            // as its preferred target. It gets its own BuildTags list, so it does not share the
            // target's list instance.
            profile.Events.Add(new MediaTargetEvidenceEvent
            {
                Kind = eventKind,
                SourceKind = MediaTargetEvidenceSourceKind.BeatDanceMoment,
                SourceSystem = "BeatMusicDanceMomentAnalyzer",
                TimeSeconds = Math.Max(0.0, sourceStartSeconds + moment.TimeSeconds),
                Strength = moment.Strength,
                Confidence = moment.Confidence,
                PreferredTargetKind = targetKind,
                XNorm = anchor.X,
                YNorm = anchor.Y,
                Reason = "Shared beat dance event: " + moment.Reason,
                Tags = BuildTags(moment)
            });
        }

        // The diagnostic counts all incoming moments, including any beyond the 32 used.
        profile.Diagnostics.Add($"Beat dance shared target bridge: {moments.Count} moment(s), source={Path.GetFileName(sourcePath ?? string.Empty)}.");
        // Normalize is applied only on this populated path; the returned object is whatever
        // Normalize yields.
        return profile.Normalize();
    }

    /// <summary>
    /// Only UpperBody looks at the move kind. Any region not listed falls back to Subject.
    /// </summary>
    private static MediaTargetEvidenceKind MapTarget(RalmeDor.App.Features.BeatMusic.BeatMusicDanceTargetRegion region, RalmeDor.App.Features.BeatMusic.BeatMusicDanceMoveKind move)
    {
        return region switch
        {
            RalmeDor.App.Features.BeatMusic.BeatMusicDanceTargetRegion.Core => MediaTargetEvidenceKind.Core,
            RalmeDor.App.Features.BeatMusic.BeatMusicDanceTargetRegion.Hips => MediaTargetEvidenceKind.Hips,
            RalmeDor.App.Features.BeatMusic.BeatMusicDanceTargetRegion.Feet => MediaTargetEvidenceKind.Feet,
            RalmeDor.App.Features.BeatMusic.BeatMusicDanceTargetRegion.LowerBody => MediaTargetEvidenceKind.LowerBody,
            RalmeDor.App.Features.BeatMusic.BeatMusicDanceTargetRegion.UpperBody =>
                move == RalmeDor.App.Features.BeatMusic.BeatMusicDanceMoveKind.ClapHit
                    ? MediaTargetEvidenceKind.Hands
                    : MediaTargetEvidenceKind.UpperBody,
            RalmeDor.App.Features.BeatMusic.BeatMusicDanceTargetRegion.Arms => MediaTargetEvidenceKind.Arms,
            RalmeDor.App.Features.BeatMusic.BeatMusicDanceTargetRegion.Background => MediaTargetEvidenceKind.Background,
            _ => MediaTargetEvidenceKind.Subject
        };
    }

    /// <summary>
    /// All three jump variants collapse to Jump. Every move other than a clap or a jump becomes
    /// MotionPeak.
    /// </summary>
    private static MediaTargetEvidenceKind MapEvent(RalmeDor.App.Features.BeatMusic.BeatMusicDanceMoveKind move)
    {
        return move switch
        {
            RalmeDor.App.Features.BeatMusic.BeatMusicDanceMoveKind.ClapHit => MediaTargetEvidenceKind.ClapTiming,
            RalmeDor.App.Features.BeatMusic.BeatMusicDanceMoveKind.Jump or RalmeDor.App.Features.BeatMusic.BeatMusicDanceMoveKind.JumpTakeoff or RalmeDor.App.Features.BeatMusic.BeatMusicDanceMoveKind.JumpLanding => MediaTargetEvidenceKind.Jump,
            _ => MediaTargetEvidenceKind.MotionPeak
        };
    }

    private static List<string> BuildTags(RalmeDor.App.Features.BeatMusic.BeatMusicDanceMoment moment)
    {
        // Tags include the move kind and region names, so renaming those enum members changes the
        // tag text.
        var tags = new List<string>
        {
            "dance",
            "body-motion-reliability-v2a",
            moment.Kind.ToString(),
            moment.TargetRegion.ToString()
        };

        // The thresholds are inclusive: FlashRisk 0.45 adds flash-risk, but 0.44 does not. The
        // 0.45 raised-arms cutoff matches the one ResolveAnchor uses to lift the arms anchor.
        if (moment.FlashRisk >= 0.45)
            tags.Add("flash-risk");
        if (moment.RaisedArmsRisk >= 0.45)
            tags.Add("raised-arms-risk");
        // Reliability tags use lower cutoffs than risk tags: feet at 0.40 and hands at 0.36.
        if (moment.FeetReliability >= 0.40)
            tags.Add("feet-confirmed");
        if (moment.HandReliability >= 0.36)
            tags.Add("hands-confirmed");

        return tags;
    }

    /// <summary>
    /// Returns a normalized centre, width, height and radius. Only the x position comes from the
    /// moment's data; y and the size come from the per-region table below.
    /// </summary>
    private static (double X, double Y, double Width, double Height, double Radius) ResolveAnchor(
        RalmeDor.App.Features.BeatMusic.BeatMusicDanceTargetRegion region,
        double directionX,
        RalmeDor.App.Features.BeatMusic.BeatMusicDanceMoment moment)
    {
        // A positive motion centroid wins; otherwise direction shifts the centre by 0.12 per unit,
        // e.g. directionX -1 gives 0.38. The result stays within 0.16..0.84.
        double x = Math.Clamp(moment.MotionCentroidX > 0.0 ? moment.MotionCentroidX : 0.5 + directionX * 0.12, 0.16, 0.84);
        // When raised-arms risk is high the arms anchor moves up from 0.39 to 0.32.
        double upperY = moment.RaisedArmsRisk >= 0.45 ? 0.32 : 0.39;

        // Only Arms uses the raised-arms-adjusted upperY; UpperBody keeps a fixed 0.39. Background
        // ignores the computed x and uses a wide box centred on the frame. Unlisted regions take
        // the motion centroid's Y clamped to 0.32..0.76, so a centroid Y of 0.9 becomes 0.76.
        return region switch
        {
            RalmeDor.App.Features.BeatMusic.BeatMusicDanceTargetRegion.UpperBody => (x, 0.39, 0.32, 0.24, 0.16),
            RalmeDor.App.Features.BeatMusic.BeatMusicDanceTargetRegion.Arms => (x, upperY, 0.42, 0.26, 0.18),
            RalmeDor.App.Features.BeatMusic.BeatMusicDanceTargetRegion.Core => (x, 0.55, 0.30, 0.24, 0.15),
            RalmeDor.App.Features.BeatMusic.BeatMusicDanceTargetRegion.Hips => (x, 0.66, 0.32, 0.20, 0.15),
            RalmeDor.App.Features.BeatMusic.BeatMusicDanceTargetRegion.LowerBody => (x, 0.78, 0.36, 0.24, 0.16),
            RalmeDor.App.Features.BeatMusic.BeatMusicDanceTargetRegion.Feet => (x, 0.86, 0.38, 0.16, 0.14),
            RalmeDor.App.Features.BeatMusic.BeatMusicDanceTargetRegion.Background => (0.50, 0.48, 0.86, 0.70, 0.28),
            _ => (x, Math.Clamp(moment.MotionCentroidY, 0.32, 0.76), 0.42, 0.42, 0.20)
        };
    }
}
