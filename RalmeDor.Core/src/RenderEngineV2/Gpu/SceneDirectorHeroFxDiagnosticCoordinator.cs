/*
 * Folds a list of per-effect diagnostic records into one pass/warn/fail summary. Evaluate counts
 * the records that break each rule and sends every count through a local Add helper. Add records
 * one issue line and a failure code for each rule that fires, and adds one to either the
 * hard-failure or the warning tally. Those tallies then set the status, the pass flag and the
 * forensic package kind. The creator text and the recommendation come from fixed priority ladders
 * in ResolveCreatorSummary and ResolveRecommendation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.Core.RenderEngineV2.Gpu;

/// <summary>
/// Plain result object that only Evaluate fills in; it has no logic of its own.
/// </summary>
public sealed class SceneDirectorHeroFxDiagnosticSummary
{
    public bool Passed { get; set; }
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// Holds one human-readable line per rule that fired, in the order of the Add calls, each
    /// ending with the number of matching records.
    /// </summary>
    public string[] Issues { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Codes are checked case-insensitively before they are added, so each code appears at most
    /// once, in Add call order.
    /// </summary>
    public string[] FailureCodes { get; set; } = Array.Empty<string>();
    public string CreatorSummary { get; set; } = string.Empty;
    public string DeveloperSummary { get; set; } = string.Empty;
    public string Recommendation { get; set; } = string.Empty;
    public bool ForensicDebugExportRecommended { get; set; }
    public string ForensicDebugPackageKind { get; set; } = string.Empty;
    /// <summary>
    /// Counts rules that fired, not records: three records with a target hash mismatch still add
    /// only one hard failure.
    /// </summary>
    public int HardFailureCount { get; set; }
    public int WarningCount { get; set; }
}

public static class SceneDirectorHeroFxDiagnosticCoordinator
{
    public static SceneDirectorHeroFxDiagnosticSummary Evaluate(IReadOnlyList<SceneDirectorLocalEffectDiagnosticRecord> records)
    {
        // A null list is treated as empty, and null entries are dropped. With no rows every count
        // is zero and both set-hash checks pass, so the result is Pass.
        var rows = (records ?? Array.Empty<SceneDirectorLocalEffectDiagnosticRecord>()).Where(x => x != null).ToList();
        var issues = new List<string>();
        var codes = new List<string>();
        var hard = 0;
        var warn = 0;

        // Local function that closes over issues, codes, hard and warn. Each call that fires adds
        // exactly one issue and one to a single tally, however many records matched.
        void Add(bool condition, string code, string issue, bool hardFail)
        {
            if (!condition) return;
            if (!codes.Contains(code, StringComparer.OrdinalIgnoreCase)) codes.Add(code);
            issues.Add(issue);
            if (hardFail) hard++; else warn++;
        }

        var user = rows.Count(x => x.UserOwned);
        // The counts from here through the support-bundle count only look at user-owned rows. Rows
        // that are not user-owned can never raise these authority or parity rules.
        var hashMismatch = rows.Count(x => x.UserOwned && !x.TargetHashMatched);
        var missingEvent = rows.Count(x => x.UserOwned && string.IsNullOrWhiteSpace(x.SceneDirectorEventId));
        var missingTarget = rows.Count(x => x.UserOwned && string.IsNullOrWhiteSpace(x.SceneDirectorTargetId));
        var missingPreview = rows.Count(x => x.UserOwned && !x.PreviewProofAvailable);
        var missingFinal = rows.Count(x => x.UserOwned && !x.FinalProofAvailable);
        var previewFinalMismatch = rows.Count(x => x.UserOwned && !x.PreviewFinalPlanMatched);
        var supportMismatch = rows.Count(x => x.UserOwned && !x.SupportBundleMatched);
        // With no user-owned rows the check passes outright. Otherwise every user-owned row must
        // have its flag set; a single false fails the rule.
        var eventSetHashMatched = user <= 0 || AllTrue(rows.Where(x => x.UserOwned).Select(x => x.PreviewFinalEventSetMatched));
        var layerSetHashMatched = user <= 0 || AllTrue(rows.Where(x => x.UserOwned).Select(x => x.PreviewFinalLayerSetMatched));
        // Authority mutation, mask risk and the effect-specific flags below are counted over all
        // rows, whether user-owned or not.
        var authMutation = rows.Count(x => x.UserAuthorityViolation);
        var maskRisk = rows.Count(x => x.MaskVisibleRisk);
        // Both pixel counts only consider rows whose effect id names a hero effect. A row can land
        // in only one of them, because the weak-delta count requires the delta to be ready.
        var noPixel = rows.Count(x => IsHeroFx(x) && !x.RealPixelDeltaReady);
        var mildPixel = rows.Count(x => IsHeroFx(x) && x.RealPixelDeltaReady && !x.RealPixelDeltaMeaningful);
        var noPower = rows.Count(x => x.PowerSurgeMissingCrawl);
        var powerRoute = rows.Count(x => x.PowerSurgeRouteOnlyViolation);
        var noMat = rows.Count(x => x.UnstableLightMissingMaterialReaction);
        var unstableWash = rows.Count(x => x.UnstableLightAreaWashRisk);
        var noFront = rows.Count(x => x.RevealPulseMissingRevealFront);
        var noContact = rows.Count(x => x.DustBurstMissingContactEmitter);
        var noGaze = rows.Count(x => x.AttentionSweepMissingGazePath);
        var noPulse = rows.Count(x => x.OminousPulseMissingPressureDepth);
        var mpass = rows.Count(x => x.MultiPassNotTrusted);
        // && binds tighter than ||. A row counts if it has video-stability risk, or if continuity
        // is untrusted and its snapshot hash is above zero. An untrusted row with hash 0 is not
        // counted unless it also has video-stability risk.
        var temporal = rows.Count(x => x.VideoStabilityRisk || !x.TemporalContinuityTrusted && x.TemporalSnapshotHash > 0);
        var failed = rows.Count(x => x.ProbeFailed);
        var fallback = rows.Count(x => x.FallbackProbe);

        // Only the weak pixel-delta, temporal and fallback-probe rules are warnings; every other
        // rule is a hard failure.
        Add(hashMismatch > 0, "SDX-AUTH-003", $"User target hash mismatch: {hashMismatch}", true);
        Add(missingEvent > 0, "SDX-AUTH-001", $"Missing user event proof: {missingEvent}", true);
        Add(missingTarget > 0, "SDX-AUTH-002", $"Missing user target proof: {missingTarget}", true);
        Add(authMutation > 0, "SDX-AUTH-004", $"User authority mutated after authoring: {authMutation}", true);
        Add(missingPreview > 0, "SDX-PARITY-001", $"Missing preview plan proof: {missingPreview}", true);
        Add(missingFinal > 0, "SDX-PARITY-002", $"Missing final plan proof: {missingFinal}", true);
        Add(previewFinalMismatch > 0, "SDX-PARITY-003", $"Preview/final plan mismatch: {previewFinalMismatch}", true);
        Add(supportMismatch > 0, "SDX-PARITY-004", $"Preview/final support bundle mismatch: {supportMismatch}", true);
        Add(!eventSetHashMatched, "SDX-PARITY-005", "Preview/final event-set hash mismatch", true);
        Add(!layerSetHashMatched, "SDX-PARITY-006", "Preview/final layer-set hash mismatch", true);
        Add(maskRisk > 0, "SDX-SCOPE-003", $"Mask-visible risk: {maskRisk}", true);
        Add(noPixel > 0, "SDX-PIXEL-001", $"Real pixel-delta proof missing: {noPixel}", true);
        Add(mildPixel > 0, "SDX-PIXEL-002", $"Real pixel-delta too weak: {mildPixel}", false);
        Add(noPower > 0, "SDX-POWER-ROUTE-001", $"PowerSurge missing crawl routes: {noPower}", true);
        Add(powerRoute > 0, "SDX-POWER-ROUTE-002", $"PowerSurge visible area is not route-only: {powerRoute}", true);
        Add(noMat > 0, "SDX-MAT-GLINT-002", $"UnstableLight missing material/glint proof: {noMat}", true);
        Add(unstableWash > 0, "SDX-MAT-WASH-003", $"UnstableLight area-wash risk: {unstableWash}", true);
        Add(noFront > 0, "SDX-REVEAL-FRONT-001", $"RevealPulse missing reveal-front proof: {noFront}", true);
        Add(noContact > 0, "SDX-DUST-CONTACT-001", $"DustBurst missing contact emitter proof: {noContact}", true);
        Add(noGaze > 0, "SDX-GAZE-PATH-001", $"AttentionSweep missing gaze-path proof: {noGaze}", true);
        Add(noPulse > 0, "SDX-PULSE-DEPTH-001", $"OminousPulse missing pressure/depth proof: {noPulse}", true);
        Add(mpass > 0, "SDX-MPASS-OUTPUT-004", $"HeroFX multipass output not trusted: {mpass}", true);
        Add(temporal > 0, "SDX-TEMPORAL-001", $"Temporal continuity risk: {temporal}", false);
        Add(failed > 0, "SDX-RUNTIME-001", $"Runtime probe failed: {failed}", true);
        Add(fallback > 0, "SDX-RUNTIME-002", $"Fallback probe used: {fallback}", false);

        // Any hard failure gives Fail; warnings alone give Warn. Passed stays true when there are
        // warnings only, for example hard=0 and warn=2 gives Warn with Passed true.
        var status = hard > 0 ? "Fail" : warn > 0 ? "Warn" : "Pass";
        // The package kind follows the same ladder as status: Full, Compact or None. The developer
        // summary is the code list sorted case-insensitively and joined with "; ".
        return new SceneDirectorHeroFxDiagnosticSummary
        {
            Passed = hard == 0,
            Status = status,
            Issues = issues.ToArray(),
            FailureCodes = codes.ToArray(),
            HardFailureCount = hard,
            WarningCount = warn,
            ForensicDebugExportRecommended = hard > 0 || warn > 0,
            ForensicDebugPackageKind = hard > 0 ? "Full" : warn > 0 ? "Compact" : "None",
            CreatorSummary = ResolveCreatorSummary(hard, warn, maskRisk, noPower, noMat, noFront, noContact, noGaze),
            DeveloperSummary = string.Join("; ", codes.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)),
            Recommendation = ResolveRecommendation(codes)
        };
    }

    /// <summary>
    /// Unlike Enumerable.All, an empty sequence returns false here. Evaluate covers that case with
    /// its user &lt;= 0 check. The loop stops at the first false.
    /// </summary>
    private static bool AllTrue(IEnumerable<bool> values)
    {
        var any = false;
        foreach (var value in values)
        {
            any = true;
            if (!value) return false;
        }
        return any;
    }

    /// <summary>
    /// Case-insensitive substring match, so "myPowerSurgeV2" counts. A null record or a null
    /// EffectId gives an empty id and returns false.
    /// </summary>
    private static bool IsHeroFx(SceneDirectorLocalEffectDiagnosticRecord record)
    {
        var id = record?.EffectId ?? string.Empty;
        return id.IndexOf("PowerSurge", StringComparison.OrdinalIgnoreCase) >= 0
            || id.IndexOf("UnstableLight", StringComparison.OrdinalIgnoreCase) >= 0
            || id.IndexOf("OminousPulse", StringComparison.OrdinalIgnoreCase) >= 0
            || id.IndexOf("RevealPulse", StringComparison.OrdinalIgnoreCase) >= 0
            || id.IndexOf("DustBurst", StringComparison.OrdinalIgnoreCase) >= 0
            || id.IndexOf("AttentionSweep", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Checked top to bottom and the first match wins, so mask risk hides every message below it.
    /// Warnings alone, or hard failures not named here, fall through to the generic review message.
    /// </summary>
    private static string ResolveCreatorSummary(int hard, int warn, int maskRisk, int powerMissing, int materialMissing, int revealMissing, int dustMissing, int gazeMissing)
    {
        if (hard == 0 && warn == 0) return "Scene Director effects are render-trustworthy.";
        if (maskRisk > 0) return "One or more effects are changing too much image area for their job.";
        if (powerMissing > 0) return "Arc Trace has no stable local trace proof.";
        if (materialMissing > 0) return "UnstableLight has no proven material/glint reaction.";
        if (revealMissing > 0) return "RevealPulse has no proven reveal front.";
        if (dustMissing > 0) return "DustBurst has no proven contact emitter.";
        if (gazeMissing > 0) return "AttentionSweep has no proven gaze path.";
        return "Scene Director render needs developer review.";
    }

    /// <summary>
    /// The order of the checks sets the priority, not the order of the codes, because the codes are
    /// first loaded into a case-insensitive set. If none of the six listed codes is present, the
    /// generic forensic-package advice is returned.
    /// </summary>
    private static string ResolveRecommendation(IEnumerable<string> codes)
    {
        var set = new HashSet<string>(codes, StringComparer.OrdinalIgnoreCase);
        if (set.Contains("SDX-POWER-ROUTE-001")) return "Arc Trace: local trace proof is weak. Retarget a smaller area or reduce spread.";
        if (set.Contains("SDX-MAT-GLINT-002")) return "UnstableLight: no material cluster or active glint proof. Use SafeGlint mode or retarget to highlight/material detail.";
        if (set.Contains("SDX-DUST-CONTACT-001")) return "DustBurst: no contact emitter found. Target a contact edge, floor line, crack or object boundary.";
        if (set.Contains("SDX-GAZE-PATH-001")) return "AttentionSweep: no gaze path found. Target should define what the viewer should be guided toward.";
        if (set.Contains("SDX-SCOPE-003")) return "Effect is reaching the final stack, but visible area is too broad for its job. Inspect forensic map overlays.";
        if (set.Contains("SDX-PARITY-003")) return "Preview/final parity failed. Do not judge effect quality until preview and final plans match.";
        return "Open the forensic debug package and inspect first failure code, worst frame, support maps and pass outputs.";
    }
}
