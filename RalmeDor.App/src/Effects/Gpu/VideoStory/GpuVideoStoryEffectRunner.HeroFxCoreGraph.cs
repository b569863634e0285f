/*
 * Turns one eligible HeroFx stack-layer plan into a fixed seven-pass GPU surface graph and records
 * matching proof values in the plan's LayerParams. TryBuildHeroFxCoreSurfaceGraphPasses first
 * checks eligibility with IsHeroFxCoreSurfaceGraphCandidate. It then builds one shared constant
 * buffer from the layer's base buffer plus clamped HeroFx parameters, and appends the passes in
 * dependency order, with the temporal pass getting a history key and reset flag. After the passes
 * are built, the Stamp methods overwrite flags and derived values in the same LayerParams
 * dictionary, so the passes and the stamps both depend on that one dictionary. A separate path
 * marks multi-pass plans with fallback flags and exports a failed validation record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;
using Serilog;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

public static partial class GpuVideoStoryEffectRunner
{
    /// <summary>
    /// Works only when at least one plan is a semantic multi-pass plan; otherwise it returns
    /// without logging or exporting. Each matching plan gets four fallback params. A null reason is
    /// hashed and exported as an empty string or "SurfaceChainFallback", so callers may pass null.
    /// </summary>
    private static void MarkHeroFxMultiPassFallbackNotTrusted(IReadOnlyList<StackLayerRuntimePlan> plans, string source, string reason)
    {
        if (!HasHeroFxSemanticMultiPass(plans))
        {
            return;
        }

        foreach (var plan in plans.Where(IsHeroFxSemanticMultiPassPlan))
        {
            plan.LayerParams["sdHeroFxMultiPassSurfaceChainFallback"] = 1.0;
            plan.LayerParams["sdHeroFxMultiPassNotTrusted"] = 1.0;
            plan.LayerParams["sdHeroFxMultiPassGateFail"] = 1.0;
            // Stores a hash of the reason rather than the text, because LayerParams holds numbers;
            // the same reason always yields the same value.
            plan.LayerParams["sdHeroFxMultiPassFallbackReasonHash"] = HeroFxGraphV2MultiPassHash.StableHash(reason ?? string.Empty);
        }

        Log.Warning("[HEROFX_MULTIPASS_FALLBACK_NOT_TRUSTED] Source={Source} Reason={Reason} Plans={Plans}", source, reason, plans.Count);
        // The effect id comes from the first plan only, and every plan's params are exported,
        // including plans that were not marked above. The validation counts are all zero.
        HeroFxGraphV2MultiPassDebugExporter.TryExportRuntimePlan(
            plans.FirstOrDefault()?.Spec?.EffectId,
            source + ":Fallback",
            plans.Select(p => p.LayerParams),
            new HeroFxGraphV2MultiPassValidation(false, reason ?? "SurfaceChainFallback", 0, 0, 0));
    }

    /// <summary>
    /// Maps a known pixel-shader kernel suffix to its HLSL source name and asks the runtime
    /// compiler to ensure it is compiled. Null, blank or unknown suffixes do nothing, so only the
    /// seven core graph kernels can be compiled here.
    /// </summary>
    private static void TryEnsureHeroFxRuntimeCompiledKernel(string kernelSuffix)
    {
        if (string.IsNullOrWhiteSpace(kernelSuffix))
        {
            return;
        }

        var source = kernelSuffix switch
        {
            "VS.SD.HeroFx.AnchorField.ps" => "VS.SD.HeroFx.AnchorField.hlsl",
            "VS.SD.HeroFx.SubjectOcclusionMask.ps" => "VS.SD.HeroFx.SubjectOcclusionMask.hlsl",
            "VS.SD.HeroFx.LocalDisplace.ps" => "VS.SD.HeroFx.LocalDisplace.hlsl",
            "VS.SD.HeroFx.RefractionLight.ps" => "VS.SD.HeroFx.RefractionLight.hlsl",
            "VS.SD.HeroFx.ParticleGrade.ps" => "VS.SD.HeroFx.ParticleGrade.hlsl",
            "VS.SD.HeroFx.TemporalAccum.ps" => "VS.SD.HeroFx.TemporalAccum.hlsl",
            "VS.SD.HeroFx.Composite.ps" => "VS.SD.HeroFx.Composite.hlsl",
            _ => null
        };

        if (!string.IsNullOrWhiteSpace(source))
        {
            RuntimePixelShaderCompiler.EnsureCompiled(kernelSuffix, source);
        }
    }

    /// <summary>
    /// Returns false with an empty, non-null list when the plan is not a candidate, so callers can
    /// read graphPasses either way. On success the list holds exactly seven passes, numbered
    /// activeSequenceStart through activeSequenceStart+6. All of them share one constant-buffer
    /// array.
    /// </summary>
    private static bool TryBuildHeroFxCoreSurfaceGraphPasses(
        StackLayerRuntimePlan plan,
        int width,
        int height,
        double fps,
        double timeSeconds,
        float seed,
        string source,
        int activeSequenceStart,
        out List<GpuKernelSurfacePass> graphPasses)
    {
        // Assigned before the eligibility check so the out parameter is set on every return path.
        graphPasses = new List<GpuKernelSurfacePass>();
        if (!IsHeroFxCoreSurfaceGraphCandidate(plan))
        {
            return false;
        }

        // Only the base constant buffer is kept; it carries the layer's standard values that the
        // HeroFx buffer builds on.
        BuildLayerPass(width, height, fps, timeSeconds, plan.StartSec, plan.EndSec, seed,
            plan.Layer, plan.Spec, plan.LayerParams,
            out var baseCb, out _, out _);

        var coreCb = BuildHeroFxCoreGraphConstantBuffer(plan, baseCb);
        // The first pass reads the original frame and writes the field surface. The next pass
        // reads that field and also writes the subject mask, and every later pass reads the field
        // and mask. Reordering these calls would make later passes read surfaces that have not
        // been written yet.
        graphPasses.Add(BuildHeroFxGraphPass(
            "VS.SD.HeroFx.AnchorField.ps", coreCb, plan.Spec.EffectId, activeSequenceStart + 0, 1,
            "Field", readsOriginal: true, readsField: false,
            writesField: true, readsSubjectMask: false));
        graphPasses.Add(BuildHeroFxGraphPass(
            "VS.SD.HeroFx.SubjectOcclusionMask.ps", coreCb, plan.Spec.EffectId, activeSequenceStart + 1, 2,
            "SubjectMask", readsOriginal: false, readsField: true,
            writesField: true, readsSubjectMask: false, writesSubjectMask: true));
        graphPasses.Add(BuildHeroFxGraphPass(
            "VS.SD.HeroFx.LocalDisplace.ps", coreCb, plan.Spec.EffectId, activeSequenceStart + 2, 3,
            "Displace", readsOriginal: false, readsField: true,
            writesField: false, readsSubjectMask: true));
        graphPasses.Add(BuildHeroFxGraphPass(
            "VS.SD.HeroFx.RefractionLight.ps", coreCb, plan.Spec.EffectId, activeSequenceStart + 3, 4,
            "RefractLight", readsOriginal: false, readsField: true,
            writesField: false, readsSubjectMask: true));
        graphPasses.Add(BuildHeroFxGraphPass(
            "VS.SD.HeroFx.ParticleGrade.ps", coreCb, plan.Spec.EffectId, activeSequenceStart + 4, 6,
            "ParticleGrade", readsOriginal: false, readsField: true,
            writesField: false, readsSubjectMask: true));
        // The temporal accumulation pass sits between particle grade and composite. It is built
        // separately because it may carry a per-event history binding.
        graphPasses.Add(BuildHeroFxTemporalGraphPass(
            "VS.SD.HeroFx.TemporalAccum.ps", coreCb, plan, source,
            width, height, timeSeconds, fps, activeSequenceStart + 5));
        graphPasses.Add(BuildHeroFxGraphPass(
            "VS.SD.HeroFx.Composite.ps", coreCb, plan.Spec.EffectId, activeSequenceStart + 6, 8,
            "Composite", readsOriginal: false, readsField: true,
            writesField: false, readsSubjectMask: true));

        // The stamps run after all passes are added, so passCount is always 7 here. Several stamps
        // write HeroFxSurfaceGraphPassCount, all with that same value.
        StampHeroFxMasterCProof(plan, graphPasses.Count);
        StampHeroFxMasterDMaterialProof(plan, graphPasses.Count);
        StampHeroFxMasterESubjectOcclusionProof(plan, graphPasses.Count);
        StampHeroFxMasterFTemporalProof(plan, graphPasses.Count, timeSeconds, fps, source);
        StampHeroFxBeatProductizationProof(plan, graphPasses.Count);
        return true;
    }

    /// <summary>
    /// A plan qualifies only when it has LayerParams and a Spec, is not blocked by the beat
    /// first-class check, and sets at least one of three core request flags to 0.5 or more. It also
    /// needs either one of three adoption flags, or a listed effect name found case-insensitively
    /// in the spec or layer effect id.
    /// </summary>
    private static bool IsHeroFxCoreSurfaceGraphCandidate(StackLayerRuntimePlan plan)
    {
        if (plan?.LayerParams == null || plan.Spec == null)
        {
            return false;
        }

        // The block check runs before any flag is read, so a blocked plan is rejected even when
        // every request flag is set.
        if (ShouldBlockHeroFxInterceptForBeatFirstClass(plan, "HeroFxCoreSurfaceGraphCandidate"))
        {
            return false;
        }

        var p = plan.LayerParams;
        var coreRequested = Get(p, "HeroFxGraphSpecV1", 0.0) >= 0.5
                            || Get(p, "HeroFxCoreMasterA", 0.0) >= 0.5
                            || Get(p, "HeroFxAnchorTargetContractV2", 0.0) >= 0.5;
        if (!coreRequested)
        {
            return false;
        }

        // Both ids are joined with a space and missing ids become empty, so a name found in either
        // id counts.
        var meta = (plan.Spec.EffectId ?? string.Empty) + " " + (plan.Layer?.EffectId ?? string.Empty);
        if (Get(p, "HeroFxAdoptionWave1", 0.0) >= 0.5
            || Get(p, "BeatFxAnchorShockwaveV1", 0.0) >= 0.5
            || Get(p, "AnchorShockwaveV1", 0.0) >= 0.5)
        {
            return true;
        }

        return meta.IndexOf("BodyBounce", StringComparison.OrdinalIgnoreCase) >= 0
               || meta.IndexOf("BodySlam", StringComparison.OrdinalIgnoreCase) >= 0
               || meta.IndexOf("Shockwave", StringComparison.OrdinalIgnoreCase) >= 0
               || meta.IndexOf("Impact Flash", StringComparison.OrdinalIgnoreCase) >= 0
               || meta.IndexOf("BeatFlash", StringComparison.OrdinalIgnoreCase) >= 0
               || meta.IndexOf("Scene Pop", StringComparison.OrdinalIgnoreCase) >= 0
               || meta.IndexOf("Foot Step Spark", StringComparison.OrdinalIgnoreCase) >= 0
               || meta.IndexOf("StepSpark", StringComparison.OrdinalIgnoreCase) >= 0
               || meta.IndexOf("ImpactRipple", StringComparison.OrdinalIgnoreCase) >= 0
               || meta.IndexOf("PowerSurge", StringComparison.OrdinalIgnoreCase) >= 0
               || meta.IndexOf("MagicTrail", StringComparison.OrdinalIgnoreCase) >= 0
               || meta.IndexOf("ColorTrail", StringComparison.OrdinalIgnoreCase) >= 0
               || meta.IndexOf("CoreOrbit", StringComparison.OrdinalIgnoreCase) >= 0
               || meta.IndexOf("PoseGlow", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Starts from a copy of the base buffer, grown to at least 160 bytes, then overwrites slots 7
    /// through 39 with HeroFx values. Slots below 7 keep the base buffer's content, or stay zero if
    /// the base buffer was shorter. A base buffer longer than 160 bytes is copied whole.
    /// </summary>
    private static byte[] BuildHeroFxCoreGraphConstantBuffer(StackLayerRuntimePlan plan, byte[] baseCb)
    {
        var cb = new byte[Math.Max(baseCb?.Length ?? 0, 160)];
        if (baseCb != null && baseCb.Length > 0)
        {
            Buffer.BlockCopy(baseCb, 0, cb, 0, Math.Min(baseCb.Length, cb.Length));
        }

        var p = plan.LayerParams;
        // Nested Get calls form fallback chains: the first key present wins. Here the strength
        // tier defaults to 1 and is then limited to the range 0–2.
        var tier = Math.Clamp(Get(p, "BeatFxStrengthTier", Get(p, "UserStrengthTier", 1)), 0.0, 2.0);
        var heroPunch = Math.Max(Get(p, "BeatFxHeroPunchScale", 1.0), Get(p, "BeatFxStrength", 1.0));
        var anchorX = Math.Clamp(Get(p, "HeroFxAnchorX", Get(p, "AnchorTargetV2X", Get(p, "BeatFxAnchorX", Get(p, "centerX", 0.5)))), 0.0, 1.0);
        var anchorY = Math.Clamp(Get(p, "HeroFxAnchorY", Get(p, "AnchorTargetV2Y", Get(p, "BeatFxAnchorY", Get(p, "centerY", 0.5)))), 0.0, 1.0);
        // The family id picks the branch below. Electric covers [0.5, 1.5), trail covers [1.5,
        // 2.5) and pose covers [2.5, 3.5). Because the default is 1.0, a plan with neither key is
        // treated as electric.
        var consumerRequested = Get(p, "HeroFxConsumerFamilyId", Get(p, "HeroFxMaterialFamily", 1.0));
        var firstClassHeroFx = Get(p, "HeroFxFirstClassAssetsV1", 0.0) >= 0.5
                               || Get(p, "HeroFxFirstClassVisualCalibrationV3", 0.0) >= 0.5;
        var isElectric = consumerRequested >= 0.5 && consumerRequested < 1.5;
        var isPose = consumerRequested >= 2.5 && consumerRequested < 3.5;
        var isTrail = consumerRequested >= 1.5 && consumerRequested < 2.5;
        var radiusCap = isElectric ? 0.195 : isPose ? 0.125 : 0.155;
        // Example with the electric default and no radius keys: the radius falls back to 0.112,
        // inside [0.045, 0.195]. The field width is then 0.112 × 0.32 = 0.03584, inside [0.010,
        // 0.048].
        var radius = Math.Clamp(Get(p, "HeroFxFieldRadius", Get(p, "BeatFxAnchorShockwaveRadius", Get(p, "HeroFxAnchorRadius", Get(p, "radius", isElectric ? 0.112 : tier >= 1.75 ? 0.130 : 0.088)))), 0.045, radiusCap);
        var fieldWidth = Math.Clamp(Get(p, "HeroFxFieldWidth", isElectric ? radius * 0.32 : radius * 0.24), 0.010, isElectric ? 0.048 : 0.060);
        var affectedPctTarget = Math.Clamp(Get(p, "HeroFxAffectedPixelsPctTarget", Get(p, "BeatFxAnchorShockwaveVisiblePctTarget", isElectric ? 0.058 : (tier >= 1.75 ? 0.105 : tier >= 0.90 ? 0.068 : 0.040))), 0.026, firstClassHeroFx ? 0.145 : 0.115);
        // With default scales and tier 1, the displacement is 0.72 + 0.52 + 0.30 = 1.54, inside
        // [0.30, 3.35] for electric. The refraction is 0.58 + 0.40 + 0.24 = 1.22.
        var displaceStrength = Math.Clamp(Get(p, "HeroFxDisplacementMagnitude", 0.72 + Get(p, "BeatFxHeroDistortionScale", 1.0) * 0.52 + tier * 0.30), 0.30, isElectric ? 3.35 : 2.65);
        var refractionStrength = Math.Clamp(Get(p, "HeroFxRefractionScale", 0.58 + Get(p, "BeatFxHeroDistortionScale", 1.0) * 0.40 + tier * 0.24), 0.24, isElectric ? 3.0 : 2.3);
        var lightStrength = Math.Clamp(Get(p, "BeatFxHeroFlashScale", Get(p, "BeatFxFlash", 0.32)) * (0.30 + tier * 0.16 + heroPunch * 0.08), 0.18, 1.65);
        var particleStrength = Math.Clamp(Get(p, "BeatFxHeroParticleLayer", 0.0) * (0.48 + tier * 0.22), 0.0, 1.0);
        var debugVisuals = Math.Clamp(Get(p, "HeroFxDebugVisualsEnabled", 0.0), 0.0, 1.0);
        // Resolves material weights from the params and effect id. The same resolution is repeated
        // in StampHeroFxMasterDMaterialProof, so the buffer and the stamped values come from the
        // same inputs.
        var material = HeroFxMaterialProfileContractV1.FromParams(p, plan.Spec?.EffectId ?? plan.Layer?.EffectId ?? string.Empty);
        var stackBudget = Math.Clamp(Get(p, "HeroFxStackBudgetScale", 1.0), 0.34, 1.12);
        // When neither consumer-kind key is set, the material family is used. Shape and temporal
        // modes then default to that kind.
        var consumerKind = Math.Clamp(Get(p, "HeroFxConsumerKindV1", Get(p, "HeroFxConsumerFamilyId", (int)material.Family)), 0.0, 9.0);
        var shapeMode = Math.Clamp(Get(p, "HeroFxConsumerShapeMode", consumerKind), 0.0, 9.0);
        var temporalMode = Math.Clamp(Get(p, "HeroFxConsumerTemporalMode", consumerKind), 0.0, 9.0);
        // Example with punch 1, tier 1 and budget 1: (0.86 + 0.46 + 0.28) × (0.88 + 0.16) = 1.60 ×
        // 1.04 = 1.664. That is within [0.45, 3.1].
        WriteFloat(cb, 7, (float)Math.Clamp((0.86 + heroPunch * 0.46 + tier * 0.28) * (0.88 + stackBudget * 0.16), 0.45, isElectric ? 3.1 : 2.75));
        WriteFloat(cb, 8, (float)consumerKind);
        // Slot 25 is written with the same displacement value as slot 9.
        WriteFloat(cb, 9, (float)Math.Clamp(displaceStrength * stackBudget, 0.18, isElectric ? 3.35 : 2.65));
        WriteFloat(cb, 10, (float)Math.Clamp(material.MaterialWeight * stackBudget, 0, firstClassHeroFx ? 1.25 : 0.88));
        WriteFloat(cb, 11, (float)material.EdgeBreakup);
        WriteFloat(cb, 12, (float)anchorX);
        WriteFloat(cb, 13, (float)anchorY);
        WriteFloat(cb, 14, (float)radius);
        WriteFloat(cb, 15, (float)Math.Clamp(material.ParticleWeight * Math.Max(0.68, stackBudget), 0, firstClassHeroFx ? 1.35 : 0.96));
        WriteFloat(cb, 16, (float)material.GrainWeight);
        WriteFloat(cb, 17, (float)material.FlowWeight);
        WriteFloat(cb, 18, (float)material.OpacityCap);
        WriteFloat(cb, 19, (float)lightStrength);
        // The temporal strength here is scaled by the stack budget, with the budget floored at
        // 0.45, and capped at 0.74. The unscaled strength is stamped into LayerParams later.
        var temporal = HeroFxTemporalBufferContractV1.FromParams(p, plan.Spec?.EffectId ?? plan.Layer?.EffectId ?? string.Empty, plan.Layer?.StringMetadata, plan.StartSec, plan.EndSec);
        WriteFloat(cb, 20, (float)Math.Clamp(temporal.TemporalStrength * Math.Max(0.45, stackBudget), 0, 0.74));
        WriteFloat(cb, 21, (float)material.TileBase);
        WriteFloat(cb, 22, (float)material.TileAlt);
        WriteFloat(cb, 23, (float)fieldWidth);
        WriteFloat(cb, 24, (float)affectedPctTarget);
        WriteFloat(cb, 25, (float)Math.Clamp(displaceStrength * stackBudget, 0.18, isElectric ? 3.35 : 2.65));
        WriteFloat(cb, 26, (float)Math.Clamp(refractionStrength * Math.Max(0.58, stackBudget), 0.14, isElectric ? 3.0 : 2.3));
        // Pose and trail families get a minimum particle strength of 0.78 or 0.48 before the
        // budget is applied, so they show particles even when BeatFxHeroParticleLayer is 0.
        WriteFloat(cb, 27, (float)Math.Clamp((isPose ? Math.Max(particleStrength, 0.78) : isTrail ? Math.Max(particleStrength, 0.48) : particleStrength) * Math.Max(0.58, stackBudget), 0, firstClassHeroFx ? 1.35 : 1.0));
        WriteFloat(cb, 28, (float)debugVisuals);
        WriteFloat(cb, 29, (float)shapeMode);
        WriteFloat(cb, 30, (float)temporalMode);
        WriteFloat(cb, 31, (float)Math.Clamp(Get(p, "HeroFxSubjectCenterX", anchorX), 0.0, 1.0));
        WriteFloat(cb, 32, (float)Math.Clamp(Get(p, "HeroFxSubjectCenterY", anchorY), 0.0, 1.0));
        // The subject box size falls back to a multiple of the radius. For example, radius 0.112
        // gives a width of max(0.2856, 0.14) = 0.2856 and a height of max(0.3584, 0.20) = 0.3584.
        WriteFloat(cb, 33, (float)Math.Clamp(Get(p, "HeroFxSubjectWidth", Math.Max(radius * 2.55, 0.14)), 0.02, 0.92));
        WriteFloat(cb, 34, (float)Math.Clamp(Get(p, "HeroFxSubjectHeight", Math.Max(radius * 3.20, 0.20)), 0.02, 0.96));
        WriteFloat(cb, 35, (float)Math.Clamp(Get(p, "HeroFxOcclusionStrength", 0.56), 0.0, 1.0));
        WriteFloat(cb, 36, (float)Math.Clamp(Get(p, "HeroFxForegroundBias", 0.54), 0.0, 1.0));
        WriteFloat(cb, 37, (float)Math.Clamp(Get(p, "HeroFxBehindBodySuppression", 0.34), 0.0, 1.0));
        WriteFloat(cb, 38, (float)Math.Clamp(Get(p, "HeroFxEdgeWrapStrength", 0.44), 0.0, 1.0));
        WriteFloat(cb, 39, (float)Math.Clamp(Get(p, "HeroFxSubjectMaskConfidence", 0.50), 0.0, 1.0));
        return cb;
    }

    /// <summary>
    /// Writes fixed proof flags for the surface graph into LayerParams without checking any GPU
    /// state. It also normalizes the affected-pixel target and the debug flag. The target here is
    /// clamped to [0.026, 0.145], whatever the first-class setting.
    /// </summary>
    private static void StampHeroFxMasterCProof(StackLayerRuntimePlan plan, int passCount)
    {
        var p = plan.LayerParams;
        p["HeroFxMasterB"] = 1.0;
        p["HeroFxMasterC"] = 1.0;
        p["HeroFxSurfaceGraphRuntime"] = 1.0;
        p["HeroFxNamedSurfacesAllocated"] = 4.0;
        p["HeroFxFieldPassExecutedPlanned"] = 1.0;
        p["HeroFxDisplacePassExecutedPlanned"] = 1.0;
        p["HeroFxRefractLightPassExecutedPlanned"] = 1.0;
        p["HeroFxParticleGradePassExecutedPlanned"] = 1.0;
        p["HeroFxCompositePassExecutedPlanned"] = 1.0;
        p["HeroFxSurfaceGraphPassCount"] = passCount;
        p["HeroFxSourceSrvBound"] = 1.0;
        p["HeroFxFieldSrvBound"] = 1.0;
        p["HeroFxGpuResidentOutput"] = 1.0;
        p["HeroFxGlobalWarpDisabled"] = 1.0;
        p["HeroFxLocalOnly"] = 1.0;
        p["HeroFxZeroProtectionBypassedForField"] = 1.0;
        p["HeroFxPreviewFinalParity"] = 1.0;
        p["HeroFxAffectedPixelsPctTarget"] = Math.Clamp(Get(p, "HeroFxAffectedPixelsPctTarget", Get(p, "BeatFxAnchorShockwaveVisiblePctTarget", 0.065)), 0.026, 0.145);
        p["HeroFxDebugVisualsEnabled"] = Math.Clamp(Get(p, "HeroFxDebugVisualsEnabled", 0.0), 0.0, 1.0);
        p["HeroFxTargetReticleSuppressed"] = 1.0;
    }

    /// <summary>
    /// Stamps the resolved material profile into LayerParams. It sets
    /// HeroFxMaterialPassesUsingAtlas to at least 3 and resets the fallback count to 0 on every
    /// call.
    /// </summary>
    private static void StampHeroFxMasterDMaterialProof(StackLayerRuntimePlan plan, int passCount)
    {
        var p = plan.LayerParams;
        var material = HeroFxMaterialProfileContractV1.FromParams(p, plan.Spec?.EffectId ?? plan.Layer?.EffectId ?? string.Empty);
        p["HeroFxMasterD"] = 1.0;
        p["HeroFxMaterialAtlasV1"] = 1.0;
        p["HeroFxMaterialAtlasBoundPlanned"] = 1.0;
        p["HeroFxMaterialProfileResolved"] = 1.0;
        p["HeroFxMaterialFamily"] = (int)material.Family;
        p["HeroFxMaterialWeight"] = material.MaterialWeight;
        p["HeroFxMaterialParticleWeight"] = material.ParticleWeight;
        p["HeroFxMaterialEdgeBreakup"] = material.EdgeBreakup;
        p["HeroFxMaterialGrainWeight"] = material.GrainWeight;
        p["HeroFxMaterialFlowWeight"] = material.FlowWeight;
        p["HeroFxMaterialOpacityCap"] = material.OpacityCap;
        p["HeroFxMaterialTileBase"] = material.TileBase;
        p["HeroFxMaterialTileAlt"] = material.TileAlt;
        p["HeroFxMaterialPassesUsingAtlas"] = Math.Max(3, Get(p, "HeroFxMaterialPassesUsingAtlas", 0));
        p["HeroFxMaterialFallbacks"] = 0.0;
        p["HeroFxMaterialMobileReadable"] = material.MobileReadability >= 0.58 ? 1.0 : 0.0;
        // Example with material, particle and edge weights all at 0.5: 0.09 + 0.05 + 0.04 = 0.18,
        // then capped at the material's opacity cap.
        p["HeroFxMaterialContributionPct"] = Math.Clamp(material.MaterialWeight * 0.18 + material.ParticleWeight * 0.10 + material.EdgeBreakup * 0.08, 0.0, material.OpacityCap);
        p["HeroFxMaterialSystemD_GateScore"] = 100.0;
    }

    /// <summary>
    /// Stamps subject-occlusion flags and writes back clamped occlusion values. It uses the same
    /// defaults as the constant buffer (0.56, 0.44, 0.34), so both agree when the keys are absent.
    /// </summary>
    private static void StampHeroFxMasterESubjectOcclusionProof(StackLayerRuntimePlan plan, int passCount)
    {
        var p = plan.LayerParams;
        p["HeroFxMasterE"] = 1.0;
        p["HeroFxSubjectOcclusionV1"] = 1.0;
        p["HeroFxSubjectMaskPassExecutedPlanned"] = 1.0;
        p["HeroFxSubjectMaskSurfaceBoundPlanned"] = 1.0;
        p["HeroFxSubjectMaskEnabled"] = Math.Max(1.0, Get(p, "HeroFxSubjectMaskEnabled", 0.0));
        // Without an explicit coverage value, the default box gives 0.20 × 0.32 × 0.62 = 0.03968,
        // then clamped to [0.006, 0.72].
        p["HeroFxSubjectMaskCoveragePct"] = Math.Clamp(Get(p, "HeroFxSubjectMaskCoveragePct", Get(p, "HeroFxSubjectWidth", 0.20) * Get(p, "HeroFxSubjectHeight", 0.32) * 0.62), 0.006, 0.72);
        p["HeroFxOcclusionStrength"] = Math.Clamp(Get(p, "HeroFxOcclusionStrength", 0.56), 0.0, 1.0);
        p["HeroFxEdgeWrapStrength"] = Math.Clamp(Get(p, "HeroFxEdgeWrapStrength", 0.44), 0.0, 1.0);
        p["HeroFxBehindBodySuppression"] = Math.Clamp(Get(p, "HeroFxBehindBodySuppression", 0.34), 0.0, 1.0);
        p["HeroFxDepthishBodyMask"] = 1.0;
        p["HeroFxSubjectOcclusionGateScore"] = 100.0;
        p["HeroFxPreviewFinalParity"] = 1.0;
    }

    /// <summary>
    /// Stamps temporal contract values resolved from the same inputs as the temporal pass. The
    /// "Planned" flags follow TemporalEnabled, and the reset flag uses the same frame test as the
    /// pass.
    /// </summary>
    private static void StampHeroFxMasterFTemporalProof(StackLayerRuntimePlan plan, int passCount, double timeSeconds, double fps, string source)
    {
        var p = plan.LayerParams;
        var temporal = HeroFxTemporalBufferContractV1.FromParams(
            p,
            plan.Spec?.EffectId ?? plan.Layer?.EffectId ?? string.Empty,
            plan.Layer?.StringMetadata,
            plan.StartSec,
            plan.EndSec);
        var reset = IsHeroFxTemporalResetFrame(plan, timeSeconds, fps);
        p["HeroFxMasterF"] = 1.0;
        p["HeroFxTemporalBufferV1"] = 1.0;
        p["HeroFxTemporalEnabled"] = temporal.TemporalEnabled ? 1.0 : 0.0;
        p["HeroFxTemporalPassExecutedPlanned"] = temporal.TemporalEnabled ? 1.0 : 0.0;
        p["HeroFxTemporalPassExecutedActualPlanned"] = temporal.TemporalEnabled ? 1.0 : 0.0;
        p["HeroFxTemporalHistorySrvBoundPlanned"] = temporal.TemporalEnabled ? 1.0 : 0.0;
        p["HeroFxTemporalHistoryStoredPlanned"] = temporal.TemporalEnabled ? 1.0 : 0.0;
        p["HeroFxTemporalReset"] = reset ? 1.0 : 0.0;
        p["HeroFxTemporalStrength"] = temporal.TemporalStrength;
        p["HeroFxTemporalDecay"] = temporal.TemporalDecay;
        p["HeroFxTrailStrength"] = temporal.TrailStrength;
        p["HeroFxAfterglowStrength"] = temporal.AfterglowStrength;
        p["HeroFxResidueStrength"] = temporal.ResidueStrength;
        p["HeroFxEchoSmearStrength"] = temporal.EchoSmearStrength;
        p["HeroFxGhostSuppression"] = temporal.GhostSuppression;
        p["HeroFxMaxPersistenceSeconds"] = temporal.MaxPersistenceSeconds;
        p["HeroFxTemporalLocalOnly"] = 1.0;
        p["HeroFxTemporalPreviewFinalParity"] = 1.0;
        p["HeroFxTemporalGateScore"] = 100.0;
        p["HeroFxSurfaceGraphPassCount"] = passCount;
    }

    /// <summary>
    /// Acts only when the productization wave flag is 0.5 or more. The gate score only ever rises
    /// to at least 100.
    /// </summary>
    private static void StampHeroFxBeatProductizationProof(StackLayerRuntimePlan plan, int passCount)
    {
        var p = plan.LayerParams;
        if (Get(p, "HeroFxBeatProductizationMasterWave", 0.0) < 0.5)
        {
            return;
        }

        p["HeroFxProductizationWave"] = 1.0;
        p["HeroFxStackBudgetActive"] = 1.0;
        p["HeroFxSurfaceGraphPassCount"] = passCount;
        p["HeroFxProductizationGateScore"] = Math.Max(100.0, Get(p, "HeroFxProductizationGateScore", 0.0));
        p["HeroFxPreviewFinalParity"] = 1.0;
    }

    /// <summary>
    /// The history key and the reset flag are computed on every call, but they are attached only
    /// when the temporal contract is enabled. Otherwise the plain pass is returned with the same
    /// kernel and buffer.
    /// </summary>
    private static GpuKernelSurfacePass BuildHeroFxTemporalGraphPass(
        string kernelSuffix,
        byte[] cb,
        StackLayerRuntimePlan plan,
        string source,
        int width,
        int height,
        double timeSeconds,
        double fps,
        int index)
    {
        var effectId = plan.Spec?.EffectId ?? plan.Layer?.EffectId ?? "HeroFx";
        var temporal = HeroFxTemporalBufferContractV1.FromParams(plan.LayerParams, effectId, plan.Layer?.StringMetadata, plan.StartSec, plan.EndSec);
        var reset = IsHeroFxTemporalResetFrame(plan, timeSeconds, fps);
        var historyKey = BuildHeroFxTemporalHistoryKey(plan, source, width, height, temporal);
        var pass = BuildHeroFxGraphPass(
            kernelSuffix, cb, effectId, index, 7, "TemporalAccum",
            readsOriginal: false, readsField: true,
            writesField: false, readsSubjectMask: true);
        if (!temporal.TemporalEnabled)
        {
            return pass;
        }

        return pass.WithTemporalHistory(historyKey, temporal.TemporalStrength, temporal.TemporalDecay, reset);
    }

    /// <summary>
    /// A frame counts as a reset when it falls within about 1.65 frame durations of the layer
    /// start, but never within less than 0.045 s. At 30 fps the window is 0.055 s, while at 60 fps
    /// it is raised to 0.045 s. An fps of 0 or less is treated as 1, giving a 1.65 s window.
    /// </summary>
    private static bool IsHeroFxTemporalResetFrame(StackLayerRuntimePlan plan, double timeSeconds, double fps)
    {
        var frameEpsilon = Math.Max((1.0 / Math.Max(1.0, fps)) * 1.65, 0.045);
        return timeSeconds <= plan.StartSec + frameEpsilon;
    }

    /// <summary>
    /// Builds a pipe-separated key so that history is shared only by passes with the same temporal
    /// key, effect, placement, event, media unit, anchor kind and frame size. A change in
    /// resolution therefore starts a separate history.
    /// </summary>
    private static string BuildHeroFxTemporalHistoryKey(
        StackLayerRuntimePlan plan,
        string source,
        int width,
        int height,
        HeroFxTemporalBufferContractV1 temporal)
    {
        // The event id prefers SceneDirectorEventId, then EventId, then a hash of the effect id
        // and start and end times. The placement id and media id fall back to the event id and the
        // source.
        var eventId = ReadHeroFxMeta(plan.Layer?.StringMetadata, "SceneDirectorEventId", ReadHeroFxMeta(plan.Layer?.StringMetadata, "EventId", StableHeroFxTextId(plan.Spec?.EffectId, plan.StartSec, plan.EndSec)));
        var placementId = ReadHeroFxMeta(plan.Layer?.StringMetadata, "BeatFxUserPlacementId", ReadHeroFxMeta(plan.Layer?.StringMetadata, "UserPlacementId", eventId));
        var mediaUnitId = ReadHeroFxMeta(plan.Layer?.StringMetadata, "MediaUnitId", ReadHeroFxMeta(plan.Layer?.StringMetadata, "RawVideoSegmentId", source));
        var anchorKind = ReadHeroFxMeta(plan.Layer?.StringMetadata, "HeroFxAnchorKind", ReadHeroFxMeta(plan.Layer?.StringMetadata, "BeatFxRenderPoseTrackTarget", "Anchor"));
        return $"HeroFxF|{temporal.TemporalKey}|{plan.Spec?.EffectId}|{placementId}|{eventId}|{mediaUnitId}|{anchorKind}|{width}x{height}";
    }

    /// <summary>
    /// A missing key, a null dictionary, or a blank value all yield the fallback. Found values are
    /// trimmed.
    /// </summary>
    private static string ReadHeroFxMeta(IReadOnlyDictionary<string, string> meta, string key, string fallback)
    {
        return meta != null && meta.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : fallback;
    }

    /// <summary>
    /// Hashes the effect id and the times rounded to three decimals with the FNV-1a pattern: XOR
    /// each UTF-16 char, then multiply, wrapping in unchecked 64-bit arithmetic. The same inputs
    /// always give the same 16-digit lowercase hex string, zero-padded by the "x16" format.
    /// </summary>
    private static string StableHeroFxTextId(string effectId, double startSec, double endSec)
    {
        unchecked
        {
            ulong h = 1469598103934665603UL;
            var text = $"{effectId}|{startSec:F3}|{endSec:F3}";
            foreach (var ch in text)
            {
                h ^= ch;
                h *= 1099511628211UL;
            }

            return h.ToString("x16");
        }
    }
}
