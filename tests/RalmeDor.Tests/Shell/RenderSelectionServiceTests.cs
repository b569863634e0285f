using RalmeDor.App.Services.Rendering;
using RalmeDor.Core.Obdemex.Models;
using Xunit;

namespace RalmeDor.Tests.Shell;

public class RenderSelectionServiceTests
{
    [Fact]
    public void Click_selects_one_card_and_ctrl_click_adds_or_removes()
    {
        var a = new ObdemexCardData();
        var b = new ObdemexCardData();

        RenderSelectionService.SelectSingle(a);
        RenderSelectionService.Toggle(b);
        Assert.Equal(new[] { a.Id, b.Id }, RenderSelectionService.UiGetSelectedCardIds());

        RenderSelectionService.Toggle(a);
        Assert.False(RenderSelectionService.IsSelected(a));

        RenderSelectionService.SelectSingle(a);
        Assert.Equal(new[] { a.Id }, RenderSelectionService.GetSelectedCardIds());
    }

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
