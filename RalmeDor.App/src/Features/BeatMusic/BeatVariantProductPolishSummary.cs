/*
 * Turns a set of effects into a product-facing proof: each effect becomes a normalized lowercase
 * token, is classified as verified first-class, legacy alias or neither, and gets a family name.
 * The three Build entry points differ only in where the id, display name and family come from;
 * each builds rows with BuildRow and hands them to BuildCore, which counts, ranks families and
 * derives badge, risk notes, summary text and the sellability flag. ResolveFamily,
 * IsVerifiedFirstClass and IsLegacyAlias expose the same per-effect classification. The static
 * token sets are only read after initialization.
 */
using System.Linq;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic;

/// <summary>
/// UI/product polish helper for 4-variant auto-FX.
///
/// This deliberately does not invent a new effect engine.
/// It re-labels already-selected First-Class effects into a short product
/// summary that can be displayed on cards/toasts without opening a debug editor.
/// </summary>
internal sealed class BeatVariantProductPolishProof
{
    public string Version { get; set; } = "Wave13ProductPolishV1";
    public string VariantName { get; set; } = string.Empty;
    public string PresetName { get; set; } = string.Empty;
    /// <summary>
    /// BuildCore overwrites this from ResolveBadge, so the default only shows on instances built
    /// elsewhere.
    /// </summary>
    public string ProductBadge { get; set; } = "VERIFYING FX";
    public string ProductSummary { get; set; } = string.Empty;
    public string EffectFamilySummary { get; set; } = string.Empty;
    public int EffectCount { get; set; }
    public int UniqueFamilies { get; set; }
    public int VerifiedFirstClassEffects { get; set; }
    public int LegacyAliasEffects { get; set; }
    public int RiskEffects { get; set; }
    public string[] TopFamilies { get; set; } = Array.Empty<string>();
    public string[] RiskNotes { get; set; } = Array.Empty<string>();
    public bool SellabilityGatePass { get; set; }
}

