using RalmeDor.App.Features.Story.Guidance;
using RalmeDor.Core.Obdemex.Models;

namespace RalmeDor.App.Features.CreatorFlow;

/// <summary>
/// Builds the creator flow a card view shows: steps, chips and the one next action.
/// </summary>
public sealed class CreatorFlowCoordinator
{
    private readonly StoryCardGuidanceBuilder _builder = new();

    public CreatorFlowSnapshot Build(ObdemexCardData card) => _builder.Build(card);
}
