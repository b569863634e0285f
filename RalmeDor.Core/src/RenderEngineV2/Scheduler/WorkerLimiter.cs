using System;
using System.Collections.Generic;

namespace RalmeDor.Core.RenderEngineV2.Scheduler;

/// <summary>
/// Slot counts per worker type. A value below one still allows one worker of that type.
/// </summary>
public sealed class WorkerQuota
{
    public int MaxCpuWorkers { get; set; } = 2;
    public int MaxGpuWorkers { get; set; } = 1;
    public int MaxTtsWorkers { get; set; } = 4;
}

/// <summary>
/// Counts busy slots per worker type ("CPU", "GPU", "TTS", case-insensitive) against the quota.
/// Acquire never blocks; callers retry.
/// </summary>
public sealed class WorkerLimiter
{
    private readonly Dictionary<string, int> _limits = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _inUse = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();

    public WorkerLimiter(WorkerQuota quota)
    {
        if (quota == null) throw new ArgumentNullException(nameof(quota));
        _limits["CPU"] = Math.Max(1, quota.MaxCpuWorkers);
        _limits["GPU"] = Math.Max(1, quota.MaxGpuWorkers);
        _limits["TTS"] = Math.Max(1, quota.MaxTtsWorkers);
    }

    public bool TryAcquireWorker(string workerType)
    {
        if (string.IsNullOrWhiteSpace(workerType)) throw new ArgumentException("Worker type is required.", nameof(workerType));
        lock (_sync)
        {
            if (!_limits.TryGetValue(workerType, out int limit))
                throw new ArgumentException("Unknown worker type: " + workerType, nameof(workerType));

            _inUse.TryGetValue(workerType, out int used);
            if (used >= limit)
                return false;

            _inUse[workerType] = used + 1;
            return true;
        }
    }

    public void ReleaseWorker(string workerType)
    {
        if (string.IsNullOrWhiteSpace(workerType)) return;
        lock (_sync)
        {
            // A release without a matching acquire is ignored rather than freeing a slot twice.
            if (_inUse.TryGetValue(workerType, out int used) && used > 0)
                _inUse[workerType] = used - 1;
        }
    }
}
