namespace RalmeDor.Core.Obdemex.Models.Lyric;

/// <summary>One line of song lyrics shown on a card.</summary>
public class LyricLine
{
    public string Text { get; set; } = string.Empty;
}
