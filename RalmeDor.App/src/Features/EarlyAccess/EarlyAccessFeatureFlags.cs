/*
 * Compile-time switches that hide or block card kinds and publishing in this build; of the flagged
 * features only the beat music card is shown, created and rendered, and AllowsCardCreation routes
 * three card kinds to their creation flags.
 */
namespace RalmeDor.App.Features.EarlyAccess;

internal static class EarlyAccessFeatureFlags
{
    /// <summary>
    /// Being const, the values are baked into each caller at compile time, so changing one takes a
    /// rebuild of every assembly that reads it.
    /// </summary>
    public const bool ShowRankingCard = false;
    public const bool ShowStandardCard = false;
    public const bool ShowTikTokPublish = false;

    public const bool ShowBeatMusicCard = true;

    /// <summary>
    /// Showing a card and allowing its creation, workspace or render are separate flags, each
    /// switched on its own.
    /// </summary>
    public const bool AllowRankingCardCreation = false;
    public const bool AllowRankingCardWorkspace = false;
    public const bool AllowRankingCardRender = false;
    public const bool AllowStandardCardCreation = false;
    public const bool AllowBeatMusicCardCreation = true;
    public const bool AllowBeatMusicCardRender = true;
    public const bool AllowTikTokPublish = false;

    /// <summary>
    /// Whether this build creates cards of the kind; kinds without a flag are open.
    /// </summary>
    public static bool AllowsCardCreation(RalmeDor.Core.Obdemex.Models.ObdemexCardKind kind) => kind switch
    {
        RalmeDor.Core.Obdemex.Models.ObdemexCardKind.Standard => AllowStandardCardCreation,
        RalmeDor.Core.Obdemex.Models.ObdemexCardKind.Ranking => AllowRankingCardCreation,
        RalmeDor.Core.Obdemex.Models.ObdemexCardKind.BeatMusic => AllowBeatMusicCardCreation,
        _ => true
    };
}
