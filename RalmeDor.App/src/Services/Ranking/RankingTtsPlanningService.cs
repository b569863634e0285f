/*
 * Derives a TTS plan from a ranking header: narration size and paragraph count, provider and
 * voice, whether voice is on, estimated credits, and whether consent is needed. BuildPlan
 * substitutes defaults for missing values, then calls EstimateCredits and BuildSummary. The
 * resulting plan is read by the subtitle planner and the consent summary builder.
 */
using System;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.Ranking;

namespace RalmeDor.App.Services.Ranking
{
    public sealed class RankingTtsPlanningService
    {
        public RankingTtsPlan BuildPlan(RankingHeader header)
        {
            if (header == null)
            {
                header = new RankingHeader();
            }

            string narration = header.RankingNarrationScript ?? string.Empty;
            int charCount = narration.Length;
            // Counts blank-line-separated blocks with a minimum of 1. "A\n\nB\n\nC" gives 3, and
            // an empty script still gives 1.
            int segments = Math.Max(1, narration.Split(new[] { "\r\n\r\n", "\n\n" }, StringSplitOptions.RemoveEmptyEntries).Length);
            string provider = string.IsNullOrWhiteSpace(header.TtsProviderKey) ? "None" : header.TtsProviderKey.Trim();
            string voice = string.IsNullOrWhiteSpace(header.TtsVoiceKey) ? "Default" : header.TtsVoiceKey.Trim();
            // A blank provider was already turned into "None", so voice stays off without a
            // provider even when auto-build is set.
            bool enabled = header.AutoBuildTts && provider != "None";
            double estimatedCredits = enabled ? EstimateCredits(provider, charCount) : 0d;
            // Set for 1 to 549 characters regardless of whether voice is enabled.
            bool canReuseCache = charCount > 0 && charCount < 550;
            // The Manual provider estimates 0 and so never requires consent.
            bool requiresConsent = enabled && estimatedCredits > 0.01d;

            return new RankingTtsPlan
            {
                Enabled = enabled,
                ProviderKey = provider,
                VoiceKey = voice,
                CharacterCount = charCount,
                EstimatedSegments = segments,
                EstimatedCredits = estimatedCredits,
                CanReuseCache = canReuseCache,
                RequiresConsent = requiresConsent,
                Summary = BuildSummary(enabled, provider, voice, charCount, segments, estimatedCredits, canReuseCache)
            };
        }

        private static double EstimateCredits(string provider, int characters)
        {
            if (characters <= 0)
            {
                return 0d;
            }

            // Provider names match case-sensitively, and unknown names use 1/32. For example, 560
            // characters on ElevenLabs costs 20 credits, and 380 on OpenAI costs 380 × 100 / 3800
            // = 10.
            double rate = provider switch
            {
                "ElevenLabs" => 1d / 28d,
                "OpenAI" => 100d / (4d * 950d),
                "Manual" => 0d,
                _ => 1d / 32d
            };

            // Math.Round defaults to round-half-to-even at two decimals.
            return Math.Round(characters * rate, 2);
        }

        private static string BuildSummary(bool enabled, string provider, string voice, int characters, int segments, double credits, bool canReuse)
        {
            if (!enabled)
            {
                return "AI voice is off. The short can still render caption-only or with manual audio.";
            }

            return $"AI voice may use credits • provider: {provider} • voice: {voice} • chars: {characters} • segments: {segments} • est. credits: {credits:0.##} • {(canReuse ? "stable lines may reuse cache" : "expect a fresh generation pass")}.";
        }

        /// <summary>
        /// The plan has init-only properties and cannot be changed after BuildPlan returns it.
        /// </summary>
        public sealed class RankingTtsPlan
        {
            public bool Enabled { get; init; }
            public string ProviderKey { get; init; } = "None";
            public string VoiceKey { get; init; } = "Default";
            public int CharacterCount { get; init; }
            public int EstimatedSegments { get; init; }
            public double EstimatedCredits { get; init; }
            public bool CanReuseCache { get; init; }
            public bool RequiresConsent { get; init; }
            public string Summary { get; init; } = string.Empty;
        }
    }
}
