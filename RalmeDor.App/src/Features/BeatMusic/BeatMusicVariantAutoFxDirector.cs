/*
 * Builds the automatic effect list for one beat-music preview variant and writes it back onto the
 * card data. It resolves the variant's strategy, records the selection on the data, and derives
 * beat, drop and high-energy times, falling back to synthetic times when the data has none.
 * Generated effects are passed through the risky-effect policy and tuned per variant. They are
 * then topped up with fallback effects when there are too few or when time windows are empty, and
 * composed by a second director. The result is de-duplicated by rounded time and effect family,
 * capped per variant, stamped with readability bounds, stored on the data, and returned as a plan
 * with a summary and a fallback count.
 */
using Serilog;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using RalmeDor.App.Features.BeatMusic.Brain;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatMusicVariantAutoFxDirector
{
    /// <summary>
    /// Builds a logger on each access, tagged with this class as its source context.
    /// </summary>
    private static ILogger Log => Serilog.Log.ForContext(typeof(BeatMusicVariantAutoFxDirector));

    /// <summary>
    /// Mutates the card data in place: variant, style and strength selections, the created flag,
    /// beat-media matches, effect chips and the handoff summary. It also returns the same chips in
    /// the plan.
    /// </summary>
    public static BeatMusicVariantAutoFxPlan ApplyToPreviewData(BeatMusicCardData data, string variantName, double previewDurationSeconds)
    {
        data.EnsureDefaults();
        var strategy = BeatMusicVariantStrategy.Resolve(variantName);
        data.SelectedVariant = strategy.VariantName;
        data.SelectedStyle = strategy.Recipe;
        data.SelectedStrength = strategy.Strength;
        data.VariantsCreated = true;
        // A preview length of 0.25 s or less is treated as unset and replaced by the data's
        // effective short duration. Either way the result is clamped to 1–60 s, so 0.2 s uses the
        // data value and 90 s becomes 60 s.
        var duration = Math.Clamp(previewDurationSeconds > 0.25 ? previewDurationSeconds : data.EffectiveShortDurationSeconds(), 1, 60);
        var beats = ResolveBeats(data, duration);
        var drops = ResolveDrops(data, duration, beats);
        var highEnergy = ResolveHighEnergy(data, duration, beats);
        // Matches are built only when none exist and at least one beat was resolved, so matches
        // already on the data are kept.
        if ((data.BeatMediaMatches == null || data.BeatMediaMatches.Count == 0) && beats.Count > 0)
        {
            data.BeatMediaMatches = BeatMusicBeatMediaMatcher.BuildMatches(data, duration, beats, drops).ToList();
        }
        var generated = BeatMusicEffectDirector.BuildEffects(data, duration, beats, drops);
        var curated = Curate(data, generated, strategy, duration).ToList();
        // The order matters: both fallback passes add to the curated list in place. The coverage
        // pass sees the minimum-count fallbacks and leaves windows alone that they already fill.
        var fallbacks = AddFallbacksIfNeeded(data, curated, strategy, duration, beats, drops);
        fallbacks += AddCoverageFallbacksIfNeeded(data, curated, strategy, duration, beats, drops);
        curated = BeatVariantDirectorV2.Compose(data, curated, strategy, duration, beats, drops, highEnergy);
        // Drops suppressed chips and chips outside 0 to duration−0.05. Chips whose times round to
        // the same hundredth and resolve to the same effect family collapse to the one with the
        // best fit score, then intensity. For example, two chips of one family at 1.234 s and
        // 1.236 s become one. The per-variant cap is applied in time order before stamping.
        curated = curated
            .Where(x => !x.EffectSuppressed && x.TimeSeconds >= 0 && x.TimeSeconds <= duration - 0.05)
            .GroupBy(x => $"{Math.Round(x.TimeSeconds, 2):0.00}|{BeatMusicBeatEffectCatalog.Resolve(x.Name).Family}")
            .Select(g => g.OrderByDescending(x => x.EffectFitScore).ThenByDescending(x => x.Intensity).First())
            .OrderBy(x => x.TimeSeconds)
            .Take(ResolveMax(strategy.VariantName))
            .Select(x => StampAutoFx(x, strategy, duration))
            .ToList();
        data.EffectChips = curated;
        var summary = BeatVariantDirectorV2.BuildDirectorSummary(strategy.VariantName, curated, fallbacks);
        data.LastPreparedHandoffSummary = $"Beat Preview Deck V2 Director Truth; variant={strategy.VariantName}; {summary}";
        ObvovoLogThrottle.Information(Log, "BEAT_VARIANT_AUTO_FX_READY", "[BEAT_VARIANT_AUTO_FX_READY] Variant={Variant} Strategy={Strategy} Effects={Effects} Fallbacks={Fallbacks} Mix={Mix}", strategy.VariantName, strategy.CreatorLabel, curated.Count, fallbacks, summary);
        return new BeatMusicVariantAutoFxPlan
        {
            VariantName = strategy.VariantName,
            StrategyLabel = strategy.CreatorLabel,
            Summary = summary,
            Effects = curated,
            FallbackCount = fallbacks
        };
    }

    /// <summary>
    /// Lazy iterator; the caller materializes it at once. Each chip's name goes through the
    /// risky-effect replacement, chosen using a move kind derived from its target. A result that
    /// the policy still marks as hidden or risky drops the chip entirely.
    /// </summary>
    private static IEnumerable<BeatMusicEffectChip> Curate(BeatMusicCardData data, IEnumerable<BeatMusicEffectChip> source, BeatMusicVariantStrategy strategy, double duration)
    {
        foreach (var chip in source)
        {
            var risky = BeatMusicEASafeEffectPolicy.ReplaceRiskyPerformanceEffect(chip.Name, ResolveMoveKind(chip), strategy.VariantName);
            if (BeatMusicEASafeEffectPolicy.IsHiddenOrRiskyEffectName(risky))
            {
                continue;
            }
            // The comparison ignores case, so a replacement that differs only in casing keeps the
            // original chip. A real replacement raises the fit and scene-support scores to at
            // least 0.55 and 0.50 and records the old name in both reasons.
            var replaced = string.Equals(risky, chip.Name, StringComparison.OrdinalIgnoreCase)
                ? chip
                : chip with
                {
                    Name = risky,
                    EffectFitScore = Math.Max(chip.EffectFitScore, 0.55),
                    EffectSceneSupportScore = Math.Max(chip.EffectSceneSupportScore, 0.50),
                    EffectFitReason = Append(chip.EffectFitReason, $"Variant AutoFX replaced risky effect {chip.Name}."),
                    Reason = Append(chip.Reason, $"VariantAutoFx replaced risky effect {chip.Name}.")
                };
            yield return TuneForVariant(replaced, strategy, duration);
        }
    }

    /// <summary>
    /// Returns how many chips it added. It does nothing when the list already meets the variant's
    /// minimum: 2 for A, 4 for C, and 3 otherwise.
    /// </summary>
    private static int AddFallbacksIfNeeded(BeatMusicCardData data, List<BeatMusicEffectChip> effects, BeatMusicVariantStrategy strategy, double duration, IReadOnlyList<double> beats, IReadOnlyList<double> drops)
    {
        var min = strategy.VariantName switch
        {
            "Variant A" => 2,
            "Variant B" => 3,
            "Variant C" => 4,
            "Variant D" => 3,
            _ => 3
        };
        if (effects.Count >= min)
        {
            return 0;
        }
        // Drops come before beats, but after de-duplication the list is sorted by time, so the
        // earliest free times are filled first. Times within 0.20 s of the start or 0.12 s of the
        // end are excluded.
        var candidateTimes = drops.Concat(beats).Where(x => x > 0.20 && x < duration - 0.12).Distinct().OrderBy(x => x).ToList();
        if (candidateTimes.Count == 0)
        {
            // With no usable beats or drops, three times at 24%, 52% and 78% of the preview are
            // tried. This can still leave fewer chips than the minimum.
            candidateTimes = new List<double> { duration * 0.24, duration * 0.52, duration * 0.78 };
        }
        int added = 0;
        foreach (var time in candidateTimes)
        {
            if (effects.Count >= min)
            {
                break;
            }
            // A time within 0.30 s of any chip, including fallbacks just added, is skipped. For
            // Variant C with one chip at 3.0 s and candidates 0.5, 0.7 and 1.2 s, it adds 0.5 s,
            // skips 0.7 s, then adds 1.2 s and stops at 3 chips.
            if (effects.Any(x => Math.Abs(x.TimeSeconds - time) < 0.30))
            {
                continue;
            }
            effects.Add(BuildFallback(strategy, time, effects.Count, data));
            added++;
        }
        return added;
    }

    /// <summary>
    /// Splits the preview into equal windows and adds one fallback to each window that has no chip.
    /// It is skipped for previews under 4.5 s or when the list is already at the variant cap.
    /// </summary>
    private static int AddCoverageFallbacksIfNeeded(
        BeatMusicCardData data,
        List<BeatMusicEffectChip> effects,
        BeatMusicVariantStrategy strategy,
        double duration,
        IReadOnlyList<double> beats,
        IReadOnlyList<double> drops)
    {
        var max = ResolveMax(strategy.VariantName);
        if (duration < 4.5 || effects.Count >= max)
        {
            return 0;
        }

        // Window count is duration/2.8 rounded and clamped to 3–5. For example, 10 s gives
        // round(3.57) = 4 windows of 2.5 s, and 20 s gives round(7.14), clamped to 5.
        var windows = Math.Clamp((int)Math.Round(duration / 2.8d), 3, 5);
        var added = 0;
        for (var index = 0; index < windows && effects.Count < max; index++)
        {
            var start = duration * index / windows;
            var end = duration * (index + 1) / windows;
            // A window counts as covered only when a chip lies at least 0.10 s inside both of its
            // edges.
            var hasLookCoverage = effects.Any(x => x.TimeSeconds >= start + 0.10 && x.TimeSeconds <= end - 0.10);
            if (hasLookCoverage)
            {
                continue;
            }

            var center = (start + end) * 0.5;
            // Picks the drop or beat nearest the window centre that lies at least 0.18 s inside
            // the edges. If there is none, it uses the centre itself.
            var candidate = drops
                .Concat(beats)
                .Where(x => x >= start + 0.18 && x <= end - 0.18)
                .OrderBy(x => Math.Abs(x - center))
                .DefaultIfEmpty(center)
                .First();
            // If that time is within 0.42 s of an existing chip, the window centre is used
            // instead, clamped to 0.22 s to duration−0.22 s. This substituted time is not checked
            // again for nearby chips.
            if (effects.Any(x => Math.Abs(x.TimeSeconds - candidate) < 0.42))
            {
                candidate = Math.Clamp(center, 0.22, Math.Max(0.24, duration - 0.22));
            }

            // The current list length is passed as the fallback index, so name alternation
            // continues from however many chips exist. The window index is recorded separately in
            // the reason.
            effects.Add(BuildFallback(strategy, Math.Round(candidate, 3), effects.Count, data) with
            {
                MatchedBeatKind = "Variant AutoFX coverage fallback",
                EffectFitReason = "Variant AutoFX coverage: prevents long silent sections without forcing beat-spam.",
                Reason = $"Origin=VariantAutoFx; coverageFallback={index}; variant={strategy.VariantName}; target=SemanticCoverage;"
            });
            added++;
        }

        return added;
    }

    /// <summary>
    /// Picks a name by variant and index parity. In Variant A only index 0 gets Clean Pose Glow,
    /// and every later index gets Impact Flash. Intensity starts at 72% of the strategy impact, and
    /// the match, fit and scene scores are fixed mid-range values.
    /// </summary>
    private static BeatMusicEffectChip BuildFallback(BeatMusicVariantStrategy strategy, double time, int index, BeatMusicCardData data)
    {
        var name = strategy.VariantName switch
        {
            "Variant A" => index == 0 ? "Clean Pose Glow" : "Impact Flash",
            "Variant B" => index % 2 == 0 ? "Core Orbit Glow" : "Arm Swipe Trail",
            "Variant C" => index % 2 == 0 ? "Body Bounce Slam" : "Core Orbit Glow",
            "Variant D" => index % 2 == 0 ? "Shadow Pop" : "Impact Flash",
            _ => "Impact Flash"
        };
        // The body region follows from the name: Arm Swipe Trail maps to Hands, Body Bounce Slam
        // and Core Orbit Glow map to Core, and anything else maps to Smart.
        var target = name.Contains("Arm", StringComparison.OrdinalIgnoreCase) ? "Hands"
            : name.Contains("Slam", StringComparison.OrdinalIgnoreCase) || name.Contains("Core", StringComparison.OrdinalIgnoreCase) ? "Core"
            : "Smart";
        return BeatMusicEffectDirector.MakeEffect(name, Math.Round(time, 3), strategy.Impact * 0.72, data.HoldBoost) with
        {
            MatchedBeatKind = "Variant AutoFX fallback beat",
            MatchedRole = target,
            MatchConfidence = 0.54,
            Reason = $"Origin=VariantAutoFx; fallback={index}; variant={strategy.VariantName}; target={target};",
            EffectFitScore = 0.58,
            EffectSceneSupportScore = 0.54,
            EffectFitFamily = BeatMusicBeatEffectCatalog.Resolve(name).Family,
            EffectFitReason = "Variant AutoFX fallback: EA-safe visible accent when analysis returned too few usable moments.",
            DanceTargetRegion = target,
            BeatLabAnchorTarget = target,
            BeatLabRenderScope = "Smart",
            BeatLabTriggerMode = name.Contains("Slam", StringComparison.OrdinalIgnoreCase) ? "MotionEndPunch" : "PeakOnly",
            BeatLabMotionRequired = false,
            BeatLabCooldownSeconds = 0.28
        };
    }

    /// <summary>
    /// The chip is first passed through the policy clamp. Time, intensity and duration are then
    /// taken from the chip passed in and clamped again. Time stays 0.12 s inside both ends, and
    /// intensity runs from 0.24 up to a per-variant ceiling (0.82 for A, 1.24 for C). Duration runs
    /// from 0.16 s to 0.52 s for A, or 0.68 s for other variants.
    /// </summary>
    private static BeatMusicEffectChip TuneForVariant(BeatMusicEffectChip chip, BeatMusicVariantStrategy strategy, double duration)
    {
        var clean = BeatMusicEASafeEffectPolicy.ClampPerformanceChip(chip);
        var maxIntensity = strategy.VariantName switch
        {
            "Variant A" => 0.82,
            "Variant B" => 0.96,
            "Variant C" => 1.24,
            "Variant D" => 1.12,
            _ => 1.0
        };
        // Resolved from the incoming chip, so an existing anchor target, dance region or matched
        // role is kept as the region.
        var target = ResolveTarget(chip);
        return clean with
        {
            TimeSeconds = Math.Round(Math.Clamp(chip.TimeSeconds, 0.12, duration - 0.12), 3),
            Intensity = Math.Round(Math.Clamp(chip.Intensity, 0.24, maxIntensity), 3),
            DurationSeconds = Math.Round(Math.Clamp(chip.DurationSeconds, 0.16, strategy.VariantName == "Variant A" ? 0.52 : 0.68), 3),
            MatchedBeatKind = Append(chip.MatchedBeatKind, "VariantAutoFx"),
            Reason = Append(chip.Reason, $"Origin=VariantAutoFx; Variant={strategy.VariantName}; RemovableInWave2=true;"),
            EffectFitReason = Append(chip.EffectFitReason, "Variant AutoFX curated by existing beat/motion/effect-fit systems."),
            DanceTargetRegion = target,
            BeatLabAnchorTarget = string.IsNullOrWhiteSpace(chip.BeatLabAnchorTarget) ? target : chip.BeatLabAnchorTarget,
            BeatLabRenderScope = string.IsNullOrWhiteSpace(chip.BeatLabRenderScope) ? "Smart" : chip.BeatLabRenderScope,
            BeatLabTriggerMode = string.IsNullOrWhiteSpace(chip.BeatLabTriggerMode) ? "PeakOnly" : chip.BeatLabTriggerMode,
            BeatLabCooldownSeconds = chip.BeatLabCooldownSeconds <= 0 ? 0.30 : chip.BeatLabCooldownSeconds,
            UserSourceVariant = strategy.VariantName
        };
    }

    /// <summary>
    /// Applies the final readable bounds after composition and capping. Previews of 9 s or longer
    /// use per-variant ranges; shorter ones share fixed ranges of 0.22–0.88 s and 0.30–1.40
    /// intensity.
    /// </summary>
    private static BeatMusicEffectChip StampAutoFx(BeatMusicEffectChip chip, BeatMusicVariantStrategy strategy, double duration)
    {
        var target = ResolveTarget(chip);
        var shortSafe = duration >= 9;
        // Keeps the start at least 0.18 s in and 0.28 s before the end. For a 5 s preview that
        // range is 0.18–4.72 s, and the 0.22 floor on the upper bound matters only for previews
        // just over 0.4 s.
        var safeTime = Math.Round(Math.Clamp(chip.TimeSeconds, 0.18, Math.Max(0.22, duration - 0.28)), 3);
        var minDuration = shortSafe ? strategy.VariantName switch
        {
            "Variant A" => 0.34,
            "Variant B" => 0.62,
            "Variant C" => 0.50,
            "Variant D" => 0.46,
            _ => 0.92
        } : 0.22;
        var maxDuration = shortSafe ? strategy.VariantName switch
        {
            "Variant A" => 0.76,
            "Variant B" => 1.08,
            "Variant C" => 0.92,
            "Variant D" => 0.86,
            _ => 1.35
        } : 0.88;
        var minIntensity = shortSafe ? strategy.VariantName switch
        {
            "Variant A" => 1.08,
            "Variant B" => 0.72,
            "Variant C" => 0.92,
            "Variant D" => 0.92,
            _ => 0.96
        } : 0.30;
        var maxIntensity = shortSafe ? strategy.VariantName switch
        {
            "Variant A" => 1.82,
            "Variant B" => 1.22,
            "Variant C" => 1.52,
            "Variant D" => 1.62,
            _ => 1.55
        } : 1.40;
        // A non-positive duration becomes the minimum; otherwise the duration is raised to the
        // minimum and capped at the maximum. In Variant B on a 12 s preview, 0.40 s becomes 0.62 s
        // and 1.50 s becomes 1.08 s.
        var duration2 = Math.Round(Math.Clamp(chip.DurationSeconds <= 0 ? minDuration : Math.Max(chip.DurationSeconds, minDuration), minDuration, maxDuration), 3);
        // A non-positive intensity starts from the strategy impact before clamping. In Variant A
        // on a long preview, 0.90 is lifted to 1.08.
        var intensity = Math.Round(Math.Clamp(chip.Intensity <= 0 ? strategy.Impact : Math.Max(chip.Intensity, minIntensity), minIntensity, maxIntensity), 3);
        // Glow chips get a lower intensity cap (0.98 in B, 1.02 in A, 1.12 elsewhere). Their
        // duration is kept between 0.44 s and 0.70 s, or up to 0.94 s in B, after the general
        // bounds.
        if (chip.Name.Contains("Clean Pose Glow", StringComparison.OrdinalIgnoreCase))
        {
            var cap = strategy.VariantName == "Variant A" ? 1.02 : strategy.VariantName == "Variant B" ? 0.98 : 1.12;
            intensity = Math.Round(Math.Min(intensity, cap), 3);
            duration2 = Math.Round(Math.Clamp(duration2, 0.44, strategy.VariantName == "Variant B" ? 0.94 : 0.70), 3);
        }
        // This trigger mode is only a default; a chip that already has a trigger mode keeps it.
        var triggerMode = strategy.VariantName == "Variant C" || strategy.VariantName == "Variant D" ? "MotionEndPunch" : "PeakOnly";
        return chip with
        {
            TimeSeconds = safeTime,
            DurationSeconds = duration2,
            Intensity = intensity,
            MatchedBeatKind = Append(chip.MatchedBeatKind, "VariantAutoFx LookDeckReadableFx"),
            MatchedRole = string.IsNullOrWhiteSpace(chip.MatchedRole) ? target : chip.MatchedRole,
            MatchConfidence = Math.Max(chip.MatchConfidence, 0.62),
            Reason = Append(chip.Reason, $"Origin=VariantAutoFx; Variant={strategy.VariantName}; Strategy={strategy.CreatorLabel}; RemovableInBeatLab=true; LookDeckReadablePreview=true;"),
            EffectFitReason = Append(chip.EffectFitReason, "Origin=VariantAutoFx; Variant=" + strategy.VariantName + "; AutoFxManifest=true; LookDeckReadablePreview=true;"),
            DanceTargetRegion = target,
            BeatLabAnchorTarget = string.IsNullOrWhiteSpace(chip.BeatLabAnchorTarget) ? target : chip.BeatLabAnchorTarget,
            BeatLabRenderScope = string.IsNullOrWhiteSpace(chip.BeatLabRenderScope) ? "Smart" : chip.BeatLabRenderScope,
            BeatLabTriggerMode = string.IsNullOrWhiteSpace(chip.BeatLabTriggerMode) ? triggerMode : chip.BeatLabTriggerMode,
            BeatLabMotionRequired = false,
            BeatLabCooldownSeconds = chip.BeatLabCooldownSeconds <= 0 ? 0.24 : Math.Min(chip.BeatLabCooldownSeconds, 0.34),
            UserSourceVariant = strategy.VariantName
        };
    }
    /// <summary>
    /// Uses three sources in priority order. Beat marker times are used as they are. Second-based
    /// markers are shifted by the music segment start. If neither yields a time within the preview,
    /// an even grid is built from the BPM.
    /// </summary>
    private static IReadOnlyList<double> ResolveBeats(BeatMusicCardData data, double duration)
    {
        var beats = (data.BeatMarkers ?? new List<BeatMusicBeatMarker>())
            .Select(x => x.TimeSeconds)
            .Where(x => x >= 0 && x <= duration)
            .OrderBy(x => x)
            .ToList();
        if (beats.Count > 0)
        {
            return beats;
        }
        beats = (data.BeatMarkersSeconds ?? new List<double>())
            .Select(x => x - data.MusicSegmentStartSeconds)
            .Where(x => x >= 0 && x <= duration)
            .OrderBy(x => x)
            .ToList();
        if (beats.Count > 0)
        {
            return beats;
        }
        // The BPM defaults to 128 and is clamped to 70–190. For 10 s at 128 BPM, the step is
        // 0.46875 s, ceil(21.33) gives 22 candidates, and the 22nd (10.3125 s) is dropped, leaving
        // 21 beats from 0.469 s. At least two candidates are always generated before the end
        // filter.
        var step = 60.0 / Math.Clamp(data.DetectedBpm <= 0 ? 128 : data.DetectedBpm, 70, 190);
        return Enumerable.Range(1, Math.Max(2, (int)Math.Ceiling(duration / step)))
            .Select(i => Math.Round(i * step, 3))
            .Where(x => x < duration)
            .ToList();
    }

    /// <summary>
    /// Takes flagged drop markers first, then shifted drop seconds. Failing both, it uses up to two
    /// beats past 28% of the preview, or a single time at 52% of the preview, and never earlier
    /// than 0.45 s.
    /// </summary>
    private static IReadOnlyList<double> ResolveDrops(BeatMusicCardData data, double duration, IReadOnlyList<double> beats)
    {
        var drops = (data.BeatMarkers ?? new List<BeatMusicBeatMarker>())
            .Where(x => x.IsDrop)
            .Select(x => x.TimeSeconds)
            .Where(x => x >= 0 && x <= duration)
            .OrderBy(x => x)
            .ToList();
        if (drops.Count > 0)
        {
            return drops;
        }
        drops = (data.DropMarkersSeconds ?? new List<double>())
            .Select(x => x - data.MusicSegmentStartSeconds)
            .Where(x => x >= 0 && x <= duration)
            .OrderBy(x => x)
            .ToList();
        if (drops.Count > 0)
        {
            return drops;
        }
        return beats.Where(x => x > duration * 0.28).Take(2).DefaultIfEmpty(Math.Max(0.45, duration * 0.52)).ToList();
    }

    /// <summary>
    /// Shifted high-energy markers are returned even when empty if the preview is under 8 s. Longer
    /// previews without markers use the beats nearest 33%, 58% and 80%. For 10 s those anchors are
    /// 3.3, 5.8 and 8.0 s, and duplicates collapse when two anchors share a nearest beat.
    /// </summary>
    private static IReadOnlyList<double> ResolveHighEnergy(BeatMusicCardData data, double duration, IReadOnlyList<double> beats)
    {
        var high = (data.HighEnergyMarkersSeconds ?? new List<double>())
            .Select(x => x - data.MusicSegmentStartSeconds)
            .Where(x => x >= 0 && x <= duration)
            .OrderBy(x => x)
            .ToList();
        if (high.Count > 0 || duration < 8)
        {
            return high;
        }
        return new[] { duration * 0.33, duration * 0.58, duration * 0.80 }
            .Select(anchor => beats.OrderBy(x => Math.Abs(x - anchor)).DefaultIfEmpty(anchor).First())
            .Distinct()
            .OrderBy(x => x)
            .ToList();
    }

    /// <summary>
    /// Upper bound on the final chip count per variant; it also stops the coverage pass once
    /// reached.
    /// </summary>
    private static int ResolveMax(string variant) => variant switch
    {
        "Variant A" => 220,
        "Variant B" => 80,
        "Variant C" => 110,
        "Variant D" => 95,
        _ => 90
    };
    /// <summary>
    /// The region is the first non-blank of anchor target, dance target region and matched role,
    /// and defaults to Smart.
    /// </summary>
    private static string ResolveTarget(BeatMusicEffectChip chip) => string.IsNullOrWhiteSpace(chip.BeatLabAnchorTarget) ? (string.IsNullOrWhiteSpace(chip.DanceTargetRegion) ? (string.IsNullOrWhiteSpace(chip.MatchedRole) ? "Smart" : chip.MatchedRole) : chip.DanceTargetRegion) : chip.BeatLabAnchorTarget;
    /// <summary>
    /// A target containing Foot maps to a step hit and one containing Core maps to a core wave; any
    /// other target is treated as a pose pulse.
    /// </summary>
    private static BeatMusicDanceMoveKind ResolveMoveKind(BeatMusicEffectChip chip) => ResolveTarget(chip).Contains("Foot", StringComparison.OrdinalIgnoreCase) ? BeatMusicDanceMoveKind.StepHit : ResolveTarget(chip).Contains("Core", StringComparison.OrdinalIgnoreCase) ? BeatMusicDanceMoveKind.CoreWave : BeatMusicDanceMoveKind.PosePulse;
    /// <summary>
    /// Joins with a single space; a blank source yields only the suffix, so reasons never start
    /// with a space.
    /// </summary>
    private static string Append(string source, string suffix) => string.IsNullOrWhiteSpace(source) ? suffix : source + " " + suffix;
    private static string BuildSummary(IReadOnlyList<BeatMusicEffectChip> effects, int fallbackCount) => effects.Count == 0 ? "No AutoFX" : string.Join(", ", effects.GroupBy(x => x.Name).OrderByDescending(g => g.Count()).Select(g => $"{g.Key}×{g.Count()}")) + (fallbackCount > 0 ? $" · fallback {fallbackCount}" : string.Empty);
}
