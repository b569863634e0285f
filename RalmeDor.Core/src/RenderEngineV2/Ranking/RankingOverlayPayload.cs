/*
 * Carries the header, title styling and rank entries for a ranking overlay, and maps rank
 * positions to default medal colors.
 */
namespace RalmeDor.Core.RenderEngineV2.Ranking;

public sealed class RankingOverlayPayload
{
    public string HeaderText { get; init; } = string.Empty;
    /// <summary>
    /// This is the only settable property, so the overlay can be switched off after construction;
    /// every other value is init-only.
    /// </summary>
    public bool OverlayEnabled { get; set; } = true;
    public string? HeaderImagePath { get; init; }
    public double TitleFontScale { get; init; } = 1.0;
    public string TitleColorHex { get; init; } = "#FFFFFF";
    public string RankColorHex { get; init; } = "#FF4500"; // OrangeRed default
    public string RankText { get; init; } = string.Empty;
    
    public int RankNumber { get; init; }
    public RankingOverlayPayload.RankingOverlayEntry[]? Entries { get; init; }

    /// <summary>
    /// This nested type has the same shape as the top-level RankingOverlayEntry but is a separate
    /// type, so values of one cannot be assigned to the other.
    /// </summary>
    public sealed class RankingOverlayEntry
    {
        public int RankNumber { get; init; }
        public string RankColorHex { get; init; } = "#FFFFFF";
        public string RankText { get; init; } = string.Empty;
    }
}

public static class RankingColors
{
    public const string Gold = "#D4AF37";
    public const string Silver = "#C0C0C0";
    public const string Bronze = "#CD7F32";
    public const string Neutral = "#8A8F9B";
    public const byte OverlayInactiveAlpha = 180;

    /// <summary>
    /// Ranks 1 to 3 map to gold, silver and bronze; any other number, including 0 and negatives,
    /// gets the neutral gray.
    /// </summary>
    public static string GetDefaultRankColor(int rankNumber)
    {
        return rankNumber switch
        {
            1 => Gold,
            2 => Silver,
            3 => Bronze,
            _ => Neutral
        };
    }
}
