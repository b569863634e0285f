/*
 * Holds one rank's number, display text and hex color, which is white unless set; all properties
 * are init-only.
 */
namespace RalmeDor.Core.RenderEngineV2.Ranking;

public sealed class RankingOverlayEntry
{
    public int RankNumber { get; init; }
    public string RankColorHex { get; init; } = "#FFFFFF";
    public string RankText { get; init; } = string.Empty;
}
