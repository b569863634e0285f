using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

/// <summary>
/// Turns the support maps of one frame into the scene evidence the HeroFX graph plans from:
/// structure candidates, energy routes with their crawl arcs, material clusters with glints, contact
/// emitters, a gaze path and the depth relief graph. Only pixels inside the analysis scope count.
/// </summary>
internal static class HeroFxGraphV2SupportMapCoreV2
{
    /// <summary>
    /// Largest normalised uv distance between consecutive peaks of one energy route. It also scales
    /// edge lengths to 0..1.
    /// </summary>
    private const float RouteLinkDistance = 0.25f;

    public static HeroFxGraphV2SupportBundleSnapshot BuildSnapshot(HeroFxGraphV2SupportMapBundle bundle, HeroFxGraphV2TargetScope scope, HeroFxGraphV2EffectFamily family)
    {
        // Unlike the rest of this pipeline, a null bundle throws here instead of yielding an empty
        // result.
        if (bundle == null) throw new ArgumentNullException(nameof(bundle));
        var summary = bundle.ToSummary();
        var inside = bundle.ScopeMask();

        var structure = FindPeaks(bundle, bundle.Structure, inside, 0.10f, 6, 0.06f, HeroFxGraphV2SupportEvidenceKind.Structure, _ => true);
        var energyPeaks = FindPeaks(bundle, bundle.EnergyPath, inside, 0.12f, 8, 0.04f, HeroFxGraphV2SupportEvidenceKind.EnergyRoute, _ => true);
        var energyGraph = BuildEnergyGraph(bundle, energyPeaks);
        var materialPoints = FindPeaks(bundle, bundle.MaterialReaction, inside, 0.12f, 6, 0.05f, HeroFxGraphV2SupportEvidenceKind.MaterialCluster, _ => true);
        var materialGraph = BuildMaterialGraph(bundle, materialPoints);
        // Contact emitters sit where the relief meets structure in the lower half of the target,
        // where dust would be kicked up from a surface.
        var contactMap = new float[bundle.Width * bundle.Height];
        // Relief weighted 0.6 and structure 0.4. Indexing relies on every bundle map holding Width
        // * Height values.
        for (int i = 0; i < contactMap.Length; i++) contactMap[i] = bundle.DepthRelief[i] * 0.6f + bundle.Structure[i] * 0.4f;
        // v grows downward, so V >= CenterY keeps points at or below the target centre.
        var contacts = FindPeaks(bundle, contactMap, inside, 0.12f, 6, 0.05f, HeroFxGraphV2SupportEvidenceKind.ContactEmitter, p => p.V >= scope.CenterY);
        var gaze = BuildGazePath(scope, summary, structure);
        var depthGraph = BuildDepthGraph(bundle, inside, structure, contacts, family);
        var temporal = HeroFxGraphV2TemporalContinuityEngine.BuildSnapshot(bundle, scope, family, structure, energyGraph, materialGraph, depthGraph, contacts, gaze);

        return new HeroFxGraphV2SupportBundleSnapshot(
            bundle.EventId,
            bundle.TargetHash,
            bundle.TargetRevision,
            family,
            scope,
            summary,
            structure,
            energyGraph.Routes,
            materialPoints,
            contacts,
            gaze,
            energyGraph,
            materialGraph,
            depthGraph,
            temporal);
    }

    /// <summary>
    /// Local maxima above the threshold, strongest first, kept at least minSpacing apart. Each
    /// point's direction follows the edge through it (perpendicular to the map gradient).
    /// </summary>
    private static List<HeroFxGraphV2SupportPoint> FindPeaks(HeroFxGraphV2SupportMapBundle bundle, float[] map, bool[] inside, float threshold, int maxCount, float minSpacing, HeroFxGraphV2SupportEvidenceKind kind, Func<HeroFxGraphV2SupportPoint, bool> accept)
    {
        var result = new List<HeroFxGraphV2SupportPoint>();
        int w = bundle.Width, h = bundle.Height;
        if (w == 0 || h == 0) return result;
        // Ties in score go to the lower pixel index (earlier row, then column), which keeps peak
        // order deterministic.
        var order = Enumerable.Range(0, w * h)
            .Where(i => inside[i] && map[i] >= threshold)
            .OrderByDescending(i => map[i])
            .ThenBy(i => i);
        foreach (int i in order)
        {
            int x = i % w, y = i / w;
            float u = (x + 0.5f) / w, v = (y + 0.5f) / h;
            // Spacing is measured in normalised uv against already accepted points only.
            if (result.Any(p => Distance(p.U, p.V, u, v) < minSpacing)) continue;
            // Directions always come from the structure map, whatever map is being searched.
            float gx = At(bundle.Structure, w, h, x + 1, y) - At(bundle.Structure, w, h, x - 1, y);
            float gy = At(bundle.Structure, w, h, x, y + 1) - At(bundle.Structure, w, h, x, y - 1);
            float length = (float)Math.Sqrt(gx * gx + gy * gy);
            // Where structure is flat, the direction defaults to (1, 0).
            float dirX = length > 1e-5f ? -gy / length : 1f;
            float dirY = length > 1e-5f ? gx / length : 0f;
            // Point radius grows from 0.02 at score 0 to 0.06 at score 1.
            var point = new HeroFxGraphV2SupportPoint(u, v, map[i], dirX, dirY, 0.02f + map[i] * 0.04f, kind);
            // The filter runs after the spacing check. A rejected point reserves no space, so a
            // weaker neighbour may still be taken.
            if (!accept(point)) continue;
            result.Add(point);
            if (result.Count >= maxCount) break;
        }

        return result;
    }

