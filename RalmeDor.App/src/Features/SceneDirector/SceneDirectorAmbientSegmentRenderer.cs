/*
 * Bakes one ambient segment to a video file. It resolves the requested effect, wraps the job in a
 * one-slide render job, asks the effect for frames, and writes them to an MP4 through the output
 * writer. It then exports proof frames and returns a result item with frame count, output size and
 * proof scores. Unregistered or incompatible effects, empty renders and exceptions thrown inside
 * the try block come back as a Failed item whose Reason explains the cause, with zero counts and
 * scores. The result copies identity and timing from the request so callers can match it back.
 */
using Serilog;
using RalmeDor.Core.RenderEngineV2.Assembler;
using RalmeDor.Core.Obdemex.Enums;
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
namespace RalmeDor.App.Features.SceneDirector;
internal sealed class SceneDirectorAmbientSegmentRenderer
{
    private static readonly ILogger Log = Serilog.Log.ForContext("Component", nameof(SceneDirectorAmbientSegmentRenderer));

    public async Task<SceneDirectorAmbientSegmentBakeResultItem> RenderAsync(
        SceneDirectorAmbientSegmentRenderJob job,
        string? ffmpegPath,
        CancellationToken cancellationToken)
    {
        var request = job.Request ?? new SceneDirectorAmbientSegmentBakeRequest();
        // The registry lookup sits outside the try block, so an unregistered effect returns Failed
        // without any warning log.
        if (!EffectRegistry.TryResolve(request.EffectId, out var effect) || effect is null)
            return Failed(job, "Ambient shader/effect is not registered.");
        try
        {
            var slide = BuildSlide(job);
            // Compatibility is checked against the exact slide that will be rendered, and the
            // registry's reason text is appended to the failure.
            if (!EffectRegistry.TryValidateEffectKeyForSlide(request.EffectId, slide, out var compatibilityReason))
                return Failed(job, "Ambient bake slide is not compatible: " + compatibilityReason);
            // Builds a one-slide job whose output settings ask for a CPU frame boundary labelled
            // AmbientBake. OutputPath is the same path the MP4 is written to below.
            var renderJob = new RenderJob
            {
                Name = "SceneDirectorAmbientSegmentBake",
                OutputSettings = new RenderOutputSettings
                {
                    Width = job.Width,
                    Height = job.Height,
                    FrameRate = job.FrameRate,
                    VideoCodec = "ambient-bake",
                    AudioCodec = string.Empty,
                    ContainerFormat = "raw",
                    OutputPath = job.OutputVideoPath,
                    RequireCpuFrameBoundaryForLegacyConsumer = true,
                    FrameBoundaryConsumerKind = "AmbientBake",
                    FrameBoundaryReason = "Ambient segment bake writes RGBA frames into an FFmpeg rawvideo pipe."
                },
                Slides = new[] { slide }
            };
            var frames = await effect.RenderAsync(slide, renderJob, cancellationToken).ConfigureAwait(false);
            // Null or zero frames stop the bake before anything is written, so no MP4 or proof is
            // produced for the segment.
            if (frames is null || frames.Count == 0)
                return Failed(job, "Ambient shader produced no frames.");
            // Writing must finish before Export, because proof extraction reads the baked frame
            // from OutputVideoPath. The file size is read afterwards and is 0 if no file appeared.
            SceneDirectorAmbientSegmentOutputWriter.WriteMp4(frames, job.Width, job.Height, job.FrameRate, job.OutputVideoPath, ffmpegPath, cancellationToken);
            var proof = SceneDirectorAmbientSegmentProofExporter.Export(job, ffmpegPath);
            var bytes = File.Exists(job.OutputVideoPath) ? new FileInfo(job.OutputVideoPath).Length : 0L;
            Log.Information(
                "[SD_AMBIENT_SEGMENT_BAKED] Request={RequestId} Effect={EffectId} Input={Input} Output={Output} Start={Start:F3}s Duration={Duration:F3}s SourceOffset={Offset:F3}s Frames={Frames} ShaderHash={ShaderHash} MaterialHash={MaterialHash} MapHash={MapHash} PixelDelta={Delta:F3} TextureScore={Texture:F3} State=Pass Owner=SceneDirector Render=Executor",
                request.RequestId,
                request.EffectId,
                job.InputVideoPath,
                job.OutputVideoPath,
                request.SegmentStartSeconds,
                request.DurationSeconds,
                request.SourceOffsetSeconds,
                frames.Count,
                request.CompiledPixelShaderHash,
                request.MaterialVersionHash,
                request.MapVersionHash,
                proof.PixelDeltaScore,
                proof.TextureProofScore);
            // Returns State Created with the real frame count, byte size and proof scores. A proof
            // export that found nothing still yields Created, with 0.0 scores.
            return BuildItem(job, "Created", "Ambient GPU segment baked", frames.Count, bytes, proof.PixelDeltaScore, proof.TextureProofScore);
        }
        catch (Exception ex)
        {
            // Any exception from the render, write or export, including a cancellation raised
            // there, lands here and becomes a Failed item carrying the exception message.
            Log.Warning(ex, "[SD_AMBIENT_SEGMENT_BAKE_FAILED] Request={RequestId} Effect={EffectId} Reason={Reason}", request.RequestId, request.EffectId, ex.Message);
            return Failed(job, ex.Message);
        }
    }
    /// <summary>
    /// The video source gets 0.0 and the request duration. The slide duration is clamped to at
    /// least 0.01 s, so a 0 s request becomes a 0.01 s slide. The slide id embeds EventId formatted
    /// with the N specifier.
    /// </summary>
    private static SlideRenderInfo BuildSlide(SceneDirectorAmbientSegmentRenderJob job)
        => new()
        {
            Id = $"sd-ambient-bake-{job.Request.EventId:N}",
            PrimarySource = new VideoMediaSource(
                "sd-ambient-bake-source",
                job.InputVideoPath,
                0.0,
                job.Request.DurationSeconds),
            DurationSeconds = Math.Max(0.01, job.Request.DurationSeconds),
            PlaybackSpeed = 1.0,
            LoopMode = VideoStoryLoopMode.Once,
            UseOriginalAudio = false,
            EffectId = job.Request.EffectId,
            EffectParams = job.EffectParams,
            EffectStackPayloadJson = null
        };
    /// <summary>
    /// Failure items carry zero frames, bytes and scores, so totals summed over results are not
    /// inflated by them.
    /// </summary>
    private static SceneDirectorAmbientSegmentBakeResultItem Failed(
        SceneDirectorAmbientSegmentRenderJob job,
        string reason)
        => BuildItem(job, "Failed", reason, 0, 0L, 0.0, 0.0);
    /// <summary>
    /// Copies identity, timing and paths from the job so each result can be matched to its bake
    /// request and proof folder.
    /// </summary>
    private static SceneDirectorAmbientSegmentBakeResultItem BuildItem(
        SceneDirectorAmbientSegmentRenderJob job,
        string state,
        string reason,
        int frameCount,
        long bytes,
        double pixelDelta,
        double textureProof)
    {
        var request = job.Request;
        return new SceneDirectorAmbientSegmentBakeResultItem
        {
            RequestId = request.RequestId,
            EventId = request.EventId,
            EffectId = request.EffectId,
            SegmentHash = request.SegmentHash,
            InputPath = job.InputVideoPath,
            OutputPath = job.OutputVideoPath,
            ProofFolder = job.ProofFolder,
            State = state,
            Reason = reason,
            StartSeconds = request.SegmentStartSeconds,
            DurationSeconds = request.DurationSeconds,
            SourceOffsetSeconds = request.SourceOffsetSeconds,
            FrameCount = frameCount,
            Width = job.Width,
            Height = job.Height,
            FrameRate = job.FrameRate,
            OutputBytes = bytes,
            PixelDeltaScore = pixelDelta,
            TextureProofScore = textureProof
        };
    }
}
