/*
 * Turns one local pose detection into normalized targets appended to a target evidence profile.
 * AddPoseTargets asks the shared keypoint provider to analyze the media map. On failure it only
 * records a diagnostic carrying the provider's reason; otherwise it records the keypoint count and
 * runs the subject, head, torso, hand and foot builders in turn. Each builder filters keypoints by
 * a confidence floor and derives a center, a box size and a confidence, then hands them to Add.
 * The helpers TryMid, Weighted and Clamp01 supply paired midpoints, confidence-weighted averages
 * and NaN-safe clamping.
 */
using RalmeDor.Core.Media.Evidence;

namespace RalmeDor.App.Features.MediaEvidence.Pose;

internal static class SharedPoseTargetEvidenceAdapter
{
    public static void AddPoseTargets(
        MediaTargetEvidenceProfile profile,
        MediaEvidenceMap map)
    {
        // Even on failure, the out result is read for its Reason text.
        if (!LocalPoseKeypointProvider.Shared.TryAnalyze(map, out LocalPoseDetectionResult pose))
        {
            profile.Diagnostics.Add("Local pose evidence fallback: " + pose.Reason);
            return;
        }

        profile.Diagnostics.Add("Local pose evidence active: MoveNet Lightning keypoints=" + pose.Keypoints.Count.ToString() + ".");
        AddSubject(profile, pose);
        AddHead(profile, pose);
        AddTorso(profile, pose);
        AddHands(profile, pose);
        AddFeet(profile, pose);
    }

    private static void AddSubject(MediaTargetEvidenceProfile profile, LocalPoseDetectionResult pose)
    {
        // The subject uses a stricter 0.20 floor than the other builders and needs at least four
        // such points, so sparse detections add no subject target.
        var points = pose.Keypoints.Where(x => x.Confidence >= 0.20).ToList();
        if (points.Count < 4)
            return;

        double minX = points.Min(x => x.XNorm);
        double maxX = points.Max(x => x.XNorm);
        double minY = points.Min(x => x.YNorm);
        double maxY = points.Max(x => x.YNorm);
        double confidence = Clamp01(points.Average(x => x.Confidence));

        // The box is the keypoint extent plus a 0.12 margin, with a minimum size of 0.18 by 0.28;
        // X from 0.40 to 0.55 gives center 0.475 and width max(0.18, 0.27) = 0.27.
        Add(profile, MediaTargetEvidenceKind.Subject, "Pose subject",
            x: (minX + maxX) * 0.5,
            y: (minY + maxY) * 0.5,
            width: Math.Max(0.18, maxX - minX + 0.12),
            height: Math.Max(0.28, maxY - minY + 0.12),
            confidence,
            "Pose-derived whole subject bounds.",
            "pose-subject");
    }

    private static void AddHead(MediaTargetEvidenceProfile profile, LocalPoseDetectionResult pose)
    {
        var points = GetUsable(pose,
            LocalPoseKeypointKind.Nose,
            LocalPoseKeypointKind.LeftEye,
            LocalPoseKeypointKind.RightEye,
            LocalPoseKeypointKind.LeftEar,
            LocalPoseKeypointKind.RightEar);

        if (points.Count == 0)
            return;

        // Weighted averaging lets confident face keypoints pull the center more than weak ones.
        double x = Weighted(points, p => p.XNorm);
        double y = Weighted(points, p => p.YNorm);
        // Head confidence gets a flat 0.08 bonus before clamping.
        double confidence = Clamp01(points.Average(p => p.Confidence) + 0.08);

        if (TryMid(pose, LocalPoseKeypointKind.LeftShoulder, LocalPoseKeypointKind.RightShoulder, out _, out double shoulderY, out double shoulderConfidence))
        {
            // Caps y at 0.12 below the shoulder midline value: face points at y 0.30 and shoulders
            // at 0.38 give min(0.30, 0.26) = 0.26. Confidence then mixes 75% face and 25%
            // shoulders.
            y = Math.Min(y, shoulderY - 0.12);
            confidence = Clamp01(confidence * 0.75 + shoulderConfidence * 0.25);
        }

        Add(profile, MediaTargetEvidenceKind.Head, "Pose head",
            x, y, width: 0.22, height: 0.22, confidence,
            "Pose-derived head target from nose/eyes/ears with shoulder guard.",
            "pose-head");

        // The face reuses the head center with a slightly smaller box and 95% of the head
        // confidence.
        Add(profile, MediaTargetEvidenceKind.Face, "Pose face",
            x, y, width: 0.20, height: 0.20, confidence: confidence * 0.95,
            "Pose-derived face target from upper-face keypoints.",
            "pose-face");
    }

