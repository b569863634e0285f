/*
 * Turns a card's scored source moments, a target duration and beat times into an ordered list of
 * media slots that tile the output timeline. Plan is the single entry point: performance cards
 * first try a look deck, then either a scene-intelligence path or one long clip window, and finish
 * through a single-take guard; other cards get a slot count, beat-snapped boundaries and a role
 * per slot, then either walk one clip source in time order or pick greedily per slot. Every greedy
 * pass fills slots in index order and appends each pick to a shared `used` list, which later
 * scoring reads for overlap, repetition and continuity penalties. Seeded variation within this
 * code comes from StableSeed hashes of reroll seeds, variant names and generation counters, so the
 * same inputs give the same choices. The scene-intelligence path tries move-phrase analysis first,
 * then a coarse peak-centred fallback, then per-slot scoring.
 */
using System.IO;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic.Brain;

/// <summary>
/// Stateless static planner: every input arrives through parameters, and the only mutable state is
/// the local `used` and `chosen` collections built inside each planning call.
/// </summary>
internal static class BeatMusicDistributionPlanner
{
    /// <summary>
    /// Non-performance cards return one slot per adjacent pair of boundaries. That path needs at
    /// least one candidate, because ChooseCandidate's last fallback indexes modulo
    /// candidates.Count.
    /// </summary>
    public static IReadOnlyList<BeatMusicMediaSlot> Plan(
        BeatMusicCardData data,
        IReadOnlyList<BeatMusicMomentCandidate> candidates,
        double duration,
        IReadOnlyList<double> beats)
    {
        if (BeatMusicFlowModeService.IsPerformance(data))
        {
            // A look deck that builds returns straight away, so neither the scene logic nor the
            // single-take guard below runs on those slots.
            if (BeatMusicVariantLookDeckV1.TryBuildLookDeckSlots(data, duration, "DistributionPlanner", out var looksSlots))
            {
                return looksSlots;
            }

            // Scene intelligence is chosen for variants other than A, rescue intents or risky best
            // clips; otherwise the whole duration becomes one window of the best clip.
            var performanceSlots = ShouldUsePerformanceSceneIntelligence(data, candidates, duration)
                ? PlanPerformanceSceneIntelligence(data, candidates, duration, beats)
                : PlanPerformanceClip(data, candidates, duration);
            // Both performance branches share this final guard, including the empty list that
            // PlanPerformanceClip returns when no clip has a path.
            return BeatMusicSingleTakeFinalGuard.Apply(data, performanceSlots, duration, "DistributionPlanner");
        }

        // Slot count comes from duration, cut density and intent; ResolveSlotBoundaries may still
        // yield fewer slots if boundaries collapse onto each other.
        var target = ResolveSlotCount(data, duration);
        // The boundary list starts at 0 and ends at duration, so N boundaries give N-1 slots in
        // the loop below.
        var boundaries = ResolveSlotBoundaries(beats, duration, target, data.RhythmRerollSeed, data.VariationIntent);
        var planned = new List<PlannedSlot>();
        for (var i = 0; i < boundaries.Count - 1; i++)
        {
            var start = boundaries[i];
            var end = boundaries[i + 1];
            // Role is taken at the slot midpoint: with duration 20 and a slot from 8.0 to 10.5 the
            // midpoint 9.25 gives ratio 0.4625, which is "Drop" unless a plan section covers that
            // time.
            planned.Add(new PlannedSlot(i, start, end, ResolveRole(data, (start + end) * 0.5, duration)));
        }

        // Flow-locked mode runs after the timeline is built because it reuses the same planned
        // slots, only changing how sources are matched to them.
        if (ShouldUseFlowLockedClip(data, candidates))
        {
            return PlanFlowLockedClip(data, planned, candidates, duration);
        }

        // `used` keeps picks in slot order; ScoreCandidate reads its last entries for same-source
        // and continuity checks, so the iteration order matters.
        var used = new List<BeatMusicMomentCandidate>();
        var chosen = new Dictionary<int, BeatMusicMomentCandidate>();
        foreach (var slot in planned.OrderBy(x => x.Index))
        {
            // Nothing forbids picking the same candidate twice; repeats are only discouraged by
            // penalties, so `used` may hold duplicates.
            var candidate = ChooseCandidate(data, candidates, used, slot.Role, slot.Index, duration);
            used.Add(candidate);
            chosen[slot.Index] = candidate;
        }

        // ToSlot sees the full `used` list, so each slot's reported overlap covers picks made both
        // before and after it; entries that are the same instance are excluded by reference.
        return planned
            .OrderBy(x => x.Index)
            .Select(slot => ToSlot(chosen[slot.Index], slot.Role, slot.Index, slot.Start, slot.End, used))
            .ToList();
    }

    /// <summary>
    /// Picks one clip candidate and cuts a single window of exactly `duration` seconds from it,
    /// placed around its action peak.
    /// </summary>
    private static IReadOnlyList<BeatMusicMediaSlot> PlanPerformanceClip(
        BeatMusicCardData data,
        IReadOnlyList<BeatMusicMomentCandidate> candidates,
        double duration)
    {
        // The ranking weights add up to 1.0; among equal scores the earliest source start wins
        // because ThenBy orders by start.
        var best = candidates
            .Where(x => x.Kind == "Clip" && !string.IsNullOrWhiteSpace(x.SourcePath))
            .OrderByDescending(x => x.SemanticActionScore * 0.30 + x.SemanticImpactScore * 0.25 + x.ActionScore * 0.30 + x.BaseScore * 0.15)
            .ThenBy(x => x.SourceStartSeconds)
            .FirstOrDefault();
        if (best is null)
        {
            // No clip candidate with a non-blank path means there is nothing to play, so the
            // performance path returns no slots.
            return Array.Empty<BeatMusicMediaSlot>();
        }

        // maxAnchor is the latest window start that still fits `duration` inside the probed video;
        // a video shorter than the output gives 0.
        var videoDuration = BeatMusicFlowModeService.ResolveVideoDurationSeconds(best.SourcePath);
        var maxAnchor = Math.Max(0, videoDuration - duration);
        var actionAnchor = ResolvePerformanceAnchor(data, best, maxAnchor, duration);
        // The window starts at the anchor and spans the full output duration, which is what keeps
        // the source's own motion uninterrupted.
        var window = CloneForWindow(best, actionAnchor, actionAnchor + duration, "performance-video-led-single");
        var loopSafety = Math.Clamp(1.0 - window.LoopRisk, 0.0, 1.0);
        // Trim safety is capped by loop safety: LoopRisk 0.3 gives 0.7, while ActionScore 0.2 and
        // SemanticActionScore 0.5 give 0.2 + 0.19 + 0.28 = 0.67, so the result is 0.67.
        var trimSafety = Math.Clamp(Math.Min(loopSafety, window.ActionScore + window.SemanticActionScore * 0.38 + 0.28), 0, 1);
        // Any one of high loop risk, low combined action or a high boring score flags the slot as
        // weak.
        var weak = window.LoopRisk > 0.62 || window.ActionScore + window.SemanticActionScore < 0.48 || window.SemanticBoringScore > 0.55;
        // Passing only the window itself as `used` makes ToSlot's overlap 0, since it skips the
        // same instance; the `with` block then replaces the safety and weak fields ToSlot
        // computed.
        var output = ToSlot(window, "Performance", 0, 0, duration, new[] { window }, "performance-video-led-single") with
        {
            ClipLoopSafetyScore = loopSafety,
            ClipTrimSafetyScore = trimSafety,
            IsWeakSpot = weak,
            EvidenceReason = $"Performance Clip Mode single-shot: video flow preserved; loopRisk={window.LoopRisk:0.00}; action={window.ActionScore:0.00}; semanticAction={window.SemanticActionScore:0.00}. {window.Reason}"
        };
        return new[] { output };
    }

    /// <summary>
    /// Chooses a window start so the action peak lands 42% into the window for Variant A and up to
    /// about 48.5% for Variant D (0.42 + 0.36 × 0.18).
    /// </summary>
    private static double ResolvePerformanceAnchor(
        BeatMusicCardData data,
        BeatMusicMomentCandidate best,
        double maxAnchor,
        double duration)
    {
        // When the video leaves no more than 0.05 s of slack, moving the window is pointless and
        // it starts at 0.
        if (maxAnchor <= 0.05)
        {
            return 0;
        }

        var intentOffset = data.SelectedVariant switch
        {
            "Variant A" => 0.0,
            "Variant B" => 0.12,
            "Variant C" => 0.24,
            "Variant D" => 0.36,
            _ => 0.0
        };
        // Without a usable action peak the code assumes the peak sits half an output duration
        // after the candidate's start.
        var actionPeak = best.ActionPeakSeconds > 0.05
            ? best.ActionPeakSeconds
            : best.SourceStartSeconds + duration * 0.5;
        // Example: peak at 12 s, duration 10, Variant A gives 12 - 4.2 = 7.8 s, then clamped into
        // [0, maxAnchor].
        var desired = actionPeak - duration * (0.42 + intentOffset * 0.18);
        return Math.Clamp(desired, 0, maxAnchor);
    }

