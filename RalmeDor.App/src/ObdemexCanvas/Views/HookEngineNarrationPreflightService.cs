/*
 * Makes sure a story card has playable narration audio and can also build a timing map for it.
 * EnsureNarrationAsync first tries to reuse an active custom audio file or audio already recorded
 * on the narration lines. Only if neither works does it build the story text, apply the voice
 * preset and inline directives, and call the TTS service. Whichever audio is used is written back
 * onto every narration line, and a valid duration is written onto the story, so a later call finds
 * it again. EnsureNarrationWithTimingAsync runs that step, then transcribes the audio and passes
 * lines, word timings and cues to the timing analysis.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using RalmeDor.Core.Helpers;
using RalmeDor.Core.Obdemex.Enums;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.Services.TTS;
using RalmeDor.App.Features.Story.Timing;
using RalmeDor.App.Integrations.Transcription;

namespace RalmeDor.App.ObdemexCanvas.Views;

public sealed class HookEngineNarrationPreflightService
{
    /// <summary>
    /// The helpers are created per service instance and kept for its lifetime; only the logger is
    /// shared across instances.
    /// </summary>
    private readonly NarrationTimingAnalysisService _timing = new();
    private readonly StoryCueExtractor _cueExtractor = new();
    private readonly NarrationZoneExtractor _zoneExtractor = new();
    private static readonly ILogger Log = Serilog.Log.ForContext<HookEngineNarrationPreflightService>();
    private readonly WhisperTranscriptionBridge _transcription = new();

    /// <summary>
    /// NeedsSetup comes only from the TTS result and is false on every success. AudioPath can be
    /// set on a failed result, so callers can log the file that was produced.
    /// </summary>
    public async Task<(bool Success, bool NeedsSetup, string? AudioPath, double DurationSeconds, string Message)> EnsureNarrationAsync(
        VideoStoryCardData? story,
        CancellationToken ct)
    {
        if (story is null)
            return (false, false, null, 0, "StoryCard missing.");

        // Reuse is checked before the text, so an active custom file works even when the story has
        // no narration text.
        if (TryResolveReusableNarrationAudio(story, out var reusableAudioPath, out var reusableDurationSeconds, out var reuseMessage))
        {
            // Persisting also covers custom audio, so every line ends up pointing at the reused
            // file and the story duration follows its probed length.
            PersistReusableNarrationAudio(story, reusableAudioPath!, reusableDurationSeconds);
            return (true, false, reusableAudioPath, reusableDurationSeconds, reuseMessage);
        }

        var text = BuildNarrationText(story);
        if (string.IsNullOrWhiteSpace(text))
        {
            return (
                false,
                false,
                null,
                0,
                "No narration text found. Add story text for AI narration, or enable custom story audio.");
        }

        // A missing audio section or preset key becomes an empty key. The preprocessor splits the
        // text into a display version and a TTS version, and its voice settings are merged over
        // the preset; the emotion flag tells the merge whether the text set an emotion.
        var voiceOverride = StoryVoicePresetRegistry.ResolveOverrideOrNull(story.Audio?.NarrationPresetKey ?? string.Empty);
        var directiveResult = StoryTtsDirectivePreprocessor.Preprocess(text);
        var effectiveVoiceOverride = StoryVoicePresetRegistry.MergePresetWithDirectives(
            voiceOverride,
            directiveResult.VoiceSettingsOverride,
            directiveResult.EmotionDirectiveSpecified);
        var result = await TTSService.GenerateForSingleCardAsync(
                directiveResult.DisplayText,
                onLog: null,
                onProgress: null,
                ttsOverride: directiveResult.TtsText,
                voiceSettingsOverride: effectiveVoiceOverride,
                cancellationToken: ct)
            .ConfigureAwait(false);

        // A success flag alone is not enough: the file must exist on disk before it is probed or
        // persisted.
        if (!result.Success || string.IsNullOrWhiteSpace(result.AudioPath) || !File.Exists(result.AudioPath))
        {
            Log.Warning("[HOOK_TTS_PREFLIGHT_FAIL] Success={Success} NeedsSetup={NeedsSetup} Path={Path}", result.Success, result.NeedsSetup, result.AudioPath);
            return (
                false,
                result.NeedsSetup,
                result.AudioPath,
                0,
                result.NeedsSetup ? "TTS needs setup." : "TTS generation failed.");
        }

        // The probed length wins over the length TTS reports. The reported value is used only when
        // probing returns 0, for example when the probe throws or reads 0.04 s.
        var probed = ProbeAudioDurationSecondsSafe(result.AudioPath!);
        if (probed <= 0.05)
            probed = result.DurationSeconds;

        if (probed <= 0.05)
        {
            Log.Warning("[HOOK_TTS_PREFLIGHT_DURATION_INVALID] Path={Path} Duration={Duration:F3}s", result.AudioPath, probed);
            return (
                false,
                result.NeedsSetup,
                result.AudioPath,
                0,
                "Narration audio duration is invalid.");
        }

        // Execution only reaches this line with a duration above 0.05 s, so the story's duration
        // and end time are always updated here.
        PersistReusableNarrationAudio(story, result.AudioPath!, probed);

        Log.Information("[HOOK_TTS_PREFLIGHT_OK] Path={Path} Duration={Duration:F3}s FromCache={FromCache}", result.AudioPath, probed, result.FromCache);
        return (true, false, result.AudioPath, probed, result.FromCache ? "Reused cached narration." : "Narration ready.");
    }

    /// <summary>
    /// Checks an active custom narration file first, then audio recorded on the narration lines. If
    /// an active custom file cannot be probed, the method returns false without looking at line
    /// audio, so the caller generates speech instead. The out values are reset first so they are
    /// defined on every false return.
    /// </summary>
    internal static bool TryResolveReusableNarrationAudio(
        VideoStoryCardData story,
        out string? audioPath,
        out double durationSeconds,
        out string message)
    {
        audioPath = null;
        durationSeconds = 0;
        message = string.Empty;

        // All three conditions must hold (flag set, path non-blank, file present); otherwise this
        // branch is skipped and line audio is considered.
        var customAudioPath = story.Audio?.UseCustomNarrationAudio == true &&
                              !string.IsNullOrWhiteSpace(story.Audio?.CustomNarrationAudioPath) &&
                              File.Exists(story.Audio!.CustomNarrationAudioPath!)
            ? story.Audio.CustomNarrationAudioPath
            : null;

        if (!string.IsNullOrWhiteSpace(customAudioPath))
        {
            var probedCustom = ProbeAudioDurationSecondsSafe(customAudioPath);
            if (probedCustom <= 0.05)
            {
                Log.Warning("[HOOK_TTS_PREFLIGHT_CUSTOM_INVALID] Path={Path} Fix=Choose a valid narration audio file that can be probed.", customAudioPath);
                return false;
            }

            Log.Information("[HOOK_TTS_PREFLIGHT_CUSTOM_OK] Path={Path} Duration={Duration:F3}s", customAudioPath, probedCustom);
            audioPath = customAudioPath;
            durationSeconds = probedCustom;
            // The text only chooses the message; a story with empty text still succeeds here.
            message = string.IsNullOrWhiteSpace(BuildNarrationText(story))
                ? "Using custom narration. Story text is empty; duration-only timing may be used."
                : "Using custom narration.";
            return true;
        }

        // Only the first existing path, in line order, is reused; if the lines point at different
        // files, the others are dropped and overwritten by the persist step. A saved but inactive
        // custom narration file left on the lines is never reused, so speech is generated again.
        var inactiveCustomPath = story.Audio?.UseCustomNarrationAudio == true ? null : story.Audio?.CustomNarrationAudioPath;
        var cachedPath = story.GetNarrationLines()
            .Select(x => x.VoiceAudioPath)
            .Where(x => !string.IsNullOrWhiteSpace(x) && File.Exists(x!) &&
                        !string.Equals(x, inactiveCustomPath, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

        if (string.IsNullOrWhiteSpace(cachedPath))
            return false;

        // A cached file that exists but probes to 0 rejects reuse outright; later distinct paths
        // are not tried.
        var cachedDuration = ProbeAudioDurationSecondsSafe(cachedPath);
        if (cachedDuration <= 0.05)
        {
            Log.Warning("[HOOK_TTS_PREFLIGHT_REUSE_INVALID] Path={Path} Fix=Regenerate narration or remove the stale cached audio path.", cachedPath);
            return false;
        }

        Log.Information("[HOOK_TTS_PREFLIGHT_REUSE_OK] Path={Path} Duration={Duration:F3}s", cachedPath, cachedDuration);
        audioPath = cachedPath;
        durationSeconds = cachedDuration;
        message = "Reused existing narration audio.";
        return true;
    }

    /// <summary>
    /// Duration fields are left untouched for durations of 0.05 s or less, so a bad duration never
    /// replaces an earlier valid one. The line paths are still overwritten.
    /// </summary>
    private static void PersistReusableNarrationAudio(
        VideoStoryCardData story,
        string audioPath,
        double durationSeconds)
    {
        if (story is null || string.IsNullOrWhiteSpace(audioPath) || !File.Exists(audioPath))
            return;

        foreach (var line in story.GetNarrationLines())
        {
            line.VoiceAudioPath = audioPath;
        }

        if (durationSeconds > 0.05)
        {
            story.NarrationDurationSeconds = durationSeconds;
            story.StoryEndSeconds = durationSeconds;
        }
    }

    /// <summary>
    /// Audio failure is returned as failure with no map, but timing failure is not. If anything in
    /// the try block throws, cancellation included, Success stays true with a null map and a note
    /// appended to the message. Callers must therefore handle a successful result without a
    /// TimingMap.
    /// </summary>
    public async Task<(bool Success, bool NeedsSetup, string? AudioPath, double DurationSeconds, NarrationTimingMap? TimingMap, string Message)> EnsureNarrationWithTimingAsync(
        VideoStoryCardData? story,
        CancellationToken ct)
    {
        var preflight = await EnsureNarrationAsync(story, ct).ConfigureAwait(false);
        if (!preflight.Success)
        {
            return (
                false,
                preflight.NeedsSetup,
                preflight.AudioPath,
                preflight.DurationSeconds,
                null,
                preflight.Message);
        }

        try
        {
            // The story is non-null here because the preflight fails on a null story.
            var text = BuildNarrationText(story!);

            WhisperTranscriptionResult? transcription = null;
            if (!string.IsNullOrWhiteSpace(preflight.AudioPath) && File.Exists(preflight.AudioPath))
            {
                Log.Information("[HOOK_TTS_PREFLIGHT_TRANSCRIPTION_START] AudioPath={Path} Duration={Duration:F3}s TextLength={TextLength}",
                    preflight.AudioPath, preflight.DurationSeconds, text.Length);
                // A null result means no usable transcription. The log labels it
                // HeuristicFallback, and the request then gets no word timings and an empty timing
                // source.
                transcription = await _transcription.TryGetTimingAsync(preflight.AudioPath, text, ct).ConfigureAwait(false);
                Log.Information("[HOOK_TTS_PREFLIGHT_TRANSCRIPTION_RESULT] AudioPath={Path} Success={Success} Source={Source} Segments={SegmentCount} Words={WordCount}",
                    preflight.AudioPath,
                    transcription is not null,
                    transcription?.SourceSummary ?? "HeuristicFallback",
                    transcription?.Segments?.Count ?? 0,
                    transcription?.Words?.Count ?? 0);
            }
            else
            {
                Log.Warning("[HOOK_TTS_PREFLIGHT_TRANSCRIPTION_SKIPPED] AudioPath={Path} Reason=MissingAudioFile", preflight.AudioPath ?? "<null>");
            }

            // This uses the same three conditions as the custom-file test in
            // TryResolveReusableNarrationAudio, read again from the story.
            var usingCustomAudio = story?.Audio?.UseCustomNarrationAudio == true &&
                                  !string.IsNullOrWhiteSpace(story.Audio.CustomNarrationAudioPath) &&
                                  File.Exists(story.Audio.CustomNarrationAudioPath!);
            // A word counts as reliable only with non-blank text and an end after its start.
            // BuildTimingRequest applies the same test to decide whether lines get fixed fallback
            // timing.
            var reliableWords = transcription?.Words is not null &&
                                transcription.Words.Any(x => !string.IsNullOrWhiteSpace(x.Text) && x.EndSeconds > x.StartSeconds);
            if (usingCustomAudio && !reliableWords)
            {
                Log.Warning("[HOOK_TTS_PREFLIGHT_CUSTOM_AUDIO_BEST_EFFORT] AudioPath={Path} Reason=NoReliableWhisperWords Action=UseDurationOnlyTiming Warning=MusicOrUnclearSpeechNotGuaranteed",
                    preflight.AudioPath ?? "<null>");
            }

            var request = BuildTimingRequest(story!, preflight.AudioPath, preflight.DurationSeconds, transcription);
            var timing = _timing.Analyze(request);

            Log.Information("[HOOK_TTS_PREFLIGHT_TIMING_READY] AudioPath={Path} Duration={Duration:F3}s Source={Source} Sentences={SentenceCount} Words={WordCount}",
                preflight.AudioPath ?? "<null>",
                preflight.DurationSeconds,
                request.ExternalTimingSource ?? string.Empty,
                timing?.Sentences?.Count ?? 0,
                timing?.Words?.Count ?? 0);

            // The extra note is added only for custom audio. Generated speech without reliable
            // words gets the plain message, even though its lines then use duration-based timing.
            var durationOnlyWarning = usingCustomAudio && !reliableWords
                ? preflight.Message + " No reliable speech timing detected; using duration-only best effort."
                : preflight.Message;

            return (true, preflight.NeedsSetup, preflight.AudioPath, preflight.DurationSeconds, timing, durationOnlyWarning);
        }
        catch (Exception ex)
        {
            Log.Warning(ex,
                "[HOOK_TTS_PREFLIGHT_TIMING_FAIL] StoryHash={StoryHash} AudioPath={Path} Fix=Inspect WhisperTranscriptionBridge path resolution and fallback source.",
                story?.GetHashCode() ?? 0,
                preflight.AudioPath ?? "<null>");

            return (true, preflight.NeedsSetup, preflight.AudioPath, preflight.DurationSeconds, null,
                preflight.Message + " Timing map fallback used.");
        }
    }

    private NarrationTimingAnalysisRequest BuildTimingRequest(
        VideoStoryCardData story,
        string? audioPath,
        double durationSeconds,
        WhisperTranscriptionResult? transcription)
    {
        var lines = story.GetNarrationLines();
        var text = BuildNarrationText(story);
        var request = new NarrationTimingAnalysisRequest
        {
            SourceText = text,
            AudioPath = audioPath ?? string.Empty,
            DurationSeconds = durationSeconds,
            ExternalTimingSource = transcription?.SourceSummary ?? string.Empty
        };

        // If reliable words exist, lines are sent with no timing at all. Otherwise each line's
        // stored duration is scaled so that the valid lines together fill the audio length.
        var hasReliableWhisperWords = transcription?.Words?.Any(x =>
            !string.IsNullOrWhiteSpace(x.Text) && x.EndSeconds > x.StartSeconds) == true;
        double cursor = 0;
        var allowStaticLineFallback = !hasReliableWhisperWords;
        var validDurationLines = allowStaticLineFallback && lines.Any(x => x.DurationSeconds > 0.01);
        var totalValidLineDurations = allowStaticLineFallback
            ? lines.Sum(x => x.DurationSeconds > 0.01 ? x.DurationSeconds : 0)
            : 0;
        // Example: lines of 2, 3 and 5 s (total 10) with 12 s of audio give a scale of 1.2 and
        // spans 0–2.4, 2.4–6.0 and 6.0–12.0. Lines of 0.01 s or less are left out of the total and
        // the layout. With no valid lines the scale stays 1.
        var scale = validDurationLines && totalValidLineDurations > 0.01
            ? durationSeconds / totalValidLineDurations
            : 1;

        foreach (var line in lines)
        {
            var fallbackDuration = allowStaticLineFallback && line.DurationSeconds > 0.01
                ? line.DurationSeconds * scale
                : (double?)null;

            double? start = null;
            double? end = null;

            if (fallbackDuration.HasValue)
            {
                start = cursor;
                // Each span is at least 0.18 s and is clamped to the audio end. A scaled 0.1 s
                // line starting at 4.0 becomes 4.0–4.18. Once the cursor reaches the end, later
                // lines get zero-length spans there.
                end = Math.Min(durationSeconds, cursor + Math.Max(0.18, fallbackDuration.Value));
                cursor = end.Value;
            }

            // Lines without fallback timing still get an entry, so the count and order match
            // GetNarrationLines.
            request.Lines.Add(new NarrationTimingLineInput
            {
                Text = (line.Text ?? string.Empty).Trim(),
                DurationSeconds = fallbackDuration,
                StartSeconds = start,
                EndSeconds = end,
                RoleHint = MapRole(line.Role)
            });
        }

        if (transcription?.Words is not null)
        {
            // This uses the same filter as the reliability test; emphasis is always sent as 0.
            foreach (var word in transcription.Words.Where(x => !string.IsNullOrWhiteSpace(x.Text) && x.EndSeconds > x.StartSeconds))
            {
                request.WordTimings.Add(new NarrationWordTiming
                {
                    Text = word.Text,
                    StartSeconds = word.StartSeconds,
                    EndSeconds = word.EndSeconds,
                    Confidence = word.Confidence,
                    EmphasisScore = 0
                });
            }
        }

        // Cues are built against the final audio duration, and the semantic type is sent as its
        // enum name.
        var cues = _cueExtractor.Extract(story, durationSeconds);
        foreach (var cue in cues)
        {
            request.Cues.Add(new NarrationTimingCueInput
            {
                Text = cue.Text ?? string.Empty,
                CueType = cue.SemanticType.ToString(),
                StartSeconds = cue.StartSeconds,
                EndSeconds = cue.EndSeconds,
                ImportanceScore = cue.ImportanceScore
            });
        }

        _zoneExtractor.Extract(story, durationSeconds, cues);

        return request;
    }

    /// <summary>
    /// Lines are ordered by OrderIndex, trimmed, stripped of blanks and joined with a blank line
    /// between them. If only blank lines exist the result is empty, which EnsureNarrationAsync
    /// treats as no text. The same text feeds TTS, transcription and the timing request.
    /// </summary>
    private static string BuildNarrationText(VideoStoryCardData story)
    {
        var lines = story.EnumerateValidLines()
            .OrderBy(x => x.OrderIndex)
            .Select(x => (x.Text ?? string.Empty).Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();

        return string.Join("\n\n", lines);
    }

    /// <summary>
    /// Only Hook and Body map by name; every other role value becomes Story.
    /// </summary>
    private static NarrationSentenceRole MapRole(VideoStoryLineRole role)
    {
        return role switch
        {
            VideoStoryLineRole.Hook => NarrationSentenceRole.Hook,
            VideoStoryLineRole.Body => NarrationSentenceRole.Body,
            _ => NarrationSentenceRole.Story
        };
    }

    /// <summary>
    /// Missing files, probe errors and durations of 0.05 s or less all become 0, so callers need
    /// only one check against 0.05. Errors are logged, not thrown.
    /// </summary>
    private static double ProbeAudioDurationSecondsSafe(string audioPath)
    {
        if (string.IsNullOrWhiteSpace(audioPath) || !File.Exists(audioPath))
            return 0;

        try
        {
            var duration = FfmpegHelper.ProbeAudioDurationSeconds(audioPath);
            return duration > 0.05 ? duration : 0;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[HOOK_TTS_PREFLIGHT_PROBE_FAIL] Path={Path}", audioPath);
            return 0;
        }
    }
}