    /// <summary>
    /// Chains energy peaks into routes, strongest first: each route grows to its nearest unused
    /// peak within reach, up to five points, and at most four routes are kept. Every link becomes
    /// an edge and an active arc that crawls in order across the route's crawl timeline.
    /// </summary>
    private static HeroFxGraphV2EnergyPathGraph BuildEnergyGraph(HeroFxGraphV2SupportMapBundle bundle, List<HeroFxGraphV2SupportPoint> peaks)
    {
        if (peaks.Count == 0) return HeroFxGraphV2EnergyPathGraph.Empty(HeroFxGraphV2EnergyPathFailureReason.NoStructure);
        var nodes = peaks.Select((p, i) => new HeroFxGraphV2EnergyPathNode(i, p)).ToList();
        var edges = new List<HeroFxGraphV2EnergyPathEdge>();
        var routes = new List<HeroFxGraphV2EnergyRoute>();
        var used = new bool[peaks.Count];
        // Peaks arrive strongest first, so each route starts at the strongest unused peak. At most
        // four routes are kept.
        for (int start = 0; start < peaks.Count && routes.Count < 4; start++)
        {
            if (used[start]) continue;
            used[start] = true;
            var chain = new List<int> { start };
            // Greedy growth to the nearest unused peak within reach. Five points means at most
            // four links.
            while (chain.Count < 5)
            {
                var last = peaks[chain[^1]];
                int next = -1;
                float best = float.MaxValue;
                for (int j = 0; j < peaks.Count; j++)
                {
                    if (used[j]) continue;
                    float d = Distance(last.U, last.V, peaks[j].U, peaks[j].V);
                    if (d <= RouteLinkDistance && d < best) { best = d; next = j; }
                }

                if (next < 0) break;
                used[next] = true;
                chain.Add(next);
            }

            // A peak with no neighbour in reach makes no route, but it stays marked used and
            // cannot join a later one.
            if (chain.Count < 2) continue;
            var points = chain.Select(i => peaks[i]).ToList();
            float confidence = points.Average(p => p.Score);
            var crawl = HeroFxGraphV2CrawlTimeline.FromConfidence(confidence, points.Count - 1);
            var arcs = new List<HeroFxGraphV2ActiveArc>();
            // The crawl span is at least 0.05 even if the timeline's peak does not follow
            // acquisition.
            float span = Math.Max(0.05f, crawl.PeakPhase - crawl.AcquisitionPhase);
            for (int k = 0; k + 1 < chain.Count; k++)
            {
                var a = peaks[chain[k]];
                var b = peaks[chain[k + 1]];
                float dx = b.U - a.U, dy = b.V - a.V;
                float len = Math.Max(1e-5f, (float)Math.Sqrt(dx * dx + dy * dy));
                // Absolute cosine between the link and the edge direction at its start: 1 means
                // the link follows the edge. The arc gets 1 - alignment.
                float alignment = Math.Abs((dx * a.DirX + dy * a.DirY) / len);
                // The seam is sampled at the link midpoint. At clamps coordinates at the map edge,
                // such as u = 1.
                float seam = At(bundle.HighlightSeam, bundle.Width, bundle.Height, (int)((a.U + b.U) * 0.5f * bundle.Width), (int)((a.V + b.V) * 0.5f * bundle.Height));
                // Edge length is divided by the reach, so linked edges fall in 0..1.
                edges.Add(new HeroFxGraphV2EnergyPathEdge(chain[k], chain[k + 1], Math.Min(a.Score, b.Score), len / RouteLinkDistance, alignment, seam));
                // Links split the span evenly. With acquisition 0.2, span 0.3 and three links, the
                // arcs run 0.2-0.3, 0.3-0.4 and 0.4-0.5.
                float startPhase = crawl.AcquisitionPhase + span * k / (chain.Count - 1);
                // routes.Count is the index this route gets when added below.
                arcs.Add(new HeroFxGraphV2ActiveArc(a, b, startPhase, startPhase + span / (chain.Count - 1), 0.01f + confidence * 0.02f, Math.Min(a.Score, b.Score), routes.Count, 1f - alignment));
            }

            routes.Add(new HeroFxGraphV2EnergyRoute(points, confidence, HeroFxGraphV2EnergyRouteQuality.None, HeroFxGraphV2EnergyPathFailureReason.None, crawl, arcs));
        }

        // Edges and nodes cover every route, but only usable routes contribute active arcs,
        // quality and confidence.
        var usable = routes.Where(r => r.IsUsable).ToList();
        var quality = usable.Any(r => r.Quality == HeroFxGraphV2EnergyRouteQuality.Strong)
            ? HeroFxGraphV2EnergyRouteQuality.Strong
            : usable.Count > 0 ? HeroFxGraphV2EnergyRouteQuality.Weak : HeroFxGraphV2EnergyRouteQuality.Failed;
        return new HeroFxGraphV2EnergyPathGraph(
            nodes,
            edges,
            routes,
            usable.SelectMany(r => r.ActiveArcs).ToList(),
            quality,
            usable.Count > 0 ? HeroFxGraphV2EnergyPathFailureReason.None : HeroFxGraphV2EnergyPathFailureReason.NoStructure,
            usable.Count == 0 ? 0f : usable.Max(r => r.Confidence));
    }

