/*
 * Scores nine scene themes for one frame by mixing keyword hits from the image file name, hook
 * text and story text with grounding confidences and color energies sampled from the image. It
 * then derives tags, an overall confidence and a one-line caption from the two highest themes. The
 * grounding result has to be computed beforehand, because its confidences and regions feed both
 * the scores and the caption.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.HookEngine.Filmic;

namespace RalmeDor.Core.Obdemex.SceneUnderstanding.Providers;

public sealed class LocalHeuristicCaptionProvider : IVisionCaptionProvider
{
    public VisionCaptionResult Analyze(
        VisualStoryNode node,
        string imagePath,
        string hookText,
        string storyText,
        VisionGroundingResult grounding,
        int index)
    {
        VisionCaptionResult result = new VisionCaptionResult();
        string fileName = System.IO.Path.GetFileNameWithoutExtension(imagePath);
        // Match tests each token as a plain substring of this corpus, so a short token also hits
        // inside longer words, for example "core" inside "score".
        string corpus = (fileName + " " + hookText + " " + storyText).ToLowerInvariant();
        SceneColorProbeResult color = SceneColorProbe.Sample(imagePath);

        // Each theme score is its keyword share plus grounding and color terms. Example: three
        // ocean words give Match 0.42, so 0.42*0.46 = 0.193; a water surface of 0.5 adds 0.12 and
        // blue energy of 0.4 adds 0.088, for 0.401.
        AddScore(result, SceneThemeKind.Ocean, Match(corpus, "ocean", "sea", "water", "wave", "deep", "abyss", "ship", "hull", "kraken", "underwater") * 0.46 + grounding.WaterSurfaceConfidence * 0.24 + grounding.ReflectionConfidence * 0.08 + color.BlueEnergy * 0.22);
        AddScore(result, SceneThemeKind.Fire, Match(corpus, "fire", "flame", "inferno", "burn", "ember", "lava", "molten", "demon", "hell") * 0.54 + color.RedEnergy * 0.24 + grounding.LightSourceConfidence * 0.12 + grounding.ThreatRegionConfidence * 0.06);
        AddScore(result, SceneThemeKind.Monster, Match(corpus, "monster", "creature", "beast", "teeth", "jaw", "eyes", "fins", "spines", "watcher", "shadow moved") * 0.50 + grounding.ThreatRegionConfidence * 0.22 + grounding.EyeConfidence * 0.10 + grounding.FaceConfidence * 0.06);
        AddScore(result, SceneThemeKind.Tech, Match(corpus, "tech", "reactor", "system", "signal", "terminal", "visor", "machine", "android", "core") * 0.56 + grounding.LightSourceConfidence * 0.16 + color.GreenEnergy * 0.06 + color.BlueEnergy * 0.06);
        AddScore(result, SceneThemeKind.Reflection, Match(corpus, "reflection", "mirror", "glass", "visor", "shimmer") * 0.52 + grounding.ReflectionConfidence * 0.28 + grounding.RevealZoneConfidence * 0.08);
        AddScore(result, SceneThemeKind.Corridor, Match(corpus, "corridor", "hallway", "door", "threshold", "tunnel", "passage") * 0.54 + grounding.ThresholdZoneConfidence * 0.24 + grounding.BackgroundZoneConfidence * 0.06);
        AddScore(result, SceneThemeKind.Arcane, Match(corpus, "arcane", "magic", "ritual", "rune", "portal", "summon") * 0.56 + grounding.LightSourceConfidence * 0.10 + color.GreenEnergy * 0.06 + color.BlueEnergy * 0.08);
        AddScore(result, SceneThemeKind.Sacred, Match(corpus, "sacred", "halo", "divine", "celestial", "angel", "artifact", "altar") * 0.58 + grounding.LightSourceConfidence * 0.14 + color.BrightEnergy * 0.10);
        AddScore(result, SceneThemeKind.Corruption, Match(corpus, "corrupt", "vein", "mutation", "infected", "flesh", "organic") * 0.56 + grounding.ThreatRegionConfidence * 0.14 + color.RedEnergy * 0.10 + color.DarkEnergy * 0.08);

        // Only themes that scored above zero are in the dictionary. If none did, primary is the
        // default pair: the enum's default value with score 0, which adds no tag but still appears
        // in the caption.
        List<KeyValuePair<SceneThemeKind, double>> ordered = result.ThemeScores.OrderByDescending(x => x.Value).ToList();
        KeyValuePair<SceneThemeKind, double> primary = ordered.FirstOrDefault();
        // When only one theme scored, secondary is also the default pair with score 0.
        KeyValuePair<SceneThemeKind, double> secondary = ordered.Skip(1).FirstOrDefault();

        // Grounding tags come first, so they lead the four tags that the caption shows; AddTagIf
        // skips a tag already present in any letter case.
        AddTagIf(result, grounding.FaceConfidence > 0.42, "FaceAnchor");
        AddTagIf(result, grounding.EyeConfidence > 0.38, "Eyes");
        AddTagIf(result, grounding.ReflectionConfidence > 0.42, "Reflection");
        AddTagIf(result, grounding.ThresholdZoneConfidence > 0.42, "Threshold");
        AddTagIf(result, grounding.WaterSurfaceConfidence > 0.42, "Surface");
        AddTagIf(result, grounding.LightSourceConfidence > 0.42, "Light");
        // Theme tags need a score above 0.26 for the primary theme and above 0.22 for the
        // secondary one.
        if (primary.Value > 0.26) result.Tags.Add(primary.Key.ToString());
        if (secondary.Value > 0.22) result.Tags.Add(secondary.Key.ToString());

        // The fixed 0.10 is a floor when every term is zero. Example: primary 0.40, subject 0.5,
        // threat 0.3 and reveal 0.2 give 0.208+0.07+0.042+0.02+0.10 = 0.44.
        result.Confidence = Math.Clamp(primary.Value * 0.52 + grounding.SubjectZoneConfidence * 0.14 + grounding.ThreatRegionConfidence * 0.14 + grounding.RevealZoneConfidence * 0.10 + 0.10, 0.0, 1.0);
        // Names the roles of the three most confident grounding regions.
        string zones = grounding.Regions.Count == 0 ? "no strong zones" : string.Join(", ", grounding.Regions.OrderByDescending(x => x.Confidence).Take(3).Select(x => x.Role.ToString()));
        // The frame number is shown 1-based, and only the first four tags are listed.
        result.Caption = $"Frame {index + 1}: {primary.Key}/{secondary.Key}; zones={zones}; tags={string.Join(", ", result.Tags.Take(4))}.";
        result.Diagnostics.Add($"Caption primary={primary.Key}:{primary.Value:0.00} secondary={secondary.Key}:{secondary.Value:0.00}");
        result.Diagnostics.Add($"Grounding face={grounding.FaceConfidence:0.00} threat={grounding.ThreatRegionConfidence:0.00} reveal={grounding.RevealZoneConfidence:0.00}");
        return result;
    }

    private static void AddTagIf(VisionCaptionResult result, bool when, string tag)
    {
        if (when && !result.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase))
            result.Tags.Add(tag);
    }

    /// <summary>
    /// Each distinct token found adds 0.14, and blank tokens are ignored. Seven hits give 0.98;
    /// eight or more exceed 1.0 and are clamped to 1.0.
    /// </summary>
    private static double Match(string text, params string[] tokens)
    {
        double total = 0.0;
        foreach (string token in tokens)
        {
            if (string.IsNullOrWhiteSpace(token))
                continue;

            if (text.Contains(token, StringComparison.OrdinalIgnoreCase))
                total += 0.14;
        }

        return Math.Clamp(total, 0.0, 1.0);
    }

    /// <summary>
    /// A score of zero or less leaves the theme out of the dictionary, so it cannot become primary
    /// or secondary. A score above 1.0 is clamped, and a repeated theme overwrites the earlier
    /// entry.
    /// </summary>
    private static void AddScore(VisionCaptionResult result, SceneThemeKind theme, double score)
    {
        if (score <= 0)
            return;

        result.ThemeScores[theme] = Math.Clamp(score, 0.0, 1.0);
    }
}
