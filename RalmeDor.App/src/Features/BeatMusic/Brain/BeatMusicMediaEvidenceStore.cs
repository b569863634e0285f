using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic.Brain;

/// <summary>
/// Keeps the card's media evidence in step with its clips and images, from the shared media
/// evidence maps, and describes planned slots in one line.
/// </summary>
internal static partial class BeatMusicMediaEvidenceStore
{
    public static string BuildSlotSummary(IReadOnlyList<BeatMusicMediaSlot> slots)
    {
        if (slots is null || slots.Count == 0)
        {
            return "No media slots planned.";
        }

        var weak = slots.Count(x => x.IsWeakSpot);
        var roles = string.Join(", ", slots.GroupBy(x => x.Role).Select(g => g.Key + " x" + g.Count()));
        var average = slots.Average(x => x.EvidenceScore);
        return $"{slots.Count} slot(s), evidence {average:0.00}, weak {weak}: {roles}";
    }
}
