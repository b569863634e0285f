/*
 * Works out how ready a story card is for transcript alignment and captions, and returns a
 * snapshot of texts and repair actions for the UI. Build first gathers facts: story text, video
 * source and narration readiness from StoryCardGuidanceRules, narration audio files that exist on
 * disk, the newest transcript JSON sidecar next to those files, and any SRT/VTT files next to the
 * final export. It fills the four status texts from those facts on their own. It then walks an
 * ordered chain of checks, and the first stage that fails sets the badge, headline, detail, repair
 * text and actions before returning. Freshness comes only from comparing file last-write times,
 * with a tolerance. The file system is read again on every Build call and nothing is cached
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Guidance;

/// <summary>
/// Defaults describe the state before any check has run. Build keeps all of them when story is
/// null. Every later branch overwrites the badge, headline, detail and repair text, but never
/// RepairHeadlineText.
/// </summary>
public sealed class StoryCardTranscriptReadinessSnapshot
{
    public string BadgeText { get; set; } = "Waiting";

    public string BadgeAccentBrush { get; set; } = "#FFFFD27A";

    public string HeadlineText { get; set; } =
        "Transcript readiness not checked yet.";

    public string DetailText { get; set; } =
        "The card still needs a real narration source before transcript or captions can be trusted.";

    public string VoiceTruthText { get; set; } =
        "Voice timing is not locked yet.";

    public string TranscriptStatusText { get; set; } =
        "No transcript alignment is available yet.";

    public string AlignmentStatusText { get; set; } =
        "The app still needs one trustworthy narration pass.";

    public string CaptionsStatusText { get; set; } =
        "Caption sidecars appear next to the final export.";

    public string RepairHeadlineText { get; set; } = "Best next fix";

    public string RepairText { get; set; } =
        "Lock the narration first so transcript and captions have a real timing owner.";

    /// <summary>
    /// In every path through Build, the first action added is the only one with IsPrimary true, so
    /// index 0 is always the primary action.
    /// </summary>
    public List<StoryCardRepairAction> Actions { get; set; } = new();
}

/// <summary>
/// Holds no state, and every helper is static, so one instance can serve any number of cards.
/// </summary>
public sealed class StoryCardTranscriptReadinessBuilder
{
    /// <summary>
    /// The checks run in a fixed order: finished-video mode, story text, narration, transcript
    /// present, transcript fresh, export present, captions present, captions fresh. Each stage
    /// assumes all earlier ones passed. Example: story text exists, narration is ready, and a
    /// transcript sidecar was written after the audio, but the card's OutputPath is blank. The
    /// chain then stops at the "Aligned" branch with "Open export" as the primary action.
    /// </summary>
    public StoryCardTranscriptReadinessSnapshot Build(ObdemexCardData? card, VideoStoryCardData? story)
    {
        var result = new StoryCardTranscriptReadinessSnapshot();

        if (story is null)
        {
            result.Actions.Add(BuildAction("✎", "Open story", "Start with the story text so the narration can exist at all.", "open_story", true));
            return result;
        }

        var hasVideoSource = StoryCardGuidanceRules.HasVideoSource(card, story, requireExistingFiles: false);
        var hasStoryText = StoryCardGuidanceRules.HasStoryText(story);
        var narrationReady = StoryCardGuidanceRules.HasNarrationReady(story);

        // The candidate iterator checks File.Exists lazily, so it is materialized once. The
        // sidecar search and FirstOrDefault then see the same list and don't probe the disk twice.
        var audioCandidates = ResolveNarrationAudioCandidates(story).ToList();
        var transcript = ResolveNewestTranscriptSidecar(audioCandidates);
        var hasTranscript = transcript is not null;
        // This is false whenever no sidecar was found, so the later branches can rely on it
        // without their own null check.
        var transcriptFresh = hasTranscript && transcript!.IsFresh;
        // A line counts as timed only above 0.01 seconds. For example, a stored duration of 0.005
        // does not count, so near-zero placeholder values don't look like real timing.
        var hasLineTiming = story.GetNarrationLines().Any(x => x.DurationSeconds > 0.01);
        // A stale OutputPath that points to a deleted file becomes null here. Everything below
        // then treats the card as never exported.
        var outputPath = !string.IsNullOrWhiteSpace(card?.OutputPath) && File.Exists(card!.OutputPath)
            ? card!.OutputPath
            : null;
        var captions = ResolveCaptionState(outputPath);

        // The status texts are set before the branching, so they are filled in on every return
        // below, including the early ones.
        result.VoiceTruthText = ResolveVoiceTruthText(story, narrationReady, audioCandidates.FirstOrDefault(), hasLineTiming);
        result.TranscriptStatusText = ResolveTranscriptStatusText(narrationReady, transcript, hasLineTiming);
        result.AlignmentStatusText = ResolveAlignmentText(narrationReady, hasTranscript, transcriptFresh, hasLineTiming, captions);
        result.CaptionsStatusText = ResolveCaptionText(outputPath, captions);

        // This is checked before the "Story first" branch. A card with a video source but no story
        // text therefore never gets the story-first badge. Only the badge text depends on
        // narrationReady.
        if (!hasStoryText && hasVideoSource)
        {
            result.BadgeText = narrationReady ? "Video sound" : "Voice optional";
            result.BadgeAccentBrush = "#FF7FD6FF";
            result.HeadlineText = "Finished-video mode does not require story text.";
            result.DetailText = "Keep original video sound, add custom narration, or render without narration. Transcript alignment is optional for this workflow.";
            result.RepairText = "Open Scene Director for visual polish, or add custom narration only if this video needs a voice layer.";
            result.Actions.Add(BuildAction("✦", "Open Scene Director", "Polish the real video timeline with effects and final motion.", "open_scene_director", true));
            result.Actions.Add(BuildAction("🎙", "Open voice", "Add custom narration only when this video needs it.", "open_voice", false));
            return result;
        }

        if (!hasStoryText)
        {
            result.BadgeText = "Story first";
            result.BadgeAccentBrush = "#FFFFD27A";
            result.HeadlineText = "Transcript readiness waits for the story text first.";
            result.DetailText = "Without real story lines, there is nothing useful to narrate, align, or caption.";
            result.RepairText = "Write the story first so voice timing and captions have something real to follow.";
            result.Actions.Add(BuildAction("✎", "Open story", "Write the hook and lines first.", "open_story", true));
            return result;
        }

        // Reaching here means story text exists. Whether a video source exists decides the
        // wording, and it also decides whether the single action routes to open_voice or
        // open_narration.
        if (!narrationReady)
        {
            result.BadgeText = "Voice missing";
            result.BadgeAccentBrush = "#FFFF9F6B";
            result.HeadlineText = "Voice timing is still missing.";
            result.DetailText = hasVideoSource
                ? "This video can still render, but captions/transcript alignment need a narration source first."
                : "The short needs a real narration pass before transcript alignment or captions can be trusted.";
            result.RepairText = hasVideoSource
                ? "Add custom narration only if this finished video needs transcript/caption timing."
                : "Create the narration timing first.";
            result.Actions.Add(BuildAction("✦", hasVideoSource ? "Open voice" : "Create timing", hasVideoSource ? "Add custom narration only if needed." : "Create or lock the narration timing first.", hasVideoSource ? "open_voice" : "open_narration", true));
            return result;
        }

        // The export action is added as secondary only when an export file exists on disk.
        if (!hasTranscript)
        {
            result.BadgeText = "Voice ready";
            result.BadgeAccentBrush = "#FF7FD6FF";
            result.HeadlineText = "Voice timing is ready, but transcript alignment is still hidden.";
            result.DetailText = "The pace is already locked, but there is no visible transcript sidecar yet for creator-side checking.";
            result.RepairText = outputPath is null
                ? "Open voice timing once if you want transcript alignment to be visible before export."
                : "Open voice timing for transcript timing, then export again only if you also want fresh caption files.";
            result.Actions.Add(BuildAction("✦", "Create timing", "Run voice timing once so transcript alignment becomes visible.", "open_narration", true));
            if (outputPath is not null)
            {
                result.Actions.Add(BuildAction("▶", "Open export", "The final export exists, but transcript visibility still needs one timing pass.", "open_render", false));
            }
            return result;
        }

        // The transcript's freshness is judged against the audio file it was found next to, with a
        // 2-second tolerance set in ResolveNewestTranscriptSidecar.
        if (!transcriptFresh)
        {
            result.BadgeText = "Transcript needs refresh";
            result.BadgeAccentBrush = "#FFFFD27A";
            result.HeadlineText = "Transcript timing exists, but it looks older than the current narration audio.";
            result.DetailText = "The alignment file is there, but it no longer looks fully in sync with the current narration source.";
            result.RepairText = "Refresh narration timing once so the alignment matches the current voice again.";
            result.Actions.Add(BuildAction("↺", "Refresh timing", "Refresh narration timing once.", "open_narration", true));
            if (outputPath is not null)
            {
                result.Actions.Add(BuildAction("▶", "Open export", "Refresh captions after the timing looks correct again.", "open_render", false));
            }
            return result;
        }

        // From here on, the transcript exists and is fresh, so only the export and captions remain
        // to be checked.
        if (outputPath is null)
        {
            result.BadgeText = "Aligned";
            result.BadgeAccentBrush = "#FF7FE0B4";
            result.HeadlineText = "Transcript alignment is visible before export.";
            result.DetailText = "The narration timing looks good. Caption sidecars will appear next to the final export when you render.";
            result.RepairText = "When the preview feels right, export once to create the caption files next to the final video.";
            result.Actions.Add(BuildAction("▶", "Open export", "Render once to create the caption sidecars.", "open_render", true));
            result.Actions.Add(BuildAction("▷", "Review preview", "Check the pacing one more time before export.", "open_preview", false));
            return result;
        }

        // outputPath is non-null here, so captions came from a real export file. "Not existing"
        // therefore means neither an SRT nor a VTT file sits next to it.
        if (!captions.Exists)
        {
            result.BadgeText = "Captions missing";
            result.BadgeAccentBrush = "#FFFFB86B";
            result.HeadlineText = "The final video exists, but the caption sidecars are still missing.";
            result.DetailText = "Transcript alignment is ready, but no SRT or VTT file was found next to the current export.";
            result.RepairText = "Export again once so the final video gets its caption sidecars next to it.";
            result.Actions.Add(BuildAction("▶", "Open export", "Render once to create the caption files next to the final video.", "open_render", true));
            result.Actions.Add(BuildAction("▷", "Review preview", "Only export after the pacing still feels right.", "open_preview", false));
            return result;
        }

        if (!captions.IsFresh)
        {
            result.BadgeText = "Captions need refresh";
            result.BadgeAccentBrush = "#FFFFD27A";
            result.HeadlineText = "Caption files exist, but they look older than the current export.";
            result.DetailText = "The SRT/VTT files were found, but they no longer look fresh next to the current final video.";
            result.RepairText = "Export once more so the caption files catch up with the current final video.";
            result.Actions.Add(BuildAction("↺", "Refresh export", "Render once more to refresh the caption files.", "open_render", true));
            result.Actions.Add(BuildAction("▷", "Review preview", "Make one quick confidence pass before you export again.", "open_preview", false));
            return result;
        }

        // This is reached only when every earlier stage passed.
        result.BadgeText = "Ready";
        result.BadgeAccentBrush = "#FF7FE0B4";
        result.HeadlineText = "Transcript timing and caption sidecars both look ready.";
        result.DetailText = "Voice timing is visible, transcript alignment exists, and the export already has fresh caption files next to it.";
        result.RepairText = "Nothing urgent is missing here. Review the result and only re-export if you changed something important.";
        result.Actions.Add(BuildAction("▷", "Review preview", "Do one last confidence pass before you move on.", "open_preview", true));
        return result;
    }

    /// <summary>
    /// Picks the first source of pace that applies. First comes the first audio candidate, which is
    /// the custom narration file when it exists, otherwise the first line audio file. Then stored
    /// line timing, then a total duration above 0.25 seconds. For example, with no audio file, no
    /// line timing and a duration of 12.34, the text ends in "12.3s".
    /// </summary>
    private static string ResolveVoiceTruthText(
        VideoStoryCardData story,
        bool narrationReady,
        string? audioPath,
        bool lineTimingReady)
    {
        if (!narrationReady)
        {
            return "Voice timing is not locked yet.";
        }

        if (!string.IsNullOrWhiteSpace(audioPath))
        {
            return "Narration audio owns the pace • " + Path.GetFileName(audioPath);
        }

        if (lineTimingReady)
        {
            return "Stored line timing currently owns the pace.";
        }

        if (story.NarrationDurationSeconds > 0.25d)
        {
            return $"Narration duration currently owns the pace • {story.NarrationDurationSeconds:0.0}s";
        }

        return "Voice timing is locked, but the source path is not visible right now.";
    }

    /// <summary>
    /// The label and token summary come from the sidecar chosen as newest, so the text describes
    /// only that one file, even when several exist.
    /// </summary>
    private static string ResolveTranscriptStatusText(
        bool narrationReady,
        TranscriptSidecarInfo? transcript,
        bool lineTimingReady)
    {
        if (!narrationReady)
        {
            return "No transcript alignment is available until the narration exists.";
        }

        if (transcript is null)
        {
            return lineTimingReady
                ? "Line timing exists, but no transcript sidecar was found yet."
                : "No transcript sidecar was found yet.";
        }

        if (!transcript.IsFresh)
        {
            return transcript.Label + " exists, but it looks older than the current narration audio.";
        }

        return transcript.Label + " is ready • " + transcript.TokenSummary;
    }

    /// <summary>
    /// Follows the same order as Build's chain, so this line never reports a later stage as fine
    /// while an earlier one is missing.
    /// </summary>
    private static string ResolveAlignmentText(
        bool narrationReady,
        bool transcriptReady,
        bool transcriptFresh,
        bool lineTimingReady,
        CaptionState captions)
    {
        if (!narrationReady)
        {
            return "Lock the narration first so timing becomes trustworthy.";
        }

        if (!transcriptReady)
        {
            return lineTimingReady
                ? "Basic pacing exists, but creator-visible transcript alignment is still missing."
                : "Transcript alignment still needs one narration/timing pass.";
        }

        if (!transcriptFresh)
        {
            return "Transcript alignment exists, but it should be refreshed before you trust it.";
        }

        if (!captions.Exists)
        {
            return "Narration alignment is visible. Caption files will appear after the final export.";
        }

        if (!captions.IsFresh)
        {
            return "Narration alignment is visible, but the caption files should be refreshed for the current export.";
        }

        return "Narration alignment and export captions both look in sync.";
    }

    /// <summary>
    /// Build passes a path that is null or points to an existing file, so a blank value here means
    /// no export exists yet.
    /// </summary>
    private static string ResolveCaptionText(string? outputPath, CaptionState captions)
    {
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            return "Caption sidecars appear next to the final video after export.";
        }

        if (!captions.Exists)
        {
            return "No SRT or VTT file was found next to the current final video.";
        }

        if (!captions.IsFresh)
        {
            return captions.Label + " was found, but it looks older than the current export.";
        }

        return captions.Label + " is ready next to the final video.";
    }

    /// <summary>
    /// Yields the custom narration audio first, then line audio paths in story order. Only files
    /// that exist are yielded, and line paths are de-duplicated ignoring case. For example, lines
    /// pointing to "Take.wav" and "take.WAV" yield only the first spelling.
    /// </summary>
    private static IEnumerable<string> ResolveNarrationAudioCandidates(VideoStoryCardData story)
    {
        if (!string.IsNullOrWhiteSpace(story.Audio?.CustomNarrationAudioPath) && File.Exists(story.Audio!.CustomNarrationAudioPath))
        {
            yield return story.Audio.CustomNarrationAudioPath!;
        }

        if (story.StoryLines is null)
        {
            yield break;
        }

        foreach (var path in story.StoryLines
                     .Where(x => !string.IsNullOrWhiteSpace(x?.VoiceAudioPath) && File.Exists(x!.VoiceAudioPath))
                     .Select(x => x!.VoiceAudioPath!)
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            yield return path;
        }
    }

    /// <summary>
    /// Checks every candidate sidecar of every audio file and keeps the one with the latest write
    /// time. Because the comparison is strict, a tie keeps the one found first, which favours the
    /// custom narration audio. The result is null when no candidate file exists.
    /// </summary>
    private static TranscriptSidecarInfo? ResolveNewestTranscriptSidecar(IEnumerable<string> audioCandidates)
    {
        TranscriptSidecarInfo? newest = null;

        foreach (var audioPath in audioCandidates)
        {
            foreach (var sidecar in EnumerateCandidateSidecars(audioPath))
            {
                if (!File.Exists(sidecar.Path))
                {
                    continue;
                }

                var info = new TranscriptSidecarInfo
                {
                    Path = sidecar.Path,
                    AudioPath = audioPath,
                    Label = sidecar.Label,
                    TokenSummary = TrySummarizeTranscript(sidecar.Path),
                    IsFresh = IsFreshComparedToSource(sidecar.Path, audioPath, toleranceSeconds: 2),
                    LastWriteUtc = File.GetLastWriteTimeUtc(sidecar.Path)
                };

                if (newest is null || info.LastWriteUtc > newest.LastWriteUtc)
                {
                    newest = info;
                }
            }
        }

        return newest;
    }

    /// <summary>
    /// Example: for "/clips/line1.wav" this yields line1.whisper.json, line1.words.json and
    /// line1.transcript.json, then line1.wav.whisper.json and line1.wav.words.json, and finally
    /// line1.wav.whisper.json built from the directory and file name.
    /// </summary>
    private static IEnumerable<(string Path, string Label)> EnumerateCandidateSidecars(string audioPath)
    {
        if (string.IsNullOrWhiteSpace(audioPath))
        {
            yield break;
        }

        // GetDirectoryName returns null for a root path, so the app's base directory is used to
        // build the stem in that case.
        var directory = Path.GetDirectoryName(audioPath) ?? AppDomain.CurrentDomain.BaseDirectory;
        var fileName = Path.GetFileName(audioPath);
        var stem = Path.Combine(directory, Path.GetFileNameWithoutExtension(audioPath));

        yield return (stem + ".whisper.json", "Whisper timing");
        yield return (stem + ".words.json", "Word timing");
        yield return (stem + ".transcript.json", "Transcript map");
        yield return (audioPath + ".whisper.json", "Whisper timing");
        yield return (audioPath + ".words.json", "Word timing");
        yield return (Path.Combine(directory, fileName + ".whisper.json"), "Whisper timing");
    }

    /// <summary>
    /// Expects a root object with a "segments" array, where each segment may hold a "words" array.
    /// For example, three segments with 4, 5 and 0 words give "9 words across 3 segments". Any
    /// exception, such as an unreadable file, invalid JSON or a root that is not an object, falls
    /// through to the generic text.
    /// </summary>
    private static string TrySummarizeTranscript(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var document = JsonDocument.Parse(stream);
            var root = document.RootElement;

            var segmentCount = root.TryGetProperty("segments", out var segments) && segments.ValueKind == JsonValueKind.Array
                ? segments.GetArrayLength()
                : 0;

            var wordCount = 0;
            // If "segments" is missing, the out value is a default element whose kind is
            // Undefined, so this check skips the word count instead of throwing.
            if (segments.ValueKind == JsonValueKind.Array)
            {
                foreach (var segment in segments.EnumerateArray())
                {
                    if (segment.TryGetProperty("words", out var words) && words.ValueKind == JsonValueKind.Array)
                    {
                        wordCount += words.GetArrayLength();
                    }
                }
            }

            if (wordCount > 0)
            {
                return $"{wordCount} words across {Math.Max(1, segmentCount)} segments";
            }

            if (segmentCount > 0)
            {
                return $"{segmentCount} aligned segments";
            }
        }
        catch
        {
        }

        return "alignment sidecar found";
    }

    /// <summary>
    /// Caption files must share the export's name with a .srt or .vtt extension. They count as
    /// fresh only if every file found is within 5 seconds of the export. For example, with the
    /// export written at 10:00:10, an SRT from 10:00:06 is fresh, but a VTT from 10:00:04 makes the
    /// whole state stale.
    /// </summary>
    private static CaptionState ResolveCaptionState(string? outputPath)
    {
        if (string.IsNullOrWhiteSpace(outputPath) || !File.Exists(outputPath))
        {
            return CaptionState.None();
        }

        var srt = Path.ChangeExtension(outputPath, ".srt");
        var vtt = Path.ChangeExtension(outputPath, ".vtt");
        var hasSrt = File.Exists(srt);
        var hasVtt = File.Exists(vtt);

        if (!hasSrt && !hasVtt)
        {
            return CaptionState.Missing();
        }

        var orderedSidecars = new List<string>();
        if (hasSrt) orderedSidecars.Add(srt);
        if (hasVtt) orderedSidecars.Add(vtt);

        var isFresh = orderedSidecars.All(path => IsFreshComparedToSource(path, outputPath, toleranceSeconds: 5));
        var label = hasSrt && hasVtt ? "SRT + VTT" : hasSrt ? "SRT" : "VTT";
        return new CaptionState(true, isFresh, label);
    }

    /// <summary>
    /// A sidecar counts as fresh when its last write is no more than toleranceSeconds before the
    /// source's last write. Any exception while reading the times reports not fresh.
    /// </summary>
    private static bool IsFreshComparedToSource(string sidecarPath, string sourcePath, int toleranceSeconds)
    {
        try
        {
            var sidecarUtc = File.GetLastWriteTimeUtc(sidecarPath);
            var sourceUtc = File.GetLastWriteTimeUtc(sourcePath);
            return sidecarUtc >= sourceUtc.AddSeconds(-toleranceSeconds);
        }
        catch
        {
            return false;
        }
    }

    private static StoryCardRepairAction BuildAction(
        string glyph,
        string title,
        string detail,
        string actionKey,
        bool primary)
    {
        return new StoryCardRepairAction
        {
            Glyph = glyph,
            Title = title,
            Detail = detail,
            ActionKey = actionKey,
            IsPrimary = primary
        };
    }

    /// <summary>
    /// Exists and IsFresh are both false and Label is empty whenever no export or no caption file
    /// exists. Callers check Exists before using Label.
    /// </summary>
    private readonly record struct CaptionState(bool Exists, bool IsFresh, string Label)
    {
        public static CaptionState None() => new(false, false, string.Empty);
        public static CaptionState Missing() => new(false, false, string.Empty);
    }

    /// <summary>
    /// AudioPath records which audio candidate the sidecar was matched to. LastWriteUtc is the
    /// value ResolveNewestTranscriptSidecar ranks on.
    /// </summary>
    private sealed class TranscriptSidecarInfo
    {
        public string Path { get; set; } = string.Empty;
        public string AudioPath { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string TokenSummary { get; set; } = string.Empty;
        public bool IsFresh { get; set; }
        public DateTime LastWriteUtc { get; set; }
    }
}
