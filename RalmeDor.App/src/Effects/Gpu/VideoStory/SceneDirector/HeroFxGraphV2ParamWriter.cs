using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

/// <summary>
/// Writes a resolved HeroFX graph into the effect's parameter map: the plan once, then each pass
/// into its own layer copy. Only sdHeroFx keys are written, so the descriptor's own values (target,
/// intensity, ownership) stay as authored.
/// </summary>
internal static class HeroFxGraphV2ParamWriter
{
    public static void WritePlan(Dictionary<string, double>? values, HeroFxGraphV2ResolvedPlan? plan)
    {
        // With either argument null nothing is written, not even the marker key.
        if (values == null || plan == null)
        {
            return;
        }

        var intent = HeroFxGraphV2IntentProfileCatalog.Resolve(plan.Family);
        values["sdHeroFxGraphV2"] = 1d;
        values["sdHeroFxFamily"] = (int)plan.Family;
        values["sdHeroFxIntentJobCode"] = intent.JobCode;
        values["sdHeroFxPassCount"] = plan.Passes.Count;
        values["sdHeroFxUserOwned"] = plan.UserOwned ? 1d : 0d;
        values["sdHeroFxRecipeCanOverwrite"] = plan.RecipeCanOverwrite ? 1d : 0d;
        values["sdHeroFxCacheEligible"] = plan.CacheEligible ? 1d : 0d;
        values["sdHeroFxRequiresRuntimeProbe"] = plan.RequiresRuntimeProbe ? 1d : 0d;
        values["sdHeroFxVisibilityFloor"] = plan.Visibility.Floor;
        values["sdHeroFxTargetAverageDelta"] = plan.Visibility.TargetAverageDelta;
        values["sdHeroFxTargetMaxDelta"] = plan.Visibility.TargetMaxDelta;
        values["sdHeroFxMaxMaskRisk"] = plan.Visibility.MaxMaskRisk;
        values["sdHeroFxMapStructure"] = plan.Maps.Structure;
        values["sdHeroFxMapEnergyPath"] = plan.Maps.EnergyPath;
        values["sdHeroFxMapDepthRelief"] = plan.Maps.DepthRelief;
        values["sdHeroFxMapMaterialReaction"] = plan.Maps.MaterialReaction;
        values["sdHeroFxMapAtmosphereEmitter"] = plan.Maps.AtmosphereEmitter;
        values["sdHeroFxMapShadowAnchor"] = plan.Maps.ShadowAnchor;
        values["sdHeroFxMapHighlightSeam"] = plan.Maps.HighlightSeam;
        values["sdHeroFxMapTemporalStability"] = plan.Maps.TemporalStability;
        values["sdHeroFxMapConfidence"] = plan.Maps.MapConfidence;
        values["sdHeroFxMaskVisibleRisk"] = plan.Maps.MaskVisibleRisk;
        values["sdHeroFxFusionConfidence"] = plan.Maps.FusionConfidence;
        values["sdHeroFxCompactShaderSupport"] = plan.Maps.CompactShaderSupport;
        values["sdHeroFxResolvedPlanHash"] = plan.PassPlanHash;
        HeroFxGraphV2PassPlanParamWriter.WritePlanProof(values, plan);
        HeroFxGraphV2MultiPassExecutionContract.WritePlanProof(values, plan);
    }

    /// <summary>
    /// Writes one pass's window, weights and proof into a layer's own copy of the values.
    /// </summary>
    public static void ApplyPass(Dictionary<string, double>? values, HeroFxGraphV2ResolvedPlan? plan, HeroFxGraphV2PassPlan? pass)
    {
        if (values == null || plan == null || pass == null)
        {
            return;
        }

        // A pass that is not in the plan has index -1 and is written as 0, so it reads as the
        // first pass.
        values["sdHeroFxPassIndex"] = Math.Max(0, plan.Passes.IndexOf(pass));
        values["sdHeroFxPassRole"] = (int)pass.Role;
        values["sdHeroFxPassStart"] = pass.StartNormalized;
        values["sdHeroFxPassEnd"] = pass.EndNormalized;
        values["sdHeroFxPassIntensityWeight"] = pass.IntensityWeight;
        values["sdHeroFxPassFeatureWeight"] = pass.FeatureWeight;
        values["sdHeroFxPassFlowWeight"] = pass.FlowWeight;
        values["sdHeroFxPassDepthWeight"] = pass.DepthWeight;
        values["sdHeroFxPassMaterialWeight"] = pass.MaterialWeight;
        values["sdHeroFxPassAtmosphereWeight"] = pass.AtmosphereWeight;
        values["sdHeroFxPassVisibilityBoost"] = pass.VisibilityBoost;
        values["sdHeroFxPassVisibilityFloor"] = pass.VisibilityFloor;
        HeroFxGraphV2PassPlanParamWriter.WritePassProof(values, plan, pass);
    }

    /// <summary>
    /// A user-owned or evidence-invalidated effect may never be overwritten by a recipe or served
    /// from the cache, whatever the graph or a preset wrote since.
    /// </summary>
    public static void EnforceUserAuthority(Dictionary<string, double>? values)
    {
        if (values == null)
        {
            return;
        }

        // Any one of the three flags at 0.5 or above locks the effect; a missing or non-finite
        // value reads as 0.
        bool userOwned = Read(values, "sceneDirectorUserOwned") >= 0.5
                         || Read(values, "sceneDirectorUserFinalAuthority") >= 0.5
                         || Read(values, "sceneDirectorVisualEvidenceInvalidated") >= 0.5;
        // Otherwise the cache and overwrite keys are left untouched; this method never sets them
        // to 1.
        if (!userOwned)
        {
            return;
        }

        // Both the sceneDirector and sdHeroFx keys are locked so a reader of either sees it.
        // WritePlan can write sdHeroFxRecipeCanOverwrite and sdHeroFxCacheEligible as 1, so this
        // has to run after it.
        values["sceneDirectorRecipeCanOverwrite"] = 0d;
        values["sceneDirectorCacheEligible"] = 0d;
        values["sdHeroFxUserOwned"] = 1d;
        values["sdHeroFxRecipeCanOverwrite"] = 0d;
        values["sdHeroFxCacheEligible"] = 0d;
    }

    private static double Read(Dictionary<string, double> values, string key)
        => values.TryGetValue(key, out var value) && double.IsFinite(value) ? value : 0d;
}
