/*
 * Turns story context, narrative, action contract and scores into a HookDeliveryContract.
 * SelectPack chooses a pack id, checking ocean keywords in the combined text first and otherwise
 * using the contract's primary strategy family. BuildContract looks that pack up in
 * HookDeliveryPackCatalog and asks HookDeliveryTruthPolicy for a truth state. It then copies the
 * pack's defaults into a fresh contract, raises two minimums where the inputs call for it, and
 * writes a summary before calling Normalize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RalmeDor.Core.Obdemex.HookEngine.DeliveryV2;

/// <summary>
/// Per-pack defaults. BuildContract copies its lists with ToList, so edits to a built contract's
/// lists leave these lists untouched.
/// </summary>
public sealed class HookDeliveryPackDefinition
{
    public HookDeliveryPackId Id { get; set; }
    public HookDeliveryClass PrimaryClass { get; set; }
    public HookDeliveryClass SecondaryClass { get; set; }

    /// <summary>
    /// Starting value only; BuildContract raises it to at least 2.35 for confident, decisive
    /// contracts.
    /// </summary>
    public double DefaultSceneAHoldMinSeconds { get; set; }
    /// <summary>
    /// BuildContract raises this to at least 3 when the context resolves more than three nodes.
    /// </summary>
    public int DefaultSceneBBuildStepCount { get; set; } = 2;

    public bool RequireSceneBStaging { get; set; } = true;
    public bool RequireExecutableOnly { get; set; } = true;

    public List<string> AllowedMotionClasses { get; set; } = new();
    public List<string> AllowedAccentClasses { get; set; } = new();
    public List<string> AllowedTransitionClasses { get; set; } = new();
    public List<string> ForbiddenPatterns { get; set; } = new();

    public string RemapPolicySummary { get; set; } = string.Empty;

    public List<HookDeliveryStepSpec> DefaultStagePlan { get; set; } = new();
}

public static class HookDeliveryPackSelector
{
    public static HookDeliveryContract BuildContract(
        HookEngineContext context,
        HookNarrativeDescriptor narrative,
        HookActionContract contract,
        HookScoreSet scores)
    {
        var packId = SelectPack(context, narrative, contract, scores);
        var definition = HookDeliveryPackCatalog.Get(packId);
        // The pack's primary class is passed in, so a definition whose PrimaryClass is None always
        // yields RemapRequired.
        var truth = HookDeliveryTruthPolicy.Evaluate(packId, definition.PrimaryClass, context, narrative, contract, scores);

        var output = new HookDeliveryContract
        {
            DeliveryPackId = packId,
            PrimaryDeliveryClass = definition.PrimaryClass,
            SecondaryDeliveryClass = definition.SecondaryClass,
            TruthState = truth,
            SceneAHoldMinSeconds = definition.DefaultSceneAHoldMinSeconds,
            SceneBBuildStepCount = definition.DefaultSceneBBuildStepCount,
            RequireSceneBStaging = definition.RequireSceneBStaging,
            RequireExecutableOnly = definition.RequireExecutableOnly,
            AllowedMotionClasses = definition.AllowedMotionClasses.ToList(),
            AllowedAccentClasses = definition.AllowedAccentClasses.ToList(),
            AllowedTransitionClasses = definition.AllowedTransitionClasses.ToList(),
            ForbiddenPatterns = definition.ForbiddenPatterns.ToList(),
            RemapPolicySummary = definition.RemapPolicySummary,
            StagePlan = definition.DefaultStagePlan.ToList()
        };

        // A null context compares as false here, so nothing changes. With 5 resolved nodes and the
        // default of 2, the count becomes 3, while a definition value of 4 stays 4.
        if (context?.ResolvedNodeCount > 3)
            output.SceneBBuildStepCount = Math.Max(output.SceneBBuildStepCount, 3);

        // Both thresholds must hold. Confidence 0.80 with decisiveness 0.25 leaves the hold
        // unchanged.
        if (contract != null && contract.Confidence >= 0.78 && contract.Decisiveness >= 0.30)
            output.SceneAHoldMinSeconds = Math.Max(output.SceneAHoldMinSeconds, 2.35);

        // The hold is formatted to two decimals, so 2.35 appears as "2.35". Normalize runs after
        // this string is built.
        output.Summary = $"Pack={output.DeliveryPackId}; Class={output.PrimaryDeliveryClass}; Truth={output.TruthState}; Hold={output.SceneAHoldMinSeconds:0.00}; BuildSteps={output.SceneBBuildStepCount}";
        output.Normalize();
        return output;
    }

    public static HookDeliveryPackId SelectPack(
        HookEngineContext context,
        HookNarrativeDescriptor narrative,
        HookActionContract contract,
        HookScoreSet scores)
    {
        // Null parts become empty strings, and the lowercasing makes every keyword test below
        // case-insensitive.
        var text = ((context?.FullStoryText ?? string.Empty) + " " + (context?.HookLineText ?? string.Empty) + " " + (narrative?.FullStoryText ?? string.Empty) + " " + (contract?.PrimarySceneReading ?? string.Empty)).ToLowerInvariant();

        // This test runs before the family switch, so an ocean match wins over any family. The
        // Contains checks match substrings ("watery" matches "water"), while the regex matches
        // only the whole words "sea" or "seas".
        if (text.Contains("ocean") || Regex.IsMatch(text, @"\bseas?\b") || text.Contains("boat") || text.Contains("water") || text.Contains("whale") || text.Contains("creature under"))
            return HookDeliveryPackId.OceanThreatPack;

        // A null contract falls to Unknown and so to GiantRevealPack. Two families share
        // ThresholdEntityPack and two share PresenceShockPack.
        return (contract?.PrimaryFamily ?? HookStrategyFamily.Unknown) switch
        {
            HookStrategyFamily.ReflectionMismatch => HookDeliveryPackId.ReflectionDreadPack,
            HookStrategyFamily.ThresholdLightTension => HookDeliveryPackId.ThresholdEntityPack,
            HookStrategyFamily.DoorRevealSuspense => HookDeliveryPackId.ThresholdEntityPack,
            HookStrategyFamily.PredatorApproach => HookDeliveryPackId.PredatorApproachPack,
            HookStrategyFamily.PresenceBehindSubject => HookDeliveryPackId.PresenceShockPack,
            HookStrategyFamily.SlowTransformationDread => HookDeliveryPackId.UncannyCorridorPack,
            HookStrategyFamily.PayoffProtection => HookDeliveryPackId.PresenceShockPack,
            HookStrategyFamily.EnvironmentalOmen => HookDeliveryPackId.AbyssPressurePack,
            _ => HookDeliveryPackId.GiantRevealPack
        };
    }
}
