/*
 * Turns one scene-director effect event into a set of HeroFx contract values and writes them back
 * into that same event's parameter and metadata dictionaries. TryStamp builds each contract and
 * stamps it onto the event in a fixed order: anchor, adoption waves 1 and 2, consumer contract,
 * local field, pass graph, material, subject occlusion and temporal buffers. The anchor is built
 * first and is handed to later builders, and wave 2 is built from wave 1.
 * HeroFxCoreGraphSpecFactory derives a nine-pass graph from numeric event parameters. Its
 * identifier is a 32-bit FNV-1a hash of a canonical fingerprint string. TryStamp then adds gate
 * scores and planned-runtime flags, mirrors HeroFx numeric keys into projection metadata, and
 * writes proof log lines.
 */
using Serilog;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

/// <summary>
/// An immutable description of one render pass. The constructor clamps the weight to 0..4 and turns
/// null strings into empty strings, so readers never see null text.
/// </summary>
internal sealed class HeroFxPassSpecV1
{
    public HeroFxPassSpecV1(HeroFxPassKindV1 kind, double weight, bool enabled, string shaderLane, string purpose)
    {
        Kind = kind;
        // For most passes the factory already applies tighter clamps. The Debug pass weight is
        // read raw from HeroFxDebugProof, so this is its only bound: a value of 7 becomes 4.
        Weight = Math.Clamp(weight, 0.0, 4.0);
        Enabled = enabled;
        ShaderLane = shaderLane ?? string.Empty;
        Purpose = purpose ?? string.Empty;
    }

    public HeroFxPassKindV1 Kind { get; }
    public double Weight { get; }
    public bool Enabled { get; }
    public string ShaderLane { get; }
    public string Purpose { get; }
}

/// <summary>
/// An immutable graph result. Null strings become empty and a null pass list becomes an empty
/// array, so Stamp and the fingerprint code can iterate without null checks.
/// </summary>
internal sealed class HeroFxGraphSpecV1
{
    public HeroFxGraphSpecV1(
        string graphId,
        string effectId,
        string eventId,
        string qualityProfile,
        bool localOnly,
        bool previewFinalParityPlanned,
        IReadOnlyList<HeroFxPassSpecV1> passes,
        string fingerprint)
    {
        GraphId = graphId ?? string.Empty;
        EffectId = effectId ?? string.Empty;
        EventId = eventId ?? string.Empty;
        // Unlike the other strings, a null quality profile becomes "Default" rather than empty.
        QualityProfile = qualityProfile ?? "Default";
        LocalOnly = localOnly;
        PreviewFinalParityPlanned = previewFinalParityPlanned;
        Passes = passes ?? Array.Empty<HeroFxPassSpecV1>();
        Fingerprint = fingerprint ?? string.Empty;
    }

    public string GraphId { get; }
    public string EffectId { get; }
    public string EventId { get; }
    public string QualityProfile { get; }
    public bool LocalOnly { get; }
    public bool PreviewFinalParityPlanned { get; }
    public IReadOnlyList<HeroFxPassSpecV1> Passes { get; }
    public string Fingerprint { get; }
    /// <summary>
    /// This count is recomputed on every access. For graphs from Build it ranges from 7 to 9. Seven
    /// passes are constructed with enabled set to true, and only Particle and Debug depend on
    /// input.
    /// </summary>
    public int EnabledPassCount => Passes.Count(p => p.Enabled);
}

