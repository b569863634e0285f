/*
 * Holds the visual target candidates found on one image along with detection diagnostics. It picks
 * or summarizes the strongest candidates by confidence.
 */
namespace RalmeDor.Core.Obdemex.MicroAnimation.Detection;

public sealed class VisualTargetDetectionSnapshot
{
    public string SourceImagePath { get; set; } = string.Empty;
    public string SourceLabel { get; set; } = string.Empty;
    public bool UsedFallbackImage { get; set; }
    public bool HasOnnxBackbone { get; set; }
    public bool HasAnyCandidate => Candidates.Count > 0;
    /// <summary>
    /// False for an empty list, so having no candidates is not reported as heuristic-only.
    /// </summary>
    public bool IsHeuristicOnly => Candidates.Count > 0 && Candidates.All(x => x.IsHeuristic);
    public List<VisualTargetCandidate> Candidates { get; set; } = new();
    public List<string> Diagnostics { get; set; } = new();

    /// <summary>
    /// Returns null when no kinds are given or none match. Among matches, the highest confidence
    /// wins, and a larger box area breaks ties.
    /// </summary>
    public VisualTargetCandidate? TryGetBest(params VisualTargetKind[] kinds)
    {
        if (kinds == null || kinds.Length == 0)
        {
            return null;
        }

        return Candidates
            .Where(x => kinds.Contains(x.Kind))
            .OrderByDescending(x => x.Confidence)
            .ThenByDescending(x => x.Width * x.Height)
            .FirstOrDefault();
    }

    public string BuildSummary()
    {
        if (Candidates.Count == 0)
        {
            return string.IsNullOrWhiteSpace(SourceLabel)
                ? "Detection found no trustworthy visual target candidates."
                : $"Detection found no trustworthy candidates on {SourceLabel}.";
        }

        // The summary lists at most the three most confident candidates.
        var top = Candidates
            .OrderByDescending(x => x.Confidence)
            .Take(3)
            .Select(x => x.BuildSummary());

        var provider = HasOnnxBackbone ? "ONNX-ready" : "ONNX-missing";
        return $"{provider}; {Candidates.Count} candidate(s); {string.Join(" | ", top)}";
    }
}
