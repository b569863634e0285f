using System;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.Graph;

/// <summary>
/// What every node of one graph run shares: the job and where progress goes.
/// </summary>
public sealed class RenderNodeContext
{
    public Guid JobId { get; set; }
    public RenderJob Job { get; set; } = null!;

    /// <summary>
    /// Overall progress 0..1 and a stage label; null when nobody listens.
    /// </summary>
    public Action<double, string>? ReportProgress { get; set; }

    public void Report(double progress, string stage)
        => ReportProgress?.Invoke(Math.Clamp(progress, 0.0, 1.0), stage ?? string.Empty);
}
