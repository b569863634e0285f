/*
 * Computes the per-event numeric and string fields that a SceneDirector local effect carries for
 * beat-synced effects, and writes them into the event's parameter maps and projection metadata.
 * String helpers turn free-text bound parts, regions, strength labels and effect names into a
 * small set of canonical tokens, tiers and families, and the stamp methods turn those into values.
 * The shared support and visibility keys are written through ReadExisting plus Math.Max, so stamps
 * can run in any order or repeat and the stored value only rises. Each stamp mirrors what it
 * writes from NumericParams into ProjectionNumericMetadata, keeping both maps in step for later
 * ReadExisting calls.
 */
using System;
using System.Linq;
using RalmeDor.App.Features.BeatMusic.BeatFxPro;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using Serilog;

namespace RalmeDor.App.Features.BeatMusic;

internal static partial class BeatMusicVideoStoryProjection
{
    /// <summary>
    /// Stamps visibility and support fields for beat effects whose id, display name or family
    /// contains a beat keyword. Color-trail events and null inputs leave the event untouched.
    /// boundPart must be non-null because every Has call runs Contains on it.
    /// </summary>
    private static void StampBeatFxVisibleSupportFields(
        SceneDirectorLocalEffectEvent local,
        BeatFxProEvent beatEvent,
        string boundPart,
        double strengthTier)
    {
        if (local == null || beatEvent == null || IsColorTrailPro(beatEvent))
        {
            return;
        }

        // Null members become empty, so "Drop Slam" with null id and family is tested as " Drop
        // Slam ".
        var beatText = (beatEvent.EffectId ?? string.Empty) + " "
                       + (beatEvent.DisplayName ?? string.Empty) + " "
                       + (beatEvent.Family ?? string.Empty);
        // Any one keyword is enough; an event with none returns before anything is written.
        var beatFx = Has(beatText, "SD.Beat")
                     || Has(beatText, "BeatFx")
                     || Has(beatText, "BodyBounce")
                     || Has(beatText, "DropSlam")
                     || Has(beatText, "Slam")
                     || Has(beatText, "Shockwave")
                     || Has(beatText, "Orbit")
                     || Has(beatText, "Trail")
                     || Has(beatText, "Spark");
        if (!beatFx)
        {
            return;
        }

        // Slam-style events take the stronger row of every table below; "Slam" also matches
        // "DropSlam", so that entry adds no extra cases.
        var bodyBounce = Has(beatText, "BodyBounce")
                         || Has(beatText, "Body Bounce")
                         || Has(beatText, "DropSlam")
                         || Has(beatText, "Slam");
        // Clamping first caps the tier at 2.0, and only 1.5 and above counts as high.
        var highStrength = Math.Clamp(strengthTier, 0.0, 2.0) >= 1.5;
        // Containment is used, so "WholeBody" is already caught by "Body"; a part naming both a
        // body word and a hand word takes the larger body lift.
        var wholeBody = Has(boundPart, "WholeBody")
                        || Has(boundPart, "Subject")
                        || Has(boundPart, "Body");
        var handOrFoot = Has(boundPart, "Hand")
                         || Has(boundPart, "Arm")
                         || Has(boundPart, "Foot")
                         || Has(boundPart, "Feet");
        var bodyMapLift = wholeBody ? 0.08 : handOrFoot ? 0.05 : 0.04;
        // Example: "Drop Slam" bound to "WholeBody" at tier 2 gives boost 1.62 + 0.08 = 1.70 and
        // floor 0.38; a plain "Spark" on "LeftHand" at tier 1 gives 1.24 + 0.05 = 1.29 and floor
        // 0.24.
        var visibilityBoost = (bodyBounce
                                  ? highStrength ? 1.62 : 1.40
                                  : highStrength ? 1.46 : 1.24) + bodyMapLift;
        var visibilityFloor = bodyBounce
            ? highStrength ? 0.38 : 0.30
            : highStrength ? 0.31 : 0.24;
        var structureField = bodyBounce
            ? highStrength ? 0.58 : 0.50
            : highStrength ? 0.48 : 0.40;
        var energyPathField = bodyBounce
            ? highStrength ? 0.66 : 0.56
            : highStrength ? 0.56 : 0.44;
        var temporalField = bodyBounce
            ? highStrength ? 0.52 : 0.44
            : highStrength ? 0.44 : 0.36;
        var imageFusion = bodyBounce
            ? highStrength ? 0.48 : 0.40
            : highStrength ? 0.40 : 0.32;
        var confidence = bodyBounce ? 0.62 : 0.54;

        // String flags are written to both StringParams and ProjectionStringMetadata so both views
        // report the same profile.
        local.StringParams["BeatFxRuntimeUptakeV2"] = "true";
        local.StringParams["BeatFxVisibilityProfile"] = bodyBounce ? "BeatBodySlamVisibleLocal" : "BeatFxVisibleLocal";
        local.ProjectionStringMetadata["BeatFxRuntimeUptakeV2"] = "true";
        local.ProjectionStringMetadata["BeatFxVisibilityProfile"] = local.StringParams["BeatFxVisibilityProfile"];

        local.NumericParams["BeatFxRuntimeUptakeV2"] = 1.0;
        // Each shared key keeps the larger of its stored value and this method's value, so a
        // stronger stamp made earlier, for example by the hero punch contract, is not lowered
        // here.
        local.NumericParams["BeatFxLocalVisibilityBoostV2"] = Math.Max(
            ReadExisting(local, "BeatFxLocalVisibilityBoostV2"),
            visibilityBoost);
        local.NumericParams["BeatFxVisibilityFloorV2"] = Math.Max(
            ReadExisting(local, "BeatFxVisibilityFloorV2"),
            visibilityFloor);
        local.NumericParams["sdVisibilityBoost"] = Math.Max(
            ReadExisting(local, "sdVisibilityBoost"),
            visibilityBoost);
        local.NumericParams["sdVisibilityFloor"] = Math.Max(
            ReadExisting(local, "sdVisibilityFloor"),
            visibilityFloor);
        local.NumericParams["sdSupportStructureField"] = Math.Max(
            ReadExisting(local, "sdSupportStructureField"),
            structureField);
        local.NumericParams["sdSupportEnergyPathField"] = Math.Max(
            ReadExisting(local, "sdSupportEnergyPathField"),
            energyPathField);
        local.NumericParams["sdSupportTemporalField"] = Math.Max(
            ReadExisting(local, "sdSupportTemporalField"),
            temporalField);
        local.NumericParams["sdSupportImageFusion"] = Math.Max(
            ReadExisting(local, "sdSupportImageFusion"),
            imageFusion);
        local.NumericParams["sdSupportMapConfidence"] = Math.Max(
            ReadExisting(local, "sdSupportMapConfidence"),
            confidence);
        // These two keys are overwritten outright rather than raised.
        local.NumericParams["BeatFxGlobalTintBlocked"] = 1.0;
        // Unlike the wholeBody flag above, this needs the exact text "WholeBody"
        // (case-insensitive); "Subject" or "Core Body" give 0.0.
        local.NumericParams["BeatFxWholeBodyTarget"] = string.Equals(boundPart, "WholeBody", StringComparison.OrdinalIgnoreCase) ? 1.0 : 0.0;

        // Every key listed here was written above, so reading it back from NumericParams finds a
        // value.
        var fields = new[]
        {
            "BeatFxRuntimeUptakeV2",
            "BeatFxLocalVisibilityBoostV2",
            "BeatFxVisibilityFloorV2",
            "sdVisibilityBoost",
            "sdVisibilityFloor",
            "sdSupportStructureField",
            "sdSupportEnergyPathField",
            "sdSupportTemporalField",
            "sdSupportImageFusion",
            "sdSupportMapConfidence",
            "BeatFxGlobalTintBlocked",
            "BeatFxWholeBodyTarget"
        };
        foreach (var key in fields)
        {
            local.ProjectionNumericMetadata[key] = local.NumericParams[key];
        }
    }

