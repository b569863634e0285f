using System.Globalization;
using System.Text.RegularExpressions;
using RalmeDor.Core.RenderEngineV2.Jobs;
using Serilog;

namespace RalmeDor.Core.Services.TTS;

/// <summary>
/// Sanitizes user-friendly bracket directives (like [emotion ...], [style 0.2], [pause 300ms])
/// out of TTS text before sending to TTS providers / subtitles.
///
/// This keeps tags out of audible output, while still allowing them to influence TTS delivery
/// (via gentle per-line voice_settings overrides).
/// </summary>
public static class StoryTtsDirectivePreprocessor
{
    private static ILogger Log => Serilog.Log.Logger.ForContext(typeof(StoryTtsDirectivePreprocessor));

    public sealed class Result
    {
        public string DisplayText { get; init; } = string.Empty;
        public string TtsText { get; init; } = string.Empty;

        // Pause tokens
        public int PauseTokenCount { get; init; }
        public int MaxPauseMsFound { get; init; }
        public int PauseClampedCount { get; init; }

        // Voice settings tags
        public int VoiceDirectiveCount { get; init; }
        public int VoiceDirectiveClampedCount { get; init; }
        public int VoiceDirectiveInvalidCount { get; init; }

        /// <summary>
        /// Invalid directives still count, so a line holding only a bad tag reports as sanitized.
        /// </summary>
        public bool WasSanitized => PauseTokenCount > 0 || VoiceDirectiveCount > 0;

        /// <summary>
        /// Per-line voice settings override, or null if no valid directives were found.
        /// </summary>
        public TtsVoiceSettingsOverride? VoiceSettingsOverride { get; init; }