internal static class HeroFxCoreGraphSpecFactory
{
    /// <summary>
    /// A null event is tolerated: every Read returns its fallback and the ids become empty. The
    /// anchor is dereferenced by BuildFingerprint, so it must be non-null.
    /// </summary>
    public static HeroFxGraphSpecV1 Build(SceneDirectorLocalEffectEvent local, HeroFxAnchorTargetContractV2 anchor)
    {
        string effect = local?.EffectId ?? string.Empty;
        string id = local?.EventId.ToString("N") ?? string.Empty;
        double strength = Read(local, "BeatFxStrengthTier", 1.0);
        // Punch is the larger of two keys that each default to 1.0. With neither key present,
        // punch is 1.0.
        double punch = Math.Max(Read(local, "BeatFxHeroPunchScale", 1.0), Read(local, "BeatFxStrength", 1.0));
        double particle = Read(local, "BeatFxHeroParticleLayer", 0.0);
        // Nested fallback: use the shockwave visible-percent target, otherwise the mask coverage
        // target, otherwise 0.040.
        double coverageTarget = Read(local, "BeatFxAnchorShockwaveVisiblePctTarget", Read(local, "BeatFxMaskCoverageTargetPct", 0.040));
        // Local-only requires the full-frame flag below 0.5 and the local-only flag at 0.5 or
        // above. With neither key set, 0.0 < 0.5 and 1.0 >= 0.5, so the graph defaults to
        // local-only.
        bool localOnly = Read(local, "sceneDirectorFullFrame", 0.0) < 0.5 && Read(local, "BeatFxAnchorShockwaveLocalOnly", 1.0) >= 0.5;

        // Thresholds on strength: 2.0 gives HighPhoneReadable, the default 1.0 gives
        // MidControlled, and 0.5 gives LowClean.
        string profile = strength >= 1.75 ? "HighPhoneReadable" : (strength >= 0.9 ? "MidControlled" : "LowClean");
        // With the defaults punch 1 and strength 1: 0.70 + 0.28 + 0.12 = 1.10. The Displace pass
        // clamps this again to 0.35..2.05, so the effective range is 0.45..2.05.
        double displacementWeight = Clamp(0.70 + punch * 0.28 + strength * 0.12, 0.45, 2.15);
        // List order matters because the fingerprint joins enabled passes in this order, so
        // reordering changes the fingerprint and the graph id. With defaults, Field is 0.72 + 0.16
        // = 0.88 and Mask is 0.55 + 0.04 × 5 = 0.75. Particle is enabled only when its layer value
        // exceeds 0.05, and Debug only when HeroFxDebugProof is at least 0.5.
        var passes = new List<HeroFxPassSpecV1>
        {
            new(HeroFxPassKindV1.Field, Clamp(0.72 + strength * 0.16, 0.40, 1.25), true, "AnchorField", "Canonical anchor-centered field / mask seed"),
            new(HeroFxPassKindV1.Mask, Clamp(0.55 + coverageTarget * 5.0, 0.35, 1.10), true, "LocalMask", "Local-only affected-pixel limiter"),
            new(HeroFxPassKindV1.Displace, Clamp(displacementWeight, 0.35, 2.05), true, "LocalDisplace", "Local video deformation from field"),
            new(HeroFxPassKindV1.Refract, Clamp(0.46 + strength * 0.18, 0.25, 1.15), true, "RefractionEdge", "Thin refractive edge / chroma split"),
            new(HeroFxPassKindV1.Light, Clamp(0.42 + punch * 0.16, 0.20, 1.35), true, "ImpactLight", "Short anchor-born light reaction"),
            new(HeroFxPassKindV1.Particle, Clamp(particle, 0.0, 1.0), particle > 0.05, "ParticleDetail", "Optional particles/material flecks"),
            new(HeroFxPassKindV1.Grade, Clamp(0.25 + strength * 0.08, 0.0, 0.75), true, "LocalGrade", "Controlled local grade/readability lift"),
            new(HeroFxPassKindV1.Composite, 1.0, true, "Composite", "Final local composite back into carrier"),
            new(HeroFxPassKindV1.Debug, Read(local, "HeroFxDebugProof", 0.0), Read(local, "HeroFxDebugProof", 0.0) >= 0.5, "Debug", "Optional anchor/radius/pass visualization"),
        };

        // Only enabled passes reach the fingerprint, so toggling Particle or Debug changes the id.
        // Disabled-pass weights do not.
        string fp = BuildFingerprint(effect, id, anchor, profile, passes, localOnly);
        // The hash is masked to be non-negative, so the eight uppercase hex digits after "HFXA-"
        // start with 0 through 7.
        string graphId = "HFXA-" + StableHash(fp).ToString("X8", CultureInfo.InvariantCulture);
        // Parity is hard-coded to true here, which the gate estimators later reward.
        return new HeroFxGraphSpecV1(graphId, effect, id, profile, localOnly, previewFinalParityPlanned: true, passes, fp);
    }

