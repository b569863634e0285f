/*
 * Adjusts body-part target evidence so that head, hand, core, hip and feet targets stay in
 * plausible parts of the frame, and the code treats a larger YNorm as lower on the body.
 * EnrichProfile first derives proportional anchors from up to three subject boxes. It then runs
 * the shared in-place guard over every target, the new anchors included. AdjustResolveCandidate
 * runs the same guard on a copy of one candidate. ScoreAdjustment returns an additive score shift
 * for a resolve request, and SafeFallbackY supplies a default height per kind.
 */
using RalmeDor.Core.Media.Evidence;

namespace RalmeDor.App.Features.MediaEvidence;

/// <summary>
/// Body-motion reliability layer.
///
/// Keeps the evidence pipeline intact:
/// media -> target evidence -> adjustment -> resolver -> decision.
///
/// It does not add a parallel decider. It only enriches/filters target evidence:
/// - subject evidence => stable proportional anchors;
/// - raised hands are not allowed to drag head/face everywhere;
/// - feet/floor targets stay in a lower safe zone;
/// - core/hips stay near plausible body-center evidence;
/// - audit-like evidence is not upgraded into visual focus.
/// </summary>
internal static partial class SharedTargetBodyMotionReliabilityV2A
{
    /// <summary>
    /// Marker tag put on every target passed through AdjustInPlace and on every anchor built here;
    /// AdjustInPlace adds it only when missing, so repeated passes keep a single copy.
    /// </summary>
    private const string Tag = "body-motion-reliability-v2a";

    public static MediaTargetEvidenceProfile EnrichProfile(
        MediaTargetEvidenceProfile profile,
        MediaEvidenceMap? map)
    {
        // A null profile is replaced and each null collection is created before use, because the
        // steps below add to Targets and Diagnostics without null checks.
        profile ??= new MediaTargetEvidenceProfile();
        profile.Targets ??= new List<MediaTargetEvidence>();
        profile.Events ??= new List<MediaTargetEvidenceEvent>();
        profile.Diagnostics ??= new List<string>();

        // Anchors are added before the loop, so the loop also guards them. Take a subject with top
        // 0.10, height 0.80 and confidence 0.80. Its face anchor at 0.412 has hand anchors at
        // 0.444 with confidence 0.448, which lie within 0.04 below it. The raised-hand check
        // therefore fires and caps the face confidence from 0.576 to 0.54.
        AddProportionalBodyAnchors(profile, map);

        foreach (var target in profile.Targets)
            AdjustInPlace(target, Array.Empty<MediaTargetEvidenceKind>(), profile, map, isResolverCandidate: false);

        profile.Diagnostics.Add("BodyMotionReliabilityV2A: proportional body anchors, head/hands guard, feet/core safety and confidence hints applied.");
        return profile.Normalize();
    }

    public static MediaTargetEvidence AdjustResolveCandidate(
        MediaTargetEvidence target,
        IReadOnlyList<MediaTargetEvidenceKind> desiredKinds,
        MediaTargetEvidenceProfile profile,
        MediaEvidenceMap? map)
    {
        // The guard works on a copy, so the caller's target and its Tags and NumericHints
        // collections stay unchanged.
        var clone = Clone(target);
        // A null kind list becomes empty, which in AdjustInPlace also switches the face guard on.
        AdjustInPlace(clone, desiredKinds ?? Array.Empty<MediaTargetEvidenceKind>(), profile, map, isResolverCandidate: true);
        return clone.Normalize();
    }

