/*
 * Turns a media evidence map into a target evidence profile. Visual regions and the primary
 * feature line become spatial targets, and pose data is added through a separate adapter. The
 * strongest subject targets are expanded into derived body-part anchors. Video action peaks and
 * audio beat and drop markers become timed events. One fallback target is added only when nothing
 * else produced a target. Every step writes into the same profile, so later steps depend on what
 * earlier ones added.
 */
using RalmeDor.App.Features.MediaEvidence.Pose;
using RalmeDor.Core.Obdemex.Vision;
using RalmeDor.Core.Media.Evidence;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.App.Features.MediaEvidence;

internal sealed class SharedTargetEvidenceBuilder
{
    /// <summary>
    /// Runs the steps in a fixed order. Derived body anchors must follow the visual and pose steps,
    /// because they read the subject targets those steps add. The fallback must run last, because
    /// it only fires while the target list is still empty. A null map returns a profile holding
    /// just a diagnostic, without calling Normalize.
    /// </summary>
    public MediaTargetEvidenceProfile Build(MediaEvidenceMap map)
    {
        var profile = new MediaTargetEvidenceProfile();
        if (map is null)
        {
            profile.Diagnostics.Add("Shared target evidence skipped: missing media evidence map.");
            return profile;
        }

        AddVisualTargets(profile, map);
        SharedPoseTargetEvidenceAdapter.AddPoseTargets(profile, map);
        AddDerivedBodyAnchors(profile, map);
        AddVideoEvents(profile, map);
        AddAudioEvents(profile, map);
        AddFallbackAnchor(profile, map);

        // This diagnostic is recorded before Normalize, so it reports the totals as built.
        profile.Diagnostics.Add($"Shared target evidence built: targets={profile.Targets.Count}, events={profile.Events.Count}.");
        return profile.Normalize();
    }

    /// <summary>
    /// Each non-null region becomes one target centered on the region, with radius half its larger
    /// side (width 0.4 and height 0.6 give 0.3). Strength comes from the snapshot's feature
    /// support, or from the map-wide visual strength when there is no snapshot. Stability is 0.82
    /// for video and 0.56 otherwise.
    /// </summary>
    private static void AddVisualTargets(MediaTargetEvidenceProfile profile, MediaEvidenceMap map)
    {
        var visual = map.Visual;
        if (visual is null) return;

        foreach (var region in visual.Regions.Where(x => x is not null))
        {
            profile.Targets.Add(new MediaTargetEvidence
            {
                Kind = MapRegion(region.Kind),
                SourceKind = MediaTargetEvidenceSourceKind.VisualRegion,
                SourceSystem = "SharedVisualEvidence",
                Label = string.IsNullOrWhiteSpace(region.Label) ? region.Kind.ToString() : region.Label,
                XNorm = region.CenterX,
                YNorm = region.CenterY,
                WidthNorm = region.Width,
                HeightNorm = region.Height,
                RadiusNorm = Math.Max(region.Width, region.Height) * 0.5,
                Strength = region.Snapshot?.FeatureSupport ?? map.Scores.VisualStrengthScore,
                Confidence = region.Confidence,
                TemporalStability = map.SourceKind == MediaEvidenceSourceKind.Video ? 0.82 : 0.56,
                Reason = $"Shared visual region: {region.Kind}."
            });
        }

        // The line is placed at its start point, and its box spans the line's extent plus 0.1 of
        // padding. A line from x 0.2 to 0.5 gets width 0.4, and a vertical line still gets width
        // 0.1.
        var line = visual.PrimaryFeatureLine;
        if (line is not null)
        {
            profile.Targets.Add(new MediaTargetEvidence
            {
                Kind = MediaTargetEvidenceKind.FeatureLine,
                SourceKind = MediaTargetEvidenceSourceKind.VisualRegion,
                SourceSystem = "SharedVisualEvidence.FeatureLine",
                Label = string.IsNullOrWhiteSpace(line.Label) ? "Feature line" : line.Label,
                XNorm = line.StartX,
                YNorm = line.StartY,
                WidthNorm = Math.Abs(line.EndX - line.StartX) + 0.1,
                HeightNorm = Math.Abs(line.EndY - line.StartY) + 0.1,
                RadiusNorm = 0.16,
                Strength = Math.Max(line.FlowScore, line.BrightLineScore),
                Confidence = line.Confidence,
                TemporalStability = 0.62,
                Reason = "Shared visual feature-line target."
            });
        }
    }

