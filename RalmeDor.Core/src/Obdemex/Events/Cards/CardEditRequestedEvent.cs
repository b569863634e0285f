/*
 * Immutable event payload carrying the Guid of a card whose editing is requested.
 */
using System;

namespace RalmeDor.Core.Obdemex.Events.Cards
{
    public class CardEditRequestedEvent
    {
        public Guid CardId { get; }

        public CardEditRequestedEvent(Guid cardId)
        {
            CardId = cardId;
        }
    }
}
