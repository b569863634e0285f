/*
 * Decides which local augment class may run for a hook execution plan. The requested class is
 * accepted if the plan allows it and the capability registry reports its action family as Full or
 * Reduced. Otherwise the plan's remap policy gets one attempt, whose result must also be allowed
 * and available. One static registry serves every call.
 */
using RalmeDor.Core.Obdemex.HookEngine.MasterOnly;
using RalmeDor.Core.Obdemex.MicroAnimation;
using RalmeDor.Core.Obdemex.MicroAnimation.Truth;

namespace RalmeDor.App.Features.Story.Animation.MasterOnly;

/// <summary>
/// Bridge-only guard between Transaction execution plan and App local augment.
/// Validates allowed classes, remaps fail-softly, and consults executor truth before final apply.
/// </summary>
public static class HookExecutionLocalAugmentValidator
{
    private static readonly GmadCapabilityRegistry CapabilityRegistry = new();

    public static bool TryValidateOrRemap(
        HookExecutionPlan executionPlan,
        HookLocalAugmentClass requested,
        out HookLocalAugmentClass approved,
        out GmadExecutorAvailabilityState availability)
    {
        approved = HookLocalAugmentClass.None;
        availability = GmadExecutorAvailabilityState.None;
        // None is never validated, so an empty allowed list upstream ends here with false.
        if (executionPlan == null || requested == HookLocalAugmentClass.None)
        {
            return false;
        }

        if (executionPlan.AllowedLocalAugmentClasses.Contains(requested))
        {
            approved = requested;
            availability = ResolveAvailability(requested);
            // An allowed class whose executor is in any other state is not rejected outright;
            // control falls through to the remap attempt.
            if (availability is GmadExecutorAvailabilityState.Full or GmadExecutorAvailabilityState.Reduced)
            {
                return true;
            }
        }

        // Remapping is a single step and runs whether the request was missing from the list or was
        // allowed but unavailable.
        if (executionPlan.RemapPolicy.TryRemap(requested, out var remapped)
            && executionPlan.AllowedLocalAugmentClasses.Contains(remapped))
        {
            approved = remapped;
            availability = ResolveAvailability(remapped);
            return availability is GmadExecutorAvailabilityState.Full or GmadExecutorAvailabilityState.Reduced;
        }

        // On this path after an allowed but unavailable request, approved and availability still
        // hold that request's values rather than None.
        return false;
    }

    /// <summary>
    /// Availability is resolved per action family, so classes sharing a family share availability.
    /// </summary>
    private static GmadExecutorAvailabilityState ResolveAvailability(HookLocalAugmentClass augment)
        => CapabilityRegistry.ResolveExecutorAvailability(Map(augment));

    private static GmadActionFamily Map(HookLocalAugmentClass augment) => augment switch
    {
        HookLocalAugmentClass.PortraitEmote => GmadActionFamily.PortraitMotion,
        HookLocalAugmentClass.ReverseTiltHeadForCuriosity => GmadActionFamily.HostEdgePortraitMotion,
        HookLocalAugmentClass.ReverseTiltHeadForUncertainty => GmadActionFamily.CharacterSelfGesture,
        HookLocalAugmentClass.ClosedEyesInterruptionPresence => GmadActionFamily.ClosedEyesPresenceBeat,
        HookLocalAugmentClass.ForwardLeanResponse => GmadActionFamily.TrackedMicroMovement,
        _ => GmadActionFamily.None
    };
}