    /// <summary>
    /// Raises support and visibility fields for a magic-trail event from its bound part and
    /// strength tier; the tier is used as given, without clamping.
    /// </summary>
    private static void StampMagicTrailSupportFields(
        SceneDirectorLocalEffectEvent local,
        string boundPart,
        double strengthTier)
    {
        // Tests run in order, so "Hand" wins over "Body", and "WholeBody" or "Core" land in the
        // 0.10 row.
        var bodyMapLift = Has(boundPart, "Hand") ? 0.08
                          : Has(boundPart, "Core") || Has(boundPart, "Belly") || Has(boundPart, "Body") ? 0.10
                          : Has(boundPart, "Foot") || Has(boundPart, "Feet") ? 0.07
                          : 0.06;
        // Tiers at or above 1.5 add 0.10, at or below 0.5 subtract 0.03, and everything between
        // adds 0.04.
        var strengthLift = strengthTier >= 1.5 ? 0.10 : strengthTier <= 0.5 ? -0.03 : 0.04;
        // Example: "LeftHand" at tier 2 gives structure 0.34 + 0.08 + 0.10 = 0.52, energy 0.60,
        // temporal 0.40 + 0.056 + 0.05 = 0.506 and image fusion 0.52. With these constants
        // structure stays in 0.37 to 0.54 and energy in 0.45 to 0.62, so the clamps do not bind.
        var structureField = Math.Clamp(0.34 + bodyMapLift + strengthLift, 0.20, 0.62);
        var energyPathField = Math.Clamp(0.42 + bodyMapLift + strengthLift, 0.26, 0.72);
        var temporalField = Math.Clamp(0.40 + (bodyMapLift * 0.70) + (strengthLift * 0.50), 0.25, 0.62);
        var imageFusion = Math.Clamp(0.36 + bodyMapLift + (strengthLift * 0.80), 0.24, 0.66);
        local.NumericParams["sdSupportStructureField"] = Math.Max(ReadExisting(local, "sdSupportStructureField"), structureField);
        local.NumericParams["sdSupportEnergyPathField"] = Math.Max(ReadExisting(local, "sdSupportEnergyPathField"), energyPathField);
        local.NumericParams["sdSupportTemporalField"] = Math.Max(ReadExisting(local, "sdSupportTemporalField"), temporalField);
        local.NumericParams["sdSupportImageFusion"] = Math.Max(ReadExisting(local, "sdSupportImageFusion"), imageFusion);
        // Material and confidence depend on the bound part only, for example 0.38 and 0.60 for a
        // hand.
        local.NumericParams["sdSupportMaterialField"] = Math.Max(ReadExisting(local, "sdSupportMaterialField"), 0.30 + bodyMapLift);
        local.NumericParams["sdSupportMapConfidence"] = Math.Max(ReadExisting(local, "sdSupportMapConfidence"), 0.52 + bodyMapLift);
        local.NumericParams["sdVisibilityBoost"] = Math.Max(ReadExisting(local, "sdVisibilityBoost"), strengthTier >= 1.5 ? 1.42 : 1.24);
        local.NumericParams["sdVisibilityFloor"] = Math.Max(ReadExisting(local, "sdVisibilityFloor"), strengthTier >= 1.5 ? 0.31 : 0.24);
        // This list includes keys this method never writes, such as BeatFxStrengthTier and
        // BeatFxHotHeadBoostV2, so they must already be in NumericParams before the call; the loop
        // copies whatever is stored there.
        var metadata = new[]
        {
            "sdSupportStructureField",
            "sdSupportEnergyPathField",
            "sdSupportTemporalField",
            "sdSupportImageFusion",
            "sdSupportMaterialField",
            "sdSupportMapConfidence",
            "sdVisibilityBoost",
            "sdVisibilityFloor",
            "BeatFxRuntimeUptakeV2",
            "BeatFxStrengthTier",
            "BeatFxParticleDensityBoost",
            "BeatFxLocalVisibilityBoostV2",
            "BeatFxHotHeadBoostV2",
            "BeatFxTailEnergyBoostV2",
            "BeatFxCompositeSoftClampV2",
            "BeatFxGlobalTintBlocked"
        };
        foreach (var key in metadata)
        {
            local.ProjectionNumericMetadata[key] = local.NumericParams[key];
        }
    }

