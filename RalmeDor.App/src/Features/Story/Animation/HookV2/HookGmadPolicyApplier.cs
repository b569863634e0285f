/*
 * Applies a hook contract's hints to a GMAD plan, which is held in a resolved action, a target
 * binding and a timing plan, and then to a numeric parameter dictionary. Callers run it in stages:
 * ApplyResolutionHints, then ApplyTargetHints, then ApplyTimingHints, then ApplyHardeningHints.
 * Each stage reads what the earlier stages wrote. When the contract has HookAuthorityLocked and
 * ForbidDownstreamReinterpretation set, the stages copy the contract's explicit hints and skip the
 * heuristics. Otherwise, ocean-threat, infernal and readability guards can force families and
 * targets before the hint promotion runs. ApplyOceanThreatSafety runs the two ocean guards as a
 * separate step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.MicroAnimation;

namespace RalmeDor.App.Features.Story.Animation.HookV2;

public static class HookGmadPolicyApplier
{
    /// <summary>
    /// Changes the resolution in place, and on some paths the provisional binding too. Nothing
    /// happens when the contract is null or unavailable. In the locked-authority branch, only
    /// non-synthetic hints count, and payoff handoffs and Unknown families are excluded. The best
    /// hint is the one with the highest Importance, and on a tie the earliest StartSeconds.
    /// </summary>
    public static void ApplyResolutionHints(HookGmadContractSnapshot contract, GmadResolvedAction resolution, GmadTargetBinding provisionalBinding)
    {
        if (contract is not { IsAvailable: true }) return;

        if (contract.HookAuthorityLocked && contract.ForbidDownstreamReinterpretation)
        {
            var primaryAuthority = contract.EventHints
                .Where(x => !x.IsSynthetic && x.PreferredFamily != GmadActionFamily.Unknown && x.Kind != HookGmadEventKind.PayoffHandoff)
                .OrderByDescending(x => x.Importance)
                .ThenBy(x => x.StartSeconds)
                .FirstOrDefault();
            // If the resolution already uses the authority family, nothing is rewritten here. The
            // support pick below still runs.
            if (primaryAuthority is not null && resolution.PrimaryFamily != primaryAuthority.PreferredFamily)
            {
                resolution.PrimaryFamily = primaryAuthority.PreferredFamily;
                resolution.Zone = primaryAuthority.PreferredZone;
                resolution.Status = GmadPlanStatus.Approved;
                resolution.SelectedByAuthority = true;
                resolution.HookAuthorityLocked = true;
                resolution.AuthoritySummary = contract.HookAuthoritySummary;
                resolution.ResolutionReason = $"Hook authority locked GMAD to {primaryAuthority.PreferredFamily}.";
            }
            else if (resolution.PrimaryFamily == GmadActionFamily.Unknown && primaryAuthority is not null)
            {
                resolution.PrimaryFamily = primaryAuthority.PreferredFamily;
                resolution.Status = GmadPlanStatus.Approved;
                resolution.Zone = primaryAuthority.PreferredZone;
                resolution.SelectedByAuthority = true;
                resolution.HookAuthorityLocked = true;
                resolution.AuthoritySummary = contract.HookAuthoritySummary;
                resolution.ResolutionReason = $"Hook authority revived explicit family {primaryAuthority.PreferredFamily}.";
            }

            // The support hint must differ from the authority family. It qualifies when it is
            // coupled or its Importance is at least 0.62. If there is no authority hint, no
            // support can qualify.
            var supportAuthority = contract.EventHints
                .Where(x => !x.IsSynthetic && x.PreferredFamily != GmadActionFamily.Unknown && x.Kind != HookGmadEventKind.PayoffHandoff &&
                            primaryAuthority is not null && x.PreferredFamily != primaryAuthority.PreferredFamily && (x.IsCoupled || x.Importance >= 0.62))
                .OrderByDescending(x => x.Importance)
                .ThenBy(x => x.StartSeconds)
                .FirstOrDefault();
            // In this branch SupportFamily is always overwritten, and it is reset to Unknown when
            // no support hint qualifies. The score only goes up, because of Math.Max.
            resolution.SupportFamily = supportAuthority?.PreferredFamily ?? GmadActionFamily.Unknown;
            if (supportAuthority is not null)
                resolution.SupportScore = Math.Max(resolution.SupportScore, supportAuthority.Importance);
            return;
        }

        // These guards change the resolution and the binding before the weakness checks below run.
        // As a result, a guarded binding with Soft confidence and UsedFallback set to false feeds
        // into weakSelection.
        if (contract.InfernalTransformationTheme)
            ApplyInfernalTruthGuard(contract, resolution, provisionalBinding);
        else if (contract.RequireTargetProofForLocalActions && IsWeakBinding(provisionalBinding) && IsLocalFragileFamily(resolution.PrimaryFamily))
            PromoteReadableFallback(contract, resolution, provisionalBinding);

        // Unlike the locked branch, this pick also accepts synthetic hints.
        var preferred = contract.EventHints
            .Where(x => x.PreferredFamily != GmadActionFamily.Unknown && x.Kind != HookGmadEventKind.PayoffHandoff)
            .OrderByDescending(x => x.Importance)
            .ThenBy(x => x.StartSeconds)
            .FirstOrDefault();
        if (preferred is null || preferred.PreferredFamily == GmadActionFamily.Unknown) return;

        // The selection is weak when its family is Unknown, its score is below 1.0, it has no
        // target, or its confidence is at or below VerySoft in the enum's order.
        var weakSelection = resolution.PrimaryFamily == GmadActionFamily.Unknown
            || resolution.PrimaryScore < 1.0
            || provisionalBinding.PrimaryTarget == GmadTargetKind.None
            || provisionalBinding.Confidence <= GmadTargetConfidence.VerySoft;
        var violatesReflection = contract.ForbidPrimaryReflectionBias && resolution.PrimaryFamily == GmadActionFamily.Reflection;
        // Example: a hint with Importance 0.8 for a different family counts as strong. The current
        // pick then loses, even if its score is 1.2 and its binding is firm.
        var strongHint = preferred.Importance >= 0.72 && resolution.PrimaryFamily != preferred.PreferredFamily;
        // This is a case-insensitive substring test. It is true when the action summary names the
        // hinted family but not the current family.
        var mismatchContract = !string.IsNullOrWhiteSpace(contract.ActionContractSummary)
                               && contract.ActionContractSummary.IndexOf(preferred.PreferredFamily.ToString(), StringComparison.OrdinalIgnoreCase) >= 0
                               && contract.ActionContractSummary.IndexOf(resolution.PrimaryFamily.ToString(), StringComparison.OrdinalIgnoreCase) < 0;
        // This is evaluated on every pass that reaches here, and it may rewrite the resolution and
        // the binding as a side effect. When it fires, its family and reason are kept, and the
        // steps below only fill in status, zone and support.
        var oceanGuard = ApplyOceanThreatResolutionGuard(contract, resolution, provisionalBinding);

        if (!weakSelection && !violatesReflection && !strongHint && !mismatchContract && !oceanGuard) return;

        if (!oceanGuard) resolution.PrimaryFamily = preferred.PreferredFamily;
        // A suppressed plan is revived, because a hint has now justified it.
        if (resolution.Status == GmadPlanStatus.Suppressed) resolution.Status = GmadPlanStatus.Approved;
        if (resolution.Zone == GmadNarrativeZone.None) resolution.Zone = preferred.PreferredZone;
        if (!oceanGuard) resolution.ResolutionReason = $"Hook V2 promoted {preferred.PreferredFamily} from {contract.StrategyFamilyLabel}.";

        // This support pick compares against the final primary family, after any promotion or
        // ocean guard. It does not exclude payoff handoffs. SupportFamily is left alone when
        // nothing qualifies.
        var support = contract.EventHints
            .Where(x => x.PreferredFamily != GmadActionFamily.Unknown && x.PreferredFamily != resolution.PrimaryFamily && (x.IsCoupled || x.Importance >= 0.62))
            .OrderByDescending(x => x.Importance)
            .ThenBy(x => x.StartSeconds)
            .FirstOrDefault();
        if (support is not null)
        {
            resolution.SupportFamily = support.PreferredFamily;
            resolution.SupportScore = Math.Max(resolution.SupportScore, support.Importance);
        }
    }

    /// <summary>
    /// Adjusts the binding after resolution. It should run after ApplyResolutionHints, because the
    /// preferred target depends on resolution.PrimaryFamily.
    /// </summary>
    public static void ApplyTargetHints(HookGmadContractSnapshot contract, GmadTargetBinding binding, GmadResolvedAction resolution)
    {
        if (contract is not { IsAvailable: true }) return;

        // In the locked branch, an existing primary target is never replaced. Only an empty
        // binding gets a Soft, authority-marked target.
        if (contract.HookAuthorityLocked && contract.ForbidDownstreamReinterpretation)
        {
            if (contract.InfernalTransformationTheme && binding.PrimaryTarget == GmadTargetKind.None)
            {
                binding.PrimaryTarget = ResolveInfernalPreferredTarget(contract, resolution.PrimaryFamily);
                binding.Confidence = GmadTargetConfidence.Soft;
                binding.BoundByAuthority = true;
                binding.Reason = $"Hook authority preserved infernal target {binding.PrimaryTarget}.";
                return;
            }

            if (binding.PrimaryTarget == GmadTargetKind.None)
            {
                // Picks the target of the highest-Importance non-synthetic hint that names one,
                // using the earliest start on ties. The family is not checked.
                var authorityTarget = contract.EventHints
                    .Where(x => !x.IsSynthetic && x.PreferredTarget != GmadTargetKind.None)
                    .OrderByDescending(x => x.Importance)
                    .ThenBy(x => x.StartSeconds)
                    .Select(x => x.PreferredTarget)
                    .FirstOrDefault();
                if (authorityTarget != GmadTargetKind.None)
                {
                    binding.PrimaryTarget = authorityTarget;
                    binding.Confidence = GmadTargetConfidence.Soft;
                    binding.BoundByAuthority = true;
                    binding.Reason = $"Hook authority preserved explicit target {authorityTarget}.";
                }
            }
            return;
        }

        var preferred = ResolvePreferredTarget(contract, resolution.PrimaryFamily);
        // With no preferred target, the method returns before the ocean and infernal handling.
        if (preferred == GmadTargetKind.None) return;
        var weakBinding = binding.PrimaryTarget == GmadTargetKind.None || binding.Confidence <= GmadTargetConfidence.VerySoft;
        var reflectionMismatch = contract.ForbidPrimaryReflectionBias && binding.PrimaryTarget == GmadTargetKind.Reflection && preferred != GmadTargetKind.Reflection;
        // The ocean guard may rewrite the binding here. The infernal branch below then overwrites
        // the primary target and the secondary target whenever that theme is on.
        var oceanGuard = ApplyOceanThreatTargetGuard(contract, binding, resolution, preferred);

        if (contract.InfernalTransformationTheme)
        {
            binding.PrimaryTarget = ResolveInfernalPreferredTarget(contract, resolution.PrimaryFamily);
            // The secondary target pairs StarPatch with Creature: StarPatch gets Creature as its
            // secondary, and every other target gets StarPatch.
            binding.SecondaryTarget = binding.PrimaryTarget == GmadTargetKind.StarPatch ? GmadTargetKind.Creature : GmadTargetKind.StarPatch;
            binding.Confidence = weakBinding ? GmadTargetConfidence.Soft : binding.Confidence;
            binding.Reason = $"Hook V2 infernal truth preferred target {binding.PrimaryTarget} for {resolution.PrimaryFamily}.";
            return;
        }

        // The binding is left as is only when it is firm, has no reflection conflict, already
        // matches the preferred target, and the ocean guard did not fire.
        if (!weakBinding && !reflectionMismatch && binding.PrimaryTarget == preferred && !oceanGuard) return;

        // A binding set by the ocean guard takes priority over the hint preference. A firm binding
        // keeps its confidence, and a weak one is raised to Soft.
        if (!oceanGuard)
        {
            binding.PrimaryTarget = preferred;
            binding.SecondaryTarget = GmadTargetKind.None;
            binding.Confidence = weakBinding ? GmadTargetConfidence.Soft : binding.Confidence;
            binding.Reason = $"Hook V2 preferred target {preferred} for {resolution.PrimaryFamily}.";
        }
    }

    /// <summary>
    /// Runs both ocean guards as a separate step. The order matters: the target guard reads the
    /// family that the resolution guard may just have replaced.
    /// </summary>
    public static void ApplyOceanThreatSafety(HookGmadContractSnapshot contract, GmadResolvedAction resolution, GmadTargetBinding binding)
    {
        if (contract is not { IsAvailable: true }) return;
        if (!contract.OceanThreatTheme) return;

        ApplyOceanThreatResolutionGuard(contract, resolution, binding);
        ApplyOceanThreatTargetGuard(contract, binding, resolution, ResolvePreferredTarget(contract, resolution.PrimaryFamily));
    }

    /// <summary>
    /// Returns true when it rewrote the resolution. It fires when the family has drifted to facial,
    /// reflection, lighting, shadow or depth-prop motion, or when the binding is weak. A binding is
    /// weak when it has no target, its confidence is at or below VerySoft, it used a fallback, or
    /// it lacks visual detection.
    /// </summary>
    private static bool ApplyOceanThreatResolutionGuard(HookGmadContractSnapshot contract, GmadResolvedAction resolution, GmadTargetBinding binding)
    {
        if (!contract.OceanThreatTheme) return false;

        var weakBinding = binding.PrimaryTarget == GmadTargetKind.None || binding.Confidence <= GmadTargetConfidence.VerySoft || binding.UsedFallback || !binding.UsedVisualDetection;
        var familyDrifted = IsFacialFamily(resolution.PrimaryFamily)
                            || resolution.PrimaryFamily == GmadActionFamily.Reflection
                            || resolution.PrimaryFamily == GmadActionFamily.Lighting
                            || resolution.PrimaryFamily == GmadActionFamily.Shadow
                            || resolution.PrimaryFamily == GmadActionFamily.DepthProp;
        if (!familyDrifted && !weakBinding) return false;

        // The highest-Importance hint with an ocean-safe family wins, with no tie-break on start
        // time. If the pick is Unknown, the family is Tremble when the contract prefers creature
        // support, and Ripple otherwise.
        var oceanPrimary = contract.EventHints
            .Where(x => IsOceanSafeFamily(x.PreferredFamily))
            .OrderByDescending(x => x.Importance)
            .Select(x => x.PreferredFamily)
            .FirstOrDefault();
        if (oceanPrimary == GmadActionFamily.Unknown) oceanPrimary = contract.PreferCreatureSupport ? GmadActionFamily.Tremble : GmadActionFamily.Ripple;

        var previous = resolution.PrimaryFamily;
        resolution.PrimaryFamily = oceanPrimary;
        // A missing zone becomes Transfer. Because of this, readableSupport below is always true
        // in that case.
        resolution.Zone = resolution.Zone == GmadNarrativeZone.None ? GmadNarrativeZone.Transfer : resolution.Zone;

        var readableSupport = resolution.Zone == GmadNarrativeZone.Transfer
                              || resolution.Zone == GmadNarrativeZone.Escalation
                              || resolution.Zone == GmadNarrativeZone.Payoff;
        // Example: previous family Blink, zone Escalation, ocean pick Ripple. The family has
        // drifted, so Blink is kept as support. If only the binding was weak, the zone is readable
        // and the pick is Ripple, the support becomes Tremble. For a zone outside the readable
        // set, a Ripple pick gets WaterLean as support.
        var keepPreviousAsSupport = readableSupport && familyDrifted && previous != GmadActionFamily.Unknown && previous != oceanPrimary;
        resolution.SupportFamily = keepPreviousAsSupport
            ? previous
            : readableSupport
                ? (oceanPrimary == GmadActionFamily.Ripple ? GmadActionFamily.Tremble : GmadActionFamily.WaterLean)
                : (oceanPrimary == GmadActionFamily.Ripple ? GmadActionFamily.WaterLean : GmadActionFamily.Ripple);
        resolution.Status = GmadPlanStatus.Approved;
        resolution.ResolutionReason = keepPreviousAsSupport
            ? $"Hook V2 ocean-threat guard promoted {oceanPrimary} while preserving {previous} as escalating support."
            : $"Hook V2 ocean-threat guard promoted {oceanPrimary} with readable escalating support {resolution.SupportFamily}.";
        return true;
    }

    /// <summary>
    /// Rewrites the binding and returns true unless all of the following hold: the binding is firm,
    /// it is not on a face-local or reflection target, and the preferred target is neither
    /// WaterSurface nor Creature.
    /// </summary>
    private static bool ApplyOceanThreatTargetGuard(HookGmadContractSnapshot contract, GmadTargetBinding binding, GmadResolvedAction resolution, GmadTargetKind preferred)
    {
        if (!contract.OceanThreatTheme) return false;

        var localDrifted = binding.PrimaryTarget == GmadTargetKind.Face
                           || binding.PrimaryTarget == GmadTargetKind.Eyes
                           || binding.PrimaryTarget == GmadTargetKind.MouthZone
                           || binding.PrimaryTarget == GmadTargetKind.Character
                           || binding.PrimaryTarget == GmadTargetKind.Reflection;
        var weakBinding = binding.PrimaryTarget == GmadTargetKind.None
                          || binding.Confidence <= GmadTargetConfidence.VerySoft
                          || binding.UsedFallback
                          || !binding.UsedVisualDetection;
        if (!localDrifted && !weakBinding && preferred != GmadTargetKind.WaterSurface && preferred != GmadTargetKind.Creature)
            return false;

        // A Head target also counts as creature evidence.
        var hasCreature = contract.FindTarget(GmadTargetKind.Creature) is not null || contract.FindTarget(GmadTargetKind.Head) is not null;
        var hasWater = contract.FindTarget(GmadTargetKind.WaterBody) is not null || contract.FindTarget(GmadTargetKind.WaterSurface) is not null;
        // When the contract prefers a water-surface primary, both defaults become WaterSurface.
        // Otherwise water means WaterBody if any water target was found, and WaterSurface if none
        // was.
        var waterFirst = contract.PreferWaterSurfacePrimary ? GmadTargetKind.WaterSurface : hasWater ? GmadTargetKind.WaterBody : GmadTargetKind.WaterSurface;
        var creatureFirst = contract.PreferWaterSurfacePrimary ? GmadTargetKind.WaterSurface : GmadTargetKind.Creature;

        var target = creatureFirst;
        // Only Tremble and WaterLean choose between water and creature. A weak binding with water
        // present goes to water. Otherwise it goes to Creature if a creature was found, and to
        // water if not. Every other family takes creatureFirst.
        if (resolution.PrimaryFamily == GmadActionFamily.Tremble || resolution.PrimaryFamily == GmadActionFamily.WaterLean)
            target = weakBinding && hasWater ? waterFirst : hasCreature ? GmadTargetKind.Creature : waterFirst;

        binding.PrimaryTarget = target;
        // The secondary target always covers the other subject: water for a creature primary, and
        // Creature for anything else.
        binding.SecondaryTarget = target == GmadTargetKind.Creature ? waterFirst : GmadTargetKind.Creature;
        binding.Confidence = GmadTargetConfidence.Soft;
        binding.UsedFallback = false;
        binding.Reason = $"Hook V2 ocean-threat guard forced {target} for {resolution.PrimaryFamily}.";
        return true;
    }

    private static void ApplyInfernalTruthGuard(HookGmadContractSnapshot contract, GmadResolvedAction resolution, GmadTargetBinding binding)
    {
        // The score threshold of 1.02 is slightly stricter than the 1.0 used in
        // ApplyResolutionHints.
        var weak = IsWeakBinding(binding) || resolution.PrimaryScore < 1.02;
        var readableNeeded =
            resolution.PrimaryFamily == GmadActionFamily.Shift
            || resolution.PrimaryFamily == GmadActionFamily.Reflection
            || resolution.PrimaryFamily == GmadActionFamily.Lighting
            || resolution.PrimaryFamily == GmadActionFamily.Ripple;
        // The guard leaves the plan alone only when the binding is strong and the family is not
        // one of Shift, Reflection, Lighting or Ripple.
        if (!readableNeeded && !weak) return;

        var preferredFamily = ResolveInfernalReadableFamily(contract);
        resolution.PrimaryFamily = preferredFamily;
        // Support is Flicker, except when Flicker is itself the primary family. In that case
        // support is Transform.
        resolution.SupportFamily = preferredFamily == GmadActionFamily.Flicker ? GmadActionFamily.Transform : GmadActionFamily.Flicker;
        resolution.Status = GmadPlanStatus.Approved;
        resolution.Zone = resolution.Zone == GmadNarrativeZone.None ? GmadNarrativeZone.Transfer : resolution.Zone;
        resolution.ResolutionReason = $"Hook V2 infernal truth promoted {preferredFamily} and suppressed generic fallback families.";

        // The family is set before the target, because the target choice depends on it.
        binding.PrimaryTarget = ResolveInfernalPreferredTarget(contract, preferredFamily);
        binding.SecondaryTarget = binding.PrimaryTarget == GmadTargetKind.StarPatch ? GmadTargetKind.Creature : GmadTargetKind.StarPatch;
        binding.Confidence = GmadTargetConfidence.Soft;
        binding.UsedFallback = false;
        binding.Reason = $"Hook V2 infernal truth forced {binding.PrimaryTarget} for {preferredFamily}.";
    }

    /// <summary>
    /// The highest-Importance hint among Ramp, Flicker, Transform and Tremble is used first. If
    /// there is none, the scene's targets decide, in this order: a creature gives Flicker, a star
    /// patch gives Ramp, an infernal moment gives Transform. The default is Ramp.
    /// </summary>
    private static GmadActionFamily ResolveInfernalReadableFamily(HookGmadContractSnapshot contract)
    {
        var hint = contract.EventHints
            .Where(x => x.PreferredFamily == GmadActionFamily.Ramp || x.PreferredFamily == GmadActionFamily.Flicker || x.PreferredFamily == GmadActionFamily.Transform || x.PreferredFamily == GmadActionFamily.Tremble)
            .OrderByDescending(x => x.Importance)
            .Select(x => x.PreferredFamily)
            .FirstOrDefault();
        if (hint != GmadActionFamily.Unknown) return hint;
        if (contract.FindTarget(GmadTargetKind.Creature) is not null) return GmadActionFamily.Flicker;
        if (contract.FindTarget(GmadTargetKind.StarPatch) is not null) return GmadActionFamily.Ramp;
        if (contract.FindTarget(GmadTargetKind.InfernalMoment) is not null) return GmadActionFamily.Transform;
        return GmadActionFamily.Ramp;
    }

    /// <summary>
    /// Flicker and Tremble aim at a creature, and Transform aims at an infernal moment. Each falls
    /// back to StarPatch when that target is missing. Every other family prefers StarPatch, then
    /// Creature. The result is StarPatch when the contract has neither.
    /// </summary>
    private static GmadTargetKind ResolveInfernalPreferredTarget(HookGmadContractSnapshot contract, GmadActionFamily family)
    {
        if (family == GmadActionFamily.Flicker || family == GmadActionFamily.Tremble)
            return contract.FindTarget(GmadTargetKind.Creature) is not null ? GmadTargetKind.Creature : GmadTargetKind.StarPatch;
        if (family == GmadActionFamily.Transform)
            return contract.FindTarget(GmadTargetKind.InfernalMoment) is not null ? GmadTargetKind.InfernalMoment : GmadTargetKind.StarPatch;
        if (contract.FindTarget(GmadTargetKind.StarPatch) is not null) return GmadTargetKind.StarPatch;
        if (contract.FindTarget(GmadTargetKind.Creature) is not null) return GmadTargetKind.Creature;
        return GmadTargetKind.StarPatch;
    }

    /// <summary>
    /// This uses the same weakness test as the inline checks in the ocean guards. Any single
    /// condition is enough.
    /// </summary>
    private static bool IsWeakBinding(GmadTargetBinding binding) =>
        binding.PrimaryTarget == GmadTargetKind.None
        || binding.Confidence <= GmadTargetConfidence.VerySoft
        || binding.UsedFallback
        || !binding.UsedVisualDetection;

    /// <summary>
    /// Covers the facial families plus Reflection, Lighting and DepthProp. A weak binding makes
    /// these unprovable without target evidence.
    /// </summary>
    private static bool IsLocalFragileFamily(GmadActionFamily family) =>
        family == GmadActionFamily.Blink || family == GmadActionFamily.Gaze || family == GmadActionFamily.EyeStrain
        || family == GmadActionFamily.JawWork || family == GmadActionFamily.Breath || family == GmadActionFamily.Reflection
        || family == GmadActionFamily.Lighting || family == GmadActionFamily.DepthProp;

    private static bool IsLocalFragileTarget(GmadTargetKind target) =>
        target == GmadTargetKind.Face || target == GmadTargetKind.Eyes || target == GmadTargetKind.MouthZone
        || target == GmadTargetKind.Reflection || target == GmadTargetKind.Character;

    /// <summary>
    /// Runs only when the contract requires target proof, the binding is weak and the family is
    /// local-fragile. The family is resolved first, because the target lookup gives Tremble a
    /// creature.
    /// </summary>
    private static void PromoteReadableFallback(HookGmadContractSnapshot contract, GmadResolvedAction resolution, GmadTargetBinding binding)
    {
        resolution.PrimaryFamily = ResolveReadableFallbackFamily(contract);
        resolution.Status = GmadPlanStatus.Approved;
        resolution.Zone = resolution.Zone == GmadNarrativeZone.None ? GmadNarrativeZone.Transfer : resolution.Zone;
        resolution.ResolutionReason = $"Hook V2 readability/truth guard promoted {resolution.PrimaryFamily} because local claims lacked target proof.";

        binding.PrimaryTarget = ResolveReadableFallbackTarget(contract, resolution);
        // A creature secondary target is added only for a water-surface primary. Every other
        // target gets no secondary.
        binding.SecondaryTarget = binding.PrimaryTarget == GmadTargetKind.WaterSurface ? GmadTargetKind.Creature : GmadTargetKind.None;
        binding.Confidence = GmadTargetConfidence.Soft;
        binding.UsedFallback = false;
        binding.Reason = $"Hook V2 readability/truth guard forced a readable target for {resolution.PrimaryFamily}.";
    }

    private static GmadActionFamily ResolveReadableFallbackFamily(HookGmadContractSnapshot contract)
    {
        // A water-surface preference short-circuits everything, including the event hints.
        if (contract.PreferWaterSurfacePrimary) return GmadActionFamily.Ripple;

        // The highest-Importance hint among the broad readable families wins. If there is none,
        // the contract's targets are checked in a fixed order. The final default depends on
        // PreferGlobalEnvironmentAction.
        var hint = contract.EventHints
            .Where(x => x.PreferredFamily == GmadActionFamily.Ripple
                        || x.PreferredFamily == GmadActionFamily.Shift || x.PreferredFamily == GmadActionFamily.WaterLean
                        || x.PreferredFamily == GmadActionFamily.Transform || x.PreferredFamily == GmadActionFamily.Ramp
                        || x.PreferredFamily == GmadActionFamily.Tremble)
            .OrderByDescending(x => x.Importance)
            .Select(x => x.PreferredFamily)
            .FirstOrDefault();
        if (hint != GmadActionFamily.Unknown) return hint;

        if (contract.FindTarget(GmadTargetKind.Flame) is not null) return GmadActionFamily.Shift;
        if (contract.FindTarget(GmadTargetKind.StarPatch) is not null) return GmadActionFamily.Ramp;
        if (contract.FindTarget(GmadTargetKind.InfernalMoment) is not null) return GmadActionFamily.Transform;
        if (contract.FindTarget(GmadTargetKind.Body) is not null) return GmadActionFamily.WaterLean;
        return contract.PreferGlobalEnvironmentAction ? GmadActionFamily.WaterLean : GmadActionFamily.Shift;
    }

    /// <summary>
    /// The first target present in this order wins: water surface, a creature (only for Tremble),
    /// flame, star patch, infernal moment, body, water body. If none is present, the environment
    /// preference decides between WaterBody and Flame.
    /// </summary>
    private static GmadTargetKind ResolveReadableFallbackTarget(HookGmadContractSnapshot contract, GmadResolvedAction resolution)
    {
        if (contract.FindTarget(GmadTargetKind.WaterSurface) is not null) return GmadTargetKind.WaterSurface;
        if (contract.FindTarget(GmadTargetKind.Creature) is not null && resolution.PrimaryFamily == GmadActionFamily.Tremble) return GmadTargetKind.Creature;
        if (contract.FindTarget(GmadTargetKind.Flame) is not null) return GmadTargetKind.Flame;
        if (contract.FindTarget(GmadTargetKind.StarPatch) is not null) return GmadTargetKind.StarPatch;
        if (contract.FindTarget(GmadTargetKind.InfernalMoment) is not null) return GmadTargetKind.InfernalMoment;
        if (contract.FindTarget(GmadTargetKind.Body) is not null) return GmadTargetKind.Body;
        if (contract.FindTarget(GmadTargetKind.WaterBody) is not null) return GmadTargetKind.WaterBody;
        return contract.PreferGlobalEnvironmentAction ? GmadTargetKind.WaterBody : GmadTargetKind.Flame;
    }

    /// <summary>
    /// These are the face-driven families. The ocean guard treats them as drift.
    /// </summary>
    private static bool IsFacialFamily(GmadActionFamily family) =>
        family == GmadActionFamily.Blink || family == GmadActionFamily.Gaze || family == GmadActionFamily.EyeStrain
        || family == GmadActionFamily.JawWork || family == GmadActionFamily.Breath;

    /// <summary>
    /// These are the families that the ocean guard can promote as primary.
    /// </summary>
    private static bool IsOceanSafeFamily(GmadActionFamily family) =>
        family == GmadActionFamily.Ripple || family == GmadActionFamily.Tremble || family == GmadActionFamily.WaterLean || family == GmadActionFamily.Shift;

    /// <summary>
    /// Moves an approved timing window toward the strongest hint for the resolved family. This is
    /// skipped under locked authority.
    /// </summary>
    public static void ApplyTimingHints(HookGmadContractSnapshot contract, GmadTimingPlan timing, GmadResolvedAction resolution, double totalDurationSeconds)
    {
        if (contract is not { IsAvailable: true }) return;
        if (!timing.IsApproved) return;
        if (contract.HookAuthorityLocked && contract.ForbidDownstreamReinterpretation) return;

        var peakHint = contract.EventHints
            .Where(x => x.PreferredFamily == resolution.PrimaryFamily)
            .OrderByDescending(x => x.Importance)
            .ThenBy(x => x.StartSeconds)
            .FirstOrDefault();
        if (peakHint is null) return;

        // Example: a hint from 2.0 to 2.5 s in a 10 s clip. Start is 1.88 and end is max(2.68,
        // 2.18) = 2.68. The peak is 2.0 + 0.80 × 0.54 = 2.432. Rise end is 1.88 + max(0.16, 0.552
        // × 0.62) ≈ 2.222. Settle end is 2.432 + max(0.18, 0.248 × 0.48) = 2.612.
        var targetStart = Math.Max(0d, peakHint.StartSeconds - 0.12d);
        var targetEnd = Math.Min(totalDurationSeconds, Math.Max(peakHint.EndSeconds + 0.18d, targetStart + 0.30d));
        // The peak is measured from the hint's own start, not from the padded start. It is then
        // clamped to stay 0.05 s inside the window.
        var targetPeak = Math.Max(targetStart + 0.05d, Math.Min(targetEnd - 0.05d, peakHint.StartSeconds + (targetEnd - targetStart) * 0.54d));
        var targetRiseEnd = Math.Min(targetPeak, targetStart + Math.Max(0.16d, (targetPeak - targetStart) * 0.62d));
        var targetSettleEnd = Math.Min(targetEnd, targetPeak + Math.Max(0.18d, (targetEnd - targetPeak) * 0.48d));

        // Alignment applies when the hinted start is no more than 0.9 s after the current start,
        // or when the hint has Importance of at least 0.72.
        if (targetStart <= timing.StartSeconds + 0.9 || peakHint.Importance >= 0.72)
        {
            // The window only widens: the start moves earlier and the end moves later. The peak,
            // rise end and settle end are replaced outright. Example: a plan running 1.5 to 3.0 s
            // keeps those bounds, and gets hold = 3.0 − 2.612 = 0.388.
            timing.StartSeconds = Math.Round(Math.Min(timing.StartSeconds, targetStart), 3);
            timing.EndSeconds = Math.Round(Math.Max(timing.EndSeconds, targetEnd), 3);
            timing.PeakSeconds = Math.Round(targetPeak, 3);
            timing.RiseEndSeconds = Math.Round(targetRiseEnd, 3);
            timing.SettleEndSeconds = Math.Round(targetSettleEnd, 3);
            timing.HoldSeconds = Math.Round(Math.Max(0d, timing.EndSeconds - timing.SettleEndSeconds), 3);
            // The note is appended to any existing reason.
            timing.Reason = $"{timing.Reason} Hook V2 aligned GMAD timing to {peakHint.Kind}.";
        }
    }

    /// <summary>
    /// Mutates the parameter dictionary in place. The "intensity" and "Intensity" keys are kept
    /// equal. Reads try lowercase first, then capitalized, then 1.
    /// </summary>
    public static void ApplyHardeningHints(Dictionary<string, double> p, GmadPlanSnapshot snapshot)
    {
        // Under locked authority, only the hook scores and the lock flag are written. The unlocked
        // path never writes the flag.
        if (snapshot.HookAuthorityLocked && snapshot.ForbidDownstreamReinterpretation)
        {
            p["hookGmadConfidence"] = snapshot.HookConfidenceScore;
            p["hookGmadDecisiveness"] = snapshot.HookDecisivenessScore;
            p["hookGmadAuthorityLocked"] = 1d;
            return;
        }

        // A decisiveness of exactly 0 is not treated as weak. Only values strictly between 0 and
        // 0.18 are.
        var weakPlan = snapshot.HookDecisivenessScore > 0d && snapshot.HookDecisivenessScore < 0.18;
        var hookForbidsReflection = !string.IsNullOrWhiteSpace(snapshot.HookForbiddenSummary)
                                    && snapshot.HookForbiddenSummary.IndexOf("reflection", StringComparison.OrdinalIgnoreCase) >= 0;
        // These are case-insensitive substring matches on the hook summaries. For example, "Eye"
        // also matches within longer target names.
        var lightFlickerAndLight = snapshot.HookActionSummary.IndexOf("LightFlicker", StringComparison.OrdinalIgnoreCase) >= 0
                                   && snapshot.HookTargetSummary.IndexOf("Light", StringComparison.OrdinalIgnoreCase) >= 0;
        var blinkAndEye = snapshot.HookActionSummary.IndexOf("EyeBlink", StringComparison.OrdinalIgnoreCase) >= 0
                          && snapshot.HookTargetSummary.IndexOf("Eye", StringComparison.OrdinalIgnoreCase) >= 0;
        var jawAndMouth = snapshot.HookActionSummary.IndexOf("MouthOpenAttempt", StringComparison.OrdinalIgnoreCase) >= 0
                          && snapshot.HookTargetSummary.IndexOf("Mouth", StringComparison.OrdinalIgnoreCase) >= 0;

        // Caps come first, and later blocks may raise values again. For example, a weak plan caps
        // gmadWeight at 0.88, and the blink block can still lift it to at least 0.82. With only
        // "Intensity" present at 2.3, both keys become 1.95.
        if (weakPlan)
        {
            p["gmadWeight"] = Math.Min(Get(p, "gmadWeight", 0d), 0.88d);
            p["intensity"] = Math.Min(Get(p, "intensity", Get(p, "Intensity", 1d)), 1.95d);
            p["Intensity"] = p["intensity"];
        }

        // A forbidden reflection primary is reduced to ambient-only. Its weight is capped at 0.46
        // and its intensity at 1.02.
        if (hookForbidsReflection && snapshot.Resolution.PrimaryFamily == GmadActionFamily.Reflection)
        {
            p["gmadAmbientOnly"] = 1d;
            p["gmadWeight"] = Math.Min(Get(p, "gmadWeight", 0d), 0.46d);
            p["intensity"] = Math.Min(Get(p, "intensity", Get(p, "Intensity", 1d)), 1.02d);
            p["Intensity"] = p["intensity"];
        }

        // A flicker-on-light hook that resolved to Shift on a flame gets minimum amounts for
        // pulse, particles, life, intensity and weight.
        if (lightFlickerAndLight && snapshot.Resolution.PrimaryFamily == GmadActionFamily.Shift
            && snapshot.TargetBinding.PrimaryTarget == GmadTargetKind.Flame)
        {
            p["lightPulseAmount"] = Math.Max(Get(p, "lightPulseAmount", 0d), 0.40d);
            p["targetLightPulseAmount"] = Math.Max(Get(p, "targetLightPulseAmount", 0d), 0.40d);
            p["particleAmount"] = Math.Max(Get(p, "particleAmount", 0d), 0.14d);
            p["targetParticleAmount"] = Math.Max(Get(p, "targetParticleAmount", 0d), 0.14d);
            p["lifeAmount"] = Math.Max(Get(p, "lifeAmount", 0d), 0.12d);
            p["targetMotionLifeAmount"] = Math.Max(Get(p, "targetMotionLifeAmount", 0d), 0.12d);
            p["intensity"] = Math.Max(Get(p, "intensity", Get(p, "Intensity", 1d)), 1.42d);
            p["Intensity"] = p["intensity"];
            p["gmadWeight"] = Math.Max(Get(p, "gmadWeight", 0d), 0.86d);
        }

        if (blinkAndEye && snapshot.Resolution.PrimaryFamily == GmadActionFamily.Blink
            && snapshot.TargetBinding.PrimaryTarget == GmadTargetKind.Eyes)
        {
            p["intensity"] = Math.Max(Get(p, "intensity", Get(p, "Intensity", 1d)), 1.14d);
            p["Intensity"] = p["intensity"];
            p["gmadWeight"] = Math.Max(Get(p, "gmadWeight", 0d), 0.82d);
        }

        if (jawAndMouth && snapshot.Resolution.PrimaryFamily == GmadActionFamily.JawWork
            && snapshot.TargetBinding.PrimaryTarget == GmadTargetKind.MouthZone)
        {
            p["intensity"] = Math.Max(Get(p, "intensity", Get(p, "Intensity", 1d)), 1.14d);
            p["Intensity"] = p["intensity"];
            p["gmadWeight"] = Math.Max(Get(p, "gmadWeight", 0d), 0.82d);
        }

        // A parallax support family gets minimum drift values and a minimum intensity.
        if (snapshot.Resolution.SupportFamily == GmadActionFamily.Parallax)
        {
            p["sourceDrift"] = Math.Max(Get(p, "sourceDrift", 0d), 0.020d);
            p["destDrift"] = Math.Max(Get(p, "destDrift", 0d), 0.022d);
            p["intensity"] = Math.Max(Get(p, "intensity", Get(p, "Intensity", 1d)), 1.18d);
            p["Intensity"] = p["intensity"];
        }

        p["hookGmadConfidence"] = snapshot.HookConfidenceScore;
        p["hookGmadDecisiveness"] = snapshot.HookDecisivenessScore;
    }

    /// <summary>
    /// Prefers the target of the highest-Importance hint for the same family. Otherwise it uses the
    /// contract's most confident target hint. If TargetHints is empty, the result is the enum's
    /// default value.
    /// </summary>
    private static GmadTargetKind ResolvePreferredTarget(HookGmadContractSnapshot contract, GmadActionFamily family)
    {
        var target = contract.EventHints
            .Where(x => x.PreferredFamily == family && x.PreferredTarget != GmadTargetKind.None)
            .OrderByDescending(x => x.Importance)
            .Select(x => x.PreferredTarget)
            .FirstOrDefault();
        if (target != GmadTargetKind.None) return target;

        return contract.TargetHints
            .OrderByDescending(x => x.Confidence)
            .Select(x => x.Target)
            .FirstOrDefault();
    }

    /// <summary>
    /// Reads without inserting, so a missing key only yields the fallback.
    /// </summary>
    private static double Get(Dictionary<string, double> values, string key, double fallback)
        => values.TryGetValue(key, out var value) ? value : fallback;
}
