/*
 * Adjusts a story shader parameter set for motion effects before rendering, and returns the set
 * unchanged for any other effect id. For motion ids, Apply fills the extended slots Q..X from the
 * incoming set or from named entries in the values dictionary, and replaces near-zero slots with
 * defaults. It then folds several probe readings into one risk score, derives a per-mode budget
 * from that score and scales the camera, blur, layer and parallax slots within fixed bounds.
 * ApplyProfile first overwrites the subject and extended slots from a depth profile and then runs
 * the same Apply path. Each motion call ends with a throttled log line of inputs, budgets and
 * outputs.
 */
using System;
using System.Collections.Generic;
using RalmeDor.Core.Infrastructure;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

internal static class MotionShaderQualityBridge
{
    private static readonly global::Serilog.ILogger Log = global::Serilog.Log.ForContext(typeof(MotionShaderQualityBridge));

    /// <summary>
    /// Every dictionary reading goes through Read01 or ReadSigned, so missing, blank-keyed or
    /// non-finite entries count as 0 and other values are clamped; a null dictionary therefore
    /// yields zero for all readings.
    /// </summary>
    public static StoryShaderParamSet Apply(
        string effectId,
        StoryShaderParamSet p,
        IDictionary<string, double> values)
    {
        // Null or blank ids fail IsMotionEffect and return the incoming set as is.
        if (!IsMotionEffect(effectId))
        {
            return p;
        }

        var deepMotionLike = IsDeepMotionLike(effectId);
        var modeValue = ReadMode(values);
        var modeLabel = ModeLabel(modeValue, deepMotionLike);
        // Max01 keeps the larger of the incoming slot and the first finite entry among the listed
        // keys, each clamped to 0..1; for example, p.Q 0.3 and paramQ 0.7 give 0.7, and if paramQ
        // is absent the next key is tried.
        var depthQ = Max01(p.Q, Read01(values, "paramQ", "gpuImageMotionDepthConfidence", "sharedShaderDataConfidence", "visualProbeDepthSupport"));
        var subjectR = Max01(p.R, Read01(values, "paramR", "gpuImageMotionSubjectLock", "sharedShaderSourcePreserving", "visualProbeTargetStability"));
        var layerS = Max01(p.S, Read01(values, "paramS", "gpuImageMotionLayerSeparation", "sdSupportDepthReliefField", "visualProbeDepthSupport"));
        // Signed parallax keeps the incoming slot whenever its magnitude exceeds 0.001, clamped to
        // -1..1; only a near-zero slot is replaced by the dictionary value.
        var parallaxT = PreferSigned(p.T, ReadSigned(values, "paramT", "gpuImageMotionParallaxX", "visualProbeDominantDirectionX"));
        var parallaxU = PreferSigned(p.U, ReadSigned(values, "paramU", "gpuImageMotionParallaxY", "visualProbeDominantDirectionY"));
        var farV = Max01(p.V, Read01(values, "paramV", "gpuImageMotionForegroundDepth", "sdSupportStructureField"));
        var midW = Max01(p.W, Read01(values, "paramW", "gpuImageMotionBackgroundDepth", "sdSupportDepthReliefField"));
        var backgroundX = Max01(p.X, Read01(values, "paramX", "gpuImageMotionAtmosphereDepth", "sdSupportAtmosphereField"));
        var horizonBias = Read01(values, "gpuImageMotionHorizonBias");
        var edgeDensity = Read01(values, "gpuImageMotionEdgeDensity");
        var centerConfidence = Read01(values, "gpuImageMotionCenterConfidence");
        var parallaxConfidence = Read01(values, "gpuImageMotionParallaxDirectionConfidence");
        var layerConfidence = Read01(values, "gpuImageMotionLayerConfidence");
        var heroLockStrength = Read01(values, "gpuImageMotionHeroLockStrength");
        var rawParallaxMagnitude = Read01(values, "gpuImageMotionRawParallaxMagnitude");
        var ghostRisk = Read01(values, "gpuImageMotionGhostRisk");
        var visualCaptionRisk = Read01(values, "visualProbeCaptionRisk", "sharedShaderCaptionRisk");
        var visualHighlightRisk = Read01(values, "visualProbeHighlightRisk");
        var visualComplexity = Read01(values, "visualProbeDetailDensity", "visualProbeEdgeEnergy");
        var sourcePreserving = Read01(values, "sharedShaderSourcePreserving");
        // Either flag above 0.5 marks the source as source-safe, which later narrows the camera
        // bounds and trims the blur slots.
        var sourceSafe = Read01(values, "sharedShaderQualityPolicyReady") > 0.5f || sourcePreserving > 0.5f;

        // A slot at or below 0.001 counts as absent and gets a fixed default, so the later scaling
        // starts from a nonzero value; depth confidence instead derives from visual probe
        // readings.
        if (depthQ <= 0.001f)
        {
            depthQ = DefaultDepthConfidence(effectId, values);
        }

        if (subjectR <= 0.001f)
        {
            subjectR = deepMotionLike ? 0.58f : 0.52f;
        }

        if (layerS <= 0.001f)
        {
            layerS = deepMotionLike ? 0.46f : 0.4f;
        }

        if (farV <= 0.001f)
        {
            farV = 0.34f;
        }

        if (midW <= 0.001f)
        {
            midW = 0.42f;
        }

        if (backgroundX <= 0.001f)
        {
            backgroundX = 0.14f;
        }

        // The score rises with risk: it is the larger of ghost risk and a weighted sum, in which
        // raw parallax below 0.38 also adds. Example: edge 0.5, detail 0.4, raw parallax 0.1,
        // ghost 0.2 and all others 0 give 0.15+0.1+0.1176=0.3676, which beats 0.2, so the action
        // is Allow.
        var visualCleanliness = Clamp01(Math.Max(
            ghostRisk,
            edgeDensity * 0.3f +
            visualComplexity * 0.25f +
            visualHighlightRisk * 0.15f +
            visualCaptionRisk * 0.14f +
            Math.Max(0f, 0.38f - rawParallaxMagnitude) * 0.42f +
            layerConfidence * 0.1f));
        var budget = ResolveBudget(modeValue, deepMotionLike, visualCleanliness, values);
        // The action label only goes to the log; the 0.82 threshold is also what cuts parallax
        // further below.
        var action = visualCleanliness > 0.82f
            ? "FallbackCleanCamera"
            : visualCleanliness > 0.65f
                ? "AutoTameStrong"
                : visualCleanliness > 0.48f
                    ? "AutoTameSoft"
                    : "Allow";
        var outputT = parallaxT;
        var outputU = parallaxU;

        // A deep-motion effect with almost no parallax and a score under 0.62 gets a small seeded
        // drift: T is negative when p.F is at least 0.5 and positive otherwise, and U is negative.
        // The seed is multiplied by budget.Parallax here and again in the next step.
        if (deepMotionLike && Math.Abs(outputT) + Math.Abs(outputU) < 0.006f && visualCleanliness < 0.62f)
        {
            outputT = (p.F >= 0.5f ? -0.032f : 0.032f) * budget.Parallax;
            outputU = -0.038f * budget.Parallax;
        }

        // The boost runs from 0.78 to 0.96 with direction confidence, and the result is clamped to
        // plus or minus the mode ceiling. Example: T 0.2, budget 0.3844 and confidence 0.5 give
        // 0.2*0.3844*0.87≈0.0669, which is under the mode 2 ceiling of 0.085.
        var parallaxDirectionBoost = 0.78f + parallaxConfidence * 0.18f;
        outputT = Clamp(outputT * budget.Parallax * parallaxDirectionBoost, -budget.ParallaxCeiling, budget.ParallaxCeiling);
        outputU = Clamp(outputU * budget.Parallax * parallaxDirectionBoost, -budget.ParallaxCeiling, budget.ParallaxCeiling);
        // At FallbackCleanCamera risk the parallax is cut to 42% after the ceiling clamp, so it
        // ends well inside the ceiling.
        if (visualCleanliness > 0.82f)
        {
            outputT *= 0.42f;
            outputU *= 0.42f;
        }

        // Center confidence raises the subject-lock floor to somewhere between 0.48 and 0.78, and
        // a hero lock raises it to at least the hero lock strength.
        if (centerConfidence > 0.001f)
        {
            subjectR = Clamp01(Math.Max(subjectR, 0.48f + centerConfidence * 0.3f));
        }

        if (heroLockStrength > 0.001f)
        {
            subjectR = Clamp01(Math.Max(subjectR, heroLockStrength));
        }

        // Risk pushes subject lock up by as much as 0.16, while the far and mid depths shrink with
        // risk; each slot is then clamped to a fixed range, and several of these ranges differ for
        // deep-motion effects.
        subjectR = Clamp01(subjectR + visualCleanliness * 0.16f);
        layerS = Clamp(layerS * budget.LayerBlend, deepMotionLike ? 0.24f : 0.18f, deepMotionLike ? 0.76f : 0.84f);
        farV = Clamp(farV * (0.92f - visualCleanliness * 0.18f), 0.20f, 0.82f);
        midW = Clamp(midW * (0.90f - visualCleanliness * 0.22f), 0.24f, 0.82f);
        backgroundX = Clamp(backgroundX * budget.MotionBlur, 0.06f, 0.72f);

        // A and B scale fully with CameraPush, but C only partly (0.86 + 0.14×push); L..N scale
        // with the blur budget, and M and N are reduced further by highlight and caption risk.
        var a = Clamp(p.A * budget.CameraPush, deepMotionLike ? 0.18f : 0.02f, deepMotionLike ? 0.94f : 1.18f);
        var b = Clamp(p.B * budget.CameraPush, 0.08f, deepMotionLike ? 0.96f : 1.26f);
        var c = Clamp(p.C * (0.86f + budget.CameraPush * 0.14f), 0.02f, deepMotionLike ? 0.42f : 0.62f);
        var l = Clamp01(p.L * budget.MotionBlur);
        var m = Clamp01(p.M * budget.MotionBlur * (1f - visualHighlightRisk * 0.18f));
        var n = Clamp01(p.N * budget.MotionBlur * (1f - visualCaptionRisk * 0.2f));

        if (sourceSafe)
        {
            a = Clamp(a, deepMotionLike ? 0.16f : 0.02f, deepMotionLike ? 0.82f : 1.08f);
            b = Clamp(b, 0.06f, deepMotionLike ? 0.86f : 1.14f);
            c = Clamp(c, 0.02f, deepMotionLike ? 0.36f : 0.54f);
            l = Clamp01(l * 0.86f);
            m = Clamp01(m * 0.82f);
            n = Clamp01(n * 0.78f);
        }

        // D..K, O and P pass through unchanged, so the subject and secondary slots set by
        // ApplyProfile survive.
        var adapted = new StoryShaderParamSet(
            a,
            b,
            c,
            p.D,
            p.E,
            p.F,
            p.G,
            p.H,
            p.I,
            p.J,
            p.K,
            l,
            m,
            n,
            p.O,
            p.P,
            depthQ,
            subjectR,
            layerS,
            outputT,
            outputU,
            farV,
            midW,
            backgroundX);

        // The log receives parallaxT/U before budget scaling, alongside the final T/U, so input
        // and output parallax can be compared.
        LogMotionPolicy(
            effectId,
            values,
            adapted,
            modeLabel,
            action,
            sourceSafe,
            visualCleanliness,
            parallaxT,
            parallaxU,
            rawParallaxMagnitude,
            horizonBias,
            edgeDensity,
            centerConfidence,
            parallaxConfidence,
            layerConfidence,
            budget.Parallax,
            budget.LayerBlend,
            budget.CameraPush,
            budget.MotionBlur,
            budget.ParallaxCeiling);

        return adapted;
    }