    public static double ScoreAdjustment(MediaTargetEvidence target, SharedTargetResolveRequest request, MediaTargetEvidenceProfile profile, MediaEvidenceMap? map)
    {
        // Audit-sourced evidence gets no shift at all, not even the flash-risk penalty further
        // down.
        if (target.SourceKind == MediaTargetEvidenceSourceKind.Audit)
            return 0;

        // The result is a sum of independent penalties and bonuses and is not clamped here.
        // Example: a non-precise Face at YNorm 0.30 with a raised hand nearby, under flash risk
        // 0.80, scores -0.48 - 0.34 - 0.12 = -0.94.
        var desired = request.DesiredKinds ?? Array.Empty<MediaTargetEvidenceKind>();
        double adjustment = 0;

        // Default visual leadership should not be head/face. Faces are safe only if
        // they are precise and not the raised hand/body-risk zone.
        if (Wants(desired, MediaTargetEvidenceKind.Face, MediaTargetEvidenceKind.PublicFocus))
        {
            // IsPreciseFace accepts only PublicFocus targets, so a target of kind Face always
            // takes the two penalties below when their conditions hold.
            if (target.Kind == MediaTargetEvidenceKind.Face || target.Kind == MediaTargetEvidenceKind.PublicFocus)
            {
                if (!IsPreciseFace(target))
                {
                    if (target.YNorm < 0.36) adjustment -= 0.48;
                    if (HasRaisedHandRisk(profile, target)) adjustment -= 0.34;
                }
            }
        }

        // Feet/floor must be a lower-body/floor target.
        if (Wants(desired, MediaTargetEvidenceKind.Feet, MediaTargetEvidenceKind.FloorArea))
        {
            // Feet or floor targets get +0.26 at YNorm 0.76 or more and -0.36 below that value;
            // other kinds are not shifted by this term.
            adjustment += target.Kind == MediaTargetEvidenceKind.Feet ||
                          target.Kind == MediaTargetEvidenceKind.FloorArea
                ? (target.YNorm >= 0.76 ? 0.26 : -0.36)
                : 0;

            if (target.Kind == MediaTargetEvidenceKind.LyricProductionArea)
                adjustment -= 0.12;
        }

        // Core/hips must not drift into hands/head. They are usually lower-middle body.
        if (Wants(desired, MediaTargetEvidenceKind.CoreArea, MediaTargetEvidenceKind.Hips) &&
            (target.Kind == MediaTargetEvidenceKind.Hips || target.Kind == MediaTargetEvidenceKind.CoreArea))
        {
            // The band 0.44 to 0.72 is inclusive and narrower than the 0.40 to 0.74 band in
            // AdjustInPlace. A value such as 0.42 is therefore left in place by the guard yet
            // still scores -0.22.
            adjustment += target.YNorm >= 0.44 && target.YNorm <= 0.72 ? 0.20 : -0.22;
        }

        // Under high flash risk every source other than Motion loses 0.12, a wider set than the
        // three sources downgraded in AdjustInPlace.
        if (map is not null && map.Scores.FlashRiskScore >= 0.72 && target.SourceKind != MediaTargetEvidenceSourceKind.Motion)
            adjustment -= 0.12;

        return adjustment;
    }

    public static double SafeFallbackY(MediaTargetEvidenceKind desired, MediaEvidenceMap? map)
    {
        // The core and hips heights equal the lock values AdjustInPlace uses. Any other kind uses
        // the map's recommended anchor when it is positive, clamped to 0.18..0.86, so 0.95 yields
        // 0.86. Without a map, or with a non-positive value, it falls back to 0.52.
        return desired switch
        {
            MediaTargetEvidenceKind.Face or MediaTargetEvidenceKind.PublicFocus => 0.41,
            MediaTargetEvidenceKind.ExpressiveHand or MediaTargetEvidenceKind.GestureMotion or MediaTargetEvidenceKind.UpperBodyArea => 0.38,
            MediaTargetEvidenceKind.CoreArea => 0.55,
            MediaTargetEvidenceKind.Hips => 0.66,
            MediaTargetEvidenceKind.Feet or MediaTargetEvidenceKind.FloorArea or MediaTargetEvidenceKind.LyricProductionArea => 0.84,
            MediaTargetEvidenceKind.BackgroundMotion => 0.50,
            _ => map?.Scores.RecommendedAnchorY is > 0 ? Math.Clamp(map.Scores.RecommendedAnchorY, 0.18, 0.86) : 0.52
        };
    }

