/*
 * Turns a loosely filled request into one recommendation: a mode, a slot count snapped to 3, 5, 7
 * or 10, a tone from a fixed set, a one-line summary and up to three suggestions. Resolve
 * normalizes topic, mode, tone and count in that order, because the count rule reads the mode
 * already chosen. It then passes the normalized values to the summary and suggestion builders.
 * Suggestions come from the topic engine's angle seeds, and each one is filled with seed items
 * from the entry engine.
 */
namespace RalmeDor.App.Services.Ranking;

public sealed class RankingIntentResolver
{
    private readonly RankingTopicSuggestionEngine _topicSuggestionEngine = new();
    private readonly RankingEntrySuggestionEngine _entrySuggestionEngine = new();

    public IntentResolution Resolve(
        string topic,
        string modeHint,
        string audience,
        string goal,
        string tone,
        int desiredSlotCount)
    {
        // A blank or null topic becomes placeholder text, so mode detection, the summary and the
        // suggestion engines always get a usable string.
        var normalizedTopic = string.IsNullOrWhiteSpace(topic) ? "your topic" : topic.Trim();
        var normalizedMode = NormalizeMode(modeHint, normalizedTopic, goal);
        var normalizedTone = NormalizeTone(tone);
        var suggestedCount = NormalizeCount(desiredSlotCount, normalizedMode, goal);

        return new IntentResolution
        {
            RecommendedModeKey = normalizedMode,
            SuggestedSlotCount = suggestedCount,
            SuggestedTone = normalizedTone,
            Summary = BuildSummary(normalizedTopic, normalizedMode, audience, goal, normalizedTone, suggestedCount),
            Suggestions = BuildSuggestions(normalizedTopic, normalizedMode, goal, normalizedTone, suggestedCount)
        };
    }

    private List<IntentSuggestion> BuildSuggestions(string topic, string mode, string goal, string tone, int count)
    {
        var angleSeeds = _topicSuggestionEngine.BuildAngleSeeds(topic, mode, goal, tone, count).ToList();
        // When no angle seeds come back, the engine's static fallback seeds are used instead, so
        // the result can still carry suggestions.
        if (angleSeeds.Count == 0)
            angleSeeds = RankingTopicSuggestionEngine.BuildFallbackSeeds(topic, mode, goal, tone, count).ToList();

        return angleSeeds
            .Take(3)
            .Select(seed => new IntentSuggestion
            {
                Title = seed.Title,
                Subtitle = seed.Subtitle,
                WhyThisWorks = seed.WhyThisWorks,
                ViewerReaction = seed.ViewerReaction,
                SuggestedTone = seed.SuggestedTone,
                ModeKey = seed.ModeKey,
                SuggestedSlotCount = seed.SuggestedSlotCount,
                HookLine = seed.HookLine,
                FooterCta = seed.FooterCta,
                SeedItemsRaw = string.Join(Environment.NewLine, _entrySuggestionEngine.BuildSeedItems(topic, seed.SuggestedSlotCount, seed.ModeKey, goal))
            })
            .ToList();
    }

    private static string BuildSummary(string topic, string mode, string audience, string goal, string tone, int count)
    {
        return $"Likely fit: {mode} • {count} spots • {tone} tone • audience: {audience} • optimized for {goal.ToLowerInvariant()} on a Shorts-friendly countdown about {topic}.";
    }

    private static int NormalizeCount(int desiredSlotCount, string mode, string goal)
    {
        // Snaps any request to 3, 5, 7 or 10: zero and negatives give 3, 4 gives 5, 6 gives 7, and
        // 8 and up give 10. A Speed goal or a Debate or Versus mode then caps the result at 5, so
        // 8 with goal Speed becomes 10 and then 5. These checks are exact, case-sensitive matches.
        var desired = desiredSlotCount switch
        {
            <= 3 => 3,
            <= 5 => 5,
            <= 7 => 7,
            _ => 10
        };

        if (goal == "Speed")
            return Math.Min(desired, 5);

        if (mode is "Debate" or "Versus")
            return Math.Min(desired, 5);

        return desired;
    }

    private static string NormalizeMode(string modeHint, string topic, string goal)
    {
        // A non-blank hint is returned as given after trimming. Only when it is absent does goal
        // Debate, then a topic containing "vs" in any letter case, pick the mode; otherwise the
        // mode is Ranking.
        var mode = (modeHint ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(mode))
            return mode;

        if (goal == "Debate")
            return "Debate";

        if (topic.Contains("vs", StringComparison.OrdinalIgnoreCase))
            return "Versus";

        return "Ranking";
    }

    private static string NormalizeTone(string tone)
    {
        // Only the three named tones pass through, matched exactly; anything else, including null,
        // becomes Cinematic.
        return tone switch
        {
            "Clean" => "Clean",
            "Fast Facts" => "Fast Facts",
            "Dark Drama" => "Dark Drama",
            _ => "Cinematic"
        };
    }

    public sealed class IntentResolution
    {
        public string RecommendedModeKey { get; init; } = "Ranking";
        public int SuggestedSlotCount { get; init; } = 5;
        public string SuggestedTone { get; init; } = "Cinematic";
        public string Summary { get; init; } = string.Empty;
        public List<IntentSuggestion> Suggestions { get; init; } = new();
    }

    public sealed class IntentSuggestion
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
        public string SeedItemsRaw { get; init; } = string.Empty;
    }
}
