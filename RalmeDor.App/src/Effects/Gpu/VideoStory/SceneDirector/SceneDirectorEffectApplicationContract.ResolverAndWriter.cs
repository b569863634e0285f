/*
 * Turns an effect id and a parameter dictionary into a SceneDirectorEffectApplicationContract, and
 * writes that contract back into the dictionary. Resolve picks the intent first, then the
 * integration profile, which depends on the intent, then the source profile and a lightweight
 * estimate. Risk and anchor build on those, and the numeric weights scale per-profile defaults by
 * estimate scores. Any choice or weight can be forced by an sd-prefixed key in the dictionary. The
 * writer stores results under those same keys, so resolving again over a written dictionary reads
 * them back as overrides.
 */
using System;
using System.Collections.Generic;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector
{
    /// <summary>
    /// Normalizes an effect identity into a target-local application contract.
    /// The contract tells shaders and adapters how to treat a source target:
    /// reveal it, amplify its energy, use it as ambience, or nudge attention.
    /// </summary>
    internal static class SceneDirectorEffectApplicationContractResolver
    {
        /// <summary>
        /// Target geometry arrives as floats that default to zero. With width and height both zero,
        /// the safe area falls back to the radius, which is 0.12 by default. A null dictionary is
        /// accepted by this class's own lookups, which then use their fallbacks.
        /// </summary>
        public static SceneDirectorEffectApplicationContract Resolve(
            string effectId,
            Dictionary<string, double> values,
            float targetKind = 0f,
            float targetWidth = 0f,
            float targetHeight = 0f,
            float radius = 0.12f)
        {
            var intent = ResolveIntent(effectId, values);
            var integrationProfile = ResolveIntegrationProfile(effectId, intent, values);
            // The source profile depends only on the dictionary. It must be resolved before the
            // estimate and the risk, because both take it as input.
            var sourceProfile = ResolveSourceProfile(values);
            var estimate = SceneDirectorLightweightIntelligenceEstimator.Estimate(
                effectId,
                values,
                targetKind,
                targetWidth,
                targetHeight,
                radius,
                sourceProfile);

            // Risk needs the estimate's caption and motion scores, so it has to come after
            // Estimate.
            var riskProfile = ResolveRisk(
                values,
                targetKind,
                targetWidth,
                targetHeight,
                radius,
                sourceProfile,
                estimate);
            var anchorMode = ResolveAnchor(effectId, intent, targetKind, estimate, values);

            // The safe area is half the larger target side or the radius, whichever is bigger. For
            // example, width 0.5 and height 0.3 give max(0.12, 0.25) = 0.25.
            var safeAreaRadius = Math.Max(radius, Math.Max(targetWidth, targetHeight) * 0.5f);
            // This flag is 1 only for raw video, where it adds 0.20 to the default temporal
            // stability below.
            var shade = sourceProfile == SceneDirectorEffectSourceProfile.RawVideo ? 1f : 0f;
            // The caption flag is also raised when CaptionRisk is above 0.50 while the risk
            // profile is something else. That happens when a risk code is forced, or when the risk
            // falls between 0.50 and ResolveRisk's 0.62 threshold.
            var captionSensitive = riskProfile == SceneDirectorEffectRiskProfile.CaptionSensitive || estimate.CaptionRisk > 0.50f ? 1f : 0f;
            var outsideVideo = riskProfile == SceneDirectorEffectRiskProfile.MostlyOutside ? 1f : 0f;
            var highMotion = riskProfile == SceneDirectorEffectRiskProfile.HighMotion ? 1f : 0f;
            // The value is 0 at a safe radius of 0.18 or less and reaches 1 at 0.62. For example,
            // a safe radius of 0.25 gives 0.07 / 0.44 ≈ 0.159.
            var wideAreaNorm = Clamp01((safeAreaRadius - 0.18f) / 0.44f);
            // Each influence is a profile default scaled by a factor near 1 taken from estimate
            // scores, and it is not clamped yet. For example, AmplifyExistingEnergy with
            // FeatureSupport 0.5 gives 0.86 × (0.76 + 0.18) ≈ 0.808.
            var featureResponse = DefaultFeatureResponse(intent) * (0.76f + estimate.FeatureSupport * 0.36f);
            var lightInfluence = DefaultLightInfluence(integrationProfile) * (0.88f + estimate.BrightLineScore * 0.22f - highMotion * 0.10f);
            var shadowInfluence = DefaultShadowInfluence(integrationProfile) * (0.82f + estimate.EdgeEnergy * 0.18f + wideAreaNorm * 0.08f);
            var atmosphereInfluence = DefaultAtmosphereInfluence(integrationProfile) * (0.84f + estimate.MotionEnergy * 0.18f);
            var distortionInfluence = DefaultDistortionInfluence(integrationProfile) * (0.84f + estimate.TargetStability * 0.22f - estimate.CutRisk * 0.18f);

            // A stored key replaces the computed default. Stored and computed values alike pass
            // through Clamp01, so an override of 1.4 becomes 1.
            featureResponse = Resolve01(values, "sdFeatureResponse", featureResponse);
            lightInfluence = Resolve01(values, "sdLightInfluence", lightInfluence);
            shadowInfluence = Resolve01(values, "sdShadowInfluence", shadowInfluence);
            atmosphereInfluence = Resolve01(values, "sdAtmosphereInfluence", atmosphereInfluence);
            distortionInfluence = Resolve01(values, "sdDistortionInfluence", distortionInfluence);
            // This runs after the lightInfluence override has been applied, so overriding the
            // light also shifts the default highlight tame.
            var highlightTame = Resolve01(values, "sdHighlightTame", 0.22f + lightInfluence * 0.16f + estimate.LumaRange * 0.12f + captionSensitive * 0.16f);
            // The ternary binds the whole sum, so a caption-sensitive target gets a flat 0.72.
            // Otherwise the value is 0.18 + risk × 0.36; for example, risk 0.4 gives 0.324.
            var captionAvoidance = Resolve01(values, "sdCaptionAvoidance", captionSensitive > 0f ? 0.72f : 0.18f + estimate.CaptionRisk * 0.36f);
            // The locality default starts at 0.84 and shrinks for wide, outside or high-motion
            // targets. For example, a fully wide area that is mostly outside gives 0.84 − 0.22 −
            // 0.18 = 0.44.
            var localityLimit = Resolve01(values, "sdLocalityLimit", 0.84f - wideAreaNorm * 0.22f - outsideVideo * 0.18f - highMotion * 0.08f);
            // Raw video and a stable target raise the default, while cut risk lowers it. For
            // example, raw video with stability 0.5 and cut risk 0 gives 0.48 + 0.20 + 0.16 =
            // 0.84.
            var temporalStability = Resolve01(values, "sdTemporalStability", 0.48f + shade * 0.20f + estimate.TargetStability * 0.32f - estimate.CutRisk * 0.12f);

            return new SceneDirectorEffectApplicationContract(
                intent,
                anchorMode,
                integrationProfile,
                sourceProfile,
                riskProfile,
                featureResponse,
                lightInfluence,
                shadowInfluence,
                atmosphereInfluence,
                distortionInfluence,
                highlightTame,
                captionAvoidance,
                localityLimit,
                temporalStability);
        }

        private static SceneDirectorEffectApplicationIntent ResolveIntent(string effectId, Dictionary<string, double> values)
        {
            // A missing key yields −1 and falls through to the id checks. A stored value is
            // rounded, so 2.6 becomes code 3, and codes outside 0..7 are ignored.
            var explicitCode = (int)Math.Round(Resolve(values, "sdApplicationIntent", -1d));
            if (explicitCode >= 0 && explicitCode <= 7)
            {
                return (SceneDirectorEffectApplicationIntent)explicitCode;
            }

            // Ids must match exactly apart from letter case. Any other id yields Unknown, which
            // DefaultFeatureResponse maps to 0.58.
            if (EqualsId(effectId, "VS|SD.Local.PowerSurge")) return SceneDirectorEffectApplicationIntent.AmplifyExistingEnergy;
            if (EqualsId(effectId, "VS|SD.Local.RevealPulse")) return SceneDirectorEffectApplicationIntent.RevealFocus;
            if (EqualsId(effectId, "VS|SD.Local.UnstableLight")) return SceneDirectorEffectApplicationIntent.UnstableLight;
            if (EqualsId(effectId, "VS|SD.Local.OminousPulse")) return SceneDirectorEffectApplicationIntent.AtmospherePressure;
            if (EqualsId(effectId, "VS|SD.Local.DustBurst")) return SceneDirectorEffectApplicationIntent.DustImpact;
            if (EqualsId(effectId, "VS|SD.Ambient.Dust")) return SceneDirectorEffectApplicationIntent.AtmospherePressure;
            if (EqualsId(effectId, "VS|SD.Ambient.HeatHaze")) return SceneDirectorEffectApplicationIntent.AtmospherePressure;
            if (EqualsId(effectId, "VS|SD.Ambient.FrostLens")) return SceneDirectorEffectApplicationIntent.AtmospherePressure;
            if (EqualsId(effectId, "VS|SD.Ambient.Wind")) return SceneDirectorEffectApplicationIntent.AtmospherePressure;
            if (EqualsId(effectId, "VS|SD.Local.AttentionSweep")) return SceneDirectorEffectApplicationIntent.GuideAttention;

            return SceneDirectorEffectApplicationIntent.Unknown;
        }

        private static SceneDirectorEffectIntegrationProfile ResolveIntegrationProfile(
            string effectId,
            SceneDirectorEffectApplicationIntent intent,
            Dictionary<string, double> values = null)
        {
            // Explicit codes 0..5 are used as-is, after the same rounding as the intent code.
            var explicitCode = (int)Math.Round(Resolve(values, "sdIntegrationProfile", -1d));
            if (explicitCode >= 0 && explicitCode <= 5)
            {
                return (SceneDirectorEffectIntegrationProfile)explicitCode;
            }

            // The intent test lets a forced sdApplicationIntent choose Energy or Reveal even for
            // an id that is not listed. Energy is checked before Reveal.
            if (EqualsId(effectId, "VS|SD.Local.PowerSurge") ||
                intent == SceneDirectorEffectApplicationIntent.AmplifyExistingEnergy)
            {
                return SceneDirectorEffectIntegrationProfile.Energy;
            }

            if (EqualsId(effectId, "VS|SD.Local.RevealPulse") ||
                intent == SceneDirectorEffectApplicationIntent.RevealFocus)
            {
                return SceneDirectorEffectIntegrationProfile.Reveal;
            }

            if (EqualsId(effectId, "VS|SD.Local.DustBurst")) return SceneDirectorEffectIntegrationProfile.Dust;
            if (EqualsId(effectId, "VS|SD.Ambient.Dust")) return SceneDirectorEffectIntegrationProfile.Dust;
            if (EqualsId(effectId, "VS|SD.Ambient.HeatHaze") ||
                EqualsId(effectId, "VS|SD.Ambient.FrostLens") ||
                EqualsId(effectId, "VS|SD.Ambient.Wind")) return SceneDirectorEffectIntegrationProfile.Atmosphere;
            if (EqualsId(effectId, "VS|SD.Local.AttentionSweep")) return SceneDirectorEffectIntegrationProfile.Attention;
            if (EqualsId(effectId, "VS|SD.Local.OminousPulse")) return SceneDirectorEffectIntegrationProfile.Atmosphere;

            // This fallback covers UnstableLight, which has no case of its own, and every unlisted
            // id.
            return SceneDirectorEffectIntegrationProfile.LocalLight;
        }

        private static SceneDirectorEffectSourceProfile ResolveSourceProfile(Dictionary<string, double> values)
        {
            var explicitCode = (int)Math.Round(Resolve(values, "sdSourceProfile", -1d));
            if (explicitCode >= 0 && explicitCode <= 2)
            {
                return (SceneDirectorEffectSourceProfile)explicitCode;
            }

            // Either flag above 0.5 marks the source as raw video.
            if (Resolve(values, "videoSourceMode", 0d) > 0.5d ||
                Resolve(values, "sceneDirectorVideoSourceFinalBaseMotion", 0d) > 0.5d)
            {
                return SceneDirectorEffectSourceProfile.RawVideo;
            }

            return SceneDirectorEffectSourceProfile.ImageStory;
        }

        private static SceneDirectorEffectRiskProfile ResolveRisk(
            Dictionary<string, double> values,
            float targetKind,
            float targetWidth,
            float targetHeight,
            float radius,
            SceneDirectorEffectSourceProfile source,
            SceneDirectorLightweightIntelligenceSnapshot intelligence)
        {
            var explicitCode = (int)Math.Round(Resolve(values, "sdRiskProfile", -1d));
            if (explicitCode >= 0 && explicitCode <= 4)
            {
                return (SceneDirectorEffectRiskProfile)explicitCode;
            }

            // Risks are checked in order: caption, then mostly outside, then high motion, then
            // wide area. The first match wins, so a caption-risky target is never classed as
            // HighMotion.
            if (Resolve(values, "captionRisk", 0d) > 0.5d ||
                Resolve(values, "sdCaptionRisk", 0d) > 0.5d ||
                intelligence.CaptionRisk > 0.62f)
            {
                return SceneDirectorEffectRiskProfile.CaptionSensitive;
            }

            var safeAreaRadius = Math.Max(radius, Math.Max(targetWidth, targetHeight) * 0.5f);
            if (Resolve(values, "sceneDirectorMostlyOutsideVideo", 0d) > 0.5d)
            {
                return SceneDirectorEffectRiskProfile.MostlyOutside;
            }

            // HighMotion only applies to raw video. An image story with high motion energy falls
            // through to the later checks.
            if (source == SceneDirectorEffectSourceProfile.RawVideo && intelligence.MotionEnergy > 0.62f)
            {
                return SceneDirectorEffectRiskProfile.HighMotion;
            }

            // Wide area needs both a target kind of at least 1.5 and a safe radius above 0.42. For
            // example, width 0.9 gives 0.45 and qualifies.
            if (targetKind >= 1.5f && safeAreaRadius > 0.42f)
            {
                return SceneDirectorEffectRiskProfile.WideArea;
            }

            return SceneDirectorEffectRiskProfile.Normal;
        }

        private static SceneDirectorEffectAnchorMode ResolveAnchor(
            string effectId,
            SceneDirectorEffectApplicationIntent intent,
            float targetKind,
            SceneDirectorLightweightIntelligenceSnapshot intelligence,
            Dictionary<string, double> values = null)
        {
            // The anchor changes only through an explicit code from 0 to 4. In every other case
            // the result is Target.
            var explicitCode = (int)Math.Round(Resolve(values, "sdAnchorMode", -1d));
            if (explicitCode >= 0 && explicitCode <= 4)
            {
                return (SceneDirectorEffectAnchorMode)explicitCode;
            }

            return SceneDirectorEffectAnchorMode.Target;
        }

        private static float DefaultFeatureResponse(SceneDirectorEffectApplicationIntent intent)
        {
            return intent switch
            {
                SceneDirectorEffectApplicationIntent.AmplifyExistingEnergy => 0.86f,
                SceneDirectorEffectApplicationIntent.RevealFocus => 0.72f,
                SceneDirectorEffectApplicationIntent.GuideAttention => 0.68f,
                SceneDirectorEffectApplicationIntent.DustImpact => 0.46f,
                _ => 0.58f
            };
        }

        private static float DefaultLightInfluence(SceneDirectorEffectIntegrationProfile profile)
        {
            return profile switch
            {
                SceneDirectorEffectIntegrationProfile.Energy => 0.82f,
                SceneDirectorEffectIntegrationProfile.Reveal => 0.58f,
                SceneDirectorEffectIntegrationProfile.Attention => 0.48f,
                SceneDirectorEffectIntegrationProfile.Dust => 0.24f,
                _ => 0.42f
            };
        }

        private static float DefaultShadowInfluence(SceneDirectorEffectIntegrationProfile profile)
        {
            return profile switch
            {
                SceneDirectorEffectIntegrationProfile.Atmosphere => 0.70f,
                SceneDirectorEffectIntegrationProfile.Dust => 0.54f,
                SceneDirectorEffectIntegrationProfile.Energy => 0.34f,
                _ => 0.28f
            };
        }

        private static float DefaultAtmosphereInfluence(SceneDirectorEffectIntegrationProfile profile)
        {
            return profile switch
            {
                SceneDirectorEffectIntegrationProfile.Dust => 0.74f,
                SceneDirectorEffectIntegrationProfile.Atmosphere => 0.66f,
                SceneDirectorEffectIntegrationProfile.Energy => 0.38f,
                _ => 0.30f
            };
        }

        /// <summary>
        /// The Energy profile gets three times the distortion of the other profiles.
        /// </summary>
        private static float DefaultDistortionInfluence(SceneDirectorEffectIntegrationProfile profile)
            => profile == SceneDirectorEffectIntegrationProfile.Energy ? 0.24f : 0.08f;

        private static bool EqualsId(string a, string b) =>
            string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A null dictionary or a missing key returns the fallback. A stored value is returned
        /// unchanged, even when it is out of range.
        /// </summary>
        private static double Resolve(Dictionary<string, double> values, string key, double fallback)
            => values != null && values.TryGetValue(key, out var v) ? v : fallback;

        private static float Resolve01(Dictionary<string, double> values, string key, float fallback)
            => Clamp01((float)Resolve(values, key, fallback));

        private static float Clamp01(float value)
            => value < 0f ? 0f : value > 1f ? 1f : value;
    }

    /// <summary>
    /// Writes the internal contract as stable parameters so GPU/runtime/diagnostics
    /// can inspect what the adapter was allowed to do.
    /// </summary>
    internal static class SceneDirectorEffectApplicationContractWriter
    {
        /// <summary>
        /// The dictionary must be non-null. Existing entries are overwritten, and the contract's
        /// version code is written alongside the other values.
        /// </summary>
        public static void WriteTo(
            Dictionary<string, double> values,
            SceneDirectorEffectApplicationContract contract)
        {
            values["sdApplicationContractVersion"] = contract.VersionCode;
            values["sdApplicationIntent"] = contract.IntentCode;
            values["sdAnchorMode"] = contract.AnchorModeCode;
            values["sdIntegrationProfile"] = contract.IntegrationProfileCode;
            values["sdSourceProfile"] = contract.SourceProfileCode;
            values["sdRiskProfile"] = contract.RiskProfileCode;
            values["sdFeatureResponse"] = contract.FeatureResponse;
            values["sdLightInfluence"] = contract.LightInfluence;
            values["sdShadowInfluence"] = contract.ShadowInfluence;
            values["sdAtmosphereInfluence"] = contract.AtmosphereInfluence;
            values["sdDistortionInfluence"] = contract.DistortionInfluence;
            values["sdHighlightTame"] = contract.HighlightTame;
            values["sdCaptionAvoidance"] = contract.CaptionAvoidance;
            values["sdLocalityLimit"] = contract.LocalityLimit;
            values["sdTemporalStability"] = contract.TemporalStability;
        }
    }
}
