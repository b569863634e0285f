using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneUnderstanding;
using System.Text.Json;

namespace RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;

public sealed partial class SceneDirectorRecipeLookComposer
{
    private sealed partial record RecipeTransitionSlot
    {
        private double pzs = EndY;
        private double pzt = AngleDegrees;
        private double pzu = Intensity;
        private double pzv = DurationSeconds;
        private double pzw = FadeOutSeconds;
        private bool pzx = DynamicEvidence;
        private double pzy = EvidenceScore;
        private double pzz = RetentionPressure;
        private string qaa = EvidenceReason;

        /// <summary>
        /// These properties are init-only, so a slot cannot change after it is built; adjust one
        /// with a "with" expression, which makes a copy.
        /// </summary>
        public double EndY { get => pzs; init => pzs = value; }
        public double AngleDegrees { get => pzt; init => pzt = value; }
        public double Intensity { get => pzu; init => pzu = value; }
        public double DurationSeconds { get => pzv; init => pzv = value; }
        public double FadeOutSeconds { get => pzw; init => pzw = value; }
        public bool DynamicEvidence { get => pzx; init => pzx = value; }
        public double EvidenceScore { get => pzy; init => pzy = value; }
        public double RetentionPressure { get => pzz; init => pzz = value; }
        public string EvidenceReason { get => qaa; init => qaa = value; }
    }

    /// <summary>
    /// As a record, two results with the same scores, flags and text compare equal.
    /// </summary>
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
    /// These counters can be set at any time, unlike the records above, so one instance can be
    /// updated in place.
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

/// <summary>
/// A new instance starts at Balanced strength, fills only empty spots, and replaces existing recipe
/// events.
/// </summary>
public sealed class SceneDirectorRecipeLookOptions
{
    public SceneDirectorRecipeLookStrength Strength { get; set; } = SceneDirectorRecipeLookStrength.Balanced;
    public bool FillEmptySpotsOnly { get; set; } = true;
    public bool ReplaceExistingRecipeEvents { get; set; } = true;
}
