/*
 * Turns a hook plan, engine context and timing descriptor into one validated HookExecutionPlan: a
 * list of timed segments plus summary boundary times. Build first fixes the total length,
 * pre-hook, scene A hold, the two reveal windows and the payoff window through fallback chains of
 * Resolve helpers. ApplyAdaptiveTimingOverrides then moves those boundaries according to node
 * count and, when enabled, narration story timing units. Segments come from a story-timing
 * topology when one maps every node, and otherwise from a fixed layout chosen by node count.
 * NormalizeSegmentsForValidation then makes the segments contiguous, appends a tail hold and
 * copies the final times back onto the plan before the routing and explainability text is built
 * and the validator runs.
 */
using RalmeDor.Core.Obdemex.HookEngine.DeliveryV2;

namespace RalmeDor.Core.Obdemex.HookEngine.MasterOnly;

/// <summary>
/// Holds no per-call state apart from the validator, so one instance can serve repeated Build
/// calls; every helper is static and works only on its arguments.
/// </summary>
public sealed class HookExecutionPlanBuilder
{
    /// <summary>
    /// Build calls this once, as its last step, on the fully assembled and normalized plan before
    /// returning it.
    /// </summary>
    private readonly HookExecutionValidator _validator = new();

    /// <summary>
    /// Rewrites the seven boundaries in place through ref. Exactly one of three branches runs
    /// (nodeCount at most 3, exactly 4, or 5 and more), because nodeCount does not change inside.
    /// Most assignments wrap Math.Max, so reveal BC and payoff boundaries only move later, while
    /// scene A hold end and reveal AB end are only pulled earlier through Math.Min. The branch for
    /// five or more nodes never touches scene A or reveal AB.
    /// </summary>
    private static void ApplyAdaptiveTimingOverrides(
        HookEngineContext context,
        double total,
        int nodeCount,
        ref double sceneAHoldEnd,
        ref double revealABStart,
        ref double revealABEnd,
        ref double revealBCStart,
        ref double revealBCEnd,
        ref double payoffStart,
        ref double payoffEnd)
    {
        // Gap kept between the end of reveal AB and the start of reveal BC. Only exactly four
        // nodes get the larger rule: total 20 gives max(1.05, 1.6) = 1.6 for four nodes and
        // max(0.55, 1.0) = 1.0 for any other count.
        var preRevealMargin = nodeCount == 4 ? Math.Max(1.05, total * 0.08) : Math.Max(0.55, total * 0.05);
        var minRevealBCDuration = 0.24d;
        // Earliest payoff start allowed by ResolveLatePayoffFloor, e.g. total 20 with 3 nodes
        // gives 20 × 0.78 = 15.6.
        var latePayoffFloor = ResolveLatePayoffFloor(total, nodeCount);

        if (nodeCount <= 3)
        {
            // Story-unit anchoring needs both the feature flag and a units collection that reports
            // units; otherwise the ratio-based else branch runs.
            if (context?.UseStoryTimingUnitV1 == true &&
                context.NarrationTiming?.StoryTimingUnits?.HasUnits == true)
            {
                // Drops null and zero- or negative-length units and sorts by start, so the
                // resolvers' LastOrDefault calls pick the latest-starting match.
                var storyTimingUnits = context.NarrationTiming.StoryTimingUnits.Units
                    .Where(x => x != null && x.EndSeconds > x.StartSeconds)
                    .OrderBy(x => x.StartSeconds)
                    .ToList();
                // The payoff unit is resolved first because the reveal search is bounded by the
                // payoff unit's start time and index.
                var payoffUnit = ResolveStoryTimingPayoffUnit(storyTimingUnits, total);
                var revealUnit = ResolveStoryTimingRevealUnit(storyTimingUnits, payoffUnit, total);

                if (revealUnit != null)
                {
                    // Reveal BC starts no earlier than the margin after reveal AB and 0.22 s
                    // before the reveal unit. Example: revealABEnd 5, margin 1.0, reveal unit at
                    // 12 gives max(6, 11.78) = 11.78, unless the current value is already later.
                    revealBCStart = Math.Max(
                        revealBCStart,
                        Math.Max(
                            revealABEnd + preRevealMargin,
                            revealUnit.StartSeconds - 0.22));
                    // Reveal BC ends at the reveal unit's end or after the 0.24 s minimum,
                    // whichever is later, but no closer than 0.12 s to the payoff unit (or total).
                    // Example: start 11.78, unit end 13, payoff unit at 14 gives min(13.88, 13) =
                    // 13.
                    revealBCEnd = Math.Max(
                        revealBCEnd,
                        Math.Min(
                            (payoffUnit?.StartSeconds ?? total) - 0.12,
                            Math.Max(revealBCStart + minRevealBCDuration, revealUnit.EndSeconds)));
                }

                if (payoffUnit != null)
                {
                    // Payoff starts at least 0.12 s after reveal BC and no earlier than both the
                    // payoff unit and the late floor. With reveal end 13, unit start 14 and floor
                    // 15.6, it becomes 15.6.
                    payoffStart = Math.Max(
                        payoffStart,
                        Math.Max(
                            revealBCEnd + 0.12,
                            Math.Max(payoffUnit.StartSeconds, latePayoffFloor)));
                    // Payoff holds for at least max(0.95, unit MinHoldSeconds) or until the unit
                    // ends, capped 0.05 s before total. Example: start 15.6, MinHold 0.5, unit end
                    // 18, total 20 gives 18.
                    payoffEnd = Math.Max(
                        payoffEnd,
                        Math.Min(
                            total - 0.05,
                            Math.Max(payoffStart + Math.Max(0.95, payoffUnit.MinHoldSeconds), payoffUnit.EndSeconds)));
                }
            }
            else
            {
                // Without units, reveal BC is pulled toward the late floor, starting max(0.6, 8%
                // of total) before it. Total 20 with 3 nodes: 15.6 − 1.6 = 14.0, or the margin
                // after reveal AB if that is later.
                revealBCStart = Math.Max(revealBCStart, Math.Max(revealABEnd + preRevealMargin, latePayoffFloor - Math.Max(0.6, total * 0.08)));
                // Uses payoffStart as it stood on entry; the cap is applied before the next line
                // moves payoffStart.
                revealBCEnd = Math.Max(revealBCEnd, Math.Min(payoffStart - 0.12, revealBCStart + Math.Max(minRevealBCDuration, total * 0.03)));
                payoffStart = Math.Max(payoffStart, Math.Max(revealBCEnd + 0.12, latePayoffFloor));
                // Fallback payoff hold is max(0.95, 16% of total), e.g. 3.2 s for total 20, capped
                // 0.05 s before the end.
                payoffEnd = Math.Max(payoffEnd, Math.Min(total - 0.05, payoffStart + Math.Max(0.95, total * 0.16)));
            }

            // Scene A hold may only shrink, so that it ends at least 0.22 s before reveal AB
            // begins.
            sceneAHoldEnd = Math.Min(sceneAHoldEnd, revealABStart - 0.22);
            // Reveal AB is trimmed to leave max(0.28, 0.6 × margin) before reveal BC, e.g. 0.6 s
            // when the margin is 1.0.
            revealABEnd = Math.Min(revealABEnd, revealBCStart - Math.Max(0.28, preRevealMargin * 0.6));
            // The trims above can invert a window, so each window that has collapsed is regrown to
            // a fixed minimum here and in the two checks below.
            if (revealABEnd <= revealABStart)
            {
                revealABEnd = revealABStart + 0.32;
            }

            if (revealBCEnd <= revealBCStart)
            {
                // Regrows to the 0.24 s minimum but stays 0.1 s short of the payoff start.
                revealBCEnd = Math.Min(payoffStart - 0.1, revealBCStart + minRevealBCDuration);
            }

            if (payoffEnd <= payoffStart)
            {
                payoffEnd = Math.Min(total - 0.05, payoffStart + 0.95);
            }
        }

        // Four-node variant: it leads the reveal unit by 0.35 s instead of 0.22 s, allows no gap
        // between reveal BC and payoff, and uses a 0.9 s minimum payoff hold.
        if (nodeCount == 4)
        {
            if (context?.UseStoryTimingUnitV1 == true &&
                context.NarrationTiming?.StoryTimingUnits?.HasUnits == true)
            {
                var storyTimingUnits = context.NarrationTiming.StoryTimingUnits.Units
                    .Where(x => x != null && x.EndSeconds > x.StartSeconds)
                    .OrderBy(x => x.StartSeconds)
                    .ToList();
                var payoffUnit = ResolveStoryTimingPayoffUnit(storyTimingUnits, total);
                var revealUnit = ResolveStoryTimingRevealUnit(storyTimingUnits, payoffUnit, total);

                if (revealUnit != null)
                {
                    revealBCStart = Math.Max(
                        revealBCStart,
                        Math.Max(
                            revealABEnd + preRevealMargin,
                            revealUnit.StartSeconds - 0.35));
                    // Reveal BC here gets only its 0.24 s minimum after its start, limited to 0.16
                    // s past the payoff unit's start; the reveal unit's end is not used.
                    revealBCEnd = Math.Max(
                        revealBCEnd,
                        Math.Min(
                            (payoffUnit?.StartSeconds ?? total) + 0.16,
                            revealBCStart + minRevealBCDuration));
                }

                if (payoffUnit != null)
                {
                    // Payoff may start exactly at the end of reveal BC, because this branch adds
                    // no 0.12 s gap.
                    payoffStart = Math.Max(
                        payoffStart,
                        Math.Max(
                            revealBCEnd,
                            Math.Max(payoffUnit.StartSeconds, latePayoffFloor)));
                    payoffEnd = Math.Max(
                        payoffEnd,
                        Math.Min(
                            total - 0.05,
                            Math.Max(payoffStart + Math.Max(0.9, payoffUnit.MinHoldSeconds), payoffUnit.EndSeconds)));
                }
            }
            else
            {
                // Two-step clamp: first push reveal BC past the margin, then cap it at 0.42 s
                // before payoff unless the margin floor is later. Example: revealABEnd 5, margin
                // 1.6, payoff 16, current 15.8 gives min(15.8, max(6.6, 15.58)) = 15.58.
                revealBCStart = Math.Max(revealBCStart, revealABEnd + preRevealMargin);
                revealBCStart = Math.Min(revealBCStart, Math.Max(revealABEnd + preRevealMargin, payoffStart - 0.42));
                revealBCEnd = Math.Max(revealBCEnd, Math.Min(payoffStart, revealBCStart + minRevealBCDuration));
                payoffStart = Math.Max(payoffStart, Math.Max(revealBCEnd + 0.1, latePayoffFloor));
                // Fallback hold is max(0.9, 18% of total), e.g. 3.6 s for total 20.
                payoffEnd = Math.Max(payoffEnd, Math.Min(total - 0.05, payoffStart + Math.Max(0.9, total * 0.18)));
            }

            sceneAHoldEnd = Math.Min(sceneAHoldEnd, revealABStart - 0.25);
            // Unlike the smaller-node branch, the full margin is kept between reveal AB and reveal
            // BC.
            revealABEnd = Math.Min(revealABEnd, revealBCStart - preRevealMargin);
            if (revealABEnd <= revealABStart)
            {
                revealABEnd = revealABStart + 0.35;
            }

            if (revealBCEnd <= revealBCStart)
            {
                revealBCEnd = Math.Min(payoffStart, revealBCStart + minRevealBCDuration);
            }

            if (payoffEnd <= payoffStart)
            {
                payoffEnd = Math.Min(total - 0.05, payoffStart + 0.9);
            }
        }

        // Five or more nodes: the reveal AB and scene A boundaries pass through untouched, and the
        // fallback only adjusts reveal BC end and the payoff window.
        if (nodeCount >= 5)
        {
            if (context?.UseStoryTimingUnitV1 == true &&
                context.NarrationTiming?.StoryTimingUnits?.HasUnits == true)
            {
                var storyTimingUnits = context.NarrationTiming.StoryTimingUnits.Units
                    .Where(x => x != null && x.EndSeconds > x.StartSeconds)
                    .OrderBy(x => x.StartSeconds)
                    .ToList();
                var payoffUnit = ResolveStoryTimingPayoffUnit(storyTimingUnits, total);
                var revealUnit = ResolveStoryTimingRevealUnit(storyTimingUnits, payoffUnit, total);

                if (revealUnit != null)
                {
                    // The reveal unit lead (0.22 s) is capped to start at least 0.5 s before the
                    // current payoff start, then floored at the margin after reveal AB.
                    revealBCStart = Math.Max(
                        revealBCStart,
                        Math.Max(
                            revealABEnd + preRevealMargin,
                            Math.Min(payoffStart - 0.5, revealUnit.StartSeconds - 0.22)));
                    // Reveal BC ends 0.1 s before the payoff start that this call received, not at
                    // the later value set below.
                    revealBCEnd = Math.Max(
                        revealBCEnd,
                        Math.Min(
                            payoffStart - 0.1,
                            Math.Max(revealBCStart + minRevealBCDuration, revealUnit.EndSeconds)));
                }

                if (payoffUnit != null)
                {
                    payoffStart = Math.Max(
                        payoffStart,
                        Math.Max(
                            latePayoffFloor,
                            Math.Max(revealBCEnd + 0.1, payoffUnit.StartSeconds)));
                    // Hold floor here is max(0.85, unit MinHoldSeconds).
                    payoffEnd = Math.Max(
                        payoffEnd,
                        Math.Min(
                            total - 0.05,
                            Math.Max(payoffStart + Math.Max(0.85, payoffUnit.MinHoldSeconds), payoffUnit.EndSeconds)));
                }

                // Returns so that the ratio-based adjustments below never stack on top of the
                // unit-anchored ones.
                return;
            }

            payoffStart = Math.Max(payoffStart, latePayoffFloor);
            // Reveal BC gets its 0.24 s minimum but is capped at 0.1 s before payoff; when the cap
            // wins and the window inverts, the next check keeps the minimum instead. Example:
            // start 15.5, payoff 15.5 gives min(15.74, 15.4) = 15.4, then max(15.74, 15.4) =
            // 15.74.
            revealBCEnd = Math.Min(Math.Max(revealBCEnd, revealBCStart + minRevealBCDuration), payoffStart - 0.1);
            if (revealBCEnd <= revealBCStart)
            {
                revealBCEnd = Math.Max(revealBCStart + minRevealBCDuration, payoffStart - 0.1);
            }

            // Hold is max(0.85, 14% of total), e.g. 2.8 s for total 20, capped 0.05 s before the
            // end.
            payoffEnd = Math.Max(payoffEnd, Math.Min(total - 0.05, payoffStart + Math.Max(0.85, total * 0.14)));
        }
    }

