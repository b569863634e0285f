/*
 * Finds what plays at a given timeline time: first the prepared media slot covering that instant,
 * then the scene-director video event tied to that slot. ResolvePreparedSlotAt supplies the slot
 * that ResolveVideoSegmentAt needs, and the segment lookup uses ReadProjectionString to match
 * stored raw segment ids. NormalizeRawVideoSegmentId turns a slot's raw id into a canonical GUID
 * string.
 */
using RalmeDor.App.Features.BeatMusic.BeatFxPro;
using RalmeDor.App.Features.BeatMusic.RenderSafety;
using RalmeDor.Core.Obdemex;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.SceneDirector;
using System.Text.Json;

namespace RalmeDor.App.Features.BeatMusic
{
    internal static partial class BeatMusicVideoStoryProjection
    {
        /// <summary>
        /// Both ends of the slot range are inclusive, so a time on a shared boundary matches both
        /// slots. Ties go to video slots first, then "Clip" kinds, then the longest slot. For
        /// example, an image slot of 4 s and a video slot of 2 s that both cover 3.0 s give the
        /// video slot. Returns null when no slot covers the time.
        /// </summary>
        private static BeatMusicPreparedMediaSlot ResolvePreparedSlotAt(
            BeatMusicRenderPackage package,
            double timeSeconds)
        {
            return package.MediaSlots
                .Where(x =>
                    timeSeconds >= x.TimelineStartSeconds
                    && timeSeconds <= x.TimelineEndSeconds)
                .OrderByDescending(x => x.PreparedAsVideo == true ? 1 : 0)
                .ThenByDescending(x => string.Equals(
                    x.OriginalKind,
                    "Clip",
                    StringComparison.OrdinalIgnoreCase)
                    ? 1
                    : 0)
                .ThenByDescending(x => x.DurationSeconds)
                .FirstOrDefault();
        }

        private static SceneDirectorVideoEvent ResolveVideoSegmentAt(
            IReadOnlyList<SceneDirectorVideoEvent> videoSegments,
            double timeSeconds,
            BeatMusicPreparedMediaSlot preparedSlot)
        {
            // Only video-prepared slots have a video event, so image slots and a missing slot
            // return null.
            if (preparedSlot is null || !preparedSlot.PreparedAsVideo)
            {
                return null;
            }

            string rawVideoSegmentId = preparedSlot.RawVideoSegmentId;
            if (!string.IsNullOrWhiteSpace(rawVideoSegmentId))
            {
                // Matches on the event's stored RawVideoSegmentId metadata or on its EventId in
                // "D" form, ignoring case. It does not check time, and the first match in list
                // order wins.
                SceneDirectorVideoEvent exact = videoSegments.FirstOrDefault(x =>
                    string.Equals(
                        ReadProjectionString(x, "RawVideoSegmentId"),
                        rawVideoSegmentId,
                        StringComparison.OrdinalIgnoreCase)
                    || string.Equals(
                        x.EventId.ToString("D"),
                        rawVideoSegmentId,
                        StringComparison.OrdinalIgnoreCase));

                if (exact is not null)
                {
                    return exact;
                }
            }

            // Without an id match, it takes the events that contain the time and picks the one
            // starting nearest the slot start. With a slot start of 10.0, events starting at 9.5
            // and 10.2 give 10.2. Ties keep list order.
            return videoSegments
                .Where(x => timeSeconds >= x.StartTimeSeconds && timeSeconds <= x.EndTimeSeconds)
                .OrderBy(x => Math.Abs(x.StartTimeSeconds - preparedSlot.TimelineStartSeconds))
                .FirstOrDefault();
        }

        private static string NormalizeRawVideoSegmentId(
            BeatMusicPreparedMediaSlot slot,
            int index)
        {
            // A parseable id is rewritten in hyphenated "D" form. Any other input, including null,
            // gets a fresh random GUID, so repeated calls differ.
            if (Guid.TryParse(slot.RawVideoSegmentId, out Guid parsed))
            {
                return parsed.ToString("D");
            }

            string generated = Guid.NewGuid().ToString("D");
            return !string.IsNullOrWhiteSpace(generated)
                ? generated
                : Guid.NewGuid().ToString("D");
        }

        /// <summary>
        /// A missing key yields an empty string, so the non-blank id comparison above can never
        /// match an event without that key.
        /// </summary>
        private static string ReadProjectionString(SceneDirectorEventBase sceneEvent, string key)
        {
            return sceneEvent.ProjectionStringMetadata.TryGetValue(key, out string value)
                ? value
                : string.Empty;
        }
    }
}
