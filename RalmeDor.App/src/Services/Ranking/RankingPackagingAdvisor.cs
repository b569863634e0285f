/*
 * Derives packaging advice for a ranking short from the request and any slots already built: slot
 * count, tone, hook, footer call to action, summary, expected viewer reaction, whether to open on
 * a still, and a target runtime. Blank inputs fall back to defaults first. The slot count is then
 * clamped and feeds both the hook text and the runtime estimate. The goal drives the reaction,
 * footer and tone, and the mode drives the hook.
 */
using RalmeDor.Core.Obdemex.Models.Ranking;

namespace RalmeDor.App.Services.Ranking;

public sealed class RankingPackagingAdvisor
{
    public PackagingAdvice Build(
        string topic,
        string modeKey,
        string audience,
        string goal,
        string tone,
        int desiredSlots,
        IReadOnlyList<RankingSlot> slots)
    {
        var cleanTopic = string.IsNullOrWhiteSpace(topic) ? "your topic" : topic.Trim();
        var mode = string.IsNullOrWhiteSpace(modeKey) ? "Ranking" : modeKey.Trim();
        var outcomeGoal = string.IsNullOrWhiteSpace(goal) ? "Retention" : goal.Trim();
        var cleanTone = string.IsNullOrWhiteSpace(tone) ? "Cinematic" : tone.Trim();

        // When more slots are already built than requested, the built count is used as the
        // starting value before clamping, so 7 built slots with 5 desired start from 7.
        var recommendedSlots = ClampSlotCount(Math.Max(slots?.Count ?? 0, desiredSlots), mode, outcomeGoal, cleanTopic);
        var viewerReaction = outcomeGoal switch
        {
            "Debate" => "comment friction and disagreement",
            "Authority" => "fast trust and clarity",
            "Speed" => "immediate hook and quick retention",
            _ => "steady retention with a clean final reveal"
        };

        var footer = outcomeGoal switch
        {
            "Authority" => "Which one would you test first?",
            "Debate" => "Which one deserves #1 instead?",
            "Speed" => "Drop your fastest pick.",
            _ => mode == "Versus" ? "Who wins for you?" : "Comment your #1."
        };

        var hook = mode switch
        {
            "Debate" => $"This {cleanTopic} ranking is built to start arguments before the final spot.",
            "Versus" => $"{cleanTopic}: only one of these can take the top spot.",
            "Comparison" => $"Here are the {recommendedSlots} {cleanTopic} picks that separate hype from the real winner.",
            "BestVsWorst" => $"From worst to best, these {cleanTopic} picks change hard by the end.",
            _ => $"Here are the top {recommendedSlots} {cleanTopic} picks, counting down to number one."
        };

        var preferStillFirst = !(mode == "Playground" || outcomeGoal == "Speed");
        // Runtime is 3.2 seconds per slot when opening on a still, otherwise 2.6, kept within 12
        // to 32 seconds. For example, 5 slots with goal Speed give 13, 3 give 7.8 raised to 12,
        // and 10 still-first slots give 32.
        var targetRuntime = Math.Max(12d, Math.Min(32d, recommendedSlots * (preferStillFirst ? 3.2 : 2.6)));

        return new PackagingAdvice
        {
            RecommendedSlotCount = recommendedSlots,
            RecommendedTone = NormalizeTone(cleanTone, outcomeGoal),
            HookLine = hook,
            FooterCta = footer,
            Summary = $"{mode} • {recommendedSlots} spots • {NormalizeTone(cleanTone, outcomeGoal)} tone • optimized for {viewerReaction}.",
            ViewerReaction = viewerReaction,
            PreferStillFirst = preferStillFirst,
            TargetRuntimeSeconds = targetRuntime
        };
    }

    private static int ClampSlotCount(int desiredSlots, string modeKey, string goal, string topic)
    {
        // Zero or negative requests become 5, and the value is then held to the range 3 through
        // 10. A Speed goal, the Debate, Versus or Comparison modes, or a topic over 50 characters
        // caps it at 5. Otherwise 3 or 4 is raised to 5.
        var safeDesired = Math.Max(3, Math.Min(10, desiredSlots <= 0 ? 5 : desiredSlots));

        if (goal == "Speed")
            return Math.Min(safeDesired, 5);

        if (modeKey is "Debate" or "Versus" or "Comparison")
            return Math.Min(safeDesired, 5);

        if (topic.Length > 50)
            return Math.Min(safeDesired, 5);

        return safeDesired <= 4 ? 5 : safeDesired;
    }

    private static string NormalizeTone(string tone, string goal)
    {
        // Authority always forces Clean. Debate changes only Cinematic to Dark Drama, so a Debate
        // request with an unrecognised tone still ends up Cinematic.
        if (goal == "Authority")
            return "Clean";

        if (goal == "Debate" && tone == "Cinematic")
            return "Dark Drama";

        return tone switch
        {
            "Clean" => "Clean",
            "Fast Facts" => "Fast Facts",
            "Dark Drama" => "Dark Drama",
            _ => "Cinematic"
        };
    }

    public sealed class PackagingAdvice
    {
        public int RecommendedSlotCount { get; init; } = 5;
        public string RecommendedTone { get; init; } = "Cinematic";
        public string HookLine { get; init; } = string.Empty;
        public string FooterCta { get; init; } = "Comment your #1.";
        public string Summary { get; init; } = string.Empty;
        public string ViewerReaction { get; init; } = string.Empty;
        public bool PreferStillFirst { get; init; } = true;
        public double TargetRuntimeSeconds { get; init; } = 20d;
    }
}
