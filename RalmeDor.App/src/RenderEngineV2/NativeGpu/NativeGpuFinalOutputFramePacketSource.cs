/*
 * Supplies GPU frame packets for the native GPU MP4 output of one render job. ReadPacketsAsync
 * first calls PrepareAsync, which runs the audio mix and GPU effect nodes only when the job has
 * neither a frame stream nor buffered frames. Packets then come from the job's live frame stream
 * when streaming is active, and otherwise from its buffered generated frames.
 * ReadSurfacePacketsAsync passes that sequence through a coverage normalizer checked against an
 * expected frame count.
 */
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Graph;
using RalmeDor.Core.RenderEngineV2.Jobs;
using Serilog;

namespace RalmeDor.App.RenderEngineV2.NativeGpu;

internal sealed class NativeGpuFinalOutputFramePacketSource
{
    private static readonly ILogger Log = Serilog.Log.ForContext<NativeGpuFinalOutputFramePacketSource>();
    private readonly RenderJob _job;

    public NativeGpuFinalOutputFramePacketSource(RenderJob job)
    {
        _job = job ?? throw new ArgumentNullException(nameof(job));
    }

    public IAsyncEnumerable<GpuFramePacket> ReadSurfacePacketsAsync(
        int expectedFrames,
        CancellationToken ct)
        => NativeGpuSurfacePacketCoverageNormalizer.NormalizeAsync(
            ReadPacketsAsync(ct),
            _job.JobId,
            expectedFrames,
            ct);

    public async IAsyncEnumerable<GpuFramePacket> ReadPacketsAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        await PrepareAsync(ct).ConfigureAwait(false);

        // The streaming branch needs both a stream and the streaming flag. A stream without the
        // flag falls through to the buffered list.
        if (_job.FrameStream is not null &&
            _job.StreamingRenderCoreActive)
        {
            var stats = _job.FrameStream.Stats;
            Log.Information(
                "[NATIVE_GPU_FRAME_STREAM_TO_MP4] Job={JobId} Source=RenderFrameStream Expected={Expected} Written={Written} GpuResidentWritten={GpuResident}",
                _job.JobId,
                stats.ExpectedFrameCount,
                stats.FramesWritten,
                stats.GpuResidentPacketsWritten);

            await foreach (var packet in _job.FrameStream
                               .ReadFramePacketsAsync(cancellationToken: ct)
                               .ConfigureAwait(false))
            {
                yield return packet;
            }

            // After the stream is drained, this waits on its producer before the sequence ends.
            await _job.FrameStream
                .WaitForProducerAsync(ct)
                .ConfigureAwait(false);
            yield break;
        }

        // A null list is treated as empty, so no packets are yielded.
        var frames = _job.GeneratedFrames ?? new List<FrameContainer>();
        Log.Information(
            "[NATIVE_GPU_BUFFERED_FRAMES_TO_MP4] Job={JobId} Frames={Frames}",
            _job.JobId,
            frames.Count);

        foreach (var frame in frames)
        {
            ct.ThrowIfCancellationRequested();
            // Null frames and frames without a renderable payload are skipped. Frames with no GPU
            // packet have their CPU frame wrapped under a source label.
            if (frame is null || !frame.HasRenderablePayload)
                continue;

            yield return frame.GpuPacket ??
                GpuFramePacket.FromCpu(
                    frame.Frame!,
                    "NativeGpuMp4.BufferedCpuPacket");

            // Yields between buffered packets so the loop does not run through the whole list
            // synchronously.
            await Task.Yield();
        }
    }

    public async Task PrepareAsync(CancellationToken ct)
    {
        // Existing frames mean the graph has already produced output, so calling this again does
        // not rerun the nodes.
        if (_job.FrameStream is not null ||
            (_job.GeneratedFrames?.Count ?? 0) > 0)
        {
            return;
        }

        var context = new RenderNodeContext
        {
            JobId = _job.JobId,
            Job = _job,
        };

        Log.Information(
            "[NATIVE_GPU_EFFECT_GRAPH_FOR_SURFACE_MP4_BEGIN] Job={JobId}",
            _job.JobId);

        // Audio mixing runs before the GPU effect node on the same context.
        await new AudioMixNode()
            .ExecuteAsync(context, ct)
            .ConfigureAwait(false);

        await new GpuEffectNode()
            .ExecuteAsync(context, ct)
            .ConfigureAwait(false);

        Log.Information(
            "[NATIVE_GPU_EFFECT_GRAPH_FOR_SURFACE_MP4_READY] Job={JobId} Streaming={Streaming} BufferedFrames={Frames} StreamExpected={StreamExpected}",
            _job.JobId,
            _job.StreamingRenderCoreActive,
            _job.GeneratedFrames?.Count ?? 0,
            _job.FrameStream?.Stats.ExpectedFrameCount ?? 0);
    }
}
