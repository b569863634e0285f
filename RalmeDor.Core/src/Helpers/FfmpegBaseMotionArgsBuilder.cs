using System;
using System.Globalization;

namespace RalmeDor.Core.Helpers
{
    /// <summary>
    /// Builds the ffmpeg arguments that turn one still image into a short motion clip: a slow
    /// push-in (zoompan) with a linear pan drift and, for the Rotate preset, a gentle sway.
    /// The image is scaled to twice the output size first so the sub-pixel zoom does not jitter.
    /// </summary>
    public static class FfmpegBaseMotionArgsBuilder
    {
        public enum Preset
        {
            Wide,
            Tighter,
            Rotate
        }

        public sealed class BuildRequest
        {
            public string InputImagePath { get; set; } = string.Empty;
            public string OutputVideoPath { get; set; } = string.Empty;
            public int Width { get; set; } = 1080;
            public int Height { get; set; } = 1920;
            public int Fps { get; set; } = 60;
            public double DurationSeconds { get; set; } = 5;
            /// <summary>Zoom added over the clip, e.g. 0.035 ends at 3.5 % closer.</summary>
            public double ZoomAmount { get; set; }
            /// <summary>Horizontal drift over the clip, in output pixels.</summary>
            public double PanX { get; set; }
            /// <summary>Vertical drift over the clip, in output pixels.</summary>
            public double PanY { get; set; }
            /// <summary>Peak sway angle in radians; 0 turns the sway off.</summary>
            public double RotateAmount { get; set; }
            public Preset MotionPreset { get; set; } = Preset.Rotate;
        }

        public static string DescribePreset(Preset preset) => preset switch
        {
            Preset.Wide => "Wide: a gentle push-in with a small drift. The whole frame stays readable.",
            Preset.Tighter => "Tighter: a closer push-in with a stronger drift for more energy.",
            _ => "Rotate: push-in and drift plus a slow, subtle sway."
        };

        /// <summary>
        /// Beat 3 carries the payoff, so the suggestion is a little stronger than the preset's
        /// defaults.
        /// </summary>
        public static string SuggestValuesForBeat3(Preset preset) => preset switch
        {
            Preset.Wide => "zoom 0.035, pan X 8, pan Y 12",
            Preset.Tighter => "zoom 0.045, pan X 18, pan Y 24",
            _ => "zoom 0.040, pan X 20, pan Y 26, rotate 0.0032"
        };

        public static string BuildArgs(BuildRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));
            if (string.IsNullOrWhiteSpace(request.InputImagePath))
                throw new ArgumentException("Input image path is missing.", nameof(request));
            if (string.IsNullOrWhiteSpace(request.OutputVideoPath))
                throw new ArgumentException("Output video path is missing.", nameof(request));

            var ci = CultureInfo.InvariantCulture;
            int width = Math.Max(2, request.Width) & ~1;
            int height = Math.Max(2, request.Height) & ~1;
            int fps = Math.Max(1, request.Fps);
            double duration = Math.Max(0.1, request.DurationSeconds);
            int frames = Math.Max(1, (int)Math.Round(duration * fps));
            double zoom = Math.Max(0, request.ZoomAmount);
            double panX = Math.Max(0, request.PanX);
            double panY = Math.Max(0, request.PanY);
            double rotate = request.MotionPreset == Preset.Rotate ? Math.Max(0, request.RotateAmount) : 0;

            // Start slightly zoomed in so the drift (and sway) never reaches past the image edge.
            double margin = Math.Max(panX / width, panY / height) + Math.Abs(Math.Sin(rotate)) * 0.5;
            double baseZoom = 1.0 + 2.0 * margin;

            int scaledW = width * 2;
            int scaledH = height * 2;
            // The drift runs from -pan/2 to +pan/2 around the centre; the scaled image is twice the
            // output size, so output pixels count double.
            string z = string.Format(ci, "{0:0.######}+{1:0.######}*on/{2}", baseZoom, zoom, frames);
            string x = string.Format(ci, "iw/2-(iw/zoom/2)+{0:0.###}*(on/{1}-0.5)", panX * 2, frames);
            string y = string.Format(ci, "ih/2-(ih/zoom/2)+{0:0.###}*(on/{1}-0.5)", panY * 2, frames);

            string filter = string.Format(ci,
                "scale={0}:{1}:force_original_aspect_ratio=increase,crop={0}:{1},zoompan=z='{2}':x='{3}':y='{4}':d={5}:s={6}x{7}:fps={8}",
                scaledW, scaledH, z, x, y, frames, width, height, fps);

            if (rotate > 0)
            {
                filter += string.Format(ci, ",rotate='{0:0.######}*sin(2*PI*t/{1:0.###})':ow=iw:oh=ih:c=black", rotate, duration);
            }

            filter += ",format=yuv420p";

            return string.Format(ci,
                "-y -hide_banner -loop 1 -i \"{0}\" -vf \"{1}\" -frames:v {2} -r {3} -c:v libx264 -preset veryfast -crf 18 -pix_fmt yuv420p -an -movflags +faststart \"{4}\"",
                request.InputImagePath, filter, frames, fps, request.OutputVideoPath);
        }
    }
}
