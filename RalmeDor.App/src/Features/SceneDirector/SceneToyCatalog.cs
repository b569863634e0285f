/*
 * Holds a fixed set of scene toy presets and stamps one of them onto a local effect event. The
 * constructor builds the definitions and indexes them case-insensitively by id. It checks that
 * every id is non-blank and unique and that the UnstableLight toy exists, then keeps UnstableLight
 * as the fallback. Lookups and the two inspector views read this unchanging shared state. Apply
 * resolves an id, overwrites the event's identity fields, copies the numeric defaults and merges
 * the string parameters. Category order, name, hint and accent come from a static table, and any
 * category missing from it gets order 999.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector;

public sealed class SceneToyCatalog
{
    /// <summary>
    /// String parameter keys that the catalog writes itself. BuildStringParams drops these from an
    /// event's existing parameters before merging, so values left by a previous toy never survive a
    /// switch. Profile is listed so that a definition without a Profile default would not inherit
    /// the old toy's Profile. Matching ignores case, so "toyid" is dropped too.
    /// </summary>
    private static readonly HashSet<string> ToyOwnedStringKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "ToyId",
        "ToyDisplayName",
        "ToyCategory",
        "ToyCategoryHint",
        "AccentHex",
        "Profile"
    };

    /// <summary>
    /// Per-category sort order, display name, group hint and accent colour, matched ignoring case.
    /// Impact and Reveal share order 4, so any tie between them falls through to the next sort key.
    /// Categories missing here get order 999 and so sort after every listed one, whose highest
    /// order is 7.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (int Order, string Name, string Hint, string Accent)> CategoryMap = new Dictionary<string, (int, string, string, string)>(StringComparer.OrdinalIgnoreCase)
    {
        ["Light"] = (0, "Light", "Flicker, spikes and energy accents for visible light sources.", "#47DEFF"),
        ["Presence"] = (1, "Presence", "Threat, pressure and hidden-presence cues without turning the scene noisy.", "#A76BFF"),
        ["Beats"] = (2, "Beats", "Short punch, shake, flash and freeze-feel accents for music or impact timing.", "#FFB45E"),
        ["Atmosphere"] = (3, "Atmosphere", "Scene air, dust, heat, cold and moving atmosphere.", "#86E8C1"),
        ["Impact"] = (4, "Impact", "Short bursts, dust hits and beat accents that stay tied to a target.", "#86E8C1"),
        ["Reveal"] = (4, "Reveal", "Compact focus and payoff cues for reveal beats and attention shifts.", "#FF726A"),
        ["Distortion"] = (5, "Distortion", "Screen-space pressure and local image instability.", "#75DFFF"),
        ["Mechanical"] = (6, "Mechanical", "Industrial, rail and machine accents.", "#F3D27A"),
        ["Attention"] = (7, "Attention", "Viewer-guidance toys for focal pull and readability.", "#FFD37A")
    };

    /// <summary>
    /// Definitions in the order BuildDefinitions returns them, behind a read-only wrapper.
    /// </summary>
    private readonly ReadOnlyCollection<SceneToyDefinition> _definitions;
    /// <summary>
    /// Case-insensitive id index built by BuildMap. It is shared by Find and ResolveOrFallback.
    /// </summary>
    private readonly Dictionary<string, SceneToyDefinition> _map;
    /// <summary>
    /// The UnstableLight definition, used by Apply whenever the requested id is blank or unknown.
    /// </summary>
    private readonly SceneToyDefinition _fallbackDefinition;

    public SceneToyCatalog()
    {
        // BuildMap must run before the fallback lookup below. That lookup cannot throw, because
        // BuildMap already throws if UnstableLight is missing.
        var definitions = BuildDefinitions();
        _definitions = new ReadOnlyCollection<SceneToyDefinition>(definitions);
        _map = BuildMap(definitions);
        _fallbackDefinition = _map["UnstableLight"];
    }

    /// <summary>
    /// Source order, unsorted. Use GetInspectorDefinitions or GetInspectorGroups for the
    /// inspector's ordering.
    /// </summary>
    public IReadOnlyList<SceneToyDefinition> Definitions => _definitions;

    /// <summary>
    /// Returns null, not the fallback, for blank or unknown ids. The id is trimmed and matched
    /// ignoring case, so " beatpunch " finds BeatPunch.
    /// </summary>
    public SceneToyDefinition? Find(string? toyId)
    {
        if (string.IsNullOrWhiteSpace(toyId))
        {
            return null;
        }

        return _map.TryGetValue(toyId.Trim(), out var definition)
            ? definition
            : null;
    }

    /// <summary>
    /// Sorts by category order, then SortOrder, then display name. Light (order 0) comes first:
    /// Unstable Light (0), then Arc Trace (1). Dust Burst (Impact, 0) and Reveal Pulse (Reveal, 0)
    /// tie on order 4 and SortOrder 0, so "Dust Burst" sorts before "Reveal Pulse" by name.
    /// </summary>
    public IReadOnlyList<SceneToyDefinition> GetInspectorDefinitions()
    {
        return _definitions
            .OrderBy(x => ResolveCategoryOrder(x.Category))
            .ThenBy(x => x.SortOrder)
            .ThenBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Groups toys by normalized category, ignoring case. A group's key is the spelling of its
    /// first member. Groups are ordered like GetInspectorDefinitions; the Impact and Reveal groups,
    /// both order 4, fall back to display name, so Impact comes first. Toys inside a group sort by
    /// SortOrder, then by name.
    /// </summary>
    public IReadOnlyList<SceneToyCategoryGroup> GetInspectorGroups()
    {
        return _definitions
            .GroupBy(x => NormalizeCategory(x.Category), StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var category = group.Key;
                // Unknown categories get their own key as display name, a generic hint and the
                // Light accent.
                var meta = ResolveCategoryMeta(category);
                return new SceneToyCategoryGroup
                {
                    CategoryKey = category,
                    DisplayName = meta.Name,
                    Hint = ResolveCategoryHint(group, meta.Hint),
                    AccentHex = meta.Accent,
                    Toys = group
                        .OrderBy(x => x.SortOrder)
                        .ThenBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)
                        .ToList()
                };
            })
            .OrderBy(x => ResolveCategoryOrder(x.CategoryKey))
            .ThenBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Unlike Find, a blank or unknown id does not fail here. It silently applies UnstableLight.
    /// </summary>
    public void Apply(SceneDirectorLocalEffectEvent sceneEvent, string? toyId)
    {
        if (sceneEvent is null)
        {
            throw new ArgumentNullException(nameof(sceneEvent));
        }

        var definition = ResolveOrFallback(toyId);
        Apply(sceneEvent, definition);
    }

    /// <summary>
    /// Overwrites the event's toy, effect, label and notes, and replaces both parameter
    /// dictionaries. Numeric parameters are reset entirely to the toy's defaults. String parameters
    /// keep only the caller's own keys.
    /// </summary>
    public void Apply(SceneDirectorLocalEffectEvent sceneEvent, SceneToyDefinition definition)
    {
        if (sceneEvent is null)
        {
            throw new ArgumentNullException(nameof(sceneEvent));
        }

        if (definition is null)
        {
            throw new ArgumentNullException(nameof(definition));
        }

        sceneEvent.ToyId = definition.ToyId;
        sceneEvent.EffectId = definition.EffectId;
        sceneEvent.Label = definition.DefaultLabel;
        sceneEvent.Notes = definition.InspectorHint;
        // A fresh copy, so later edits to the event's numbers never change the catalog's shared
        // defaults.
        sceneEvent.NumericParams = CloneNumericDefaults(definition);
        sceneEvent.StringParams = BuildStringParams(sceneEvent.StringParams, definition);
        // Called only after every field has been updated.
        sceneEvent.Touch();
    }

    /// <summary>
    /// Same trim and case-insensitive lookup as Find, but it returns the UnstableLight definition
    /// instead of null.
    /// </summary>
    private SceneToyDefinition ResolveOrFallback(string? toyId)
    {
        if (string.IsNullOrWhiteSpace(toyId))
        {
            return _fallbackDefinition;
        }

        return _map.TryGetValue(toyId.Trim(), out var definition)
            ? definition
            : _fallbackDefinition;
    }

    /// <summary>
    /// Copies into a dictionary that ignores case. The capacity is preset to the source count. If
    /// two source keys differed only in case, the later one would win.
    /// </summary>
    private static Dictionary<string, double> CloneNumericDefaults(SceneToyDefinition definition)
    {
        var cloned = new Dictionary<string, double>(definition.NumericDefaults.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var pair in definition.NumericDefaults)
        {
            cloned[pair.Key] = pair.Value;
        }

        return cloned;
    }

    /// <summary>
    /// The merge runs in three steps, each overwriting the one before. First the caller's keys,
    /// minus the toy-owned ones. Then the definition's string defaults. Then the five identity
    /// keys. Example: existing {Profile: "Old", Mood: "x", toyid: "Foo"} applied with BeatShake
    /// gives Mood "x", Profile "BeatShake", ToyId "BeatShake", plus name, category, hint and
    /// accent.
    /// </summary>
    private static Dictionary<string, string> BuildStringParams(
        IReadOnlyDictionary<string, string>? existing,
        SceneToyDefinition definition)
    {
        // Built new rather than edited in place, so the dictionary passed in is left untouched.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (existing is not null)
        {
            foreach (var pair in existing)
            {
                if (ToyOwnedStringKeys.Contains(pair.Key))
                {
                    continue;
                }

                result[pair.Key] = pair.Value;
            }
        }

        foreach (var pair in definition.StringDefaults)
        {
            result[pair.Key] = pair.Value;
        }

        result["ToyId"] = definition.ToyId;
        result["ToyDisplayName"] = definition.DisplayName;
        // Written normalized, so a blank category is stored as "Light".
        result["ToyCategory"] = NormalizeCategory(definition.Category);
        result["ToyCategoryHint"] = definition.CategoryHint;
        result["AccentHex"] = definition.AccentHex;
        return result;
    }

    /// <summary>
    /// Throws InvalidOperationException on a blank id, on a duplicate id, or if UnstableLight is
    /// missing. Because ids are compared ignoring case, "BeatPunch" and "beatpunch" would count as
    /// duplicates.
    /// </summary>
    private static Dictionary<string, SceneToyDefinition> BuildMap(IEnumerable<SceneToyDefinition> definitions)
    {
        var map = new Dictionary<string, SceneToyDefinition>(StringComparer.OrdinalIgnoreCase);
        foreach (var definition in definitions)
        {
            if (string.IsNullOrWhiteSpace(definition.ToyId))
            {
                throw new InvalidOperationException("SceneToyCatalog contains a toy without ToyId.");
            }

            if (!map.TryAdd(definition.ToyId, definition))
            {
                throw new InvalidOperationException($"SceneToyCatalog contains duplicate ToyId '{definition.ToyId}'.");
            }
        }

        if (!map.ContainsKey("UnstableLight"))
        {
            throw new InvalidOperationException("SceneToyCatalog requires the 'UnstableLight' fallback toy.");
        }

        return map;
    }

    /// <summary>
    /// A blank category becomes "Light". Any other value is trimmed and returned whether or not the
    /// table knows it.
    /// </summary>
    private static string NormalizeCategory(string? category)
    {
        if (string.IsNullOrWhiteSpace(category))
        {
            return "Light";
        }

        var trimmed = category.Trim();
        return CategoryMap.ContainsKey(trimmed) ? trimmed : trimmed;
    }

    /// <summary>
    /// Looks up the category as given, ignoring case but without trimming. For unknown categories
    /// it builds metadata with order 999, the category text as name, a generic hint and the Light
    /// accent.
    /// </summary>
    private static (int Order, string Name, string Hint, string Accent) ResolveCategoryMeta(string category)
    {
        return CategoryMap.TryGetValue(category, out var meta)
            ? meta
            : (999, category, "Scene toys grouped by category.", "#47DEFF");
    }

    /// <summary>
    /// Trims before the lookup. Blank or unknown categories both return 999.
    /// </summary>
    private static int ResolveCategoryOrder(string? category)
    {
        if (string.IsNullOrWhiteSpace(category))
        {
            return 999;
        }

        return CategoryMap.TryGetValue(category.Trim(), out var meta)
            ? meta.Order
            : 999;
    }

    /// <summary>
    /// Returns the first non-blank CategoryHint in group order, which follows the definition list,
    /// or else the table's hint. NewToy fills CategoryHint from the same table, so for listed
    /// categories the two normally agree.
    /// </summary>
    private static string ResolveCategoryHint(IEnumerable<SceneToyDefinition> definitions, string fallback)
    {
        foreach (var definition in definitions)
        {
            if (!string.IsNullOrWhiteSpace(definition.CategoryHint))
            {
                return definition.CategoryHint;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Sixteen toys. The list order becomes the order of Definitions and the first-seen order
    /// within inspector groups. UnstableLight must stay in the list, because the constructor
    /// requires it as the fallback. Every numeric default here lies between 0 and 1.
    /// </summary>
    private static List<SceneToyDefinition> BuildDefinitions()
    {
        return new List<SceneToyDefinition>
        {
            NewToy(
                "UnstableLight",
                "Unstable Light",
                "Light",
                0,
                "VS|SD.Local.UnstableLight",
                "#47DEFF",
                "Unstable light",
                "Fast flicker on a local light source.",
                new Dictionary<string, double>
                {
                    ["Intensity"] = 0.50,
                    ["Spread"] = 0.22,
                    ["Chaos"] = 0.22
                },
                "Light"),
            NewToy(
                "PowerSurge",
                "Arc Trace",
                "Light",
                1,
                "VS|SD.Local.PowerSurge",
                "#FFCB63",
                "Arc trace",
                "Fine energy lines, sparks or a compact arc sphere around the selected area.",
                new Dictionary<string, double>
                {
                    ["Intensity"] = 0.74,
                    ["Spread"] = 0.26,
                    ["Shock"] = 0.58,
                    ["CoreGlow"] = 0.54,
                    ["BranchAmount"] = 0.46
                },
                "ArcTrace"),
            NewToy(
                "OminousPulse",
                "Ominous Pulse",
                "Presence",
                0,
                "VS|SD.Local.OminousPulse",
                "#A76BFF",
                "Ominous pulse",
                "Adds pressure, threat and hidden presence.",
                new Dictionary<string, double>
                {
                    ["Intensity"] = 0.52,
                    ["Spread"] = 0.42,
                    ["Pressure"] = 0.58
                },
                "Presence"),
            NewToy(
                "DustBurst",
                "Dust Burst",
                "Impact",
                0,
                "VS|SD.Local.DustBurst",
                "#86E8C1",
                "Dust burst",
                "Short impact dust for hits, reveals and pressure moments.",
                new Dictionary<string, double>
                {
                    ["Intensity"] = 0.70,
                    ["Spread"] = 0.58,
                    ["Particles"] = 0.76
                },
                "Impact"),
            NewToy(
                "AmbientDust",
                "Scene Dust",
                "Atmosphere",
                1,
                "VS|SD.Ambient.Dust",
                "#86E8C1",
                "Scene dust",
                "Layered dust and lens texture across the whole shot.",
                new Dictionary<string, double>
                {
                    ["Intensity"] = 0.54,
                    ["Density"] = 0.52,
                    ["Speed"] = 0.34,
                    ["Foreground"] = 0.22,
                    ["LensAmount"] = 0.10,
                    ["Depth"] = 0.84,
                    ["LayerBalance"] = 0.72,
                    ["Turbulence"] = 0.62
                },
                "Atmosphere"),
            NewToy(
                "HeatHaze",
                "Heat Haze",
                "Atmosphere",
                2,
                "VS|SD.Ambient.HeatHaze",
                "#FFB866",
                "Heat haze",
                "Warm shimmer and pressure for fire, desert and impact scenes.",
                new Dictionary<string, double>
                {
                    ["Intensity"] = 0.76,
                    ["Shimmer"] = 0.84,
                    ["Speed"] = 0.54,
                    ["Warmth"] = 0.62,
                    ["Distortion"] = 0.72,
                    ["VerticalRise"] = 0.82,
                    ["Refraction"] = 0.56,
                    ["Bloom"] = 0.26
                },
                "Heat"),
            NewToy(
                "FrostLens",
                "Frost Lens",
                "Atmosphere",
                3,
                "VS|SD.Ambient.FrostLens",
                "#9CE8FF",
                "Frost lens",
                "Cold breath, edge frost and subtle crystal detail.",
                new Dictionary<string, double>
                {
                    ["Intensity"] = 0.72,
                    ["Frost"] = 0.74,
                    ["Creep"] = 0.34,
                    ["Crystals"] = 0.70,
                    ["Breath"] = 0.24,
                    ["EdgeAmount"] = 0.78,
                    ["Glint"] = 0.42,
                    ["Cold"] = 0.64
                },
                "Cold"),
            NewToy(
                "DirectionalWind",
                "Moving Air",
                "Atmosphere",
                4,
                "VS|SD.Ambient.Wind",
                "#C5E8FF",
                "Moving air",
                "Directional particles and haze that make still scenes breathe.",
                new Dictionary<string, double>
                {
                    ["Intensity"] = 0.74,
                    ["Particles"] = 0.72,
                    ["Speed"] = 0.72,
                    ["Direction"] = 0.12,
                    ["Gust"] = 0.60,
                    ["StreakLength"] = 0.76,
                    ["Turbulence"] = 0.58,
                    ["Depth"] = 0.82
                },
                "Wind"),
            NewToy(
                "RevealPulse",
                "Reveal Pulse",
                "Reveal",
                0,
                "VS|SD.Local.RevealPulse",
                "#FF726A",
                "Reveal pulse",
                "Compact attention cue for reveal or focus shifts.",
                new Dictionary<string, double>
                {
                    ["Intensity"] = 0.86,
                    ["Spread"] = 0.34,
                    ["Focus"] = 0.78
                },
                "Reveal"),
            NewToy(
                "AttentionSweep",
                "Attention Sweep",
                "Attention",
                0,
                "VS|SD.Local.AttentionSweep",
                "#FFD37A",
                "Attention sweep",
                "A clean moving sweep that pulls the eye to the selected zone.",
                new Dictionary<string, double>
                {
                    ["Intensity"] = 0.56,
                    ["Width"] = 0.22,
                    ["Speed"] = 0.72,
                    ["Focus"] = 0.58,
                    ["Angle"] = 0.68,
                    ["EdgeGlow"] = 0.55,
                    ["Clarity"] = 0.62,
                    ["Tint"] = 0.34,
                    ["BackgroundHold"] = 0.18
                },
                "Attention"),
            NewToy(
                "BeatPunch",
                "Beat Punch",
                "Beats",
                0,
                "VS|SD.Beat.Punch",
                "#FFB45E",
                "Beat punch",
                "A short zoom punch for drops, hard words and impact beats.",
                new Dictionary<string, double>
                {
                    ["Intensity"] = 1.00,
                    ["Spread"] = 0.42,
                    ["Impact"] = 0.92,
                    ["Duration"] = 0.36
                },
                "BeatPunch"),
            NewToy(
                "BeatShake",
                "Beat Shake",
                "Beats",
                1,
                "VS|SD.Beat.Shake",
                "#FF955E",
                "Beat shake",
                "A tight 150-300ms shake hit without long messy wobble.",
                new Dictionary<string, double>
                {
                    ["Intensity"] = 0.96,
                    ["Spread"] = 0.46,
                    ["Impact"] = 0.92,
                    ["Duration"] = 0.34
                },
                "BeatShake"),
            NewToy(
                "BeatFlash",
                "Beat Flash",
                "Beats",
                2,
                "VS|SD.Beat.Flash",
                "#FFE17A",
                "Beat flash",
                "A quick rhythmic flash for beats, cuts and strong narration accents.",
                new Dictionary<string, double>
                {
                    ["Intensity"] = 1.00,
                    ["Spread"] = 0.56,
                    ["Impact"] = 0.94,
                    ["Duration"] = 0.30
                },
                "BeatFlash"),
            NewToy(
                "BeatBlur",
                "Beat Blur",
                "Beats",
                3,
                "VS|SD.Beat.Blur",
                "#9DDCFF",
                "Beat blur",
                "A fast motion blur hit that makes a cut feel synced and energetic.",
                new Dictionary<string, double>
                {
                    ["Intensity"] = 0.94,
                    ["Spread"] = 0.54,
                    ["Impact"] = 0.88,
                    ["Duration"] = 0.34
                },
                "BeatBlur"),
            NewToy(
                "BeatHold",
                "Beat Hold",
                "Beats",
                4,
                "VS|SD.Beat.Hold",
                "#D6F7FF",
                "Beat hold",
                "A mini freeze-feel accent that makes a beat land without changing timeline truth.",
                new Dictionary<string, double>
                {
                    ["Intensity"] = 0.90,
                    ["Spread"] = 0.48,
                    ["Impact"] = 0.90,
                    ["Duration"] = 0.42
                },
                "BeatHold"),
            NewToy(
                "BeatPull",
                "Beat Pull",
                "Beats",
                5,
                "VS|SD.Beat.Pull",
                "#BFA0FF",
                "Beat pull",
                "A quick focal pull that drags attention toward the selected point.",
                new Dictionary<string, double>
                {
                    ["Intensity"] = 0.94,
                    ["Spread"] = 0.50,
                    ["Impact"] = 0.86,
                    ["Duration"] = 0.34
                },
                "BeatPull")
        };
    }

    /// <summary>
    /// Takes its arguments by position, so swapping two string arguments compiles silently.
    /// CategoryHint is copied from the category table, with the generic hint for unknown
    /// categories. Category is stored as passed, not normalized. The numbers dictionary is stored
    /// as is, and StringDefaults holds only Profile.
    /// </summary>
    private static SceneToyDefinition NewToy(
        string id,
        string name,
        string category,
        int order,
        string effectId,
        string accent,
        string label,
        string hint,
        Dictionary<string, double> numbers,
        string profile)
    {
        var meta = ResolveCategoryMeta(category);
        return new SceneToyDefinition
        {
            ToyId = id,
            DisplayName = name,
            Category = category,
            CategoryHint = meta.Hint,
            SortOrder = order,
            EffectId = effectId,
            AccentHex = accent,
            DefaultLabel = label,
            InspectorHint = hint,
            NumericDefaults = numbers,
            StringDefaults = new Dictionary<string, string>
            {
                ["Profile"] = profile
            }
        };
    }
}

/// <summary>
/// One inspector section, built by GetInspectorGroups with its toys already sorted. The default
/// accent matches the Light entry's accent.
/// </summary>
public sealed class SceneToyCategoryGroup
{
    public string CategoryKey { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Hint { get; init; } = string.Empty;
    public string AccentHex { get; init; } = "#47DEFF";
    public IReadOnlyList<SceneToyDefinition> Toys { get; init; } = new List<SceneToyDefinition>();
}

/// <summary>
/// An immutable-reference preset whose two dictionaries remain mutable. Apply copies the numeric
/// defaults and merges the string defaults rather than handing these instances to events.
/// </summary>
public sealed class SceneToyDefinition
{
    public string ToyId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public string CategoryHint { get; init; } = string.Empty;
    public int SortOrder { get; init; }
    public string EffectId { get; init; } = string.Empty;
    public string AccentHex { get; init; } = "#47DEFF";
    public string InspectorHint { get; init; } = string.Empty;
    public string DefaultLabel { get; init; } = string.Empty;
    /// <summary>
    /// For catalog toys this is the dictionary passed to NewToy, which compares keys
    /// case-sensitively. Event copies made by CloneNumericDefaults ignore case.
    /// </summary>
    public Dictionary<string, double> NumericDefaults { get; init; } = [];
    public Dictionary<string, string> StringDefaults { get; init; } = [];
}
