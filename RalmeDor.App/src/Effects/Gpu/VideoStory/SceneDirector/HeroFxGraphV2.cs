/*
 * Defines immutable depth-relief records (contact planes, occlusion edges, relief normal hints,
 * temporal stability) and a gate that judges a resolved effect plan. Each record clamps its inputs
 * when constructed, then hashes an invariant-culture text fingerprint through
 * HeroFxGraphV2SupportBundleSnapshot.StableHash. The depth relief graph copies its lists, folds
 * the element hashes into one hash per section, and combines those into a single graph hash. The
 * diagnostic gate checks a plan against the thresholds of its family's intent profile and returns
 * flags plus one reason chosen in a fixed priority order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector
{
    /// <summary>
    /// Clamps every input as it is stored: a negative id becomes 0, the normal components and
    /// emitter direction go to [-1,1], depth and confidence go to [0,1], and NaN or infinity
    /// becomes 0. Hash is taken after these assignments, so it reflects the stored values; for
    /// example, a normalX of 1.7 is stored and fingerprinted as 1.0000.
    /// </summary>
    internal readonly struct HeroFxGraphV2ContactPlane
    {
        public HeroFxGraphV2ContactPlane(int id, HeroFxGraphV2SupportPoint anchor, float normalX, float normalY, float depth, float confidence, float emitterDirection)
        {
            Id = Math.Max(0, id);
            Anchor = anchor;
            NormalX = ClampSigned(normalX); NormalY = ClampSigned(normalY);
            Depth = Clamp01(depth); Confidence = Clamp01(confidence);
            EmitterDirection = ClampSigned(emitterDirection); Hash = StableHash(Fingerprint());
        }

        public int Id { get; }
        public HeroFxGraphV2SupportPoint Anchor { get; }
        public float NormalX { get; }
        public float NormalY { get; }
        public float Depth { get; }
        public float Confidence { get; }
        public float EmitterDirection { get; }
        public double Hash { get; }

        /// <summary>
        /// Invariant culture keeps the decimal separator a dot, so the comma-joined text stays
        /// unambiguous on machines whose culture uses comma decimals. The four-decimal format means
        /// floats that round to the same text give the same hash.
        /// </summary>
        public string Fingerprint()
        {
            var culture = CultureInfo.InvariantCulture;
            return string.Join(",", Id.ToString(culture), Anchor.Fingerprint(), NormalX.ToString("0.0000", culture), NormalY.ToString("0.0000", culture), Depth.ToString("0.0000", culture), Confidence.ToString("0.0000", culture), EmitterDirection.ToString("0.0000", culture));
        }

        private static double StableHash(string text) => HeroFxGraphV2SupportBundleSnapshot.StableHash(text);
        /// <summary>
        /// Examples: NaN gives 0, 1.3 gives 1, and -0.2 gives 0.
        /// </summary>
        private static float Clamp01(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Max(0f, Math.Min(1f, value));
        private static float ClampSigned(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Max(-1f, Math.Min(1f, value));
    }

    /// <summary>
    /// Uses the same clamp-then-hash pattern as the contact plane. The foreground confidence and
    /// blocking strength go to [0,1], and the normal components go to [-1,1].
    /// </summary>
    internal readonly struct HeroFxGraphV2OcclusionEdge
    {
        public HeroFxGraphV2OcclusionEdge(int id, HeroFxGraphV2SupportPoint point, float foregroundConfidence, float blockingStrength, float normalX, float normalY)
        {
            Id = Math.Max(0, id);
            Point = point;
            ForegroundConfidence = Clamp01(foregroundConfidence);
            BlockingStrength = Clamp01(blockingStrength);
            NormalX = ClampSigned(normalX); NormalY = ClampSigned(normalY);
            Hash = StableHash(Fingerprint());
        }

        public int Id { get; }
        public HeroFxGraphV2SupportPoint Point { get; }
        public float ForegroundConfidence { get; }
        public float BlockingStrength { get; }
        public float NormalX { get; }
        public float NormalY { get; }
        public double Hash { get; }

        public string Fingerprint()
        {
            var culture = CultureInfo.InvariantCulture;
            return string.Join(",", Id.ToString(culture), Point.Fingerprint(), ForegroundConfidence.ToString("0.0000", culture), BlockingStrength.ToString("0.0000", culture), NormalX.ToString("0.0000", culture), NormalY.ToString("0.0000", culture));
        }

        private static double StableHash(string text) => HeroFxGraphV2SupportBundleSnapshot.StableHash(text);
        private static float Clamp01(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Max(0f, Math.Min(1f, value));
        private static float ClampSigned(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Max(-1f, Math.Min(1f, value));
    }

    /// <summary>
    /// Slope is clamped to [0,1], unlike the normal components, which are signed and clamped to
    /// [-1,1]. A slope of -0.4 is therefore stored as 0.
    /// </summary>
    internal readonly struct HeroFxGraphV2ReliefNormalHint
    {
        public HeroFxGraphV2ReliefNormalHint(int id, HeroFxGraphV2SupportPoint point, float normalX, float normalY, float slope, float confidence)
        {
            Id = Math.Max(0, id);
            Point = point;
            NormalX = ClampSigned(normalX); NormalY = ClampSigned(normalY);
            Slope = Clamp01(slope); Confidence = Clamp01(confidence);
            Hash = StableHash(Fingerprint());
        }

        public int Id { get; }
        public HeroFxGraphV2SupportPoint Point { get; }
        public float NormalX { get; }
        public float NormalY { get; }
        public float Slope { get; }
        public float Confidence { get; }
        public double Hash { get; }

        public string Fingerprint()
        {
            var culture = CultureInfo.InvariantCulture;
            return string.Join(",", Id.ToString(culture), Point.Fingerprint(), NormalX.ToString("0.0000", culture), NormalY.ToString("0.0000", culture), Slope.ToString("0.0000", culture), Confidence.ToString("0.0000", culture));
        }

        private static double StableHash(string text) => HeroFxGraphV2SupportBundleSnapshot.StableHash(text);
        private static float Clamp01(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Max(0f, Math.Min(1f, value));
        private static float ClampSigned(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Max(-1f, Math.Min(1f, value));
    }

    /// <summary>
    /// Both scores are clamped to [0,1] and both counts are floored at 0. The fingerprint lists
    /// stability, jitter risk, layer count and contact count, in that order.
    /// </summary>
    internal sealed class HeroFxGraphV2TemporalDepthStability
    {
        public HeroFxGraphV2TemporalDepthStability(float stability, float jitterRisk, int trackedLayerCount, int trackedContactCount)
        {
            Stability = Clamp01(stability);
            JitterRisk = Clamp01(jitterRisk);
            TrackedLayerCount = Math.Max(0, trackedLayerCount);
            TrackedContactCount = Math.Max(0, trackedContactCount);
            Hash = HeroFxGraphV2SupportBundleSnapshot.StableHash(Fingerprint());
        }

        public float Stability { get; }
        public float JitterRisk { get; }
        public int TrackedLayerCount { get; }
        public int TrackedContactCount { get; }
        public double Hash { get; }

        public string Fingerprint()
        {
            var culture = CultureInfo.InvariantCulture;
            return string.Join(",", Stability.ToString("0.0000", culture), JitterRisk.ToString("0.0000", culture), TrackedLayerCount.ToString(culture), TrackedContactCount.ToString(culture));
        }

        private static float Clamp01(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Max(0f, Math.Min(1f, value));
    }

    /// <summary>
    /// Holds one frame's depth evidence and works out every hash once, in the constructor. Because
    /// the class exposes no setters, the hashes stay consistent with the data they describe.
    /// </summary>
    internal sealed class HeroFxGraphV2DepthReliefGraph
    {
        public HeroFxGraphV2DepthReliefGraph(
            IReadOnlyList<HeroFxGraphV2DepthLayer> layers,
            IReadOnlyList<HeroFxGraphV2ContactPlane> contactPlanes,
            IReadOnlyList<HeroFxGraphV2OcclusionEdge> occlusionEdges,
            IReadOnlyList<HeroFxGraphV2ReliefNormalHint> normalHints,
            HeroFxGraphV2TemporalDepthStability temporalStability,
            HeroFxGraphV2DepthQuality quality,
            HeroFxGraphV2DepthFailureReason failureReason,
            HeroFxGraphV2EffectDepthPolicy policy,
            float confidence)
        {
            // ToArray copies each input, so later changes to the caller's list cannot alter the
            // stored data or make the hashes stale. A null list becomes empty.
            Layers = (layers ?? Array.Empty<HeroFxGraphV2DepthLayer>()).ToArray();
            ContactPlanes = (contactPlanes ?? Array.Empty<HeroFxGraphV2ContactPlane>()).ToArray();
            OcclusionEdges = (occlusionEdges ?? Array.Empty<HeroFxGraphV2OcclusionEdge>()).ToArray();
            NormalHints = (normalHints ?? Array.Empty<HeroFxGraphV2ReliefNormalHint>()).ToArray();
            // A missing stability record defaults to zero stability and full jitter risk, which is
            // the same record Empty builds.
            TemporalStability = temporalStability ?? new HeroFxGraphV2TemporalDepthStability(0f, 1f, 0, 0);
            Quality = quality;
            FailureReason = failureReason;
            Policy = policy;
            Confidence = Clamp01(confidence);

            // Element hashes are written with format "0", which is whole-number text, and joined
            // in list order. Reordering the elements therefore changes the section hash. The
            // prefix keeps the hashes of empty sections distinct from one another.
            LayerHash = StableHash("depth-layers|" + string.Join("|", Layers.Select(l => l.Hash.ToString("0", CultureInfo.InvariantCulture))));
            ContactPlaneHash = StableHash("contact-planes|" + string.Join("|", ContactPlanes.Select(c => c.Hash.ToString("0", CultureInfo.InvariantCulture))));
            OcclusionHash = StableHash("occlusion|" + string.Join("|", OcclusionEdges.Select(o => o.Hash.ToString("0", CultureInfo.InvariantCulture))));
            ReliefNormalHash = StableHash("normals|" + string.Join("|", NormalHints.Select(n => n.Hash.ToString("0", CultureInfo.InvariantCulture))));
            // Hashes the integer values of the enums, so renumbering Policy or Quality changes
            // PolicyHash and GraphHash for identical data.
            PolicyHash = StableHash("policy|" + ((int)Policy).ToString(CultureInfo.InvariantCulture) + "|" + ((int)Quality).ToString(CultureInfo.InvariantCulture));
            TemporalDepthHash = TemporalStability.Hash;
            // GraphHash changes whenever any section hash, the quality, the failure reason, or the
            // confidence at four decimals changes.
            GraphHash = StableHash(string.Join("|",
                "depth-relief-v2",
                LayerHash.ToString("0", CultureInfo.InvariantCulture),
                ContactPlaneHash.ToString("0", CultureInfo.InvariantCulture),
                OcclusionHash.ToString("0", CultureInfo.InvariantCulture),
                ReliefNormalHash.ToString("0", CultureInfo.InvariantCulture),
                TemporalDepthHash.ToString("0", CultureInfo.InvariantCulture),
                PolicyHash.ToString("0", CultureInfo.InvariantCulture),
                ((int)Quality).ToString(CultureInfo.InvariantCulture),
                ((int)FailureReason).ToString(CultureInfo.InvariantCulture),
                Confidence.ToString("0.0000", CultureInfo.InvariantCulture)));
        }

        public IReadOnlyList<HeroFxGraphV2DepthLayer> Layers { get; }
        public IReadOnlyList<HeroFxGraphV2ContactPlane> ContactPlanes { get; }
        public IReadOnlyList<HeroFxGraphV2OcclusionEdge> OcclusionEdges { get; }
        public IReadOnlyList<HeroFxGraphV2ReliefNormalHint> NormalHints { get; }
        public HeroFxGraphV2TemporalDepthStability TemporalStability { get; }
        public HeroFxGraphV2DepthQuality Quality { get; }
        public HeroFxGraphV2DepthFailureReason FailureReason { get; }
        public HeroFxGraphV2EffectDepthPolicy Policy { get; }
        public float Confidence { get; }
        public double GraphHash { get; }
        public double LayerHash { get; }
        public double ContactPlaneHash { get; }
        public double OcclusionHash { get; }
        public double ReliefNormalHash { get; }
        public double PolicyHash { get; }
        public double TemporalDepthHash { get; }
        /// <summary>
        /// Quality must be Weak or Strong and confidence at least 0.18. For example, Weak with 0.20
        /// is usable, Weak with 0.17 is not, and None fails at any confidence.
        /// </summary>
        public bool HasUsableDepth => Confidence >= 0.18f && (Quality == HeroFxGraphV2DepthQuality.Weak || Quality == HeroFxGraphV2DepthQuality.Strong);
        /// <summary>
        /// Uses a lower threshold than HasUsableDepth and ignores Quality. A graph with contact
        /// planes and confidence 0.15 therefore reports contact depth but not usable depth.
        /// </summary>
        public bool HasContactDepth => ContactPlanes.Count > 0 && Confidence >= 0.14f;
        public bool HasOcclusionGuard => OcclusionEdges.Count > 0;
        public bool HasReliefNormals => NormalHints.Count > 0;

        /// <summary>
        /// Quality is None and confidence is 0, so HasUsableDepth and HasContactDepth are both
        /// false. The graph only records why depth is absent and which policy applied.
        /// </summary>
        public static HeroFxGraphV2DepthReliefGraph Empty(HeroFxGraphV2DepthFailureReason reason, HeroFxGraphV2EffectDepthPolicy policy = HeroFxGraphV2EffectDepthPolicy.General)
            => new HeroFxGraphV2DepthReliefGraph(Array.Empty<HeroFxGraphV2DepthLayer>(), Array.Empty<HeroFxGraphV2ContactPlane>(), Array.Empty<HeroFxGraphV2OcclusionEdge>(), Array.Empty<HeroFxGraphV2ReliefNormalHint>(), new HeroFxGraphV2TemporalDepthStability(0f, 1f, 0, 0), HeroFxGraphV2DepthQuality.None, reason, policy, 0f);

        private static double StableHash(string text) => HeroFxGraphV2SupportBundleSnapshot.StableHash(text);
        private static float Clamp01(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Max(0f, Math.Min(1f, value));
    }

    /// <summary>
    /// A null reason is stored as an empty string.
    /// </summary>
    internal readonly struct HeroFxGraphV2GateResult
    {
        public HeroFxGraphV2GateResult(bool passed, bool weak, bool maskRisk, bool missingUserProof, bool videoRisk, string reason)
        {
            Passed = passed;
            Weak = weak;
            MaskRisk = maskRisk;
            MissingUserProof = missingUserProof;
            VideoRisk = videoRisk;
            Reason = reason ?? string.Empty;
        }
        public bool Passed { get; }
        public bool Weak { get; }
        public bool MaskRisk { get; }
        public bool MissingUserProof { get; }
        public bool VideoRisk { get; }
        public string Reason { get; }
    }

    internal static class HeroFxGraphV2DiagnosticGate
    {
        /// <summary>
        /// A null plan returns failed, weak and missing-proof at once. Otherwise the method derives
        /// four independent flags: missing user proof, mask risk, video risk and weakness. The plan
        /// passes only when all four are false.
        /// </summary>
        public static HeroFxGraphV2GateResult Evaluate(HeroFxGraphV2ResolvedPlan plan, HeroFxGraphV2PixelDeltaResult? realDelta, bool targetHashMatched)
        {
            if (plan == null) return new HeroFxGraphV2GateResult(false, true, false, true, false, "MissingGraphPlan");
            var intent = HeroFxGraphV2IntentProfileCatalog.Resolve(plan.Family);
            var jobSupport = HeroFxGraphV2IntentProfileCatalog.JobSupport(plan.Family, plan.Maps);
            // Only user-owned plans need a matched target hash; other plans never fail on this
            // check.
            bool missingUserProof = plan.UserOwned && !targetHashMatched;
            bool missingPass = MissingRequiredPass(plan, intent);
            bool weakFusion = plan.Maps.FusionConfidence < intent.MinimumFusion || jobSupport < intent.MinimumJobSupport;
            // Mask risk has two triggers. The first is visible risk above the plan's own limit.
            // The second is all three maps being low together; for example, structure 0.20,
            // material 0.10 and fusion 0.30 flag risk even when visible risk is small.
            bool mask = plan.Maps.MaskVisibleRisk > plan.Visibility.MaxMaskRisk || (plan.Maps.Structure < 0.28f && plan.Maps.MaterialReaction < 0.25f && plan.Maps.FusionConfidence < 0.36f);
            bool video = plan.Maps.TemporalStability < 0.46f;
            // Weakness also covers a missing required pass or weak fusion, so either of those
            // alone blocks a pass.
            bool weak = weakFusion || missingPass || plan.Maps.MapConfidence < 0.34f;
            // A pixel delta can only add weakness; when none is supplied, visibility is not
            // checked.
            if (realDelta.HasValue) weak = weak || !realDelta.Value.IsMeaningfullyVisible;
            bool pass = !missingUserProof && !mask && !video && !weak;
            // When several checks fail, only the first matching reason in this order is reported:
            // user proof, required pass, job support, mask, video. "VisuallyWeak" appears only
            // when weakness comes from map confidence below 0.34 or from an invisible delta.
            string reason = pass ? "Pass" : missingUserProof ? "MissingUserTargetProof" : missingPass ? "MissingRequiredIntentPass" : weakFusion ? "IntentJobSupportTooLow" : mask ? "MaskVisibleRisk" : video ? "VideoStabilityRisk" : "VisuallyWeak";
            return new HeroFxGraphV2GateResult(pass, weak, mask, missingUserProof, video, reason);
        }

        /// <summary>
        /// Every role in the profile's RequiredPasses must match the Role of at least one plan
        /// pass. An empty required list yields false, and a null plan or profile counts as missing.
        /// </summary>
        private static bool MissingRequiredPass(HeroFxGraphV2ResolvedPlan plan, HeroFxGraphV2IntentProfile intent)
        {
            if (plan == null || intent == null) return true;
            for (int i = 0; i < intent.RequiredPasses.Count; i++)
            {
                var required = intent.RequiredPasses[i];
                bool found = false;
                for (int p = 0; p < plan.Passes.Count; p++) if (plan.Passes[p].Role == required) { found = true; break; }
                if (!found) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// A blank or whitespace state defaults to "Pass", and a null reason becomes empty.
    /// </summary>
    internal readonly struct HeroFxGraphV2DiagnosticResult
    {
        public HeroFxGraphV2DiagnosticResult(bool visuallyWeak, bool maskVisibleRisk, bool videoStabilityRisk, bool proofRisk, double averageDelta, double maxDelta, double affectedPixelsPercent, string state, string reason)
        {
            VisuallyWeak = visuallyWeak;
            MaskVisibleRisk = maskVisibleRisk;
            VideoStabilityRisk = videoStabilityRisk;
            ProofRisk = proofRisk;
            AverageDelta = averageDelta;
            MaxDelta = maxDelta;
            AffectedPixelsPercent = affectedPixelsPercent;
            State = string.IsNullOrWhiteSpace(state) ? "Pass" : state;
            Reason = reason ?? string.Empty;
        }
        public bool VisuallyWeak { get; }
        public bool MaskVisibleRisk { get; }
        public bool VideoStabilityRisk { get; }
        public bool ProofRisk { get; }
        public double AverageDelta { get; }
        public double MaxDelta { get; }
        public double AffectedPixelsPercent { get; }
        public string State { get; }
        public string Reason { get; }

        /// <summary>
        /// These two properties are aliases that return the same values as AffectedPixelsPercent
        /// and MaskVisibleRisk.
        /// </summary>
        public double AffectedPercent => AffectedPixelsPercent;
        public bool MaskRisk => MaskVisibleRisk;
    }
}
