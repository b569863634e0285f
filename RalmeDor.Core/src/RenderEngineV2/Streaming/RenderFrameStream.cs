using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Gpu;

namespace RalmeDor.Core.RenderEngineV2.Streaming;

/// <summary>
/// Counters of one frame stream, copied when read.
/// </summary>
public sealed class RenderFrameStreamStats
{
    public int Capacity { get; set; }
    public int ExpectedFrameCount { get; set; }
    public int FramesWritten { get; set; }
    public int FramesRead { get; set; }
    public long BytesWritten { get; set; }
    public long BytesRead { get; set; }
    public int GpuPacketsWritten { get; set; }
    public int GpuPacketsRead { get; set; }
    public int GpuResidentPacketsWritten { get; set; }
    public int GpuResidentPacketsRead { get; set; }
    public double ElapsedSeconds { get; set; }
    public bool InteractivePreviewPriority { get; set; }
}

/// <summary>
/// Bounded hand-off between the frame producer (effects) and one consumer (the encoder), so a
/// render holds at most Capacity frames instead of the whole frame list. The writer waits while
/// the buffer is full.
/// </summary>
public sealed class RenderFrameStream
{
    private readonly Channel<FrameContainer> _channel;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly object _sync = new();
    private readonly RenderFrameStreamStats _stats;
    private Task _producer = Task.CompletedTask;

    public RenderFrameStream(int capacity, int expectedFrameCount, bool interactivePreviewPriority = false)
    {
        int bounded = Math.Clamp(capacity, 4, 240);
        _channel = Channel.CreateBounded<FrameContainer>(new BoundedChannelOptions(bounded)
        {
            SingleReader = true,
            SingleWriter = true,
            FullMode = BoundedChannelFullMode.Wait
        });
        _stats = new RenderFrameStreamStats
        {
            Capacity = bounded,
            ExpectedFrameCount = Math.Max(0, expectedFrameCount),
            InteractivePreviewPriority = interactivePreviewPriority
        };
    }

    public RenderFrameStreamStats Stats
    {
        get
        {
            lock (_sync)
            {
                return new RenderFrameStreamStats
                {
                    Capacity = _stats.Capacity,
                    ExpectedFrameCount = _stats.ExpectedFrameCount,
                    FramesWritten = _stats.FramesWritten,
                    FramesRead = _stats.FramesRead,
                    BytesWritten = _stats.BytesWritten,
                    BytesRead = _stats.BytesRead,
                    GpuPacketsWritten = _stats.GpuPacketsWritten,
                    GpuPacketsRead = _stats.GpuPacketsRead,
                    GpuResidentPacketsWritten = _stats.GpuResidentPacketsWritten,
                    GpuResidentPacketsRead = _stats.GpuResidentPacketsRead,
                    ElapsedSeconds = _clock.Elapsed.TotalSeconds,
                    InteractivePreviewPriority = _stats.InteractivePreviewPriority
                };
            }
        }
    }

    /// <summary>
    /// Remembers the producing task so the consumer can await it (and see its failure) after the
    /// last frame.
    /// </summary>
    public void AttachProducer(Task producer) => _producer = producer ?? Task.CompletedTask;

    public async ValueTask WriteAsync(FrameContainer frame, CancellationToken cancellationToken = default)
    {
        if (frame == null) throw new ArgumentNullException(nameof(frame));
        await _channel.Writer.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        lock (_sync)
        {
            _stats.FramesWritten++;
            _stats.BytesWritten += frame.Frame?.Data?.Length ?? 0;
            if (frame.HasGpuPacket) _stats.GpuPacketsWritten++;
            if (frame.HasGpuResidentFrame) _stats.GpuResidentPacketsWritten++;
        }
    }

    /// <summary>
    /// Ends the stream; an error is handed to the reader once the buffered frames are drained.
    /// </summary>
    public void Complete(Exception? error = null) => _channel.Writer.TryComplete(error);

    public async IAsyncEnumerable<FrameContainer> ReadAllAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var frame in _channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            lock (_sync)
            {
                _stats.FramesRead++;
                _stats.BytesRead += frame.Frame?.Data?.Length ?? 0;
                if (frame.HasGpuPacket) _stats.GpuPacketsRead++;
                if (frame.HasGpuResidentFrame) _stats.GpuResidentPacketsRead++;
            }
            yield return frame;
        }
    }

    /// <summary>
    /// Frames without a renderable payload are skipped; CPU-only frames are wrapped in a packet.
    /// </summary>
    public async IAsyncEnumerable<GpuFramePacket> ReadFramePacketsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var frame in ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            if (!frame.HasRenderablePayload)
                continue;
            yield return frame.GetOrCreatePacket("RenderFrameStream");
        }
    }

    public Task WaitForProducerAsync(CancellationToken cancellationToken = default)
        => _producer.WaitAsync(cancellationToken);
}
