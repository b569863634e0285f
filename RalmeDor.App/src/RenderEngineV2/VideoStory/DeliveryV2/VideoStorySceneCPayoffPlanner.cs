/*
 * Places the B→C transition to end near beat 3, then the accent window, bounded by the clip
 * length.
 */
namespace RalmeDor.App.RenderEngineV2.VideoStory.DeliveryV2;

public static class VideoStorySceneCPayoffPlanner
{
    public static (double PayoffStart, double PayoffDetonate, double PayoffAccentStart, double PayoffEnd) Resolve(
        double totalSeconds,
        double beat3Seconds,
        double transitionDuration,
        double payoffDuration)
    {
        var transition = Math.Max(0.1, transitionDuration);
        // Start held between 45% of total and 1.6s before the end; e.g. total 20, beat3 16.4,
        // transition 0.8 → 15.6..16.4, accent 16.4..17.6.
        var payoffStart = Math.Clamp(beat3Seconds - transition, totalSeconds * 0.45, Math.Max(totalSeconds * 0.45, totalSeconds - 1.6));
        var payoffDetonate = Math.Min(totalSeconds, payoffStart + transition);
        var payoffAccentStart = Math.Max(payoffDetonate, beat3Seconds);
        var payoffEnd = Math.Min(totalSeconds, payoffAccentStart + Math.Max(0.55, payoffDuration));
        return (payoffStart, payoffDetonate, payoffAccentStart, payoffEnd);
    }
}