    private static void AddProportionalBodyAnchors(MediaTargetEvidenceProfile profile, MediaEvidenceMap? map)
    {
        // Only subject boxes at least 0.12 wide and 0.16 tall, with confidence of at least 0.16,
        // are used. They are ranked by 0.70 confidence plus 0.30 strength, so confidence 0.80 with
        // strength 0.40 ranks 0.68, and at most three are kept. ToList is required because
        // AddAnchor adds to profile.Targets, and a List cannot change while it is enumerated.
        var subjects = profile.Targets
            .Where(x => x.Kind == MediaTargetEvidenceKind.Subject &&
                        x.Confidence >= 0.16 &&
                        x.WidthNorm >= 0.12 &&
                        x.HeightNorm >= 0.16)
            .OrderByDescending(x => x.Confidence * 0.70 + x.Strength * 0.30)
            .Take(3)
            .ToList();

        foreach (var subject in subjects)
        {
            // Here top is the upper edge of the subject box and bottom the lower edge, both
            // clamped to 0..1. Example: YNorm 0.50, HeightNorm 0.80 gives top 0.10, bottom 0.90
            // and bodyH 0.80.
            double top = Math.Clamp(subject.YNorm - subject.HeightNorm * 0.5, 0, 1);
            double bottom = Math.Clamp(subject.YNorm + subject.HeightNorm * 0.5, 0, 1);
            // Height and width floor at 0.05, so anchor sizes never collapse to zero when a box is
            // clamped at the frame edge.
            double bodyH = Math.Max(0.05, bottom - top);
            double bodyW = Math.Max(0.05, subject.WidthNorm);

            // A box that reaches near the top and is taller than about half the frame is read as
            // arms raised over the head. With top 0.10 and bodyH 0.80 the risk is 0.72 and the
            // head fraction becomes 0.39, so the face anchor sits at 0.10 + 0.80 * 0.39 = 0.412
            // rather than 0.364. This pushes the head down away from the hands that stretch the
            // box upward.
            double raisedArmsRisk = top < 0.20 && bodyH > 0.54 ? 0.72 : 0.18;
            double headFraction = raisedArmsRisk > 0.50 ? 0.39 : 0.33;

            AddAnchor(profile, subject, MediaTargetEvidenceKind.Face,
                x: subject.XNorm,
                y: top + bodyH * headFraction,
                w: bodyW * 0.30,
                h: bodyH * 0.19,
                radius: 0.15,
                confidenceScale: 0.72,
                raisedArmsRisk: raisedArmsRisk,
                reason: "Proportional head target; protected from raised-hands top-of-box bias.");

            AddAnchor(profile, subject, MediaTargetEvidenceKind.CoreArea,
                x: subject.XNorm,
                y: top + bodyH * 0.56,
                w: bodyW * 0.42,
                h: bodyH * 0.25,
                radius: 0.19,
                confidenceScale: 0.86,
                raisedArmsRisk: raisedArmsRisk,
                reason: "Proportional core target from subject body box.");

            AddAnchor(profile, subject, MediaTargetEvidenceKind.Hips,
                x: subject.XNorm,
                y: top + bodyH * 0.70,
                w: bodyW * 0.44,
                h: bodyH * 0.18,
                radius: 0.17,
                confidenceScale: 0.78,
                raisedArmsRisk: raisedArmsRisk,
                reason: "Proportional hips target from subject body box.");

            // Hand anchors sit a third of the body width to each side of center, at 0.43 of the
            // body height; with top 0.10 and height 0.80 that height is 0.444.
            AddAnchor(profile, subject, MediaTargetEvidenceKind.ExpressiveHand,
                x: subject.XNorm - bodyW * 0.33,
                y: top + bodyH * 0.43,
                w: bodyW * 0.26,
                h: bodyH * 0.23,
                radius: 0.16,
                confidenceScale: 0.56,
                raisedArmsRisk: raisedArmsRisk,
                reason: "Left hand-side target from subject body box.");

            AddAnchor(profile, subject, MediaTargetEvidenceKind.ExpressiveHand,
                x: subject.XNorm + bodyW * 0.33,
                y: top + bodyH * 0.43,
                w: bodyW * 0.26,
                h: bodyH * 0.23,
                radius: 0.16,
                confidenceScale: 0.56,
                raisedArmsRisk: raisedArmsRisk,
                reason: "Right hand-side target from subject body box.");

            // Feet sit at 0.94 of the body, which is 0.852 for top 0.10 and height 0.80. The guard
            // later sees them at 0.78 or more, raises their confidence by 0.06 up to 0.96 and tags
            // them confirmed.
            AddAnchor(profile, subject, MediaTargetEvidenceKind.Feet,
                x: subject.XNorm,
                y: top + bodyH * 0.94,
                w: bodyW * 0.54,
                h: bodyH * 0.13,
                radius: 0.15,
                confidenceScale: 0.70,
                raisedArmsRisk: raisedArmsRisk,
                reason: "Foot/floor target locked to lower subject box.");
        }
    }

