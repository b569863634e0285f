/*
 * Turns a beat effect event into normalized screen-space target parameters (center, radius, width,
 * height, region, confidence, provenance) for a dance effect. Resolve tries sources in a fixed
 * order: a Full Scene render scope, then a manual user target that the event owns, then the shared
 * target evidence service, then explicit Target= tokens in the event text, and finally keyword
 * heuristics over that text. Every stage reads one concatenated string of the event's descriptive
 * fields, matched case-insensitively by substring. Evidence-based results pass through
 * FromTargetEvidence, which applies per-kind default sizes and a clamped horizontal nudge from the
 * event's direction.
 */
using RalmeDor.App.Features.MediaEvidence;
using RalmeDor.Core.Media.Evidence;
using System.Globalization;

namespace RalmeDor.App.Features.BeatMusic.BeatFxPro;

internal static partial class BeatFxDanceTargetResolver
{
    public static BeatFxDanceTargetParams Resolve(BeatFxProEvent beatEvent)
    {
        // One searchable string built from every descriptive field, so keyword and token matches
        // can come from any of them, including the display name and reason.
        var text = $"{beatEvent.DisplayName} {beatEvent.BeatKind} {beatEvent.Role} {beatEvent.Reason} {beatEvent.UserTargetRegion} {beatEvent.UserBoundPart} {beatEvent.RenderScope}";
        // Full Scene takes priority over everything, including user-owned manual targets, and
        // returns the full-frame preset at full confidence.
        if (beatEvent.RenderScope.Equals("FullScene", StringComparison.OrdinalIgnoreCase))
            return BeatFxDanceTargetParams.FullFrame with
            {
                Confidence = 1.0,
                Source = "BeatLab.Intent.RenderScope",
                Reason = "Full Scene render scope keeps the selected anchor for motion but composites full-frame.",
                Stabilized = true
            };
        // Built even for events the user does not own, so a target from tap or area tokens can
        // still reach the shared request below as its UserTarget.
        var userTarget = TryBuildUserTarget(beatEvent, text);
        if (beatEvent.IsUserOwned && userTarget is not null)
            return FromManualTarget(userTarget, beatEvent.DirectionX);

        var resolution = SharedTargetEvidenceService.Shared.ResolveBestTarget(new SharedTargetResolveRequest
        {
            SourcePath = beatEvent.SourcePath,
            TimeSeconds = beatEvent.PeakTimeSeconds,
            Context = "BeatFxPro:" + beatEvent.EffectId,
            EffectId = beatEvent.EffectId,
            DesiredKinds = ResolveDesiredKinds(text),
            UserTarget = userTarget,
            AllowFallback = true,
            AllowAudioTiming = false
        });
        // Shared evidence below 0.18 confidence is ignored, and control falls through to the
        // text-based fallbacks.
        if (resolution.Resolved && resolution.Confidence >= 0.18)
            return FromShared(resolution, beatEvent.DirectionX);

        if (TryResolveManual(text, out var manual))
            return manual with { Source = "ManualToken", Reason = "Manual target token fallback." };

        return ResolveLegacyHeuristic(text, beatEvent.DirectionX);
    }

    private static BeatFxDanceTargetParams FromShared(SharedTargetResolution resolution, double directionX)
    {
        // When the winning target has no reason text, a generic reason is used.
        var target = resolution.Target.Normalize();
        return FromTargetEvidence(target, directionX, resolution.WinnerSource,
            string.IsNullOrWhiteSpace(target.Reason) ? "Shared target evidence winner." : target.Reason,
            resolution.UsedFallback,
            resolution.BadLightGuardApplied,
            resolution.Stabilized);
    }

    private static BeatFxDanceTargetParams FromManualTarget(MediaTargetEvidence target, double directionX)
    {
        // Provenance is fixed: not a fallback, no bad-light guard, and marked stabilized.
        return FromTargetEvidence(target.Normalize(), directionX, "BeatLab.UserHeroFX.ManualTarget",
            "Manual user HeroFX target preserved. Manual target wins over shared/generated evidence.",
            false,
            false,
            true);
    }