    /// <summary>
    /// Each material peak becomes a cluster; usable ones get one glint along their edge, timed by
    /// the cluster's glint timeline.
    /// </summary>
    private static HeroFxGraphV2MaterialReactionGraph BuildMaterialGraph(HeroFxGraphV2SupportMapBundle bundle, List<HeroFxGraphV2SupportPoint> points)
    {
        if (points.Count == 0) return HeroFxGraphV2MaterialReactionGraph.Empty(HeroFxGraphV2MaterialFailureReason.MissingSourceMask);
        var clusters = new List<HeroFxGraphV2MaterialReactionCluster>();
        var glints = new List<HeroFxGraphV2ActiveGlint>();
        for (int i = 0; i < points.Count; i++)
        {
            var p = points[i];
            int x = Math.Clamp((int)(p.U * bundle.Width), 0, bundle.Width - 1);
            int y = Math.Clamp((int)(p.V * bundle.Height), 0, bundle.Height - 1);
            float sharpness = At(bundle.HighlightSeam, bundle.Width, bundle.Height, x, y);
            float smoothness = 1f - At(bundle.Structure, bundle.Width, bundle.Height, x, y);
            // Scores of 0.60 and above are strong, 0.34 and above usable, and the rest weak.
            var quality = p.Score >= 0.60f ? HeroFxGraphV2MaterialClusterQuality.Strong : p.Score >= 0.34f ? HeroFxGraphV2MaterialClusterQuality.Usable : HeroFxGraphV2MaterialClusterQuality.Weak;
            // Metal needs a sharp seam on textured surface. Glass needs a very smooth surface
            // (structure at most 0.2) and a score of at least 0.5.
            var materialClass = sharpness >= 0.5f && smoothness < 0.6f ? HeroFxGraphV2MaterialClass.Metal : smoothness >= 0.8f && p.Score >= 0.5f ? HeroFxGraphV2MaterialClass.Glass : HeroFxGraphV2MaterialClass.Unknown;
            var cluster = new HeroFxGraphV2MaterialReactionCluster(i, p, materialClass, quality, p.Score, sharpness, bundle.TemporalStability, smoothness, p.Score * (1f - bundle.MaskVisibleRisk), 0.03f + p.Score * 0.05f);
            clusters.Add(cluster);
            if (!cluster.IsUsable) continue;
            var timeline = HeroFxGraphV2MaterialGlintTimeline.FromCluster(cluster);
            float r = cluster.ReactionRadius;
            var start = new HeroFxGraphV2SupportPoint(p.U - p.DirX * r, p.V - p.DirY * r, p.Score, p.DirX, p.DirY, r, p.Kind);
            var end = new HeroFxGraphV2SupportPoint(p.U + p.DirX * r, p.V + p.DirY * r, p.Score, p.DirX, p.DirY, r, p.Kind);
            float seed = (float)(cluster.Hash % 997 / 997.0);
            glints.Add(new HeroFxGraphV2ActiveGlint(i, start, end, materialClass, 0.004f + p.Score * 0.01f, p.Score, timeline.MicroGlintPhase, timeline.BrownoutPhase, timeline.LifetimeBias, seed));
        }

        // The points list is non-empty here, so clusters holds at least one entry for First.
        var best = clusters.OrderByDescending(c => c.SpecularConfidence).First();
        var graphQuality = clusters.Any(c => c.IsStrong) ? HeroFxGraphV2MaterialClusterQuality.Strong
            : clusters.Any(c => c.IsUsable) ? HeroFxGraphV2MaterialClusterQuality.Weak
            : HeroFxGraphV2MaterialClusterQuality.Failed;
        return new HeroFxGraphV2MaterialReactionGraph(
            clusters,
            glints,
            graphQuality,
            glints.Count > 0 ? HeroFxGraphV2MaterialFailureReason.None : HeroFxGraphV2MaterialFailureReason.MissingSourceMask,
            best.MaterialClass,
            best.SpecularConfidence);
    }