    /// <summary>
    /// Returns the stored value for a key, checking NumericParams first, then
    /// ProjectionNumericMetadata, then 0.0. NaN and infinities are skipped, so a non-finite
    /// parameter falls through to the metadata value and a missing key lets Math.Max callers take
    /// their own value.
    /// </summary>
    private static double ReadExisting(SceneDirectorLocalEffectEvent local, string key)
    {
        if (local.NumericParams.TryGetValue(key, out var value) && double.IsFinite(value))
        {
            return value;
        }

        return local.ProjectionNumericMetadata.TryGetValue(key, out var metadata) && double.IsFinite(metadata)
            ? metadata
            : 0.0;
    }

    /// <summary>
    /// Maps a bound part plus region to a numeric target-mode code. Empty or whitespace input gives
    /// 0.0, and text that matches nothing gives 1.0, the same code as a whole-body target.
    /// </summary>
    private static double ResolveColorTrailTargetMode(string? boundPart, string? region)
    {
        // Both strings are searched together, so a head word in either one outranks a hand word in
        // the other.
        var text = ((boundPart ?? string.Empty) + " " + (region ?? string.Empty)).Trim();
        if (text.Length == 0)
        {
            return 0.0;
        }

        // Order sets priority: head, then hands and gestures, then feet, then whole body, then
        // torso words. "WholeBody" must be tested before the "Body" branch, or it would return 5.0
        // instead of 1.0.
        if (Has(text, "Head") || Has(text, "Face")) return 2.0;
        if (Has(text, "LeftHand")
            || Has(text, "RightHand")
            || Has(text, "Hand")
            || Has(text, "Arm")
            || Has(text, "Clap")
            || Has(text, "Swipe"))
        {
            return 3.0;
        }
        if (Has(text, "Feet")
            || Has(text, "Foot")
            || Has(text, "Step")
            || Has(text, "Stomp")
            || Has(text, "Shuffle")
            || Has(text, "LowerBody"))
        {
            return 4.0;
        }
        if (Has(text, "WholeBody")
            || Has(text, "Subject")
            || Has(text, "FullFrame"))
        {
            return 1.0;
        }
        if (Has(text, "Core")
            || Has(text, "Belly")
            || Has(text, "Hips")
            || Has(text, "Torso")
            || Has(text, "Body"))
        {
            return 5.0;
        }
        if (Has(text, "Background") || Has(text, "SafeNegativeSpace")) return 6.0;
        // "UserTap" already contains "Tap", so the Tap branch catches both; background words are
        // tested before this.
        if (Has(text, "Tap") || Has(text, "UserTap")) return 7.0;
        if (Has(text, "DrawArea") || Has(text, "UserArea")) return 8.0;
        return 1.0;
    }

