using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.App.Features.DemoProjects;

public sealed class DemoProjectDefinition
{
    public string Key { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string RecipeKey { get; init; } = string.Empty;
    public string CaptionStyleKey { get; init; } = "clean_white";
    public string NarrationPresetKey { get; init; } = string.Empty;
    public IReadOnlyList<string> Lines { get; init; } = Array.Empty<string>();
    public IReadOnlyList<double> LineDurationsSeconds { get; init; } = Array.Empty<double>();
    public IReadOnlyList<string> ImageFileNames { get; init; } = Array.Empty<string>();
    public double TotalDurationSeconds => Math.Max(1.0, LineDurationsSeconds.Sum());
    public double Beat2Seconds { get; init; } = 6.0;
    public double Beat3Seconds { get; init; } = 12.0;
}

internal static class DemoProjectCatalog
{
    public static readonly IReadOnlyList<DemoProjectDefinition> Items = new[]
    {
        new DemoProjectDefinition
        {
            Key = "dark_mystery_fact",
            Title = "Dark Mystery Fact",
            RecipeKey = "dark_mystery_fact",
            CaptionStyleKey = "cinematic_lower",
            NarrationPresetKey = "mysterious",
            Beat2Seconds = 6.0,
            Beat3Seconds = 12.2,
            ImageFileNames = new[] { "demo_01.png", "demo_02.png", "demo_03.png" },
            LineDurationsSeconds = new[] { 2.8, 2.7, 3.0, 3.1, 3.0, 3.2 },
            Lines = new[]
            {
                "This forgotten signal was recorded only once.",
                "The operators thought it was a broken transmitter.",
                "Then the same pulse appeared in three distant logs.",
                "No one could explain why the pattern matched.",
                "The strangest part came from the final timestamp.",
                "It was sent before the station was even powered on."
            }
        },
        new DemoProjectDefinition
        {
            Key = "top5_countdown",
            Title = "Top 5 Countdown",
            RecipeKey = "top5_countdown",
            CaptionStyleKey = "yellow_punch",
            NarrationPresetKey = "energetic",
            Beat2Seconds = 5.4,
            Beat3Seconds = 11.0,
            ImageFileNames = new[] { "demo_01.png", "demo_02.png", "demo_03.png" },
            LineDurationsSeconds = new[] { 2.3, 2.5, 2.6, 2.6, 2.9, 3.1 },
            Lines = new[]
            {
                "These five machines were built to look impossible.",
                "Number five was already taller than a house.",
                "Number four needed a crew just to move it safely.",
                "Number three turned weight into pure spectacle.",
                "Number two made normal trucks look like toys.",
                "But number one was built like a rolling monument."
            }
        },
        new DemoProjectDefinition
        {
            Key = "history_reveal",
            Title = "History Reveal",
            RecipeKey = "history_reveal",
            CaptionStyleKey = "clean_white",
            NarrationPresetKey = "calm",
            Beat2Seconds = 6.2,
            Beat3Seconds = 12.4,
            ImageFileNames = new[] { "demo_01.png", "demo_02.png", "demo_03.png" },
            LineDurationsSeconds = new[] { 2.7, 2.8, 3.0, 3.2, 3.0, 3.1 },
            Lines = new[]
            {
                "This machine was designed for one brutal purpose.",
                "It had to move something ordinary vehicles could not touch.",
                "Engineers solved the problem with raw scale.",
                "The result looked less like transport and more like infrastructure.",
                "Only a few people ever saw it operate up close.",
                "That is why most photos still make it feel unreal."
            }
        }
    };

    public static DemoProjectDefinition? Resolve(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        return Items.FirstOrDefault(x => string.Equals(x.Key, key.Trim(), StringComparison.OrdinalIgnoreCase));
    }
}
