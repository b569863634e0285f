/*
 * Names the look audition modes, the preview scope choices and the kinds of preview trust, from a
 * demo to a loading state.
 */
using RalmeDor.App.Features.Story.Detection;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.SceneDirector.LookAudition;

public enum SceneDirectorLookAuditionMode
{
    TargetLooks,
    Transitions,
    FullSceneLooks,
    Favorites
}

public enum SceneDirectorLookPreviewMode
{
    Auto,
    WholeScene,
    SelectedTarget,
    CurrentShot
}

public enum SceneDirectorLookPreviewTrustKind
{
    Demo,
    SimulatedEffect,
    TargetSimulatedEffect,
    VideoFallback,
    Loading
}
