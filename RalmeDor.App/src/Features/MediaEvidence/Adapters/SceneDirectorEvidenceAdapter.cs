/*
 * Maps the shared media evidence into the shapes Scene Director consumes. ToVisualEvidence returns
 * the shared visual map, or a placeholder when it is absent, stamped with the caller's node index.
 * ToTargetSuggestions filters shared targets by confidence, ranks them by a weighted score, keeps
 * the top few, and converts each into a display suggestion. Each suggestion gets a label, an
 * accent colour and a Scene Director target binding whose shape comes from the box proportions.
 */
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Vision;
using RalmeDor.Core.Media.Evidence;

namespace RalmeDor.App.Features.MediaEvidence.Adapters;

/// <summary>
/// Thin adapter so Scene Director reads the same shared MediaEvidenceMap as Story.
/// It keeps no local visual truth; the existing Scene Director models remain unchanged.
/// </summary>
internal sealed class SceneDirectorEvidenceAdapter
{
    public VisualEvidenceMap ToVisualEvidence(MediaEvidenceMap? evidence, int nodeIndex)
    {
        var visual = evidence?.Visual ?? new VisualEvidenceMap
        {
            FullFrame = VisualEvidenceSnapshot.Empty("MissingSharedEvidence"),
            Summary = "Shared evidence unavailable."
        };
        // NodeIndex is always overwritten, but a non-blank NodeKey is kept; for node 3 with a
        // blank key the result is "Node:3".
        visual.NodeIndex = nodeIndex;
        if (string.IsNullOrWhiteSpace(visual.NodeKey)) visual.NodeKey = $"Node:{nodeIndex}";
        return visual;
    }

    public IReadOnlyList<SceneDirectorTargetSuggestion> ToTargetSuggestions(MediaEvidenceMap? evidence, string sourceZone, int max = 4)
    {
        // Null evidence or a null target list yields an empty result.
        return (evidence?.TargetEvidence?.Targets ?? new List<MediaTargetEvidence>())
            .Where(x => x.Confidence >= 0.20)
            .OrderByDescending(x => x.Confidence * 0.64 + x.Strength * 0.28 + x.TemporalStability * 0.08)
            .Take(max)
            .Select(x => new SceneDirectorTargetSuggestion
            {
                ProviderName = string.IsNullOrWhiteSpace(x.SourceSystem) ? "SharedTargetEvidence" : x.SourceSystem,
                Confidence = x.Confidence,
                IsHeuristic = x.IsFallback,
                DisplayLabel = BuildDisplayLabel(x.Kind),
                Summary = string.IsNullOrWhiteSpace(x.Reason) ? $"Shared target {x.Kind} @ {x.XNorm:0.00},{x.YNorm:0.00}" : x.Reason,
                AccentHex = PickAccent(x.Kind),
                SourceZone = sourceZone,
                TargetBinding = BuildTarget(x, sourceZone)
            })
            .ToList();
    }

    private static SceneDirectorTargetBinding BuildTarget(MediaTargetEvidence target, string sourceZone)
    {
        // Keep Scene Director target kind aligned with stored W/H. A tall full-body box should not masquerade as a face/head.
        var w = Math.Clamp(target.WidthNorm, .05, .9);
        var h = Math.Clamp(target.HeightNorm, .05, .9);
        // Width and height are clamped to 0.05–0.9 before the shape is chosen. A 0.08×0.09 box
        // becomes a Point, a 0.30×0.33 box a Circle (the sides differ by under 0.06), and a
        // 0.2×0.6 box a Rectangle.
        var kind = w < .10 && h < .10 ? SceneDirectorTargetKind.Point
            : Math.Abs(w - h) < .06 ? SceneDirectorTargetKind.Circle
            : SceneDirectorTargetKind.Rectangle;
        var binding = new SceneDirectorTargetBinding
        {
            Kind = kind,
            XNorm = Math.Clamp(target.XNorm, 0, 1),
            YNorm = Math.Clamp(target.YNorm, 0, 1),
            WidthNorm = w,
            HeightNorm = h,
            RadiusNorm = Math.Clamp(target.RadiusNorm, .05, .45),
            Label = $"{sourceZone}:{target.Kind}",
            SuggestedSemanticTag = target.Kind.ToString()
        };
        // Normalize runs after every field is set, so it works on the clamped values.
        binding.Normalize();
        return binding;
    }

    /// <summary>
    /// Several evidence kinds share one label; any kind not listed falls back to "Target
    /// suggestion".
    /// </summary>
    private static string BuildDisplayLabel(MediaTargetEvidenceKind kind) => kind switch
    {
        MediaTargetEvidenceKind.Light => "Light suggestion",
        MediaTargetEvidenceKind.Face or MediaTargetEvidenceKind.FaceMouth or MediaTargetEvidenceKind.FaceEyes or MediaTargetEvidenceKind.Head => "Face suggestion",
        MediaTargetEvidenceKind.Reflection => "Reflection suggestion",
        MediaTargetEvidenceKind.Window => "Window / door suggestion",
        MediaTargetEvidenceKind.Feet or MediaTargetEvidenceKind.Floor => "Foot / floor suggestion",
        MediaTargetEvidenceKind.Hands or MediaTargetEvidenceKind.Arms or MediaTargetEvidenceKind.Fingertips => "Hand / arm suggestion",
        MediaTargetEvidenceKind.Body or MediaTargetEvidenceKind.Shoulders or MediaTargetEvidenceKind.Torso => "Body suggestion",
        MediaTargetEvidenceKind.Background => "Background suggestion",
        MediaTargetEvidenceKind.Surface or MediaTargetEvidenceKind.Monitor or MediaTargetEvidenceKind.Screen => "Surface suggestion",
        _ => "Target suggestion"
    };

    /// <summary>
    /// Kinds not listed here get the same accent as Window, and Light shares its colour with Feet
    /// and Floor.
    /// </summary>
    private static string PickAccent(MediaTargetEvidenceKind kind) => kind switch
    {
        MediaTargetEvidenceKind.Light => "#FFCB63",
        MediaTargetEvidenceKind.Face or MediaTargetEvidenceKind.FaceMouth or MediaTargetEvidenceKind.FaceEyes or MediaTargetEvidenceKind.Head => "#47DEFF",
        MediaTargetEvidenceKind.Reflection => "#A76BFF",
        MediaTargetEvidenceKind.Window => "#86E8C1",
        MediaTargetEvidenceKind.Feet or MediaTargetEvidenceKind.Floor => "#FFCB63",
        MediaTargetEvidenceKind.Hands or MediaTargetEvidenceKind.Arms or MediaTargetEvidenceKind.Fingertips => "#FF72D2",
        MediaTargetEvidenceKind.Body or MediaTargetEvidenceKind.Shoulders => "#00DFFF",
        MediaTargetEvidenceKind.Background => "#7550C8",
        _ => "#86E8C1"
    };
}