    /// <summary>
    /// Chooses a magic-trail bound part from the first non-blank source: the user-chosen part, then
    /// a "BoundPart=" token in Reason, then the user target region, then the fallback. Each choice
    /// is normalized, and an all-blank chain yields an empty string. beatEvent must be non-null.
    /// </summary>
    private static string ResolveMagicTrailBoundPart(BeatFxProEvent beatEvent, string? fallbackRegion)
    {
        if (!string.IsNullOrWhiteSpace(beatEvent.UserBoundPart))
        {
            return NormalizeMagicTrailBoundPart(beatEvent.UserBoundPart);
        }

        var fromReason = ExtractMagicTrailToken(beatEvent.Reason, "BoundPart=");
        if (!string.IsNullOrWhiteSpace(fromReason))
        {
            return NormalizeMagicTrailBoundPart(fromReason);
        }

        if (!string.IsNullOrWhiteSpace(beatEvent.UserTargetRegion))
        {
            return NormalizeMagicTrailBoundPart(beatEvent.UserTargetRegion);
        }

        return NormalizeMagicTrailBoundPart(fallbackRegion);
    }

    /// <summary>
    /// Trims, then matches whole words case-insensitively: Low, Calm and Clean become "Low"; High,
    /// Strong and Hype become "High". Anything else, including null or "Lowish", becomes "Medium".
    /// </summary>
    private static string NormalizeMagicTrailStrengthLabel(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        if (text.Equals("Low", StringComparison.OrdinalIgnoreCase)
            || text.Equals("Calm", StringComparison.OrdinalIgnoreCase)
            || text.Equals("Clean", StringComparison.OrdinalIgnoreCase))
        {
            return "Low";
        }

        if (text.Equals("High", StringComparison.OrdinalIgnoreCase)
            || text.Equals("Strong", StringComparison.OrdinalIgnoreCase)
            || text.Equals("Hype", StringComparison.OrdinalIgnoreCase))
        {
            return "High";
        }

        return "Medium";
    }

    /// <summary>
    /// Labels override the event tier: Low gives 0.0 and High gives 2.0. Otherwise a finite tier is
    /// clamped to 0..2 (Medium with 1.7 stays 1.7, 3.4 becomes 2.0), and NaN or infinity gives 1.0.
    /// label must be non-null.
    /// </summary>
    private static double ResolveMagicTrailStrengthTier(string label, double eventTier)
    {
        if (label.Equals("Low", StringComparison.OrdinalIgnoreCase)) return 0.0;
        if (label.Equals("High", StringComparison.OrdinalIgnoreCase)) return 2.0;
        return !double.IsNaN(eventTier) && !double.IsInfinity(eventTier) ? Math.Clamp(eventTier, 0.0, 2.0) : 1.0;
    }

    /// <summary>
    /// Returns a coverage value for a bound part, with 1.0 for full-frame words and small values
    /// for single limbs. "WholeBody" is tested before the "Body" row, so it gets 0.22 rather than
    /// 0.044. Parts such as "Head", "Swipe", "Clap" or "Tap" match no row and take 0.038.
    /// </summary>
    private static double ResolveMagicTrailMaskCoverageTarget(string boundPart)
    {
        if (Has(boundPart, "FullScene")
            || Has(boundPart, "FullScreen")
            || Has(boundPart, "FullFrame"))
        {
            return 1.0;
        }

        if (Has(boundPart, "WholeBody")
            || Has(boundPart, "Subject")
            || Has(boundPart, "Performer"))
        {
            return 0.22;
        }

        if (Has(boundPart, "Hand")
            || Has(boundPart, "Arm"))
        {
            return 0.032;
        }

        if (Has(boundPart, "Feet")
            || Has(boundPart, "Foot")
            || Has(boundPart, "Step"))
        {
            return 0.028;
        }

        if (Has(boundPart, "Core")
            || Has(boundPart, "Belly")
            || Has(boundPart, "Body"))
        {
            return 0.044;
        }

        return 0.038;
    }

    /// <summary>
    /// Computes a trail length from the bound part and target region, their direction and their
    /// strength. A null UserBoundPart concatenates as empty. The last two branches both give 0.64,
    /// so any region that is not hand, feet or background starts at 0.64.
    /// </summary>
    private static double ResolveColorTrailLength(BeatFxProEvent beatEvent, BeatFxDanceTargetParams target)
    {
        var region = beatEvent.UserBoundPart + " " + target.Region;
        var baseLength = Has(region, "Hand") || Has(region, "Arm") ? 0.72
                         : Has(region, "Feet") || Has(region, "Step") ? 0.58
                         : Has(region, "Background") ? 0.86
                         : Has(region, "Whole") || Has(region, "Subject") || Has(region, "Body") || Has(region, "Core") || Has(region, "Belly") ? 0.64
                         : 0.64;
        // Direction components count by magnitude, so left and right or up and down give the same
        // lift.
        var directionBlend = Math.Abs(beatEvent.DirectionX) * 0.10 + Math.Abs(beatEvent.DirectionY) * 0.08;
        // Example: a hand region with Strength 1, DirectionX -1 and DirectionY 0 gives 0.72 +
        // 0.045 + 0.10 = 0.865; the result is kept within 0.34 to 0.98.
        return Math.Clamp(baseLength + beatEvent.Strength * 0.045 + directionBlend, 0.34, 0.98);
    }

