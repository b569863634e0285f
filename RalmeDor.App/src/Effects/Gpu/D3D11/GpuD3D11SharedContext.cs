/*
 * Provides one lazily created GpuD3D11ShaderExecutor for the whole process. With
 * ExecutionAndPublication, concurrent first reads of Instance build a single object, and if the
 * constructor throws, Lazy caches that exception and rethrows it on every later access. Nothing
 * recreates the instance after Dispose, and Executor then throws.
 */
using Serilog;
using System;
using System.Threading;

namespace RalmeDor.App.Effects.Gpu.D3D11;

/// <summary>
/// Process-wide D3D11 execution context.
/// One context+executor instance is created once and reused globally.
/// </summary>
public sealed class GpuD3D11SharedContext : IDisposable
{
    private static readonly ILogger Log = global::Serilog.Log.ForContext<GpuD3D11SharedContext>();

    private static readonly Lazy<GpuD3D11SharedContext> _instance =
        new Lazy<GpuD3D11SharedContext>(
            () => new GpuD3D11SharedContext(),
            LazyThreadSafetyMode.ExecutionAndPublication);

    private int _disposedFlag;
    private readonly GpuD3D11ShaderExecutor _executor;

    public static GpuD3D11SharedContext Instance => _instance.Value;
    public GpuD3D11ShaderExecutor Executor
    {
        get
        {
            if (IsDisposed)
                throw new ObjectDisposedException(nameof(GpuD3D11SharedContext), "GPU shared context is disposed.");
            return _executor;
        }
    }

    /// <summary>
    /// CompareExchange with 0 and 0 reads the flag atomically without changing it.
    /// </summary>
    public bool IsDisposed => Interlocked.CompareExchange(ref _disposedFlag, 0, 0) != 0;

    private GpuD3D11SharedContext()
    {
        try
        {
            _executor = new GpuD3D11ShaderExecutor();
            Log.Information("[GPU_CTX_READY] D3D11 shared context created successfully.");
        }
        catch (Exception ex)
        {
            // The exception is rethrown after logging, so it propagates out of Instance.
            Log.Error(ex, "[GPU_CTX_FAIL] Failed to create D3D11 shared context.");
            throw;
        }
    }

#pragma warning disable CA1816
    public void Dispose()
    {
        // Exchange returns the previous value, so of two racing calls only the one that sees 0
        // goes on to dispose.
        if (Interlocked.Exchange(ref _disposedFlag, 1) == 1)
            return;

        try
        {
            _executor.Dispose();
            Log.Information("[GPU_CTX_DISPOSED] D3D11 shared context disposed.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[GPU_CTX_DISPOSE_FAIL] Failed while disposing D3D11 context.");
        }
        finally
        {
            GC.SuppressFinalize(this);
        }
    }
#pragma warning restore CA1816
}