    /// <summary>
    /// Picks at most three Subject targets with confidence of at least 0.18, ranked by 0.7 ×
    /// confidence + 0.3 × strength, and adds six anchors for each. ToList fixes the selection
    /// before the loop starts adding to Targets. The anchors have other kinds, so they are never
    /// picked as subjects.
    /// </summary>
    private static void AddDerivedBodyAnchors(MediaTargetEvidenceProfile profile, MediaEvidenceMap map)
    {
        var subjects = profile.Targets
            .Where(x => x.Kind == MediaTargetEvidenceKind.Subject && x.Confidence >= 0.18)
            .OrderByDescending(x => x.Confidence * 0.7 + x.Strength * 0.3)
            .Take(3)
            .ToList();

        foreach (var subject in subjects)
        {
            // After the kind come the x and y offsets as fractions of the subject's size, the
            // width and height factors, the radius and the confidence scale. The two Hands anchors
            // differ only in the sign of the x offset.
            AddBodyAnchor(profile, map, subject, MediaTargetEvidenceKind.HeadFace, 0.0, -0.36, 0.30, 0.24, 0.16, 0.76, "Derived head/face target from subject region.");
            AddBodyAnchor(profile, map, subject, MediaTargetEvidenceKind.Core, 0.0, 0.03, 0.40, 0.34, 0.20, 0.82, "Derived core target from subject region.");
            AddBodyAnchor(profile, map, subject, MediaTargetEvidenceKind.Hips, 0.0, 0.22, 0.42, 0.26, 0.18, 0.74, "Derived hip target from subject region.");
            AddBodyAnchor(profile, map, subject, MediaTargetEvidenceKind.Hands, -0.34, -0.02, 0.34, 0.30, 0.18, 0.58, "Derived left-hand side target from subject region.");
            AddBodyAnchor(profile, map, subject, MediaTargetEvidenceKind.Hands, 0.34, -0.02, 0.34, 0.30, 0.18, 0.58, "Derived right-hand side target from subject region.");
            AddBodyAnchor(profile, map, subject, MediaTargetEvidenceKind.Feet, 0.0, 0.46, 0.56, 0.18, 0.16, 0.68, "Derived feet/floor target from subject region.");
        }
    }

    private static void AddBodyAnchor(
        MediaTargetEvidenceProfile profile,
        MediaEvidenceMap map,
        MediaTargetEvidence subject,
        MediaTargetEvidenceKind kind,
        double offsetX,
        double offsetY,
        double widthFactor,
        double heightFactor,
        double radius,
        double confidenceScale,
        string reason)
    {
        // Offsets are measured from the subject's center. With center y 0.5 and height 0.6, the
        // head offset of -0.36 gives y 0.284.
        var x = Clamp01(subject.XNorm + (subject.WidthNorm * offsetX));
        var y = Clamp01(subject.YNorm + (subject.HeightNorm * offsetY));

        // Size is scaled from the subject and clamped to 0.08–0.92 wide and 0.06–0.82 tall.
        // Confidence is scaled and capped at 0.94, so a subject with confidence 0.8 gives a head
        // anchor of 0.608.
        profile.Targets.Add(new MediaTargetEvidence
        {
            Kind = kind,
            SourceKind = subject.SourceKind,
            SourceSystem = subject.SourceSystem + ".DerivedBodyAnchor",
            Label = kind.ToString(),
            XNorm = x,
            YNorm = y,
            WidthNorm = Math.Clamp(subject.WidthNorm * widthFactor, 0.08, 0.92),
            HeightNorm = Math.Clamp(subject.HeightNorm * heightFactor, 0.06, 0.82),
            RadiusNorm = radius,
            Strength = subject.Strength,
            Confidence = Math.Clamp(subject.Confidence * confidenceScale, 0.0, 0.94),
            TemporalStability = map.SourceKind == MediaEvidenceSourceKind.Video ? 0.78 : 0.52,
            Reason = reason,
            Tags = new List<string> { "derived-body-anchor", subject.SourceSystem }
        });
    }

    /// <summary>
    /// Keeps the 24 strongest peaks. Each becomes an impact event placed at the map's recommended
    /// anchor.
    /// </summary>
    private static void AddVideoEvents(MediaTargetEvidenceProfile profile, MediaEvidenceMap map)
    {
        var video = map.Video;
        if (video is null) return;

        foreach (var peak in video.ActionPeaks.OrderByDescending(x => x.Strength).Take(24))
        {
            profile.Events.Add(new MediaTargetEvidenceEvent
            {
                Kind = MediaTargetEvidenceKind.ActionImpact,
                SourceKind = MediaTargetEvidenceSourceKind.VideoAction,
                SourceSystem = "VideoEvidenceProfile.ActionPeaks",
                TimeSeconds = peak.TimeSeconds,
                Strength = peak.Strength,
                Confidence = peak.Confidence,
                PreferredTargetKind = MediaTargetEvidenceKind.Subject,
                XNorm = map.Scores.RecommendedAnchorX,
                YNorm = map.Scores.RecommendedAnchorY,
                Reason = string.IsNullOrWhiteSpace(peak.Reason) ? "Shared video action peak." : peak.Reason
            });
        }
    }

