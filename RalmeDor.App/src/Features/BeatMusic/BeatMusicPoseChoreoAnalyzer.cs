/*
 * Detects dance moments from a video's pose target track inside a time window. AnalyzeWindow
 * builds the track and keeps the samples in the window. It then runs four detectors (core, hands,
 * clap, feet), and each one appends scored candidates to one shared list through Moment. The
 * candidates go through body-part competition and then Select, which keeps a spaced, capped subset
 * in time order. Exceptions are caught and logged as warnings instead of propagating.
 */
using System.IO;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatMusicPoseChoreoAnalyzer
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext(typeof(BeatMusicPoseChoreoAnalyzer));
    /// <summary>
    /// Returned moment times are relative to sourceStart and clamped to [0, duration]. The window
    /// is at least 0.35 s long and is cut at the track end: sourceStart 2 with duration 0.2 reads
    /// samples from 2.0 to 2.35.
    /// </summary>
    public static IReadOnlyList<BeatMusicDanceMoment> AnalyzeWindow(string videoPath, double sourceStart, double duration)
    {
        var result = new List<BeatMusicDanceMoment>();
        try
        {
            var track = BeatLabTargetTrackBuilder.Build(videoPath);
            // Tracks with fewer than 6 samples, or that are not model-backed, yield an empty list.
            if (track.Samples.Count < 6 || !track.ModelBacked) return result;
            var start = Math.Max(0, sourceStart);
            var end = Math.Min(track.DurationSeconds, start + Math.Max(0.35, duration));
            var all = track.Samples.Where(x => x.TimeSeconds >= start && x.TimeSeconds <= end).OrderBy(x => x.TimeSeconds).ToList();
            // The detectors compare neighbouring samples, so a window with fewer than 5 samples
            // gives nothing.
            if (all.Count < 5) return result;
            // Every detector appends to the same list, and one sample can produce several moments
            // of different kinds and anchors. Nothing is thinned out until the competition and
            // Select steps.
            AddCorePeaks(result, all, start, duration);
            AddHandPeaks(result, all, start, duration);
            AddClapPeaks(result, all, start, duration);
            AddStepPeaks(result, all, start, duration);
            var competed = BeatMusicBodyPartCompetitionV1.Apply(videoPath, result, duration, "pose-analyzer");
            var selected = Select(competed.ToList(), duration).ToList();
            ObvovoLogThrottle.Information(Log, "BEAT_POSE_CHOREO_ANALYZER_V1", "[BEAT_POSE_CHOREO_ANALYZER_V1] Source={Source} Start={Start:0.000} Duration={Duration:0.000} Samples={Samples} Candidates={Candidates} Competed={Competed} Selected={Selected} Mix={Mix}", Path.GetFileName(videoPath), start, duration, all.Count, result.Count, competed.Count, selected.Count, Mix(selected));
            return selected;
        }
        catch (Exception ex)
        {
            ObvovoLogThrottle.Warning(Log, ex, "BEAT_POSE_CHOREO_ANALYZER_V1_FAIL", "[BEAT_POSE_CHOREO_ANALYZER_V1_FAIL] Source={Source}", Path.GetFileName(videoPath));
            return result;
        }
    }
    /// <summary>
    /// Scans interior samples so each one has a previous and a next neighbour. It can add up to
    /// three moments per sample: a hip Wave or Cat, a vertical Bounce and a CoreWave snap. Samples
    /// whose core point is missing or below 0.18 confidence are skipped.
    /// </summary>
    private static void AddCorePeaks(List<BeatMusicDanceMoment> result, IReadOnlyList<BeatLabTargetTrackSample> samples, double start, double duration)
    {
        for (int i = 1; i < samples.Count - 1; i++)
        {
            var prev = Point(samples[i - 1], "Core");
            var cur = Point(samples[i], "Core");
            var next = Point(samples[i + 1], "Core");
            if (cur == null || cur.Confidence < .18) continue;
            // Adds a sweep bonus of 0.22 when the X direction changes sign around this sample. A
            // flat step (sign 0) next to movement also counts as a change.
            var sweep = prev != null && next != null && Math.Sign(cur.X - prev.X) != Math.Sign(next.X - cur.X) ? .22 : 0;
            var travel = Travel(samples, "Core", i, 3);
            // Head, hand and foot motion are used to discount core motion that comes from the
            // whole body or the limbs moving.
            var head = MotionScore(Point(samples[i], "Head"));
            var hand = (MotionScore(Point(samples[i], "LeftHand")) + MotionScore(Point(samples[i], "RightHand"))) * .5;
            var feet = MotionScore(Point(samples[i], "Feet"));

            // Example: VelocityX 0.2, AccelerationX 0.1, travel 0.05 and no sweep give 0.084 +
            // 0.038 + 0.0675 = 0.19, which passes the 0.15 gate below.
            var horizontalPrimary = Math.Abs(cur.VelocityX) * .42 + Math.Abs(cur.AccelerationX) * .38 + travel * 1.35 + sweep;
            var verticalPrimary = Math.Abs(cur.VelocityY) * .38 + Math.Abs(cur.AccelerationY) * .52 + cur.Impact * .34;
            // coreOnly is high when the core moves sideways while head, hands and feet are quiet;
            // it is clamped to [0, 1].
            var coreOnly = Clamp01(horizontalPrimary * 1.16 + cur.Confidence * .10 - head * .32 - hand * .22 - feet * .10);
            // Adds 0.16 to the isolation score when hand motion stays under 75% and head motion
            // under 85% of the horizontal core score.
            var handContaminationPenalty = hand < horizontalPrimary * .75 && head < horizontalPrimary * .85 ? .16 : 0;

            if (horizontalPrimary >= .15 || coreOnly >= .22)
            {
                // Cat needs both strong isolation (0.34 or more) and a direction reversal;
                // otherwise the peak is a Wave.
                var kind = coreOnly >= .34 && sweep > 0 ? BeatMusicDanceMoveKind.Cat : BeatMusicDanceMoveKind.Wave;
                var isolationScore = horizontalPrimary + coreOnly * .42 + handContaminationPenalty;
                result.Add(Moment(samples[i].TimeSeconds - start, cur, kind, $"Pose hip/core isolation peak; iso={coreOnly:0.00}; hand={hand:0.00}; head={head:0.00}", "Core", BeatMusicDanceTargetRegion.Hips, isolationScore, 0, duration, coreOnly, 0, .22));
                ObvovoLogThrottle.Information(Log, "BEAT_HIP_ISOLATION_SCORE_V1", "[BEAT_HIP_ISOLATION_SCORE_V1] Time={Time:0.000} Score={Score:0.00} Isolation={Isolation:0.00} CoreTravel={Travel:0.00} HandMotion={Hand:0.00} HeadMotion={Head:0.00}", samples[i].TimeSeconds - start, isolationScore, coreOnly, travel, hand, head);
            }
            // Vertical impact is checked independently, so the same sample may also produce a
            // Bounce anchored on the core region.
            if (verticalPrimary >= .24)
                result.Add(Moment(samples[i].TimeSeconds - start, cur, BeatMusicDanceMoveKind.Bounce, "Pose core vertical impact / landing", "Core", BeatMusicDanceTargetRegion.Core, verticalPrimary, cur.VelocityY, duration, coreOnly * .55, 0, .18));
            if (cur.MotionEnergy >= .16 && Math.Abs(cur.AccelerationX) + Math.Abs(cur.AccelerationY) >= .18)
                result.Add(Moment(samples[i].TimeSeconds - start, cur, BeatMusicDanceMoveKind.CoreWave, "Pose core snap / torso wave", "Core", BeatMusicDanceTargetRegion.Core, cur.MotionEnergy + cur.Impact * .35, cur.VelocityY, duration, coreOnly, 0, .20));
        }
    }
    /// <summary>
    /// Looks for swipe peaks on each hand separately, starting two samples in from each edge. A
    /// candidate must move at least 0.04 over ±3 samples and travel in a fairly straight line
    /// (consistency 0.46). It must also keep a proof of 0.34 after core isolation is subtracted.
    /// Both rejected and accepted checks are logged.
    /// </summary>
    private static void AddHandPeaks(List<BeatMusicDanceMoment> result, IReadOnlyList<BeatLabTargetTrackSample> samples, double start, double duration)
    {
        foreach (var target in new[] { "LeftHand", "RightHand" })
        {
            for (int i = 2; i < samples.Count - 2; i++)
            {
                var cur = Point(samples[i], target);
                var prev = Point(samples[i - 1], target);
                var next = Point(samples[i + 1], target);
                if (cur == null || cur.Confidence < .20) continue;
                var travel = Travel(samples, target, i, 3);
                var direction = DirectionConsistency(samples, target, i, 3);
                var isLocalPeak = prev != null && next != null && cur.MotionEnergy >= prev.MotionEnergy && cur.MotionEnergy >= next.MotionEnergy;
                var bodyIsolationProbe = CoreIsolationProbe(samples, i);
                var handProof = cur.MotionEnergy * .44 + Math.Abs(cur.VelocityX) * .24 + cur.Impact * .18 + travel * 1.35 + direction * .18 + (isLocalPeak ? .08 : 0);
                // Subtracting core isolation stops hip sway that carries the hands along from
                // counting as a hand swipe.
                var strictHandProof = Clamp01(handProof - bodyIsolationProbe * .26);
                if (travel < .040 || direction < .46 || strictHandProof < .34)
                {
                    ObvovoLogThrottle.Information(Log, "BEAT_HAND_PROOF_GATE_V1", "[BEAT_HAND_PROOF_GATE_V1] Target={Target} Time={Time:0.000} Accepted=false Proof={Proof:0.00} Travel={Travel:0.000} Direction={Direction:0.00} BodyIso={BodyIso:0.00}", target, samples[i].TimeSeconds - start, strictHandProof, travel, direction, bodyIsolationProbe);
                    continue;
                }
                // The score uses the unpenalised proof, plus 0.04 when this hand is the more
                // active one in the sample. The stored hand proof is the strict value, and the
                // negative priority ranks hand moments slightly lower in Select.
                var score = handProof + (target == ResolveBestHand(samples[i]) ? .04 : 0);
                ObvovoLogThrottle.Information(Log, "BEAT_HAND_PROOF_GATE_V1", "[BEAT_HAND_PROOF_GATE_V1] Target={Target} Time={Time:0.000} Accepted=true Proof={Proof:0.00} Travel={Travel:0.000} Direction={Direction:0.00} BodyIso={BodyIso:0.00}", target, samples[i].TimeSeconds - start, strictHandProof, travel, direction, bodyIsolationProbe);
                result.Add(Moment(samples[i].TimeSeconds - start, cur, BeatMusicDanceMoveKind.ArmWave, "Pose hand swipe peak; proof gate passed", target, BeatMusicDanceTargetRegion.Arms, score, cur.VelocityY, duration, handProof: strictHandProof, priority: -.04));
            }
        }
    }
    /// <summary>
    /// A clap point with 0.20 confidence or more becomes a ClapHit when its score reaches 0.27 or
    /// its event tag contains Clap in any case. Its hand proof is raised to at least 0.48, and it
    /// gets a +0.06 priority.
    /// </summary>
    private static void AddClapPeaks(List<BeatMusicDanceMoment> result, IReadOnlyList<BeatLabTargetTrackSample> samples, double start, double duration)
    {
        for (int i = 1; i < samples.Count - 1; i++)
        {
            var clap = Point(samples[i], "Clap");
            if (clap == null || clap.Confidence < .20) continue;
            var score = clap.Impact * .72 + clap.MotionEnergy * .34 + clap.Confidence * .14;
            if (score < .27 && !clap.EventTag.Contains("Clap", StringComparison.OrdinalIgnoreCase)) continue;
            result.Add(Moment(samples[i].TimeSeconds - start, clap, BeatMusicDanceMoveKind.ClapHit, "Pose clap / hands-near impact", "Clap", BeatMusicDanceTargetRegion.Arms, score, clap.VelocityY, duration, handProof: Math.Max(.48, score), priority: .06));
        }
    }
    /// <summary>
    /// Runs over the generic Step and Feet points as well as each foot, so one contact can produce
    /// several moments; NormalizeFoot anchors both Step and Feet to Feet. Scores from 0.34 become
    /// Step, and scores above 0.48 become Bounce.
    /// </summary>
    private static void AddStepPeaks(List<BeatMusicDanceMoment> result, IReadOnlyList<BeatLabTargetTrackSample> samples, double start, double duration)
    {
        foreach (var target in new[] { "Step", "LeftFoot", "RightFoot", "Feet" })
        {
            for (int i = 1; i < samples.Count - 1; i++)
            {
                var p = Point(samples[i], target);
                if (!IsReliableVisibleFoot(p, target))
                {
                    // Only rejected points whose impact plus motion energy exceeds 0.18 are
                    // logged.
                    if (p != null && p.Impact + p.MotionEnergy > .18)
                        ObvovoLogThrottle.Information(Log, "BEAT_FOOT_VISIBILITY_GATE_V1", "[BEAT_FOOT_VISIBILITY_GATE_V1] Target={Target} Time={Time:0.000} Accepted=false Confidence={Confidence:0.00} Y={Y:0.00} Source={Source}", target, samples[i].TimeSeconds - start, p.Confidence, p.Y, p.Source);
                    continue;
                }
                var score = p.Impact * .74 + p.MotionEnergy * .30 + Math.Abs(p.AccelerationY) * .26 + Travel(samples, target, i, 2) * .65;
                if (score < .34) continue;
                var kind = score > .48 ? BeatMusicDanceMoveKind.Bounce : BeatMusicDanceMoveKind.Step;
                ObvovoLogThrottle.Information(Log, "BEAT_FOOT_VISIBILITY_GATE_V1", "[BEAT_FOOT_VISIBILITY_GATE_V1] Target={Target} Time={Time:0.000} Accepted=true Confidence={Confidence:0.00} Y={Y:0.00} Score={Score:0.00}", target, samples[i].TimeSeconds - start, p.Confidence, p.Y, score);
                result.Add(Moment(samples[i].TimeSeconds - start, p, kind, "Pose step/foot contact peak; visible-foot proof passed", NormalizeFoot(target), BeatMusicDanceTargetRegion.Feet, score, p.VelocityY, duration, priority: .02));
            }
        }
    }
    /// <summary>
    /// Accepts only measured, pose-sourced points in the lower part of the frame. Single feet need
    /// 0.30 confidence, and the combined targets need 0.34.
    /// </summary>
    private static bool IsReliableVisibleFoot(BeatLabTargetPoint? point, string target)
    {
        if (point == null || point.IsPredicted) return false;
        // Body-anchor inference and center-body estimates must not claim the feet effect.
        if (!point.Source.StartsWith("Pose", StringComparison.OrdinalIgnoreCase)) return false;
        var minConfidence = target == "LeftFoot" || target == "RightFoot" ? .30 : .34;
        // In this full-body camera framing, feet should live near the lower body band, not in the center.
        return point.Confidence >= minConfidence && point.Y >= .68;
    }
    /// <summary>
    /// Builds a moment at time t, clamped to [0, duration] and rounded to milliseconds. q is the
    /// score clamped to [0, 1]. Confidence blends 58% point confidence with 42% q, and strength is
    /// 0.42 + 0.68q, so q above about 0.85 saturates. Example: score 0.5 and confidence 0.6 give
    /// confidence 0.558, strength 0.76 and rhythm 0.66.
    /// </summary>
    private static BeatMusicDanceMoment Moment(double t, BeatLabTargetPoint p, BeatMusicDanceMoveKind kind, string reason, string anchor, BeatMusicDanceTargetRegion region, double score, double directionY, double duration, double bodyIsolation = 0, double handProof = 0, double priority = 0)
    {
        var q = Clamp01(score); var conf = Clamp01(p.Confidence * .58 + q * .42);
        // Bounce and Step get a 0.08 base coolness bonus; every other kind gets 0.02.
        var coolness = Clamp01(q * .46 + p.Confidence * .28 + p.MotionEnergy * .16 + bodyIsolation * .10 + handProof * .06 + (kind == BeatMusicDanceMoveKind.Bounce || kind == BeatMusicDanceMoveKind.Step ? .08 : .02));
        return new BeatMusicDanceMoment(Math.Round(Math.Clamp(t, 0, Math.Max(0, duration)), 3), Clamp01(.42 + q * .68), conf, kind, reason, 0, 0, 0, 0, 0)
        {
            // Core motion is only filled for the core, torso, hip and spine regions, and feet
            // motion only for the feet region; other regions get 0.
            CoreMotion = region is BeatMusicDanceTargetRegion.Core or BeatMusicDanceTargetRegion.Torso or BeatMusicDanceTargetRegion.Hips or BeatMusicDanceTargetRegion.Spine ? p.MotionEnergy : 0,
            FeetMotion = region == BeatMusicDanceTargetRegion.Feet ? p.MotionEnergy : 0,
            DirectionX = Math.Clamp(p.VelocityX, -1, 1),
            VerticalImpulse = Math.Clamp(Math.Abs(directionY) + p.Impact * .40, 0, 1),
            RhythmScore = Clamp01(.42 + q * .48),
            TargetRegion = region,
            PeakSource = BeatMusicMovePeakSource.Pose,
            AnchorTargetId = anchor,
            PeakQuality = q,
            PoseConfidence = p.Confidence,
            MotionReadability = Clamp01(p.MotionEnergy + p.Impact * .30 + p.Confidence * .22 + bodyIsolation * .16),
            CoolnessScore = coolness,
            MovePhase = BeatMusicMovePhase.Peak,
            MotionCentroidX = p.X,
            MotionCentroidY = p.Y,
            BodyIsolationScore = Clamp01(bodyIsolation),
            HandProofScore = Clamp01(handProof),
            BodyPartPriorityScore = priority
        };
    }
    /// <summary>
    /// Picks greedily by rank. A candidate is dropped if one of the same kind is already within
    /// minGap, or if its anchor and kind already have 4 picks. At most 18 are kept, and they are
    /// returned in time order. minGap is duration/28 bounded to 0.22–0.42 s, so 8 s gives 0.286 s
    /// and 3 s gives 0.22 s.
    /// </summary>
    private static IEnumerable<BeatMusicDanceMoment> Select(List<BeatMusicDanceMoment> items, double duration)
    {
        var minGap = Math.Clamp(duration / 28.0, .22, .42); var selected = new List<BeatMusicDanceMoment>();
        foreach (var item in items.OrderByDescending(x => x.EffectiveCoolness + x.BodyPartPriorityScore + x.BodyIsolationScore * .10))
        {
            if (selected.Any(x => Math.Abs(x.TimeSeconds - item.TimeSeconds) < minGap && x.Kind == item.Kind)) continue;
            if (selected.Count(x => x.AnchorTargetId == item.AnchorTargetId && x.Kind == item.Kind) >= 4) continue;
            selected.Add(item); if (selected.Count >= 18) break;
        }
        return selected.OrderBy(x => x.TimeSeconds);
    }
    private static BeatLabTargetPoint? Point(BeatLabTargetTrackSample sample, string key) => sample.Points.TryGetValue(key, out var p) ? p : null;
    /// <summary>
    /// Returns the straight-line distance between the first and last points with confidence 0.13 or
    /// more within ±radius samples. It is 0 when fewer than two such points exist or when the part
    /// ends where it started.
    /// </summary>
    private static double Travel(IReadOnlyList<BeatLabTargetTrackSample> samples, string target, int index, int radius) { BeatLabTargetPoint? first = null, last = null; for (int i = Math.Max(0, index - radius); i <= Math.Min(samples.Count - 1, index + radius); i++) { var p = Point(samples[i], target); if (p == null || p.Confidence < .13) continue; first ??= p; last = p; } if (first == null || last == null) return 0; var dx = last.X - first.X; var dy = last.Y - first.Y; return Math.Sqrt(dx * dx + dy * dy); }
    /// <summary>
    /// Returns the ratio of direct distance to path length over the same window: 1 for straight
    /// motion and near 0 for back-and-forth. Moving 0.1 right and back gives 0 / 0.2 = 0. Fewer
    /// than 3 points, or a path under 0.0001, gives 0.
    /// </summary>
    private static double DirectionConsistency(IReadOnlyList<BeatLabTargetTrackSample> samples, string target, int index, int radius) { var pts = new List<BeatLabTargetPoint>(); for (int i = Math.Max(0, index - radius); i <= Math.Min(samples.Count - 1, index + radius); i++) { var p = Point(samples[i], target); if (p != null && p.Confidence >= .13) pts.Add(p); } if (pts.Count < 3) return 0; var direct = Distance(pts[0], pts[^1]); var path = 0d; for (int i = 1; i < pts.Count; i++) path += Distance(pts[i - 1], pts[i]); return path <= .0001 ? 0 : Clamp01(direct / path); }
    /// <summary>
    /// Per-sample core isolation without the sweep or confidence terms, used to discount hand
    /// proof.
    /// </summary>
    private static double CoreIsolationProbe(IReadOnlyList<BeatLabTargetTrackSample> samples, int index) { var current = Point(samples[index], "Core"); if (current == null) return 0; var coreMotion = Math.Abs(current.VelocityX) * .40 + Math.Abs(current.AccelerationX) * .34 + Travel(samples, "Core", index, 3) * 1.15; var hand = (MotionScore(Point(samples[index], "LeftHand")) + MotionScore(Point(samples[index], "RightHand"))) * .5; var head = MotionScore(Point(samples[index], "Head")); return Clamp01(coreMotion * 1.05 - hand * .22 - head * .30); }
    /// <summary>
    /// Weighted motion of one point; 0 when the point is absent.
    /// </summary>
    private static double MotionScore(BeatLabTargetPoint? p) => p == null ? 0 : Clamp01(p.MotionEnergy * .60 + p.Impact * .20 + Math.Abs(p.VelocityX) * .18 + Math.Abs(p.VelocityY) * .12);
    private static double Distance(BeatLabTargetPoint a, BeatLabTargetPoint b) { var dx = a.X - b.X; var dy = a.Y - b.Y; return Math.Sqrt(dx * dx + dy * dy); }
    /// <summary>
    /// Ties between the hands go to LeftHand. With only one hand present its TargetId is returned,
    /// and with none the string Swipe.
    /// </summary>
    private static string ResolveBestHand(BeatLabTargetTrackSample sample) { double Score(BeatLabTargetPoint p) => p.MotionEnergy * .55 + p.Confidence * .35 + p.Impact * .10; var l = Point(sample, "LeftHand"); var r = Point(sample, "RightHand"); if (l == null) return r?.TargetId ?? "Swipe"; if (r == null) return l.TargetId; return Score(r) > Score(l) ? "RightHand" : "LeftHand"; }
    private static string NormalizeFoot(string target) => target switch { "LeftFoot" => "LeftFoot", "RightFoot" => "RightFoot", _ => "Feet" };
    /// <summary>
    /// Formats kind counts as Kind:count pairs, most frequent first, for the selection log.
    /// </summary>
    private static string Mix(IReadOnlyList<BeatMusicDanceMoment> moments) => string.Join(",", moments.GroupBy(x => x.Kind).OrderByDescending(x => x.Count()).Select(x => $"{x.Key}:{x.Count()}"));
    /// <summary>
    /// NaN and both infinities map to 0, not to a bound.
    /// </summary>
    private static double Clamp01(double value) => double.IsNaN(value) || double.IsInfinity(value) ? 0 : Math.Clamp(value, 0, 1);
}
