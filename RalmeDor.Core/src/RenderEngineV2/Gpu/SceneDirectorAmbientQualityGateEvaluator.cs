/*
 * Scores each ambient-style local effect in a render against fixed quality and proof floors, then
 * rolls the per-effect results into one report. Evaluate filters the incoming diagnostic records
 * with IsAmbientEffect and passes each survivor to EvaluateOne. EvaluateOne builds a visual-proof
 * snapshot, derives continuous scores and all-or-nothing proof scores, and picks the first failing
 * check in a fixed priority order. Evaluate then counts failures per check, splits them into hard
 * failures and warnings, and attaches summary texts and failure codes. No state is shared between
 * calls; the only outside input is the runtime flag that switches the gate on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.Core.RenderEngineV2.Gpu;

public static class SceneDirectorAmbientQualityGateEvaluator
{
    /// <summary>
    /// Minimum texture score for TexturePass; scores are clamped to [0, 1], so every floor here
    /// sits on that scale.
    /// </summary>
    private const double TextureFloor = 0.32;
    private const double DepthFloor = 0.28;
    private const double LensFloor = 0.24;
    private const double WorldFloor = 0.30;
    /// <summary>
    /// Performance floor is high enough that a record flagged with video stability risk always
    /// fails: its best case is 0.20 + 0.12 = 0.32.
    /// </summary>
    private const double PerformanceFloor = 0.58;
    /// <summary>
    /// Applied to each item's weighted overall score; items below it add one warning each in
    /// Evaluate, even when every individual check passes.
    /// </summary>
    private const double OverallFloor = 0.62;

    /// <summary>
    /// Returns Empty() when the gate flag is off or no record qualifies, so callers always get a
    /// non-null report.
    /// </summary>
    public static SceneDirectorAmbientQualityGateReport Evaluate(IEnumerable<SceneDirectorLocalEffectDiagnosticRecord> records)
    {
        // With the flag off, the gate reports Pass without looking at the records at all.
        if (!SceneDirectorAmbientRuntimeFlags.EnableHardAmbientQualityGate)
        {
            return SceneDirectorAmbientQualityGateReport.Empty();
        }

        // A null sequence becomes an empty array, and null entries or non-ambient effect ids are
        // dropped before scoring.
        SceneDirectorAmbientQualityGateItem[] items = records?
            .Where(x => x != null && IsAmbientEffect(x.EffectId))
            .Select(EvaluateOne)
            .ToArray() ?? Array.Empty<SceneDirectorAmbientQualityGateItem>();
        // The Average calls below throw on an empty sequence, so this return is what keeps them
        // safe.
        if (items.Length == 0)
        {
            return SceneDirectorAmbientQualityGateReport.Empty();
        }

        // Each count is the number of items failing that one check, so a single item can add to
        // several counts at once.
        int realPixelMissing = items.Count(x => !x.RealPixelProofPass);
        int estimatedOnly = items.Count(x => x.EstimatedOnlyBlocked);
        int segmentMissing = items.Count(x => !x.SegmentBakeTruthPass);
        int materialMissing = items.Count(x => !x.MaterialBindingProofPass);
        int proofMissing = items.Count(x => !x.ProofFramePass);
        int textureWeak = items.Count(x => !x.TexturePass);
        int depthWeak = items.Count(x => !x.DepthPass);
        int lensWeak = items.Count(x => !x.LensPass);
        int worldWeak = items.Count(x => !x.WorldPass);
        int parity = items.Count(x => !x.PreviewFinalPass);
        int perf = items.Count(x => !x.PerformancePass);
        // These six proof checks make up the hard failures; any one of them, even on one item,
        // turns the whole report to Fail.
        int hardFailures = realPixelMissing + estimatedOnly + segmentMissing + materialMissing + proofMissing + parity;
        // Quality checks only warn; the overall-floor term counts items rather than checks.
        // Example: one item with weak texture and overall 0.55 adds 2 warnings.
        int warnings = textureWeak + depthWeak + lensWeak + worldWeak + perf + items.Count(x => x.OverallScore < OverallFloor);
        // Hard failures outrank warnings, so a report with both reads Fail, and Pass needs both
        // totals at zero.
        string status = hardFailures > 0 ? "Fail" : warnings > 0 ? "Warn" : "Pass";
        // Codes are added in a fixed priority order, which FailureCodes keeps; DeveloperSummary
        // re-sorts them case-insensitively.
        List<string> codes = new();
        AddCode(codes, realPixelMissing > 0, "SDX-AMBIENT-REALPIXEL-001");
        AddCode(codes, estimatedOnly > 0, "SDX-AMBIENT-ESTIMATED-ONLY-001");
        AddCode(codes, segmentMissing > 0, "SDX-AMBIENT-SEGBAKE-001");
        AddCode(codes, materialMissing > 0, "SDX-AMBIENT-MATERIALBINDING-001");
        AddCode(codes, proofMissing > 0, "SDX-AMBIENT-PROOF-FRAME-001");
        AddCode(codes, textureWeak > 0, "SDX-AMBIENT-TEXTURE-001");
        AddCode(codes, depthWeak > 0, "SDX-AMBIENT-DEPTH-001");
        AddCode(codes, lensWeak > 0, "SDX-AMBIENT-LENS-001");
        AddCode(codes, worldWeak > 0, "SDX-AMBIENT-WORLD-001");
        AddCode(codes, parity > 0, "SDX-AMBIENT-PARITY-001");
        AddCode(codes, perf > 0, "SDX-AMBIENT-PERF-001");

        // The count and average fields are computed over the filtered ambient items only, and
        // every average is clamped and rounded to four places.
        return new SceneDirectorAmbientQualityGateReport
        {
            Passed = hardFailures == 0 && warnings == 0,
            Status = status,
            AmbientEffectCount = items.Length,
            PassedCount = items.Count(x => x.Passed),
            WarningCount = warnings,
            HardFailureCount = hardFailures,
            TextureWeakCount = textureWeak,
            DepthWeakCount = depthWeak,
            LensWeakCount = lensWeak,
            WorldWeakCount = worldWeak,
            PreviewFinalMismatchCount = parity,
            PerformanceRiskCount = perf,
            RealPixelProofMissingCount = realPixelMissing,
            EstimatedOnlyCount = estimatedOnly,
            SegmentBakeMissingCount = segmentMissing,
            MaterialBindingMissingCount = materialMissing,
            ProofFrameMissingCount = proofMissing,
            AverageTexturePresenceScore = Round(items.Average(x => x.TexturePresenceScore)),
            AverageDepthSeparationScore = Round(items.Average(x => x.DepthSeparationScore)),
            AverageLensLayerScore = Round(items.Average(x => x.LensLayerScore)),
            AverageWorldLayerScore = Round(items.Average(x => x.WorldLayerScore)),
            AverageOverallScore = Round(items.Average(x => x.OverallScore)),
            AverageRealPixelProofScore = Round(items.Average(x => x.RealPixelProofScore)),
            AverageSegmentBakeTruthScore = Round(items.Average(x => x.SegmentBakeTruthScore)),
            AverageMaterialBindingProofScore = Round(items.Average(x => x.MaterialBindingProofScore)),
            AverageProofFrameScore = Round(items.Average(x => x.ProofFrameScore)),
            FailureCodes = codes.ToArray(),
            CreatorSummary = ResolveCreatorSummary(status, realPixelMissing, segmentMissing, materialMissing, proofMissing, parity),
            DeveloperSummary = string.Join(";", codes.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)),
            Recommendation = ResolveRecommendation(realPixelMissing, segmentMissing, materialMissing, proofMissing, parity, textureWeak, depthWeak, lensWeak, worldWeak),
            Items = items
        };
    }

    /// <summary>
    /// Derives all scores for one record and decides its pass state, first failure code and
    /// recommendation.
    /// </summary>
    private static SceneDirectorAmbientQualityGateItem EvaluateOne(SceneDirectorLocalEffectDiagnosticRecord record)
    {
        // The proof snapshot feeds the binary scores below and is also stored on the item as
        // VisualProof.
        SceneDirectorAmbientVisualProofRecord proof = BuildVisualProof(record);
        // Pixel delta is weighted 18x, so an average delta of 0.01 adds 0.18, the same as having
        // the atlas sampled.
        double texture = Clamp01(record.SupportMaterialField * 0.25 + record.SupportAtmosphereField * 0.18 + record.SupportImageFusion * 0.12 + record.RealAveragePixelDelta * 18.0 + (proof.AtlasSampled ? 0.18 : 0));
        double depth = Clamp01(record.SupportDepthField * 0.34 + record.SupportLayerSeparation * 0.24 + record.SupportImageFusion * 0.14 + (proof.DepthSampled ? 0.20 : 0));
        // The mask risk flag swings this score by 0.34: it subtracts 0.20 when set and adds 0.14
        // when clear.
        double lens = Clamp01(record.SupportMaskSuppression * 0.20 + record.SupportLayerSeparation * 0.20 + (record.MaskVisibleRisk ? -0.20 : 0.14) + record.RealMaxPixelDelta * 1.0 + (proof.ProtectionSampled ? 0.18 : 0));
        double world = Clamp01(record.SupportAtmosphereField * 0.28 + record.SupportTemporalField * 0.18 + record.SupportLayerSeparation * 0.18 + record.SupportImageFusion * 0.12 + (proof.SupportSampled ? 0.18 : 0));
        // Parity is all or nothing; it also needs a positive proof hash, so a hash of zero counts
        // as no proof.
        double parity = proof.PreviewFinalPlanMatched && proof.PreviewProofAvailable && proof.FinalProofAvailable && proof.PreviewFinalProofHash > 0 ? 1.0 : 0.0;
        // Starts from 0.82 or 0.20 for stability risk. Example: no risk, probe failed, continuity
        // trusted gives 0.82 - 0.28 + 0.12 = 0.66, which passes 0.58; without the trust bonus it
        // is 0.54 and fails.
        double perfScore = Clamp01((record.VideoStabilityRisk ? 0.20 : 0.82) - (record.FallbackProbe ? 0.16 : 0) - (record.ProbeFailed ? 0.28 : 0) + (record.TemporalContinuityTrusted ? 0.12 : 0));
        // An estimated-only delta zeroes this score even when a real delta is marked ready.
        double realPixelScore = proof.RealPixelDeltaReady && !proof.EstimatedDeltaOnly && record.RealPixelDeltaMeaningful ? 1.0 : 0.0;
        double segmentScore = proof.SegmentBakeTruth && proof.StrictBakedOutputUsed ? 1.0 : 0.0;
        // Material proof also requires all four sampled flags, so each missing sample costs both
        // this score and its bonus in the layer scores above.
        double materialScore = proof.MaterialBindingCriticalReady && proof.DepthSampled && proof.SupportSampled && proof.AtlasSampled && proof.ProtectionSampled ? 1.0 : 0.0;
        double proofFrameScore = proof.ProofSummaryAvailable && proof.SourceFrameReady && proof.BakedFrameReady && proof.DeltaFrameReady ? 1.0 : 0.0;
        // Weights sum to 1.0; the five binary proof scores alone contribute 0.58, so a fully
        // proven item with zero layer and performance scores lands at 0.58, below the 0.62 floor.
        double overall = Clamp01(texture * 0.11 + depth * 0.09 + lens * 0.08 + world * 0.08 + parity * 0.16 + perfScore * 0.06 + realPixelScore * 0.18 + segmentScore * 0.12 + materialScore * 0.08 + proofFrameScore * 0.04);

        bool texturePass = texture >= TextureFloor;
        bool depthPass = depth >= DepthFloor;
        bool lensPass = lens >= LensFloor;
        bool worldPass = world >= WorldFloor;
        // Binary scores are exactly 0 or 1, so a 0.99 threshold behaves as a check for 1.0.
        bool parityPass = parity >= 0.99;
        bool performancePass = perfScore >= PerformanceFloor;
        bool realPixelPass = realPixelScore >= 0.99;
        bool segmentPass = segmentScore >= 0.99;
        bool materialPass = materialScore >= 0.99;
        bool proofPass = proofFrameScore >= 0.99;
        // Passed requires every check plus the overall floor, so it is stricter than any single
        // pass flag.
        bool passed = texturePass && depthPass && lensPass && worldPass && parityPass && performancePass && realPixelPass && segmentPass && materialPass && proofPass && overall >= OverallFloor;
        // The estimated-only flag is passed inverted, matching the parameter's not-estimated
        // meaning.
        string code = ResolveFirstFailure(realPixelPass, proof.EstimatedDeltaOnly == false, segmentPass, materialPass, proofPass, parityPass, texturePass, depthPass, lensPass, worldPass, performancePass, overall);
        return new SceneDirectorAmbientQualityGateItem
        {
            EffectId = record.EffectId ?? string.Empty,
            EventId = record.SceneDirectorEventId ?? string.Empty,
            TargetId = record.SceneDirectorTargetId ?? string.Empty,
            StartSeconds = record.GlobalStartSeconds,
            EndSeconds = record.GlobalEndSeconds,
            TexturePresenceScore = Round(texture),
            DepthSeparationScore = Round(depth),
            LensLayerScore = Round(lens),
            WorldLayerScore = Round(world),
            PreviewFinalMatchScore = parity,
            PerformanceScore = Round(perfScore),
            RealPixelProofScore = realPixelScore,
            SegmentBakeTruthScore = segmentScore,
            MaterialBindingProofScore = materialScore,
            ProofFrameScore = proofFrameScore,
            OverallScore = Round(overall),
            TexturePass = texturePass,
            DepthPass = depthPass,
            LensPass = lensPass,
            WorldPass = worldPass,
            PreviewFinalPass = parityPass,
            PerformancePass = performancePass,
            RealPixelProofPass = realPixelPass,
            SegmentBakeTruthPass = segmentPass,
            MaterialBindingProofPass = materialPass,
            ProofFramePass = proofPass,
            EstimatedOnlyBlocked = proof.EstimatedDeltaOnly,
            Passed = passed,
            State = passed ? "Pass" : IsHardFailure(code) ? "FailProof" : "WarnQuality",
            FirstFailureCode = code,
            Recommendation = ResolveItemRecommendation(code),
            VisualProof = proof
        };
    }

    /// <summary>
    /// Matches case-insensitive substrings, so an id like "MorningAmbientFog" qualifies; a null id
    /// becomes empty and matches nothing.
    /// </summary>
    public static bool IsAmbientEffect(string? effectId)
    {
        string value = effectId ?? string.Empty;
        // The DustBurst exclusion is checked first, so it wins even when the id also contains
        // Ambient or Wind.
        if (value.IndexOf("DustBurst", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return false;
        }
        return value.IndexOf("Ambient", StringComparison.OrdinalIgnoreCase) >= 0
            || value.IndexOf("HeatHaze", StringComparison.OrdinalIgnoreCase) >= 0
            || value.IndexOf("FrostLens", StringComparison.OrdinalIgnoreCase) >= 0
            || value.IndexOf("DirectionalWind", StringComparison.OrdinalIgnoreCase) >= 0
            || value.IndexOf("Wind", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Copies the proof flags, both hashes and the five paths from the record into a separate proof
    /// object without changing any value.
    /// </summary>
    private static SceneDirectorAmbientVisualProofRecord BuildVisualProof(SceneDirectorLocalEffectDiagnosticRecord r)
    {
        return new SceneDirectorAmbientVisualProofRecord
        {
            RealPixelDeltaReady = r.RealPixelDeltaReady,
            EstimatedDeltaOnly = r.EstimatedDeltaOnly,
            PreviewProofAvailable = r.PreviewProofAvailable,
            FinalProofAvailable = r.FinalProofAvailable,
            PreviewFinalPlanMatched = r.PreviewFinalPlanMatched,
            SegmentBakeTruth = r.AmbientSegmentBakeTruth,
            StrictBakedOutputUsed = r.AmbientStrictBakedOutputUsed,
            ProofSummaryAvailable = r.AmbientProofSummaryAvailable,
            SourceFrameReady = r.AmbientSourceFrameReady,
            BakedFrameReady = r.AmbientBakedFrameReady,
            DeltaFrameReady = r.AmbientDeltaFrameReady,
            MaterialBindingCriticalReady = r.AmbientMaterialBindingCriticalReady,
            DepthSampled = r.AmbientDepthSampled,
            SupportSampled = r.AmbientSupportSampled,
            AtlasSampled = r.AmbientAtlasSampled,
            ProtectionSampled = r.AmbientProtectionSampled,
            PreviewFinalProofHash = r.AmbientPreviewFinalProofHash,
            MaterialBindingProofHash = r.AmbientMaterialBindingProofHash,
            BakedOutputPath = r.AmbientBakedOutputPath,
            ProofSummaryPath = r.AmbientProofSummaryPath,
            SourceFramePath = r.AmbientSourceFramePath,
            BakedFramePath = r.AmbientBakedFramePath,
            DeltaFramePath = r.AmbientDeltaFramePath
        };
    }

    /// <summary>
    /// Skips false conditions and codes already present, comparing case-insensitively, so each code
    /// appears at most once.
    /// </summary>
    private static void AddCode(ICollection<string> codes, bool condition, string code)
    {
        if (condition && !codes.Contains(code, StringComparer.OrdinalIgnoreCase))
        {
            codes.Add(code);
        }
    }

    /// <summary>
    /// Returns the first failing check in hard-failure-first order; an empty string means the item
    /// passed every check.
    /// </summary>
    private static string ResolveFirstFailure(bool realPixel, bool notEstimatedOnly, bool segment, bool material, bool proofFrame, bool parity, bool texture, bool depth, bool lens, bool world, bool performance, double overall)
    {
        if (!realPixel) return "SDX-AMBIENT-REALPIXEL-001";
        if (!notEstimatedOnly) return "SDX-AMBIENT-ESTIMATED-ONLY-001";
        if (!segment) return "SDX-AMBIENT-SEGBAKE-001";
        if (!material) return "SDX-AMBIENT-MATERIALBINDING-001";
        if (!proofFrame) return "SDX-AMBIENT-PROOF-FRAME-001";
        if (!parity) return "SDX-AMBIENT-PARITY-001";
        if (!texture) return "SDX-AMBIENT-TEXTURE-001";
        if (!depth) return "SDX-AMBIENT-DEPTH-001";
        if (!lens) return "SDX-AMBIENT-LENS-001";
        if (!world) return "SDX-AMBIENT-WORLD-001";
        if (!performance) return "SDX-AMBIENT-PERF-001";
        // An item that clears every named check but misses the overall floor is reported under the
        // texture code.
        return overall >= OverallFloor ? string.Empty : "SDX-AMBIENT-TEXTURE-001";
    }

    /// <summary>
    /// Picks one line for non-technical readers; the order makes real pixel proof the highest
    /// priority after a clean pass.
    /// </summary>
    private static string ResolveCreatorSummary(string status, int realPixel, int segment, int material, int proofFrames, int parity)
    {
        if (status == "Pass") return "Atmosphere preview and final have strict baked visual proof.";
        if (realPixel > 0) return "Atmosphere is not backed by real pixel-delta proof yet.";
        if (segment > 0) return "Atmosphere did not prove strict baked segment usage.";
        if (material > 0) return "Atmosphere did not prove material/depth/support/protection bindings.";
        if (proofFrames > 0) return "Atmosphere proof frames are missing.";
        if (parity > 0) return "Atmosphere preview and final do not prove the same baked look yet.";
        // Reached for Warn reports and for Fail reports whose only hard failures are
        // estimated-only counts.
        return "Atmosphere needs visual quality review.";
    }

    /// <summary>
    /// Ordered like the creator summary; performance and overall-score warnings are not inputs, so
    /// a report warned only for those gets the final text.
    /// </summary>
    private static string ResolveRecommendation(int realPixel, int segment, int material, int proofFrames, int parity, int texture, int depth, int lens, int world)
    {
        if (realPixel > 0) return "Do not tune strength yet; fix missing real pixel proof first.";
        if (segment > 0) return "Fix strict baked segment usage before judging atmosphere quality.";
        if (material > 0) return "Verify MaterialBindingSet carries DepthHint, SupportPacked, MaterialAtlas and Protection through final.";
        if (proofFrames > 0) return "Export source/baked/delta proof frames for every ambient segment.";
        if (parity > 0) return "Fix preview/final baked proof hash mismatch before look tuning.";
        if (texture + depth + lens + world > 0) return "Proof exists; continue effect-specific visual tuning.";
        return "No action required.";
    }

    /// <summary>
    /// Maps a first-failure code to a per-item message; the empty code from a passing item falls to
    /// the default arm.
    /// </summary>
    private static string ResolveItemRecommendation(string code) => code switch
    {
        "SDX-AMBIENT-REALPIXEL-001" => "Real pixel delta proof is missing.",
        "SDX-AMBIENT-ESTIMATED-ONLY-001" => "Estimated-only ambient proof is blocked.",
        "SDX-AMBIENT-SEGBAKE-001" => "Strict baked segment truth is missing.",
        "SDX-AMBIENT-MATERIALBINDING-001" => "Material binding proof is missing.",
        "SDX-AMBIENT-PROOF-FRAME-001" => "Source/baked/delta proof frames are missing.",
        "SDX-AMBIENT-PARITY-001" => "Preview/final baked identity must match first.",
        "SDX-AMBIENT-TEXTURE-001" => "Texture contribution is below the product floor.",
        "SDX-AMBIENT-DEPTH-001" => "Depth/layer separation is below the product floor.",
        "SDX-AMBIENT-LENS-001" => "Lens layer proof is below the product floor.",
        "SDX-AMBIENT-WORLD-001" => "World layer proof is below the product floor.",
        "SDX-AMBIENT-PERF-001" => "Performance or fallback risk is too high.",
        _ => "Ambient quality gate passed."
    };

    /// <summary>
    /// These six codes are the same checks summed into hardFailures in Evaluate; an item failing
    /// one is marked FailProof, otherwise WarnQuality.
    /// </summary>
    private static bool IsHardFailure(string code) =>
        code == "SDX-AMBIENT-REALPIXEL-001" ||
        code == "SDX-AMBIENT-ESTIMATED-ONLY-001" ||
        code == "SDX-AMBIENT-SEGBAKE-001" ||
        code == "SDX-AMBIENT-MATERIALBINDING-001" ||
        code == "SDX-AMBIENT-PROOF-FRAME-001" ||
        code == "SDX-AMBIENT-PARITY-001";

    /// <summary>
    /// NaN and infinities become 0.0 rather than propagating into the weighted sums.
    /// </summary>
    private static double Clamp01(double value) => !double.IsFinite(value) ? 0.0 : Math.Max(0.0, Math.Min(1.0, value));
    /// <summary>
    /// Clamps before rounding, so every reported score stays in [0, 1] with at most four decimals.
    /// </summary>
    private static double Round(double value) => Math.Round(Clamp01(value), 4);
}

/// <summary>
/// Per-effect result built by EvaluateOne; continuous scores are rounded, binary proof scores are
/// exactly 0 or 1.
/// </summary>
public sealed class SceneDirectorAmbientQualityGateItem
{
    public string EffectId { get; set; } = string.Empty;
    public string EventId { get; set; } = string.Empty;
    public string TargetId { get; set; } = string.Empty;
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    public double TexturePresenceScore { get; set; }
    public double DepthSeparationScore { get; set; }
    public double LensLayerScore { get; set; }
    public double WorldLayerScore { get; set; }
    /// <summary>
    /// Holds the unrounded parity value, which is always 0.0 or 1.0.
    /// </summary>
    public double PreviewFinalMatchScore { get; set; }
    public double PerformanceScore { get; set; }
    public double RealPixelProofScore { get; set; }
    public double SegmentBakeTruthScore { get; set; }
    public double MaterialBindingProofScore { get; set; }
    public double ProofFrameScore { get; set; }
    public double OverallScore { get; set; }
    public bool TexturePass { get; set; }
    public bool DepthPass { get; set; }
    public bool LensPass { get; set; }
    public bool WorldPass { get; set; }
    public bool PreviewFinalPass { get; set; }
    public bool PerformancePass { get; set; }
    public bool RealPixelProofPass { get; set; }
    public bool SegmentBakeTruthPass { get; set; }
    public bool MaterialBindingProofPass { get; set; }
    public bool ProofFramePass { get; set; }
    /// <summary>
    /// Set straight from the record's estimated-only flag, independent of whether the real pixel
    /// check passed.
    /// </summary>
    public bool EstimatedOnlyBlocked { get; set; }
    public bool Passed { get; set; }
    /// <summary>
    /// One of "Pass", "FailProof" or "WarnQuality", set in EvaluateOne.
    /// </summary>
    public string State { get; set; } = string.Empty;
    /// <summary>
    /// Empty when the item passed; otherwise the first code from ResolveFirstFailure.
    /// </summary>
    public string FirstFailureCode { get; set; } = string.Empty;
    public string Recommendation { get; set; } = string.Empty;
    public SceneDirectorAmbientVisualProofRecord VisualProof { get; set; } = new();
}

/// <summary>
/// Aggregate over all ambient items in one render; counts are per check, so they can sum to more
/// than AmbientEffectCount.
/// </summary>
public sealed class SceneDirectorAmbientQualityGateReport
{
    public bool Passed { get; set; }
    public string Status { get; set; } = string.Empty;
    public int AmbientEffectCount { get; set; }
    public int PassedCount { get; set; }
    public int WarningCount { get; set; }
    public int HardFailureCount { get; set; }
    public int TextureWeakCount { get; set; }
    public int DepthWeakCount { get; set; }
    public int LensWeakCount { get; set; }
    public int WorldWeakCount { get; set; }
    public int PreviewFinalMismatchCount { get; set; }
    public int PerformanceRiskCount { get; set; }
    public int RealPixelProofMissingCount { get; set; }
    public int EstimatedOnlyCount { get; set; }
    public int SegmentBakeMissingCount { get; set; }
    public int MaterialBindingMissingCount { get; set; }
    public int ProofFrameMissingCount { get; set; }
    public double AverageTexturePresenceScore { get; set; }
    public double AverageDepthSeparationScore { get; set; }
    public double AverageLensLayerScore { get; set; }
    public double AverageWorldLayerScore { get; set; }
    public double AverageOverallScore { get; set; }
    public double AverageRealPixelProofScore { get; set; }
    public double AverageSegmentBakeTruthScore { get; set; }
    public double AverageMaterialBindingProofScore { get; set; }
    public double AverageProofFrameScore { get; set; }
    /// <summary>
    /// Codes in fixed priority order, one entry per failing check type, however many items failed
    /// it.
    /// </summary>
    public string[] FailureCodes { get; set; } = Array.Empty<string>();
    public string CreatorSummary { get; set; } = string.Empty;
    public string DeveloperSummary { get; set; } = string.Empty;
    public string Recommendation { get; set; } = string.Empty;
    public SceneDirectorAmbientQualityGateItem[] Items { get; set; } = Array.Empty<SceneDirectorAmbientQualityGateItem>();

    /// <summary>
    /// Used both when the gate is off and when no ambient effect is present; it reports a pass with
    /// all counts, averages and items left at their defaults.
    /// </summary>
    public static SceneDirectorAmbientQualityGateReport Empty() => new()
    {
        Passed = true,
        Status = "Pass",
        CreatorSummary = "No Ambient layer was present in this render.",
        DeveloperSummary = "AmbientQualityGateSkipped",
        Recommendation = "No action required for this render."
    };
}