    /// <summary>
    /// The eye starts at the target and moves to the structure nearest to it, then on to the next
    /// nearest. A target with no structure has no gaze path.
    /// </summary>
    private static List<HeroFxGraphV2SupportPoint> BuildGazePath(HeroFxGraphV2TargetScope scope, HeroFxGraphV2SupportMapSummary summary, List<HeroFxGraphV2SupportPoint> structure)
    {
        var path = new List<HeroFxGraphV2SupportPoint>();
        if (structure.Count == 0) return path;
        // The first waypoint is the scope centre, scored with the summary's map confidence and
        // without a direction.
        path.Add(new HeroFxGraphV2SupportPoint(scope.CenterX, scope.CenterY, summary.MapConfidence, 0f, 0f, scope.Radius, HeroFxGraphV2SupportEvidenceKind.GazeWaypoint));
        var remaining = structure.ToList();
        // Each step goes to the nearest remaining structure point, so the path holds at most three
        // structure points after the centre.
        while (path.Count < 4 && remaining.Count > 0)
        {
            var last = path[^1];
            var next = remaining.OrderBy(p => Distance(last.U, last.V, p.U, p.V)).First();
            remaining.Remove(next);
            float dx = next.U - last.U, dy = next.V - last.V;
            float len = Math.Max(1e-5f, (float)Math.Sqrt(dx * dx + dy * dy));
            path.Add(new HeroFxGraphV2SupportPoint(next.U, next.V, next.Score, dx / len, dy / len, next.Radius, HeroFxGraphV2SupportEvidenceKind.GazeWaypoint));
        }

        return path;
    }

