/*
 * Holds image-analysis results for one node as normalised numbers and turns them into layout
 * hints. VisualEvidenceSnapshot carries whole-frame scores in 0..1 and a direction in -1..1.
 * VisualEvidenceRegion places a snapshot in a box given by centre and size on a 0..1 frame, and
 * VisualFeatureLine is a scored segment. VisualEvidenceMap gathers a full-frame snapshot, regions
 * and lines, and picks the best region and line by confidence. From these it derives an anchor, a
 * secondary point and a radius with fixed fallbacks, then writes them into a string-keyed hint
 * dictionary, clamping each value again on the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.Core.Obdemex.Vision
{
    public sealed class VisualEvidenceSnapshot
    {
        public string SourcePath { get; set; } = string.Empty;
        public bool RealImageAnalysis { get; set; }
        public VisualEvidenceSourceKind SourceKind { get; set; }
        public string FallbackReason { get; set; } = string.Empty;
        public double Confidence { get; set; }
        public double LumaMean { get; set; }
        public double LumaRange { get; set; }
        public double EdgeEnergy { get; set; }
        public double BrightLineScore { get; set; }
        public double DarkPocketScore { get; set; }
        public double FlowScore { get; set; }
        public double ColorEnergy { get; set; }
        public double HighlightRisk { get; set; }
        public double DetailDensity { get; set; }
        public double FeatureSupport { get; set; }
        public double DominantDirectionX { get; set; }
        public double DominantDirectionY { get; set; }
        /// <summary>
        /// Defaults to 1 rather than 0, and Clamp turns any value of 0 or below back into 1.
        /// </summary>
        public double MaskCoverage { get; set; } = 1.0;

        /// <summary>
        /// Builds the fallback snapshot used when no analysis is available: every score stays 0,
        /// and a blank reason is replaced by the default text.
        /// </summary>
        public static VisualEvidenceSnapshot Empty(string reason = "MissingVisualEvidence")
        {
            return new VisualEvidenceSnapshot
            {
                RealImageAnalysis = false,
                SourceKind = VisualEvidenceSourceKind.HeuristicFallback,
                FallbackReason = string.IsNullOrWhiteSpace(reason) ? "MissingVisualEvidence" : reason,
                Confidence = 0,
                DominantDirectionX = 0,
                DominantDirectionY = -0.22
            };
        }

        /// <summary>
        /// Mutates this instance in place and returns it for chaining, so a caller's snapshot
        /// passed to VisualEvidenceRegion.Create is altered too. Scores go to 0..1 and the two
        /// direction components to -1..1.
        /// </summary>
        public VisualEvidenceSnapshot Clamp()
        {
            Confidence = Clamp01(Confidence);
            LumaMean = Clamp01(LumaMean);
            LumaRange = Clamp01(LumaRange);
            EdgeEnergy = Clamp01(EdgeEnergy);
            BrightLineScore = Clamp01(BrightLineScore);
            DarkPocketScore = Clamp01(DarkPocketScore);
            FlowScore = Clamp01(FlowScore);
            ColorEnergy = Clamp01(ColorEnergy);
            HighlightRisk = Clamp01(HighlightRisk);
            DetailDensity = Clamp01(DetailDensity);
            FeatureSupport = Clamp01(FeatureSupport);
            DominantDirectionX = ClampSigned(DominantDirectionX);
            DominantDirectionY = ClampSigned(DominantDirectionY);
            MaskCoverage = Clamp01(MaskCoverage <= 0 ? 1.0 : MaskCoverage);
            return this;
        }

        private static double Clamp01(double value)
        {
            // NaN and infinities collapse to 0 rather than to a bound, so positive infinity
            // becomes 0, not 1.
            if (double.IsNaN(value) || double.IsInfinity(value)) return 0;
            return value < 0 ? 0 : (value > 1 ? 1 : value);
        }

        private static double ClampSigned(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return 0;
            return value < -1 ? -1 : (value > 1 ? 1 : value);
        }
    }

    public sealed class VisualEvidenceRegion
    {
        public VisualEvidenceRegionKind Kind { get; set; }
        public string Label { get; set; } = string.Empty;
        public double CenterX { get; set; } = 0.5;
        public double CenterY { get; set; } = 0.5;
        public double Width { get; set; } = 0.20;
        public double Height { get; set; } = 0.20;
        public double Confidence { get; set; }
        public VisualEvidenceSnapshot Snapshot { get; set; } = new();

        /// <summary>
        /// Edges are clamped separately from the centre, so a box near the border is cut off:
        /// CenterX 0.95 with Width 0.2 gives Left 0.85 and Right 1.0 instead of 1.05.
        /// </summary>
        public double Left => Math.Clamp(CenterX - Width * 0.5, 0, 1);
        public double Top => Math.Clamp(CenterY - Height * 0.5, 0, 1);
        public double Right => Math.Clamp(CenterX + Width * 0.5, 0, 1);
        public double Bottom => Math.Clamp(CenterY + Height * 0.5, 0, 1);

        public static VisualEvidenceRegion Create(
            VisualEvidenceRegionKind kind,
            double centerX,
            double centerY,
            double width,
            double height,
            double confidence,
            VisualEvidenceSnapshot? snapshot = null,
            string? label = null)
        {
            // Size is forced into 0.02..1, so a zero or negative width still yields a visible box;
            // centre and confidence are clamped to 0..1 below.
            width = Math.Clamp(width, 0.02, 1);
            height = Math.Clamp(height, 0.02, 1);
            return new VisualEvidenceRegion
            {
                Kind = kind,
                Label = string.IsNullOrWhiteSpace(label) ? kind.ToString() : label.Trim(),
                CenterX = Math.Clamp(centerX, 0, 1),
                CenterY = Math.Clamp(centerY, 0, 1),
                Width = width,
                Height = height,
                Confidence = Math.Clamp(confidence, 0, 1),
                Snapshot = snapshot?.Clamp() ?? VisualEvidenceSnapshot.Empty()
            };
        }
    }

    public sealed class VisualFeatureLine
    {
        public string Label { get; set; } = string.Empty;
        public double StartX { get; set; } = 0.5;
        public double StartY { get; set; } = 0.5;
        public double EndX { get; set; } = 0.5;
        public double EndY { get; set; } = 0.5;
        public double Confidence { get; set; }
        public double BrightLineScore { get; set; }
        public double FlowScore { get; set; }
        public double EdgeEnergy { get; set; }

        /// <summary>
        /// Every coordinate and score is clamped to 0..1, and a blank label becomes FeatureLine.
        /// </summary>
        public static VisualFeatureLine Create(double startX, double startY, double endX, double endY, double confidence, double brightLine, double flow, double edge, string? label = null)
        {
            return new VisualFeatureLine
            {
                Label = string.IsNullOrWhiteSpace(label) ? "FeatureLine" : label.Trim(),
                StartX = Math.Clamp(startX, 0, 1),
                StartY = Math.Clamp(startY, 0, 1),
                EndX = Math.Clamp(endX, 0, 1),
                EndY = Math.Clamp(endY, 0, 1),
                Confidence = Math.Clamp(confidence, 0, 1),
                BrightLineScore = Math.Clamp(brightLine, 0, 1),
                FlowScore = Math.Clamp(flow, 0, 1),
                EdgeEnergy = Math.Clamp(edge, 0, 1)
            };
        }
    }

    public sealed class VisualEvidenceMap
    {
        public string NodeKey { get; set; } = string.Empty;
        public int NodeIndex { get; set; }
        public string SourcePath { get; set; } = string.Empty;
        public VisualEvidenceSnapshot FullFrame { get; set; } = new();
        public List<VisualEvidenceRegion> Regions { get; set; } = new();
        public List<VisualFeatureLine> FeatureLines { get; set; } = new();
        public string Summary { get; set; } = string.Empty;
        public List<string> Diagnostics { get; set; } = new();

        /// <summary>
        /// Requires an actual analysis and a confidence above 0.05; a null FullFrame counts as no
        /// real evidence.
        /// </summary>
        public bool HasRealEvidence => FullFrame?.RealImageAnalysis == true && FullFrame.Confidence > 0.05;

        /// <summary>
        /// Falls through the kinds in this order and yields null only when no region of any of
        /// these four kinds exists.
        /// </summary>
        public VisualEvidenceRegion? PrimaryRegion =>
            Best(VisualEvidenceRegionKind.PrimarySubject) ??
            Best(VisualEvidenceRegionKind.BrightLine) ??
            Best(VisualEvidenceRegionKind.EdgeFlow) ??
            Best(VisualEvidenceRegionKind.DarkPocket);

        public VisualEvidenceRegion? BrightLineRegion => Best(VisualEvidenceRegionKind.BrightLine);
        public VisualEvidenceRegion? DarkPocketRegion => Best(VisualEvidenceRegionKind.DarkPocket);
        public VisualEvidenceRegion? EdgeFlowRegion => Best(VisualEvidenceRegionKind.EdgeFlow);
        /// <summary>
        /// Null when FeatureLines is empty.
        /// </summary>
        public VisualFeatureLine? PrimaryFeatureLine => FeatureLines.OrderByDescending(x => x.Confidence).FirstOrDefault();

        /// <summary>
        /// Uses the primary region's centre, else the strongest line's start, else the frame centre
        /// 0.5.
        /// </summary>
        public double RecommendedAnchorX => PrimaryRegion?.CenterX ?? PrimaryFeatureLine?.StartX ?? 0.5;
        public double RecommendedAnchorY => PrimaryRegion?.CenterY ?? PrimaryFeatureLine?.StartY ?? 0.5;
        /// <summary>
        /// With no feature line, steps a fifth of the dominant direction away from the anchor and
        /// keeps the result within 0.02..0.98. For anchor Y 0.5 and direction Y -0.22 that gives
        /// 0.5 - 0.044 = 0.456. The fallback -0.22 matches the value Empty assigns.
        /// </summary>
        public double RecommendedSecondaryX => PrimaryFeatureLine?.EndX ?? Math.Clamp(RecommendedAnchorX + (FullFrame?.DominantDirectionX ?? 0) * 0.20, 0.02, 0.98);
        public double RecommendedSecondaryY => PrimaryFeatureLine?.EndY ?? Math.Clamp(RecommendedAnchorY + (FullFrame?.DominantDirectionY ?? -0.22) * 0.20, 0.02, 0.98);
        /// <summary>
        /// Takes 0.52 times the larger of Width and Height, clamped to 0.08..0.34. With no region
        /// both sides default to 0.18, giving 0.0936; a region 0.8 wide gives 0.416, which is
        /// capped at 0.34.
        /// </summary>
        public double RecommendedRadius => Math.Clamp(Math.Max(PrimaryRegion?.Width ?? 0.18, PrimaryRegion?.Height ?? 0.18) * 0.52, 0.08, 0.34);

        public VisualEvidenceRegion? Best(VisualEvidenceRegionKind kind)
        {
            // Null entries are skipped. The ordering is stable, so among equal confidences the
            // region earlier in Regions wins.
            return Regions.Where(x => x != null && x.Kind == kind).OrderByDescending(x => x.Confidence).FirstOrDefault();
        }

        /// <summary>
        /// Does nothing for a null dictionary and overwrites existing keys. A blank prefix becomes
        /// visual, and trailing dots are removed, so "scene." yields keys such as scene.radius
        /// rather than scene..radius.
        /// </summary>
        public void AddGlobalHints(IDictionary<string, double> hints, string prefix = "visual")
        {
            if (hints == null) return;
            // A null FullFrame is replaced by the Empty snapshot here, but the recommended values
            // below still come from the regions and lines.
            VisualEvidenceSnapshot snapshot = FullFrame ?? VisualEvidenceSnapshot.Empty();
            string safePrefix = string.IsNullOrWhiteSpace(prefix) ? "visual" : prefix.Trim().TrimEnd('.');

            Write(hints, safePrefix + ".evidence.realAnalysis", snapshot.RealImageAnalysis ? 1 : 0);
            Write(hints, safePrefix + ".evidence.confidence", snapshot.Confidence);
            Write(hints, safePrefix + ".edge.energy", snapshot.EdgeEnergy);
            Write(hints, safePrefix + ".brightLine.score", snapshot.BrightLineScore);
            Write(hints, safePrefix + ".darkPocket.score", snapshot.DarkPocketScore);
            Write(hints, safePrefix + ".flow.score", snapshot.FlowScore);
            Write(hints, safePrefix + ".featureSupport.score", snapshot.FeatureSupport);
            Write(hints, safePrefix + ".highlightRisk.score", snapshot.HighlightRisk);
            Write(hints, safePrefix + ".detailDensity.score", snapshot.DetailDensity);
            Write(hints, safePrefix + ".colorEnergy.score", snapshot.ColorEnergy);
            Write(hints, safePrefix + ".flow.x", snapshot.DominantDirectionX);
            Write(hints, safePrefix + ".flow.y", snapshot.DominantDirectionY);
            Write(hints, safePrefix + ".anchor.x", RecommendedAnchorX);
            Write(hints, safePrefix + ".anchor.y", RecommendedAnchorY);
            Write(hints, safePrefix + ".secondary.x", RecommendedSecondaryX);
            Write(hints, safePrefix + ".secondary.y", RecommendedSecondaryY);
            Write(hints, safePrefix + ".radius", RecommendedRadius);
        }

        private static void Write(IDictionary<string, double> hints, string key, double value)
        {
            if (string.IsNullOrWhiteSpace(key)) return;
            if (double.IsNaN(value) || double.IsInfinity(value)) value = 0;
            // Signedness is read from the key: every key ending in .x or .y, including anchor and
            // secondary, is clamped to -1..1, and all others to 0..1, after NaN or infinity has
            // been set to 0.
            bool signed = key.EndsWith(".x", StringComparison.OrdinalIgnoreCase) || key.EndsWith(".y", StringComparison.OrdinalIgnoreCase);
            hints[key] = signed ? Math.Clamp(value, -1, 1) : Math.Clamp(value, 0, 1);
        }
    }
}
