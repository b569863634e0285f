using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic;

/// <summary>
/// Safety contract for Variant Reroll / Variant Apply.
///
/// The risk is preview/recipe reuse: if a card already has a Variant A/B/C/D manifest,
/// a later OnlyMotion_Fit/subtle surgeon can make the old files look valid even though
/// the selected variant has new VariationIntent/Generation/RerollSeeds.
///
/// This helper centralizes the "should this reroll be allowed to reuse cache?" rule.
/// It must be called before preview/export/AutoPlay reads V4b/V3/V2/V1 manifests.
/// </summary>
internal static class BeatVariantRerollFreshness
{
    public static bool IsExplicitFreshReroll(BeatMusicCardData? data)
    {
        if (data is null) return false;
        // A generation of zero or below means no reroll has happened, whatever the intent says.
        if (data.VariationGeneration <= 0) return false;
        string intent = data.VariationIntent ?? string.Empty;
        // Only these intents force fresh renders; any other or empty intent lets cached output be
        // reused.
        return intent.Equals("NewEffects", StringComparison.OrdinalIgnoreCase)
            || intent.Equals("NewEverything", StringComparison.OrdinalIgnoreCase)
            || intent.Equals("NewRhythm", StringComparison.OrdinalIgnoreCase)
            || intent.Equals("MorePunch", StringComparison.OrdinalIgnoreCase)
            || intent.Equals("Cleaner", StringComparison.OrdinalIgnoreCase)
            || intent.Equals("LessFlash", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsNewEffectsOnly(BeatMusicCardData? data)
    {
        return data is not null
            && data.VariationGeneration > 0
            && string.Equals(data.VariationIntent, "NewEffects", StringComparison.OrdinalIgnoreCase);
    }

    public static string BuildSalt(BeatMusicCardData? data, string variantName)
    {
        if (data is null) return BeatMusicVariantStrategy.Normalize(variantName);
        // The salt covers every seed and the intent, so changing any of them gives a different
        // salt. Invariant culture keeps the numbers stable across locales.
        return string.Join("/",
            BeatMusicVariantStrategy.Normalize(variantName),
            "gen=" + data.VariationGeneration.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "scene=" + data.SceneRerollSeed.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "fx=" + data.EffectRerollSeed.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "rhythm=" + data.RhythmRerollSeed.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "intent=" + (data.VariationIntent ?? string.Empty));
    }

    public static bool IsDirectorAutoFx(BeatMusicEffectChip? chip)
    {
        if (chip is null) return false;
        // Any sign of user ownership wins, so a user-placed chip is never treated as director
        // auto-FX whatever its reason text says.
        if (chip.IsUserOwned || chip.UserLocked || !string.IsNullOrWhiteSpace(chip.UserPlacementId)) return false;
        string r = $"{chip.Reason} {chip.EffectFitReason} {chip.MatchedBeatKind} {chip.UserSourceVariant}";
        // Plain substring tests: "DirectorV2" also matches "BeatVariantDirectorV2", and any of the
        // four joined fields may match.
        return r.Contains("VariantAutoFx", StringComparison.OrdinalIgnoreCase)
            || r.Contains("BeatVariantDirectorV2", StringComparison.OrdinalIgnoreCase)
            || r.Contains("DirectorV2", StringComparison.OrdinalIgnoreCase)
            || r.Contains("AutoFX", StringComparison.OrdinalIgnoreCase)
            || r.Contains("DirectorOwnedEditable", StringComparison.OrdinalIgnoreCase);
    }
}
