/*
 * Offers a fixed set of three attention presets and turns a preset choice plus a target into an
 * attention field. Lookups ignore case, and an unknown or blank preset id falls back to the first
 * preset, so BuildField does not fail on an unrecognized id.
 */
using System.Collections.ObjectModel;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// Preset data; DefaultWeight is used whenever a caller passes a weight of zero or less.
/// </summary>
public sealed class SceneDirectorAttentionDefinition
{
    public string AttentionId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string AccentHex { get; set; } = "#FFCB63";
    public string SuggestedToyId { get; set; } = string.Empty;
    public string InspectorHint { get; set; } = string.Empty;
    public double DefaultWeight { get; set; } = 0.75;
}

public sealed class SceneDirectorAttentionFieldService
{
    private readonly ReadOnlyCollection<SceneDirectorAttentionDefinition> _definitions;
    private readonly Dictionary<string, SceneDirectorAttentionDefinition> _map;

    public SceneDirectorAttentionFieldService()
    {
        var definitions = new List<SceneDirectorAttentionDefinition>
        {
            new()
            {
                AttentionId = "LookHere",
                DisplayName = "Look Here",
                AccentHex = "#FFCB63",
                SuggestedToyId = "AttentionSweep",
                InspectorHint = "Pulls the eye to the chosen zone without changing the whole scene.",
                DefaultWeight = 0.78
            },
            new()
            {
                AttentionId = "HoldTension",
                DisplayName = "Hold Tension",
                AccentHex = "#A76BFF",
                SuggestedToyId = "OminousPulse",
                InspectorHint = "Keeps attention parked in a threat zone for longer.",
                DefaultWeight = 0.72
            },
            new()
            {
                AttentionId = "PayoffFocus",
                DisplayName = "Payoff Focus",
                AccentHex = "#FF726A",
                SuggestedToyId = "PowerSurge",
                InspectorHint = "Makes the payoff area visually undeniable for the viewer.",
                DefaultWeight = 0.84
            }
        };

        _definitions = new ReadOnlyCollection<SceneDirectorAttentionDefinition>(definitions);
        // ToDictionary throws on duplicate keys, so a new preset whose id differs from an existing
        // one only by case makes the constructor throw.
        _map = definitions.ToDictionary(x => x.AttentionId, StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyList<SceneDirectorAttentionDefinition> GetDefinitions()
    {
        return _definitions;
    }

    public SceneDirectorAttentionDefinition? Find(string attentionId)
    {
        // Blank ids return null without touching the map, since a dictionary lookup with a null
        // key would throw.
        return string.IsNullOrWhiteSpace(attentionId)
            ? null
            : _map.TryGetValue(attentionId, out var definition)
                ? definition
                : null;
    }

    public SceneDirectorAttentionField BuildField(
        SceneDirectorTargetBinding target,
        string attentionId,
        double weight)
    {
        // Falls back to LookHere, the first entry. For example, BuildField(target, Unknown, 0)
        // gives a LookHere field with weight 0.78 and the AttentionSweep toy.
        var definition = Find(attentionId) ?? _definitions[0];
        return new SceneDirectorAttentionField
        {
            AttentionId = definition.AttentionId,
            Label = definition.DisplayName,
            AccentHex = definition.AccentHex,
            Weight = weight <= 0 ? definition.DefaultWeight : weight,
            SuggestedToyId = definition.SuggestedToyId,
            Notes = definition.InspectorHint,
            TargetBinding = target.Clone()
        };
    }
}