    private static void AddTorso(MediaTargetEvidenceProfile profile, LocalPoseDetectionResult pose)
    {
        bool hasShoulders = TryMid(pose, LocalPoseKeypointKind.LeftShoulder, LocalPoseKeypointKind.RightShoulder, out double shoulderX, out double shoulderY, out double shoulderConfidence);
        bool hasHips = TryMid(pose, LocalPoseKeypointKind.LeftHip, LocalPoseKeypointKind.RightHip, out double hipX, out double hipY, out double hipConfidence);

        if (hasShoulders && hasHips)
        {
            // The core is weighted toward the hips: shoulders at y 0.30 and hips at 0.60 give
            // 0.105 + 0.39 = 0.495.
            double centerX = shoulderX * 0.45 + hipX * 0.55;
            double centerY = shoulderY * 0.35 + hipY * 0.65;
            // The average of both pair confidences plus 0.10, clamped; 0.60 and 0.70 give 0.75.
            double confidence = Clamp01((shoulderConfidence + hipConfidence) * 0.5 + 0.10);

            Add(profile, MediaTargetEvidenceKind.Core, "Pose core",
                x: centerX,
                y: centerY,
                width: 0.30,
                height: 0.34,
                confidence,
                "Pose-derived core from shoulders and hips.",
                "pose-core");

            Add(profile, MediaTargetEvidenceKind.Hips, "Pose hips",
                x: hipX,
                y: hipY,
                width: 0.34,
                height: 0.24,
                confidence: Clamp01(hipConfidence + 0.06),
                "Pose-derived hips from left/right hip keypoints.",
                "pose-hips");

            return;
        }

        // Reached only when hips are missing; with no shoulders either, the torso adds no target.
        if (hasShoulders)
        {
            Add(profile, MediaTargetEvidenceKind.UpperBody, "Pose upper body",
                x: shoulderX,
                y: shoulderY + 0.16,
                width: 0.34,
                height: 0.32,
                confidence: Clamp01(shoulderConfidence * 0.72),
                "Pose fallback upper-body target from shoulders.",
                "pose-upper-body");
        }
    }

    private static void AddHands(MediaTargetEvidenceProfile profile, LocalPoseDetectionResult pose)
    {
        AddLimb(profile, pose, LocalPoseKeypointKind.LeftWrist, LocalPoseKeypointKind.LeftElbow, MediaTargetEvidenceKind.Hands, "Left hand", "left-hand");
        AddLimb(profile, pose, LocalPoseKeypointKind.RightWrist, LocalPoseKeypointKind.RightElbow, MediaTargetEvidenceKind.Hands, "Right hand", "right-hand");
    }

    private static void AddFeet(MediaTargetEvidenceProfile profile, LocalPoseDetectionResult pose)
    {
        AddLimb(profile, pose, LocalPoseKeypointKind.LeftAnkle, LocalPoseKeypointKind.LeftKnee, MediaTargetEvidenceKind.Feet, "Left foot", "left-foot");
        AddLimb(profile, pose, LocalPoseKeypointKind.RightAnkle, LocalPoseKeypointKind.RightKnee, MediaTargetEvidenceKind.Feet, "Right foot", "right-foot");
    }

