using RalmeDor.App.Services.Ranking.Docking;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Storage;
using Xunit;

namespace RalmeDor.Tests.Canvas;

public class RankingDockTests
{
    private static ObdemexCardData Attach(bool editable = true)
    {
        var card = new ObdemexCardData { Kind = ObdemexCardKind.Ranking, IsEditable = editable };
        // The dock is a shared instance, so each test attaches a fresh card before editing.
        RankingDockContext.Instance.AttachCard(card);
        return card;
    }

    private static int[] Ranks(ObdemexCardData card) => card.RankingSlots.Select(s => s.RankNumber).ToArray();

    [Fact]
    public void The_dock_edits_slots_and_title_of_the_attached_card()
    {
        var dock = RankingDockContext.Instance;
        var card = Attach();
        var changes = 0;
        dock.CardStateChanged += (_, _) => changes++;

        dock.AddSlot();
        dock.AddSlot();
        dock.AddSlot();
        var first = card.RankingSlots[0].SlotId;
        var third = card.RankingSlots[2].SlotId;
        dock.MoveSlot(third, 1);
        dock.RemoveSlot(first);
        // "\r\n" is stored as "\n".
        dock.SetTitleText("Best\r\nsnacks");

        Assert.Same(card, GlobalCardStorage.Get(card.Id));
        Assert.Equal(third, card.RankingSlots[0].SlotId);
        // Ranks are renumbered from 1 after the move and the removal.
        Assert.Equal(new[] { 1, 2 }, Ranks(card));
        Assert.Equal("Best\nsnacks", card.RankingHeader.Line1Text);
        // Six edits raise one change event each: three adds, a move, a removal and the title.
        Assert.Equal(6, changes);
    }

    [Fact]
    public void Only_an_active_editable_ranking_card_takes_edits()
    {
        var dock = RankingDockContext.Instance;
        var ranking = Attach();
        // A non-ranking card does not replace the active ranking card.
        dock.AttachCard(new ObdemexCardData { Kind = ObdemexCardKind.Standard });
        Assert.Same(ranking, dock.ActiveCard);

        dock.SetTitleColor("ff0000");
        Assert.Equal("#ff0000", ranking.RankingHeader.TitleColorHex);
        dock.SetTitleColor("#12345");
        // Five hex digits are not a colour, so the title falls back to white.
        Assert.Equal("#FFFFFF", ranking.RankingHeader.TitleColorHex);

        var readOnly = Attach(editable: false);
        dock.AddSlot();
        // A read-only card takes no slots, and its slot list is never created.
        Assert.Null(readOnly.RankingSlots);

        // Removing the card through the event bus detaches it from the dock.
        EngineEventBus.RaiseCardRemoved(readOnly.Id);
        Assert.Null(dock.ActiveCard);
    }

    [Fact]
    public void Moving_a_slot_to_rank_zero_is_refused_and_keeps_the_order()
    {
        var dock = RankingDockContext.Instance;
        var card = Attach();
        dock.AddSlot();
        dock.AddSlot();

        // Ranks start at 1, so 0 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => dock.MoveSlot(card.RankingSlots[1].SlotId, 0));
        Assert.Equal(new[] { 1, 2 }, Ranks(card));
    }
}
