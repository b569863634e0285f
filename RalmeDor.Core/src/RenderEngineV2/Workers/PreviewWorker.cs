using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.Workers {
    /// <summary>
    /// Preview worker: generates preview frames/clips for a single card.
    /// </summary>
    public partial class PreviewWorker : IRenderWorker
    {
        /// <summary>
        /// Fixed identifier for this worker kind.
        /// </summary>
        public string WorkerType => "PREVIEW";
    }
}
