/*
 * Picks one next-step hint for the ranking workflow from the card, preview summary, TTS plan and
 * guard warnings. Build tests conditions in a fixed priority (topic, scenes, missing assets,
 * script, voice consent, blocking warnings, any warnings) and returns the message for the first
 * that holds, otherwise a ready message.
 */
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.Ranking;

namespace RalmeDor.App.Services.Ranking;

public sealed class RankingWorkflowNextStepAdvisor
{
    public string Build(
        ObdemexCardData card,
        RankingPreviewAssembler.PreviewSummary preview,
        RankingTtsPlanningService.RankingTtsPlan ttsPlan,
        IReadOnlyList<RankingGuardWarning> guardWarnings)
    {
        var header = card?.RankingHeader;
        var slots = card?.RankingSlots ?? new List<RankingSlot>();

        // A null card or a missing header also lands here.
        if (header == null || string.IsNullOrWhiteSpace(header.Line1Text))
        {
            return "Type the actual topic first so the engine can propose the right direction.";
        }

        if (slots.Count == 0)
        {
            return "Build scenes so the topic becomes a real countdown instead of an empty shell.";
        }

        if (preview?.MissingAssets > 0)
        {
            return $"Find or refine the remaining {preview.MissingAssets} missing visual(s) before render.";
        }

        if (string.IsNullOrWhiteSpace(header.RankingNarrationScript))
        {
            return "Build the script so preview, pacing, and TTS have something reliable to follow.";
        }

        // Consent counts only with a timestamp and an approved estimate no more than 0.01 below
        // the current one: an approval of 10.00 passes for an estimate of 10.005 but not for 10.5.
        if (ttsPlan?.RequiresConsent == true)
        {
            if (!header.TtsConsentTimestamp.HasValue || header.LastApprovedTtsCreditEstimate < ttsPlan.EstimatedCredits - 0.01)
            {
                return "Approve the current AI voice estimate or switch to caption-only mode before render.";
            }
        }

        // Severity must equal "Error" exactly, case included; any other severity falls through to
        // the next check.
        if (guardWarnings.Any(x => x.Severity == "Error"))
        {
            return "Resolve the blocking guard warnings before you ship the current variant.";
        }

        if (guardWarnings.Count > 0)
        {
            return "Build one preview pass, glance at the warnings, then render the active variant.";
        }

        return "The current variant looks safe. Build preview once if needed, then render the short.";
    }
}
