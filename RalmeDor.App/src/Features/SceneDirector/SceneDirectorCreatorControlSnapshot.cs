/*
 * Holds the creator-facing control values and a summary line. All members are init-only, so a
 * snapshot is fixed once it has been built.
 */
namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// Snapshot payload for the creator-facing Scene Director controls.
/// </summary>
public sealed class SceneDirectorCreatorControlSnapshot
{
    public bool IsAvailable { get; init; }

    public bool IsAtmosphere { get; init; }

    public double Amount { get; init; }

    public double Texture { get; init; }

    public double Depth { get; init; }

    public double Lens { get; init; }

    public double Direction { get; init; }

    public double KeepCaptionsClear { get; init; }

    public double ProtectSubject { get; init; }

    public string Summary { get; init; } = string.Empty;

    /// <summary>
    /// The returned snapshot has IsAvailable and IsAtmosphere false and every numeric control at 0.
    /// </summary>
    public static SceneDirectorCreatorControlSnapshot Empty(string summary)
    {
        return new SceneDirectorCreatorControlSnapshot
        {
            Summary = summary
        };
    }
}
