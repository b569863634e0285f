/*
 * Turns a card's ranking header, packaging advice and TTS plan into a subtitle recommendation.
 * Build decides two flags: fast pacing, from the target runtime or the preset, and burned
 * captions, from voice or narration. It derives every label, the word limit and the summaries from
 * those flags and the content mode. A missing card or header is replaced by a blank RankingHeader,
 * so Build still returns a full plan.
 */
using System;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.Ranking;

namespace RalmeDor.App.Services.Ranking
{
    public sealed class RankingSubtitleStylePlanner
    {
        public SubtitlePlan Build(ObdemexCardData card, RankingPackagingAdvisor.PackagingAdvice advice, RankingTtsPlanningService.RankingTtsPlan ttsPlan)
        {
            RankingHeader h = card?.RankingHeader ?? new RankingHeader();
            string mode = string.IsNullOrWhiteSpace(h.ContentModeKey) ? "Ranking" : h.ContentModeKey;
            // Missing advice counts as 18 seconds, which is fast. A 25-second target is not fast
            // unless the preset is "Fast Facts", matched case-insensitively.
            bool fast = (advice?.TargetRuntimeSeconds ?? 18d) <= 20d || string.Equals(h.StylePresetKey, "Fast Facts", StringComparison.OrdinalIgnoreCase);
            // Captions are burned in whenever narration text exists, even if the TTS plan is
            // disabled or null.
            bool burnedCaptions = ttsPlan?.Enabled == true || !string.IsNullOrWhiteSpace(h.RankingNarrationScript);
            int maxWords = fast ? 6 : 8;
            // Debate mode takes priority over pacing. This mode match is case-sensitive, unlike
            // the preset check above.
            string styleLabel = mode == "Debate" ? "Punchy Debate" : fast ? "Tight Shorts" : "Cinematic Clean";
            string modeLabel = burnedCaptions ? "Burned captions" : "Hook-only captions";
            string shortSummary = burnedCaptions ? $"{modeLabel} • 2 lines max • {maxWords} words/line" : $"{modeLabel} • title + hook emphasis";
            string summary = $"{modeLabel} with {styleLabel} styling. Keep subtitles to 2 lines max, about {maxWords} words per line, strong contrast, and lower-safe placement for mobile viewing.";
            return new SubtitlePlan { ModeLabel = modeLabel, StyleLabel = styleLabel, MaxWordsPerLine = maxWords, MaxLines = 2, BurnedCaptionsRecommended = burnedCaptions, Summary = summary, ShortSummary = shortSummary };
        }

        /// <summary>
        /// These defaults apply only when the plan is built elsewhere, because Build sets every
        /// property.
        /// </summary>
        public sealed class SubtitlePlan
        {
            public string ModeLabel { get; init; } = "Hook-only";
            public string StyleLabel { get; init; } = "High Contrast";
            public int MaxWordsPerLine { get; init; } = 8;
            public int MaxLines { get; init; } = 2;
            public bool BurnedCaptionsRecommended { get; init; }
            public string Summary { get; init; } = string.Empty;
            public string ShortSummary { get; init; } = string.Empty;
        }
    }
}