    /// <summary>
    /// Picks the unit that anchors the payoff from the start-sorted list by descending preference.
    /// Any non-empty list yields a unit, so null comes back only for an empty or null list.
    /// </summary>
    private static StoryTimingUnit? ResolveStoryTimingPayoffUnit(
        IReadOnlyList<StoryTimingUnit> units,
        double total)
    {
        if (units == null || units.Count == 0)
        {
            return null;
        }

        // Latest Payoff or Aftermath unit, else latest Reveal, else latest non-Cta unit, else
        // simply the last unit.
        var payoffUnit = units.LastOrDefault(x => x.Role == StoryTimingUnitRole.Payoff ||
                                                  x.Role == StoryTimingUnitRole.Aftermath)
                         ?? units.LastOrDefault(x => x.Role == StoryTimingUnitRole.Reveal)
                         ?? units.LastOrDefault(x => x.Role != StoryTimingUnitRole.Cta)
                         ?? units.LastOrDefault();
        return payoffUnit;
    }

    /// <summary>
    /// Finds the unit that anchors reveal BC, looking only at units placed before the payoff unit.
    /// With no payoff unit, the bounds become total and int.MaxValue, so every unit qualifies.
    /// </summary>
    private static StoryTimingUnit? ResolveStoryTimingRevealUnit(
        IReadOnlyList<StoryTimingUnit> units,
        StoryTimingUnit? payoffUnit,
        double total)
    {
        if (units == null || units.Count == 0)
        {
            return null;
        }

        var payoffStart = payoffUnit?.StartSeconds ?? total;
        var payoffIndex = payoffUnit?.Index ?? int.MaxValue;

        // Latest Reveal starting before the payoff, else latest Escalation or Build with a lower
        // Index, else any lower Index, else the first unit. A single Payoff unit therefore becomes
        // its own reveal unit through the last fallback.
        return units.LastOrDefault(x => x.Role == StoryTimingUnitRole.Reveal &&
                                        x.StartSeconds < payoffStart)
               ?? units.LastOrDefault(x => x.Index < payoffIndex &&
                                           (x.Role == StoryTimingUnitRole.Escalation ||
                                            x.Role == StoryTimingUnitRole.Build))
               ?? units.LastOrDefault(x => x.Index < payoffIndex)
               ?? units.FirstOrDefault();
    }

    /// <summary>
    /// Returns the earliest allowed payoff time as a fraction of total; the switch arms are tested
    /// top-down, so 10+ nodes match first. The ratio is not monotonic: 3 nodes use 0.78 while 4–5
    /// use 0.72. Example: total 20 with 8 nodes gives 16.
    /// </summary>
    private static double ResolveLatePayoffFloor(double total, int nodeCount)
    {
        if (total <= 0.05)
        {
            return 0d;
        }

        var ratio = nodeCount switch
        {
            >= 10 => 0.82d,
            >= 8 => 0.80d,
            >= 6 => 0.77d,
            >= 4 => 0.72d,
            >= 3 => 0.78d,
            _ => 0.70d
        };

        return total * ratio;
    }

