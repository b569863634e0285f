using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.RenderEngineV2.Jobs;
using Serilog;

namespace RalmeDor.Core.Services.TTS;

public static class StoryVoicePresetRegistry
{
    private static readonly ILogger Log = Serilog.Log.Logger.ForContext(typeof(StoryVoicePresetRegistry));

    /// <summary>
    /// Simple presets that shape delivery style without fighting "copywriting tone".
    /// NOTE: These are applied only when the card explicitly selects them.
    /// </summary>
    public sealed class StoryVoicePreset
    {
        public string Key { get; }
        public string Title { get; }
        public string Description { get; }

        /// <summary>
        /// The per-card voice settings override for render.json.
        /// Null means "do not set voice_settings" (legacy behavior).
        /// </summary>
        public TtsVoiceSettingsOverride? Override { get; }

        /// <summary>Optional one-liner shown in preview so users understand what the inline tags do.</summary>
        public string ExampleSnippet { get; }

        public StoryVoicePreset(string key, string title, string description, TtsVoiceSettingsOverride? ov, string exampleSnippet)
        {
            Key = key ?? string.Empty;
            Title = title ?? string.Empty;
            Description = description ?? string.Empty;
            Override = ov;
            ExampleSnippet = exampleSnippet ?? string.Empty;
        }

        public override string ToString() => Title;
    }

    /// <summary>Copyable English legend text used in preview UI.</summary>
    public static string DefaultLegendExample => """
HOOK: He waited... [pause 400ms] and waited.
LINE: [emotion on] This is where it gets intense. [pause 700ms]
LINE: [style 0.25] [speed 0.95] Calm... but focused.
LINE: [stability 0.55] [similarity 0.88] Keep it consistent.
LINE: [speaker_boost on] Make it punchy.
""";

    /// <summary>
    /// Built once at type initialisation; the legacy entry must stay at index 0 because the
    /// fallback lookups use it.
    /// </summary>
    private static readonly IReadOnlyList<StoryVoicePreset> _presets = BuildPresets();

    public static IReadOnlyList<StoryVoicePreset> GetAllPresets() => _presets;

