/*
 * Maps a variant name to a fixed preset of labels, recipe and intent strings, and numeric tuning
 * values. Any name that does not match falls back to "Variant C". Normalize does case-insensitive
 * matching and feeds Resolve, DisplayName and TilePromise, so all three pick the same variant.
 * SourceRatio turns a repeatable hash of variant, slot, generation and scene seed into a position
 * between the start and end ratios.
 */
using System.Globalization;

namespace RalmeDor.App.Features.BeatMusic;

internal sealed record BeatMusicVariantStrategy(
    string VariantName,
    string CreatorLabel,
    string Recipe,
    string Intent,
    string Strength,
    double Impact,
    double Flash,
    double Density,
    double Hold,
    double SourceStartRatio,
    double SourceEndRatio,
    int PreviewFrameRate)
{
    /// <summary>
    /// Every preset sets start 0.00 and end 1.00, so SourceRatio can return any value in the full 0
    /// to 1 range.
    /// </summary>
    public static BeatMusicVariantStrategy Resolve(string variantName) =>
        Normalize(variantName) switch
        {
            "Variant A" => new("Variant A", "HYPE", "Hype", "BeatDirector", "Strong", 1.34, 0.48, 0.86, 0.82, 0.00, 1.00, 20),
            "Variant B" => new("Variant B", "CLEAN", "Glow", "DancerBoost", "Balanced", 0.94, 0.26, 0.48, 1.04, 0.00, 1.00, 20),
            "Variant D" => new("Variant D", "DARK", "Night", "DropDirector", "Strong", 1.20, 0.36, 0.58, 0.90, 0.00, 1.00, 20),
            _ => new("Variant C", "GROOVE", "Bounce", "GrooveDirector", "Strong", 1.12, 0.34, 0.64, 0.92, 0.00, 1.00, 20)
        };

    /// <summary>
    /// A null or unmatched name returns "Variant C", because string.Equals returns false for null.
    /// </summary>
    public static string Normalize(string variantName)
    {
        if (string.Equals(variantName, "Variant A", StringComparison.OrdinalIgnoreCase)) return "Variant A";
        if (string.Equals(variantName, "Variant B", StringComparison.OrdinalIgnoreCase)) return "Variant B";
        if (string.Equals(variantName, "Variant D", StringComparison.OrdinalIgnoreCase)) return "Variant D";
        return "Variant C";
    }

    public double SourceRatio(int slotIndex, int generation, int sceneSeed)
    {
        // If end were below start, the span becomes 0 and the result stays at the start ratio.
        var span = Math.Max(0.0, SourceEndRatio - SourceStartRatio);
        // The hash modulo 1000 is 0 to 999, and dividing by 999 maps it onto 0 to 1 inclusive. For
        // example, a remainder of 499 gives about 0.4995.
        var stable = StableSeed(VariantName, slotIndex, generation, sceneSeed) % 1000 / 999.0;
        return Math.Clamp(SourceStartRatio + span * stable, 0.0, 1.0);
    }

    public string WaitingCopy => $"{CreatorLabel} building · {BeatVariantDirectorStyleProfile.Resolve(VariantName).RhythmRule}";

    public string ReadyCopy => $"{CreatorLabel} ready · {BeatVariantDirectorStyleProfile.Resolve(VariantName).UiPromise}";

    public static string DisplayName(string variantName) =>
        Normalize(variantName) switch
        {
            "Variant A" => "HYPE",
            "Variant B" => "CLEAN",
            "Variant D" => "DARK",
            _ => "GROOVE"
        };

    public static string TilePromise(string variantName) =>
        Normalize(variantName) switch
        {
            "Variant A" => "Big drops · bass hits · party FX",
            "Variant B" => "Smooth polish · clear subject · fewer flashes",
            "Variant D" => "Cinematic shadows · heavy drops · night energy",
            _ => "Body bounce · step sparks · movement hits"
        };

    /// <summary>
    /// Each part is turned into invariant-culture text, then each character is folded in by xor and
    /// multiply. The same inputs give the same seed across runs and cultures.
    /// </summary>
    private static int StableSeed(params object[] parts)
    {
        unchecked
        {
            var hash = 216613626;
            foreach (var part in parts)
            {
                var text = Convert.ToString(part, CultureInfo.InvariantCulture) ?? string.Empty;
                foreach (var ch in text)
                    hash = (hash ^ ch) * 16777619;
            }

            // Math.Abs throws on int.MinValue, so that value becomes 0. The result is never
            // negative, which keeps the modulo in SourceRatio non-negative.
            return Math.Abs(hash == int.MinValue ? 0 : hash);
        }
    }
}
