using System;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2 {
    /// <summary>
    /// Event system for render engine lifecycle events.
    /// </summary>
    public class RenderEngineEvents
    {
        /// <summary>Fired when a job starts execution.</summary>
        public event EventHandler<RenderJobEventArgs>? JobStarted;

        /// <summary>Fired when a job completes successfully.</summary>
        public event EventHandler<RenderJobEventArgs>? JobCompleted;

        /// <summary>Fired when a job fails.</summary>
        public event EventHandler<RenderJobEventArgs>? JobFailed;

        /// <summary>
        /// Handlers run synchronously on the raising thread, and the timestamp is taken in UTC when
        /// the event is raised.
        /// </summary>
        protected void OnJobStarted(Guid jobId) =>
            JobStarted?.Invoke(this, new RenderJobEventArgs(jobId, DateTime.UtcNow));

        protected void OnJobCompleted(Guid jobId) =>
            JobCompleted?.Invoke(this, new RenderJobEventArgs(jobId, DateTime.UtcNow));

        protected void OnJobFailed(Guid jobId) =>
            JobFailed?.Invoke(this, new RenderJobEventArgs(jobId, DateTime.UtcNow));
    }

    /// <summary>
    /// Immutable payload: job id plus the UTC time the event was raised.
    /// </summary>
    public class RenderJobEventArgs : EventArgs
    {
        public Guid JobId { get; }
        public DateTime Timestamp { get; }

        public RenderJobEventArgs(Guid jobId, DateTime timestamp)
        {
            JobId = jobId;
            Timestamp = timestamp;
        }
    }
}
