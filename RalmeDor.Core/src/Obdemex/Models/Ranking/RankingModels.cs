/*
 * Ranking card options: background style, media kind, source type and workflow preset, all with
 * explicit values.
 */
using System.IO;
using System.Text.Json.Serialization;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.Core.Obdemex.Models.Ranking;

public enum RankingBackgroundStyle
{
    Light = 0,
    Dark = 1
}

/// <summary>
/// Unknown (0) is what an unset media kind holds; Auto is a separate value, 1.
/// </summary>
public enum RankingMediaKind
{
    Unknown = 0,
    Auto = 1,
    Image = 2,
    Video = 3,
    StagedClip = 4,
    Unsupported = 5
}

public enum RankingSourceType
{
    Url = 0,
    File = 1,
    Youtube = 2,
    GeneratedImage = 3
}

public enum RankingCardWorkflowPreset
{
    FastTop5 = 0,
    FastTop10 = 1,
    CinematicReveal = 2,
    EvergreenExplainer = 3
}
