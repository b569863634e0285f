/*
 * States of the background preview and the two preview quality profiles, Fast being the default.
 */
using RalmeDor.App.Features.SceneDirector.Transitions;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.SceneDirector.Preview;

public enum SceneDirectorBackgroundPreviewState
{
    Unknown,
    Ready,
    Preparing,
    Outdated,
    Failed,
    Empty
}

public enum SceneDirectorPreviewQualityProfileKind
{
    Fast,
    Quality
}
