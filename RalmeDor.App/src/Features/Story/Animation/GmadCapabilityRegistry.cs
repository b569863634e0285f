/*
 * Maps each action family to an executor availability state by checking four fixed static sets in
 * order, first match winning. It can also turn that state into a sentence. The sets are shared by
 * every instance and never change after type initialization, so calls need no particular order.
 */
namespace RalmeDor.App.Features.Story.Animation;

using RalmeDor.Core.Obdemex.MicroAnimation;
using RalmeDor.Core.Obdemex.MicroAnimation.Truth;

/// <summary>Static registry: "does a visible executor exist for this family?" (SCENE_MICRO_ANIMATION_ROADMAP §3 G7).</summary>
public sealed class GmadCapabilityRegistry
{
    /// <summary>
    /// Checked first, so a family listed here resolves as dedicated visible even if it also
    /// appeared in a later set.
    /// </summary>
    private static readonly HashSet<GmadActionFamily> DedicatedVisibleFamilies =
    [
        GmadActionFamily.PointToTarget,
        GmadActionFamily.Highlight,
        GmadActionFamily.MoveTowardTarget,
        GmadActionFamily.ReactToTarget,
        GmadActionFamily.ModifierHungry,
        GmadActionFamily.ModifierAnger,
        GmadActionFamily.ModifierSadness,
        GmadActionFamily.ModifierJoy,
        GmadActionFamily.ModifierApology,
        GmadActionFamily.ModifierExcitement,
        GmadActionFamily.ModifierConcern,
        GmadActionFamily.ModifierDisgust,
        GmadActionFamily.ModifierProud,
        GmadActionFamily.ActEnter,
        GmadActionFamily.ActExit,
    ];

    private static readonly HashSet<GmadActionFamily> GenericVisibleFamilies =
    [
        GmadActionFamily.ModifierGentility,
        GmadActionFamily.ModifierScare,
        GmadActionFamily.ModifierRelief,
        GmadActionFamily.MoveAcrossSet,
        GmadActionFamily.SpeakWithHands,
        GmadActionFamily.ModifierDetermination,
    ];

    private static readonly HashSet<GmadActionFamily> AmbientOnlyFamilies =
    [
        GmadActionFamily.Wave,
        GmadActionFamily.HandGesture,
        GmadActionFamily.GlanceTowardTarget,
        GmadActionFamily.Reveal,
        GmadActionFamily.ModifierCuriosity,
    ];

    /// <summary>
    /// Families here resolve to Unavailable, just like unlisted ones; only
    /// RequiresDedicatedExecutor tells the two apart.
    /// </summary>
    private static readonly HashSet<GmadActionFamily> DedicatedMissingFamilies =
    [
        GmadActionFamily.ModifierPride,
        GmadActionFamily.ModifierCaution,
    ];

    public GmadExecutorAvailabilityState ResolveExecutorAvailability(GmadActionFamily family)
    {
        // Unknown returns before any set lookup, so it is Unavailable whatever the sets contain.
        if (family == GmadActionFamily.Unknown)
        {
            return GmadExecutorAvailabilityState.Unavailable;
        }

        // Lookup order sets precedence: dedicated, then generic, then ambient-only, then missing.
        if (DedicatedVisibleFamilies.Contains(family))
        {
            return GmadExecutorAvailabilityState.AvailableDedicatedVisible;
        }

        if (GenericVisibleFamilies.Contains(family))
        {
            return GmadExecutorAvailabilityState.AvailableGenericVisible;
        }

        if (AmbientOnlyFamilies.Contains(family))
        {
            return GmadExecutorAvailabilityState.AvailableAmbientOnly;
        }

        if (DedicatedMissingFamilies.Contains(family))
        {
            return GmadExecutorAvailabilityState.Unavailable;
        }

        // A family found in none of the sets lands here, with the same result as the
        // dedicated-missing set.
        return GmadExecutorAvailabilityState.Unavailable;
    }

    /// <summary>
    /// True only for the two dedicated-missing families; Unknown and unlisted families give false
    /// even though both resolve to Unavailable.
    /// </summary>
    public bool RequiresDedicatedExecutor(GmadActionFamily family) => DedicatedMissingFamilies.Contains(family);

    /// <summary>
    /// Built on ResolveExecutorAvailability, so the text always matches that result; the discard
    /// arm covers any state value outside the four named ones.
    /// </summary>
    public string Describe(GmadActionFamily family) =>
        ResolveExecutorAvailability(family) switch
        {
            GmadExecutorAvailabilityState.AvailableDedicatedVisible => "Dedicated visible executor exists.",
            GmadExecutorAvailabilityState.AvailableGenericVisible => "A visible shared executor exists, but the family is still not fully literal.",
            GmadExecutorAvailabilityState.AvailableAmbientOnly => "Only ambient/shared motion exists; this family cannot currently fulfill a literal promise.",
            GmadExecutorAvailabilityState.Unavailable => "No visible executor exists for this family yet.",
            _ => "Executor availability is unknown.",
        };
}
