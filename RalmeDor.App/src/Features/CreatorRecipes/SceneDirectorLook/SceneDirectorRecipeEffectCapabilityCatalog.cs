/*
 * Builds the menu of local and beat effects a Scene Director recipe look may place, and tunes how
 * strongly each effect is drawn to kinds of visual evidence. Resolve creates a fresh list of
 * capability records on every call, drops the ones whose effect id is classed as ambient, then
 * hands the list to ApplyRecipeBias. ApplyRecipeBias nudges the evidence weights according to
 * words in the recipe key and the chosen strength. Because the list is rebuilt on each call, these
 * adjustments never carry over from one call to the next. GetSharedCapabilityProfile passes an
 * effect id straight to the engine's effect registry and is separate from the recipe path.
 */
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Vision;
using RalmeDor.Core.RenderEngineV2.Effects;

namespace RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;

internal static class SceneDirectorRecipeEffectCapabilityCatalog
{
    /// <summary>
    /// Forwards the effect id to EffectRegistry unchanged; none of the recipe bias below is applied
    /// to the profile it returns.
    /// </summary>
    public static EffectCapabilityProfile GetSharedCapabilityProfile(string effectId)
        => EffectRegistry.GetEffectKeyCapabilityProfile(effectId);

    /// <summary>
    /// Returns nine base entries minus any that the ambient check removes. Each entry pairs a toy
    /// id with an effect id, a role and family used for bias matching, a target kind, preferred
    /// regions in ranked order, base intensity, spread and duration, and per-evidence weights.
    /// Weights an entry does not set keep whatever default the capability type gives them.
    /// </summary>
    public static IReadOnlyList<SceneDirectorRecipeEffectCapability> Resolve(string recipeKey, SceneDirectorRecipeLookStrength strength)
    {
        var list = new List<SceneDirectorRecipeEffectCapability>
        {
            new()
            {
                // The Local entries run close to a second or longer, while the Beat entries
                // further down last between 0.20 and 0.26 seconds.
                ToyId = "PowerSurge",
                EffectId = "VS|SD.Local.PowerSurge",
                Label = "Energy surge",
                ReasonVerb = "pushes energy along the strongest visual line",
                Role = SceneDirectorRecipeEffectRole.Energy,
                Family = SceneDirectorRecipeEffectFamily.Energy,
                TargetKind = SceneDirectorTargetKind.Camera,
                PreferredRegions = new[] { VisualEvidenceRegionKind.AnalysisBrightRegion, VisualEvidenceRegionKind.AnalysisActionRegion },
                BaseIntensity = .78, BaseSpread = .30, BaseDurationSeconds = 1.02,
                BrightLineWeight = .34, EdgeWeight = .20, FlowWeight = .30, DetailWeight = .04, ActionWeight = .22
            },
            new()
            {
                ToyId = "UnstableLight",
                EffectId = "VS|SD.Local.UnstableLight",
                Label = "Unstable light",
                ReasonVerb = "adds living flicker where the image already has tension",
                Role = SceneDirectorRecipeEffectRole.LocalLight,
                Family = SceneDirectorRecipeEffectFamily.Energy,
                TargetKind = SceneDirectorTargetKind.Camera,
                PreferredRegions = new[] { VisualEvidenceRegionKind.AnalysisActionRegion, VisualEvidenceRegionKind.AnalysisBrightRegion, VisualEvidenceRegionKind.AnalysisEdgeRegion },
                BaseIntensity = .60, BaseSpread = .28, BaseDurationSeconds = .92,
                BrightLineWeight = .22, EdgeWeight = .26, FlowWeight = .20, DetailWeight = .08, ActionWeight = .16
            },
            new()
            {
                ToyId = "OminousPulse",
                EffectId = "VS|SD.Local.OminousPulse",
                Label = "Dark pulse",
                ReasonVerb = "adds pressure inside the darkest useful pocket",
                Role = SceneDirectorRecipeEffectRole.Atmosphere,
                Family = SceneDirectorRecipeEffectFamily.Depth,
                TargetKind = SceneDirectorTargetKind.Background,
                PreferredRegions = new[] { VisualEvidenceRegionKind.AnalysisDarkPocket, VisualEvidenceRegionKind.AnalysisAttentionRegion, VisualEvidenceRegionKind.AnalysisActionRegion },
                BaseIntensity = .70, BaseSpread = .46, BaseDurationSeconds = 1.18,
                DarkPocketWeight = .44, EdgeWeight = .14, FlowWeight = .08, DetailWeight = .08, ActionWeight = .06
            },
            new()
            {
                ToyId = "DustBurst",
                EffectId = "VS|SD.Local.DustBurst",
                Label = "Impact dust",
                ReasonVerb = "adds a short physical dust hit around the action point",
                Role = SceneDirectorRecipeEffectRole.Dust,
                Family = SceneDirectorRecipeEffectFamily.Atmosphere,
                TargetKind = SceneDirectorTargetKind.Camera,
                PreferredRegions = new[] { VisualEvidenceRegionKind.AnalysisActionRegion, VisualEvidenceRegionKind.AnalysisDarkPocket, VisualEvidenceRegionKind.AnalysisAttentionRegion },
                BaseIntensity = .70, BaseSpread = .58, BaseDurationSeconds = .82,
                DarkPocketWeight = .12, EdgeWeight = .24, DetailWeight = .20, FlowWeight = .12, ActionWeight = .22
            },
            new()
            {
                ToyId = "RevealPulse",
                EffectId = "VS|SD.Local.RevealPulse",
                Label = "Reveal pulse",
                ReasonVerb = "marks the best payoff or subject region",
                Role = SceneDirectorRecipeEffectRole.Reveal,
                Family = SceneDirectorRecipeEffectFamily.Focus,
                TargetKind = SceneDirectorTargetKind.Background,
                PreferredRegions = new[] { VisualEvidenceRegionKind.AnalysisPayoffRegion, VisualEvidenceRegionKind.AnalysisAttentionRegion, VisualEvidenceRegionKind.AnalysisBrightRegion },
                BaseIntensity = .68, BaseSpread = .32, BaseDurationSeconds = .92,
                BrightLineWeight = .12, EdgeWeight = .12, FlowWeight = .06, PayoffWeight = .40, ActionWeight = .08
            },
            new()
            {
                ToyId = "AttentionSweep",
                EffectId = "VS|SD.Local.AttentionSweep",
                Label = "Focus sweep",
                ReasonVerb = "guides the eye from quiet space toward the important region",
                Role = SceneDirectorRecipeEffectRole.Attention,
                Family = SceneDirectorRecipeEffectFamily.Focus,
                TargetKind = SceneDirectorTargetKind.Camera,
                PreferredRegions = new[] { VisualEvidenceRegionKind.AnalysisSafeSpace, VisualEvidenceRegionKind.AnalysisAttentionRegion, VisualEvidenceRegionKind.AnalysisActionRegion },
                BaseIntensity = .58, BaseSpread = .30, BaseDurationSeconds = .82,
                SafeSpaceWeight = .30, EdgeWeight = .14, FlowWeight = .14, DetailWeight = .04, ActionWeight = -.02
            },
            new()
            {
                ToyId = "BeatPunch",
                EffectId = "VS|SD.Beat.Punch",
                Label = "Beat punch",
                ReasonVerb = "adds a short zoom punch on the strongest beat or impact",
                Role = SceneDirectorRecipeEffectRole.Energy,
                Family = SceneDirectorRecipeEffectFamily.Focus,
                TargetKind = SceneDirectorTargetKind.Background,
                PreferredRegions = new[] { VisualEvidenceRegionKind.AnalysisAttentionRegion, VisualEvidenceRegionKind.AnalysisPayoffRegion, VisualEvidenceRegionKind.AnalysisActionRegion },
                BaseIntensity = .78, BaseSpread = .30, BaseDurationSeconds = .26,
                PayoffWeight = .22, ActionWeight = .22, EdgeWeight = .12
            },
            new()
            {
                ToyId = "BeatFlash",
                EffectId = "VS|SD.Beat.Flash",
                Label = "Beat flash",
                ReasonVerb = "adds a quick flash accent without becoming atmosphere",
                Role = SceneDirectorRecipeEffectRole.Attention,
                Family = SceneDirectorRecipeEffectFamily.Focus,
                TargetKind = SceneDirectorTargetKind.Camera,
                PreferredRegions = new[] { VisualEvidenceRegionKind.AnalysisBrightRegion, VisualEvidenceRegionKind.AnalysisAttentionRegion, VisualEvidenceRegionKind.AnalysisPayoffRegion },
                BaseIntensity = .70, BaseSpread = .38, BaseDurationSeconds = .20,
                BrightLineWeight = .22, PayoffWeight = .18, ActionWeight = .18
            },
            new()
            {
                ToyId = "BeatShake",
                EffectId = "VS|SD.Beat.Shake",
                Label = "Beat shake",
                ReasonVerb = "adds a short controlled shake for action beats",
                Role = SceneDirectorRecipeEffectRole.Energy,
                Family = SceneDirectorRecipeEffectFamily.Energy,
                TargetKind = SceneDirectorTargetKind.Camera,
                PreferredRegions = new[] { VisualEvidenceRegionKind.AnalysisActionRegion, VisualEvidenceRegionKind.AnalysisAttentionRegion, VisualEvidenceRegionKind.AnalysisBrightRegion },
                BaseIntensity = .66, BaseSpread = .34, BaseDurationSeconds = .22,
                EdgeWeight = .18, ActionWeight = .26, FlowWeight = .16
            }
        };

        // The ambient filter runs before biasing so that removed entries are never adjusted, and
        // the caller gets back the filtered, biased list.
        list.RemoveAll(static x => SceneDirectorEffectIds.IsSceneDirectorAmbient(x.EffectId));
        ApplyRecipeBias(list, recipeKey, strength);
        return list;
    }

