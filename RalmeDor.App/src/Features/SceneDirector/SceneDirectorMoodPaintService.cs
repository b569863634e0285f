/*
 * Builds a fixed catalogue of four mood definitions and turns a chosen mood into a
 * SceneDirectorMoodField bound to a target. The read-only list keeps catalogue order for display
 * and for the default choice. A case-insensitive map serves lookups by id, and both structures
 * hold the same definition objects.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector;

public sealed class SceneDirectorMoodPaintService
{
    private readonly ReadOnlyCollection<SceneDirectorMoodDefinition> _definitions;
    private readonly Dictionary<string, SceneDirectorMoodDefinition> _map;

    public SceneDirectorMoodPaintService()
    {
        var list = new List<SceneDirectorMoodDefinition>
        {
            new()
            {
                MoodId = "Electric",
                DisplayName = "Electric",
                AccentHex = "#FFCB63",
                InspectorHint = "Adds electrical tension and points toward Power Surge / Tunnel Awakens style follow-through.",
                SuggestedBehaviorId = "TunnelAwakens",
                FallbackToyId = "PowerSurge",
                DefaultIntensity = 0.78
            },
            new()
            {
                MoodId = "Haunted",
                DisplayName = "Haunted",
                AccentHex = "#A76BFF",
                InspectorHint = "Quiet threat pressure that leans toward Hidden Presence without forcing it.",
                SuggestedBehaviorId = "HiddenPresence",
                FallbackToyId = "OminousPulse",
                DefaultIntensity = 0.66
            },
            new()
            {
                MoodId = "Pressurized",
                DisplayName = "Pressurized",
                AccentHex = "#FF726A",
                InspectorHint = "Pushes tension and pressure forward, useful before a reveal or payoff moment.",
                SuggestedBehaviorId = "PressureBuild",
                FallbackToyId = "RevealPulse",
                DefaultIntensity = 0.72
            },
            new()
            {
                MoodId = "Atmospheric",
                DisplayName = "Atmospheric",
                AccentHex = "#86E8C1",
                InspectorHint = "Adds environmental life without overpowering the scene.",
                SuggestedBehaviorId = string.Empty,
                FallbackToyId = "DustBurst",
                DefaultIntensity = 0.54
            }
        };

        // List order matters, because the first entry, Electric, is the fallback that BuildField
        // uses for unknown moods.
        _definitions = new ReadOnlyCollection<SceneDirectorMoodDefinition>(list);
        // ToDictionary throws on duplicate MoodIds compared without case, so each added definition
        // needs a distinct id.
        _map = list.ToDictionary(x => x.MoodId, StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyList<SceneDirectorMoodDefinition> GetDefinitions() => _definitions;

    public SceneDirectorMoodDefinition Find(string moodId)
        => string.IsNullOrWhiteSpace(moodId) ? null : (_map.TryGetValue(moodId, out var item) ? item : null);

    public SceneDirectorMoodField BuildField(SceneDirectorTargetBinding target, string moodId, double intensity)
    {
        // An unknown or blank mood becomes Electric without any error. For example, "haunted"
        // finds Haunted, while "Fog" yields Electric.
        var definition = Find(moodId) ?? _definitions[0];
        return new SceneDirectorMoodField
        {
            MoodId = definition.MoodId,
            Label = definition.DisplayName,
            AccentHex = definition.AccentHex,
            Intensity = intensity <= 0 ? definition.DefaultIntensity : intensity,
            SuggestedBehaviorId = string.IsNullOrWhiteSpace(definition.SuggestedBehaviorId) ? null : definition.SuggestedBehaviorId,
            FallbackToyId = string.IsNullOrWhiteSpace(definition.FallbackToyId) ? null : definition.FallbackToyId,
            Notes = definition.InspectorHint,
            TargetBinding = target.Clone()
        };
    }
}