    /// <summary>
    /// A null plan throws ArgumentNullException, while null context or timing fall back to empty
    /// defaults. The order matters: the payoff is resolved before the reveal windows, because both
    /// reveals are clamped against it. The payoff is then re-resolved once reveal AB is known, and
    /// the overrides run before any segment is built.
    /// </summary>
    public HookExecutionPlan Build(HookPlan plan, HookEngineContext context, HookTimingDescriptor timing)
    {
        if (plan == null) throw new ArgumentNullException(nameof(plan));
        context ??= new HookEngineContext();
        timing ??= new HookTimingDescriptor();

        var total = ResolveTotalDuration(plan, context, timing);
        // At least one node; payoffNode is always the last node index, e.g. 0 for one node and 4
        // for five.
        var nodeCount = Math.Max(1, context.ResolvedNodeCount);
        var payoffNode = Math.Max(0, nodeCount - 1);
        var preHookDuration = ResolvePreHookDuration(plan, timing, total);
        var start = preHookDuration;
        var sceneAHoldEnd = ResolveSceneAHoldEnd(plan, timing, total, start);
        // Duration used when no valid reveal-one-two window exists: 1.0 s for up to three nodes,
        // otherwise 0.8 s.
        var revealTransitionDuration = ResolveTransitionDuration(plan.Transition12DurationSeconds, timing.Reveal12Window, nodeCount <= 3 ? 1.0 : 0.8);
        var payoffStart = ResolvePayoffStart(plan, timing, total, start, nodeCount);
        var payoffEnd = ResolvePayoffEnd(plan, timing, total, payoffStart);
        var tailStart = ResolveTailStart(total, payoffEnd);
        payoffEnd = Math.Min(payoffEnd, tailStart);
        var revealBCTransitionDuration = ResolveTransitionDuration(plan.Transition23DurationSeconds, timing.Reveal23Window, nodeCount <= 3 ? 1.1 : 0.85);

        // Reveal AB starts at the window start or at the scene A hold end, no later than 1.5 s
        // before payoff. Example: start 0, payoff 15, hold end 3 gives Clamp(3, 0.25, 13.5) = 3.
        // If payoff is very early, Clamp lifts the upper bound so the floor wins.
        var revealABStartSeconds = timing.Reveal12Window?.IsValid == true
            ? Clamp(timing.Reveal12Window.StartSeconds, start + 0.2, Math.Max(start + 0.45, payoffStart - 1.5))
            : Clamp(sceneAHoldEnd, start + 0.25, Math.Max(start + 0.45, payoffStart - 1.5));
        // Reveal AB lasts at least 0.18 s and ends no later than 1.1 s before payoff. Example:
        // start 3 plus a 1.0 s transition gives 4.0.
        var revealABEndSeconds = timing.Reveal12Window?.IsValid == true
            ? Clamp(timing.Reveal12Window.EndSeconds, revealABStartSeconds + 0.18, Math.Max(revealABStartSeconds + 0.18, payoffStart - 1.1))
            : Clamp(revealABStartSeconds + revealTransitionDuration, revealABStartSeconds + 0.18, Math.Max(revealABStartSeconds + 0.18, payoffStart - 1.1));
        // Despite holding 0.9 or 1.25, this value is used as seconds of build time added after
        // reveal AB, not as a count.
        var sceneBBuildStepCount = nodeCount <= 3 ? 0.9 : 1.25;
        var minimumBuildSegmentDuration = 0.24;
        var minimumRevealBCDuration = 0.24;
        // Earliest payoff that leaves the build gap and one 0.24 s segment after reveal AB, e.g.
        // 4.0 + 0.9 + 0.24 = 5.14.
        var requiredPayoffStart = revealABEndSeconds + sceneBBuildStepCount + minimumBuildSegmentDuration;
        var payoffFloor = Math.Max(requiredPayoffStart, total - 0.55);
        // Payoff is raised to the required start but kept at or before 0.55 s from the end, unless
        // the requirement itself is later. With total 20, payoff 15.6 and required 5.14, it stays
        // 15.6.
        payoffStart = Math.Min(Math.Max(payoffStart, requiredPayoffStart), payoffFloor);
        // The payoff end depends on the payoff start, so it is recomputed after the start may have
        // moved.
        payoffEnd = ResolvePayoffEnd(plan, timing, total, payoffStart);
        tailStart = ResolveTailStart(total, payoffEnd);
        payoffEnd = Math.Min(payoffEnd, tailStart);
        // Reveal BC starts at the window start or one transition before payoff, bounded by the
        // build gap after reveal AB and 0.24 s before payoff. Example: payoff 15.6, duration 1.1
        // gives 14.5 inside [4.9, 15.36].
        var revealBCStartSeconds = timing.Reveal23Window?.IsValid == true
            ? Clamp(timing.Reveal23Window.StartSeconds, revealABEndSeconds + sceneBBuildStepCount, payoffStart - minimumRevealBCDuration)
            : Clamp(payoffStart - revealBCTransitionDuration, revealABEndSeconds + sceneBBuildStepCount, payoffStart - minimumRevealBCDuration);
        // Without a valid window, reveal BC runs right up to the payoff start.
        var revealBCEndSeconds = timing.Reveal23Window?.IsValid == true
            ? Clamp(timing.Reveal23Window.EndSeconds, revealBCStartSeconds + minimumRevealBCDuration, payoffStart)
            : payoffStart;
        // Repairs inverted windows left by the clamps, in order, because each repair reads the
        // boundary fixed just before it.
        if (revealABEndSeconds <= revealABStartSeconds)
            revealABEndSeconds = Math.Min(payoffStart - 0.3, revealABStartSeconds + 0.18);
        if (revealBCStartSeconds <= revealABEndSeconds)
            revealBCStartSeconds = Math.Min(payoffStart - minimumRevealBCDuration, revealABEndSeconds + sceneBBuildStepCount);
        if (revealBCEndSeconds <= revealBCStartSeconds)
            revealBCEndSeconds = Math.Min(payoffStart, revealBCStartSeconds + minimumRevealBCDuration);
        ApplyAdaptiveTimingOverrides(
            context,
            total,
            nodeCount,
            ref sceneAHoldEnd,
            ref revealABStartSeconds,
            ref revealABEndSeconds,
            ref revealBCStartSeconds,
            ref revealBCEndSeconds,
            ref payoffStart,
            ref payoffEnd);

        // The build step count is derived from the adjusted boundaries, so it reflects the time
        // left between the two reveals after the overrides.
        var sceneBBuildNodeCount = ResolveSceneBBuildStepCount(nodeCount, plan, revealABEndSeconds, revealBCStartSeconds, minimumBuildSegmentDuration);
        var execution = new HookExecutionPlan
        {
            PlanId = string.IsNullOrWhiteSpace(plan.PlanHash) ? Guid.NewGuid().ToString("N") : plan.PlanHash,
            Fingerprint = string.IsNullOrWhiteSpace(plan.PlanHash) ? Guid.NewGuid().ToString("N") : plan.PlanHash,
            OrderedNodeCount = nodeCount,
            TotalDurationSeconds = total,
            SceneAHoldStartSeconds = start,
            SceneAHoldEndSeconds = sceneAHoldEnd,
            RevealABStartSeconds = revealABStartSeconds,
            RevealABEndSeconds = revealABEndSeconds,
            SceneBBuildStepCount = sceneBBuildNodeCount,
            SceneBBuildSteps = BuildSceneBSteps(sceneBBuildNodeCount),
            RevealBCStartSeconds = revealBCStartSeconds,
            RevealBCEndSeconds = revealBCEndSeconds,
            SceneCPayoffStartSeconds = payoffStart,
            SceneCPayoffEndSeconds = payoffEnd,
            TailHoldEndSeconds = total,
            PreHookEnabled = preHookDuration > 0.05,
            DeliveryPackId = plan.DeliveryPackId == HookDeliveryPackId.Unknown ? HookDeliveryPackId.B_EngagementSchedule : plan.DeliveryPackId,
            PrimaryDeliveryClass = plan.PrimaryDeliveryClass == HookDeliveryClass.Unknown ? HookDeliveryClass.PressureThenPayoff : plan.PrimaryDeliveryClass,
            AllowedMotionClasses = new List<HookMotionClass>
            {
                HookMotionClass.HookPulse,
                HookMotionClass.AnchorFlow,
                HookMotionClass.PressureBuild,
                HookMotionClass.ThreatApproach,
                HookMotionClass.ScaleRevealPrep,
                HookMotionClass.PayoffLock
            },
            AllowedAccentClasses = new List<HookAccentClass>
            {
                HookAccentClass.LowTension,
                HookAccentClass.PressureAccent,
                HookAccentClass.RevealAccent,
                HookAccentClass.PayoffAccent
            },
            AllowedTransitionClasses = new List<HookTransitionClass>
            {
                HookTransitionClass.GateReveal,
                HookTransitionClass.PressureGate,
                HookTransitionClass.PayoffGate
            },
            AllowedLocalAugmentClasses = BuildAllowedAugments(plan),
            ForbiddenRules = new HookExecutionForbiddenRules(),
            RemapPolicy = BuildRemapPolicy(plan),
            TailCoverageRequired = true,
            ImmutableOwner = HookAuthorityOwner.HookAuthorityV2,
            VisualEvidenceByNode = BuildVisualEvidenceByNode(context)
        };

        // Returns an empty list unless story-timing topology maps every node exactly once, and
        // that empty result selects the fixed layout below. When it succeeds, it also rewrites the
        // execution's scene B and reveal BC fields.
        var segments = BuildStoryTimingOwnedSegments(
            context,
            execution,
            plan,
            total,
            preHookDuration,
            start,
            sceneAHoldEnd,
            revealABStartSeconds,
            revealABEndSeconds,
            revealBCStartSeconds,
            revealBCEndSeconds,
            payoffStart,
            payoffEnd,
            payoffNode,
            minimumBuildSegmentDuration,
            minimumRevealBCDuration);
        // Fixed layout: an optional pre-hook, a scene A hold on node 0, then either a direct
        // payoff (one or two nodes) or reveal AB, scene B build, reveal BC and payoff.
        if (segments.Count == 0)
        {
            segments = new List<HookExecutionSegment>();
            if (preHookDuration > 0.05)
            {
                segments.Add(new HookExecutionSegment
                {
                    SegmentRole = HookExecutionSegmentRole.PreHook,
                    NodeIndex = 0,
                    PhaseKey = "Node:0",
                    StartSeconds = 0d,
                    EndSeconds = preHookDuration,
                    MotionClass = HookMotionClass.HookPulse,
                    AccentClass = HookAccentClass.LowTension,
                    ExecutabilityRequirement = HookExecutabilityRequirement.Required
                });
            }

            segments.Add(new HookExecutionSegment
            {
                SegmentRole = HookExecutionSegmentRole.SceneAHold,
                NodeIndex = 0,
                PhaseKey = "Node:0",
                StartSeconds = start,
                EndSeconds = sceneAHoldEnd,
                MotionClass = HookMotionClass.HookPulse,
                AccentClass = HookAccentClass.LowTension,
                ExecutabilityRequirement = HookExecutabilityRequirement.Required
            });

            // With one or two nodes there is no build: the payoff segment covers everything from
            // the reveal AB start to the payoff end, on node 0 or node 1.
            if (nodeCount <= 2)
            {
                segments.Add(new HookExecutionSegment
                {
                    SegmentRole = HookExecutionSegmentRole.SceneCPayoff,
                    NodeIndex = payoffNode,
                    PhaseKey = $"Node:{payoffNode}",
                    StartSeconds = revealABStartSeconds,
                    EndSeconds = payoffEnd,
                    MotionClass = HookMotionClass.PayoffLock,
                    AccentClass = HookAccentClass.PayoffAccent,
                    ExecutabilityRequirement = HookExecutabilityRequirement.Required
                });
            }
            else
            {
                segments.Add(new HookExecutionSegment
                {
                    SegmentRole = HookExecutionSegmentRole.RevealAB,
                    NodeIndex = 0,
                    PhaseKey = "Node:0",
                    StartSeconds = revealABStartSeconds,
                    EndSeconds = revealABEndSeconds,
                    MotionClass = HookMotionClass.ScaleRevealPrep,
                    AccentClass = HookAccentClass.RevealAccent,
                    TransitionClass = HookTransitionClass.GateReveal,
                    ExecutabilityRequirement = HookExecutabilityRequirement.Required
                });

                // Three nodes share one middle node, so its build time is sliced into several
                // segments instead of one per node.
                if (nodeCount == 3)
                {
                    var middleNode = 1;
                    var availableMiddleDuration = Math.Max(0d, revealBCStartSeconds - revealABEndSeconds);
                    // The plan's requested step count, at least 2, is the upper bound, further
                    // limited by how many 0.24 s slices fit.
                    var maxParts = Math.Max(2, plan.SceneBBuildStepCount);
                    // Example: 3.0 s between reveals allows floor(3.0 / 0.24) = 12 slices, so a
                    // plan asking for 3 gets 3.
                    var maxPartsByDuration = Math.Max(1, (int)Math.Floor(availableMiddleDuration / Math.Max(0.24, minimumBuildSegmentDuration)));
                    var actualParts = Math.Max(1, Math.Min(maxParts, maxPartsByDuration));
                    // If the gap is shorter than one slice, reveal BC is pushed to 0.24 s after
                    // reveal AB (no later than 0.24 s before payoff) and the counts are recomputed
                    // from the new gap.
                    if (availableMiddleDuration < minimumBuildSegmentDuration)
                    {
                        revealBCStartSeconds = Math.Min(payoffStart - minimumRevealBCDuration, revealABEndSeconds + minimumBuildSegmentDuration);
                        availableMiddleDuration = Math.Max(0d, revealBCStartSeconds - revealABEndSeconds);
                        maxPartsByDuration = Math.Max(1, (int)Math.Floor(availableMiddleDuration / Math.Max(0.24, minimumBuildSegmentDuration)));
                        actualParts = Math.Max(1, Math.Min(maxParts, maxPartsByDuration));
                    }
                    var segmentWindows = SliceWindow(revealABEndSeconds, revealBCStartSeconds, actualParts, minimumBuildSegmentDuration);
                    // More than three parts reuse SceneBBuild3 for every part after the third.
                    var roles = BuildSceneBSteps(actualParts);
                    for (var i = 0; i < segmentWindows.Count; i++)
                    {
                        segments.Add(new HookExecutionSegment
                        {
                            SegmentRole = roles[i],
                            NodeIndex = middleNode,
                            PhaseKey = $"Node:{middleNode}",
                            StartSeconds = segmentWindows[i].start,
                            EndSeconds = segmentWindows[i].end,
                            MotionClass = i == 0 ? HookMotionClass.PressureBuild : i == segmentWindows.Count - 1 ? HookMotionClass.ThreatApproach : HookMotionClass.ScaleRevealPrep,
                            AccentClass = HookAccentClass.PressureAccent,
                            ExecutabilityRequirement = HookExecutabilityRequirement.Required
                        });
                    }

                    // Reveal BC may have moved at the short-gap fix above, so its end is regrown
                    // to the 0.24 s minimum if it now lies at or before the start.
                    if (revealBCEndSeconds <= revealBCStartSeconds)
                    {
                        revealBCEndSeconds = Math.Min(payoffStart, revealBCStartSeconds + minimumRevealBCDuration);
                    }

                    // Keep runtime execution metadata aligned with the actual Scene B build topology.
                    execution.RevealBCStartSeconds = revealBCStartSeconds;
                    execution.RevealBCEndSeconds = revealBCEndSeconds;
                    // Can differ from the count computed by ResolveSceneBBuildStepCount when the
                    // short-gap fix moved reveal BC.
                    execution.SceneBBuildStepCount = actualParts;
                    execution.SceneBBuildSteps = BuildSceneBSteps(actualParts);

                    segments.Add(new HookExecutionSegment
                    {
                        SegmentRole = HookExecutionSegmentRole.RevealBC,
                        NodeIndex = middleNode,
                        PhaseKey = $"Node:{middleNode}",
                        StartSeconds = revealBCStartSeconds,
                        EndSeconds = revealBCEndSeconds,
                        MotionClass = HookMotionClass.ScaleRevealPrep,
                        AccentClass = HookAccentClass.RevealAccent,
                        TransitionClass = HookTransitionClass.PayoffGate,
                        ExecutabilityRequirement = HookExecutabilityRequirement.Required
                    });
                }
                else
                {
                    // Four or more nodes: every node except the first and last gets its own build
                    // segment, e.g. five nodes give middle nodes 1, 2, 3.
                    var middleNodes = Enumerable.Range(1, nodeCount - 2).ToList();
                    // At least two roles, so the role lookup below never runs out for small middle
                    // counts.
                    var sceneBRoles = BuildSceneBSteps(Math.Max(2, middleNodes.Count));
                    // Short transitions between middle nodes: 1.8% of total within 0.16–0.36 s,
                    // e.g. 0.36 s for total 20 and 0.18 s for total 10.
                    var betweenNodeTransitionDuration = ResolveInternalTransitionDuration(total, middleNodes.Count);
                    // Lays middle nodes out between the end of reveal AB and the start of reveal
                    // BC, so the last build segment ends exactly where reveal BC begins.
                    var timeline = BuildNodeTimeline(middleNodes.Count, revealABEndSeconds, revealBCStartSeconds, betweenNodeTransitionDuration);
                    for (var idx = 0; idx < middleNodes.Count; idx++)
                    {
                        var nodeIndex = middleNodes[idx];
                        var window = timeline[idx].Play;
                        segments.Add(new HookExecutionSegment
                        {
                            SegmentRole = sceneBRoles[Math.Min(idx, sceneBRoles.Count - 1)],
                            NodeIndex = nodeIndex,
                            PhaseKey = $"Node:{nodeIndex}",
                            StartSeconds = window.start,
                            EndSeconds = window.end,
                            MotionClass = ResolveBuildMotionClass(idx, middleNodes.Count),
                            AccentClass = ResolveBuildAccentClass(idx, middleNodes.Count),
                            ExecutabilityRequirement = HookExecutabilityRequirement.Required
                        });

                        // A PressureGate transition follows every middle node except the last,
                        // whose exit is the PayoffGate segment added after the loop.
                        if (idx < middleNodes.Count - 1)
                        {
                            var transition = timeline[idx].Transition;
                            segments.Add(new HookExecutionSegment
                            {
                                SegmentRole = HookExecutionSegmentRole.RevealBC,
                                NodeIndex = nodeIndex,
                                PhaseKey = $"Node:{nodeIndex}",
                                StartSeconds = transition.start,
                                EndSeconds = transition.end,
                                MotionClass = HookMotionClass.ScaleRevealPrep,
                                AccentClass = HookAccentClass.RevealAccent,
                                TransitionClass = HookTransitionClass.PressureGate,
                                ExecutabilityRequirement = HookExecutabilityRequirement.Required
                            });
                        }
                    }

                    // The hand-off into the payoff is attributed to the last middle node.
                    var payoffNodeBeforePayoff = middleNodes.Last();
                    segments.Add(new HookExecutionSegment
                    {
                        SegmentRole = HookExecutionSegmentRole.RevealBC,
                        NodeIndex = payoffNodeBeforePayoff,
                        PhaseKey = $"Node:{payoffNodeBeforePayoff}",
                        StartSeconds = revealBCStartSeconds,
                        EndSeconds = revealBCEndSeconds,
                        MotionClass = HookMotionClass.ScaleRevealPrep,
                        AccentClass = HookAccentClass.RevealAccent,
                        TransitionClass = HookTransitionClass.PayoffGate,
                        ExecutabilityRequirement = HookExecutabilityRequirement.Required
                    });
                }

                segments.Add(new HookExecutionSegment
                {
                    SegmentRole = HookExecutionSegmentRole.SceneCPayoff,
                    NodeIndex = payoffNode,
                    PhaseKey = $"Node:{payoffNode}",
                    StartSeconds = payoffStart,
                    EndSeconds = payoffEnd,
                    MotionClass = HookMotionClass.PayoffLock,
                    AccentClass = HookAccentClass.PayoffAccent,
                    ExecutabilityRequirement = HookExecutabilityRequirement.Required
                });
            }
        }

        // Keep payoff segment and tail hold in a stable state so validation maps into exactly one terminal payoff window.
        NormalizeSegmentsForValidation(segments, total, preHookDuration > 0.05, payoffNode, execution);

        // Segments are stored only after normalization, so the summaries built next read the final
        // times.
        execution.Segments = segments;
        // Order matters: the explainability lines fall back to the routing summary, and the
        // explainability summary is built from those lines.
        execution.SequenceRoutingSummary = BuildExecutionSequenceRoutingSummary(execution);
        execution.StoryTimingExecutionLines = BuildExecutionExplainabilityLines(execution, context);
        execution.StoryTimingExecutionSummary = BuildExecutionExplainabilitySummary(execution);
        _validator.ValidateOrThrow(execution);
        return execution;
    }


