/*
 * Picks the adoption report for a render job. A null job gets Missing, and a job the input
 * inspector marks as not needing the contract gets NotRequired. Any other job requires the
 * executor to implement the adoption provider interface, which then builds the report itself.
 */
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.StoryVideo;

public static class NativeGpuStoryVideoAdoptionContractValidator
{
    public static NativeGpuStoryVideoAdoptionContractReport Evaluate(
        RenderJob job,
        INativeGpuPipelineExecutor executor)
    {
        if (job == null)
            return NativeGpuStoryVideoAdoptionContractReport.Missing("RenderJob is null.");

        var input = NativeGpuStoryVideoAdoptionInputInspector.Describe(job);

        if (!input.ContractRequired)
        {
            return NativeGpuStoryVideoAdoptionContractReport.NotRequired(
                "Render job is not a Story/VideoStory native-adoption candidate.",
                input);
        }

        // A null executor also fails this pattern test and gets Missing.
        if (!(executor is INativeGpuStoryVideoAdoptionProvider provider))
        {
            return NativeGpuStoryVideoAdoptionContractReport.Missing(
                "Native executor does not implement INativeGpuStoryVideoAdoptionProvider.");
        }

        return provider.EvaluateStoryVideoAdoptionContract(job);
    }
}