    private static BeatFxDanceTargetParams FromTargetEvidence(
        MediaTargetEvidence target,
        double directionX,
        string source,
        string reason,
        bool usedFallback,
        bool badLightGuardApplied,
        bool stabilized)
    {
        var region = RegionName(target.Kind, target.Label);
        // Only the vague kinds Unknown, AutoAesthetic and SafeNegative count as inexact; every
        // body-part, background, tap and area kind is exact.
        var exact = target.Kind is not MediaTargetEvidenceKind.Unknown and not MediaTargetEvidenceKind.AutoAesthetic and not MediaTargetEvidenceKind.SafeNegative;
        // Direction is limited to ±0.25 and scaled by kind, for example Hands at XNorm 0.50 with
        // directionX 0.6 gives 0.50 + 0.25 × 0.18 = 0.545.
        var x = Clamp01(target.XNorm + (Math.Clamp(directionX, -0.25, 0.25) * DirectionWeight(target.Kind)));
        var y = Clamp01(target.YNorm);
        // A width, height or radius of zero or less is treated as absent and replaced by the
        // kind's default; the result is then held to 0.08–1.0.
        var width = Math.Clamp(target.WidthNorm <= 0 ? WidthFor(target.Kind) : target.WidthNorm, 0.08, 1.0);
        var height = Math.Clamp(target.HeightNorm <= 0 ? HeightFor(target.Kind) : target.HeightNorm, 0.08, 1.0);
        var radius = Math.Clamp(target.RadiusNorm <= 0 ? RadiusFor(target.Kind) : target.RadiusNorm, 0.08, 1.0);
        return new BeatFxDanceTargetParams(x, y, radius, width, height, region, exact, target.Confidence, source, reason, usedFallback, badLightGuardApplied, stabilized);
    }

    private static MediaTargetEvidence? TryBuildUserTarget(BeatFxProEvent beatEvent, string text)
    {
        // Returns null when the event does not ask for a manual target, and Resolve then relies on
        // shared evidence.
        if (!IsManualUserTarget(beatEvent, text)) return null;
        // The explicit region wins for the kind; the whole text is scanned only when the region is
        // blank.
        var kind = KindFromText(string.IsNullOrWhiteSpace(beatEvent.UserTargetRegion) ? text : beatEvent.UserTargetRegion);
        var stepSpark = BeatVariantStepSparkSafety.IsStepSpark(
            beatEvent.DisplayName,
            beatEvent.EffectId,
            beatEvent.Family,
            beatEvent.UserAnchorTarget,
            beatEvent.UserTargetRegion,
            beatEvent.Reason);
        // Step-spark events take their position from the foot-safety helper, and their kind is
        // forced to Feet below. Otherwise a stored coordinate of 0 or less counts as unset, so the
        // X= token and then 0.50 are used instead.
        var x = stepSpark
            ? BeatVariantStepSparkSafety.SafeFootX(beatEvent.UserTargetX)
            : Clamp01(beatEvent.UserTargetX > 0 ? beatEvent.UserTargetX : TryParseToken(text, "X=") ?? 0.50);
        // Y falls back the same way, ending at a height typical for the requested region.
        var y = stepSpark
            ? BeatVariantStepSparkSafety.SafeFootY(beatEvent.UserTargetY)
            : Clamp01(beatEvent.UserTargetY > 0 ? beatEvent.UserTargetY : TryParseToken(text, "Y=") ?? YForUserRegion(beatEvent.UserTargetRegion));
        if (stepSpark)
            kind = MediaTargetEvidenceKind.Feet;
        return new MediaTargetEvidence
        {
            Kind = kind,
            SourceKind = MediaTargetEvidenceSourceKind.UserManual,
            SourceSystem = "BeatLab.UserHeroFX.ManualTarget",
            Label = string.IsNullOrWhiteSpace(beatEvent.UserTargetRegion) ? kind.ToString() : beatEvent.UserTargetRegion,
            XNorm = x,
            YNorm = y,
            WidthNorm = WidthFor(kind),
            HeightNorm = HeightFor(kind),
            RadiusNorm = RadiusFor(kind),
            Strength = beatEvent.Strength,
            Confidence = 1.0,
            TemporalStability = 1.0,
            Reason = "Manual Beat Lab tap/area target. Manual user target always wins.",
            Tags = ["manual-user-target", beatEvent.UserPlacementId]
        };
    }

