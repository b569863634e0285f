/*
 * Builds a narration script for a ranking video. Slots are read as a countdown from the highest
 * rank number down to 1, framed by the header's hook line and footer call to action, with a blank
 * line between paragraphs.
 */
using RalmeDor.Core.Obdemex.Models.Ranking;

namespace RalmeDor.App.Services.Ranking;

public sealed class RankingNarrationBuilder
{
    public string BuildScript(RankingHeader header, IEnumerable<RankingSlot> slots)
    {
        header ??= new RankingHeader();
        // Null slots are dropped and the rest are sorted by descending rank, so number one is read
        // last.
        var ordered = (slots ?? Enumerable.Empty<RankingSlot>())
            .Where(x => x != null)
            .OrderByDescending(x => x.RankNumber)
            .ToList();

        var lines = new List<string>();

        if (!string.IsNullOrWhiteSpace(header.HookLine))
            lines.Add(header.HookLine.Trim());

        foreach (var slot in ordered)
        {
            lines.Add(BuildSlotLine(header, slot, ordered.Count));
        }

        if (!string.IsNullOrWhiteSpace(header.FooterCtaText))
            lines.Add(header.FooterCtaText.Trim());

        return string.Join(Environment.NewLine + Environment.NewLine, lines.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    public string BuildSlotLine(RankingHeader header, RankingSlot slot, int maxRank)
    {
        if (slot == null)
            return string.Empty;

        // Hand-written narration overrides the generated line. Otherwise a missing title becomes
        // "Entry N" and a missing reason gets a stock sentence, so rank 3 titled X reads "At
        // number 3: X." followed by the reason.
        if (!string.IsNullOrWhiteSpace(slot.NarrationText))
            return slot.NarrationText.Trim();

        var title = string.IsNullOrWhiteSpace(slot.OptionalTitle) ? $"Entry {slot.RankNumber}" : slot.OptionalTitle.Trim();
        var reason = string.IsNullOrWhiteSpace(slot.ReasonText) ? "This entry works well in a fast ranking format." : slot.ReasonText.Trim();

        if (slot.RankNumber == 1)
            return $"At number one: {title}. {reason}";

        return $"At number {slot.RankNumber}: {title}. {reason}";
    }
}