    private static void AddLimb(
        MediaTargetEvidenceProfile profile,
        LocalPoseDetectionResult pose,
        LocalPoseKeypointKind primary,
        LocalPoseKeypointKind secondary,
        MediaTargetEvidenceKind kind,
        string label,
        string tag)
    {
        // The wrist or ankle must clear 0.16, while the elbow or knee only needs 0.14 to refine
        // the result.
        if (!pose.TryGet(primary, out LocalPoseKeypoint a) || a.Confidence < 0.16)
            return;

        double x = a.XNorm;
        double y = a.YNorm;
        double confidence = a.Confidence;

        if (pose.TryGet(secondary, out LocalPoseKeypoint b) && b.Confidence >= 0.14)
        {
            // 75% primary and 25% secondary; without a usable secondary, the primary confidence is
            // used unchanged.
            confidence = Clamp01(a.Confidence * 0.75 + b.Confidence * 0.25);
            if (kind == MediaTargetEvidenceKind.Feet)
                y = Math.Max(y, b.YNorm + 0.12);
        }

        double width = kind == MediaTargetEvidenceKind.Feet ? 0.22 : 0.20;
        double height = kind == MediaTargetEvidenceKind.Feet ? 0.16 : 0.20;

        Add(profile, kind, label, x, y, width, height, confidence,
            "Pose-derived " + label.ToLowerInvariant() + " target.",
            tag);
    }

    private static void Add(
        MediaTargetEvidenceProfile profile,
        MediaTargetEvidenceKind kind,
        string label,
        double x,
        double y,
        double width,
        double height,
        double confidence,
        string reason,
        string tag)
    {
        // Only the center is clamped here; width, height and confidence pass through as the caller
        // computed them. The radius is half the larger side, and temporal stability is a fixed
        // 0.78.
        profile.Targets.Add(new MediaTargetEvidence
        {
            Kind = kind,
            SourceKind = MediaTargetEvidenceSourceKind.PoseKeypoint,
            SourceSystem = "LocalPose.MoveNetLightning",
            Label = label,
            XNorm = Clamp01(x),
            YNorm = Clamp01(y),
            WidthNorm = width,
            HeightNorm = height,
            RadiusNorm = Math.Max(width, height) * 0.5,
            Strength = confidence,
            Confidence = confidence,
            TemporalStability = 0.78,
            Reason = reason,
            Tags = new List<string>
            {
                "pose-keypoint",
                tag
            }
        });
    }

    private static List<LocalPoseKeypoint> GetUsable(LocalPoseDetectionResult pose, params LocalPoseKeypointKind[] kinds)
    {
        var list = new List<LocalPoseKeypoint>();
        foreach (LocalPoseKeypointKind kind in kinds)
        {
            // The result keeps the order of the requested kinds, and kinds that are absent or weak
            // are skipped.
            if (pose.TryGet(kind, out LocalPoseKeypoint point) && point.Confidence >= 0.16)
                list.Add(point);
        }

        return list;
    }

    private static bool TryMid(LocalPoseDetectionResult pose, LocalPoseKeypointKind a, LocalPoseKeypointKind b, out double x, out double y, out double confidence)
    {
        x = 0.5;
        y = 0.5;
        confidence = 0.0;

        // Both keypoints must exist and each must reach 0.14; otherwise the outs stay at center
        // 0.5 and confidence 0.
        if (!pose.TryGet(a, out LocalPoseKeypoint pa) ||
            !pose.TryGet(b, out LocalPoseKeypoint pb) ||
            pa.Confidence < 0.14 ||
            pb.Confidence < 0.14)
        {
            return false;
        }

        x = (pa.XNorm + pb.XNorm) * 0.5;
        y = (pa.YNorm + pb.YNorm) * 0.5;
        confidence = Clamp01((pa.Confidence + pb.Confidence) * 0.5);
        return true;
    }

    private static double Weighted(List<LocalPoseKeypoint> points, Func<LocalPoseKeypoint, double> selector)
    {
        // Each weight is floored at 0.01, so zero-confidence points still count and any non-empty
        // list has a positive total; an empty list yields 0.5.
        double total = points.Sum(x => Math.Max(0.01, x.Confidence));
        if (total <= 0)
            return 0.5;

        return points.Sum(x => selector(x) * Math.Max(0.01, x.Confidence)) / total;
    }

    private static double Clamp01(double value)
    {
        // NaN or infinite values map to a neutral 0.5 instead of an edge.
        if (double.IsNaN(value) || double.IsInfinity(value))
            return 0.5;

        return Math.Clamp(value, 0.0, 1.0);
    }
}
