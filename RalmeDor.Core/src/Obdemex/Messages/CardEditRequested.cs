/*
 * Wraps one card in a message object; the constructor sets TargetCard, which has no setter
 * afterwards.
 */
using RalmeDor.Core.Obdemex.Models;

namespace RalmeDor.Core.Obdemex.Messages;

public class CardEditRequested
{
    public ObdemexCardData TargetCard { get; }

    public CardEditRequested(ObdemexCardData card)
    {
        TargetCard = card;
    }
}
