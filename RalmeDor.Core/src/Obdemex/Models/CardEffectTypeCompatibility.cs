/*
 * Maps card effect types onto what the current renderer supports and explains why legacy ones were
 * dropped.
 */
namespace RalmeDor.Core.Obdemex.Models;

public static class CardEffectTypeCompatibility
{
    public static CardEffectType NormalizeForCurrentRenderer(CardEffectType effect)
    {
        return effect;
    }

    public static bool IsLegacyOrDeprecated(CardEffectType effect)
    {
        // NormalizeForCurrentRenderer returns its input unchanged, so this currently returns false
        // for every effect.
        return NormalizeForCurrentRenderer(effect) != effect;
    }

    public static string BuildMigrationReason(CardEffectType original)
    {
        // Any effect not listed gets the "already supported" text, whatever IsLegacyOrDeprecated
        // says.
        return original switch
        {
            CardEffectType.EpicZoomFocusEnhance => "Deprecated alias. EpicZoomS is the supported renderer path.",
            CardEffectType.Parallax3D => "Parallax3D was removed from the supported creator UI/render path.",
            CardEffectType.PanIn => "PanIn was a legacy visual-only effect and is no longer a render effect.",
            CardEffectType.GlowShift => "GlowShift was a legacy visual-only effect and is no longer a render effect.",
            CardEffectType.FlashCut => "FlashCut was a legacy visual-only effect and is no longer a render effect.",
            CardEffectType.CinematicFade => "CinematicFade was a legacy visual-only effect and is no longer a render effect.",
            _ => "Effect is already supported."
        };
    }
}
