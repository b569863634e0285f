/*
 * Holds a fixed energy-path result (nodes, edges, routes, active arcs, a quality grade, a failure
 * reason and a confidence) and derives hashes from it. The constructor copies each list, turning
 * null into empty, and clamps the confidence. It then hashes each list on its own and folds those
 * four hashes with the scalar fields into GraphHash.
 */
using System.Globalization;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

internal sealed class HeroFxGraphV2EnergyPathGraph
{
    public HeroFxGraphV2EnergyPathGraph(
        IReadOnlyList<HeroFxGraphV2EnergyPathNode> nodes,
        IReadOnlyList<HeroFxGraphV2EnergyPathEdge> edges,
        IReadOnlyList<HeroFxGraphV2EnergyRoute> routes,
        IReadOnlyList<HeroFxGraphV2ActiveArc> activeArcs,
        HeroFxGraphV2EnergyRouteQuality quality,
        HeroFxGraphV2EnergyPathFailureReason failureReason,
        float confidence)
    {
        // ToArray takes a copy, so later changes to the caller's list do not reach this graph.
        Nodes = nodes?.ToArray() ?? Array.Empty<HeroFxGraphV2EnergyPathNode>();
        Edges = edges?.ToArray() ?? Array.Empty<HeroFxGraphV2EnergyPathEdge>();
        Routes = routes?.ToArray() ?? Array.Empty<HeroFxGraphV2EnergyRoute>();
        ActiveArcs = activeArcs?.ToArray() ?? Array.Empty<HeroFxGraphV2ActiveArc>();
        Quality = quality;
        FailureReason = failureReason;
        Confidence = Clamp01(confidence);
        // Each part carries its own tag, so an empty node list hashes "nodes|" and an empty edge
        // list hashes "edges|". List order feeds the joined text, so the same items in another
        // order give different text.
        NodeHash = StableHash("nodes|" + string.Join("|", Nodes.Select(n => n.Fingerprint())));
        EdgeHash = StableHash("edges|" + string.Join("|", Edges.Select(e => e.Fingerprint())));
        RouteHash = StableHash("routes|" + string.Join("|", Routes.Select(r => r.Hash.ToString("0", CultureInfo.InvariantCulture))));
        ActiveArcHash = StableHash("arcs|" + string.Join("|", ActiveArcs.Select(a => a.Hash.ToString("0", CultureInfo.InvariantCulture))));
        // Confidence is cut to four decimals here, so 0.12344 and 0.12341 both become "0.1234" and
        // give the same GraphHash. The invariant culture keeps "." as the separator under any
        // locale.
        GraphHash = StableHash(string.Join("|",
            "energy-path-v2",
            NodeHash.ToString("0", CultureInfo.InvariantCulture),
            EdgeHash.ToString("0", CultureInfo.InvariantCulture),
            RouteHash.ToString("0", CultureInfo.InvariantCulture),
            ActiveArcHash.ToString("0", CultureInfo.InvariantCulture),
            ((int)Quality).ToString(CultureInfo.InvariantCulture),
            ((int)FailureReason).ToString(CultureInfo.InvariantCulture),
            Confidence.ToString("0.0000", CultureInfo.InvariantCulture)));
    }

    public IReadOnlyList<HeroFxGraphV2EnergyPathNode> Nodes { get; }
    public IReadOnlyList<HeroFxGraphV2EnergyPathEdge> Edges { get; }
    public IReadOnlyList<HeroFxGraphV2EnergyRoute> Routes { get; }
    public IReadOnlyList<HeroFxGraphV2ActiveArc> ActiveArcs { get; }
    public HeroFxGraphV2EnergyRouteQuality Quality { get; }
    public HeroFxGraphV2EnergyPathFailureReason FailureReason { get; }
    public float Confidence { get; }
    public double NodeHash { get; }
    public double EdgeHash { get; }
    public double RouteHash { get; }
    public double ActiveArcHash { get; }
    public double GraphHash { get; }
    /// <summary>
    /// True only with at least one active arc and a Strong or Weak grade; None fails.
    /// </summary>
    public bool HasUsableCrawl => ActiveArcs.Count > 0 && (Quality == HeroFxGraphV2EnergyRouteQuality.Strong || Quality == HeroFxGraphV2EnergyRouteQuality.Weak);

    /// <summary>
    /// Builds the failed form: every list empty, quality None, confidence 0.
    /// </summary>
    public static HeroFxGraphV2EnergyPathGraph Empty(HeroFxGraphV2EnergyPathFailureReason reason)
    {
        return new HeroFxGraphV2EnergyPathGraph(
            Array.Empty<HeroFxGraphV2EnergyPathNode>(),
            Array.Empty<HeroFxGraphV2EnergyPathEdge>(),
            Array.Empty<HeroFxGraphV2EnergyRoute>(),
            Array.Empty<HeroFxGraphV2ActiveArc>(),
            HeroFxGraphV2EnergyRouteQuality.None,
            reason,
            0f);
    }

    private static double StableHash(string text)
    {
        return HeroFxGraphV2SupportBundleSnapshot.StableHash(text);
    }

    private static float Clamp01(float value)
    {
        // NaN and both infinities map to 0 rather than being clamped, so +Infinity gives 0, not 1,
        // while 1.7 gives 1 and -0.2 gives 0.
        return float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Clamp(value, 0f, 1f);
    }
}
