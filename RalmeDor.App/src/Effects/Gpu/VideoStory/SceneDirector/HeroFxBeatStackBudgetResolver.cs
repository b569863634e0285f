/*
 * Rescales the hero FX parameters of beat-card effect events that overlap in time, so that their
 * combined displacement, refraction, material, particle and temporal weights stay near fixed
 * budgets. Apply keeps the enabled events flagged as hero FX runtime and sorts them by start time
 * and stack order. ApplyForEvent then processes each event against the events whose padded windows
 * cover its midpoint. It picks a winning family by priority and builds per-channel scales from
 * priority, budget overflow and family-specific cuts and floors. Results are written back into the
 * event's parameter and projection dictionaries along with diagnostic stamps, so events processed
 * later read values that earlier iterations already scaled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Infrastructure;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

internal static class HeroFxBeatStackBudgetResolver
{
    /// <summary>
    /// Each budget caps the sum of one parameter across the overlapping events; when the sum
    /// exceeds it, BudgetScale shrinks the channel by budget divided by sum.
    /// </summary>
    private const double DisplacementBudget = 3.80;
    private const double RefractionBudget = 3.20;
    private const double MaterialBudget = 3.20;
    private const double ParticleBudget = 2.95;
    /// <summary>
    /// The temporal sum adds each event's temporal strength plus 0.65 times its trail strength, so
    /// it differs from the other channels, which each sum a single key.
    /// </summary>
    private const double TemporalBudget = 2.00;
    /// <summary>
    /// Compared against the distance between anchors after the vertical difference is multiplied by
    /// 1.78 in IsAnchorConflict.
    /// </summary>
    private const double AnchorConflictRadius = 0.082;

    public static void Apply(IReadOnlyList<SceneDirectorLocalEffectEvent>? events)
    {
        // Null or empty input returns before any filtering or logging.
        if (events is null || events.Count == 0)
        {
            return;
        }

        // The sort order matters because events are mutated one after another. An earlier event's
        // scaled values feed the sums computed for later events, and StackOrder breaks ties
        // between equal start times.
        var active = events
            .Where(IsHeroFxBeatRuntimeEvent)
            .OrderBy(x => x.StartTimeSeconds)
            .ThenBy(x => x.StackOrder)
            .ToList();
        if (active.Count == 0)
        {
            return;
        }

        // Each event gets the whole active list, itself included, and only the current event is
        // modified on each pass.
        foreach (var local in active)
        {
            ApplyForEvent(local, active);
        }

        // The throttle key includes both counts, so a change in either produces a new log line;
        // otherwise the summary is logged at most once per 6 seconds.
        if (LogThrottle.ShouldLog($"HEROFX_PRODUCTIZATION_SUMMARY|{active.Count}|{events.Count}", TimeSpan.FromSeconds(6), out _))
        {
            // Despite its name, this lists every distinct resolved family except None, sorted by
            // name, not a single winner.
            var winnerSummary = string.Join(",", active
                .Select(ResolveFamily)
                .Where(x => x != HeroFxBeatAdoptionFamilyV1.None)
                .Distinct()
                .OrderBy(x => x.ToString()));
            Serilog.Log.Information("[HEROFX_PRODUCTIZATION_SUMMARY] Events={Events} Families={Families} StackBudget=true Scope=BeatCardOnly", active.Count, winnerSummary);
        }
    }

    private static void ApplyForEvent(SceneDirectorLocalEffectEvent local, IReadOnlyList<SceneDirectorLocalEffectEvent> heroFxEvents)
    {
        // The midpoint is used as the sample time. For example, an event from 2.0 s to 2.4 s tests
        // overlap at 2.2 s.
        var mid = (local.StartTimeSeconds + local.EndTimeSeconds) * 0.5;
        // This normally includes local itself, since the midpoint lies inside its own window. The
        // fallback below keeps the list non-empty, which First() relies on.
        var overlapping = heroFxEvents
            .Where(x => IsOverlapping(x, mid))
            .ToList();
        if (overlapping.Count == 0)
        {
            overlapping.Add(local);
        }

        var family = ResolveFamily(local);
        var priority = ResolvePriority(family);
        // The highest priority wins, and the earliest start breaks ties. Because the sort is
        // stable, remaining ties keep the active list's order. The winner may be local itself.
        var winner = overlapping
            .Select(x => new { Event = x, Family = ResolveFamily(x), Priority = ResolvePriority(ResolveFamily(x)) })
            .OrderByDescending(x => x.Priority)
            .ThenBy(x => x.Event.StartTimeSeconds)
            .First();

        // Events of family None are left out of the family count but still counted in
        // activeBeatCount.
        var activeFamilyCount = overlapping
            .Select(ResolveFamily)
            .Where(x => x != HeroFxBeatAdoptionFamilyV1.None)
            .Distinct()
            .Count();
        var activeBeatCount = overlapping.Count;
        // ReferenceEquals keeps local from counting as a conflict with itself.
        var anchorConflicts = overlapping.Count(x => !ReferenceEquals(x, local) && IsAnchorConflict(local, x));
        var totalDisplacement = overlapping.Sum(x => Read(x, "HeroFxDisplacementMagnitude", 0.0));
        var totalRefraction = overlapping.Sum(x => Read(x, "HeroFxRefractionScale", 0.0));
        var totalMaterial = overlapping.Sum(x => Read(x, "HeroFxMaterialWeight", 0.0));
        var totalParticles = overlapping.Sum(x => Read(x, "HeroFxMaterialParticleWeight", 0.0));
        // For example, a temporal strength of 1.0 with a trail strength of 0.8 adds 1.0 + 0.52 =
        // 1.52 toward the 2.00 budget.
        var totalTemporal = overlapping.Sum(x => Read(x, "HeroFxTemporalStrength", 0.0) + Read(x, "HeroFxTrailStrength", 0.0) * 0.65);
        // The winner is never null here, because overlapping holds at least one event.
        var priorityScale = ResolvePriorityScale(family, winner!.Family, activeBeatCount, anchorConflicts);
        // For example, a displacement sum of 4.75 gives 3.80 / 4.75 = 0.80. Shockwave and Impact
        // are floored at 0.82, and the result is then multiplied by priorityScale.
        var dispScale = priorityScale * BudgetScale(totalDisplacement, DisplacementBudget, family, HeroFxBeatAdoptionFamilyV1.Shockwave, HeroFxBeatAdoptionFamilyV1.Impact);
        var refrScale = priorityScale * BudgetScale(totalRefraction, RefractionBudget, family, HeroFxBeatAdoptionFamilyV1.Shockwave, HeroFxBeatAdoptionFamilyV1.Impact, HeroFxBeatAdoptionFamilyV1.Energy);
        var materialScale = priorityScale * BudgetScale(totalMaterial, MaterialBudget, family, HeroFxBeatAdoptionFamilyV1.Spark, HeroFxBeatAdoptionFamilyV1.Energy);
        var particleScale = priorityScale * BudgetScale(totalParticles, ParticleBudget, family, HeroFxBeatAdoptionFamilyV1.Spark);
        // Unlike the other channels, the temporal channel first passes priorityScale through
        // ResolveTemporalScale, which raises it for soft families and caps it for Impact and
        // Shockwave.
        var temporalScale = ResolveTemporalScale(family, priorityScale) * BudgetScale(totalTemporal, TemporalBudget, family, HeroFxBeatAdoptionFamilyV1.Trail, HeroFxBeatAdoptionFamilyV1.Glow);

        // Glow under a Shockwave or Impact winner is cut further on every channel except material.
        if (family == HeroFxBeatAdoptionFamilyV1.Glow && (winner.Family == HeroFxBeatAdoptionFamilyV1.Shockwave || winner.Family == HeroFxBeatAdoptionFamilyV1.Impact))
        {
            dispScale *= 0.55;
            refrScale *= 0.70;
            particleScale *= 0.58;
            temporalScale *= 0.74;
        }

        // Trail under a heavy winner loses displacement, material and particles but keeps its
        // temporal scale.
        if (family == HeroFxBeatAdoptionFamilyV1.Trail && (winner.Family == HeroFxBeatAdoptionFamilyV1.Shockwave || winner.Family == HeroFxBeatAdoptionFamilyV1.Impact))
        {
            dispScale *= 0.70;
            materialScale *= 0.82;
            particleScale *= 0.78;
        }

        // This decides which floor values below apply, and later whether the event can be marked
        // suppressed.
        var firstClass = IsFirstClassAccentPreserved(family, winner.Family);
        // The Math.Max floors run after the budget cuts, so they can undo a budget reduction. For
        // example, a material scale of 0.5 becomes 0.94 when the accent is preserved.
        if (family == HeroFxBeatAdoptionFamilyV1.Spark)
        {
            dispScale *= 0.82;
            materialScale = Math.Max(materialScale, firstClass ? 0.94 : 0.78);
            particleScale = Math.Max(particleScale, firstClass ? 1.08 : 0.92);
            temporalScale = Math.Max(temporalScale, 0.82);
        }
        if (family == HeroFxBeatAdoptionFamilyV1.Impact)
        {
            materialScale = Math.Max(materialScale, firstClass ? 0.98 : 0.82);
            particleScale = Math.Max(particleScale, firstClass ? 0.82 : 0.62);
            temporalScale = Math.Max(temporalScale, 0.58);
        }
        // Whole-frame families such as zoom, pulse and vignette lose most of their displacement
        // and particles but keep material and temporal floors. BeatZoom is cut less than the other
        // two.
        if (family is HeroFxBeatAdoptionFamilyV1.BeatZoom or HeroFxBeatAdoptionFamilyV1.ColorPulse or HeroFxBeatAdoptionFamilyV1.Vignette)
        {
            dispScale *= family == HeroFxBeatAdoptionFamilyV1.BeatZoom ? 0.78 : 0.46;
            refrScale *= family == HeroFxBeatAdoptionFamilyV1.BeatZoom ? 0.72 : 0.52;
            particleScale *= 0.32;
            materialScale = Math.Max(materialScale, family == HeroFxBeatAdoptionFamilyV1.ColorPulse ? 0.86 : 0.72);
            temporalScale = Math.Max(temporalScale, family == HeroFxBeatAdoptionFamilyV1.Vignette ? 0.78 : 0.66);
        }
        // This is true only for a Shockwave event whose BeatFxUserOwned flag is at least 0.5.
        var shockwaveOwnedStrength = family == HeroFxBeatAdoptionFamilyV1.Shockwave &&
                                      Read(local, "BeatFxUserOwned", 0) >= 0.5;

        if (family == HeroFxBeatAdoptionFamilyV1.Shockwave)
        {
            // A staged slam should read as mass impact, not "some beat FX on."
            dispScale = Math.Max(dispScale, shockwaveOwnedStrength ? 1.00 : 0.98);
            refrScale = Math.Max(refrScale, shockwaveOwnedStrength ? 1.04 : 1.02);
            materialScale = Math.Max(materialScale, 1.02);
            particleScale = Math.Max(particleScale, shockwaveOwnedStrength ? 0.78 : 0.72);
            // Without user ownership the temporal Math.Max compares the value with itself, so it
            // leaves the scale unchanged.
            temporalScale = Math.Max(temporalScale, shockwaveOwnedStrength ? 0.82 : temporalScale);
        }

        // These clamps bound the final multipliers. A floor above, such as Spark's 1.08 particle
        // scale, survives because it is under the 1.24 cap.
        dispScale = Clamp(dispScale, 0.42, 1.24);
        refrScale = Clamp(refrScale, 0.46, 1.26);
        materialScale = Clamp(materialScale, 0.54, 1.22);
        particleScale = Clamp(particleScale, 0.50, 1.24);
        temporalScale = Clamp(temporalScale, 0.42, 1.16);

        // Scale changes only keys that already hold a positive value, and clamps the result to
        // each key's absolute range.
        Scale(local, "HeroFxDisplacementMagnitude", dispScale, 0.18, 2.45);
        Scale(local, "HeroFxRefractionScale", refrScale, 0.14, 2.05);
        Scale(local, "HeroFxMaterialWeight", materialScale, 0.04, 0.88);
        Scale(local, "HeroFxMaterialParticleWeight", particleScale, 0.00, 0.96);
        // The contribution percentage follows the smaller of the material and particle scales.
        Scale(local, "HeroFxMaterialContributionPct", Math.Min(materialScale, particleScale), 0.00, 0.42);
        Scale(local, "HeroFxTemporalStrength", temporalScale, 0.00, 0.74);
        Scale(local, "HeroFxTrailStrength", temporalScale, 0.00, 0.72);
        // Glow's afterglow keeps at least a 0.86 multiplier even when its other temporal keys are
        // cut harder.
        Scale(local, "HeroFxAfterglowStrength", family == HeroFxBeatAdoptionFamilyV1.Glow ? Math.Max(temporalScale, 0.86) : temporalScale, 0.00, 0.74);
        Scale(local, "HeroFxResidueStrength", temporalScale, 0.00, 0.62);
        Scale(local, "HeroFxEchoSmearStrength", temporalScale, 0.00, 0.48);
        // A user-owned Shockwave gets an absolute visibility target instead of a scaled one. It is
        // read from the anchor target, then the existing target, then 0.058, and clamped to
        // 0.052–0.072.
        if (shockwaveOwnedStrength)
        {
            // Keep the user-requested Shockwave Strength distinct from subtle
            // cards; do not collapse every 100 into an identical strong value.
            Stamp(local, "HeroFxAffectedPixelsPctTarget", Clamp(Read(local, "BeatFxAnchorShockwaveVisiblePctTarget", Read(local, "HeroFxAffectedPixelsPctTarget", 0.058)), 0.052, 0.072));
        }
        else
        {
            // For other events, the existing target is scaled by the family and crowding factor
            // and clamped to 0.018–0.118. Nothing changes if the target is absent or not positive.
            Scale(local, "HeroFxAffectedPixelsPctTarget", ResolveVisibleScale(family, activeBeatCount, anchorConflicts), 0.018, 0.118);
        }

        // This is the weakest of the five clamped channel scales, so it is always at least 0.42.
        var productizationScale = Math.Min(Math.Min(dispScale, refrScale), Math.Min(materialScale, Math.Min(particleScale, temporalScale)));
        // Only events that lack first-class preservation and have a channel below 0.72 are marked
        // suppressed. A Glow under a Shockwave winner usually lands here.
        var suppressed = !firstClass && productizationScale < 0.72 ? 1.0 : 0.0;
        // Marker flags are stamped on every processed event, whatever the outcome.
        Stamp(local, "HeroFxProductizationWave", 1.0);
        Stamp(local, "HeroFxBeatProductizationMasterWave", 1.0);
        Stamp(local, "HeroFxStackBudgetActive", 1.0);
        Stamp(local, "HeroFxFrameActiveHeroFxCount", activeBeatCount);
        Stamp(local, "HeroFxFrameActiveFamilyCount", activeFamilyCount);
        // Budget usage ratios are clamped to 0–1.75, so larger overloads all report 1.75.
        Stamp(local, "HeroFxStackDisplacementBudgetUsed", SafeRatio(totalDisplacement, DisplacementBudget));
        Stamp(local, "HeroFxStackRefractionBudgetUsed", SafeRatio(totalRefraction, RefractionBudget));
        Stamp(local, "HeroFxStackMaterialBudgetUsed", SafeRatio(totalMaterial, MaterialBudget));
        Stamp(local, "HeroFxStackParticleBudgetUsed", SafeRatio(totalParticles, ParticleBudget));
        Stamp(local, "HeroFxStackTemporalBudgetUsed", SafeRatio(totalTemporal, TemporalBudget));
        Stamp(local, "HeroFxStackBudgetScale", productizationScale);
        Stamp(local, "HeroFxFirstClassVisualCalibrationV3", 1.0);
        Stamp(local, "HeroFxFirstClassAccentPreserve", firstClass ? 1.0 : 0.0);
        Stamp(local, "HeroFxFirstClassSparkMinVisibility", family == HeroFxBeatAdoptionFamilyV1.Spark ? 1.0 : 0.0);
        Stamp(local, "HeroFxFirstClassImpactMinVisibility", family == HeroFxBeatAdoptionFamilyV1.Impact ? 1.0 : 0.0);
        Stamp(local, "HeroFxFirstClassShockwavePunchScale", family == HeroFxBeatAdoptionFamilyV1.Shockwave ? 1.0 : 0.0);
        Stamp(local, "HeroFxUserShockwaveStrengthPreserveV2", shockwaveOwnedStrength ? 1.0 : 0.0);
        Stamp(local, "HeroFxSuppressedByStackBudget", suppressed);
        Stamp(local, "HeroFxAnchorConflictResolved", anchorConflicts > 0 ? 1.0 : 0.0);
        Stamp(local, "HeroFxAnchorConflictCount", anchorConflicts);
        Stamp(local, "HeroFxFamilyPriorityScore", priority);
        Stamp(local, "HeroFxProductizationGateScore", 100.0);
        StampString(local, "HeroFxFamilyPriorityWinner", winner.Family.ToString());
        StampString(local, "HeroFxProductizationPolicy", "BeatCardStackBudgetV2_FirstClassAccentPreserve");
        // First-class preservation takes precedence over suppression when choosing the reason
        // text.
        StampString(local, "HeroFxProductizationReason", firstClass ? "FirstClassAccentPreserved" : suppressed > 0.5 ? "BudgetOrAnchorConflictSuppression" : "WithinBudget");

        // The logged scale is read back from the value stamped just above. The throttle key
        // includes the event, count and family, with an 8-second window.
        if (LogThrottle.ShouldLog($"HEROFX_PRODUCTIZATION_EVENT|{local.EventId}|{activeBeatCount}|{family}", TimeSpan.FromSeconds(8), out _))
        {
            Serilog.Log.Information(
                "[HEROFX_PRODUCTIZATION_EVENT] Effect={Effect} Event={EventId} Family={Family} Active={Active} Families={FamilyCount} Winner={Winner} AnchorConflicts={Conflicts} Suppressed={Suppressed} DispUsed={Disp:F2} ParticlesUsed={Particles:F2} TemporalUsed={Temporal:F2} Scale={Scale:F2}",
                local.EffectId,
                local.EventId,
                family,
                activeBeatCount,
                activeFamilyCount,
                winner.Family,
                anchorConflicts,
                suppressed > 0.5,
                SafeRatio(totalDisplacement, DisplacementBudget),
                SafeRatio(totalParticles, ParticleBudget),
                SafeRatio(totalTemporal, TemporalBudget),
                Read(local, "HeroFxStackBudgetScale", 1.0));
        }
    }

    /// <summary>
    /// Null or disabled events are excluded; any one of the three flags at 0.5 or more admits an
    /// event.
    /// </summary>
    private static bool IsHeroFxBeatRuntimeEvent(SceneDirectorLocalEffectEvent? local)
    {
        if (local is null || !local.IsEnabled) return false;
        return Read(local, "HeroFxBeatAdoptionPackB", 0) >= 0.5 ||
               Read(local, "HeroFxConsumerRuntimeEnabled", 0) >= 0.5 ||
               Read(local, "HeroFxAdoptionWave2", 0) >= 0.5;
    }

    private static bool IsOverlapping(SceneDirectorLocalEffectEvent e, double time)
    {
        // The window is padded by 0.035 seconds on each side, so events that nearly touch still
        // count as overlapping.
        return time >= e.StartTimeSeconds - 0.035 && time <= e.EndTimeSeconds + 0.035;
    }

    private static bool IsAnchorConflict(SceneDirectorLocalEffectEvent a, SceneDirectorLocalEffectEvent b)
    {
        // Each anchor coordinate falls back from the HeroFx key to the BeatFx key, then to 0.5.
        var ax = Read(a, "HeroFxAnchorX", Read(a, "BeatFxAnchorX", 0.5));
        var ay = Read(a, "HeroFxAnchorY", Read(a, "BeatFxAnchorY", 0.5));
        var bx = Read(b, "HeroFxAnchorX", Read(b, "BeatFxAnchorX", 0.5));
        var by = Read(b, "HeroFxAnchorY", Read(b, "BeatFxAnchorY", 0.5));
        var dx = ax - bx;
        // For example, dx = 0.05 with a raw dy of 0.03 gives dy = 0.0534 and a distance of about
        // 0.073, which is a conflict under 0.082.
        var dy = (ay - by) * 1.78;
        return Math.Sqrt((dx * dx) + (dy * dy)) <= AnchorConflictRadius;
    }

    /// <summary>
    /// Shockwave always qualifies. Spark qualifies under a Shockwave, Impact or Spark winner, and
    /// Impact under an Impact or Shockwave winner. Zoom, pulse and vignette qualify under Impact or
    /// any of those three. Glow, Trail, Energy and None never qualify.
    /// </summary>
    private static bool IsFirstClassAccentPreserved(HeroFxBeatAdoptionFamilyV1 family, HeroFxBeatAdoptionFamilyV1 winner)
    {
        if (family == HeroFxBeatAdoptionFamilyV1.Spark)
        {
            return winner is HeroFxBeatAdoptionFamilyV1.Shockwave or HeroFxBeatAdoptionFamilyV1.Impact or HeroFxBeatAdoptionFamilyV1.Spark;
        }

        if (family == HeroFxBeatAdoptionFamilyV1.Impact)
        {
            return winner is HeroFxBeatAdoptionFamilyV1.Impact or HeroFxBeatAdoptionFamilyV1.Shockwave;
        }

        if (family == HeroFxBeatAdoptionFamilyV1.Shockwave)
        {
            return true;
        }

        if (family is HeroFxBeatAdoptionFamilyV1.BeatZoom or HeroFxBeatAdoptionFamilyV1.ColorPulse or HeroFxBeatAdoptionFamilyV1.Vignette)
        {
            return winner == HeroFxBeatAdoptionFamilyV1.Impact || winner is HeroFxBeatAdoptionFamilyV1.BeatZoom or HeroFxBeatAdoptionFamilyV1.ColorPulse or HeroFxBeatAdoptionFamilyV1.Vignette;
        }

        return false;
    }

    /// <summary>
    /// Unlisted families, None included, get the lowest priority of 20.
    /// </summary>
    private static double ResolvePriority(HeroFxBeatAdoptionFamilyV1 family)
    {
        return family switch
        {
            HeroFxBeatAdoptionFamilyV1.Shockwave => 100.0,
            HeroFxBeatAdoptionFamilyV1.Impact => 96.0,
            HeroFxBeatAdoptionFamilyV1.Spark => 74.0,
            HeroFxBeatAdoptionFamilyV1.Energy => 66.0,
            HeroFxBeatAdoptionFamilyV1.Trail => 58.0,
            HeroFxBeatAdoptionFamilyV1.BeatZoom => 56.0,
            HeroFxBeatAdoptionFamilyV1.ColorPulse => 52.0,
            HeroFxBeatAdoptionFamilyV1.Vignette => 48.0,
            HeroFxBeatAdoptionFamilyV1.Glow => 42.0,
            _ => 20.0
        };
    }

    /// <summary>
    /// Penalties multiply. For example, five active events give 0.88 × 0.78 = 0.686. An anchor
    /// conflict for a non-heavy family makes it 0.521, and being outranked makes it 0.428. The +0.1
    /// keeps an event with equal priority from counting as outranked.
    /// </summary>
    private static double ResolvePriorityScale(HeroFxBeatAdoptionFamilyV1 family, HeroFxBeatAdoptionFamilyV1 winner, int activeCount, int anchorConflicts)
    {
        var scale = 1.0;
        if (activeCount >= 3) scale *= 0.88;
        if (activeCount >= 5) scale *= 0.78;
        if (anchorConflicts > 0) scale *= family is HeroFxBeatAdoptionFamilyV1.Shockwave or HeroFxBeatAdoptionFamilyV1.Impact ? 0.92 : 0.76;
        if (ResolvePriority(family) + 0.1 < ResolvePriority(winner))
        {
            scale *= family == HeroFxBeatAdoptionFamilyV1.Glow ? 0.70 : 0.82;
        }

        return scale;
    }

    /// <summary>
    /// Softer families get their temporal scale raised to a floor, while Impact and Shockwave are
    /// capped so heavy hits don't smear.
    /// </summary>
    private static double ResolveTemporalScale(HeroFxBeatAdoptionFamilyV1 family, double baseScale)
    {
        return family switch
        {
            HeroFxBeatAdoptionFamilyV1.Trail => Math.Max(baseScale, 0.88),
            HeroFxBeatAdoptionFamilyV1.Glow => Math.Max(baseScale, 0.78),
            HeroFxBeatAdoptionFamilyV1.Spark => Math.Max(baseScale, 0.72),
            HeroFxBeatAdoptionFamilyV1.BeatZoom => Math.Max(baseScale, 0.66),
            HeroFxBeatAdoptionFamilyV1.ColorPulse => Math.Max(baseScale, 0.70),
            HeroFxBeatAdoptionFamilyV1.Vignette => Math.Max(baseScale, 0.76),
            HeroFxBeatAdoptionFamilyV1.Impact => Math.Min(baseScale, 0.80),
            HeroFxBeatAdoptionFamilyV1.Shockwave => Math.Min(baseScale, 0.86),
            _ => baseScale
        };
    }

    /// <summary>
    /// The base value is per family, and crowding of four or more events or any anchor conflict
    /// shrinks it. Impact and Spark are cut less.
    /// </summary>
    private static double ResolveVisibleScale(HeroFxBeatAdoptionFamilyV1 family, int activeCount, int anchorConflicts)
    {
        var scale = family switch
        {
            HeroFxBeatAdoptionFamilyV1.Glow => 0.86,
            HeroFxBeatAdoptionFamilyV1.Spark => 1.04,
            HeroFxBeatAdoptionFamilyV1.Trail => 0.90,
            HeroFxBeatAdoptionFamilyV1.BeatZoom => 0.84,
            HeroFxBeatAdoptionFamilyV1.ColorPulse => 0.96,
            HeroFxBeatAdoptionFamilyV1.Vignette => 1.0,
            HeroFxBeatAdoptionFamilyV1.Impact => 1.02,
            HeroFxBeatAdoptionFamilyV1.Shockwave => 1.10,
            _ => 1.0
        };
        if (activeCount >= 4) scale *= family is HeroFxBeatAdoptionFamilyV1.Impact or HeroFxBeatAdoptionFamilyV1.Spark ? 0.96 : 0.90;
        if (anchorConflicts > 0) scale *= family is HeroFxBeatAdoptionFamilyV1.Impact or HeroFxBeatAdoptionFamilyV1.Spark ? 0.94 : 0.88;
        return scale;
    }

    /// <summary>
    /// At or under budget, and for near-zero sums, the scale stays 1.0. Above budget, protected
    /// families get budget/sum floored at 0.82. For example, a sum of 6.4 against a budget of 3.2
    /// gives 0.5, or 0.82 if protected.
    /// </summary>
    private static double BudgetScale(double sum, double budget, HeroFxBeatAdoptionFamilyV1 current, params HeroFxBeatAdoptionFamilyV1[] protectedFamilies)
    {
        if (sum <= budget || sum <= 0.0001) return 1.0;
        var raw = budget / sum;
        if (!protectedFamilies.Contains(current)) return raw;
        return Math.Max(raw, 0.82);
    }

    private static HeroFxBeatAdoptionFamilyV1 ResolveFamily(SceneDirectorLocalEffectEvent local)
    {
        // A numeric family id between 0.5 and 9.5 is rounded and cast directly. Math.Round uses
        // banker's rounding, so 2.5 becomes 2.
        var id = Read(local, "HeroFxConsumerFamilyId", 0);
        if (id >= 0.5 && id <= 9.5) return (HeroFxBeatAdoptionFamilyV1)(int)Math.Round(id);
        // Keyword order matters. "Color Pulse" is matched before the bare "Color" of Trail,
        // "Vignette Slam" before Shockwave's "Slam", and "Slam Impact" resolves to Impact.
        var text = ReadString(local, "HeroFxConsumerFamily", string.Empty) + " " + local.EffectId;
        if (Has(text, "BeatZoom", "Beat Zoom", "Lens Push", "Camera Snap")) return HeroFxBeatAdoptionFamilyV1.BeatZoom;
        if (Has(text, "ColorPulse", "Color Pulse")) return HeroFxBeatAdoptionFamilyV1.ColorPulse;
        if (Has(text, "VignetteSlam", "Vignette Slam", "Vignette")) return HeroFxBeatAdoptionFamilyV1.Vignette;
        if (Has(text, "Impact", "Flash", "Pop", "Drop")) return HeroFxBeatAdoptionFamilyV1.Impact;
        if (Has(text, "Step", "Spark", "Foot")) return HeroFxBeatAdoptionFamilyV1.Spark;
        if (Has(text, "Trail", "Swipe", "Color")) return HeroFxBeatAdoptionFamilyV1.Trail;
        if (Has(text, "Glow", "Orbit", "Pose")) return HeroFxBeatAdoptionFamilyV1.Glow;
        if (Has(text, "Surge", "Energy", "Power", "Neon")) return HeroFxBeatAdoptionFamilyV1.Energy;
        if (Has(text, "Slam", "Bounce", "Shockwave")) return HeroFxBeatAdoptionFamilyV1.Shockwave;
        return HeroFxBeatAdoptionFamilyV1.None;
    }

    private static bool Has(string text, params string[] needles)
    {
        // Any needle matches as a case-insensitive ordinal substring, so "Pop" also matches inside
        // longer words.
        return needles.Any(x => text.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    private static void Scale(SceneDirectorLocalEffectEvent local, string key, double scale, double min, double max)
    {
        var value = Read(local, key, 0.0);
        // Missing, zero or negative values are left untouched, so scaling never creates a key.
        if (value <= 0) return;
        Stamp(local, key, Clamp(value * scale, min, max));
    }

    private static void Stamp(SceneDirectorLocalEffectEvent local, string key, double value)
    {
        // Non-finite values are dropped silently. Both dictionaries receive the value, so Read
        // sees it whichever one it checks first.
        if (double.IsNaN(value) || double.IsInfinity(value)) return;
        local.NumericParams[key] = value;
        local.ProjectionNumericMetadata[key] = value;
    }

    private static void StampString(SceneDirectorLocalEffectEvent local, string key, string value)
    {
        // A null value is stored as an empty string in both dictionaries.
        local.StringParams[key] = value ?? string.Empty;
        local.ProjectionStringMetadata[key] = value ?? string.Empty;
    }

    private static double Read(SceneDirectorLocalEffectEvent local, string key, double fallback)
    {
        // NumericParams takes precedence, and a non-finite entry there falls through to the
        // projection metadata, then to the fallback.
        if (local.NumericParams.TryGetValue(key, out var value) && !double.IsNaN(value) && !double.IsInfinity(value))
        {
            return value;
        }
        if (local.ProjectionNumericMetadata.TryGetValue(key, out var projected) && !double.IsNaN(projected) && !double.IsInfinity(projected))
        {
            return projected;
        }
        return fallback;
    }

    private static string ReadString(SceneDirectorLocalEffectEvent local, string key, string fallback)
    {
        // Whitespace-only entries count as missing, so lookup falls through to the next source.
        if (local.StringParams.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)) return value;
        if (local.ProjectionStringMetadata.TryGetValue(key, out var projected) && !string.IsNullOrWhiteSpace(projected)) return projected;
        return fallback;
    }

    private static double SafeRatio(double value, double budget)
    {
        // A near-zero budget reports 0; otherwise the ratio is clamped to 0–1.75.
        return budget <= 0.0001 ? 0.0 : Clamp(value / budget, 0.0, 1.75);
    }

    private static double Clamp(double value, double min, double max)
    {
        // This assumes min is not greater than max. A NaN input fails both comparisons and is
        // returned unchanged.
        return value < min ? min : value > max ? max : value;
    }
}