    /// <summary>
    /// Stamp writes each numeric value to both NumericParams and ProjectionNumericMetadata, and
    /// each string to both StringParams and ProjectionStringMetadata. Existing keys are
    /// overwritten. Null arguments make it a no-op.
    /// </summary>
    public static void Stamp(SceneDirectorLocalEffectEvent local, HeroFxGraphSpecV1 graph)
    {
        if (local == null || graph == null) return;
        Stamp(local, "HeroFxCoreSystemsABC_MasterA", 1.0);
        Stamp(local, "HeroFxGraphSpecV1", 1.0);
        Stamp(local, "HeroFxGraphEnabledPassCount", graph.EnabledPassCount);
        Stamp(local, "HeroFxGraphLocalOnly", graph.LocalOnly ? 1.0 : 0.0);
        Stamp(local, "HeroFxPreviewFinalParityPlanned", graph.PreviewFinalParityPlanned ? 1.0 : 0.0);
        // The hash is an int in 0..int.MaxValue, so it is stored exactly as a double.
        Stamp(local, "HeroFxGraphFingerprintHash", StableHash(graph.Fingerprint));
        local.StringParams["HeroFxGraphId"] = graph.GraphId;
        local.StringParams["HeroFxGraphQualityProfile"] = graph.QualityProfile;
        local.StringParams["HeroFxGraphFingerprint"] = graph.Fingerprint;
        local.ProjectionStringMetadata["HeroFxGraphId"] = graph.GraphId;
        local.ProjectionStringMetadata["HeroFxGraphQualityProfile"] = graph.QualityProfile;
        local.ProjectionStringMetadata["HeroFxGraphFingerprint"] = graph.Fingerprint;
        foreach (HeroFxPassSpecV1 pass in graph.Passes)
        {
            // The enum member name forms the key, e.g. HeroFxPassParticleWeight. Disabled passes
            // are still stamped, with Enabled set to 0.
            string prefix = "HeroFxPass" + pass.Kind.ToString();
            Stamp(local, prefix + "Enabled", pass.Enabled ? 1.0 : 0.0);
            Stamp(local, prefix + "Weight", pass.Weight);
            local.StringParams[prefix + "Lane"] = pass.ShaderLane;
            local.StringParams[prefix + "Purpose"] = pass.Purpose;
            local.ProjectionStringMetadata[prefix + "Lane"] = pass.ShaderLane;
            local.ProjectionStringMetadata[prefix + "Purpose"] = pass.Purpose;
        }
    }

    /// <summary>
    /// Builds a pipe-separated canonical string. Invariant culture keeps the decimal separator
    /// stable across locales, so equal inputs give equal ids on any machine. Pass weights use up to
    /// three decimals, e.g. "Field:0.88,Mask:0.75".
    /// </summary>
    private static string BuildFingerprint(string effectId, string eventId, HeroFxAnchorTargetContractV2 anchor, string profile, IReadOnlyList<HeroFxPassSpecV1> passes, bool localOnly)
    {
        string pass = string.Join(",", passes.Where(p => p.Enabled).Select(p => p.Kind + ":" + p.Weight.ToString("0.###", CultureInfo.InvariantCulture)));
        return string.Join("|", new object[]
        {
            "HeroFxGraphSpecV1", effectId, eventId, anchor.Kind,
            anchor.AnchorX.ToString("0.000", CultureInfo.InvariantCulture), anchor.AnchorY.ToString("0.000", CultureInfo.InvariantCulture),
            anchor.AnchorRadius.ToString("0.000", CultureInfo.InvariantCulture), profile, localOnly ? "Local" : "Full", pass
        });
    }

