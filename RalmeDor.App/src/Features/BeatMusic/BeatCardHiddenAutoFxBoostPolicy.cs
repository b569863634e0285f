/*
 * Decides whether a beat-music effect counts as a hidden Beat Card auto-FX, meaning it is used by
 * the deck but is not one of the visible Beat Lab hero names, and lifts such chips so they read on
 * screen. Name, id and family are each normalized before they are looked up in two name sets. The
 * visible set is checked first and wins over the hidden set. Ids that start with "sdbeat" count as
 * hidden unless the rest is a visible name. ApplyChipVisibilityBoost writes a marker into Reason,
 * so running it twice on the same chip boosts it only once.
 */
using System;
using System.Collections.Generic;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatCardHiddenAutoFxBoostPolicy
{
    /// <summary>
    /// Serves two roles: ResolveBoost returns it as a multiplier, and ApplyChipVisibilityBoost
    /// multiplies intensity by it. The marker text "HiddenAutoFxBoost=1.20" spells the same value
    /// out literally.
    /// </summary>
    public const double IntensityBoost = 1.20;
    public const double DurationBoost = 1.08;

    /// <summary>
    /// Entries are in normalized form, and the comparer ignores case. A hit on name, id or family
    /// here forces a chip to be non-hidden, even when another field matches the hidden set.
    /// </summary>
    private static readonly HashSet<string> VisibleBeatLabHeroNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "bodybounceslam",
        "bodybounceslamshockwave",
        "shockwave",
        "footstepspark",
        "stepspark",
        "spark",
        "sparks",
        "impactflash",
        "beatflash",
        "flash",
        "cleanposeglow",
        "poseglow",
        "glowpulse",
        "beatzoom",
        "colorpulse",
        "vignetteslam",
        "vignettepulse",
        "coreorbitglow",
        "coreorbit",
        "camerasnap",
        "basswarp",
        "pullback",
        "pull"
    };

    /// <summary>
    /// Consulted only after no field matched the visible set. A hit on any one of the three
    /// normalized fields marks the effect as hidden.
    /// </summary>
    private static readonly HashSet<string> KnownBeatCardHiddenAutoFxNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "beatpunch",
        "dropslam",
        "bassblur",
        "freezehit",
        "echotrail",
        "neontrace",
        "chromaticsplit",
        "glitchtear",
        "framechop",
        "lenspush",
        "directionalsmear",
        "shadowpop",
        "scenepop",
        "colortrailpro",
        "hipcolortrail",
        "armswipetrail",
        "armswipe",
        "dancecolortrailpro",
        "dancehiptrail",
        "dancearmswipe",
        "hiptrail"
    };

    /// <summary>
    /// User-owned chips are never treated as hidden auto-FX, whatever their names say. A null chip
    /// also returns false.
    /// </summary>
    public static bool IsHiddenBeatCardAutoFx(BeatMusicEffectChip? chip)
    {
        return chip is not null
            && !BeatMusicUserHeroEffectGuard.IsUserOwned(chip)
            && IsHiddenBeatCardAutoFx(chip.Name, chip.EffectId, chip.EffectFitFamily);
    }

    /// <summary>
    /// Null inputs normalize to an empty string. An empty string is in neither set and fails the
    /// "sdbeat" prefix test, so all-null input returns false.
    /// </summary>
    public static bool IsHiddenBeatCardAutoFx(string? effectName, string? effectId, string? family = null)
    {
        var normalizedName = Normalize(effectName);
        var normalizedId = Normalize(effectId);
        var normalizedFamily = Normalize(family);

        if (VisibleBeatLabHeroNames.Contains(normalizedName)
            || VisibleBeatLabHeroNames.Contains(normalizedId)
            || VisibleBeatLabHeroNames.Contains(normalizedFamily))
        {
            return false;
        }

        if (KnownBeatCardHiddenAutoFxNames.Contains(normalizedName)
            || KnownBeatCardHiddenAutoFxNames.Contains(normalizedId)
            || KnownBeatCardHiddenAutoFxNames.Contains(normalizedFamily))
        {
            return true;
        }

        // Fallback for ids not in either set. For example, "SD_Beat_Spark" normalizes to
        // "SDBeatSpark", which is in neither set. It has the prefix, but the rest, "Spark", is
        // visible, so the result is false.
        return normalizedId.StartsWith("sdbeat", StringComparison.OrdinalIgnoreCase)
            && !VisibleBeatLabHeroNames.Contains(normalizedId.Replace("sdbeat", string.Empty, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns 1.20 for a hidden auto-FX chip and 1.0 otherwise, so callers can multiply by the
    /// result without branching.
    /// </summary>
    public static double ResolveBoost(BeatMusicEffectChip? chip)
    {
        return IsHiddenBeatCardAutoFx(chip) ? IntensityBoost : 1.0;
    }

    public static double ResolveBoost(string? effectName, string? effectId, string? family = null)
    {
        return IsHiddenBeatCardAutoFx(effectName, effectId, family) ? IntensityBoost : 1.0;
    }

    /// <summary>
    /// Returns the chip unchanged unless it is hidden and not yet boosted. Otherwise it returns a
    /// copy with intensity multiplied by 1.20 and duration by 1.08, each clamped and rounded to 3
    /// decimals. Example: intensity 1.0 with maxIntensity 1.1 gives 1.2, clamped to 1.1. Duration
    /// 0.5 becomes 0.54.
    /// </summary>
    public static BeatMusicEffectChip ApplyChipVisibilityBoost(BeatMusicEffectChip chip, double maxIntensity, double maxDuration)
    {
        // The Reason marker is what makes a second call a no-op.
        if (!IsHiddenBeatCardAutoFx(chip) || chip.Reason.Contains("HiddenAutoFxBoost=1.20", StringComparison.OrdinalIgnoreCase))
        {
            return chip;
        }

        return chip with
        {
            Intensity = Math.Round(Math.Clamp(chip.Intensity * IntensityBoost, 0.1, Math.Max(0.1, maxIntensity)), 3),
            DurationSeconds = Math.Round(Math.Clamp(chip.DurationSeconds * DurationBoost, 0.14, Math.Max(0.14, maxDuration)), 3),
            EffectFitScore = Math.Max(chip.EffectFitScore, 0.70),
            EffectSceneSupportScore = Math.Max(chip.EffectSceneSupportScore, 0.66),
            Reason = Append(chip.Reason, "HiddenAutoFxBoost=1.20; BeatCardNonUiFxVisibilityLift=true;"),
            EffectFitReason = Append(chip.EffectFitReason, "Hidden Beat Card Auto-FX visibility boosted by 20% because this effect is used by the deck but not exposed in the Hero-FX UI.")
        };
    }

    /// <summary>
    /// Raises a cap only when boost is above 1. For example, cap 1.5 with boost 1.2 gives 1.8, and
    /// any boost at or below 1.0 returns the cap unchanged.
    /// </summary>
    public static double BoostCap(double cap, double boost)
    {
        return boost > 1.0 ? cap * boost : cap;
    }

    /// <summary>
    /// Separates the old text and the suffix with a space. Null or blank source yields just the
    /// suffix.
    /// </summary>
    private static string Append(string? source, string suffix)
    {
        return string.IsNullOrWhiteSpace(source) ? suffix : source + " " + suffix;
    }

    /// <summary>
    /// Strips "VS|", "SD.Beat.", "Dance", spaces, hyphens and underscores, matching
    /// case-insensitively, so that spelling variants hit the same set entry. For example,
    /// "VS|Beat-Punch" becomes "BeatPunch", which matches "beatpunch".
    /// </summary>
    private static string Normalize(string? value)
    {
        return (value ?? string.Empty)
            .Replace("VS|", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("SD.Beat.", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("Dance", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(" ", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("-", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("_", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Trim();
    }
}
