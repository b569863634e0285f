using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.Core.RenderEngineV2.Jobs;
using Serilog;

namespace RalmeDor.Core.RenderEngineV2.Graph;

/// <summary>
/// The ordered nodes of a job's render graph. Running it executes the nodes one after another
/// against one shared context; the first node that throws stops the run.
/// </summary>
public class RenderGraphDefinition
{
    private readonly List<IRenderNode> _nodes = new();

    public IReadOnlyList<IRenderNode> Nodes => _nodes;

    public RenderGraphDefinition Add(IRenderNode node)
    {
        _nodes.Add(node ?? throw new ArgumentNullException(nameof(node)));
        return this;
    }

    public async Task RunAsync(RenderJob job, CancellationToken cancellationToken, Action<double, string>? reportProgress)
    {
        if (job == null) throw new ArgumentNullException(nameof(job));

        var context = new RenderNodeContext
        {
            JobId = job.JobId,
            Job = job,
            ReportProgress = reportProgress
        };

        foreach (var node in _nodes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Log.Information("[RENDER_GRAPH_NODE_BEGIN] Job={JobId} Node={Node}", job.JobId, node.Id);
            await node.ExecuteAsync(context, cancellationToken).ConfigureAwait(false);
            Log.Information("[RENDER_GRAPH_NODE_DONE] Job={JobId} Node={Node}", job.JobId, node.Id);
        }
    }
}