internal static class BeatVariantProductPolishSummary
{
    /// <summary>
    /// Lookups use the output of NormalizeToken, so entries must be written lowercase with no
    /// spaces, dashes, underscores or "Beat." text.
    /// </summary>
    private static readonly HashSet<string> VerifiedFirstClassTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "beatzoom", "basswarp", "lenspush", "vignetteslam", "chromaticsplit",
        "directionalsmear", "glitchtear", "echotrail", "scenepop", "shadowpop",
        "impactflash", "neontrace", "dropslam", "hipcolortrail", "coreorbitglow",
        "footstepspark", "armswipetrail", "bodybounceslam", "cleanposeglow",
        "colortrailpro", "colortrail",
    };

    /// <summary>
    /// A token found in neither set is counted as a risk effect in BuildCore.
    /// </summary>
    private static readonly HashSet<string> LegacyAliasTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "punch", "beatpunch", "colorpulse", "freezehit", "framechop", "bassblur",
        "blur", "pullback", "pull", "beatpull", "camerasnap", "shake", "beatshake",
        "flash", "beatflash", "hold", "beathold",
    };

    public static BeatVariantProductPolishProof Build(
        string variantName,
        string strategyLabel,
        IEnumerable<BeatMusicEffectChip> effects)
    {
        // A null sequence gives zero rows, which yields the "NO FX PROOF" badge. A non-blank
        // EffectFitFamily on the chip overrides the token family table.
        List<ProductFxRow> rows = (effects ?? Array.Empty<BeatMusicEffectChip>())
            .Select(x => BuildRow(x.EffectId, x.Name, x.EffectFitFamily))
            .ToList();

        return BuildCore(variantName, strategyLabel, rows);
    }

    public static BeatVariantProductPolishProof BuildFromManifestEntries(
        string variantName,
        string strategyLabel,
        IEnumerable<BeatMusicVariantAutoFxManifestEntry> entries)
    {
        // Same as Build, but the manifest entry's Family field is the family override.
        List<ProductFxRow> rows = (entries ?? Array.Empty<BeatMusicVariantAutoFxManifestEntry>())
            .Select(x => BuildRow(x.EffectId, x.Name, x.Family))
            .ToList();

        return BuildCore(variantName, strategyLabel, rows);
    }

    public static BeatVariantProductPolishProof BuildFromIds(
        string variantName,
        string strategyLabel,
        IEnumerable<string> effectIds,
        IEnumerable<string> displayNames)
    {
        string[] ids = (effectIds ?? Array.Empty<string>()).ToArray();
        string[] names = (displayNames ?? Array.Empty<string>()).ToArray();

        // Names pair with ids by position; when there are fewer names than ids the id doubles as
        // the name, and extra names are ignored. The empty fallback makes the family come purely
        // from the token table.
        List<ProductFxRow> rows = ids
            .Select((id, index) => BuildRow(
                id,
                index < names.Length ? names[index] : id,
                string.Empty))
            .ToList();

        return BuildCore(variantName, strategyLabel, rows);
    }

    /// <summary>
    /// A non-blank fallbackFamily is returned trimmed without looking at the token.
    /// </summary>
    public static string ResolveFamily(string effectId, string displayName, string fallbackFamily = "")
    {
        return BuildRow(effectId, displayName, fallbackFamily).Family;
    }

    public static bool IsVerifiedFirstClass(string effectId, string displayName = "")
        => BuildRow(effectId, displayName, string.Empty).VerifiedFirstClass;

    public static bool IsLegacyAlias(string effectId, string displayName = "")
        => BuildRow(effectId, displayName, string.Empty).LegacyAlias;

    private static BeatVariantProductPolishProof BuildCore(
        string variantName,
        string strategyLabel,
        IReadOnlyList<ProductFxRow> rows)
    {
        string preset = ResolvePresetName(variantName, strategyLabel);
        int effectCount = rows.Count;
        int verified = rows.Count(x => x.VerifiedFirstClass);
        int aliases = rows.Count(x => x.LegacyAlias);
        // Risky means neither verified nor alias, so an unknown token like "sparkle" counts here.
        int risky = rows.Count(x => !x.VerifiedFirstClass && !x.LegacyAlias);

        (string Name, int Count)[] families = rows
            .Where(x => !string.IsNullOrWhiteSpace(x.Family))
            .GroupBy(x => x.Family, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => (g.Key, g.Count()))
            .ToArray();

        int uniqueFamilies = families.Length;
        // TopFamilies keeps at most six entries, while the one-line summary below shows only the
        // first four.
        string[] topFamilies = families
            .Take(6)
            .Select(x => $"{x.Name}:{x.Count}")
            .ToArray();

        string badge = ResolveBadge(effectCount, uniqueFamilies, verified, aliases, risky);
        string[] riskNotes = BuildRiskNotes(effectCount, uniqueFamilies, aliases, risky);
        // Example: beatzoom, basswarp, glitchtear give "P: 3 FX · 3 families · FX VERIFIED PARTIAL
        // · top Chroma:1 / Lens:1 / Warp:1", where P is the preset name.
        string summary = effectCount <= 0
            ? preset + ": no auto-FX proof yet."
            : $"{preset}: {effectCount} FX · {uniqueFamilies} families · {badge} · top {string.Join(" / ", topFamilies.Take(4))}";

        string familySummary = topFamilies.Length == 0
            ? "No FX families yet."
            : string.Join(", ", topFamilies);

        return new BeatVariantProductPolishProof
        {
            VariantName = BeatMusicVariantStrategy.Normalize(variantName),
            PresetName = preset,
            ProductBadge = badge,
            ProductSummary = summary,
            EffectFamilySummary = familySummary,
            EffectCount = effectCount,
            UniqueFamilies = uniqueFamilies,
            VerifiedFirstClassEffects = verified,
            LegacyAliasEffects = aliases,
            RiskEffects = risky,
            TopFamilies = topFamilies,
            RiskNotes = riskNotes,
            SellabilityGatePass = effectCount > 0 && uniqueFamilies >= 4 && risky == 0,
        };
    }

    /// <summary>
    /// The first matching check wins: risk outranks aliases, and the two verified badges need every
    /// effect to be first-class, with at least seven or four families.
    /// </summary>
    private static string ResolveBadge(int effectCount, int uniqueFamilies, int verified, int aliases, int risky)
    {
        if (effectCount <= 0) return "NO FX PROOF";
        if (risky > 0) return "VERIFY FX ROUTES";
        if (aliases > 0) return "FX ROUTE VERIFIED";
        if (verified == effectCount && uniqueFamilies >= 7) return "PRO VERIFIED FX";
        if (verified == effectCount && uniqueFamilies >= 4) return "VERIFIED FX";
        return "FX VERIFIED PARTIAL";
    }

    /// <summary>
    /// Notes are independent, so several can apply; the three effects in the summary example get
    /// only the low-family-count note.
    /// </summary>
    private static string[] BuildRiskNotes(int effectCount, int uniqueFamilies, int aliases, int risky)
    {
        List<string> notes = new();
        if (effectCount <= 0) notes.Add("No auto-FX proof available yet.");
        if (uniqueFamilies > 0 && uniqueFamilies < 4) notes.Add("Low visual family count; variant may feel repetitive.");
        if (aliases > 0) notes.Add("Compatibility FX are normalized into the current effect stack.");
        if (risky > 0) notes.Add("Unverified FX route present; keep out of Hype until reviewed.");
        return notes.ToArray();
    }

    /// <summary>
    /// The strategy display name is preferred; the letter-to-preset table is used only when it
    /// comes back blank.
    /// </summary>
    private static string ResolvePresetName(string variantName, string strategyLabel)
    {
        string displayName = BeatMusicVariantStrategy.DisplayName(variantName);
        if (!string.IsNullOrWhiteSpace(displayName)) return displayName;

        return BeatMusicVariantStrategy.Normalize(variantName) switch
        {
            "Variant A" => "HYPE",
            "Variant B" => "CLEAN",
            "Variant C" => "GROOVE",
            "Variant D" => "DARK",
            _ => "Verified Look",
        };
    }

    private sealed record ProductFxRow(string Token, string Family, bool VerifiedFirstClass, bool LegacyAlias);

    /// <summary>
    /// Verified and alias flags are looked up from the same token that chose the family, so both
    /// depend on NormalizeToken.
    /// </summary>
    private static ProductFxRow BuildRow(string effectId, string displayName, string fallbackFamily)
    {
        string token = NormalizeToken(effectId, displayName);
        string family = ResolveFamilyFromToken(token, fallbackFamily);
        return new ProductFxRow(token, family, VerifiedFirstClassTokens.Contains(token), LegacyAliasTokens.Contains(token));
    }

    /// <summary>
    /// effectId is used unless blank, then displayName. "VS|SD.Beat." is stripped before "Beat." so
    /// the longer prefix goes whole; e.g. "VS|SD.Beat.Lens-Push" becomes "Lens-Push", then
    /// "lenspush". Removals are case-insensitive and apply anywhere in the string.
    /// </summary>
    private static string NormalizeToken(string effectId, string displayName)
    {
        string raw = !string.IsNullOrWhiteSpace(effectId) ? effectId : displayName;
        raw ??= string.Empty;
        return raw.Trim()
            .Replace("VS|SD.Beat.", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("Beat.", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(" ", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("-", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("_", string.Empty, StringComparison.OrdinalIgnoreCase)
            .ToLowerInvariant();
    }

    /// <summary>
    /// Any token missing from the table maps to "Unverified", so a row always ends up with a
    /// non-blank family.
    /// </summary>
    private static string ResolveFamilyFromToken(string token, string fallbackFamily)
    {
        if (!string.IsNullOrWhiteSpace(fallbackFamily)) return fallbackFamily.Trim();
        return token switch
        {
            "basswarp" or "bassblur" => "Warp",
            "beatzoom" or "lenspush" or "pullback" or "camerasnap" or "shake" => "Lens",
            "scenepop" or "vignetteslam" or "shadowpop" => "Focus",
            "glitchtear" or "chromaticsplit" => "Chroma",
            "directionalsmear" or "armswipetrail" or "hipcolortrail" => "Motion",
            "colortrail" or "neontrace" or "colortrailpro" or "echotrail" => "Trace",
            "colorpulse" or "punch" or "flash" or "beatpunch" or "freezehit" or "framechop" or "impactflash" => "Impact",
            "dropslam" => "Drop",
            "bodybounceslam" or "cleanposeglow" or "footstepspark" or "coreorbitglow" => "Dance",
            _ => "Unverified"
        };
    }
}
