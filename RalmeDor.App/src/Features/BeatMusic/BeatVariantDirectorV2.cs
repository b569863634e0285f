/*
 * Builds a time-ordered list of beat-synced effect chips for one music variant from detected
 * beats, drops and high-energy markers. Compose first normalizes beat times, inferring a tempo
 * grid when detected beats are sparse. It then snaps drop and high-energy points to beats as
 * anchors and derives a per-variant event budget. It fills the plan in priority order: kept prior
 * chips, stride-selected beat hits, anchor combos, gap coverage, a thinning cap and a minimum
 * fill. Every insertion goes through AddIfRoom, which enforces the budget and name/time spacing.
 * The plan is then trimmed to the playable range, normalized, re-capped and logged;
 * BuildDirectorSummary separately turns an effect list into UI text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.App.Features.BeatMusic.Brain;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using Serilog;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatVariantDirectorV2
{
    /// <summary>
    /// A new contextual logger is created on each access of this property.
    /// </summary>
    private static ILogger Log => Serilog.Log.ForContext(typeof(BeatVariantDirectorV2));

    /// <summary>
    /// Names counted as verified by the Variant A gate log; membership ignores case, and the set is
    /// read only by LogHypeVerifiedFxGate.
    /// </summary>
    private static readonly HashSet<string> VerifiedHypeFirstClassFx = new(StringComparer.OrdinalIgnoreCase)
    {
        "Beat Zoom", "Lens Push", "Bass Warp", "Vignette Slam", "Chromatic Split",
        "Directional Smear", "Drop Slam"
    };

    /// <summary>
    /// Passes null for high-energy times, so BuildHighEnergyTimes falls back to the markers stored
    /// on the card data.
    /// </summary>
    public static List<BeatMusicEffectChip> Compose(
        BeatMusicCardData data,
        IEnumerable<BeatMusicEffectChip> existing,
        BeatMusicVariantStrategy strategy,
        double duration,
        IReadOnlyList<double> beats,
        IReadOnlyList<double> drops)
    {
        return Compose(data, existing, strategy, duration, beats, drops, null);
    }

    public static List<BeatMusicEffectChip> Compose(
        BeatMusicCardData data,
        IEnumerable<BeatMusicEffectChip> existing,
        BeatMusicVariantStrategy strategy,
        double duration,
        IReadOnlyList<double> beats,
        IReadOnlyList<double> drops,
        IReadOnlyList<double>? highEnergy)
    {
        var profile = BeatVariantDirectorStyleProfile.Resolve(strategy.VariantName);
        var result = new List<BeatMusicEffectChip>();
        // Beat times are built first because the tempo context, drops, anchors and budget are all
        // derived from them.
        var beatTimes = BuildBeatTimes(duration, beats, data.DetectedBpm);
        var tempo = BeatVariantTempoContext.Resolve(data, duration, beatTimes);
        // The style profile is tuned with the tempo context, so every later read of profile fields
        // sees the tuned values.
        profile = BeatVariantDirectorStyleTuner.Tune(profile, tempo, data);

        var rerollSalt = BeatVariantRerollFreshness.BuildSalt(data, strategy.VariantName);

        var dropTimes = BuildDropTimes(duration, drops, beatTimes);
        var highEnergyTimes = BuildHighEnergyTimes(data, duration, highEnergy, beatTimes);
        var anchors = MergeAnchors(duration, beatTimes, dropTimes, highEnergyTimes);
        // The budget is fixed before any chip is added; every AddIfRoom call below uses it as the
        // hard ceiling on result size.
        var budget = ResolveDynamicBudget(profile, duration, beatTimes.Count, anchors.Count);

        var beatActionCount = 0;
        var hypeActionCount = 0;
        var coverageCount = 0;
        var newEffectsOnly = BeatVariantRerollFreshness.IsNewEffectsOnly(data);
        // Prior chips are kept only outside new-effects-only mode and outside Variant A, up to a
        // tenth of the budget with a floor of one; a budget of 28 keeps at most 2.
        var keepBudget = newEffectsOnly
            ? 0
            : profile.VariantName == "Variant A" ? 0 : Math.Max(1, budget / 10);

        // Kept chips are inserted before any directed chip, so they claim slots and spacing first.
        foreach (var chip in KeepUsefulExisting(existing, duration, keepBudget))
        {
            AddIfRoom(result,
                chip with
                {
                    Reason = Append(chip.Reason, "DirectorV2 kept useful prior FX as low-priority support.")
                },
                budget,
                0.10,
                allowCluster: false);
        }

        var beatIndex = 0;
        foreach (var beatTime in SelectBeatActions(beatTimes, profile, duration))
        {
            // The rotation is indexed before beatIndex is read for energy, so energy uses the
            // post-increment value: 1 gives 0.915, 2 gives 0.97, 3 gives 1.025, 4 gives 0.86.
            // Beats within 0.18 s of an anchor use 1.08 instead.
            var name = profile.BeatRotation[beatIndex++ % profile.BeatRotation.Count];
            var isAnchor = IsNearAny(beatTime, anchors, 0.18);
            var energy = isAnchor ? 1.08 : 0.86 + (beatIndex % 4) * 0.055;
            if (AddIfRoom(result,
                    Make(data, profile, strategy, name, beatTime, duration, energy, isAnchor ? "StrongBeat" : "Beat", combo: false),
                    budget,
                    ResolveBeatSpacing(profile),
                    allowCluster: false))
                beatActionCount++;

            // In Variant A every fourth selected beat gets a second layered chip 32 ms later,
            // alternating Lens Push and, on every eighth beat, Vignette Slam; clustering is
            // allowed so ordinary spacing does not block it.
            if (profile.VariantName == "Variant A" && beatIndex % 4 == 0)
            {
                var second = beatIndex % 8 == 0 ? "Vignette Slam" : "Lens Push";
                if (AddIfRoom(result,
                        Make(data, profile, strategy, second, beatTime + 0.032, duration, tempo.IsSlow ? 1.12 : 0.98, "HypeBeatLayer", combo: true),
                        budget,
                        0.012,
                        allowCluster: true))
                    hypeActionCount++;
            }
        }

        // Each anchor gets a staggered combo from the profile's drop list: 4 chips in Variant A, 3
        // in Variant D, 2 otherwise. With four chips the offsets are -0.045, -0.005, 0.035 and
        // 0.075 s.
        foreach (var anchor in anchors)
        {
            var offset = -0.045;
            var comboSize = profile.VariantName == "Variant A" ? 4 : profile.VariantName == "Variant D" ? 3 : 2;
            foreach (var comboName in profile.DropCombo.Take(comboSize))
            {
                if (AddIfRoom(result,
                        Make(data, profile, strategy, comboName, anchor + offset, duration,
                            tempo.IsSlow && profile.VariantName == "Variant A" ? 1.34 : 1.18,
                            "DropHighEnergyCombo",
                            combo: true),
                    budget,
                    0.012,
                    allowCluster: true))
                {
                    // A combo chip counts both as a hype action and as a directed beat action.
                    hypeActionCount++;
                    beatActionCount++;
                }
                // The offset advances even when a chip is rejected, so later combo chips keep
                // their slot in the stagger.
                offset += 0.04;
            }
        }

        // Coverage fills gaps before the cap thins the plan, and the minimum fill runs after the
        // cap because thinning can drop the count below the profile minimum.
        coverageCount += FillCoverage(data, result, profile, strategy, duration, beatTimes, budget);
        result = ApplyDynamicCap(result, profile, budget, duration, anchors);
        coverageCount += FillHardMinIfNeeded(data, result, profile, strategy, duration, beatTimes, budget);

        // Chips past 50 ms before the end are discarded and the rest sorted by time.
        result = result
            .Where(x => x.TimeSeconds >= 0 && x.TimeSeconds <= duration - 0.05)
            .OrderBy(x => x.TimeSeconds)
            .ToList();
        // The budget is re-applied to whatever the normalization returns, keeping the earliest
        // chips.
        result = BeatVariantStepSparkSafety.NormalizeDirectorPlan(data, strategy, duration, result)
            .OrderBy(x => x.TimeSeconds)
            .Take(budget)
            .ToList();

        // These diagnostics cover only the final plan; Last is 0 when the plan is empty.
        var maxGap = MeasureMaxGap(result, duration);
        var after9 = result.Count(x => x.TimeSeconds >= 9.0);
        var last = result.Count == 0 ? 0 : result.Max(x => x.TimeSeconds);

        ObvovoLogThrottle.Information(
            Log,
            "BEAT_VARIANT_DIRECTOR_V2_BEAT_CONTRACT",
            "[BEAT_VARIANT_DIRECTOR_V2_BEAT_CONTRACT] Variant={Variant} Style={Style} Beats={Beats} Drops={Drops} HighEnergy={HighEnergy} Anchors={Anchors} Budget={Budget} Out={Output} Directed={Directed} Combos={Combos} Coverage={Coverage} Last={Last:0.000}s After9={After9} MaxGap={MaxGap:0.000}s Rule={Rule}",
            profile.VariantName,
            profile.PublicName,
            beatTimes.Count,
            dropTimes.Count,
            highEnergyTimes.Count,
            anchors.Count,
            budget,
            result.Count,
            beatActionCount,
            hypeActionCount,
            coverageCount,
            last,
            after9,
            maxGap,
            profile.RhythmRule);

        ObvovoLogThrottle.Information(
            Log,
            "BEAT_VARIANT_MODE_CONTRACT",
            "[BEAT_VARIANT_MODE_CONTRACT] Variant={Variant} PublicName={PublicName} Tempo={Tempo} Bpm={Bpm:0.00} MedianGap={MedianGap:0.000}s BeatStride={BeatStride} BaseIntensity={BaseIntensity:0.000} Coverage={CoverageSeconds:0.000}s Families={Families} DropCombo={DropCombo} RerollSalt={RerollSalt}",
            profile.VariantName,
            profile.PublicName,
            tempo.Label,
            tempo.EffectiveBpm,
            tempo.MedianBeatGapSeconds,
            profile.BeatStride,
            profile.BaseIntensity,
            profile.CoverageSeconds,
            string.Join(",", profile.BeatRotation.Distinct(StringComparer.OrdinalIgnoreCase)),
            string.Join(",", profile.DropCombo),
            rerollSalt);

        LogVariantStyleDelta(profile, tempo, result);
        LogHypeVerifiedFxGate(profile, result);

        return result;
    }

    /// <summary>
    /// Logs how many distinct non-blank catalog families the final plan uses, plus the six most
    /// frequent names with their counts; ties are broken alphabetically.
    /// </summary>
    private static void LogVariantStyleDelta(
        BeatVariantDirectorStyleProfile profile,
        BeatVariantTempoContext tempo,
        IReadOnlyList<BeatMusicEffectChip> finalPlan)
    {
        var families = finalPlan
            .Select(x => BeatMusicBeatEffectCatalog.Resolve(x.Name).Family)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var top = finalPlan
            .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Take(6)
            .Select(g => $"{g.Key}x{g.Count()}")
            .ToArray();

        ObvovoLogThrottle.Information(
            Log,
            "BEAT_VARIANT_STYLE_DELTA",
            "[BEAT_VARIANT_STYLE_DELTA] Variant={Variant} PublicName={PublicName} Tempo={Tempo} Effects={Effects} UniqueFamilies={UniqueFamilies} Top={Top} Promise={Promise}",
            profile.VariantName,
            profile.PublicName,
            tempo.Label,
            finalPlan.Count,
            families.Length,
            top.Length == 0 ? "none" : string.Join(",", top),
            profile.UiPromise);
    }

    /// <summary>
    /// Only Variant A is checked. Pass requires a non-empty plan whose every chip name is in the
    /// verified set. The Core field is a fixed text string.
    /// </summary>
    private static void LogHypeVerifiedFxGate(
        BeatVariantDirectorStyleProfile profile,
        IReadOnlyList<BeatMusicEffectChip> finalPlan)
    {
        if (!string.Equals(profile.VariantName, "Variant A", StringComparison.OrdinalIgnoreCase))
            return;

        // Unverified chips are grouped by exact name, most frequent first, as Name x Count
        // strings.
        var nonVerifiedNames = finalPlan
            .Where(x => !VerifiedHypeFirstClassFx.Contains(x.Name))
            .GroupBy(x => x.Name)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => $"{g.Key}x{g.Count()}")
            .ToArray();

        var verifiedCount = finalPlan.Count(x => VerifiedHypeFirstClassFx.Contains(x.Name));
        var pass = finalPlan.Count > 0 && nonVerifiedNames.Length == 0 && verifiedCount == finalPlan.Count;

        ObvovoLogThrottle.Information(
            Log,
            "BEAT_VARIANT_HYPE_VERIFIED_FX_GATE",
            "[BEAT_VARIANT_HYPE_VERIFIED_FX_GATE] Variant={Variant} Events={Events} VerifiedEvents={VerifiedEvents} NonVerified={NonVerified} NonVerifiedNames={NonVerifiedNames} Core={Core} Pass={Pass}",
            profile.VariantName,
            finalPlan.Count,
            verifiedCount,
            nonVerifiedNames.Length,
            nonVerifiedNames.Length == 0 ? "none" : string.Join(",", nonVerifiedNames),
            "BeatZoom/LensPush,BassWarp,VignetteSlam,ChromaticSplit,DirectionalSmear",
            pass);
    }

    /// <summary>
    /// Produces the top ten effect names by count (first-seen order on ties), or "No director FX."
    /// when the list is empty. A positive fallback count is appended before the profile formats the
    /// final summary.
    /// </summary>
    public static string BuildDirectorSummary(
        string variantName,
        IReadOnlyList<BeatMusicEffectChip> effects,
        int fallbackCount)
    {
        var profile = BeatVariantDirectorStyleProfile.Resolve(variantName);

        var uiTop = effects.Count == 0
            ? "No director FX."
            : string.Join(", ",
                effects.GroupBy(x => x.Name)
                    .OrderByDescending(g => g.Count())
                    .Take(10)
                    .Select(g => $"{g.Key}×{g.Count()}"));

        if (fallbackCount > 0)
            uiTop += $" · fallback {fallbackCount}";

        return profile.BuildUiSummary(effects.Count, uiTop);
    }

    /// <summary>
    /// A null source is treated as empty, and max of zero or less yields nothing. Suppressed chips
    /// and chips in the first 0.28 s or last 0.22 s are skipped. The rest are ranked by the higher
    /// of fit score and match confidence.
    /// </summary>
    private static IEnumerable<BeatMusicEffectChip> KeepUsefulExisting(
        IEnumerable<BeatMusicEffectChip>? source,
        double duration,
        int max)
    {
        return (source ?? Array.Empty<BeatMusicEffectChip>())
            .Where(x => max > 0
                && !x.EffectSuppressed
                && x.TimeSeconds > 0.28
                && x.TimeSeconds < duration - 0.22)
            .OrderByDescending(x => Math.Max(x.EffectFitScore, x.MatchConfidence))
            .Take(Math.Max(0, max));
    }

    /// <summary>
    /// Resolves the catalog spec, then clamps time into [0.16, max(0.2, duration - 0.2)] rounded to
    /// milliseconds. Intensity is base intensity times energy, clamped between 0.48 and the variant
    /// maximum; for example 1.2 × 1.08 gives 1.296. Combo chips get higher confidence, fit scores,
    /// a shorter cooldown and the combo trigger mode.
    /// </summary>
    private static BeatMusicEffectChip Make(
        BeatMusicCardData data,
        BeatVariantDirectorStyleProfile profile,
        BeatMusicVariantStrategy strategy,
        string name,
        double time,
        double duration,
        double energy,
        string role,
        bool combo)
    {
        var spec = BeatMusicBeatEffectCatalog.Resolve(name);
        var safeTime = Math.Round(Math.Clamp(time, 0.16, Math.Max(0.2, duration - 0.2)), 3);
        var family = spec.Family;
        var target = ResolveTarget(spec.Name, family);
        var chipDuration = ResolveDuration(spec, profile, combo, role);
        var intensity = Math.Round(Math.Clamp(
            profile.BaseIntensity * energy,
            0.48,
            ResolveMaxIntensity(profile, family, combo, spec.Name)), 3);

        var chip = new BeatMusicEffectChip(
            spec.Name,
            spec.EffectId,
            safeTime,
            chipDuration,
            intensity,
            spec.AccentHex)
        {
            MatchedBeatKind = "DirectorV2 " + role,
            MatchedRole = role,
            MatchConfidence = combo ? 0.82 : 0.72,
            Reason =
                $"Origin=BeatVariantDirectorV2; BeatContract=true; Variant={profile.VariantName}; Style={profile.PublicName}; Rule={profile.RhythmRule}; Role={role}; RemovableInBeatLab=true;",
            EffectFitScore = combo ? 0.90 : 0.78,
            EffectSceneSupportScore = combo ? 0.84 : 0.74,
            EffectFitFamily = family,
            EffectFitReason = "Beat-contract director FX: " + profile.UiPromise,
            DanceTargetRegion = target,
            BeatLabAnchorTarget = target,
            BeatLabRenderScope = IsWholeFrame(family) ? "FullScene" : "Smart",
            BeatLabTriggerMode = combo || IsHard(family) ? "BeatComboHit" : "BeatPulse",
            BeatLabMotionRequired = false,
            BeatLabCooldownSeconds = combo ? 0.06 : profile.VariantName == "Variant A" ? 0.10 : 0.20,
            UserSourceVariant = strategy.VariantName
        };

        // The chip is stamped with the same reroll salt Compose builds from the card data and
        // variant name.
        return BeatVariantVisualContract.StampChipStyle(
            chip,
            profile.VariantName,
            family,
            role,
            combo,
            duration,
            BeatVariantRerollFreshness.BuildSalt(data, strategy.VariantName));
    }

    /// <summary>
    /// Does nothing under 2 s. Otherwise a cursor walks from 0.35 s in steps of max(0.35, 0.55 ×
    /// CoverageSeconds). Wherever the next chip at or after the cursor, or the clip end, lies more
    /// than CoverageSeconds away, a chip goes on the beat nearest cursor + half the coverage. With
    /// coverage 1.0, cursor 0.35 and the next chip at 2.0, the gap is 1.65, so the chip targets the
    /// beat nearest 0.85 s.
    /// </summary>
    private static int FillCoverage(
        BeatMusicCardData data,
        List<BeatMusicEffectChip> result,
        BeatVariantDirectorStyleProfile profile,
        BeatMusicVariantStrategy strategy,
        double duration,
        IReadOnlyList<double> beats,
        int budget)
    {
        if (duration < 2.0)
            return 0;

        var added = 0;
        var cursor = 0.35;
        while (cursor < duration - 0.25 && result.Count < budget)
        {
            var nextExisting = result.Where(x => x.TimeSeconds >= cursor).Select(x => x.TimeSeconds).DefaultIfEmpty(duration).Min();
            if (nextExisting - cursor > profile.CoverageSeconds)
            {
                var target = NearestBeat(beats, cursor + profile.CoverageSeconds * 0.5, duration);
                // Indexing by added plus current count shifts the rotation as the plan grows.
                var name = profile.CoverageRotation[(added + result.Count) % profile.CoverageRotation.Count];
                if (AddIfRoom(result,
                        Make(data, profile, strategy, name, target, duration, 0.78, "CoverageBeat", combo: false),
                        budget,
                        ResolveBeatSpacing(profile),
                        allowCluster: false))
                    added++;
            }

            cursor += Math.Max(0.35, profile.CoverageSeconds * 0.55);
        }

        return added;
    }

    /// <summary>
    /// Adds chips at the least-covered time until the count reaches min(MinEvents, budget).
    /// </summary>
    private static int FillHardMinIfNeeded(
        BeatMusicCardData data,
        List<BeatMusicEffectChip> result,
        BeatVariantDirectorStyleProfile profile,
        BeatMusicVariantStrategy strategy,
        double duration,
        IReadOnlyList<double> beats,
        int budget)
    {
        var added = 0;
        while (result.Count < Math.Min(profile.MinEvents, budget))
        {
            var time = FindLeastCoveredTime(result, duration, beats);
            var name = profile.CoverageRotation[(added + result.Count) % profile.CoverageRotation.Count];
            // The loop stops on the first rejection because an unchanged result gives the same
            // time and name again, so it would repeat forever.
            if (!AddIfRoom(result,
                    Make(data, profile, strategy, name, time, duration, 0.82, "MinimumBeatCoverage", combo: false),
                    budget,
                    0.08,
                    allowCluster: false))
                break;
            added++;
        }

        return added;
    }

    /// <summary>
    /// Keeps detected beats in (0.14, duration - 0.16), rounded to milliseconds, de-duplicated and
    /// sorted. It returns them unchanged when they are dense enough; otherwise it merges them with
    /// a grid inferred from the BPM.
    /// </summary>
    private static IReadOnlyList<double> BuildBeatTimes(double duration, IReadOnlyList<double> beats, double bpm)
    {
        var source = (beats ?? Array.Empty<double>())
            .Where(x => x > 0.14 && x < duration - 0.16)
            .Select(x => Math.Round(x, 3))
            .Distinct()
            .OrderBy(x => x)
            .ToList();

        // A BPM of zero or less is treated as 128, and any BPM is clamped to 70–190. At 128 the
        // step is about 0.469 s.
        var inferredStep = 60.0 / Math.Clamp(bpm <= 0 ? 128.0 : bpm, 70.0, 190.0);
        var sourceMax = source.Count >= 2
            ? source.Zip(source.Skip(1), (a, b) => b - a).DefaultIfEmpty(duration).Max()
            : duration;
        // At 120 BPM the step is 0.5, so each counted beat spans 0.975 s; a 20 s clip then needs
        // at least 20.5, meaning 21 detected beats, plus no gap over 1.65 s, to skip the grid.
        var minimumUsefulBeats = Math.Max(6, duration / Math.Max(0.85, inferredStep * 1.95));

        if (source.Count >= minimumUsefulBeats && sourceMax <= 1.65)
        {
            return source;
        }

        // FirstOrDefault yields 0 when no beat lies past 0.18 s. That case, or a first beat later
        // than 2.2 steps, falls back to the step clamped into [0.24, 0.48].
        var firstRealBeat = source.FirstOrDefault(x => x > 0.18);
        if (firstRealBeat <= 0 || firstRealBeat > inferredStep * 2.2)
        {
            firstRealBeat = Math.Min(0.48, Math.Max(0.24, inferredStep));
        }

        // The grid phase is walked back toward the start so it begins within one step of 0.16 s
        // while staying aligned to the first beat.
        while (firstRealBeat - inferredStep > 0.16)
            firstRealBeat -= inferredStep;

        var inferred = new List<double>();
        for (var t = firstRealBeat; t < duration - 0.16; t += inferredStep)
            inferred.Add(Math.Round(t, 3));

        // Detected and inferred times are merged in order; any time within 55 ms of the last kept
        // one is dropped, so detected beats win over nearby grid points only when they sort first.
        return source
            .Concat(inferred)
            .OrderBy(x => x)
            .Aggregate(new List<double>(), (list, t) =>
            {
                if (list.Count == 0 || Math.Abs(list[^1] - t) >= 0.055)
                    list.Add(t);
                return list;
            });
    }

    /// <summary>
    /// A non-null supplied list is used even when empty. Otherwise card markers are shifted by the
    /// segment start into segment-relative time. Both keep only (0.2, duration - 0.2).
    /// </summary>
    private static IReadOnlyList<double> BuildHighEnergyTimes(
        BeatMusicCardData data,
        double duration,
        IReadOnlyList<double>? supplied,
        IReadOnlyList<double> beats)
    {
        var list = supplied != null
            ? supplied.Where(x => x > 0.2 && x < duration - 0.2).OrderBy(x => x).ToList()
            : (data.HighEnergyMarkersSeconds ?? new List<double>())
                .Select(x => x - data.MusicSegmentStartSeconds)
                .Where(x => x > 0.2 && x < duration - 0.2)
                .OrderBy(x => x)
                .ToList();

        // Clips of 8 s or more with no markers get default points at 33%, 58% and 80% of the
        // duration.
        if (list.Count == 0 && duration >= 8)
            list.AddRange(new[] { duration * 0.33, duration * 0.58, duration * 0.80 });

        // Points are snapped to the nearest beat, de-duplicated and limited to the first 24.
        return list.Select(x => NearestBeat(beats, x, duration)).Distinct().OrderBy(x => x).Take(24).ToList();
    }

    /// <summary>
    /// Drops must lie in (0.3, duration - 0.3). With none, clips under 12 s get 42% and 72% of the
    /// duration (4.2 and 7.2 s for 10 s), and longer clips get 18%, 50% and 78%. Results are
    /// beat-snapped, de-duplicated and limited to 16.
    /// </summary>
    private static IReadOnlyList<double> BuildDropTimes(
        double duration,
        IReadOnlyList<double>? drops,
        IReadOnlyList<double> beats)
    {
        var list = (drops ?? Array.Empty<double>())
            .Where(x => x > 0.3 && x < duration - 0.3)
            .OrderBy(x => x)
            .ToList();

        if (list.Count == 0)
        {
            var anchors = duration < 12
                ? new[] { duration * 0.42, duration * 0.72 }
                : new[] { duration * 0.18, duration * 0.50, duration * 0.78 };
            list.AddRange(anchors);
        }

        return list.Select(x => NearestBeat(beats, x, duration)).Distinct().OrderBy(x => x).Take(16).ToList();
    }

    /// <summary>
    /// Drop and high-energy times are unioned, re-snapped to beats and de-duplicated, so one beat
    /// produces at most one anchor.
    /// </summary>
    private static IReadOnlyList<double> MergeAnchors(
        double duration,
        IReadOnlyList<double> beats,
        IReadOnlyList<double> drops,
        IReadOnlyList<double> high)
    {
        return drops.Concat(high)
            .Select(x => NearestBeat(beats, x, duration))
            .Distinct()
            .OrderBy(x => x)
            .ToList();
    }

    /// <summary>
    /// The stride is applied to the index in the full beat list before the time filter, so edge
    /// beats still consume stride positions. A stride below 1 is treated as 1.
    /// </summary>
    private static IEnumerable<double> SelectBeatActions(
        IReadOnlyList<double> beats,
        BeatVariantDirectorStyleProfile profile,
        double duration)
    {
        var safeStride = Math.Max(1, profile.BeatStride);
        return (beats ?? Array.Empty<double>())
            .Where((x, i) => i % safeStride == 0 && x > 0.2 && x < duration - 0.18)
            .OrderBy(x => x);
    }

    /// <summary>
    /// Desired size is beats/stride plus anchors × combo size plus ceil(duration / max(0.55,
    /// coverage)), at least MinEvents. It is then clamped under the variant hard cap and MaxEvents.
    /// For example, Variant B over 20 s with 40 beats at stride 2, 5 anchors and coverage 1.5 gives
    /// 20 + 10 + 14 = 44, capped to 22 when MaxEvents is at least 22.
    /// </summary>
    private static int ResolveDynamicBudget(
        BeatVariantDirectorStyleProfile profile,
        double duration,
        int beats,
        int anchors)
    {
        var baseFromBeats = Math.Max(0, beats / Math.Max(1, profile.BeatStride));
        var combos = anchors * (profile.VariantName == "Variant A" ? 4 : profile.VariantName == "Variant D" ? 3 : 2);
        var coverage = (int)Math.Ceiling(duration / Math.Max(0.55, profile.CoverageSeconds));
        var desired = Math.Max(profile.MinEvents, baseFromBeats + combos + coverage);
        var hardCap = profile.VariantName switch
        {
            "Variant A" => duration < 12 ? 30 : 34,
            "Variant B" => duration < 12 ? 20 : 22,
            "Variant C" => duration < 12 ? 24 : 28,
            "Variant D" => duration < 12 ? 24 : 28,
            _ => Math.Min(profile.MaxEvents, 28)
        };

        // Preview-budget safety: MinEvents must never exceed the executable preview HardCap.
        var safeCap = Math.Max(1, Math.Min(profile.MaxEvents, hardCap));
        // The lower bound is lowered to the cap so Math.Clamp never receives a minimum above its
        // maximum.
        var safeMin = Math.Min(profile.MinEvents, safeCap);
        var result = Math.Clamp(desired, safeMin, safeCap);

        // Logged only when the profile minimum had to be reduced.
        if (profile.MinEvents > safeCap)
        {
            ObvovoLogThrottle.Information(
                Serilog.Log.Logger,
                "BeatVariantDirectorV2.DynamicBudgetClamp",
                "[BEAT_VARIANT_PREVIEW_BUDGET_CLAMPED] Variant={Variant} MinEvents={MinEvents} SafeMin={SafeMin} HardCap={HardCap} Desired={Desired} Returned={Returned} Duration={Duration:0.000}s Reason=PreviewBudgetClampLowerBoundReduced",
                profile.VariantName,
                profile.MinEvents,
                safeMin,
                safeCap,
                desired,
                result,
                duration);
        }

        return result;
    }

    /// <summary>
    /// Returns the source unchanged when it fits the budget. Otherwise it first keeps the earliest
    /// anchor-adjacent chips, up to max(4, budget / 4). It then splits the duration into equal
    /// slots for the remaining budget and takes the chip nearest each slot midpoint; with 20 s and
    /// 10 slots the targets are 1, 3, 5, … 19 s.
    /// </summary>
    private static List<BeatMusicEffectChip> ApplyDynamicCap(
        List<BeatMusicEffectChip> source,
        BeatVariantDirectorStyleProfile profile,
        int budget,
        double duration,
        IReadOnlyList<double> anchors)
    {
        if (source.Count <= budget)
            return source;

        var chosen = new List<BeatMusicEffectChip>();
        foreach (var anchor in source.Where(x => IsNearAny(x.TimeSeconds, anchors, 0.18)).OrderBy(x => x.TimeSeconds).Take(Math.Max(4, budget / 4)))
            AddDistinct(chosen, anchor);

        // Except uses the chips' default equality to remove those already chosen.
        var remaining = source.Except(chosen).OrderBy(x => x.TimeSeconds).ToList();
        var remainingBudget = Math.Max(1, budget - chosen.Count);
        for (var i = 0; i < remainingBudget && remaining.Count > 0; i++)
        {
            var anchor = duration * (i + 0.5) / remainingBudget;
            var best = remaining.OrderBy(x => Math.Abs(x.TimeSeconds - anchor)).First();
            AddDistinct(chosen, best);
            // The nearest chip is removed even when AddDistinct rejected it, so each slot consumes
            // a candidate.
            remaining.Remove(best);
        }

        return chosen.OrderBy(x => x.TimeSeconds).Take(budget).ToList();
    }

    /// <summary>
    /// Rejects the chip when the list is full, or when a chip with the same name (ignoring case)
    /// lies within 0.32 s, even if clustering is allowed. Without clustering, any chip within the
    /// spacing also blocks it. The return value tells callers whether to count the addition.
    /// </summary>
    private static bool AddIfRoom(
        List<BeatMusicEffectChip> result,
        BeatMusicEffectChip chip,
        int max,
        double spacing,
        bool allowCluster)
    {
        if (result.Count >= max)
            return false;

        if (result.Any(x => string.Equals(x.Name, chip.Name, StringComparison.OrdinalIgnoreCase)
                                    && Math.Abs(x.TimeSeconds - chip.TimeSeconds) < 0.32))
            return false;

        if (!allowCluster && result.Any(x => Math.Abs(x.TimeSeconds - chip.TimeSeconds) < spacing))
            return false;

        result.Add(chip);
        return true;
    }

    /// <summary>
    /// Ignores any budget and blocks only a same-name chip within 50 ms.
    /// </summary>
    private static void AddDistinct(List<BeatMusicEffectChip> result, BeatMusicEffectChip chip)
    {
        if (!result.Any(x => string.Equals(x.Name, chip.Name, StringComparison.OrdinalIgnoreCase)
                                    && Math.Abs(x.TimeSeconds - chip.TimeSeconds) < 0.05))
            result.Add(chip);
    }

    /// <summary>
    /// Probes 10% to 90% of the duration and picks the probe farthest from its nearest chip; ties
    /// and an empty plan resolve to the earliest probe. The result is snapped to a beat.
    /// </summary>
    private static double FindLeastCoveredTime(
        List<BeatMusicEffectChip> result,
        double duration,
        IReadOnlyList<double> beats)
    {
        var probes = Enumerable.Range(1, 9).Select(i => duration * i / 10.0).ToList();
        return NearestBeat(beats, probes
            .OrderByDescending(p => result.Count == 0 ? duration : result.Min(x => Math.Abs(x.TimeSeconds - p)))
            .First(), duration);
    }

    private static double NearestBeat(IReadOnlyList<double> beats, double wanted, double duration)
    {
        // FirstOrDefault gives 0 for an empty list, and a nearest value of 0 or less falls back to
        // the wanted time clamped into [0.18, duration - 0.2].
        var nearest = (beats ?? Array.Empty<double>()).OrderBy(x => Math.Abs(x - wanted)).FirstOrDefault();
        return Math.Round(nearest > 0 ? nearest : Math.Clamp(wanted, 0.18, duration - 0.2), 3);
    }

    private static bool IsNearAny(double time, IReadOnlyList<double> anchors, double tolerance)
    {
        return anchors.Any(x => Math.Abs(x - time) <= tolerance);
    }

    /// <summary>
    /// Includes the lead-in before the first chip and the tail after the last; an empty plan counts
    /// as one gap of the whole duration.
    /// </summary>
    private static double MeasureMaxGap(IReadOnlyList<BeatMusicEffectChip> plan, double duration)
    {
        if (plan.Count == 0)
            return duration;

        var ordered = plan.Select(x => x.TimeSeconds).OrderBy(x => x).ToList();
        var maxGap = Math.Max(ordered[0], duration - ordered[^1]);
        for (var i = 1; i < ordered.Count; i++)
            maxGap = Math.Max(maxGap, ordered[i] - ordered[i - 1]);

        return maxGap;
    }

    /// <summary>
    /// The first substring match wins in the order Step, Arm, then Core or Bounce; other families
    /// map by IsWholeFrame.
    /// </summary>
    private static string ResolveTarget(string name, string family)
    {
        if (family.Contains("Step", StringComparison.OrdinalIgnoreCase)) return "Feet";
        if (family.Contains("Arm", StringComparison.OrdinalIgnoreCase)) return "Hands";
        if (family.Contains("Core", StringComparison.OrdinalIgnoreCase)
            || family.Contains("Bounce", StringComparison.OrdinalIgnoreCase)) return "Core";
        return IsWholeFrame(family) ? "WholeBody" : "Smart";
    }

    private static bool IsWholeFrame(string family)
    {
        // Exact, case-sensitive family matches; chips in these families render over the full
        // scene.
        return family is "Flash" or "Color" or "Camera" or "Glitch" or "Shadow" or "Reveal" or "Impact" or "Motion" or "Warp" or "Blur";
    }

    private static bool IsHard(string family)
    {
        // Same set as IsWholeFrame without Color and Reveal; these families use the combo trigger
        // even on single beats.
        return family is "Impact" or "Camera" or "Glitch" or "Shadow" or "Motion" or "Flash" or "Warp" or "Blur";
    }

    /// <summary>
    /// Minimum gap to any chip for non-clustered beat and coverage chips; Variant A packs hits
    /// densest at 70 ms.
    /// </summary>
    private static double ResolveBeatSpacing(BeatVariantDirectorStyleProfile profile)
    {
        return profile.VariantName switch
        {
            "Variant A" => 0.07,
            "Variant B" => 0.34,
            "Variant C" => 0.18,
            "Variant D" => 0.24,
            _ => 0.34
        };
    }

    private static double ResolveDuration(BeatEffectDefinition spec, BeatVariantDirectorStyleProfile profile, bool combo, string role)
    {
        // Scales the catalog duration by 0.92 for combos or 0.82 otherwise, then clamps to 0.18 s
        // and a variant ceiling. A 0.5 s spec gives 0.41 s as a single hit, under the 0.46 s
        // Variant A ceiling.
        return Math.Round(Math.Clamp(spec.DurationSeconds * (combo ? 0.92 : 0.82), 0.18,
            profile.VariantName == "Variant A" ? 0.46 : profile.VariantName == "Variant B" ? 0.72 : 0.62), 3);
    }

    private static double ResolveMaxIntensity(BeatVariantDirectorStyleProfile profile, string family, bool combo, string name)
    {
        // Names containing Clean Pose Glow get lower ceilings, lowest in Variant A.
        if (name.Contains("Clean Pose Glow", StringComparison.OrdinalIgnoreCase))
            return profile.VariantName == "Variant A" ? 0.88 : profile.VariantName == "Variant B" ? 1.02 : 1.10;

        return profile.VariantName switch
        {
            "Variant A" => combo ? 1.78 : 1.50,
            "Variant B" => 1.18,
            "Variant C" => 1.48,
            "Variant D" => 1.62,
            _ => 1.18
        };
    }

    /// <summary>
    /// Appends with a single space, or returns the suffix alone when the source is null or
    /// whitespace.
    /// </summary>
    private static string Append(string? source, string suffix)
    {
        return string.IsNullOrWhiteSpace(source) ? suffix : source + " " + suffix;
    }
}
