/*
 * Declares the helper data types for the recipe look composer and its public options. A transition
 * slot record has positional values that can also be overridden through init-only properties.
 * Immutable records hold story relevance results and clean zones, a mutable counter class tracks a
 * transition cleaning pass, and the options class carries its defaults.
 */
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneUnderstanding;
using System.Text.Json;

namespace RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;

public sealed partial class SceneDirectorRecipeLookComposer
{
    private sealed partial record RecipeTransitionSlot
    {
        /// <summary>
        /// Each field starts from the constructor parameter of the same name, so positional
        /// construction fills it. The explicit init properties below replace the synthesized ones
        /// and let object initializers or with expressions overwrite the value.
        /// </summary>
        private double _endY = EndY;
        private double _angleDegrees = AngleDegrees;
        private double _intensity = Intensity;
        private double _durationSeconds = DurationSeconds;
        private double _fadeOutSeconds = FadeOutSeconds;
        private bool _dynamicEvidence = DynamicEvidence;
        private double _evidenceScore = EvidenceScore;
        private double _retentionPressure = RetentionPressure;
        private string _evidenceReason = EvidenceReason;

        public double EndY { get => _endY; init => _endY = value; }
        public double AngleDegrees { get => _angleDegrees; init => _angleDegrees = value; }
        public double Intensity { get => _intensity; init => _intensity = value; }
        public double DurationSeconds { get => _durationSeconds; init => _durationSeconds = value; }
        public double FadeOutSeconds { get => _fadeOutSeconds; init => _fadeOutSeconds = value; }
        public bool DynamicEvidence { get => _dynamicEvidence; init => _dynamicEvidence = value; }
        public double EvidenceScore { get => _evidenceScore; init => _evidenceScore = value; }
        public double RetentionPressure { get => _retentionPressure; init => _retentionPressure = value; }
        public string EvidenceReason { get => _evidenceReason; init => _evidenceReason = value; }
    }

    private sealed record RecipeStoryRelevanceResult(
        double StoryScore,
        double SubjectAttachment,
        double DeadZoneRisk,
        bool IsAllowed,
        string TimingRole,
        string Reason);

    private sealed record RecipeTransitionCleanZone(
        double StartSeconds,
        double EndSeconds,
        double BoundaryTimeSeconds,
        string Source);

    /// <summary>
    /// Unlike the surrounding records, these counters are mutable so a cleaning pass can increment
    /// them in place; every counter starts at zero.
    /// </summary>
    private sealed class RecipeTransitionCleanStats
    {
        public int Input { get; set; }
        public int Output { get; set; }
        public int ZoneCount { get; set; }
        public int Trimmed { get; set; }
        public int Split { get; set; }
        public int Skipped { get; set; }
    }

}

public sealed class SceneDirectorRecipeLookOptions
{
    /// <summary>
    /// Defaults are balanced strength, filling only empty spots, and replacing existing recipe
    /// events; callers can override any of these per instance.
    /// </summary>
    public SceneDirectorRecipeLookStrength Strength { get; set; } = SceneDirectorRecipeLookStrength.Balanced;
    public bool FillEmptySpotsOnly { get; set; } = true;
    public bool ReplaceExistingRecipeEvents { get; set; } = true;
}
