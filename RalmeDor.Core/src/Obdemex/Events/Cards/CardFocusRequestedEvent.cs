/*
 * Immutable event payload carrying the Guid of the card that should receive focus, fixed at
 * construction.
 */
using System;

namespace RalmeDor.Core.Obdemex.Events.Cards
{
    public class CardFocusRequestedEvent
    {
        public Guid CardId { get; }

        public CardFocusRequestedEvent(Guid cardId)
        {
            CardId = cardId;
        }
    }
}
