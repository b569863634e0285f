/*
 * Turns a frame's caption and grounding results into a fixed 24-number feature vector, together
 * with a confidence and a summary line. Color is sampled again from the image path rather than
 * taken from the caption result. Themes that the caption left out read as zero, so the vector
 * length stays the same whatever the caption produced.
 */
using System;
using System.Linq;
using RalmeDor.Core.Obdemex.HookEngine.Filmic;

namespace RalmeDor.Core.Obdemex.SceneUnderstanding.Providers;

public sealed class LocalHeuristicEmbeddingProvider : IVisionEmbeddingProvider
{
    public VisionEmbeddingResult Analyze(
        VisualStoryNode node,
        string imagePath,
        VisionCaptionResult caption,
        VisionGroundingResult grounding,
        int index)
    {
        SceneColorProbeResult color = SceneColorProbe.Sample(imagePath);
        // Layout by position: nine theme scores, then five color energies, then ten grounding
        // confidences. Any code that compares these vectors by position depends on this order.
        var vector = new double[]
        {
            Read(caption, SceneThemeKind.Ocean),
            Read(caption, SceneThemeKind.Fire),
            Read(caption, SceneThemeKind.Monster),
            Read(caption, SceneThemeKind.Tech),
            Read(caption, SceneThemeKind.Reflection),
            Read(caption, SceneThemeKind.Corridor),
            Read(caption, SceneThemeKind.Arcane),
            Read(caption, SceneThemeKind.Sacred),
            Read(caption, SceneThemeKind.Corruption),
            color.RedEnergy,
            color.BlueEnergy,
            color.GreenEnergy,
            color.DarkEnergy,
            color.BrightEnergy,
            grounding.SubjectZoneConfidence,
            grounding.ThreatRegionConfidence,
            grounding.RevealZoneConfidence,
            grounding.PayoffZoneConfidence,
            grounding.ReflectionConfidence,
            grounding.WaterSurfaceConfidence,
            grounding.ThresholdZoneConfidence,
            grounding.LightSourceConfidence,
            grounding.ForegroundZoneConfidence,
            grounding.BackgroundZoneConfidence
        };

        // Starts from a base of 0.40. Example: caption confidence 0.44, subject 0.5 and threat 0.3
        // give 0.40+0.132+0.06+0.024 = 0.616.
        return new VisionEmbeddingResult
        {
            Vector = vector,
            Confidence = Math.Clamp(0.40 + caption.Confidence * 0.30 + grounding.SubjectZoneConfidence * 0.12 + grounding.ThreatRegionConfidence * 0.08, 0.0, 1.0),
            Summary = $"Embed[{index + 1}] theme={TopTheme(caption)} subject={grounding.SubjectZoneConfidence:0.00} threat={grounding.ThreatRegionConfidence:0.00} reveal={grounding.RevealZoneConfidence:0.00}",
            Diagnostics =
            {
                $"Embedding frame={index + 1} len={vector.Length}",
                $"RegionVec subject={grounding.SubjectZoneConfidence:0.00} threat={grounding.ThreatRegionConfidence:0.00} reveal={grounding.RevealZoneConfidence:0.00} payoff={grounding.PayoffZoneConfidence:0.00}"
            }
        };
    }

    /// <summary>
    /// The caption provider never stores non-positive scores, so a missing theme and a zero score
    /// mean the same thing here.
    /// </summary>
    private static double Read(VisionCaptionResult caption, SceneThemeKind theme) => caption.ThemeScores.TryGetValue(theme, out double value) ? value : 0.0;

    private static string TopTheme(VisionCaptionResult caption)
    {
        // Returns "Unknown" only when the caption has no theme scores. When scores tie, the stable
        // sort keeps the dictionary's enumeration order.
        return caption.ThemeScores.OrderByDescending(x => x.Value).Select(x => x.Key.ToString()).FirstOrDefault() ?? "Unknown";
    }
}
