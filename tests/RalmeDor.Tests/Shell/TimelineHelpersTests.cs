using RalmeDor.App.ViewModels;
using Xunit;

namespace RalmeDor.Tests.Shell;

public class TimelineHelpersTests
{
    [Fact]
    public void Pixel_maps_linearly_across_the_visible_window()
    {
        // x=200 on a 400 px canvas, view of 10 s starting at 5 s.
        Assert.Equal(10.0, TimelineHelpers.PixelToTimelineSeconds(200, 5, 10, 400, 60), 6);
    }

    [Theory]
    [InlineData(-50, 0.0)]   // left of the canvas
    [InlineData(5000, 60.0)] // far right, past the end of the timeline
    public void Result_stays_within_the_whole_timeline(double pixelX, double expected)
    {
        Assert.Equal(expected, TimelineHelpers.PixelToTimelineSeconds(pixelX, 0, 120, 400, 60), 6);
    }

    [Fact]
    public void Zero_width_canvas_maps_to_the_start()
    {
        Assert.Equal(0.0, TimelineHelpers.PixelToTimelineSeconds(100, 5, 10, 0, 60));
    }
}
