using System.Collections.Generic;

namespace RalmeDor.App.Integrations.Transcription
{
    /// <summary>
    /// Word and segment timing read for one narration audio file.
    /// </summary>
    public sealed class WhisperTranscriptionResult
    {
        /// <summary>
        /// Where the timing came from, e.g. "Whisper sidecar voice.whisper.json".
        /// </summary>
        public string SourceSummary { get; set; } = string.Empty;

        public List<WhisperTranscriptionSegment> Segments { get; set; } = new();

        public List<WhisperTranscriptionWord> Words { get; set; } = new();
    }

    /// <summary>
    /// One transcribed segment (usually a sentence) with its timing.
    /// </summary>
    public sealed class WhisperTranscriptionSegment
    {
        public double StartSeconds { get; set; }

        public double EndSeconds { get; set; }

        public string Text { get; set; } = string.Empty;
    }
}
