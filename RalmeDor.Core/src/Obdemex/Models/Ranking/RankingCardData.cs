/*
 * Holds a ranking card's header, its id and its list of slots. EnsureSlotOwnershipOrThrow requires
 * a non-empty card id and at least one slot, attaches every non-null slot to this card's id, and
 * throws on the first null slot or the first slot whose id is still empty.
 */
using System;
using System.Collections.Generic;

namespace RalmeDor.Core.Obdemex.Models.Ranking;

public sealed class RankingCardData
{
    public RankingHeader Header { get; set; } = new RankingHeader();

    public Guid CardId { get; set; } = Guid.NewGuid();
    public List<RankingSlot> Slots { get; set; } = new List<RankingSlot>();

    public void EnsureSlotOwnershipOrThrow()
    {
        if (CardId == Guid.Empty)
        {
            throw new InvalidOperationException("[RC_CARD_OWNER_INVALID] CardId is empty");
        }

        if (Slots == null || Slots.Count == 0)
        {
            throw new InvalidOperationException("[RC_CARD_SLOTS_EMPTY] No slots");
        }

        foreach (var s in Slots)
        {
            if (s == null)
            {
                throw new InvalidOperationException("[RC_SLOT_NULL] Slot is null");
            }

            // Each slot is attached before its id is checked, so slots before a failing one stay
            // attached to this card when the method throws.
            s.AttachToCard(CardId);

            if (s.SlotId == Guid.Empty)
            {
                throw new InvalidOperationException($"[RC_SLOT_ID_EMPTY] SlotId is empty (Rank={s.RankNumber})");
            }
        }
    }
}
