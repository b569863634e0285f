/*
 * Builds a read-only caption preview description for Scene Director from a story's caption
 * settings, using default settings when the story is null. FromStory normalizes the style key and
 * derives band values, colours and summary text from it and the safe-zone flag, then gets the
 * preview text from BuildSampleLine.
 */
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.SceneDirector.DirectorPolish
{
    /// <summary>
    /// Immutable Caption Style Lab presentation contract for Scene Director preview layer.
    /// </summary>
    public sealed record SceneDirectorCaptionVisualContract(
        bool IsEnabled,
        bool SafeZoneEnabled,
        string StyleKey,
        string StyleLabel,
        string Summary,
        string SampleLine,
        double BandTopNorm,
        double BandBottomNorm,
        string AccentHex,
        string TextHex)
    {
        public static SceneDirectorCaptionVisualContract FromStory(VideoStoryCardData story)
        {
            var c = story?.EnsureCaptions() ?? VideoStoryCaptionSettings.CreateDefaults();
            // All later style comparisons use this normalized key rather than the raw StyleKey.
            var key = VideoStoryCaptionSettings.NormalizeStyleKey(c.StyleKey);
            var label = VideoStoryCaptionSettings.GetStyleLabel(key);
            var enabled = c.BurnInEnabled;
            var safe = c.SafeZoneGuardEnabled;
            // Safe zone on gives 0.84 and off gives 0.92; cinematic_lower gives 0.66 and every
            // other key 0.69.
            var top = safe ? 0.84 : 0.92;
            var bottom = key == "cinematic_lower" ? 0.66 : 0.69;
            // Only yellow_punch gets its own accent and text colours; every other key shares one
            // pair.
            var accent = key == "yellow_punch" ? "#FFCB63" : "#47DEFF";
            var text = key == "yellow_punch" ? "#FFEBA8" : "#F4F6FF";
            var summary = enabled
                ? $"{label} · lower burn-in preview · {(safe ? "safe zone on" : "safe zone off")}."
                : "Burned captions are off. SD shows no caption block.";
            var sample = BuildSampleLine(key, c.MaxLines);
            return new SceneDirectorCaptionVisualContract(
                enabled,
                safe,
                key,
                label,
                summary,
                sample,
                bottom,
                top,
                accent,
                text);
        }

        private static string BuildSampleLine(string styleKey, int maxLines)
        {
            var head = styleKey == "yellow_punch"
                ? "CAPTION HIT"
                : "Caption preview";
            // For example, maxLines 2 yields two lines, while 1, 0 or a negative value yields only
            // the heading.
            if (maxLines > 1)
            {
                return head + "\nfinal burn-in area";
            }

            return head;
        }
    }
}