    private static void AddAudioEvents(MediaTargetEvidenceProfile profile, MediaEvidenceMap map)
    {
        var audio = map.Audio;
        if (audio is null) return;

        // Keeps up to 96 markers, ranked by the larger of cut and effect strength. The drop flag
        // picks the event kind, source kind and preferred target. Event strength is the largest of
        // energy, cut and effect.
        foreach (var marker in audio.BeatMarkers.OrderByDescending(x => Math.Max(x.CutStrength, x.EffectStrength)).Take(96))
        {
            profile.Events.Add(new MediaTargetEvidenceEvent
            {
                Kind = marker.IsDrop ? MediaTargetEvidenceKind.BeatDrop : MediaTargetEvidenceKind.BeatPulse,
                SourceKind = marker.IsDrop ? MediaTargetEvidenceSourceKind.AudioDrop : MediaTargetEvidenceSourceKind.AudioBeat,
                SourceSystem = "AudioEvidenceProfile.BeatMarkers",
                TimeSeconds = marker.TimeSeconds,
                Strength = Math.Max(marker.Energy, Math.Max(marker.CutStrength, marker.EffectStrength)),
                Confidence = marker.Confidence,
                PreferredTargetKind = marker.IsDrop ? MediaTargetEvidenceKind.ActionImpact : MediaTargetEvidenceKind.Subject,
                XNorm = 0.5,
                YNorm = 0.5,
                Reason = marker.IsDrop ? "Shared audio drop marker." : "Shared audio beat marker."
            });
        }

        // Drop times are taken in stored order, not ranked, up to 24. Each gets a fixed strength
        // of 0.74 and a confidence of at least 0.46.
        foreach (var time in audio.DropMarkersSeconds.Take(24))
        {
            profile.Events.Add(new MediaTargetEvidenceEvent
            {
                Kind = MediaTargetEvidenceKind.BeatDrop,
                SourceKind = MediaTargetEvidenceSourceKind.AudioDrop,
                SourceSystem = "AudioEvidenceProfile.DropMarkersSeconds",
                TimeSeconds = time,
                Strength = 0.74,
                Confidence = Math.Max(0.46, audio.Confidence),
                PreferredTargetKind = MediaTargetEvidenceKind.ActionImpact,
                XNorm = 0.5,
                YNorm = 0.5,
                Reason = "Shared audio drop time."
            });
        }
    }

    /// <summary>
    /// Adds a Subject target only when no earlier step produced a target and visual strength or
    /// subject focus exceeds 0.02. Confidence is visual strength held within 0.25–0.55, so 0.1
    /// gives 0.25 and 0.9 gives 0.55. Because this runs after AddDerivedBodyAnchors, the fallback
    /// never gains body anchors.
    /// </summary>
    private static void AddFallbackAnchor(MediaTargetEvidenceProfile profile, MediaEvidenceMap map)
    {
        if (profile.Targets.Count > 0) return;
        if (map.Scores.VisualStrengthScore <= 0.02 && map.Scores.SubjectFocusScore <= 0.02) return;

        profile.Targets.Add(new MediaTargetEvidence
        {
            Kind = MediaTargetEvidenceKind.Subject,
            SourceKind = MediaTargetEvidenceSourceKind.Fallback,
            SourceSystem = "MediaEvidenceScores.Anchor",
            Label = "Recommended anchor",
            XNorm = map.Scores.RecommendedAnchorX,
            YNorm = map.Scores.RecommendedAnchorY,
            WidthNorm = 0.24,
            HeightNorm = 0.24,
            RadiusNorm = 0.15,
            Strength = Math.Max(map.Scores.VisualStrengthScore, map.Scores.SubjectFocusScore),
            Confidence = Math.Max(0.25, Math.Min(0.55, map.Scores.VisualStrengthScore)),
            TemporalStability = 0.40,
            IsFallback = true,
            Reason = "Shared fallback target from media evidence anchor."
        });
    }

    /// <summary>
    /// Non-finite input maps to the center, 0.5, because Math.Clamp would return NaN unchanged.
    /// </summary>
    private static double Clamp01(double value)
        => double.IsNaN(value) || double.IsInfinity(value) ? 0.5 : Math.Clamp(value, 0.0, 1.0);

    /// <summary>
    /// MotionArea counts as Subject, so it can seed derived body anchors. BrightMass becomes
    /// FeatureLine, and any unlisted kind maps to Unknown.
    /// </summary>
    private static MediaTargetEvidenceKind MapRegion(VisualEvidenceRegionKind kind)
        => kind switch
        {
            VisualEvidenceRegionKind.Subject => MediaTargetEvidenceKind.Subject,
            VisualEvidenceRegionKind.Person => MediaTargetEvidenceKind.FullBody,
            VisualEvidenceRegionKind.Face => MediaTargetEvidenceKind.Face,
            VisualEvidenceRegionKind.FeatureLine => MediaTargetEvidenceKind.FeatureLine,
            VisualEvidenceRegionKind.WhiteReference => MediaTargetEvidenceKind.KeyFrame,
            VisualEvidenceRegionKind.VText => MediaTargetEvidenceKind.TextMark,
            VisualEvidenceRegionKind.BrightMass => MediaTargetEvidenceKind.FeatureLine,
            VisualEvidenceRegionKind.MotionArea => MediaTargetEvidenceKind.Subject,
            _ => MediaTargetEvidenceKind.Unknown
        };
}
