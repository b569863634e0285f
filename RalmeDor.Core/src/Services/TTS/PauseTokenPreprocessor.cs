using System.Globalization;
using System.Text.RegularExpressions;

namespace RalmeDor.Core.Services.TTS;

/// <summary>
/// Convert inline pause tokens from TtsText into:
/// - DisplayText (tokens removed, for subtitles/ASS)
/// - TtsText (tokens -> SSML &lt;break&gt;), for providers that support SSML
///
/// Token formats supported:
/// - [pause 300ms]
/// - [pause 1s]
/// - " [pause 500 ms] " (spaces allowed)
/// </summary>
public static class PauseTokenPreprocessor
{
    /// <summary>
    /// Accepts an integer or dotted decimal followed by ms or s, e.g. "[pause 1.5s]"; a comma
    /// decimal never matches, so the comma replacement in ParseToMs has no effect on matched text.
    /// </summary>
    private static readonly Regex PauseRegex = new Regex(
    @"\[(?:\s*)pause(?:\s+)(?<value>\d+(?:\.\d+)?)(?:\s*)(?<unit>ms|s)(?:\s*)\]",
    RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public sealed class Result
    {
        public string OriginalText { get; init; } = string.Empty;

        /// <summary>Text to render on screen (tokens removed).</summary>
        public string DisplayText { get; init; } = string.Empty;

        /// <summary>Text to send to TTS (tokens converted to SSML breaks).</summary>
        public string TtsText { get; init; } = string.Empty;

        public int TokenCount { get; init; }
        public int MaxPauseMsFound { get; init; }
        public int ClampedCount { get; init; }

        public int OriginalLength => OriginalText?.Length ?? 0;
        public int DisplayLength => DisplayText?.Length ?? 0;
        public int TtsLength => TtsText?.Length ?? 0;
    }

    public const int MinPauseMs = 100;
    public const int MaxPauseMs = 2000;

    public static Result Preprocess(string text)
    {
        text ??= "";
        // With no tokens, all three texts are the input unchanged; unlike the token path,
        // DisplayText is not trimmed here.
        if (PauseRegex.Matches(text).Count == 0)
        {
            return new Result
            {
                OriginalText = text,
                DisplayText = text,
                TtsText = text,
                TokenCount = 0,
                MaxPauseMsFound = 0,
                ClampedCount = 0
            };
        }

        var tokenCount = 0;
        var maxMs = 0;
        var clampedCount = 0;

        // DisplayText/Subtitles: remove all tokens and trim
        var displayText = PauseRegex.Replace(text, "").Trim();
        // The counters are captured by the lambda and updated once per match, in left-to-right
        // order.
        var ttsText = PauseRegex.Replace(text, m =>
        {
            var ms = ParseToMs(m, out var clamped);
            tokenCount++;
            if (clamped) clampedCount++;
            if (ms > maxMs) maxMs = ms;

            // SSML break seconds format: <break time="0.3s" />
            var seconds = ms / 1000.0;
            // Invariant culture keeps a dot decimal separator in the SSML; 300 ms gives "0.3",
            // 1500 ms gives "1.5".
            var secStr = seconds.ToString("0.###", CultureInfo.InvariantCulture);
            return $"<break time=\"{secStr}s\" />";
        });

        return new Result
        {
            OriginalText = text,
            DisplayText = displayText,
            TtsText = ttsText,
            TokenCount = tokenCount,
            MaxPauseMsFound = maxMs,
            ClampedCount = clampedCount
        };
    }

    private static int ParseToMs(Match m, out bool clamped)
    {
        clamped = false;
        var valueStr = m.Groups["value"].Value;
        var unit = m.Groups["unit"].Value.ToLowerInvariant();

        if (!double.TryParse(valueStr.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            v = 0;

        // Convert to ms
        var rawMs = unit == "s" ? v * 1000.0 : v;
        // Math.Round uses banker's rounding, so 0.0005s becomes 0.5 ms and rounds to 0 before
        // clamping.
        var roundedMs = (int)Math.Round(rawMs);

        // Every pause ends up in 100..2000 ms: "[pause 50ms]" becomes 100 and "[pause 5s]" becomes
        // 2000, each counted as clamped.
        var clampedMs = Math.Clamp(roundedMs, MinPauseMs, MaxPauseMs);
        clamped = clampedMs != roundedMs;
        return clampedMs;
    }
}
