using System.IO;
using System.Text.Json;
using RalmeDor.App.Features.CreatorRecipes;
using RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using Xunit;

namespace RalmeDor.Tests.SceneDirectorApp;

public class RecipeLookComposerTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp folder, and Dispose deletes it with everything written
    /// into it, so timing files never leak between tests.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "sd-recipe-look-" + Guid.NewGuid().ToString("N"));

    public RecipeLookComposerTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    private string WriteTimingMap()
    {
        // Three 3 s nodes with node i spanning i*3 to i*3+3 give 0–3, 3–6 and 6–9 s, matching the
        // 9 s total and the 9 s duration later passed to Apply.
        var map = new SceneDirectorBasePreviewTimingMap { TotalDurationSeconds = 9 };
        for (int i = 0; i < 3; i++)
        {
            map.Nodes.Add(new SceneDirectorBasePreviewNodeTiming
            {
                Token = "node" + i,
                OrderIndex = i,
                SourcePath = Path.Combine(_folder, $"slide{i}.png"),
                StartSeconds = i * 3,
                EndSeconds = i * 3 + 3,
                DurationSeconds = 3
            });
        }

        // Boundaries sit where one node ends and the next begins, at 3 s and 6 s.
        map.Boundaries.Add(new SceneDirectorBasePreviewBoundaryTiming { OrderIndex = 0, StartToken = "node0", EndToken = "node1", BoundaryTimeSeconds = 3 });
        map.Boundaries.Add(new SceneDirectorBasePreviewBoundaryTiming { OrderIndex = 1, StartToken = "node1", EndToken = "node2", BoundaryTimeSeconds = 6 });
        var path = Path.Combine(_folder, "preview.timing.json");
        File.WriteAllText(path, JsonSerializer.Serialize(map));
        return path;
    }

    [Fact]
    public void ApplyPlacesMarkedRecipeEventsAndResetKeepsTheManualOne()
    {
        var story = new VideoStoryCardData { SceneDirectorBasePreviewTimingMapPath = WriteTimingMap() };
        var card = new ObdemexCardData { Kind = ObdemexCardKind.VideoStory, VideoStory = story };
        var timeline = new SceneDirectorTimeline();
        // The manual event is User-sourced and carries no recipe marker, so Reset has to leave it
        // in place.
        var manual = new SceneDirectorLocalEffectEvent { EffectId = "VS|SD.Local.RevealPulse", StartTimeSeconds = 8.2, EndTimeSeconds = 8.9, Source = SceneDirectorEventSource.User };
        timeline.Events.Add(manual);
        var recipe = new CreatorRecipeRegistry().Resolve("dark_mystery_fact")!;
        var composer = new SceneDirectorRecipeLookComposer();

        var result = composer.Apply(card, story, timeline, 9, recipe, new SceneDirectorRecipeLookOptions());

        Assert.True(result.Ok, result.Message);
        Assert.True(result.AddedEffects > 0);
        // Recipe events are recognised only by the marker key set to "true", so their count must
        // equal the added effects plus the added transitions.
        var recipeEvents = timeline.Events.Where(x => x.ProjectionStringMetadata.TryGetValue(SceneDirectorRecipeLookComposer.MarkerKey, out var v) && v == "true").ToList();
        Assert.Equal(result.AddedEffects + result.AddedTransitions, recipeEvents.Count);
        Assert.All(recipeEvents, x => Assert.InRange(x.StartTimeSeconds, 0, 9));
        Assert.Equal("dark_mystery_fact", card.Metadata["creatorRecipeSceneDirectorLookAppliedKey"]);

        var reset = composer.Reset(card, story, timeline, recipe);

        // Reset removes exactly the marked events and clears the applied-recipe key from the card
        // metadata.
        Assert.Equal(recipeEvents.Count, reset.RemovedRecipeEvents);
        Assert.Same(manual, Assert.Single(timeline.Events));
        Assert.False(card.Metadata.ContainsKey("creatorRecipeSceneDirectorLookAppliedKey"));
    }

    [Fact]
    public void ApplyWithoutACardIsRefusedAndLeavesTheTimelineAlone()
    {
        var story = new VideoStoryCardData { SceneDirectorBasePreviewTimingMapPath = WriteTimingMap() };
        var timeline = new SceneDirectorTimeline();

        // A null card is refused before anything is placed, so the timeline stays empty.
        var result = new SceneDirectorRecipeLookComposer().Apply(null!, story, timeline, 9, new CreatorRecipeRegistry().Resolve("dark_mystery_fact")!, new SceneDirectorRecipeLookOptions());

        Assert.False(result.Ok);
        Assert.Empty(timeline.Events);
    }

    [Fact]
    public void ApplyWithoutTimingIsRefusedAndLeavesTheTimelineAlone()
    {
        // This path is never written, so the composer finds no timing map and refuses with the
        // voice-and-timing message.
        var story = new VideoStoryCardData { SceneDirectorBasePreviewTimingMapPath = Path.Combine(_folder, "missing.timing.json") };
        var card = new ObdemexCardData { Kind = ObdemexCardKind.VideoStory, VideoStory = story };
        var timeline = new SceneDirectorTimeline();

        var result = new SceneDirectorRecipeLookComposer().Apply(card, story, timeline, 9, new CreatorRecipeRegistry().Resolve("history_reveal")!, new SceneDirectorRecipeLookOptions());

        Assert.False(result.Ok);
        Assert.StartsWith("Create voice + timing first.", result.Message);
        Assert.Empty(timeline.Events);
    }
}
