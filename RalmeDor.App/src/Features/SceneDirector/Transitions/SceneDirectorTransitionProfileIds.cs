/*
 * Holds the scene director transition profile id strings; SingularityShear is the only one, and
 * its value equals its name.
 */
using RalmeDor.App.Features.SceneDirector.Preview;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.App.RenderEngineV2.VideoStory.Transitions;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.SceneDirector.Transitions;

public static class SceneDirectorTransitionProfileIds
{
    public const string SingularityShear = "SingularityShear";
}