    /// <summary>
    /// Mutates the entries in place. The key is matched by substring, so any key containing "space"
    /// or "dark" counts. The branches form an else-if chain, so only the first matching group
    /// applies: a key such as "dark history" gets the dark bias and never the history bias. A null
    /// or blank key matches no group, and only the Bold step can change anything.
    /// </summary>
    private static void ApplyRecipeBias(List<SceneDirectorRecipeEffectCapability> list, string recipeKey, SceneDirectorRecipeLookStrength strength)
    {
        // A null key becomes empty here, which keeps the Contains checks from throwing and lets
        // mixed-case keys match the lower-case words.
        var key = (recipeKey ?? string.Empty).Trim().ToLowerInvariant();
        foreach (var item in list)
        {
            // Example with key "Dark Creature" and Bold strength: OminousPulse, whose family is
            // Depth, goes from DarkPocketWeight .44 to .62. PowerSurge, whose family is Energy,
            // goes from ActionWeight .22 to .18 here, then back up to .26 after the Bold step.
            if (key.Contains("dark") || key.Contains("creature"))
            {
                // Role and family are checked separately, so a single entry can receive more than
                // one adjustment in the same branch.
                if (item.Family == SceneDirectorRecipeEffectFamily.Depth) item.DarkPocketWeight += .18;
                if (item.Role == SceneDirectorRecipeEffectRole.LocalLight) item.EdgeWeight += .06;
                if (item.Family == SceneDirectorRecipeEffectFamily.Energy) item.ActionWeight -= .04;
            }
            else if (key.Contains("top5") || key.Contains("comparison"))
            {
                // BeatPunch has role Energy and family Focus, so a "top5" key adds to both of its
                // weights: PayoffWeight goes from .22 to .34 and ActionWeight from .22 to .28.
                if (item.Family == SceneDirectorRecipeEffectFamily.Focus) item.PayoffWeight += .12;
                if (item.Role == SceneDirectorRecipeEffectRole.Energy) item.ActionWeight += .06;
            }
            else if (key.Contains("history"))
            {
                if (item.Role == SceneDirectorRecipeEffectRole.Dust) item.DetailWeight += .14;
                // Role Energy covers PowerSurge, BeatPunch and BeatShake. UnstableLight is in the
                // Energy family but has role LocalLight, so it is not touched here.
                if (item.Role == SceneDirectorRecipeEffectRole.Energy) item.ActionWeight -= .10;
                if (item.Family == SceneDirectorRecipeEffectFamily.Depth) item.DarkPocketWeight += .08;
            }
            else if (key.Contains("science") || key.Contains("space"))
            {
                if (item.Role == SceneDirectorRecipeEffectRole.Attention) item.FlowWeight += .06;
                if (item.Role == SceneDirectorRecipeEffectRole.Energy) item.BrightLineWeight += .04;
                // The weights are not clamped, so a subtraction like this can take a weight below
                // zero. AttentionSweep already starts with a negative ActionWeight of -.02.
                if (item.Role == SceneDirectorRecipeEffectRole.Atmosphere) item.DarkPocketWeight -= .06;
            }

            // The Bold step sits outside the recipe branches, so it adds .08 to every surviving
            // entry whatever the key is. For example, AttentionSweep's ActionWeight goes from -.02
            // to .06.
            if (strength == SceneDirectorRecipeLookStrength.Bold)
                item.ActionWeight += .08;
        }
    }
}
