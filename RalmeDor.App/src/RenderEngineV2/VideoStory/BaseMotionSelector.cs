using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.RenderEngineV2.VideoStory
{
    /// <summary>
    /// Chooses the base-motion family of a phase from the effect it already has and the creator's
    /// own effect choices. Each legacy family (Depth, Pressure, Focus) gets a fit; the phase adds
    /// its usual lean (openings to Depth, builds to Pressure, payoffs to Focus).
    /// </summary>
    public static class BaseMotionSelector
    {
        public static BaseMotionSelection Select(VideoStoryCardData? story, VideoStoryScenePhase phase, string existingEffectId)
        {
            // A blank existing effect is treated as CineAnchorFlow.
            string effectId = string.IsNullOrWhiteSpace(existingEffectId) ? "VS|Motion.CineAnchorFlow" : existingEffectId.Trim();
            var fits = new Dictionary<BaseMotionFamily, double>
            {
                [BaseMotionFamily.Depth] = 0.0,
                [BaseMotionFamily.Pressure] = 0.0,
                [BaseMotionFamily.Focus] = 0.0
            };

            BaseMotionFamily existingFamily = BaseMotionFamilySemantics.DeriveLegacyFamilyFromEffectId(effectId);
            // A family outside the three keys, such as None, adds no fit.
            if (fits.ContainsKey(existingFamily))
                fits[existingFamily] += 0.5;

            bool usedCreatorBias = false;
            // Each of up to four creator effects adds 0.1 to its family. A null story contributes
            // nothing.
            foreach (string? creatorEffect in new[] { story?.GlobalEffectId, story?.Beat1EffectId, story?.Beat2EffectId, story?.Beat3EffectId })
            {
                BaseMotionFamily creatorFamily = BaseMotionFamilySemantics.DeriveLegacyFamilyFromEffectId(creatorEffect ?? string.Empty);
                if (!fits.ContainsKey(creatorFamily))
                    continue;
                fits[creatorFamily] += 0.1;
                usedCreatorBias = true;
            }

            // Phases not listed here, transitions among them, have no lean.
            BaseMotionFamily phaseLean = phase switch
            {
                VideoStoryScenePhase.PreHook or VideoStoryScenePhase.SceneA => BaseMotionFamily.Depth,
                VideoStoryScenePhase.SceneB or VideoStoryScenePhase.Build1Pulse or VideoStoryScenePhase.Build2Pulse => BaseMotionFamily.Pressure,
                VideoStoryScenePhase.SceneC or VideoStoryScenePhase.Payoff or VideoStoryScenePhase.OutroHold => BaseMotionFamily.Focus,
                _ => BaseMotionFamily.None
            };
            if (fits.ContainsKey(phaseLean))
                fits[phaseLean] += 0.25;

            // Ties go to the lower enum value. Example: an existing Pressure effect in SceneA with
            // no creator signal gives Pressure 0.5, Depth 0.25 and Focus 0. The primary is
            // Pressure, the secondary Depth, and confidence is 0.75.
            var ranked = fits.OrderByDescending(x => x.Value).ThenBy(x => (int)x.Key).ToList();
            double winner = ranked[0].Value;
            // The fits dictionary always holds three entries, so a runner-up always exists.
            double runnerUp = ranked[1].Value;
            // Fallback happens only when nothing scored. Depth becomes primary, while the owner
            // effect is still resolved from the existing effect id.
            bool fallback = winner <= 0.0;
            BaseMotionFamily primary = fallback ? BaseMotionFamily.Depth : ranked[0].Key;
            // A runner-up at zero gives no secondary family.
            BaseMotionFamily secondary = runnerUp > 0 ? ranked[1].Key : BaseMotionFamily.None;

            return new BaseMotionSelection
            {
                PrimaryFamily = primary,
                SecondaryFamily = secondary,
                PrimaryLegacyFamily = BaseMotionFamilySemantics.ResolveLegacyOwnerFamily(primary, phase),
                SecondaryLegacyFamily = secondary == BaseMotionFamily.None ? BaseMotionFamily.None : BaseMotionFamilySemantics.ResolveLegacyOwnerFamily(secondary, phase),
                DepthFit = fits[BaseMotionFamily.Depth],
                PressureFit = fits[BaseMotionFamily.Pressure],
                FocusFit = fits[BaseMotionFamily.Focus],
                WinnerScore = winner,
                RunnerUpScore = runnerUp,
                WinnerDelta = winner - runnerUp,
                Confidence = Math.Clamp(winner - runnerUp + 0.5, 0.0, 1.0),
                UsedCreatorBias = usedCreatorBias,
                IsFallbackToExisting = fallback,
                EffectId = BaseMotionFamilySemantics.ResolveOwnerEffectId(primary, phase, effectId),
                Reason = fallback ? $"NoSignal:{phase}" : $"Selected:{phase}:{primary}",
                SignalSummary = $"Existing={existingFamily}; PhaseLean={phaseLean}"
            };
        }
    }

    /// <summary>
    /// Stamps a base-motion selection onto segment params under the keys the plan reads back
    /// (baseMotion*), so a segment's motion choice survives re-planning.
    /// </summary>
    public static class BaseMotionProfileFactory
    {
        /// <summary>
        /// Null inputs leave the parameters untouched. Enum values are stored as their numeric
        /// values.
        /// </summary>
        public static void Apply(Dictionary<string, double> parameters, BaseMotionSelection selection, VideoStoryScenePhase phase)
        {
            if (parameters == null || selection == null)
                return;

            parameters["baseMotionSelectorActive"] = 1.0;
            parameters["baseMotionSelectorFallback"] = selection.IsFallbackToExisting ? 1.0 : 0.0;
            parameters["baseMotionOwnerSuppressed"] = selection.IsOwnerSuppressed ? 1.0 : 0.0;
            parameters["baseMotionPrimaryBasisFamily"] = (int)selection.PrimaryFamily;
            parameters["baseMotionSecondaryBasisFamily"] = (int)selection.SecondaryFamily;
            parameters["baseMotionPrimaryFamily"] = (int)selection.PrimaryLegacyFamily;
            parameters["baseMotionSecondaryFamily"] = (int)selection.SecondaryLegacyFamily;
            parameters["baseMotionLegacyDepthFit"] = selection.DepthFit;
            parameters["baseMotionLegacyPressureFit"] = selection.PressureFit;
            parameters["baseMotionLegacyFocusFit"] = selection.FocusFit;
            parameters["baseMotionFireHeatFit"] = selection.FireHeatFit;
            parameters["baseMotionArcaneForceFit"] = selection.ArcaneForceFit;
            parameters["baseMotionShadowPresenceFit"] = selection.ShadowPresenceFit;
            parameters["baseMotionReflectionSurfaceFit"] = selection.ReflectionSurfaceFit;
            parameters["baseMotionDustBattlefieldFit"] = selection.DustBattlefieldFit;
            parameters["baseMotionCreatureCorruptionFit"] = selection.CreatureCorruptionFit;
            parameters["baseMotionSacredCosmicFit"] = selection.SacredCosmicFit;
            parameters["baseMotionTechWakeFit"] = selection.TechWakeFit;
            parameters["baseMotionWinnerScore"] = selection.WinnerScore;
            parameters["baseMotionRunnerUpScore"] = selection.RunnerUpScore;
            parameters["baseMotionWinnerDelta"] = selection.WinnerDelta;
            parameters["baseMotionSelectorConfidence"] = selection.Confidence;
            parameters["baseMotionUsedHookBias"] = selection.UsedHookBias ? 1.0 : 0.0;
            parameters["baseMotionUsedGmadBias"] = selection.UsedGmadBias ? 1.0 : 0.0;
            parameters["baseMotionUsedCreatorBias"] = selection.UsedCreatorBias ? 1.0 : 0.0;
            parameters["baseMotionPhase"] = (int)phase;
            // An intensity already in the parameters is kept. Every other key here is overwritten.
            if (!parameters.ContainsKey("intensity"))
                parameters["intensity"] = selection.Intensity;
        }
    }

    /// <summary>
    /// Reads a base-motion choice from the scene arc of a locked hook plan: an available arc whose
    /// primary theme names a motion family sets that family for every phase.
    /// </summary>
    public static class HookSceneArcBridge
    {
        /// <summary>
        /// Returns false and leaves the selection null when there is no available arc, or when the
        /// primary theme does not parse or is None.
        /// </summary>
        public static bool TryResolveSelectionFromArc(HookPlan? authorityPlan, VideoStoryScenePhase phase, string resolvedEffectId, out BaseMotionSelection selection)
        {
            selection = null!;
            var arc = authorityPlan?.SceneArcPlan;
            if (arc == null || !arc.IsAvailable)
                return false;

            // Enum.TryParse also accepts a numeric string, yielding that value even if it is not a
            // defined member.
            if (!Enum.TryParse(arc.PrimaryTheme?.Trim(), ignoreCase: true, out BaseMotionFamily family) || family == BaseMotionFamily.None)
                return false;

            // A secondary theme that fails to parse leaves the zero value of the enum.
            Enum.TryParse(arc.SecondaryTheme?.Trim(), ignoreCase: true, out BaseMotionFamily secondary);
            selection = new BaseMotionSelection
            {
                PrimaryFamily = family,
                SecondaryFamily = secondary,
                PrimaryLegacyFamily = BaseMotionFamilySemantics.ResolveLegacyOwnerFamily(family, phase),
                SecondaryLegacyFamily = secondary == BaseMotionFamily.None ? BaseMotionFamily.None : BaseMotionFamilySemantics.ResolveLegacyOwnerFamily(secondary, phase),
                EffectId = BaseMotionFamilySemantics.ResolveOwnerEffectId(family, phase, resolvedEffectId),
                Intensity = 1.0,
                Confidence = Math.Clamp(arc.ArcConfidence, 0.0, 1.0),
                UsedHookBias = true,
                Reason = $"HookSceneArc:{arc.ArcType}:{family}",
                SignalSummary = arc.Summary ?? string.Empty
            };
            return true;
        }
    }
}
