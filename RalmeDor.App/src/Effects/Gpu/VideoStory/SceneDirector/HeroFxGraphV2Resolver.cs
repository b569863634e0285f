/*
 * Builds a HeroFX graph plan for one effect from probe values, an application contract, a support
 * feed and a target scope. Resolve maps the effect id to a family and reads ownership flags. It
 * then condenses the probe numbers into a support-map summary by weighted, clamped blends. Next it
 * writes intent metrics back into the value map and hands the plan to the evidence-driven planner,
 * which fills in the passes. ResolveAndWrite runs the same steps and then also writes the finished
 * plan into the value map.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector
{
    internal static class HeroFxGraphV2Resolver
    {
        /// <summary>
        /// The value map is both read from and written to. It is mutated in place during
        /// resolution, so callers should not expect it unchanged afterwards.
        /// </summary>
        public static HeroFxGraphV2ResolvedPlan Resolve(string effectId, Dictionary<string, double> values, SceneDirectorEffectApplicationContract contract, SceneDirectorEffectSupportFeed feed, HeroFxGraphV2TargetScope target)
        {
            var family = HeroFxGraphV2Definitions.ResolveFamily(effectId);
            // The "RecipeStrength" key wins over "sdRecipeStrength". If neither is present,
            // strength defaults to 1, and it is then clamped to 0–2.
            var recipeStrength = Clamp(Read(values, "RecipeStrength", Read(values, "sdRecipeStrength", 1)), 0, 2);
            // An invalidated visual-evidence flag alone is enough to treat the target as
            // user-owned.
            var userOwned = Read(values, "sceneDirectorUserOwned", 0) >= 0.5 || Read(values, "sceneDirectorVisualEvidenceInvalidated", 0) >= 0.5;
            // Overwrite and caching default to allowed when their keys are absent, but user
            // ownership forces both off whatever the map says.
            var recipeCanOverwrite = !userOwned && Read(values, "sceneDirectorRecipeCanOverwrite", 1) >= 0.5;
            var cacheEligible = !userOwned && Read(values, "sceneDirectorCacheEligible", 1) >= 0.5;
            var intent = HeroFxGraphV2IntentProfileCatalog.Resolve(family);
            var maps = BuildSupportSummary(family, values, contract, feed, target, recipeStrength);
            var visibility = HeroFxGraphV2Definitions.BuildVisibility(family, recipeStrength, userOwned);
            var jobSupport = HeroFxGraphV2IntentProfileCatalog.JobSupport(family, maps);
            // A runtime probe is required when the target is user-owned, when map confidence is
            // below 0.70, or when job support falls short of the intent minimum. A blank effect id
            // is stored as the pass-through id.
            var plan = new HeroFxGraphV2ResolvedPlan
            {
                Family = family,
                EffectId = string.IsNullOrWhiteSpace(effectId) ? "VS|PassThrough" : effectId,
                TargetScope = target,
                Maps = maps,
                Visibility = visibility,
                UserOwned = userOwned,
                RecipeCanOverwrite = recipeCanOverwrite,
                CacheEligible = cacheEligible,
                RequiresRuntimeProbe = userOwned || maps.MapConfidence < 0.70f || jobSupport < intent.MinimumJobSupport,
                DiagnosticSummary = $"HeroFX Graph V2.4 · job={intent.PrimaryJob} · fusion={maps.FusionConfidence:0.###} · jobSupport={jobSupport:0.###} · maskRisk={maps.MaskVisibleRisk:0.###}"
            };
            // Intent metrics are written before BuildPasses, so they are already in the map when
            // the planner receives it.
            WriteIntentValues(values, intent, jobSupport);
            BuildPasses(plan, values, recipeStrength, intent, jobSupport);
            return plan;
        }

        /// <summary>
        /// Both numbers are clamped to 0–1 before comparing. For example, support 0.6 against
        /// minimum 0.7 gives delta −0.1 and a failed flag of 0.0.
        /// </summary>
        private static void WriteIntentValues(Dictionary<string, double> values, HeroFxGraphV2IntentProfile intent, double jobSupport)
        {
            if (values == null || intent == null) return;
            double safeSupport = Clamp(jobSupport, 0, 1);
            double minimum = Clamp(intent.MinimumJobSupport, 0, 1);
            double delta = safeSupport - minimum;
            values["sdHeroFxIntentJobSupport"] = safeSupport;
            values["sdHeroFxIntentMinimumJobSupport"] = minimum;
            values["sdHeroFxIntentJobSupportDelta"] = Clamp(delta, -1, 1);
            values["sdHeroFxIntentJobSupportPassed"] = safeSupport >= minimum ? 1.0 : 0.0;
        }

        /// <summary>
        /// Resolves the plan, then writes the whole plan into the same value map that resolution
        /// already updated.
        /// </summary>
        public static HeroFxGraphV2ResolvedPlan ResolveAndWrite(string effectId, Dictionary<string, double> values, SceneDirectorEffectApplicationContract contract, SceneDirectorEffectSupportFeed feed, HeroFxGraphV2TargetScope target)
        {
            var plan = Resolve(effectId, values, contract, feed, target);
            HeroFxGraphV2ParamWriter.WritePlan(values, plan);
            return plan;
        }

        /// <summary>
        /// Feed, contract and target are dereferenced without checks, so callers must pass non-null
        /// values. Every result is clamped to 0–1, and later maps build on earlier ones, so the
        /// order of these lines matters.
        /// </summary>
        private static HeroFxGraphV2SupportMapSummary BuildSupportSummary(HeroFxGraphV2EffectFamily family, Dictionary<string, double> values, SceneDirectorEffectApplicationContract contract, SceneDirectorEffectSupportFeed feed, HeroFxGraphV2TargetScope target, double recipeStrength)
        {
            // For each probe, the "sdProbe" key wins over the "visualProbe" key. If neither holds
            // a finite number, the fallback is used. Edge energy falls back to the feed's edge
            // value.
            var edgeEnergy = Read01(values, feed.EdgeFeed, "sdProbeEdgeEnergy", "visualProbeEdgeEnergy");
            var brightLine = Read01(values, 0.28f, "sdProbeBrightLineScore", "visualProbeBrightLineScore");
            // Detail density falls back to the edge energy just read, not to a fixed constant.
            var detailDensity = Read01(values, edgeEnergy, "sdProbeDetailDensity", "visualProbeDetailDensity");
            var flow = Read01(values, 0.22f, "sdProbeFlowScore", "visualProbeFlowScore");
            var dark = Read01(values, 0.24f, "sdProbeDarkPocketScore", "visualProbeDarkPocketScore");
            var luma = Read01(values, 0.40f, "sdProbeLumaRange", "visualProbeLumaRange");
            var color = Read01(values, 0.20f, "sdProbeColorEnergy", "visualProbeColorEnergy");
            var stability = Read01(values, contract.TemporalStability, "sdProbeTargetStability", "visualProbeTargetStability");
            var confidence = Read01(values, 0f, "sdProbeConfidence", "visualProbeConfidence");
            var runtimeMasked = Read01(values, 0f, "sdProbeRuntimeMaskedRgba", "visualProbeRuntimeMaskedRgba");
            var realImage = Read01(values, 0f, "sdProbeRealImageAnalysis", "visualProbeRealImageAnalysis");
            var cutRisk = Read01(values, 0f, "sdProbeCutRisk", "visualProbeCutRisk");
            var motion = Read01(values, contract.SourceProfile == SceneDirectorEffectSourceProfile.RawVideo ? 0.34f : 0.12f, "sdProbeMotionEnergy", "visualProbeMotionEnergy");
            // A recipe strength of 2, the clamp maximum, gives full safety of 1.0, and the default
            // strength of 1 gives 0.5.
            var recipeSafety = Clamp01((float)recipeStrength * 0.50f);
            // The weights add up to 1.0, so full confidence, masked RGBA and real-image analysis
            // give a trust of exactly 1.
            var probeTrust = Clamp01(confidence * 0.46f + runtimeMasked * 0.30f + realImage * 0.24f);
            // The weights add up to 1.08, so strong inputs reach the clamp at 1 before every input
            // is at maximum.
            var linear = Clamp01(edgeEnergy * 0.34f + brightLine * 0.22f + detailDensity * 0.20f + flow * 0.14f + feed.FeatureFeed * 0.10f + probeTrust * 0.08f);
            // Each FamilyBias term adds its amount only when the effect's family matches. For
            // example, PowerSurge raises the flow map by 0.12.
            var flowMap = Clamp01(flow * 0.36f + brightLine * 0.26f + edgeEnergy * 0.24f + linear * 0.20f + FamilyBias(family, HeroFxGraphV2EffectFamily.PowerSurge, 0.12f));
            var darkness = Clamp01(dark * 0.36f + luma * 0.22f + edgeEnergy * 0.18f + contract.ShadowInfluence * 0.20f + FamilyBias(family, HeroFxGraphV2EffectFamily.OminousPulse, 0.08f));
            var material = Clamp01(brightLine * 0.32f + color * 0.16f + luma * 0.16f + contract.LightInfluence * 0.22f + linear * 0.18f + FamilyBias(family, HeroFxGraphV2EffectFamily.UnstableLight, 0.08f));
            var atmosphere = Clamp01(contract.AtmosphereInfluence * 0.34f + motion * 0.14f + darkness * 0.16f + dark * 0.12f + recipeSafety * 0.08f + FamilyBias(family, HeroFxGraphV2EffectFamily.DustBurst, 0.14f));
            var void2d = Clamp01(dark * 0.48f + darkness * 0.34f + (1f - brightLine) * 0.08f + FamilyBias(family, HeroFxGraphV2EffectFamily.OminousPulse, 0.10f));
            var reveal = Clamp01(brightLine * 0.50f + edgeEnergy * 0.28f + flow * 0.16f + material * 0.14f + FamilyBias(family, HeroFxGraphV2EffectFamily.RevealPulse, 0.06f));
            // Cut risk and motion lower temporal confidence, and the clamp stops the result from
            // going below 0.
            var temporal = Clamp01(stability * 0.42f + feed.MotionTame * 0.26f + probeTrust * 0.14f - cutRisk * 0.18f - motion * 0.04f);
            // A large target area raises risk less for OminousPulse (0.42 per unit) than for other
            // families (0.72). Trust and temporal confidence pull risk down.
            var risk = Clamp01(target.AreaEstimate * (family == HeroFxGraphV2EffectFamily.OminousPulse ? 0.42f : 0.72f) + (1f - linear) * 0.34f + (1f - material) * 0.14f - probeTrust * 0.22f - temporal * 0.14f);
            // Fusion depends on risk, so risk must be computed first.
            var fusion = Clamp01(probeTrust * 0.34f + linear * 0.25f + material * 0.16f + temporal * 0.16f + feed.FieldSupport * 0.16f - risk * 0.08f);
            return new HeroFxGraphV2SupportMapSummary(linear, flowMap, darkness, material, atmosphere, void2d, reveal, temporal, fusion, risk);
        }

        /// <summary>
        /// All pass construction is delegated to the evidence-driven planner, which adds passes to
        /// the plan directly.
        /// </summary>
        private static void BuildPasses(HeroFxGraphV2ResolvedPlan plan, Dictionary<string, double> values, double recipeStrength, HeroFxGraphV2IntentProfile intent, double jobSupport)
        {
            HeroFxGraphV2EvidenceDrivenPlanner.Build(plan, values, recipeStrength, intent, jobSupport);
        }

        /// <summary>
        /// Keeps the pass window non-empty: start 1 with end 0.5 gives an end of 1.001. The boost
        /// and floor depend on the plan's maps and visibility, which must be set before this is
        /// called. The floor uses the unclamped weights.
        /// </summary>
        private static void Add(HeroFxGraphV2ResolvedPlan plan, HeroFxGraphV2PassRole role, double start, double end, double weight, double feature, double flow, double depth, double material, double atmosphere, string note)
        {
            plan.Passes.Add(new HeroFxGraphV2PassPlan
            {
                Role = role,
                StartNormalized = Clamp(start, 0, 1),
                EndNormalized = Math.Max(Clamp(start, 0, 1) + 0.001, Clamp(end, 0, 1)),
                IntensityWeight = Clamp(weight, 0.05, 1.55),
                FeatureWeight = Clamp01(feature),
                FlowWeight = Clamp01(flow),
                DepthWeight = Clamp01(depth),
                MaterialWeight = Clamp01(material),
                AtmosphereWeight = Clamp01(atmosphere),
                VisibilityBoost = Clamp(1.02 + plan.Maps.FusionConfidence * 0.20 + plan.Maps.MapConfidence * 0.10, 0.88, 1.36),
                VisibilityFloor = Clamp(plan.Visibility.Floor * (0.78 + feature * 0.16 + flow * 0.16 + depth * 0.14 + material * 0.12 + atmosphere * 0.08), 0.08, 0.58),
                Note = note
            });
        }

        private static float FamilyBias(HeroFxGraphV2EffectFamily family, HeroFxGraphV2EffectFamily target, float amount)
        {
            return family == target ? amount : 0f;
        }

        /// <summary>
        /// Returns the fallback when the map is null, the key is missing or the value is NaN or
        /// infinite.
        /// </summary>
        private static double Read(Dictionary<string, double> values, string key, double fallback)
        {
            return values != null && values.TryGetValue(key, out var value) && double.IsFinite(value) ? value : fallback;
        }

        /// <summary>
        /// The first key holding a finite value wins and is clamped to 0–1. Later keys are not
        /// checked.
        /// </summary>
        private static float Read01(Dictionary<string, double> values, float fallback, params string[] keys)
        {
            foreach (var key in keys)
            {
                if (values != null && values.TryGetValue(key, out var value) && double.IsFinite(value))
                    return Clamp01((float)value);
            }
            return Clamp01(fallback);
        }

        private static double Clamp01(double value) => Clamp(value, 0, 1);

        /// <summary>
        /// NaN passes through unchanged because both comparisons are false. Read01 already filters
        /// out non-finite map values, but not fallbacks.
        /// </summary>
        private static float Clamp01(float value)
        {
            if (value < 0f) return 0f;
            if (value > 1f) return 1f;
            return value;
        }

        private static double Clamp(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
    }
}
