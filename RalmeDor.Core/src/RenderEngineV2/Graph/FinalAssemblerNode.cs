using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.Core.Helpers;
using RalmeDor.Core.RenderEngineV2.Assembler;
using RalmeDor.Core.RenderEngineV2.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Jobs;
using Serilog;

namespace RalmeDor.Core.RenderEngineV2.Graph;

/// <summary>
/// Encodes the rendered frames (from the frame stream, or the buffered list) into the output MP4
/// through the FFmpeg pipe, muxes the mixed audio, writes the caption sidecar / burn-in and the
/// diagnostic snapshot. A job with no slides and an existing output file (made elsewhere) skips
/// the encode.
/// </summary>
public sealed class FinalAssemblerNode : IRenderNode
{
    private const string PipeEncoderName = "libx264";

    public string Id => "final-assembler";
    public string Name => "Final assembler";

    public async Task ExecuteAsync(RenderNodeContext context, CancellationToken cancellationToken)
    {
        var job = context?.Job ?? throw new ArgumentNullException(nameof(context));
        var output = job.OutputSettings ?? throw new InvalidOperationException("[FINAL_ASSEMBLER] Output settings are missing.");
        if (string.IsNullOrWhiteSpace(output.OutputPath))
            throw new InvalidOperationException("[FINAL_ASSEMBLER] Output path is empty.");

        // An attached frame stream counts as having frames even before it yields any.
        bool hasFrames = job.FrameStream != null || (job.GeneratedFrames?.Count ?? 0) > 0;
        if (!hasFrames)
        {
            // With no frames but an existing output, the encode is skipped, but captions and the
            // snapshot still run.
            if (File.Exists(output.OutputPath))
            {
                Log.Information("[FINAL_ASSEMBLER_EXTERNAL_OUTPUT] Job={JobId} Output={Output}", job.JobId, output.OutputPath);
                await FinishAsync(context, cancellationToken).ConfigureAwait(false);
                return;
            }
            throw new InvalidOperationException("[FINAL_ASSEMBLER] The job produced no frames and no output file exists.");
        }

        string ffmpeg = FfmpegHelper.GetResolvedFfmpegPath()
            ?? throw new InvalidOperationException("[FINAL_ASSEMBLER] FFmpeg is unavailable.");

        string outputPath = Path.GetFullPath(output.OutputPath);
        // GetDirectoryName returns null for a root path; the current directory is used then.
        string dir = Path.GetDirectoryName(outputPath) ?? Directory.GetCurrentDirectory();
        Directory.CreateDirectory(dir);
        bool hasAudio = !string.IsNullOrWhiteSpace(job.AudioPath) && File.Exists(job.AudioPath);
        // With audio, the video goes to a temporary file next to the output, and the mux writes
        // the real path. For example, "clip.mp4" uses "clip.video.tmp.mp4".
        string videoPath = hasAudio
            ? Path.Combine(dir, Path.GetFileNameWithoutExtension(outputPath) + ".video.tmp.mp4")
            : outputPath;

        var pipeSettings = new RenderOutputSettings
        {
            Width = output.Width,
            Height = output.Height,
            FrameRate = output.FrameRate > 0 ? output.FrameRate : 30.0,
            OutputPath = videoPath
        };

        // At least 1, so the progress division never divides by zero. Progress runs from 0.85 to
        // 0.95: 150 of 300 frames gives 0.90, and Min caps any overrun.
        int total = Math.Max(1, job.TimelineContract?.ExpectedFrameCount ?? 0);
        int written = 0;
        using (var writer = new FfmpegPipeWriter(ffmpeg, pipeSettings))
        {
            await foreach (var frame in ReadFramesAsync(job, cancellationToken).ConfigureAwait(false))
            {
                // The pipe takes CPU pixel data only.
                if (!frame.HasCpuPixelFrame)
                    throw new InvalidOperationException("[FINAL_ASSEMBLER_GPU_ONLY_FRAME] A GPU-only frame reached the FFmpeg pipe without a readback boundary.");
                await writer.WriteFrameAsync(frame.Frame.Data, cancellationToken).ConfigureAwait(false);
                written++;
                context.Report(0.85 + 0.1 * Math.Min(1.0, written / (double)total), $"Encoding · {written}/{total}");
            }

            if (job.FrameStream != null)
                await job.FrameStream.WaitForProducerAsync(cancellationToken).ConfigureAwait(false);

            int exit = await writer.FinalizeAsync(cancellationToken).ConfigureAwait(false);
            if (exit != 0)
                throw new InvalidOperationException($"[FINAL_ASSEMBLER] FFmpeg encode failed. Exit={exit}");
        }

        if (hasAudio)
        {
            context.Report(0.96, "Muxing audio");
            // The video is copied as is and the audio is encoded as AAC at 192k. -shortest ends
            // the file at the shorter stream.
            string args = $"-y -i \"{videoPath}\" -i \"{job.AudioPath}\" -map 0:v:0 -map 1:a:0 -c:v copy -c:a aac -b:a 192k -shortest \"{outputPath}\"";
            try
            {
                await AudioMixNode.RunFfmpegAsync(ffmpeg, args, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // The temporary video is deleted even when the mux fails or is cancelled; delete
                // errors are ignored.
                try { File.Delete(videoPath); } catch { }
            }
        }

        // Every encoded render is marked as CPU fallback because encoding always goes through the
        // libx264 pipe. The external-output path skips this.
        job.MarkCpuFallback(
            "Final assembly encodes with " + PipeEncoderName + " through the FFmpeg pipe.",
            job.HardwareProbe?.DriverSupportUrl ?? string.Empty,
            job.DiagnosticSnapshotPath);
        job.ActiveEncoderName = PipeEncoderName;
        Log.Information("[FINAL_ASSEMBLER_DONE] Job={JobId} Frames={Frames} Audio={Audio} Output={Output}", job.JobId, written, hasAudio, outputPath);
        await FinishAsync(context, cancellationToken).ConfigureAwait(false);
    }

    private static async IAsyncEnumerable<FrameContainer> ReadFramesAsync(RenderJob job, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (job.FrameStream != null)
        {
            await foreach (var frame in job.FrameStream.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                // Streamed frames are added to GeneratedFrames only when the diagnostic capture
                // flag is set.
                if (job.CaptureGeneratedFramesForDiagnostics)
                    job.GeneratedFrames.Add(frame);
                yield return frame;
            }
            yield break;
        }

        // The buffered list has no cancellation of its own, so it is checked on each frame.
        foreach (var frame in job.GeneratedFrames)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Null entries in the buffered list are skipped.
            if (frame != null)
                yield return frame;
        }
    }

    private static async Task FinishAsync(RenderNodeContext context, CancellationToken cancellationToken)
    {
        var job = context.Job;
        context.Report(0.97, "Captions");
        // Captions run before the snapshot and are not guarded, so a caption failure fails the
        // node.
        await CaptionPostAssemblyService.BuildSidecarsAndBurnAsync(job, cancellationToken).ConfigureAwait(false);

        try
        {
            var snapshot = RenderDiagnosticSnapshot.FromJob(
                job,
                job.TimelineContract ?? RenderTimelineContract.BuildPreflight(job),
                job.HardwareProbe,
                job.ActiveEncoderName ?? string.Empty,
                job.ExecutionMode,
                job.CpuFallbackReason);
            job.DiagnosticSnapshot = snapshot;
            job.DiagnosticSnapshotPath = snapshot.WriteNearOutputOrTemp();
        }
        catch (Exception ex)
        {
            // A snapshot failure is only logged, so a finished output is not failed by it.
            Log.Warning(ex, "[FINAL_ASSEMBLER_SNAPSHOT_FAIL] Job={JobId}", job.JobId);
        }
    }
}
