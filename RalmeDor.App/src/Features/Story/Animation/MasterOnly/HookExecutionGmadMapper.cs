/*
 * Converts a hook execution plan into a GMAD authority directive. It takes the first allowed local
 * augment class as the request and checks it through HookExecutionLocalAugmentValidator. It then
 * maps the approved class to an action family and a target kind. Any non-null plan yields a locked
 * directive, and only a null plan returns false.
 */
using RalmeDor.Core.Obdemex.HookEngine.MasterOnly;
using RalmeDor.Core.Obdemex.MicroAnimation;

namespace RalmeDor.App.Features.Story.Animation.MasterOnly;

/// <summary>
/// Bridge only. Turns Transaction-side execution plan into the existing GMAD authority directive.
/// No hook reinterpretation and no downstream fix after the directive is built.
/// </summary>
public static class HookExecutionGmadMapper
{
    public static bool TryBuildAuthorityDirective(HookExecutionPlan executionPlan, out GmadAuthorityDirective? directive)
    {
        directive = null;
        if (executionPlan == null)
        {
            return false;
        }

        // Only the first entry is requested, so list order sets priority. An empty list requests
        // None, which the validator rejects at once, leading to the no-augment directive below.
        var requested = executionPlan.AllowedLocalAugmentClasses.Count > 0
            ? executionPlan.AllowedLocalAugmentClasses[0]
            : HookLocalAugmentClass.None;

        if (!HookExecutionLocalAugmentValidator.TryValidateOrRemap(executionPlan, requested, out var approved, out _))
        {
            // Validation failure still returns true. The directive names family None, leaves
            // AllowWeakEvidenceCarry and PreferredPrimaryTarget at their defaults, and keeps the
            // requested class in Summary.
            directive = new GmadAuthorityDirective
            {
                HookAuthorityLocked = true,
                ForbidDownstreamFallback = true,
                ForbidDownstreamReinterpretation = true,
                VisibleExecutorRequired = true,
                PreferredPrimaryFamily = GmadActionFamily.None,
                Summary = $"HookExecutionPlan:NoVisibleLocalAugment Requested={requested}"
            };
            return true;
        }

        // Example: an allowed list of [ReverseTiltHeadForCuriosity] with Full or Reduced
        // availability gives family HostEdgePortraitMotion, target HeadAndClothing and Summary
        // "HookExecutionPlan:ReverseTiltHeadForCuriosity". After a remap, approved is the remapped
        // class.
        directive = new GmadAuthorityDirective
        {
            HookAuthorityLocked = true,
            ForbidDownstreamFallback = true,
            ForbidDownstreamReinterpretation = true,
            AllowWeakEvidenceCarry = false,
            VisibleExecutorRequired = true,
            PreferredPrimaryFamily = Map(approved),
            PreferredPrimaryTarget = ResolveTarget(approved),
            Summary = $"HookExecutionPlan:{approved}"
        };
        return true;
    }

    /// <summary>
    /// This is the same table as the validator's Map. If the two diverge, availability is checked
    /// for one family while the directive names another.
    /// </summary>
    private static GmadActionFamily Map(HookLocalAugmentClass augment) => augment switch
    {
        HookLocalAugmentClass.PortraitEmote => GmadActionFamily.PortraitMotion,
        HookLocalAugmentClass.ReverseTiltHeadForCuriosity => GmadActionFamily.HostEdgePortraitMotion,
        HookLocalAugmentClass.ReverseTiltHeadForUncertainty => GmadActionFamily.CharacterSelfGesture,
        HookLocalAugmentClass.ClosedEyesInterruptionPresence => GmadActionFamily.ClosedEyesPresenceBeat,
        HookLocalAugmentClass.ForwardLeanResponse => GmadActionFamily.TrackedMicroMovement,
        _ => GmadActionFamily.None
    };

    private static GmadTargetKind ResolveTarget(HookLocalAugmentClass augment) => augment switch
    {
        HookLocalAugmentClass.PortraitEmote => GmadTargetKind.PrimaryPortrait,
        HookLocalAugmentClass.ReverseTiltHeadForCuriosity => GmadTargetKind.HeadAndClothing,
        HookLocalAugmentClass.ReverseTiltHeadForUncertainty => GmadTargetKind.HeadAndClothing,
        HookLocalAugmentClass.ClosedEyesInterruptionPresence => GmadTargetKind.EyesAndBrows,
        HookLocalAugmentClass.ForwardLeanResponse => GmadTargetKind.WholeBodyMicro,
        _ => GmadTargetKind.None
    };
}
