
/*
 * Immutable record describing one beat effect, with a short alias derived from its display name.
 */
namespace RalmeDor.App.Features.BeatMusic.Brain;

internal sealed record BeatEffectDefinition(
    string Name,
    string EffectId,
    string Family,
    string KernelSuffix,
    string AccentHex,
    double DurationSeconds,
    float Mode01)
{
    /// <summary>
    /// Only five exact, case-sensitive names get a short alias; any other Name is returned
    /// unchanged.
    /// </summary>
    public string LegacyAlias => Name switch
    {
        "Beat Punch" => "Punch",
        "Impact Flash" => "Flash",
        "Bass Blur" => "Blur",
        "Pullback" => "Pull",
        "Freeze Hit" => "Hold",
        _ => Name
    };
}
