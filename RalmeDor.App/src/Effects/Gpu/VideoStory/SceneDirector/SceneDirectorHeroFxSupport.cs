/*
 * Derives the normalized support values that HeroFX local effects read as shader parameters, in
 * two stages. SceneDirectorEffectSupportFeedResolver combines probe scores from the dictionary
 * with an already resolved application contract into seven feed values.
 * SceneDirectorHeroFxSupportFieldResolver then takes that contract and feed, reads target geometry
 * from the dictionary, calls HeroFxGraphV2Resolver, and turns the returned maps into ten support
 * fields. In both stages any output can be forced by its sdSupport key, and each stage's WriteTo
 * stores results under those keys. The structs clamp every value to 0..1 and turn NaN or infinity
 * into 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector
{
    /// <summary>
    /// Stable carrier/probe feed consumed by HeroFX-graded local effects.
    /// Values are deliberately normalized; shaders can read them as ordinary
    /// support parameters without knowing raw video internals.
    /// </summary>
    internal readonly struct SceneDirectorEffectSupportFeed
    {
        /// <summary>
        /// Every argument is clamped here, so a constructed feed never holds NaN, infinity or a
        /// value outside 0..1.
        /// </summary>
        public SceneDirectorEffectSupportFeed(
            float featureFeed,
            float edgeFeed,
            float captionGuard,
            float motionTame,
            float cutDampen,
            float fieldSupport,
            float profileSeedSalt)
        {
            FeatureFeed = Clamp01(featureFeed);
            EdgeFeed = Clamp01(edgeFeed);
            CaptionGuard = Clamp01(captionGuard);
            MotionTame = Clamp01(motionTame);
            CutDampen = Clamp01(cutDampen);
            FieldSupport = Clamp01(fieldSupport);
            ProfileSeedSalt = Clamp01(profileSeedSalt);
        }

        public float FeatureFeed { get; }
        public float EdgeFeed { get; }
        public float CaptionGuard { get; }
        public float MotionTame { get; }
        public float CutDampen { get; }
        public float FieldSupport { get; }
        public float ProfileSeedSalt { get; }

        /// <summary>
        /// This property builds a new feed on each access from fixed defaults, with no cut
        /// dampening and no seed salt.
        /// </summary>
        public static SceneDirectorEffectSupportFeed Empty =>
            new(0.35f, 0.35f, 0.18f, 0.72f, 0.00f, 0.40f, 0.00f);

        private static float Clamp01(float value)
            => float.IsNaN(value) || float.IsInfinity(value) ? 0f : value < 0f ? 0f : value > 1f ? 1f : value;
    }

    internal static class SceneDirectorEffectSupportFeedResolver
    {
        /// <summary>
        /// Each probe score is read from its sd-prefixed key first and its visualProbe key second.
        /// Some fallbacks come from the contract, so the contract must already be resolved.
        /// </summary>
        public static SceneDirectorEffectSupportFeed Resolve(
            Dictionary<string, double> values,
            SceneDirectorEffectApplicationContract contract,
            float targetKind,
            float targetWidth,
            float targetHeight,
            float radius)
        {
            var edge = ReadAny01(values, 0.42f, "sdProbeEdgeEnergy", "visualProbeEdgeEnergy");
            var line = ReadAny01(values, 0.28f, "sdProbeBrightLineScore", "visualProbeBrightLineScore");
            // Without a probe value, feature support falls back to 72% of the contract's feature
            // response. For example, 0.808 becomes about 0.582.
            var feature = ReadAny01(values, contract.FeatureResponse * 0.72f, "sdProbeFeatureSupport", "visualProbeFeatureSupport");
            var motion = ReadAny01(values, contract.SourceProfile == SceneDirectorEffectSourceProfile.RawVideo ? 0.34f : 0.18f, "sdProbeMotionEnergy", "visualProbeMotionEnergy");
            var cut = ReadAny01(values, 0.00f, "sdProbeCutRisk", "visualProbeCutRisk");
            var stability = ReadAny01(values, contract.TemporalStability, "sdProbeTargetStability", "visualProbeTargetStability");
            // Caption risk is never below 72% of the contract's caption avoidance. For example,
            // avoidance 0.72 keeps it at least at 0.518.
            var caption = Math.Max(
                ReadAny01(values, 0.00f, "sdProbeCaptionRisk", "visualProbeCaptionRisk"),
                contract.CaptionAvoidance * 0.72f);
            // The default flow depends on edge and line being read first. With their defaults it
            // is 0.42 × 0.34 + 0.28 × 0.22 ≈ 0.204.
            var flow = ReadAny01(values, Clamp01(edge * 0.34f + line * 0.22f), "sdProbeFlowScore", "visualProbeFlowScore");
            var dark = ReadAny01(values, 0.26f, "sdProbeDarkPocketScore", "visualProbeDarkPocketScore");
            var color = ReadAny01(values, 0.22f, "sdProbeColorEnergy", "visualProbeColorEnergy");
            var highlight = ReadAny01(values, 0.00f, "sdProbeHighlightRisk", "visualProbeHighlightRisk");
            var detail = ReadAny01(values, edge, "sdProbeDetailDensity", "visualProbeDetailDensity");
            // This divides by 0.46, not the contract's 0.44. For example, a safe radius of 0.25
            // gives 0.07 / 0.46 ≈ 0.152.
            var area = Clamp01((Math.Max(radius, Math.Max(targetWidth, targetHeight) * 0.5f) - 0.18f) / 0.46f);
            var featureFeed = Clamp01(feature * 0.42f + edge * 0.22f + line * 0.22f + flow * 0.10f + color * 0.04f);
            var edgeFeed = Clamp01(edge * 0.50f + line * 0.18f + detail * 0.18f + flow * 0.14f);
            // For example, stability 0.6 with motion 0.18 and no cut or highlight risk gives 0.64
            // + 0.18 − 0.0396 ≈ 0.780.
            var motionTame = Clamp01(0.64f + stability * 0.30f - motion * 0.22f - cut * 0.20f - highlight * 0.10f);
            var cutDampen = Clamp01(cut * 0.70f + motion * 0.14f + highlight * 0.10f);
            var captionGuard = Clamp01(caption * 0.82f + area * 0.10f);
            // sdVisibilityBoost takes precedence over sdVisibilityFloor when both are present.
            var visibilityBoost = ReadAny01(values, 0.00f, "sdVisibilityBoost", "sdVisibilityFloor");
            // The positive weights sum to 1.18, so the final clamp matters. Caption guard and cut
            // dampening pull the value back down.
            var fieldSupport = Clamp01(featureFeed * 0.48f + contract.LightInfluence * 0.16f + contract.AtmosphereInfluence * 0.10f + motionTame * 0.11f + dark * 0.07f + flow * 0.08f + visibilityBoost * 0.18f - captionGuard * 0.16f - cutDampen * 0.12f);
            // The salt mixes the contract's intent and profile codes with the target kind and
            // scores, so different effects and targets get different salts. The sum is clamped to
            // 0..1.
            var profileSeedSalt = Clamp01(contract.IntentCode * 0.017f + contract.IntegrationProfileCode * 0.031f + targetKind * 0.041f + fieldSupport * 0.13f + flow * 0.07f + color * 0.05f);
            // Each feed value can be overridden under the same key that WriteTo uses. A later
            // Resolve on a dictionary that has already been written therefore returns the stored
            // feed.
            return new SceneDirectorEffectSupportFeed(
                Read01(values, "sdSupportFeatureFeed", featureFeed),
                Read01(values, "sdSupportEdgeFeed", edgeFeed),
                Read01(values, "sdSupportCaptionGuard", captionGuard),
                Read01(values, "sdSupportMotionTame", motionTame),
                Read01(values, "sdSupportCutDampen", cutDampen),
                Read01(values, "sdSupportFieldSupport", fieldSupport),
                Read01(values, "sdSupportProfileSeedSalt", profileSeedSalt));
        }

        public static void WriteTo(Dictionary<string, double> values, SceneDirectorEffectSupportFeed feed)
        {
            values["sdSupportFeatureFeed"] = feed.FeatureFeed;
            values["sdSupportEdgeFeed"] = feed.EdgeFeed;
            values["sdSupportCaptionGuard"] = feed.CaptionGuard;
            values["sdSupportMotionTame"] = feed.MotionTame;
            values["sdSupportCutDampen"] = feed.CutDampen;
            values["sdSupportFieldSupport"] = feed.FieldSupport;
            values["sdSupportProfileSeedSalt"] = feed.ProfileSeedSalt;
        }

        private static float Read01(Dictionary<string, double> values, string key, float fallback)
            => ReadAny01(values, fallback, key);

        /// <summary>
        /// Keys are tried in order and the first one present wins. A stored NaN or infinity becomes
        /// 0 instead of falling through to the next key. Blank keys are skipped, and the fallback
        /// is clamped too.
        /// </summary>
        private static float ReadAny01(Dictionary<string, double> values, float fallback, params string[] keys)
        {
            if (values is not null)
            {
                foreach (var key in keys)
                {
                    if (!string.IsNullOrWhiteSpace(key) && values.TryGetValue(key, out var value))
                    {
                        return Clamp01((float)value);
                    }
                }
            }

            return Clamp01(fallback);
        }

        private static float Clamp01(float value)
            => float.IsNaN(value) || float.IsInfinity(value) ? 0f : value < 0f ? 0f : value > 1f ? 1f : value;
    }

    /// <summary>
    /// Hero FX support maps: one carrier/contract/probe interpretation feeds
    /// the shader support slots. Do not tune individual effects independently after this;
    /// change this source field instead so the whole pipeline stays consistent.
    /// </summary>
    internal readonly struct SceneDirectorHeroFxSupportFields
    {
        /// <summary>
        /// The constructor clamps each field, so NaN or infinity becomes 0.
        /// </summary>
        public SceneDirectorHeroFxSupportFields(
            float structure,
            float depth,
            float material,
            float energyPath,
            float lightReaction,
            float atmosphere,
            float temporal,
            float maskSuppression,
            float imageFusion,
            float layerSeparation)
        {
            Structure = Clamp01(structure);
            Depth = Clamp01(depth);
            Material = Clamp01(material);
            EnergyPath = Clamp01(energyPath);
            LightReaction = Clamp01(lightReaction);
            Atmosphere = Clamp01(atmosphere);
            Temporal = Clamp01(temporal);
            MaskSuppression = Clamp01(maskSuppression);
            ImageFusion = Clamp01(imageFusion);
            LayerSeparation = Clamp01(layerSeparation);
        }

        public float Structure { get; }
        public float Depth { get; }
        public float Material { get; }
        public float EnergyPath { get; }
        public float LightReaction { get; }
        public float Atmosphere { get; }
        public float Temporal { get; }
        public float MaskSuppression { get; }
        public float ImageFusion { get; }
        public float LayerSeparation { get; }

        /// <summary>
        /// Combined support factor for compact Hero FX shader graphs,
        /// published as sdSupportCompactShader.
        /// </summary>
        public float CompactShaderSupport => Clamp01(
            Structure * 0.24f +
            EnergyPath * 0.21f +
            Material * 0.16f +
            LightReaction * 0.15f +
            Depth * 0.09f +
            Atmosphere * 0.06f +
            ImageFusion * 0.09f);

        private static float Clamp01(float value)
            => float.IsNaN(value) || float.IsInfinity(value) ? 0f : value < 0f ? 0f : value > 1f ? 1f : value;
    }

    internal static class SceneDirectorHeroFxSupportFieldResolver
    {
        /// <summary>
        /// The feed and contract must be resolved first, because HeroFxGraphV2Resolver takes both
        /// as inputs.
        /// </summary>
        public static SceneDirectorHeroFxSupportFields Resolve(
            string effectId,
            Dictionary<string, double> values,
            SceneDirectorEffectApplicationContract contract,
            SceneDirectorEffectSupportFeed feed)
        {
            // Target geometry is read here from values, not passed in, so it must already be
            // stored under one of these keys. Each read except the kind is clamped to 0–1.
            var radius = ReadAny01(values, 0.16f, "radius", "targetRadius", "sceneDirectorTargetRadius");
            var width = ReadAny01(values, 0f, "targetWidth", "sceneDirectorTargetWidth");
            var height = ReadAny01(values, 0f, "targetHeight", "sceneDirectorTargetHeight");
            // The target kind is not clamped. Without a stored kind, it is 2 when both width and
            // height exceed 0.001 and 1 otherwise.
            var kind = ReadAnyFinite(values, width > 0.001f && height > 0.001f ? 2f : 1f, "targetKind", "sceneDirectorTargetKind");
            var centerX = ReadAny01(values, 0.5f, "centerX");
            var centerY = ReadAny01(values, 0.5f, "centerY");
            var targetScope = new HeroFxGraphV2TargetScope(kind, centerX, centerY, radius, width, height);
            var plan = HeroFxGraphV2Resolver.Resolve(effectId, values, contract, feed, targetScope);
            var maps = plan.Maps;
            // Each field defaults to a map value and can be overridden under the key that WriteTo
            // writes. Material and light reaction share MaterialReaction as their default, so they
            // differ only through overrides.
            var fields = new SceneDirectorHeroFxSupportFields(
                structure: ReadAny01(values, maps.Structure, "sdSupportStructureField"),
                depth: ReadAny01(values, maps.DepthRelief, "sdSupportDepthField"),
                material: ReadAny01(values, maps.MaterialReaction, "sdSupportMaterialField"),
                energyPath: ReadAny01(values, maps.EnergyPath, "sdSupportEnergyPathField"),
                lightReaction: ReadAny01(values, maps.MaterialReaction, "sdSupportLightReactionField"),
                atmosphere: ReadAny01(values, maps.AtmosphereEmitter, "sdSupportAtmosphereField"),
                temporal: ReadAny01(values, maps.TemporalStability, "sdSupportTemporalField"),
                maskSuppression: ReadAny01(values, Clamp01(0.74f + maps.FusionConfidence * 0.18f + maps.TemporalStability * 0.08f - maps.MaskVisibleRisk * 0.10f), "sdSupportMaskSuppression"),
                imageFusion: ReadAny01(values, maps.FusionConfidence, "sdSupportImageFusion"),
                layerSeparation: ReadAny01(values, Clamp01(0.44f + maps.FusionConfidence * 0.24f + maps.TemporalStability * 0.18f), "sdSupportLayerSeparation"));
            // The plan's parameters are written only after every override key has been read for
            // the fields.
            HeroFxGraphV2ParamWriter.WritePlan(values, plan);
            return fields;
        }

        /// <summary>
        /// A null dictionary is ignored without error. The version is written as 3.0.
        /// </summary>
        public static void WriteTo(Dictionary<string, double> values, SceneDirectorHeroFxSupportFields fields)
        {
            if (values is null)
            {
                return;
            }

            values["sdHeroFxSupportVersion"] = 3.0;
            values["sdSupportStructureField"] = fields.Structure;
            values["sdSupportDepthField"] = fields.Depth;
            values["sdSupportMaterialField"] = fields.Material;
            values["sdSupportEnergyPathField"] = fields.EnergyPath;
            values["sdSupportLightReactionField"] = fields.LightReaction;
            values["sdSupportAtmosphereField"] = fields.Atmosphere;
            values["sdSupportTemporalField"] = fields.Temporal;
            values["sdSupportMaskSuppression"] = fields.MaskSuppression;
            values["sdSupportImageFusion"] = fields.ImageFusion;
            values["sdSupportLayerSeparation"] = fields.LayerSeparation;
            // Compact graph support is derived from the same unified source fields.
            values["sdSupportCompactShader"] = fields.CompactShaderSupport;
            // The gate weights sum to 1, so the gate is a weighted average of five fields and
            // Resolve never reads it back.
            values["sdSupportProfessionalGate"] = Clamp01(
                fields.ImageFusion * 0.38f +
                fields.Temporal * 0.22f +
                fields.Structure * 0.22f +
                fields.EnergyPath * 0.10f +
                fields.LayerSeparation * 0.08f);
        }

        /// <summary>
        /// Non-finite values are skipped so that the next key can be tried. The result is not
        /// clamped.
        /// </summary>
        private static float ReadAnyFinite(Dictionary<string, double> values, float fallback, params string[] keys)
        {
            if (values is not null)
            {
                foreach (var key in keys)
                {
                    if (!string.IsNullOrWhiteSpace(key) && values.TryGetValue(key, out var value) && double.IsFinite(value))
                    {
                        return (float)value;
                    }
                }
            }

            return fallback;
        }

        /// <summary>
        /// Unlike the feed resolver's version, this reader skips NaN and infinity and tries the
        /// next key instead of returning 0.
        /// </summary>
        private static float ReadAny01(Dictionary<string, double> values, float fallback, params string[] keys)
        {
            if (values is not null)
            {
                foreach (var key in keys)
                {
                    if (!string.IsNullOrWhiteSpace(key) && values.TryGetValue(key, out var value) && double.IsFinite(value))
                    {
                        return Clamp01((float)value);
                    }
                }
            }

            return Clamp01(fallback);
        }

        private static float Clamp01(float value)
            => float.IsNaN(value) || float.IsInfinity(value) ? 0f : value < 0f ? 0f : value > 1f ? 1f : value;
    }
}
