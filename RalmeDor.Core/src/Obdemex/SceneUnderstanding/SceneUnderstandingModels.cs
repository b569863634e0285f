/*
 * Data types that carry the results of scene analysis: per-prompt semantic scores, per-frame probe
 * results, model and bootstrap availability, caption, embedding and grounding outputs, and
 * per-frame and per-pack summaries. Most are property bags whose strings and lists default to
 * empty values rather than null, so readers can use them without null checks. The logic sits in
 * SceneSemanticScore.Clamp, which keeps a score in 0..1 and a weight in 0.05..4, and in
 * SceneSemanticProbeResult, which merges prompt matches by key and ranks them by score times
 * weight. Call AddOrBoost for each prompt first and RecomputeConfidence afterwards, because
 * Confidence is a stored value and changing Scores does not update it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.HookEngine.Filmic;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.MicroAnimation.Detection;

namespace RalmeDor.Core.Obdemex.SceneUnderstanding
{
    /// <summary>
    /// A prompt to score a frame against. AddOrBoost ignores it unless IsValid holds, meaning both
    /// Key and Text are non-blank.
    /// </summary>
    public sealed class SceneSemanticPrompt
    {
        public string Key { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        /// <summary>
        /// A zero or negative weight becomes 1.0 once it is copied into a score and clamped.
        /// </summary>
        public double Weight { get; set; } = 1.0;
        public SceneSemanticIntentKind Intent { get; set; }
        public string RecommendedBundle { get; set; } = string.Empty;
        public string PrimaryEffectId { get; set; } = string.Empty;
        public string SupportEffectId { get; set; } = string.Empty;
        public bool IsValid => !string.IsNullOrWhiteSpace(Key) && !string.IsNullOrWhiteSpace(Text);
    }

    /// <summary>
    /// One prompt's match result. AddOrBoost fills it by copying the prompt's key, text, intent,
    /// weight, bundle and effect ids.
    /// </summary>
    public sealed class SceneSemanticScore
    {
        public string Key { get; set; } = string.Empty;
        public string Prompt { get; set; } = string.Empty;
        public double Score { get; set; }
        public double Weight { get; set; } = 1.0;
        public SceneSemanticIntentKind Intent { get; set; }
        public string RecommendedBundle { get; set; } = string.Empty;
        public string PrimaryEffectId { get; set; } = string.Empty;
        public string SupportEffectId { get; set; } = string.Empty;
        /// <summary>
        /// Names the pass or passes that produced the score. When a key is boosted again, the
        /// sources are joined with "+", so "a" boosted by "b" reads "a+b".
        /// </summary>
        public string Source { get; set; } = string.Empty;

        /// <summary>
        /// Normalises the object in place and returns it, which lets AddOrBoost clamp inside the
        /// Add call. Weight examples: -2 becomes 1.0, 10 becomes 4.0, and 0.01 becomes 0.05.
        /// </summary>
        public SceneSemanticScore Clamp()
        {
            Score = Clamp01(Score);
            Weight = Math.Clamp(Weight <= 0 ? 1.0 : Weight, 0.05, 4.0);
            return this;
        }

        private static double Clamp01(double value)
        {
            // NaN and both infinities collapse to 0, so a positive infinite score ends up as 0
            // rather than 1.
            if (double.IsNaN(value) || double.IsInfinity(value)) return 0;
            if (value < 0) return 0;
            return value > 1 ? 1 : value;
        }
    }

    /// <summary>
    /// The semantic matches for one node, together with the provider, model and fallback details of
    /// the pass that produced them.
    /// </summary>
    public sealed class SceneSemanticProbeResult
    {
        public int NodeIndex { get; set; }
        public string SourcePath { get; set; } = string.Empty;
        public string Provider { get; set; } = string.Empty;
        public string ModelId { get; set; } = string.Empty;
        public bool ModelBacked { get; set; }
        public bool FallbackUsed { get; set; }
        public string FallbackReason { get; set; } = string.Empty;
        public List<SceneSemanticScore> Scores { get; set; } = new();
        public List<string> Diagnostics { get; set; } = new();
        public double Confidence { get; set; }
        /// <summary>
        /// Ranks by Score times Weight, with the weight floored at 0.05. A score of 0.6 at weight
        /// 0.5 (0.30) loses to 0.4 at weight 1.0 (0.40). Null entries are skipped, and the result
        /// is null when no scores exist.
        /// </summary>
        public SceneSemanticScore BestScore => Scores.Where(x => x != null).OrderByDescending(x => x.Score * Math.Max(0.05, x.Weight)).FirstOrDefault();
        /// <summary>
        /// Uses the same weighted ranking as BestScore. A count below 1 is treated as 1, and the
        /// result is a new list.
        /// </summary>
        public IReadOnlyList<SceneSemanticScore> TopScores(int count = 5) => Scores.Where(x => x != null).OrderByDescending(x => x.Score * Math.Max(0.05, x.Weight)).Take(Math.Max(1, count)).ToList();
        /// <summary>
        /// Requires both a stored Confidence of at least 0.18 and at least one raw, unweighted
        /// Score of at least 0.24.
        /// </summary>
        public bool HasUsefulSemanticSignal => Confidence >= 0.18 && Scores.Any(x => x.Score >= 0.24);
        /// <summary>
        /// These three accessors give an empty string when there is no best score.
        /// </summary>
        public string BestBundle => BestScore?.RecommendedBundle ?? string.Empty;
        public string BestPrimaryEffectId => BestScore?.PrimaryEffectId ?? string.Empty;
        public string BestSupportEffectId => BestScore?.SupportEffectId ?? string.Empty;
        public double ScoreFor(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return 0;
            // Key matching ignores case. If several entries share a key, the highest raw score
            // wins. A blank or unmatched key gives 0.
            return Scores.Where(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase)).Select(x => x.Score).DefaultIfEmpty(0).Max();
        }
        public double IntentScore(SceneSemanticIntentKind intent)
        {
            // The highest raw score among entries with this intent, or 0 when none match.
            return Scores.Where(x => x.Intent == intent).Select(x => x.Score).DefaultIfEmpty(0).Max();
        }
        /// <summary>
        /// A new key adds a clamped copy of the prompt's data. An existing key keeps its original
        /// weight, bundle and effect ids, and only its score and source change.
        /// </summary>
        public void AddOrBoost(SceneSemanticPrompt prompt, double score, string source)
        {
            if (prompt == null || !prompt.IsValid) return;
            var existing = Scores.FirstOrDefault(x => string.Equals(x.Key, prompt.Key, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                Scores.Add(new SceneSemanticScore
                {
                    Key = prompt.Key,
                    Intent = prompt.Intent,
                    Prompt = prompt.Text,
                    Score = score,
                    Weight = prompt.Weight,
                    RecommendedBundle = prompt.RecommendedBundle,
                    PrimaryEffectId = prompt.PrimaryEffectId,
                    SupportEffectId = prompt.SupportEffectId,
                    Source = source
                }.Clamp());
                return;
            }
            // Boosting never lowers a score. The incoming value is only clamped afterwards by
            // Clamp, so a score of 1.5 is stored as 1.
            existing.Score = Math.Max(existing.Score, score);
            // Repeated boosts from the same source still append, so "a" boosted by "a" reads
            // "a+a".
            existing.Source = string.IsNullOrWhiteSpace(existing.Source) ? source : existing.Source + "+" + source;
            existing.Clamp();
        }
        public void RecomputeConfidence()
        {
            // The top three are picked by weighted score, but the average below uses their raw
            // scores.
            var top = TopScores(3);
            // Example: raw scores 0.9, 0.6 and 0.3 average 0.6. Without a model-backed pass this
            // is scaled by 0.72 to 0.432. An empty Scores list gives 0.
            Confidence = top.Count == 0 ? 0 : Math.Clamp(top.Average(x => x.Score) * (ModelBacked ? 1.0 : 0.72), 0, 1);
        }
    }

    /// <summary>
    /// Which files of a semantic model were found and what its manifest permits.
    /// </summary>
    public sealed class SceneSemanticModelStatus
    {
        public string ModelId { get; set; } = string.Empty;
        public string ModelRoot { get; set; } = string.Empty;
        public string ManifestPath { get; set; } = string.Empty;
        public string ImageEncoderPath { get; set; } = string.Empty;
        public string TextEncoderPath { get; set; } = string.Empty;
        public string TextEmbeddingsPath { get; set; } = string.Empty;
        public string PromptBankPath { get; set; } = string.Empty;
        public string License { get; set; } = string.Empty;
        public bool CommercialUseAllowed { get; set; }
        public bool RedistributionAllowed { get; set; }
        public bool AutoDownloadAllowed { get; set; }
        public string SourceUrl { get; set; } = string.Empty;
        public List<string> MissingFiles { get; set; } = new();
        public List<string> Diagnostics { get; set; } = new();
        public bool ImageEncoderAvailable { get; set; }
        public bool TextEncoderAvailable { get; set; }
        public bool TextEmbeddingsAvailable { get; set; }
        public bool PromptBankAvailable { get; set; }
        /// <summary>
        /// Commercial use counts only when the flag is set and a non-blank license string is
        /// present.
        /// </summary>
        public bool HasCommercialSafeManifest => CommercialUseAllowed && !string.IsNullOrWhiteSpace(License);
        /// <summary>
        /// A text encoder or precomputed embeddings is enough here, whereas ReadyForSemanticScoring
        /// below needs the embeddings, the prompt bank and a commercial-safe manifest. An image
        /// encoder plus a text encoder alone is not ready.
        /// </summary>
        public bool HasModelFiles => ImageEncoderAvailable && (TextEncoderAvailable || TextEmbeddingsAvailable);
        public bool ReadyForSemanticScoring => ImageEncoderAvailable && TextEmbeddingsAvailable && PromptBankAvailable && HasCommercialSafeManifest;
        /// <summary>
        /// A one-line diagnostic string, with missing files joined by commas.
        /// </summary>
        public override string ToString() => $"Model={ModelId}; Ready={ReadyForSemanticScoring}; Image={ImageEncoderAvailable}; Text={TextEncoderAvailable}; Embeddings={TextEmbeddingsAvailable}; Prompts={PromptBankAvailable}; License={License}; Missing={string.Join(",", MissingFiles)}";
    }

    /// <summary>
    /// The outcome of copying model resources into tool directories. CopiedFileCount is set
    /// separately from CopiedFiles and is not derived from it.
    /// </summary>
    public sealed class SceneModelBootstrapStatus
    {
        public string ResourceDir { get; set; } = string.Empty;
        public string PrimaryToolsDir { get; set; } = string.Empty;
        public string RuntimeToolsDir { get; set; } = string.Empty;
        public List<string> CopiedFiles { get; set; } = new();
        public int CopiedFileCount { get; set; }
        public bool LimitedBootstrap { get; set; }
        public bool FaceBackboneAvailable { get; set; }
        public bool StructuredGroundingReady { get; set; }
        public bool DeepCaptionModelAvailable { get; set; }
        public bool DeepEmbeddingModelAvailable { get; set; }
        public override string ToString()
        {
            // Each availability flag prints as "ready" or "missing", so a status line reads the
            // same whatever the source of the value.
            return $"Grounding={(StructuredGroundingReady ? "ready" : "missing")}; Face={(FaceBackboneAvailable ? "ready" : "missing")}; CaptionModel={(DeepCaptionModelAvailable ? "ready" : "missing")}; EmbeddingModel={(DeepEmbeddingModelAvailable ? "ready" : "missing")}; Limited={LimitedBootstrap}; Files={CopiedFileCount}";
        }
    }

    public sealed class VisionCaptionResult
    {
        public string Caption { get; set; } = string.Empty;
        /// <summary>
        /// Per-theme scores from the caption pass, alongside its free tags.
        /// </summary>
        public Dictionary<SceneThemeKind, double> ThemeScores { get; set; } = new();
        public List<string> Tags { get; set; } = new();
        public List<string> Diagnostics { get; set; } = new();
        public double Confidence { get; set; }
    }

    public sealed class VisionEmbeddingResult
    {
        /// <summary>
        /// Defaults to an empty array, never null, so length checks work on an unfilled result.
        /// </summary>
        public double[] Vector { get; set; } = Array.Empty<double>();
        public string Summary { get; set; } = string.Empty;
        public List<string> Diagnostics { get; set; } = new();
        public double Confidence { get; set; }
    }

    /// <summary>
    /// One located region with its role, bounding box, confidence and origin.
    /// </summary>
    public sealed class VisionRegionFinding
    {
        public SceneRegionRoleKind Role { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// The centre is the origin plus half the size. For example, X 0.2 and Width 0.4 give
        /// CenterX 0.4.
        /// </summary>
        public double CenterX => X + (Width * 0.5);
        public double CenterY => Y + (Height * 0.5);
        public double Confidence { get; set; }
        public string Label { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public bool IsDerived { get; set; }
        /// <summary>
        /// Confidence and centre print with two decimals, for example "0.83 via s @ (0.40,0.55)"
        /// after the role.
        /// </summary>
        public string Summary => $"{Role} {Confidence:0.00} via {Source} @ ({CenterX:0.00},{CenterY:0.00})";
    }

    /// <summary>
    /// Grounding output for one frame: a confidence per region kind, plus the target map, the
    /// detection snapshot and the individual region findings.
    /// </summary>
    public sealed class VisionGroundingResult
    {
        public double WaterSurfaceConfidence { get; set; }
        public double FaceConfidence { get; set; }
        public double EyeConfidence { get; set; }
        public double MouthConfidence { get; set; }
        public double ReflectionConfidence { get; set; }
        public double CorridorConfidence { get; set; }
        public double ThreatRegionConfidence { get; set; }
        public double RevealZoneConfidence { get; set; }
        public double PayoffZoneConfidence { get; set; }
        public double SubjectZoneConfidence { get; set; }
        public double ForegroundZoneConfidence { get; set; }
        public double BackgroundZoneConfidence { get; set; }
        public double ThresholdZoneConfidence { get; set; }
        public double LightSourceConfidence { get; set; }
        public double HorizonConfidence { get; set; }
        public VisualTargetMap TargetMap { get; set; } = new();
        public VisualTargetDetectionSnapshot DetectionSnapshot { get; set; } = new();
        public List<VisionRegionFinding> Regions { get; set; } = new();
        public string Summary { get; set; } = string.Empty;
        public List<string> Diagnostics { get; set; } = new();
    }

    /// <summary>
    /// Everything gathered for one frame: source paths, the caption, embedding, grounding and
    /// semantic results, the assigned scene role and archetype, and colour and brightness energies.
    /// </summary>
    public sealed class SceneFrameUnderstanding
    {
        public int Index { get; set; }
        public string SourcePath { get; set; } = string.Empty;
        public StoryMediaSourceType MediaSourceType { get; set; }
        public bool UsedRepresentativeFrame { get; set; }
        public string MediaSourcePath { get; set; } = string.Empty;
        public string VisualAnchorPath { get; set; } = string.Empty;
        public VisionCaptionResult Caption { get; set; } = new();
        public VisionEmbeddingResult Embedding { get; set; } = new();
        public VisionGroundingResult Grounding { get; set; } = new();
        public SceneSemanticProbeResult Semantic { get; set; } = new();
        public FilmicSceneRoleKind SceneRoleKind { get; set; }
        public SceneArchetypeKind SceneArchetypeKind { get; set; }
        public double RedEnergy { get; set; }
        public double BlueEnergy { get; set; }
        public double GreenEnergy { get; set; }
        public double DarkEnergy { get; set; }
        public double BrightEnergy { get; set; }
        public List<string> Diagnostics { get; set; } = new();
    }

    /// <summary>
    /// The combined reading of a whole pack: themes, driver mode, arc, per-frame entries, semantic
    /// probes and frame counts by kind.
    /// </summary>
    public sealed class ScenePackUnderstanding
    {
        public SceneThemeKind PrimaryTheme { get; set; }
        public SceneThemeKind SecondaryTheme { get; set; }
        public SceneDriverMode DriverMode { get; set; }
        public SceneArcKind ArcKind { get; set; }
        public double Confidence { get; set; }
        public string SequenceFamilyLabel { get; set; } = string.Empty;
        public string Summary { get; set; } = string.Empty;
        public string RolePlanSummary { get; set; } = string.Empty;
        public string PressurePlanSummary { get; set; } = string.Empty;
        public string DeepVisionSummary { get; set; } = string.Empty;
        public double EscalationStrength { get; set; }
        public double PayoffMonsterLikelihood { get; set; }
        public double EmbeddingDistance12 { get; set; }
        public double EmbeddingDistance23 { get; set; }
        public double EmbeddingDistance13 { get; set; }
        public double ContinuityStrength { get; set; }
        public double RoleShiftStrength { get; set; }
        public double PayoffShiftStrength { get; set; }
        public string PrimarySubjectOwnerTag { get; set; } = string.Empty;
        public string PrimaryThreatOwnerTag { get; set; } = string.Empty;
        public string PrimaryRevealOwnerTag { get; set; } = string.Empty;
        public string PrimaryPayoffOwnerTag { get; set; } = string.Empty;
        /// <summary>
        /// Hint keys are matched without regard to case.
        /// </summary>
        public Dictionary<string, double> EvidenceHints { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public List<SceneSemanticProbeResult> SemanticProbes { get; set; } = new();
        public List<SceneFrameUnderstanding> Frames { get; set; } = new();
        public List<string> Diagnostics { get; set; } = new();
        public bool DeepGroundingReady { get; set; }
        public int VideoFrameCount { get; set; }
        public int StillFrameCount { get; set; }
        public int RepresentativeFrameCount { get; set; }
        public int SkippedFrameCount { get; set; }
        public SceneModelBootstrapStatus BootstrapStatus { get; set; } = new();
    }
}
