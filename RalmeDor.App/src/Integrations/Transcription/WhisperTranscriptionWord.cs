namespace RalmeDor.App.Integrations.Transcription
{
    /// <summary>
    /// A single transcribed word with its timing.
    /// </summary>
    public sealed class WhisperTranscriptionWord
    {
        public double StartSeconds { get; set; }

        public double EndSeconds { get; set; }

        public string Text { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to 0.85 when nothing sets it, not to zero.
        /// </summary>
        public double Confidence { get; set; } = 0.85;
    }
}
