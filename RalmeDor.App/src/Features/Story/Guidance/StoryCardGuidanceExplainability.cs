/*
 * Rewrites internal planning terms in guidance messages into plain words for creators, and
 * supplies a fixed legend that explains the workflow's main terms.
 */
using System;
using System.Collections.Generic;

namespace RalmeDor.App.Features.Story.Guidance;

public static class StoryCardGuidanceExplainability
{
    /// <summary>
    /// Keys match case-insensitively as substrings, not whole words, so "targets" becomes "main
    /// subjects" and "Fallback" becomes "safe backup".
    /// </summary>
    private static readonly Dictionary<string, string> Replacements = new(StringComparer.OrdinalIgnoreCase)
    {
        ["NLRS"] = "story timing",
        ["GMAD"] = "motion plan",
        ["authority"] = "approved plan",
        ["authoritative"] = "approved",
        ["heuristic"] = "best guess",
        ["fallback"] = "safe backup",
        ["executor"] = "effect path",
        ["parity"] = "same result in preview and final video",
        ["preview window"] = "main preview moment",
        ["action window"] = "main movement moment",
        ["focus area"] = "main subject",
        ["target"] = "main subject",
        ["render trust"] = "preview confidence",
        ["hook authority"] = "approved opening plan"
    };

    public static string Simplify(string? text)
    {
        // Null, empty or whitespace-only input returns an empty string, never null.
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        var value = text.Trim();
        // Each entry is applied in turn to the text already rewritten by the entries before it.
        foreach (var replacement in Replacements)
            value = value.Replace(replacement.Key, replacement.Value, StringComparison.OrdinalIgnoreCase);

        // A single non-overlapping pass: two spaces become one, but three spaces only become two.
        value = value.Replace("  ", " ", StringComparison.Ordinal);
        return value;
    }

    /// <summary>
    /// Returns the same constant text on every call, and that text is not passed through Simplify.
    /// </summary>
    public static string BuildLegendText() =>
        "Source = story + images or one finished MP4. Hook = the first seconds that make people stay. Scene Director = effects and motion polish on the real timeline. Narration = ElevenLabs, custom audio, original video sound, or silent. Preview = your quick test version. Render = the final exported video. Approved plan = the app already picked a safe direction.";
}
