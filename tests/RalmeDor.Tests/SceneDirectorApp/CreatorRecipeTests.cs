using RalmeDor.App.Features.CreatorRecipes;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using Xunit;

namespace RalmeDor.Tests.SceneDirectorApp;

public class CreatorRecipeTests
{
    [Fact]
    public void ResolveTrimsAndIgnoresCaseAndRefusesUnknownKeys()
    {
        var registry = new CreatorRecipeRegistry();

        // Keys are trimmed and matched ignoring case. The registry returns its own lower-case key.
        Assert.Equal("top5_countdown", registry.Resolve(" Top5_Countdown ").Key);
        // Blank and unknown keys give null rather than throwing.
        Assert.Null(registry.Resolve("  "));
        Assert.Null(registry.Resolve("no_such_recipe"));
    }

    [Fact]
    public void ApplyThenUndoRestoresTheStoryAndMetadata()
    {
        var card = new ObdemexCardData
        {
            Kind = ObdemexCardKind.VideoStory,
            VideoStory = new VideoStoryCardData { Beat1EffectId = "VS|Motion.Mine", Beat1EffectDurationSeconds = 2.5 }
        };
        // A case-insensitive dictionary, as the card metadata may use. The title value must
        // survive the apply and undo.
        card.Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["creatorRecipeTitle"] = "Old" };
        var recipe = new CreatorRecipeRegistry().Resolve("dark_mystery_fact");
        var service = new CreatorRecipeApplyService();

        // The previous preset key is carried into the undo state so undo can report it.
        var result = service.Apply(card, recipe, "previous_preset");

        Assert.True(result.Success);
        Assert.Equal("story", result.NextStepKey);
        Assert.Equal(recipe.Beat1EffectId, card.VideoStory.Beat1EffectId);
        Assert.Equal("dark_mystery_fact", card.Metadata["creatorRecipeKey"]);
        Assert.Equal("previous_preset", result.UndoState!.PreviousPresetKey);

        // Undo restores the beat fields and the old title, and removes the key that Apply added.
        Assert.True(service.Undo(card, result.UndoState));
        Assert.Equal("VS|Motion.Mine", card.VideoStory.Beat1EffectId);
        Assert.Equal(2.5, card.VideoStory.Beat1EffectDurationSeconds);
        Assert.False(card.Metadata.ContainsKey("creatorRecipeKey"));
        Assert.Equal("Old", card.Metadata["creatorRecipeTitle"]);
    }

    [Fact]
    public void RecipeOnACardWithoutStoryIsRefused()
    {
        var service = new CreatorRecipeApplyService();
        // A ranking card has no story, so no recipe can apply.
        var card = new ObdemexCardData { Kind = ObdemexCardKind.Ranking };

        var result = service.Apply(card, new CreatorRecipeRegistry().Resolve("history_reveal"), null);

        Assert.False(result.Success);
        Assert.Equal("Open a Story Card first.", result.Message);
        Assert.Null(result.UndoState);
        // Undo without state reports false and changes nothing.
        Assert.False(service.Undo(card, null));
    }
}
