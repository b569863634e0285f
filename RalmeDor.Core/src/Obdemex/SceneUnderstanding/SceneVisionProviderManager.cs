/*
 * Builds a scene-level reading of a story's ordered visual nodes and returns it as one
 * ScenePackUnderstanding. Analyze resolves the nodes and fills in any missing visual analysis. For
 * each node whose source file exists, it runs grounding, then captioning, then embedding, and
 * samples colour, adding one frame per node. It then classifies archetypes, resolves roles and
 * copies both onto the frames before sequence relations are built. Aggregate turns frames,
 * relations and the hook and story text into themes, driver mode, strengths, owner tags, hints and
 * summaries. Each helper's result is read by later ones, so the order of steps in Aggregate
 * matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Serilog;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.HookEngine.Filmic;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.SceneUnderstanding.Providers;

namespace RalmeDor.Core.Obdemex.SceneUnderstanding;

public sealed class SceneVisionProviderManager
{
    /// <summary>
    /// Analyzers are created once per manager instance and reused by every Analyze call on it.
    /// </summary>
    private readonly SceneUnderstandingModelBootstrapper _bootstrapper = new();
    private readonly IVisionGroundingProvider _groundingProvider = new LocalHeuristicGroundingProvider();
    private readonly HookNarrativeAnalyzer _narrative = new();
    private readonly VisualSceneAnalysisService _visualAnalysis = new();
    private readonly SceneArchetypeClassifier _archetypes = new();
    private readonly SceneDramaticRoleResolver _roles = new();
    private readonly VisualSequenceRelationAnalyzer _relations = new();
    private static readonly ILogger Log = Serilog.Log.ForContext<SceneVisionProviderManager>();

    /// <summary>
    /// Returns a new pack on every call. Nodes whose source file is missing still take part in
    /// archetype, role and relation analysis, but produce no frame, so the pack can have fewer
    /// frames than there are nodes.
    /// </summary>
    public ScenePackUnderstanding Analyze(HookEngineContext context, IReadOnlyList<VisualStoryNode>? analyzedNodes)
    {
        // A null context is replaced by a default one, so the property reads below don't throw.
        context ??= new HookEngineContext();
        var narrative = _narrative.Analyze(context.HookLineText, context.FullStoryText);
        var timing = BuildTimingProxy(context);
        // The bootstrap status is stored on the pack and passed to both provider resolvers, which
        // return the local providers whatever it says.
        var bootstrap = _bootstrapper.EnsureAssetsPresent();
        var captionProvider = ResolveCaptionProvider(bootstrap);
        var embeddingProvider = ResolveEmbeddingProvider(bootstrap);
        var pack = new ScenePackUnderstanding
        {
            BootstrapStatus = bootstrap
        };

        // Every branch of ResolveNodes builds a new list, so writing nodes[i] below leaves the
        // caller's list untouched.
        var nodes = ResolveNodes(context, analyzedNodes);
        for (var i = 0; i < nodes.Count; i++)
        {
            // EnsureAnalyzed may return a different instance from the analyzer. It is written back
            // so archetype, role and relation steps see the analyzed node.
            var node = EnsureAnalyzed(nodes[i]);
            nodes[i] = node;
            if (string.IsNullOrWhiteSpace(node.SourcePath) || !File.Exists(node.SourcePath))
            {
                continue;
            }

            // Grounding feeds the caption, and both feed the embedding, so these calls must stay
            // in this order.
            var grounding = _groundingProvider.Analyze(node, node.SourcePath, node.SequenceIndex);
            var caption = captionProvider.Analyze(node, node.SourcePath, context.HookLineText, context.FullStoryText, grounding, node.SequenceIndex);
            var embedding = embeddingProvider.Analyze(node, node.SourcePath, caption, grounding, node.SequenceIndex);
            var probe = SceneColorProbe.Sample(node.SourcePath);
            pack.Frames.Add(new SceneFrameUnderstanding
            {
                Index = node.SequenceIndex,
                SourcePath = node.SourcePath,
                Caption = caption,
                Embedding = embedding,
                Grounding = grounding,
                RedEnergy = probe.RedEnergy,
                BlueEnergy = probe.BlueEnergy,
                GreenEnergy = probe.GreenEnergy,
                DarkEnergy = probe.DarkEnergy,
                BrightEnergy = probe.BrightEnergy
            });
        }

        // Archetypes are set for all nodes before the role resolver runs, including nodes that got
        // no frame.
        foreach (var node in nodes)
        {
            node.Archetype = _archetypes.Classify(node, narrative);
        }

        _roles.ResolveInPlace(nodes, narrative, timing);
        // Runs after role resolution, because ComputeRoleShift in Aggregate compares the role and
        // archetype kinds copied onto frames here.
        SyncNodeRoles(pack, nodes);

        var relations = _relations.Analyze(nodes, narrative, timing);
        Aggregate(context, pack, nodes, relations);
        Log.Information(
            "[SCENE_PROVIDER_ACTIVE] Frames={Frames} PrimaryTheme={PrimaryTheme} SecondaryTheme={SecondaryTheme} Driver={Driver} Arc={Arc} Confidence={Confidence:F2}",
            pack.Frames.Count,
            pack.PrimaryTheme,
            pack.SecondaryTheme,
            pack.DriverMode,
            pack.ArcKind,
            pack.Confidence);
        Log.Information(
            "[SCENE_OWNER_READY] Subject={SubjectOwner} Threat={ThreatOwner} Reveal={RevealOwner} Payoff={PayoffOwner} Continuity={Continuity:F2} Escalation={Escalation:F2}",
            pack.PrimarySubjectOwnerTag,
            pack.PrimaryThreatOwnerTag,
            pack.PrimaryRevealOwnerTag,
            pack.PrimaryPayoffOwnerTag,
            pack.ContinuityStrength,
            pack.EscalationStrength);

        return pack;
    }

    private static IVisionCaptionProvider ResolveCaptionProvider(SceneModelBootstrapStatus status)
    {
        return new LocalStructuredCaptionProvider();
    }

    private static IVisionEmbeddingProvider ResolveEmbeddingProvider(SceneModelBootstrapStatus status)
    {
        return new LocalStructuredEmbeddingProvider();
    }

    /// <summary>
    /// Falls back in three steps. First it uses the caller's non-null nodes. If there are none, it
    /// uses context graph nodes that have a SourcePath or MediaRef. Otherwise it builds nodes from
    /// the context's image paths. Each result is sorted by SequenceIndex. In the last step a path
    /// keeps its position as its index, so paths [a, missing, c] give nodes 0 and 2, labelled "Node
    /// 1" and "Node 3".
    /// </summary>
    private List<VisualStoryNode> ResolveNodes(HookEngineContext context, IReadOnlyList<VisualStoryNode>? analyzedNodes)
    {
        var ordered = (analyzedNodes ?? Array.Empty<VisualStoryNode>())
            .Where(static x => x is not null)
            .OrderBy(static x => x.SequenceIndex)
            .ToList();
        if (ordered.Count > 0)
        {
            return ordered;
        }

        var orderedGraph = context.GetOrderedStoryNodes()
            .Where(static x => x is not null && (!string.IsNullOrWhiteSpace(x.SourcePath) || !string.IsNullOrWhiteSpace(x.MediaRef)))
            .OrderBy(static x => x.SequenceIndex)
            .ToList();
        if (orderedGraph.Count > 0)
        {
            return orderedGraph;
        }

        var nodes = new List<VisualStoryNode>();
        var orderedPaths = context.GetOrderedStoryImagePaths();
        for (var i = 0; i < orderedPaths.Count; i++)
        {
            AddNodeIfPresent(nodes, orderedPaths[i], i, $"Node {i + 1}");
        }

        return nodes.OrderBy(static x => x.SequenceIndex).ToList();
    }

    /// <summary>
    /// Returns SourcePath only when it is non-blank and the file exists; otherwise null.
    /// </summary>
    private static string? ResolveAnalysisImagePath(VisualStoryNode node)
    {
        if (node is null)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(node.SourcePath) && File.Exists(node.SourcePath))
        {
            return node.SourcePath;
        }

        return null;
    }

    /// <summary>
    /// Prefers MediaRef over SourcePath and gives null when both are blank. No check is made that
    /// the file exists.
    /// </summary>
    private static string? ResolveMediaSourcePath(VisualStoryNode node)
    {
        if (node is null)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(node.MediaRef))
        {
            return node.MediaRef;
        }

        return string.IsNullOrWhiteSpace(node.SourcePath) ? null : node.SourcePath;
    }

    /// <summary>
    /// True only when both paths are given and their full paths differ, ignoring case. For example,
    /// an image path and a different video path give true.
    /// </summary>
    private static bool UsesRepresentativeFrame(VisualStoryNode? node, string? analysisPath, string? mediaPath)
    {
        if (node is null || string.IsNullOrWhiteSpace(analysisPath) || string.IsNullOrWhiteSpace(mediaPath))
        {
            return false;
        }

        return !string.Equals(Path.GetFullPath(analysisPath), Path.GetFullPath(mediaPath), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A video extension on the media path decides VideoClip first. Otherwise the analysis path is
    /// checked. Anything else, including null or extension-less paths, counts as StillImage.
    /// </summary>
    private static StoryMediaSourceType ResolveMediaSourceType(VisualStoryNode? node, string? analysisPath, string? mediaPath)
    {
        if (node is null)
        {
            return StoryMediaSourceType.Unknown;
        }

        if (LooksLikeVideoPath(mediaPath))
        {
            return StoryMediaSourceType.VideoClip;
        }

        if (LooksLikeVideoPath(analysisPath) && !LooksLikeImagePath(analysisPath))
        {
            return StoryMediaSourceType.VideoClip;
        }

        return StoryMediaSourceType.StillImage;
    }

    private static bool LooksLikeVideoPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Path.GetExtension returns the extension with its leading dot, or an empty string when
        // there is none. The comparison ignores case, so ".MP4" matches.
        var ext = Path.GetExtension(path);
        return ext.Equals(".mp4", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".mov", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".avi", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".mkv", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".webm", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".wmv", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".m4v", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeImagePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var ext = Path.GetExtension(path);
        return ext.Equals(".png", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".webp", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".bmp", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Re-analyzes when there is no analysis, or when its Summary is blank. A node with a non-blank
    /// summary is returned unchanged.
    /// </summary>
    private VisualStoryNode EnsureAnalyzed(VisualStoryNode node)
    {
        if (node.VisualAnalysis is null || string.IsNullOrWhiteSpace(node.VisualAnalysis.Summary))
        {
            return _visualAnalysis.AnalyzeNode(node);
        }

        return node;
    }

    private void SyncNodeRoles(ScenePackUnderstanding pack, IReadOnlyList<VisualStoryNode> nodes)
    {
        foreach (var frame in pack.Frames)
        {
            // Frames are matched to nodes by SequenceIndex, not by list position. If two nodes
            // share an index, the first one's role and archetype are used.
            var node = nodes.FirstOrDefault(x => x.SequenceIndex == frame.Index);
            if (node is null)
            {
                continue;
            }

            frame.SceneRoleKind = node.SceneRole.Kind;
            frame.SceneArchetypeKind = node.Archetype.Kind;
        }
    }

    private void Aggregate(
        HookEngineContext context,
        ScenePackUnderstanding pack,
        IReadOnlyList<VisualStoryNode> nodes,
        IReadOnlyList<VisualSequenceRelation> relations)
    {
        // Sums each theme's caption score across all frames, so with three frames a theme can
        // reach up to three times a single frame's score.
        var aggregate = new Dictionary<SceneThemeKind, double>();
        foreach (var frame in pack.Frames)
        {
            foreach (var kv in frame.Caption.ThemeScores)
            {
                aggregate.TryGetValue(kv.Key, out var current);
                aggregate[kv.Key] = current + kv.Value;
            }
        }

        // Concatenating null strings yields empty text, so missing hook or story text adds no
        // boost rather than throwing.
        var text = (context.HookLineText + " " + context.FullStoryText).ToLowerInvariant();
        // Each distinct token found in the text adds 0.12 to its theme. For example, "the ship
        // sank into the sea" matches "sea" and "ship", giving Ocean +0.24. Matching is by
        // substring, so "sea" also hits inside longer words. Tokens listed under several themes,
        // such as "visor", boost each of them.
        BoostTextTheme(aggregate, SceneThemeKind.Ocean, text, "ocean", "sea", "water", "kraken", "abyss", "ship");
        BoostTextTheme(aggregate, SceneThemeKind.Fire, text, "fire", "flame", "hell", "burn", "ember");
        BoostTextTheme(aggregate, SceneThemeKind.Monster, text, "monster", "creature", "beast", "watcher", "teeth", "eyes");
        BoostTextTheme(aggregate, SceneThemeKind.Tech, text, "tech", "system", "signal", "visor", "reactor", "machine");
        BoostTextTheme(aggregate, SceneThemeKind.Reflection, text, "reflection", "mirror", "glass", "visor");
        BoostTextTheme(aggregate, SceneThemeKind.Corridor, text, "corridor", "hallway", "door", "threshold");
        BoostTextTheme(aggregate, SceneThemeKind.Arcane, text, "arcane", "magic", "ritual", "rune", "portal");
        BoostTextTheme(aggregate, SceneThemeKind.Sacred, text, "sacred", "divine", "celestial", "altar", "artifact");
        BoostTextTheme(aggregate, SceneThemeKind.Corruption, text, "corrupt", "mutation", "infected", "flesh");

        // With an empty aggregate, FirstOrDefault yields a default pair. Both themes then take the
        // enum's default value and the top weight in ComputeConfidence is 0.
        var ordered = aggregate.OrderByDescending(static x => x.Value).ToList();
        pack.PrimaryTheme = ordered.FirstOrDefault().Key;
        pack.SecondaryTheme = ordered.Skip(1).FirstOrDefault().Key;

        // Two averages are compared with a 0.1 margin. For protagonist 0.7 and subject 0.55, 0.7 >
        // 0.65 gives ProtagonistLed. For 0.6 and 0.55 the result is Mixed. With no frames both are
        // 0, so the mode is Mixed.
        var subjectScore = pack.Frames.Count == 0 ? 0d : pack.Frames.Average(static x => Math.Max(x.Grounding.BackgroundZoneConfidence, Math.Max(x.Grounding.WaterSurfaceConfidence, x.Grounding.ReflectionConfidence)));
        var protagonistScore = pack.Frames.Count == 0 ? 0d : pack.Frames.Average(static x => Math.Max(x.Grounding.SubjectZoneConfidence, x.Grounding.FaceConfidence));
        pack.DriverMode = protagonistScore > subjectScore + 0.1
            ? SceneDriverMode.ProtagonistLed
            : subjectScore > protagonistScore + 0.1
                ? SceneDriverMode.SubjectLed
                : SceneDriverMode.Mixed;

        // Indices are positions in the frame list, not SequenceIndex values. With fewer than three
        // frames, the missing distances are 0.
        pack.EmbeddingDistance12 = Distance(pack.Frames, 0, 1);
        pack.EmbeddingDistance23 = Distance(pack.Frames, 1, 2);
        pack.EmbeddingDistance13 = Distance(pack.Frames, 0, 2);
        // Continuity is 1 minus the mean of the two adjacent distances. Distances 0.2 and 0.4 give
        // 0.7. A single frame gives 1, since both distances are 0.
        pack.ContinuityStrength = Math.Clamp(1d - ((pack.EmbeddingDistance12 + pack.EmbeddingDistance23) * 0.5), 0d, 1d);
        // Order matters: escalation reads RoleShiftStrength, and the monster likelihood reads
        // PayoffShiftStrength. Both the payoff tag and the sequence family read that likelihood,
        // and confidence reads continuity and escalation.
        pack.RoleShiftStrength = ComputeRoleShift(pack.Frames);
        pack.PayoffShiftStrength = ComputePayoffShift(pack.Frames, relations);
        pack.EscalationStrength = ComputeEscalation(pack, relations);
        pack.PayoffMonsterLikelihood = ComputePayoffMonster(pack);
        pack.ArcKind = ResolveArc(pack);
        pack.SequenceFamilyLabel = ResolveSequenceFamily(pack);
        pack.PrimarySubjectOwnerTag = ResolveOwnerTag(pack.PrimaryTheme, SceneRegionRoleKind.Subject);
        pack.PrimaryThreatOwnerTag = ResolveOwnerTag(pack.PrimaryTheme, SceneRegionRoleKind.Threat);
        // The reveal tag uses the secondary theme unless it is Unknown, in which case it reuses
        // the primary theme.
        pack.PrimaryRevealOwnerTag = ResolveOwnerTag(pack.SecondaryTheme != SceneThemeKind.Unknown ? pack.SecondaryTheme : pack.PrimaryTheme, SceneRegionRoleKind.Reveal);
        // The monster threshold here is 0.56, while ResolveSequenceFamily uses 0.58. A likelihood
        // of 0.57 gives a creature payoff tag but not the creature sequence family.
        pack.PrimaryPayoffOwnerTag = ResolveOwnerTag(pack.PayoffMonsterLikelihood > 0.56d ? SceneThemeKind.Monster : pack.PrimaryTheme, SceneRegionRoleKind.Payoff);
        pack.Confidence = ComputeConfidence(pack, ordered, nodes, relations);
        pack.DeepGroundingReady = pack.BootstrapStatus.StructuredGroundingReady;
        pack.RolePlanSummary = $"Driver={pack.DriverMode}; Subject={pack.PrimarySubjectOwnerTag}; Threat={pack.PrimaryThreatOwnerTag}; Reveal={pack.PrimaryRevealOwnerTag}; Payoff={pack.PrimaryPayoffOwnerTag}";
        pack.PressurePlanSummary = $"Escalation={pack.EscalationStrength:0.00}; RoleShift={pack.RoleShiftStrength:0.00}; PayoffShift={pack.PayoffShiftStrength:0.00}; Continuity={pack.ContinuityStrength:0.00}";
        pack.DeepVisionSummary = $"{pack.BootstrapStatus}; Regions={pack.Frames.Sum(static x => x.Grounding.Regions.Count)}; Candidates={pack.Frames.Sum(static x => x.Grounding.DetectionSnapshot.Candidates.Count)}";
        pack.Summary = $"Theme={pack.PrimaryTheme}/{pack.SecondaryTheme}; Driver={pack.DriverMode}; Arc={pack.ArcKind}; Subject={pack.PrimarySubjectOwnerTag}; Threat={pack.PrimaryThreatOwnerTag}; Reveal={pack.PrimaryRevealOwnerTag}; Payoff={pack.PrimaryPayoffOwnerTag}";
        AddHint(pack, "scene.theme.primary", pack.PrimaryTheme == SceneThemeKind.Unknown ? 0d : 1d);
        // DefaultIfEmpty supplies a single null when there are no frames, so each average becomes
        // 0 instead of Average throwing on an empty sequence.
        AddHint(pack, "scene.subject_zone", pack.Frames.DefaultIfEmpty().Average(static x => x?.Grounding.SubjectZoneConfidence ?? 0d));
        AddHint(pack, "scene.threat_zone", pack.Frames.DefaultIfEmpty().Average(static x => x?.Grounding.ThreatRegionConfidence ?? 0d));
        AddHint(pack, "scene.reveal_zone", pack.Frames.DefaultIfEmpty().Average(static x => x?.Grounding.RevealZoneConfidence ?? 0d));
        // The payoff zone hint reads only the last frame, not an average.
        AddHint(pack, "scene.payoff_zone", pack.Frames.LastOrDefault()?.Grounding.PayoffZoneConfidence ?? 0d);
        AddHint(pack, "scene.face", pack.Frames.DefaultIfEmpty().Average(static x => x?.Grounding.FaceConfidence ?? 0d));
        AddHint(pack, "scene.eyes", pack.Frames.DefaultIfEmpty().Average(static x => x?.Grounding.EyeConfidence ?? 0d));
        AddHint(pack, "scene.mouth", pack.Frames.DefaultIfEmpty().Average(static x => x?.Grounding.MouthConfidence ?? 0d));
        AddHint(pack, "scene.reflection", pack.Frames.DefaultIfEmpty().Average(static x => x?.Grounding.ReflectionConfidence ?? 0d));
        AddHint(pack, "scene.water", pack.Frames.DefaultIfEmpty().Average(static x => x?.Grounding.WaterSurfaceConfidence ?? 0d));
        AddHint(pack, "scene.threshold", pack.Frames.DefaultIfEmpty().Average(static x => x?.Grounding.ThresholdZoneConfidence ?? 0d));
        AddHint(pack, "scene.light", pack.Frames.DefaultIfEmpty().Average(static x => x?.Grounding.LightSourceConfidence ?? 0d));
        AddHint(pack, "scene.continuity", pack.ContinuityStrength);
        AddHint(pack, "scene.escalation", pack.EscalationStrength);
        AddHint(pack, "scene.payoff_shift", pack.PayoffShiftStrength);
        pack.Diagnostics.Add(pack.RolePlanSummary);
        pack.Diagnostics.Add(pack.PressurePlanSummary);
        pack.Diagnostics.Add(pack.DeepVisionSummary);
    }

    /// <summary>
    /// Existing beats win. Otherwise each beat is a fraction of the audio duration with a floor.
    /// For 10 s that gives 1.8, 4.8 and 7.8. For 2 s the floors apply: 0.6, 1.4 and 2.2. Voiceover
    /// counts as present when a path is set or the duration exceeds 0.1 s.
    /// </summary>
    private static HookTimingDescriptor BuildTimingProxy(HookEngineContext context)
    {
        return new HookTimingDescriptor
        {
            AudioDurationSeconds = context.AudioDurationSeconds,
            ExistingBeat1Seconds = context.ExistingBeat1Seconds,
            ExistingBeat2Seconds = context.ExistingBeat2Seconds,
            ExistingBeat3Seconds = context.ExistingBeat3Seconds,
            SuggestedBeat1Seconds = context.ExistingBeat1Seconds ?? Math.Max(0.6d, context.AudioDurationSeconds * 0.18d),
            SuggestedBeat2Seconds = context.ExistingBeat2Seconds ?? Math.Max(1.4d, context.AudioDurationSeconds * 0.48d),
            SuggestedBeat3Seconds = context.ExistingBeat3Seconds ?? Math.Max(2.2d, context.AudioDurationSeconds * 0.78d),
            HasVoiceover = !string.IsNullOrWhiteSpace(context.VoiceoverPath) || context.AudioDurationSeconds > 0.1d
        };
    }

    /// <summary>
    /// The weights 0.42, 0.18, 0.12, 0.14 and 0.14 sum to 1. The top theme weight is a raw sum of
    /// scores and boosts and can exceed 1, so the final clamp caps the result. Relations or nodes
    /// that are absent contribute 0.
    /// </summary>
    private static double ComputeConfidence(
        ScenePackUnderstanding pack,
        IReadOnlyList<KeyValuePair<SceneThemeKind, double>> ordered,
        IReadOnlyList<VisualStoryNode> nodes,
        IReadOnlyList<VisualSequenceRelation> relations)
    {
        var topThemeWeight = ordered.FirstOrDefault().Value;
        var relationWeight = relations.Count == 0 ? 0d : relations.Average(static x => x.Strength);
        var analysisWeight = nodes.Count == 0 ? 0d : nodes.Average(static x => x.VisualAnalysis?.Confidence ?? 0d);
        return Math.Clamp(
            (topThemeWeight * 0.42d) +
            (analysisWeight * 0.18d) +
            (pack.ContinuityStrength * 0.12d) +
            (pack.EscalationStrength * 0.14d) +
            (relationWeight * 0.14d),
            0d,
            1d);
    }

    /// <summary>
    /// Each adjacent pair adds 0.5 for a role change and 0.3 for an archetype change, and the total
    /// is averaged over the pairs. With three frames, where the first pair changes both and the
    /// second only the role, the result is (0.8 + 0.5) / 2 = 0.65.
    /// </summary>
    private static double ComputeRoleShift(IReadOnlyList<SceneFrameUnderstanding> frames)
    {
        if (frames.Count < 2)
        {
            return 0d;
        }

        double shift = 0d;
        for (var i = 0; i < frames.Count - 1; i++)
        {
            if (frames[i].SceneRoleKind != frames[i + 1].SceneRoleKind)
            {
                shift += 0.5d;
            }

            if (frames[i].SceneArchetypeKind != frames[i + 1].SceneArchetypeKind)
            {
                shift += 0.3d;
            }
        }

        return Math.Clamp(shift / Math.Max(1, frames.Count - 1), 0d, 1d);
    }

    /// <summary>
    /// Weights the last frame's payoff zone at 0.62 and the last relation at 0.38. A final
    /// PayoffIgnition relation counts as 0.88; any other relation counts at its strength. For
    /// example, 0.5 × 0.62 + 0.88 × 0.38 ≈ 0.64.
    /// </summary>
    private static double ComputePayoffShift(IReadOnlyList<SceneFrameUnderstanding> frames, IReadOnlyList<VisualSequenceRelation> relations)
    {
        var payoffFrame = frames.LastOrDefault();
        var frameShift = payoffFrame?.Grounding.PayoffZoneConfidence ?? 0d;
        var relationShift = relations.LastOrDefault()?.RelationType == VisualSequenceRelationKind.PayoffIgnition
            ? 0.88d
            : relations.LastOrDefault()?.Strength ?? 0d;
        return Math.Clamp((frameShift * 0.62d) + (relationShift * 0.38d), 0d, 1d);
    }

    /// <summary>
    /// Escalation, RevealHandoff and PayoffIgnition relations count at full strength; others count
    /// at 0.58 of it. The frame term averages two adjacent distances with the role shift and needs
    /// at least two frames.
    /// </summary>
    private static double ComputeEscalation(ScenePackUnderstanding pack, IReadOnlyList<VisualSequenceRelation> relations)
    {
        var relationEscalation = relations.Count == 0
            ? 0d
            : relations.Average(static x => x.RelationType is VisualSequenceRelationKind.Escalation or VisualSequenceRelationKind.RevealHandoff or VisualSequenceRelationKind.PayoffIgnition ? x.Strength : x.Strength * 0.58d);
        var frameEscalation = pack.Frames.Count < 2
            ? 0d
            : Math.Clamp((pack.EmbeddingDistance12 + pack.EmbeddingDistance23 + pack.RoleShiftStrength) / 3d, 0d, 1d);
        return Math.Clamp((frameEscalation * 0.56d) + (relationEscalation * 0.44d), 0d, 1d);
    }

    /// <summary>
    /// The weights 0.4, 0.26, 0.12, 0.1 and 0.12 sum to 1, all taken from the last frame except the
    /// pack's payoff shift. With no frames the likelihood is 0.
    /// </summary>
    private static double ComputePayoffMonster(ScenePackUnderstanding pack)
    {
        var payoffFrame = pack.Frames.LastOrDefault();
        if (payoffFrame is null)
        {
            return 0d;
        }

        var monster = payoffFrame.Caption.ThemeScores.TryGetValue(SceneThemeKind.Monster, out var value) ? value : 0d;
        return Math.Clamp(
            (monster * 0.4d) +
            (payoffFrame.Grounding.ThreatRegionConfidence * 0.26d) +
            (payoffFrame.Grounding.EyeConfidence * 0.12d) +
            (payoffFrame.DarkEnergy * 0.1d) +
            (pack.PayoffShiftStrength * 0.12d),
            0d,
            1d);
    }

    private static SceneArcKind ResolveArc(ScenePackUnderstanding pack)
    {
        // Arcane has no arm here, so it falls to Unknown along with any other unlisted theme.
        return pack.PrimaryTheme switch
        {
            SceneThemeKind.Ocean => SceneArcKind.OceanThreatRise,
            SceneThemeKind.Fire => SceneArcKind.InfernalTransformation,
            SceneThemeKind.Tech => SceneArcKind.SystemWake,
            SceneThemeKind.Reflection => SceneArcKind.ReflectionBreach,
            SceneThemeKind.Corridor => SceneArcKind.CorridorWatcher,
            SceneThemeKind.Sacred => SceneArcKind.SacredAwakening,
            SceneThemeKind.Monster or SceneThemeKind.Corruption => SceneArcKind.MonsterReveal,
            _ => SceneArcKind.Unknown
        };
    }

    /// <summary>
    /// The creature check comes first, so a high monster likelihood overrides any primary theme.
    /// Themes without their own branch fall through to the driver mode, and only SubjectLed gives
    /// the subject-led label.
    /// </summary>
    private static string ResolveSequenceFamily(ScenePackUnderstanding pack)
    {
        if (pack.PayoffMonsterLikelihood > 0.58d)
        {
            return "CreaturePayoffSequence";
        }

        if (pack.PrimaryTheme == SceneThemeKind.Ocean)
        {
            return "OceanThreatSequence";
        }

        if (pack.PrimaryTheme == SceneThemeKind.Fire)
        {
            return "InfernalSequence";
        }

        if (pack.PrimaryTheme == SceneThemeKind.Tech)
        {
            return "SystemWakeSequence";
        }

        if (pack.PrimaryTheme == SceneThemeKind.Reflection)
        {
            return "ReflectionBreachSequence";
        }

        if (pack.PrimaryTheme == SceneThemeKind.Corridor)
        {
            return "ThresholdSequence";
        }

        return pack.DriverMode == SceneDriverMode.SubjectLed
            ? "SubjectLedSequence"
            : "EnvironmentLedSequence";
    }

    /// <summary>
    /// Root-mean-square difference over the shorter vector's length, clamped to [0, 1]. For [0.2,
    /// 0.4] against [0.5, 0.0]: (0.09 + 0.16) / 2 = 0.125, and its square root ≈ 0.354. Elements
    /// beyond the shorter length are ignored, and missing or empty vectors give 0.
    /// </summary>
    private static double Distance(IReadOnlyList<SceneFrameUnderstanding> frames, int a, int b)
    {
        if (frames.Count <= Math.Max(a, b))
        {
            return 0d;
        }

        var va = frames[a].Embedding.Vector;
        var vb = frames[b].Embedding.Vector;
        if (va is null || vb is null || va.Length == 0 || vb.Length == 0)
        {
            return 0d;
        }

        var count = Math.Min(va.Length, vb.Length);
        double sum = 0d;
        for (var i = 0; i < count; i++)
        {
            var delta = va[i] - vb[i];
            sum += delta * delta;
        }

        return Math.Clamp(Math.Sqrt(sum / Math.Max(1, count)), 0d, 1d);
    }

    /// <summary>
    /// Skips blank paths and files that don't exist, so fallback nodes always point at an existing
    /// file.
    /// </summary>
    private static void AddNodeIfPresent(List<VisualStoryNode> target, string? path, int index, string label)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        target.Add(new VisualStoryNode
        {
            SequenceIndex = index,
            SourcePath = path,
            LegacySlotLabel = label,
            SourceKind = VisualStorySourceKind.LegacyHookImage
        });
    }

    private static void AddHint(ScenePackUnderstanding pack, string key, double value)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        // Overwrites any earlier value for the key and clamps to [0, 1].
        pack.EvidenceHints[key] = Math.Clamp(value, 0d, 1d);
    }

    /// <summary>
    /// A token counts once however often it appears, and its boost is added to any caption score
    /// already summed for the theme. Themes with no matching token are not added to the dictionary.
    /// </summary>
    private static void BoostTextTheme(Dictionary<SceneThemeKind, double> sums, SceneThemeKind theme, string text, params string[] tokens)
    {
        var boost = 0d;
        foreach (var token in tokens)
        {
            if (!string.IsNullOrWhiteSpace(token) && text.Contains(token, StringComparison.OrdinalIgnoreCase))
            {
                boost += 0.12d;
            }
        }

        if (boost > 0d)
        {
            sums.TryGetValue(theme, out var current);
            sums[theme] = current + boost;
        }
    }

    private static string ResolveOwnerTag(SceneThemeKind theme, SceneRegionRoleKind role)
    {
        // Arms are tried in order, so a specific role arm must stay above its theme's catch-all.
        // For example, Fire with Threat gives CreatureCorruption before reaching FireHeat. Unknown
        // or unlisted themes give ShadowPresence for Subject and DustBattlefield otherwise.
        return (theme, role) switch
        {
            (SceneThemeKind.Ocean, SceneRegionRoleKind.Subject) => "ReflectionSurface",
            (SceneThemeKind.Ocean, SceneRegionRoleKind.Threat) => "ShadowPresence",
            (SceneThemeKind.Ocean, SceneRegionRoleKind.Reveal) => "ReflectionSurface",
            (SceneThemeKind.Ocean, SceneRegionRoleKind.Payoff) => "CreatureCorruption",
            (SceneThemeKind.Ocean, _) => "ReflectionSurface",
            (SceneThemeKind.Fire, SceneRegionRoleKind.Threat or SceneRegionRoleKind.Payoff) => "CreatureCorruption",
            (SceneThemeKind.Fire, _) => "FireHeat",
            (SceneThemeKind.Tech, SceneRegionRoleKind.Threat) => "ShadowPresence",
            (SceneThemeKind.Tech, _) => "TechWake",
            (SceneThemeKind.Reflection, SceneRegionRoleKind.Threat or SceneRegionRoleKind.Payoff) => "CreatureCorruption",
            (SceneThemeKind.Reflection, _) => "ReflectionSurface",
            (SceneThemeKind.Corridor, SceneRegionRoleKind.Payoff) => "CreatureCorruption",
            (SceneThemeKind.Corridor, _) => "ShadowPresence",
            (SceneThemeKind.Arcane, SceneRegionRoleKind.Payoff) => "SacredCosmic",
            (SceneThemeKind.Arcane, _) => "ArcaneForce",
            (SceneThemeKind.Sacred, SceneRegionRoleKind.Threat) => "ArcaneForce",
            (SceneThemeKind.Sacred, _) => "SacredCosmic",
            (SceneThemeKind.Monster or SceneThemeKind.Corruption, SceneRegionRoleKind.Subject) => "ShadowPresence",
            (SceneThemeKind.Monster or SceneThemeKind.Corruption, _) => "CreatureCorruption",
            _ => role == SceneRegionRoleKind.Subject ? "ShadowPresence" : "DustBattlefield"
        };
    }
}
