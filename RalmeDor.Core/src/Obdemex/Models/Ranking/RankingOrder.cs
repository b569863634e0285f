using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.Core.Obdemex.Models.Ranking;

/// <summary>
/// The one playback order of ranking slots: ascending by rank number. Slots with the same number
/// keep their list order, and null slots go last.
/// </summary>
public static class RankingOrder
{
    public static List<RankingSlot> OrderSlotsCanonical(IEnumerable<RankingSlot>? slots)
    {
        return (slots ?? Enumerable.Empty<RankingSlot>())
            .OrderBy(slot => slot == null ? 1 : 0)
            .ThenBy(slot => slot?.RankNumber ?? 0)
            .ToList();
    }
}