    private static void AddAnchor(
        MediaTargetEvidenceProfile profile,
        MediaTargetEvidence subject,
        MediaTargetEvidenceKind kind,
        double x,
        double y,
        double w,
        double h,
        double radius,
        double confidenceScale,
        double raisedArmsRisk,
        string reason)
    {
        // An anchor is skipped when one of the same kind, made by this layer, already lies within
        // 0.04 on both axes. This keeps repeated EnrichProfile calls or overlapping subjects from
        // stacking duplicates.
        bool exists = profile.Targets.Any(t =>
            t.Kind == kind &&
            t.SourceSystem.Contains("BodyMotionReliabilityV2A", StringComparison.OrdinalIgnoreCase) &&
            Math.Abs(t.XNorm - x) < 0.040 &&
            Math.Abs(t.YNorm - y) < 0.040);

        if (exists)
            return;

        // The suffix on SourceSystem is the marker the duplicate check above searches for.
        // Confidence is the subject's value scaled down and capped at 0.93, so a subject at 0.80
        // gives a face anchor of 0.576 and a hand anchor of 0.448.
        profile.Targets.Add(new MediaTargetEvidence
        {
            Kind = kind,
            SourceKind = subject.SourceKind,
            SourceSystem = subject.SourceSystem + ".BodyMotionReliabilityV2A",
            Label = kind.ToString(),
            XNorm = Math.Clamp(x, 0.02, 0.98),
            YNorm = Math.Clamp(y, 0.02, 0.98),
            WidthNorm = Math.Clamp(w, 0.06, 0.88),
            HeightNorm = Math.Clamp(h, 0.05, 0.76),
            RadiusNorm = radius,
            Strength = subject.Strength,
            Confidence = Math.Clamp(subject.Confidence * confidenceScale, 0, 0.93),
            TemporalStability = 0.68,
            Reason = reason,
            Tags = new List<string> { Tag, "proportional-body-anchor" },
            NumericHints = new Dictionary<string, double>
            {
                ["body.raisedArmsRisk"] = raisedArmsRisk,
                ["body.subjectConfidence"] = subject.Confidence
            }
        });
    }

    private static void AdjustInPlace(
        MediaTargetEvidence target,
        IReadOnlyList<MediaTargetEvidenceKind> desiredKinds,
        MediaTargetEvidenceProfile profile,
        MediaEvidenceMap? map,
        bool isResolverCandidate)
    {
        // Missing collections are created first because the guards below add tags and hints
        // unconditionally.
        target.Tags ??= new List<string>();
        target.NumericHints ??= new Dictionary<string, double>();

        if (!target.Tags.Contains(Tag))
            target.Tags.Add(Tag);

        // Audit evidence keeps the marker tag but returns before any guard, so it never receives
        // the reliability.v2a hint.
        if (target.SourceKind == MediaTargetEvidenceSourceKind.Audit)
            return;

        if (Wants(desiredKinds, MediaTargetEvidenceKind.Face, MediaTargetEvidenceKind.PublicFocus) ||
            desiredKinds.Count == 0)
        {
            if (target.Kind == MediaTargetEvidenceKind.Face || target.Kind == MediaTargetEvidenceKind.PublicFocus)
            {
                if (!IsPreciseFace(target))
                {
                    // A non-precise face is moved when it sits above 0.36, or when a confident
                    // hand, gesture or motion center lies above it or at most 0.04 below it. Its
                    // YNorm becomes at least 0.39, and its confidence and stability are capped.
                    if (target.YNorm < 0.36 || HasRaisedHandRisk(profile, target))
                    {
                        target.YNorm = Math.Max(target.YNorm, 0.39);
                        target.Confidence = Math.Min(target.Confidence, 0.54);
                        target.TemporalStability = Math.Min(target.TemporalStability, 0.64);
                        target.Tags.Add("raised-arms-head-guard");
                        target.Reason = Append(target.Reason, "Raised-arms guard: head/face not allowed to snap to hands above the face.");
                    }
                }
            }
        }

        if (target.Kind == MediaTargetEvidenceKind.Feet || target.Kind == MediaTargetEvidenceKind.FloorArea)
        {
            // A feet target above 0.68 is moved straight to 0.80, because Math.Max with a smaller
            // value always yields 0.80. Positions from 0.68 up to 0.78 are left unchanged and
            // unconfirmed.
            if (target.YNorm < 0.68)
            {
                target.YNorm = Math.Max(target.YNorm, 0.80);
                target.Confidence = Math.Min(target.Confidence, 0.48);
                target.Tags.Add("feet-floor-lock");
                target.Reason = Append(target.Reason, "Feet guard: target forced to lower floor zone after unreliable upper-body placement.");
            }
            else if (target.YNorm >= 0.78)
            {
                target.Confidence = Math.Clamp(target.Confidence + 0.06, 0, 0.96);
                target.Tags.Add("feet-floor-confirmed");
            }
        }

        if (target.Kind == MediaTargetEvidenceKind.Hips || target.Kind == MediaTargetEvidenceKind.CoreArea)
        {
            if (target.YNorm < 0.40 || target.YNorm > 0.74)
            {
                // Out-of-range core or hips values snap to the fixed heights SafeFallbackY
                // returns, 0.55 and 0.66, rather than being clamped to the band edge.
                target.YNorm = target.Kind == MediaTargetEvidenceKind.CoreArea ? 0.55 : 0.66;
                target.Confidence = Math.Min(target.Confidence, 0.58);
                target.Tags.Add("body-center-lock");
                target.Reason = Append(target.Reason, "Body center guard: core/hips kept inside plausible torso range.");
            }
        }

        // Only VisualStyle, Audio and KeyframeFallback sources are scaled by 0.76 here, so a
        // confidence of 0.50 becomes 0.38.
        if (map is not null &&
            map.Scores.FlashRiskScore >= 0.72 &&
            target.SourceKind is MediaTargetEvidenceSourceKind.VisualStyle or MediaTargetEvidenceSourceKind.Audio or MediaTargetEvidenceSourceKind.KeyframeFallback)
        {
            target.Confidence = Math.Clamp(target.Confidence * 0.76, 0, 1);
            target.Tags.Add("flash-risk-downgrade");
            target.Reason = Append(target.Reason, "Flash-risk downgrade: global light changes may mimic motion.");
        }

        // Tells resolver-time copies, stored as 1, apart from profile-enrichment passes, stored as
        // 0.5.
        target.NumericHints["reliability.v2a"] = isResolverCandidate ? 1 : 0.5;
    }

