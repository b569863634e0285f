/*
 * Carries a single card as a message; TargetCard is fixed by the constructor and read-only
 * afterwards.
 */
using RalmeDor.Core.Obdemex.Models;

namespace RalmeDor.Core.Obdemex.Messages;

public class CardFocusRequested
{
    public ObdemexCardData TargetCard { get; }

    public CardFocusRequested(ObdemexCardData card)
    {
        TargetCard = card;
    }
}