    /// <summary>
    /// A null or unusable profile falls straight through to Apply. Otherwise the profile supplies
    /// F..K and seeds Q..X, with its recommended scales already applied. Apply can still raise
    /// these through the dictionary, because Max01 keeps the larger value. Since F becomes
    /// profile.SubjectX, that value also picks the sign of any seeded T drift.
    /// </summary>
    public static StoryShaderParamSet ApplyProfile(
        string effectId,
        StoryShaderParamSet p,
        GpuImageMotionDepthProfile profile,
        IDictionary<string, double> values)
    {
        if (profile is null || !profile.IsUsable)
        {
            return Apply(effectId, p, values);
        }

        var profiled = new StoryShaderParamSet(
            p.A,
            p.B,
            p.C,
            p.D,
            p.E,
            profile.SubjectX,
            profile.SubjectY,
            profile.SubjectRadius,
            profile.SecondaryX,
            profile.SecondaryY,
            profile.SecondaryRadius,
            p.L,
            p.M,
            p.N,
            p.O,
            p.P,
            Math.Max(profile.Confidence, profile.CenterConfidence * 0.70f),
            Math.Max(profile.SubjectLock, profile.HeroLockStrength),
            Math.Clamp(profile.LayerSeparation * profile.RecommendedLayerBlendScale, 0.22f, 0.82f),
            profile.ParallaxX * profile.RecommendedParallaxScale,
            profile.ParallaxY * profile.RecommendedParallaxScale,
            Math.Clamp(profile.ForegroundDepth * (0.90f - profile.GhostRisk * 0.16f), 0.20f, 0.82f),
            Math.Clamp(profile.BackgroundDepth * (0.88f - profile.GhostRisk * 0.20f), 0.24f, 0.82f),
            profile.AtmosphereDepth * profile.RecommendedMotionBlurScale);
        return Apply(effectId, profiled, values);
    }

