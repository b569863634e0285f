/*
 * Applies a named variant's numbers to the card and prepares rerolls. ApplyToData fills in
 * defaults, resolves the variant strategy, scales its impact, flash and density by the stored
 * VariationIntent, clamps all four boosts and rebuilds the plan. ApplyFixAction turns a button
 * label into an intent, bumps the generation, stores the intent and advances only the seeds that
 * intent touches. The intent stored by ApplyFixAction only affects the boost values on a later
 * ApplyToData call, because ApplyFixAction does not rebuild the plan itself.
 */
using System.Globalization;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic;

/// <summary>
/// Applies one of the four variants to the card, and turns a Fix Deck action into a new
/// generation with fresh seeds for the part the creator asked to change.
/// </summary>
internal static class BeatMusicVariantRerollPlanner
{
    public static void ApplyToData(BeatMusicCardData data, string variantName)
    {
        data.EnsureDefaults();
        data.EnsureFixDeckDefaults();
        if (data.VariantPlans.Count == 0)
        {
            data.VariantPlans = BeatMusicCardData.CreateDefaultVariants();
        }

        var strategy = BeatMusicVariantStrategy.Resolve(variantName);
        data.SelectedVariant = strategy.VariantName;
        // A stored variant plan with the same name supplies its own recipe; the strategy's recipe
        // is used only when no such plan exists.
        data.SelectedStyle = data.VariantPlans.FirstOrDefault(x => x.Name == strategy.VariantName)?.Recipe ?? strategy.Recipe;
        data.SelectedStrength = strategy.Strength;
        var impact = strategy.Impact;
        var flash = strategy.Flash;
        var density = strategy.Density;
        // The reroll intent shades the variant's own look, so "Less flash" on HYPE is still HYPE.
        switch (data.VariationIntent ?? string.Empty)
        {
            case "MorePunch":
                // Scaling happens before clamping; for example, impact 2.1 becomes 2.415 and is
                // then clamped to 2.35.
                impact *= 1.15;
                break;
            case "LessFlash":
                flash *= 0.55;
                break;
            case "Cleaner":
                flash *= 0.75;
                density *= 0.85;
                break;
        }

        data.ImpactBoost = Math.Clamp(impact, 0.38, 2.35);
        data.FlashAmount = Math.Clamp(flash, 0.05, 1.60);
        data.CutDensityBoost = Math.Clamp(density, 0.45, 2.25);
        data.HoldBoost = Math.Clamp(strategy.Hold, 0.40, 2.10);
        // The rebuild runs last so the plan sees the clamped values.
        BeatMusicComposerService.RebuildPlan(data);
    }

    public static void ApplyFixAction(BeatMusicCardData data, string action)
    {
        // A blank action returns before the generation is bumped, so it leaves the seeds and the
        // intent unchanged.
        if (string.IsNullOrWhiteSpace(action))
        {
            return;
        }

        data.EnsureFixDeckDefaults();
        var intent = ResolveIntent(action);
        data.VariationGeneration++;
        data.VariationIntent = intent;
        // The generation is part of the salt, so repeating the same action still gives a new seed
        // each time.
        var salt = data.VariationGeneration.ToString(CultureInfo.InvariantCulture) + "|" + intent;
        // NewEverything appears in all three groups and reseeds everything; MorePunch, Cleaner and
        // LessFlash reseed only the effects.
        var scene = intent is "NewScene" or "BetterDrop" or "MoreAction" or "LessLoop" or "NewEverything";
        var effects = intent is "NewEffects" or "MorePunch" or "Cleaner" or "LessFlash" or "NewEverything";
        var rhythm = intent is "NewRhythm" or "NewEverything";
        if (scene) data.SceneRerollSeed = NextSeed(data.SceneRerollSeed, "scene|" + salt);
        if (effects) data.EffectRerollSeed = NextSeed(data.EffectRerollSeed, "fx|" + salt);
        if (rhythm) data.RhythmRerollSeed = NextSeed(data.RhythmRerollSeed, "rhythm|" + salt);
    }

    /// <summary>"New scene" becomes "NewScene"; anything unknown asks for new everything.</summary>
    private static string ResolveIntent(string action) => action.Trim() switch
    {
        "New scene" => "NewScene",
        "New effects" => "NewEffects",
        "New rhythm" => "NewRhythm",
        "Better drop" => "BetterDrop",
        "More action" => "MoreAction",
        "Less loop" => "LessLoop",
        "More punch" => "MorePunch",
        "Cleaner" => "Cleaner",
        "Less flash" => "LessFlash",
        _ => "NewEverything"
    };

    private static int NextSeed(int previous, string salt)
    {
        unchecked
        {
            var hash = (uint)previous * 2654435761u + 0x9E3779B9u;
            foreach (var ch in salt)
            {
                // Each character is folded in with an XOR and a multiply, and the arithmetic wraps
                // in 32 bits inside the unchecked block.
                hash = (hash ^ ch) * 16777619u;
            }

            // Never returns the previous seed, so a reroll always changes something.
            var next = (int)(hash & 0x7FFFFFFF);
            // The mask clears the sign bit, so the hash becomes a non-negative int.
            return next == previous ? next + 1 : next;
        }
    }
}
