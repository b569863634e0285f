/*
 * Names the roles, families, strength levels and smart target shapes used when expanding scene
 * director look recipes.
 */
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;

internal enum SceneDirectorRecipeEffectRole
{
    Energy,
    Atmosphere,
    Reveal,
    Attention,
    Dust,
    LocalLight,
    Texture
}

internal enum SceneDirectorRecipeEffectFamily
{
    Energy,
    Depth,
    Focus,
    Atmosphere,
    Impact,
    Motion,
    Overlay
}

public enum SceneDirectorRecipeLookStrength
{
    Subtle = 0,
    Balanced = 1,
    Bold = 2,
    /// <summary>
    /// Standard is 3, above Bold, so the numbers don't rank Standard between Subtle and Bold.
    /// </summary>
    Standard = 3
}

internal enum SceneDirectorRecipeSmartTargetShape
{
    None,
    SoftEllipse,
    EnergyPath,
    SoftBlob,
    AuraZone,
    HighlightZone
}
