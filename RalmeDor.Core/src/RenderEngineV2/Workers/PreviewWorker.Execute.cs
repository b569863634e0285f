using RalmeDor.Core.RenderEngineV2.Graph;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.Workers {
    public partial class PreviewWorker
    {
        /// <summary>
        /// Runs the card's job through the standard render graph.
        /// </summary>
        public Task ExecuteAsync(RenderJob job, CancellationToken cancellationToken = default)
        {
            if (job == null) throw new ArgumentNullException(nameof(job));
            return RenderGraphBuilder.BuildFor(job).RunAsync(job, cancellationToken, null);
        }
    }
}
