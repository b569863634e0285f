/*
 * Converts a strategy family to the older HookType through a fixed switch table, and formats a
 * one-line text summary of an action contract. The two methods share no state, so either can be
 * called on its own.
 */
namespace RalmeDor.Core.Obdemex.HookEngine;

public sealed class HookPlanV2Advisor
{
    /// <summary>
    /// Map hook-native strategy family down to legacy HookType for selector/resolver compatibility.
    /// </summary>
    public HookType MapToLegacyHookType(HookStrategyFamily family)
    {
        // Several families share one legacy type, so the mapping cannot be reversed. Any family
        // not listed falls through to UncannyFocus, the same value PredatorApproach maps to.
        return family switch
        {
            HookStrategyFamily.ReflectionMismatch => HookType.ReflectionLeak,
            HookStrategyFamily.PredatorApproach => HookType.UncannyFocus,
            HookStrategyFamily.SlowTransformationDread => HookType.UncannyFocus,
            HookStrategyFamily.EnvironmentalOmen => HookType.DepthSlip,
            HookStrategyFamily.PresenceBehindSubject => HookType.DepthSlip,
            HookStrategyFamily.DoorRevealSuspense => HookType.HiddenReveal,
            HookStrategyFamily.ThresholdLightTension => HookType.HiddenReveal,
            HookStrategyFamily.PayoffProtection => HookType.HiddenReveal,
            _ => HookType.UncannyFocus,
        };
    }

    public string BuildDecisionSummary(HookActionContract contract)
    {
        if (contract == null)
            return "No action contract.";
        // Confidence and decisiveness print with two decimals, so 0.876 shows as 0.88.
        return $"{contract.PrimaryFamily} • confidence {contract.Confidence:0.00} • decisiveness {contract.Decisiveness:0.00}";
    }
}
