/*
 * Chooses a card's glow state by testing conditions in a fixed order. The order is: no data gives
 * Idle, then Rendering, then Completed, then Ready when the card is selected or in swap mode, then
 * Loaded if HasUsableContent finds any content, and otherwise Idle. The first condition that
 * matches wins.
 */
using System.Linq;

using RalmeDor.Core.Obdemex.Models;
using RalmeDor.App.ObdemexCanvas.Views;

namespace RalmeDor.App.ObdemexCanvas.Visuals
{
    public static class ObdemexCardVisualStateMapper
    {
        public static ObdemexCardGlowState ResolveGlowState(
            ObdemexCardData? data,
            bool isSelected,
            bool isSwapMode)
        {
            if (data == null)
            {
                return ObdemexCardGlowState.Idle;
            }

            // Rendering comes before every other check, so a selected card that is rendering shows
            // Rendering, not Ready.
            if (data.IsRendering)
            {
                return ObdemexCardGlowState.Rendering;
            }

            // Progress of 1.0 or more gives Completed even when the card is selected. Progress of
            // 0.99 falls through to the checks below.
            if (!data.IsRendering && data.RenderProgress >= 1.0d)
            {
                return ObdemexCardGlowState.Completed;
            }

            // Ready comes before Loaded, so a selected card with no content still shows Ready.
            if (isSwapMode || isSelected)
            {
                return ObdemexCardGlowState.Ready;
            }

            if (HasUsableContent(data))
            {
                return ObdemexCardGlowState.Loaded;
            }

            return ObdemexCardGlowState.Idle;
        }

        /// <summary>
        /// Checks the content fields in order and returns at the first one it finds. Strings that
        /// are only whitespace count as empty.
        /// </summary>
        private static bool HasUsableContent(ObdemexCardData data)
        {
            if (!string.IsNullOrWhiteSpace(data.MediaPath))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(data.ImagePath))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(data.Text))
            {
                return true;
            }

            if (data.ImagePaths != null &&
                data.ImagePaths.Any(p => !string.IsNullOrWhiteSpace(p)))
            {
                return true;
            }

            // A slide counts only if it is non-null, active, and has an image, a video or text. An
            // inactive slide with an image does not count.
            if (data.Slides != null &&
                data.Slides.Any(s =>
                    s != null &&
                    s.IsActive &&
                    (
                        !string.IsNullOrWhiteSpace(s.ImagePath) ||
                        !string.IsNullOrWhiteSpace(s.VideoPath) ||
                        !string.IsNullOrWhiteSpace(s.Text)
                    )))
            {
                return true;
            }

            // Ranking slots count just by being present, and their contents are not checked.
            if (data.RankingSlots != null && data.RankingSlots.Count > 0)
            {
                return true;
            }

            if (data.BeatMusic != null)
            {
                // Clip and image lists count when they have any entry, even a blank one. The
                // ImagePaths check above skips blank entries.
                if (!string.IsNullOrWhiteSpace(data.BeatMusic.MusicAudioPath) ||
                    data.BeatMusic.ClipPaths.Count > 0 ||
                    data.BeatMusic.ImagePaths.Count > 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
