using System.Threading;
using RalmeDor.Core.RenderEngineV2.Jobs;
using Serilog;

namespace RalmeDor.Core.RenderEngineV2.Assembler;

/// <summary>
/// Einheitliche Stelle für Untertitel-Sidecars und optionale Untertitel-Burn-In-Synthese.
///
/// Burn-In: nur gemeinsam mit BurnInSubtitleSidecarCaptions (WYSIWYG zum Roh-MP4).
/// </summary>
public static class CaptionPostAssemblyService
{
    /// <summary>
    /// Resolved on each use, so it picks up the global logger even if it is replaced after startup.
    /// </summary>
    private static ILogger Log => Serilog.Log.Logger.ForContext(typeof(CaptionPostAssemblyService));

    /// <summary>
    /// Erzeugt SRT (wenn Sidecar-Export oder Burn-In aktiv) und brennt optional in die Roh-MP4 ein.
    /// Fehler sind nicht-fatal und werden nur geloggt.
    /// </summary>
    public static async Task BuildSidecarsAndBurnAsync(RenderJob job, CancellationToken cancellationToken)
    {
        if (job == null)
            throw new ArgumentNullException(nameof(job));

        var output = job.OutputSettings;
        // A missing OutputSettings still exports the sidecar (defaults to true) but never burns in
        // (defaults to false).
        var needSidecar = output?.ExportSubtitleSidecars ?? true;
        var burn = output?.BurnInSubtitleSidecarCaptions ?? false;
        if (!needSidecar && !burn)
            return;

        string? srtPath = null;

        // SRT is built even when only burn-in is wanted, because burn-in needs the file path as
        // input.
        try
        {
            srtPath = await new SubtitleAssembler()
                .BuildSubtitlesAsync(job, cancellationToken)
                .ConfigureAwait(false);

            if (!string.IsNullOrWhiteSpace(srtPath))
            {
                Log.Information(
                    "[CAPTION_POST_ASSEMBLY_SRT_OK] JobId={JobId} Path={Path} BurnIn={BurnIn}",
                    job.JobId,
                    srtPath,
                    burn);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[CAPTION_POST_ASSEMBLY_SRT_FAIL] JobId={JobId}", job.JobId);
        }

        // A failed or cancelled SRT build leaves srtPath null, so burn-in is skipped without a
        // second warning beyond the SRT_FAIL entry.
        if (!burn || string.IsNullOrWhiteSpace(srtPath))
            return;

        // NativeSurfaceMp4 remains a GPU video surface. Keep the existing sidecar caption export,
        // but do not reopen the output through FFmpeg/CPU caption burn here. A dedicated GPU overlay
        // pass must draw captions before QueueSurfaceFrame in the render loop.
        if (output?.EnableNativeGpuPipeline == true &&
            output.EnableNativeGpuTrueSurfaceMp4Backend &&
            !output.EnableNativeGpuFinalOutputCurrentAssemblerBridge)
        {
            Log.Warning(
                "[CAPTION_POST_ASSEMBLY_BURN_DEFERRED_GPU_OVERLAY_REQUIRED] JobId={JobId} Path={Path} Reason=NativeSurfaceMp4 output is Full-GPU video; legacy FFmpeg caption burn would re-enter CPU/video post-processing. Sidecar was written; GPU caption overlay must be rendered before the surface writer in a later overlay pass.",
                job.JobId,
                srtPath);
            // Returns after the warning, leaving the raw MP4 without burned captions while the SRT
            // stays on disk.
            return;
        }

        // Exceptions here, including cancellation, are only logged, so the job still completes
        // with its sidecar.
        try
        {
            var ok = await new BurnedInSubtitleAssembler()
                .BurnAsync(job, srtPath, cancellationToken)
                .ConfigureAwait(false);

            // A false result means the burner declined without throwing; it is logged as skipped,
            // not failed.
            if (!ok)
            {
                Log.Warning(
                    "[CAPTION_POST_ASSEMBLY_BURN_SKIPPED] JobId={JobId} Path={Path}",
                    job.JobId,
                    srtPath);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[CAPTION_POST_ASSEMBLY_BURN_FAIL] JobId={JobId} Path={Path}", job.JobId, srtPath);
        }
    }
}
