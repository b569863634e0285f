/*
 * Draws a beat-reactive bar visualizer: 104 bars of a fixed synthetic waveform, brightened near
 * the playhead and near beat, energy and drop markers, and animated by a phase that a 33 ms
 * render-priority timer advances while the element is loaded. SetPlayback and SetMarkers supply
 * the time, duration and marker positions; each call only updates fields and invalidates the
 * visual, and OnRender computes all geometry from those fields. Marker times are shifted by the
 * segment start and placed as fractions of the duration across the width.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace RalmeDor.App.ObdemexCanvas.Views.BeatMusic
{
    public sealed class BeatReactiveMap : FrameworkElement
    {
        private readonly DispatcherTimer _idleTimer;
        /// <summary>
        /// Fixed heights between 0.18 and 0.92, built once in the constructor and not derived from
        /// any input.
        /// </summary>
        private readonly double[] _basePeaks;
        private readonly List<double> _beatMarkers = new();
        private readonly List<double> _dropMarkers = new();
        private readonly List<double> _energyMarkers = new();
        /// <summary>
        /// Grows with every tick and is only used inside Sin, so its value only sets the
        /// animation's position in its cycle.
        /// </summary>
        private double _phase;
        private double _progress;
        private bool _isPlaying;
        /// <summary>
        /// Shared by SetPlayback and SetMarkers; both raise it to at least 1 second, and the later
        /// call wins.
        /// </summary>
        private double _durationSeconds = 24;

        public BeatReactiveMap()
        {
            SnapsToDevicePixels = true;
            _basePeaks = BuildBasePeaks(104);
            _idleTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(33)
            };
            // About 30 ticks a second; the phase moves five times faster while playing (0.175
            // against 0.035 per tick).
            _idleTimer.Tick += (_, __) =>
            {
                _phase += _isPlaying ? 0.175 : 0.035;
                InvalidateVisual();
            };

            // The timer runs only while the element is loaded.
            Loaded += (_, __) => _idleTimer.Start();
            Unloaded += (_, __) => _idleTimer.Stop();
        }

        /// <summary>
        /// Progress is current time over duration, clamped to 0..1: 30 s of a 120 s track gives
        /// 0.25, drawn a quarter of the way across.
        /// </summary>
        public void SetPlayback(double currentSeconds, double durationSeconds, bool isPlaying)
        {
            _durationSeconds = Math.Max(1, durationSeconds);
            _progress = Math.Clamp(currentSeconds / _durationSeconds, 0, 1);
            _isPlaying = isPlaying;
            InvalidateVisual();
        }

        /// <summary>
        /// Keeps the duration and the markers; only the playhead returns to the start and the
        /// playing flag is cleared.
        /// </summary>
        public void ResetPlayback()
        {
            _progress = 0;
            _isPlaying = false;
            InvalidateVisual();
        }

        /// <summary>
        /// Replaces all three marker lists with times relative to segmentStartSeconds, so a marker
        /// at 42 s in a segment starting at 40 s lands at 2 s.
        /// </summary>
        public void SetMarkers(IEnumerable<double> beats, IEnumerable<double> drops, IEnumerable<double> energy, double segmentStartSeconds, double durationSeconds)
        {
            _durationSeconds = Math.Max(1, durationSeconds);
            ReplaceMarkers(_beatMarkers, beats, segmentStartSeconds);
            ReplaceMarkers(_dropMarkers, drops, segmentStartSeconds);
            ReplaceMarkers(_energyMarkers, energy, segmentStartSeconds);
            InvalidateVisual();
        }

        /// <summary>
        /// Lays the bars out left to right on a baseline at 82% of the height. Each bar's height is
        /// its base peak plus a marker boost plus, while playing, a sine boost near the playhead,
        /// all scaled by a slow pulse and clamped to 0.12–1.18 of maxHeight.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            var w = Math.Max(1, ActualWidth);
            var h = Math.Max(1, ActualHeight);
            var n = _basePeaks.Length;
            // At 660 px wide the gap is 3 px, leaving (660 − 103·3) / 104 ≈ 3.38 px per bar.
            var gap = Math.Max(2, w / 220d);
            var barWidth = Math.Max(2.2, (w - (gap * (n - 1))) / n);
            var centerY = h * 0.82;
            var maxHeight = h * 0.72;
            var playX = _progress * w;

            DrawAmbientGlow(dc, w, h);

            for (var i = 0; i < n; i++)
            {
                var x = i * (barWidth + gap);
                var centerX = x + barWidth / 2.0;
                var normalized = n <= 1 ? 0 : i / (double)(n - 1);
                // Distance is a fraction of the width, and active falls linearly from 1 at the
                // playhead to 0 at 1/18 of the width away, which is about 37 px at 660 px.
                var distance = Math.Abs(centerX - playX) / Math.Max(1, w);
                var active = _isPlaying ? Math.Max(0, 1 - distance * 18) : 0;
                var marker = MarkerBoost(normalized);
                var pulse = 0.88 + 0.14 * Math.Sin(_phase + i * 0.47);
                var pulseBoost = _isPlaying
                    ? 0.22 * Math.Max(0, Math.Sin(_phase * 1.9 + i * 0.22)) * active
                    : 0;
                var barHeight = maxHeight * Math.Clamp((_basePeaks[i] + marker + pulseBoost) * pulse, 0.12, 1.18);
                var y = centerY - barHeight;
                var brush = MakeBarBrush(normalized, active, marker);
                // Idle bars shimmer between 0.5 and 0.7 opacity; playing bars get brighter near
                // the playhead and markers, within 0.52–1.
                var opacity = _isPlaying
                    ? Math.Clamp(0.54 + active * 0.42 + marker * 0.2, 0.52, 1)
                    : 0.60 + 0.10 * Math.Sin(_phase + i * 0.15);

                dc.PushOpacity(opacity);
                dc.DrawRoundedRectangle(brush, null, new Rect(x, y, barWidth, barHeight), barWidth * 0.55, barWidth * 0.55);
                dc.Pop();
            }

            DrawMarkers(dc, w, h);
            DrawPlayhead(dc, playX, h);
        }

        /// <summary>
        /// Sums three sine bands over the position t in 0..1 and adds Gaussian bumps at 0.48 and
        /// 0.86, clamped to 0.18–0.92; the result depends only on count.
        /// </summary>
        private static double[] BuildBasePeaks(int count)
        {
            var peaks = new double[count];
            for (var i = 0; i < count; i++)
            {
                // Dividing by count − 1 puts the last bar exactly at t = 1, and Math.Max keeps a
                // single bar from dividing by zero.
                var t = i / Math.Max(1, count - 1d);
                var lowFreq = 0.38 + 0.18 * Math.Sin(t * Math.PI * 2.9) + 0.13 * Math.Sin(t * Math.PI * 9.7) + 0.08 * Math.Sin(t * Math.PI * 23);
                var kick = Math.Exp(-Math.Pow((t - 0.48) / 0.13, 2)) * 0.28;
                var drop = Math.Exp(-Math.Pow((t - 0.86) / 0.08, 2)) * 0.16;
                peaks[i] = Math.Clamp(lowFreq + kick + drop, 0.18, 0.92);
            }

            return peaks;
        }

        private static void ReplaceMarkers(List<double> target, IEnumerable<double> source, double segmentStartSeconds)
        {
            target.Clear();
            // NaN and infinite values are skipped, and a null sequence leaves the list empty.
            if (source is null) return;
            foreach (var marker in source)
            {
                if (double.IsNaN(marker) || double.IsInfinity(marker)) continue;
                target.Add(marker - segmentStartSeconds);
            }
        }

        /// <summary>
        /// The three marker types add up independently, so a bar near both a beat and a drop gets
        /// both boosts; drops reach furthest and add the most (radius 0.095, up to 0.30).
        /// </summary>
        private double MarkerBoost(double normalizedPosition)
        {
            return NearestMarkerBoost(_beatMarkers, normalizedPosition, 0.035, 0.09)
                 + NearestMarkerBoost(_energyMarkers, normalizedPosition, 0.07, 0.18)
                 + NearestMarkerBoost(_dropMarkers, normalizedPosition, 0.095, 0.30);
        }

        /// <summary>
        /// Linear falloff from the single nearest marker: with radius 0.07 and strength 0.18, a
        /// marker 0.035 away gives 0.09. Markers more than 5% outside the 0..1 range are ignored.
        /// </summary>
        private double NearestMarkerBoost(IReadOnlyList<double> markers, double normalizedPosition, double radius, double strength)
        {
            if (markers.Count == 0 || _durationSeconds <= 0.1) return 0;

            // 99 stands for no marker found; it exceeds every radius, so the result is then 0.
            var nearest = 99d;
            foreach (var marker in markers)
            {
                var markerNormalized = marker / _durationSeconds;
                if (markerNormalized < -0.05 || markerNormalized > 1.05) continue;
                var d = Math.Abs(markerNormalized - normalizedPosition);
                if (d < nearest) nearest = d;
            }

            if (nearest > radius) return 0;
            return strength * (1 - nearest / radius);
        }

        private static Brush MakeBarBrush(double t, double activeBoost, double markerBoost)
        {
            // Blends the spectrum color for the bar's position toward white by up to 42%, more
            // near the playhead and markers.
            var spectrum = InterpolateStops(t);
            var white = Color.FromRgb(255, 255, 255);
            var whiteMix = Math.Clamp(activeBoost * 0.28 + markerBoost * 0.18, 0, 0.42);
            return new SolidColorBrush(Mix(spectrum, white, whiteMix));
        }

        private static Color InterpolateStops(double t)
        {
            var stops = new[]
            {
                (0.00, Color.FromRgb(0, 223, 255)),
                (0.24, Color.FromRgb(22, 139, 255)),
                (0.48, Color.FromRgb(255, 43, 214)),
                (0.64, Color.FromRgb(155, 98, 255)),
                (0.82, Color.FromRgb(255, 138, 31)),
                (1.00, Color.FromRgb(59, 234, 114))
            };

            // Finds the first stop at or beyond t and blends from the stop before it, so t = 0.56
            // is halfway between the 0.48 and 0.64 colors. A t above 1 falls through to the last
            // color, and a t below 0 is clamped by Mix to the first.
            for (var i = 0; i < stops.Length - 1; i++)
            {
                if (t <= stops[i + 1].Item1)
                {
                    var span = stops[i + 1].Item1 - stops[i].Item1;
                    var local = span <= 0.0001 ? 0 : (t - stops[i].Item1) / span;
                    return Mix(stops[i].Item2, stops[i + 1].Item2, local);
                }
            }

            return stops[^1].Item2;
        }

        private static Color Mix(Color a, Color b, double amount)
        {
            // Linear blend per channel with the amount clamped to 0..1; the result is always
            // opaque.
            amount = Math.Clamp(amount, 0, 1);
            return Color.FromRgb(
                (byte)Math.Round(a.R + (b.R - a.R) * amount),
                (byte)Math.Round(a.G + (b.G - a.G) * amount),
                (byte)Math.Round(a.B + (b.B - a.B) * amount));
        }

        /// <summary>
        /// Soft, translucent horizontal band behind the bars, covering 8% to 92% of the height.
        /// </summary>
        private static void DrawAmbientGlow(DrawingContext dc, double w, double h)
        {
            var gradient = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 0)
            };
            gradient.GradientStops.Add(new GradientStop(Color.FromArgb(22, 0, 223, 255), 0));
            gradient.GradientStops.Add(new GradientStop(Color.FromArgb(34, 255, 43, 214), 0.50));
            gradient.GradientStops.Add(new GradientStop(Color.FromArgb(22, 255, 138, 31), 1));
            dc.DrawRoundedRectangle(gradient, null, new Rect(0, h * 0.08, w, h * 0.84), 20, 20);
        }

        /// <summary>
        /// Only drop markers get a vertical line and a dot; beat and energy markers show only
        /// through the bar boosts. Markers outside the duration are skipped.
        /// </summary>
        private void DrawMarkers(DrawingContext dc, double w, double h)
        {
            foreach (var marker in _dropMarkers)
            {
                var x = marker / _durationSeconds * w;
                if (x < 0 || x > w) continue;
                var markerPen = new Pen(new SolidColorBrush(Color.FromArgb(220, 255, 43, 214)), 1.3);
                dc.DrawLine(markerPen, new Point(x, h * 0.08), new Point(x, h * 0.88));
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(230, 255, 43, 214)), null, new Point(x, h * 0.08), 4.5, 4.5);
            }
        }

        private void DrawPlayhead(DrawingContext dc, double x, double h)
        {
            // Hidden only when stopped at the very start; a paused position still shows the line.
            if (!_isPlaying && _progress <= 0.001) return;
            var pen = new Pen(new SolidColorBrush(Color.FromArgb(235, 255, 255, 255)), 1.4);
            dc.DrawLine(pen, new Point(x, h * 0.04), new Point(x, h * 0.94));
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(240, 255, 255, 255)), null, new Point(x, h * 0.04), 4, 4);
        }
    }
}
