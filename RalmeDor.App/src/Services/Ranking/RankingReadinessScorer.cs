/*
 * Scores how close a ranking card is to being ready to render, as a percentage plus plain-text
 * warnings and a one-line summary. Slots are sorted and counted the same way as in the preview,
 * plus a title-based placeholder count. Points are 20 for the topic, 10 for the angle, 20 for at
 * least three slots, up to 30 for the share of ready visuals, and 20 for the script.
 */
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.Ranking;

namespace RalmeDor.App.Services.Ranking;

public sealed class RankingReadinessScorer
{
    public ReadinessResult Evaluate(ObdemexCardData card)
    {
        // A null card or header gives a zero score, with every count at zero and an empty warnings
        // list.
        if (card?.RankingHeader is null)
        {
            return new ReadinessResult
            {
                ScorePercent = 0,
                Summary = "No ranking card state is available yet."
            };
        }

        var slots = (card.RankingSlots ?? new List<RankingSlot>()).OrderBy(x => x.RankNumber).ThenBy(x => x.SlotId).ToList();
        var readyAssets = slots.Count(x => x.HasUsableLocalSource);
        var missingAssets = Math.Max(0, slots.Count - readyAssets);
        var placeholders = slots.Count(IsLikelyPlaceholder);
        // Only the header's narration script is checked here; variant scripts are not considered.
        var hasScript = !string.IsNullOrWhiteSpace(card.RankingHeader.RankingNarrationScript);
        var topicReady = !string.IsNullOrWhiteSpace(card.RankingHeader.Line1Text);
        var angleReady = !string.IsNullOrWhiteSpace(card.RankingHeader.Line2Text);

        var warnings = new List<string>();
        if (!topicReady) warnings.Add("Topic is still empty.");
        if (slots.Count < 3) warnings.Add("The draft is very short. Consider at least 3 spots.");
        if (missingAssets > 0) warnings.Add($"{missingAssets} spot(s) still need visuals.");
        if (placeholders > 0) warnings.Add($"{placeholders} spot(s) still look like placeholders.");
        if (!hasScript) warnings.Add("Script is still missing.");
        if (!angleReady) warnings.Add("Angle/subtitle is still empty.");

        var score = 0;
        if (topicReady) score += 20;
        if (angleReady) score += 10;
        if (slots.Count >= 3) score += 20;
        // The visual points are a proportional share of 30, so 3 of 5 ready gives 18. Math.Round
        // uses banker's rounding, so 1 of 4 ready (7.5) gives 8.
        if (slots.Count > 0) score += (int)Math.Round((double)readyAssets / slots.Count * 30);
        if (hasScript) score += 20;

        if (score > 100) score = 100;

        // With no slots the summary gives setup guidance instead of the numbers, although the
        // score can still be nonzero from the topic, angle and script.
        var summary = slots.Count == 0
            ? "No scenes built yet. Start with a topic and build scenes first."
            : $"Readiness {score}% • {readyAssets}/{slots.Count} visuals ready • placeholders: {placeholders} • script: {(hasScript ? "ready" : "missing")}";

        return new ReadinessResult
        {
            ScorePercent = score,
            TotalSlots = slots.Count,
            ReadyAssets = readyAssets,
            MissingAssets = missingAssets,
            PlaceholderCount = placeholders,
            HasScript = hasScript,
            Warnings = warnings,
            Summary = summary
        };
    }

    /// <summary>
    /// Placeholders are judged here from the title text alone, not from the slot's IsPlaceholder
    /// flag. Blank titles count, as do titles that start with "Entry ", contain " pick " or end in
    /// "pick", ignoring case. So "Top pick" and "Nitpick" count, but "Picky eaters" does not.
    /// </summary>
    private static bool IsLikelyPlaceholder(RankingSlot slot)
    {
        var title = slot?.OptionalTitle?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(title)) return true;
        return title.StartsWith("Entry ", StringComparison.OrdinalIgnoreCase)
               || title.Contains(" pick ", StringComparison.OrdinalIgnoreCase)
               || title.EndsWith("pick", StringComparison.OrdinalIgnoreCase);
    }

    public sealed class ReadinessResult
    {
        public int ScorePercent { get; init; }
        public int TotalSlots { get; init; }
        public int ReadyAssets { get; init; }
        public int MissingAssets { get; init; }
        public int PlaceholderCount { get; init; }
        public bool HasScript { get; init; }
        public List<string> Warnings { get; init; } = new();
        public string Summary { get; init; } = string.Empty;
    }
}
