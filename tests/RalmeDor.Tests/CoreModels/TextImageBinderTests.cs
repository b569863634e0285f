using Xunit;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Services;

namespace RalmeDor.Tests.CoreModels;

public class TextImageBinderTests
{
    [Fact]
    public void LinesBindToSlidesInOrderAndOnlyChangesCount()
    {
        var slides = new List<ObdemexSlide> { new(), new() { Text = "Second" }, new() };
        var lines = new[] { "First", "Second", "Third", "Fourth" };

        // Only slides whose text actually changes are counted. The fourth line has no slide and is
        // ignored.
        int changed = TextImageBinder.BindTextToSlides(slides, lines, Guid.NewGuid());

        Assert.Equal(new[] { "First", "Second", "Third" }, slides.Select(s => s.Text));
        Assert.Equal(new[] { 0, 1, 2 }, slides.Select(s => s.SourceLineIndex));
        // The second slide already held its line; the fourth line has no slide.
        Assert.Equal(2, changed);
    }

    [Fact]
    public void NoSlidesOrNoLinesBindNothing()
    {
        // With no slides or no lines, nothing is bound. An untouched slide keeps null text and
        // SourceLineIndex -1.
        var slides = new List<ObdemexSlide> { new() };
        Assert.Equal(0, TextImageBinder.BindTextToSlides(new List<ObdemexSlide>(), new[] { "line" }, Guid.NewGuid()));
        Assert.Equal(0, TextImageBinder.BindTextToSlides(slides, Array.Empty<string>(), Guid.NewGuid()));
        Assert.Null(slides[0].Text);
        Assert.Equal(-1, slides[0].SourceLineIndex);
    }
}
