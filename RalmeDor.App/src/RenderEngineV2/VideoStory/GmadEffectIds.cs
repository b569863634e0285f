/*
 * Declares one string id for each Gmad VideoStory effect, all sharing the "VS|GMAD." prefix, and
 * gathers the same eleven ids in declaration order into AllManualIds.
 * GmadEffectRegistry.RegisterAll registers one effect under each of these constants, and its
 * GetManualEffectIds returns this list. Any id added here has to be added to the list and to
 * RegisterAll to keep the two matched.
 */
using System.Collections.Generic;

namespace RalmeDor.App.RenderEngineV2.VideoStory;

/// <summary>
/// Stable <c>VS|</c> effect ids for Gmad VideoStory manual effects.
/// </summary>
public static class GmadEffectIds
{
    /// <summary>
    /// Each value is the key an effect is stored under in EffectRegistry, so changing a string
    /// changes the key every lookup must use.
    /// </summary>
    public const string LocalBlink = "VS|GMAD.LocalBlink";
    public const string LocalSmileCurve = "VS|GMAD.LocalSmileCurve";
    public const string ReflectionMismatch = "VS|GMAD.ReflectionMismatch";
    public const string LightFlickerLocal = "VS|GMAD.LightFlickerLocal";
    public const string ShadowCreep = "VS|GMAD.ShadowCreep";
    public const string AuraPulse = "VS|GMAD.AuraPulse";
    public const string ApertureCreep = "VS|GMAD.ApertureCreep";
    public const string SurfaceRipple = "VS|GMAD.SurfaceRipple";
    public const string CrackVeinSpread = "VS|GMAD.CrackVeinSpread";
    public const string ParticleCarry = "VS|GMAD.ParticleCarry";
    public const string StepLeanV1 = "VS|GMAD.StepLeanV1";

    /// <summary>Ids registered from <see cref="GmadEffectRegistry"/>.</summary>
    public static IReadOnlyList<string> AllManualIds { get; } =
    [
        LocalBlink,
        LocalSmileCurve,
        ReflectionMismatch,
        LightFlickerLocal,
        ShadowCreep,
        AuraPulse,
        ApertureCreep,
        SurfaceRipple,
        CrackVeinSpread,
        ParticleCarry,
        StepLeanV1
    ];
}
