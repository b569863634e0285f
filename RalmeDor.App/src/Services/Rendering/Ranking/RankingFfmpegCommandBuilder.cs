/*
 * Turns a ranking timeline plan and render settings into one FFmpeg argument string for an
 * H.264/AAC MP4; nothing is run here. Inputs are added in a fixed order: one per segment, then a
 * silent audio source, then an optional title image. The filter graph refers to them by those
 * positions. Each segment is normalized to the target size and frame rate, optionally covered with
 * the title, and all are concatenated. The only audio is silence.
 */
using RalmeDor.Core.Obdemex.Models.Ranking;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace RalmeDor.App.Services.Rendering.Ranking;

public static class RankingFfmpegCommandBuilder
{
    public static string BuildFfmpegArgs(
    RankingTimelinePlan plan,
    RankingCpuRenderFlow.RenderSettings s)
    {
        // NaN fails every comparison, so it needs its own check. A zero, negative or NaN rate
        // would give broken frame counts and filter values below.
        if (s.Fps <= 0 || double.IsNaN(s.Fps))
            throw new InvalidOperationException(
                $"[RC_BAD_FPS] BuildFfmpegArgs received invalid FPS={s.Fps}. Fix: Set FPS > 0.");

        // Keyframe interval is two seconds of frames, rounded: 30 fps gives 60, and 29.97 gives 60
        // (from 59.94). Max keeps it at least 1 for very low rates.
        int gop = Math.Max(1, (int)Math.Round(s.Fps * 2)); // 2s

        var sb = new StringBuilder();
        // -y lets ffmpeg overwrite an existing output file without prompting.
        sb.Append("-y ");

        // Input order sets stream indices: segment i becomes input i, which the filter graph
        // addresses as [i:v].
        for (int i = 0; i < plan.Segments.Count; i++)
        {
            var seg = plan.Segments[i].Segment;

            var path = seg.SourcePath;

            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidOperationException(
                    $"[RC_SOURCE_MISSING] SegmentIndex={i}. Fix: Ensure SourcePath is set.");

            if (!File.Exists(path))
                throw new FileNotFoundException(
                    $"[RC_FILE_MISSING] SegmentIndex={i}. Fix: Ensure file exists.",
                    path);

            // Still images must be looped with a fixed duration.
            if (seg.MediaKind == RankingMediaKind.Image)
            {
                // The image is looped and cut to the segment duration on the input side. The
                // filter later keeps only its first frame and makes motion with zoompan. "0.###"
                // with the invariant culture turns 3.14159 into 3.142 and always uses '.'.
                sb.Append("-loop 1 ")
                  .Append("-t ").Append(seg.DurationSeconds.ToString("0.###", CultureInfo.InvariantCulture))
                  .Append(" ")
                  .Append("-i \"").Append(path).Append("\" ");
            }
            else
            {
                // Video/GIF inputs must not be looped.
                sb.Append("-i \"").Append(path).Append("\" ");
            }
        }

        // The silence source follows the segments, so its index equals the segment count.
        int silenceInputIndex = plan.Segments.Count;

        // anullsrc gives silent 48 kHz stereo for the whole timeline length, which the audio map
        // and -shortest rely on.
        sb.Append("-f lavfi -t ")
          .Append(plan.TotalDurationSeconds.ToString("0.###", CultureInfo.InvariantCulture))
          .Append(" -i anullsrc=channel_layout=stereo:sample_rate=48000 ");

        // Takes the first non-blank header path among the payloads. Null payloads are skipped, and
        // a null payload list gives null, which means no title overlay.
        string? titleOverlayPath = plan.OverlayPayloads?
            .Select(p => p?.HeaderImagePath)
            .FirstOrDefault(p => !string.IsNullOrWhiteSpace(p));

        int titleOverlayInputIndex = -1;

        if (!string.IsNullOrWhiteSpace(titleOverlayPath))
        {
            // The title image follows the silence input. With three segments, inputs 0–2 are
            // segments, 3 is silence and 4 is the title.
            titleOverlayInputIndex = plan.Segments.Count + 1;

            sb.Append("-loop 1 ")
              .Append("-t ")
              .Append(plan.TotalDurationSeconds.ToString("0.###", CultureInfo.InvariantCulture))
              .Append(" ")
              .Append("-i \"")
              .Append(titleOverlayPath)
              .Append("\" ");
        }

        var filter = new StringBuilder();

        for (int i = 0; i < plan.Segments.Count; i++)
        {
            var seg = plan.Segments[i].Segment;

            if (seg.MediaKind == RankingMediaKind.Image)
            {
                // Frame count for the zoom: 2.5 s at 30 fps gives 75 frames. The floor of 2 covers
                // very short stills.
                int frames = Math.Max(
                    2,
                    (int)Math.Round(seg.DurationSeconds * s.Fps));

                // Keeps one frame and fills the target by scaling up and center-cropping. zoompan
                // then emits `frames` frames while zoom grows from 1 toward 1.12, with x/y keeping
                // it centered. fps, yuv420p and setsar=1 match the video segments for concat.
                filter.Append('[').Append(i).Append(":v]")
                      .Append("trim=end_frame=1,")
                      .Append("scale=")
                      .Append(s.Width).Append(':')
                      .Append(s.Height)
                      .Append(":force_original_aspect_ratio=increase,")
                      .Append("crop=")
                      .Append(s.Width).Append(':')
                      .Append(s.Height).Append(',')
                      // Subtle Ken Burns zoom for still images.
                      .Append("zoompan=z='min(1.12,1+on/")
                      .Append(Math.Max(1, frames))
                      .Append("*0.12)':")
                      .Append("x='iw/2-(iw/zoom/2)':")
                      .Append("y='ih/2-(ih/zoom/2)':")
                      .Append("d=").Append(frames).Append(':')
                      .Append("fps=")
                      .Append(s.Fps.ToString("0.###", CultureInfo.InvariantCulture)).Append(':')
                      .Append("s=")
                      .Append(s.Width).Append('x').Append(s.Height).Append(',')
                      .Append("fps=")
                      .Append(s.Fps.ToString("0.###", CultureInfo.InvariantCulture)).Append(',')
                      .Append("format=yuv420p,setsar=1")
                      .Append("[vraw").Append(i).Append("];");
            }
            else
            {
                // Invariant formatting keeps '.' as the decimal separator, so a comma-decimal
                // locale cannot break the filter syntax.
                var trimStart = seg.TrimStartSeconds.ToString("0.###", CultureInfo.InvariantCulture);
                var trimEnd = seg.TrimEndSeconds.ToString("0.###", CultureInfo.InvariantCulture);

                // setpts restarts timestamps at zero after the trim so concat joins segments end
                // to end. Scale with force_original_aspect_ratio=increase plus crop fills the
                // exact target size without bars.
                filter.Append('[').Append(i).Append(":v]")
                      .Append("trim=start=").Append(trimStart)
                      .Append(":end=").Append(trimEnd).Append(',')
                      .Append("setpts=PTS-STARTPTS,")
                      .Append("fps=")
                      .Append(s.Fps.ToString("0.###", CultureInfo.InvariantCulture)).Append(',')
                      .Append("scale=")
                      .Append(s.Width).Append(':')
                      .Append(s.Height)
                      .Append(":force_original_aspect_ratio=increase,")
                      .Append("crop=")
                      .Append(s.Width).Append(':')
                      .Append(s.Height).Append(',')
                      .Append("setsar=1,format=yuv420p")
                      .Append("[vraw").Append(i).Append("];");
            }
        }

        // Video/still input contains no title. Overlay the title PNG on every segment.
        if (titleOverlayInputIndex >= 0)
        {
            // split copies the single title stream into one copy per segment, labelled [title0] to
            // [titleN-1], because one output pad can feed only one filter.
            filter.Append('[')
                  .Append(titleOverlayInputIndex)
                  .Append(":v]")
                  .Append("format=rgba,split=")
                  .Append(plan.Segments.Count);

            for (int i = 0; i < plan.Segments.Count; i++)
                filter.Append("[title").Append(i).Append(']');

            filter.Append(';');

            for (int i = 0; i < plan.Segments.Count; i++)
            {
                // Lays the title over each segment at the top-left corner, producing [v{i}].
                filter.Append("[vraw")
                      .Append(i)
                      .Append("][title")
                      .Append(i)
                      .Append(']')
                      .Append("overlay=x=0:y=0")
                      .Append("[v")
                      .Append(i)
                      .Append("];");
            }
        }
        else
        {
            // null passes frames through unchanged, so both branches hand concat the same [v{i}]
            // labels.
            for (int i = 0; i < plan.Segments.Count; i++)
            {
                filter.Append("[vraw")
                      .Append(i)
                      .Append("]null[v")
                      .Append(i)
                      .Append("];");
            }
        }

        // Labels are listed in segment order, which sets the order of segments in the output.
        for (int i = 0; i < plan.Segments.Count; i++)
            filter.Append('[').Append('v').Append(i).Append(']');

        // Concat the segment video streams; audio comes from the silence input.
        filter.Append("concat=n=")
              .Append(plan.Segments.Count)
              .Append(":v=1:a=0[vout];");


        sb.Append("-filter_complex \"").Append(filter).Append("\" ");
        sb.Append("-map \"[vout]\" ");
        // Audio is the first audio stream of the silence input, not any segment's sound.
        sb.Append("-map ").Append(silenceInputIndex).Append(":a:0 ");

        // Drops metadata and chapters copied from inputs; bitexact also leaves out encoder
        // identification.
        sb.Append("-map_metadata -1 -map_chapters -1 ");
        sb.Append("-fflags +bitexact ");
        // -shortest ends the file with the shorter of the video and the silence track.
        sb.Append("-shortest ");

        sb.Append("-af aresample=async=1:first_pts=0 ");

        sb.Append("-c:a aac -profile:a aac_low -ar 48000 -ac 2 -b:a 192k ");

        sb.Append("-r ").Append(s.Fps.ToString("0.###", CultureInfo.InvariantCulture)).Append(' ');

        sb.Append("-c:v libx264 -profile:v high -pix_fmt yuv420p -bf 2 ");

        sb.Append("-g ").Append(gop).Append(' ');
        sb.Append("-keyint_min ").Append(gop).Append(' ');
        // Turning off scene-cut detection here and in x264-params keeps keyframes exactly every
        // gop frames. open-gop=0 makes each GOP closed.
        sb.Append("-sc_threshold 0 ");
        sb.Append("-x264-params keyint=")
          .Append(gop)
          .Append(":min-keyint=")
          .Append(gop)
          .Append(":scenecut=0:open-gop=0 ");

        // faststart moves the MP4 index to the front so playback can start before the whole file
        // is read.
        sb.Append("-movflags +faststart ");
        sb.Append('"').Append(s.OutputPath).Append('"');

        return sb.ToString();
    }
}
