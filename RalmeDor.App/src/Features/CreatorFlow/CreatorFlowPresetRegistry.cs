using RalmeDor.App.Features.CreatorRecipes;

namespace RalmeDor.App.Features.CreatorFlow;

/// <summary>
/// The creator flow's style presets are the creator recipes; a preset key is a recipe key. Blank
/// or unknown keys resolve to null, which the flow reads as "no style chosen yet".
/// </summary>
public sealed class CreatorFlowPresetRegistry
{
    private readonly CreatorRecipeRegistry _recipes = new();

    public CreatorRecipeDefinition? Resolve(string? key)
    {
        return string.IsNullOrWhiteSpace(key) ? null : _recipes.Resolve(key);
    }
}