    /// <summary>
    /// Keys visual evidence by node index with first-seen wins: explicit VisualEvidenceMaps entries
    /// are taken first, and story nodes only fill indices still missing. Null entries are skipped;
    /// a null context yields an empty map.
    /// </summary>
    private static Dictionary<int, RalmeDor.Core.Obdemex.Vision.VisualEvidenceMap> BuildVisualEvidenceByNode(HookEngineContext context)
    {
        var map = new Dictionary<int, RalmeDor.Core.Obdemex.Vision.VisualEvidenceMap>();
        if (context == null)
        {
            return map;
        }

        if (context.VisualEvidenceMaps != null)
        {
            foreach (var item in context.VisualEvidenceMaps.Where(x => x != null))
            {
                if (!map.ContainsKey(item.NodeIndex))
                {
                    map[item.NodeIndex] = item;
                }
            }
        }

        if (context.VisualStoryNodes != null)
        {
            foreach (var item in context.VisualStoryNodes.Where(x => x != null && x.VisualEvidence != null))
            {
                var nodeIndex = item.SequenceIndex;
                if (!map.ContainsKey(nodeIndex))
                {
                    map[nodeIndex] = item.VisualEvidence!;
                }
            }
        }

        return map;
    }

    /// <summary>
    /// Yields comma-joined "Role:PhaseKey" tokens, adding "&gt;SecondaryKey" for transitions, e.g.
    /// "RevealAB:Node:0&gt;Node:1"; it is empty when there are no segments.
    /// </summary>
    private static string BuildExecutionSequenceRoutingSummary(HookExecutionPlan execution)
    {
        if (execution == null || execution.Segments == null || execution.Segments.Count == 0)
        {
            return string.Empty;
        }

        return string.Join(
            ", ",
            execution.OrderedSegments.Select(segment =>
            {
                var secondary = string.IsNullOrWhiteSpace(segment.SecondaryPhaseKeyOverride)
                    ? string.Empty
                    : ">" + segment.SecondaryPhaseKeyOverride;
                return $"{segment.SegmentRole}:{segment.PhaseKey}{secondary}";
            }));
    }

    /// <summary>
    /// Writes one line per story timing unit in Index order. Each line shows the unit's assigned
    /// nodes and the segments tagged with its index, or inferred segments when none carry the tag.
    /// When story timing is off or no units exist, it writes a single line with the segment count
    /// and routing summary.
    /// </summary>
    private static List<string> BuildExecutionExplainabilityLines(
        HookExecutionPlan execution,
        HookEngineContext context)
    {
        var lines = new List<string>();
        if (execution == null)
        {
            return lines;
        }

        // Reuses the ordered sequence as a list when it already is one, otherwise materializes it
        // once for the repeated queries below.
        var orderedSegments = execution.OrderedSegments as IReadOnlyList<HookExecutionSegment>
                              ?? execution.OrderedSegments.ToList();
        if (context?.UseStoryTimingUnitV1 == true &&
            context.NarrationTiming?.StoryTimingUnits?.HasUnits == true)
        {
            foreach (var unit in context.NarrationTiming.StoryTimingUnits.Units
                         .Where(x => x != null)
                         .OrderBy(x => x.Index))
            {
                var matchedSegments = orderedSegments
                    .Where(x => x.StoryTimingUnitIndex == unit.Index)
                    .Distinct()
                    .ToArray();
                var inferred = false;
                if (matchedSegments.Length == 0)
                {
                    matchedSegments = InferExecutionSegmentsForUnit(unit, orderedSegments).ToArray();
                    // Marked inferred only when inference actually found segments, so an unmatched
                    // unit still prints "none" without the inferred suffix.
                    inferred = matchedSegments.Length > 0;
                }

                var segmentTokens = matchedSegments
                    .Select(x => $"{x.SegmentRole}@{x.NodeIndex}")
                    .Distinct()
                    .ToArray();
                var segmentText = segmentTokens.Length == 0 ? "none" : string.Join(",", segmentTokens);
                // Node text prefers the unit's own assignment, then "~" plus the inferred
                // segments' sorted distinct node indices, then "-".
                var nodesText = unit.AssignedNodeIndices == null || unit.AssignedNodeIndices.Count == 0
                    ? inferred
                        ? "~" + string.Join(",", matchedSegments.Select(x => x.NodeIndex).Distinct().OrderBy(x => x))
                        : "-"
                    : string.Join(",", unit.AssignedNodeIndices);
                lines.Add($"StoryTimingChain Unit#{unit.Index} {unit.Role} Group={unit.SceneGroupId} Nodes=[{nodesText}] -> Segments=[{segmentText}]{(inferred ? " (inferred)" : string.Empty)}");
            }
        }

        if (lines.Count == 0)
        {
            lines.Add($"StoryTimingChain Segments={execution.Segments.Count}; Routing={execution.SequenceRoutingSummary}");
        }

        return lines;
    }

