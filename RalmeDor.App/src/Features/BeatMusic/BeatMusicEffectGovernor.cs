/*
 * Filters and tones down a list of beat-synced effect chips before they are used. Apply sorts the
 * candidates so chips matched to a drop or end come first, then higher fit score, then earlier
 * time. It accepts them one by one until a total budget is reached, and rejects any chip that
 * would exceed the hard-effect budget (performance mode only), land too close to an accepted chip,
 * or exceed its family's quota. In performance mode, freeze/rhythm chips and Glitch Tear are first
 * rewritten into smoother catalog effects. Each accepted chip gets per-family intensity and
 * duration caps noted in its reason, and the result is returned in time order.
 */
using RalmeDor.App.Features.BeatMusic.Brain;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatMusicEffectGovernor
{
    /// <summary>
    /// Builds a new list and leaves source untouched. Example: performance mode, Normal strength,
    /// 30 s: 30/10*5.0 = 15, clamped to 8, so maxTotal is 8 and maxHard is 2.
    /// </summary>
    public static List<BeatMusicEffectChip> Apply(
        BeatMusicCardData data,
        IReadOnlyList<BeatMusicEffectChip> source,
        double durationSeconds,
        bool performanceMode)
    {
        // Empty input returns before any budget is computed or anything is logged.
        if (source.Count == 0)
        {
            return [];
        }

        var maxTotal = ResolveMaxTotal(data, performanceMode, durationSeconds);
        // Outside performance mode this value is only logged, because the hard-budget check below
        // also requires performanceMode; e.g. maxTotal 14 gives 4 and 8 gives Max(3, 2) = 3.
        var maxHard = performanceMode
            ? (data.SelectedStrength == "Strong" ? 3 : 2)
            : Math.Max(3, maxTotal / 3);
        var selected = new List<BeatMusicEffectChip>();
        var familyCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var suppressed = 0;

        // IsPriority yields 1 or 0, so sorting descending puts drop/end chips first; earlier picks
        // can then block later candidates through the spacing check.
        foreach (var item in source
                     .OrderByDescending(IsPriority)
                     .ThenByDescending(x => x.EffectFitScore)
                     .ThenBy(x => x.TimeSeconds))
        {
            // The selection only grows, so once the budget is full no later candidate can fit.
            if (selected.Count >= maxTotal)
            {
                break;
            }

            // Conversion happens before the family is resolved, so the hard, spacing and quota
            // checks see the replacement effect's family.
            var chip = NormalizeUnsafeEffect(item, performanceMode);
            var family = ResolveFamily(chip);
            // Hard chips already accepted are recounted by resolving each selected chip's family
            // again.
            if (performanceMode && IsHard(family) && selected.Count(x => IsHard(ResolveFamily(x))) >= maxHard)
            {
                suppressed++;
                continue;
            }

            // The gap comes from the candidate's family but is compared against every accepted
            // chip; e.g. a DanceColorTrailPro candidate in performance mode is dropped if any
            // accepted chip lies within 1.15 s.
            var spacing = ResolveSpacing(chip, performanceMode);
            if (selected.Any(x => Math.Abs(x.TimeSeconds - chip.TimeSeconds) < spacing))
            {
                suppressed++;
                continue;
            }

            // An unseen family leaves count at 0; keys are matched case-insensitively.
            familyCount.TryGetValue(family, out var count);
            var cap = ResolveFamilyCap(family, maxTotal, performanceMode);
            if (count >= cap)
            {
                suppressed++;
                continue;
            }

            // Cap does not change TimeSeconds, so later spacing checks against the stored copy
            // stay valid.
            selected.Add(Cap(chip, performanceMode));
            familyCount[family] = count + 1;
        }

        // Selection happened in priority order, so the output is re-sorted by time.
        var result = selected.OrderBy(x => x.TimeSeconds).ToList();
        RalmeDor.Core.Diagnostics.ObvovoLogThrottle.Information(Serilog.Log.ForContext(typeof(BeatMusicEffectGovernor)), "BEAT_EFFECT_GOVERNOR_OK", "[BEAT_EFFECT_GOVERNOR_OK] Variant={Variant} Performance={Performance} In={Input} Out={Output} Suppressed={Suppressed} MaxTotal={MaxTotal} MaxHard={MaxHard}",
                data.SelectedVariant,
                performanceMode,
                source.Count,
                result.Count,
                suppressed,
                maxTotal,
                maxHard);
        return result;
    }

    private static BeatMusicEffectChip NormalizeUnsafeEffect(BeatMusicEffectChip chip, bool performanceMode)
    {
        if (!performanceMode)
        {
            return chip;
        }

        var family = ResolveFamily(chip);
        // Freeze and Rhythm are detected by family, while Glitch Tear is detected by its exact
        // name, ignoring case.
        if (family is "Freeze" or "Rhythm")
        {
            return Convert(chip, "Color Pulse", "Converted hold/chop to color pulse for dance continuity.");
        }

        if (chip.Name.Equals("Glitch Tear", StringComparison.OrdinalIgnoreCase))
        {
            return Convert(chip, "Neon Trace", "Converted glitch tear to neon trace for dance continuity.");
        }

        return chip;
    }

    /// <summary>
    /// Every upper cap is at least 0.58 for intensity and 0.28 for duration, above the 0.08 and
    /// 0.12 floors, so Math.Clamp always gets min below max. Example: a performance Flash chip with
    /// intensity 1.0 and duration 0.5 becomes 0.78 and 0.28.
    /// </summary>
    private static BeatMusicEffectChip Cap(BeatMusicEffectChip chip, bool performanceMode)
    {
        var family = ResolveFamily(chip);
        var maxIntensity = performanceMode
            ? family switch
            {
                "Impact" => 1.10,
                "Flash" => 0.78,
                "Camera" => 0.84,
                "Glitch" => 0.68,
                "Warp" or "Blur" => 0.92,
                "Motion" or "Trail" or "Neon" => 1.16,
                "DanceColorTrailPro" => 1.78,
                "DanceHipTrail" or "DanceArmSwipe" or "DanceCoreOrbit" => 1.62,
                "DanceStepSpark" or "DanceBodyBounce" => 1.48,
                "DancePoseGlow" => 1.05,
                "Color" => 0.96,
                _ => 0.92
            }
            : family switch
            {
                "Flash" => 1.2,
                "Glitch" => 1.05,
                "Freeze" or "Rhythm" => 0.58,
                _ => 1.45
            };
        var maxDuration = performanceMode
            ? family switch
            {
                "Flash" => 0.28,
                "Impact" or "Camera" or "Glitch" => 0.34,
                "Warp" or "Blur" => 0.42,
                "Trail" or "Motion" or "Neon" => 0.50,
                "DanceColorTrailPro" => ResolveColorTrailDurationCap(chip),
                "DanceHipTrail" or "DanceArmSwipe" => 0.62,
                "DanceCoreOrbit" => 0.70,
                "DanceStepSpark" => 0.38,
                "DanceBodyBounce" => 0.48,
                "DancePoseGlow" => 0.42,
                _ => 0.44
            }
            : family == "DanceColorTrailPro" ? ResolveColorTrailDurationCap(chip) : 0.72;
        return chip with
        {
            Intensity = Math.Clamp(chip.Intensity, 0.08, maxIntensity),
            DurationSeconds = Math.Clamp(chip.DurationSeconds, 0.12, maxDuration),
            Reason = Append(chip.Reason, performanceMode, maxIntensity, maxDuration)
        };
    }

    /// <summary>
    /// Keeps the chip's time, intensity and match fields, takes identity, accent and family from
    /// the catalog entry, and never lengthens the duration. Setting EffectFitFamily makes
    /// ResolveFamily return the target's family afterwards.
    /// </summary>
    private static BeatMusicEffectChip Convert(BeatMusicEffectChip chip, string targetName, string reason)
    {
        var target = BeatMusicBeatEffectCatalog.Resolve(targetName);
        return chip with
        {
            Name = target.Name,
            EffectId = target.EffectId,
            DurationSeconds = Math.Min(chip.DurationSeconds, target.DurationSeconds),
            AccentHex = target.AccentHex,
            EffectFitFamily = target.Family,
            EffectFitReason = Append(chip.EffectFitReason, true, 1, target.DurationSeconds) + " " + reason,
            Reason = Append(chip.Reason, true, 1, target.DurationSeconds) + " " + reason
        };
    }

    private static int ResolveMaxTotal(BeatMusicCardData data, bool performanceMode, double duration)
    {
        if (!performanceMode)
        {
            return data.SelectedStrength == "Strong" ? 14 : data.SelectedStrength == "Calm" ? 8 : 11;
        }

        var density = data.SelectedStrength == "Strong" ? 6.4 : data.SelectedStrength == "Calm" ? 3.8 : 5.0;
        // Math.Round uses banker's rounding. Example: Strong over 20 s gives 12.8, rounded to 13
        // and clamped to 10; Calm over 5 s gives 1.9, raised to 3, then clamped up to 4. Any
        // strength other than Strong or Calm uses the middle values.
        return Math.Clamp((int)Math.Round(Math.Max(3, duration / 10 * density)), data.SelectedStrength == "Calm" ? 4 : 5, data.SelectedStrength == "Strong" ? 10 : 8);
    }

    private static int ResolveFamilyCap(string family, int maxTotal, bool performanceMode)
    {
        if (!performanceMode)
        {
            // Example: maxTotal 14 gives a cap of 4 for other families; maxTotal 8 gives Max(2, 2)
            // = 2.
            return family is "Flash" or "Glitch" or "Freeze" or "Rhythm" ? 2 : Math.Max(2, maxTotal / 3);
        }

        // Family names here are matched case-sensitively, unlike the count dictionary. Example:
        // DanceStepSpark with maxTotal 10 gets Max(3, 5) = 5.
        return family switch
        {
            "Flash" or "Glitch" => 1,
            "Impact" or "Camera" => 2,
            "Warp" or "Blur" => 1,
            "DanceStepSpark" => Math.Max(3, maxTotal / 2),
            "DanceColorTrailPro" => Math.Max(2, maxTotal / 3),
            "DanceCoreOrbit" or "DanceHipTrail" or "DanceArmSwipe" => Math.Max(3, maxTotal / 3),
            "DanceBodyBounce" => 3,
            _ => 2
        };
    }

    /// <summary>
    /// Returns the minimum gap in seconds between this chip and any accepted chip.
    /// </summary>
    private static double ResolveSpacing(BeatMusicEffectChip chip, bool performanceMode)
    {
        var family = ResolveFamily(chip);
        if (!performanceMode)
        {
            return IsHard(family) ? 0.36 : 0.24;
        }

        return family switch
        {
            "DanceStepSpark" => 0.24,
            "DanceColorTrailPro" => 1.15,
            "DanceHipTrail" or "DanceCoreOrbit" or "DanceArmSwipe" => 0.34,
            "DanceBodyBounce" => 0.42,
            _ => IsHard(family) ? 0.72 : family is "Trail" or "Motion" or "Neon" ? 0.48 : 0.58
        };
    }

    private static int IsPriority(BeatMusicEffectChip chip) =>
        chip.MatchedBeatKind.Contains("Drop", StringComparison.OrdinalIgnoreCase) ||
        chip.MatchedRole.Contains("Drop", StringComparison.OrdinalIgnoreCase) ||
        chip.MatchedRole.Contains("End", StringComparison.OrdinalIgnoreCase)
            ? 1
            : 0;

    /// <summary>
    /// The FullClip marker is read from the reason text, where Cap's appended notes do not remove
    /// it. A duration of 0.10 or less counts as unset and becomes 12 s. User-owned chips get at
    /// least 4.8 s and at most 8 s; e.g. 2.0 becomes 4.8 and 6.0 stays 6.0. Other chips get 4.20.
    /// </summary>
    private static double ResolveColorTrailDurationCap(BeatMusicEffectChip chip)
    {
        if (chip.Reason.Contains("UserDurationMode=FullClip", StringComparison.OrdinalIgnoreCase))
        {
            return Math.Clamp(chip.DurationSeconds <= 0.10 ? 12 : chip.DurationSeconds, 2, 60);
        }

        return BeatMusicUserHeroEffectGuard.IsUserOwned(chip)
            ? Math.Clamp(Math.Max(chip.DurationSeconds, 4.8), 3.0, 8.0)
            : 4.20;
    }

    /// <summary>
    /// DanceBodyBounce is the only Dance family counted as hard.
    /// </summary>
    private static bool IsHard(string family) =>
        family is "Impact" or "Camera" or "Glitch" or "Freeze" or "Rhythm" or "Flash" or "Warp" or "DanceBodyBounce";

    /// <summary>
    /// An explicit EffectFitFamily wins; otherwise the catalog is looked up by name.
    /// </summary>
    private static string ResolveFamily(BeatMusicEffectChip chip)
    {
        if (!string.IsNullOrWhiteSpace(chip.EffectFitFamily))
        {
            return chip.EffectFitFamily;
        }

        return BeatMusicBeatEffectCatalog.Resolve(chip.Name).Family;
    }

    private static string Append(string reason, bool performanceMode, double maxIntensity, double maxDuration)
    {
        var suffix = performanceMode
            ? $" GovernorV2 cap intensity<={maxIntensity:0.00}, duration<={maxDuration:0.00}; no stutter/hostage behavior."
            : $" GovernorV2 cap intensity<={maxIntensity:0.00}, duration<={maxDuration:0.00}.";
        // With an empty reason the suffix is trimmed, so no leading space remains; caps print with
        // two decimals.
        return string.IsNullOrWhiteSpace(reason) ? suffix.Trim() : reason + suffix;
    }
}
