/*
 * Describes one slide to render: its visual and audio sources, text and optional voice override,
 * effect choice and parameters, duration and playback speed. The small helper methods answer
 * questions about a slide from these fields. TtsVoiceSettingsOverride.ToCacheKey turns a voice
 * override into a text key built only from the settings that are present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Enums;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.RenderEngineV2.Media;
using RalmeDor.Core.RenderEngineV2.Ranking;

namespace RalmeDor.Core.RenderEngineV2.Jobs
{
    public class SlideRenderInfo
    {
        /// <summary>
        /// Each instance gets a new GUID string unless the id is set explicitly.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public RankingOverlayPayload? RankingOverlay { get; set; }

        /// <summary>Primary visual source for this slide.</summary>
        public IMediaSource? PrimarySource { get; set; }

        /// <summary>Optional secondary visual source (for transitions/dual-clip slides).</summary>
        public IMediaSource? SecondarySource { get; set; }

        /// <summary>Background music source for this slide.</summary>
        public IMediaSource? BackgroundAudio { get; set; }

        public string? Text { get; set; }
        public TtsVoiceSettingsOverride? TtsVoiceSettingsOverride { get; set; }
        public string? TtsInputTextOverride { get; set; }

        /// <summary>How the video loops for this slide.</summary>
        public VideoStoryLoopMode LoopMode { get; set; }

        /// <summary>True if original audio should be kept.</summary>
        public bool UseOriginalAudio { get; set; }

        /// <summary>
        /// Defaults to 3 seconds. HasValidDuration rejects zero or negative values, and
        /// RenderJob.EnumerateValidSlides skips those slides.
        /// </summary>
        public double DurationSeconds { get; set; } = 3.0;
        public double PlaybackSpeed { get; set; } = 1.0;

        public CardEffectType? CardEffectType { get; set; }
        public string? EffectId { get; set; } = "GPU";
        public string? TtsAudioPath { get; set; }
        public Dictionary<string, double>? EffectParams { get; set; }
        public string? EffectStackPayloadJson { get; set; }

        /// <summary>
        /// Compatibility helper: true when the current primary source is a video.
        /// </summary>
        public bool IsVideoSlide()
        {
            // Tests the runtime type, so a null PrimarySource or any non-video source returns
            // false.
            return PrimarySource is VideoMediaSource;
        }

        public bool CanUseOriginalAudioSafely()
        {
            // Original audio is kept only at normal speed. The 0.0001 tolerance accepts 1.00005
            // but rejects 1.001 or 0.5, so a slide with a changed speed returns false even when
            // UseOriginalAudio is set.
            return UseOriginalAudio && Math.Abs(PlaybackSpeed - 1.0) < 0.0001;
        }

        public bool HasValidDuration()
        {
            return DurationSeconds > 0;
        }
    }

    /// <summary>
    /// Per-slide voice override.
    /// </summary>
    public sealed class TtsVoiceSettingsOverride
    {
        public string? PresetKey { get; set; }
        public bool EnableAutoStyle { get; set; }
        public double? Stability { get; set; }
        public double? SimilarityBoost { get; set; }
        public double? Style { get; set; }
        public double? Speed { get; set; }
        public bool? UseSpeakerBoost { get; set; }

        public string ToCacheKey()
        {
            var sb = new System.Text.StringBuilder(96);
            // Fields are written in a fixed order and unset ones are left out, so equal settings
            // give the same key. For example, PresetKey " Warm ", auto style off, Speed 1.25 and
            // boost true give "preset=warm|autoStyle=0|speed=1.25|boost=1".
            if (!string.IsNullOrWhiteSpace(PresetKey))
                sb.Append("preset=").Append(PresetKey.Trim().ToLowerInvariant()).Append('|');
            sb.Append("autoStyle=").Append(EnableAutoStyle ? "1" : "0");
            if (Stability.HasValue)
                sb.Append("|stability=").Append(Stability.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            if (SimilarityBoost.HasValue)
                sb.Append("|similarity=").Append(SimilarityBoost.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            if (Style.HasValue)
                sb.Append("|style=").Append(Style.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            if (Speed.HasValue)
                sb.Append("|speed=").Append(Speed.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            if (UseSpeakerBoost.HasValue)
                sb.Append("|boost=").Append(UseSpeakerBoost.Value ? "1" : "0");
            return sb.ToString();
        }
    }
}