    /// <summary>
    /// Guesses segments for a unit that no segment is tagged with, in three stages: a group or role
    /// match that overlaps in time, then any segment in the same scene group, then the two segments
    /// whose midpoints lie nearest the unit's midpoint.
    /// </summary>
    private static IEnumerable<HookExecutionSegment> InferExecutionSegmentsForUnit(
        StoryTimingUnit unit,
        IReadOnlyList<HookExecutionSegment> orderedSegments)
    {
        if (unit == null || orderedSegments == null || orderedSegments.Count == 0)
        {
            return Array.Empty<HookExecutionSegment>();
        }

        var overlapping = orderedSegments
            .Where(x => x.StoryTimingSceneGroupId == unit.SceneGroupId ||
                        x.StoryTimingUnitRole == unit.Role)
            .Where(x => x.EndSeconds > unit.StartSeconds &&
                        x.StartSeconds < unit.EndSeconds)
            .ToArray();
        if (overlapping.Length > 0)
        {
            return overlapping;
        }

        var sameGroup = orderedSegments
            .Where(x => x.StoryTimingSceneGroupId == unit.SceneGroupId)
            .ToArray();
        if (sameGroup.Length > 0)
        {
            return sameGroup;
        }

        // Example: a unit spanning 4–6 has midpoint 5; a segment spanning 3–5 (midpoint 4) is 1.0
        // away, and ties are broken by lower node index.
        var unitMid = (unit.StartSeconds + unit.EndSeconds) * 0.5d;
        return orderedSegments
            .OrderBy(x => Math.Abs((x.StartSeconds + x.EndSeconds) * 0.5d - unitMid))
            .ThenBy(x => x.NodeIndex)
            .Take(2)
            .ToArray();
    }


    /// <summary>
    /// Joins at most the first six explainability lines with " | ", falling back to the routing
    /// summary when there are no lines.
    /// </summary>
    private static string BuildExecutionExplainabilitySummary(HookExecutionPlan execution)
    {
        if (execution == null)
        {
            return string.Empty;
        }

        if (execution.StoryTimingExecutionLines != null && execution.StoryTimingExecutionLines.Count > 0)
        {
            return string.Join(" | ", execution.StoryTimingExecutionLines.Take(6));
        }

        return execution.SequenceRoutingSummary;
    }

    /// <summary>
    /// Enables local augments from keywords in the lowercased action, wish and risk summaries.
    /// These are plain substring tests, so a keyword inside a longer word also matches. Result
    /// order follows the check order below.
    /// </summary>
    private static List<HookLocalAugmentClass> BuildAllowedAugments(HookPlan plan)
    {
        var result = new List<HookLocalAugmentClass>();
        var summary = ((plan?.ActionContractSummary ?? string.Empty) + " " + (plan?.TargetWishSummary ?? string.Empty) + " " + (plan?.RiskSummary ?? string.Empty)).ToLowerInvariant();

        if (summary.Contains("water") || summary.Contains("ocean") || summary.Contains("surface"))
        {
            result.Add(HookLocalAugmentClass.WaterSurfaceRipple);
        }

        if (summary.Contains("creature") || summary.Contains("monster") || summary.Contains("threat"))
        {
            result.Add(HookLocalAugmentClass.CreaturePressure);
        }

        if (summary.Contains("smoke") || summary.Contains("fog") || summary.Contains("mist"))
        {
            result.Add(HookLocalAugmentClass.SmokeFogCarry);
        }

        if (summary.Contains("fire") || summary.Contains("ember") || summary.Contains("infernal") || summary.Contains("aura"))
        {
            result.Add(HookLocalAugmentClass.EmberAuraCarry);
        }

        if (summary.Contains("light") || summary.Contains("glow"))
        {
            result.Add(HookLocalAugmentClass.LightPulse);
        }

        return result.Distinct().ToList();
    }

    /// <summary>
    /// Remapping is switched on only for plans marked RemapRequired, and then maps creature
    /// pressure to water ripple and ember aura to light pulse; every other plan gets a default
    /// policy.
    /// </summary>
    private static HookExecutionRemapPolicy BuildRemapPolicy(HookPlan plan)
    {
        var policy = new HookExecutionRemapPolicy();
        if (plan?.DeliveryTruthState == HookDeliveryTruthState.RemapRequired)
        {
            policy.AllowLocalAugmentRemap = true;
            policy.LocalAugmentRemaps[HookLocalAugmentClass.CreaturePressure] = HookLocalAugmentClass.WaterSurfaceRipple;
            policy.LocalAugmentRemaps[HookLocalAugmentClass.EmberAuraCarry] = HookLocalAugmentClass.LightPulse;
        }

        return policy;
    }

    /// <summary>
    /// Pre-hook length comes from the window's end, capped at 14% of total; otherwise from the
    /// plan, capped at 10%; otherwise zero. Example: total 20 and a plan value of 3 gives min(3, 2)
    /// = 2.
    /// </summary>
    private static double ResolvePreHookDuration(HookPlan plan, HookTimingDescriptor timing, double total)
    {
        if (timing.PreHookWindow?.IsValid == true)
        {
            return Clamp(timing.PreHookWindow.EndSeconds, 0d, total * 0.14);
        }

        if (plan.PreHookDurationSeconds > 0.05)
        {
            return Math.Min(plan.PreHookDurationSeconds, total * 0.1);
        }

        return 0d;
    }

    /// <summary>
    /// Uses the first source above 0.05 s: timing audio, context audio, the narrative payoff hold
    /// end, then the larger of preview length and beat three plus 1.2 s. Every plan is at least 2.5
    /// s long, so later ratios never work on a zero total.
    /// </summary>
    private static double ResolveTotalDuration(HookPlan plan, HookEngineContext context, HookTimingDescriptor timing)
    {
        var rawDuration = timing.AudioDurationSeconds > 0.05
            ? timing.AudioDurationSeconds
            : context.AudioDurationSeconds > 0.05
                ? context.AudioDurationSeconds
                : plan.NarrativeWindows?.PayoffHoldEnd > 0.05
                    ? plan.NarrativeWindows.PayoffHoldEnd
                    : Math.Max(plan.PreviewSeconds, plan.Beat3Seconds + 1.2);

        return Math.Max(2.5, rawDuration);
    }

    /// <summary>
    /// Scene A hold end is the first hint above 0.05 s (the beat-one window, then the plan minimum,
    /// then the hook impact end, then beat one), falling back to the suggested beat. It is kept at
    /// least 0.72 s after the start and at most 26% of total, or 34% when a reveal window exists.
    /// </summary>
    private static double ResolveSceneAHoldEnd(HookPlan plan, HookTimingDescriptor timing, double total, double start)
    {
        var preferred = timing.Beat1Window?.IsValid == true
            ? timing.Beat1Window.EndSeconds
            : plan.SceneAHoldMinSeconds > 0.05
                ? plan.SceneAHoldMinSeconds
                : plan.NarrativeWindows?.HookImpactEnd > 0.05
                    ? plan.NarrativeWindows.HookImpactEnd
                    : plan.Beat1Seconds > 0.05
                        ? plan.Beat1Seconds
                        : timing.SuggestedBeat1Seconds;

        var minimum = Math.Max(preferred, start + 0.72);
        var maximum = timing.Reveal12Window?.IsValid == true
            ? Math.Min(total * 0.34, Math.Max(start + 0.8, timing.Reveal12Window.StartSeconds))
            : total * 0.26;
        // Clamp raises the maximum to the minimum when they cross, so the floor wins. Example:
        // start 0, total 20, preferred 3 gives Clamp(3, 0.25, 5.2) = 3.
        return Clamp(minimum, start + 0.25, maximum);
    }

    /// <summary>
    /// The payoff start comes from the payoff window, then narrative or beat-three hints, and
    /// finally a node-count ratio. It is kept 0.8 s after the floor (the pre-hook end) and 1.2 s
    /// before the end. Example: 4 nodes, total 20, no hints gives 16.8.
    /// </summary>
    private static double ResolvePayoffStart(HookPlan plan, HookTimingDescriptor timing, double total, double floor, int nodeCount)
    {
        var fallbackRatio = nodeCount <= 3 ? 0.78 : nodeCount <= 5 ? 0.84 : 0.88;
        var preferred = timing.PayoffLockWindow?.IsValid == true
            ? timing.PayoffLockWindow.StartSeconds
            : plan.NarrativeWindows?.PayoffStart > 0.05
                ? plan.NarrativeWindows.PayoffStart
                : plan.Beat3Seconds > 0.05
                    ? plan.Beat3Seconds
                    : timing.SuggestedBeat3Seconds > 0.05
                        ? timing.SuggestedBeat3Seconds
                        : total * fallbackRatio;

        return Clamp(preferred, floor + 0.8, total - 1.2);
    }

    /// <summary>
    /// The payoff end prefers the window or narrative hold end, otherwise nearly the full length,
    /// and is held at least 0.85 s after the start unless the total − 0.35 cap forces it down to
    /// the 0.45 s floor. Example: total 20, start 16.8 gives Clamp(19.8, 17.25, 19.65) = 19.65.
    /// </summary>
    private static double ResolvePayoffEnd(HookPlan plan, HookTimingDescriptor timing, double total, double payoffStart)
    {
        var preferred = timing.PayoffLockWindow?.IsValid == true
            ? timing.PayoffLockWindow.EndSeconds
            : plan.NarrativeWindows?.PayoffHoldEnd > 0.05
                ? plan.NarrativeWindows.PayoffHoldEnd
                : total - Math.Min(0.2, total * 0.03);

        return Clamp(Math.Max(preferred, payoffStart + 0.85), payoffStart + 0.45, total - 0.35);
    }

    /// <summary>
    /// The tail hold is 5% of total within 0.35–1.2 s, and the tail never starts before the payoff
    /// ends. Example: total 20 gives a 1.0 s hold, so the tail starts at 19.0, or at the payoff end
    /// if that is later.
    /// </summary>
    private static double ResolveTailStart(double total, double payoffEnd)
    {
        var tailHold = Math.Clamp(total * 0.05, 0.35, 1.2);
        return Math.Max(payoffEnd, total - tailHold);
    }

    /// <summary>
    /// A window longer than 0.1 s wins, then a candidate above 0.05 s; both are floored at 0.15 s,
    /// while the fallback is returned as given.
    /// </summary>
    private static double ResolveTransitionDuration(double candidate, TimingWindow window, double fallback)
    {
        if (window != null && window.EndSeconds > window.StartSeconds + 0.1)
        {
            return Math.Max(0.15, window.EndSeconds - window.StartSeconds);
        }

        if (candidate > 0.05)
        {
            return Math.Max(0.15, candidate);
        }

        return fallback;
    }