    /// <summary>
    /// The float parameter receives Apply's combined risk score. Modes 1..4 pick table values, and
    /// mode 0 depends on deep-motion. An override above 0.001 replaces only the first factor, so
    /// without one the mode value is squared. Example: mode 2, no override, risk 0.5, not
    /// deep-motion: 0.62*0.62*(1-0.23)≈0.296, which lies within 0.10..0.82.
    /// </summary>
    private static MotionBudget ResolveBudget(
        int mode,
        bool deepMotionLike,
        float ghostRisk,
        IDictionary<string, double> values)
    {
        var overrideParallax = Read01(values, "gpuImageMotionParallaxBudget");
        var overrideBlend = Read01(values, "gpuImageMotionLayerBlendBudget");
        var overrideCamera = Read01(values, "gpuImageMotionCameraPushBudget");
        var overrideBlur = Read01(values, "gpuImageMotionMotionBlurBudget");

        var mode0Parallax = mode switch
        {
            1 => 0.42f,
            2 => 0.62f,
            3 => 0.82f,
            4 => 0.70f,
            _ => deepMotionLike ? 0.68f : 0.48f,
        };
        var mode0Blend = mode switch
        {
            1 => 0.38f,
            2 => 0.58f,
            3 => 0.72f,
            4 => 0.62f,
            _ => deepMotionLike ? 0.58f : 0.46f,
        };
        var mode0Camera = mode switch
        {
            1 => 0.62f,
            2 => 0.82f,
            3 => 1.0f,
            4 => 0.78f,
            _ => 0.72f,
        };

        var parallax = Clamp((overrideParallax > 0.001f ? overrideParallax : mode0Parallax) * mode0Parallax * (1f - ghostRisk * (deepMotionLike ? 0.62f : 0.46f)), 0.10f, deepMotionLike ? 0.74f : 0.82f);
        var blend = Clamp((overrideBlend > 0.001f ? overrideBlend : mode0Blend) * mode0Blend * (1f - ghostRisk * 0.42f), 0.16f, deepMotionLike ? 0.68f : 0.76f);
        // Camera push may reach 1.0 only in mode 3; every other mode caps it at 0.86.
        var camera = Clamp((overrideCamera > 0.001f ? overrideCamera : mode0Camera) * mode0Camera * (1f - ghostRisk * 0.24f), 0.30f, mode == 3 ? 1.0f : 0.86f);
        // Blur has no mode table: it starts from the override or 0.72 and is reduced only by risk.
        var blur = Clamp((overrideBlur > 0.001f ? overrideBlur : 0.72f) * (1f - ghostRisk * 0.38f), 0.18f, 0.78f);
        // The ceiling depends on mode alone and is an absolute bound on the T/U outputs, not a
        // multiplier.
        var ceiling = mode switch
        {
            1 => 0.055f,
            2 => 0.085f,
            3 => 0.125f,
            4 => 0.095f,
            _ => 0.075f,
        };

        return new MotionBudget(parallax, blend, camera, blur, ceiling);
    }

