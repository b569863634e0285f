/*
 * Splits the span from the end of the A→B handoff to the payoff start into two or three equal
 * stages, labelled Build1, Build2 and Build3 in order.
 */
using RalmeDor.Core.Obdemex.HookEngine.DeliveryV2;

namespace RalmeDor.App.RenderEngineV2.VideoStory.DeliveryV2;

public sealed class VideoStorySceneBStagingPlanner
{
    public IReadOnlyList<(HookDeliveryBuildStage Stage, double Start, double End)> Build(
        double buildStart,
        double handoffStart,
        int stepCount)
    {
        var output = new List<(HookDeliveryBuildStage Stage, double Start, double End)>();
        // Spans under 0.6s are sliced as 0.6s, but the last stage still ends exactly at
        // handoffStart.
        var total = Math.Max(0.6, handoffStart - buildStart);
        // E.g. step count 5 gives 3 stages, 0 gives 2.
        var count = Math.Max(2, Math.Min(3, stepCount));
        var slice = total / count;
        for (var i = 0; i < count; i++)
        {
            var start = buildStart + (slice * i);
            var end = i == count - 1 ? handoffStart : buildStart + (slice * (i + 1));
            var stage = i switch
            {
                0 => HookDeliveryBuildStage.Build1,
                1 => HookDeliveryBuildStage.Build2,
                _ => HookDeliveryBuildStage.Build3
            };
            output.Add((stage, start, end));
        }

        return output;
    }
}
