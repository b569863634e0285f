using System.IO;
using RalmeDor.Core.Obdemex.SceneUnderstanding;
using RalmeDor.Core.Obdemex.Vision;

namespace RalmeDor.App.Features.SceneUnderstanding.Semantic;

/// <summary>
/// Scores a still image against a small local prompt bank. No semantic model ships with the
/// program, so scores come from the story text (keyword matches) and from the OpenCV visual
/// evidence of the image; the result is marked as a fallback and never as model backed.
/// </summary>
internal sealed class LocalSemanticSceneProbe
{
    private const string ProviderName = "LocalSemanticSceneProbe";

    /// <summary>
    /// Each intent appears once, because Find returns the first entry for an intent. SafeText has
    /// no keywords, so only the visual pass can score it.
    /// </summary>
    private static readonly (SceneSemanticPrompt Prompt, string[] Keywords)[] PromptBank =
    {
        (Prompt("glowing_artifact", "a glowing artifact in focus", SceneSemanticIntentKind.GlowingArtifactFocus), new[] { "glow", "artifact", "crystal", "relic", "orb", "amulet" }),
        (Prompt("energy_source", "a bright energy source", SceneSemanticIntentKind.EnergySource), new[] { "energy", "power", "lightning", "electric", "reactor" }),
        (Prompt("dark_threat", "a dark threatening scene", SceneSemanticIntentKind.DarkThreat), new[] { "dark", "shadow", "threat", "danger", "fear", "night" }),
        (Prompt("creature_threat", "a creature or monster", SceneSemanticIntentKind.CreatureThreat), new[] { "monster", "creature", "beast", "dragon", "predator", "shark" }),
        (Prompt("discovery_reveal", "a discovery being revealed", SceneSemanticIntentKind.DiscoveryReveal), new[] { "discover", "found", "reveal", "secret", "hidden", "mystery" }),
        (Prompt("ancient_technology", "ancient technology", SceneSemanticIntentKind.AncientTechnology), new[] { "ancient", "ruins", "temple", "pyramid", "machine", "civilization" }),
        (Prompt("science_space", "space and science", SceneSemanticIntentKind.ScienceSpace), new[] { "space", "planet", "stars", "galaxy", "nasa", "scientist" }),
        (Prompt("sacred_power", "a sacred place of power", SceneSemanticIntentKind.SacredPower), new[] { "sacred", "holy", "god", "divine", "ritual", "altar" }),
        (Prompt("action_battle", "an action or battle scene", SceneSemanticIntentKind.ActionBattle), new[] { "battle", "fight", "war", "attack", "explosion", "chase" }),
        (Prompt("calm_atmosphere", "a calm quiet atmosphere", SceneSemanticIntentKind.CalmAtmosphere), new[] { "calm", "quiet", "peaceful", "gentle", "relax" }),
        (Prompt("subject_highlight", "one clear subject", SceneSemanticIntentKind.SubjectHighlight), new[] { "he", "she", "man", "woman", "person", "dog", "cat" }),
        (Prompt("safe_text", "clean space for text", SceneSemanticIntentKind.SafeText), Array.Empty<string>()),
        (Prompt("clean_promo", "a clean product shot", SceneSemanticIntentKind.CleanPromo), new[] { "product", "sale", "offer", "buy", "shop", "price" })
    };

    public SceneSemanticProbeResult AnalyzeStillImage(string imagePath, int nodeIndex, VisualEvidenceMap? visual, string? storyText)
    {
        // A negative node index is stored as 0. The result is a fallback even on success, and only
        // a missing image replaces the reason.
        var result = new SceneSemanticProbeResult
        {
            NodeIndex = Math.Max(0, nodeIndex),
            SourcePath = imagePath ?? string.Empty,
            Provider = ProviderName,
            ModelId = string.Empty,
            ModelBacked = false,
            FallbackUsed = true,
            FallbackReason = "SemanticModelNotInstalled"
        };

        // Returns before any scoring, so the scores stay empty and RecomputeConfidence is not run.
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            result.FallbackReason = "MissingImagePath";
            result.Diagnostics.Add("Semantic probe skipped: image not found.");
            return result;
        }

