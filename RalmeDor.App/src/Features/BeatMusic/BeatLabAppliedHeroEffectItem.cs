/*
 * Holds one applied hero effect placement for the Beat Lab list, as init-only values plus computed
 * display text. StrengthLabel prefers a recognised word from the user's strength label and
 * otherwise buckets Intensity. The marker, subtitle and badge strings are all assembled from these
 * values on each read.
 */
using System;
using System.Linq;

namespace RalmeDor.App.Features.BeatMusic;

public sealed class BeatLabAppliedHeroEffectItem
{
    public string PlacementId { get; init; } = string.Empty;
    public string EffectName { get; init; } = string.Empty;
    public string EffectId { get; init; } = string.Empty;
    public double TimeSeconds { get; init; }
    public string TargetId { get; init; } = string.Empty;
    public string TargetLabel { get; init; } = string.Empty;
    public double TargetX { get; init; } = 0.50;
    public double TargetY { get; init; } = 0.56;
    public double Intensity { get; init; }
    public string AccentHex { get; init; } = "#8CF6FF";
    public string UserStrengthLabel { get; init; } = string.Empty;
    /// <summary>
    /// Stack position is 1-based. The defaults describe a lone effect, shown as "FX 1".
    /// </summary>
    public int StackIndex { get; init; } = 1;
    public int StackCount { get; init; } = 1;
    public string OriginLabel { get; init; } = "User";
    public bool IsVariantAutoFx { get; init; }

    public string TimeText => $"{TimeSeconds:0.0}s";

    /// <summary>
    /// A recognised user label wins. Otherwise intensity at or above 1.7 is "High", at or below 0.9
    /// is "Low", and anything between is "Mid". For example, 1.2 gives "Mid".
    /// </summary>
    public string StrengthLabel
    {
        get
        {
            var normalized = NormalizeStrengthLabel(UserStrengthLabel);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                return normalized;
            }

            return Intensity >= 1.7 ? "High" : Intensity <= 0.9 ? "Low" : "Mid";
        }
    }

    /// <summary>
    /// These flags compare against the exact canonical words that NormalizeStrengthLabel and the
    /// intensity fallback produce.
    /// </summary>
    public bool IsLowStrength => StrengthLabel == "Low";
    public bool IsMidStrength => StrengthLabel == "Mid";
    public bool IsHighStrength => StrengthLabel == "High";
    /// <summary>
    /// When StackCount is 1 or less, the text is "FX 1" whatever StackIndex holds.
    /// </summary>
    public string StackText => StackCount > 1 ? $"FX {StackIndex}/{StackCount}" : "FX 1";
    public string OriginBadgeText => IsVariantAutoFx ? "AUTO" : "USER";
    public string CompactSubtitle => $"{TargetLabel} · {TimeText} · {StackText}";
    public string MarkerLabel => StackCount > 1 ? $"{EffectName} · {StrengthLabel} · {StackIndex}/{StackCount}" : $"{EffectName} · {StrengthLabel}";
    public string Title => string.IsNullOrWhiteSpace(TargetLabel) ? EffectName : $"{TargetLabel} · {EffectName}";

    /// <summary>
    /// Reads only the first token before a separator and trims a trailing period. For example,
    /// "Strong; boosted" gives "Strong", which maps to "High", and "Calm." maps to "Low". An
    /// unknown token returns empty, which sends StrengthLabel to the intensity buckets.
    /// </summary>
    private static string NormalizeStrengthLabel(string? value)
    {
        var token = (value ?? string.Empty)
            .Trim()
            .Split(new[] { ';', ',', '\r', '\n', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault() ?? string.Empty;

        token = token.Trim().TrimEnd('.');

        if (token.Equals("Low", StringComparison.OrdinalIgnoreCase)
            || token.Equals("Calm", StringComparison.OrdinalIgnoreCase)
            || token.Equals("Clean", StringComparison.OrdinalIgnoreCase))
        {
            return "Low";
        }

        if (token.Equals("High", StringComparison.OrdinalIgnoreCase)
            || token.Equals("Strong", StringComparison.OrdinalIgnoreCase)
            || token.Equals("Hype", StringComparison.OrdinalIgnoreCase))
        {
            return "High";
        }

        if (token.Equals("Mid", StringComparison.OrdinalIgnoreCase)
            || token.Equals("Medium", StringComparison.OrdinalIgnoreCase)
            || token.Equals("Balanced", StringComparison.OrdinalIgnoreCase))
        {
            return "Mid";
        }

        return string.Empty;
    }
}
