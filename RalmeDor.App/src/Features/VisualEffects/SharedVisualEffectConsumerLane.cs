/*
 * Names the parts of the app that consume shared visual effects.
 */
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.VisualEffects;

internal enum SharedVisualEffectConsumerLane
{
    Unknown,
    StoryCard,
    BeatCard,
    SceneDirector,
    VideoStory,
    Render,
    Preview
}
