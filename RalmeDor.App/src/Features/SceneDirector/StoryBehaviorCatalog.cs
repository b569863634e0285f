/*
 * Holds three fixed story behavior presets and looks them up by id. Each preset names a primary
 * toy and an optional secondary toy by their SceneToyCatalog ids, and carries its own default
 * label, parameters and echo and cause-chain flags. The constructor builds the list once and
 * indexes it case-insensitively. After that, Find and the inspector accessor read that shared,
 * unchanging state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace RalmeDor.App.Features.SceneDirector;

public sealed class StoryBehaviorCatalog
{
    private readonly ReadOnlyCollection<StoryBehaviorDefinition> _definitions;
    private readonly Dictionary<string, StoryBehaviorDefinition> _map;

    /// <summary>
    /// The toy ids referenced here (PowerSurge, DustBurst, OminousPulse, RevealPulse) all exist in
    /// SceneToyCatalog, but nothing here checks them against it.
    /// </summary>
    public StoryBehaviorCatalog()
    {
        var definitions = new List<StoryBehaviorDefinition>
        {
            new()
            {
                BehaviorId = "TunnelAwakens",
                DisplayName = "Tunnel Awakens",
                Category = "Industrial",
                AccentHex = "#FFCB63",
                DefaultLabel = "Tunnel awakens",
                PrimaryToyId = "PowerSurge",
                SecondaryToyId = "DustBurst",
                AddEchoByDefault = true,
                AddCauseChainByDefault = true,
                InspectorHint = "Layered industrial wake-up: electrical punch, atmosphere and one echoed follow-up around the chosen zone.",
                NumericDefaults = new Dictionary<string, double>
                {
                    ["Intensity"] = 0.82,
                    ["Pressure"] = 0.66,
                    ["Spread"] = 0.42
                },
                StringDefaults = new Dictionary<string, string>
                {
                    ["Profile"] = "IndustrialAwakening"
                }
            },
            new()
            {
                BehaviorId = "HiddenPresence",
                DisplayName = "Hidden Presence",
                Category = "Presence",
                AccentHex = "#A76BFF",
                DefaultLabel = "Hidden presence",
                PrimaryToyId = "OminousPulse",
                SecondaryToyId = "RevealPulse",
                AddEchoByDefault = false,
                AddCauseChainByDefault = true,
                InspectorHint = "Turns a local area into a threat anchor with a quiet pressure event and a follow-up reveal cue.",
                NumericDefaults = new Dictionary<string, double>
                {
                    ["Intensity"] = 0.58,
                    ["Pressure"] = 0.74,
                    ["Spread"] = 0.48
                },
                StringDefaults = new Dictionary<string, string>
                {
                    ["Profile"] = "Presence"
                }
            },
            new()
            {
                BehaviorId = "PressureBuild",
                DisplayName = "Pressure Build",
                Category = "Tension",
                AccentHex = "#FF726A",
                DefaultLabel = "Pressure build",
                PrimaryToyId = "RevealPulse",
                SecondaryToyId = "OminousPulse",
                AddEchoByDefault = false,
                AddCauseChainByDefault = true,
                InspectorHint = "Builds local tension over a short window, then hands off into a stronger reveal-oriented accent.",
                NumericDefaults = new Dictionary<string, double>
                {
                    ["Intensity"] = 0.71,
                    ["Pressure"] = 0.64,
                    ["Spread"] = 0.33
                },
                StringDefaults = new Dictionary<string, string>
                {
                    ["Profile"] = "Tension"
                }
            }
        };

        _definitions = new ReadOnlyCollection<StoryBehaviorDefinition>(definitions);
        // ToDictionary throws ArgumentException if two behavior ids match ignoring case. Any
        // duplicate would therefore fail at construction.
        _map = definitions.ToDictionary(x => x.BehaviorId, StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyList<StoryBehaviorDefinition> Definitions => _definitions;

    /// <summary>
    /// Returns null for blank ids. The id is matched ignoring case, but as passed, with no
    /// trimming.
    /// </summary>
    public StoryBehaviorDefinition? Find(string? behaviorId)
    {
        if (string.IsNullOrWhiteSpace(behaviorId))
        {
            return null;
        }

        return _map.TryGetValue(behaviorId, out var definition)
            ? definition
            : null;
    }

    /// <summary>
    /// Returns the stored collection in source order, with no sorting, unlike SceneToyCatalog's
    /// inspector list.
    /// </summary>
    public IReadOnlyList<StoryBehaviorDefinition> GetInspectorDefinitions()
    {
        return _definitions;
    }
}

/// <summary>
/// Describes a behavior that combines catalog toys with its own label, parameters and flags.
/// </summary>
public sealed class StoryBehaviorDefinition
{
    public string BehaviorId { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public string Category { get; init; } = string.Empty;

    public string AccentHex { get; init; } = "#A76BFF";

    public string InspectorHint { get; init; } = string.Empty;

    public string DefaultLabel { get; init; } = string.Empty;

    public string PrimaryToyId { get; init; } = string.Empty;

    /// <summary>
    /// Null when the behavior uses only its primary toy. The three shown presets all set one.
    /// </summary>
    public string? SecondaryToyId { get; init; }

    public bool AddEchoByDefault { get; init; }

    public bool AddCauseChainByDefault { get; init; }

    public Dictionary<string, double> NumericDefaults { get; init; } = [];

    public Dictionary<string, string> StringDefaults { get; init; } = [];
}
