using RalmeDor.App.Features.Story.Detection;
using RalmeDor.Core.Obdemex.MicroAnimation;
using RalmeDor.Core.Obdemex.MicroAnimation.Detection;
using Xunit;

namespace RalmeDor.Tests.Story;

/// <summary>
/// GMAD target detection picks the story image for the narrative zone before any provider runs.
/// </summary>
public class GmadTargetDetectionTests
{
    [Fact]
    public void Story_without_images_reports_the_missing_detection_image()
    {
        using var fx = new StoryCardFixture();

        var snapshot = new VisualTargetProviderChain().Detect(fx.Story(0), new GmadResolvedAction { Zone = GmadNarrativeZone.Payoff });

        Assert.Empty(snapshot.Candidates);
        Assert.Equal("Detection image missing.", Assert.Single(snapshot.Diagnostics));
        Assert.True(snapshot.UsedFallbackImage);
    }
}