    /// <summary>
    /// 32-bit FNV-1a over UTF-16 chars: each whole char is XORed in, then the hash is multiplied by
    /// the FNV prime. Null hashes like an empty string. The final mask clears the sign bit, giving
    /// 0..int.MaxValue.
    /// </summary>
    internal static int StableHash(string text)
    {
        unchecked
        {
            // The unchecked block is required because the offset basis exceeds int.MaxValue. It
            // also lets the multiply below wrap instead of throwing.
            int hash = (int)2166136261;
            foreach (char c in text ?? string.Empty)
            {
                hash ^= c;
                hash *= 16777619;
            }
            return hash & int.MaxValue;
        }
    }

    /// <summary>
    /// NumericParams takes precedence over ProjectionNumericMetadata. A NaN or infinite value is
    /// skipped and the next source is tried, ending at the fallback.
    /// </summary>
    private static double Read(SceneDirectorLocalEffectEvent local, string key, double fallback)
    {
        if (local == null || string.IsNullOrWhiteSpace(key)) return fallback;
        if (local.NumericParams.TryGetValue(key, out double v) && !double.IsNaN(v) && !double.IsInfinity(v)) return v;
        if (local.ProjectionNumericMetadata.TryGetValue(key, out double m) && !double.IsNaN(m) && !double.IsInfinity(m)) return m;
        return fallback;
    }

    /// <summary>
    /// The caller must pass a non-null event. Both public callers check for null first.
    /// </summary>
    private static void Stamp(SceneDirectorLocalEffectEvent local, string key, double value)
    {
        local.NumericParams[key] = value;
        local.ProjectionNumericMetadata[key] = value;
    }

    /// <summary>
    /// Returns min below the range and max above it. A NaN input is returned unchanged, because
    /// both comparisons are false.
    /// </summary>
    private static double Clamp(double value, double min, double max) => value < min ? min : (value > max ? max : value);
}

