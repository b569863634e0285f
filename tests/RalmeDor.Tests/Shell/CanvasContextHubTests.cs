using RalmeDor.App.ObdemexCanvas.Context;
using Xunit;

namespace RalmeDor.Tests.Shell;

public class CanvasContextHubTests
{
    [Fact]
    public void One_card_holds_focus_and_edit_mode_decides_overview()
    {
        var hub = new ObdemexCanvasContextHub();
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();

        hub.Focus.SetFocus(a);
        hub.Focus.SetFocus(b);
        Assert.False(hub.Focus.IsFocused(a));
        Assert.True(hub.Focus.IsFocused(b));

        hub.Edit.BeginEdit(a);
        hub.Edit.BeginEdit(b);
        hub.Edit.EndEdit(a);
        Assert.True(hub.Edit.IsAnyEditing);
        hub.Edit.EndEdit(b);
        Assert.False(hub.Edit.IsAnyEditing);
    }

    [Fact]
    public void Reset_of_one_card_clears_focus_of_any_card()
    {
        var hub = new ObdemexCanvasContextHub();
        var focused = Guid.NewGuid();
        hub.Focus.SetFocus(focused);

        hub.Focus.ClearFocus();

        Assert.False(hub.Focus.IsFocused(focused));
    }

    [Fact]
    public void Edit_changes_are_reported_once_and_repeats_stay_silent()
    {
        var hub = new ObdemexCanvasContextHub();
        var card = Guid.NewGuid();
        var seen = new List<bool>();
        hub.Edit.EditChanged += (_, editing) => seen.Add(editing);

        hub.Edit.BeginEdit(card);
        hub.Edit.BeginEdit(card);
        hub.Edit.EndEdit(card);
        hub.Edit.EndEdit(card);

        Assert.Equal(new[] { true, false }, seen);
    }
}
