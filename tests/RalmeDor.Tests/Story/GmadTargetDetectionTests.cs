using OpenCvSharp;
using RalmeDor.App.Features.Story.Detection;
using RalmeDor.Core.Obdemex.MicroAnimation;
using RalmeDor.Core.Obdemex.MicroAnimation.Detection;
using Xunit;

namespace RalmeDor.Tests.Story;

/// <summary>
/// GMAD target detection picks the story image for the narrative zone and runs every provider on it.
/// </summary>
public class GmadTargetDetectionTests
{
    [Fact]
    public void Payoff_image_yields_the_lamp_and_the_window_where_they_are_drawn()
    {
        using var fx = new StoryCardFixture();
        var story = fx.Story(2);
        // The last ordered still image is the one used for the Payoff zone.
        var payoff = story.GetOrderedStillImagePaths(includeMotionPlayableAssets: true)[^1];
        // The Mat is 300 rows by 200 columns, so the circle at (150, 60) normalises to 0.75, 0.2
        // and the 30..110 by 120..240 rectangle centres at 0.35, 0.6.
        using (var image = new Mat(300, 200, MatType.CV_8UC3, Scalar.All(40)))
        {
            Cv2.Circle(image, new OpenCvSharp.Point(150, 60), 10, Scalar.All(255), -1);
            Cv2.Rectangle(image, new Rect(30, 120, 80, 120), Scalar.All(130), 3);
            Cv2.ImWrite(payoff.Replace(".png", ".tmp.png"), image);
        }
        File.Move(payoff.Replace(".png", ".tmp.png"), payoff, overwrite: true);

        var snapshot = new VisualTargetProviderChain().Detect(story, new GmadResolvedAction { Zone = GmadNarrativeZone.Payoff });

        Assert.Equal(payoff, snapshot.SourceImagePath);
        Assert.False(snapshot.UsedFallbackImage);
        var lamp = snapshot.Candidates.First(x => x.Kind == VisualTargetKind.LightSource);
        Assert.Equal(0.75, lamp.CenterX, 1);
        Assert.Equal(0.2, lamp.CenterY, 1);
        var window = snapshot.Candidates.First(x => x.Kind == VisualTargetKind.DoorWindow);
        Assert.Equal(0.35, window.CenterX, 1);
        Assert.Equal(0.6, window.CenterY, 1);
    }

    [Fact]
    public void Story_without_images_reports_the_missing_detection_image()
    {
        using var fx = new StoryCardFixture();

        // With no images there are no candidates, a single diagnostic, and the fallback-image flag
        // is set.
        var snapshot = new VisualTargetProviderChain().Detect(fx.Story(0), new GmadResolvedAction { Zone = GmadNarrativeZone.Payoff });

        Assert.Empty(snapshot.Candidates);
        Assert.Equal("Detection image missing.", Assert.Single(snapshot.Diagnostics));
        Assert.True(snapshot.UsedFallbackImage);
    }
}