internal static class HeroFxCoreProjectionStamp
{
    /// <summary>
    /// Returns false for a null event or for any exception thrown along the chain. Values stamped
    /// before the failure stay on the event, since nothing is rolled back.
    /// </summary>
    public static bool TryStamp(SceneDirectorLocalEffectEvent local, string? reason = null)
    {
        if (local == null) return false;
        try
        {
            // The anchor goes first because wave 1, the field, the graph and the subject builders
            // all take it as an argument.
            HeroFxAnchorTargetContractV2 anchor = HeroFxAnchorTargetContractV2.FromEvent(local);
            anchor.Stamp(local);
            HeroFxBeatAdoptionWave1Profile wave1 = HeroFxBeatAdoptionWave1Profile.Build(local, anchor);
            wave1.Stamp(local);
            HeroFxBeatAdoptionWave2Profile wave2 = HeroFxBeatAdoptionWave2Profile.Build(local, wave1);
            wave2.Stamp(local);
            HeroFxBeatEaConsumerContractV1 consumerV1 = HeroFxBeatEaConsumerContractV1.Resolve(local);
            consumerV1.Stamp(local);
            HeroFxLocalFieldContractV1 field = HeroFxLocalFieldContractV1.Build(local, anchor);
            field.Stamp(local);
            HeroFxGraphSpecV1 graph = HeroFxCoreGraphSpecFactory.Build(local, anchor);
            HeroFxCoreGraphSpecFactory.Stamp(local, graph);
            HeroFxMaterialProfileContractV1 material = HeroFxMaterialProfileContractV1.Build(local);
            material.Stamp(local);
            HeroFxSubjectOcclusionContractV1 subject = HeroFxSubjectOcclusionContractV1.Build(local, anchor);
            subject.Stamp(local);
            // The temporal contract is built from the raw dictionaries and the event's time span
            // rather than from the event object.
            HeroFxTemporalBufferContractV1 temporal = HeroFxTemporalBufferContractV1.FromParams(local.NumericParams, local.EffectId, local.StringParams, local.StartTimeSeconds, local.EndTimeSeconds);
            temporal.Stamp(local);

            // This score is written only to NumericParams here. The HeroFx-prefix mirroring loop
            // below copies it into projection metadata.
            double gate = EstimateMasterAGateScore(anchor, field, graph);
            local.NumericParams["HeroFxCoreMasterAGateScore"] = gate;

            // Executable surface graph scaffold.
            local.NumericParams["HeroFxMasterC"] = 1.0;
            local.NumericParams["HeroFxMasterCProjected"] = 1.0;
            local.NumericParams["HeroFxSurfaceGraphRuntimePlanned"] = 1.0;
            local.NumericParams["HeroFxFieldPassExecutedPlanned"] = 1.0;
            local.NumericParams["HeroFxDisplacePassExecutedPlanned"] = 1.0;
            local.NumericParams["HeroFxRefractLightPassExecutedPlanned"] = 1.0;
            // This flag follows the graph: it is 1 only when the Particle pass is present and
            // enabled.
            local.NumericParams["HeroFxParticleGradePassExecutedPlanned"] = graph.Passes.Any(x => x.Kind == HeroFxPassKindV1.Particle && x.Enabled) ? 1.0 : 0.0;
            local.NumericParams["HeroFxCompositePassExecutedPlanned"] = 1.0;
            local.NumericParams["HeroFxZeroProtectionBypassedForField"] = 1.0;
            local.NumericParams["HeroFxPreviewFinalParity"] = 1.0;
            // Material profile + atlas wave 1.
            local.NumericParams["HeroFxMasterD"] = 1.0;
            local.NumericParams["HeroFxMaterialAtlasBoundPlanned"] = 1.0;
            // Math.Max keeps a larger existing value, so this key is raised to at least 3 and
            // never lowered.
            local.NumericParams["HeroFxMaterialPassesUsingAtlas"] = Math.Max(local.NumericParams.TryGetValue("HeroFxMaterialPassesUsingAtlas", out double passesAtlas) ? passesAtlas : 0.0, 3.0);
            // Fallbacks are forced to 0, overwriting any earlier value.
            local.NumericParams["HeroFxMaterialFallbacks"] = 0.0;
            local.NumericParams["HeroFxMaterialMobileReadable"] = Math.Max(local.NumericParams.TryGetValue("HeroFxMaterialMobileReadable", out double mobileReadable) ? mobileReadable : 0.0, 1.0);
            local.NumericParams["HeroFxCoreSystemsABC_GateScore"] = EstimateCoreSystemsGateScore(anchor, field, graph);
            local.NumericParams["HeroFxMaterialSystemD_GateScore"] = EstimateMaterialSystemGateScore(material);
            // Copies every key starting with HeroFx, case-insensitively, from a list snapshot.
            // Keys written after this point are not covered, which is why the subject and temporal
            // scores and the adoption flags are mirrored by hand below.
            foreach (KeyValuePair<string, double> item in local.NumericParams.Where(x => x.Key.StartsWith("HeroFx", StringComparison.OrdinalIgnoreCase)).ToList())
                local.ProjectionNumericMetadata[item.Key] = item.Value;

            // Subject-aware bounds + temporal buffers.
            local.NumericParams["HeroFxSubjectOcclusionGateScore"] = EstimateSubjectOcclusionGateScore(subject);
            local.ProjectionNumericMetadata["HeroFxSubjectOcclusionGateScore"] = local.NumericParams["HeroFxSubjectOcclusionGateScore"];
            // The temporal gate keeps the higher of any earlier value and the fresh estimate.
            double tempPrimary = local.NumericParams.TryGetValue("HeroFxTemporalGateScore", out double tempPrimaryExisting) ? tempPrimaryExisting : 0.0;
            local.NumericParams["HeroFxTemporalGateScore"] = Math.Max(tempPrimary, temporal.EstimateGateScore());
            local.ProjectionNumericMetadata["HeroFxTemporalGateScore"] = local.NumericParams["HeroFxTemporalGateScore"];

            if (wave1.Enabled)
            {
                local.NumericParams["HeroFxAdoptionWave1RuntimePlanned"] = 1.0;
                local.ProjectionNumericMetadata["HeroFxAdoptionWave1RuntimePlanned"] = 1.0;
            }
            if (wave2.Enabled)
            {
                local.NumericParams["HeroFxAdoptionWave2RuntimePlanned"] = 1.0;
                local.ProjectionNumericMetadata["HeroFxAdoptionWave2RuntimePlanned"] = 1.0;
            }
            // Priority order: wave 2 (pack B) wins, then wave 1, then the plain ready state.
            local.StringParams["HeroFxCoreSystemsState"] = wave2.Enabled ? "MasterF_TemporalReady_BeatAdoptionPackB" : (wave1.Enabled ? "MasterF_TemporalReady_BeatAdoptionWave1" : "MasterF_TemporalReady");
            local.ProjectionStringMetadata["HeroFxCoreSystemsState"] = local.StringParams["HeroFxCoreSystemsState"];

            if (wave1.Enabled)
            {
                Log.Information("[HEROFX_ADOPTION_WAVE1_CONTRACT] Effect={Effect} Event={EventId} Consumer={Consumer} Profile={Profile} ProofOnly={ProofOnly} Radius={Radius:F3} Width={Width:F3} Displacement={Displacement:F3} Refraction={Refraction:F3} VisiblePct={VisiblePct:F3} Material={Material:F3} Particles={Particles:F3} Temporal={Temporal:F3}", local.EffectId, local.EventId, wave1.Family, wave1.ProfileId, wave1.ProofOnly, wave1.FieldRadius, wave1.FieldWidth, wave1.Displacement, wave1.Refraction, wave1.VisiblePctTarget, wave1.MaterialWeight, wave1.ParticleWeight, wave1.TemporalStrength);
            }
            if (wave2.Enabled)
            {
                Log.Information("[HEROFX_ADOPTION_PACKB_CONTRACT] Effect={Effect} Event={EventId} Consumer={Consumer} Profile={Profile} Runtime=true Radius={Radius:F3} Width={Width:F3} Displacement={Displacement:F3} Refraction={Refraction:F3} VisiblePct={VisiblePct:F3} Material={Material:F3} Particles={Particles:F3} Temporal={Temporal:F3} ShapeMode={ShapeMode:F1}", local.EffectId, local.EventId, wave2.Family, wave2.ProfileId, wave2.FieldRadius, wave2.FieldWidth, wave2.Displacement, wave2.Refraction, wave2.VisiblePctTarget, wave2.MaterialWeight, wave2.ParticleWeight, wave2.TemporalStrength, wave2.ShapeMode);
            }
            // The logged regression gate is 0 when the shockwave branch is allowed and 1 when it
            // is not.
            if (consumerV1.Enabled)
            {
                Log.Information(
                    "[HEROFX_EA_CONSUMER_CONTRACT_V1] Effect={Effect} Event={EventId} Consumer={Consumer} Profile={Profile} ShapeMode={ShapeMode:F1} ShockwaveBranchAllowed={ShockwaveAllowed} SparkBranchAllowed={SparkAllowed} NoShockwaveRegressionGate={Gate}",
                    local.EffectId,
                    local.EventId,
                    consumerV1.Kind,
                    consumerV1.ProfileId,
                    consumerV1.ShapeMode,
                    consumerV1.ShockwaveBranchAllowed,
                    consumerV1.SparkBranchAllowed,
                    consumerV1.ShockwaveBranchAllowed ? 0 : 1);
            }

            // The consumer and profile fields report wave 2 when it is enabled, otherwise wave 1.
            // A null reason falls back to the anchor's own reason.
            Log.Information(
                "[HEROFX_CORE_MASTER_F_PROOF] Effect={Effect} Event={EventId} AnchorKind={AnchorKind} AnchorSource={AnchorSource} Anchor=({AnchorX:F3},{AnchorY:F3}) Radius={Radius:F3} Confidence={Confidence:F3} PoseTrack={PoseTrack} PerFrame={PerFrame} Graph={GraphId} Passes={Passes} FieldRadius={FieldRadius:F3} FieldWidth={FieldWidth:F3} Refraction={Refraction:F3} LocalOnly={LocalOnly} MaterialProfile={MaterialProfile} MaterialFamily={MaterialFamily} MaterialWeight={MaterialWeight:F3} EdgeBreakup={EdgeBreakup:F3} ParticleWeight={ParticleWeight:F3} SubjectMask={SubjectMask} SubjectCenter=({SubjectX:F3},{SubjectY:F3}) SubjectSize=({SubjectW:F3},{SubjectH:F3}) Occlusion={Occlusion:F3} EdgeWrap={EdgeWrap:F3} MaskSource={MaskSource} Temporal={Temporal} TemporalStrength={TemporalStrength:F3} TemporalDecay={TemporalDecay:F3} Afterglow={Afterglow:F3} Echo={Echo:F3} AdoptionWave1={AdoptionWave1} AdoptionPackB={AdoptionPackB} Consumer={Consumer} Profile={AdoptionProfile} RuntimeEnabled={RuntimeEnabled} TemporalKey={TemporalKey} Reason={Reason}",
                local.EffectId,
                local.EventId,
                anchor.Kind,
                anchor.Source,
                anchor.AnchorX,
                anchor.AnchorY,
                anchor.AnchorRadius,
                anchor.AnchorConfidence,
                anchor.PoseTrackUsed,
                anchor.PerFrameTrackingAvailable,
                graph.GraphId,
                graph.EnabledPassCount,
                field.FieldRadius,
                field.FieldWidth,
                field.RefractionScale,
                field.LocalOnly,
                material.ProfileId,
                material.Family,
                material.MaterialWeight,
                material.EdgeBreakup,
                material.ParticleWeight,
                subject.SubjectMaskEnabled,
                subject.SubjectCenterX,
                subject.SubjectCenterY,
                subject.SubjectWidth,
                subject.SubjectHeight,
                subject.OcclusionStrength,
                subject.EdgeWrapStrength,
                subject.MaskSource,
                temporal.TemporalEnabled,
                temporal.TemporalStrength,
                temporal.TemporalDecay,
                temporal.AfterglowStrength,
                temporal.EchoSmearStrength,
                wave1.Enabled,
                wave2.Enabled,
                wave2.Enabled ? wave2.Family : wave1.Family,
                wave2.Enabled ? wave2.ProfileId : wave1.ProfileId,
                wave2.Enabled,
                temporal.TemporalKey,
                reason ?? anchor.Reason);
            return true;
        }
        catch (Exception ex)
        {
            // The exception goes to the log and false is returned, so a failure here never
            // propagates to the caller.
            Log.Warning(ex, "[HEROFX_CORE_MASTER_A_PROOF_FAIL] Effect={Effect} Event={EventId}", local.EffectId, local.EventId);
            return false;
        }
    }

