/*
 * Two immutable records hold display text for a scene director workspace: a shot health summary
 * with intents, best variant, caption risk and a caption contract, and a guidance message with a
 * tone. Each exposes a shared Empty instance with placeholder wording for use before a shot has
 * direction.
 */
namespace RalmeDor.App.Features.SceneDirector.DirectorPolish;

public sealed record SceneDirectorCoreBrainSummary(
    SceneDirectorShotHealthLevel HealthLevel,
    string HealthTitle,
    string HealthDetail,
    string PrimaryIntent,
    string SecondaryIntent,
    string BestVariant,
    string CaptionRisk,
    SceneDirectorCaptionVisualContract CaptionContract)
{
    /// <summary>
    /// Built once and reused, with its caption contract taken from FromStory given null.
    /// </summary>
    public static SceneDirectorCoreBrainSummary Empty { get; } = new(
        SceneDirectorShotHealthLevel.Empty,
        "Shot needs direction",
        "Add a focus target so SD can judge what should carry the moment.",
        "Guide the eye",
        "Keep it clean",
        "Caption-safe",
        "Caption risk unknown",
        SceneDirectorCaptionVisualContract.FromStory(null));
}

public sealed record SceneDirectorDirectorGuidance(
    string Title,
    string Body,
    string ActionHint,
    SceneDirectorDirectorGuidanceTone Tone)
{
    /// <summary>
    /// Record equality means any guidance built from these same four values compares equal to
    /// Empty.
    /// </summary>
    public static SceneDirectorDirectorGuidance Empty { get; } = new(
        "Next best move",
        "Pick a target or audition a look to start shaping the shot.",
        "Click or drag a look when you are ready.",
        SceneDirectorDirectorGuidanceTone.Neutral);
}
