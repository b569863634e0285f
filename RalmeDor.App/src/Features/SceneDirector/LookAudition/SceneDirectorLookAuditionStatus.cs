/*
 * Defines two small data types for the look audition UI. One is event args for a look dropped on
 * the stage, carrying the payload, an optional target id, atmosphere and beat drop flags, and
 * result fields for the handler to fill in. The other is a fixed status with a headline, a detail
 * and an apply flag.
 */
namespace RalmeDor.App.Features.SceneDirector.LookAudition;

public sealed class SceneDirectorLookAuditionStageDropEventArgs(
    SceneDirectorLookAuditionPayload payload,
    Guid? targetId,
    bool isAtmosphereDrop = false,
    bool isBeatDrop = false) : EventArgs
{
    /// <summary>
    /// A null payload throws at construction, so handlers can rely on Payload being set.
    /// </summary>
    public SceneDirectorLookAuditionPayload Payload { get; } = payload ?? throw new ArgumentNullException(nameof(payload));
    public Guid? TargetId { get; } = targetId;
    public bool IsAtmosphereDrop { get; } = isAtmosphereDrop;
    public bool IsBeatDrop { get; } = isBeatDrop;
    /// <summary>
    /// Unlike the inputs, StatusMessage and Applied are settable, so the handling code can report
    /// its outcome through the same args object.
    /// </summary>
    public string StatusMessage { get; set; } = string.Empty;
    public bool Applied { get; set; }
}

public sealed class SceneDirectorLookAuditionStatus
{
    public SceneDirectorLookAuditionStatus(string headline, string detail, bool canApply)
    {
        // A blank headline falls back to a generic prompt, a blank detail becomes empty, and both
        // are trimmed otherwise.
        Headline = string.IsNullOrWhiteSpace(headline) ? "Preview looks before placing them." : headline.Trim();
        Detail = string.IsNullOrWhiteSpace(detail) ? string.Empty : detail.Trim();
        CanApply = canApply;
    }

    public string Headline { get; }
    public string Detail { get; }
    public bool CanApply { get; }

    /// <summary>
    /// Ready always allows applying, and NeedsTarget never does.
    /// </summary>
    public static SceneDirectorLookAuditionStatus Ready(string detail)
        => new("Hover previews are ready.", detail, true);

    public static SceneDirectorLookAuditionStatus NeedsTarget()
        => new(
            "Pick a target first.",
            "Select a point, rectangle or circle on the shot, then click a look to place it.",
            false);
}
