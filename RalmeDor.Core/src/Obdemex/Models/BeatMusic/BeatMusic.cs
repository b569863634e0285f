/*
 * Two immutable records describe beat-synced music editing: a media slot places a source clip on
 * the timeline between StartSeconds and EndSeconds with placement, evidence and safety scores, and
 * a match record logs which slot a beat was paired with and why. Records give value equality and
 * support with-expressions for adjusted copies.
 */
namespace RalmeDor.Core.Obdemex.Models.BeatMusic
{
    /// <summary>One fitted BeatMusic asset on the timeline.</summary>
    public sealed record BeatMusicMediaSlot(
        string Label,
        string Kind,
        string SourcePath,
        double StartSeconds,
        double EndSeconds,
        bool IsWeakSpot,
        double SourceOffsetSeconds = 0.0,
        string Role = "Shot",
        double EvidenceScore = 0.0,
        string EvidenceReason = "",
        double AnchorX = 0.5,
        double AnchorY = 0.5,
        double FlashRisk = 0.0)
    {
        /// <summary>
        /// These init-only properties are not in the positional parameter list, so the constructor
        /// and Deconstruct omit them; set them with an object initializer or with-expression,
        /// otherwise numbers stay 0.0.
        /// </summary>
        public double ClipMotionIntensity { get; init; }
        public double ClipActionPeakSeconds { get; init; }
        public double ClipDropAlignmentConfidence { get; init; }
        public double ClipTrimSafetyScore { get; init; }
        public double ClipLoopSafetyScore { get; init; }
        /// <summary>
        /// Defaults to an empty string, never null, when left unset.
        /// </summary>
        public string SemanticKey { get; init; } = string.Empty;
        public string SemanticBundle { get; init; } = string.Empty;
        public double SemanticImpactScore { get; init; }
        public double SemanticActionScore { get; init; }
        public double SemanticSubjectScore { get; init; }
        public double SemanticBoringScore { get; init; }
        public double SemanticConfidence { get; init; }
        /// <summary>
        /// False unless set explicitly in an initializer.
        /// </summary>
        public bool SemanticModelBacked { get; init; }
    }

    /// <summary>Diagnostic record for how a beat matched a media clip.</summary>
    public sealed record BeatMusicBeatMediaMatch(
        double TimeSeconds,
        string BeatKind,
        string SlotLabel,
        string Role,
        string Kind,
        string SourcePath,
        double SourceOffsetSeconds,
        bool IsDrop,
        double Confidence,
        string Reason,
        double ClipMotionIntensity = 0.0,
        double FlashRisk = 0.0);
}
