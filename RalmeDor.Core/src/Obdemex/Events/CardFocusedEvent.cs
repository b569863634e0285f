/*
 * Mutable event payload carrying an optional card id that may be null.
 */
namespace RalmeDor.Core.Obdemex.Events
{
    public class CardFocusedEvent
    {
        public string? CardId { get; set; }

        public CardFocusedEvent(string? cardId)
        {
            CardId = cardId;
        }
    }
}
