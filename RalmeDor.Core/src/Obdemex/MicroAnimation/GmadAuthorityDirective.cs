/*
 * Holds the directive from a hook authority as plain settable values: lock and prohibition flags,
 * a delivery class, a truth state, preferred families and target, and a summary. Apart from three
 * derived checks it has no logic, so nothing here keeps the values consistent with one another.
 */
using RalmeDor.Core.Obdemex.HookEngine.DeliveryV2;

namespace RalmeDor.Core.Obdemex.MicroAnimation;

public sealed class GmadAuthorityDirective
{
    public bool HookAuthorityLocked { get; set; }
    public bool ForbidDownstreamFallback { get; set; }
    public bool ForbidDownstreamReinterpretation { get; set; }
    public bool AllowWeakEvidenceCarry { get; set; }
    public HookDeliveryClass PreferredDeliveryClass { get; set; }
    public bool RemapRequired { get; set; }
    /// <summary>
    /// Starts in the RemapRequired truth state even though the RemapRequired flag above starts
    /// false, because each property is set on its own.
    /// </summary>
    public HookDeliveryTruthState TruthState { get; set; } = HookDeliveryTruthState.RemapRequired;
    public bool VisibleExecutorRequired { get; set; } = true;
    public GmadActionFamily PreferredPrimaryFamily { get; set; } = GmadActionFamily.None;
    public GmadActionFamily PreferredSupportFamily { get; set; } = GmadActionFamily.None;
    public GmadTargetKind PreferredPrimaryTarget { get; set; } = GmadTargetKind.None;
    public string Summary { get; set; } = string.Empty;

    /// <summary>
    /// Each Has check is false only while its value is still None.
    /// </summary>
    public bool HasPrimaryFamily => PreferredPrimaryFamily != GmadActionFamily.None;
    public bool HasSupportFamily => PreferredSupportFamily != GmadActionFamily.None;
    public bool HasPrimaryTarget => PreferredPrimaryTarget != GmadTargetKind.None;
}