    /// <summary>
    /// Decides whether the event carries a manual target, checking three cases in order: a
    /// whole-body style region on an anchor shockwave effect is refused, a user-owned event with a
    /// concrete non-Auto region is accepted, and otherwise tap or area markers in the text or the
    /// region decide.
    /// </summary>
    private static bool IsManualUserTarget(BeatFxProEvent beatEvent, string text)
    {
        var requestedTarget = beatEvent.UserTargetRegion ?? string.Empty;
        // Substring matching means a region such as "UpperBody" also contains "Body", so shockwave
        // effects skip manual targeting for it as well.
        if (IsAnchorShockwaveIntent(beatEvent, text)
            && Contains(requestedTarget, "WholeBody", "Subject", "Performer", "Body", "Auto"))
            return false;
        if (beatEvent.IsUserOwned && !string.IsNullOrWhiteSpace(requestedTarget)
            && !Contains(requestedTarget, "Auto"))
            return true;
        return Contains(text, "Target=Tap", "Target=DrawArea", "ManualTap", "ManualArea")
            || Contains(requestedTarget, "Tap", "DrawArea", "ManualTap", "ManualArea");
    }

    /// <summary>
    /// True only when the effect id or display name names a bounce, slam or shockwave effect and
    /// the combined text mentions a core-area or bounce intent.
    /// </summary>
    private static bool IsAnchorShockwaveIntent(BeatFxProEvent beatEvent, string text)
    {
        if (beatEvent is null) return false;
        if (!Contains(beatEvent.EffectId + " " + beatEvent.DisplayName,
            "BodyBounceSlam", "Body Bounce", "Shockwave", "Slam"))
            return false;
        var intent = text + " " + beatEvent.Role + " " + beatEvent.Reason;
        return Contains(intent, "Belly", "Core", "Hip", "Torso", "BodyBounce", "Shockwave", "Slam");
    }

    /// <summary>
    /// The first matching group wins, so the order matters. "UpperBody" has no earlier key and
    /// lands on Body through "body", while "wholebody" is caught first as FullFrame. Null, blank or
    /// unmatched text gives FullFrame.
    /// </summary>
    private static MediaTargetEvidenceKind KindFromText(string? text)
    {
        if (Contains(text, "fullscene", "fullscreen", "fullframe", "wholescene", "wholebody", "subject", "performer"))
            return MediaTargetEvidenceKind.FullFrame;
        if (Contains(text, "foot", "feet", "step", "stomp"))
            return MediaTargetEvidenceKind.Feet;
        if (Contains(text, "clap", "hand"))
            return MediaTargetEvidenceKind.Hands;
        if (Contains(text, "arm", "swipe"))
            return MediaTargetEvidenceKind.Arms;
        if (Contains(text, "hip"))
            return MediaTargetEvidenceKind.Hips;
        if (Contains(text, "core", "belly", "body"))
            return MediaTargetEvidenceKind.Body;
        if (Contains(text, "head", "face"))
            return MediaTargetEvidenceKind.Face;
        if (Contains(text, "background"))
            return MediaTargetEvidenceKind.BackgroundSafe;
        if (Contains(text, "draw"))
            return MediaTargetEvidenceKind.DrawArea;
        if (Contains(text, "tap"))
            return MediaTargetEvidenceKind.Tap;
        return MediaTargetEvidenceKind.FullFrame;
    }

    /// <summary>
    /// Last-resort keyword mapping with fixed positions. Specific keys come first, so "left hand"
    /// maps to LeftHand before the generic "hand" reaches UpperArms, and hips or core are checked
    /// before feet.
    /// </summary>
    private static BeatFxDanceTargetParams ResolveLegacyHeuristic(string text, double directionX)
    {
        // Only the head, core, feet and upper-arm presets shift with direction; the head shifts by
        // at most 0.42 × 0.12 ≈ 0.05.
        var direction = Math.Clamp(directionX, -0.42, 0.42);
        if (Contains(text, "head", "face"))
            return Legacy("HeadFace", 0.50 + (direction * 0.12), 0.30, 0.42, 0.58, 0.34, 0.28, "Head/face text fallback.");
        if (Contains(text, "lefthand", "left hand"))
            return Legacy("LeftHand", 0.30, 0.42, 0.46, 0.56, 0.42, 0.30, "Left hand text fallback.");
        if (Contains(text, "righthand", "right hand"))
            return Legacy("RightHand", 0.70, 0.42, 0.46, 0.56, 0.42, 0.30, "Right hand text fallback.");
        if (Contains(text, "hip", "core", "body roll", "belly", "corehips"))
            return Legacy("CoreHips", 0.50 + (direction * 0.18), 0.61, 0.62, 0.82, 0.46, 0.28, "Core/hips text fallback.");
        if (Contains(text, "foot", "feet", "step", "shuffle"))
            return Legacy("Feet", 0.50 + (direction * 0.12), 0.84, 0.42, 0.86, 0.30, 0.28, "Feet text fallback.");
        if (Contains(text, "arm", "clap", "hand", "upperbody"))
            return Legacy("UpperArms", 0.50 + (direction * 0.22), 0.36, 0.54, 0.86, 0.44, 0.26, "Upper/arms text fallback.");
        if (Contains(text, "background"))
            return Legacy("Background", 0.82, 0.42, 0.88, 1.0, 1.0, 0.24, "Safe background text fallback; never uses subject/core/person center.");
        if (Contains(text, "wholebody", "fullframe"))
            return Legacy("WholeBody", 0.50, 0.52, 0.82, 0.90, 0.76, 0.24, "Whole-body text fallback.");
        if (Contains(text, "bounce", "jump", "landing", "slam"))
            return Legacy("BodyBounce", 0.50, 0.74, 0.66, 0.92, 0.42, 0.24, "Bounce text fallback.");
        // No keyword matched, so the full-frame preset is returned unchanged.
        return BeatFxDanceTargetParams.FullFrame;
    }

