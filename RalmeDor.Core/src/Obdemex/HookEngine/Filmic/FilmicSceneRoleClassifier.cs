/*
 * Holds descriptor records for a scene's archetype and dramatic role, and turns one node's target
 * regions into an ordered list of focus instructions.
 */
namespace RalmeDor.Core.Obdemex.HookEngine.Filmic;

public sealed class SceneArchetypeDescriptor
{
    public SceneArchetypeKind Kind { get; set; }
    public double Confidence { get; set; }
    public List<string> Evidence { get; set; } = new();
    public string Summary { get; set; } = string.Empty;
}

public sealed class SceneDramaticRoleDescriptor
{
    public FilmicSceneRoleKind Kind { get; set; }
    public double Confidence { get; set; }
    public string Summary { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}

public sealed class FocusGuidancePlanner
{
    /// <summary>
    /// Steps are appended in a fixed reading order: subject, threshold, reflection, reveal, then
    /// negative space. Each step is added only if the node's map has that region kind, and a node
    /// without a map counts as having none. A null node, or one with none of these regions, gets
    /// the single conservative fallback line, so the result is never empty.
    /// </summary>
    public List<string> Plan(VisualStoryNode node)
    {
        var items = new List<string>();
        if (node == null)
        {
            items.Add("Keep focus centered and conservative.");
            return items;
        }

        var map = node.VisualTargets ?? new VisualTargetMap();
        if (map.PrimarySubjectRegion != null)
            items.Add("Land first on the primary subject region.");
        if (map.DoorwayThresholdRegion != null)
            items.Add("Then test the threshold / doorway region for tension.");
        if (map.ReflectionRegion != null)
            items.Add("Cross-check the reflection region after the subject read.");
        if (map.RevealRegion != null)
            items.Add("Only then let attention drift toward the reveal hotspot.");
        if (map.SafeNegativeSpace != null)
            items.Add("Leave controlled uncertainty alive inside the negative space.");

        if (items.Count == 0)
            items.Add("Keep focus centered and conservative.");

        return items;
    }
}