    /// <summary>
    /// Zero for a single middle node, since BuildNodeTimeline then has no between-node transition;
    /// otherwise 1.8% of total within 0.16–0.36 s.
    /// </summary>
    private static double ResolveInternalTransitionDuration(double total, int middleNodeCount)
    {
        if (middleNodeCount <= 1)
        {
            return 0d;
        }

        return Math.Clamp(total * 0.018, 0.16, 0.36);
    }

    /// <summary>
    /// One or two nodes have no build steps. Three nodes use the same slice count that the
    /// three-node layout in Build computes. Four or more get one step per middle node, with at
    /// least two.
    /// </summary>
    private static int ResolveSceneBBuildStepCount(
        int nodeCount,
        HookPlan plan,
        double revealABEnd,
        double revealBCStart,
        double minimumBuildSegmentDuration)
    {
        if (nodeCount <= 2)
        {
            return 0;
        }

        if (nodeCount == 3)
        {
            var availableDuration = Math.Max(0d, revealBCStart - revealABEnd);
            var totalSteps = Math.Max(2, plan.SceneBBuildStepCount);
            var maxStepsByDuration = Math.Max(1, (int)Math.Floor(availableDuration / Math.Max(0.24, minimumBuildSegmentDuration)));
            return Math.Max(1, Math.Min(totalSteps, maxStepsByDuration));
        }

        return Math.Max(2, nodeCount - 2);
    }

    /// <summary>
    /// Maps a count to build roles, repeating SceneBBuild3 past the third, e.g. 5 gives Build1,
    /// Build2, Build3, Build3, Build3; zero or less gives an empty list.
    /// </summary>
    private static List<HookExecutionSegmentRole> BuildSceneBSteps(int count)
    {
        var result = new List<HookExecutionSegmentRole>();
        if (count <= 0)
        {
            return result;
        }

        var roles = new[]
        {
            HookExecutionSegmentRole.SceneBBuild1,
            HookExecutionSegmentRole.SceneBBuild2,
            HookExecutionSegmentRole.SceneBBuild3
        };
        for (var i = 0; i < count; i++)
        {
            result.Add(roles[Math.Min(i, roles.Length - 1)]);
        }

        return result;
    }

    /// <summary>
    /// Position-based motion: the first node builds pressure, the last two approach the threat, and
    /// the rest prepare the reveal. Example with four nodes: PressureBuild, ScaleRevealPrep,
    /// ThreatApproach, ThreatApproach; with two nodes index 0 still gets PressureBuild.
    /// </summary>
    private static HookMotionClass ResolveBuildMotionClass(int index, int total)
    {
        if (total <= 1)
        {
            return HookMotionClass.PressureBuild;
        }

        if (index == 0)
        {
            return HookMotionClass.PressureBuild;
        }

        if (index >= total - 2)
        {
            return HookMotionClass.ThreatApproach;
        }

        return HookMotionClass.ScaleRevealPrep;
    }

    /// <summary>
    /// Only the final position gets the reveal accent; all earlier ones carry pressure.
    /// </summary>
    private static HookAccentClass ResolveBuildAccentClass(int index, int total)
    {
        if (index >= total - 1)
        {
            return HookAccentClass.RevealAccent;
        }

        return HookAccentClass.PressureAccent;
    }

    /// <summary>
    /// Unlike Math.Clamp, which throws when max is below min, this lifts max to min so the result
    /// is min, e.g. Clamp(5, 3, 1) = 3.
    /// </summary>
    private static double Clamp(double value, double min, double max)
    {
        if (max < min) max = min;
        return Math.Clamp(value, min, max);
    }

    /// <summary>
    /// Builds one or more segments per node from the story-timing topology. Opening nodes split the
    /// scene A hold, reveal AB links the last opening node to the first middle or payoff node, and
    /// middle nodes follow BuildNodeTimeline with gated transitions. Reveal BC leads into the first
    /// payoff node, and payoff nodes split the payoff window. It also writes the scene B step
    /// fields and reveal BC times onto execution.
    /// </summary>
    private static List<HookExecutionSegment> BuildStoryTimingOwnedSegments(
        HookEngineContext context,
        HookExecutionPlan execution,
        HookPlan plan,
        double total,
        double preHook,
        double sceneAStart,
        double sceneAHoldEnd,
        double revealABStart,
        double revealABEnd,
        double revealBCStart,
        double revealBCEnd,
        double payoffStart,
        double payoffEnd,
        int payoffNode,
        double minimumBuildSegmentDuration,
        double minimumRevealBCDuration)
    {
        var topology = BuildStoryTimingExecutionTopology(context, execution.OrderedNodeCount);
        if (topology == null || !topology.HasOwnedRoute)
        {
            return new List<HookExecutionSegment>();
        }

        var result = new List<HookExecutionSegment>();
        var openingNodes = topology.OpeningNodes.OrderBy(x => x.NodeIndex).ToList();
        var middleNodes = topology.MiddleNodes.OrderBy(x => x.NodeIndex).ToList();
        var payoffNodes = topology.PayoffNodes.OrderBy(x => x.NodeIndex).ToList();
        // HasOwnedRoute guarantees at least one opening and one payoff node, so Last and First
        // cannot fail here.
        var lastOpeningNode = openingNodes.Last();
        var firstPayoffNode = payoffNodes.First();

        if (preHook > 0.05)
        {
            result.Add(CreateStoryTimingSegment(
                HookExecutionSegmentRole.PreHook,
                openingNodes[0],
                0d,
                preHook,
                HookMotionClass.HookPulse,
                HookAccentClass.LowTension));
        }

        // SliceWindow may return fewer windows than nodes when the hold is short, so later nodes
        // reuse the last window. Example: a 0.5 s hold across three nodes gives floor(0.5 / 0.24)
        // = 2 windows, and node three shares the second.
        var sceneAWindows = SliceWindow(sceneAStart, sceneAHoldEnd, openingNodes.Count, minimumBuildSegmentDuration);
        for (var i = 0; i < openingNodes.Count; i++)
        {
            var route = openingNodes[i];
            var window = sceneAWindows[Math.Min(i, sceneAWindows.Count - 1)];
            result.Add(CreateStoryTimingSegment(
                HookExecutionSegmentRole.SceneAHold,
                route,
                window.start,
                window.end,
                HookMotionClass.HookPulse,
                route.UnitRole == StoryTimingUnitRole.Hook ? HookAccentClass.LowTension : HookAccentClass.PressureAccent));
        }

        // With no middle nodes, reveal AB hands straight to the first payoff node.
        var revealAbNode = middleNodes.FirstOrDefault() ?? firstPayoffNode;
        result.Add(CreateStoryTimingTransitionSegment(
            HookExecutionSegmentRole.RevealAB,
            lastOpeningNode,
            revealAbNode,
            revealABStart,
            revealABEnd,
            HookTransitionClass.GateReveal,
            HookAccentClass.RevealAccent));

        if (middleNodes.Count > 0)
        {
            // The build timeline gets at least 0.24 s after reveal AB, while the final reveal BC
            // segment below still uses the unadjusted revealBCStart, so the two can differ.
            var revealBcStart = Math.Max(revealABEnd + minimumBuildSegmentDuration, revealBCStart);
            var betweenNodeTransitionDuration = ResolveInternalTransitionDuration(total, middleNodes.Count);
            var timeline = BuildNodeTimeline(middleNodes.Count, revealABEnd, revealBcStart, betweenNodeTransitionDuration);
            // Unlike the fixed layout, a single middle node yields a single build role here.
            var sceneBRoles = BuildSceneBSteps(Math.Max(1, middleNodes.Count));
            execution.SceneBBuildStepCount = sceneBRoles.Count;
            execution.SceneBBuildSteps = sceneBRoles;
            for (var i = 0; i < middleNodes.Count; i++)
            {
                var route = middleNodes[i];
                // Group entry and exit flags mark scene-group boundaries within the middle run and
                // feed the role-based motion and accent choice.
                var groupEntry = i == 0 || middleNodes[i - 1].SceneGroupId != route.SceneGroupId;
                var groupExit = i == middleNodes.Count - 1 || middleNodes[i + 1].SceneGroupId != route.SceneGroupId;
                var window = timeline[Math.Min(i, timeline.Count - 1)].Play;
                result.Add(CreateStoryTimingSegment(
                    sceneBRoles[Math.Min(i, sceneBRoles.Count - 1)],
                    route,
                    window.start,
                    window.end,
                    ResolveStoryTimingMotionClass(route, i, middleNodes.Count, groupEntry, groupExit),
                    ResolveStoryTimingAccentClass(route, i, middleNodes.Count, groupEntry, groupExit)));

                if (i < middleNodes.Count - 1)
                {
                    var nextRoute = middleNodes[i + 1];
                    var transition = timeline[i].Transition;
                    // Transitions without length are skipped, e.g. when the timeline is capped at
                    // its end.
                    if (transition.end > transition.start)
                    {
                        var crossesGroup = route.SceneGroupId != nextRoute.SceneGroupId;
                        result.Add(CreateStoryTimingTransitionSegment(
                            HookExecutionSegmentRole.RevealBC,
                            route,
                            nextRoute,
                            transition.start,
                            transition.end,
                            crossesGroup ? HookTransitionClass.PressureGate : HookTransitionClass.PressureGate,
                            crossesGroup || nextRoute.UnitRole == StoryTimingUnitRole.Reveal ? HookAccentClass.RevealAccent : HookAccentClass.PressureAccent));
                    }
                }
            }

            var revealBcNode = middleNodes.Last();
            // An inverted reveal BC window is regrown to the 0.24 s minimum, ending no later than
            // the payoff start.
            var revealBcEndForSegment = revealBCEnd <= revealBCStart
                ? Math.Min(payoffStart, revealBCStart + minimumRevealBCDuration)
                : revealBCEnd;
            result.Add(CreateStoryTimingTransitionSegment(
                HookExecutionSegmentRole.RevealBC,
                revealBcNode,
                firstPayoffNode,
                revealBCStart,
                revealBcEndForSegment,
                HookTransitionClass.PayoffGate,
                HookAccentClass.RevealAccent));

            execution.RevealBCStartSeconds = revealBCStart;
            execution.RevealBCEndSeconds = revealBcEndForSegment;
        }
        else
        {
            // Without middle nodes there are no build steps, and the reveal BC times pass through
            // unchanged.
            execution.SceneBBuildStepCount = 0;
            execution.SceneBBuildSteps = new List<HookExecutionSegmentRole>();
            execution.RevealBCStartSeconds = revealBCStart;
            execution.RevealBCEndSeconds = revealBCEnd;
        }

        // Payoff nodes share the payoff window; if it is too short, some reuse its last slice as
        // in scene A.
        var payoffWindows = SliceWindow(payoffStart, payoffEnd, payoffNodes.Count, minimumBuildSegmentDuration);
        for (var i = 0; i < payoffNodes.Count; i++)
        {
            var route = payoffNodes[i];
            var window = payoffWindows[Math.Min(i, payoffWindows.Count - 1)];
            result.Add(CreateStoryTimingSegment(
                HookExecutionSegmentRole.SceneCPayoff,
                route,
                window.start,
                window.end,
                HookMotionClass.PayoffLock,
                HookAccentClass.PayoffAccent));
        }

        return result;
    }

