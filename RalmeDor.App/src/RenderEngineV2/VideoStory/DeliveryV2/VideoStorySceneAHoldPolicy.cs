/*
 * Ends the Scene A hold at the later of the contract minimum (default 2.1s) and beat 1 plus an
 * offset, capped by clip length.
 */
using RalmeDor.Core.Obdemex.HookEngine.DeliveryV2;

namespace RalmeDor.App.RenderEngineV2.VideoStory.DeliveryV2;

public static class VideoStorySceneAHoldPolicy
{
    public static double ResolveHoldEnd(double totalSeconds, double beat1Seconds, HookDeliveryContract? delivery)
    {
        var delivered = delivery?.SceneAHoldMinSeconds > 0.1 ? delivery.SceneAHoldMinSeconds : 2.1d;
        var baseHold = Math.Max(beat1Seconds + VideoStoryEffectDefaults.BeatStartOffsetSeconds, delivered);
        // E.g. a 5s clip caps at 1.2s.
        var ceiling = Math.Max(1.0, totalSeconds * 0.24);
        return Math.Clamp(baseHold, 0.4, ceiling);
    }
}