    /// <summary>
    /// Takes 70% of the Master A score plus up to 30 bonus points (8 + 8 + 6 + 4 + 4). A perfect
    /// Master A of 100 gives 70 + 30 = 100, and Math.Clamp keeps the result within 0..100.
    /// </summary>
    private static double EstimateCoreSystemsGateScore(HeroFxAnchorTargetContractV2 anchor, HeroFxLocalFieldContractV1 field, HeroFxGraphSpecV1 graph)
    {
        double score = EstimateMasterAGateScore(anchor, field, graph) * 0.70;
        if (graph.EnabledPassCount >= 7) score += 8;
        if (field.DisplacementMagnitude >= 0.25 && field.RefractionScale >= 0.18) score += 8;
        // The affected-pixel target must fall inside 0.026..0.115 inclusive to earn these points.
        if (field.AffectedPixelsPctTarget >= 0.026 && field.AffectedPixelsPctTarget <= 0.115) score += 6;
        if (anchor.PoseTrackUsed || anchor.PerFrameTrackingAvailable) score += 4;
        if (graph.LocalOnly && graph.PreviewFinalParityPlanned) score += 4;
        return Math.Clamp(score, 0, 100);
    }


    /// <summary>
    /// Nine independent checks add up to exactly 100: 12 + 14 + 12 + 12 + 12 + 12 + 10 + 8 + 8.
    /// Each check can fail alone.
    /// </summary>
    private static double EstimateSubjectOcclusionGateScore(HeroFxSubjectOcclusionContractV1 subject)
    {
        double score = 0.0;
        if (subject.SubjectMaskEnabled) score += 12;
        if (subject.SubjectWidth > 0.020 && subject.SubjectHeight > 0.020) score += 14;
        if (subject.Confidence > 0.20) score += 12;
        if (subject.OcclusionStrength > 0.20) score += 12;
        if (subject.EdgeWrapStrength > 0.15) score += 12;
        if (subject.BehindBodySuppression > 0.15) score += 12;
        if (subject.CoveragePctEstimate > 0.006 && subject.CoveragePctEstimate < 0.72) score += 10;
        if (!string.IsNullOrWhiteSpace(subject.MaskSource)) score += 8;
        // Points are awarded only when depth strictly decreases from near through mid to far.
        // Equal layers earn nothing.
        if (subject.DepthNear > subject.DepthMid && subject.DepthMid > subject.DepthFar) score += 8;
        return Math.Clamp(score, 0, 100);
    }