    /// <summary>
    /// Accepts only the Target= forms, which are narrower than the markers IsManualUserTarget
    /// accepts. Coordinates default to 0.50, 0.56 when their tokens are absent, and the size is
    /// fixed.
    /// </summary>
    private static bool TryResolveManual(string text, out BeatFxDanceTargetParams target)
    {
        // Assigned before the early return, because the out parameter must be set on every path.
        target = BeatFxDanceTargetParams.FullFrame;
        if (!Contains(text, "Target=Tap", "Target=DrawArea", "Target=ManualTap", "Target=ManualArea"))
            return false;
        var x = TryParseToken(text, "X=") ?? 0.50;
        var y = TryParseToken(text, "Y=") ?? 0.56;
        target = new BeatFxDanceTargetParams(
            Clamp01(x),
            Clamp01(y),
            0.46,
            0.56,
            0.42,
            text.Contains("DrawArea", StringComparison.OrdinalIgnoreCase) ? "ManualArea" : "ManualTap",
            true,
            1.0,
            "ManualToken",
            "Manual X/Y token.",
            false,
            false,
            false);
        return true;
    }

    /// <summary>
    /// Maps a kind to the region name the effect uses. Kinds without a case keep their label with
    /// spaces removed, or the kind name when the label is blank.
    /// </summary>
    private static string RegionName(MediaTargetEvidenceKind kind, string label)
    {
        return kind switch
        {
            MediaTargetEvidenceKind.HeadFace or MediaTargetEvidenceKind.Face => "HeadFace",
            MediaTargetEvidenceKind.Hands => "Hands",
            MediaTargetEvidenceKind.Arms or MediaTargetEvidenceKind.UpperBody => "UpperArms",
            MediaTargetEvidenceKind.Body => "Core",
            MediaTargetEvidenceKind.Hips => "CoreHips",
            MediaTargetEvidenceKind.Feet => "Feet",
            MediaTargetEvidenceKind.LowerBody => "LowerBody",
            MediaTargetEvidenceKind.BackgroundSafe or MediaTargetEvidenceKind.LowFrequencyEnergy => "Background",
            MediaTargetEvidenceKind.Tap => "ManualTap",
            MediaTargetEvidenceKind.DrawArea => "ManualArea",
            _ => string.IsNullOrWhiteSpace(label) ? kind.ToString() : label.Replace(" ", string.Empty)
        };
    }

    /// <summary>
    /// Default vertical position for a user region when no Y is given; a null or unmatched region
    /// falls to FullFrame and gives 0.56.
    /// </summary>
    private static double YForUserRegion(string? text)
    {
        var kind = KindFromText(text);
        return kind switch
        {
            MediaTargetEvidenceKind.Face or MediaTargetEvidenceKind.HeadFace => 0.30,
            MediaTargetEvidenceKind.Hands or MediaTargetEvidenceKind.Arms or MediaTargetEvidenceKind.UpperBody => 0.40,
            MediaTargetEvidenceKind.Body or MediaTargetEvidenceKind.Hips => 0.58,
            MediaTargetEvidenceKind.Feet => 0.84,
            MediaTargetEvidenceKind.BackgroundSafe => 0.42,
            _ => 0.56
        };
    }

