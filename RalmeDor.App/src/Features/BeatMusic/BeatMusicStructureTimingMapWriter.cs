/*
 * Turns the package's usable media slots into a timing map, writes it as indented JSON into the
 * package's debug folder and points the story card at it. Slots become nodes in timeline order,
 * and each adjacent pair of nodes gets one boundary. After the write, the story gets the map path,
 * a cleared preview path, a stale flag, a summary and a fingerprint. Exceptions raised inside the
 * main try block are logged as warnings and leave the story unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Serilog;
using RalmeDor.App.Features.BeatMusic.RenderSafety;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatMusicStructureTimingMapWriter
{
    private static readonly ILogger Log = Serilog.Log.ForContext("Component", "BeatMusicStructureTimingMapWriter");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static void WriteAndApply(BeatMusicRenderPackage package, VideoStoryCardData story)
    {
        if (package == null || story == null)
        {
            return;
        }

        // Drops null slots, slots of 1 ms or less and slots whose render file is missing, then
        // sorts by start and breaks ties by end.
        var slots = package.MediaSlots?
            .Where(x => x != null && x.DurationSeconds > 0.001 && File.Exists(x.RenderPath))
            .OrderBy(x => x.TimelineStartSeconds)
            .ThenBy(x => x.TimelineEndSeconds)
            .ToList();
        // At least two slots are required so the map has at least one boundary.
        if (slots == null || slots.Count < 2)
        {
            Log.Warning("[BEAT_STRUCTURE_TIMING_MAP_SKIP] Reason=NotEnoughSlots Slots={Slots}", slots?.Count ?? 0);
            return;
        }

        try
        {
            var debugFolder = BeatMusicDebugPathResolver.ResolveDebugFolder(package);
            Directory.CreateDirectory(debugFolder);
            var timingPath = Path.Combine(debugFolder, "beat_structure_base.timing.json");
            var previewPath = timingPath; // compatibility path name; no special video is rendered here.

            var timingMap = new SceneDirectorBasePreviewTimingMap
            {
                CardId = package.CardId,
                PreviewPath = previewPath,
                GeneratedAtUtc = DateTime.UtcNow,
                TotalDurationSeconds = Math.Max(0.001, package.TargetDurationSeconds)
            };

            for (var i = 0; i < slots.Count; i++)
            {
                var slot = slots[i];
                // Start is clamped to zero and end is forced at least 1 ms past start. For
                // example, start -0.2 and end 0 become start 0, end 0.001 and duration 0.001.
                var start = Math.Max(0L, slot.TimelineStartSeconds);
                var end = Math.Max(start + 0.001, slot.TimelineEndSeconds);
                timingMap.Nodes.Add(new SceneDirectorBasePreviewNodeTiming
                {
                    OrderIndex = i,
                    Token = $"Node:{i}",
                    SlideId = slot.Label ?? $"BeatSlot{i + 1}",
                    SourcePath = slot.RenderPath,
                    StartSeconds = start,
                    EndSeconds = end,
                    DurationSeconds = Math.Max(0.001, end - start)
                });
            }

            // Nodes minus one boundaries are built, so three nodes give two. Each boundary sits at
            // the later node's start, so a gap or overlap with the earlier node's end is not
            // reflected.
            for (var i = 0; i < timingMap.Nodes.Count - 1; i++)
            {
                var previous = timingMap.Nodes[i];
                var next = timingMap.Nodes[i + 1];
                timingMap.Boundaries.Add(new SceneDirectorBasePreviewBoundaryTiming
                {
                    OrderIndex = i,
                    StartToken = previous.Token,
                    EndToken = next.Token,
                    BoundaryTimeSeconds = Math.Max(0.0, next.StartSeconds)
                });
            }

            File.WriteAllText(timingPath, JsonSerializer.Serialize(timingMap, JsonOptions));
            story.SceneDirectorBasePreviewTimingMapPath = timingPath;
            // The map path is set and the preview path is cleared, with freshness set to false.
            story.SceneDirectorBasePreviewPath = null;
            story.SceneDirectorBasePreviewFresh = false;
            story.SceneDirectorBasePreviewTimingSummary = $"Beat prepared structure: {timingMap.Nodes.Count} media nodes, {timingMap.Boundaries.Count} boundaries, {timingMap.TotalDurationSeconds:0.###}s.";
            story.SceneDirectorBasePreviewFingerprint = BuildFingerprint(package, timingMap.Nodes.Count, timingMap.Boundaries.Count);
            // The input fingerprint is set to the same value as the output fingerprint.
            story.SceneDirectorBasePreviewInputFingerprint = story.SceneDirectorBasePreviewFingerprint;

            Log.Information("[BEAT_STRUCTURE_TIMING_MAP_READY] Card={CardId} Path={Path} Nodes={Nodes} Boundaries={Boundaries} Duration={Duration:F3}s BaseMotion=Off Reason=AvoidLegacyPhaseCarrierLeak",
                package.CardId,
                timingPath,
                timingMap.Nodes.Count,
                timingMap.Boundaries.Count,
                timingMap.TotalDurationSeconds);
        }
        catch (Exception ex)
        {
            // The debug folder is resolved again here only for the log message.
            Log.Warning(ex, "[BEAT_STRUCTURE_TIMING_MAP_FAIL] Card={CardId} Folder={Folder}", package.CardId, BeatMusicDebugPathResolver.ResolveDebugFolder(package));
        }
    }

    private static string BuildFingerprint(BeatMusicRenderPackage package, int nodeCount, int boundaryCount)
    {
        // Only the audio file name enters the fingerprint. The prepared audio is preferred over
        // the original, and an empty name is used when neither path is set.
        var audio = Path.GetFileName(package.PreparedAudioPath ?? package.OriginalAudioPath ?? string.Empty);
        return $"beat-structure-v1|{package.CardId:N}|{package.VariantName}|{package.TargetDurationSeconds:0.###}|{package.MusicSegmentStartSeconds:0.###}|{nodeCount}|{boundaryCount}|{audio}";
    }
}
