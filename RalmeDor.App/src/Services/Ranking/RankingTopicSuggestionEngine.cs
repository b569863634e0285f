/*
 * Produces canned angle suggestions and hint text for a ranking topic from the caller's topic,
 * mode, goal and tone strings. BuildAngleSeeds only forwards to the static BuildFallbackSeeds.
 * That method always returns exactly three seeds, whatever count is, and count only shapes their
 * slot counts and hook lines. BuildTopicNudges returns three hints chosen by mode and goal. All
 * mode and goal checks are exact, case-sensitive comparisons.
 */
using System;
using System.Collections.Generic;

namespace RalmeDor.App.Services.Ranking
{
    public sealed class RankingTopicSuggestionEngine
    {
        public IReadOnlyList<TopicAngleSeed> BuildAngleSeeds(string topic, string mode, string goal, string tone, int count)
        {
            // Gives the same result as calling the static method directly.
            return BuildFallbackSeeds(topic, mode, goal, tone, count);
        }

        public IReadOnlyList<string> BuildTopicNudges(string topic, string mode, string goal)
        {
            // The "your topic" substitute applies only to nudges; seeds interpolate topic as
            // passed, so a null topic becomes an empty gap.
            string t = string.IsNullOrWhiteSpace(topic) ? "your topic" : topic.Trim();
            return new List<string>
            {
                $"Start with a stronger hook around {t}.",
                mode == "Debate" ? "Debate mode works best with fewer, hotter picks." : "A punchy 3-5 spot build will usually outperform a bloated list.",
                goal == "Authority" ? "Lean clean instead of dramatic if trust matters more than shock." : "Keep the payoff fast enough that #1 lands before the viewer drifts."
            };
        }

        /// <summary>
        /// Mode must not be null, because the first seed lowercases it.
        /// </summary>
        public static IReadOnlyList<TopicAngleSeed> BuildFallbackSeeds(string topic, string mode, string goal, string tone, int count)
        {
            // Clamps count to 3..10, so 0 becomes 3, 12 becomes 10 and 7 stays 7.
            int safeCount = Math.Max(3, Math.Min(10, count));
            // The second and third seeds cap slots again at 3..5, so safeCount 7 gives 5. The
            // second turns Ranking mode into Debate, and the third turns Playground into
            // Comparison; other modes pass through.
            return new List<TopicAngleSeed>
            {
                new TopicAngleSeed
                {
                    // The first seed keeps mode and tone as given and puts the full clamped count
                    // in its hook, so count 12 reads "top 10".
                    Title = "Balanced starter",
                    Subtitle = $"The list gets stronger with every reveal in this {mode.ToLowerInvariant()} short.",
                    WhyThisWorks = "Safest build when the user wants a clean path from topic to short without getting lost in settings.",
                    ViewerReaction = goal == "Debate" ? "Steady disagreement" : "Clean retention",
                    SuggestedTone = tone,
                    ModeKey = mode,
                    SuggestedSlotCount = safeCount,
                    HookLine = $"Here are the top {safeCount} {topic} picks, counting down to number one.",
                    FooterCta = goal == "Authority" ? "Which one would you test first?" : "Comment your #1."
                },
                new TopicAngleSeed
                {
                    Title = "Comment bait",
                    Subtitle = "This order is arranged to make viewers argue about the final result.",
                    WhyThisWorks = "High comment pressure. Good when the user wants friction instead of a neutral list.",
                    ViewerReaction = "High disagreement",
                    SuggestedTone = mode == "Debate" ? "Dark Drama" : "Fast Facts",
                    ModeKey = mode == "Ranking" ? "Debate" : mode,
                    SuggestedSlotCount = Math.Max(3, Math.Min(5, safeCount)),
                    HookLine = $"This {topic} order is built to make viewers fight the final result.",
                    FooterCta = "Which one deserves #1 instead?"
                },
                new TopicAngleSeed
                {
                    Title = "Fast authority",
                    Subtitle = "A tighter, cleaner version with faster payoff and less noise.",
                    WhyThisWorks = "Best when the user wants clarity, faster pacing, and easier first-watch trust.",
                    ViewerReaction = "Fast clarity",
                    SuggestedTone = "Clean",
                    ModeKey = mode == "Playground" ? "Comparison" : mode,
                    SuggestedSlotCount = Math.Max(3, Math.Min(5, safeCount)),
                    HookLine = $"These are the {Math.Max(3, Math.Min(5, safeCount))} {topic} picks that actually deserve the top spots.",
                    FooterCta = "Which one would you move up?"
                }
            };
        }

        /// <summary>
        /// These defaults apply only when a seed is built elsewhere, because BuildFallbackSeeds
        /// sets every property.
        /// </summary>
        public sealed class TopicAngleSeed
        {
            public string Title { get; init; } = string.Empty;
            public string Subtitle { get; init; } = string.Empty;
            public string WhyThisWorks { get; init; } = string.Empty;
            public string ViewerReaction { get; init; } = string.Empty;
            public string SuggestedTone { get; init; } = "Cinematic";
            public string ModeKey { get; init; } = "Ranking";
            public int SuggestedSlotCount { get; init; } = 5;
            public string HookLine { get; init; } = string.Empty;
            public string FooterCta { get; init; } = "Comment your #1.";
        }
    }
}
