/*
 * Adds region-based detail on top of the local heuristic vision providers and offers a coarse
 * color probe for image files. The caption and embedding providers each run their heuristic
 * counterpart first. They then take, for each scene region role, the highest-confidence grounded
 * region and fold its label or confidence into the caption, tags, vector, confidence and
 * diagnostics. SceneColorProbe samples a pixel grid of one image and averages channel dominance
 * and luminance into energies between 0 and 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using RalmeDor.Core.Obdemex.HookEngine.Filmic;

namespace RalmeDor.Core.Obdemex.SceneUnderstanding.Providers
{
    internal static class SceneColorProbe
    {
        /// <summary>
        /// Returns default values when path is blank or missing, and also when decoding or reading
        /// fails, since every exception is swallowed. Energies are written only after a full pass
        /// over the sampled pixels.
        /// </summary>
        public static SceneColorProbeResult Sample(string path)
        {
            var result = new SceneColorProbeResult();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return result;
            }

            try
            {
                using var stream = File.OpenRead(path);
                // OnLoad reads the whole image up front. Only the first frame is sampled, and
                // embedded color profiles are ignored.
                var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
                BitmapSource frame = decoder.Frames[0];
                // Converting to Bgra32 fixes the layout at four bytes per pixel in blue, green,
                // red, alpha order, which the stride and the index offsets below rely on.
                if (frame.Format != System.Windows.Media.PixelFormats.Bgra32)
                {
                    var converted = new FormatConvertedBitmap();
                    converted.BeginInit();
                    converted.Source = frame;
                    converted.DestinationFormat = System.Windows.Media.PixelFormats.Bgra32;
                    converted.EndInit();
                    frame = converted;
                }

                int width = Math.Max(1, frame.PixelWidth);
                int height = Math.Max(1, frame.PixelHeight);
                int stride = width * 4;
                var pixels = new byte[stride * height];
                frame.CopyPixels(pixels, stride, 0);

                double red = 0;
                double blue = 0;
                double green = 0;
                double dark = 0;
                double bright = 0;
                int sampleCount = 0;
                // Steps keep the grid near 64 samples per axis. A 1920-pixel width gives step 30
                // and 64 columns, while a 100-pixel width gives step 1 and all 100 columns,
                // because integer division below 64 is clamped to 1.
                int stepX = Math.Max(1, width / 64);
                int stepY = Math.Max(1, height / 64);

                for (int y = 0; y < height; y += stepY)
                {
                    int row = y * stride;
                    for (int x = 0; x < width; x += stepX)
                    {
                        int index = row + (x * 4);
                        double b = pixels[index] / 255.0;
                        double g = pixels[index + 1] / 255.0;
                        double r = pixels[index + 2] / 255.0;
                        double luminance = (0.2126 * r) + (0.7152 * g) + (0.0722 * b);

                        // Each channel counts only by how far it exceeds the larger of the other
                        // two. For r=0.8, g=0.3, b=0.2 this adds 0.5 to red and nothing to blue or
                        // green, and grays add nothing at all.
                        red += Math.Max(0.0, r - Math.Max(g, b));
                        blue += Math.Max(0.0, b - Math.Max(r, g));
                        green += Math.Max(0.0, g - Math.Max(r, b));
                        dark += (1.0 - luminance);
                        bright += luminance;
                        sampleCount++;
                    }
                }

                if (sampleCount > 0)
                {
                    result.RedEnergy = Math.Clamp(red / sampleCount, 0.0, 1.0);
                    result.BlueEnergy = Math.Clamp(blue / sampleCount, 0.0, 1.0);
                    result.GreenEnergy = Math.Clamp(green / sampleCount, 0.0, 1.0);
                    result.DarkEnergy = Math.Clamp(dark / sampleCount, 0.0, 1.0);
                    result.BrightEnergy = Math.Clamp(bright / sampleCount, 0.0, 1.0);
                }
            }
            catch
            {
                return result;
            }

            return result;
        }
    }

    /// <summary>
    /// Wraps LocalHeuristicCaptionProvider: the heuristic result object is modified in place and
    /// returned, not copied.
    /// </summary>
    public sealed class LocalStructuredCaptionProvider : IVisionCaptionProvider
    {
        private readonly LocalHeuristicCaptionProvider _fallback = new();

        public VisionCaptionResult Analyze(VisualStoryNode node, string imagePath, string hookText, string storyText, VisionGroundingResult grounding, int index)
        {
            var result = _fallback.Analyze(node, imagePath, hookText, storyText, grounding, index);
            var subjectLabel = BestRegionLabel(grounding, SceneRegionRoleKind.Subject, "subject");
            var threatLabel = BestRegionLabel(grounding, SceneRegionRoleKind.Threat, "threat");
            var revealLabel = BestRegionLabel(grounding, SceneRegionRoleKind.Reveal, "reveal");
            var payoffLabel = BestRegionLabel(grounding, SceneRegionRoleKind.Payoff, "payoff");
            var lightLabel = BestRegionLabel(grounding, SceneRegionRoleKind.LightSource, "light");
            // Themes are ranked by score. With no scores both names are "Unknown", and with one
            // score only the supporting theme is. Ties keep the dictionary's enumeration order
            // because the ordering is stable.
            var winningTheme = result.ThemeScores.OrderByDescending(x => x.Value).Select(x => x.Key.ToString()).FirstOrDefault() ?? "Unknown";
            var supportingTheme = result.ThemeScores.OrderByDescending(x => x.Value).Skip(1).Select(x => x.Key.ToString()).FirstOrDefault() ?? "Unknown";

            result.Caption =
                $"Frame {index + 1}: theme={winningTheme}/{supportingTheme}; subject={subjectLabel}; threat={threatLabel}; reveal={revealLabel}; payoff={payoffLabel}; light={lightLabel}.";
            // Raises the heuristic confidence by 8% of subject-zone and 5% of payoff-zone
            // confidence, capped at 1. For example, 0.70 with zone values 1.0 and 0.5 becomes 0.70
            // + 0.08 + 0.025 = 0.805.
            result.Confidence = Math.Clamp(result.Confidence + (grounding.SubjectZoneConfidence * 0.08d) + (grounding.PayoffZoneConfidence * 0.05d), 0.0, 1.0);

            result.Diagnostics.Add(
                $"StructuredCaption subject={subjectLabel} threat={threatLabel} reveal={revealLabel} payoff={payoffLabel} light={lightLabel}");
            // Fallback words such as "subject" are tagged too when no region of that role exists,
            // because BestRegionLabel never returns a blank label.
            AddTag(result, subjectLabel);
            AddTag(result, threatLabel);
            AddTag(result, revealLabel);
            AddTag(result, payoffLabel);
            if (grounding.LightSourceConfidence > 0.30d)
            {
                AddTag(result, "LightSource");
            }

            return result;
        }

        /// <summary>
        /// Picks the highest-confidence region with the given role. A region with a blank label
        /// yields the role's enum name, and no region at all yields the supplied fallback word.
        /// </summary>
        private static string BestRegionLabel(VisionGroundingResult grounding, SceneRegionRoleKind role, string fallback)
        {
            var region = grounding.Regions
                .Where(x => x.Role == role)
                .OrderByDescending(x => x.Confidence)
                .FirstOrDefault();
            if (region == null)
            {
                return fallback;
            }

            return string.IsNullOrWhiteSpace(region.Label) ? role.ToString() : region.Label;
        }

        private static void AddTag(VisionCaptionResult result, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            // Tags are de-duplicated case-insensitively, so "Threat" is skipped when "threat" is
            // already present.
            if (!result.Tags.Contains(value, StringComparer.OrdinalIgnoreCase))
            {
                result.Tags.Add(value);
            }
        }
    }

    public sealed class LocalStructuredEmbeddingProvider : IVisionEmbeddingProvider
    {
        private readonly LocalHeuristicEmbeddingProvider _fallback = new();

        public VisionEmbeddingResult Analyze(VisualStoryNode node, string imagePath, VisionCaptionResult caption, VisionGroundingResult grounding, int index)
        {
            var result = _fallback.Analyze(node, imagePath, caption, grounding, index);
            // A null heuristic vector is treated as empty, so the result then holds only the
            // twelve appended features.
            var baseVector = result.Vector ?? Array.Empty<double>();
            var structuredVector = new List<double>(baseVector.Length + 12);
            structuredVector.AddRange(baseVector);
            // The appended features are position-based: six role confidences come first, then six
            // grounding confidences. Reordering these lines changes what each vector slot means.
            structuredVector.Add(RoleConfidence(grounding, SceneRegionRoleKind.Subject));
            structuredVector.Add(RoleConfidence(grounding, SceneRegionRoleKind.Threat));
            structuredVector.Add(RoleConfidence(grounding, SceneRegionRoleKind.Reveal));
            structuredVector.Add(RoleConfidence(grounding, SceneRegionRoleKind.Payoff));
            structuredVector.Add(RoleConfidence(grounding, SceneRegionRoleKind.LightSource));
            structuredVector.Add(RoleConfidence(grounding, SceneRegionRoleKind.Threshold));
            structuredVector.Add(grounding.EyeConfidence);
            structuredVector.Add(grounding.MouthConfidence);
            structuredVector.Add(grounding.FaceConfidence);
            structuredVector.Add(grounding.LightSourceConfidence);
            structuredVector.Add(grounding.HorizonConfidence);
            structuredVector.Add(grounding.ReflectionConfidence);

            result.Vector = structuredVector.ToArray();
            // Same capped boost pattern as the caption provider, using 6% of payoff-zone and 4% of
            // reveal-zone confidence.
            result.Confidence = Math.Clamp(result.Confidence + (grounding.PayoffZoneConfidence * 0.06d) + (grounding.RevealZoneConfidence * 0.04d), 0.0, 1.0);
            // The summary prints the grounding zone fields, while the diagnostics line recomputes
            // values from the regions via RoleConfidence, so the two can differ.
            result.Summary = $"Embed[{index + 1}] theme={TopTheme(caption)} subject={grounding.SubjectZoneConfidence:0.00} threat={grounding.ThreatRegionConfidence:0.00} reveal={grounding.RevealZoneConfidence:0.00} payoff={grounding.PayoffZoneConfidence:0.00} structured=1";
            result.Diagnostics.Add(
                $"StructuredEmbedding len={result.Vector.Length} subject={RoleConfidence(grounding, SceneRegionRoleKind.Subject):0.00} threat={RoleConfidence(grounding, SceneRegionRoleKind.Threat):0.00} payoff={RoleConfidence(grounding, SceneRegionRoleKind.Payoff):0.00}");
            return result;
        }

        /// <summary>
        /// Highest confidence among regions with the role, or 0 when there is none.
        /// </summary>
        private static double RoleConfidence(VisionGroundingResult grounding, SceneRegionRoleKind role)
            => grounding.Regions
                .Where(x => x.Role == role)
                .OrderByDescending(x => x.Confidence)
                .Select(x => x.Confidence)
                .FirstOrDefault();

        private static string TopTheme(VisionCaptionResult caption)
            => caption.ThemeScores.OrderByDescending(x => x.Value).Select(x => x.Key.ToString()).FirstOrDefault() ?? "Unknown";
    }
}
