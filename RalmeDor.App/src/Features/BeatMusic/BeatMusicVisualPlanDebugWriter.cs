/*
 * Writes a JSON snapshot of a beat-music card's visual plan to the package's debug folder, and
 * returns its path. The snapshot holds package timing and counts, plus one entry per local effect
 * event in the scene-director timeline, sorted by start time. Each entry records whether the
 * effect also appears among the projected render events, along with its string and numeric
 * parameters. The file is written to a temporary path and then moved into place. Any exception is
 * logged and gives an empty string instead of a path.
 */
using RalmeDor.App.Features.BeatMusic.RenderSafety;
using RalmeDor.Core.Obdemex;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.SceneDirector;
using System.IO;
using System.Text.Json;

namespace RalmeDor.App.Features.BeatMusic
{
    internal static class BeatMusicVisualPlanDebugWriter
    {
        /// <summary>
        /// Indented output keeps the debug file readable by hand.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        /// <summary>
        /// A caller can treat an empty return value as "no file written", because every failure
        /// path returns string.Empty.
        /// </summary>
        public static string Write(
            BeatMusicCardData data,
            BeatMusicRenderPackage package,
            VideoStoryCardData story)
        {
            try
            {
                string debugFolder = BeatMusicDebugPathResolver.ResolveDebugFolder(
                    package);
                Directory.CreateDirectory(debugFolder);

                string debugPath = Path.Combine(
                    debugFolder,
                    "beat_visual_plan.json");

                // These id sets let each timeline effect be checked in constant time for
                // membership in the projected render plan or the timeline. A missing plan or
                // director gives an empty set.
                HashSet<Guid> renderIds = story.SceneDirectorProjectedPlan?.RenderEvents
                    .OfType<SceneDirectorLocalEffectEvent>()
                    .Select(x => x.EventId)
                    .ToHashSet()
                    ?? [];

                // When SceneDirector is null, no effects are listed below either, so this set is
                // empty only when there is nothing to check.
                HashSet<Guid> timelineIds = story.SceneDirector?.Events
                    .OfType<SceneDirectorLocalEffectEvent>()
                    .Select(x => x.EventId)
                    .ToHashSet()
                    ?? [];

                // Anonymous members serialize under their own names, so renaming a property
                // changes the JSON keys that readers of this file see.
                var payload = new
                {
                    SchemaVersion = "RalmeDor.BeatMusic.VisualPlan",
                    ProjectionVersion = 1,

                    CardId = package.CardId,
                    GeneratedAtUtc = DateTime.UtcNow,

                    BeatMusicDebugPackagePath = package.DebugJsonPath,
                    BaseTimingMapPath = story.SceneDirectorBasePreviewTimingMapPath,

                    TargetDurationSeconds = package.TargetDurationSeconds,
                    MusicSegmentStartSeconds = package.MusicSegmentStartSeconds,
                    MusicSegmentEndSeconds = package.MusicSegmentEndSeconds,

                    PrimaryMediaSlots = package.MediaSlots.Count,
                    EffectChips = data.EffectChips.Count,
                    EffectEvents = package.EffectEvents.Count,

                    TimelineEventCount = story.SceneDirector?.Events.Count ?? 0,
                    RenderEventCount = story.SceneDirectorProjectedPlan?.RenderEventCount ?? 0,
                    HasCommittedSceneDirectorState = story.SceneDirectorCommitState?.HasCommittedSceneDirectorState == true,

                    Effects = (story.SceneDirector?.Events
                        .OfType<SceneDirectorLocalEffectEvent>()
                        ?? Enumerable.Empty<SceneDirectorLocalEffectEvent>())
                        .OrderBy(x => x.StartTimeSeconds)
                        .Select(x =>
                        {
                            // Times are rounded to three decimals with .NET's default
                            // midpoint-to-even rule. Duration is clamped at zero, so an event from
                            // 2.0 to 1.5 reports 0. InTimeline also requires committed
                            // scene-director state. CommittedForCompiler repeats the
                            // InRenderEvents test.
                            return new
                            {
                                EventId = x.EventId,
                                Label = x.Label,
                                EffectId = x.EffectId,
                                ToyId = x.ToyId,

                                StartTimeSeconds = Math.Round(x.StartTimeSeconds, 3),
                                EndTimeSeconds = Math.Round(x.EndTimeSeconds, 3),
                                DurationSeconds = Math.Round(
                                    Math.Max(
                                        0.0,
                                        x.EndTimeSeconds - x.StartTimeSeconds), 3),

                                InRenderEvents = renderIds.Contains(x.EventId),

                                InTimeline = timelineIds.Contains(x.EventId)
                                    && story.SceneDirectorCommitState?.HasCommittedSceneDirectorState == true,

                                CommittedForCompiler = renderIds.Contains(x.EventId),

                                Origin = ReadString(x, "Origin"),

                                EvidenceRole = ReadString(x, "EvidenceRole"),
                                MatchedBeatKind = ReadString(x, "MatchedBeatKind"),
                                BeatEffectReason = ReadString(x, "BeatEffectReason"),
                                EvidenceReason = ReadString(x, "EvidenceReason"),
                                Intensity = ReadNumber(x, "Intensity"),
                                MatchConfidence = ReadNumber(x, "MatchConfidence"),
                                ClipMotionIntensity = ReadNumber(x, "ClipMotionIntensity"),
                                FlashRisk = ReadNumber(x, "FlashRisk"),

                                EffectFitScore = ReadNumber(x, "EffectFitScore"),
                                EffectSceneSupportScore = ReadNumber(x, "EffectSceneSupportScore"),
                                EffectQuotaPenalty = ReadNumber(x, "EffectQuotaPenalty"),
                                EffectFitFamily = ReadString(x, "EffectFitFamily"),
                                EffectFitReason = ReadString(x, "EffectFitReason")
                            };
                        })
                        .ToList()
                };

                // Serializing into a sibling ".tmp" file first means the existing JSON is only
                // replaced once a full new file exists.
                string jsonTemporaryPath = debugPath + ".tmp";

                File.WriteAllText(
                    jsonTemporaryPath,
                    JsonSerializer.Serialize(payload, JsonOptions));

                // File.Move without an overwrite flag throws when the target exists, so the old
                // file is deleted first. A failure between the delete and the move leaves only the
                // .tmp file.
                if (File.Exists(debugPath))
                {
                    File.Delete(debugPath);
                }

                File.Move(jsonTemporaryPath, debugPath);

                // The logged Effects value is the card's effect chip count, which can differ from
                // the number of entries in the Effects array.
                Serilog.Log.Information(
                    "[BEAT_VISUAL_PLAN_DEBUG_OK] Path={Path} Effects={Effects} RenderEvents={RenderEvents}",
                    debugPath,
                    data.EffectChips.Count,
                    story.SceneDirectorProjectedPlan?.RenderEventCount ?? 0);

                return debugPath;
            }
            catch (Exception ex)
            {
                // Exceptions from folder resolution, serialization or file I/O all end here. No
                // file path is returned, and a partly written .tmp file may remain.
                Serilog.Log.Warning(
                    ex,
                    "[BEAT_VISUAL_PLAN_DEBUG_FAIL] Card={CardId}",
                    package.CardId);

                return string.Empty;
            }
        }

        /// <summary>
        /// Missing string parameters serialize as empty strings rather than null, so consumers
        /// cannot tell a missing key from an empty value.
        /// </summary>
        private static string ReadString(
            SceneDirectorLocalEffectEvent local,
            string key)
        {
            return local.StringParams.TryGetValue(
                key,
                out string value)
                ? value
                : string.Empty;
        }

        /// <summary>
        /// Present values are rounded to three decimals, so 0.12345 becomes 0.123. A missing key
        /// reports 0.0, which looks the same as a stored zero.
        /// </summary>
        private static double ReadNumber(
            SceneDirectorLocalEffectEvent local,
            string key)
        {
            return local.NumericParams.TryGetValue(
                key,
                out double value)
                ? Math.Round(value, 3)
                : 0.0;
        }
    }
}
