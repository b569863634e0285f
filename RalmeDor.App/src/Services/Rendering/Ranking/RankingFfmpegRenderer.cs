/*
 * Renders a RankingRenderPlan to MP4 by running FFmpeg: it builds the arguments, starts the
 * process, waits with cancellation, and then moves the result into place. Each segment is trimmed
 * in both video and audio and normalized to the plan's size, frame rate and 48 kHz stereo, then
 * all are concatenated. An optional header image is overlaid on the joined video. Output goes to a
 * temporary file and is copied to OutputPath only after exit code 0. Older title overlay PNGs
 * beside the card's current one are then deleted.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using RalmeDor.Core.Helpers;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Storage;
using RalmeDor.Core.Services;

using Serilog;

namespace RalmeDor.App.Services.Rendering.Ranking;

public static class RankingFfmpegRenderer
{
    public static async Task RenderAsync(RankingRenderPlan plan, CancellationToken ct)
    {
        if (plan == null) throw new ArgumentNullException(nameof(plan));

        // Prefer the resolved FFmpeg path, otherwise fall back to configured settings.
        string ffmpegPath = FfmpegHelper.GetResolvedFfmpegPath();

        // A blank resolved path falls back to settings. If both are blank, the render fails before
        // any process starts.
        if (string.IsNullOrWhiteSpace(ffmpegPath))
        {
            ffmpegPath = SettingsService.Current?.FfmpegPath;
        }

        if (string.IsNullOrWhiteSpace(ffmpegPath))
            throw new InvalidOperationException(
                "[RC_FFMPEG_MISSING] FFmpeg path is not resolved. Fix: Set FfmpegPath in Settings or install FFmpeg.");

        // Two-second keyframe interval: 25 fps gives 50, and 23.976 gives 48.
        int gop = Math.Max(1, (int)Math.Round(plan.Fps * 2)); // 2s

        var inputArgs = new StringBuilder();
        // Segment i becomes input i. The header, when present, takes the next index,
        // Segments.Count.
        foreach (var seg in plan.Segments)
        {
            // NO -ss/-to here.
            // True source trim is performed inside filter_complex with trim/atrim.
            inputArgs.Append("-i ");
            inputArgs.Append('"').Append(seg.SourcePath).Append("\" ");
        }

        if (!string.IsNullOrWhiteSpace(plan.HeaderImagePath))
        {
            // -loop 1 with -framerate turns the single image into an endless stream at the plan's
            // rate. The overlay's shortest=1 ends it.
            inputArgs.Append("-loop 1 ");
            inputArgs.Append("-framerate ")
                     .Append(plan.Fps.ToString("0.###", CultureInfo.InvariantCulture))
                     .Append(' ');
            inputArgs.Append("-f image2 -i ");
            inputArgs.Append('"').Append(plan.HeaderImagePath).Append("\" ");
        }


        var filter = new StringBuilder();

        for (int i = 0; i < plan.Segments.Count; i++)
        {
            var seg = plan.Segments[i];
            // Invariant formatting keeps '.' as the separator; 3.14159 becomes 3.142.
            var trimStart = seg.TrimStartSeconds.ToString("0.###", CultureInfo.InvariantCulture);
            var trimEnd = seg.TrimEndSeconds.ToString("0.###", CultureInfo.InvariantCulture);

            // Trim, normalize and scale each segment.
            filter.Append('[').Append(i).Append(":v]")
                  .Append("trim=start=").Append(trimStart).Append(":end=").Append(trimEnd).Append(',')
                  .Append("setpts=PTS-STARTPTS,")
                  .Append("fps=")
                  .Append(plan.Fps.ToString("0.###", CultureInfo.InvariantCulture)).Append(',')
                  .Append("scale=")
                  .Append(plan.Width).Append(':').Append(plan.Height)
                  .Append(":force_original_aspect_ratio=increase,")
                  .Append("crop=").Append(plan.Width).Append(':').Append(plan.Height).Append(',')
                  .Append("setsar=1,format=yuv420p")
                  .Append("[v").Append(i).Append("];");

            // Each source needs an audio stream, because [i:a] is referenced. Audio is cut to the
            // same window and converted to 48 kHz stereo float planar so all concat audio inputs
            // share one format.
            filter.Append('[').Append(i).Append(":a]")
                  .Append("atrim=start=").Append(trimStart).Append(":end=").Append(trimEnd).Append(',')
                  .Append("asetpts=PTS-STARTPTS,")
                  .Append("aresample=48000,")
                  .Append("aformat=sample_fmts=fltp:sample_rates=48000:channel_layouts=stereo")
                  .Append("[a").Append(i).Append("];");
        }

        // Header must NOT be part of the segment concat.
        for (int i = 0; i < plan.Segments.Count; i++)
            filter.Append('[').Append('v').Append(i).Append(']');

        for (int i = 0; i < plan.Segments.Count; i++)
            filter.Append('[').Append('a').Append(i).Append(']');

        if (!string.IsNullOrWhiteSpace(plan.HeaderImagePath))
        {
            // Keep ranking finish streams independent from header PNG.
            filter.Append("concat=n=")
                  .Append(plan.Segments.Count)
                  .Append(":v=1:a=1[vbase][aout];");

            // Overlay the title PNG as a second video stream.
            // shortest=1 makes the overlay stop with the base video stream.
            filter.Append("[vbase]format=rgba[base];");
            // The header input index equals the segment count. setpts starts its timestamps at
            // zero to line up with the joined base video.
            filter.Append('[')
                  .Append(plan.Segments.Count)
                  .Append(":v]format=rgba,setpts=PTS-STARTPTS[ov];");
            // Converting back to yuv420p after the RGBA overlay matches the encoder's pixel
            // format.
            filter.Append("[base][ov]overlay=0:0:shortest=1:format=auto,")
                  .Append("format=yuv420p[vout]");
        }
        else
        {
            filter.Append("concat=n=")
                  .Append(plan.Segments.Count)
                  .Append(":v=1:a=1[vout][aout]");
        }

        // Order matters: -y and all inputs come before the filter graph, output options come after
        // it, and the output path is last.
        var args = new StringBuilder();
        args.Append("-y ");
        args.Append(inputArgs);
        args.Append("-filter_complex ");
        args.Append('"').Append(filter).Append("\" ");
        args.Append("-map \"[vout]\" ");
        args.Append("-map \"[aout]\" ");

        args.Append("-map_metadata -1 -map_chapters -1 ");

        // Frame-accurate: DO NOT use -re (non-linear pacing / drift risk).
        // Normalize frame rate & encoder settings (they matter a lot).
        args.Append("-r ").Append(plan.Fps.ToString("0.###", CultureInfo.InvariantCulture)).Append(' ');
        args.Append("-c:v libx264 -profile:v high -pix_fmt yuv420p ");
        args.Append("-g ").Append(gop).Append(' ');
        args.Append("-keyint_min ").Append(gop).Append(' ');
        args.Append("-sc_threshold 0 ");
        args.Append("-c:a aac -profile:a aac_low -b:a 192k -ar 48000 -ac 2 ");
        args.Append("-movflags +faststart ");
        args.Append("-shortest ");

        // Do NOT finalize MP4 directly to plan.OutputPath.
        // Render into a temp MP4, then replace the final path and clean up.
        string tempOutput = plan.OutputPath + ".tmp";
        // The .tmp extension gives FFmpeg no container hint, so mp4 is named explicitly.
        args.Append("-f mp4 ");
        args.Append('"').Append(tempOutput).Append('"');

        var argsStr = args.ToString();

        Log.Information("[RC_RENDER_START] Card={CardId} Segments={Count} Output={Output}",
            plan.CardId, plan.Segments.Count, plan.OutputPath);
        // The full argument string is logged so a failed render can be rerun by hand.
        Log.Information("[RC_FFMPEG_ARGS] {Args}", argsStr);

        var psi = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            Arguments = argsStr,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };

        using var p = new Process { StartInfo = psi };

        try
        {
            // Start can also throw, for example when the executable is not found.
            if (!p.Start())
                throw new InvalidOperationException("[RC_FFMPEG_START_FAIL] Failed to start ffmpeg. Fix: Validate ffmpeg path and permissions.");

            // Drain stderr/stdout concurrently while the process runs.
            // Reading stderr only after WaitForExit can deadlock when FFmpeg fills the stderr pipe.
            var stdErrTask = p.StandardError.ReadToEndAsync();
            var stdOutTask = p.StandardOutput.ReadToEndAsync();

            // Cancelling ct makes this throw OperationCanceledException. The catch below kills
            // ffmpeg and rethrows.
            await p.WaitForExitAsync(ct).ConfigureAwait(false);

            // stderr is kept for the failure log; stdout is only awaited so its pipe keeps
            // draining.
            var stderr = await stdErrTask.ConfigureAwait(false);
            await stdOutTask.ConfigureAwait(false);

            p.StandardOutput.Close();
            p.StandardError.Close();

            // A nonzero exit throws before the existing output is touched and puts stderr in the
            // exception message.
            if (p.ExitCode != 0)
            {
                Log.Error("[RC_FFMPEG_FAIL] ExitCode={Code} Card={CardId}. Fix: Inspect stderr for codec/format errors.",
                    p.ExitCode, plan.CardId);
                Log.Error("[RC_FFMPEG_STDERR] {Stderr}", stderr);
                throw new InvalidOperationException($"[RC_FFMPEG_FAIL] ExitCode={p.ExitCode}\n{stderr}");
            }

            // The old output is deleted only after FFmpeg exits with code 0.
            if (File.Exists(plan.OutputPath))
                File.Delete(plan.OutputPath);

            // Ensure ffmpeg has fully released the temp MP4.
            p.WaitForExit();

            // Replace final file with temp MP4, then remove temp.
            File.Copy(tempOutput, plan.OutputPath, overwrite: true);
            // Copy then delete replaces the output. If the copy throws, the temp file stays.
            File.Delete(tempOutput);


            Log.Information("[RC_RENDER_OK] Card={CardId} Output={Output}", plan.CardId, plan.OutputPath);

            // Cleanup uses the stored card rather than the plan, and is skipped when the card is
            // not found.
            var card = GlobalCardStorage.Get(plan.CardId);
            if (card != null)
                CleanupTitleOverlayPngs(card);
        }
        catch (OperationCanceledException)
        {
            // Kills the whole process tree if it is still running. Errors while killing are
            // swallowed so the cancellation is what gets rethrown.
            try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { }
            Log.Warning("[RC_RENDER_CANCELLED] Card={CardId}.", plan.CardId);
            throw;
        }
    }

    /// <summary>
    /// Deletes every title_overlay_*.png in the folder of the card's current overlay image except
    /// that image itself, compared case-insensitively. A blank path or missing folder returns at
    /// once. A failed delete is logged and the loop goes on.
    /// </summary>
    private static void CleanupTitleOverlayPngs(ObdemexCardData card)
    {
        string? finalPngPath = card?.RankingHeader?.TitleOverlayImagePath;
        if (string.IsNullOrWhiteSpace(finalPngPath))
            return;

        string? folder = Path.GetDirectoryName(finalPngPath);
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return;

        foreach (var file in Directory.EnumerateFiles(folder, "title_overlay_*.png"))
        {
            if (string.Equals(file, finalPngPath, StringComparison.OrdinalIgnoreCase))
                continue;

            try
            {
                File.Delete(file);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[RC_TITLE_OVERLAY_CLEANUP_FAIL] File={File}", file);
            }
        }
    }

}