        AddTextScores(result, storyText);
        AddVisualScores(result, visual);
        result.RecomputeConfidence();
        // The count covers text and visual scores together, since both go through AddOrBoost.
        result.Diagnostics.Add($"Semantic probe fallback: text+visual scores={result.Scores.Count}, confidence={result.Confidence:0.00}.");
        return result;
    }

    private static void AddTextScores(SceneSemanticProbeResult result, string? storyText)
    {
        if (string.IsNullOrWhiteSpace(storyText))
        {
            return;
        }

        // Keywords are lowercase, so the text is lowered first. Hyphens and apostrophes split
        // words: "dragon's" yields "dragon" and "s".
        var words = storyText
            .ToLowerInvariant()
            .Split(new[] { ' ', '\t', '\r', '\n', '.', ',', '!', '?', ';', ':', '"', '\'', '(', ')', '-' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var (prompt, keywords) in PromptBank)
        {
            if (keywords.Length == 0)
            {
                continue;
            }

            // Each keyword counts once. Keywords of four letters or more also match as a word prefix
            // ("glowing" matches "glow"), shorter ones only as whole words; the first hit gives
            // 0.34 and each further distinct keyword adds 0.14.
            var hits = keywords.Count(keyword => words.Any(word => word == keyword || (keyword.Length >= 4 && word.StartsWith(keyword, StringComparison.Ordinal))));
            if (hits > 0)
            {
                // Three distinct keywords give 0.34 + 2 × 0.14 = 0.62. Nothing caps the sum here,
                // so six hits give 1.04.
                result.AddOrBoost(prompt, 0.34 + (hits - 1) * 0.14, "text");
            }
        }
    }

    private static void AddVisualScores(SceneSemanticProbeResult result, VisualEvidenceMap? visual)
    {
        var full = visual?.FullFrame;
        // Without usable evidence no visual score is added, so the text scores alone feed the
        // confidence.
        if (visual == null || full == null || !visual.HasRealEvidence)
        {
            result.Diagnostics.Add("Semantic probe: no real visual evidence.");
            return;
        }

        result.AddOrBoost(Find(SceneSemanticIntentKind.GlowingArtifactFocus), full.BrightLineScore * 0.6 + full.DarkPocketScore * 0.25, "visual");
        result.AddOrBoost(Find(SceneSemanticIntentKind.EnergySource), full.BrightLineScore * 0.45 + full.ColorEnergy * 0.3 + full.HighlightRisk * 0.15, "visual");
        // Only a mean luma below 0.5 adds to the score. A luma of 0.2 adds 0.3 × 0.4 = 0.12.
        result.AddOrBoost(Find(SceneSemanticIntentKind.DarkThreat), full.DarkPocketScore * 0.7 + Math.Max(0, 0.5 - full.LumaMean) * 0.4, "visual");
        result.AddOrBoost(Find(SceneSemanticIntentKind.ActionBattle), full.FlowScore * 0.45 + full.EdgeEnergy * 0.3, "visual");
        // The score is highest for a frame with no edge energy and no highlight risk: 0.4 + 0.2 =
        // 0.6.
        result.AddOrBoost(Find(SceneSemanticIntentKind.CalmAtmosphere), (1 - full.EdgeEnergy) * 0.4 + (1 - full.HighlightRisk) * 0.2, "visual");
        // With no primary region, only feature support counts.
        result.AddOrBoost(Find(SceneSemanticIntentKind.SubjectHighlight), (visual.PrimaryRegion?.Confidence ?? 0) * 0.5 + full.FeatureSupport * 0.2, "visual");
        // Low detail and few highlights leave room for captions.
        result.AddOrBoost(Find(SceneSemanticIntentKind.SafeText), (1 - full.DetailDensity) * 0.45 + (1 - full.HighlightRisk) * 0.15, "visual");
    }

    /// <summary>
    /// First throws for an intent not in the bank. It is called only with intents listed there.
    /// </summary>
    private static SceneSemanticPrompt Find(SceneSemanticIntentKind intent)
        => PromptBank.First(x => x.Prompt.Intent == intent).Prompt;

    private static SceneSemanticPrompt Prompt(string key, string text, SceneSemanticIntentKind intent)
        => new() { Key = key, Text = text, Intent = intent };
}
