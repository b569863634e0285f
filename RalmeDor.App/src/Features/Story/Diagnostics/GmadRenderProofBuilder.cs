/*
 * Formats one semicolon-separated GMADProof line from a plan snapshot, effect plan and readiness
 * result, recording status, mode, family, target, timing window, parity and truth for logs.
 * Numbers use invariant culture, so the decimal separator never changes with locale.
 */
using System.Globalization;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.MicroAnimation;

namespace RalmeDor.App.Features.Story.Diagnostics;

public static class GmadRenderProofBuilder
{
    /// <summary>
    /// Only snapshot is required. Null plan or readiness values fall back to Unknown, 0, (none),
    /// (pending), 0.0, none or unknown. The window reads start-&gt;peak-&gt;end with three
    /// decimals, for example 1.250-&gt;1.600-&gt;2.100.
    /// </summary>
    public static string Build(VideoStoryEffectPlan? plan, GmadPlanSnapshot? snapshot, GmadReadinessSnapshot? readiness)
    {
        if (snapshot is null)
        {
            return "GMAD proof unavailable: snapshot missing.";
        }

        var family = snapshot.Resolution.PrimaryFamily.ToString();
        var target = snapshot.TargetBinding.DisplayLabel;
        var zone = snapshot.Timing.Zone.ToString();
        var peak = snapshot.Timing.PeakSeconds.ToString("F3", CultureInfo.InvariantCulture);
        var start = snapshot.Timing.StartSeconds.ToString("F3", CultureInfo.InvariantCulture);
        var end = snapshot.Timing.EndSeconds.ToString("F3", CultureInfo.InvariantCulture);
        var status = snapshot.Resolution.Status.ToString();
        var mode = readiness?.UiStateText ?? "Unknown";
        var source = plan?.PlanSource ?? "Unknown";
        var segments = plan?.Segments?.Count ?? 0;
        // One decimal place, so a score of 7.46 appears as 7.5.
        var truth = readiness?.TruthScore?.FinalScore.ToString("0.0", CultureInfo.InvariantCulture) ?? "0.0";
        var hardCap = readiness?.TruthScore?.IsHardCapped == true ? readiness.TruthScore.HardCapReason : "none";
        var capability = readiness?.TruthScore?.CapabilitySummary ?? "unknown";
        return
            $"GMADProof: Status={status}; Mode={mode}; Source={source}; Family={family}; Target={target}; Zone={zone}; Window={start}->{peak}->{end}; Segments={segments}; " +
            $"Fallback={plan?.GmadFallbackSummary ?? "(none)"}; Parity={plan?.GmadParityFingerprint ?? "(pending)"}; Truth={truth}; HardCap={hardCap}; Capability={capability}; " +
            $"Summary={snapshot.BuildSummary()}";
    }
}
