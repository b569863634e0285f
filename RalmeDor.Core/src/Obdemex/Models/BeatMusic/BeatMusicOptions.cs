namespace RalmeDor.Core.Obdemex.Models.BeatMusic
{
    /// <summary>A look style the beat card offers, with its icon glyph.</summary>
    public sealed record BeatMusicStyleOption(string Icon, string Name, bool IsSelected);

    /// <summary>An effect strength the beat card offers.</summary>
    public sealed record BeatMusicStrengthOption(string Name, bool IsSelected);

    /// <summary>A flow mode (Auto, Performance, Montage) with its title and hint.</summary>
    public sealed record BeatMusicFlowModeOption(string Key, string Title, string Description, bool IsSelected);

    /// <summary>Which part of the song to use, with its hint.</summary>
    public sealed record BeatMusicMomentOption(string Name, string Description, bool IsSelected);

    /// <summary>A short length in seconds with its label.</summary>
    public sealed record BeatMusicLengthOption(string Label, double Seconds, bool IsSelected);

    /// <summary>One of the four variants with its preview picture.</summary>
    public sealed record BeatMusicVariantOption(string Name, string ImagePath, bool IsSelected);
}