    /// <summary>
    /// True only when the card has at most one clip path, no images and exactly one distinct clip
    /// source among candidates, compared case-insensitively.
    /// </summary>
    private static bool ShouldUseFlowLockedClip(BeatMusicCardData data, IReadOnlyList<BeatMusicMomentCandidate> candidates)
    {
        var distinctClipSources = candidates
            .Where(x => x.Kind == "Clip" && !string.IsNullOrWhiteSpace(x.SourcePath))
            .Select(x => x.SourcePath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        return data.ClipPaths.Count <= 1 && data.ImagePaths.Count == 0 && distinctClipSources == 1;
    }

    /// <summary>
    /// Maps each planned slot to the clip candidate whose source start is nearest to anchor + slot
    /// start, so source time advances with output time. Candidates are returned as-is, not
    /// re-windowed, and the same candidate can fill several neighbouring slots.
    /// </summary>
    private static IReadOnlyList<BeatMusicMediaSlot> PlanFlowLockedClip(
        BeatMusicCardData data,
        IReadOnlyList<PlannedSlot> planned,
        IReadOnlyList<BeatMusicMomentCandidate> candidates,
        double duration)
    {
        // Sorting by source start makes the earlier candidate win any tie left after distance and
        // role score, because LINQ ordering is stable.
        var pool = candidates
            .Where(x => x.Kind == "Clip")
            .OrderBy(x => x.SourceStartSeconds)
            .ToList();
        if (pool.Count == 0)
        {
            return Array.Empty<BeatMusicMediaSlot>();
        }

        // The source end estimate is at least `duration`, and each candidate counts at least 0.25
        // s past its start even if its end is earlier.
        var maxSourceEnd = Math.Max(duration, pool.Max(x => Math.Max(x.SourceEndSeconds, x.SourceStartSeconds + 0.25)));
        var maxAnchor = Math.Max(0, maxSourceEnd - duration);
        var anchor = ResolveFlowAnchor(data, pool, maxAnchor, duration);
        var used = new List<BeatMusicMomentCandidate>();
        var chosen = new Dictionary<int, BeatMusicMomentCandidate>();
        foreach (var slot in planned.OrderBy(x => x.Index))
        {
            // Example: anchor 3, slot 4.0 to 6.5 and maxSourceEnd 20 give a desired start of 7,
            // clamped to at most 20 - 2.5 = 17.5.
            var desired = Math.Clamp(anchor + slot.Start, 0, Math.Max(0, maxSourceEnd - Math.Max(0.25, slot.End - slot.Start)));
            // Candidates are ranked by how close their start is to the desired time; role score
            // only decides between equally distant ones.
            var candidate = pool
                .OrderBy(x => Math.Abs(x.SourceStartSeconds - desired))
                .ThenByDescending(x => x.ScoreForRole(slot.Role))
                .First();
            used.Add(candidate);
            chosen[slot.Index] = candidate;
        }

        return planned
            .OrderBy(x => x.Index)
            .Select(slot => ToSlot(chosen[slot.Index], slot.Role, slot.Index, slot.Start, slot.End, used, "flow-locked"))
            .ToList();
    }

    /// <summary>
    /// Returns an offset into the single source so that different variants start the flow-locked
    /// walk at different points.
    /// </summary>
    private static double ResolveFlowAnchor(
        BeatMusicCardData data,
        IReadOnlyList<BeatMusicMomentCandidate> candidates,
        double maxAnchor,
        double duration)
    {
        if (maxAnchor <= 0.05)
        {
            return 0;
        }

        // The variant offsets are fractions of maxAnchor; an unrecognised variant sits between B
        // and C at 0.36.
        var intentOffset = data.SelectedVariant switch
        {
            "Variant A" => 0.0,
            "Variant B" => 0.25,
            "Variant C" => 0.5,
            "Variant D" => 0.72,
            _ => 0.36
        };
        // This ordering is lazy and only evaluated in the MoreAction or BetterDrop branch.
        var strongest = candidates
            .OrderByDescending(x => x.SemanticImpactScore * 0.38 + x.SemanticActionScore * 0.34 + x.DropScore * 0.28);
        if (string.Equals(data.VariationIntent, "MoreAction", StringComparison.OrdinalIgnoreCase) || string.Equals(data.VariationIntent, "BetterDrop", StringComparison.OrdinalIgnoreCase))
        {
            var strong = strongest.FirstOrDefault();
            if (strong is not null)
            {
                // For action and drop intents the strongest moment is placed 38% into the output
                // rather than using the variant fraction.
                return Math.Clamp(strong.SourceStartSeconds - duration * 0.38, 0, maxAnchor);
            }
        }

        // seeded lies in [0, 1], so jitter spans ±0.06. Example: Variant B, maxAnchor 10 and
        // seeded 0.75 give (0.25 + 0.03) × 10 = 2.8 s.
        var seeded = (StableSeed(data.SelectedVariant, data.SceneRerollSeed, data.VariationGeneration) % 1000) / 999.0;
        var jitter = (seeded - 0.5) * 0.12;
        return Math.Clamp((intentOffset + jitter) * maxAnchor, 0, maxAnchor);
    }

    /// <summary>
    /// Target cuts come from duration divided by a base shot length, scaled by the square root of
    /// cut density and clamped to 5–8 slots for outputs up to 16 s or 7–14 slots above.
    /// </summary>
    private static int ResolveSlotCount(BeatMusicCardData data, double duration)
    {
        // Density is clamped first, so its square root scales the count by roughly 0.67 to 1.5.
        var density = Math.Clamp(data.CutDensityBoost, 0.45, 2.25);
        var baseSeconds = duration <= 16 ? 2.35 : 2.70;
        // Intents are compared with distinct strings, so at most one of these multipliers applies.
        if (string.Equals(data.VariationIntent, "NewRhythm", StringComparison.OrdinalIgnoreCase))
        {
            baseSeconds *= 0.92;
        }

        if (string.Equals(data.VariationIntent, "MoreAction", StringComparison.OrdinalIgnoreCase))
        {
            baseSeconds *= 0.88;
        }

        if (string.Equals(data.VariationIntent, "Cleaner", StringComparison.OrdinalIgnoreCase))
        {
            baseSeconds *= 1.18;
        }

        if (string.Equals(data.VariationIntent, "LessLoop", StringComparison.OrdinalIgnoreCase))
        {
            baseSeconds *= 1.10;
        }

        // Example: duration 20, density 1 and no intent give 20 / 2.70 = 7.41, rounded to 7.
        // Duration 12 with density 2.25 gives 12 / 2.35 × 1.5 = 7.66, rounded to 8 and within 5–8.
        // Math.Round rounds .5 to the even neighbour.
        return Math.Clamp((int)Math.Round((duration / baseSeconds) * Math.Sqrt(density)), duration <= 16 ? 5 : 7, duration <= 16 ? 8 : 14);
    }

    /// <summary>
    /// Two-pass pick: the best-scoring candidate that stays under the overlap limit and does not
    /// restart within 0.65 s of an earlier pick from the same path; failing that, the
    /// least-overlapping one, with score breaking ties.
    /// </summary>
    private static BeatMusicMomentCandidate ChooseCandidate(
        BeatMusicCardData data,
        IReadOnlyList<BeatMusicMomentCandidate> candidates,
        IReadOnlyList<BeatMusicMomentCandidate> used,
        string role,
        int slotIndex,
        double duration)
    {
        // variantWeight is a source time in seconds, used by ScoreCandidate to favour candidates
        // starting near it.
        var variantWeight = VariantOffset(data.SelectedVariant, data.SceneRerollSeed, slotIndex, duration);
        // LessLoop roughly halves the overlap a candidate may have with earlier picks.
        var strictMaxOverlap = string.Equals(data.VariationIntent, "LessLoop", StringComparison.OrdinalIgnoreCase)
            ? 0.18
            : 0.34;
        var targetZone = ResolveTargetZone(role, duration, slotIndex);
        var scored = candidates
            .Select(candidate => new ScoredCandidate(
                candidate,
                used.Select(x => OverlapRatio(candidate, x)).DefaultIfEmpty(0).Max(),
                ScoreCandidate(data, candidate, used, role, slotIndex, variantWeight, targetZone)))
            .OrderByDescending(x => x.Score)
            .ToList();

        // `scored` is already ordered by score, so this finds the highest-scoring candidate that
        // passes both checks.
        var strict = scored.FirstOrDefault(x => x.MaxOverlap <= strictMaxOverlap && !RecentlyUsedSameWindow(x.Candidate, used, 0.65));
        if (strict is not null)
        {
            return strict.Candidate;
        }

        // The index fallback is reached only when `scored` is empty, which happens only when
        // `candidates` is empty.
        return scored
            .OrderBy(x => x.MaxOverlap)
            .ThenByDescending(x => x.Score)
            .FirstOrDefault()?.Candidate
            ?? candidates[slotIndex % candidates.Count];
    }

    /// <summary>
    /// Adds role fit, intent boosts and continuity, then subtracts overlap, repetition, loop and
    /// boring penalties. The base term weights sum to 1.2, so scores can exceed 1.
    /// </summary>
    private static double ScoreCandidate(
        BeatMusicCardData data,
        BeatMusicMomentCandidate candidate,
        IReadOnlyList<BeatMusicMomentCandidate> used,
        string role,
        int slotIndex,
        double variantWeight,
        (double Start, double End) targetZone)
    {
        var roleScore = candidate.ScoreForRole(role);
        var semanticRoleScore = SemanticRoleScore(candidate, role);
        var semanticScore = roleScore * 0.68 + semanticRoleScore * 0.52;
        // The overlap penalty uses the worst overlap with any earlier pick, scaled by 0.88.
        var maxOverlap = used.Select(x => OverlapRatio(candidate, x)).DefaultIfEmpty(0).Max();
        // Only the last two picks are checked here, and only when they share the path and overlap
        // by more than 18%.
        var sameSourcePenalty = used.TakeLast(2).Any(x => string.Equals(x.SourcePath, candidate.SourcePath, StringComparison.OrdinalIgnoreCase) && OverlapRatio(candidate, x) > 0.18) ? 0.2 : 0;
        // This check covers every earlier pick and compares only path and start time, not Kind,
        // which is why it also penalises reuse of the same image path.
        var sameMomentPenalty = used.Any(x => string.Equals(x.SourcePath, candidate.SourcePath, StringComparison.OrdinalIgnoreCase) && Math.Abs(x.SourceStartSeconds - candidate.SourceStartSeconds) < 0.8) ? 0.54 : 0;
        var loopPenalty = candidate.LoopRisk * (string.Equals(data.VariationIntent, "LessLoop", StringComparison.OrdinalIgnoreCase) ? 0.72 : 0.42);
        // A boring score counts more than twice as much when the semantic data behind it has
        // confidence above 0.35.
        var boringPenalty = candidate.SemanticBoringScore * (candidate.SemanticConfidence > 0.35 ? 0.46 : 0.20);
        var diversity = string.Equals(data.VariationIntent, "NewScene", StringComparison.OrdinalIgnoreCase)
            ? DiversityBoost(candidate, slotIndex, data.SceneRerollSeed) + candidate.SemanticImpactScore * 0.10
            : 0;
        var actionBoost = string.Equals(data.VariationIntent, "MoreAction", StringComparison.OrdinalIgnoreCase)
            ? candidate.ActionScore * 0.22 + candidate.SemanticActionScore * 0.22
            : 0;
        var dropBoost = string.Equals(data.VariationIntent, "BetterDrop", StringComparison.OrdinalIgnoreCase) && role.Equals("Drop", StringComparison.OrdinalIgnoreCase)
            ? candidate.DropScore * 0.34 + candidate.SemanticImpactScore * 0.38
            : 0;
        // The zone is expressed in seconds derived from the output duration and is compared with
        // the candidate's source start; only clips can earn it.
        var targetZoneBoost = candidate.Kind == "Clip" && candidate.SourceStartSeconds >= targetZone.Start && candidate.SourceStartSeconds <= targetZone.End
            ? 0.07
            : 0;
        // Candidates starting within 2.4 s of the variant's preferred source time get a small
        // bonus, which spreads variants across the source.
        var variantBoost = Math.Abs(candidate.SourceStartSeconds - variantWeight) < 2.4 ? 0.08 : 0;
        // Continuity is measured against the most recent clip pick, skipping any images picked
        // after it.
        var previousClip = used.LastOrDefault(x => x.Kind == "Clip");
        var flowContinuity = FlowContinuityAdjustment(candidate, previousClip, role);
        return semanticScore
            + diversity
            + actionBoost
            + dropBoost
            + targetZoneBoost
            + variantBoost
            + flowContinuity
            - maxOverlap * 0.88
            - sameSourcePenalty
            - sameMomentPenalty
            - loopPenalty
            - boringPenalty;
    }

    /// <summary>
    /// Rewards a candidate that continues the same clip source near where the previous clip ended,
    /// and penalises long jumps.
    /// </summary>
    private static double FlowContinuityAdjustment(BeatMusicMomentCandidate candidate, BeatMusicMomentCandidate? previous, string role)
    {
        if (previous is null ||
            candidate.Kind != "Clip" ||
            previous.Kind != "Clip" ||
            !string.Equals(candidate.SourcePath, previous.SourcePath, StringComparison.OrdinalIgnoreCase))
        {
            // Images, switches between sources or no previous clip give no adjustment.
            return 0;
        }

        // The continuation point is 0.08 s before the previous end, so a small overlap still
        // counts as continuing.
        var continuationAnchor = Math.Max(0, previous.SourceEndSeconds - 0.08);
        var gap = Math.Abs(candidate.SourceStartSeconds - continuationAnchor);
        // The gap is an absolute distance, so a short step backwards earns the same reward as a
        // short step forwards.
        if (gap <= 0.35)
        {
            return 0.55;
        }

        if (gap <= 1.15)
        {
            return 0.34;
        }

        if (gap <= 2.3)
        {
            return 0.12;
        }

        // Example: previous clip 4–6 s and a candidate at 1.0 s give gap 4.92, so 0.20 + 0.3075
        // plus a 0.22 backward penalty is 0.7275, which "Drop" scales by 0.62 to -0.451.
        var backwardJumpPenalty = candidate.SourceStartSeconds < previous.SourceStartSeconds - 0.2 ? 0.22 : 0;
        // Drop and end-hit roles soften the penalty, so late sections may jump more freely.
        var lateRoleMultiplier = role.Equals("Drop", StringComparison.OrdinalIgnoreCase) ||
                                 role.Equals("End hit", StringComparison.OrdinalIgnoreCase)
            ? 0.62
            : 1.0;
        return -(Math.Min(0.72, 0.20 + gap / 16.0) + backwardJumpPenalty) * lateRoleMultiplier;
    }

    /// <summary>
    /// Every row's weights add up to 1.0, so inputs in [0, 1] give a result in [0, 1]. Role names
    /// match exactly; any other name, such as "Shot", uses the last row.
    /// </summary>
    private static double SemanticRoleScore(BeatMusicMomentCandidate candidate, string role)
    {
        return role switch
        {
            "Hook" => candidate.SemanticSubjectScore * 0.48 + candidate.SemanticImpactScore * 0.30 + (1 - candidate.SemanticBoringScore) * 0.22,
            "Build" => candidate.SemanticSubjectScore * 0.28 + candidate.SemanticActionScore * 0.26 + candidate.SemanticImpactScore * 0.20 + (1 - candidate.LoopRisk) * 0.26,
            "Drop" => candidate.SemanticImpactScore * 0.56 + candidate.SemanticActionScore * 0.34 + (1 - candidate.SemanticBoringScore) * 0.10,
            "Recovery" => candidate.BaseScore * 0.28 + candidate.SemanticSubjectScore * 0.24 + (1 - candidate.FlashRisk) * 0.22 + (1 - candidate.SemanticBoringScore) * 0.26,
            "End hit" => candidate.SemanticImpactScore * 0.40 + candidate.EndHitScore * 0.36 + candidate.SemanticSubjectScore * 0.24,
            _ => candidate.SemanticImpactScore * 0.42 + candidate.BaseScore * 0.34 + candidate.SemanticSubjectScore * 0.24
        };
    }

    /// <summary>
    /// Builds the output slot for a chosen candidate and records the scores behind the choice. The
    /// slot name is the role plus a 1-based index.
    /// </summary>
    private static BeatMusicMediaSlot ToSlot(
        BeatMusicMomentCandidate candidate,
        string role,
        int index,
        double start,
        double end,
        IReadOnlyList<BeatMusicMomentCandidate> used,
        string mode = "planner")
    {
        // Images have no source time, so their source start is 0.
        var sourceStart = candidate.Kind == "Clip" ? Math.Max(0, candidate.SourceStartSeconds) : 0;
        var loopSafety = Math.Clamp(1.0 - candidate.LoopRisk, 0.0, 1.0);
        // Overlap excludes the candidate itself by reference; it is 0 when `used` has no other
        // entries.
        var overlap = used.Where(x => !ReferenceEquals(x, candidate)).Select(x => OverlapRatio(candidate, x)).DefaultIfEmpty(0).Max();
        var roleScore = candidate.ScoreForRole(role);
        var semanticRoleScore = SemanticRoleScore(candidate, role);
        var semanticScore = roleScore * 0.68 + semanticRoleScore * 0.52;
        // The combined score pays a lighter overlap cost (0.22) than ScoreCandidate and is bounded
        // to [0, 1.35].
        var combined = Math.Clamp(semanticScore - overlap * 0.22, 0.0, 1.35);
        var summary = $"Beat Brain Flow Planner: {role} chose {Path.GetFileName(candidate.SourcePath)} src {sourceStart:0.00}s role={roleScore:0.00} semantic={semanticRoleScore:0.00} overlap={overlap:0.00} mode={mode}. {candidate.Reason}";
        return new BeatMusicMediaSlot(
            $"{role} {index + 1}",
            candidate.Kind,
            candidate.SourcePath,
            Math.Round(start, 3),
            Math.Round(end, 3),
            combined < (role == "Drop" ? 0.38 : 0.31),
            Math.Round(sourceStart, 3),
            role,
            Math.Round(combined, 3),
            summary,
            candidate.AnchorX,
            candidate.AnchorY,
            candidate.FlashRisk)
        {
            ClipMotionIntensity = candidate.MotionIntensity,
            ClipActionPeakSeconds = candidate.ActionPeakSeconds,
            ClipDropAlignmentConfidence = candidate.DropScore,
            ClipTrimSafetyScore = Math.Clamp(1.0 - overlap, 0.0, 1.0),
            ClipLoopSafetyScore = loopSafety,
            SemanticKey = candidate.SemanticKey,
            SemanticBundle = candidate.SemanticBundle,
            SemanticImpactScore = candidate.SemanticImpactScore,
            SemanticActionScore = candidate.SemanticActionScore,
            SemanticSubjectScore = candidate.SemanticSubjectScore,
            SemanticBoringScore = candidate.SemanticBoringScore,
            SemanticConfidence = candidate.SemanticConfidence,
            SemanticModelBacked = candidate.SemanticModelBacked
        };
    }

    /// <summary>
    /// Places targetSlots - 1 interior cuts near even spacing, with seeded jitter, then snaps each
    /// to the closest qualifying beat.
    /// </summary>
    private static List<double> ResolveSlotBoundaries(
        IReadOnlyList<double> beats,
        double duration,
        int targetSlots,
        int rhythmSeed,
        string intent)
    {
        // Boundaries start at 0 and later get `duration` appended, so the caller always gets the
        // full span covered.
        var result = new List<double> { 0 };
        var ideal = duration / Math.Max(1, targetSlots);
        var jitter = string.Equals(intent, "NewRhythm", StringComparison.OrdinalIgnoreCase) ? 0.10 : 0.045;
        var minGap = duration <= 16 ? 0.92 : 0.78;
        for (var i = 1; i < targetSlots; i++)
        {
            // Jitter is a fraction of the ideal length: with duration 20 and 7 slots, ideal is
            // 2.857 s and the default 0.045 gives at most ±0.064 s; NewRhythm raises it to ±0.143
            // s.
            var seeded = ((StableSeed(rhythmSeed, i) % 1000) / 999.0 - 0.5) * ideal * jitter;
            // The target is kept at least minGap after the previous boundary and 0.55 s before the
            // end, so no slot collapses to a sliver; when both cannot hold, the end margin wins.
            var target = Math.Min(Math.Max((i * ideal) + seeded, result[^1] + minGap), duration - 0.55);
            // Only beats at least minGap after the previous boundary and more than 0.45 s before
            // the end are eligible.
            var snapped = beats
                .Where(x => x > result[^1] + minGap && x < duration - 0.45)
                .OrderBy(x => Math.Abs(x - target))
                .FirstOrDefault();
            // FirstOrDefault yields 0 when no beat qualifies, so a value of 0 falls back to the
            // computed target; a real beat at exactly 0 is excluded anyway by the minGap filter.
            result.Add(snapped > 0 ? snapped : target);
        }

        result.Add(duration);
        // Distinct and sort remove boundaries that came out equal or out of order, which can leave
        // fewer slots than targetSlots.
        return result.Distinct().OrderBy(x => x).ToList();
    }

    /// <summary>
    /// Uses the first plan section whose span contains the time, both ends inclusive; otherwise it
    /// falls back to fixed fractions of the duration.
    /// </summary>
    private static string ResolveRole(BeatMusicCardData data, double time, double duration)
    {
        var section = data.PlanSections.FirstOrDefault(x => time >= x.StartSeconds && time <= x.EndSeconds);
        if (section is not null)
        {
            return NormalizeRole(section.Name);
        }

        // A near-zero duration sets the ratio to 0 and yields "Hook". Example: 12 s into a 20 s
        // output is ratio 0.6, giving "Drop".
        var ratio = duration <= 0.01 ? 0 : time / duration;
        if (ratio < 0.20)
        {
            return "Hook";
        }

        if (ratio < 0.42)
        {
            return "Build";
        }

        if (ratio < 0.62)
        {
            return "Drop";
        }

        if (ratio < 0.84)
        {
            return "Recovery";
        }

        return "End hit";
    }

    /// <summary>
    /// Returns a preferred source-start range in seconds for a role, derived from output duration;
    /// neighbouring role ranges overlap on purpose-free fixed fractions.
    /// </summary>
    private static (double Start, double End) ResolveTargetZone(string role, double duration, int slotIndex)
    {
        if (duration <= 0.1)
        {
            // Tiny durations accept any start.
            return (0, double.MaxValue);
        }

        return role switch
        {
            "Hook" => (0, duration * 0.30),
            "Build" => (duration * 0.18, duration * 0.58),
            "Drop" => (duration * 0.34, duration * 0.78),
            "Recovery" => (duration * 0.52, duration * 0.92),
            "End hit" => (duration * 0.62, double.MaxValue),
            _ => (slotIndex * 0.8, double.MaxValue)
        };
    }

    /// <summary>
    /// Maps plan section names onto the role vocabulary used by scoring; unlisted names pass
    /// through unchanged and score with the default weights.
    /// </summary>
    private static string NormalizeRole(string name)
    {
        return name switch
        {
            "EndHit" => "End hit",
            "End hit" => "End hit",
            "Intro" => "Hook",
            "Drive" => "Drop",
            "" or null => "Shot",
            _ => name
        };
    }

    /// <summary>
    /// Returns the share of the shorter window covered by the intersection of two windows from the
    /// same clip; different paths or non-clips give 0.
    /// </summary>
    private static double OverlapRatio(BeatMusicMomentCandidate a, BeatMusicMomentCandidate b)
    {
        if (!string.Equals(a.SourcePath, b.SourcePath, StringComparison.OrdinalIgnoreCase) || a.Kind != "Clip" || b.Kind != "Clip")
        {
            return 0;
        }

        // Example: windows 2–6 and 5–7 intersect for 1 s; the shorter is 2 s, so the ratio is 0.5.
        var overlap = Math.Max(0, Math.Min(a.SourceEndSeconds, b.SourceEndSeconds) - Math.Max(a.SourceStartSeconds, b.SourceStartSeconds));
        // The 0.1 s floor keeps zero-length windows from dividing by zero.
        var denom = Math.Max(0.1, Math.Min(a.SourceEndSeconds - a.SourceStartSeconds, b.SourceEndSeconds - b.SourceStartSeconds));
        return Math.Clamp(overlap / denom, 0, 1);
    }

    /// <summary>
    /// True when any earlier pick, not just the latest, uses the same path and starts within the
    /// tolerance; Kind and window length are ignored.
    /// </summary>
    private static bool RecentlyUsedSameWindow(
        BeatMusicMomentCandidate candidate,
        IReadOnlyList<BeatMusicMomentCandidate> used,
        double tolerance)
    {
        return used.Any(x => string.Equals(x.SourcePath, candidate.SourcePath, StringComparison.OrdinalIgnoreCase) &&
                             Math.Abs(x.SourceStartSeconds - candidate.SourceStartSeconds) <= tolerance);
    }

    /// <summary>
    /// Deterministic bonus in [0, 0.22] that depends on path, start, slot and reroll seed, so
    /// NewScene rerolls shuffle near-equal candidates.
    /// </summary>
    private static double DiversityBoost(BeatMusicMomentCandidate candidate, int slotIndex, int seed)
    {
        return ((StableSeed(candidate.SourcePath, candidate.SourceStartSeconds, slotIndex, seed) % 1000) / 999.0) * 0.22;
    }

    /// <summary>
    /// Returns a preferred source time for a slot: the variant selects a band of width max(2,
    /// duration/5) and a seeded fraction chooses a point inside it.
    /// </summary>
    private static double VariantOffset(string variantName, int seed, int slotIndex, double duration)
    {
        var variantIndex = variantName switch
        {
            "Variant A" => 0,
            "Variant B" => 1,
            "Variant C" => 2,
            "Variant D" => 3,
            _ => 2
        };
        // Example: Variant C with duration 20 gives band width 4, so the result lies between 8 and
        // 12 s. Unknown variants use the same band as C.
        var useful = Math.Max(2.0, duration / 5.0);
        return variantIndex * useful + (StableSeed(seed, slotIndex) % 1000) / 999.0 * useful;
    }

    /// <summary>
    /// XOR-then-multiply hash over the characters of each part's invariant-culture text, so culture
    /// settings do not change seeds. Parts are joined without separators, and null parts add
    /// nothing.
    /// </summary>
    private static int StableSeed(params object[] parts)
    {
        unchecked
        {
            var hash = 216613626;
            foreach (var part in parts)
            {
                var text = Convert.ToString(part, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
                foreach (var ch in text)
                {
                    hash = (hash ^ ch) * 16777619;
                }
            }

            // Math.Abs(int.MinValue) would throw, so that value maps to 0; every other result is
            // non-negative, which callers rely on when taking % 1000.
            return Math.Abs(hash == int.MinValue ? 0 : hash);
        }
    }

    /// <summary>
    /// Tries, in order, phrase-backed slots from move analysis and then a coarse peak-centred
    /// fallback, returning an empty list if both yield nothing.
    /// </summary>
    private static IReadOnlyList<BeatMusicMediaSlot> TryPlanPerformanceMovePhrases(
        BeatMusicCardData data,
        IReadOnlyList<BeatMusicMomentCandidate> candidates,
        string sceneMode,
        double duration,
        IReadOnlyList<double> beats,
        BeatMusicDanceSourceProfile profile)
    {
        var strategy = ResolvePhraseStrategyFromSceneMode(sceneMode);
        // An empty timeline, possible only when every slot is shorter than 0.65 s, ends the
        // attempt before any file analysis.
        var timeline = BuildMovePhraseTimeline(data, strategy, sceneMode, duration, profile);
        if (timeline.Count == 0)
        {
            return Array.Empty<BeatMusicMediaSlot>();
        }

        // The pool is lazy; sorting here runs the file checks and phrase analysis.
        var phrasePool = BuildMovePhrasePool(candidates, strategy)
            .OrderByDescending(x => x.Score)
            .ToList();
        if (phrasePool.Count > 0)
        {
            var selected = SelectMovePhraseWindows(phrasePool, strategy, timeline.Count, data).ToList();
            if (selected.Count > 0)
            {
                return BuildPhraseBackedSlots(data, selected, timeline, strategy, sceneMode, duration);
            }
        }

        var fallbackSlots = BuildCoarsePhraseFallback(data, candidates, timeline, sceneMode, duration).ToList();
        if (fallbackSlots.Count > 0)
        {
            LogMovePhrasePlanner(data, sceneMode, "CoarseCandidatePhrase", fallbackSlots.Count, 0, duration, fallbackSlots.Count(x => x.IsWeakSpot));
            return fallbackSlots;
        }

        return Array.Empty<BeatMusicMediaSlot>();
    }

    /// <summary>
    /// Lazily yields one scored phrase per useful detected move phrase, grouping clip candidates by
    /// path case-insensitively and skipping paths whose files do not exist.
    /// </summary>
    private static IEnumerable<MovePhraseCandidate> BuildMovePhrasePool(
        IReadOnlyList<BeatMusicMomentCandidate> candidates,
        BeatMusicMovePhraseStrategy strategy)
    {
        var clipCandidates = candidates
            .Where(x => x.Kind == "Clip" && !string.IsNullOrWhiteSpace(x.SourcePath))
            .ToList();
        foreach (var source in clipCandidates.GroupBy(x => x.SourcePath, StringComparer.OrdinalIgnoreCase))
        {
            var path = source.Key;
            if (!File.Exists(path))
            {
                continue;
            }

            // Clip length comes from probing the file, or from the largest candidate end when
            // probing gives 0.35 s or less.
            var clipDuration = ResolveCandidateClipDuration(path, source.ToList());
            var phrases = BeatMusicMovePhraseAnalyzer.Analyze(path, clipDuration)
                .Where(x => IsUsefulPerformancePhrase(x, strategy, BeatMusicDanceSourceProfiler.AnalyzeWindow(path, 0, clipDuration)));
            foreach (var phrase in phrases)
            {
                // The related candidate is the one whose action peak, or start when no peak is
                // set, lies nearest the phrase peak; its semantic scores feed the phrase score and
                // it later serves as the slot template.
                var related = source
                    .OrderBy(x => Math.Abs((x.ActionPeakSeconds > 0.05 ? x.ActionPeakSeconds : x.SourceStartSeconds) - phrase.PeakSeconds))
                    .FirstOrDefault();
                // Score is the analyzer's strategy score plus small semantic boosts minus 0.18 of
                // phrase risk, clamped to [0, 2].
                var score = BeatMusicMovePhraseAnalyzer.ScoreForStrategy(phrase, strategy) +
                            (related?.SemanticActionScore ?? 0) * 0.16 +
                            (related?.SemanticImpactScore ?? 0) * 0.12 -
                            phrase.RiskScore * 0.18;
                yield return new MovePhraseCandidate(path, phrase, related, clipDuration, Math.Clamp(score, 0, 2));
            }
        }
    }

    /// <summary>
    /// Greedily takes the highest-scoring phrases while keeping peaks from the same file at least
    /// strictGap seconds apart, stopping at targetCount.
    /// </summary>
    private static IReadOnlyList<MovePhraseCandidate> SelectMovePhraseWindows(
        IReadOnlyList<MovePhraseCandidate> pool,
        BeatMusicMovePhraseStrategy strategy,
        int targetCount,
        BeatMusicCardData data)
    {
        var selected = new List<MovePhraseCandidate>();
        var strictGap = strategy switch
        {
            BeatMusicMovePhraseStrategy.FlowCut => 2.8,
            BeatMusicMovePhraseStrategy.CleanHighlight => 4.0,
            _ => 2.15
        };
        // A seeded jitter of at most 0.035 reorders near-equal phrases between rerolls without
        // overriding clear score gaps.
        foreach (var item in pool.OrderByDescending(x => x.Score + StablePhraseJitter(x, data)))
        {
            // Example with FlowCut's 2.8 s gap: peaks at 5.0 and 7.5 s in the same file are 2.5 s
            // apart, so the second is skipped.
            if (selected.Any(x => string.Equals(x.SourcePath, item.SourcePath, StringComparison.OrdinalIgnoreCase) &&
                                  Math.Abs(x.Phrase.PeakSeconds - item.Phrase.PeakSeconds) < strictGap))
            {
                continue;
            }

            selected.Add(item);
            if (selected.Count >= targetCount)
            {
                break;
            }
        }

        if (selected.Count == 0 && pool.Count > 0)
        {
            selected.Add(pool[0]);
        }

        // Returning in phrase start order makes the slots play in source order rather than score
        // order.
        return selected.OrderBy(x => x.Phrase.StartSeconds).ToList();
    }

    /// <summary>
    /// Turns selected phrases into slots, cutting each phrase's source window to the slot length
    /// and raising the template's scores with the phrase's own measurements.
    /// </summary>
    private static IReadOnlyList<BeatMusicMediaSlot> BuildPhraseBackedSlots(
        BeatMusicCardData data,
        IReadOnlyList<MovePhraseCandidate> selected,
        IReadOnlyList<MovePhraseTimelineSlot> timeline,
        BeatMusicMovePhraseStrategy strategy,
        string sceneMode,
        double duration)
    {
        var slots = new List<BeatMusicMediaSlot>();
        var used = new List<BeatMusicMomentCandidate>();
        // One phrase or a SingleTake mode collapses the output to a single slot spanning the whole
        // duration.
        var singleTake = selected.Count == 1 || sceneMode.Contains("SingleTake", StringComparison.OrdinalIgnoreCase);
        var effectiveTimeline = singleTake
            ? new[] { new MovePhraseTimelineSlot(0, 0, duration, ResolveRole(data, duration * 0.5, duration)) }
            : timeline.Take(selected.Count).ToArray();
        for (var i = 0; i < effectiveTimeline.Length; i++)
        {
            var item = selected[Math.Min(i, selected.Count - 1)];
            var slotInfo = effectiveTimeline[i];
            // Slots shorter than 0.65 s are stretched to 0.65 s of source.
            var slotLength = Math.Max(0.65, slotInfo.End - slotInfo.Start);
            var sourceIn = ResolvePhraseSourceIn(item.Phrase, slotLength, item.ClipDuration, strategy);
            // In SingleTake modes a clip at most 1.25 s longer than the output plays from its
            // start instead of being centred on the phrase.
            if (sceneMode.Contains("SingleTake", StringComparison.OrdinalIgnoreCase) &&
                item.ClipDuration <= duration + 1.25)
            {
                sourceIn = 0;
            }

            // Without a related candidate, a candidate is synthesised from the phrase's own
            // scores.
            var template = item.Template ?? CreateCandidateFromPhrase(item);
            // The clone is a new object, so the field changes below do not touch the shared
            // template; its end is clamped to the clip length.
            var selectedCandidate = CloneForWindow(template, sourceIn, Math.Min(item.ClipDuration, sourceIn + slotLength), "move-phrase-v1");
            selectedCandidate.ActionPeakSeconds = item.Phrase.PeakSeconds;
            selectedCandidate.MotionIntensity = Math.Max(selectedCandidate.MotionIntensity, item.Phrase.MotionQualityScore);
            selectedCandidate.ActionScore = Math.Max(selectedCandidate.ActionScore, item.Phrase.MotionQualityScore * 0.82);
            selectedCandidate.DropScore = Math.Max(selectedCandidate.DropScore, item.Phrase.BeatFitScore);
            // Loop risk can only fall here, taking the lower of candidate and phrase risk.
            selectedCandidate.LoopRisk = Math.Min(selectedCandidate.LoopRisk, item.Phrase.RiskScore);
            selectedCandidate.Reason = $"MovePhraseV1; mode={sceneMode}; strategy={strategy}; phrase={item.Phrase.StartSeconds:0.00}-{item.Phrase.EndSeconds:0.00}; peak={item.Phrase.PeakSeconds:0.00}; durationPreserved={slotLength:0.00}. {item.Phrase.Reason}";
            used.Add(selectedCandidate);
            // Each clone is added to `used` before ToSlot, so overlap is measured against every
            // phrase window picked so far.
            var slot = ToSlot(selectedCandidate, slotInfo.Role, i, slotInfo.Start, slotInfo.End, used, "move-phrase-v1") with
            {
                EvidenceReason = $"MovePhraseV1 selected before beat lock; ContextPreserved=true; {selectedCandidate.Reason}",
                IsWeakSpot = item.Phrase.EffectSafetyScore < 0.38 || item.Phrase.RiskScore > 0.72,
                ClipMotionIntensity = Math.Max(selectedCandidate.MotionIntensity, item.Phrase.MotionQualityScore),
                ClipActionPeakSeconds = Math.Round(item.Phrase.PeakSeconds, 3),
                ClipDropAlignmentConfidence = Math.Max(selectedCandidate.DropScore, item.Phrase.BeatFitScore),
                ClipLoopSafetyScore = Math.Clamp(1.0 - item.Phrase.RiskScore, 0, 1),
                ClipTrimSafetyScore = item.Phrase.CompletenessScore
            };
            slots.Add(slot);
        }

        LogMovePhrasePlanner(data, sceneMode, singleTake ? "SingleStrongPhrase" : "MultiPhrase", slots.Count, selected.Count, duration, slots.Count(x => x.IsWeakSpot));
        return slots;
    }

    /// <summary>
    /// Lazily yields up to three slots, or one full-length slot in Clean modes, each cut from a
    /// candidate window centred near its peak when phrase analysis gave nothing usable.
    /// </summary>
    private static IEnumerable<BeatMusicMediaSlot> BuildCoarsePhraseFallback(
        BeatMusicCardData data,
        IReadOnlyList<BeatMusicMomentCandidate> candidates,
        IReadOnlyList<MovePhraseTimelineSlot> timeline,
        string sceneMode,
        double duration)
    {
        var used = new List<BeatMusicMomentCandidate>();
        // Candidates are ranked by scene score minus 0.45 of loop risk, and that order is what the
        // chooser's pool receives.
        var ordered = candidates
            .Where(x => x.Kind == "Clip" && !string.IsNullOrWhiteSpace(x.SourcePath))
            .OrderByDescending(x => PerformanceSceneScore(data, x, sceneMode) - x.LoopRisk * 0.45)
            .ToList();
        if (ordered.Count == 0)
        {
            yield break;
        }

        var reduced = timeline.Count > 3
            ? timeline.Take(3).ToList()
            : timeline.ToList();
        if (sceneMode.Contains("Clean", StringComparison.OrdinalIgnoreCase))
        {
            reduced = new List<MovePhraseTimelineSlot>
            {
                new(0, 0, duration, ResolveRole(data, duration * 0.5, duration))
            };
        }

        for (var i = 0; i < reduced.Count; i++)
        {
            var slotInfo = reduced[i];
            var selected = ChoosePerformanceSceneCandidate(data, ordered, used, slotInfo.Role, slotInfo.Index, sceneMode, duration);
            var slotLength = Math.Max(0.65, slotInfo.End - slotInfo.Start);
            // Without an action peak the window centres on the middle of the candidate's own span.
            var peak = selected.ActionPeakSeconds > 0.05 ? selected.ActionPeakSeconds : selected.SourceStartSeconds + (selected.SourceEndSeconds - selected.SourceStartSeconds) * 0.5;
            var clipDuration = ResolveCandidateClipDuration(selected.SourcePath, ordered.Where(x => string.Equals(x.SourcePath, selected.SourcePath, StringComparison.OrdinalIgnoreCase)).ToList());
            // The peak is placed 45% into the window. Example: peak 8 s, slot 5 s and clip 20 s
            // give a start of 5.75 s, clamped to at most 14.98 s.
            var windowStart = Math.Clamp(peak - slotLength * 0.45, 0, Math.Max(0, clipDuration - slotLength - 0.02));
            var window = CloneForWindow(selected, windowStart, Math.Min(clipDuration, windowStart + slotLength), "coarse-phrase-fallback-v1");
            window.Reason = $"CoarsePhraseFallbackV1; no reliable pose/move phrases; preserved {slotLength:0.00}s context around candidate peak. {selected.Reason}";
            // `used` holds the cut windows, not the original candidates, so later picks are
            // checked against what was actually placed.
            used.Add(window);
            yield return ToSlot(window, slotInfo.Role, i, slotInfo.Start, slotInfo.End, used, "coarse-phrase-fallback-v1") with
            {
                EvidenceReason = $"CoarsePhraseFallbackV1 used because MovePhraseAnalyzer had low confidence; no 1-2s fragments. {window.Reason}",
                IsWeakSpot = IsWeakPerformanceMoment(window, sceneMode)
            };
        }
    }

    /// <summary>
    /// Splits the output into one to three long, roughly equal slots according to the strategy, so
    /// phrases keep their context.
    /// </summary>
    private static List<MovePhraseTimelineSlot> BuildMovePhraseTimeline(
        BeatMusicCardData data,
        BeatMusicMovePhraseStrategy strategy,
        string sceneMode,
        double duration,
        BeatMusicDanceSourceProfile profile)
    {
        // Short single-take sources and SingleTake modes get one slot for the whole output.
        if (profile.IsShortSingleTakeDance || sceneMode.Contains("SingleTake", StringComparison.OrdinalIgnoreCase))
        {
            return new List<MovePhraseTimelineSlot>
            {
                new(0, 0, Math.Round(duration, 3), ResolveRole(data, duration * 0.5, duration))
            };
        }

        var slotCount = strategy switch
        {
            BeatMusicMovePhraseStrategy.CleanHighlight => 1,
            BeatMusicMovePhraseStrategy.FlowCut => duration >= 10 ? 2 : 1,
            _ => duration >= 21 ? 3 : duration >= 10 ? 2 : 1
        };
        var minimum = strategy switch
        {
            BeatMusicMovePhraseStrategy.FlowCut => 5.2,
            BeatMusicMovePhraseStrategy.CleanHighlight => duration,
            _ => 4.2
        };
        // Slots are dropped until each is at least `minimum` long. Example: FlowCut at 10 s starts
        // with 2 slots, but 5 s is under 5.2, so 1 slot remains.
        while (slotCount > 1 && duration / slotCount < minimum)
        {
            slotCount--;
        }

        var slots = new List<MovePhraseTimelineSlot>();
        var cursor = 0.0;
        for (var i = 0; i < slotCount; i++)
        {
            var remaining = duration - cursor;
            var slotsLeft = slotCount - i;
            // After that loop the even share is at least `minimum`, so slots come out equal and
            // the last one takes any remainder; HypeCut at 25 s gives three slots of about 8.33 s.
            var length = i == slotCount - 1
                ? remaining
                : Math.Max(minimum, remaining / slotsLeft);
            var end = Math.Min(duration, cursor + length);
            var role = ResolveRole(data, (cursor + end) * 0.5, duration);
            slots.Add(new MovePhraseTimelineSlot(i, Math.Round(cursor, 3), Math.Round(end, 3), role));
            cursor = end;
        }

        // Slots shorter than 0.65 s are dropped, which can leave the list empty for very short
        // outputs.
        return slots.Where(x => x.End - x.Start >= 0.65).ToList();
    }

    /// <summary>
    /// Checks are ordered, so "Clean" wins over "Flow": "SingleTakeCleanFlow" becomes
    /// CleanHighlight while "SingleTakeGlowFlow" becomes FlowCut. Modes matching none, such as
    /// "LoopRescueMontage", fall to HypeCut.
    /// </summary>
    private static BeatMusicMovePhraseStrategy ResolvePhraseStrategyFromSceneMode(string sceneMode)
    {
        if (sceneMode.Contains("Clean", StringComparison.OrdinalIgnoreCase)) return BeatMusicMovePhraseStrategy.CleanHighlight;
        if (sceneMode.Contains("Flow", StringComparison.OrdinalIgnoreCase)) return BeatMusicMovePhraseStrategy.FlowCut;
        if (sceneMode.Contains("Impact", StringComparison.OrdinalIgnoreCase)) return BeatMusicMovePhraseStrategy.ImpactCut;
        return BeatMusicMovePhraseStrategy.HypeCut;
    }

    /// <summary>
    /// Rejects phrases that rest entirely on fallback moves, footwork the profile disallows, or low
    /// risk, motion, visibility or effect-safety scores. FlowCut and SingleTakeCinematic use the
    /// stricter thresholds.
    /// </summary>
    private static bool IsUsefulPerformancePhrase(
        BeatMusicMovePhrase phrase,
        BeatMusicMovePhraseStrategy strategy,
        BeatMusicDanceSourceProfile profile)
    {
        var compactStrategy = strategy is BeatMusicMovePhraseStrategy.FlowCut or BeatMusicMovePhraseStrategy.SingleTakeCinematic;
        if (phrase.Moves.All(x => x.IsFallbackBacked)) return false;
        if (phrase.Category == "Footwork" && !profile.FootworkAllowed) return false;
        var minimumDuration = profile.IsShortSingleTakeDance ? 2.45 : compactStrategy ? 1.95 : 1.7;
        // A minimum phrase length is enforced only for sources that are not short single-take
        // dances: 1.95 s for compact strategies, 1.7 s otherwise.
        if (phrase.DurationSeconds < minimumDuration && !profile.IsShortSingleTakeDance) return false;
        if (phrase.RiskScore > (compactStrategy ? 0.74 : 0.84)) return false;
        // Low motion rejects a phrase only when visibility is also below 0.36.
        if (phrase.MotionQualityScore < (compactStrategy ? 0.22 : 0.14) && phrase.VisibilityScore < 0.36) return false;
        return phrase.EffectSafetyScore >= (compactStrategy ? 0.30 : 0.24);
    }

    /// <summary>
    /// Picks the source in-point so the phrase peak lands at a strategy-specific fraction of the
    /// slot, then shifts the window to keep the phrase's start or end inside.
    /// </summary>
    private static double ResolvePhraseSourceIn(
        BeatMusicMovePhrase phrase,
        double slotLength,
        double clipDuration,
        BeatMusicMovePhraseStrategy strategy)
    {
        var peakAnchor = strategy == BeatMusicMovePhraseStrategy.ImpactCut ? 0.54 : strategy == BeatMusicMovePhraseStrategy.FlowCut ? 0.42 : 0.46;
        var raw = phrase.PeakSeconds - slotLength * peakAnchor;
        // Example: peak 10 s, slot 4 s and HypeCut's 0.46 give raw 8.16. A phrase ending at 12 s
        // exceeds 8.16 + 3.82, so raw becomes 12 - 4 + 0.22 = 8.22. The end rule runs last and
        // wins if both apply.
        if (phrase.StartSeconds < raw + 0.18) raw = phrase.StartSeconds - 0.22;
        if (phrase.EndSeconds > raw + slotLength - 0.18) raw = phrase.EndSeconds - slotLength + 0.22;
        // The result is clamped so the window stays inside the clip with 0.02 s to spare, then
        // rounded to milliseconds.
        return Math.Round(Math.Clamp(raw, 0, Math.Max(0, clipDuration - slotLength - 0.02)), 3);
    }

    /// <summary>
    /// Builds a clip candidate whose window and scores come from the phrase; the ID is a hex
    /// StableSeed of path and peak, so the same phrase gets the same ID. Semantic fields keep their
    /// defaults.
    /// </summary>
    private static BeatMusicMomentCandidate CreateCandidateFromPhrase(MovePhraseCandidate item)
    {
        return new BeatMusicMomentCandidate
        {
            CandidateId = "phrase_" + StableSeed(item.SourcePath, item.Phrase.PeakSeconds).ToString("x"),
            SourcePath = item.SourcePath,
            Kind = "Clip",
            SourceStartSeconds = item.Phrase.StartSeconds,
            SourceEndSeconds = item.Phrase.EndSeconds,
            BaseScore = item.Phrase.EffectSafetyScore,
            ActionScore = item.Phrase.MotionQualityScore,
            DropScore = item.Phrase.BeatFitScore,
            HookScore = item.Phrase.VisibilityScore,
            EndHitScore = item.Phrase.CompletenessScore,
            LoopRisk = item.Phrase.RiskScore,
            FlashRisk = Math.Clamp(1.0 - item.Phrase.EffectSafetyScore, 0, 1),
            AnchorX = 0.5,
            AnchorY = ResolveAnchorY(item.Phrase.TargetRegion),
            MotionIntensity = item.Phrase.MotionQualityScore,
            ActionPeakSeconds = item.Phrase.PeakSeconds,
            Reason = item.Phrase.Reason
        };
    }

    private static double ResolveCandidateClipDuration(string path, IReadOnlyList<BeatMusicMomentCandidate> candidates)
    {
        if (!string.IsNullOrWhiteSpace(path))
        {
            var actual = BeatMusicFlowModeService.ResolveVideoDurationSeconds(path);
            if (actual > 0.35)
            {
                return actual;
            }
        }

        // DefaultIfEmpty makes an empty list yield one null, read as 0, so the result is at least
        // 1.0 s.
        return Math.Max(1.0, candidates.DefaultIfEmpty().Max(x => x?.SourceEndSeconds ?? 0));
    }

    /// <summary>
    /// Maps the phrase's target region to the vertical anchor carried into the slot; regions not
    /// listed use 0.5.
    /// </summary>
    private static double ResolveAnchorY(BeatMusicDanceTargetRegion region)
    {
        return region switch
        {
            BeatMusicDanceTargetRegion.UpperBody or BeatMusicDanceTargetRegion.Arms => 0.36,
            BeatMusicDanceTargetRegion.Core => 0.56,
            BeatMusicDanceTargetRegion.Hips => 0.62,
            BeatMusicDanceTargetRegion.Feet => 0.82,
            BeatMusicDanceTargetRegion.LowerBody => 0.74,
            _ => 0.5
        };
    }

    /// <summary>
    /// Returns a deterministic value in [0, 0.035] from path, peak, reroll seed and generation.
    /// </summary>
    private static double StablePhraseJitter(MovePhraseCandidate item, BeatMusicCardData data)
    {
        return (StableSeed(item.SourcePath, item.Phrase.PeakSeconds, data.SceneRerollSeed, data.VariationGeneration) % 1000) / 999.0 * 0.035;
    }

    /// <summary>
    /// Sends one throttled information event keyed "BEAT_MOVE_PHRASE_CUT_READY" with the
    /// phrase-planning counts, using a logger tagged with this class.
    /// </summary>
    private static void LogMovePhrasePlanner(BeatMusicCardData data, string sceneMode, string mode, int slots, int phrases, double duration, int weakSlots)
    {
        RalmeDor.Core.Diagnostics.ObvovoLogThrottle.Information(
            Serilog.Log.ForContext(typeof(BeatMusicDistributionPlanner)),
            "BEAT_MOVE_PHRASE_CUT_READY",
            "[BEAT_MOVE_PHRASE_CUT_READY] Variant={Variant} Intent={Intent} SceneMode={SceneMode} Mode={Mode} Slots={Slots} Phrases={Phrases} Duration={Duration:0.00} WeakSlots={WeakSlots} NoTinyFragments=true",
            data.SelectedVariant,
            data.VariationIntent,
            sceneMode,
            mode,
            slots,
            phrases,
            duration,
            weakSlots);
    }

    /// <summary>
    /// Needs at least one candidate and one clip path; then any of a variant other than A, a rescue
    /// intent or a risky best clip turns scene intelligence on.
    /// </summary>
    private static bool ShouldUsePerformanceSceneIntelligence(
        BeatMusicCardData data,
        IReadOnlyList<BeatMusicMomentCandidate> candidates,
        double duration)
    {
        if (candidates.Count == 0 || data.ClipPaths.Count == 0)
        {
            return false;
        }

        return BeatMusicVariantStrategy.Resolve(data.SelectedVariant).VariantName != "Variant A" ||
               IsSceneRescueIntent(data) ||
               HasUnsafePerformanceLockRisk(candidates, duration);
    }

    /// <summary>
    /// Resolves a dance profile, scene mode and slot count, builds beat-snapped slots with
    /// performance roles, and fills them with move phrases when possible or per-slot scene scoring
    /// otherwise.
    /// </summary>
    private static IReadOnlyList<BeatMusicMediaSlot> PlanPerformanceSceneIntelligence(
        BeatMusicCardData data,
        IReadOnlyList<BeatMusicMomentCandidate> candidates,
        double duration,
        IReadOnlyList<double> beats)
    {
        var variant = BeatMusicVariantStrategy.Resolve(data.SelectedVariant);
        var danceProfile = ResolvePerformanceDanceProfile(data, candidates, duration);
        var sceneMode = ResolvePerformanceSceneMode(data, variant.VariantName, danceProfile);
        var slotCount = ResolvePerformanceSceneSlotCount(sceneMode, duration, danceProfile);
        // Boundaries and roles are computed up front but only used by the greedy pass below;
        // phrase planning builds its own timeline.
        var boundaries = ResolveSlotBoundaries(beats, duration, slotCount, data.RhythmRerollSeed, data.VariationIntent);
        var planned = new List<PlannedSlot>();
        for (var i = 0; i < boundaries.Count - 1; i++)
        {
            var start = boundaries[i];
            var end = boundaries[i + 1];
            planned.Add(new PlannedSlot(i, start, end, ResolvePerformanceRole(data, sceneMode, i, boundaries.Count - 1, (start + end) * 0.5, duration)));
        }

        // If the filtered pool comes back empty, every clip with a path is used instead.
        var pool = BuildPerformanceCandidatePool(data, candidates, sceneMode);
        if (pool.Count == 0)
        {
            pool = candidates.Where(x => x.Kind == "Clip" && !string.IsNullOrWhiteSpace(x.SourcePath)).ToList();
        }

        if (pool.Count == 0)
        {
            return PlanPerformanceClip(data, candidates, duration);
        }

        var phrasePlan = TryPlanPerformanceMovePhrases(data, pool, sceneMode, duration, beats, danceProfile);
        if (phrasePlan.Count > 0)
        {
            return phrasePlan;
        }

        var used = new List<BeatMusicMomentCandidate>();
        var selected = new Dictionary<int, BeatMusicMomentCandidate>();
        // Slots are filled in index order and each pick joins `used`, so later slots avoid
        // overlapping or repeating earlier ones.
        foreach (var slot in planned.OrderBy(x => x.Index))
        {
            var candidate = ChoosePerformanceSceneCandidate(data, pool, used, slot.Role, slot.Index, sceneMode, duration);
            used.Add(candidate);
            selected[slot.Index] = candidate;
        }

        var result = planned
            .OrderBy(x => x.Index)
            .Select(slot => ToSlot(selected[slot.Index], slot.Role, slot.Index, slot.Start, slot.End, used, sceneMode) with
            {
                EvidenceReason = $"Performance Scene Intelligence: mode={sceneMode}; variant={variant.CreatorLabel}; video moment selected before beat lock. {selected[slot.Index].Reason}",
                IsWeakSpot = IsWeakPerformanceMoment(selected[slot.Index], sceneMode)
            })
            .ToList();
        // Logging runs after the slots are built so the counts reflect the final picks.
        LogPerformanceSceneIntelligence(data, sceneMode, candidates, pool, used, result);
        return result;
    }

    /// <summary>
    /// Keeps clips with enough energy and low enough loop and boring scores, with stricter limits
    /// for Hype and Impact modes, ranked by scene score.
    /// </summary>
    private static List<BeatMusicMomentCandidate> BuildPerformanceCandidatePool(
        BeatMusicCardData data,
        IReadOnlyList<BeatMusicMomentCandidate> candidates,
        string sceneMode)
    {
        var strongModes = sceneMode.Contains("Hype", StringComparison.OrdinalIgnoreCase) || sceneMode.Contains("Impact", StringComparison.OrdinalIgnoreCase);
        var minEnergy = strongModes ? 0.38 : 0.28;
        var maxLoop = strongModes ? 0.78 : 0.86;
        var maxBoring = strongModes ? 0.68 : 0.78;
        var filtered = candidates
            .Where(x => x.Kind == "Clip" && !string.IsNullOrWhiteSpace(x.SourcePath))
            .Where(x => MomentEnergy(x) >= minEnergy)
            .Where(x => x.LoopRisk <= maxLoop)
            .Where(x => x.SemanticBoringScore <= maxBoring || x.SemanticConfidence < 0.20)
            .OrderByDescending(x => PerformanceSceneScore(data, x, sceneMode))
            .ThenBy(x => x.SourceStartSeconds)
            .ToList();
        // If fewer than three clips survive the filters, all clips with a path are ranked instead,
        // so a strict filter never starves the slots.
        if (filtered.Count >= 3)
        {
            return filtered;
        }

        return candidates
            .Where(x => x.Kind == "Clip" && !string.IsNullOrWhiteSpace(x.SourcePath))
            .OrderByDescending(x => PerformanceSceneScore(data, x, sceneMode))
            .ThenBy(x => x.SourceStartSeconds)
            .ToList();
    }

    /// <summary>
    /// Like ChooseCandidate, but scored with scene score, part of the role fit, a zone bonus and a
    /// diversity penalty, with an overlap limit chosen by mode and intent.
    /// </summary>
    private static BeatMusicMomentCandidate ChoosePerformanceSceneCandidate(
        BeatMusicCardData data,
        IReadOnlyList<BeatMusicMomentCandidate> candidates,
        IReadOnlyList<BeatMusicMomentCandidate> used,
        string role,
        int slotIndex,
        string sceneMode,
        double duration)
    {
        // Flow modes allow 42% overlap and others 20%; rescue intents override both with 12%.
        var maxOverlap = sceneMode.Contains("Flow", StringComparison.OrdinalIgnoreCase) ? 0.42 : 0.20;
        if (IsSceneRescueIntent(data))
        {
            maxOverlap = 0.12;
        }

        var target = ResolveTargetZone(role, duration, slotIndex);
        var scored = candidates
            .Select(x => new ScoredCandidate(
                x,
                used.Select(u => OverlapRatio(x, u)).DefaultIfEmpty(0).Max(),
                PerformanceSceneScore(data, x, sceneMode) + SemanticRoleScore(x, role) * 0.32 + ZoneScore(x, target) - DiversityPenalty(x, used, slotIndex)))
            .OrderByDescending(x => x.Score)
            .ToList();
        // Same-window repetition uses a wider 0.85 s tolerance here than the 0.65 s in
        // ChooseCandidate.
        var strict = scored.FirstOrDefault(x => x.MaxOverlap <= maxOverlap && !RecentlyUsedSameWindow(x.Candidate, used, 0.85));
        return strict?.Candidate
            ?? scored.OrderBy(x => x.MaxOverlap).ThenByDescending(x => x.Score).FirstOrDefault()?.Candidate
            ?? candidates[slotIndex % candidates.Count];
    }

    /// <summary>
    /// Short single-take sources get SingleTake modes; otherwise montage or phrase modes. In both
    /// cases an explicit intent overrides the variant, and Variant C or unknown variants use the
    /// last arm.
    /// </summary>
    private static string ResolvePerformanceSceneMode(BeatMusicCardData data, string variantName, BeatMusicDanceSourceProfile profile)
    {
        if (profile.IsShortSingleTakeDance)
        {
            if (string.Equals(data.VariationIntent, "LessLoop", StringComparison.OrdinalIgnoreCase)) return "SingleTakeLoopSafe";
            if (string.Equals(data.VariationIntent, "MoreAction", StringComparison.OrdinalIgnoreCase)) return "SingleTakeCorePeak";
            if (string.Equals(data.VariationIntent, "BetterDrop", StringComparison.OrdinalIgnoreCase)) return "SingleTakeImpactHold";
            if (string.Equals(data.VariationIntent, "Cleaner", StringComparison.OrdinalIgnoreCase)) return "SingleTakeCleanFlow";
            return variantName switch
            {
                "Variant A" => "SingleTakeCleanFlow",
                "Variant B" => "SingleTakeGlowFlow",
                "Variant D" => "SingleTakeCinematicFlow",
                _ => "SingleTakeCorePeak"
            };
        }

        if (string.Equals(data.VariationIntent, "LessLoop", StringComparison.OrdinalIgnoreCase)) return "LoopRescueMontage";
        if (string.Equals(data.VariationIntent, "MoreAction", StringComparison.OrdinalIgnoreCase)) return "HypeMotionMontage";
        if (string.Equals(data.VariationIntent, "BetterDrop", StringComparison.OrdinalIgnoreCase)) return "ImpactPeakMontage";
        if (string.Equals(data.VariationIntent, "Cleaner", StringComparison.OrdinalIgnoreCase)) return "CleanPhrase";
        return variantName switch
        {
            "Variant A" => "CleanPhrase",
            "Variant B" => "FlowPhrase",
            "Variant D" => "ImpactPeakMontage",
            _ => "HypeMotionMontage"
        };
    }

    /// <summary>
    /// Returns the number of montage slots: 1 for single-take and Clean, 1 or 2 for Flow, otherwise
    /// duration / 2.8 clamped to 2–4 up to 8 s or 2–6 above.
    /// </summary>
    private static int ResolvePerformanceSceneSlotCount(string sceneMode, double duration, BeatMusicDanceSourceProfile profile)
    {
        if (profile.IsShortSingleTakeDance || sceneMode.Contains("SingleTake", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        var maxSlots = duration <= 8 ? 4 : 6;
        if (sceneMode.Contains("Clean", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        if (sceneMode.Contains("Flow", StringComparison.OrdinalIgnoreCase))
        {
            return duration <= 8 ? 1 : 2;
        }

        // Example: 14 s gives 5. At 7 s, 2.5 rounds to the even 2, and the clamp keeps it there.
        return Math.Clamp((int)Math.Round(duration / 2.8), 2, maxSlots);
    }

    /// <summary>
    /// Impact modes make the second half of the slots drops, and Hype modes every odd slot; other
    /// slots use the normal role. Example: 5 Impact slots make indices 2, 3 and 4 drops.
    /// </summary>
    private static string ResolvePerformanceRole(BeatMusicCardData data, string sceneMode, int index, int count, double time, double duration)
    {
        if (sceneMode.Contains("Impact", StringComparison.OrdinalIgnoreCase) && index >= Math.Max(1, count / 2))
        {
            return "Drop";
        }

        if (sceneMode.Contains("Hype", StringComparison.OrdinalIgnoreCase) && index % 2 == 1)
        {
            return "Drop";
        }

        return ResolveRole(data, time, duration);
    }

    /// <summary>
    /// Blends base score, motion energy and a semantic blend, adds mode and NewScene boosts, then
    /// subtracts loop and stillness penalties. Each keyword in the mode adds its own boost
    /// independently.
    /// </summary>
    private static double PerformanceSceneScore(BeatMusicCardData data, BeatMusicMomentCandidate x, string sceneMode)
    {
        var motion = MomentEnergy(x);
        var semantic = x.SemanticImpactScore * 0.3 + x.SemanticActionScore * 0.34 + x.SemanticSubjectScore * 0.16 + (1 - x.SemanticBoringScore) * 0.2;
        var loopPenalty = x.LoopRisk * (sceneMode.Contains("LoopRescue", StringComparison.OrdinalIgnoreCase) ? 0.9 : 0.58);
        // Stillness is penalised in two steps: energy under 0.32 costs 0.34, and under 0.42 costs
        // 0.16.
        var stillPenalty = motion < 0.32 ? 0.34 : motion < 0.42 ? 0.16 : 0;
        var diversity = string.Equals(data.VariationIntent, "NewScene", StringComparison.OrdinalIgnoreCase)
            ? DiversityBoost(x, 0, data.SceneRerollSeed)
            : 0;
        var modeBoost = sceneMode.Contains("Impact", StringComparison.OrdinalIgnoreCase) ? x.DropScore * 0.26 + x.SemanticImpactScore * 0.22 : 0;
        modeBoost += sceneMode.Contains("Hype", StringComparison.OrdinalIgnoreCase) ? x.ActionScore * 0.24 + x.SemanticActionScore * 0.18 : 0;
        modeBoost += sceneMode.Contains("Clean", StringComparison.OrdinalIgnoreCase) ? x.SemanticSubjectScore * 0.18 + (1 - x.FlashRisk) * 0.12 : 0;
        return x.BaseScore * 0.38 + motion * 0.48 + semantic * 0.42 + diversity + modeBoost - loopPenalty - stillPenalty;
    }

    /// <summary>
    /// Energy uses the larger of motion intensity and 72% of the action score, plus semantic action
    /// and impact. Example: 0.5 and 0.9 give 0.648 × 0.46 = 0.298, plus 0.6 × 0.34 and 0.4 × 0.20
    /// for 0.582.
    /// </summary>
    private static double MomentEnergy(BeatMusicMomentCandidate x)
    {
        return Math.Clamp(Math.Max(x.MotionIntensity, x.ActionScore * 0.72) * 0.46 + x.SemanticActionScore * 0.34 + x.SemanticImpactScore * 0.20, 0, 1);
    }

    /// <summary>
    /// Hype and Impact modes use stricter limits on loop risk and energy; a boring score over 0.72
    /// marks any mode's moment weak.
    /// </summary>
    private static bool IsWeakPerformanceMoment(BeatMusicMomentCandidate x, string sceneMode)
    {
        var motion = MomentEnergy(x);
        var stricter = sceneMode.Contains("Hype", StringComparison.OrdinalIgnoreCase) || sceneMode.Contains("Impact", StringComparison.OrdinalIgnoreCase);
        return x.LoopRisk > (stricter ? 0.72 : 0.82) ||
               motion < (stricter ? 0.34 : 0.24) ||
               x.SemanticBoringScore > 0.72;
    }

    /// <summary>
    /// Ranks clips by base score, energy and loop risk; the best one triggers scene intelligence
    /// when its loop risk exceeds 0.62 or its energy is under 0.30, and any output longer than 5.5
    /// s triggers it by itself. No clips gives false.
    /// </summary>
    private static bool HasUnsafePerformanceLockRisk(IReadOnlyList<BeatMusicMomentCandidate> candidates, double duration)
    {
        var best = candidates
            .Where(x => x.Kind == "Clip")
            .OrderByDescending(x => x.BaseScore * 0.45 + MomentEnergy(x) * 0.55 - x.LoopRisk * 0.30)
            .FirstOrDefault();
        return best is not null && (best.LoopRisk > 0.62 || MomentEnergy(best) < 0.30 || duration > 5.5);
    }

    /// <summary>
    /// Only LessLoop, MoreAction, NewScene and BetterDrop count; Cleaner and NewRhythm do not.
    /// </summary>
    private static bool IsSceneRescueIntent(BeatMusicCardData data)
    {
        return string.Equals(data.VariationIntent, "LessLoop", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(data.VariationIntent, "MoreAction", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(data.VariationIntent, "NewScene", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(data.VariationIntent, "BetterDrop", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Flat 0.08 bonus when the source start falls inside the role's range; unlike ScoreCandidate's
    /// zone boost it applies to any Kind.
    /// </summary>
    private static double ZoneScore(BeatMusicMomentCandidate candidate, (double Start, double End) target)
    {
        return candidate.SourceStartSeconds >= target.Start && candidate.SourceStartSeconds <= target.End ? 0.08 : 0;
    }

    /// <summary>
    /// Sums 0.92 of the worst overlap, 0.42 for restarting within 0.9 s of a same-path pick, and
    /// 0.08 for starting more than 0.3 s before the last pick; that last check ignores the path.
    /// </summary>
    private static double DiversityPenalty(BeatMusicMomentCandidate candidate, IReadOnlyList<BeatMusicMomentCandidate> used, int slotIndex)
    {
        var overlap = used.Select(x => OverlapRatio(candidate, x)).DefaultIfEmpty(0).Max();
        var sourceUsed = used.Any(x => string.Equals(x.SourcePath, candidate.SourcePath, StringComparison.OrdinalIgnoreCase) &&
                                      Math.Abs(x.SourceStartSeconds - candidate.SourceStartSeconds) < 0.9);
        var order = used.LastOrDefault();
        return overlap * 0.92 + (sourceUsed ? 0.42 : 0) + (order is not null && candidate.SourceStartSeconds < order.SourceStartSeconds - 0.3 ? 0.08 : 0);
    }

    /// <summary>
    /// Copies every scoring field into a new candidate with a new source window, without changing
    /// the source object.
    /// </summary>
    private static BeatMusicMomentCandidate CloneForWindow(BeatMusicMomentCandidate source, double start, double end, string reason)
    {
        return new BeatMusicMomentCandidate
        {
            CandidateId = source.CandidateId,
            SourcePath = source.SourcePath,
            Kind = source.Kind,
            SourceStartSeconds = Math.Round(Math.Max(0, start), 3),
            SourceEndSeconds = Math.Round(Math.Max(start, end), 3),
            BaseScore = source.BaseScore,
            ActionScore = source.ActionScore,
            DropScore = source.DropScore,
            HookScore = source.HookScore,
            EndHitScore = source.EndHitScore,
            LoopRisk = source.LoopRisk,
            FlashRisk = source.FlashRisk,
            AnchorX = source.AnchorX,
            AnchorY = source.AnchorY,
            MotionIntensity = source.MotionIntensity,
            ActionPeakSeconds = source.ActionPeakSeconds,
            SemanticImpactScore = source.SemanticImpactScore,
            SemanticActionScore = source.SemanticActionScore,
            SemanticSubjectScore = source.SemanticSubjectScore,
            SemanticBoringScore = source.SemanticBoringScore,
            SemanticConfidence = source.SemanticConfidence,
            SemanticModelBacked = source.SemanticModelBacked,
            SemanticKey = source.SemanticKey,
            SemanticBundle = source.SemanticBundle,
            SemanticReason = source.SemanticReason,
            Reason = $"{reason}; inheritedLoopRisk={source.LoopRisk:0.00}; sourceWindow={start:0.00}-{end:0.00}. {source.Reason}"
        };
    }

    /// <summary>
    /// Summarises a scene-intelligence run in one throttled log event on the global logger.
    /// </summary>
    private static void LogPerformanceSceneIntelligence(
        BeatMusicCardData data,
        string sceneMode,
        IReadOnlyList<BeatMusicMomentCandidate> all,
        IReadOnlyList<BeatMusicMomentCandidate> pool,
        IReadOnlyList<BeatMusicMomentCandidate> used,
        IReadOnlyList<BeatMusicMediaSlot> slots)
    {
        // The still and loop counts are taken over all candidates with fixed thresholds,
        // separately from the pool's own filters.
        var stillRejected = all.Count(x => x.Kind == "Clip" && MomentEnergy(x) < 0.30);
        var loopRejected = all.Count(x => x.Kind == "Clip" && x.LoopRisk > 0.78);
        // Selected windows counts distinct path-and-start pairs with start rounded to 0.1 s, so
        // repeated picks count once.
        var distinctAnchors = used
            .Select(x => $"{x.SourcePath}@{x.SourceStartSeconds:0.0}")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        // The share of picks taken from the most-used source: 3 of 5 picks from one path gives
        // 0.60.
        var maxSourceShare = used.Count == 0 ? 0 : (double)used.GroupBy(x => x.SourcePath ?? string.Empty).Max(g => g.Count()) / used.Count;
        var avgMotion = used.Count == 0 ? 0 : used.Average(MomentEnergy);
        var avgLoop = used.Count == 0 ? 0 : used.Average(x => x.LoopRisk);
        RalmeDor.Core.Diagnostics.ObvovoLogThrottle.Information(
            Serilog.Log.Logger,
            "BEAT_PERFORMANCE_SCENE_INTELLIGENCE_OK",
            "[BEAT_PERFORMANCE_SCENE_INTELLIGENCE_OK] Variant={Variant} Intent={Intent} Mode={Mode} Slots={Slots} Pool={Pool} SelectedWindows={SelectedWindows} RejectedStill={RejectedStill} RejectedLoop={RejectedLoop} AvgMotion={AvgMotion:0.00} AvgLoopRisk={AvgLoop:0.00} MaxSourceShare={MaxSourceShare:0.00} WeakSlots={WeakSlots}",
            data.SelectedVariant,
            data.VariationIntent,
            sceneMode,
            slots.Count,
            pool.Count,
            distinctAnchors,
            stillRejected,
            loopRejected,
            avgMotion,
            avgLoop,
            maxSourceShare,
            slots.Count(x => x.IsWeakSpot));
    }

    /// <summary>
    /// Profiles the longest existing clip candidate, ranked next by subject plus action score, or
    /// else the first existing clip path on the card.
    /// </summary>
    private static BeatMusicDanceSourceProfile ResolvePerformanceDanceProfile(
        BeatMusicCardData data,
        IReadOnlyList<BeatMusicMomentCandidate> candidates,
        double duration)
    {
        var path = candidates
            .Where(x => x.Kind == "Clip" && !string.IsNullOrWhiteSpace(x.SourcePath) && File.Exists(x.SourcePath))
            .OrderByDescending(x => x.SourceEndSeconds - x.SourceStartSeconds)
            .ThenByDescending(x => x.SemanticSubjectScore + x.ActionScore)
            .Select(x => x.SourcePath)
            .FirstOrDefault()
            ?? data.ClipPaths.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x) && File.Exists(x));
        if (string.IsNullOrWhiteSpace(path))
        {
            // With no existing clip file, it returns a profile built from an empty path, the
            // output duration and zero values, without analyzing any file.
            return new BeatMusicDanceSourceProfile(string.Empty, 0, duration, false, 0, 0, 0, 0, 0);
        }

        var actual = BeatMusicFlowModeService.ResolveVideoDurationSeconds(path);
        // Probed durations are trusted only between 0.35 and 45 s; outside that range the output
        // duration is analysed instead.
        var sourceDuration = actual > 0.35 && actual <= 45 ? actual : duration;
        return BeatMusicDanceSourceProfiler.AnalyzeWindow(path, 0, sourceDuration);
    }

    /// <summary>
    /// A slot on the output timeline in seconds, with its position in order and its role.
    /// </summary>
    private sealed record PlannedSlot(int Index, double Start, double End, string Role);

    /// <summary>
    /// MaxOverlap is measured against the picks in `used` at the moment of scoring.
    /// </summary>
    private sealed record ScoredCandidate(BeatMusicMomentCandidate Candidate, double MaxOverlap, double Score);

    /// <summary>
    /// A detected phrase with its clip path, probed clip length and score; Template is the nearest
    /// existing candidate, or null, in which case CreateCandidateFromPhrase builds one.
    /// </summary>
    private sealed record MovePhraseCandidate(
        string SourcePath,
        BeatMusicMovePhrase Phrase,
        BeatMusicMomentCandidate? Template,
        double ClipDuration,
        double Score);

    /// <summary>
    /// A phrase-timeline slot in output seconds, rounded to milliseconds when built, with its role.
    /// </summary>
    private sealed record MovePhraseTimelineSlot(int Index, double Start, double End, string Role);
}
