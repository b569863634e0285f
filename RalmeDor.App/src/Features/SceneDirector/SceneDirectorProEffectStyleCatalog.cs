namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// A color style for a placed effect. Code is the number the shaders read from
/// "sdStylePresetCode"; the default preset keeps the story's own colors.
/// </summary>
public sealed record SceneDirectorProEffectStylePreset(
    string Id,
    string Label,
    int Code,
    string PrimaryHex,
    string SecondaryHex,
    string GlowHex)
{
    public bool IsDefault => Code == 0;
}

public static class SceneDirectorProEffectStyleCatalog
{
    public static IReadOnlyList<SceneDirectorProEffectStylePreset> All { get; } =
    [
        new("story", "Story colors", 0, "#FFFFFF", "#C8D6E5", "#FFFFFF"),
        new("electricblue", "Electric blue", 1, "#47DEFF", "#1B6CFF", "#9BEFFF"),
        new("plasma", "Plasma", 2, "#B45CFF", "#FF4FD8", "#E2B8FF"),
        new("ember", "Ember", 3, "#FF8A3D", "#C2361B", "#FFC27A"),
        new("frost", "Frost", 4, "#BFEFFF", "#6FB7FF", "#E8FBFF"),
        new("void", "Void", 5, "#3A2A5C", "#0E0A18", "#7C5CFF"),
        new("ash", "Ash", 6, "#B8B2A8", "#5E5A54", "#E0DBD2"),
        new("ghost", "Ghost", 7, "#DDE8F0", "#8FA3B5", "#F5FBFF")
    ];

    public static SceneDirectorProEffectStylePreset Default => All[0];

    /// <summary>
    /// Matches the id ignoring case; an unknown or blank id gives the default preset.
    /// </summary>
    public static SceneDirectorProEffectStylePreset ResolveById(string? styleId)
    {
        if (string.IsNullOrWhiteSpace(styleId))
        {
            return Default;
        }

        string id = styleId.Trim();
        return All.FirstOrDefault(preset => string.Equals(preset.Id, id, StringComparison.OrdinalIgnoreCase)) ?? Default;
    }
}
