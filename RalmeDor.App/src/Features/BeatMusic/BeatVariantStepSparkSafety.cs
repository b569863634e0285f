/*
 * Filters a timed list of beat effect chips so that Foot Step Spark effects only survive where the
 * source clip shows feet clearly. Normalize profiles the clip window once, decides from that score
 * whether sparks are allowed at all, and derives a cap on how many may stay. Sparks are then
 * walked in time order: the earliest ones within the cap are re-anchored to a clamped feet zone,
 * and any disallowed or over-cap spark becomes a core-body effect at the same time. Other chips
 * pass through unchanged, and the result comes back ordered by TimeSeconds.
 */
using System.IO;
using RalmeDor.App.Features.BeatMusic.Brain;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using Serilog;

namespace RalmeDor.App.Features.BeatMusic;

// [BEAT_VARIANT_STEP_SPARK_SAFETY_V1]
// Foot Step Spark must be earned by safe feet/lower-body motion. When the source
// does not foot-plant strongly, keep the timed event but replace the visual with a
// safer core orbit/body bounce effect instead of pasting sparks onto faces.
internal static class BeatVariantStepSparkSafety
{
    /// <summary>
    /// Foot visibility score below which no spark is kept; with a score of 0.50 every spark chip is
    /// replaced.
    /// </summary>
    private const double FootVisibilityHardMin = 0.56;

    private static ILogger Log => Serilog.Log.ForContext(typeof(BeatVariantStepSparkSafety));

    /// <summary>
    /// The two public entry points differ only in the context label that ends up in chip reasons
    /// and the log line.
    /// </summary>
    public static IReadOnlyList<BeatMusicEffectChip> NormalizeDirectorPlan(BeatMusicCardData data, BeatMusicVariantStrategy strategy, double duration, IReadOnlyList<BeatMusicEffectChip> source)
        => Normalize(data, strategy, duration, source, "DirectorV2");

    public static IReadOnlyList<BeatMusicEffectChip> NormalizePreviewPlan(BeatMusicCardData data, BeatMusicVariantStrategy strategy, double duration, IReadOnlyList<BeatMusicEffectChip> source)
        => Normalize(data, strategy, duration, source, "PreviewAutoFx");

    public static bool IsStepSpark(BeatMusicEffectChip chip)
        => chip is not null && IsStepSpark(chip.Name, chip.EffectId, chip.EffectFitFamily, chip.BeatLabAnchorTarget, chip.DanceTargetRegion, chip.Reason);

