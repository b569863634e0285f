/*
 * Picks one beat effect for a single beat-to-media match, and trims a finished list of effect
 * chips into a balanced plan. Decide builds a context and scores every selectable catalog effect.
 * Each score is a scene formula plus a style boost and the local ranker's score, minus risk and
 * quota penalties. SelectVisibleBest may then trade a little score for an effect or family not
 * used yet, and the winner is either skipped as too weak or returned with an intensity and a
 * reason. BalancePlan greedily accepts chips under time-spacing and count caps, then tries to fill
 * missing families. The class keeps no state between calls: usage counts come from the caller in
 * Decide and are rebuilt locally in BalancePlan.
 */
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic.Brain;

internal static class BeatMusicEffectFitJudge
{
    /// <summary>
    /// currentCounts maps effect names to how often each is already used, and currentTotal is the
    /// number placed so far. Both feed the quota penalty and the variety bonus, so the same match
    /// can get a different effect as the plan fills up.
    /// </summary>
    public static BeatMusicEffectFitDecision Decide(
        BeatMusicCardData data,
        BeatMusicBeatMediaMatch match,
        BeatMusicMediaSlot slot,
        double impact,
        double flash,
        bool isPrimaryDrop,
        IReadOnlyDictionary<string, int> currentCounts,
        int currentTotal)
    {
        var context = BeatMusicEffectFitContext.From(data, match, slot, impact, flash, isPrimaryDrop, currentCounts, currentTotal);
        // Sorting by score, then by scene support, makes scored[0] the raw best. SelectVisibleBest
        // and the top-four reason text both rely on this order.
        var scored = BeatMusicBeatEffectCatalog.EffectsForSelection
            .Select(effect => ScoreEffect(data, effect, context))
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => x.SceneSupportScore)
            .ToList();

        var best = SelectVisibleBest(scored, context, currentCounts, currentTotal);
        // A skip still carries the best score (0 when nothing was scored) and a diagnostic line,
        // so weak beats can be inspected later.
        if (best is null || best.Score < ResolveMinimumScore(context))
        {
            var bestScore = best?.Score ?? 0;
            return BeatMusicEffectFitDecision.Skip(
                bestScore,
                $"Skipped weak beat effect. Best={best?.Name ?? "none"}; confidence={context.MatchConfidence:0.00}; semanticImpact={context.SemanticImpact:0.00}; motion={context.Motion:0.00}; boring={context.Boring:0.00}.");
        }

