/*
 * Writes a debug dump of a support bundle snapshot into one folder as a set of JSON and CSV files.
 * Export is the entry point. It checks its two inputs, creates the folder, and writes the
 * snapshot's own JSON. It then runs the point, energy-path, material-reaction, temporal-continuity
 * and depth-relief writers in that fixed order; the temporal writer is a second class that can
 * also be called alone. Each writer builds a whole file in a StringBuilder and writes it in one
 * File.WriteAllText call, which replaces any file of the same name. Numbers go through the
 * invariant culture, so the output is the same on any machine locale.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

/// <summary>
/// Holds no state, so every call rebuilds all files only from the snapshot it is given.
/// </summary>
internal static class HeroFxGraphV2SupportSnapshotDebugExporter
{
    public static void Export(string folder, HeroFxGraphV2SupportBundleSnapshot snapshot)
    {
        // Only the folder and the snapshot itself are checked here: a null, empty or
        // whitespace-only folder, or a null snapshot, ends the call quietly without writing
        // anything or throwing.
        if (string.IsNullOrWhiteSpace(folder) || snapshot == null)
        {
            return;
        }

        // File.WriteAllText does not create directories, so the folder must exist first;
        // CreateDirectory also creates missing parents and does nothing if the folder is already
        // there.
        Directory.CreateDirectory(folder);
        // Encoding.UTF8 makes every file in this export start with a UTF-8 byte order mark.
        File.WriteAllText(Path.Combine(folder, "herofx_support_core_snapshot.json"), snapshot.ToDebugJson(), Encoding.UTF8);
        // The writers run one after another with no catch, so an I/O exception in one stops the
        // ones after it while files already written stay on disk.
        WriteRoutes(folder, snapshot);
        WriteEnergyPath(folder, snapshot);
        WriteMaterialReaction(folder, snapshot);
        // The temporal exporter does its own null check, so a snapshot without temporal continuity
        // data still gets its other files written.
        HeroFxGraphV2TemporalContinuityDebugExporter.Export(folder, snapshot.TemporalContinuity);
        WriteDepthRelief(folder, snapshot);
    }

    /// <summary>
    /// Puts all point groups into one CSV under a single header. The first column is a generated
    /// label such as "structure0" or "energyRoute2.p5", and the second holds the point's Kind as an
    /// integer.
    /// </summary>
    private static void WriteRoutes(string folder, HeroFxGraphV2SupportBundleSnapshot snapshot)
    {
        StringBuilder sb = new();
        sb.AppendLine("kind,index,u,v,score,dirX,dirY,radius");
        WritePoints(sb, "structure", snapshot.StructureCandidates);
        // routeIndex advances once per route, even for a route with no points, so labels keep the
        // route's position in EnergyRoutes.
        int routeIndex = 0;
        foreach (HeroFxGraphV2EnergyRoute route in snapshot.EnergyRoutes)
        {
            // pointIndex starts again at zero for each route, giving labels energyRoute0.p0,
            // energyRoute0.p1, then energyRoute1.p0.
            int pointIndex = 0;
            foreach (HeroFxGraphV2SupportPoint p in route.Points)
            {
                WritePoint(sb, $"energyRoute{routeIndex}.p{pointIndex++}", p);
            }

            routeIndex++;
        }

        // Groups appear in a fixed order: structure, energy routes, material, contact, gaze. Each
        // group's counter starts at zero, so labels are unique only together with their prefix.
        WritePoints(sb, "material", snapshot.MaterialClusters);
        WritePoints(sb, "contact", snapshot.ContactEmitters);
        WritePoints(sb, "gaze", snapshot.GazePath);
        File.WriteAllText(Path.Combine(folder, "herofx_support_core_points.csv"), sb.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// Writes three files for the energy path: a summary JSON built by hand, one CSV row per graph
    /// edge, and one CSV row per active arc.
    /// </summary>
    private static void WriteEnergyPath(string folder, HeroFxGraphV2SupportBundleSnapshot snapshot)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        StringBuilder quality = new();
        quality.AppendLine("{");
        quality.Append("  \"quality\": \"").Append(snapshot.EnergyPathGraph.Quality).AppendLine("\",");
        quality.Append("  \"failureReason\": \"").Append(snapshot.EnergyPathGraph.FailureReason).AppendLine("\",");
        // The "0.0000" format rounds to four decimals, so a confidence of 0.123456 is written as
        // 0.1235. The invariant culture keeps '.' as the decimal separator, so a comma never
        // appears inside a number in the CSV files.
        quality.Append("  \"confidence\": ").Append(snapshot.EnergyPathGraph.Confidence.ToString("0.0000", inv)).AppendLine(",");
        quality.Append("  \"nodeCount\": ").Append(snapshot.EnergyPathGraph.Nodes.Count.ToString(inv)).AppendLine(",");
        quality.Append("  \"edgeCount\": ").Append(snapshot.EnergyPathGraph.Edges.Count.ToString(inv)).AppendLine(",");
        quality.Append("  \"routeCount\": ").Append(snapshot.EnergyRoutes.Count.ToString(inv)).AppendLine(",");
        quality.Append("  \"activeArcCount\": ").Append(snapshot.ActiveArcs.Count.ToString(inv)).AppendLine(",");
        // Hashes use the "0" format: no decimal places and no group separators, so long values are
        // written as one plain run of digits.
        quality.Append("  \"graphHash\": ").Append(snapshot.EnergyPathGraphHash.ToString("0", inv)).AppendLine(",");
        // The last property has no trailing comma, because JSON does not allow one; adding a field
        // after it means moving the comma as well.
        quality.Append("  \"activeArcHash\": ").Append(snapshot.ActiveArcHash.ToString("0", inv)).AppendLine();
        quality.AppendLine("}");
        File.WriteAllText(Path.Combine(folder, "herofx_energy_path_quality.json"), quality.ToString(), Encoding.UTF8);

        StringBuilder edges = new();
        edges.AppendLine("from,to,score,distance,alignment,seamBias");
        // Rows follow the order of the Edges collection; from and to are node ids, not row
        // positions.
        foreach (HeroFxGraphV2EnergyPathEdge edge in snapshot.EnergyPathGraph.Edges)
        {
            edges.Append(edge.FromNodeId.ToString(inv)).Append(',')
                .Append(edge.ToNodeId.ToString(inv)).Append(',')
                .Append(edge.Score.ToString("0.0000", inv)).Append(',')
                .Append(edge.Distance.ToString("0.0000", inv)).Append(',')
                .Append(edge.DirectionAlignment.ToString("0.0000", inv)).Append(',')
                .Append(edge.SeamBias.ToString("0.0000", inv)).AppendLine();
        }

        File.WriteAllText(Path.Combine(folder, "herofx_energy_edges.csv"), edges.ToString(), Encoding.UTF8);

        StringBuilder arcs = new();
        arcs.AppendLine("index,startU,startV,endU,endV,startPhase,endPhase,width,intensity,branchLevel,jitter,hash");
        // The index column is only the arc's position in ActiveArcs in this dump, since arcs have
        // no id of their own here.
        int index = 0;
        foreach (HeroFxGraphV2ActiveArc arc in snapshot.ActiveArcs)
        {
            // BranchLevel is written with the plain invariant ToString rather than the
            // four-decimal format used for the other numeric columns.
            arcs.Append((index++).ToString(inv)).Append(',')
                .Append(arc.Start.U.ToString("0.0000", inv)).Append(',')
                .Append(arc.Start.V.ToString("0.0000", inv)).Append(',')
                .Append(arc.End.U.ToString("0.0000", inv)).Append(',')
                .Append(arc.End.V.ToString("0.0000", inv)).Append(',')
                .Append(arc.StartPhase.ToString("0.0000", inv)).Append(',')
                .Append(arc.EndPhase.ToString("0.0000", inv)).Append(',')
                .Append(arc.Width.ToString("0.0000", inv)).Append(',')
                .Append(arc.Intensity.ToString("0.0000", inv)).Append(',')
                .Append(arc.BranchLevel.ToString(inv)).Append(',')
                .Append(arc.Jitter.ToString("0.0000", inv)).Append(',')
                .Append(arc.Hash.ToString("0", inv)).AppendLine();
        }

        File.WriteAllText(Path.Combine(folder, "herofx_active_arcs.csv"), arcs.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// Writes the material reaction summary JSON, one CSV row per cluster and one per active glint;
    /// glint rows link back to clusters through clusterId.
    /// </summary>
    private static void WriteMaterialReaction(string folder, HeroFxGraphV2SupportBundleSnapshot snapshot)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        HeroFxGraphV2MaterialReactionGraph graph = snapshot.MaterialReactionGraph;
        StringBuilder quality = new();
        quality.AppendLine("{");
        quality.Append("  \"quality\": \"").Append(graph.Quality).AppendLine("\",");
        quality.Append("  \"failureReason\": \"").Append(graph.FailureReason).AppendLine("\",");
        // PrimaryClass, like Quality and FailureReason, is written through its own ToString
        // between quotes.
        quality.Append("  \"primaryClass\": \"").Append(graph.PrimaryClass).AppendLine("\",");
        quality.Append("  \"confidence\": ").Append(graph.Confidence.ToString("0.0000", inv)).AppendLine(",");
        quality.Append("  \"clusterCount\": ").Append(graph.Clusters.Count.ToString(inv)).AppendLine(",");
        quality.Append("  \"activeGlintCount\": ").Append(graph.ActiveGlints.Count.ToString(inv)).AppendLine(",");
        quality.Append("  \"graphHash\": ").Append(graph.GraphHash.ToString("0", inv)).AppendLine(",");
        quality.Append("  \"clusterHash\": ").Append(graph.ClusterHash.ToString("0", inv)).AppendLine(",");
        quality.Append("  \"activeGlintHash\": ").Append(graph.ActiveGlintHash.ToString("0", inv)).AppendLine(",");
        quality.Append("  \"materialClassHash\": ").Append(graph.MaterialClassHash.ToString("0", inv)).AppendLine();
        quality.AppendLine("}");
        File.WriteAllText(Path.Combine(folder, "herofx_material_reaction_quality.json"), quality.ToString(), Encoding.UTF8);

        StringBuilder clusters = new();
        clusters.AppendLine("id,u,v,class,quality,specular,sharpness,stability,smoothness,overload,radius,hash");
        // The id column in this file is the value that the clusterId column in
        // herofx_active_glints.csv refers to.
        foreach (HeroFxGraphV2MaterialReactionCluster cluster in graph.Clusters)
        {
            clusters.Append(cluster.Id.ToString(inv)).Append(',')
                .Append(cluster.Center.U.ToString("0.0000", inv)).Append(',')
                .Append(cluster.Center.V.ToString("0.0000", inv)).Append(',')
                .Append(cluster.MaterialClass).Append(',')
                .Append(cluster.Quality).Append(',')
                .Append(cluster.SpecularConfidence.ToString("0.0000", inv)).Append(',')
                .Append(cluster.HighlightSharpness.ToString("0.0000", inv)).Append(',')
                .Append(cluster.BrightnessStability.ToString("0.0000", inv)).Append(',')
                .Append(cluster.LocalSmoothness.ToString("0.0000", inv)).Append(',')
                .Append(cluster.OverloadEligibility.ToString("0.0000", inv)).Append(',')
                .Append(cluster.ReactionRadius.ToString("0.0000", inv)).Append(',')
                .Append(cluster.Hash.ToString("0", inv)).AppendLine();
        }

        File.WriteAllText(Path.Combine(folder, "herofx_material_clusters.csv"), clusters.ToString(), Encoding.UTF8);

        StringBuilder glints = new();
        glints.AppendLine("index,clusterId,startU,startV,endU,endV,class,width,intensity,startPhase,endPhase,lifetime,flickerSeed,hash");
        int index = 0;
        foreach (HeroFxGraphV2ActiveGlint glint in graph.ActiveGlints)
        {
            // index++ runs before ToString, so the first row shows 0 and the next shows 1,
            // matching the arc file's numbering.
            glints.Append(index++.ToString(inv)).Append(',')
                .Append(glint.ClusterId.ToString(inv)).Append(',')
                .Append(glint.Start.U.ToString("0.0000", inv)).Append(',')
                .Append(glint.Start.V.ToString("0.0000", inv)).Append(',')
                .Append(glint.End.U.ToString("0.0000", inv)).Append(',')
                .Append(glint.End.V.ToString("0.0000", inv)).Append(',')
                .Append(glint.MaterialClass).Append(',')
                .Append(glint.Width.ToString("0.0000", inv)).Append(',')
                .Append(glint.Intensity.ToString("0.0000", inv)).Append(',')
                .Append(glint.StartPhase.ToString("0.0000", inv)).Append(',')
                .Append(glint.EndPhase.ToString("0.0000", inv)).Append(',')
                .Append(glint.Lifetime.ToString("0.0000", inv)).Append(',')
                .Append(glint.FlickerSeed.ToString("0.0000", inv)).Append(',')
                .Append(glint.Hash.ToString("0", inv)).AppendLine();
        }

        File.WriteAllText(Path.Combine(folder, "herofx_active_glints.csv"), glints.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// Writes the depth relief summary JSON and four CSV files: layers, contact planes, occlusion
    /// edges and relief normal hints.
    /// </summary>
    private static void WriteDepthRelief(string folder, HeroFxGraphV2SupportBundleSnapshot snapshot)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        HeroFxGraphV2DepthReliefGraph graph = snapshot.DepthReliefGraph;
        StringBuilder quality = new();
        quality.AppendLine("{");
        quality.Append("  \"quality\": \"").Append(graph.Quality).AppendLine("\",");
        quality.Append("  \"failureReason\": \"").Append(graph.FailureReason).AppendLine("\",");
        quality.Append("  \"policy\": \"").Append(graph.Policy).AppendLine("\",");
        quality.Append("  \"confidence\": ").Append(graph.Confidence.ToString("0.0000", inv)).AppendLine(",");
        quality.Append("  \"layerCount\": ").Append(graph.Layers.Count.ToString(inv)).AppendLine(",");
        quality.Append("  \"contactPlaneCount\": ").Append(graph.ContactPlanes.Count.ToString(inv)).AppendLine(",");
        quality.Append("  \"occlusionEdgeCount\": ").Append(graph.OcclusionEdges.Count.ToString(inv)).AppendLine(",");
        quality.Append("  \"normalHintCount\": ").Append(graph.NormalHints.Count.ToString(inv)).AppendLine(",");
        // Stability and jitter risk come from the graph's nested TemporalStability object and
        // appear only in the JSON, with no CSV of their own.
        quality.Append("  \"temporalStability\": ").Append(graph.TemporalStability.Stability.ToString("0.0000", inv)).AppendLine(",");
        quality.Append("  \"temporalJitterRisk\": ").Append(graph.TemporalStability.JitterRisk.ToString("0.0000", inv)).AppendLine(",");
        quality.Append("  \"graphHash\": ").Append(graph.GraphHash.ToString("0", inv)).AppendLine(",");
        quality.Append("  \"layerHash\": ").Append(graph.LayerHash.ToString("0", inv)).AppendLine(",");
        quality.Append("  \"contactPlaneHash\": ").Append(graph.ContactPlaneHash.ToString("0", inv)).AppendLine(",");
        quality.Append("  \"occlusionHash\": ").Append(graph.OcclusionHash.ToString("0", inv)).AppendLine(",");
        quality.Append("  \"reliefNormalHash\": ").Append(graph.ReliefNormalHash.ToString("0", inv)).AppendLine();
        quality.AppendLine("}");
        File.WriteAllText(Path.Combine(folder, "herofx_depth_relief_quality.json"), quality.ToString(), Encoding.UTF8);

        StringBuilder layers = new();
        layers.AppendLine("id,kind,u,v,depth,separation,confidence,hash");
        foreach (HeroFxGraphV2DepthLayer layer in graph.Layers)
        {
            // Layers store their centre as the two values CenterU and CenterV, while planes, edges
            // and hints below read U and V from a nested point.
            layers.Append(layer.Id.ToString(inv)).Append(',')
                .Append(layer.Kind).Append(',')
                .Append(layer.CenterU.ToString("0.0000", inv)).Append(',')
                .Append(layer.CenterV.ToString("0.0000", inv)).Append(',')
                .Append(layer.Depth.ToString("0.0000", inv)).Append(',')
                .Append(layer.Separation.ToString("0.0000", inv)).Append(',')
                .Append(layer.Confidence.ToString("0.0000", inv)).Append(',')
                .Append(layer.Hash.ToString("0", inv)).AppendLine();
        }

        File.WriteAllText(Path.Combine(folder, "herofx_depth_layers.csv"), layers.ToString(), Encoding.UTF8);

        StringBuilder planes = new();
        planes.AppendLine("id,u,v,normalX,normalY,depth,confidence,emitterDirection,hash");
        foreach (HeroFxGraphV2ContactPlane plane in graph.ContactPlanes)
        {
            planes.Append(plane.Id.ToString(inv)).Append(',')
                .Append(plane.Anchor.U.ToString("0.0000", inv)).Append(',')
                .Append(plane.Anchor.V.ToString("0.0000", inv)).Append(',')
                .Append(plane.NormalX.ToString("0.0000", inv)).Append(',')
                .Append(plane.NormalY.ToString("0.0000", inv)).Append(',')
                .Append(plane.Depth.ToString("0.0000", inv)).Append(',')
                .Append(plane.Confidence.ToString("0.0000", inv)).Append(',')
                .Append(plane.EmitterDirection.ToString("0.0000", inv)).Append(',')
                .Append(plane.Hash.ToString("0", inv)).AppendLine();
        }

        File.WriteAllText(Path.Combine(folder, "herofx_depth_contact_planes.csv"), planes.ToString(), Encoding.UTF8);

        StringBuilder edges = new();
        edges.AppendLine("id,u,v,foreground,blocking,normalX,normalY,hash");
        // These occlusion edges come from the depth graph; they are separate from the energy path
        // edges written to herofx_energy_edges.csv.
        foreach (HeroFxGraphV2OcclusionEdge edge in graph.OcclusionEdges)
        {
            edges.Append(edge.Id.ToString(inv)).Append(',')
                .Append(edge.Point.U.ToString("0.0000", inv)).Append(',')
                .Append(edge.Point.V.ToString("0.0000", inv)).Append(',')
                .Append(edge.ForegroundConfidence.ToString("0.0000", inv)).Append(',')
                .Append(edge.BlockingStrength.ToString("0.0000", inv)).Append(',')
                .Append(edge.NormalX.ToString("0.0000", inv)).Append(',')
                .Append(edge.NormalY.ToString("0.0000", inv)).Append(',')
                .Append(edge.Hash.ToString("0", inv)).AppendLine();
        }

        File.WriteAllText(Path.Combine(folder, "herofx_depth_occlusion_edges.csv"), edges.ToString(), Encoding.UTF8);

        StringBuilder normals = new();
        normals.AppendLine("id,u,v,normalX,normalY,slope,confidence,hash");
        // Each hint row pairs a 2D normal with a slope and a confidence, all rounded to four
        // decimals.
        foreach (HeroFxGraphV2ReliefNormalHint hint in graph.NormalHints)
        {
            normals.Append(hint.Id.ToString(inv)).Append(',')
                .Append(hint.Point.U.ToString("0.0000", inv)).Append(',')
                .Append(hint.Point.V.ToString("0.0000", inv)).Append(',')
                .Append(hint.NormalX.ToString("0.0000", inv)).Append(',')
                .Append(hint.NormalY.ToString("0.0000", inv)).Append(',')
                .Append(hint.Slope.ToString("0.0000", inv)).Append(',')
                .Append(hint.Confidence.ToString("0.0000", inv)).Append(',')
                .Append(hint.Hash.ToString("0", inv)).AppendLine();
        }

        File.WriteAllText(Path.Combine(folder, "herofx_depth_relief_normals.csv"), normals.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// Numbers points by their order in the sequence, so the third material point gets the label
    /// "material2".
    /// </summary>
    private static void WritePoints(StringBuilder sb, string kind, IEnumerable<HeroFxGraphV2SupportPoint> points)
    {
        int index = 0;
        foreach (HeroFxGraphV2SupportPoint p in points)
        {
            // The label is built as the group name followed directly by the counter, with no
            // separator, before the counter goes up.
            WritePoint(sb, $"{kind}{index++}", p);
        }
    }

    /// <summary>
    /// The kind parameter is the finished row label. The point's own Kind is cast to int, so that
    /// column shows the enum's number, not its name.
    /// </summary>
    private static void WritePoint(StringBuilder sb, string kind, HeroFxGraphV2SupportPoint p)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        // Seven columns per row, which must keep matching the
        // "kind,index,u,v,score,dirX,dirY,radius" header written in WriteRoutes.
        sb.Append(kind).Append(',')
            .Append(((int)p.Kind).ToString(inv)).Append(',')
            .Append(p.U.ToString("0.0000", inv)).Append(',')
            .Append(p.V.ToString("0.0000", inv)).Append(',')
            .Append(p.Score.ToString("0.0000", inv)).Append(',')
            .Append(p.DirX.ToString("0.0000", inv)).Append(',')
            .Append(p.DirY.ToString("0.0000", inv)).Append(',')
            .Append(p.Radius.ToString("0.0000", inv)).AppendLine();
    }
}

/// <summary>
/// Writes the temporal continuity snapshot as its own JSON plus a two-column key/value CSV. The
/// support exporter calls it with the snapshot's TemporalContinuity, and other code can call it
/// directly.
/// </summary>
internal static class HeroFxGraphV2TemporalContinuityDebugExporter
{
    public static void Export(string folder, HeroFxGraphV2TemporalContinuitySnapshot temporal)
    {
        // Repeats the input check because it can be called alone; a null temporal snapshot writes
        // nothing.
        if (string.IsNullOrWhiteSpace(folder) || temporal == null)
        {
            return;
        }

        // Needed here too when this exporter is used alone; when the support exporter calls it,
        // the folder already exists and this does nothing.
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "herofx_temporal_continuity.json"), temporal.ToDebugJson(), Encoding.UTF8);
        StringBuilder trace = new();
        // Each following line is one name,value pair, so adding a metric means only one new line
        // and no header change.
        trace.AppendLine("kind,value");
        // Quality, FailureReason and FallbackMode are written with plain ToString; only the
        // numbers below use the invariant culture.
        trace.AppendLine("quality," + temporal.Quality.ToString());
        trace.AppendLine("failureReason," + temporal.FailureReason.ToString());
        trace.AppendLine("fallbackMode," + temporal.FallbackMode.ToString());
        // Tracking confidence and the six jitter values are rounded to four decimals, for example
        // 0.00004 is written as 0.0000.
        trace.AppendLine("trackingConfidence," + temporal.TrackingConfidence.ToString("0.0000", CultureInfo.InvariantCulture));
        trace.AppendLine("targetJitter," + temporal.TargetJitter.ToString("0.0000", CultureInfo.InvariantCulture));
        trace.AppendLine("routeJitter," + temporal.RouteJitter.ToString("0.0000", CultureInfo.InvariantCulture));
        trace.AppendLine("materialJitter," + temporal.MaterialJitter.ToString("0.0000", CultureInfo.InvariantCulture));
        trace.AppendLine("depthJitter," + temporal.DepthJitter.ToString("0.0000", CultureInfo.InvariantCulture));
        trace.AppendLine("emitterJitter," + temporal.EmitterJitter.ToString("0.0000", CultureInfo.InvariantCulture));
        trace.AppendLine("gazeJitter," + temporal.GazeJitter.ToString("0.0000", CultureInfo.InvariantCulture));
        // The six temporal hashes use the "0" format, giving whole numbers with no separators,
        // like the hashes in the other files.
        trace.AppendLine("temporalSupportBundleHash," + temporal.TemporalSupportBundleHash.ToString("0", CultureInfo.InvariantCulture));
        trace.AppendLine("temporalRouteHash," + temporal.TemporalRouteHash.ToString("0", CultureInfo.InvariantCulture));
        trace.AppendLine("temporalMaterialHash," + temporal.TemporalMaterialHash.ToString("0", CultureInfo.InvariantCulture));
        trace.AppendLine("temporalDepthHash," + temporal.TemporalDepthHash.ToString("0", CultureInfo.InvariantCulture));
        trace.AppendLine("temporalEmitterHash," + temporal.TemporalEmitterHash.ToString("0", CultureInfo.InvariantCulture));
        trace.AppendLine("temporalGazeHash," + temporal.TemporalGazeHash.ToString("0", CultureInfo.InvariantCulture));
        File.WriteAllText(Path.Combine(folder, "herofx_temporal_trace.csv"), trace.ToString(), Encoding.UTF8);
    }
}