        /// <summary>
        /// True if the user explicitly specified [emotion ...] or [emotion off] for this line.
        /// </summary>
        public bool EmotionDirectiveSpecified { get; init; }
    }


public static Result Preprocess(string text)
{
    text ??= string.Empty;

    // 1) Extract voice directives (remove them from the visible/TTS text)
    var voiceDirectives = 0;
    var voiceClamped = 0;
    var invalidCount = 0;
    var emotionSpecified = false;
    TtsVoiceSettingsOverride? voice = null;

    // Voice tags must be removed before pause parsing, and every match, valid or not, is replaced
    // with an empty string so no tag reaches the audio or subtitles.
    var withoutVoiceTags = VoiceDirectiveRegex.Replace(text, m =>
    {
        var key = (m.Groups["key"].Value ?? string.Empty).Trim().ToLowerInvariant();
        // Rest is everything up to the closing bracket, so "[styleX 0.2]" arrives as key "style"
        // and rest "X 0.2", which then fails numeric parsing.
        var rest = m.Groups["rest"].Value ?? string.Empty; // may be "" for [emotion]/[style]/[speed]

        voiceDirectives++;

        // For emotion: on/off directive
        if (key == "emotion")
        {
            var toggle = (rest ?? string.Empty).Trim().ToLowerInvariant();
            // If there's literally no rest text (e.g. "[emotion]" with nothing after), treat as invalid
            if (string.IsNullOrWhiteSpace(toggle))
            {
                invalidCount++;
                Log.Warning("[VS_TTS_EMOTION_TAG_INVALID] Value=<missing> Fix=Use [emotion on] or [emotion off]");
                return string.Empty;
            }
            
            // Parse on/off (or variants like true/false, 1/0)
            voice ??= new TtsVoiceSettingsOverride();
            // "auto" is accepted only for emotion, not for speaker_boost.
            if (toggle == "on" || toggle == "true" || toggle == "1" || toggle == "auto")
            {
                voice.EnableAutoStyle = true;
                emotionSpecified = true;
            }
            else if (toggle == "off" || toggle == "false" || toggle == "0")
            {
                voice.EnableAutoStyle = false;
                emotionSpecified = true;
            }
            else
            {
                // An unrecognised emotion value such as "rage" still creates an empty override
                // object, which is dropped later if nothing else sets a value.
                invalidCount++;
                Log.Warning("[VS_TTS_EMOTION_TAG_INVALID] Value={Value} Fix=Use [emotion on] or [emotion off]", toggle);
            }
            
            return string.Empty;
        }

        if (key == "speaker_boost")
        {
            var toggle = (rest ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(toggle))
            {
                invalidCount++;
                Log.Warning("[VS_TTS_SPEAKERBOOST_TAG_INVALID] Value=<missing> Fix=Use [speaker_boost on] or [speaker_boost off]");
                return string.Empty;
            }
            
            voice ??= new TtsVoiceSettingsOverride();
            if (toggle == "on" || toggle == "true" || toggle == "1")
            {
                voice.UseSpeakerBoost = true;
            }
            else if (toggle == "off" || toggle == "false" || toggle == "0")
            {
                voice.UseSpeakerBoost = false;
            }
            else
            {
                invalidCount++;
                Log.Warning("[VS_TTS_SPEAKERBOOST_TAG_INVALID] Value={Value} Fix=Use [speaker_boost on] or [speaker_boost off]", toggle);
            }
            
            return string.Empty;
        }
        // For numeric tags: requires a value
        var raw = (rest ?? string.Empty).Trim();

        // If there's absolutely no value, this is a missing value error
        if (string.IsNullOrWhiteSpace(raw))
        {
            invalidCount++;
            Log.Warning("[VS_TTS_VOICE_TAG_PARSE_FAIL] Key={Key} Value=<missing> Fix=Use numeric like 0.25", key);
            return string.Empty;
        }

        if (!double.TryParse(raw.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var val))
        {
            invalidCount++;
            Log.Warning("[VS_TTS_VOICE_TAG_PARSE_FAIL] Key={Key} Value={Value} Fix=Use numeric like 0.25", key, raw);
            return string.Empty;
        }

        // Accept 25 as 25% if user passes whole numbers. Speed is a multiplier, so a value such
        // as 1.08 stays as it is and only a value above 10 reads as a percentage.
        if (val > (key == "speed" ? 10.0 : 1.0) && val <= 100.0)
            val = val / 100.0;

        voice ??= new TtsVoiceSettingsOverride();

        // Counts a clamp only when the value moved by more than 0.0001, so rounding noise is not
        // reported.
        double NormalizeFloatClamp(string name, double raw, double min, double max)
        {
            var clamped = Math.Clamp(raw, min, max);
            if (Math.Abs(clamped - raw) > 0.0001)
                voiceClamped++;
            return clamped;
        }

        switch (key)
        {
            case "stability":
            {
                var clamped = NormalizeFloatClamp(key, val, 0.0, 1.0);
                voice.Stability = clamped;
                break;
            }
            case "similarity":
            {
                var clamped = NormalizeFloatClamp(key, val, 0.0, 1.0);
                voice.SimilarityBoost = clamped;
                break;
            }
            case "style":
            {
                var clamped = NormalizeFloatClamp(key, val, 0.0, 1.0);
                voice.Style = clamped;
                break;
            }
            case "speed":
            {
                // Allow 0.7 - 1.2 for clearly noticeable changes on cards
                var clamped = NormalizeFloatClamp(key, val, 0.7, 1.2);
                voice.Speed = clamped;
                break;
            }
            default:
                // Unreachable for the keys the regex allows, since emotion and speaker_boost
                // return earlier and the rest are handled above.
                invalidCount++;
                Log.Warning("[VS_TTS_VOICE_TAG_UNKNOWN] Key={Key} Value={Value}", key, raw);
                break;
        }

        return string.Empty;
    });

    if (voice != null)
    {
        // Only keep override if it has at least one effective setting.
        var hasAny = voice.EnableAutoStyle || voice.Stability.HasValue || voice.SimilarityBoost.HasValue || voice.Style.HasValue || voice.Speed.HasValue || voice.UseSpeakerBoost.HasValue;
        // An explicit [emotion off] leaves EnableAutoStyle false with nothing else set;
        // emotionSpecified keeps that override so it can switch off a preset's auto style.
        if (!hasAny && !emotionSpecified)
            voice = null;
    }

    // 2) Apply existing pause token preprocessor on the sanitized text
    var pauses = PauseTokenPreprocessor.Preprocess(withoutVoiceTags);

    // The summary is logged only when some tag or pause was found, so plain lines log nothing.
    if (voiceDirectives > 0 || pauses.TokenCount > 0)
    {
        Log.Information(
            "[VS_TTS_DIRECTIVE_SUMMARY] PauseTokens={PauseCount} PauseClamped={PauseClamped} VoiceTags={VoiceTags} VoiceClamped={VoiceClamped} VoiceInvalid={VoiceInvalid} EmotionSpecified={EmotionSpecified}",
            pauses.TokenCount,
            pauses.ClampedCount,
            voiceDirectives,
            voiceClamped,
            invalidCount,
            emotionSpecified);
    }

    return new Result
    {
        DisplayText = pauses.DisplayText,
        TtsText = pauses.TtsText,
        PauseTokenCount = pauses.TokenCount,
        MaxPauseMsFound = pauses.MaxPauseMsFound,
        PauseClampedCount = pauses.ClampedCount,
        VoiceDirectiveCount = voiceDirectives,
        VoiceDirectiveClampedCount = voiceClamped,
        VoiceDirectiveInvalidCount = invalidCount,
        EmotionDirectiveSpecified = emotionSpecified,
        VoiceSettingsOverride = voice
    };
}

    /// <summary>
    /// Matches bracket directives like:
    /// [emotion on], [emotion off], [emotion rage], [style 0.2], [stability 0.8], [similarity 0.85], [speed 1.0]
    /// with optional spaces after '[': [ style 0.2]
    /// </summary>
    private static readonly Regex VoiceDirectiveRegex = new Regex(
        @"\[(?:\s*)(?<key>emotion|style|speed|stability|similarity|speaker_boost)(?<rest>[^\]]*)\]",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
}
