/*
 * A title's text plus styled spans, each selecting a character range by Start and Length; a span's
 * colour and font size stay null when it does not set them.
 */
using System.Collections.Generic;

namespace RalmeDor.Core.Obdemex.Models.Ranking;

public sealed class RankingTitleStyleJson
{
    public string Text { get; set; } = string.Empty;
    public List<Span> Spans { get; set; } = new();

    public sealed class Span
    {
        public int Start { get; set; }
        public int Length { get; set; }
        public string ColorHex { get; set; }
        public double? FontSize { get; set; }
    }
}
