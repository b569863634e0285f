/*
 * Keeps a fixed set of trail, chop, glitch and split effects off hero defaults, catalog picks and
 * performance chips, using two case-insensitive sets: one of hero effect ids and one of
 * auto-effect names. Blank or hidden hero ids fall back to the shockwave default. A hidden
 * performance effect is swapped for one chosen by dance move kind and variant.
 * ClampPerformanceChip caps a chip's duration and intensity by its resolved effect family and
 * appends policy notes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.App.Features.BeatMusic.Brain;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatMusicEASafeEffectPolicy
{
    /// <summary>
    /// Matching ignores case, so "Color_Trail" is hidden too.
    /// </summary>
    private static readonly HashSet<string> HiddenHeroEffectIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "color_trail",
        "arm_swipe",
        "neon_trace",
        "motion_echo"
    };

    private static readonly HashSet<string> HiddenAutoEffectNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Color Trail Pro",
        "Hip Color Trail",
        "Arm Swipe Trail",
        "Echo Trail",
        "Neon Trace",
        "Freeze Hit",
        "Frame Chop",
        "Glitch Tear",
        "Chromatic Split"
    };

    /// <summary>
    /// Ids are not trimmed here, so " arm_swipe" counts as visible, while null or whitespace-only
    /// ids do not.
    /// </summary>
    public static bool IsVisibleHeroEffect(string heroEffectId)
        => !string.IsNullOrWhiteSpace(heroEffectId) && !HiddenHeroEffectIds.Contains(heroEffectId);

    /// <summary>
    /// The name is checked as given, without trimming; a null effect is never a safe selection.
    /// </summary>
    public static bool IsSafeCatalogSelection(BeatEffectDefinition? effect)
        => effect is not null && !HiddenAutoEffectNames.Contains(effect.Name);

    public static bool IsHiddenOrRiskyEffectName(string? effectName)
        => !string.IsNullOrWhiteSpace(effectName) && HiddenAutoEffectNames.Contains(effectName);

    /// <summary>
    /// Null reaches IsVisibleHeroEffect, fails its blank check and yields "shockwave"; a visible id
    /// is trimmed, so " pulse " becomes "pulse".
    /// </summary>
    public static string NormalizeDefaultHeroEffectId(string? effectId)
        => IsVisibleHeroEffect(effectId!) ? effectId!.Trim() : "shockwave";

    /// <summary>
    /// The id decides first, so id "neon_trace" with name "My FX" still yields "Shockwave".
    /// </summary>
    public static string NormalizeDefaultHeroEffectName(string? effectId, string? effectName)
        => !IsVisibleHeroEffect(effectId!)
            ? "Shockwave"
            : string.IsNullOrWhiteSpace(effectName)
                ? "Shockwave"
                : effectName!.Trim();

    public static string ReplaceRiskyPerformanceEffect(string? effectName, BeatMusicDanceMoveKind moveKind, string? variant)
    {
        // Blank names become "Beat Punch", which is not in the hidden set and returns at once.
        var source = string.IsNullOrWhiteSpace(effectName) ? "Beat Punch" : effectName!.Trim();
        if (!HiddenAutoEffectNames.Contains(source))
            return source;

        // Variant is compared exactly and case-sensitively, so HipSwing with "variant a" gives
        // "Core Orbit Glow".
        return moveKind switch
        {
            BeatMusicDanceMoveKind.FootworkShuffle or BeatMusicDanceMoveKind.FootTap or BeatMusicDanceMoveKind.StepHit
                => "Foot Step Spark",
            BeatMusicDanceMoveKind.JumpLanding or BeatMusicDanceMoveKind.Bounce
                => "Body Bounce Slam",
            BeatMusicDanceMoveKind.HipSwing or BeatMusicDanceMoveKind.HipCircle or BeatMusicDanceMoveKind.CoreWave or BeatMusicDanceMoveKind.BodyRoll
                => variant == "Variant A" ? "Clean Pose Glow" : "Core Orbit Glow",
            BeatMusicDanceMoveKind.ClapHit
                => "Impact Flash",
            BeatMusicDanceMoveKind.ArmWave or BeatMusicDanceMoveKind.SpinTurn or BeatMusicDanceMoveKind.DirectionChange
                => variant == "Variant D" ? "Drop Slam" : "Camera Snap",
            _ => "Clean Pose Glow"
        };
    }

    public static BeatMusicEffectChip ClampPerformanceChip(BeatMusicEffectChip chip)
    {
        var resolved = BeatMusicBeatEffectCatalog.Resolve(chip.Name);
        // Families not listed here are capped at 0.48 seconds.
        var maxDuration = resolved.Family switch
        {
            "DanceStepSpark" => 0.42,
            "DanceCoreOrbit" => 0.72,
            "DanceBodyBounce" => 0.44,
            "DancePoseGlow" => 0.52,
            "Impact" => 0.46,
            "Flash" => 0.26,
            "Camera" => 0.30,
            "Warp" or "Blur" => 0.36,
            _ => 0.48
        };

        var maxIntensity = resolved.Family switch
        {
            "Flash" => 0.92,
            "Camera" => 0.86,
            "Warp" or "Blur" => 0.76,
            "DancePoseGlow" => 0.86,
            _ => 1.0
        };

        // The boost policy may adjust both caps, and this has to happen before the Math.Min calls
        // below use them.
        var hiddenAutoBoost = BeatCardHiddenAutoFxBoostPolicy.ResolveBoost(chip.Name, chip.EffectId, resolved.Family);
        maxDuration = BeatCardHiddenAutoFxBoostPolicy.BoostCap(maxDuration, hiddenAutoBoost);
        maxIntensity = BeatCardHiddenAutoFxBoostPolicy.BoostCap(maxIntensity, hiddenAutoBoost);

        // Values are only ever lowered: an unboosted 0.6 s "Flash" chip becomes 0.26 s, and a 0.2
        // s chip stays 0.2 s. Notes are appended on every call, so clamping the same chip twice
        // repeats them.
        return chip with
        {
            DurationSeconds = Math.Min(chip.DurationSeconds, maxDuration),
            Intensity = Math.Min(chip.Intensity, maxIntensity),
            EffectFitReason = Append(chip.EffectFitReason, "EA safe effect policy: no trails, chops or glitches during protected creator moves."),
            Reason = Append(chip.Reason, "EA safe effect policy: creator move stays readable.")
        };
    }

    public static string BuildBlockedList(IEnumerable<string> names)
    {
        // Names that differ only in case collapse to the first spelling seen.
        var blocked = names
            .Where(IsHiddenOrRiskyEffectName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Returns "none" when no name is hidden; otherwise the names are joined by commas with no
        // spaces.
        return blocked.Count == 0 ? "none" : string.Join(",", blocked);
    }

    /// <summary>
    /// Blank source text is replaced by the suffix alone, so no leading space is added.
    /// </summary>
    private static string Append(string source, string suffix)
        => string.IsNullOrWhiteSpace(source) ? suffix : source + " " + suffix;
}