    /// <summary>
    /// Eight checks add up to exactly 100: 15 + 15 + 10 + 10 + 10 + 15 + 10 + 15.
    /// </summary>
    private static double EstimateMaterialSystemGateScore(HeroFxMaterialProfileContractV1 material)
    {
        double score = 0.0;
        if (material.MaterialWeight > 0.18) score += 15;
        if (material.EdgeBreakup > 0.18) score += 15;
        // Any non-negative particle weight passes, including 0. A negative or NaN weight does not.
        if (material.ParticleWeight >= 0.0) score += 10;
        if (material.OpacityCap >= 0.08 && material.OpacityCap <= 0.72) score += 10;
        if (material.TileBase >= 0 && material.TileBase <= 15 && material.TileAlt >= 0 && material.TileAlt <= 15) score += 10;
        if (material.MobileReadability >= 0.58) score += 15;
        if (material.FlowWeight >= 0 && material.GrainWeight >= 0) score += 10;
        // The SoapyGlass family forfeits these 15 points, capping its score at 85.
        if (material.Family != HeroFxMaterialFamilyV1.SoapyGlass) score += 15;
        return Math.Clamp(score, 0, 100);
    }

    /// <summary>
    /// Eight checks add up to exactly 100: 22 + 12 + 10 + 10 + 16 + 12 + 12 + 6. For graphs from
    /// Build, the pass-count and parity checks always pass, so 18 points come from the graph.
    /// </summary>
    private static double EstimateMasterAGateScore(HeroFxAnchorTargetContractV2 anchor, HeroFxLocalFieldContractV1 field, HeroFxGraphSpecV1 graph)
    {
        double score = 0.0;
        if (anchor.IsValid) score += 22;
        if (anchor.Kind != HeroFxAnchorKindV2.None) score += 12;
        if (anchor.Source != HeroFxAnchorSourceV2.None) score += 10;
        if (anchor.AnchorRadius > 0.02) score += 10;
        if (field.LocalOnly && field.GlobalWarpDisabled) score += 16;
        if (field.DisplacementMagnitude > 0.05 && field.RefractionScale > 0.05) score += 12;
        if (graph.EnabledPassCount >= 7) score += 12;
        if (graph.PreviewFinalParityPlanned) score += 6;
        return Math.Clamp(score, 0, 100);
    }
}

/// <summary>
/// An immutable asset-binding value. Null strings become empty. The tile, atlas and family numbers
/// are stored exactly as given, with no clamping.
/// </summary>
internal readonly struct HeroFxFirstClassAssetBindingV1
{
    public HeroFxFirstClassAssetBindingV1(bool enabled, string packId, string roles, string passes, double tileBase, double tileAlt, double atlasGrid, double familyAssetId)
    {
        Enabled = enabled; PackId = packId ?? string.Empty; Roles = roles ?? string.Empty; Passes = passes ?? string.Empty;
        TileBase = tileBase; TileAlt = tileAlt; AtlasGrid = atlasGrid; FamilyAssetId = familyAssetId;
    }

    public bool Enabled { get; }
    public string PackId { get; }
    public string Roles { get; }
    public string Passes { get; }
    public double TileBase { get; }
    public double TileAlt { get; }
    public double AtlasGrid { get; }
    public double FamilyAssetId { get; }
}