    private static bool HasRaisedHandRisk(MediaTargetEvidenceProfile? profile, MediaTargetEvidence head)
    {
        // A null profile means there is no hand evidence, so no risk is reported.
        if (profile is null) return false;

        // Any sufficiently confident hand, gesture or motion center counts, however far away it is
        // horizontally; only its height relative to the head is compared.
        return profile.Targets.Any(x =>
            x.Kind is MediaTargetEvidenceKind.ExpressiveHand or MediaTargetEvidenceKind.GestureMotion or MediaTargetEvidenceKind.MotionCenter &&
            x.Confidence >= 0.30 &&
            x.YNorm <= head.YNorm + 0.04);
    }

    private static bool IsPreciseFace(MediaTargetEvidence target)
    {
        // Source system, label and reason are joined and lowercased, so the word face in any of
        // them qualifies; null parts concatenate as empty text.
        string source = (target.SourceSystem + " " + target.Label + " " + target.Reason).ToLowerInvariant();
        return target.Kind == MediaTargetEvidenceKind.PublicFocus &&
               target.Confidence >= 0.58 &&
               source.Contains("face") &&
               target.WidthNorm <= 0.38;
    }

    private static string? Append(string? existing, string addition)
    {
        // Notes accumulate with a pipe separator, and a null or blank reason is replaced instead
        // of extended.
        return string.IsNullOrWhiteSpace(existing)
            ? addition
            : existing + " | " + addition;
    }

    private static MediaTargetEvidence Clone(MediaTargetEvidence source)
    {
        // Tags and NumericHints are copied into new containers, so guard additions on the clone do
        // not reach the source; a null list or dictionary becomes an empty one.
        return new MediaTargetEvidence
        {
            TargetId = source.TargetId,
            Kind = source.Kind,
            SourceKind = source.SourceKind,
            SourceSystem = source.SourceSystem,
            Label = source.Label,
            XNorm = source.XNorm,
            YNorm = source.YNorm,
            WidthNorm = source.WidthNorm,
            HeightNorm = source.HeightNorm,
            RadiusNorm = source.RadiusNorm,
            StartSeconds = source.StartSeconds,
            EndSeconds = source.EndSeconds,
            Strength = source.Strength,
            Confidence = source.Confidence,
            TemporalStability = source.TemporalStability,
            IsTemporal = source.IsTemporal,
            IsFallback = source.IsFallback,
            Reason = source.Reason,
            Tags = new List<string>(source.Tags ?? new List<string>()),
            NumericHints = new Dictionary<string, double>(source.NumericHints ?? new Dictionary<string, double>())
        };
    }
}
