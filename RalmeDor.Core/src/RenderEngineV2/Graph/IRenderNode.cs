/*
 * A render graph node, identified by Id and Name, that runs against a RenderNodeContext.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RalmeDor.Core.RenderEngineV2.Graph;

public interface IRenderNode
{
    string Id { get; }
    string Name { get; }
    Task ExecuteAsync(RenderNodeContext context, CancellationToken cancellationToken);
}