    /// <summary>
    /// Returns null unless story timing is enabled, units exist, nodeCount is positive, and the
    /// assigned nodes cover exactly 0 to nodeCount − 1. Routes are then split into an opening run
    /// (the first scene group), a payoff run (the last scene group) and everything between.
    /// </summary>
    private static StoryTimingExecutionTopology? BuildStoryTimingExecutionTopology(
        HookEngineContext context,
        int nodeCount)
    {
        if (context?.UseStoryTimingUnitV1 != true ||
            context.NarrationTiming?.StoryTimingUnits?.HasUnits != true ||
            nodeCount <= 0)
        {
            return null;
        }

        var units = context.NarrationTiming.StoryTimingUnits;
        new StoryTimingUnitNodeAllocator().AssignNodes(units, nodeCount);
        // Produces one route per unit and distinct node index, read right after AssignNodes runs.
        // A node listed by two units yields two routes, and the final OrderBy is stable, so equal
        // node indices stay in unit Index order.
        var routes = units.Units
            .Where(x => x != null && x.AssignedNodeIndices != null && x.AssignedNodeIndices.Count > 0)
            .OrderBy(x => x.Index)
            .SelectMany(unit => unit.AssignedNodeIndices
                .Distinct()
                .OrderBy(index => index)
                .Select(index => new StoryTimingNodeRoute
                {
                    NodeIndex = index,
                    UnitIndex = unit.Index,
                    UnitRole = unit.Role,
                    SceneGroupId = unit.SceneGroupId,
                    Text = unit.Text ?? string.Empty,
                    UnitStartSeconds = unit.StartSeconds,
                    UnitEndSeconds = unit.EndSeconds,
                    Explainability = $"Unit#{unit.Index} {unit.Role} Group={unit.SceneGroupId} Nodes=[{string.Join(",", unit.AssignedNodeIndices)}] Time={unit.StartSeconds:0.00}->{unit.EndSeconds:0.00}s"
                }))
            .OrderBy(x => x.NodeIndex)
            .ToList();
        if (routes.Count == 0)
        {
            return null;
        }

        var indexedNodes = routes
            .Select(x => x.NodeIndex)
            .Distinct()
            .OrderBy(x => x)
            .ToArray();
        // Coverage check. Example: nodeCount 4 with indices {0, 1, 3} fails here on length, while
        // {0, 1, 2, 4} fails in the loop below at position 3.
        if (indexedNodes.Length != nodeCount)
        {
            return null;
        }

        for (var i = 0; i < indexedNodes.Length; i++)
        {
            if (indexedNodes[i] != i)
            {
                return null;
            }
        }

        var topology = new StoryTimingExecutionTopology();
        // The opening run is the leading routes sharing the first route's scene group, so it
        // always holds at least one route.
        var firstGroupId = routes[0].SceneGroupId;
        var openingStop = 0;
        for (; openingStop < routes.Count && routes[openingStop].SceneGroupId == firstGroupId; openingStop++)
        {
            topology.OpeningNodes.Add(routes[openingStop]);
        }

        // Walks back from the last route over routes sharing its group, stopping before the
        // opening run. Example: groups [1, 1, 2, 3, 3] give opening 0–1, middle 2, payoff 3–4.
        var lastGroupId = routes[routes.Count - 1].SceneGroupId;
        var payoffStart = routes.Count - 1;
        for (; payoffStart - 1 >= openingStop && routes[payoffStart - 1].SceneGroupId == lastGroupId; payoffStart--)
        {
        }

        // If every route shares one group, the first route opens, the last pays off and the rest
        // are middle; with a single route that route is both opening and payoff.
        if (openingStop >= routes.Count)
        {
            topology.OpeningNodes.Clear();
            topology.OpeningNodes.Add(routes[0]);
            for (var i = 1; i < routes.Count - 1; i++)
            {
                topology.MiddleNodes.Add(routes[i]);
            }

            topology.PayoffNodes.Add(routes[routes.Count - 1]);
            return topology;
        }

        if (payoffStart <= 0)
        {
            payoffStart = Math.Max(1, routes.Count - 1);
        }

        for (var i = openingStop; i < payoffStart; i++)
        {
            topology.MiddleNodes.Add(routes[i]);
        }

        for (var i = payoffStart; i < routes.Count; i++)
        {
            topology.PayoffNodes.Add(routes[i]);
        }

        if (topology.PayoffNodes.Count == 0)
        {
            topology.PayoffNodes.Add(routes[routes.Count - 1]);
        }

        return topology;
    }

    /// <summary>
    /// Besides timing, copies the route's unit index, role, group and explainability onto the
    /// segment; the explainability lines match segments to units through that unit index.
    /// </summary>
    private static HookExecutionSegment CreateStoryTimingSegment(
        HookExecutionSegmentRole role,
        StoryTimingNodeRoute route,
        double startSeconds,
        double endSeconds,
        HookMotionClass motionClass,
        HookAccentClass accentClass)
    {
        return new HookExecutionSegment
        {
            SegmentRole = role,
            NodeIndex = route.NodeIndex,
            PhaseKey = $"Node:{route.NodeIndex}",
            StartSeconds = startSeconds,
            EndSeconds = endSeconds,
            MotionClass = motionClass,
            AccentClass = accentClass,
            ExecutabilityRequirement = HookExecutabilityRequirement.Required,
            StoryTimingUnitIndex = route.UnitIndex,
            StoryTimingUnitRole = route.UnitRole,
            StoryTimingSceneGroupId = route.SceneGroupId,
            StoryTimingExplainability = route.Explainability
        };
    }

    /// <summary>
    /// A transition is owned by its source node and unit, while the target appears only as the
    /// secondary phase key and in the explainability text; motion is always ScaleRevealPrep.
    /// </summary>
    private static HookExecutionSegment CreateStoryTimingTransitionSegment(
        HookExecutionSegmentRole role,
        StoryTimingNodeRoute source,
        StoryTimingNodeRoute target,
        double startSeconds,
        double endSeconds,
        HookTransitionClass transitionClass,
        HookAccentClass accentClass)
    {
        return new HookExecutionSegment
        {
            SegmentRole = role,
            NodeIndex = source.NodeIndex,
            PhaseKey = $"Node:{source.NodeIndex}",
            SecondaryPhaseKeyOverride = $"Node:{target.NodeIndex}",
            StartSeconds = startSeconds,
            EndSeconds = endSeconds,
            MotionClass = HookMotionClass.ScaleRevealPrep,
            AccentClass = accentClass,
            TransitionClass = transitionClass,
            ExecutabilityRequirement = HookExecutabilityRequirement.Required,
            StoryTimingUnitIndex = source.UnitIndex,
            StoryTimingUnitRole = source.UnitRole,
            StoryTimingSceneGroupId = source.SceneGroupId,
            StoryTimingExplainability = $"{source.Explainability} -> Node {target.NodeIndex} ({target.UnitRole}/Group{target.SceneGroupId})"
        };
    }

    /// <summary>
    /// Chooses motion from the unit's story role, using group entry or exit and the last position
    /// where the role depends on them. Roles not listed fall back to the position-based
    /// ResolveBuildMotionClass.
    /// </summary>
    private static HookMotionClass ResolveStoryTimingMotionClass(
        StoryTimingNodeRoute route,
        int index,
        int total,
        bool groupEntry,
        bool groupExit)
    {
        return route.UnitRole switch
        {
            StoryTimingUnitRole.Hook => HookMotionClass.HookPulse,
            StoryTimingUnitRole.Setup => groupEntry ? HookMotionClass.AnchorFlow : HookMotionClass.PressureBuild,
            StoryTimingUnitRole.Build => index >= total - 1 || groupExit ? HookMotionClass.ThreatApproach : HookMotionClass.PressureBuild,
            StoryTimingUnitRole.Escalation => groupExit ? HookMotionClass.ThreatApproach : HookMotionClass.PressureBuild,
            StoryTimingUnitRole.Reveal => HookMotionClass.ScaleRevealPrep,
            StoryTimingUnitRole.Payoff => HookMotionClass.PayoffLock,
            StoryTimingUnitRole.Aftermath => HookMotionClass.PayoffLock,
            StoryTimingUnitRole.Cta => HookMotionClass.PayoffLock,
            _ => ResolveBuildMotionClass(index, total)
        };
    }

    /// <summary>
    /// Accent follows the same role rules as motion, with position-based ResolveBuildAccentClass
    /// for unlisted roles.
    /// </summary>
    private static HookAccentClass ResolveStoryTimingAccentClass(
        StoryTimingNodeRoute route,
        int index,
        int total,
        bool groupEntry,
        bool groupExit)
    {
        return route.UnitRole switch
        {
            StoryTimingUnitRole.Hook => HookAccentClass.LowTension,
            StoryTimingUnitRole.Setup => groupEntry ? HookAccentClass.LowTension : HookAccentClass.PressureAccent,
            StoryTimingUnitRole.Build => index >= total - 1 || groupExit ? HookAccentClass.RevealAccent : HookAccentClass.PressureAccent,
            StoryTimingUnitRole.Escalation => groupExit ? HookAccentClass.RevealAccent : HookAccentClass.PressureAccent,
            StoryTimingUnitRole.Reveal => HookAccentClass.RevealAccent,
            StoryTimingUnitRole.Payoff => HookAccentClass.PayoffAccent,
            StoryTimingUnitRole.Aftermath => HookAccentClass.PayoffAccent,
            StoryTimingUnitRole.Cta => HookAccentClass.PayoffAccent,
            _ => ResolveBuildAccentClass(index, total)
        };
    }

    /// <summary>
    /// Three route runs produced by BuildStoryTimingExecutionTopology; story-timing segments are
    /// used only when both the opening and payoff runs are non-empty.
    /// </summary>
    private sealed class StoryTimingExecutionTopology
    {
        public List<StoryTimingNodeRoute> OpeningNodes { get; } = new();

        public List<StoryTimingNodeRoute> MiddleNodes { get; } = new();

        public List<StoryTimingNodeRoute> PayoffNodes { get; } = new();

        public bool HasOwnedRoute =>
            OpeningNodes.Count > 0 && PayoffNodes.Count > 0;
    }

    /// <summary>
    /// One pairing of a node with the story unit assigned to it, carrying the unit data copied onto
    /// segments.
    /// </summary>
    private sealed class StoryTimingNodeRoute
    {
        public int NodeIndex { get; init; }

