/*
 * Plain mutable tally of transition counters with no logic. Each counter starts at 0 until a
 * caller sets it.
 */
using RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

namespace RalmeDor.App.RenderEngineV2.VideoStory;

internal sealed class SceneDirectorTransitionOrderCommitReport
{
    public int Transitions { get; set; }
    public int Hardened { get; set; }
    public int FadeOutDisabled { get; set; }
    public int MissingProgressGuard { get; set; }
    public int SplitReady { get; set; }
}