    public static StoryVoicePreset GetPresetOrLegacy(string? key)
    {
        key = (key ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(key))
            return _presets[0]; // Legacy

        // An unknown key falls back to the legacy preset rather than failing; matching ignores
        // case.
        return _presets.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase))
               ?? _presets[0];
    }

    /// <summary>
    /// Returns the preset override or null when the card should NOT set voice settings.
    /// </summary>
    public static TtsVoiceSettingsOverride? ResolveOverrideOrNull(string? key)
    {
        var preset = GetPresetOrLegacy(key);
        if (preset.Override == null)
            return null;

        // Return a copy to avoid mutating the singleton preset.
        // Presets live in a shared static list, so callers must receive a copy they can change
        // freely.
        return Clone(preset.Override);
    }

    /// <summary>
    /// Merge preset override with per-line directives (start from preset, override only specified values).
    /// - Preset provides the base settings (e.g., [emotion on], [style 0.25], [speed 0.95])
    /// - Directives can override individual settings on a per-line basis
    /// - If preset is null but directives exist, create override from directives alone
    /// </summary>
    public static TtsVoiceSettingsOverride? MergePresetWithDirectives(
        TtsVoiceSettingsOverride? preset,
        TtsVoiceSettingsOverride? directives,
        bool directivesSpecifiedAutoStyle)
    {
        // No preset + no directives = use defaults
        if (preset == null && directives == null)
            return null;

        // Start from preset if available, otherwise create empty override
        var merged = preset != null ? Clone(preset) : new TtsVoiceSettingsOverride();
        
        // If no preset, ensure directives take priority (don't inherit preset's auto-style)
        if (preset == null)
        {
            // Without a preset, auto style stays off unless the directives explicitly turn it on
            // below.
            merged.EnableAutoStyle = false; // Reset to override-only mode
        }
        
        // Merge directives on top (directives always win when they're specified)
        if (directives != null)
        {
            // Only override autoStyle if explicitly specified, otherwise keep preset's
            if (directivesSpecifiedAutoStyle)
                merged.EnableAutoStyle = directives.EnableAutoStyle;
            
            // Numeric settings: directives override if non-null
            if (directives.Stability.HasValue)
                merged.Stability = directives.Stability;
            
            if (directives.SimilarityBoost.HasValue)
                merged.SimilarityBoost = directives.SimilarityBoost;
            
            if (directives.Style.HasValue)
                merged.Style = directives.Style;
            
            if (directives.Speed.HasValue)
                merged.Speed = directives.Speed;
            
            // Speaker boost: directives override if specified
            if (directives.UseSpeakerBoost.HasValue)
                merged.UseSpeakerBoost = directives.UseSpeakerBoost;
        }

        // If after merge everything is "defaults", return null.
        if (!HasAnyEffectiveSetting(merged))
            return null;

        return merged;
    }

    public static void LogPresetSelection(string cardId, string? presetKey)
    {
        var p = GetPresetOrLegacy(presetKey);
        Log.Information("[VS_TTS_PRESET] Card={CardId} Key={Key} Title={Title} HasOverride={HasOverride}",
            cardId, p.Key, p.Title, p.Override != null);
    }

    /// <summary>
    /// Shares its rule with the directive preprocessor's check, except that one also keeps an
    /// override when emotion was specified.
    /// </summary>
    private static bool HasAnyEffectiveSetting(TtsVoiceSettingsOverride v)
    {
        if (v == null) return false;
        // EnableAutoStyle defaults to false; so we can't use it alone to determine non-default.
        return v.EnableAutoStyle 
            || v.Stability.HasValue 
            || v.SimilarityBoost.HasValue 
            || v.Style.HasValue 
            || v.Speed.HasValue
            || v.UseSpeakerBoost.HasValue;
    }

    private static TtsVoiceSettingsOverride Clone(TtsVoiceSettingsOverride src)
        => new TtsVoiceSettingsOverride
        {
            EnableAutoStyle = src.EnableAutoStyle,
            Stability = src.Stability,
            SimilarityBoost = src.SimilarityBoost,
            Style = src.Style,
            Speed = src.Speed,
            UseSpeakerBoost = src.UseSpeakerBoost
        };

    private static IReadOnlyList<StoryVoicePreset> BuildPresets()
    {
        // Clamp to supported ranges in the provider too; this is “nice defaults”.
        return new List<StoryVoicePreset>
        {
            new StoryVoicePreset(
                key: "",
                title: "Legacy (no preset)",
                description: "Does not apply voice_settings overrides. Inline tags still work.",
                ov: null,
                exampleSnippet: DefaultLegendExample),

            new StoryVoicePreset(
                key: "cinematic",
                title: "Cinematic (dramatic)",
                description: "Lower stability + gentle style, good for reveals and tension.",
                ov: new TtsVoiceSettingsOverride
                {
                    EnableAutoStyle = true,
                    Stability = 0.40,
                    SimilarityBoost = 0.90,
                    Style = 0.28,
                    Speed = 0.98,
                    UseSpeakerBoost = true
                },
                exampleSnippet: @"[emotion on] ... [pause 600ms] ... [style 0.28]"),

            new StoryVoicePreset(
                key: "calm",
                title: "Calm (clear)",
                description: "Higher stability, slower speed, less style. Great for context/explanation.",
                ov: new TtsVoiceSettingsOverride
                {
                    EnableAutoStyle = false,
                    Stability = 0.70,
                    SimilarityBoost = 0.88,
                    Style = 0.12,
                    Speed = 0.95,
                    UseSpeakerBoost = false
                },
                exampleSnippet: @"[stability 0.70] [speed 0.95] ... [pause 400ms]"),

            new StoryVoicePreset(
                key: "energetic",
                title: "Energetic (fast)",
                description: "Slightly faster + punchy boost. Good for ranking-style delivery.",
                ov: new TtsVoiceSettingsOverride
                {
                    EnableAutoStyle = false,
                    Stability = 0.48,
                    SimilarityBoost = 0.90,
                    Style = 0.22,
                    Speed = 1.08,
                    UseSpeakerBoost = true
                },
                exampleSnippet: @"[speed 1.08] [speaker_boost on] ... [pause 250ms]"),

            new StoryVoicePreset(
                key: "mysterious",
                title: "Mysterious (slow tension)",
                description: "Slower and stable, but with auto-style on for subtle emotion.",
                ov: new TtsVoiceSettingsOverride
                {
                    EnableAutoStyle = true,
                    Stability = 0.62,
                    SimilarityBoost = 0.90,
                    Style = 0.20,
                    Speed = 0.92,
                    UseSpeakerBoost = false
                },
                exampleSnippet: @"[emotion on] ... [speed 0.92] ... [pause 700ms]")
        };
    }
}
