using System;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.Graph;

/// <summary>
/// Builds the standard graph of a job: mix the audio, render the slides' effects, then assemble
/// the MP4 (with captions). The graph is stored on the job as its GraphDefinition.
/// </summary>
public static class RenderGraphBuilder
{
    public static RenderGraphDefinition BuildFor(RenderJob job)
    {
        if (job == null) throw new ArgumentNullException(nameof(job));

        var graph = new RenderGraphDefinition()
            .Add(new AudioMixNode())
            .Add(new GpuEffectNode())
            .Add(new FinalAssemblerNode());

        job.GraphDefinition = graph;
        return graph;
    }
}
