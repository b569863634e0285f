/*
 * Holds the geometric evidence for energy effects. Support points are normalised positions with a
 * score, direction and radius. An energy route keeps up to five of them, together with confidence,
 * quality, a crawl timeline and active arcs. Every route gets hashes built from locale-independent
 * text fingerprints, so equal routes hash equally on any machine.
 */
using System;
using System.Globalization;
using System.Linq;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector
{
    /// <summary>
    /// The constructor clamps every input. Position, score and radius are kept in 0–1 and direction
    /// in −1 to 1, and NaN or infinity becomes 0.
    /// </summary>
    internal readonly struct HeroFxGraphV2SupportPoint
    {
        public HeroFxGraphV2SupportPoint(float u, float v, float score, float dirX, float dirY, float radius, HeroFxGraphV2SupportEvidenceKind kind)
        {
            U = Clamp01(u);
            V = Clamp01(v);
            Score = Clamp01(score);
            DirX = ClampSigned(dirX);
            DirY = ClampSigned(dirY);
            Radius = Clamp01(radius);
            Kind = kind;
        }

        public float U { get; }
        public float V { get; }
        public float Score { get; }
        public float DirX { get; }
        public float DirY { get; }
        public float Radius { get; }
        public HeroFxGraphV2SupportEvidenceKind Kind { get; }

        /// <summary>
        /// Uses invariant culture and four decimals, so the text does not depend on locale. Values
        /// that differ only after the fourth decimal give the same fingerprint.
        /// </summary>
        public string Fingerprint()
        {
            var inv = CultureInfo.InvariantCulture;
            return string.Join(",", new[]
            {
                ((int)Kind).ToString(inv),
                U.ToString("0.0000", inv),
                V.ToString("0.0000", inv),
                Score.ToString("0.0000", inv),
                DirX.ToString("0.0000", inv),
                DirY.ToString("0.0000", inv),
                Radius.ToString("0.0000", inv)
            });
        }

        private static float Clamp01(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return 0f;
            if (value < 0f) return 0f;
            if (value > 1f) return 1f;
            return value;
        }

        private static float ClampSigned(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return 0f;
            if (value < -1f) return -1f;
            if (value > 1f) return 1f;
            return value;
        }
    }

    /// <summary>
    /// A route is fixed once it is built. Its hashes are computed in the constructor from the
    /// stored, clamped values.
    /// </summary>
    internal sealed class HeroFxGraphV2EnergyRoute
    {
        public HeroFxGraphV2EnergyRoute(System.Collections.Generic.IEnumerable<HeroFxGraphV2SupportPoint> points, float confidence, HeroFxGraphV2EnergyRouteQuality quality = HeroFxGraphV2EnergyRouteQuality.None, HeroFxGraphV2EnergyPathFailureReason failureReason = HeroFxGraphV2EnergyPathFailureReason.None, HeroFxGraphV2CrawlTimeline crawlTimeline = null, System.Collections.Generic.IReadOnlyList<HeroFxGraphV2ActiveArc> activeArcs = null)
        {
            // Only the first five points are kept. The rest are dropped without notice.
            Points = (points ?? Array.Empty<HeroFxGraphV2SupportPoint>()).Take(5).ToArray();
            Confidence = Clamp01(confidence);
            // A quality of None means the caller left it unset, so one is worked out from the
            // point count and confidence.
            Quality = quality == HeroFxGraphV2EnergyRouteQuality.None ? ResolveDefaultQuality(Points.Length, Confidence) : quality;
            FailureReason = failureReason;
            // The default timeline has one step per segment between kept points: 5 points give 4.
            // A single point or none gives 0.
            CrawlTimeline = crawlTimeline ?? HeroFxGraphV2CrawlTimeline.FromConfidence(Confidence, Math.Max(0, Points.Length - 1));
            ActiveArcs = (activeArcs ?? Array.Empty<HeroFxGraphV2ActiveArc>()).ToArray();
            ActiveArcHash = StableHash("arcs|" + string.Join("|", ActiveArcs.Select(a => a.Hash.ToString("0", System.Globalization.CultureInfo.InvariantCulture))));
            // The route hash covers the point fingerprints, confidence, quality and the arc hash.
            // Failure reason and crawl timeline are not included, so routes differing only in
            // those hash alike.
            Hash = StableHash(string.Join("|", Points.Select(p => p.Fingerprint())) + "|" + Confidence.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) + "|" + ((int)Quality).ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + ActiveArcHash.ToString("0", System.Globalization.CultureInfo.InvariantCulture));
        }

        public HeroFxGraphV2SupportPoint[] Points { get; }
        public float Confidence { get; }
        public HeroFxGraphV2EnergyRouteQuality Quality { get; }
        public HeroFxGraphV2EnergyPathFailureReason FailureReason { get; }
        public HeroFxGraphV2CrawlTimeline CrawlTimeline { get; }
        public System.Collections.Generic.IReadOnlyList<HeroFxGraphV2ActiveArc> ActiveArcs { get; }
        public double ActiveArcHash { get; }
        public double Hash { get; }
        /// <summary>
        /// A route is usable only with at least two points, confidence of at least 0.12, and Weak
        /// or Strong quality. An explicitly passed quality that is neither of those makes it
        /// unusable.
        /// </summary>
        public bool IsUsable => Points.Length >= 2 && Confidence >= 0.12f && (Quality == HeroFxGraphV2EnergyRouteQuality.Weak || Quality == HeroFxGraphV2EnergyRouteQuality.Strong);

        /// <summary>
        /// For example, 3 points at confidence 0.6 give Strong, 2 points at 0.6 give Weak, and any
        /// count at 0.1 gives Broken.
        /// </summary>
        private static HeroFxGraphV2EnergyRouteQuality ResolveDefaultQuality(int pointCount, float confidence)
        {
            if (pointCount < 2 || confidence < 0.12f) return HeroFxGraphV2EnergyRouteQuality.Broken;
            return confidence >= 0.54f && pointCount >= 3 ? HeroFxGraphV2EnergyRouteQuality.Strong : HeroFxGraphV2EnergyRouteQuality.Weak;
        }

        private static float Clamp01(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return 0f;
            if (value < 0f) return 0f;
            if (value > 1f) return 1f;
            return value;
        }

        /// <summary>
        /// Uses the support bundle's hash, so route hashes and bundle hashes are computed the same
        /// way.
        /// </summary>
        private static double StableHash(string text)
        {
            return HeroFxGraphV2SupportBundleSnapshot.StableHash(text);
        }
    }
}
