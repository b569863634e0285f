/*
 * Checks a ranking card against a fixed set of quality rules and returns one warning for each
 * failed rule. Each warning has a code, an Error or Warning severity, a message and a fix hint.
 * The rules cover the topic, slot count, missing visuals, placeholder or untitled slots, duplicate
 * titles, the hook line, the top-ranked slot and the narration script. Warnings are returned in
 * rule order, which matters to callers that show only the first few.
 */
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.Ranking;

namespace RalmeDor.App.Services.Ranking;

public sealed class RankingQualityGuardService
{
    public IReadOnlyList<RankingGuardWarning> Evaluate(
        ObdemexCardData card,
        IReadOnlyList<RankingVariantSummary> variants,
        IReadOnlyList<RankingSlot> slots)
    {
        // A null header is replaced on the caller's card itself, so Evaluate changes its input.
        // The header reads below then need no null checks.
        card.RankingHeader ??= new RankingHeader();

        var warnings = new List<RankingGuardWarning>();

        if (string.IsNullOrWhiteSpace(card.RankingHeader.Line1Text))
        {
            warnings.Add(new RankingGuardWarning
            {
                Code = "TOPIC_EMPTY",
                Severity = "Error",
                Message = "Topic is still empty.",
                FixHint = "Enter a strong topic before building variants or rendering."
            });
        }

        // Slots are taken as passed; unlike the other scorers, this method does not sort them or
        // fall back to the card's own slot list.
        if (slots.Count < 3)
        {
            warnings.Add(new RankingGuardWarning
            {
                Code = "TOO_FEW_SPOTS",
                Severity = "Warning",
                Message = "The list is very short for a strong Shorts-style countdown.",
                FixHint = "Aim for at least 3 spots, usually 5 for a safer first version."
            });
        }

        var missingAssets = slots.Count(x => !x.HasUsableLocalSource);
        if (missingAssets > 0)
        {
            warnings.Add(new RankingGuardWarning
            {
                Code = "MISSING_ASSETS",
                Severity = "Error",
                Message = $"{missingAssets} slot(s) still need visuals.",
                FixHint = "Use auto visuals, refine the query, or attach files manually."
            });
        }

        // A slot with a blank title counts here even when its IsPlaceholder flag is false.
        var placeholderCount = slots.Count(x => x.IsPlaceholder || string.IsNullOrWhiteSpace(x.OptionalTitle));
        if (placeholderCount > 0)
        {
            warnings.Add(new RankingGuardWarning
            {
                Code = "PLACEHOLDERS_LEFT",
                Severity = "Warning",
                Message = $"{placeholderCount} slot(s) still look like placeholders.",
                FixHint = "Replace generic entries with real names or stronger picks."
            });
        }

        // Titles are compared after trimming and lowercasing, so "Cats" and " cats " count as
        // duplicates. Blank titles are dropped first, so several untitled slots do not trigger
        // this rule.
        var normalizedTitles = slots.Select(x => Normalize(x.OptionalTitle)).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        if (normalizedTitles.GroupBy(x => x).Any(x => x.Count() > 1))
        {
            warnings.Add(new RankingGuardWarning
            {
                Code = "DUPLICATE_ENTRIES",
                Severity = "Warning",
                Message = "Some entries repeat the same idea.",
                FixHint = "Swap repetitive spots so each reveal adds something new."
            });
        }

        if (IsWeakHook(card.RankingHeader.HookLine))
        {
            warnings.Add(new RankingGuardWarning
            {
                Code = "WEAK_HOOK",
                Severity = "Warning",
                Message = "The opening hook is weak or too generic.",
                FixHint = "Use a faster promise, a stronger claim, or tension around #1."
            });
        }

        // The slot with the highest RankNumber is checked as the final reveal. With no slots,
        // topSlot is null and the warning is added.
        var topSlot = slots.OrderBy(x => x.RankNumber).LastOrDefault();
        if (topSlot is null || topSlot.IsPlaceholder || string.IsNullOrWhiteSpace(topSlot.OptionalTitle))
        {
            warnings.Add(new RankingGuardWarning
            {
                Code = "WEAK_NUMBER_ONE",
                Severity = "Warning",
                Message = "The final #1 reveal does not look convincing yet.",
                FixHint = "Make sure the top spot is a clear payoff, not a filler entry."
            });
        }

        // The script comes from the variant whose key matches the active variant key, ignoring
        // case. If variants is null, nothing matches, or the match has a null script, the header
        // narration script is used, and then an empty string.
        var script = variants?.FirstOrDefault(x => string.Equals(x.Key, card.RankingHeader.ActiveVariantKey, StringComparison.OrdinalIgnoreCase))?.Script
                     ?? card.RankingHeader.RankingNarrationScript
                     ?? string.Empty;

        // A blank script is an Error. Otherwise a script longer than 520 characters gets a
        // Warning, so a 600-character script produces SCRIPT_LONG.
        if (string.IsNullOrWhiteSpace(script))
        {
            warnings.Add(new RankingGuardWarning
            {
                Code = "SCRIPT_EMPTY",
                Severity = "Error",
                Message = "Script is still missing.",
                FixHint = "Build the script before preview or render."
            });
        }
        else if (script.Length > 520)
        {
            warnings.Add(new RankingGuardWarning
            {
                Code = "SCRIPT_LONG",
                Severity = "Warning",
                Message = "The script is likely too long for a punchy short.",
                FixHint = "Tighten lines so the hook and reveals land faster."
            });
        }

        return warnings;
    }

    /// <summary>
    /// Null counts as empty, so it is weak. A hook is weak when its trimmed text is under 24
    /// characters, or when it starts with "here are" and is under 45 characters. It is also weak
    /// when it contains none of the listed keywords, which match anywhere and ignore case. For
    /// example, "Here are five great snacks you love" (35 characters) is weak.
    /// </summary>
    private static bool IsWeakHook(string text)
    {
        var value = (text ?? string.Empty).Trim();
        if (value.Length < 24) return true;
        if (System.Text.RegularExpressions.Regex.IsMatch(value, "^here are", System.Text.RegularExpressions.RegexOptions.IgnoreCase) && value.Length < 45) return true;
        return !System.Text.RegularExpressions.Regex.IsMatch(value, "(top|best|worst|number|vs|argue|disagree|counting down)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Lowercasing uses the invariant culture, so duplicate detection does not depend on the user's
    /// locale.
    /// </summary>
    private static string Normalize(string? value)
        => (value ?? string.Empty).Trim().ToLowerInvariant();
}