        // The intensity is clamped to 0.1–2.2 below, so family multipliers can never push it out
        // of that band.
        var intensity = ResolveIntensity(best.Name, context, best.Score);
        var reason = BuildReason(best, context, scored.Take(4).ToArray());
        return new BeatMusicEffectFitDecision(
            best.Name,
            best.Family,
            Clamp(best.Score, 0, 1),
            Clamp(best.SceneSupportScore, 0, 1),
            Clamp(best.QuotaPenalty, 0, 1),
            Clamp(intensity, 0.1, 2.2),
            reason,
            false);
    }

    /// <summary>
    /// The result never has more than max(5, maxEffects) chips and is sorted by time. Chips are
    /// ranked first by whether they are drop-like, then by fit score, then by match confidence,
    /// then by earliest time. An empty input returns an empty array.
    /// </summary>
    public static IReadOnlyList<BeatMusicEffectChip> BalancePlan(
        IReadOnlyList<BeatMusicEffectChip> input,
        BeatMusicCardData data,
        int maxEffects)
    {
        if (input.Count == 0)
        {
            return Array.Empty<BeatMusicEffectChip>();
        }

        var ordered = input
            .OrderByDescending(x => IsDropLike(x) ? 1 : 0)
            .ThenByDescending(x => x.EffectFitScore)
            .ThenByDescending(x => x.MatchConfidence)
            .ThenBy(x => x.TimeSeconds)
            .ToList();

        var accepted = new List<BeatMusicEffectChip>();
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var familyCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // The floor of five means a maxEffects of 3 still allows five chips, and the per-effect
        // and per-family caps are computed from this value.
        var maxTotal = Math.Max(5, maxEffects);

        foreach (var chip in ordered)
        {
            if (accepted.Count >= maxTotal)
            {
                break;
            }

            // A chip is rejected if any accepted chip lies closer in time than the spacing of the
            // candidate's own family. For example, a Glitch chip needs 0.34 s of clearance, even
            // from a Flash chip.
            if (accepted.Any(x => Math.Abs(x.TimeSeconds - chip.TimeSeconds) < ResolveSpacing(chip)))
            {
                continue;
            }

            var canonicalName = NormalizeName(chip.Name);
            var family = NormalizeFamily(chip.EffectFitFamily, canonicalName);
            var used = counts.TryGetValue(canonicalName, out var value) ? value : 0;
            var familyUsed = familyCounts.TryGetValue(family, out var familyValue) ? familyValue : 0;
            // Caps come from the canonical catalog name, so spelling variants of one effect share
            // a count. With maxTotal 12, Impact allows 3, Flash 3, Glitch 2, Freeze 1 and the
            // others 3.
            var maxForEffect = MaxCountFor(canonicalName, maxTotal, IsDropLike(chip));
            var maxForFamily = MaxFamilyCountFor(family, maxTotal);

            if (used >= maxForEffect || familyUsed >= maxForFamily)
            {
                continue;
            }

            accepted.Add(chip);
            counts[canonicalName] = used + 1;
            familyCounts[family] = familyUsed + 1;
        }

        // This second pass runs in the listed order and adds at most one chip per family that is
        // still absent. Later families lose out once maxTotal is reached.
        AddBestMissingFamily(accepted, input, "Camera", maxTotal, familyCounts);
        AddBestMissingFamily(accepted, input, "Motion", maxTotal, familyCounts);
        AddBestMissingFamily(accepted, input, "Color", maxTotal, familyCounts);
        AddBestMissingFamily(accepted, input, "Glitch", maxTotal, familyCounts);
        AddBestMissingFamily(accepted, input, "Warp", maxTotal, familyCounts);
        AddBestMissingFamily(accepted, input, "Trail", maxTotal, familyCounts);
        AddBestMissingFamily(accepted, input, "Neon", maxTotal, familyCounts);
        AddBestMissingFamily(accepted, input, "Shadow", maxTotal, familyCounts);
        AddBestMissingFamily(accepted, input, "Reveal", maxTotal, familyCounts);

        // The fill pass already stops at maxTotal, so Take only guards the limit. The ordering
        // turns the priority list back into a timeline.
        return accepted
            .OrderBy(x => x.TimeSeconds)
            .Take(maxTotal)
            .ToList();
    }

    /// <summary>
    /// The candidate is the highest-fit chip of the family from the whole input, and it skips the
    /// per-effect and per-family caps. A chip that is already accepted is 0 s from itself, so the
    /// spacing check keeps it from being added twice.
    /// </summary>
    private static void AddBestMissingFamily(
        List<BeatMusicEffectChip> accepted,
        IReadOnlyList<BeatMusicEffectChip> source,
        string family,
        int maxTotal,
        Dictionary<string, int> familyCounts)
    {
        if (accepted.Count >= maxTotal || familyCounts.ContainsKey(family))
        {
            return;
        }

        var candidate = source
            .Where(x => string.Equals(NormalizeFamily(x.EffectFitFamily, x.Name), family, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.EffectFitScore)
            .FirstOrDefault();
        if (candidate is null)
        {
            return;
        }

        if (accepted.Any(x => Math.Abs(x.TimeSeconds - candidate.TimeSeconds) < ResolveSpacing(candidate)))
        {
            return;
        }

        accepted.Add(candidate);
        familyCounts[family] = 1;
    }

    /// <summary>
    /// With at most one effect placed, variety has no meaning, so the raw best is returned.
    /// Otherwise, per-effect counts are rolled up into family counts through the catalog.
    /// </summary>
    private static BeatMusicEffectFitScore? SelectVisibleBest(
        IReadOnlyList<BeatMusicEffectFitScore> scored,
        BeatMusicEffectFitContext context,
        IReadOnlyDictionary<string, int> currentCounts,
        int currentTotal)
    {
        if (scored.Count == 0)
        {
            return null;
        }

        if (currentTotal <= 1)
        {
            return scored[0];
        }

        var familyCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in currentCounts)
        {
            var family = BeatMusicBeatEffectCatalog.Resolve(pair.Key).Family;
            familyCounts.TryGetValue(family, out var value);
            familyCounts[family] = value + pair.Value;
        }

        var bestRaw = scored[0];
        var bestVisible = scored
            .Select(x => new { Effect = x, Adjusted = x.Score + VisibleVarietyBonus(x, context, currentCounts, familyCounts, currentTotal) })
            .OrderByDescending(x => x.Adjusted)
            .ThenByDescending(x => x.Effect.SceneSupportScore)
            .First()
            .Effect;

        // Variety wins only when it costs 0.18 or less of raw score. For example, a raw best of
        // 0.60 against a varied pick of 0.40 has a gap of 0.20, so the raw best is kept.
        return bestRaw.Score - bestVisible.Score > 0.18 ? bestRaw : bestVisible;
    }

    /// <summary>
    /// Unused effects and families gain, and repeats lose in proportion to their count. An unused
    /// Warp effect from an unused family with fewer than eight placed totals 0.365, which is
    /// clamped to 0.26. An effect used twice in a family used three times totals −0.435, which is
    /// clamped to −0.30.
    /// </summary>
    private static double VisibleVarietyBonus(
        BeatMusicEffectFitScore effect,
        BeatMusicEffectFitContext context,
        IReadOnlyDictionary<string, int> currentCounts,
        IReadOnlyDictionary<string, int> familyCounts,
        int currentTotal)
    {
        currentCounts.TryGetValue(effect.Name, out var effectCount);
        familyCounts.TryGetValue(effect.Family, out var familyCount);
        var bonus = 0.0;

        bonus += effectCount == 0 ? 0.13 : -0.12 * effectCount;
        bonus += familyCount == 0 ? 0.10 : -0.065 * familyCount;

        if (currentTotal < 8 && familyCount == 0)
        {
            bonus += 0.08;
        }

        if (effect.Family is "Warp" or "Neon" or "Trail" or "Color" or "Reveal" or "Shadow" or "Motion")
        {
            bonus += 0.055;
        }

        if (context.IsDrop && effect.Name is "Drop Slam" or "Bass Warp" or "Chromatic Split")
        {
            bonus += 0.045;
        }

        // With a flash risk above 0.62, Flash, Neon and Glitch lose 0.10, which partly cancels
        // their variety bonus.
        if (context.FlashRisk > 0.62 && effect.Family is "Flash" or "Neon" or "Glitch")
        {
            bonus -= 0.10;
        }

        return Clamp(bonus, -0.30, 0.26);
    }

    /// <summary>
    /// The total is clamped to −1..1 only after the confidence bonus is added. The scene part is
    /// clamped separately to 0..1 and kept as the scene support tiebreaker.
    /// </summary>
    private static BeatMusicEffectFitScore ScoreEffect(
        BeatMusicCardData data,
        BeatEffectDefinition effect,
        BeatMusicEffectFitContext c)
    {
        var scene = BaseSceneScore(effect, c);
        var style = StyleBoost(effect, c);
        var risk = RiskPenalty(effect, c);
        var quota = QuotaPenalty(effect, c.CurrentCounts, c.CurrentTotal, c.IsDrop);
        var local = BeatMusicLocalRanker.ScoreEffect(data, effect.Name, effect.Family, c.Role, c.FlashRisk, c.LoopRisk);
        var total = scene + style + local - risk - quota;
        // Only confidence above 0.35 adds, at 0.18 per unit, up to 0.16. For example, a confidence
        // of 0.80 adds (0.80 − 0.35) × 0.18 = 0.081.
        total += Math.Min(0.16, Math.Max(0, c.MatchConfidence - 0.35) * 0.18);

        return new BeatMusicEffectFitScore(
            effect.Name,
            effect.EffectId,
            effect.Family,
            Clamp(total, -1, 1),
            Clamp(scene, 0, 1),
            quota);
    }

    /// <summary>
    /// Each named effect has its own formula over the context signals, and unknown names fall to
    /// the default. For example, Drop Slam on a primary drop with impact 0.5 and loop risk 0.2
    /// gives 0.24 + 0.28 + 0.26 − 0.02 = 0.76, before the boring deduction.
    /// </summary>
    private static double BaseSceneScore(BeatEffectDefinition e, BeatMusicEffectFitContext c)
    {
        var impact = c.ImpactSignal;
        var quiet = 1.0 - c.Motion;
        var score = e.Name switch
        {
            "Drop Slam" => 0.24 + impact * 0.56 + (c.IsPrimaryDrop ? 0.26 : c.IsDrop ? 0.14 : 0) - c.LoopRisk * 0.10,
            "Beat Punch" => 0.25 + impact * 0.42 + c.Subject * 0.12 + (c.IsHook ? 0.08 : 0),
            "Impact Flash" => 0.20 + impact * 0.36 + c.FlashRequest * 0.16 + (c.IsDrop ? 0.10 : 0),
            "Bass Blur" => 0.18 + c.Motion * 0.30 + (c.IsRecovery ? 0.22 : 0) + (c.IsBuild ? 0.10 : 0),
            "Pullback" => 0.17 + (c.IsBuild ? 0.30 : 0) + (c.IsHook ? 0.08 : 0) + quiet * 0.10,
            "Freeze Hit" => 0.12 + c.Subject * 0.26 + (c.Motion < 0.42 ? 0.16 : 0) + (c.IsEndHit ? 0.12 : 0) - c.LoopRisk * 0.18,
            "Camera Snap" => 0.18 + impact * 0.30 + c.Motion * 0.12 + (c.IsDrop ? 0.16 : 0),
            "Beat Zoom" => 0.18 + c.Subject * 0.22 + quiet * 0.12 + (c.IsHook || c.IsBuild ? 0.10 : 0),
            "Bass Warp" => 0.20 + impact * 0.34 + c.Motion * 0.18 + (c.IsDrop ? 0.12 : 0),
            "Echo Trail" => 0.16 + c.Motion * 0.38 + (c.IsRecovery ? 0.16 : 0),
            "Neon Trace" => 0.14 + c.SemanticAction * 0.24 + c.Motion * 0.24 + (c.IsDarkStyle ? 0.14 : 0),
            "Chromatic Split" => 0.16 + impact * 0.26 + (c.IsHardStyle ? 0.12 : 0) + (c.IsDrop ? 0.10 : 0),
            "Glitch Tear" => 0.14 + c.SemanticAction * 0.22 + (c.IsHardStyle ? 0.14 : 0) + (c.Motion > 0.38 ? 0.08 : 0),
            "Frame Chop" => 0.12 + c.MatchConfidence * 0.25 + (c.IsDrop ? 0.10 : 0) - c.LoopRisk * 0.16,
            "Color Pulse" => 0.17 + c.SemanticImpact * 0.22 + c.FlashRequest * 0.14 + (c.IsSmoothStyle ? 0.10 : 0),
            "Vignette Slam" => 0.15 + impact * 0.28 + (c.IsDrop ? 0.12 : 0) + (c.IsDarkStyle ? 0.12 : 0),
            "Lens Push" => 0.18 + c.Subject * 0.24 + impact * 0.20 + (c.IsHook ? 0.10 : 0),
            "Directional Smear" => 0.16 + c.Motion * 0.42 + (c.IsDrop ? 0.08 : 0),
            "Shadow Pop" => 0.16 + impact * 0.25 + c.Subject * 0.12 + (c.IsDarkStyle ? 0.14 : 0),
            "Scene Pop" => 0.18 + c.Subject * 0.18 + c.SemanticImpact * 0.22 + (c.IsHook || c.IsEndHit ? 0.12 : 0),
            _ => 0.18 + impact * 0.24
        };

        return score - c.Boring * 0.10;
    }

    /// <summary>
    /// This is keyed by family, not by name. Hard styles favour Glitch and Camera, clean styles
    /// penalise them, and dark styles lift Shadow, Trail and Neon.
    /// </summary>
    private static double StyleBoost(BeatEffectDefinition e, BeatMusicEffectFitContext c)
    {
        return e.Family switch
        {
            "Glitch" => c.IsHardStyle ? 0.12 : c.IsCleanStyle ? -0.18 : 0,
            "Flash" or "Color" => c.IsCleanStyle ? -0.08 : c.IsSmoothStyle ? 0.06 : 0,
            "Shadow" => c.IsDarkStyle ? 0.14 : 0,
            "Camera" => c.IsHardStyle ? 0.08 : c.IsCleanStyle ? -0.04 : 0,
            "Trail" or "Neon" => c.IsDarkStyle || c.IsHardStyle ? 0.10 : 0,
            "Tension" => c.IsSmoothStyle ? 0.10 : 0,
            _ => 0
        };
    }

    /// <summary>
    /// The penalties add up. A Glitch effect in a clean style with motion above 0.82 takes the
    /// flash-risk share plus 0.14 plus 0.18.
    /// </summary>
    private static double RiskPenalty(BeatEffectDefinition e, BeatMusicEffectFitContext c)
    {
        var penalty = 0.0;
        if (e.Family is "Flash" or "Color" or "Glitch" or "Neon")
        {
            penalty += c.FlashRisk * (e.Family == "Flash" ? 0.58 : 0.34);
        }
        if (e.Family is "Camera" or "Warp" or "Glitch" && c.Motion > 0.82)
        {
            penalty += 0.14;
        }
        if (e.Name is "Freeze Hit" or "Frame Chop")
        {
            penalty += c.LoopRisk * 0.26;
        }
        if (c.IsCleanStyle && e.Family is "Glitch" or "Warp")
        {
            penalty += 0.18;
        }

        return penalty;
    }

    /// <summary>
    /// Drops and end hits accept the weakest fits. Confident, high-impact matches need 0.22, and
    /// everything else needs 0.27.
    /// </summary>
    private static double ResolveMinimumScore(BeatMusicEffectFitContext c)
    {
        if (c.IsDrop || c.IsEndHit)
        {
            return 0.20;
        }
        if (c.MatchConfidence >= 0.62 && c.ImpactSignal >= 0.38)
        {
            return 0.22;
        }
        return 0.27;
    }

    private static double ResolveIntensity(string name, BeatMusicEffectFitContext c, double fitScore)
    {
        // The fit score scales the impact by 0.58 to 1.36. For example, an impact of 0.8 with a
        // fit of 0.5 gives 0.8 × 0.97 = 0.776.
        var intensity = c.Impact * (0.58 + Clamp(fitScore, 0, 1) * 0.78);
        var family = BeatMusicBeatEffectCatalog.Resolve(name).Family;

        if (family == "Flash")
        {
            // A risky flash is cut to 0.58×. Otherwise the factor is 0.92 plus 0.16 per unit of
            // flash request, so a request of 0.5 gives exactly 1.0.
            intensity *= c.FlashRisk > 0.45 ? 0.58 : 0.92 + c.FlashRequest * 0.16;
        }
        if (family == "Freeze")
        {
            intensity *= 0.54;
        }
        if (family is "Blur" or "Trail" or "Motion")
        {
            intensity *= c.IsRecovery ? 0.88 : 0.76;
        }
        if (family == "Tension")
        {
            intensity *= c.IsBuild ? 0.88 : 0.68;
        }
        if (family == "Camera")
        {
            intensity *= c.Motion > 0.70 ? 0.68 : 0.88;
        }
        if (family == "Glitch")
        {
            intensity *= c.IsHardStyle ? 1.06 : 0.82;
        }
        // The clean-style reduction applies on top of any family factor, so a clean Glitch effect
        // ends at 0.82 × 0.72 of the base.
        if (c.IsCleanStyle)
        {
            intensity *= 0.72;
        }

        return intensity;
    }

    /// <summary>
    /// The penalty starts only once an effect's share of placed effects passes its family's desired
    /// share. For example, a Flash effect used 3 times out of 10 has a share of 0.30 against 0.16,
    /// giving 0.14 × 1.85 + 0.06 = 0.319. The penalty is capped at 0.48.
    /// </summary>
    private static double QuotaPenalty(
        BeatEffectDefinition e,
        IReadOnlyDictionary<string, int> counts,
        int total,
        bool isDrop)
    {
        if (total <= 0)
        {
            return 0;
        }

        counts.TryGetValue(e.Name, out var used);
        var ratio = (double)used / Math.Max(1, total);
        var desired = e.Family switch
        {
            "Impact" => isDrop ? 0.28 : 0.20,
            "Flash" => 0.16,
            "Freeze" => 0.08,
            "Camera" => 0.22,
            "Glitch" => 0.16,
            _ => 0.18
        };

        if (ratio <= desired)
        {
            return 0;
        }
        return Math.Min(0.48, (ratio - desired) * 1.85 + used * 0.02);
    }

    /// <summary>
    /// Freeze is fixed at one per plan. Impact on a drop-like chip is floored at two.
    /// </summary>
    private static int MaxCountFor(string name, int maxTotal, bool isDrop)
    {
        var family = BeatMusicBeatEffectCatalog.Resolve(name).Family;
        return family switch
        {
            "Impact" => Math.Max(isDrop ? 2 : 1, (int)Math.Ceiling(maxTotal * 0.24)),
            "Freeze" => 1,
            "Flash" => Math.Max(1, (int)Math.Ceiling(maxTotal * 0.18)),
            "Glitch" => Math.Max(1, (int)Math.Ceiling(maxTotal * 0.16)),
            _ => Math.Max(1, (int)Math.Ceiling(maxTotal * 0.22))
        };
    }

    /// <summary>
    /// With the minimum maxTotal of 5, Impact, Camera and the other families allow 2 each, while
    /// Glitch and Flash allow 1 each.
    /// </summary>
    private static int MaxFamilyCountFor(string family, int maxTotal)
    {
        return family switch
        {
            "Impact" => Math.Max(2, (int)Math.Ceiling(maxTotal * 0.30)),
            "Camera" => Math.Max(2, (int)Math.Ceiling(maxTotal * 0.28)),
            "Glitch" => Math.Max(1, (int)Math.Ceiling(maxTotal * 0.18)),
            "Flash" => Math.Max(1, (int)Math.Ceiling(maxTotal * 0.20)),
            _ => Math.Max(2, (int)Math.Ceiling(maxTotal * 0.24))
        };
    }

    private static double ResolveSpacing(BeatMusicEffectChip chip)
    {
        var family = NormalizeFamily(chip.EffectFitFamily, chip.Name);
        return family switch
        {
            "Flash" => 0.24,
            "Glitch" => 0.34,
            "Freeze" => 0.38,
            "Camera" => 0.28,
            _ => 0.22
        };
    }

    /// <summary>
    /// A chip counts as drop-like when its beat kind or role contains "Drop", or its role contains
    /// "End", ignoring case.
    /// </summary>
    private static bool IsDropLike(BeatMusicEffectChip chip)
    {
        return chip.MatchedBeatKind.Contains("Drop", StringComparison.OrdinalIgnoreCase)
            || chip.MatchedRole.Contains("Drop", StringComparison.OrdinalIgnoreCase)
            || chip.MatchedRole.Contains("End", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A non-blank family stored on the chip wins after trimming. Otherwise the catalog entry for
    /// the name decides.
    /// </summary>
    private static string NormalizeFamily(string family, string name)
    {
        if (!string.IsNullOrWhiteSpace(family))
        {
            return family.Trim();
        }
        return BeatMusicBeatEffectCatalog.Resolve(name).Family;
    }

    /// <summary>
    /// The text lists the chosen score parts, the context signals and the top four candidates, so a
    /// choice can be traced without rerunning the scoring.
    /// </summary>
    private static string BuildReason(
        BeatMusicEffectFitScore best,
        BeatMusicEffectFitContext c,
        IReadOnlyList<BeatMusicEffectFitScore> top)
    {
        var topText = string.Join(", ", top.Select(x => $"{x.Name}:{x.Score:0.00}"));
        return $"EffectFit PackV2 Visible20 {best.Name} family={best.Family} score={best.Score:0.00}, scene={best.SceneSupportScore:0.00}, quotaPenalty={best.QuotaPenalty:0.00}; role={c.Role}; drop={c.IsDrop}; motion={c.Motion:0.00}; semanticImpact={c.SemanticImpact:0.00}; action={c.SemanticAction:0.00}; subject={c.Subject:0.00}; boring={c.Boring:0.00}; loopRisk={c.LoopRisk:0.00}; flashRisk={c.FlashRisk:0.00}; top=[{topText}].";
    }

    private static string NormalizeName(string value)
    {
        return BeatMusicBeatEffectCatalog.Resolve(value).Name;
    }

    /// <summary>
    /// NaN and either infinity both map to min, so a broken signal lands at the low bound rather
    /// than the high one.
    /// </summary>
    private static double Clamp(double value, double min, double max)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return min;
        }
        return Math.Max(min, Math.Min(max, value));
    }
}