    private static double ResolveColorTrailSparkBoost(BeatFxProEvent beatEvent, BeatFxDanceTargetParams target)
    {
        var region = beatEvent.UserBoundPart + " " + target.Region;
        // Limb regions (hands, arms, feet, steps) start at 0.86, and all other regions at 0.72.
        var regionBoost = Has(region, "Feet") || Has(region, "Step") || Has(region, "Hand") || Has(region, "Arm") ? 0.86 : 0.72;
        // Example: a feet region with SlamAmount 1 and FlashAmount 1 gives 0.86 + 0.08 + 0.04 =
        // 0.98; the clamp holds the result within 0 to 1.
        return Math.Clamp(regionBoost + beatEvent.SlamAmount * 0.08 + beatEvent.FlashAmount * 0.04, 0.0, 1.0);
    }

    /// <summary>
    /// Reduces free text to a canonical bound-part token. Null or blank gives an empty string, and
    /// text matching no rule is returned trimmed but otherwise unchanged.
    /// </summary>
    private static string NormalizeMagicTrailBoundPart(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return string.Empty;
        }

        if (Has(text, "FullScene")
            || Has(text, "FullScreen")
            || Has(text, "FullFrame"))
        {
            return "FullFrame";
        }

        // Tested before the "Body" rule below, so "WholeBody" is not turned into "Core".
        if (Has(text, "WholeBody")
            || Has(text, "Subject")
            || Has(text, "Performer"))
        {
            return "WholeBody";
        }

        // Left and right must be tested before the generic Hand/Arm rule, which maps an unsided
        // hand or arm to "Swipe". An arm is reported as the matching hand.
        if (Has(text, "LeftHand")
            || Has(text, "LeftArm"))
        {
            return "LeftHand";
        }

        if (Has(text, "RightHand")
            || Has(text, "RightArm"))
        {
            return "RightHand";
        }

        if (Has(text, "Hand")
            || Has(text, "Arm"))
        {
            return "Swipe";
        }

        // Sided feet are kept before the generic rule, which folds Foot, Step, Stomp and Shuffle
        // into "Feet".
        if (Has(text, "LeftFoot")) return "LeftFoot";
        if (Has(text, "RightFoot")) return "RightFoot";
        if (Has(text, "Feet")
            || Has(text, "Foot")
            || Has(text, "Step")
            || Has(text, "Stomp")
            || Has(text, "Shuffle"))
        {
            return "Feet";
        }

        if (Has(text, "Clap")) return "Clap";
        if (Has(text, "Swipe")) return "Swipe";
        if (Has(text, "Head") || Has(text, "Face")) return "Head";
        if (Has(text, "Core")
            || Has(text, "Belly")
            || Has(text, "Hips")
            || Has(text, "Torso")
            || Has(text, "Body"))
        {
            return "Core";
        }