        public int UnitIndex { get; init; }

        public StoryTimingUnitRole UnitRole { get; init; }

        public int SceneGroupId { get; init; }

        public string Text { get; init; } = string.Empty;

        public double UnitStartSeconds { get; init; }

        public double UnitEndSeconds { get; init; }

        public string Explainability { get; init; } = string.Empty;
    }

    /// <summary>
    /// Splits a window into equal parts of at least 0.24 s and reduces the count to what fits.
    /// Example: 2–3 with 5 parts gives 4 parts of 0.25. A window shorter than one part becomes a
    /// single part that runs past end, e.g. 2–2.1 becomes 2–2.24.
    /// </summary>
    private static List<(double start, double end)> SliceWindow(double start, double end, int parts, double minimumPartDuration)
    {
        var result = new List<(double start, double end)>();
        parts = Math.Max(1, parts);
        minimumPartDuration = Math.Max(0.24, minimumPartDuration);

        var duration = Math.Max(minimumPartDuration, end - start);
        var maxPartsByDuration = Math.Max(1, (int)Math.Floor(duration / minimumPartDuration));
        parts = Math.Min(parts, maxPartsByDuration);

        // The last part ends at safeEnd, which exceeds end only when the window is shorter than
        // the parts' combined minimum.
        var safeEnd = Math.Max(end, start + parts * minimumPartDuration);
        var individual = Math.Max(minimumPartDuration, safeEnd - start) / parts;
        for (var i = 0; i < parts; i++)
        {
            var segmentStart = start + (individual * i);
            var segmentEnd = i == parts - 1 ? safeEnd : start + (individual * (i + 1));
            if (segmentEnd - segmentStart < minimumPartDuration)
            {
                segmentEnd = segmentStart + minimumPartDuration;
            }

            result.Add((segmentStart, segmentEnd));
        }

        return result;
    }

    /// <summary>
    /// Lays out play windows separated by fixed transitions, with weights falling linearly from 1.1
    /// to 0.9 so earlier nodes play longer. Example: 3 nodes over 5–14 with 0.36 s transitions give
    /// plays 5–8.036, 8.396–11.156 and 11.516–14. The last play always ends exactly at end.
    /// </summary>
    private static List<((double start, double end) Play, (double start, double end) Transition)> BuildNodeTimeline(
        int nodeCount,
        double start,
        double end,
        double transitionDuration)
    {
        var result = new List<((double start, double end) Play, (double start, double end) Transition)>();
        nodeCount = Math.Max(1, nodeCount);
        if (nodeCount == 1)
        {
            result.Add(((start, end), (0d, 0d)));
            return result;
        }

        var totalTransitionDuration = Math.Max(0, nodeCount - 1) * transitionDuration;
        // Play time is floored at 0.5 s, so in a window too short for the transitions the plays
        // can overrun, while transition ends stay capped at end.
        var availableDuration = Math.Max(0.5, (end - start) - totalTransitionDuration);
        var weights = Enumerable.Range(0, nodeCount)
            .Select(i => 1.1 - ((0.2 * i) / Math.Max(1, nodeCount - 1)))
            .ToList();
        var totalWeight = weights.Sum();
        var cursor = start;
        for (var idx = 0; idx < nodeCount; idx++)
        {
            var duration = availableDuration * (weights[idx] / totalWeight);
            var playStart = cursor;
            var playEnd = idx == nodeCount - 1 ? end : playStart + duration;
            var transitionStart = playEnd;
            var transitionEnd = idx == nodeCount - 1 ? 0d : Math.Min(end, transitionStart + transitionDuration);
            result.Add(((playStart, playEnd), (transitionStart, transitionEnd)));
            cursor = transitionEnd;
        }

        return result;
    }

    /// <summary>
    /// Walks segments in list order and makes each start no earlier than the previous end and last
    /// at least 0.24 s. Each end is capped so 0.24 s remain for every later segment plus a tail. If
    /// no tail hold exists, one is appended ending at total, and the execution's summary times are
    /// then refreshed from the normalized segments.
    /// </summary>
    private static void NormalizeSegmentsForValidation(
        List<HookExecutionSegment> segments,
        double total,
        bool preHookEnabled,
        int payoffNode,
        HookExecutionPlan execution)
    {
        if (segments == null || segments.Count == 0)
        {
            return;
        }

        var lastIndex = segments.Count - 1;
        if (!preHookEnabled && segments.Count > 0)
        {
            // Without a pre-hook the first segment is pulled back to zero so the timeline has no
            // leading gap.
            segments[0].StartSeconds = 0d;
        }

        // Total is raised so every segment can get 0.24 s, e.g. 12 segments need 2.88 s; the
        // raised value is also written as the tail end.
        var minRequiredDuration = segments.Count * 0.24;
        if (total < minRequiredDuration)
        {
            total = minRequiredDuration;
        }

        var cursor = 0d;
        for (var i = 0; i < segments.Count; i++)
        {
            var segment = segments[i];
            var isTailHold = segment.SegmentRole == HookExecutionSegmentRole.TailHold;
            // Counts the later segments to reserve room for. The last segment reserves one extra
            // slot when no TailHold exists, because the tail is appended after it.
            var remainingInLoop = isTailHold
                ? 0
                : Math.Max(0, lastIndex - i);

            if (!isTailHold && !segments.Any(x => x.SegmentRole == HookExecutionSegmentRole.TailHold) && i == lastIndex)
            {
                remainingInLoop = 1;
            }

            // Example: five segments, i = 1 reserves 3 × 0.24 = 0.72 s, so with total 20 this
            // segment ends by 19.28.
            var guaranteedTail = remainingInLoop * 0.24;
            segment.StartSeconds = Math.Max(cursor, segment.StartSeconds);
            // An existing TailHold is pinned to the payoff node and made to end at total, starting
            // no later than 0.24 s before it.
            if (isTailHold)
            {
                segment.SegmentRole = HookExecutionSegmentRole.TailHold;
                segment.NodeIndex = payoffNode;
                segment.StartSeconds = Math.Min(segment.StartSeconds, Math.Max(0d, total - 0.24));
                segment.EndSeconds = total;
                if (segment.EndSeconds <= segment.StartSeconds)
                {
                    segment.StartSeconds = Math.Max(0d, total - 0.24);
                    segment.EndSeconds = total;
                }

                cursor = segment.EndSeconds;
                continue;
            }

            // The minimum length wins over the reservation, so a crowded list can run past total −
            // reserve rather than drop below 0.24 s.
            var cappedEnd = Math.Max(segment.StartSeconds + 0.24, total - guaranteedTail);
            var proposedEnd = Math.Max(segment.EndSeconds, segment.StartSeconds + 0.24);
            segment.EndSeconds = Math.Min(proposedEnd, cappedEnd);
            if (segment.EndSeconds <= segment.StartSeconds)
            {
                segment.EndSeconds = segment.StartSeconds + 0.24;
            }

            if (segment.EndSeconds > total - guaranteedTail)
            {
                segment.EndSeconds = Math.Max(segment.StartSeconds + 0.24, total - guaranteedTail);
            }

            cursor = segment.EndSeconds;

            if (i < lastIndex)
            {
                segments[i + 1].StartSeconds = Math.Max(segments[i + 1].StartSeconds, cursor);
            }
        }

        // Appends the missing tail hold, first trimming the last segment to end 0.24 s before
        // total while keeping its 0.24 s minimum.
        if (!segments.Any(x => x.SegmentRole == HookExecutionSegmentRole.TailHold))
        {
            var tailCandidate = segments[lastIndex];
            var tailStart = Math.Max(0d, total - 0.24);
            if (tailCandidate.EndSeconds > tailStart)
            {
                tailCandidate.EndSeconds = Math.Max(tailCandidate.StartSeconds + 0.24, tailStart);
                cursor = tailCandidate.EndSeconds;
            }

            var tailHold = new HookExecutionSegment
            {
                SegmentRole = HookExecutionSegmentRole.TailHold,
                NodeIndex = payoffNode,
                PhaseKey = $"Node:{payoffNode}",
                StartSeconds = Math.Max(0d, Math.Min(total - 0.24, cursor)),
                EndSeconds = total,
                MotionClass = HookMotionClass.PayoffLock,
                AccentClass = HookAccentClass.PayoffAccent,
                ExecutabilityRequirement = HookExecutabilityRequirement.MustRejectIfMissing
            };
            segments.Add(tailHold);
        }

        // A sorted copy is used only to read boundaries; the segment list itself keeps its build
        // order.
        var sorted = segments.OrderBy(x => x.StartSeconds).ThenBy(x => x.EndSeconds).ThenBy(x => x.NodeIndex).ToList();

        // Each summary boundary takes the earliest matching segment and keeps its previous value
        // when no segment of that role exists.
        execution.SceneAHoldStartSeconds = sorted.FirstOrDefault(x => x.SegmentRole == HookExecutionSegmentRole.SceneAHold)?.StartSeconds ?? execution.SceneAHoldStartSeconds;
        execution.SceneAHoldEndSeconds = sorted.FirstOrDefault(x => x.SegmentRole == HookExecutionSegmentRole.SceneAHold)?.EndSeconds ?? execution.SceneAHoldEndSeconds;
        execution.RevealABStartSeconds = sorted.FirstOrDefault(x => x.SegmentRole == HookExecutionSegmentRole.RevealAB)?.StartSeconds ?? execution.RevealABStartSeconds;
        execution.RevealABEndSeconds = sorted.FirstOrDefault(x => x.SegmentRole == HookExecutionSegmentRole.RevealAB)?.EndSeconds ?? execution.RevealABEndSeconds;
        // Takes the latest-starting RevealBC, so when several transitions exist the one nearest
        // the payoff defines the summary window.
        var storyTimingRevealBC = sorted.LastOrDefault(x => x.SegmentRole == HookExecutionSegmentRole.RevealBC);
        if (storyTimingRevealBC != null)
        {
            execution.RevealBCStartSeconds = storyTimingRevealBC.StartSeconds;
            execution.RevealBCEndSeconds = storyTimingRevealBC.EndSeconds;
        }
        var payoffSegment = sorted.FirstOrDefault(x => x.SegmentRole == HookExecutionSegmentRole.SceneCPayoff);
        if (payoffSegment != null)
        {
            execution.SceneCPayoffStartSeconds = payoffSegment.StartSeconds;
            execution.SceneCPayoffEndSeconds = payoffSegment.EndSeconds;
        }

        var tailSegment = sorted.LastOrDefault(x => x.SegmentRole == HookExecutionSegmentRole.TailHold);
        if (tailSegment != null)
        {
            tailSegment.NodeIndex = payoffNode;
            tailSegment.EndSeconds = total;
        }

        // Uses the possibly raised total, so this can exceed TotalDurationSeconds when there are
        // many segments in a short plan.
        execution.TailHoldEndSeconds = total;
    }
}
