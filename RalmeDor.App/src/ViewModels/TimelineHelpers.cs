namespace RalmeDor.App.ViewModels
{
    /// <summary>
    /// Timeline helper utilities (px -> time mapping).
    /// </summary>
    public static class TimelineHelpers
    {
        /// <summary>
        /// Converte una coordinata pixel X sul canvas in un tempo (secondi nella timeline "totale").
        /// Il risultato e' limitato a [0, totalDurationSeconds].
        /// </summary>
        public static double PixelToTimelineSeconds(
            double pixelX,
            double viewStartSeconds,
            double viewDurationSeconds,
            double canvasWidth,
            double totalDurationSeconds)
        {
            // A zero or negative width would divide by zero or flip the mapping, so it maps to the
            // start.
            if (canvasWidth <= 0) return 0.0;
            double relX = pixelX / canvasWidth;
            // Linear map across the visible window, e.g. x=200 on a 400 px canvas, view 10 s from
            // 5 s, gives 5 + 0.5 * 10 = 10 s.
            double t = viewStartSeconds + relX * viewDurationSeconds;

            // Clamped against the whole timeline, not the view, so clicks outside the canvas stay
            // within [0, total].
            if (t < 0) t = 0;
            if (t > totalDurationSeconds) t = totalDurationSeconds;
            return t;
        }
    }
}
