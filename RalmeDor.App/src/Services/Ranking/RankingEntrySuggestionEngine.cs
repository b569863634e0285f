/*
 * Produces placeholder ranking entry names for a topic. The names come from one of three fixed
 * ten-entry templates, chosen by mode and goal and cut to the requested count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.App.Services.Ranking;

public sealed class RankingEntrySuggestionEngine
{
    public IReadOnlyList<string> BuildSeedItems(
        string topic,
        int count,
        string mode,
        string goal)
    {
        // A blank topic becomes the literal word "topic", so every template still reads as text.
        var safeTopic = string.IsNullOrWhiteSpace(topic) ? "topic" : topic.Trim();
        // Clamps the count to 3..10: for example, 1 gives 3 and 25 gives 10. Every template has
        // ten entries, so the result always holds exactly this many.
        var targetCount = System.Math.Max(3, System.Math.Min(10, count));

        var suggestions = new[]
        {
            $"Most iconic {safeTopic}",
            $"Most underrated {safeTopic}",
            $"Most surprising {safeTopic}",
            $"Most debated {safeTopic}",
            $"Strongest final {safeTopic}",
            $"Wildcard {safeTopic}",
            $"Safest mainstream {safeTopic}",
            $"Sleeper pick {safeTopic}",
            $"Most cinematic {safeTopic}",
            $"Number one {safeTopic}"
        };

        // Mode is checked first, so a Comparison or Versus mode keeps the comparison list even
        // when the goal is Debate.
        if (mode == "Comparison" || mode == "Versus")
        {
            suggestions = new[]
            {
                $"{safeTopic} option A",
                $"{safeTopic} option B",
                $"{safeTopic} underdog",
                $"{safeTopic} crowd favorite",
                $"{safeTopic} final winner",
                $"{safeTopic} wildcard",
                $"{safeTopic} strongest closer",
                $"{safeTopic} risky pick",
                $"{safeTopic} safe pick",
                $"{safeTopic} deciding favorite"
            };
        }
        else if (goal == "Debate")
        {
            // Only the first three debate entries mention the topic; the rest are fixed phrases.
            suggestions = new[]
            {
                $"Most overrated {safeTopic}",
                $"Most defended {safeTopic}",
                $"Most controversial {safeTopic}",
                "Hardest pick to place",
                "Most surprising choice",
                "Unexpected fan favorite",
                "Most disputed rank",
                "Final hot take",
                "Wildcard that breaks the list",
                "The risky #1"
            };
        }

        // Take keeps template order, so smaller counts keep the earliest entries.
        return suggestions.Take(targetCount).ToList();
    }
}
