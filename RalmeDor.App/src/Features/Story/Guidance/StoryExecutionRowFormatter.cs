using System.Text.RegularExpressions;

namespace RalmeDor.App.Features.Story.Guidance;

/// <summary>
/// Text clean-up shared by the preview trust texts before they reach the panels.
/// </summary>
public static class StoryExecutionRowFormatter
{
    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// Null or blank text gives an empty string; otherwise line breaks and runs of whitespace
    /// become one space and the ends are trimmed.
    /// </summary>
    public static string TidyUserFacingText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        return Whitespace.Replace(value, " ").Trim();
    }
}
