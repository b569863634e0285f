/*
 * Computes per-frame zoom, depth and glow values for an animated zoom over one image and writes
 * them to the log. EpicZoomEngine holds one EpicZoomEffectConfig that every calculation reads.
 * RenderSequenceAsync turns a frame count into normalized times from 0 to 1 and awaits
 * RenderFrameAsync once per frame, in order. Each frame runs ComputeZoomFactor first: it clamps,
 * eases, smoothsteps, applies the Bezier curve and then interpolates between ZoomStart and
 * ZoomEnd. The frame then runs ComputeDepthFactor and passes both results into ComputeGlowFactor.
 * The frame values are logged and not returned.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Serilog;

namespace RalmeDor.App.Effects.SignatureEpicZoom
{
    public class EpicZoomEffectConfig
    {
        public string ImagePath { get; set; } = string.Empty;
        public double DurationSeconds { get; set; } = 3.0;
        public double FrameRate { get; set; } = 30.0;
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>
        /// ComputeZoomFactor reaches ZoomStart and ZoomEnd exactly at t=0 and t=1.
        /// ComputeGlowFactor normalizes the current zoom against the difference between these two
        /// values.
        /// </summary>
        public double ZoomStart { get; set; } = 1.0;
        public double ZoomEnd { get; set; } = 1.25;
        /// <summary>
        /// Blend weights for the quadratic ease-in and ease-out curves in ApplyEasing. A value of 0
        /// or less skips that blend, and a value of 1 replaces the running value with the curve.
        /// </summary>
        public double EaseInFactor { get; set; } = 0.25;
        public double EaseOutFactor { get; set; } = 0.25;
        /// <summary>
        /// GlowIntensity scales the weighted glow sum before it is clamped to 0..1. DepthStrength
        /// is the peak depth, reached at t=0.5.
        /// </summary>
        public double GlowIntensity { get; set; } = 0.6;
        public double DepthStrength { get; set; } = 0.4;

        public static EpicZoomEffectConfig CreateDefault()
        {
            var cfg = new EpicZoomEffectConfig();
            Log.Debug("[EPIC_ZOOM_CONFIG_DEFAULT] Created default epic zoom configuration.");
            return cfg;
        }
    }
    public class EpicZoomEngine
    {
        public EpicZoomEffectConfig Config { get; }

        /// <summary>
        /// A null config falls back to CreateDefault, so Config is set after construction.
        /// </summary>
        public EpicZoomEngine(EpicZoomEffectConfig? config = null)
        {
            Config = config ?? EpicZoomEffectConfig.CreateDefault();
            Log.Information("[EPIC_ZOOM_ENGINE_INIT] Engine created.");
        }

        public Task InitializeAsync()
        {
            Log.Information("[EPIC_ZOOM_ENGINE_INIT_ASYNC] Initialization placeholder.");
            return Task.CompletedTask;
        }

        /// <summary>
        /// A null context is logged as an error and completes without throwing. Zoom must be
        /// computed before glow, because ComputeGlowFactor takes the zoom and the depth as inputs.
        /// </summary>
        public Task RenderFrameAsync(EpicZoomFrameContext context)
        {
            if (context == null)
            {
                Log.Error("[EPIC_ZOOM_FRAME_NULL] Context is null.");
                return Task.CompletedTask;
            }

            Log.Debug("[EPIC_ZOOM_FRAME] Frame {Index}/{Total} t={Time:0.000}",
                context.FrameIndex, context.TotalFrames, context.NormalizedTime);

            var zoomFactor = ComputeZoomFactor(context.NormalizedTime);

            Log.Debug("[EPIC_ZOOM_FRAME_ZOOM] Frame={F} Zoom={Z:0.000}",
                context.FrameIndex, zoomFactor);
            
            var depth = ComputeDepthFactor(context.NormalizedTime);
            var glow = ComputeGlowFactor(context.NormalizedTime, zoomFactor, depth);

            Log.Debug("[EPIC_ZOOM_FRAME_DEPTH] Frame={F} Depth={D:0.000}",
                context.FrameIndex, depth);

            Log.Debug("[EPIC_ZOOM_FRAME_GLOW] Frame={F} Glow={G:0.000}",
                context.FrameIndex, glow);

            

            return Task.CompletedTask;
        }

        /// <summary>
        /// Depth rises and then falls over the clip. centered is a triangle wave that is 0 at t=0
        /// and t=1 and 1 at t=0.5; SmoothStep shapes it and DepthStrength scales it. With defaults,
        /// t=0.25 gives centered 0.5, SmoothStep 0.5 and depth 0.2.
        /// </summary>
        private double ComputeDepthFactor(double normalizedTime)
        {
            var t = normalizedTime;
            if (t < 0) t = 0;
            if (t > 1) t = 1;

            // curve that peaks in the middle
            var centered = 1 - Math.Abs(2 * t - 1);
            var depth = SmoothStep(centered) * Config.DepthStrength;

            Log.Debug("[EPIC_ZOOM_DEPTH] t={T:0.000} centered={C:0.000} depth={D:0.000}",
                t, centered, depth);

            return depth;
        }

        /// <summary>
        /// Glow is 40% smoothstepped time, 40% depth and 20% normalized zoom, multiplied by
        /// GlowIntensity and clamped to 0..1. With defaults at t=0.5: base 0.5, depth 0.4 and zoom
        /// influence about 0.49 give (0.2 + 0.16 + 0.098) × 0.6 ≈ 0.275.
        /// </summary>
        private double ComputeGlowFactor(double normalizedTime, double zoomFactor, double depthFactor)
        {
            var t = normalizedTime;
            if (t < 0) t = 0;
            if (t > 1) t = 1;

            var baseGlow = SmoothStep(t);
            // The 0.0001 floor on the divisor stops equal ZoomStart and ZoomEnd from causing a
            // division by zero.
            var zoomInfluence = (zoomFactor - Config.ZoomStart) /
                                Math.Max(0.0001, Config.ZoomEnd - Config.ZoomStart);

            if (zoomInfluence < 0) zoomInfluence = 0;
            if (zoomInfluence > 1) zoomInfluence = 1;

            var glow = (baseGlow * 0.4 + depthFactor * 0.4 + zoomInfluence * 0.2) * Config.GlowIntensity;

            if (glow < 0) glow = 0;
            if (glow > 1) glow = 1;

            Log.Debug(
                "[EPIC_ZOOM_GLOW] t={T:0.000} base={B:0.000} depth={D:0.000} zoomInf={Z:0.000} glow={G:0.000}",
                t, baseGlow, depthFactor, zoomInfluence, glow);

            return glow;
        }
        private static double Lerp(double a, double b, double t)
        {
            return a + (b - a) * t;
        }

        /// <summary>
        /// Maps 0 to 0, 0.5 to 0.5 and 1 to 1, with zero slope at both ends. It does not clamp its
        /// input, so callers clamp t first.
        /// </summary>
        private static double SmoothStep(double t)
        {
            // classic smoothstep cubic
            return t * t * (3.0 - 2.0 * t);
        }

        /// <summary>
        /// Pulls t toward t² by EaseInFactor, then toward 1-(1-t)² by EaseOutFactor, then
        /// smoothsteps the result, so 0 and 1 map to themselves. With defaults, t=0.5 becomes
        /// 0.4375, then 0.515625, then about 0.523.
        /// </summary>
        private double ApplyEasing(double t)
        {
            double eased = t;

            if (Config.EaseInFactor > 0.0)
            {
                eased = Lerp(eased, EaseIn(t), Config.EaseInFactor);
            }

            if (Config.EaseOutFactor > 0.0)
            {
                eased = Lerp(eased, EaseOut(t), Config.EaseOutFactor);
            }

            eased = SmoothStep(eased);

            Log.Debug("[EPIC_ZOOM_EASING] t={T:0.000} eased={E:0.000}", t, eased);
            return eased;
        }

        private static double EaseIn(double t)
        {
            return t * t;
        }

        private static double EaseOut(double t)
        {
            return 1.0 - Math.Pow(1.0 - t, 2.0);
        }

        /// <summary>
        /// Control points 0, 0.1, 0.8 and 1 keep the ends fixed at 0 and 1. The curve leaves 0 with
        /// slope 0.3 and arrives at 1 with slope 0.6.
        /// </summary>
        private double ApplyBezier(double t)
        {
            // simple cubic bezier blend
            var bezier = CubicBezier(t, 0.0, 0.1, 0.8, 1.0);
            Log.Debug("[EPIC_ZOOM_BEZIER] t={T:0.000} bezier={V:0.000}", t, bezier);
            return bezier;
        }
            private static double CubicBezier(double t, double p0, double p1, double p2, double p3)
        {
            var u = 1.0 - t;
            var tt = t * t;
            var uu = u * u;
            var uuu = uu * u;
            var ttt = tt * t;

            return uuu * p0 +
                   3.0 * uu * t * p1 +
                   3.0 * u * tt * p2 +
                   ttt * p3;
        }
        /// <summary>
        /// Clamps the time, eases it, runs it through the Bezier curve and uses the result to
        /// interpolate zoom. With defaults, t=0.5 gives eased ≈0.523, Bezier ≈0.492 and zoom
        /// ≈1.123. t=0 and t=1 give exactly 1.0 and 1.25.
        /// </summary>
        private double ComputeZoomFactor(double normalizedTime)
        {
            if (normalizedTime < 0.0 || normalizedTime > 1.0)
            {
                normalizedTime = Math.Clamp(normalizedTime, 0.0, 1.0);
            }

            var eased = ApplyEasing(normalizedTime);
            var bezier = ApplyBezier(eased);

            var zoom = Lerp(Config.ZoomStart, Config.ZoomEnd, bezier);

            Log.Debug("[EPIC_ZOOM_COMPUTE] t={T:0.000} zoom={Z:0.000}", normalizedTime, zoom);
            return zoom;
        }

        /// <summary>
        /// If the input file is missing, the method logs an error and returns before the output
        /// folder is created. Frames are awaited one at a time, and every frame context carries the
        /// engine's same Config instance.
        /// </summary>
        public async Task RenderSequenceAsync(
            string inputImage,
            string outputFolder,
            int totalFrames)
        {
            if (!System.IO.File.Exists(inputImage))
            {
                Log.Error("[EPIC_ZOOM_SEQUENCE_INVALID_INPUT] Input not found: {Input}", inputImage);
                return;
            }

            System.IO.Directory.CreateDirectory(outputFolder);

            Log.Information("[EPIC_ZOOM_SEQUENCE_START] Frames={Frames}", totalFrames);

            for (int i = 0; i < totalFrames; i++)
            {
                // Spreads the times evenly so the first frame is 0 and the last is 1; five frames
                // give 0, 0.25, 0.5, 0.75 and 1. A single frame gets 0, which avoids dividing by
                // zero. Zero or negative counts skip the loop.
                var t = totalFrames == 1 ? 0 : (double)i / (totalFrames - 1);

                // Output names are zero-padded to four digits: epic_0000.png, epic_0001.png, and
                // so on.
                var context = new EpicZoomFrameContext
                {
                    FrameIndex = i,
                    TotalFrames = totalFrames,
                    NormalizedTime = t,
                    InputImagePath = inputImage,
                    OutputFramePath = System.IO.Path.Combine(
                        outputFolder,
                        $"epic_{i:0000}.png"),
                    Config = Config
                };

                await RenderFrameAsync(context).ConfigureAwait(false);
            }

            Log.Information("[EPIC_ZOOM_SEQUENCE_COMPLETE] Done.");
        }
    }
}