    /// <summary>
    /// Values from 0.5 to 4.5 are rounded with Math.Round's default midpoint-to-even rule, so 0.5
    /// gives 0, 2.5 gives 2 and 4.5 gives 4; a missing entry or any other value gives 0.
    /// </summary>
    private static int ReadMode(IDictionary<string, double> values)
    {
        var modeF = Read(values, 0f, "sceneDirectorBaseMotionMode", "baseMotionQualityProfile");
        if (modeF >= 0.5f && modeF <= 4.5f)
        {
            return (int)Math.Round(modeF);
        }

        return 0;
    }

    /// <summary>
    /// Mode 0 is labeled DeepMotion for deep-motion ids, so the label alone does not reveal that no
    /// mode was set.
    /// </summary>
    private static string ModeLabel(int mode, bool deepMotionLike)
    {
        return mode switch
        {
            1 => "Smooth",
            2 => "Cinematic",
            3 => "MaxImpact",
            4 => "DeepMotion",
            _ => deepMotionLike ? "DeepMotion" : "Unknown",
        };
    }

    /// <summary>
    /// Matching ignores case: a prefix of VS|Motion. or the substring BaseMotion or DeepMotion
    /// anywhere in the id qualifies.
    /// </summary>
    private static bool IsMotionEffect(string? effectId)
    {
        return !string.IsNullOrWhiteSpace(effectId)
            && (effectId.StartsWith("VS|Motion.", StringComparison.OrdinalIgnoreCase)
                || effectId.Contains("BaseMotion", StringComparison.OrdinalIgnoreCase)
                || effectId.Contains("DeepMotion", StringComparison.OrdinalIgnoreCase)
                || effectId.Contains("DeepMotionFlow", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// This returns true for any non-blank id that contains DeepMotion, ignoring case.
    /// </summary>
    private static bool IsDeepMotionLike(string? effectId)
    {
        return !string.IsNullOrWhiteSpace(effectId)
            && (effectId.Contains("DeepMotion", StringComparison.OrdinalIgnoreCase)
                || effectId.Contains("BaseMotion.DeepMotion", StringComparison.OrdinalIgnoreCase)
                || string.Equals(effectId, "VS|Motion.DeepMotionFlow", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Depth confidence is the larger of 62% of visual confidence and 66% of depth support, and
    /// DeepMotionFlow gets a floor of 0.32. Example: visual 0.4 with no support gives 0.248, or
    /// 0.32 for that id.
    /// </summary>
    private static float DefaultDepthConfidence(string effectId, IDictionary<string, double> values)
    {
        var visual = Read01(values, "visualProbeConfidence", "sharedShaderDataConfidence");
        var visualDepthSupport = Read01(values, "visualProbeDepthSupport", "sdSupportDepthReliefField");
        var confidence = Math.Max(visual * 0.62f, visualDepthSupport * 0.66f);
        if (string.Equals(effectId, "VS|Motion.DeepMotionFlow", StringComparison.OrdinalIgnoreCase))
        {
            confidence = Math.Max(confidence, 0.32f);
        }

        return Clamp01(confidence);
    }

    private static void LogMotionPolicy(
        string effectId,
        IDictionary<string, double> values,
        StoryShaderParamSet p,
        string modeLabel,
        string action,
        bool sourceSafe,
        float ghostRisk,
        float tIn,
        float uIn,
        float rawParallax,
        float horizonBias,
        float edgeDensity,
        float centerConfidence,
        float parallaxConfidence,
        float layerConfidence,
        float parallaxBudget,
        float layerBudget,
        float cameraBudget,
        float blurBudget,
        float ceiling)
    {
        // The throttle key covers effect, mode label and a hash of the dictionary's key names.
        // Calls that differ only in values therefore share one key.
        var key = $"SD_BASE_MOTION_QUALITY|{effectId}|{modeLabel}|{StableHash(values)}";
        // The key and a 15-second span are passed to LogThrottle.ShouldLog, and the line is
        // written only when it returns true.
        if (!LogThrottle.ShouldLog(key, TimeSpan.FromSeconds(15), out _))
        {
            return;
        }

        Log.Information(
            "[SD_BASE_MOTION_QUALITY] Effect={Effect} Mode={Mode} Action={Action} SourceSafe={SourceSafe} GhostRisk={GhostRisk:0.###} RiskFactors=Edge:{EdgeDensity:0.###}|Layer:{LayerConfidence:0.###}|RawParallax:{RawParallax:0.###}|Center:{CenterConfidence:0.###} ParallaxIn=({TIn:0.###},{UIn:0.###}) ParallaxOut=({T:0.###},{U:0.###}) Budgets=Parallax:{ParallaxBudget:0.###},Layer:{LayerBudget:0.###},Camera:{CameraBudget:0.###},Blur:{BlurBudget:0.###},Ceiling:{Ceiling:0.###} DepthQ={Q:0.###} SubjectLock={R:0.###} LayerS={S:0.###} FG={V:0.###} BG={W:0.###} Atmosphere={X:0.###} Horizon={HorizonBias:0.###} ParallaxConfidence={ParallaxConfidence:0.###}",
            effectId ?? "<none>",
            modeLabel,
            action,
            sourceSafe,
            ghostRisk,
            edgeDensity,
            layerConfidence,
            rawParallax,
            centerConfidence,
            tIn,
            uIn,
            p.T,
            p.U,
            parallaxBudget,
            layerBudget,
            cameraBudget,
            blurBudget,
            ceiling,
            p.Q,
            p.R,
            p.S,
            p.V,
            p.W,
            p.X,
            horizonBias,
            parallaxConfidence);
    }

    /// <summary>
    /// Only key names are hashed, case-insensitively and in enumeration order; values never affect
    /// the result. The unchecked block lets the multiply wrap, and the remainder keeps the result
    /// in 0..99999. A null or empty dictionary gives 0.
    /// </summary>
    private static int StableHash(IDictionary<string, double>? values)
    {
        if (values is null || values.Count == 0)
        {
            return 0;
        }

        unchecked
        {
            var hash = 17;
            foreach (var key in values.Keys)
            {
                hash = hash * 31 + StringComparer.OrdinalIgnoreCase.GetHashCode(key ?? string.Empty);
            }

            return Math.Abs(hash % 100000);
        }
    }

    private static float Read01(IDictionary<string, double>? values, params string[] keys)
    {
        return Clamp01(Read(values, 0f, keys));
    }

    private static float ReadSigned(IDictionary<string, double>? values, params string[] keys)
    {
        return Clamp(Read(values, 0f, keys), -1f, 1f);
    }

    /// <summary>
    /// Keys are tried in order, and blank keys and non-finite entries are skipped so the next alias
    /// can answer. The first finite value is returned as a float; otherwise the fallback is
    /// returned.
    /// </summary>
    private static float Read(IDictionary<string, double>? values, float fallback, params string[] keys)
    {
        if (values is null)
        {
            return fallback;
        }

        foreach (var key in keys)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            if (values.TryGetValue(key, out var value) && double.IsFinite(value))
            {
                return (float)value;
            }
        }

        return fallback;
    }

    private static float Max01(float a, float b)
    {
        return Math.Max(Clamp01(a), Clamp01(b));
    }

    private static float PreferSigned(float current, float value)
    {
        return Math.Abs(current) > 0.001f
            ? Clamp(current, -1f, 1f)
            : value;
    }

    private static float Clamp01(float value)
    {
        return Clamp(value, 0f, 1f);
    }

    /// <summary>
    /// NaN and either infinity return min, not the nearest bound, so +∞ becomes the lower limit.
    /// </summary>
    private static float Clamp(float value, float min, float max)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return min;
        }

        return Math.Min(max, Math.Max(min, value));
    }

    /// <summary>
    /// Parallax, LayerBlend, CameraPush and MotionBlur are multipliers on slots, while
    /// ParallaxCeiling is the absolute bound on the T/U magnitude.
    /// </summary>
    private readonly record struct MotionBudget(float Parallax, float LayerBlend, float CameraPush, float MotionBlur, float ParallaxCeiling);
}
