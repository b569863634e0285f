/*
 * Holds three text results of plan hardening: fallback summary, parity fingerprint and action
 * restraint summary, each empty by default.
 */
namespace RalmeDor.App.Features.Story.Animation
{
    public sealed class GmadPlanHardeningResult
    {
        public string FallbackSummary { get; set; } = string.Empty;

        public string ParityFingerprint { get; set; } = string.Empty;

        public string ActionRestraintSummary { get; set; } = string.Empty;
    }
}
