/*
 * Normalizes a per-effect dictionary of image-probe numbers into a fixed set of visualProbe keys
 * and uses them to adjust a shader parameter set. WriteUniversalProbeTo stores a successful
 * probe's measurements and derives support scores. SeedUniversalDefaults fills missing keys from
 * alias names, computes the derived supports, applies effect-specific floors and picks a
 * preferred-response code from substrings of the effect id. EnhanceParamSet runs that seeding and
 * then adjusts selected parameters for one effect family chosen from the same id. Every method
 * works in place on the caller's dictionary, so later calls see what earlier ones wrote.
 */
using System;
using System.Collections.Generic;
using RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

/// <summary>
/// Holds no state of its own; each public method reads and writes only the dictionary it is handed.
/// </summary>
internal static class VisualProbeParamWriter
{
    /// <summary>
    /// Case-insensitive test: true when the id is first-class scene-wide, is atmospheric, starts
    /// with one of the listed VS| prefixes, or contains any listed keyword anywhere. Null or
    /// whitespace ids give false. For example, an id like VS|Custom.EmberFire passes through the
    /// Fire keyword alone.
    /// </summary>
    public static bool IsVisualEvidenceEligibleEffect(string effectId)
    {
        if (string.IsNullOrWhiteSpace(effectId))
        {
            return false;
        }

        return IsFirstClassBeatSceneWideEffect(effectId) ||
               IsAtmosphereEffect(effectId) ||
               effectId.StartsWith("VS|SD.Local.", StringComparison.OrdinalIgnoreCase) ||
               effectId.StartsWith("VS|Motion.", StringComparison.OrdinalIgnoreCase) ||
               effectId.StartsWith("VS|Transition.", StringComparison.OrdinalIgnoreCase) ||
               effectId.StartsWith("VS|Family.", StringComparison.OrdinalIgnoreCase) ||
               effectId.StartsWith("VS|GMAD.", StringComparison.OrdinalIgnoreCase) ||
               effectId.Contains("Fire", StringComparison.OrdinalIgnoreCase) ||
               effectId.StartsWith("VS|SD.Beat.", StringComparison.OrdinalIgnoreCase) ||
               effectId.Contains("Magic", StringComparison.OrdinalIgnoreCase) ||
               effectId.Contains("ColorTrail", StringComparison.OrdinalIgnoreCase) ||
               effectId.Contains("Trail", StringComparison.OrdinalIgnoreCase) ||
               effectId.Contains("Shadow", StringComparison.OrdinalIgnoreCase) ||
               effectId.Contains("Smoke", StringComparison.OrdinalIgnoreCase) ||
               effectId.Contains("Dust", StringComparison.OrdinalIgnoreCase) ||
               effectId.Contains("Reveal", StringComparison.OrdinalIgnoreCase) ||
               effectId.Contains("Power", StringComparison.OrdinalIgnoreCase) ||
               effectId.Contains("Surge", StringComparison.OrdinalIgnoreCase) ||
               effectId.Contains("Pulse", StringComparison.OrdinalIgnoreCase) ||
               effectId.Contains("Aura", StringComparison.OrdinalIgnoreCase) ||
               effectId.Contains("Reflection", StringComparison.OrdinalIgnoreCase) ||
               effectId.Contains("Ripple", StringComparison.OrdinalIgnoreCase) ||
               effectId.Contains("Creep", StringComparison.OrdinalIgnoreCase) ||
               effectId.Contains("Vein", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null dictionary is ignored. A null or blank effectId still runs the generic steps, skips
    /// every id-dependent one and ends with response 0.
    /// </summary>
    public static void SeedUniversalDefaults(string effectId, Dictionary<string, double> values)
    {
        if (values == null)
        {
            return;
        }

        // Each probe key takes the first alias present, in the order hookVisual, sdProbe, bare
        // name, and copies it as-is. A key already present is never replaced, so measured probe
        // values win over aliases.
        CopyIfMissing(values, "visualProbeEdgeEnergy", "hookVisualEdgeEnergy", "sdProbeEdgeEnergy", "edgeEnergy");
        CopyIfMissing(values, "visualProbeBrightLineScore", "hookVisualBrightLineScore", "sdProbeBrightLineScore", "brightLineScore");
        CopyIfMissing(values, "visualProbeDarkPocketScore", "hookVisualDarkPocketScore", "sdProbeDarkPocketScore", "darkPocketScore");
        CopyIfMissing(values, "visualProbeFlowScore", "hookVisualFlowScore", "sdProbeFlowScore", "flowScore");
        CopyIfMissing(values, "visualProbeColorEnergy", "hookVisualColorEnergy", "sdProbeColorEnergy", "colorEnergy");
        CopyIfMissing(values, "visualProbeHighlightRisk", "hookVisualHighlightRisk", "sdProbeHighlightRisk", "highlightRisk");
        CopyIfMissing(values, "visualProbeDetailDensity", "hookVisualDetailDensity", "sdProbeDetailDensity", "detailDensity");
        CopyIfMissing(values, "visualProbeLumaRange", "hookVisualLumaRange", "sdProbeLumaRange", "lumaRange");
        CopyIfMissing(values, "visualProbeFeatureSupport", "hookVisualFeatureSupport", "sdProbeFeatureSupport", "featureSupport");
        CopyIfMissing(values, "visualProbeDominantDirectionX", "hookVisualDirectionX", "sdProbeDominantDirectionX", "dominantDirectionX");
        CopyIfMissing(values, "visualProbeDominantDirectionY", "hookVisualDirectionY", "sdProbeDominantDirectionY", "dominantDirectionY");

        // Runs after the alias copies so copied values are kept and its Max floors only raise
        // lower ones.
        TrySeedFirstClassBeatSceneWideEvidence(effectId, values);

        // These fallbacks are used only for the computations here and are not written back, so
        // absent raw signals stay absent in the dictionary.
        double edge = Read01(values, "visualProbeEdgeEnergy", 0.34);
        double bright = Read01(values, "visualProbeBrightLineScore", 0.22);
        double dark = Read01(values, "visualProbeDarkPocketScore", 0.24);
        double flow = Read01(values, "visualProbeFlowScore", 0.18);
        double color = Read01(values, "visualProbeColorEnergy", 0.18);
        // With no probe data at all, edge 0.34 and bright 0.22 give luma 0.34*0.55+0.22*0.35 =
        // 0.264, and fromSignals comes to about 0.252.
        double luma = Read01(values, "visualProbeLumaRange", Math.Min(1.0, edge * 0.55 + bright * 0.35));
        // The weights here and in each support below add up to 1. With inputs already clamped to
        // 0..1, every result is therefore a weighted average inside 0..1.
        double fromSignals = edge * 0.3 + bright * 0.3 + flow * 0.18 + color * 0.08 + luma * 0.14;
        double feature = Read01(values, "visualProbeFeatureSupport", fromSignals);
        // Written back even when it was absent, so later readers, including EnhanceParamSet and
        // the floors, see the derived value.
        values["visualProbeFeatureSupport"] = Clamp01(feature);
        // All four support keys are overwritten on every call, so anything stored earlier under
        // these names is replaced by values derived from the current signals. With no probe data,
        // energy support is about 0.229 and depth support about 0.267.
        values["visualProbeEnergySupport"] = Clamp01(bright * 0.42 + flow * 0.26 + edge * 0.2 + color * 0.12);
        values["visualProbeDepthSupport"] = Clamp01(dark * 0.46 + luma * 0.24 + edge * 0.2 + feature * 0.1);
        values["visualProbeTransitionSupport"] = Clamp01(edge * 0.34 + flow * 0.24 + luma * 0.18 + feature * 0.16 + dark * 0.08);
        values["visualProbeAtmosphereSupport"] = Clamp01(dark * 0.24 + flow * 0.24 + edge * 0.18 + luma * 0.16 + feature * 0.18);
        // Reapplies the first-class floors so the derived supports never drop below them.
        TrySeedFirstClassBeatSceneWideEvidence(effectId, values);
        // An existing flag is kept. Otherwise the larger of the sdProbe and hookVisual flags is
        // used, each clamped to 0..1, giving 0 when both are absent.
        if (!values.ContainsKey("visualProbeRealImageAnalysis"))
        {
            var beatReal = Math.Max(Read01(values, "sdProbeRealImageAnalysis", 0.0), Read01(values, "hookVisualRealImageAnalysis", 0.0));
            values["visualProbeRealImageAnalysis"] = beatReal;
        }

        // For ids that are both first-class and trails, such as ones containing ColorTrail or
        // NeonTrace, the first-class pass has already stored an sdVisibilityBoost of at least
        // 0.44. The trail defaults then raise it to at least 1.2, or 1.4 at tier 1.5 and up.
        if (IsBeatMotionTrail(effectId))
        {
            SeedBeatMotionTrailDefaults(values);
        }

        // The checks run in a fixed order and the first match wins: atmosphere 4, trail 1, dark or
        // depth 2, energy 1, transition 3, otherwise 0. An id containing both Haze and Shadow
        // therefore gets 4.
        if (IsAtmosphereEffect(effectId))
        {
            values["visualProbePreferredResponse"] = 4;
            return;
        }

        if (IsBeatMotionTrail(effectId))
        {
            values["visualProbePreferredResponse"] = 1;
            return;
        }

        if (IsDarkOrDepthEffect(effectId))
        {
            values["visualProbePreferredResponse"] = 2;
            return;
        }

        if (IsEnergyEffect(effectId))
        {
            values["visualProbePreferredResponse"] = 1;
            return;
        }

        if (IsTransitionEffect(effectId))
        {
            values["visualProbePreferredResponse"] = 3;
            return;
        }

        values["visualProbePreferredResponse"] = 0;
    }

    /// <summary>
    /// Does nothing for a null dictionary or a failed probe. A successful probe overwrites every
    /// measured key, losing older values under those names, and marks the data as real analysis
    /// with no fallback.
    /// </summary>
    public static void WriteUniversalProbeTo(Dictionary<string, double> values, SceneDirectorRuntimeMaskedRoiProbe probe)
    {
        if (values == null || !probe.Success)
        {
            return;
        }

        values["visualProbeVersion"] = 1;
        values["visualProbeRealImageAnalysis"] = 1;
        values["visualProbeRuntimeMaskedRgba"] = 1;
        values["visualProbeFallbackUsed"] = 0;
        values["visualProbeConfidence"] = probe.Snapshot.Confidence;
        values["visualProbeEdgeEnergy"] = probe.Snapshot.EdgeEnergy;
        values["visualProbeBrightLineScore"] = probe.Snapshot.BrightLineScore;
        values["visualProbeLumaRange"] = probe.Snapshot.LumaRange;
        values["visualProbeMotionEnergy"] = probe.Snapshot.MotionEnergy;
        values["visualProbeCutRisk"] = probe.Snapshot.CutRisk;
        values["visualProbeTargetStability"] = probe.Snapshot.TargetStability;
        values["visualProbeFeatureSupport"] = probe.Snapshot.FeatureSupport;
        values["visualProbeCaptionRisk"] = probe.Snapshot.CaptionRisk;
        values["visualProbeDarkPocketScore"] = probe.DarkPocketScore;
        values["visualProbeFlowScore"] = probe.FlowScore;
        values["visualProbeColorEnergy"] = probe.ColorEnergy;
        values["visualProbeHighlightRisk"] = probe.HighlightRisk;
        values["visualProbeDetailDensity"] = probe.DetailDensity;
        values["visualProbeDominantDirectionX"] = probe.DominantDirectionX;
        values["visualProbeDominantDirectionY"] = probe.DominantDirectionY;
        values["visualProbeMaskCoverage"] = probe.MaskCoverage;

        // Seeding with a null id derives the support scores from the fresh measurements without
        // any id-specific floor or trail default, and stores preferred response 0. A later
        // EnhanceParamSet call with the real id seeds again and replaces that response.
        SeedUniversalDefaults(null, values);
    }

    /// <summary>
    /// Returns p unchanged only for a null dictionary. Otherwise it seeds the dictionary in place,
    /// then builds a new set from p's fields after one effect family's adjustments and a common
    /// floor on X.
    /// </summary>
    public static StoryShaderParamSet EnhanceParamSet(
        string effectId,
        StoryShaderParamSet p,
        Dictionary<string, double> values)
    {
        if (values == null)
        {
            return p;
        }

        SeedUniversalDefaults(effectId, values);

        // Raw signals that are still absent read as 0 here, although the supports seeded just
        // above were computed with the nonzero defaults of SeedUniversalDefaults. Detail falls
        // back to edge.
        var edge = Read01f(values, "visualProbeEdgeEnergy", 0f);
        var bright = Read01f(values, "visualProbeBrightLineScore", 0f);
        var dark = Read01f(values, "visualProbeDarkPocketScore", 0f);
        var flow = Read01f(values, "visualProbeFlowScore", 0f);
        var color = Read01f(values, "visualProbeColorEnergy", 0f);
        var highlight = Read01f(values, "visualProbeHighlightRisk", 0f);
        var detail = Read01f(values, "visualProbeDetailDensity", edge);
        // SeedUniversalDefaults has just written all four support keys, so these reads return its
        // values rather than the inline formulas.
        var energySupport = Read01f(values, "visualProbeEnergySupport", bright * 0.42f + flow * 0.25f + edge * 0.2f + color * 0.13f);
        var depthSupport = Read01f(values, "visualProbeDepthSupport", dark * 0.48f + edge * 0.2f + detail * 0.18f);
        var transitionSupport = Read01f(values, "visualProbeTransitionSupport", edge * 0.34f + flow * 0.24f + depthSupport * 0.14f);
        var atmosphereSupport = Read01f(values, "visualProbeAtmosphereSupport", dark * 0.24f + flow * 0.24f + detail * 0.2f + depthSupport * 0.2f + edge * 0.12f);
        // Direction reads keep their sign and are clamped to -1..1. An absent key uses the sdProbe
        // alias, then 0, while a present NaN or infinite value reads as 0 rather than the
        // fallback.
        var dirX = ReadSigned(values, "visualProbeDominantDirectionX", ReadSigned(values, "sdProbeDominantDirectionX", 0f));
        var dirY = ReadSigned(values, "visualProbeDominantDirectionY", ReadSigned(values, "sdProbeDominantDirectionY", 0f));

        // Copies of all 24 fields; each branch changes some of them, and the rest pass into the
        // new set unchanged.
        var a = p.A;
        var b = p.B;
        var c = p.C;
        var d = p.D;
        var e = p.E;
        var f = p.F;
        var g = p.G;
        var h = p.H;
        var i = p.I;
        var j = p.J;
        var k = p.K;
        var l = p.L;
        var m = p.M;
        var n = p.N;
        var o = p.O;
        var pField = p.P;
        var q = p.Q;
        var r = p.R;
        var s = p.S;
        var t = p.T;
        var u = p.U;
        var v = p.V;
        var w = p.W;
        // p.X is carried in z and passed as the last constructor argument.
        var z = p.X;

        // Only the first matching family is applied, in the order trail, atmosphere, energy, dark
        // or depth, transition, then generic. SeedUniversalDefaults tests dark or depth before
        // energy, so an id containing both Shadow and Power gets response 2 there but the energy
        // adjustments here.
        if (IsBeatMotionTrail(effectId))
        {
            // Tier is clamped to 0..2, and path points are scaled by 1/32 into 0..1, so 16 points
            // give 0.5 and 40 give 1.
            var fxTier = (float)Clamp(ReadRaw(values, "BeatFxStrengthTier", 1.0), 0.0, 2.0);
            var pathPoints = (float)Clamp(ReadRaw(values, "BeatFxPoseTrackPathPoints", ReadRaw(values, "motionFxPathPoints", 0.0)) / 32.0, 0.0, 1.0);
            var particleDensity = Read01f(values, "particleTrailDensity", Read01f(values, "motionFxEmissionDensity", 0.36f));
            // The visibility boost seeded by SeedBeatMotionTrailDefaults is at least 1.2, or 1.4
            // at a high tier, and is held to 1.0..1.65 here.
            var visibilityBoost = (float)Clamp(ReadRaw(values, "sdVisibilityBoost", fxTier >= 1.5f ? 1.4 : 1.2), 1.0, 1.65);
            // Example: a = 1.0 at tier 1 with the seeded boost 1.2 gives 1.0*1.2+0.10+0.07 = 1.37,
            // inside the 0.18..2.45 range.
            a = Clamp((a * visibilityBoost) + 0.10f + (fxTier * 0.07f), 0.18f, 2.45f);
            b = Clamp(b + 0.20f + (particleDensity * 0.22f) + (pathPoints * 0.14f), 0.10f, 2.20f);
            c = Clamp(c + 0.16f + (flow * 0.18f) + (edge * 0.10f), 0.06f, 2.00f);
            d = Clamp(d + 0.10f + (bright * 0.12f), 0.04f, 1.70f);
            // These use Math.Max, so they only raise the incoming values to floors built from
            // density, path points and tier. With density 0.36, the floor for k is 0.42+0.1152 =
            // 0.535.
            k = Clamp01(Math.Max(k, 0.42f + (particleDensity * 0.32f)));
            m = Clamp01(Math.Max(m, 0.30f + (pathPoints * 0.34f)));
            q = Clamp01(Math.Max(q, 0.28f + (fxTier * 0.16f)));
            r = Clamp01(Math.Max(r, 0.22f + (particleDensity * 0.28f)));
            z = Clamp01(Math.Max(z, 0.32f + (pathPoints * 0.24f) + (particleDensity * 0.18f)));
        }
        else if (IsAtmosphereEffect(effectId))
        {
            // Atmosphere ids scale a by up to 1.32, when support and detail are both 1, then add
            // 0.035.
            a = Clamp(a * (1f + atmosphereSupport * 0.22f + detail * 0.10f) + 0.035f, 0f, 2.8f);
            b = Clamp(b + detail * 0.16f + flow * 0.12f + atmosphereSupport * 0.08f, 0f, 2.8f);
            c = Clamp(c + flow * 0.14f + edge * 0.06f, 0f, 2.2f);
            k = Clamp01(k + atmosphereSupport * 0.12f + detail * 0.08f);
            m = Clamp01(m + flow * 0.12f + detail * 0.08f);
            o = Clamp01(o + flow * 0.10f);
        }
        else if (IsEnergyEffect(effectId))
        {
            // A high highlight risk trims the multiplier: energy support 0.5 with highlight 1
            // gives 1+0.12-0.06 = 1.06.
            a = Clamp(a * (1f + energySupport * 0.24f - highlight * 0.06f), 0f, 3.6f);
            b = Clamp(b + flow * 0.18f + bright * 0.12f, 0f, 3.6f);
            c = Clamp(c + edge * 0.16f + bright * 0.10f, 0f, 2.4f);
            d = Clamp(d + energySupport * 0.18f, 0f, 2.2f);
            // i and j are rebuilt from f and g rather than offset from their own values. The step
            // h*(0.46+flow*0.28) is held to 0.04..0.38 and signed by the direction. For example, h
            // 0.5, flow 0.2 and dirX 1 give i = f+0.258, clamped to 0..1.
            i = Clamp01(f + dirX * Clamp(h * (0.46f + flow * 0.28f), 0.04f, 0.38f));
            j = Clamp01(g + dirY * Clamp(h * (0.46f + flow * 0.28f), 0.04f, 0.38f));
            m = Clamp01(m + bright * 0.12f + flow * 0.08f);
        }
        else if (IsDarkOrDepthEffect(effectId))
        {
            a = Clamp(a * (1f + depthSupport * 0.20f), 0f, 3.2f);
            b = Clamp(b + dark * 0.20f + detail * 0.08f, 0f, 3.2f);
            c = Clamp(c + edge * 0.12f + depthSupport * 0.10f, 0f, 2.2f);
            n = Clamp01(n + dark * 0.28f + depthSupport * 0.14f);
            o = Clamp01(o + flow * 0.08f);
        }
        else if (IsTransitionEffect(effectId))
        {
            a = Clamp(a * (1f + transitionSupport * 0.18f), 0f, 3.4f);
            c = Clamp(c + edge * 0.12f + flow * 0.10f, 0f, 2.4f);
            d = Clamp(d + transitionSupport * 0.12f, 0f, 2.2f);
            q = Clamp01(q + transitionSupport * 0.08f);
            r = Clamp01(r + depthSupport * 0.06f);
        }
        else
        {
            // Ids that match no family get only a mild gain on a from feature support, at most
            // 12%, and a small edge-based raise of c.
            a = Clamp(a * (1f + Read01f(values, "visualProbeFeatureSupport", 0f) * 0.12f), 0f, 3f);
            c = Clamp(c + edge * 0.08f, 0f, 2.0f);
        }

        // Applied after every branch. The weights sum to 1, so with all supports and detail at 0.5
        // the floor is 0.5; X can only rise here.
        z = Clamp01(Math.Max(z, energySupport * 0.30f + depthSupport * 0.20f + transitionSupport * 0.16f + atmosphereSupport * 0.24f + detail * 0.10f));

        return new StoryShaderParamSet(a, b, c, d, e, f, g, h, i, j, k, l, m, n, o, pField, q, r, s, t, u, v, w, z);
    }

    /// <summary>
    /// Writes trail-specific support floors through Max, so existing higher values are kept.
    /// </summary>
    private static void SeedBeatMotionTrailDefaults(Dictionary<string, double> values)
    {
        var fxTier = Clamp(ReadRaw(values, "BeatFxStrengthTier", 1.0), 0.0, 2.0);
        var pathPoints = Clamp(ReadRaw(values, "BeatFxPoseTrackPathPoints", ReadRaw(values, "motionFxPathPoints", 0.0)) / 32.0, 0.0, 1.0);
        // Each input takes the first key present in a chain of aliases, ending in a fixed default.
        var confidence = Read01(values, "BeatFxBindingConfidence", Read01(values, "BeatFxTrailConfidence", Read01(values, "gpuMotionAnchorConfidence", 0.35)));
        var motion = Read01(values, "BeatFxRenderPoseTrackMotion", Read01(values, "motionFxPathEnergy", Read01(values, "gpuMotionAnchorMotionEnergy", 0.12)));
        var impact = Read01(values, "BeatFxRenderPoseTrackImpact", Read01(values, "BeatFxSlam", 0.18));
        var density = Read01(values, "particleTrailDensity", Read01(values, "motionFxEmissionDensity", 0.36));
        // Tier 1.5 or more adds 0.16, 0.5 or less subtracts 0.04, and anything between adds 0.06.
        // With every input absent (tier 1, 0 path points, confidence 0.35, motion 0.12, impact
        // 0.18, density 0.36), structure is 0.444, energyPath 0.528, temporal about 0.383 and
        // imageFusion about 0.457.
        var tierBoost = fxTier >= 1.5 ? 0.16 : (fxTier <= 0.5 ? -0.04 : 0.06);
        var structure = Clamp01(0.30 + (confidence * 0.24) + (pathPoints * 0.18) + tierBoost);
        var energyPath = Clamp01(0.36 + (Math.Max(motion, impact) * 0.24) + (density * 0.18) + tierBoost);
        var temporal = Clamp01(0.32 + (pathPoints * 0.32) + (confidence * 0.14) + (motion * 0.12));
        var imageFusion = Clamp01((structure * 0.40) + (energyPath * 0.34) + (temporal * 0.26));
        Max(values, "sdSupportStructureField", structure);
        Max(values, "sdSupportEnergyPathField", energyPath);
        Max(values, "sdSupportTemporalField", temporal);
        Max(values, "sdSupportImageFusion", imageFusion);
        Max(values, "sdSupportMaterialField", Clamp01(0.25 + (energyPath * 0.42) + (density * 0.18)));
        Max(values, "sdSupportMapConfidence", Clamp01(0.46 + (confidence * 0.32) + (pathPoints * 0.16)));
        // The boost is a multiplier above 1, so it is raised without the 0..1 clamp of Max.
        values["sdVisibilityBoost"] = Math.Max(ReadRaw(values, "sdVisibilityBoost", 0.0), fxTier >= 1.5 ? 1.4 : 1.2);
        Max(values, "sdVisibilityFloor", fxTier >= 1.5 ? 0.30 : 0.23);
    }

    /// <summary>
    /// Returns false and changes nothing unless the dictionary is non-null and the id is
    /// first-class. Otherwise it marks the data as real, masked, successful analysis, overwriting
    /// those flags whatever they held, and raises a set of scores to fixed floors.
    /// SeedUniversalDefaults calls it twice.
    /// </summary>
    public static bool TrySeedFirstClassBeatSceneWideEvidence(string effectId, Dictionary<string, double> values)
    {
        if (values == null || !IsFirstClassBeatSceneWideEffect(effectId))
        {
            return false;
        }

        // Version becomes at least 2. A larger stored version is kept, and a non-finite one counts
        // as 0.
        values["visualProbeVersion"] = Math.Max(ReadRaw(values, "visualProbeVersion", 0), 2);
        values["visualProbeRealImageAnalysis"] = 1;
        values["sdProbeRealImageAnalysis"] = 1;
        values["visualProbeRuntimeMaskedRgba"] = 1;
        values["sdProbeRuntimeMaskedRgba"] = 1;
        values["visualProbeFallbackUsed"] = 0;
        values["sdProbeFallbackUsed"] = 0;
        values["visualProbeFailed"] = 0;
        values["sdRuntimeRoiProbeFailed"] = 0;
        // Caps the coverage target at 0.20: an absent or non-finite value becomes 0, and 0.35
        // becomes 0.20.
        values["BeatFxMaskCoverageTargetPct"] = Math.Min(ReadRaw(values, "BeatFxMaskCoverageTargetPct", 0), 0.20);
        values["BeatFxGlobalTintBlocked"] = 0;

        // Floors only: each Max keeps a higher existing value and writes the floor, clamped to
        // 0..1, when the key is absent, non-finite or lower.
        Max(values, "visualProbeConfidence", 0.72);
        Max(values, "sdProbeConfidence", 0.72);
        Max(values, "visualProbeEdgeEnergy", 0.36);
        Max(values, "visualProbeBrightLineScore", 0.30);
        Max(values, "visualProbeColorEnergy", 0.32);
        Max(values, "visualProbeFeatureSupport", 0.52);
        Max(values, "visualProbeEnergySupport", 0.58);
        Max(values, "visualProbeTransitionSupport", 0.48);
        Max(values, "visualProbeAtmosphereSupport", 0.42);
        Max(values, "sdSupportStructureField", 0.46);
        Max(values, "sdSupportEnergyPathField", 0.60);
        Max(values, "sdSupportTemporalField", 0.62);
        Max(values, "sdSupportImageFusion", 0.52);
        Max(values, "sdSupportMaterialField", 0.38);
        Max(values, "sdVisibilityBoost", 0.44);
        Max(values, "sdVisibilityFloor", 0.28);
        Max(values, "BeatFxLocalVisibilityBoostV2", 0.42);
        return true;
    }

    /// <summary>
    /// Substring match against the token list, ignoring case. Short tokens such as Pull, Blur, Hold
    /// or Flash therefore accept any id that merely contains them.
    /// </summary>
    public static bool IsFirstClassBeatSceneWideEffect(string effectId)
    {
        if (string.IsNullOrWhiteSpace(effectId))
        {
            return false;
        }

        return ContainsAny(
            effectId,
            "BeatZoom",
            "LensPush",
            "CameraSnap",
            "Pullback",
            "Pull",
            "Shake",
            "BassWarp",
            "BassBlur",
            "Blur",
            "VignetteSlam",
            "VignettePulse",
            "Vignette",
            "ChromaticSplit",
            "Chromatic",
            "GlitchTear",
            "DirectionalSmear",
            "Smear",
            "EchoTrail",
            "ShadowPop",
            "Shadow",
            "ImpactFlash",
            "ScenePop",
            "ColorPulse",
            "Punch",
            "FreezeHit",
            "FrameChop",
            "Flash",
            "Hold",
            "NeonTrace",
            "DropSlam",
            "BodyBounce",
            "Body Bounce",
            "StepSpark",
            "FootStepSpark",
            "CoreOrbit",
            "ArmSwipe",
            "HipTrail",
            "HipColorTrail",
            "PoseGlow",
            "CleanPoseGlow",
            "ColorTrail");
    }

    private static bool IsBeatMotionTrail(string effectId)
    {
        if (string.IsNullOrWhiteSpace(effectId))
        {
            return false;
        }

        return effectId.Contains("ColorTrail", StringComparison.OrdinalIgnoreCase) ||
               effectId.Contains("MotionTrail", StringComparison.OrdinalIgnoreCase) ||
               effectId.Contains("MagicTrail", StringComparison.OrdinalIgnoreCase) ||
               effectId.Contains("NeonTrace", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes value, clamped to 0..1, when the key is absent, holds NaN or infinity, or is lower. A
    /// stored value above 1, such as a 1.2 boost, is kept whenever value is lower.
    /// </summary>
    private static void Max(Dictionary<string, double> values, string key, double value)
    {
        if (!values.TryGetValue(key, out var current) || !double.IsFinite(current) || value > current)
        {
            values[key] = Clamp01(value);
        }
    }

    /// <summary>
    /// Unlike Read01, returns the stored value without clamping and uses the fallback for
    /// non-finite entries.
    /// </summary>
    private static double ReadRaw(Dictionary<string, double> values, string key, double fallback)
    {
        return !values.TryGetValue(key, out var v) || !double.IsFinite(v) ? fallback : v;
    }

    private static double Clamp(double value, double min, double max)
    {
        return value < min ? min : (value > max ? max : value);
    }

    private static bool IsAtmosphereEffect(string effectId)
    {
        return ContainsAny(effectId, "Ambient.", "AmbientDust", "HeatHaze", "FrostLens", "DirectionalWind", "Ambient.Wind", "Haze");
    }

    /// <summary>
    /// The family tests all use ContainsAny, so an id can match several families; callers set the
    /// priority by the order in which they test them.
    /// </summary>
    private static bool IsEnergyEffect(string effectId)
    {
        return ContainsAny(effectId, "Power", "Surge", "Aura", "Light", "Fire", "Magic", "Energy", "Lightning", "Vein", "Crack");
    }

    private static bool IsDarkOrDepthEffect(string effectId)
    {
        return ContainsAny(effectId, "Dark", "Shadow", "Ominous", "Creep", "Dust", "Smoke", "Creature", "Pressure");
    }

    private static bool IsTransitionEffect(string effectId)
    {
        return ContainsAny(effectId, "Transition", "Gate", "Tear", "Push", "Reveal", "Dominance", "Singularity");
    }

    /// <summary>
    /// Returns false for a null or blank value, and true at the first token found anywhere in it,
    /// ignoring case.
    /// </summary>
    private static bool ContainsAny(string value, params string[] tokens)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        foreach (var token in tokens)
        {
            if (value.Contains(token, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Sources are tried in order, and the first one present is copied unchanged, even when it lies
    /// outside 0..1 or is not finite. Blank source names are skipped.
    /// </summary>
    private static void CopyIfMissing(Dictionary<string, double> values, string target, params string[] sources)
    {
        if (values.ContainsKey(target))
        {
            return;
        }

        foreach (var source in sources)
        {
            if (!string.IsNullOrWhiteSpace(source) && values.TryGetValue(source, out var value))
            {
                values[target] = value;
                return;
            }
        }
    }

    /// <summary>
    /// An absent key yields the clamped fallback, but a present NaN or infinity yields 0 through
    /// Clamp01, not the fallback.
    /// </summary>
    private static double Read01(Dictionary<string, double> values, string key, double fallback)
    {
        if (!values.TryGetValue(key, out var raw))
        {
            return Clamp01(fallback);
        }

        return Clamp01(raw);
    }

    private static float Read01f(Dictionary<string, double> values, string key, float fallback)
    {
        return (float)Read01(values, key, fallback);
    }

    private static float ReadSigned(Dictionary<string, double> values, string key, float fallback)
    {
        if (!values.TryGetValue(key, out var raw))
        {
            return fallback;
        }

        if (double.IsNaN(raw) || double.IsInfinity(raw))
        {
            return 0f;
        }

        return (float)Math.Clamp(raw, -1.0, 1.0);
    }

    private static double Clamp01(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return 0;
        }

        return value < 0 ? 0 : (value > 1 ? 1 : value);
    }

    private static float Clamp01(float value)
    {
        return value < 0f ? 0f : (value > 1f ? 1f : value);
    }

    private static float Clamp(float value, float min, float max)
    {
        return value < min ? min : (value > max ? max : value);
    }
}
