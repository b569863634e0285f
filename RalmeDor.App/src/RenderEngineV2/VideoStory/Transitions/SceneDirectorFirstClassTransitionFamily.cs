/*
 * Transition families numbered from 1, so the default value 0 matches none of them.
 */
using RalmeDor.App.Effects.Gpu.VideoStory.Transitions;
using RalmeDor.App.Features.SceneDirector.Transitions;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.RenderEngineV2.VideoStory.Transitions;

internal enum SceneDirectorFirstClassTransitionFamily
{
    Gate = 1,
    ForwardPush = 2,
    DiagonalTear = 3
}
