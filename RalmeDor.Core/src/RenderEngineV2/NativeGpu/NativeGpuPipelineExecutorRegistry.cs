/*
 * Holds at most one process-wide native GPU executor behind a single lock; Register replaces it,
 * Clear removes it, and TryGet reads it.
 */
namespace RalmeDor.Core.RenderEngineV2.NativeGpu;

public static class NativeGpuPipelineExecutorRegistry
{
    private static readonly object Sync = new();
    private static INativeGpuPipelineExecutor? _executor;

    public static bool HasExecutor
    {
        get
        {
            // The answer can be out of date as soon as the lock is released; TryGet returns the
            // instance and the check together in one locked read.
            lock (Sync) return _executor != null;
        }
    }

    public static void Register(INativeGpuPipelineExecutor executor)
    {
        if (executor == null)
        {
            throw new ArgumentNullException(nameof(executor));
        }

        lock (Sync)
        {
            // A later Register silently replaces any earlier executor.
            _executor = executor;
        }
    }

    public static void Clear()
    {
        lock (Sync)
        {
            _executor = null;
        }
    }

    public static bool TryGet(out INativeGpuPipelineExecutor? executor)
    {
        lock (Sync)
        {
            executor = _executor;
            return executor != null;
        }
    }
}