    /// <summary>
    /// Default sizes, used when evidence has no size and for every manual target. Background is the
    /// widest and feet the shortest.
    /// </summary>
    private static double WidthFor(MediaTargetEvidenceKind kind) => kind switch
    {
        MediaTargetEvidenceKind.Face or MediaTargetEvidenceKind.HeadFace => 0.32,
        MediaTargetEvidenceKind.Hands or MediaTargetEvidenceKind.Arms or MediaTargetEvidenceKind.UpperBody => 0.52,
        MediaTargetEvidenceKind.Body or MediaTargetEvidenceKind.Hips => 0.42,
        MediaTargetEvidenceKind.Feet => 0.60,
        MediaTargetEvidenceKind.BackgroundSafe => 0.92,
        _ => 0.54
    };

    private static double HeightFor(MediaTargetEvidenceKind kind) => kind switch
    {
        MediaTargetEvidenceKind.Face or MediaTargetEvidenceKind.HeadFace => 0.28,
        MediaTargetEvidenceKind.Hands or MediaTargetEvidenceKind.Arms or MediaTargetEvidenceKind.UpperBody => 0.34,
        MediaTargetEvidenceKind.Body or MediaTargetEvidenceKind.Hips => 0.34,
        MediaTargetEvidenceKind.Feet => 0.22,
        MediaTargetEvidenceKind.BackgroundSafe => 0.78,
        _ => 0.46
    };

    private static double RadiusFor(MediaTargetEvidenceKind kind) => kind switch
    {
        MediaTargetEvidenceKind.Face or MediaTargetEvidenceKind.HeadFace => 0.18,
        MediaTargetEvidenceKind.Hands or MediaTargetEvidenceKind.Arms or MediaTargetEvidenceKind.UpperBody => 0.24,
        MediaTargetEvidenceKind.Body or MediaTargetEvidenceKind.Hips => 0.22,
        MediaTargetEvidenceKind.Feet => 0.18,
        MediaTargetEvidenceKind.BackgroundSafe => 0.42,
        _ => 0.24
    };

    /// <summary>
    /// How strongly the event direction moves the center horizontally: most for hands and arms,
    /// least for unlisted kinds.
    /// </summary>
    private static double DirectionWeight(MediaTargetEvidenceKind kind) => kind switch
    {
        MediaTargetEvidenceKind.Hands or MediaTargetEvidenceKind.Arms or MediaTargetEvidenceKind.UpperBody => 0.18,
        MediaTargetEvidenceKind.Feet => 0.10,
        MediaTargetEvidenceKind.Body or MediaTargetEvidenceKind.Hips => 0.08,
        _ => 0.04
    };

    /// <summary>
    /// Legacy results are always marked exact and as fallbacks, and only their centers are clamped;
    /// the sizes are the literal presets.
    /// </summary>
    private static BeatFxDanceTargetParams Legacy(string region, double x, double y, double radius, double width, double height, double confidence, string reason)
        => new(Clamp01(x), Clamp01(y), radius, width, height, region, true, confidence, "LegacyHeuristic", reason, true, false, false);

    /// <summary>
    /// Reads the number after the first case-insensitive occurrence of the token, including one
    /// inside a longer key. A comma is read as a decimal point, so "X=0,35" gives 0.35. A missing
    /// token, an empty number or an unparsable one such as "0,5,1" gives null.
    /// </summary>
    private static double? TryParseToken(string text, string token)
    {
        var index = text.IndexOf(token, StringComparison.OrdinalIgnoreCase);
        if (index < 0) return null;
        index += token.Length;
        var end = index;
        while (end < text.Length && (char.IsDigit(text[end]) || text[end] == '.' || text[end] == ',' || text[end] == '-')) end++;
        return double.TryParse(text[index..end].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Null or whitespace text never matches; otherwise true when any key occurs anywhere, ignoring
    /// case.
    /// </summary>
    private static bool Contains(string? text, params string[] keys)
        => !string.IsNullOrWhiteSpace(text) && keys.Any(key => text.Contains(key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// NaN or infinite input goes to the center, 0.5, and not to an edge.
    /// </summary>
    private static double Clamp01(double value) => double.IsNaN(value) || double.IsInfinity(value) ? 0.5 : Math.Clamp(value, 0, 1);
}
