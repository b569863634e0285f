using System;
using System.Linq;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Scheduler;

namespace RalmeDor.Core.RenderEngineV2 {
    /// <summary>
    /// Diagnostic utilities for the render engine.
    /// </summary>
    public class RenderEngineDiagnostics
    {
        // Make optional to allow legacy callers that used parameterless ctor.
        private readonly RenderScheduler? _scheduler;

        public RenderEngineDiagnostics(RenderScheduler scheduler)
        {
            // Null is rejected here; the parameterless constructor is the only way to get the
            // unavailable state.
            _scheduler = scheduler ?? throw new System.ArgumentNullException(nameof(scheduler));
        }

        // Backwards-compatible parameterless constructor (diagnostics will report unavailable)
        public RenderEngineDiagnostics()
        {
            _scheduler = null;
        }

        /// <summary>
        /// Get a formatted diagnostic summary of the engine state.
        /// </summary>
        public string GetSummary()
        {
            // Instances built without a scheduler report unavailable instead of throwing.
            if (_scheduler == null)
            {
                return "RenderEngineV2 diagnostics unavailable";
            }

            // Counts come from one snapshot so the totals are consistent with each other; states
            // outside these five are not counted.
            var statuses = _scheduler.SnapshotStatuses();
            var pending = statuses.Count(s => s.State == RenderJobState.Pending);
            var running = statuses.Count(s => s.State == RenderJobState.Running);
            var completed = statuses.Count(s => s.State == RenderJobState.Completed);
            var failed = statuses.Count(s => s.State == RenderJobState.Failed);
            var cancelled = statuses.Count(s => s.State == RenderJobState.Cancelled);

            return $"RenderEngineV2: Jobs(Pending={pending}, Running={running}, " +
                   $"Completed={completed}, Failed={failed}, Cancelled={cancelled})";
        }
    }
}
