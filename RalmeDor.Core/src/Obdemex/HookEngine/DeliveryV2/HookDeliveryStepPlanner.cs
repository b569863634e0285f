/*
 * Holds the step spec used in pack stage plans, plus the policy that rates a chosen pack as
 * RemapRequired, Rejected or Executable. Evaluate's checks run in order and the first match
 * decides.
 */
using System;
using System.Linq;

namespace RalmeDor.Core.Obdemex.HookEngine.DeliveryV2;

public sealed class HookDeliveryStepSpec
{
    public HookDeliveryBuildStage Stage { get; set; }
    public HookDeliveryClass PreferredDeliveryClass { get; set; }
    public bool RequiredVisibleExecution { get; set; } = true;
    public bool AllowRemap { get; set; } = true;
    public double MinDurationSeconds { get; set; }
    public double MaxDurationSeconds { get; set; }
    public bool FallbackAllowed { get; set; }
    public string Notes { get; set; } = string.Empty;
}

public static class HookDeliveryTruthPolicy
{
    public static HookDeliveryTruthState Evaluate(
        HookDeliveryPackId packId,
        HookDeliveryClass primaryClass,
        HookEngineContext context,
        HookNarrativeDescriptor narrative,
        HookActionContract contract,
        HookScoreSet scores)
    {
        // Unlike SelectPack, this text uses the contract's Summary rather than
        // PrimarySceneReading.
        var text = ((context?.FullStoryText ?? string.Empty) + " " + (context?.HookLineText ?? string.Empty) + " " + (narrative?.FullStoryText ?? string.Empty) + " " + (contract?.Summary ?? string.Empty)).ToLowerInvariant();

        if (primaryClass == HookDeliveryClass.None || packId == HookDeliveryPackId.None)
            return HookDeliveryTruthState.RemapRequired;

        // Substring matches, so "mouths" or "tentacles" also force a remap for these two packs.
        if ((packId == HookDeliveryPackId.PredatorApproachPack || packId == HookDeliveryPackId.GiantRevealPack) && (text.Contains("mouth") || text.Contains("appendage") || text.Contains("tentacle")))
            return HookDeliveryTruthState.RemapRequired;

        // Both values must be low. Decisiveness 0.05 with confidence 0.40 still returns
        // Executable, and a null contract skips this check.
        if (contract != null && contract.Decisiveness < 0.10 && contract.Confidence < 0.38)
            return HookDeliveryTruthState.Rejected;

        return HookDeliveryTruthState.Executable;
    }
}