    /// <summary>
    /// Fields are joined with spaces, so a null field adds nothing and a match in any one field
    /// counts, for example a reason text containing "StepSpark". The search ignores case.
    /// </summary>
    public static bool IsStepSpark(string? name, string? effectId = null, string? family = null, string? anchor = null, string? target = null, string? reason = null)
    {
        var joined = $"{name} {effectId} {family} {anchor} {target} {reason}";
        return joined.Contains("Foot Step Spark", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("FootStepSpark", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("StepSpark", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("DanceStepSpark", StringComparison.OrdinalIgnoreCase);
    }

    public static double SafeFootX(double value)
    {
        // NaN, infinity or a value at or below 0.001 falls back to the centre 0.5; other values
        // are clamped, so 0.05 becomes 0.18 and 0.9 becomes 0.82.
        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0.001) return 0.5;
        return Math.Clamp(value, 0.18, 0.82);
    }

    public static double SafeFootY(double value)
    {
        // Values outside 0.66–1.05 are reset to 0.84, while values inside are pulled into
        // 0.74–0.94, so 0.70 becomes 0.74 and 1.0 becomes 0.94.
        if (double.IsNaN(value) || double.IsInfinity(value) || value < 0.66 || value > 1.05) return 0.84;
        return Math.Clamp(value, 0.74, 0.94);
    }

    private static IReadOnlyList<BeatMusicEffectChip> Normalize(BeatMusicCardData? data, BeatMusicVariantStrategy? strategy, double duration, IReadOnlyList<BeatMusicEffectChip>? source, string context)
    {
        var effects = (source ?? Array.Empty<BeatMusicEffectChip>()).ToList();
        // An empty or null source returns a fresh empty list before the clip is profiled.
        if (effects.Count == 0) return effects;

        var profile = Analyze(data, duration);
        var allowed = profile.FootVisibilityScore >= FootVisibilityHardMin;
        var limit = ResolveStepSparkLimit(strategy?.VariantName, profile, duration, allowed);
        var seen = 0;
        var repaired = 0;
        var replaced = 0;
        var output = new List<BeatMusicEffectChip>(effects.Count);

        // Walking in time order makes the cap keep the earliest sparks and replace the later ones.
        foreach (var chip in effects.OrderBy(x => x.TimeSeconds))
        {
            if (!IsStepSpark(chip))
            {
                output.Add(chip);
                continue;
            }

            // Only kept sparks advance the count, so replaced chips never use up the cap.
            if (!allowed || seen >= limit)
            {
                output.Add(ReplaceUnsafeStepSpark(chip, strategy, profile, duration, allowed, context));
                replaced++;
                continue;
            }

            output.Add(RepairStepSparkAnchor(chip, profile, context));
            seen++;
            repaired++;
        }

        if (replaced > 0 || repaired > 0)
        {
            // Nothing is logged when the plan contains no spark chips.
            RalmeDor.Core.Diagnostics.ObvovoLogThrottle.Information(
                Log,
                "BEAT_VARIANT_STEP_SPARK_SAFETY",
                "[BEAT_VARIANT_STEP_SPARK_SAFETY] Context={Context} Variant={Variant} FootVisibility={Foot:0.00} Allowed={Allowed} Limit={Limit} Repaired={Repaired} Replaced={Replaced} EffectsIn={In} EffectsOut={Out} Profile={Profile}",
                context,
                strategy?.VariantName ?? string.Empty,
                profile.FootVisibilityScore,
                allowed,
                limit,
                repaired,
                replaced,
                effects.Count,
                output.Count,
                profile.Summary);
        }

        return output.OrderBy(x => x.TimeSeconds).ToList();
    }

    private static BeatMusicDanceSourceProfile Analyze(BeatMusicCardData? data, double duration)
    {
        // Any failure while resolving the path or profiling gives a profile with a zero foot
        // score, which disallows sparks and replaces them all.
        try
        {
            var path = ResolvePrimaryClipPath(data);
            var start = Math.Max(0, data?.MusicSegmentStartSeconds ?? 0);
            // The window starts at the music segment start, clamped to zero, and lasts at least
            // 0.35 seconds.
            return BeatMusicDanceSourceProfiler.AnalyzeWindow(path, start, Math.Max(0.35, duration));
        }
        catch
        {
            return new BeatMusicDanceSourceProfile(string.Empty, 0.0, duration, false, 0, 0, 0, 0, 0);
        }
    }

    private static string ResolvePrimaryClipPath(BeatMusicCardData? data)
    {
        // An existing clip path is preferred, then an existing media slot source, and finally the
        // first non-blank clip path even if the file is missing.
        var path = data?.ClipPaths?.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x) && File.Exists(x))
                   ?? data?.MediaSlots?.Select(x => x.SourcePath).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x) && File.Exists(x))
                   ?? data?.ClipPaths?.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
        return path ?? string.Empty;
    }

    private static int ResolveStepSparkLimit(string? variantName, BeatMusicDanceSourceProfile profile, double duration, bool allowed)
    {
        // For allowed sources: "Variant C" at 12 seconds with a score of 0.75 keeps 5; the same
        // variant under 9 seconds or with a score below 0.68 keeps 3; other variants keep 3. The
        // clamp guarantees at least 1.
        if (!allowed) return 0;
        var baseLimit = string.Equals(variantName, "Variant C", StringComparison.OrdinalIgnoreCase) ? 5 : 3;
        if (duration < 9.0) baseLimit = Math.Min(baseLimit, 3);
        if (profile.FootVisibilityScore < 0.68) baseLimit = Math.Min(baseLimit, 3);
        return Math.Clamp(baseLimit, 1, 6);
    }

    private static BeatMusicEffectChip RepairStepSparkAnchor(BeatMusicEffectChip chip, BeatMusicDanceSourceProfile profile, string context)
    {
        var safeX = SafeFootX(chip.DanceDirectionX);
        var safeY = SafeFootY(chip.DanceDirectionY);
        // Confidence is raised to at least 0.66 and scene support to at least the foot score; an
        // empty render scope becomes "Smart".
        return chip with
        {
            DanceTargetRegion = "Feet",
            BeatLabAnchorTarget = "Feet",
            BeatLabRenderScope = string.IsNullOrWhiteSpace(chip.BeatLabRenderScope) ? "Smart" : chip.BeatLabRenderScope,
            DanceDirectionX = safeX,
            DanceDirectionY = safeY,
            MatchConfidence = Math.Max(chip.MatchConfidence, 0.66),
            EffectSceneSupportScore = Math.Max(chip.EffectSceneSupportScore, profile.FootVisibilityScore),
            Reason = Append(chip.Reason, $"StepSparkSafety=SafeFeetAnchor; Context={context}; FootVisibility={profile.FootVisibilityScore:0.00}; SafeX={safeX:0.000}; SafeY={safeY:0.000};"),
            EffectFitReason = Append(chip.EffectFitReason, "StepSpark safety: anchored to lower-body/feet zone only; never face/head.")
        };
    }

    private static BeatMusicEffectChip ReplaceUnsafeStepSpark(BeatMusicEffectChip chip, BeatMusicVariantStrategy? strategy, BeatMusicDanceSourceProfile profile, double duration, bool allowed, string context)
    {
        // "Variant C" gets a bounce effect and every other variant an orbit glow; both target the
        // core instead of the feet.
        var replacement = string.Equals(strategy?.VariantName, "Variant C", StringComparison.OrdinalIgnoreCase)
            ? "Body Bounce Slam"
            : "Core Orbit Glow";

        var entry = new BeatMusicEffectChip(replacement, chip.TimeSeconds);
        // The catalog definition supplies the family written into the replacement and passed on
        // for styling.
        var definition = BeatMusicBeatEffectCatalog.Resolve(entry.Name);
        // Duration takes the longer of the two, clamped to 0.22–0.72. Intensity is scaled by 0.92,
        // so 1.0 becomes 0.92 and 1.5 is capped at 1.32; a non-positive intensity uses the
        // default. A cooldown of zero or less becomes 0.28, otherwise at least 0.22.
        var replaced = entry with
        {
            TimeSeconds = chip.TimeSeconds,
            DurationSeconds = Math.Round(Math.Clamp(Math.Max(chip.DurationSeconds, entry.DurationSeconds), 0.22, 0.72), 3),
            Intensity = Math.Round(Math.Clamp(chip.Intensity <= 0 ? entry.Intensity : chip.Intensity * 0.92, 0.58, 1.32), 3),
            MatchedBeatKind = Append(chip.MatchedBeatKind, "StepSparkSafetyReplacement"),
            MatchedRole = "Core",
            MatchConfidence = Math.Max(chip.MatchConfidence, 0.66),
            Reason = Append(chip.Reason, $"StepSparkSafety=Replaced; Replacement={replacement}; Context={context}; FootVisibility={profile.FootVisibilityScore:0.00}; Allowed={allowed};"),
            EffectFitScore = Math.Max(chip.EffectFitScore, 0.70),
            EffectSceneSupportScore = Math.Max(chip.EffectSceneSupportScore, profile.CoreMotionScore),
            EffectFitFamily = definition.Family,
            EffectFitReason = Append(chip.EffectFitReason, "Foot Step Spark replaced because safe foot placement was not strong enough. Spark visual upgrade is deferred."),
            DanceTargetRegion = "Core",
            BeatLabAnchorTarget = "Core",
            BeatLabRenderScope = "Smart",
            BeatLabTriggerMode = "MotionEndPunch",
            BeatLabMotionRequired = false,
            BeatLabCooldownSeconds = Math.Max(0.22, chip.BeatLabCooldownSeconds <= 0 ? 0.28 : chip.BeatLabCooldownSeconds),
            DanceDirectionX = 0.5,
            DanceDirectionY = 0.6,
            UserSourceVariant = !string.IsNullOrWhiteSpace(chip.UserSourceVariant) ? chip.UserSourceVariant : strategy?.VariantName ?? string.Empty
        };

        // The styling key combines the variant, the chip time and the foot score, falling back to
        // the chip's own source variant when no strategy is given.
        return BeatVariantVisualContract.StampChipStyle(
            replaced,
            strategy?.VariantName ?? chip.UserSourceVariant,
            definition.Family,
            "Core",
            false,
            duration,
            $"{strategy?.VariantName ?? chip.UserSourceVariant}/StepSparkSafety/{chip.TimeSeconds:0.000}/{profile.FootVisibilityScore:0.00}");
    }

    /// <summary>
    /// Trailing periods, semicolons and spaces are trimmed before joining, so "a." plus "b" gives
    /// "a; b"; a blank source yields only the suffix.
    /// </summary>
    private static string Append(string? source, string suffix)
        => string.IsNullOrWhiteSpace(source) ? suffix : $"{source.TrimEnd('.', ';', ' ')}; {suffix}";
}
