/*
 * Holds caption options for a video story, with defaults, and repairs user-entered values into
 * accepted forms. NormalizeInPlace clamps the numeric settings and sends the style key and
 * keep-words list through the static normalizers, which callers can also use on their own.
 * GetStyleLabel runs any key through the same normalizer before choosing a display label, and
 * Clone copies all ten properties into a new instance.
 */
using System;
using System.Linq;

namespace RalmeDor.Core.Obdemex.Models.VideoStory;

public sealed class VideoStoryCaptionSettings
{
    public const string CleanWhiteStyleKey = "clean_white";
    public const string YellowPunchStyleKey = "yellow_punch";
    public const string CinematicLowerStyleKey = "cinematic_lower";
    /// <summary>
    /// Default for TimingOffsetMilliseconds, and inside the -800..800 range that NormalizeInPlace
    /// enforces.
    /// </summary>
    public const int SmartLeadMilliseconds = -120;

    public bool BurnInEnabled { get; set; } = true;
    public bool ExportSidecars { get; set; } = true;
    public string StyleKey { get; set; } = CleanWhiteStyleKey;
    public int MaxLines { get; set; } = 2;
    public int WrapCharacters { get; set; } = 30;
    public int MaxChunkCharacters { get; set; } = 64;
    public int TimingOffsetMilliseconds { get; set; } = SmartLeadMilliseconds;
    public bool SafeZoneGuardEnabled { get; set; } = true;
    public string KeepWordsCsv { get; set; } = string.Empty;
    public bool ApplyStyleToAll { get; set; } = true;

    public static VideoStoryCaptionSettings CreateDefaults()
        => new();

    /// <summary>
    /// Changes this instance. Every default already lies inside its range, so normalizing fresh
    /// defaults changes nothing.
    /// </summary>
    public void NormalizeInPlace()
    {
        StyleKey = NormalizeStyleKey(StyleKey);
        MaxLines = Math.Clamp(MaxLines, 1, 3);
        WrapCharacters = Math.Clamp(WrapCharacters, 20, 42);
        // For example, 10 becomes 42 and 200 becomes 96.
        MaxChunkCharacters = Math.Clamp(MaxChunkCharacters, 42, 96);
        TimingOffsetMilliseconds = Math.Clamp(TimingOffsetMilliseconds, -800, 800);
        KeepWordsCsv = NormalizeKeepWordsCsv(KeepWordsCsv);
    }

    public static string NormalizeStyleKey(string? styleKey)
    {
        // Null or blank input and unknown keys both end up as clean_white. A known key matches
        // after trimming and lowercasing, so " Yellow_Punch " gives yellow_punch.
        var normalized = string.IsNullOrWhiteSpace(styleKey)
            ? CleanWhiteStyleKey
            : styleKey.Trim().ToLowerInvariant();

        return normalized switch
        {
            CleanWhiteStyleKey => CleanWhiteStyleKey,
            YellowPunchStyleKey => YellowPunchStyleKey,
            CinematicLowerStyleKey => CinematicLowerStyleKey,
            _ => CleanWhiteStyleKey
        };
    }

    public static string GetStyleLabel(string? styleKey)
        => NormalizeStyleKey(styleKey) switch
        {
            YellowPunchStyleKey => "Yellow punch",
            CinematicLowerStyleKey => "Cinematic lower",
            _ => "Clean white"
        };

    public static string NormalizeKeepWordsCsv(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Carriage returns become newlines first, so CRLF and bare CR both split. For example,
        // "Foo;foo\r\nA, Bar" drops the one-character "A", keeps the first "Foo" of the
        // case-insensitive duplicates, and returns "Foo, Bar". At most 40 entries remain.
        var items = value
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => x.Length > 1)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(40)
            .ToArray();

        return string.Join(", ", items);
    }

    public VideoStoryCaptionSettings Clone()
        => new()
        {
            BurnInEnabled = BurnInEnabled,
            ExportSidecars = ExportSidecars,
            StyleKey = StyleKey,
            MaxLines = MaxLines,
            WrapCharacters = WrapCharacters,
            MaxChunkCharacters = MaxChunkCharacters,
            TimingOffsetMilliseconds = TimingOffsetMilliseconds,
            SafeZoneGuardEnabled = SafeZoneGuardEnabled,
            KeepWordsCsv = KeepWordsCsv,
            ApplyStyleToAll = ApplyStyleToAll
        };
}
