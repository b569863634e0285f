/*
 * Message holding one card; TargetCard is assigned only in the constructor and has no setter.
 */
using RalmeDor.Core.Obdemex.Models;

namespace RalmeDor.Core.Obdemex.Messages;

public class CardRenderRequested
{
    public ObdemexCardData TargetCard { get; }

    public CardRenderRequested(ObdemexCardData card)
    {
        TargetCard = card;
    }
}
