using RalmeDor.App.Services.Rendering;
using Xunit;

namespace RalmeDor.Tests.Shell;

// Card data needs WPF types that do not load here, so these go through the id-based calls that
// Ctrl+A, Delete and Ctrl+Enter use.
public class RenderSelectionServiceTests
{
    [Fact]
    public void Select_all_replaces_the_selection_without_empty_or_repeated_ids()
    {
        Guid old = Guid.NewGuid(), a = Guid.NewGuid(), b = Guid.NewGuid();
        RenderSelectionService.UiSelectAllByIds(new[] { old });

        RenderSelectionService.UiSelectAllByIds(new[] { a, Guid.Empty, b, a });

        Assert.Equal(new[] { a, b }, RenderSelectionService.UiGetSelectedCardIds());
        RenderSelectionService.UiClear();
        Assert.Empty(RenderSelectionService.GetSelectedCardIds());
    }
}