    /// <summary>
    /// Splits the target into far, middle and near layers by relief, adds contact planes under the
    /// contact emitters, occlusion edges where strong structure stands out, and normal hints along
    /// structure. The family decides which depth use the graph is for.
    /// </summary>
    private static HeroFxGraphV2DepthReliefGraph BuildDepthGraph(HeroFxGraphV2SupportMapBundle bundle, bool[] inside, List<HeroFxGraphV2SupportPoint> structure, List<HeroFxGraphV2SupportPoint> contacts, HeroFxGraphV2EffectFamily family)
    {
        var policy = family switch
        {
            HeroFxGraphV2EffectFamily.PowerSurge => HeroFxGraphV2EffectDepthPolicy.SurfaceWrapDepth,
            HeroFxGraphV2EffectFamily.OminousPulse => HeroFxGraphV2EffectDepthPolicy.PressureDepth,
            HeroFxGraphV2EffectFamily.RevealPulse => HeroFxGraphV2EffectDepthPolicy.LayerRevealDepth,
            HeroFxGraphV2EffectFamily.AttentionSweep => HeroFxGraphV2EffectDepthPolicy.FocusDepth,
            _ => HeroFxGraphV2EffectDepthPolicy.General
        };
        if (bundle.Width == 0 || bundle.Height == 0) return HeroFxGraphV2DepthReliefGraph.Empty(HeroFxGraphV2DepthFailureReason.MissingMaps, policy);

        var bands = new (double U, double V, int Count, double Depth)[3];
        int total = 0;
        for (int i = 0; i < inside.Length; i++)
        {
            if (!inside[i]) continue;
            float d = bundle.DepthRelief[i];
            // Relief below 0.15 is far (band 0), 0.15 to 0.5 middle, and 0.5 and above near. The
            // band index doubles as the layer kind.
            int band = d >= 0.5f ? 2 : d >= 0.15f ? 1 : 0;
            bands[band].U += (i % bundle.Width + 0.5) / bundle.Width;
            bands[band].V += (i / bundle.Width + 0.5) / bundle.Height;
            bands[band].Depth += d;
            bands[band].Count++;
            total++;
        }

        var layers = new List<HeroFxGraphV2DepthLayer>();
        for (int b = 0; b < 3; b++)
        {
            if (bands[b].Count == 0) continue;
            float share = bands[b].Count / (float)Math.Max(1, total);
            layers.Add(new HeroFxGraphV2DepthLayer(b, (HeroFxGraphV2DepthLayerKind)b, (float)(bands[b].U / bands[b].Count), (float)(bands[b].V / bands[b].Count), (float)(bands[b].Depth / bands[b].Count), 0f, share));
        }

        // Separation is how far each layer's mean relief lies from the far layer's.
        float farDepth = layers.Count > 0 ? layers[0].Depth : 0f;
        // Separation is not clamped: a far depth of 0.05 and a near depth of 0.6 give 1.1.
        layers = layers.Select(l => new HeroFxGraphV2DepthLayer(l.Id, l.Kind, l.CenterU, l.CenterV, l.Depth, Math.Abs(l.Depth - farDepth) * 2f, l.Confidence)).ToList();
        var contactPlanes = contacts.Select((p, i) => new HeroFxGraphV2ContactPlane(i, p, 0f, -1f, 0.5f + p.Score * 0.4f, p.Score, -1f)).ToList();
        var occlusions = structure
            .Select((p, i) => (Point: p, Index: i, Relief: At(bundle.DepthRelief, bundle.Width, bundle.Height, (int)(p.U * bundle.Width), (int)(p.V * bundle.Height))))
            .Where(x => x.Relief >= 0.3f)
            .Select(x => new HeroFxGraphV2OcclusionEdge(x.Index, x.Point, x.Relief, x.Point.Score, -x.Point.DirY, x.Point.DirX))
            .ToList();
        var normals = structure.Select((p, i) => new HeroFxGraphV2ReliefNormalHint(i, p, -p.DirY, p.DirX, p.Score, p.Score * 0.8f)).ToList();
        float separation = layers.Count == 0 ? 0f : layers.Max(l => l.Separation);
        // A separation of 0.5 gives 0.30. Adding contacts (0.15), occlusions (0.10) and five or
        // more normals (0.15) reaches 0.70.
        float confidence = Math.Clamp(separation * 0.6f + (contactPlanes.Count > 0 ? 0.15f : 0f) + (occlusions.Count > 0 ? 0.10f : 0f) + Math.Min(0.15f, normals.Count * 0.03f), 0f, 1f);
        // Strong needs at least two layers and a confidence of at least 0.5. Below 0.18 the image
        // is treated as flat.
        var quality = layers.Count >= 2 && confidence >= 0.5f ? HeroFxGraphV2DepthQuality.Strong : confidence >= 0.18f ? HeroFxGraphV2DepthQuality.Weak : HeroFxGraphV2DepthQuality.None;
        var stability = new HeroFxGraphV2TemporalDepthStability(bundle.TemporalStability, 1f - bundle.TemporalStability, layers.Count, contactPlanes.Count);
        return new HeroFxGraphV2DepthReliefGraph(layers, contactPlanes, occlusions, normals, stability, quality, quality == HeroFxGraphV2DepthQuality.None ? HeroFxGraphV2DepthFailureReason.FlatImage : HeroFxGraphV2DepthFailureReason.None, policy, confidence);
    }

    /// <summary>
    /// An empty map reads as 0 everywhere instead of indexing an empty array.
    /// </summary>
    private static float At(float[] map, int w, int h, int x, int y)
        => w == 0 || h == 0 ? 0f : map[Math.Clamp(y, 0, h - 1) * w + Math.Clamp(x, 0, w - 1)];

    private static float Distance(float u0, float v0, float u1, float v1)
        => (float)Math.Sqrt((u1 - u0) * (u1 - u0) + (v1 - v0) * (v1 - v0));
}