        if (Has(text, "Background")) return "Background";
        if (Has(text, "Tap")) return "Tap";
        // "Area" alone is enough, so "UserArea" or any other "...Area" text becomes "DrawArea".
        if (Has(text, "DrawArea") || Has(text, "Area")) return "DrawArea";
        return text;
    }

    /// <summary>
    /// Returns the value after the first case-insensitive occurrence of token, up to the next ';',
    /// ',', space, tab or line break, trimmed. Example: "Origin=X; BoundPart=LeftHand, tier=2" with
    /// "BoundPart=" gives "LeftHand". A missing token, blank input, or a token followed directly by
    /// a delimiter or the end of the text gives an empty string.
    /// </summary>
    private static string ExtractMagicTrailToken(string? text, string token)
    {
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(token))
        {
            return string.Empty;
        }

        var index = text.IndexOf(token, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return string.Empty;
        }

        var valueStart = index + token.Length;
        var end = text.IndexOfAny(new[] { ';', ',', ' ', '\r', '\n', '\t' }, valueStart);
        if (end < 0)
        {
            end = text.Length;
        }

        return text.Substring(valueStart, Math.Max(0, end - valueStart)).Trim();
    }

    /// <summary>
    /// Case-insensitive ordinal substring test used by every keyword match here; value must be
    /// non-null.
    /// </summary>
    private static bool Has(string value, string part)
    {
        return value.Contains(part, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Stamps the hero punch scales, visibility and support fields for user-owned or variant
    /// auto-fx events whose names map to a known family. The per-family scales come from the
    /// Resolve helpers; auto-fx events then have them raised to minimums, and the result is written
    /// to both maps and logged.
    /// </summary>
    private static void StampBeatFxHeroPunchContractV1(
        SceneDirectorLocalEffectEvent local,
        BeatFxProEvent beatEvent,
        string boundPart,
        string strengthLabel,
        double strengthTier)
    {
        if (local == null || beatEvent == null)
        {
            return;
        }

        var variantAutoFx = IsVariantAutoFx(beatEvent);
        if (!beatEvent.IsUserOwned && !variantAutoFx)
        {
            return;
        }

        // An empty family means no keyword matched, and the event is left untouched.
        var family = NormalizeHeroPunchFamily(beatEvent);
        if (family.Length == 0)
        {
            return;
        }

        var tier = Math.Clamp(strengthTier, 0.0, 2.0);
        // A tier can make both flags true, for example tier 0.3 with label "High". Every ternary
        // below tests high first, so the high values win.
        var high = tier >= 1.5 || string.Equals(strengthLabel, "High", StringComparison.OrdinalIgnoreCase);
        var low = tier <= 0.5 || string.Equals(strengthLabel, "Low", StringComparison.OrdinalIgnoreCase);
        var punchScale = ResolveHeroPunchScale(family, tier);
        var visibilityScale = ResolveHeroVisibilityScale(family, tier, boundPart);
        var radiusScale = ResolveHeroRadiusScale(family, tier);
        var flashScale = ResolveHeroFlashScale(family, tier);
        var distortionScale = ResolveHeroDistortionScale(family, tier);
        var particleScale = ResolveHeroParticleScale(family, tier);
        var afterglowScale = ResolveHeroAfterglowScale(family, tier);
        var phoneReadability = high ? 1.0 : low ? 0.42 : 0.70;
        var visibilityFloor = ResolveHeroVisibilityFloor(family, tier);

        // Auto-fx events raise each scale to a family minimum with Math.Max and never lower it.
        // Radius is not adjusted here.
        if (variantAutoFx)
        {
            punchScale = Math.Max(punchScale, family switch
            {
                "BodySlam" => 1.78,
                "Ripple" => 1.74,
                "Orbit" => 1.38,
                "Glow" => 1.24,
                "Sparks" => 1.44,
                "Flash" => 1.58,
                _ => 1.42
            });
            visibilityScale = Math.Max(visibilityScale, family is "BodySlam" or "Ripple" ? 1.76 : family is "Flash" ? 1.62 : 1.42);
            flashScale = Math.Max(flashScale, family is "BodySlam" or "Ripple" ? 1.24 : family is "Flash" ? 1.22 : 1.0);
            distortionScale = Math.Max(distortionScale, family is "BodySlam" or "Ripple" ? 1.42 : family is "Flash" ? 0.92 : 0.78);
            particleScale = Math.Max(particleScale, family is "Sparks" ? 1.25 : family is "BodySlam" ? 0.92 : 0.64);
            afterglowScale = Math.Max(afterglowScale, family is "Orbit" or "Glow" ? 1.18 : 0.88);
            visibilityFloor = Math.Max(visibilityFloor, family is "BodySlam" or "Ripple" ? 0.36 : family is "Flash" ? 0.30 : 0.26);
            phoneReadability = Math.Max(phoneReadability, 0.86);
        }

        // Stamp overwrites these keys outright, unlike the shared fields below, which only rise.
        Stamp(local, "BeatFxHeroPunchContractV1", 1.0);
        Stamp(local, "BeatFxHeroPunchScale", punchScale);
        Stamp(local, "BeatFxHeroVisibilityScale", visibilityScale);
        Stamp(local, "BeatFxHeroRadiusScale", radiusScale);
        Stamp(local, "BeatFxHeroFlashScale", flashScale);
        Stamp(local, "BeatFxHeroDistortionScale", distortionScale);
        Stamp(local, "BeatFxHeroParticleScale", particleScale);
        Stamp(local, "BeatFxHeroAfterglowScale", afterglowScale);
        Stamp(local, "BeatFxHeroPhoneReadability", phoneReadability);
        Stamp(local, "BeatFxHeroVisibilityFloor", visibilityFloor);
        Stamp(local, "BeatFxHeroRawStrength", beatEvent.Strength);
        // The motion gate is copied from whatever is already stored, or 0.0 when absent.
        Stamp(local, "BeatFxHeroMotionGate", ReadExisting(local, "BeatFxMotionGate"));
        Stamp(local, "BeatFxHeroProfileFamilyCode", ResolveHeroFamilyCode(family));

        if (variantAutoFx)
        {
            Stamp(local, "BeatFxVariantAutoFxPreviewReadable", 1.0);
            Stamp(local, "BeatFxPreviewVisibilityLiftV1", 1.0);
            Stamp(local, "BeatFxPreviewMinVisibleSeconds", 0.88);
        }

        // Visibility scale and floor also feed the shared visibility keys, keeping the larger of
        // old and new, as StampBeatFxVisibleSupportFields does.
        local.NumericParams["BeatFxLocalVisibilityBoostV2"] = Math.Max(
            ReadExisting(local, "BeatFxLocalVisibilityBoostV2"),
            visibilityScale);
        local.NumericParams["BeatFxVisibilityFloorV2"] = Math.Max(
            ReadExisting(local, "BeatFxVisibilityFloorV2"),
            visibilityFloor);
        local.NumericParams["sdVisibilityBoost"] = Math.Max(
            ReadExisting(local, "sdVisibilityBoost"),
            visibilityScale);
        local.NumericParams["sdVisibilityFloor"] = Math.Max(
            ReadExisting(local, "sdVisibilityFloor"),
            visibilityFloor);
        // Support fields use one fixed step per strength band, for example structure 0.68, 0.52 or
        // 0.38 for high, medium or low.
        local.NumericParams["sdSupportStructureField"] = Math.Max(
            ReadExisting(local, "sdSupportStructureField"),
            high ? 0.68 : low ? 0.38 : 0.52);
        local.NumericParams["sdSupportEnergyPathField"] = Math.Max(
            ReadExisting(local, "sdSupportEnergyPathField"),
            high ? 0.76 : low ? 0.42 : 0.58);
        local.NumericParams["sdSupportTemporalField"] = Math.Max(
            ReadExisting(local, "sdSupportTemporalField"),
            high ? 0.62 : low ? 0.34 : 0.48);
        local.NumericParams["sdSupportImageFusion"] = Math.Max(
            ReadExisting(local, "sdSupportImageFusion"),
            high ? 0.58 : low ? 0.32 : 0.44);

        var fields = new[]
        {
            "BeatFxLocalVisibilityBoostV2",
            "BeatFxVisibilityFloorV2",
            "sdVisibilityBoost",
            "sdVisibilityFloor",
            "sdSupportStructureField",
            "sdSupportEnergyPathField",
            "sdSupportTemporalField",
            "sdSupportImageFusion"
        };
        foreach (var key in fields)
        {
            local.ProjectionNumericMetadata[key] = local.NumericParams[key];
        }

        local.StringParams["BeatFxHeroPunchFamily"] = family;
        local.StringParams["BeatFxHeroPunchStrengthLabel"] = strengthLabel;
        // The contract name depends only on whether the event is auto-fx and whether its family is
        // BodySlam.
        local.StringParams["BeatFxHeroPunchContract"] = variantAutoFx
            ? family == "BodySlam" ? "V2_AutoFxPreviewReadableBodySlam" : "V1_AutoFxPreviewReadable"
            : family == "BodySlam" ? "V2_IntensityOnlyRadiusStable" : "V1";
        local.ProjectionStringMetadata["BeatFxHeroPunchFamily"] = family;
        local.ProjectionStringMetadata["BeatFxHeroPunchStrengthLabel"] = strengthLabel;
        local.ProjectionStringMetadata["BeatFxHeroPunchContract"] = local.StringParams["BeatFxHeroPunchContract"];

        Log.Information(
            "[BEATLAB_HEROFX_PUNCH_CONTRACT_V1] Effect={EffectId} Name={Name} Family={Family} UIStrength={StrengthLabel} Tier={Tier:F1} BoundPart={BoundPart} RawStrength={RawStrength:F3} Punch={Punch:F3} Visibility={Visibility:F3} Floor={Floor:F3} Radius={Radius:F3} Flash={Flash:F3} Distortion={Distortion:F3} Particle={Particle:F3} Afterglow={Afterglow:F3} MotionGate={MotionGate:F3}",
            beatEvent.EffectId,
            beatEvent.DisplayName,
            family,
            strengthLabel,
            tier,
            boundPart,
            beatEvent.Strength,
            punchScale,
            visibilityScale,
            visibilityFloor,
            radiusScale,
            flashScale,
            distortionScale,
            particleScale,
            afterglowScale,
            ReadExisting(local, "BeatFxMotionGate"));

        // Warns when a high-strength event ends with a punch scale of 1.7 or less or a visibility
        // floor of 0.20 or less; nothing is changed.
        if (high && (punchScale <= 1.7 || visibilityFloor <= 0.20))
        {
            Log.Warning(
                "[BEATLAB_HEROFX_PUNCH_CONTRACT_WEAK_HIGH] Effect={EffectId} Family={Family} UIStrength={StrengthLabel} Punch={Punch:F3} VisibilityFloor={Floor:F3} Action=TuneProfileBeforeEA",
                beatEvent.EffectId,
                family,
                strengthLabel,
                punchScale,
                visibilityFloor);
        }
    }

    /// <summary>
    /// Writes one value to both NumericParams and ProjectionNumericMetadata, replacing any earlier
    /// value.
    /// </summary>
    private static void Stamp(SceneDirectorLocalEffectEvent local, string key, double value)
    {
        local.NumericParams[key] = value;
        local.ProjectionNumericMetadata[key] = value;
    }

    /// <summary>
    /// True when BeatKind, Reason or EffectFitReason contains one of the auto-fx markers,
    /// case-insensitively; null members interpolate as empty text.
    /// </summary>
    private static bool IsVariantAutoFx(BeatFxProEvent beatEvent)
    {
        var text = $"{beatEvent.BeatKind} {beatEvent.Reason} {beatEvent.EffectFitReason}";
        return text.Contains("VariantAutoFx", StringComparison.OrdinalIgnoreCase)
               || text.Contains("Origin=VariantAutoFx", StringComparison.OrdinalIgnoreCase)
               || text.Contains("AutoFxManifest", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps an effect's family, id and display name to one of six families, or empty. Groups are
    /// tried in order and the first hit returns, so smear or warp words give "Ripple" even when the
    /// name also says "Flash".
    /// </summary>
    private static string NormalizeHeroPunchFamily(BeatFxProEvent beatEvent)
    {
        var text = $"{beatEvent.Family} {beatEvent.EffectId} {beatEvent.DisplayName}";
        if (Has(text, new[] { "BassWarp", "BassBlur", "DirectionalSmear", "Smear" }))
        {
            return "Ripple";
        }

        if (Has(text, new[] { "Chromatic", "GlitchTear" }))
        {
            return "Flash";
        }

        if (Has(text, new[] { "LensPush", "BeatZoom", "CameraSnap", "Vignette", "ColorPulse", "ImpactFlash", "Beat Flash", "Flash" }))
        {
            return "Flash";
        }

        // "DropSlam" is only tested in the last group, so a name that also contains "Shockwave",
        // "Orbit", "Spark" or "Glow" takes that family instead of "Ripple".
        if (Has(text, new[] { "BodyBounce", "Body Bounce", "Shockwave" })) return "BodySlam";
        if (Has(text, new[] { "CoreOrbit", "Orbit" })) return "Orbit";
        if (Has(text, new[] { "StepSpark", "Step", "Spark" })) return "Sparks";
        if (Has(text, new[] { "PoseGlow", "Pose Glow", "Body Glow", "Glow" })) return "Glow";
        if (Has(text, new[] { "DropSlam", "Ripple" })) return "Ripple";
        return string.Empty;
    }

    /// <summary>
    /// Picks a Low/Medium/High triple for the family and passes it to InterpolateTier with the
    /// tier. When called from StampBeatFxHeroPunchContractV1 the default row is not reached,
    /// because that caller passes only the six named families.
    /// </summary>
    private static double ResolveHeroPunchScale(string family, double tier)
    {
        (double Low, double Medium, double High) profile = family switch
        {
            "BodySlam" => (0.92, 1.58, 2.62),
            "Orbit" => (0.78, 1.28, 2.08),
            "Sparks" => (0.82, 1.34, 2.18),
            "Glow" => (0.70, 1.18, 1.88),
            "Flash" => (0.72, 1.22, 2.04),
            "Ripple" => (0.82, 1.36, 2.28),
            _ => (0.78, 1.22, 2.00)
        };
        return InterpolateTier(profile.Low, profile.Medium, profile.High, tier);
    }

    private static double ResolveHeroVisibilityScale(string family, double tier, string boundPart)
    {
        // Torso and whole-body parts add 0.08, limbs 0.05 and anything else 0.03; the result is
        // then kept within 0.92 to 2.10.
        var bodyMapLift = Has(boundPart, new[] { "WholeBody", "Subject", "Core", "Body" })
                              ? 0.08
                              : Has(boundPart, new[] { "Hand", "Foot", "Feet" })
                                    ? 0.05
                                    : 0.03;
        var effectLift = family switch
        {
            "BodySlam" => InterpolateTier(1.22, 1.62, 2.02, tier),
            "Orbit" => InterpolateTier(1.08, 1.36, 1.72, tier),
            "Sparks" => InterpolateTier(1.12, 1.42, 1.80, tier),
            "Glow" => InterpolateTier(1.10, 1.38, 1.70, tier),
            "Flash" => InterpolateTier(1.08, 1.32, 1.62, tier),
            "Ripple" => InterpolateTier(1.12, 1.42, 1.80, tier),
            _ => InterpolateTier(1.08, 1.32, 1.62, tier)
        };
        return Math.Clamp(effectLift + bodyMapLift, 0.92, 2.10);
    }

    /// <summary>
    /// BodySlam keeps a fixed radius of 1.00 at every tier, while the other families scale with the
    /// tier.
    /// </summary>
    private static double ResolveHeroRadiusScale(string family, double tier)
    {
        return family switch
        {
            "BodySlam" => 1.00,
            "Orbit" => InterpolateTier(0.92, 1.04, 1.18, tier),
            "Sparks" => InterpolateTier(0.84, 0.98, 1.14, tier),
            "Glow" => InterpolateTier(0.98, 1.10, 1.26, tier),
            "Flash" => InterpolateTier(1.00, 1.14, 1.32, tier),
            "Ripple" => InterpolateTier(1.04, 1.18, 1.38, tier),
            _ => InterpolateTier(0.94, 1.06, 1.20, tier)
        };
    }

    /// <summary>
    /// Flash and BodySlam have the highest flash rows; Orbit has the lowest.
    /// </summary>
    private static double ResolveHeroFlashScale(string family, double tier)
    {
        return family switch
        {
            "BodySlam" => InterpolateTier(0.82, 1.22, 1.68, tier),
            "Orbit" => InterpolateTier(0.68, 0.96, 1.30, tier),
            "Sparks" => InterpolateTier(0.80, 1.16, 1.58, tier),
            "Glow" => InterpolateTier(0.70, 1.04, 1.44, tier),
            "Flash" => InterpolateTier(0.92, 1.32, 1.82, tier),
            "Ripple" => InterpolateTier(0.74, 1.08, 1.50, tier),
            _ => InterpolateTier(0.72, 1.04, 1.42, tier)
        };
    }

    /// <summary>
    /// BodySlam and Ripple have the largest distortion rows, and Glow the smallest.
    /// </summary>
    private static double ResolveHeroDistortionScale(string family, double tier)
    {
        return family switch
        {
            "BodySlam" => InterpolateTier(0.86, 1.22, 1.70, tier),
            "Orbit" => InterpolateTier(0.38, 0.70, 1.04, tier),
            "Sparks" => InterpolateTier(0.28, 0.54, 0.86, tier),
            "Glow" => InterpolateTier(0.18, 0.36, 0.62, tier),
            "Flash" => InterpolateTier(0.20, 0.44, 0.78, tier),
            "Ripple" => InterpolateTier(0.70, 1.08, 1.56, tier),
            _ => InterpolateTier(0.28, 0.58, 0.90, tier)
        };
    }
}
